using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using calveLor.Models;

namespace calveLor.Services;

/// <summary>
/// Client of the RalteVel customer API. Every path resolves under ClientEnvironment.ApiBaseUrl,
/// every reply is read by the parser of its kind, and the bearer issued at sign-in is kept in
/// CustomerAuthSession, so all instances share one sign-in.
/// </summary>
public sealed class RalteVelApiClient
{
    /// <summary>
    /// Redirects are off so a reply can never carry a request, or its bearer, to another host.
    /// </summary>
    private static readonly HttpClient SharedClient = new(
        new HttpClientHandler { AllowAutoRedirect = false });

    private readonly HttpClient client;
    private readonly string baseUrl;
    /// <summary>
    /// The account of this instance's last sign-in; the batch call names no account of its own.
    /// </summary>
    private string? signedInAccount;

    public RalteVelApiClient(string baseUrl)
    {
        this.baseUrl = ClientEnvironment.RequireApiBase(baseUrl);
        client = SharedClient;
    }

    /// <summary>
    /// Sends through the given handler (a test transport) to the same base; the handler stays the
    /// caller's to dispose.
    /// </summary>
    public RalteVelApiClient(HttpMessageHandler handler)
    {
        baseUrl = ClientEnvironment.ApiBaseUrl;
        client = new HttpClient(handler, disposeHandler: false);
    }

    /// <summary>
    /// Signs in by account name: the session is cleared first, and the bearer in the reply is
    /// stored under the generation taken then, so a sign-out during the request wins. A reply
    /// without a bearer leaves the session empty.
    /// </summary>
    public async Task<UserInfoResult> GetUserInfoAsync(string account)
    {
        var requested = account.Trim();
        var generation = CustomerAuthSession.Clear();
        var (status, text) = await PostAsync("api/user/info", new { account = requested }, null, default);
        using var document = ReadOk(status, text);
        var data = document.RootElement.GetProperty("data");
        var resolved = Text(data, "account") is { Length: > 0 } named ? named.Trim() : requested;
        if (Text(data, "token") is { } token)
        {
            CustomerAuthSession.Set(generation, baseUrl, resolved, token, Integer(data, "token_expires_at"));
        }
        signedInAccount = resolved;
        var devices = Property(data, "items", out var items) && items.ValueKind == JsonValueKind.Array
            ? items.EnumerateArray().Select(item => Device(item, resolved)).ToList()
            : [];
        return new UserInfoResult(resolved, (int)Integer(data, "balance"), devices);
    }

    public Task<DeviceSessionResult> StartDeviceAsync(string account, string systemDeviceId) =>
        RequestSessionAsync("api/user/devices/start", account, systemDeviceId, DevicePowerRequestKind.Start, null, default);

    public Task<DeviceSessionResult> RestartDeviceAsync(string account, string systemDeviceId) =>
        RequestSessionAsync("api/user/devices/restart", account, systemDeviceId, DevicePowerRequestKind.Restart, null, default);

    /// <summary>
    /// Opens a live-view session; an iPhone passes its connection request, whose echo comes back
    /// in DeviceSessionResult.IOSConnection. That request starts an iOS session, so its refusals
    /// (an occupied slot among them) are read as those of a start.
    /// </summary>
    public Task<DeviceSessionResult> EnterDeviceAsync(
        string account,
        string systemDeviceId,
        CancellationToken cancellationToken = default,
        IOSConnectionRequest? connection = null) =>
        RequestSessionAsync("api/user/devices/enter", account, systemDeviceId,
            connection is null ? DevicePowerRequestKind.Enter : DevicePowerRequestKind.Start, connection, cancellationToken);

    public async Task StopDeviceAsync(string account, string systemDeviceId)
    {
        var (status, text) = await PostAsync(
            "api/user/devices/stop",
            new { account, system_device_id = systemDeviceId },
            Bearer(account),
            default);
        DevicePowerRequestResponse.EnsureAccepted(status, text, DevicePowerRequestKind.Stop);
    }

    public async Task<DevicePowerStatusResult> GetDevicePowerStatusAsync(
        string account,
        string systemDeviceId,
        CancellationToken cancellationToken)
    {
        var (status, text) = await PostAsync(
            "api/user/devices/power-status",
            new { account, system_device_id = systemDeviceId },
            Bearer(account),
            cancellationToken);
        return DevicePowerStatusResponse.Parse(status, text, systemDeviceId);
    }

    public async Task<DeviceLineQualityResult> CheckDeviceLineQualityAsync(
        string account,
        string systemDeviceId,
        CancellationToken cancellationToken)
    {
        var (status, text) = await PostAsync(
            "api/user/devices/line-quality",
            new { account, system_device_id = systemDeviceId },
            Bearer(account),
            cancellationToken);
        return DeviceLineQualityResponse.Parse(status, text, systemDeviceId);
    }

    /// <summary>
    /// Returns the remark the service stored; empty means the device is back to its default name.
    /// </summary>
    public async Task<string?> UpdateOwnedDeviceRemarkAsync(string account, string systemDeviceId, string remark)
    {
        var (status, text) = await PostAsync(
            "api/user/devices/remark",
            new { account, system_device_id = systemDeviceId, remark },
            Bearer(account),
            default);
        using var document = ReadOk(status, text);
        return Text(document.RootElement.GetProperty("data"), "remark");
    }

    /// <summary>
    /// Runs freeze, unfreeze, enable, disable or delete on the devices of the signed-in account.
    /// </summary>
    public async Task<BatchActionResult> RunBatchActionAsync(string action, string[] systemDeviceIds)
    {
        var account = signedInAccount ?? string.Empty;
        var (status, text) = await PostAsync(
            "api/user/devices/batch",
            new { account, action, system_device_ids = systemDeviceIds },
            Bearer(account),
            default);
        using var document = ReadOk(status, text);
        var data = document.RootElement.GetProperty("data");
        var failures = Property(data, "failures", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(item => item.ValueKind == JsonValueKind.String ? item.GetString() ?? "" : "").ToList()
            : [];
        return new BatchActionResult(action, (int)Integer(data, "success_count"), (int)Integer(data, "failed_count"), failures);
    }

    public async Task<WorkspaceSyncResult> SyncWorkspaceStateAsync(string account, CancellationToken cancellationToken)
    {
        var (status, text) = await PostAsync("api/user/workspace/sync", new { account }, Bearer(account), cancellationToken);
        using var document = WorkspaceSyncResponse.Read(status, text);
        return WorkspaceSyncResponse.Parse(SyncData(document));
    }

    /// <summary>
    /// Sends the groups with the revision they were based on; the service answers 409 when its
    /// revision has moved on.
    /// </summary>
    public async Task<AccountDeviceGroups> SaveDeviceGroupsAsync(
        string account,
        AccountDeviceGroups groups,
        CancellationToken cancellationToken)
    {
        var (status, text) = await PostAsync(
            "api/user/workspace/groups",
            new { account, revision = groups.Revision, names = groups.Names, assignments = groups.Assignments },
            Bearer(account),
            cancellationToken);
        using var document = WorkspaceSyncResponse.Read(status, text);
        return WorkspaceSyncResponse.Groups(SyncData(document));
    }

    /// <summary>
    /// Ends the local session before asking the service to revoke the bearer, so no later call
    /// sends it whatever the service answers.
    /// </summary>
    public async Task LogoutAsync(string account)
    {
        var bearer = Bearer(account);
        CustomerAuthSession.Clear();
        if (bearer is null)
        {
            return;
        }
        var (status, text) = await PostAsync("api/user/logout", new { account }, bearer, default);
        ReadOk(status, text).Dispose();
    }

    private string? Bearer(string account) => CustomerAuthSession.GetToken(baseUrl, account);

    private async Task<DeviceSessionResult> RequestSessionAsync(
        string path,
        string account,
        string systemDeviceId,
        DevicePowerRequestKind kind,
        IOSConnectionRequest? connection,
        CancellationToken cancellationToken)
    {
        var (status, text) = await PostAsync(
            path,
            new { account, system_device_id = systemDeviceId, connection },
            Bearer(account),
            cancellationToken);
        DevicePowerRequestResponse.EnsureAccepted(status, text, kind);
        // An accepted reply without a usable address leaves the outcome unknown.
        using var document = JsonDocument.Parse(text);
        if (!Property(document.RootElement, "data", out var data) ||
            Text(data, "url") is not { } url ||
            !Uri.TryCreate(url, UriKind.Absolute, out _))
        {
            throw DevicePowerRequestResponse.Unconfirmed();
        }
        var accepted = Property(data, "connection", out var echo) && echo.ValueKind == JsonValueKind.Object
            ? echo.Deserialize<IOSConnectionResult>()
            : null;
        return new DeviceSessionResult(url, systemDeviceId, accepted);
    }

    private async Task<(HttpStatusCode Status, string Text)> PostAsync<T>(
        string path,
        T body,
        string? bearer,
        CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, ClientEnvironment.ResolveApiUri(baseUrl, path))
        {
            Content = JsonContent.Create(body)
        };
        if (bearer is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        }
        using HttpResponseMessage response = await client.SendAsync(request, cancellationToken);
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        // Invalidate drops the bearer only while it is still the current one.
        if (bearer is not null && response.StatusCode == HttpStatusCode.Unauthorized)
        {
            CustomerAuthSession.Invalidate(bearer);
        }
        return (response.StatusCode, text);
    }

    /// <summary>
    /// Accepts a 2xx reply with status "ok" and a data object; anything else throws with the
    /// machine code (or the HTTP status), never the service's own message.
    /// </summary>
    private static JsonDocument ReadOk(HttpStatusCode status, string text)
    {
        JsonDocument? document = null;
        try { document = JsonDocument.Parse(text); } catch (JsonException) { }
        var root = document?.RootElement ?? default;
        if ((int)status is >= 200 and < 300 && Text(root, "status") == "ok" &&
            Property(root, "data", out var data) && data.ValueKind == JsonValueKind.Object)
        {
            return document!;
        }
        var code = Text(root, "code") ?? "HTTP " + (int)status;
        document?.Dispose();
        throw new InvalidOperationException($"服务未完成请求（{code}）。");
    }

    private static JsonElement SyncData(JsonDocument document) =>
        Property(document.RootElement, "data", out var data) && data.ValueKind == JsonValueKind.Object
            ? data
            : throw new WorkspaceSyncException("WORKSPACE_SYNC_INVALID");

    /// <summary>
    /// Maps one owned device. The wire names are the service's: connected_days carries the
    /// provider serial, network.ip the provider device id, network.country_id the OS version.
    /// </summary>
    private static DevicePreviewModel Device(JsonElement item, string account)
    {
        Property(item, "network", out var network);
        var platform = Text(item, "device_platform") ?? "android";
        var name = Text(item, "device_run_name") ?? string.Empty;
        var remark = Text(item, "remark");
        var providerId = Text(network, "ip") ?? string.Empty;
        var capabilities = string.Equals(platform, "ios", StringComparison.OrdinalIgnoreCase)
            ? DeviceCapabilities.IOSHost
            : DeviceCapabilities.BrateBex;
        return new DevicePreviewModel
        {
            SystemDeviceId = Text(item, "system_device_id") ?? string.Empty,
            EnvironmentSerial = providerId,
            Platform = platform,
            DefaultDisplayName = name,
            DisplayName = string.IsNullOrWhiteSpace(remark) ? name : remark,
            SerialNo = Text(item, "connected_days") ?? string.Empty,
            GroupName = Text(network, "group_name") ?? string.Empty,
            BrandModel = Text(item, "brand_model") ?? string.Empty,
            BoundUser = string.Empty,
            BindingAccount = account,
            RuntimeStatus = Text(item, "runtime_status") ?? "READY",
            HostStatus = Text(item, "host_status") ?? "not_applicable",
            HasActiveLease = Property(item, "has_active_lease", out var lease) && lease.ValueKind == JsonValueKind.True,
            Capabilities = capabilities with { PowerControlVersion = (int)Integer(item, "power_control_version") },
            ProviderDeviceId = providerId,
            DeviceRegion = Text(network, "country_code") ?? string.Empty,
            OsVersion = Text(network, "country_id") ?? string.Empty,
            ProviderGroupName = Text(network, "group_name") ?? string.Empty,
            DeviceTags = Property(network, "tags", out var tags) && tags.ValueKind == JsonValueKind.Array
                ? tags.EnumerateArray().Where(tag => tag.ValueKind == JsonValueKind.String).Select(tag => tag.GetString()!).ToArray()
                : [],
            IsOnline = string.Equals(Text(item, "online_status"), "ONLINE", StringComparison.OrdinalIgnoreCase),
            CanControl = Text(item, "status") == "active",
            IsFrozen = Text(item, "status") == "frozen",
            IsListed = Property(item, "listed", out var listed) && listed.ValueKind == JsonValueKind.True,
        };
    }

    private static bool Property(JsonElement value, string name, out JsonElement property)
    {
        property = default;
        return value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out property);
    }

    private static string? Text(JsonElement value, string name) =>
        Property(value, name, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString() : null;

    private static long Integer(JsonElement value, string name) =>
        Property(value, name, out var property) && property.ValueKind == JsonValueKind.Number &&
        property.TryGetInt64(out var number) ? number : 0;
}
