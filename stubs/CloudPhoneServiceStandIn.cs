// Stand-in for the RalteVel cloud-phone service behind ClientEnvironment.ApiBaseUrl. The real
// service signs customers in and commands cloud phones on other machines, so it is not rebuilt:
// this in-memory HttpMessageHandler keeps accounts, devices, account groups, bearers and the
// announcement, answers the routes RalteVelApiClient and ClientAnnouncementService send in the
// shapes their parsers read, and changes its state as the service would. Used by the tests only.
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace calveLor.Stubs;

internal sealed class CloudPhoneServiceStandIn : HttpMessageHandler
{
    internal sealed class Device
    {
        internal required string Id { get; init; }
        internal required string Account { get; init; }
        internal string Name { get; init; } = "";
        internal string Remark { get; set; } = "";
        internal string Platform { get; init; } = "android";
        internal string Serial { get; init; } = "";
        internal string ProviderId { get; init; } = "";
        internal string Region { get; init; } = "";
        internal string OsVersion { get; init; } = "";
        internal string Group { get; init; } = "";
        internal string[] Tags { get; init; } = [];
        /// <summary>0 online, 1 starting, 2 offline, 3 expired.</summary>
        internal int ProviderStatus { get; set; } = 2;
        /// <summary>False while the provider takes commands but does not confirm them.</summary>
        internal bool ProviderAnswers { get; set; } = true;
        internal bool Frozen { get; set; }
        internal bool Listed { get; set; } = true;
        /// <summary>Latency in ms of each probe through the device's proxy, null for a timeout;
        /// empty when no proxy is configured.</summary>
        internal double?[] LineSamples { get; set; } = [];
        internal string? LiveUrl { get; set; }
        internal string? IOSOwner { get; set; }
        internal string? IOSSession { get; set; }
    }

    private sealed record Bearer(string Account, long ExpiresAt);

    private sealed class AccountGroups
    {
        internal long Revision;
        internal bool Initialized;
        internal List<string> Names = [];
        internal Dictionary<string, string> Assignments = new(StringComparer.OrdinalIgnoreCase);
    }

    private readonly object gate = new();
    private readonly Dictionary<string, Bearer> bearers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, AccountGroups> groups = new(StringComparer.Ordinal);
    private long sessions;
    private long announcementRevision;

    internal Dictionary<string, int> Balances { get; } = new(StringComparer.Ordinal);
    internal List<Device> Devices { get; } = [];
    /// <summary>False for a service without the workspace routes (sync and group save).</summary>
    internal bool WorkspaceSyncSupported { get; set; } = true;
    internal (string Title, string Content, long PublishedAt, long UpdatedAt)? Announcement { get; private set; }

    internal void PublishAnnouncement(string title, string content)
    {
        var now = Now();
        Announcement = (title, content, Announcement?.PublishedAt ?? now, now);
        announcementRevision++;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.RequestUri is not { Scheme: "https", Host: "api.service.example", Port: 443 } uri)
            throw new HttpRequestException("No route to " + request.RequestUri);
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        JsonDocument? document = null;
        try { document = JsonDocument.Parse(body); } catch (JsonException) { }
        using (document)
        lock (gate)
        {
            var input = document?.RootElement ?? default;
            var route = uri.AbsolutePath;
            if (route == "/api/client/announcement" && request.Method == HttpMethod.Get)
                return AnnouncementReply();
            Func<string, JsonElement, HttpResponseMessage>? handler = route switch
            {
                "/api/user/devices/start" => (account, data) => Power(account, data, "start"),
                "/api/user/devices/stop" => (account, data) => Power(account, data, "stop"),
                "/api/user/devices/restart" => (account, data) => Power(account, data, "restart"),
                "/api/user/devices/enter" => (account, data) => Power(account, data, "enter"),
                "/api/user/devices/power-status" => PowerStatus,
                "/api/user/devices/line-quality" => LineQuality,
                "/api/user/devices/remark" => Remark,
                "/api/user/devices/batch" => Batch,
                "/api/user/workspace/sync" when WorkspaceSyncSupported => Sync,
                "/api/user/workspace/groups" when WorkspaceSyncSupported => SaveGroups,
                "/api/user/logout" => (_, _) =>
                {
                    bearers.Remove(request.Headers.Authorization!.Parameter!);
                    return Ok(new { });
                },
                _ => null,
            };
            if (route == "/api/user/info" && request.Method == HttpMethod.Post)
                return SignIn(Text(input, "account"));
            if (handler is null || request.Method != HttpMethod.Post)
                return Reply(HttpStatusCode.NotFound, new { status = "error" });

            // Every other route acts for the account its bearer was issued to.
            var account = Text(input, "account") ?? "";
            var token = request.Headers.Authorization is { Scheme: "Bearer" } header ? header.Parameter : null;
            if (token is null)
                return Error(HttpStatusCode.Unauthorized, "CUSTOMER_AUTH_REQUIRED");
            if (!bearers.TryGetValue(token, out var bearer) || bearer.ExpiresAt <= Now())
                return Error(HttpStatusCode.Unauthorized, "CUSTOMER_SESSION_INVALID");
            if (bearer.Account != account)
                return Error(HttpStatusCode.Forbidden, "CUSTOMER_ACCOUNT_MISMATCH");
            return handler(account, input);
        }
    }

    private HttpResponseMessage SignIn(string? account)
    {
        if (account is null || !Balances.TryGetValue(account, out var balance))
            return Error(HttpStatusCode.NotFound, "USER_NOT_FOUND");
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        var expiresAt = Now() + 3_600_000;
        bearers[token] = new Bearer(account, expiresAt);
        var owned = Devices.Where(device => device.Account == account).ToList();
        return Ok(new
        {
            account,
            balance,
            total_count = owned.Count,
            token,
            token_expires_at = expiresAt,
            items = owned.Select(device => new
            {
                system_device_id = device.Id,
                device_run_name = device.Name,
                remark = device.Remark,
                connected_days = device.Serial,
                status = device.Frozen ? "frozen" : "active",
                online_status = device.ProviderStatus == 0 ? "ONLINE" : "OFFLINE",
                device_platform = device.Platform,
                listed = device.Listed,
                power_control_version = 1,
                runtime_status = device.ProviderStatus == 0 ? "READY" : "STOPPED",
                host_status = "online",
                has_active_lease = device.ProviderStatus != 3,
                network = new
                {
                    ip = device.ProviderId,
                    country_code = device.Region,
                    country_id = device.OsVersion,
                    group_name = device.Group,
                    tags = device.Tags,
                },
            }),
        });
    }

    private HttpResponseMessage Power(string account, JsonElement input, string action)
    {
        if (Find(account, input) is not { } device)
            return Error(HttpStatusCode.NotFound, "DEVICE_NOT_FOUND");
        if (device.ProviderStatus == 3)
            return Error(HttpStatusCode.Forbidden, "DEVICE_EXPIRED");
        if (device.Frozen)
            return Error(HttpStatusCode.Forbidden, "DEVICE_FROZEN");
        if (action == "restart" && device.ProviderStatus != 0)
            return Error(HttpStatusCode.Conflict, "DEVICE_RUNTIME_UNAVAILABLE");
        var ios = device.Platform == "ios";
        Property(input, "connection", out var connection);
        var owner = Text(connection, "ownerToken");
        if (action == "enter" && ios)
        {
            if (owner is null || Text(connection, "requestId") is null)
                return Error(HttpStatusCode.BadRequest, "INVALID_REQUEST");
            var takeover = Property(connection, "takeover", out var flag) && flag.ValueKind == JsonValueKind.True;
            if (device.IOSOwner is not null && device.IOSOwner != owner && !takeover)
                return Error(HttpStatusCode.Conflict, "IOS_CUSTOMER_SLOT_OCCUPIED");
        }
        // The command went to the provider, which did not confirm it: the state may or may not
        // have changed, so it is left as it was.
        if (!device.ProviderAnswers)
            return Error(HttpStatusCode.GatewayTimeout, "DEVICE_PROVIDER_TIMEOUT");

        if (action == "stop")
        {
            device.ProviderStatus = 2;
            device.LiveUrl = device.IOSOwner = device.IOSSession = null;
            return Ok(new { system_device_id = device.Id });
        }
        device.ProviderStatus = 0;
        var session = ++sessions;
        object? echo = null;
        if (ios && action == "enter")
        {
            device.IOSOwner = owner;
            device.IOSSession = $"ios_session_{session}";
            device.LiveUrl = $"https://api.service.example/ios-remote/session/{device.IOSSession}/rtc";
            echo = new { ownerToken = owner, sessionId = device.IOSSession, requestId = Text(connection, "requestId") };
        }
        else
        {
            device.LiveUrl = $"https://mobile.bratebex.com/mobile.html?device={device.ProviderId}&session={session}";
        }
        return Ok(new { system_device_id = device.Id, url = device.LiveUrl, connection = echo });
    }

    private HttpResponseMessage PowerStatus(string account, JsonElement input)
    {
        if (Find(account, input) is not { } device)
            return Error(HttpStatusCode.NotFound, "DEVICE_NOT_FOUND");
        return Ok(PowerState(device));
    }

    private static object PowerState(Device device) => new
    {
        system_device_id = device.Id,
        power_state = device.ProviderStatus switch { 0 => "online", 1 => "starting", 2 => "offline", _ => "expired" },
        source = "bratebex_phone_status",
        verified = true,
        provider_status = device.ProviderStatus,
        checked_at = Now(),
    };

    /// <summary>
    /// Grades the device's proxy probes: the score is the success rate less one point per 10 ms of
    /// median latency, and 90/75/60/40 are the A/B/C/D floors.
    /// </summary>
    private HttpResponseMessage LineQuality(string account, JsonElement input)
    {
        if (Find(account, input) is not { } device)
            return Error(HttpStatusCode.NotFound, "DEVICE_NOT_FOUND");
        if (device.ProviderStatus == 3)
            return Error(HttpStatusCode.Forbidden, "DEVICE_EXPIRED");
        if (device.LineSamples.Length == 0)
            return Error(HttpStatusCode.Conflict, "DEVICE_PROXY_NOT_CONFIGURED");
        var samples = device.LineSamples.Take(5).ToArray();
        var answered = samples.Where(sample => sample.HasValue).Select(sample => sample!.Value).ToArray();
        var sorted = answered.Order().ToArray();
        var rate = answered.Length * 100.0 / samples.Length;
        double? median = sorted.Length == 0 ? null
            : sorted.Length % 2 == 1 ? sorted[sorted.Length / 2]
            : (sorted[sorted.Length / 2 - 1] + sorted[sorted.Length / 2]) / 2;
        double? p95 = sorted.Length == 0 ? null : sorted[(int)Math.Ceiling(sorted.Length * 0.95) - 1];
        double? jitter = sorted.Length == 0 ? null
            : answered.Length == 1 ? 0 : answered.Zip(answered.Skip(1), (a, b) => Math.Abs(a - b)).Average();
        var score = sorted.Length == 0 ? 0 : Math.Clamp(Math.Round(rate - median!.Value / 10), 0, 100);
        var grade = sorted.Length == 0 ? "F" : score >= 90 ? "A" : score >= 75 ? "B" : score >= 60 ? "C" : score >= 40 ? "D" : "F";
        return Ok(new
        {
            system_device_id = device.Id,
            source = "server_proxy_http",
            checked_at = Now(),
            sample_count = samples.Length,
            success_count = answered.Length,
            timeout_count = samples.Length - answered.Length,
            success_rate = rate,
            quality_score = score,
            quality_grade = grade,
            median_latency_ms = median,
            p95_latency_ms = p95,
            jitter_ms = jitter,
        });
    }

    private HttpResponseMessage Remark(string account, JsonElement input)
    {
        if (Find(account, input) is not { } device)
            return Error(HttpStatusCode.NotFound, "DEVICE_NOT_FOUND");
        device.Remark = (Text(input, "remark") ?? "").Trim();
        return Ok(new { system_device_id = device.Id, remark = device.Remark });
    }

    private HttpResponseMessage Batch(string account, JsonElement input)
    {
        var action = Text(input, "action");
        if (action is not ("freeze" or "unfreeze" or "enable" or "disable" or "delete") ||
            !Property(input, "system_device_ids", out var ids) || ids.ValueKind != JsonValueKind.Array)
            return Error(HttpStatusCode.BadRequest, "INVALID_REQUEST");
        var failures = new List<string>();
        foreach (var id in ids.EnumerateArray().Select(id => id.GetString() ?? ""))
        {
            var device = Devices.FirstOrDefault(item => item.Account == account && item.Id == id);
            if (device is null)
            {
                failures.Add(id + ": DEVICE_NOT_FOUND");
                continue;
            }
            switch (action)
            {
                case "freeze": device.Frozen = true; break;
                case "unfreeze": device.Frozen = false; break;
                case "enable": device.Listed = true; break;
                case "disable": device.Listed = false; break;
                default:
                    Devices.Remove(device);
                    Groups(account).Assignments.Remove(device.Id);
                    break;
            }
        }
        var total = ids.GetArrayLength();
        return Ok(new { action, success_count = total - failures.Count, failed_count = failures.Count, failures });
    }

    private HttpResponseMessage Sync(string account, JsonElement input) => Ok(new
    {
        groups = GroupsReply(Groups(account)),
        power_states = Devices.Where(device => device.Account == account).Select(PowerState),
    });

    private HttpResponseMessage SaveGroups(string account, JsonElement input)
    {
        var current = Groups(account);
        if (!Property(input, "revision", out var revision) || revision.ValueKind != JsonValueKind.Number ||
            !Property(input, "names", out var names) || names.ValueKind != JsonValueKind.Array ||
            !Property(input, "assignments", out var assignments) || assignments.ValueKind != JsonValueKind.Object)
            return Error(HttpStatusCode.BadRequest, "INVALID_REQUEST");
        if (revision.GetInt64() != current.Revision)
            return Error(HttpStatusCode.Conflict, "GROUP_REVISION_CONFLICT");
        current.Names = names.EnumerateArray().Select(name => name.GetString() ?? "").ToList();
        current.Assignments.Clear();
        // Only the account's own devices keep an assignment.
        foreach (var pair in assignments.EnumerateObject())
            if (Devices.Any(device => device.Account == account && device.Id == pair.Name))
                current.Assignments[pair.Name] = pair.Value.GetString() ?? "";
        current.Revision++;
        current.Initialized = true;
        return Ok(new { groups = GroupsReply(current) });
    }

    private AccountGroups Groups(string account)
    {
        if (!groups.TryGetValue(account, out var value))
            groups[account] = value = new AccountGroups();
        return value;
    }

    private static object GroupsReply(AccountGroups value) => new
    {
        revision = value.Revision,
        initialized = value.Initialized,
        names = value.Names,
        assignments = value.Assignments,
    };

    private HttpResponseMessage AnnouncementReply() => Ok(new
    {
        announcement = Announcement is { } current
            ? new
            {
                title = current.Title,
                content = current.Content,
                revision = announcementRevision,
                published_at = current.PublishedAt,
                updated_at = current.UpdatedAt,
            }
            : null,
    });

    private Device? Find(string account, JsonElement input)
    {
        // Ids are matched ignoring case, and replies carry the id as the service stores it.
        var id = Text(input, "system_device_id");
        return Devices.FirstOrDefault(device =>
            device.Account == account && string.Equals(device.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private static HttpResponseMessage Ok(object data) => Reply(HttpStatusCode.OK, new { status = "ok", data });

    private static HttpResponseMessage Error(HttpStatusCode status, string code) =>
        Reply(status, new { status = "error", code });

    private static HttpResponseMessage Reply(HttpStatusCode status, object body) =>
        new(status) { Content = JsonContent.Create(body) };

    private static bool Property(JsonElement value, string name, out JsonElement property)
    {
        property = default;
        return value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out property);
    }

    private static string? Text(JsonElement value, string name) =>
        Property(value, name, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString() : null;
}
