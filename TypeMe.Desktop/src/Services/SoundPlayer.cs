/*
 * Plays short alert sounds by copying bundled audio assets into a cache folder and passing the
 * file path to the first command-line player found on PATH. Each public Play method returns at
 * once. Extraction, player lookup and playback run on a pool thread, and any failure there just
 * means no sound.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Platform;

namespace TypeMe.Desktop.Services;

/// <summary>
/// Plays sound effects from embedded AvaloniaResource assets.
/// Resources are extracted to <c>~/.cache/typeme/sounds/</c> on first use so
/// external players (paplay/aplay/ffplay) can read them from the file system.
/// Playback runs in a fire-and-forget Task to keep the UI thread free.
/// </summary>
public sealed class SoundPlayer
{
    /// <summary>
    /// This is checked when a sound is requested, so turning it off does not stop sounds already
    /// started.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Plays uhoh.wav — new incoming message.</summary>
    public void PlayIncoming() => Play("uhoh.wav");

    /// <summary>Plays type.wav — keyboard clicks while composing.</summary>
    public void PlayKeyClick() => Play("type.wav");

    /// <summary>Plays online.wav — someone in buddy list came online.</summary>
    public void PlayOnline() => Play("online.wav");

    // -----------------------------------------------------------------------
    // Implementation
    // -----------------------------------------------------------------------

    private readonly string _cacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache", "typeme", "sounds");

    /// <summary>
    /// Fires a background task that extracts the asset and plays it.
    /// Never throws; failures are silently ignored.
    /// </summary>
    private void Play(string assetName)
    {
        if (!Enabled) return;
        _ = Task.Run(() =>
        {
            try
            {
                var wavPath = EnsureExtracted(assetName);
                // Null means the asset could not be extracted, so nothing plays.
                if (wavPath is null) return;

                var player = FindPlayer();
                if (player is null) return;

                // paplay and aplay receive only the file path; any other player, here ffplay, is
                // told to open no window, to exit at the end and to print nothing.
                string[] args = player.Contains("paplay") || player.Contains("aplay")
                    ? new[] { wavPath }
                    : new[] { "-nodisp", "-autoexit", "-loglevel", "quiet", wavPath };

                var psi = new ProcessStartInfo(player, args)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError  = true,
                    UseShellExecute        = false,
                };
                using var proc = Process.Start(psi);
                // The task waits at most three seconds for the player before disposing the handle.
                proc?.WaitForExit(milliseconds: 3_000);
            }
            catch { /* sounds are optional */ }
        });
    }

    /// <summary>
    /// Copies the embedded asset to the cache directory if not already there.
    /// Returns the full path of the extracted file, or null on failure.
    /// </summary>
    private string? EnsureExtracted(string assetName)
    {
        try
        {
            Directory.CreateDirectory(_cacheDir);
            var destPath = Path.Combine(_cacheDir, assetName);
            // An existing cached file is reused as is, so extraction happens once per asset per
            // user.
            if (File.Exists(destPath)) return destPath;

            var uri = new Uri($"avares://typeme/Assets/sounds/{assetName}");
            using var src = AssetLoader.Open(uri);
            // The copy goes to a file of its own and takes the asset's name only when complete, so
            // neither a sound played at the same time nor a later run finds half a file.
            var partPath = Path.Combine(_cacheDir, Path.GetRandomFileName());
            using (var dst = File.Create(partPath)) src.CopyTo(dst);
            File.Move(partPath, destPath, overwrite: true);
            return destPath;
        }
        catch { return null; }
    }

    /// <summary>Returns the first available audio player binary on PATH.</summary>
    private static string? FindPlayer()
    {
        // The array order sets the preference: paplay, then aplay, then ffplay. The search repeats
        // on every sound.
        foreach (var name in new[] { "paplay", "aplay", "ffplay" })
        {
            var path = Which(name);
            if (path is not null) return path;
        }
        return null;
    }

    private static string? Which(string name)
    {
        // Directories are tried in PATH order, and only the file's existence is checked. With PATH
        // unset, the single empty entry makes the bare name resolve against the working directory.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            var candidate = Path.Combine(dir, name);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
}
