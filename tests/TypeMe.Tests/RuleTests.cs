/*
 * Checks rules that need no server: emoticon replacement, saving and loading settings and the
 * stored session, reading the auto-login file, and mapping theme names. The file cases write into
 * the config folder under the temporary HOME, then break or delete the files to show that loading
 * falls back to defaults, false or null instead of throwing. Only the last case runs headless,
 * because setting Theme.C64 changes the running application's theme variant.
 */
using Avalonia.Headless.XUnit;
using TypeMe.Desktop.Services;
using TypeMe.Desktop.UI;

namespace TypeMe.Tests;

public class RuleTests
{
    [Fact]
    public void Emoticons_replace_each_shortcut_in_order()
    {
        // Each shortcut appears once, apart from ":P:p:-P", which shows three spellings mapping to
        // one emoji even without spaces between them; the heart is followed by the variation
        // selector U+FE0F.
        Assert.Equal("🙂 🙁 😉 😛😛😛 😄 😮 😢 ❤\uFE0F 👍 👎 ✽", Emoticons.Apply(":-) :( ;) :P:p:-P :D :o :'( <3 (y) (n) (blume)"));
        Assert.Equal("kein Smiley: x", Emoticons.Apply("kein Smiley: x"));
        Assert.Equal("", Emoticons.Apply(""));
        // Null input comes back as null instead of an empty string.
        Assert.Null(Emoticons.Apply(null!));
    }

    [Fact]
    public void Settings_and_session_round_trip_and_a_missing_or_broken_file_gives_the_defaults()
    {
        var settingsFile = Path.Combine(Stand.ConfigDir, "settings.json");
        new Settings { AdvancedMode = false, IgnoredTmns = [7], NotifyOnlineTmns = [8] }.Save();
        var loaded = Settings.Load();
        Assert.Equal((false, 7L, 8L), (loaded.AdvancedMode, loaded.IgnoredTmns.Single(), loaded.NotifyOnlineTmns.Single()));
        // Unparsable JSON makes Load return the defaults, where AdvancedMode is true; a deleted
        // file gives empty lists.
        File.WriteAllText(settingsFile, "{kaputt");
        Assert.True(Settings.Load().AdvancedMode);
        File.Delete(settingsFile);
        Assert.Empty(Settings.Load().IgnoredTmns);

        var store = new SessionStore();
        var session = new SessionStore.StoredSession(100001, "Anna", "t0k3n", "localhost", true);
        store.Save(session);
        // Equality with the loaded value holds only if StoredSession compares by its fields, so it
        // shows that every field survived the round trip.
        Assert.Equal(session, store.Load());
        // Text that is not valid JSON makes Load return null instead of throwing.
        File.WriteAllText(Path.Combine(Stand.ConfigDir, "session.json"), "null?");
        Assert.Null(store.Load());
        store.Clear();
        Assert.Null(store.Load());
    }

    [AvaloniaFact]
    public void Auto_login_entry_defaults_and_a_broken_file_and_the_theme_names()
    {
        var file = Path.Combine(Stand.ConfigDir, "autologin.json");
        Directory.CreateDirectory(Stand.ConfigDir);
        File.WriteAllText(file, """{ "Server": "localhost", "Login": "100001", "Password": "x" }""");
        Assert.True(AutoLogin.TryLoad(out var s));
        // Only Server, Login and Password are given, so Encrypt and StoreTicket default to true
        // and AcceptInvalidCerts defaults to false.
        Assert.Equal(("localhost", true, true, false), (s.Server, s.Encrypt, s.StoreTicket, s.AcceptInvalidCerts));
        File.WriteAllText(file, "[");
        Assert.False(AutoLogin.TryLoad(out _));
        File.Delete(file);
        Assert.False(AutoLogin.TryLoad(out _));

        // IsDarkTheme ignores case and treats both Dark and C64 as dark; light and null are not
        // dark.
        Assert.True(Theme.IsDarkTheme("Dark") && Theme.IsDarkTheme("c64"));
        Assert.False(Theme.IsDarkTheme("light") || Theme.IsDarkTheme(null));
        // Turning C64 on requests the Dark variant and turning it off requests Light, so the test
        // ends by switching it off.
        Theme.C64 = true;
        Assert.Equal(Avalonia.Styling.ThemeVariant.Dark, Avalonia.Application.Current!.RequestedThemeVariant);
        Theme.C64 = false;
        Assert.Equal(Avalonia.Styling.ThemeVariant.Light, Avalonia.Application.Current!.RequestedThemeVariant);
    }
}
