/*
 * Reads the optional auto-login entry from autologin.json beside session.json and settings.json.
 * The program never writes the file; a missing, empty or unreadable one means no auto-login.
 */
using System;
using System.IO;
using System.Text.Json;

namespace TypeMe.Desktop.Services;

/// <summary>
/// Auto-login entry stored in ~/.config/typeme/autologin.json.
/// </summary>
public sealed class AutoLogin
{
    public string Server { get; set; } = ClientService.DefaultHost;
    public string Login { get; set; } = "";
    public string Password { get; set; } = "";
    public bool Encrypt { get; set; } = true;
    public bool AcceptInvalidCerts { get; set; }
    public string? UserAgent { get; set; }
    public string? Theme { get; set; }
    public bool StoreTicket { get; set; } = true;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "typeme", "autologin.json");

    public static bool TryLoad(out AutoLogin entry)
    {
        entry = new AutoLogin();
        try
        {
            if (!File.Exists(FilePath)) return false;
            var loaded = JsonSerializer.Deserialize<AutoLogin>(File.ReadAllText(FilePath));
            if (loaded == null) return false;
            entry = loaded;
            return true;
        }
        catch { return false; }
    }
}
