/*
 * What every test shares: HOME in a temporary folder, the Avalonia headless application built on
 * the real App, the server stand-in from stubs/ (started once, restarted only where a test needs
 * other options), and small helpers to log in, wait and find controls.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TypeMe.Core;
using TypeMe.Desktop.Services;
using TypeMe.Stub;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(TypeMe.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TypeMe.Tests.LetConnectionsEnd]

namespace TypeMe.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TypeMe.Desktop.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [ModuleInitializer]
    internal static void PointHomeAtTemp() =>
        Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("typeme-home").FullName);
}

/// <summary>
/// After each window test, runs the UI thread a little longer: a connection that the test closed ends
/// its read loop a moment later and asks for the dispatcher, which must not happen while the headless
/// session builds the next test's dispatcher (that test would get one that can't run).
/// </summary>
public sealed class LetConnectionsEndAttribute : Xunit.Sdk.BeforeAfterTestAttribute
{
    public override void After(System.Reflection.MethodInfo test)
    {
        if (!test.IsDefined(typeof(Avalonia.Headless.XUnit.AvaloniaFactAttribute), false)) return;
        for (var until = DateTime.UtcNow.AddMilliseconds(300); DateTime.UtcNow < until; Thread.Sleep(10))
            Dispatcher.UIThread.RunJobs();
    }
}

public static class Stand
{
    private static StubServer? _server;
    public static string Home => Environment.GetEnvironmentVariable("HOME")!;
    public static string ConfigDir => Path.Combine(Home, ".config", "typeme");

    /// <summary>The plain stand-in with the default users, started once.</summary>
    public static async Task EnsureAsync() { if (_server == null) await RestartAsync(); }

    /// <summary>A fresh stand-in with these options (and fresh state).</summary>
    public static async Task RestartAsync(params string[] args)
    {
        if (_server != null) await _server.StopAsync();
        _server = await StubServer.StartAsync(args.Contains("--tls")
            ? [.. args, "--cert", Environment.GetEnvironmentVariable("SSL_CERT_FILE")!] : args);
    }

    public static async Task<ClientService> LoginAsync(long tmn)
    {
        await EnsureAsync();
        var client = new ClientService(useTls: false);
        await client.LoginAsync("localhost", tmn.ToString(), Password(tmn));
        return client;
    }

    public static string Password(long tmn) => tmn switch
    {
        100001 => "anna123", 100002 => "bernd123", 100003 => "clara123", _ => "",
    };

    /// <summary>A raw realtime connection for the other side of a conversation.</summary>
    public static async Task<TmpConnection> ConnectAsync(long tmn, TmStatus status = TmStatus.Online, Action<TmpConnection>? before = null)
    {
        await EnsureAsync();
        var api = new TypeMeApiClient(new Uri("http://localhost:9091"));
        var login = await api.LoginAsync(tmn.ToString(), Password(tmn));
        var conn = new TmpConnection("localhost", useTls: false);
        before?.Invoke(conn);
        await conn.ConnectAsync(tmn, login.Token, status);
        return conn;
    }

    /// <summary>Waits, letting the UI thread run, until the condition holds (at most ten seconds).</summary>
    public static async Task UntilAsync(Func<bool> condition, string what = "condition")
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Timed out waiting for " + what);
            if (Dispatcher.UIThread.CheckAccess()) Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    /// <summary>The first value an event hands over, within ten seconds.</summary>
    public static async Task<T> NextAsync<T>(Action<Action<T>> subscribe, Func<T, bool>? match = null)
    {
        var got = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(v => { if (match?.Invoke(v) ?? true) got.TrySetResult(v); });
        await UntilAsync(() => got.Task.IsCompleted, typeof(T).Name);
        return got.Task.Result;
    }

    public static T Named<T>(this Control w, string name) where T : Control => w.FindControl<T>(name)!;

    public static void Click(this Window w, string content) =>
        w.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == content)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Clicks an entry of a contact row's context menu in the contact list.</summary>
    public static void RowMenu(this Window list, string nick, string header)
    {
        var row = list.GetVisualDescendants().OfType<Border>()
            .First(b => b.Name == "Row" && b.DataContext is TypeMe.Desktop.Views.ContactListWindow.ContactRow r && r.Nick == nick);
        row.ContextMenu!.Open(row);
        row.ContextMenu.Items.OfType<MenuItem>().First(i => (string?)i.Header == header)
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        row.ContextMenu.Close();
    }

    public static T Last<T>() where T : Window => Opened.OfType<T>().Last();

    public static string Texts(this Control c) =>
        string.Join("\n", c.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Inlines?.Count > 0 ? t.Inlines.Text : t.Text));

    /// <summary>Puts a command first on PATH that only notes its last argument; returns its log.</summary>
    public static string FakeCommand(string name)
    {
        var dir = Directory.CreateTempSubdirectory("typeme-bin").FullName;
        File.WriteAllText(Path.Combine(dir, name), "#!/bin/sh\nfor a; do last=$a; done\necho \"$last\" >> \"$0.log\"\n");
        File.SetUnixFileMode(Path.Combine(dir, name), (UnixFileMode)0b111_101_101);
        Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
        return Path.Combine(dir, name + ".log");
    }

    public static string ReadLog(string log) => File.Exists(log) ? File.ReadAllText(log) : "";

    /// <summary>Every window the program opened, in order.</summary>
    public static readonly List<Window> Opened = new();
    static Stand() => Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => Opened.Add(w));

    /// <summary>Records every report at once, in order.</summary>
    public sealed class Recorder : IProgress<double>
    {
        public readonly List<double> Values = new();
        public void Report(double value) { lock (Values) Values.Add(value); }
    }
}
