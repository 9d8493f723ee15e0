/*
 * Lists stored messages for all known contacts and searches them by phrase. ShowRecent gathers
 * every contact's history, keeps the newest fifty and prints them oldest first. DoSearch runs the
 * client's search instead and falls back to ShowRecent on a blank query. Both rebuild ResultPanel
 * through AppendEntry and report a count in StatusText.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using TypeMe.Desktop.Services;

namespace TypeMe.Desktop.Views;

/// <summary>Durchsuchbarer Nachrichtenverlauf: zeigt die letzten Nachrichten
/// aller Kontakte und die Treffer einer Suche.</summary>
public partial class HistoryWindow : Window
{
    private readonly ClientService _client;

    public HistoryWindow(ClientService client)
    {
        _client = client;
        InitializeComponent();
        ShowRecent();
    }

    private void ShowRecent()
    {
        ResultPanel.Children.Clear();
        // Sorting newest first before Take(50) keeps the latest messages; the loop below prints
        // them ascending, so the newest ends up last.
        var recent = _client.Contacts
            .SelectMany(c => _client.HistoryFor(c.Tmn).Select(m => (c.Tmn, c.Nick, Msg: m)))
            .OrderByDescending(x => x.Msg.Timestamp)
            .Take(50)
            .ToList();
        if (recent.Count == 0) StatusText.Text = "Noch keine Nachrichten im Verlauf.";
        else
        {
            foreach (var r in recent.OrderBy(x => x.Msg.Timestamp)) AppendEntry(r.Nick, r.Msg);
            StatusText.Text = "Die letzten " + recent.Count + " Nachrichten — Suche oben eingeben.";
        }
    }

    private void AppendEntry(string partnerNick, TypeMe.Core.ChatMessage m)
    {
        // Messages sent from the client's own number are labelled "ich". The partner nick is the
        // contact whose history holds the message, which is not always the sender.
        var who = m.From == _client.Tmn ? "ich" : m.FromNick;
        var tb = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 2),
            Text = m.Timestamp.ToString("dd.MM HH:mm") + "  " + who + " → " + partnerNick + ":  " + m.Text
        };
        ResultPanel.Children.Add(tb);
    }

    private void OnQueryKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) DoSearch();
    }

    private void OnSearch(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => DoSearch();

    private void DoSearch()
    {
        var q = QueryBox.Text?.Trim();
        if (string.IsNullOrEmpty(q)) { ShowRecent(); return; }
        var results = _client.SearchHistory(q);
        ResultPanel.Children.Clear();
        foreach (var (partner, m) in results.OrderBy(x => x.message.Timestamp))
        {
            // Partners missing from the contact list are shown by their number.
            var nick = _client.Contacts.FirstOrDefault(c => c.Tmn == partner)?.Nick ?? partner.ToString();
            AppendEntry(nick, m);
        }
        StatusText.Text = results.Count == 0 ? "Keine Treffer." : results.Count + " Treffer";
    }
}
