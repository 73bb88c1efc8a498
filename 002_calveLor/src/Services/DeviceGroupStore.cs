/*
 * Keeps per-account device group names and device-to-group assignments as indented JSON files
 * under local app data. SetAccount comes first: it selects a file named by a hash of the
 * normalized account and loads it, or on first use migrates owned assignments from a shared legacy
 * file. Until then, and after ClearAccount, group edits are ignored. Each mutation rewrites the
 * whole file, and read and write failures are swallowed, so grouping keeps working in memory.
 * Export and ApplyServer exchange the record with a server form, filtered to owned device ids.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace calveLor.Services;

public sealed class DeviceGroupStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string directory;
    private readonly string legacyFilePath;
    /// <summary>
    /// Path of the current account's file, also used to detect a repeated SetAccount for the same
    /// account.
    /// </summary>
    private string? groupFilePath;
    private DeviceGroupRecord record = new();

    public DeviceGroupStore(string? storageDirectory = null)
    {
        var localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        directory = storageDirectory ?? Path.Combine(localApplicationData, "RalteVel Windows", "session");
        legacyFilePath = Path.Combine(directory, "device-groups.json");
    }

    public void SetAccount(string account, IEnumerable<string> ownedDeviceIds)
    {
        // Trimming and lowercasing make "Bob " and "bob" map to the same file. The SHA-256 hex
        // digest keeps the raw account out of the file name and always gives 64 characters.
        var normalizedAccount = account.Trim().ToLowerInvariant();
        if (normalizedAccount.Length == 0)
            throw new ArgumentException("An account is required.", nameof(account));
        var accountHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalizedAccount))).ToLowerInvariant();
        var accountFilePath = Path.Combine(directory, $"device-groups-{accountHash}.json");
        // Selecting the same account again keeps the in-memory record and doesn't reload it from
        // disk.
        if (groupFilePath == accountFilePath)
            return;

        groupFilePath = accountFilePath;
        if (File.Exists(groupFilePath))
        {
            record = ReadRecord(groupFilePath);
            return;
        }
        // Migration copies only assignments whose device this account owns and whose group exists
        // in the legacy group list, keeping the legacy spelling of the name. Legacy groups with no
        // migrated device are dropped.
        var legacy = ReadRecord(legacyFilePath);
        var owned = new HashSet<string>(ownedDeviceIds, StringComparer.OrdinalIgnoreCase);
        record = new DeviceGroupRecord();
        foreach (var assignment in legacy.DeviceAssignments)
        {
            if (!owned.Contains(assignment.Key) || string.IsNullOrWhiteSpace(assignment.Value))
                continue;
            var group = legacy.Groups.FirstOrDefault(candidate =>
                string.Equals(candidate, assignment.Value, StringComparison.OrdinalIgnoreCase));
            if (group is null)
                continue;
            if (!record.Groups.Contains(group, StringComparer.OrdinalIgnoreCase))
                record.Groups.Add(group);
            record.DeviceAssignments[assignment.Key] = group;
        }
        // Saving right away creates the account file, so a later SetAccount loads that file
        // instead of migrating again.
        Save();
    }

    public void ClearAccount()
    {
        groupFilePath = null;
        record = new DeviceGroupRecord();
    }

    /// <summary>
    /// Returns the current record's own list. SetAccount, ClearAccount and ApplyServer replace the
    /// record, so a reference taken earlier stops following changes.
    /// </summary>
    public IReadOnlyList<string> GroupNames => record.Groups;

    public string? GetAssignment(string? systemDeviceId)
    {
        if (string.IsNullOrWhiteSpace(systemDeviceId))
            return null;
        return record.DeviceAssignments.TryGetValue(systemDeviceId, out var group) ? group : null;
    }

    public bool CreateGroup(string? groupName)
    {
        if (groupFilePath is null)
            return false;

        var normalized = groupName?.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
            return false;

        // The duplicate check ignores case, so an existing "Lobby" makes "lobby" return false.
        if (record.Groups.Any(item => string.Equals(item, normalized, StringComparison.OrdinalIgnoreCase)))
            return false;

        record.Groups.Add(normalized);
        Save();
        return true;
    }

    public void DeleteGroup(string? groupName)
    {
        if (groupFilePath is null)
            return;

        var normalized = groupName?.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
            return;

        // Removes the group in any casing and unassigns its devices. ToList takes a snapshot of
        // the keys first, because a dictionary can't be changed while it is being enumerated.
        record.Groups.RemoveAll(item => string.Equals(item, normalized, StringComparison.OrdinalIgnoreCase));
        foreach (var assignedDevice in record.DeviceAssignments
                     .Where(pair => string.Equals(pair.Value, normalized, StringComparison.OrdinalIgnoreCase))
                     .Select(pair => pair.Key)
                     .ToList())
            record.DeviceAssignments.Remove(assignedDevice);
        Save();
    }

    public void AssignDevice(string? systemDeviceId, string? groupName)
    {
        if (groupFilePath is null)
            return;
        if (string.IsNullOrWhiteSpace(systemDeviceId))
            return;

        var normalized = groupName?.Trim();
        // A blank group name unassigns the device. A name missing from Groups is still stored, and
        // Export leaves that assignment out.
        if (string.IsNullOrWhiteSpace(normalized))
            record.DeviceAssignments.Remove(systemDeviceId);
        else
            record.DeviceAssignments[systemDeviceId] = normalized;
        Save();
    }

    /// <summary>
    /// Every group name is sent, but assignments are limited to owned devices whose group is still
    /// listed. For example, an owned device assigned to "Old", which isn't in Groups, is omitted.
    /// </summary>
    public AccountDeviceGroups Export(long revision, IEnumerable<string> ownedDeviceIds)
    {
        var owned = new HashSet<string>(ownedDeviceIds, StringComparer.OrdinalIgnoreCase);
        return new AccountDeviceGroups(
            revision,
            true,
            record.Groups.ToArray(),
            record.DeviceAssignments.Where(pair => owned.Contains(pair.Key)
                && record.Groups.Contains(pair.Value, StringComparer.OrdinalIgnoreCase))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase));
    }

    public bool PreserveLocalRecovery()
    {
        if (groupFilePath is null)
            return false;
        try
        {
            Directory.CreateDirectory(directory);
            // Each call writes a new file next to the account file with a random GUID suffix, so
            // earlier recovery copies are never overwritten. Any failure returns false.
            File.WriteAllText($"{groupFilePath}.recovery-{Guid.NewGuid():N}.json", JsonSerializer.Serialize(record, JsonOptions));
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void ApplyServer(AccountDeviceGroups groups, IEnumerable<string> ownedDeviceIds)
    {
        var owned = new HashSet<string>(ownedDeviceIds, StringComparer.OrdinalIgnoreCase);
        // The server copy replaces the local record entirely. Names are taken as sent, and only
        // assignments for owned devices are kept.
        record = new DeviceGroupRecord
        {
            Groups = groups.Names.ToList(),
            DeviceAssignments = groups.Assignments.Where(pair => owned.Contains(pair.Key))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase)
        };
        Save();
    }

    /// <summary>
    /// A missing file, invalid JSON or a null list all yield an empty record.
    /// </summary>
    private static DeviceGroupRecord ReadRecord(string path)
    {
        try
        {
            if (!File.Exists(path))
                return new DeviceGroupRecord();

            var record = JsonSerializer.Deserialize<DeviceGroupRecord>(File.ReadAllText(path));
            if (record?.Groups is not null && record.DeviceAssignments is not null)
                return record;
        }
        catch
        {
            // A corrupted grouping file should not prevent access to the user's live cameras.
        }

        return new DeviceGroupRecord();
    }

    private void Save()
    {
        if (groupFilePath is null)
            return;

        try
        {
            // The directory is created before each write, because it may not exist yet on the
            // first save.
            Directory.CreateDirectory(Path.GetDirectoryName(groupFilePath)!);
            File.WriteAllText(groupFilePath, JsonSerializer.Serialize(record, JsonOptions));
        }
        catch
        {
            // Grouping remains usable for this session if local persistence is unavailable.
        }
    }

    /// <summary>
    /// The serialized shape of a grouping file, written and read whole by Save, ReadRecord and
    /// PreserveLocalRecovery.
    /// </summary>
    private sealed class DeviceGroupRecord
    {
        public List<string> Groups { get; set; } = [];
        /// <summary>
        /// Device ids compare ignoring case, as in ApplyServer; assignments read from disk fill
        /// this dictionary instead of replacing it.
        /// </summary>
        [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
        public Dictionary<string, string> DeviceAssignments { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
