/*
 * One conversation with one contact. The constructor draws the stored history oldest first;
 * messages that arrive later come through NotifyNewMessage, own ones are drawn after sending
 * because the server does not echo them. Keys in the input click and send a typing notice, and the
 * partner's notice shows under the messages until its stop. File offers from the partner get a
 * row with Annehmen and Ablehnen; an accepted file is downloaded into ~/Downloads. The client's
 * events are dropped again when the window closes.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TypeMe.Core;
using TypeMe.Desktop.Services;

namespace TypeMe.Desktop.Views;

/// <summary>Gesprächsfenster zu einem Kontakt.</summary>
public partial class ChatWindow : Window
{
    private readonly ClientService _client;
    private readonly long _tmn;
    private readonly string _nick;

    public ChatWindow(ClientService client, long tmn, string nick)
    {
        _client = client;
        _tmn = tmn;
        _nick = nick;
        InitializeComponent();
        Title = "TypeMe — " + nick;
        NickText.Text = $"{nick} (TMN {tmn})";
        foreach (var m in client.HistoryFor(tmn).OrderBy(m => m.Timestamp)) AppendLine(m);
        ScrollDown();

        _client.TypingReceived += OnTyping;
        _client.FileOfferReceived += OnFileOffer;
        Closed += (_, _) =>
        {
            _client.TypingReceived -= OnTyping;
            _client.FileOfferReceived -= OnFileOffer;
        };
    }

    /// <summary>Appends a message that arrived while the window is open.</summary>
    public void NotifyNewMessage(ChatMessage m)
    {
        TypingText.IsVisible = false;
        AppendLine(m);
        ScrollDown();
    }

    private void AppendLine(ChatMessage m)
    {
        var mine = m.From == _client.Tmn;
        var who = mine ? _client.Nick : string.IsNullOrEmpty(m.FromNick) ? _nick : m.FromNick;
        var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 1) };
        // Own nick blue, the partner's green, as in the rooms window.
        tb.Inlines?.Add(new Avalonia.Controls.Documents.Run($"{who}: ")
        {
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.Parse(mine ? "#1A3FBF" : "#2FAE4E"))
        });
        tb.Inlines?.Add(new Avalonia.Controls.Documents.Run(Emoticons.Apply(m.Text)));
        ChatPanel.Children.Add(tb);
    }

    private void ScrollDown() =>
        Dispatcher.UIThread.Post(() => ChatScroll.ScrollToEnd(), DispatcherPriority.Background);

    private void OnTyping(long from, bool stop)
    {
        if (from != _tmn) return;
        TypingText.Text = $"{_nick} tippt…";
        TypingText.IsVisible = !stop;
    }

    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { e.Handled = true; SendCurrent(); return; }
        _client.Sounds.PlayKeyClick();
        _ = _client.Connection.SendTypingAsync(_tmn);
    }

    private void OnSend(object? sender, RoutedEventArgs e) => SendCurrent();

    private async void SendCurrent()
    {
        var text = InputBox.Text?.Trim();
        if (string.IsNullOrEmpty(text)) return;
        InputBox.Text = "";
        try
        {
            await _client.SendMessageAsync(_tmn, text);
            // SendMessageAsync has put the message at the end of the history.
            NotifyNewMessage(_client.HistoryFor(_tmn)[^1]);
            await _client.Connection.SendTypingAsync(_tmn, stop: true);
        }
        catch (Exception ex) { StatusText.Text = "Senden fehlgeschlagen: " + ex.Message; }
    }

    private void OnFileOffer(FileOffer offer)
    {
        if (offer.From == _tmn) HandleFileOffer(offer);
    }

    /// <summary>Shows an offer with its name and size and the buttons to take or drop it.</summary>
    public void HandleFileOffer(FileOffer offer)
    {
        var info = new TextBlock { Text = $"📎 {offer.Name} ({offer.Size:N0} Bytes)", TextWrapping = TextWrapping.Wrap };
        var accept = new Button { Content = "Annehmen", Classes = { "retro" } };
        var decline = new Button { Content = "Ablehnen" };
        var row = new StackPanel
        {
            Spacing = 4,
            Children = { info, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { accept, decline } } }
        };
        decline.Click += (_, _) => OfferPanel.Children.Remove(row);
        accept.Click += async (_, _) =>
        {
            accept.IsEnabled = decline.IsEnabled = false;
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, Path.GetFileName(offer.Name));
                var progress = new Progress<double>(p => info.Text = $"📎 {offer.Name}: {p:P0}");
                await _client.Api.DownloadFileAsync(_client.Token, offer.FileId, offer.Ticket, path, progress);
                info.Text = "Gespeichert: " + path;
            }
            catch (Exception ex) { info.Text = $"📎 {offer.Name}: {ex.Message}"; }
        };
        OfferPanel.Children.Add(row);
    }

    private async void OnSendFile(object? sender, RoutedEventArgs e)
    {
        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Datei senden" });
            var path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
            if (path == null) return;
            var progress = new Progress<double>(p => StatusText.Text = $"Sende {Path.GetFileName(path)}: {p:P0}");
            var file = await _client.Api.UploadFileAsync(_client.Token, path, progress);
            await _client.Connection.SendFileOfferAsync(_tmn, file.FileId);
            StatusText.Text = $"Datei {file.Name} angeboten.";
        }
        catch (Exception ex) { StatusText.Text = "Datei senden fehlgeschlagen: " + ex.Message; }
    }
}
