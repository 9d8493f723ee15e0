/*
 * Holds user preferences and round-trips them as JSON to settings.json beside the session file; a
 * new instance has advanced mode on and empty contact lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace TypeMe.Desktop.Services;

/// <summary>
/// Per-user preferences persisted to ~/.config/typeme/settings.json.
/// </summary>
public sealed class Settings
{
    public bool AdvancedMode { get; set; } = true;
    public List<long> IgnoredTmns { get; set; } = new();
    public List<long> NotifyOnlineTmns { get; set; } = new();

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "typeme", "settings.json");

    public static Settings Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new Settings();
            // A missing file, a JSON null or unparsable content all fall back to the defaults, so
            // Load never throws.
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
        }
        catch { return new Settings(); }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Any error is swallowed, and the caller gets no sign that the save failed.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch { /* best-effort */ }
    }
}
