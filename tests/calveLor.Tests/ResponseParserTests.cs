/*
 * Feeds hand-written reply bodies directly to the static parsers and validators for power status,
 * power requests, line quality and workspace sync, with no HTTP involved. Several theories start
 * from a valid body and change one fragment with string Replace. The unchanged body is parsed
 * first, so the refusal that follows is caused by that single change. Each refusal is then checked
 * by its exception Code.
 */
using System.Net;
using System.Text.Json;
using calveLor.Services;

namespace calveLor.Tests;

/// <summary>
/// The reply rules of the power, line-quality and workspace parsers that the service stand-in
/// never sends (RalteVelApiClientTests takes the paths it does). Bodies are written with ' for ".
/// </summary>
public sealed class ResponseParserTests
{
    /// <summary>
    /// Every apostrophe becomes a double quote, so no body here can contain a literal apostrophe.
    /// </summary>
    private static string J(string text) => text.Replace('\'', '"');

    /// <summary>
    /// The power status must say ok, name the asked-for device, carry verified as a JSON boolean,
    /// and have a nonzero check time and the expected source. Changing power_state or
    /// provider_status on its own makes it unconfirmed.
    /// </summary>
    private const string PowerStatus =
        "{'status':'ok','data':{'system_device_id':'d1','power_state':'offline','source':'bratebex_phone_status'," +
        "'verified':true,'provider_status':2,'checked_at':1700000000000}}";

    [Theory]
    [InlineData("'power_state':'offline'", "'power_state':'online'")]
    [InlineData("'provider_status':2", "'provider_status':7")]
    [InlineData("'verified':true", "'verified':'true'")]
    [InlineData("'checked_at':1700000000000", "'checked_at':0")]
    [InlineData("'source':'bratebex_phone_status'", "'source':'cache'")]
    [InlineData("'status':'ok'", "'status':'error'")]
    public void APowerStatusThatIsNotFullyVerifiedIsUnconfirmed(string field, string replacement)
    {
        // The unchanged body parses, so the failure below comes from the one replaced fragment,
        // for example verified written as a string.
        Assert.Equal("offline", DevicePowerStatusResponse.Parse(HttpStatusCode.OK, J(PowerStatus), "d1").PowerState);

        var error = Assert.Throws<DevicePowerStatusException>(() =>
            DevicePowerStatusResponse.Parse(HttpStatusCode.OK, J(PowerStatus.Replace(field, replacement)), "d1"));

        Assert.Equal("DEVICE_POWER_STATUS_UNCONFIRMED", error.Code);
    }

    [Theory]
    [InlineData(404, "{'status':'error'}", "DEVICE_POWER_STATUS_UNSUPPORTED")]
    [InlineData(405, "", "DEVICE_POWER_STATUS_UNSUPPORTED")]
    [InlineData(502, "{'status':'error','code':'DEVICE_PROVIDER_TIMEOUT'}", "DEVICE_POWER_STATUS_UNCONFIRMED")]
    public void APowerStatusRefusalWithoutAKnownCodeIsReadByItsStatus(int status, string body, string code)
    {
        // 404 and 405 read as the route being absent, whatever the body, even an empty one. A 502
        // with an unrecognised code reads as unconfirmed.
        var error = Assert.Throws<DevicePowerStatusException>(() =>
            DevicePowerStatusResponse.Parse((HttpStatusCode)status, J(body), "d1"));

        Assert.Equal(code, error.Code);
    }

    [Theory]
    [InlineData(409, "{'status':'error','code':'IOS_RESUME_STALE'}", "Resume", "IOS_RESUME_STALE")]
    [InlineData(409, "{'status':'error','code':'DEVICE_EXPIRED'}", "Start", null)]
    [InlineData(409, "{'status':'error','code':'IOS_RESUME_STALE'}", "Start", null)]
    [InlineData(409, "{'status':'error','code':'IOS_CUSTOMER_SLOT_OCCUPIED'}", "Enter", null)]
    [InlineData(403, "{'code':'DEVICE_EXPIRED'}", "Stop", null)]
    [InlineData(200, "{'status':'ok','status':'ok'}", "Stop", null)]
    [InlineData(200, "['ok']", "Stop", null)]
    [InlineData(200, "<html>", "Stop", null)]
    public void APowerRequestIsRefusedForSureOnlyWhenCodeStatusAndKindAgree(
        int status, string body, string kind, string? confirmedCode)
    {
        // Only the Resume row, IOS_RESUME_STALE on 409, is a confirmed refusal. Every other row,
        // including 200 replies with a duplicate status key, an array or HTML, must give
        // DEVICE_POWER_OUTCOME_UNKNOWN with OutcomeUnknown set.
        var error = Assert.Throws<DevicePowerRequestException>(() =>
            DevicePowerRequestResponse.EnsureAccepted((HttpStatusCode)status, J(body), Enum.Parse<DevicePowerRequestKind>(kind)));

        Assert.Equal((confirmedCode ?? "DEVICE_POWER_OUTCOME_UNKNOWN", confirmedCode is null), (error.Code, error.OutcomeUnknown));
    }

    [Theory]
    [InlineData(401, "", "LINE_QUALITY_ACCESS_DENIED")]
    [InlineData(404, "{'status':'error','code':'USER_FROZEN'}", "LINE_QUALITY_ACCESS_DENIED")]
    [InlineData(404, "{'status':'error'}", "LINE_QUALITY_UNSUPPORTED")]
    [InlineData(409, "{'status':'error','code':'DEVICE_LINE_QUALITY_UNSUPPORTED'}", "LINE_QUALITY_UNSUPPORTED")]
    [InlineData(500, "{'status':'error','code':'PROBE_CRASHED'}", "LINE_QUALITY_UNCONFIRMED")]
    public void ALineQualityRefusalIsMappedToTheCodeShown(int status, string body, string code)
    {
        // 401, and USER_FROZEN even on 404, read as access denied. 404 with no code, and the
        // unsupported code on 409, read as unsupported. An unknown code on 500 is unconfirmed.
        var error = Assert.Throws<DeviceLineQualityException>(() =>
            DeviceLineQualityResponse.Parse((HttpStatusCode)status, J(body), "d1"));

        Assert.Equal(code, error.Code);
    }

    [Fact]
    public void ALineWithoutAnswersNeedsItsLatenciesNullNotMissing()
    {
        // With no successful sample, each latency field must be present as null. Leaving jitter_ms
        // out entirely makes the reply invalid.
        const string noAnswers =
            "{'status':'ok','data':{'system_device_id':'d1','source':'server_proxy_http','checked_at':1700000000000," +
            "'sample_count':3,'success_count':0,'timeout_count':3,'success_rate':0,'quality_score':0,'quality_grade':'F'," +
            "'median_latency_ms':null,'p95_latency_ms':null,'jitter_ms':null}}";

        var result = DeviceLineQualityResponse.Parse(HttpStatusCode.OK, J(noAnswers), "d1");

        Assert.Equal((0, 3), (result.SuccessCount, result.TimeoutCount));
        Assert.Null(result.MedianLatencyMs);
        var missing = Assert.Throws<DeviceLineQualityException>(() =>
            DeviceLineQualityResponse.Parse(HttpStatusCode.OK, J(noAnswers.Replace(",'jitter_ms':null", "")), "d1"));
        Assert.Equal("LINE_QUALITY_INVALID_RESPONSE", missing.Code);
    }

    /// <summary>
    /// A measurement that Validate accepts for d1. Each Inconsistent row is derived from it with
    /// one or a few fields changed.
    /// </summary>
    private static readonly DeviceLineQualityResult Measured =
        new("d1", "server_proxy_http", 1_700_000_000_000, 3, 3, 100, 180, 210, 12, 0, "A", 95);

    /// <summary>
    /// The rows are: the device id in upper case, a different source, a p95 of 150, a missing
    /// median, a changed success rate, one timeout, grade E, and two all-failed variants. The first
    /// variant keeps its latencies, and the second keeps a zero timeout count and its grade.
    /// </summary>
    public static TheoryData<DeviceLineQualityResult> Inconsistent => new()
    {
        Measured with { SystemDeviceId = "D1" },
        Measured with { Source = "client_probe" },
        Measured with { P95LatencyMs = 150 },
        Measured with { MedianLatencyMs = null },
        Measured with { SuccessRate = 50 },
        Measured with { TimeoutCount = 1 },
        Measured with { QualityGrade = "E" },
        Measured with { SuccessCount = 0, SuccessRate = 0, TimeoutCount = 3, QualityGrade = "F", QualityScore = 0 },
        Measured with { SuccessCount = 0, SuccessRate = 0, MedianLatencyMs = null, P95LatencyMs = null, JitterMs = null },
    };

    [Theory]
    [MemberData(nameof(Inconsistent))]
    public void AnInconsistentLineQualityIsNotShown(DeviceLineQualityResult result)
    {
        // The base passes first, so each row's failure comes from its own change.
        DeviceLineQualityResponse.Validate(Measured, "d1");

        var error = Assert.Throws<DeviceLineQualityException>(() => DeviceLineQualityResponse.Validate(result, "d1"));

        Assert.Equal("LINE_QUALITY_INVALID_RESPONSE", error.Code);
    }

    [Theory]
    [InlineData(409, "{'status':'error','code':'DEVICE_BUSY'}", "WORKSPACE_SYNC_UNAVAILABLE")]
    [InlineData(404, "{'status':'error','code':'USER_NOT_FOUND'}", "WORKSPACE_SYNC_UNAVAILABLE")]
    [InlineData(404, "{'status':'error','code':'WORKSPACE_SYNC_UNSUPPORTED'}", "WORKSPACE_SYNC_UNSUPPORTED")]
    [InlineData(405, "{'status':'error','code':'ANY'}", "WORKSPACE_SYNC_UNSUPPORTED")]
    [InlineData(200, "{'status':'error'}", "WORKSPACE_SYNC_UNAVAILABLE")]
    [InlineData(200, "<html>", "WORKSPACE_SYNC_UNAVAILABLE")]
    public void AWorkspaceReplyIsReadByStatusAndCode(int status, string body, string code)
    {
        // 405 with any code, or 404 carrying WORKSPACE_SYNC_UNSUPPORTED, means unsupported. 404
        // with another code, 409, and 200 replies that say error or are not JSON are unavailable.
        var error = Assert.Throws<WorkspaceSyncException>(() => WorkspaceSyncResponse.Read((HttpStatusCode)status, J(body)));

        Assert.Equal(code, error.Code);
    }

    /// <summary>
    /// The group fields sit flat in the reply object. Each replacement below breaks one rule: a
    /// revision of -1, initialized as a number, names that clash ignoring case, a name that is not
    /// a string or is blank, or an assignment that fails.
    /// </summary>
    private const string FlatGroups = "'revision':2,'initialized':true,'names':['Live','双机'],'assignments':{'d1':'Live'}";

    [Theory]
    [InlineData("'revision':2", "'revision':-1")]
    [InlineData("'initialized':true", "'initialized':1")]
    [InlineData("['Live','双机']", "['Live','live']")]
    [InlineData("['Live','双机']", "['Live',7]")]
    [InlineData("['Live','双机']", "['Live',' ']")]
    [InlineData("{'d1':'Live'}", "{'d1':'live'}")]
    [InlineData("{'d1':'Live'}", "{'d1':'Live','D1':'双机'}")]
    public void GroupsWithAnyInvalidNameOrAssignmentAreRejected(string field, string replacement)
    {
        using var valid = JsonDocument.Parse(J("{" + FlatGroups + "}"));
        // The key d1 is found when looked up as D1, so assignment keys ignore case, and d1 beside
        // D1 counts as a duplicate. Assignment values must match a name exactly, so live does not
        // match Live.
        Assert.Equal("Live", WorkspaceSyncResponse.Groups(valid.RootElement).Assignments["D1"]);
        using var document = JsonDocument.Parse(J("{" + FlatGroups.Replace(field, replacement) + "}"));

        var error = Assert.Throws<WorkspaceSyncException>(() => WorkspaceSyncResponse.Groups(document.RootElement));

        Assert.Equal("WORKSPACE_SYNC_INVALID", error.Code);
    }

    /// <summary>
    /// An unverified state carries no source and may only say unknown. The parser gives it the
    /// source provider_unavailable.
    /// </summary>
    private const string UnverifiedState = "{'system_device_id':'d1','power_state':'unknown','verified':false}";
    private const string VerifiedState =
        "{'system_device_id':'d2','power_state':'online','source':'bratebex_phone_status','verified':true,'provider_status':0,'checked_at':5}";

    [Theory]
    [InlineData("'power_state':'unknown'", "'power_state':'online'")]
    [InlineData("'checked_at':5", "'checked_at':0")]
    [InlineData("'source':'bratebex_phone_status'", "'source':'cache'")]
    [InlineData("'system_device_id':'d2'", "'system_device_id':'D1'")]
    public void APowerStateInASyncMustBeVerifiedOrSayUnknown(string field, string replacement)
    {
        // Sync appends a power_states array to the flat group fields, so one object carries both.
        static string Sync(string states) => J("{" + FlatGroups + ",'power_states':[" + states + "]}");
        using var valid = JsonDocument.Parse(Sync(UnverifiedState + "," + VerifiedState));
        var parsed = WorkspaceSyncResponse.Parse(valid.RootElement).PowerStates;
        Assert.Equal(("provider_unavailable", "online"), (parsed[0].Source, parsed[1].PowerState));
        // Refused changes: an unverified state claiming online, a verified one with a zero check
        // time or another source, and d2 renamed D1, which clashes with the first entry's d1
        // ignoring case.
        using var document = JsonDocument.Parse(Sync((UnverifiedState + "," + VerifiedState).Replace(field, replacement)));

        var error = Assert.Throws<WorkspaceSyncException>(() => WorkspaceSyncResponse.Parse(document.RootElement));

        Assert.Equal("WORKSPACE_SYNC_INVALID", error.Code);
    }
}
