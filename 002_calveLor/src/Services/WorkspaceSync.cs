/*
 * Turns a workspace sync HTTP reply into typed group and power-state data, and separately keeps a
 * view-mode choice on disk. Read checks the status code and body and either returns the parsed
 * JSON or throws a WorkspaceSyncException whose Code names the failure. Parse then validates the
 * group section through Groups and every power-state entry, throwing WORKSPACE_SYNC_INVALID at the
 * first bad field, so a reply is accepted whole or not at all. WorkspaceViewPreferences reads its
 * mode once when constructed and writes it on each save.
 */
using System.Net.Http.Json;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using calveLor.Models;

namespace calveLor.Services;

/// <summary>
/// When built by Groups, Assignments maps device keys, compared ignoring case, to group names that
/// appear in Names.
/// </summary>
public sealed record AccountDeviceGroups(long Revision, bool Initialized, IReadOnlyList<string> Names, IReadOnlyDictionary<string, string> Assignments);

/// <summary>
/// PowerStates keep the order of the reply's power_states array.
/// </summary>
public sealed record WorkspaceSyncResult(AccountDeviceGroups Groups, IReadOnlyList<DevicePowerStatusResult> PowerStates);

/// <summary>
/// Code and Message carry the same string, so callers can branch on Code.
/// </summary>
public sealed class WorkspaceSyncException : InvalidOperationException { public WorkspaceSyncException(string code) : base(code) => Code = code; public string Code { get; } }

internal static class WorkspaceSyncResponse
{
    /// <summary>
    /// The checks run in this order. A 409 becomes a conflict only when the body's code says so. A
    /// 405 is always unsupported, because &amp;&amp; binds tighter than ||. A 404 is unsupported
    /// only when the body is not JSON, has no string code, or names WORKSPACE_SYNC_UNSUPPORTED, so
    /// a 404 with another code falls through to UNAVAILABLE. Any other non-2xx status, an
    /// unparseable body, or a "status" other than "ok" is UNAVAILABLE. Malformed JSON is swallowed
    /// and leaves payload null. The returned document belongs to the caller, who must dispose it.
    /// </summary>
    internal static JsonDocument Read(HttpStatusCode status,string text){JsonDocument payload=null;try{payload=JsonDocument.Parse(text);}catch(JsonException){} if(status==HttpStatusCode.Conflict&&payload!=null&&Text(payload.RootElement,"code")=="GROUP_REVISION_CONFLICT"){payload.Dispose();throw new WorkspaceSyncException("GROUP_REVISION_CONFLICT");} if(status==HttpStatusCode.MethodNotAllowed||status==HttpStatusCode.NotFound&&(payload==null||Text(payload.RootElement,"code") is null or "WORKSPACE_SYNC_UNSUPPORTED")){payload?.Dispose();throw new WorkspaceSyncException("WORKSPACE_SYNC_UNSUPPORTED");} if((int)status<200||(int)status>=300||payload==null||Text(payload.RootElement,"status")!="ok"){payload?.Dispose();throw new WorkspaceSyncException("WORKSPACE_SYNC_UNAVAILABLE");} return payload;}
    /// <summary>
    /// Accepts either the group fields directly or wrapped in a "groups" object. Names must be at
    /// most 100 non-blank strings of at most 80 characters, unique ignoring case; non-string entries
    /// become "" and so fail. Each assignment must point at a listed name matched exactly by case,
    /// and device keys may not repeat ignoring case.
    /// </summary>
    internal static AccountDeviceGroups Groups(JsonElement data){if(data.TryGetProperty("groups",out var nested))data=nested;if(!data.TryGetProperty("revision",out var revision)||revision.ValueKind!=JsonValueKind.Number||!revision.TryGetInt64(out var value)||value<0||!data.TryGetProperty("initialized",out var initialized)||initialized.ValueKind is not (JsonValueKind.True or JsonValueKind.False)||!data.TryGetProperty("names",out var namesElement)||namesElement.ValueKind!=JsonValueKind.Array||!data.TryGetProperty("assignments",out var assigned)||assigned.ValueKind!=JsonValueKind.Object)throw new WorkspaceSyncException("WORKSPACE_SYNC_INVALID");var names=namesElement.EnumerateArray().Select(x=>x.ValueKind==JsonValueKind.String?x.GetString()??"":"").ToArray();if(names.Length>100||names.Any(x=>string.IsNullOrWhiteSpace(x)||x.Length>80)||names.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=names.Length)throw new WorkspaceSyncException("WORKSPACE_SYNC_INVALID");var map=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);foreach(var p in assigned.EnumerateObject()){if(p.Value.ValueKind!=JsonValueKind.String||string.IsNullOrWhiteSpace(p.Name)||!names.Contains(p.Value.GetString(),StringComparer.Ordinal)||!map.TryAdd(p.Name,p.Value.GetString()!))throw new WorkspaceSyncException("WORKSPACE_SYNC_INVALID");}return new AccountDeviceGroups(value,initialized.GetBoolean(),names,map);}
    /// <summary>
    /// A verified state needs a positive checked_at, source "bratebex_phone_status" and a
    /// power_state matching provider_status (0 online, 1 starting, 2 offline, 3 expired); an
    /// unverified one must report "unknown". Any other shape, an empty id, or an id repeated
    /// ignoring case rejects the whole reply.
    /// </summary>
    internal static WorkspaceSyncResult Parse(JsonElement data){var groups=Groups(data);if(!data.TryGetProperty("power_states",out var states)||states.ValueKind!=JsonValueKind.Array)throw new WorkspaceSyncException("WORKSPACE_SYNC_INVALID");var result=new List<DevicePowerStatusResult>();var ids=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var state in states.EnumerateArray()){var id=Text(state,"system_device_id");var power=Text(state,"power_state");var source=Text(state,"source");var verified=state.TryGetProperty("verified",out var verifiedElement)&&verifiedElement.ValueKind==JsonValueKind.True;int? status=null;if(state.TryGetProperty("provider_status",out var providerStatus)&&providerStatus.ValueKind==JsonValueKind.Number&&providerStatus.TryGetInt32(out var code))status=code;var checkedAt=state.TryGetProperty("checked_at",out var checkedElement)&&checkedElement.ValueKind==JsonValueKind.Number&&checkedElement.TryGetInt64(out var timestamp)?timestamp:0;var expected=status switch{0=>"online",1=>"starting",2=>"offline",3=>"expired",_=>"unknown"};if(string.IsNullOrEmpty(id)||!ids.Add(id)||(verified&&checkedAt<=0)||(verified?source!="bratebex_phone_status"||expected=="unknown"||power!=expected:power!="unknown"))throw new WorkspaceSyncException("WORKSPACE_SYNC_INVALID");result.Add(new DevicePowerStatusResult(id,power,verified,source??"provider_unavailable",status,checkedAt));}return new WorkspaceSyncResult(groups,result);}
        /// <summary>
        /// Returns null for a non-object element, a missing key or a non-string value. A numeric
        /// "code" therefore counts as absent in Read, and a numeric device id fails Parse's
        /// empty-id check.
        /// </summary>
        private static string Text(JsonElement data,string key)
        {
            return data.ValueKind==JsonValueKind.Object&&data.TryGetProperty(key,out var value)&&value.ValueKind==JsonValueKind.String
                ? value.GetString()
                : null;
        }
}




public sealed class WorkspaceViewPreferences
{
    /// <summary>
    /// Stays null when persistence is off, so SaveMode then only updates memory.
    /// </summary>
    private readonly string? filePath;
    /// <summary>
    /// Used when no file exists or it cannot be read.
    /// </summary>
    private string mode = "cards";

    public WorkspaceViewPreferences(string? storageDirectory = null, bool persist = true)
    {
        if (!persist) { return; }
        // Without a given directory, a folder under the user's local application data is used.
        var directory = storageDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalteVel Windows", "preferences");
        filePath = Path.Combine(directory, "workspace-view.txt");
        // Trim drops a trailing newline. Read and access errors are ignored and keep the default.
        try { if (File.Exists(filePath)) { mode = Normalize(File.ReadAllText(filePath).Trim()); } }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Reads and writes no file, so it suits tests or sessions that should leave no saved choice.
    /// </summary>
    public static WorkspaceViewPreferences InMemory() => new(persist: false);
    public string Mode => mode;

    public void SaveMode(string value)
    {
        mode = Normalize(value);
        if (filePath is null) { return; }
        // The directory is created first because it may not exist on the first save. A failed
        // write still leaves the new mode in memory for this session.
        try { Directory.CreateDirectory(Path.GetDirectoryName(filePath)!); File.WriteAllText(filePath, mode); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Matching is exact, so "Small" or an empty file both become "cards".
    /// </summary>
    private static string Normalize(string value) => value == "small" ? "small" : "cards";
}
