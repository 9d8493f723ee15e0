/*
 * Drives the login window in the headless UI against the shared stub server. Most cases fill in
 * the window or prepare config files, then use Stand.UntilAsync to wait for either the error text
 * or a new ContactListWindow in Stand.Opened, and close the windows they opened. Cases that need
 * TLS restart the stub with "--tls" and restart it plain in a finally block, so later tests get
 * the default server with fresh state. A stored session is cleared first wherever a leftover one
 * would log in by itself.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using TypeMe.Desktop.Services;
using TypeMe.Desktop.Views;

namespace TypeMe.Tests;

public class LoginTests
{
    /// <summary>
    /// Returns the shown error text, or "ok" when a contact list opened. Success is seen by
    /// comparing the count of ContactListWindow entries in Stand.Opened before and after the click.
    /// Clearing the session store first keeps a saved session from logging in without the typed
    /// data.
    /// </summary>
    private static async Task<string> TryLoginAsync(string server, string login, string password)
    {
        new SessionStore().Clear();
        var w = new LoginWindow();
        w.Show();
        var before = Stand.Opened.OfType<ContactListWindow>().Count();
        w.Named<TextBox>("ServerBox").Text = server;
        w.Named<TextBox>("LoginBox").Text = login;
        w.Named<TextBox>("PasswordBox").Text = password;
        w.Click("Anmelden");
        var error = w.Named<TextBlock>("ErrorText");
        // Waits for whichever outcome appears first; if neither appears within ten seconds,
        // UntilAsync throws a TimeoutException and the test fails.
        await Stand.UntilAsync(() => error.IsVisible || Stand.Opened.OfType<ContactListWindow>().Count() > before);
        if (error.IsVisible) { w.Close(); return error.Text!; }
        Stand.Opened.OfType<ContactListWindow>().Last().Close();
        return "ok";
    }

    [AvaloniaFact]
    public async Task Wrong_unconfirmed_and_locked_logins_show_their_texts_and_a_right_one_opens_the_list()
    {
        await Stand.EnsureAsync();
        // The four calls run one after another against the same default users: a wrong password,
        // an unconfirmed account, a locked account, and finally a valid login by e-mail address
        // instead of number.
        Assert.Equal("Login-Daten ungültig.", await TryLoginAsync("localhost:plain", "100001", "falsch"));
        Assert.Equal("E-Mail-Adresse noch nicht bestätigt.", await TryLoginAsync("localhost:plain", "dieter@typeme.example", "dieter123"));
        Assert.Equal("Konto ist gesperrt.", await TryLoginAsync("localhost:plain", "100005", "erika123"));
        Assert.Equal("ok", await TryLoginAsync("localhost:plain", "anna@typeme.example", "anna123"));
    }

    [AvaloniaFact]
    public void The_desktop_start_opens_the_login_window()
    {
        new SessionStore().Clear();
        // A fresh classic desktop lifetime lets OnFrameworkInitializationCompleted choose its main
        // window without starting a main loop; with no stored session, that window must be the
        // login window.
        using var lifetime = new Avalonia.Controls.ApplicationLifetimes.ClassicDesktopStyleApplicationLifetime();
        new TypeMe.Desktop.App { ApplicationLifetime = lifetime }.OnFrameworkInitializationCompleted();
        Assert.IsType<LoginWindow>(lifetime.MainWindow);
    }

    [AvaloniaFact]
    public async Task Website_button_opens_the_registration_page_through_xdg_open()
    {
        // FakeCommand puts a script first on PATH that appends the last argument of each call to
        // the returned log, so the URL handed to xdg-open can be read back.
        var log = Stand.FakeCommand("xdg-open");
        new SessionStore().Clear();
        var w = new LoginWindow();
        w.Show();
        // Three clicks with three server texts. The expected sorted URLs are one https address and
        // two http addresses on port 9090 for the typed hosts, and the ":plain" suffix does not
        // appear in any URL.
        w.Click("typeme.example öffnen");
        w.Named<TextBox>("ServerBox").Text = "chat.example";
        w.Click("typeme.example öffnen");
        w.Named<TextBox>("ServerBox").Text = "localhost:plain";
        w.Click("typeme.example öffnen");
        // More than three parts means three newline-terminated lines were written: "a\nb\nc\n"
        // splits into four parts, the last one empty.
        await Stand.UntilAsync(() => Stand.ReadLog(log).Split('\n').Length > 3, "xdg-open");
        // The three xdg-open processes may finish in any order.
        Assert.Equal(["http://chat.example:9090", "http://localhost:9090", "https://typeme.example"],
            Stand.ReadLog(log).Split('\n', StringSplitOptions.RemoveEmptyEntries).Order());
        w.Close();
    }

    [AvaloniaFact]
    public async Task Insecure_accepts_the_self_signed_certificate_that_a_plain_tls_login_refuses()
    {
        // The TLS stub uses the certificate named by SSL_CERT_FILE, which Stand.RestartAsync
        // appends after "--tls".
        await Stand.RestartAsync("--tls");
        try
        {
            // The certificate names localhost only, so 127.0.0.1 is refused unless ":insecure" is given.
            Assert.StartsWith("Verbindung fehlgeschlagen", await TryLoginAsync("127.0.0.1", "100001", "anna123"));
            Assert.Equal("ok", await TryLoginAsync("127.0.0.1:insecure", "100001", "anna123"));
        }
        finally { await Stand.RestartAsync(); }
    }

    [AvaloniaFact]
    public async Task Auto_login_entry_logs_in_by_itself_with_its_options()
    {
        await Stand.EnsureAsync();
        new SessionStore().Clear();
        // An autologin.json in the config folder makes a freshly shown LoginWindow log in with no
        // clicks, using the options in the file.
        var file = Path.Combine(Stand.ConfigDir, "autologin.json");
        Directory.CreateDirectory(Stand.ConfigDir);
        File.WriteAllText(file, """
            { "Server": "localhost", "Login": "100002", "Password": "bernd123", "Encrypt": false,
              "UserAgent": "TypeMeTest/1.0", "Theme": "C64", "StoreTicket": false }
            """);
        // Console output is captured to find the User-Agent line; the original writer is restored
        // in finally because Console.Out is process-wide.
        var log = new StringWriter();
        var console = Console.Out;
        Console.SetOut(log);
        try
        {
            var before = Stand.Opened.OfType<ContactListWindow>().Count();
            new LoginWindow().Show();
            await Stand.UntilAsync(() => Stand.Opened.OfType<ContactListWindow>().Count() > before);
            var list = Stand.Opened.OfType<ContactListWindow>().Last();
            Assert.Equal("Bernd", list.Named<TextBlock>("NickText").Text);
            Assert.Contains("User-Agent: TypeMeTest/1.0", log.ToString());
            Assert.Equal(Avalonia.Styling.ThemeVariant.Dark, Avalonia.Application.Current!.RequestedThemeVariant);
            // With StoreTicket false, no session may be left behind after the automatic login.
            Assert.Null(new SessionStore().Load());
            list.Close();
        }
        finally
        {
            Console.SetOut(console);
            File.Delete(file);
            // Theme.C64 is global; resetting it puts the application back on the light variant for
            // later tests.
            TypeMe.Desktop.UI.Theme.C64 = false;
        }
    }

    [AvaloniaFact]
    public async Task Stored_session_resumes_and_a_revoked_one_is_cleared()
    {
        await Stand.RestartAsync("--tls");
        try
        {
            // Logging in and then shutting down the client leaves the saved session behind, so the
            // next LoginWindow is expected to resume it by itself.
            var client = new ClientService();
            await client.LoginAsync("localhost", "100003", "clara123");
            await client.ShutdownAsync();
            var before = Stand.Opened.OfType<ContactListWindow>().Count();
            new LoginWindow().Show();
            await Stand.UntilAsync(() => Stand.Opened.OfType<ContactListWindow>().Count() > before);
            var list = Stand.Opened.OfType<ContactListWindow>().Last();
            Assert.Equal("Clara", list.Named<TextBlock>("NickText").Text);
            list.Close();

            // Revoking the token makes the stored session invalid. The new login window must clear
            // it and stay visible, and the list count must stay at before + 1, which counts only
            // the earlier resume.
            await client.Api.LogoutAsync(client.Token);
            var w = new LoginWindow();
            w.Show();
            await Stand.UntilAsync(() => new SessionStore().Load() == null, "the session to be cleared");
            Assert.True(w.IsVisible);
            Assert.Equal(before + 1, Stand.Opened.OfType<ContactListWindow>().Count());
            w.Close();
        }
        finally { await Stand.RestartAsync(); }
    }

    [AvaloniaFact]
    public async Task Client_reconnects_after_the_server_restarts()
    {
        var client = await Stand.LoginAsync(100001);
        var list = new ContactListWindow(client);
        list.Show();
        var footer = list.Named<TextBlock>("FooterText");
        // Restarting the stub drops the realtime connection; the client must reconnect by itself,
        // and its contacts must be present afterwards.
        await Stand.RestartAsync();
        await Stand.UntilAsync(() => footer.Text == "Wieder verbunden ✽", "the reconnect");
        Assert.Equal(2, client.Contacts.Count);

        // Dropped for a login elsewhere, with its token revoked, it retries one attempt at a time.
        var tries = 0;
        // Counts connection attempts through the "Verbinde…" state text; over the 3.5 s wait,
        // between one and three attempts are accepted.
        client.ConnectionStateChanged += s => tries += s == "Verbinde…" ? 1 : 0;
        await client.Api.LogoutAsync(client.Token);
        // A second realtime connection for the same user is the login elsewhere that drops the
        // client's connection.
        var other = await Stand.ConnectAsync(100001);
        await Task.Delay(3500);
        Assert.InRange(tries, 1, 3);
        list.Close();
        await other.DisposeAsync();
    }
}
