/*
 * Drives headless Avalonia windows for chatting against the test server run by the Stand helper.
 * It checks that an incoming message opens a ChatWindow and that typing notices show and clear. It
 * checks that keys and Enter send typing notices and text, that sound commands are logged, that
 * file offers are accepted or declined, and that the input dialog returns its text. Most tests
 * restart or ensure the server, log in one account for the window and connect another as the
 * partner. Events are captured by creating NextAsync tasks before the action that causes them, and
 * those tasks are awaited afterwards.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using TypeMe.Core;
using TypeMe.Desktop.Views;

namespace TypeMe.Tests;

public class ChatTests
{
    /// <summary>
    /// Raises only a bare KeyDown routed event, so no character is inserted into the box; that is
    /// why the test sets Text itself before pressing Enter.
    /// </summary>
    private static void Key(TextBox box, Key key) =>
        box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key });

    [AvaloniaFact]
    public async Task Incoming_message_opens_the_chat_and_both_sides_talk_and_type()
    {
        await Stand.RestartAsync();
        var anna = await Stand.LoginAsync(100001);
        // The contact list must be shown before the partner writes, because the incoming message
        // is expected to open a chat from it.
        var list = new ContactListWindow(anna);
        list.Show();
        var bernd = await Stand.ConnectAsync(100002);
        // Counted after login and connect so that only a window opened by the incoming message
        // raises the count.
        var chats = Stand.Opened.OfType<ChatWindow>().Count();
        await bernd.SendMessageAsync(100001, "Hi (y)");
        await Stand.UntilAsync(() => Stand.Opened.OfType<ChatWindow>().Count() > chats, "the chat window");
        var chat = Stand.Last<ChatWindow>();
        var panel = chat.Named<StackPanel>("ChatPanel");
        // The wire text "Hi (y)" is expected to show as an emoji, prefixed with the sender's nick.
        Assert.Contains("Bernd: Hi 👍", panel.Texts());

        await bernd.SendTypingAsync(100001);
        await Stand.UntilAsync(() => chat.Named<TextBlock>("TypingText").IsVisible);
        Assert.Equal("Bernd tippt…", chat.Named<TextBlock>("TypingText").Text);
        await bernd.SendMessageAsync(100001, "Noch da?");
        await Stand.UntilAsync(() => panel.Texts().Contains("Bernd: Noch da?"), "the second message");
        // A new message from the partner hides the typing line again, and the count check below
        // shows that the second message reused the open chat instead of opening another.
        Assert.False(chat.Named<TextBlock>("TypingText").IsVisible);
        Assert.Equal(chats + 1, Stand.Opened.OfType<ChatWindow>().Count());

        // Subscribed before any key is pressed so no event is missed; the second waiter has a
        // filter and completes only on a typing event whose stop flag is true.
        var typing = Stand.NextAsync<(long, bool)>(h => bernd.OnTyping += (f, s) => h((f, s)));
        var stop = Stand.NextAsync<(long, bool)>(h => bernd.OnTyping += (f, s) => h((f, s)), t => t.Item2);
        var got = Stand.NextAsync<ChatMessage>(h => bernd.OnMessage += h);
        var input = chat.Named<TextBox>("InputBox");
        // A plain key press is expected to send a typing start, with stop set to false, to the
        // partner.
        Key(input, Avalonia.Input.Key.J);
        Assert.Equal((100001L, false), await typing);
        input.Text = "Ja :D";
        Key(input, Avalonia.Input.Key.Enter);
        Assert.Equal("Ja :D", (await got).Text);
        // Sending also sends a typing stop; the partner receives the raw ":D" while the local
        // panel shows it as an emoji.
        Assert.Equal((100001L, true), await stop);
        Assert.Contains("Anna: Ja 😄", panel.Texts());
        Assert.Equal("", input.Text);
        // The box is empty after Enter, and the last history entry must still be the Enter-sent
        // text, so this click adds nothing.
        chat.Click("Senden");
        Assert.Equal("Ja :D", anna.HistoryFor(100002)[^1].Text);

        list.Close();
        // Closing the contact list is expected to close its chat windows too.
        await Stand.UntilAsync(() => !chat.IsVisible, "the chat to close with the list");
        await bernd.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task Sounds_play_for_online_contacts_messages_and_keys_unless_switched_off()
    {
        await Stand.RestartAsync();
        // Gives a log of the calls to a fake paplay command; the test reads that log to see which
        // sound files were played.
        var log = Stand.FakeCommand("paplay");
        var anna = await Stand.LoginAsync(100001);
        var list = new ContactListWindow(anna);
        list.Show();
        var bernd = await Stand.ConnectAsync(100002);
        // Each event has its own file: online.wav for a contact coming online, uhoh.wav for an
        // incoming message and type.wav for a key press.
        await Stand.UntilAsync(() => Stand.ReadLog(log).Contains("online.wav"), "the online sound");
        await bernd.SendMessageAsync(100001, "Hallo");
        await Stand.UntilAsync(() => Stand.ReadLog(log).Contains("uhoh.wav"), "the incoming sound");
        var input = Stand.Last<ChatWindow>().Named<TextBox>("InputBox");
        Key(input, Avalonia.Input.Key.A);
        await Stand.UntilAsync(() => Stand.ReadLog(log).Contains("type.wav"), "the key click");
        // The key sound is expected as a 444-byte file in the sound cache under the test home.
        Assert.Equal(444, new FileInfo(Path.Combine(Stand.Home, ".cache", "typeme", "sounds", "type.wav")).Length);

        // The sound toggle is found by its caption "🔊 an"; after one click, no further sound may
        // reach the log.
        list.Click("🔊 an");
        await Task.Delay(300);
        var before = Stand.ReadLog(log);
        Key(input, Avalonia.Input.Key.B);
        await bernd.SendMessageAsync(100001, "Still?");
        // Waits on the history rather than on the log, so the message has been handled before the
        // log is compared.
        await Stand.UntilAsync(() => anna.HistoryFor(100002)[^1].Text == "Still?");
        // Gives any sound that would still be launched time to appear in the log before the
        // comparison.
        await Task.Delay(300);
        Assert.Equal(before, Stand.ReadLog(log));
        list.Close();
        await bernd.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task Accepted_offer_lands_in_downloads_and_a_declined_one_goes()
    {
        await Stand.EnsureAsync();
        var anna = await Stand.LoginAsync(100001);
        var bernd = await Stand.LoginAsync(100002);
        // The chat is built directly for partner 100002, so no incoming message is needed to open
        // it.
        var chat = new ChatWindow(anna, 100002, "Bernd");
        chat.Show();
        var source = Path.Combine(Path.GetTempPath(), "notiz.txt");
        File.WriteAllText(source, "Einkaufsliste");
        var offers = chat.Named<StackPanel>("OfferPanel");
        // Two offers, each from its own upload, so that one can be declined and the other
        // accepted.
        for (var i = 0; i < 2; i++)
        {
            var file = await bernd.Api.UploadFileAsync(bernd.Token, source);
            await bernd.Connection.SendFileOfferAsync(100001, file.FileId);
        }
        await Stand.UntilAsync(() => offers.Children.Count == 2, "two offers");
        // "Einkaufsliste" is 13 ASCII characters, hence 13 bytes shown next to the file name.
        Assert.Contains("notiz.txt (13 Bytes)", offers.Texts());

        // Declining removes its row at once, which is why Single can be checked without waiting.
        chat.Click("Ablehnen");
        Assert.Single(offers.Children);
        chat.Click("Annehmen");
        // An accepted file is saved under its original name in Downloads under the test home, and
        // its row then shows that path.
        var saved = Path.Combine(Stand.Home, "Downloads", "notiz.txt");
        await Stand.UntilAsync(() => offers.Texts().Contains("Gespeichert: " + saved), "the download");
        Assert.Equal("Einkaufsliste", File.ReadAllText(saved));
        chat.Close();
        await anna.ShutdownAsync();
        await bernd.ShutdownAsync();
    }

    [AvaloniaFact]
    public async Task An_expired_offer_opens_the_chat_and_shows_the_expiry_text()
    {
        // With --file-ttl 0 the offered file is already expired when it is accepted; the finally
        // restarts without that option so later tests are not affected.
        await Stand.RestartAsync("--file-ttl", "0");
        try
        {
            var anna = await Stand.LoginAsync(100001);
            var list = new ContactListWindow(anna);
            list.Show();
            var bernd = await Stand.LoginAsync(100002);
            // GetTempFileName creates an empty file, which is enough here because only the expiry
            // matters.
            var source = Path.GetTempFileName();
            var file = await bernd.Api.UploadFileAsync(bernd.Token, source);
            var chats = Stand.Opened.OfType<ChatWindow>().Count();
            await bernd.Connection.SendFileOfferAsync(100001, file.FileId);
            // Like a message, an incoming offer opens a chat window by itself.
            await Stand.UntilAsync(() => Stand.Opened.OfType<ChatWindow>().Count() > chats, "the chat window");
            var chat = Stand.Last<ChatWindow>();
            chat.Click("Annehmen");
            await Stand.UntilAsync(() => chat.Named<StackPanel>("OfferPanel").Texts().Contains("Datei ist abgelaufen."), "the expiry text");
            list.Close();
            await bernd.ShutdownAsync();
        }
        finally { await Stand.RestartAsync(); }
    }

    [AvaloniaFact]
    public async Task Input_dialog_gives_the_trimmed_text_on_ok_and_null_on_cancel()
    {
        // ShowDialog needs a visible owner window.
        var owner = new Window();
        owner.Show();
        var ok = new InputDialog("Titel", "Name:", " Skat ");
        // The dialog task is kept and awaited after the click, because the click closes the dialog
        // and completes that task.
        var shown = ok.ShowDialog(owner);
        ok.Click("OK");
        await shown;
        // Spaces around the preset text are trimmed on OK, while Cancel yields null even though a
        // text was preset.
        Assert.Equal("Skat", ok.Result);
        var cancel = new InputDialog("Titel", "Name:", "Skat");
        shown = cancel.ShowDialog(owner);
        cancel.Click("Abbrechen");
        await shown;
        Assert.Null(cancel.Result);
        owner.Close();
    }
}
