/*
 * Shows an incoming contact request's sender and message, sends the accept or decline answer for
 * that request's Id through the shared client connection, then closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TypeMe.Core;
using TypeMe.Desktop.Services;

namespace TypeMe.Desktop.Views;

public partial class AuthRequestDialog : Window
{
    private readonly ClientService _client;
    private readonly AuthRequest _request;

    public AuthRequestDialog(ClientService client, AuthRequest request)
    {
        _client = client;
        _request = request;
        InitializeComponent();

        TitleText.Text = $"{request.FromNick} ({request.From}) möchte dich in seine Kontaktliste aufnehmen:";
        // Null, empty or whitespace-only request text is replaced by a placeholder, so the message
        // box is never blank.
        MessageText.Text = string.IsNullOrWhiteSpace(request.Text) ? "(keine Nachricht)" : request.Text;
    }

    private async void OnAccept(object? sender, RoutedEventArgs e)
    {
        await _client.Connection.AnswerAuthRequestAsync(_request.Id, true);
        Close();
    }

    private async void OnDecline(object? sender, RoutedEventArgs e)
    {
        await _client.Connection.AnswerAuthRequestAsync(_request.Id, false);
        Close();
    }
}
