using calveLor.Services;
using calveLor.Stubs;

namespace calveLor.Tests;

/// <summary>
/// RalteVelApiClient through the cloud-phone service stand-in. CustomerAuthSession is process-wide,
/// so every test that signs in belongs to this collection.
/// </summary>
[Collection(nameof(CustomerAuthSession))]
public sealed class RalteVelApiClientTests
{
    private const string Account = "alice";
    private readonly CloudPhoneServiceStandIn service = new();
    private readonly RalteVelApiClient client;

    public RalteVelApiClientTests()
    {
        service.Balances[Account] = 120;
        service.Balances["bob"] = 0;
        // sim-a1 has full card data and three line samples, sim-a2 starts at provider status 2,
        // sim-i1 is an iPhone, sim-x1 is at status 3 and reads as expired below, and sim-b1
        // belongs to bob.
        service.Devices.AddRange(
        [
            new() { Id = "sim-a1", Account = Account, Name = "云机 1", Serial = "71", ProviderId = "100000000000000001",
                Region = "HK", OsVersion = "13", Tags = ["主号"], ProviderStatus = 0, LineSamples = [180, 210, 190] },
            new() { Id = "sim-a2", Account = Account, Name = "云机 2", ProviderStatus = 2 },
            new() { Id = "sim-i1", Account = Account, Name = "iPhone 1", Platform = "ios", ProviderStatus = 0 },
            new() { Id = "sim-x1", Account = Account, Name = "过期机", ProviderStatus = 3 },
            new() { Id = "sim-b1", Account = "bob", Name = "别人的", ProviderStatus = 0 },
        ]);
        client = new RalteVelApiClient(service);
    }

    private CloudPhoneServiceStandIn.Device Device(string id) => service.Devices.Single(device => device.Id == id);

    [Fact]
    public async Task SignInReturnsTheAccountAndItsDevicesAndTheBearerCarriesLaterCalls()
    {
        // The account is given with spaces and comes back trimmed. bob's device is not among the
        // owned ones.
        var info = await client.GetUserInfoAsync(" alice ");

        Assert.Equal((Account, 120), (info.Account, info.Balance));
        Assert.Equal(["sim-a1", "sim-a2", "sim-i1", "sim-x1"], info.OwnedDevices.Select(device => device.SystemDeviceId));
        var first = info.OwnedDevices[0];
        // The client formats the card labels: the region code HK becomes the label shown, OS
        // version 13 gains an Android prefix, and the one tag becomes the tags label.
        Assert.Equal(("云机 1", "71", "100000000000000001", "中国香港", "Android 13", "主号"),
            (first.DisplayName, first.CardSerialLabel, first.CardDeviceIdLabel, first.CardRegionLabel,
             first.CardPlatformVersionLabel, first.CardTagsLabel));
        Assert.True(first.IsOnline && first.CanControl && first.Capabilities.PowerControlVersion >= 1);
        Assert.NotNull(CustomerAuthSession.GetToken(ClientEnvironment.ApiBaseUrl, Account));
        Assert.Equal("online", (await client.GetDevicePowerStatusAsync(Account, "sim-a1", default)).PowerState);

        // A restarted service no longer knows the bearer: the client drops it.
        var restarted = new CloudPhoneServiceStandIn();
        await Assert.ThrowsAsync<DevicePowerStatusException>(() =>
            new RalteVelApiClient(restarted).GetDevicePowerStatusAsync(Account, "sim-a1", default));
        Assert.Null(CustomerAuthSession.GetToken(ClientEnvironment.ApiBaseUrl, Account));
    }

    [Fact]
    public async Task StartStopAndRestartChangeThePowerStateAndHandOutSessions()
    {
        await client.GetUserInfoAsync(Account);

        // Starting sim-a2 returns a session URL that the sidebar bridge accepts as a source, and
        // sim-a2 then reads as online.
        var started = await client.StartDeviceAsync(Account, "sim-a2");
        Assert.True(BrateBexSidebarBridge.IsTrustedSource(new Uri(started.Url)));
        Assert.Equal("online", (await client.GetDevicePowerStatusAsync(Account, "sim-a2", default)).PowerState);

        await client.StopDeviceAsync(Account, "sim-a2");
        Assert.Equal("offline", (await client.GetDevicePowerStatusAsync(Account, "sim-a2", default)).PowerState);

        var restarted = await client.RestartDeviceAsync(Account, "sim-a1");
        Assert.Equal(Device("sim-a1").LiveUrl, restarted.Url);
        Assert.NotEqual(started.Url, restarted.Url);
    }

    [Fact]
    public async Task EnteringAnIPhoneEchoesTheConnectionThatTheConnectionStateAccepts()
    {
        await client.GetUserInfoAsync(Account);
        using var state = new IOSConnectionState();
        var request = state.Begin();

        var session = await client.EnterDeviceAsync(Account, "sim-i1", default, request);

        state.Accept(request, session);
        Assert.True(IOSRemoteUri.IsSessionRtc(new Uri(session.Url)));
        Assert.Equal(request.OwnerToken, Device("sim-i1").IOSOwner);
    }

    [Fact]
    public async Task AnIPhoneHeldByAnotherWindowIsARefusalThatOnlyATakeoverOvercomes()
    {
        await client.GetUserInfoAsync(Account);
        using var other = new IOSConnectionState();
        var held = other.Begin();
        // A second state holds sim-i1 first, so an Enter carrying another owner token is refused
        // with a confirmed code and OutcomeUnknown set to false.
        other.Accept(held, await client.EnterDeviceAsync(Account, "sim-i1", default, held));
        using var state = new IOSConnectionState();
        var request = state.Begin();

        var occupied = await Assert.ThrowsAsync<DevicePowerRequestException>(() =>
            client.EnterDeviceAsync(Account, "sim-i1", default, request));

        Assert.Equal(("IOS_CUSTOMER_SLOT_OCCUPIED", false), (occupied.Code, occupied.OutcomeUnknown));
        // The refused request is rejected first. ConfirmTakeover then gives a request that the
        // service lets through, and its token replaces the other state's as owner.
        state.Reject(request);
        var takeover = state.ConfirmTakeover();
        state.Accept(takeover, await client.EnterDeviceAsync(Account, "sim-i1", default, takeover));
        Assert.Equal(takeover.OwnerToken, Device("sim-i1").IOSOwner);
    }

    [Fact]
    public async Task PowerStatusReportsTheVerifiedProviderState()
    {
        await client.GetUserInfoAsync(Account);

        // sim-x1 was seeded at provider status 3, which comes back as a verified expired state.
        var status = await client.GetDevicePowerStatusAsync(Account, "sim-x1", default);

        Assert.Equal(("sim-x1", "expired", true, 3), (status.SystemDeviceId, status.PowerState, status.Verified, status.ProviderStatus));
    }

    [Fact]
    public async Task LineQualityComesBackForTheRequestedDevice()
    {
        await client.GetUserInfoAsync(Account);

        // Samples 180, 210 and 190 give a median of 190 and, with only three samples, a p95 equal
        // to the largest, 210. All three count as successes.
        var result = await client.CheckDeviceLineQualityAsync(Account, "sim-a1", default);

        Assert.Equal(("sim-a1", 3, 3, 190d, 210d), (result.SystemDeviceId, result.SampleCount, result.SuccessCount,
            result.MedianLatencyMs, result.P95LatencyMs));
        // sim-a2 has no line samples seeded, and the refusal arrives as LINE_QUALITY_NO_PROXY.
        var unconfigured = await Assert.ThrowsAsync<DeviceLineQualityException>(() =>
            client.CheckDeviceLineQualityAsync(Account, "sim-a2", default));
        Assert.Equal("LINE_QUALITY_NO_PROXY", unconfigured.Code);
    }

    [Fact]
    public async Task ARemarkIsStoredAndAnEmptyOneRestoresTheDefaultName()
    {
        await client.GetUserInfoAsync(Account);

        // Index 1 is sim-a2 by seeding order. The remark becomes its display name, and an empty
        // remark is stored as empty and brings back the seeded name.
        Assert.Equal("直播机", await client.UpdateOwnedDeviceRemarkAsync(Account, "sim-a2", "直播机"));
        Assert.Equal("直播机", (await client.GetUserInfoAsync(Account)).OwnedDevices[1].DisplayName);

        Assert.Equal("", await client.UpdateOwnedDeviceRemarkAsync(Account, "sim-a2", ""));
        Assert.Equal("云机 2", (await client.GetUserInfoAsync(Account)).OwnedDevices[1].DisplayName);
    }

    [Fact]
    public async Task ABatchActionCountsEachDeviceAndTouchesOnlyTheAccountsOwn()
    {
        await client.GetUserInfoAsync(Account);

        // The batch call takes no account, only ids. The owned sim-a1 freezes and the foreign
        // sim-b1 does not, giving one success and one failure. A frozen device can no longer be
        // controlled.
        var result = await client.RunBatchActionAsync("freeze", ["sim-a1", "sim-b1"]);

        Assert.Equal((1, 1), (result.SuccessCount, result.FailedCount));
        var frozen = (await client.GetUserInfoAsync(Account)).OwnedDevices[0];
        Assert.True(frozen.IsFrozen && !frozen.CanControl);
        Assert.False(Device("sim-b1").Frozen);
    }

    [Fact]
    public async Task GroupsSaveOnTheSyncedRevisionAndAStaleRevisionConflicts()
    {
        await client.GetUserInfoAsync(Account);
        // A fresh account's groups are not yet initialized, and the same sync also returns
        // verified power states.
        var synced = await client.SyncWorkspaceStateAsync(Account, default);
        Assert.False(synced.Groups.Initialized);
        Assert.Contains(synced.PowerStates, state => state is { SystemDeviceId: "sim-a1", PowerState: "online" });

        // Saving on the synced revision raises it by one. Sending the same object again carries
        // the old revision and is refused with GROUP_REVISION_CONFLICT.
        var local = new AccountDeviceGroups(synced.Groups.Revision, true, ["双机"],
            new Dictionary<string, string> { ["sim-a1"] = "双机" });
        var saved = await client.SaveDeviceGroupsAsync(Account, local, default);

        Assert.Equal(synced.Groups.Revision + 1, saved.Revision);
        Assert.Equal("双机", (await client.SyncWorkspaceStateAsync(Account, default)).Groups.Assignments["sim-a1"]);
        var stale = await Assert.ThrowsAsync<WorkspaceSyncException>(() => client.SaveDeviceGroupsAsync(Account, local, default));
        Assert.Equal("GROUP_REVISION_CONFLICT", stale.Code);
    }

    [Fact]
    public async Task LogoutEndsTheSessionHereAndAtTheService()
    {
        await client.GetUserInfoAsync(Account);

        // A second client logs out, finding the bearer in the shared CustomerAuthSession.
        // Afterwards the first client has no token and is refused with CUSTOMER_AUTH_REQUIRED.
        await new RalteVelApiClient(service).LogoutAsync(Account);

        Assert.Null(CustomerAuthSession.GetToken(ClientEnvironment.ApiBaseUrl, Account));
        var refused = await Assert.ThrowsAsync<DevicePowerStatusException>(() =>
            client.GetDevicePowerStatusAsync(Account, "sim-a1", default));
        Assert.Equal("CUSTOMER_AUTH_REQUIRED", refused.Code);
    }

    [Fact]
    public async Task TheAnnouncementIsReadFromTheService()
    {
        // With nothing published, FetchAsync returns null. The first published announcement comes
        // back with revision 1.
        using var http = new HttpClient(service);
        var announcements = new ClientAnnouncementService(http);
        Assert.Null(await announcements.FetchAsync(default));

        service.PublishAnnouncement("维护通知", "今晚 23:00 维护。");
        var shown = await announcements.FetchAsync(default);

        Assert.Equal(("维护通知", "今晚 23:00 维护。", 1L), (shown?.Title, shown?.Content, shown?.Revision));
    }

    [Fact]
    public async Task AConfirmedRejectionIsToldApartFromAnUnknownOutcome()
    {
        await client.GetUserInfoAsync(Account);

        // sim-x1 is expired, so the service refuses Start with a confirmed code. When sim-a2's
        // provider stays silent, the client cannot tell whether the start happened and marks the
        // outcome unknown.
        var expired = await Assert.ThrowsAsync<DevicePowerRequestException>(() => client.StartDeviceAsync(Account, "sim-x1"));
        Assert.Equal(("DEVICE_EXPIRED", false), (expired.Code, expired.OutcomeUnknown));

        Device("sim-a2").ProviderAnswers = false;
        var unknown = await Assert.ThrowsAsync<DevicePowerRequestException>(() => client.StartDeviceAsync(Account, "sim-a2"));
        Assert.True(unknown.OutcomeUnknown);
    }

    [Fact]
    public async Task WorkspaceSyncWithoutTheRouteIsUnsupported()
    {
        await client.GetUserInfoAsync(Account);
        // Turning the route off after sign-in makes the sync fail with WORKSPACE_SYNC_UNSUPPORTED.
        service.WorkspaceSyncSupported = false;

        var unsupported = await Assert.ThrowsAsync<WorkspaceSyncException>(() => client.SyncWorkspaceStateAsync(Account, default));

        Assert.Equal("WORKSPACE_SYNC_UNSUPPORTED", unsupported.Code);
    }

    [Fact]
    public async Task APowerStatusForAnyOtherDeviceIsRejected()
    {
        await client.GetUserInfoAsync(Account);

        // The service answers for its own spelling of the id, which is not the device asked for.
        var respelled = await Assert.ThrowsAsync<DevicePowerStatusException>(() =>
            client.GetDevicePowerStatusAsync(Account, "SIM-A1", default));
        // A reply for a different spelling of the id counts as unconfirmed, while bob's device is
        // reported to alice as not found.
        Assert.Equal("DEVICE_POWER_STATUS_UNCONFIRMED", respelled.Code);
        var foreign = await Assert.ThrowsAsync<DevicePowerStatusException>(() =>
            client.GetDevicePowerStatusAsync(Account, "sim-b1", default));
        Assert.Equal("DEVICE_NOT_FOUND", foreign.Code);
    }

    [Fact]
    public void OnlyTheServiceBaseIsAccepted()
    {
        // A base URL other than ClientEnvironment.ApiBaseUrl throws InvalidOperationException when
        // the client is built.
        Assert.Throws<InvalidOperationException>(() => new RalteVelApiClient("https://api.workspace.example/"));
        _ = new RalteVelApiClient(ClientEnvironment.ApiBaseUrl);
    }
}
