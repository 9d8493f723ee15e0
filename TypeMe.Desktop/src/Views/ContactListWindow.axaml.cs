/*
 * Shows the user's own nick and number above the contacts, grouped by group name, and rebuilds
 * that list whenever the client reports contact changes. It routes incoming messages and file
 * offers into one chat window per contact. The constructor loads settings, fills the status box
 * and builds the list before it subscribes to client events. A background birthday check fills a
 * set that row building reads, then requests a rebuild. Row menu handlers recover the contact from
 * the clicked element's DataContext. Settings toggles are saved at once, and closing the window
 * shuts the client down and closes every chat window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TypeMe.Core;
using TypeMe.Desktop.Services;

namespace TypeMe.Desktop.Views;

/// <summary>
/// The main contact list: grouped contacts with a presence flower (green
/// online, red offline), nickname coloured by status, and a status menu at
/// the bottom.
/// </summary>
public partial class ContactListWindow : Window
{
    private readonly ClientService _client;
    /// <summary>
    /// Holds at most one open chat window per contact number. An entry is removed when its window
    /// closes, so later calls create a fresh window.
    /// </summary>
    private readonly Dictionary<long, ChatWindow> _chatWindows = new();
    private readonly ObservableCollection<ContactGroup> _groups = new();
    /// <summary>
    /// Contact numbers whose birthday is today. CheckBirthdays fills it and ToRow reads it to show
    /// the cake icon.
    /// </summary>
    private readonly HashSet<long> _birthdayToday = new();
    /// <summary>
    /// Last status seen for each contact number. RebuildGroups compares against it to spot a
    /// contact going from offline to online.
    /// </summary>
    private readonly Dictionary<long, TmStatus> _lastStatus = new();
    private Settings _settings = new();
    /// <summary>
    /// Stays false until InitStatusBox has filled the box, so the selection set during setup sends
    /// no status to the server.
    /// </summary>
    private bool _statusInit;
    /// <summary>
    /// Only one rooms window exists at a time. The field is cleared when that window closes.
    /// </summary>
    private RoomsWindow? _roomsWindow;

    public ContactListWindow(ClientService client)
    {
        _client = client;
        InitializeComponent();
        NickText.Text = client.Nick;
        TmnText.Text = $"TMN {client.Tmn}" + (client.Premium ? " ★ Premium" : "");
        FooterText.Text = "TypeMe — ✽ online";
        GroupList.ItemsSource = _groups;
        SoundButton.Content = client.Sounds.Enabled ? "🔊 an" : "🔇 aus";
        // Settings are loaded before ApplyMode and RebuildGroups because both of them read it.
        _settings = Settings.Load();
        ApplyMode();
        InitStatusBox();
        // This first rebuild only seeds the status snapshot, because the snapshot is still empty
        // and no online notice can fire.
        RebuildGroups();
        _client.ContactsChanged += RebuildGroups;
        _client.MessageReceived += OnIncomingMessage;
        _client.FileOfferReceived += OnFileOffer;
        _client.AuthRequestReceived += OnAuthRequest;
        _client.ErrorReceived += e => FooterText.Text = e;
        _client.Disconnected += OnDisconnected;
        _client.ConnectionStateChanged += state => FooterText.Text = state;
        _client.Reconnected += () => FooterText.Text = "Wieder verbunden ✽";
        Closed += OnClosed;
        // Not awaited. CheckBirthdays catches its own exceptions. While the roster has not come in
        // yet, the check waits for the first contact change and then runs once.
        void CheckBirthdaysOnce() { _client.ContactsChanged -= CheckBirthdaysOnce; _ = CheckBirthdays(); }
        if (_client.Contacts.Count > 0) _ = CheckBirthdays();
        else _client.ContactsChanged += CheckBirthdaysOnce;
    }

    /// <summary>
    /// Fetches details for each contact one after another and reads only the month and day, so
    /// "1990-03-14" gives m=3 and d=14. Text shorter than 10 characters or with non-numeric parts
    /// is skipped. The DaysInMonth check uses the current year, so 29 February is dropped in
    /// non-leap years instead of throwing. Any exception ends the loop and skips the final rebuild.
    /// </summary>
    private async Task CheckBirthdays()
    {
        try
        {
            var today = DateTime.Now;
            foreach (var c in _client.Contacts)
            {
                var details = await _client.Api.GetUserDetailsAsync(_client.Token, c.Tmn);
                var dob = details?.Birthday; // yyyy-MM-dd or free text
                if (dob is { Length: >= 10 } &&
                    int.TryParse(dob.Substring(5, 2), out var m) &&
                    int.TryParse(dob.Substring(8, 2), out var d) &&
                    m is >= 1 and <= 12 && d >= 1 && d <= DateTime.DaysInMonth(today.Year, m))
                {
                    var next = new DateTime(today.Year, m, d);
                    // Counts against today's date at midnight. A birthday on 14 March checked on
                    // 13 March gives 1, so the footer says tomorrow. A date already past this year
                    // gives a negative count and shows nothing.
                    var days = (next - today.Date).Days;
                    if (days == 0)
                    {
                        _birthdayToday.Add(c.Tmn);
                        FooterText.Text = $"🎂 {c.Nick} hat heute Geburtstag!";
                    }
                    else if (days == 1)
                        FooterText.Text = $"🎂 {c.Nick} hat morgen Geburtstag!";
                }
            }
            // Rebuilds once after all lookups so that today's birthdays show the cake. Footer
            // messages from earlier contacts have already been overwritten by later ones.
            Dispatcher.UIThread.Post(RebuildGroups);
        }
        catch { }
    }

    private void InitStatusBox()
    {
        // The order must match the map in OnStatusChanged, because the selected index is what gets
        // translated back to a status.
        var values = new[] { TmStatus.Online, TmStatus.FreeChat, TmStatus.Away,
                             TmStatus.NA, TmStatus.Occupied, TmStatus.Dnd,
                             TmStatus.Invisible };
        StatusBox.ItemsSource = values.Select(s => s.DisplayName()).ToList();
        // Selecting Online fires SelectionChanged, which OnStatusChanged ignores while _statusInit
        // is still false.
        StatusBox.SelectedIndex = 0;
        _statusInit = true;
    }

    private void RebuildGroups()
    {
        // Detect contacts that just came online and notify (if enabled)
        foreach (var c in _client.Contacts)
        {
            // A contact with no snapshot entry counts as not previously online.
            var wasOnline = _lastStatus.TryGetValue(c.Tmn, out var ls) && ls != TmStatus.Offline;
            var isOnline = c.Status != TmStatus.Offline;
            // The Count guard keeps the first rebuild silent. A contact added later who is already
            // online and on the notify list still triggers the notice.
            if (_lastStatus.Count > 0 && !wasOnline && isOnline && _settings.NotifyOnlineTmns.Contains(c.Tmn))
                FooterText.Text = $"✽ {c.Nick} ist jetzt online!";
            _lastStatus[c.Tmn] = c.Status;
        }

        // A null, empty or whitespace group falls into "General". Groups are then sorted by name.
        var grouped = _client.Contacts
            .GroupBy(c => string.IsNullOrWhiteSpace(c.Group) ? "General" : c.Group)
            .OrderBy(g => g.Key);
        // Each rebuild replaces every group and row object instead of updating the existing ones.
        _groups.Clear();
        foreach (var g in grouped)
        {
            // Sorting descending on the online flag puts online contacts first (true after false),
            // then sorts by nick.
            var rows = new ObservableCollection<ContactRow>(
                g.OrderByDescending(c => c.Status != TmStatus.Offline)
                 .ThenBy(c => c.Nick)
                 .Select(ToRow));
            // The header shows online and total counts, for example "Friends (2/5)".
            _groups.Add(new ContactGroup(
                $"{g.Key} ({rows.Count(r => r.Status != TmStatus.Offline)}/{rows.Count})", rows));
        }
    }

    private ContactRow ToRow(Contact c)
    {
        // Every status except Offline counts as online, including Invisible.
        var online = c.Status != TmStatus.Offline;
        return new ContactRow(
            Tmn: c.Tmn,
            Nick: c.Nick,
            Flower: !c.Authorized ? "⏳" : _birthdayToday.Contains(c.Tmn) ? "🎂" : online ? "✽" : "✾",
            FlowerColor: online ? "#2FAE4E" : "#E0332E",
            NickColor: !online ? "#8A8F9E" : (c.Status is TmStatus.Away or TmStatus.NA or TmStatus.Dnd or TmStatus.Occupied) ? "#B06000" : "#122A80",
            NickWeight: online ? "Bold" : "Normal",
            StatusHint: !c.Authorized ? "(ausstehend)" :
                        c.Status is TmStatus.Away or TmStatus.NA ? "(away)" :
                        c.Status == TmStatus.Dnd ? "(dnd)" :
                        c.Status == TmStatus.Occupied ? "(beschäftigt)" : "",
            Status: c.Status);
    }

    private void OnRowDoubleTapped(object? sender, TappedEventArgs e)
    {
        if ((sender as Border)?.DataContext is ContactRow row)
            OpenChat(row.Tmn, row.Nick);
    }

    private void OnRowMessage(object? sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.DataContext is ContactRow row)
            OpenChat(row.Tmn, row.Nick);
    }

    private async void OnRowRemove(object? sender, RoutedEventArgs e)
    {
        // Nothing here rebuilds the list, so the row stays until a later rebuild.
        if ((sender as MenuItem)?.DataContext is ContactRow row)
            await _client.Connection.RemoveContactAsync(row.Tmn);
    }

    private void OpenChat(long tmn, string nick)
    {
        if (_chatWindows.TryGetValue(tmn, out var existing))
        {
            existing.Activate();
            return;
        }
        var win = new ChatWindow(_client, tmn, nick);
        // Removing the entry on close lets a later message or click open a new window instead of
        // activating a closed one.
        win.Closed += (_, _) => _chatWindows.Remove(tmn);
        _chatWindows[tmn] = win;
        win.Show();
    }

    private void OnIncomingMessage(ChatMessage m)
    {
        // A window that is already open receives the message directly.
        if (_chatWindows.TryGetValue(m.From, out var win))
        {
            win.NotifyNewMessage(m);
            return;
        }
        // Open a chat window automatically on incoming message
        var contact = _client.Contacts.FirstOrDefault(c => c.Tmn == m.From);
        // Uses the nick carried in the message first, then the contact list nick, then the number
        // as text.
        var nick = !string.IsNullOrEmpty(m.FromNick) ? m.FromNick : (contact?.Nick ?? m.From.ToString());
        // The new window gets only the number and nick here, not the message object.
        OpenChat(m.From, nick);
    }

    private void OnAuthRequest(AuthRequest request)
    {
        new AuthRequestDialog(_client, request).Show(this);
    }

    private void OnRowDetails(object? sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.DataContext is ContactRow row)
            new UserDetailsDialog(_client, row.Tmn).Show(this);
    }

    private async void OnRowMoveGroup(object? sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.DataContext is ContactRow row)
        {
            var dialog = new InputDialog("In Gruppe verschieben", "Gruppenname:", "General");
            await dialog.ShowDialog(this);
            var group = dialog.Result;
            // A cancelled dialog or an empty name changes nothing.
            if (!string.IsNullOrEmpty(group))
                await _client.Connection.UpdateContactAsync(row.Tmn, group);
        }
    }

    private async void OnRowIgnore(object? sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.DataContext is ContactRow row)
        {
            // Reads the current state from local settings, and the server call receives that flag
            // before the local set is flipped.
            var ignored = _settings.IgnoredTmns.Contains(row.Tmn);
            await _client.Connection.SendIgnoreAsync(row.Tmn, ignored);
            if (ignored)
            {
                _settings.IgnoredTmns.Remove(row.Tmn);
                FooterText.Text = $"{row.Nick} wird nicht mehr ignoriert";
            }
            else
            {
                _settings.IgnoredTmns.Add(row.Tmn);
                FooterText.Text = $"{row.Nick} wird ignoriert";
            }
            // Written to disk after every toggle.
            _settings.Save();
        }
    }

    private void OnRowNotifyOnline(object? sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.DataContext is ContactRow row)
        {
            // Toggles membership. RebuildGroups reads this set to decide on online notices.
            if (_settings.NotifyOnlineTmns.Contains(row.Tmn))
            {
                _settings.NotifyOnlineTmns.Remove(row.Tmn);
                FooterText.Text = $"Keine Online-Benachrichtigung für {row.Nick}";
            }
            else
            {
                _settings.NotifyOnlineTmns.Add(row.Tmn);
                FooterText.Text = $"Benachrichtigung wenn {row.Nick} online kommt";
            }
            _settings.Save();
        }
    }

    private void OnRooms(object? sender, RoutedEventArgs e)
    {
        // Activates the existing rooms window instead of opening a second one.
        if (_roomsWindow != null) { _roomsWindow.Activate(); return; }
        _roomsWindow = new RoomsWindow(_client);
        _roomsWindow.Closed += (_, _) => _roomsWindow = null;
        _roomsWindow.Show();
    }

    private void OnHistory(object? sender, RoutedEventArgs e) => new HistoryWindow(_client).Show();

    private void OnFileOffer(FileOffer offer)
    {
        // Open the chat window automatically so the user sees the incoming
        // file offer right away and can accept/decline it.
        if (_chatWindows.ContainsKey(offer.From)) return;
        var contact = _client.Contacts.FirstOrDefault(c => c.Tmn == offer.From);
        var nick = !string.IsNullOrEmpty(offer.FromNick) ? offer.FromNick : (contact?.Nick ?? offer.From.ToString());
        // OpenChat registers the window synchronously, so the lookup below finds it and hands it
        // the offer.
        OpenChat(offer.From, nick);
        if (_chatWindows.TryGetValue(offer.From, out var win))
            win.HandleFileOffer(offer);
    }

    private void ApplyMode()
    {
        // Simple mode hides search, rooms and history. Add, sound and mode stay visible.
        SearchButton.IsVisible = _settings.AdvancedMode;
        RoomsButton.IsVisible = _settings.AdvancedMode;
        HistoryButton.IsVisible = _settings.AdvancedMode;
        ModeButton.Content = _settings.AdvancedMode ? "Profi" : "Simple";
    }

    private void OnToggleMode(object? sender, RoutedEventArgs e)
    {
        _settings.AdvancedMode = !_settings.AdvancedMode;
        // Saved before the buttons are updated, so the mode survives a restart.
        _settings.Save();
        ApplyMode();
    }

    private void OnRowFloat(object? sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.DataContext is ContactRow row)
        {
            // Passes OpenChat as the callback, so chats started from the floating window share the
            // same one-window-per-contact dictionary.
            new FloatingContactWindow(_client, row.Tmn, row.Nick, OpenChat).Show();
        }
    }

    private async void OnStatusChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_statusInit) return;
        var map = new[] { TmStatus.Online, TmStatus.FreeChat, TmStatus.Away,
                          TmStatus.NA, TmStatus.Occupied, TmStatus.Dnd,
                          TmStatus.Invisible };
        var idx = StatusBox.SelectedIndex;
        // Guards against index -1 when the box has no selection.
        if (idx < 0 || idx >= map.Length) return;
        try
        {
            // A failure is told in the footer; the box keeps the choice, which the client announces
            // again at its next connect.
            await _client.SetStatusAsync(map[idx]);
            FooterText.Text = "Status: " + map[idx].DisplayName();
        }
        catch (Exception ex) { FooterText.Text = "Status nicht gesetzt: " + ex.Message; }
    }

    private async void OnAddContact(object? sender, RoutedEventArgs e) =>
        await new AddContactDialog(_client).ShowDialog(this);

    private async void OnSearch(object? sender, RoutedEventArgs e) =>
        await new SearchDialog(_client).ShowDialog(this);

    private void OnToggleSound(object? sender, RoutedEventArgs e)
    {
        // Only the client's flag changes. Nothing is written to settings here.
        _client.Sounds.Enabled = !_client.Sounds.Enabled;
        SoundButton.Content = _client.Sounds.Enabled ? "🔊 an" : "🔇 aus";
    }

    private void OnDisconnected() =>
        FooterText.Text = "Verbindung verloren — bitte Client neu starten";

    private async void OnClosed(object? sender, EventArgs e)
    {
        // The client is shut down before the chat windows close.
        await _client.ShutdownAsync();
        // Iterates a copy, because each Close runs a handler that removes its entry from the
        // dictionary.
        foreach (var w in _chatWindows.Values.ToList()) w.Close();
    }

    /// <summary>
    /// Colours and font weight are plain strings that the XAML binds to Foreground and FontWeight.
    /// </summary>
    public sealed record ContactRow(
        long Tmn,
        string Nick,
        string Flower,
        string FlowerColor,
        string NickColor,
        string NickWeight,
        string StatusHint,
        TmStatus Status);

    /// <summary>
    /// Name already includes the online and total counts built in RebuildGroups.
    /// </summary>
    public sealed record ContactGroup(
        string Name,
        ObservableCollection<ContactRow> Contacts);
}
