/*
 * Remembers the last account name in a JSON file under the user's local application data folder.
 * GetSavedAccount reads it back and treats a missing, unreadable or blank record as none.
 * SaveAccount writes the trimmed name or clears the file when the name is blank. ClearSavedAccount
 * deletes the file and ignores errors. The only state is the file path, and each call works on the
 * file directly.
 */
using System.IO;
using System.Text.Json;
using calveLor.Models;

namespace calveLor.Services;

public sealed class ClientSessionService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string sessionFilePath;

    public ClientSessionService()
    {
        string root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalteVel Windows",
            "session");
        sessionFilePath = Path.Combine(root, "client-session.json");
    }

    public string? GetSavedAccount()
    {
        // Any IO or JSON error yields null, so a corrupt file acts like having no saved account.
        try
        {
            if (!File.Exists(sessionFilePath))
            {
                return null;
            }

            string json = File.ReadAllText(sessionFilePath);
            ClientSessionRecord? record = JsonSerializer.Deserialize<ClientSessionRecord>(json);

            return string.IsNullOrWhiteSpace(record?.Account) ? null : record.Account.Trim();
        }
        catch
        {
            return null;
        }
    }

    public void SaveAccount(string? account)
    {
        string normalized = account?.Trim() ?? string.Empty;
        // A null, empty or whitespace-only account removes the saved file instead of storing
        // blanks.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ClearSavedAccount();
            return;
        }

        // Unlike reading and clearing, directory or write errors here reach the caller.
        _ = Directory.CreateDirectory(Path.GetDirectoryName(sessionFilePath)!);
        string json = JsonSerializer.Serialize(new ClientSessionRecord { Account = normalized }, JsonOptions);
        File.WriteAllText(sessionFilePath, json);
    }

    public void ClearSavedAccount()
    {
        try
        {
            if (File.Exists(sessionFilePath))
            {
                File.Delete(sessionFilePath);
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// With no naming policy, the property is serialized under the key "Account".
    /// </summary>
    private sealed class ClientSessionRecord
    {
        public string? Account { get; set; }
    }
}
