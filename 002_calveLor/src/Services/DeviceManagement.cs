/*
 * Turns HTTP replies from device services into checked results or typed exceptions, and keeps a
 * per-account device display order on disk. For line-quality checks, Parse maps error statuses and
 * server codes to a small set of LINE_QUALITY_* codes, reads the success payload through strict
 * typed JSON helpers, then hands the record to Validate to cross-check it against the requested
 * device. For power requests, EnsureAccepted returns only on an explicit success and throws a
 * definite rejection only when the server code matches the HTTP status expected for that request
 * kind; every other reply is reported as an unknown outcome. DeviceOrderStore assigns display
 * numbers to the current device list and saves them in a file keyed by a hash of the account,
 * seeding it once from a shared legacy file.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace calveLor.Services;

/// <summary>
/// Checked line-quality report for one device; an instance returned from Parse has already passed
/// Validate, so its counts, rate, score, grade and latencies agree with each other.
/// </summary>
public sealed record DeviceLineQualityResult(
    string SystemDeviceId,
    string Source,
    long CheckedAt,
    int SampleCount,
    int SuccessCount,
    double SuccessRate,
    double? MedianLatencyMs,
    double? P95LatencyMs,
    double? JitterMs,
    int TimeoutCount,
    string QualityGrade,
    double QualityScore
);

public sealed class DeviceLineQualityException : InvalidOperationException
{
    /// <summary>
    /// The exception message comes from SafeMessage, while Code keeps the raw code so callers can
    /// branch on it; codes with no explicit case, such as LINE_QUALITY_INVALID_RESPONSE, get the
    /// generic message.
    /// </summary>
    public DeviceLineQualityException(string code)
        : base(DeviceLineQualityResponse.SafeMessage(code)) => Code = code;

    public string Code { get; }
}

internal static class DeviceLineQualityResponse
{
    /// <summary>
    /// Validate rejects any result whose source differs from this value.
    /// </summary>
    internal const string Source = "server_proxy_http";

    internal static string SafeMessage(string code) => code switch
    {
        "LINE_QUALITY_UNSUPPORTED" => "当前服务暂不支持线路检测。",
        "LINE_QUALITY_ACCESS_DENIED" => "当前账号无法检测这台设备。",
        "LINE_QUALITY_TIMEOUT" => "检测超时，请稍后再试。",
        "LINE_QUALITY_CANCELLED" => "检测已取消。",
        "LINE_QUALITY_NO_PROXY" => "这台设备尚未配置代理线路。",
        "LINE_QUALITY_PROXY_UNCONFIRMED" => "当前代理线路暂无法确认。",
        "LINE_QUALITY_BUSY" => "检测繁忙，请稍后再试。",
        "LINE_QUALITY_COOLDOWN" => "刚完成检测，请稍后再试。",
        _ => "检测未完成，请稍后再试。"
    };

    internal static DeviceLineQualityResult Parse(
        HttpStatusCode statusCode,
        string body,
        string requestedId)
    {
        // A body that is not JSON leaves document null, so root becomes a default element; the
        // helpers all require an Object kind and return null or false for it instead of throwing.
        JsonDocument? document = null;
        try { document = JsonDocument.Parse(body); }
        catch (JsonException) { }
        using (document)
        {
            var root = document?.RootElement ?? default;
            var status = (int)statusCode;
            // Error statuses are classified before the body is checked, so an unparseable body
            // still maps by status alone: a 404 with a non-JSON body gives
            // LINE_QUALITY_UNSUPPORTED, and a 500 with an empty body gives
            // LINE_QUALITY_UNCONFIRMED.
            if (status < 200 || status > 299)
            {
                var code = Text(root, "code") ?? string.Empty;
                // Account and device state codes, plus 401 and 403, take precedence over the
                // unsupported check, so a 404 carrying DEVICE_NOT_FOUND is reported as access
                // denied, not unsupported.
                if (code is "USER_NOT_FOUND" or "DEVICE_EXPIRED" or "USER_FROZEN" or
                    "USER_DELETED" or "DEVICE_NOT_FOUND" or "CUSTOMER_AUTH_REQUIRED" or
                    "CUSTOMER_ACCOUNT_MISMATCH" or "CUSTOMER_SESSION_INVALID" or
                    "DEVICE_PROVIDER_MISSING" or "DEVICE_FROZEN" or "DEVICE_UNAVAILABLE" ||
                    statusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    throw new DeviceLineQualityException("LINE_QUALITY_ACCESS_DENIED");
                }
                if (statusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed or
                    HttpStatusCode.NotImplemented ||
                    code is "DEVICE_LINE_QUALITY_UNSUPPORTED" or "LINE_QUALITY_UNSUPPORTED")
                {
                    throw new DeviceLineQualityException("LINE_QUALITY_UNSUPPORTED");
                }
                throw new DeviceLineQualityException(code switch
                {
                    "DEVICE_PROXY_NOT_CONFIGURED" => "LINE_QUALITY_NO_PROXY",
                    "DEVICE_PROXY_UNCONFIRMED" => "LINE_QUALITY_PROXY_UNCONFIRMED",
                    "DEVICE_LINE_QUALITY_BUSY" => "LINE_QUALITY_BUSY",
                    "DEVICE_LINE_QUALITY_COOLDOWN" => "LINE_QUALITY_COOLDOWN",
                    "DEVICE_LINE_QUALITY_TIMEOUT" => "LINE_QUALITY_TIMEOUT",
                    _ => "LINE_QUALITY_UNCONFIRMED"
                });
            }

            // Each required field must be present with the exact JSON kind; the three latency
            // fields must exist but may be null, and the whole chain stops at the first failure.
            if (Text(root, "status") != "ok" ||
                !Property(root, "data", out var data) ||
                !Integer(data, "checked_at", out var checkedAt) ||
                !Count(data, "sample_count", out var sampleCount) ||
                !Count(data, "success_count", out var successCount) ||
                !Count(data, "timeout_count", out var timeouts) ||
                !Number(data, "success_rate", out var rate) ||
                !Number(data, "quality_score", out var score) ||
                !NullableNumber(data, "median_latency_ms", out var median) ||
                !NullableNumber(data, "p95_latency_ms", out var p95) ||
                !NullableNumber(data, "jitter_ms", out var jitter))
            {
                throw new DeviceLineQualityException("LINE_QUALITY_INVALID_RESPONSE");
            }

            var result = new DeviceLineQualityResult(
                Text(data, "system_device_id") ?? string.Empty,
                Text(data, "source") ?? string.Empty,
                checkedAt,
                sampleCount,
                successCount,
                rate,
                median,
                p95,
                jitter,
                timeouts,
                Text(data, "quality_grade") ?? string.Empty,
                score);
            // Parsing only proves shape and types; Validate enforces the cross-field rules, so a
            // well-typed but inconsistent payload still throws here.
            Validate(result, requestedId);
            return result;
        }
    }

    /// <summary>
    /// Also callable on its own; all rules are checked in one condition and any failure gives
    /// LINE_QUALITY_INVALID_RESPONSE.
    /// </summary>
    internal static void Validate(DeviceLineQualityResult result, string requestedId)
    {
        var values = new[] { result.MedianLatencyMs, result.P95LatencyMs, result.JitterMs };
        // The device id must match the request exactly (ordinal), sample count is 1 to 5, and
        // timeouts may not exceed failed samples: with 5 samples and 3 successes, at most 2
        // timeouts.
        if (string.IsNullOrWhiteSpace(requestedId) ||
            !string.Equals(result.SystemDeviceId, requestedId, StringComparison.Ordinal) ||
            result.Source != Source || result.CheckedAt <= 0 ||
            result.CheckedAt > 253_402_300_799_999 ||
            result.SampleCount is < 1 or > 5 ||
            result.SuccessCount < 0 || result.SuccessCount > result.SampleCount ||
            result.TimeoutCount < 0 || result.TimeoutCount > result.SampleCount - result.SuccessCount ||
            !double.IsFinite(result.SuccessRate) || result.SuccessRate is < 0 or > 100 ||
            Math.Abs(result.SuccessRate - result.SuccessCount * 100.0 / result.SampleCount) > 0.1 ||
            !double.IsFinite(result.QualityScore) || result.QualityScore is < 0 or > 100 ||
            result.QualityGrade is not ("A" or "B" or "C" or "D" or "F") ||
            (result.SuccessCount > 0
                ? Array.Exists(values, value => !value.HasValue || !double.IsFinite(value.Value) ||
                    value.Value is < 0 or > 20_000) ||
                  result.P95LatencyMs < result.MedianLatencyMs
                : result.QualityGrade != "F" || result.QualityScore != 0 ||
                  Array.Exists(values, value => value.HasValue)))
        {
            throw new DeviceLineQualityException("LINE_QUALITY_INVALID_RESPONSE");
        }
    }

    /// <summary>
    /// Guards against non-object elements, including the default element used when the body did not
    /// parse, since TryGetProperty throws on them.
    /// </summary>
    private static bool Property(JsonElement value, string name, out JsonElement property)
    {
        property = default;
        return value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out property);
    }

    private static string? Text(JsonElement value, string name) =>
        Property(value, name, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString() : null;

    /// <summary>
    /// TryGetInt64 rejects fractions and out-of-range values, so a checked_at of 1.5 fails here.
    /// </summary>
    private static bool Integer(JsonElement value, string name, out long number)
    {
        number = 0;
        return Property(value, name, out var property) &&
            property.ValueKind == JsonValueKind.Number && property.TryGetInt64(out number);
    }

    /// <summary>
    /// TryGetInt32 fails on fractions and values outside int range, so such counts are treated as
    /// an invalid response, not truncated.
    /// </summary>
    private static bool Count(JsonElement value, string name, out int number)
    {
        number = 0;
        return Property(value, name, out var property) &&
            property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out number);
    }

    private static bool Number(JsonElement value, string name, out double number)
    {
        number = 0;
        return Property(value, name, out var property) &&
            property.ValueKind == JsonValueKind.Number && property.TryGetDouble(out number) &&
            double.IsFinite(number);
    }

    /// <summary>
    /// Returns true with null for an explicit JSON null but false for a missing property, so a
    /// payload that omits a latency field is invalid.
    /// </summary>
    private static bool NullableNumber(JsonElement value, string name, out double? number)
    {
        number = null;
        if (!Property(value, name, out var property))
        {
            return false;
        }
        if (property.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        if (property.ValueKind != JsonValueKind.Number || !property.TryGetDouble(out var parsed) ||
            !double.IsFinite(parsed))
        {
            return false;
        }
        number = parsed;
        return true;
    }
}

/// <summary>Default ordering, persisted per local account.</summary>
public sealed class DeviceOrderStore
{
    private readonly string directory;
    private readonly string legacyFilePath;
    /// <summary>
    /// Points at the legacy file until SetAccount is first called, so numbers loaded in the
    /// constructor come from the legacy file.
    /// </summary>
    private string filePath;
    private string? activeAccountKey;
    /// <summary>
    /// Non-null only between SetAccount for an account without its own file and the next
    /// EnsureNumbers, which takes from it the numbers of listed devices.
    /// </summary>
    private Dictionary<string, int>? legacyNumbers;
    private Dictionary<string, int> numbers = [];
    public DeviceOrderStore(string? storageDirectory = null)
    {
        var localFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        directory = storageDirectory ?? Path.Combine(localFolder, "RalteVel Windows", "session");
        legacyFilePath = Path.Combine(directory, "device-order.json");
        filePath = legacyFilePath;
        Load();
    }

    public void SetAccount(string account)
    {
        // Trimming and lowercasing first make " Alice " and "alice" share one file; the SHA-256
        // hex keeps the raw account text out of the file name.
        var normalized = account.Trim().ToLowerInvariant();
        if (normalized.Length == 0) throw new ArgumentException("An account is required.", nameof(account));
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))).ToLowerInvariant();
        // Repeating the current account returns early so unsaved numbers are not reloaded and the
        // legacy seed is not read again.
        if (activeAccountKey == key) return;
        activeAccountKey = key;
        filePath = Path.Combine(directory, "device-order-" + key + ".json");
        legacyNumbers = File.Exists(filePath) ? null : ReadNumbers(legacyFilePath);
        Load();
    }

    /// <summary>
    /// ReadNumbers drops stored values equal to int.MaxValue, keeping that value free as the marker
    /// for an unknown device.
    /// </summary>
    public int GetNumber(string systemDeviceId) => numbers.TryGetValue(systemDeviceId, out var number) ? number : int.MaxValue;

    public void EnsureNumbers(IReadOnlyList<(string Id, string Name)> devices)
    {
        // Legacy numbers are copied only for devices in this list; Compact then closes the gaps
        // left by devices that are not.
        if (legacyNumbers is not null)
        {
            foreach (var device in devices)
            {
                if (legacyNumbers.TryGetValue(device.Id, out var number)) numbers[device.Id] = number;
            }
            legacyNumbers = null;
            Compact();
        }
        var known = new HashSet<string>(numbers.Keys, StringComparer.Ordinal);
        // New devices are numbered after the current maximum in name order, so existing positions
        // are kept: with a=1 and b=2, new devices "Zed" and "apple" become 3 and 4 respectively.
        var nextNumber = numbers.Count > 0 ? numbers.Values.Max() + 1 : 1;
        foreach (var device in devices.Where(d => !known.Contains(d.Id)).OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            numbers[device.Id] = nextNumber++;
            known.Add(device.Id);
        }

        var present = new HashSet<string>(devices.Select(d => d.Id), StringComparer.Ordinal);
        // Devices missing from the list lose their numbers, and Compact renumbers the rest: a=1
        // and c=3 left after removing b become a=1 and c=2.
        foreach (var absent in numbers.Keys.Where(k => !present.Contains(k)).ToList()) numbers.Remove(absent);
        Compact();
        Save();
    }

    /// <summary>
    /// Swaps with whichever device holds the target: with a=1, b=2, c=3, SwapNumber("c", 1) gives
    /// c=1 and a=3. The range check assumes numbers run 1..Count, as EnsureNumbers leaves them.
    /// </summary>
    public bool SwapNumber(string systemDeviceId, int targetNumber)
    {
        if (!numbers.TryGetValue(systemDeviceId, out var sourceNumber) || sourceNumber == targetNumber) return false;
        if (targetNumber < 1 || targetNumber > numbers.Count) return false;
        // When no entry holds the target, FirstOrDefault yields a default pair whose Key is null,
        // so only the moved device changes.
        var occupant = numbers.FirstOrDefault(pair => pair.Value == targetNumber).Key;
        if (occupant is not null) numbers[occupant] = sourceNumber;
        numbers[systemDeviceId] = targetNumber;
        Save();
        return true;
    }

    /// <summary>
    /// Keeps relative order but renumbers from 1 without gaps: values 3, 7 and 9 become 1, 2 and 3.
    /// </summary>
    private void Compact()
    {
        var ordered = numbers.OrderBy(pair => pair.Value).ToList();
        for (var i = 0; i < ordered.Count; i++) numbers[ordered[i].Key] = i + 1;
    }

    private void Load() => numbers = ReadNumbers(filePath);
    private static Dictionary<string, int> ReadNumbers(string path)
    {
        // Any read or parse failure yields an empty map; blank keys and values outside 1 to
        // int.MaxValue - 1 are dropped so stored data cannot break numbering.
        try { if (File.Exists(path)) return ((JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(path))) ?? []).Where(pair => !string.IsNullOrWhiteSpace(pair.Key) && pair.Value > 0 && pair.Value < int.MaxValue).ToDictionary(pair => pair.Key, pair => pair.Value); }
        catch { }
        return [];
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private void Save()
    {
        // Write failures are swallowed, so the in-memory order stays in effect for this run even
        // when the file is not updated.
        try { Directory.CreateDirectory(Path.GetDirectoryName(filePath)!); File.WriteAllText(filePath, JsonSerializer.Serialize(numbers, JsonOptions)); }
        catch { }
    }
}


public sealed class DevicePowerRequestException : InvalidOperationException
{
    /// <summary>
    /// OutcomeUnknown is true when the server reply does not prove whether the operation ran, so
    /// callers re-sync device state instead of treating it as a rejection.
    /// </summary>
    public DevicePowerRequestException(string code, string message, bool outcomeUnknown)
        : base(message)
    {
        Code = code;
        OutcomeUnknown = outcomeUnknown;
    }

    public string Code { get; }
    public bool OutcomeUnknown { get; }
}

internal static class DevicePowerRequestResponse
{
    internal static DevicePowerRequestException Unconfirmed() =>
        new("DEVICE_POWER_OUTCOME_UNKNOWN", "操作结果暂未确认，将自动同步设备状态。", true);

    /// <summary>
    /// Returns only for a 2xx status with status "ok"; a non-JSON body, a non-object root or a
    /// duplicated status or code field raises the unknown-outcome exception.
    /// </summary>
    internal static void EnsureAccepted(
        HttpStatusCode httpStatus,
        string text,
        DevicePowerRequestKind kind)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(text);
        }
        catch (JsonException)
        {
            throw Unconfirmed();
        }

        using (document)
        {
            var root = document.RootElement;
            // Text enumerates properties, which requires an object, so other root kinds are turned
            // away first.
            if (root.ValueKind != JsonValueKind.Object) throw Unconfirmed();
            var status = Text(root, "status");
            var statusNumber = (int)httpStatus;
            if (statusNumber is >= 200 and < 300 && status == "ok") return;

            var code = Text(root, "code");
            // Maps each code to the one HTTP status it is accepted with; codes with a when clause
            // count only for the listed request kinds, so IOS_RESUME_STALE on a Start request maps
            // to 0.
            var expectedStatus = code switch
            {
                "INVALID_REQUEST" => 400,
                "USER_NOT_FOUND" or "DEVICE_NOT_FOUND" => 404,
                "DEVICE_EXPIRED" or "USER_FROZEN" or "USER_DELETED" or
                    "DEVICE_FROZEN" or "DEVICE_UNAVAILABLE" or "CUSTOMER_ACCOUNT_MISMATCH" => 403,
                "DEVICE_MAPPING_INVALID" or "DEVICE_PROVIDER_MISSING" or
                    "DEVICE_PROVIDER_UNKNOWN" or "DEVICE_CAPABILITY_UNSUPPORTED" or
                    "DEVICE_RUNTIME_UNAVAILABLE" or "DEVICE_HOST_OFFLINE" => 409,
                "IOS_ADMIN_SLOT_OCCUPIED" or "IOS_CONNECTION_RETRY_REQUIRED" or
                    "IOS_CUSTOMER_SLOT_OCCUPIED" or "SESSION_GENERATION_CONFLICT" or
                    "IOS_SESSION_REQUEST_ALREADY_ACTIVE"
                    when kind is DevicePowerRequestKind.Start or DevicePowerRequestKind.Resume => 409,
                "IOS_RESUME_STALE" or "IOS_RESUME_UNAVAILABLE" or
                "IOS_CONNECTION_REQUEST_CONFLICT"
                    when kind == DevicePowerRequestKind.Resume => 409,
                "USER_UNAVAILABLE" or "DEVICE_OWNERSHIP_CHANGED"
                    when kind == DevicePowerRequestKind.Resume => 403,
                "SESSION_DEVICE_CHANGED" or "IOS_DEVICE_MAPPING_CHANGED" or
                "SESSION_REPLACEMENT_IN_PROGRESS"
                    when kind == DevicePowerRequestKind.Resume => 409,
                "BRATEBEX_SESSION_PREPARATION_FAILED"
                    when kind is DevicePowerRequestKind.Start or DevicePowerRequestKind.Resume => 502,
                _ => 0
            };
            // A rejection is definite only when all three agree: DEVICE_HOST_OFFLINE with 409 is
            // rejected, while the same code with 500 is treated as unknown.
            if (status == "error" && expectedStatus != 0 && (int)httpStatus == expectedStatus)
                throw new DevicePowerRequestException(code!, RejectionMessage(code!), false);

            // Every other wire shape is an ambiguous provider/network failure.
            throw Unconfirmed();
        }
    }

    /// <summary>
    /// Codes without an entry fall back to a generic configuration message; the mapping is used
    /// only for codes that passed the status check above.
    /// </summary>
    private static string RejectionMessage(string code) => code switch
    {
        "INVALID_REQUEST" => "设备信息不完整，未发送操作。",
        "USER_NOT_FOUND" or "USER_FROZEN" or "USER_DELETED" or
            "CUSTOMER_ACCOUNT_MISMATCH" => "当前账号无法操作该设备，请重新登录或联系管理员。",
        "DEVICE_NOT_FOUND" => "该设备不存在或不属于当前账号，请刷新设备列表。",
        "DEVICE_EXPIRED" or "DEVICE_FROZEN" or "DEVICE_UNAVAILABLE" =>
            "该设备当前不可操作，请联系管理员。",
        "DEVICE_CAPABILITY_UNSUPPORTED" => "该设备不支持此操作。",
        "DEVICE_RUNTIME_UNAVAILABLE" or "DEVICE_HOST_OFFLINE" =>
            "设备或宿主机暂未就绪，未发送操作。",
        "BRATEBEX_SESSION_PREPARATION_FAILED" => "连接准备失败，尚未发送启动操作。",
        "IOS_CUSTOMER_SLOT_OCCUPIED" or "IOS_ADMIN_SLOT_OCCUPIED" =>
            "这台设备已在其他窗口连接，原连接已保留。",
        "IOS_RESUME_UNAVAILABLE" => "原投屏会话已结束，将重新检查连接归属。",
        "IOS_RESUME_STALE" or "IOS_CONNECTION_REQUEST_CONFLICT" =>
            "本机恢复记录已过时，已保留当前连接和采集，请重新打开客户端。",
        "USER_UNAVAILABLE" or "DEVICE_OWNERSHIP_CHANGED" => "账号或设备归属已改变，未恢复连接。",
        "IOS_DEVICE_MAPPING_CHANGED" or "SESSION_DEVICE_CHANGED" =>
            "设备映射已改变，未恢复连接。",
        "SESSION_REPLACEMENT_IN_PROGRESS" => "旧连接正在结束，请稍后重试恢复。",
        "SESSION_GENERATION_CONFLICT" => "当前连接已更新，请关闭旧窗口后重试。",
        "IOS_SESSION_REQUEST_ALREADY_ACTIVE" => "这次连接已经打开，已保留当前画面，请勿重复打开。",
        "IOS_CONNECTION_RETRY_REQUIRED" => "本次连接请求已结束，请再次点击重新连接；无需重启客户端。",
        _ => "设备配置暂不可用，未发送操作，请联系管理员。"
    };

    /// <summary>
    /// Scans every property rather than taking the first match, so a name that appears twice makes
    /// the reply ambiguous; a single value that is not a string gives null.
    /// </summary>
    private static string? Text(JsonElement root, string name)
    {
        string? value = null;
        var count = 0;
        foreach (var property in root.EnumerateObject())
        {
            if (property.Name != name) continue;
            if (++count > 1) throw Unconfirmed();
            if (property.Value.ValueKind == JsonValueKind.String)
                value = property.Value.GetString();
        }
        return value;
    }
}

/// <summary>
/// Power-state query result returned to callers; Verified and ProviderStatus are carried as
/// received, with no checks shown here.
/// </summary>
public sealed record DevicePowerStatusResult(
    string SystemDeviceId,
    string PowerState,
    bool Verified,
    string Source,
    int? ProviderStatus,
    long CheckedAt
);

public sealed class DevicePowerStatusException : InvalidOperationException
{
    /// <summary>
    /// Code keeps the machine-readable reason alongside the message passed to the base exception.
    /// </summary>
    public DevicePowerStatusException(string code, string message)
        : base(message) => Code = code;
    public string Code { get; }
}
