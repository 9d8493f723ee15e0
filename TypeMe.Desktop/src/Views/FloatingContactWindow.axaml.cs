/*
 * Shows one contact as a small draggable badge whose flower glyph and colour reflect that
 * contact's online status. The constructor draws the flower once, then redraws it on each
 * ContactsChanged from the client until the window closes. A double tap passes the stored number
 * and nick to the openChat callback.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using TypeMe.Core;
using TypeMe.Desktop.Services;

namespace TypeMe.Desktop.Views;

/// <summary>Schwebendes Kompakt-Fenster für einen Kontakt; Status als Blüte
/// grün/grau. Doppelklick öffnet das Gespräch, Ziehen verschiebt das Fenster.</summary>
public partial class FloatingContactWindow : Window
{
    private readonly ClientService _client;
    private readonly long _tmn;
    private readonly Action<long, string> _openChat;
    private string _nick;

    public FloatingContactWindow(ClientService client, long tmn, string nick, Action<long, string> openChat)
    {
        _client = client;
        _tmn = tmn;
        _nick = nick;
        _openChat = openChat;
        InitializeComponent();
        NickText.Text = nick;
        Title = "TypeMe — " + nick;

        Position = new PixelPoint(80, 80);

        UpdateFlower();
        _client.ContactsChanged += UpdateFlower;
        // Unsubscribing on close keeps the client's event from holding the closed window and
        // redrawing it.
        Closed += (_, _) => _client.ContactsChanged -= UpdateFlower;
    }

    private void UpdateFlower()
    {
        var online = false;
        // A later duplicate entry overrides an earlier one, and with no match the badge stays
        // grey.
        foreach (var c in _client.Contacts)
            if (c.Tmn == _tmn) online = c.Status != TmStatus.Offline;
        FlowerText.Foreground = new SolidColorBrush(
            Color.Parse(online ? "#2FAE4E" : "#8A8F9E"));
        FlowerText.Text = online ? "✽" : "✾";
    }

    private void OnDoubleTapped(object? sender, TappedEventArgs e) => _openChat(_tmn, _nick);

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }
}
