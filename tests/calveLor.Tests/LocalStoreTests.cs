/*
 * Tests DeviceGroupStore, DeviceOrderStore, WorkspaceViewPreferences and ClientSessionService in a
 * temporary folder that is deleted after each test. Both per-account stores take the account
 * through SetAccount and treat it as trimmed and lower-cased. Each keeps that account's data in a
 * file named with the lowercase hex SHA-256 of the account. On first use the stores take over the
 * shared legacy file, keeping only data for the devices they are given. Several tests build a
 * second instance over the same folder to show that the state persists.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using calveLor.Services;

namespace calveLor.Tests;

/// <summary>
/// The local stores as MainViewModel and the pages use them: groups, device numbers,
/// the saved account and the view mode, each in a temporary folder.
/// </summary>
public sealed class LocalStoreTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("raltevel-local-store-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// Rebuilds the key in the file name: the SHA-256 of the account's UTF-8 bytes written as
    /// lowercase hex. The test can then check the exact name on disk.
    /// </summary>
    private static string AccountHash(string account) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account))).ToLowerInvariant();

    [Fact]
    public void GroupsAndAssignmentsSurviveANewStoreUnderTheAccountsHashedFile()
    {
        var store = new DeviceGroupStore(root);
        // The account is set as Alice and reopened below as " alice ", which shows that it is
        // trimmed and case-folded before hashing.
        store.SetAccount("Alice", ["sim-a1", "sim-a2"]);
        // The name is trimmed on creation, so the group is later assigned and read back without
        // its spaces.
        Assert.True(store.CreateGroup(" 双机 "));
        store.AssignDevice("sim-a1", "双机");

        var reopened = new DeviceGroupStore(root);
        reopened.SetAccount(" alice ", ["sim-a1", "sim-a2"]);

        Assert.True(File.Exists(Path.Combine(root, $"device-groups-{AccountHash("alice")}.json")));
        Assert.Equal(["双机"], reopened.GroupNames);
        Assert.Equal("双机", reopened.GetAssignment("sim-a1"));
        // sim-a2 was never assigned, so it reads as null.
        Assert.Null(reopened.GetAssignment("sim-a2"));
    }

    [Fact]
    public void AGroupNameIsUniqueIgnoringCaseAndDeletingItUngroupsItsDevices()
    {
        var store = new DeviceGroupStore(root);
        store.SetAccount("alice", ["sim-a1"]);
        Assert.True(store.CreateGroup("Live"));
        // Names compare ignoring case: LIVE is refused after Live, DeleteGroup finds Live when
        // given live, and deleting the group leaves sim-a1 unassigned.
        Assert.False(store.CreateGroup("LIVE"));
        store.AssignDevice("sim-a1", "Live");

        store.DeleteGroup("live");

        Assert.Empty(store.GroupNames);
        Assert.Null(store.GetAssignment("sim-a1"));
    }

    [Fact]
    public void TheExportCarriesOnlyOwnedDevicesInGroupsThatStillExist()
    {
        var store = new DeviceGroupStore(root);
        store.SetAccount("alice", ["sim-a1", "sim-a2", "sim-b1"]);
        store.CreateGroup("双机");
        store.AssignDevice("sim-a1", "双机");
        // sim-a2 points at a group that was never created, and sim-b1 is not in the owned list
        // passed to Export, so only sim-a1's assignment is exported.
        store.AssignDevice("sim-a2", "已删除");
        store.AssignDevice("sim-b1", "双机");

        // Export takes the revision and the owned ids. SIM-A1 still matches sim-a1, and the key
        // comes back as sim-a1.
        var export = store.Export(7, ["SIM-A1", "sim-a2"]);

        Assert.Equal((7L, true), (export.Revision, export.Initialized));
        Assert.Equal(["双机"], export.Names);
        var assigned = Assert.Single(export.Assignments);
        Assert.Equal(("sim-a1", "双机"), (assigned.Key, assigned.Value));
    }

    [Fact]
    public void AFirstUseMigratesTheLegacyFileForOwnedDevicesOnly()
    {
        // The legacy file has no account in its name. Its live assignment matches the group Live
        // ignoring case, Gone names no group, and Old, which is used only by the unowned sim-b1,
        // is not carried over.
        File.WriteAllText(Path.Combine(root, "device-groups.json"), """
            { "Groups": ["Live", "Old"],
              "DeviceAssignments": { "sim-a1": "live", "sim-a2": "Gone", "sim-b1": "Old" } }
            """);
        var store = new DeviceGroupStore(root);

        // The owned ids are given as SIM-A1, yet the assignment is read back under sim-a1. The
        // migrated data ends up in the account's hashed file.
        store.SetAccount("alice", ["SIM-A1", "sim-a2"]);

        Assert.Equal(["Live"], store.GroupNames);
        Assert.Equal("Live", store.GetAssignment("sim-a1"));
        Assert.Null(store.GetAssignment("sim-a2"));
        Assert.True(File.Exists(Path.Combine(root, $"device-groups-{AccountHash("alice")}.json")));
    }

    [Fact]
    public void ServerGroupsReplaceLocalOnesOnlyAfterARecoveryCopyIsKept()
    {
        var store = new DeviceGroupStore(root);
        // With no account set, PreserveLocalRecovery returns false.
        Assert.False(store.PreserveLocalRecovery());
        store.SetAccount("alice", ["sim-a1"]);
        store.CreateGroup("本机");
        store.AssignDevice("sim-a1", "本机");

        // The recovery copy is taken before ApplyServer replaces the local groups. The server's
        // entry for sim-b1 is dropped because sim-b1 is not in the owned list passed with it.
        Assert.True(store.PreserveLocalRecovery());
        store.ApplyServer(new AccountDeviceGroups(3, true, ["云端"],
            new Dictionary<string, string> { ["sim-a1"] = "云端", ["sim-b1"] = "云端" }), ["sim-a1"]);

        Assert.Equal("云端", store.GetAssignment("sim-a1"));
        Assert.Null(store.GetAssignment("sim-b1"));
        // The copy sits beside the account file with a .recovery- suffix and still holds the old
        // local assignment under DeviceAssignments.
        var recovery = Assert.Single(Directory.GetFiles(root, $"device-groups-{AccountHash("alice")}.json.recovery-*.json"));
        using (var copy = JsonDocument.Parse(File.ReadAllText(recovery)))
            Assert.Equal("本机", copy.RootElement.GetProperty("DeviceAssignments").GetProperty("sim-a1").GetString());

        // After ClearAccount there is no account, so CreateGroup returns false and no names
        // remain.
        store.ClearAccount();
        Assert.False(store.CreateGroup("新组"));
        Assert.Empty(store.GroupNames);
    }

    [Fact]
    public void DeviceNumbersFollowNameOrderAndASwapSurvivesANewStore()
    {
        var store = new DeviceOrderStore(root);
        store.SetAccount("Alice");
        // Numbers follow name order ignoring case. alpha comes before Beta, so d1 gets 1 and d2
        // gets 2, even though d2 is listed first.
        store.EnsureNumbers([("d2", "Beta"), ("d1", "alpha")]);
        Assert.Equal((1, 2), (store.GetNumber("d1"), store.GetNumber("d2")));

        // Giving d2 number 1 moves d1 to d2's old number 2. A new store set to " alice " reads the
        // swap back.
        Assert.True(store.SwapNumber("d2", 1));

        var reopened = new DeviceOrderStore(root);
        reopened.SetAccount(" alice ");
        Assert.Equal((2, 1), (reopened.GetNumber("d1"), reopened.GetNumber("d2")));
        Assert.True(File.Exists(Path.Combine(root, $"device-order-{AccountHash("alice")}.json")));
    }

    [Fact]
    public void NewDevicesAreNumberedAfterTheRestAndRemovedOnesLeaveNoGap()
    {
        var store = new DeviceOrderStore(root);
        store.SetAccount("alice");
        store.EnsureNumbers([("d1", "A"), ("d2", "B"), ("d3", "C")]);
        // After the swap, d3 is 1, d1 is 2 and d2 is 3. The next list drops d1 and adds d0. The
        // kept devices close up in number order, so d3 is 1 and d2 is 2, and d0 follows as 3 even
        // though its name 0 would sort first.
        store.SwapNumber("d3", 1);

        store.EnsureNumbers([("d0", "0"), ("d3", "C"), ("d2", "B")]);

        Assert.Equal((1, 2, 3), (store.GetNumber("d3"), store.GetNumber("d2"), store.GetNumber("d0")));
        // d1 is no longer listed, so it has no number and reads as int.MaxValue.
        Assert.Equal(int.MaxValue, store.GetNumber("d1"));
    }

    [Fact]
    public void ASwapIsRefusedForAnUnknownDeviceItsOwnNumberOrANumberOutOfRange()
    {
        var store = new DeviceOrderStore(root);
        store.SetAccount("alice");
        store.EnsureNumbers([("d1", "A"), ("d2", "B")]);

        // Three refusals: d9 is unknown, 1 is already d1's number, and 3 is beyond the two
        // devices. None of them changes any number.
        Assert.False(store.SwapNumber("d9", 1));
        Assert.False(store.SwapNumber("d1", 1));
        Assert.False(store.SwapNumber("d1", 3));
        Assert.Equal((1, 2), (store.GetNumber("d1"), store.GetNumber("d2")));
    }

    [Fact]
    public void AFirstUseCarriesOverLegacyNumbersOfListedDevices()
    {
        // Legacy numbers act only as an order. d9 is not listed and is ignored, d1 (5) and d2 (7)
        // become 1 and 2, and d3, which had no number, follows as 3 although its name A sorts
        // first.
        File.WriteAllText(Path.Combine(root, "device-order.json"), """{ "d1": 5, "d9": 2, "d2": 7 }""");
        var store = new DeviceOrderStore(root);
        store.SetAccount("alice");

        store.EnsureNumbers([("d3", "A"), ("d2", "B"), ("d1", "C")]);

        Assert.Equal((1, 2, 3), (store.GetNumber("d1"), store.GetNumber("d2"), store.GetNumber("d3")));
    }

    [Fact]
    public void TheViewModeIsKeptAsCardsOrSmall()
    {
        // The mode is matched exactly: small is kept, while Small reads back as cards.
        new WorkspaceViewPreferences(root).SaveMode("small");
        Assert.Equal("small", new WorkspaceViewPreferences(root).Mode);

        new WorkspaceViewPreferences(root).SaveMode("Small");
        Assert.Equal("cards", new WorkspaceViewPreferences(root).Mode);
    }

    /// <summary>
    /// ClientSessionService keeps its file under LocalApplicationData, which on Linux is
    /// XDG_DATA_HOME: it is pointed at the temporary folder only while the service is made, as the
    /// service fixes its path then.
    /// </summary>
    private ClientSessionService NewSessionService()
    {
        // The old value is restored in finally even if the assert or the constructor throws, so
        // other tests see the environment unchanged.
        var saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        try
        {
            // This fails the test if the runtime does not map LocalApplicationData to
            // XDG_DATA_HOME, rather than letting the service write outside the temporary folder.
            Assert.Equal(root, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            return new ClientSessionService();
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
        }
    }

    [Fact]
    public void TheSavedAccountIsReadByTheNextStartUntilCleared()
    {
        // Each step uses a new service, so the account can only pass through the file checked
        // next. The spaces are gone when it is read back.
        NewSessionService().SaveAccount(" alice ");

        Assert.True(File.Exists(Path.Combine(root, "RalteVel Windows", "session", "client-session.json")));
        Assert.Equal("alice", NewSessionService().GetSavedAccount());

        NewSessionService().ClearSavedAccount();
        Assert.Null(NewSessionService().GetSavedAccount());
    }

    [Fact]
    public void ABlankAccountClearsTheSavedOneAndABrokenFileGivesNone()
    {
        var service = NewSessionService();
        service.SaveAccount("alice");

        // A blank account removes the saved one instead of storing spaces. A file that is not
        // valid JSON reads as no account rather than throwing.
        service.SaveAccount("  ");
        Assert.Null(service.GetSavedAccount());

        File.WriteAllText(Path.Combine(root, "RalteVel Windows", "session", "client-session.json"), "{ broken");
        Assert.Null(service.GetSavedAccount());
    }
}
