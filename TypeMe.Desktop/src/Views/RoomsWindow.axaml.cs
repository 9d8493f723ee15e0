/*
 * Runs the chat-room window: server events from the client connection keep the room list, join
 * state and member lists current, and every incoming room message is stored per room so switching
 * rooms can redraw the history. Join requests go to the server, and the room is only shown once
 * the server's join event arrives. Event callbacks are marshalled onto the UI thread before they
 * touch these collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using System.Collections.ObjectModel;
using TypeMe.Core;
using TypeMe.Desktop.Services;

namespace TypeMe.Desktop.Views;

/// <summary>
/// Chat-Räume.
/// </summary>
public partial class RoomsWindow : Window
{
    private readonly ClientService _client;
    /// <summary>
    /// Every room known to the list box, joined or not; _joined holds only the rooms actually
    /// entered.
    /// </summary>
    private readonly ObservableCollection<string> _rooms = new();
    private readonly Dictionary<string, List<RoomMessage>> _roomHistory = new();
    private readonly HashSet<string> _joined = new();
    /// <summary>
    /// Members per room as (Tmn, Nick) pairs, keyed by room name and deduplicated by Tmn.
    /// </summary>
    private readonly Dictionary<string, List<(long Tmn, string Nick)>> _members = new();
    private string? _activeRoom;

    public RoomsWindow(ClientService client)
    {
        _client = client;
        InitializeComponent();
        RoomList.ItemsSource = _rooms;

        _client.RoomMessageReceived += OnRoomMessage;
        // The handlers are kept so that closing the window takes them off this connection again.
        var connection = _client.Connection;
        Action<string, long, string> userJoined = (room, tmn, nick) => Dispatcher.UIThread.Post(() =>
        {
            if (!_members.TryGetValue(room, out var l)) _members[room] = l = new();
            // A repeated join event for the same Tmn is ignored, so a user appears only once in
            // the member line.
            if (!l.Any(u => u.Tmn == tmn)) l.Add((tmn, nick));
            if (room == _activeRoom) UpdateUsers();
        });
        Action<string, long> userLeft = (room, tmn) => Dispatcher.UIThread.Post(() =>
        {
            if (_members.TryGetValue(room, out var l)) l.RemoveAll(u => u.Tmn == tmn);
            if (room == _activeRoom) UpdateUsers();
        });
        Action<IReadOnlyList<(string name, int users)>> roomList = list => Dispatcher.UIThread.Post(() =>
        {
            // Rooms are only ever added from the server list, never removed; the second tuple
            // value is not used.
            foreach (var (room, _) in list)
                if (!_rooms.Contains(room)) _rooms.Add(room);
        });
        connection.OnRoomJoined += OnJoined; connection.OnRoomUserJoined += userJoined;
        connection.OnRoomUserLeft += userLeft; connection.OnRoomList += roomList;
        Closed += (_, _) =>
        {
            _client.RoomMessageReceived -= OnRoomMessage;
            connection.OnRoomJoined -= OnJoined; connection.OnRoomUserJoined -= userJoined;
            connection.OnRoomUserLeft -= userLeft; connection.OnRoomList -= roomList;
        };

        // #general immer auf
        if (!_joined.Contains("#general")) JoinRoom("#general");
        _ = _client.Connection.ListRoomsAsync();
    }

    private async void JoinRoom(string room)
    {
        // Already joined rooms are only switched to, with no server request.
        if (_joined.Contains(room)) { SelectRoom(room); return; }
        try { await _client.Connection.JoinRoomAsync(room); }
        catch (Exception ex) { RoomTitle.Text = $"{room} — Fehler: {ex.Message}"; }
        // weiterer Ablauf in OnJoined (Event vom Server kommt dann)
    }

    private void OnJoined(string room, IReadOnlyList<(long, string)> users) => Dispatcher.UIThread.Post(() =>
    {
        _joined.Add(room);
        // The server's user snapshot replaces any member list collected earlier for this room.
        _members[room] = users.ToList();
        if (!_rooms.Contains(room)) _rooms.Add(room);
        SelectRoom(room);
    });

    private void SelectRoom(string room)
    {
        _activeRoom = room;
        RoomTitle.Text = room;
        InputBox.IsEnabled = SendButton.IsEnabled = true;
        // #general cannot be left, so its leave button stays hidden.
        LeaveButton.IsVisible = room != "#general";
        RebuildChat();
        UpdateUsers();
    }

    private void UpdateUsers()
    {
        if (_activeRoom != null && _members.TryGetValue(_activeRoom, out var l))
            UsersText.Text = string.Join(" · ", l.Select(u => u.Nick));
        else UsersText.Text = "";
    }

    private void OnRoomSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (RoomList.SelectedItem is string room)
        {
            // Clicking a room not yet joined sends a join request; the view changes only after
            // OnJoined.
            if (_joined.Contains(room)) SelectRoom(room);
            else JoinRoom(room); // noch nicht beigetreten -> erst joinen
        }
    }

    private void OnRoomMessage(RoomMessage rm)
    {
        // History is kept for every room, including inactive ones, so RebuildChat can replay it
        // later.
        if (!_roomHistory.TryGetValue(rm.Room, out var list)) _roomHistory[rm.Room] = list = new();
        list.Add(rm);
        if (rm.Room == _activeRoom) { AppendLine(rm); ScrollDown(); }
        // The sound plays only for messages whose sender differs from the own Tmn.
        if (rm.From != _client.Tmn) _client.Sounds.PlayIncoming();
    }

    private void RebuildChat()
    {
        ChatPanel.Children.Clear();
        if (_activeRoom != null && _roomHistory.TryGetValue(_activeRoom, out var list))
            foreach (var rm in list) AppendLine(rm);
        ScrollDown();
    }

    private void AppendLine(RoomMessage rm)
    {
        var mine = rm.From == _client.Tmn;
        var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 1) };
        // Own nick is drawn blue and others green; the message text goes through Emoticons.Apply.
        tb.Inlines?.Add(new Avalonia.Controls.Documents.Run($"{rm.FromNick}: ")
        {
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.Parse(mine ? "#1A3FBF" : "#2FAE4E"))
        });
        tb.Inlines?.Add(new Avalonia.Controls.Documents.Run(Emoticons.Apply(rm.Text)));
        ChatPanel.Children.Add(tb);
    }

    private void ScrollDown() =>
        Dispatcher.UIThread.Post(() => ChatScroll.ScrollToEnd(), DispatcherPriority.Background);

    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        // Marking Enter handled keeps the TextBox from processing the key itself.
        if (e.Key == Key.Enter) { e.Handled = true; SendCurrent(); }
    }

    private void OnSend(object? sender, RoutedEventArgs e) => SendCurrent();

    private async void SendCurrent()
    {
        var text = InputBox.Text?.Trim();
        if (string.IsNullOrEmpty(text) || _activeRoom == null) return;
        // Nothing is appended here; the chat panel only gets lines through OnRoomMessage.
        InputBox.Text = "";
        try { await _client.Connection.SendRoomMessageAsync(_activeRoom, text); }
        catch (Exception ex) { RoomTitle.Text = $"{_activeRoom} — Fehler: {ex.Message}"; }
    }

    private async void OnNewRoom(object? sender, RoutedEventArgs e)
    {
        var dialog = new InputDialog("Raum öffnen", "Raumname (z. B. zocken):", "");
        await dialog.ShowDialog(this);
        var name = dialog.Result;
        // The name is used exactly as typed; a cancelled or empty dialog joins nothing.
        if (!string.IsNullOrEmpty(name)) JoinRoom(name);
    }

    private void OnRefresh(object? sender, RoutedEventArgs e) => _ = _client.Connection.ListRoomsAsync();

    private async void OnLeave(object? sender, RoutedEventArgs e)
    {
        if (_activeRoom == null) return;
        var room = _activeRoom;
        try { await _client.Connection.LeaveRoomAsync(room); }
        catch (Exception ex) { RoomTitle.Text = $"{room} — Fehler: {ex.Message}"; return; }
        // Local state changes only after the server call returns, and not when it fails; history
        // and members stay stored, so rejoining replays the old chat.
        _joined.Remove(room);
        _rooms.Remove(room);
        SelectRoom("#general");
    }
}
