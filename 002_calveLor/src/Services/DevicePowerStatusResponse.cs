/*
 * Turns a power-status HTTP reply into either a verified DevicePowerStatusResult or a
 * DevicePowerStatusException carrying a machine code. Parse first tries to read the body as JSON.
 * For a non-2xx status it maps a recognised error code to its exception; without one, 404 and 405
 * give the unsupported error and anything else gives the unconfirmed one. For a 2xx status every
 * field of the success shape must match exactly, and the numeric provider status must agree with
 * the power_state text; any deviation gives the unconfirmed error. Property and Text read members
 * without throwing on missing or non-object values.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace calveLor.Services;

/// <summary>
/// 严格解析客户 API 读取型电源状态响应。
///
/// 只接受明确受支持的响应；失败响应始终返回带稳定机器码的异常。
/// 解析器不能把部分数据、HTTP 状态或未知枚举表述为已验证状态。
/// </summary>
internal static class DevicePowerStatusResponse
{
    /// <summary>
    /// 传输失败或响应不能被分类时使用的保守错误。不能自动提升权限或转为开机。
    /// </summary>
    /// <returns>未确认错误。</returns>
    internal static DevicePowerStatusException Unconfirmed()
    {
        return new DevicePowerStatusException(
            "DEVICE_POWER_STATUS_UNCONFIRMED",
            "暂时无法查证电源状态。未发送开关机指令，请稍后重新查询。");
    }

    internal static DevicePowerStatusResult Parse(
        HttpStatusCode statusCode,
        string text,
        string requestedId)
    {
        JsonDocument? document = null;
        // Malformed JSON is swallowed and leaves document null, so an unparsable body is treated
        // as one with no fields rather than throwing.
        try { document = JsonDocument.Parse(text); } catch (JsonException) { }

        using (document)
        {
            // With no document, root is a default JsonElement of kind Undefined, which Property
            // rejects, so code and every other read become null.
            var root = document?.RootElement ?? default;
            var code = Text(root, "code");
            if ((int)statusCode < 200 || (int)statusCode >= 300)
            {
                var knownCodeError = code switch
                {
                    "DEVICE_NOT_FOUND" => new DevicePowerStatusException(code, "该设备不存在或不属于当前账号，请刷新设备列表。"),
                    "USER_NOT_FOUND" or "USER_FROZEN" or "USER_DELETED" or "CUSTOMER_AUTH_REQUIRED" or "CUSTOMER_ACCOUNT_MISMATCH" or "CUSTOMER_SESSION_INVALID" => new DevicePowerStatusException(code, "当前账号无法查询该设备，请重新登录或联系管理员。"),
                    "DEVICE_PROVIDER_MISSING" => new DevicePowerStatusException(code, "供应商设备已不可用，不能确认电源状态。"),
                    "DEVICE_POWER_STATUS_UNSUPPORTED" => Unsupported(),
                    "DEVICE_POWER_STATUS_UNCONFIRMED" => Unconfirmed(),
                    _ => null,
                };
                if (knownCodeError != null) throw knownCodeError;
                // This is reached only when the body has no recognised code.
                if (statusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed) throw Unsupported();
                throw Unconfirmed();
            }

            // Every check must pass: status "ok", a data object whose system_device_id equals
            // requestedId, source "bratebex_phone_status", verified as the literal true rather
            // than a string, an integer provider_status that fits Int32, and a positive Int64
            // checked_at.
            if (Text(root, "status") != "ok" ||
                !Property(root, "data", out var data) ||
                Text(data, "system_device_id") != requestedId ||
                Text(data, "source") != "bratebex_phone_status" ||
                !Property(data, "verified", out var verified) ||
                verified.ValueKind != JsonValueKind.True ||
                !Property(data, "provider_status", out var providerStatusValue) ||
                providerStatusValue.ValueKind != JsonValueKind.Number ||
                !providerStatusValue.TryGetInt32(out var providerStatus) ||
                !Property(data, "checked_at", out var checkedAtValue) ||
                checkedAtValue.ValueKind != JsonValueKind.Number ||
                !checkedAtValue.TryGetInt64(out var checkedAt) ||
                checkedAt <= 0)
            {
                throw Unconfirmed();
            }

            // Only values 0–3 map to a state. For example, provider_status 2 requires power_state
            // "offline"; a value of 4, or "online" paired with 2, ends in Unconfirmed.
            var state = providerStatus switch
            {
                0 => "online",
                1 => "starting",
                2 => "offline",
                3 => "expired",
                _ => null,
            };
            if (state == null || Text(data, "power_state") != state)
                throw Unconfirmed();
            return new DevicePowerStatusResult(requestedId, state, true, "bratebex_phone_status", providerStatus, checkedAt);
        }
    }

    private static DevicePowerStatusException Unsupported()
    {
        return new DevicePowerStatusException(
            "DEVICE_POWER_STATUS_UNSUPPORTED",
            "当前服务尚不支持只读电源状态查询，需要管理员升级服务。不会据此自动开机或关机。");
    }

    private static bool Property(JsonElement value, string name, out JsonElement property)
    {
        property = default;
        // TryGetProperty throws on non-object elements, so the kind check must run first.
        return value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out property);
    }

    private static string? Text(JsonElement value, string name)
    {
        // Returns null for missing members and for non-string values such as numbers or JSON null.
        return Property(value, name, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;
    }
}
