/*
 * Starts Avalonia with the App class, platform detection, the Inter font and trace logging under a
 * classic desktop lifetime.
 */
using System;
using Avalonia;

namespace TypeMe.Desktop;

static class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
