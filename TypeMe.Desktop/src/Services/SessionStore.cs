/*
 * Saves, loads and deletes the signed-in user's session as one JSON file under the home folder's
 * .config/typeme directory. Save restricts the folder and the file to the owner where the platform
 * supports Unix file modes. Load and Clear never throw, so callers see a missing or unreadable
 * session as null.
 */
using System;
using System.IO;
using System.Text.Json;

namespace TypeMe.Desktop.Services;

/// <summary>
/// Session-wise persistence of current user TMN and raw token.
/// Stored in ~/.config/typeme/session.json.
/// </summary>
public sealed class SessionStore
{
    private static string ConfigDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "typeme");
    private static string SessionFile => Path.Combine(ConfigDir, "session.json");

    public sealed record StoredSession(
        long Tmn,
        string? Nick,
        string? Token,
        string? Server,
        bool Premium);

    public void Save(StoredSession session)
    {
        Directory.CreateDirectory(ConfigDir);
        try { File.SetUnixFileMode(ConfigDir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute); } catch { /* best-effort */ }
        File.WriteAllText(SessionFile, JsonSerializer.Serialize(session));
        // This runs after the write because the file must exist before its mode can be set.
        try { File.SetUnixFileMode(SessionFile, UnixFileMode.UserRead | UnixFileMode.UserWrite); } catch { /* best-effort */ }
    }

    public StoredSession? Load()
    {
        try
        {
            if (!File.Exists(SessionFile)) return null;
            // Malformed JSON or a read error goes to the catch and also gives null.
            return JsonSerializer.Deserialize<StoredSession>(File.ReadAllText(SessionFile));
        }
        catch { return null; }
    }

    public void Clear()
    {
        try { if (File.Exists(SessionFile)) File.Delete(SessionFile); } catch { /* best-effort */ }
    }
}
