/*
 * Switches the application between the light theme and the dark "C64" theme that an auto-login
 * entry can ask for.
 */
using System;
using Avalonia;
using Avalonia.Styling;

namespace TypeMe.Desktop.UI;

public static class Theme
{
    private static bool _c64;

    /// <summary>Setting it switches the application's theme variant to Dark (true) or Light.</summary>
    public static bool C64
    {
        get => _c64;
        set
        {
            _c64 = value;
            if (Application.Current != null)
                Application.Current.RequestedThemeVariant = value ? ThemeVariant.Dark : ThemeVariant.Light;
        }
    }

    /// <summary>"c64" and "dark" in any case are dark themes.</summary>
    public static bool IsDarkTheme(string? name) =>
        string.Equals(name, "c64", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, "dark", StringComparison.OrdinalIgnoreCase);
}
