/*
 * Signs the user in and then swaps this window for the contact list. On opening, saved auto-login
 * settings drive a login; without them a stored session is resumed without a password, and if that
 * fails too the window waits for manual input. Both login paths build a ClientService, await its
 * login and hand it to OpenMain. Errors appear in ErrorText and hide StatusText.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TypeMe.Core;
using TypeMe.Desktop.Services;

namespace TypeMe.Desktop.Views;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
        Opened += OnOpened;
    }

    private async void OnOpened(object? sender, EventArgs e)
    {
        // Auto-login, wie der Android-Client
        if (!AutoLogin.TryLoad(out var s))
        {
            // Ohne Auto-Login die gespeicherte Sitzung ohne Passwort fortsetzen
            var resumed = new ClientService();
            // If resuming fails, no message is shown and the form simply stays open for manual
            // login.
            if (await resumed.TryResumeAsync()) OpenMain(resumed);
            return;
        }
        StatusText.Text = "Automatische Anmeldung…";
        StatusText.IsVisible = true;
        try
        {
            // The theme flag is set from the saved settings before connecting, so it stays set
            // even when the login below throws.
            TypeMe.Desktop.UI.Theme.C64 = TypeMe.Desktop.UI.Theme.IsDarkTheme(s.Theme);
            var client = new ClientService(s.Encrypt, s.AcceptInvalidCerts, s.UserAgent);
            await client.LoginAsync(s.Server, s.Login, s.Password, s.StoreTicket);
            OpenMain(client);
        }
        catch (Exception ex)
        {
            ErrorText.Text = "Verbindung fehlgeschlagen: " + ex.Message;
            ErrorText.IsVisible = true;
            StatusText.IsVisible = false;
        }
    }

    private async void OnLogin(object? sender, RoutedEventArgs e)
    {
        ErrorText.IsVisible = false;
        // Disabled so a second click cannot start a parallel login; the finally block re-enables
        // it on every outcome.
        LoginButton.IsEnabled = false;
        StatusText.Text = "Verbinde…";
        StatusText.IsVisible = true;

        try
        {
            // Optionale Suffixe am Servernamen: ":plain" schaltet die
            // Verschlüsselung ab, ":insecure" akzeptiert
            // selbstsignierte Zertifikate.
            var encrypt = true;
            var insecure = false;
            // Only a null Text falls back to the default host; an empty box stays an empty string
            // and is passed on as is.
            var server = ServerBox.Text?.Trim() ?? "typeme.example";
            // The suffixes are exclusive: "host:plain" becomes "host" with encryption off, while
            // "host:plain:insecure" only loses ":insecure".
            if (server.EndsWith(":plain"))    { server = server[..^6]; encrypt = false; }
            else if (server.EndsWith(":insecure")) { server = server[..^9]; insecure = true; }

            var client = new ClientService(encrypt, insecure);
            await client.LoginAsync(server,
                LoginBox.Text?.Trim() ?? "",
                PasswordBox.Text ?? "");
            OpenMain(client);
        }
        catch (TypeMeException tx)
        {
            ErrorText.Text = tx.Message;
            ErrorText.IsVisible = true;
            StatusText.IsVisible = false;
        }
        catch (Exception ex)
        {
            ErrorText.Text = "Verbindung fehlgeschlagen: " + ex.Message;
            ErrorText.IsVisible = true;
            StatusText.IsVisible = false;
        }
        finally
        {
            LoginButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The client is passed on to the contact list, which is shown before this window closes.
    /// </summary>
    private void OpenMain(ClientService client)
    {
        new ContactListWindow(client).Show();
        Close();
    }

    private void OnOpenWebsite(object? sender, RoutedEventArgs e)
    {
        // Website baut sich aus dem eingegebenen Server ohne ":plain"/":insecure" ab
        // (Standard: feste URL)
        try
        {
            var server = ServerBox.Text?.Trim();
            if (server?.EndsWith(":plain") == true) server = server[..^6];
            else if (server?.EndsWith(":insecure") == true) server = server[..^9];
            var url = string.IsNullOrWhiteSpace(server) ||
                      server.StartsWith("typeme.example")
                ? "https://typeme.example"
                : $"http://{server}:9090";
            // The URL goes to xdg-open as a single argument without a shell. Any failure to start
            // it is swallowed, so the click then has no effect.
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "xdg-open", UseShellExecute = false
            };
            startInfo.ArgumentList.Add(url);
            System.Diagnostics.Process.Start(startInfo);
        }
        catch { }
    }
}
