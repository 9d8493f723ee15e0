/*
 * Tests the smaller windows and dialogs against the test server: adding a contact and answering
 * the request in its dialog, searching and adding, user details, chat rooms, the message history
 * kept on disk, and a floating contact that opens a chat. Dialogs are shown modally over a plain
 * owner Window and driven through the Named, Click and Texts helpers, using control names and
 * button captions. Events a test relies on are subscribed with NextAsync before the click that
 * causes them, and UntilAsync waits for the UI to catch up.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using TypeMe.Core;
using TypeMe.Desktop.Views;

namespace TypeMe.Tests;

public class DialogTests
{
    [AvaloniaFact]
    public async Task Add_contact_checks_the_tmn_and_the_request_is_answered_through_the_dialog()
    {
        await Stand.RestartAsync();
        var bernd = await Stand.LoginAsync(100002);
        var clara = await Stand.LoginAsync(100003);
        var claraList = new ContactListWindow(clara);
        claraList.Show();
        var berndList = new ContactListWindow(bernd);
        berndList.Show();
        var owner = new Window();
        owner.Show();
        // The same request runs twice, first declined and then accepted, so both answers are
        // checked on one pair of accounts.
        foreach (var accept in new[] { false, true })
        {
            var add = new AddContactDialog(bernd);
            var shown = add.ShowDialog(owner);
            // "-5" is refused with an error, and the dialog stays open for the valid try below.
            add.Named<TextBox>("TmnBox").Text = "-5";
            add.Click("Hinzufügen");
            Assert.Equal("Bitte eine gültige TMN eingeben.", add.Named<TextBlock>("ErrorText").Text);
            add.Named<TextBox>("TmnBox").Text = "100003";
            add.Named<TextBox>("MessageBox").Text = "Nimm mich auf";
            // Counted before the valid click so the wait below notices the request dialog that
            // opens on Clara's side.
            var dialogs = Stand.Opened.OfType<AuthRequestDialog>().Count();
            add.Click("Hinzufügen");
            // A valid TMN closes the dialog, which completes the ShowDialog task.
            await shown;
            await Stand.UntilAsync(() => Stand.Opened.OfType<AuthRequestDialog>().Count() > dialogs, "the request");
            var request = Stand.Last<AuthRequestDialog>();
            Assert.Contains("Nimm mich auf", request.Texts());
            // Until answered, Clara shows in Bernd's list with an hourglass and the pending hint.
            Assert.Equal(("⏳", "(ausstehend)"), (ContactListTests.Row(berndList, "Clara").Flower, ContactListTests.Row(berndList, "Clara").StatusHint));
            // Acceptance is seen through Bernd's contacts changing and refusal through
            // OnAuthDeclined; both are turned into a Task of bool so one await serves both.
            var answered = accept ? Stand.NextAsync<bool>(h => bernd.ContactsChanged += () => h(true))
                                  : Stand.NextAsync<long>(h => bernd.Connection.OnAuthDeclined += h).ContinueWith(_ => true);
            request.Click(accept ? "Annehmen" : "Ablehnen");
            await answered;
            // After a refusal Clara stays in Bernd's list but unauthorized; after acceptance she
            // is authorized.
            Assert.Equal(accept, bernd.Contacts.Single(c => c.Tmn == 100003).Authorized);
        }
        // Acceptance also adds Bernd, authorized, to Clara's list.
        await Stand.UntilAsync(() => clara.Contacts.Any(c => c.Tmn == 100002 && c.Authorized), "Bernd in Clara's list");
        // An unknown TMN ends in a footer error rather than in an exception from the call.
        await bernd.Connection.AddContactAsync(999);
        await Stand.UntilAsync(() => berndList.Named<TextBlock>("FooterText").Text == "TMN 999 nicht gefunden.", "the error");
        owner.Close();
        claraList.Close();
        berndList.Close();
        await Stand.RestartAsync();
    }

    [AvaloniaFact]
    public async Task Search_lists_the_matches_and_adds_one()
    {
        await Stand.RestartAsync();
        var bernd = await Stand.LoginAsync(100002);
        var clara = await Stand.ConnectAsync(100003);
        // Clara is only a connection here, so that her incoming auth request can be captured.
        var request = Stand.NextAsync<AuthRequest>(h => clara.OnAuthRequest += h);
        var owner = new Window();
        owner.Show();
        var search = new SearchDialog(bernd);
        _ = search.ShowDialog(owner);
        search.Named<TextBox>("QueryBox").Text = "schach";
        search.Click("Suchen");
        // The lower-case interest still finds Clara; the hit line shows her TMN and interests, and
        // the status line counts the hits.
        await Stand.UntilAsync(() => search.Texts().Contains("TMN 100003 · Schach"), "the hit");
        Assert.Equal("1 Treffer", search.Named<TextBlock>("StatusText").Text);
        // Adding sends a fixed greeting as the request text and reports the request in the status
        // line.
        search.Click("+ Hinzufügen");
        Assert.Equal((100002L, "Hallo! Gefunden über die TypeMe-Suche."), ((await request).From, (await request).Text));
        Assert.Equal("Clara wurde angefragt.", search.Named<TextBlock>("StatusText").Text);
        owner.Close();
        await clara.DisposeAsync();
        await bernd.ShutdownAsync();
        await Stand.RestartAsync();
    }

    [AvaloniaFact]
    public async Task User_details_show_the_filled_fields_or_not_found()
    {
        var anna = await Stand.LoginAsync(100001);
        var d = new UserDetailsDialog(anna, 100003);
        d.Show();
        var panel = d.Named<StackPanel>("DetailsPanel");
        await Stand.UntilAsync(() => panel.Children.Count > 0, "the details");
        // Labels and values alternate, and for this user only these three fields are listed.
        Assert.Equal(["Name", "Clara", "Interessen", "Schach", "Über mich", "Spielt Schach"],
            panel.Children.OfType<TextBlock>().Select(t => t.Text));
        Assert.Equal("TMN 100003", d.Named<TextBlock>("TmnText").Text);
        var unknown = new UserDetailsDialog(anna, 999);
        unknown.Show();
        await Stand.UntilAsync(() => unknown.Named<TextBlock>("NickText").Text == "nicht gefunden");
        await anna.ShutdownAsync();
    }

    [AvaloniaFact]
    public async Task Rooms_join_general_talk_open_and_leave_a_room()
    {
        var bernd = await Stand.ConnectAsync(100002);
        // Bernd is in #general before Anna's window opens; the user line then joins the names with
        // a middle dot.
        await bernd.JoinRoomAsync("#general");
        var anna = await Stand.LoginAsync(100001);
        var w = new RoomsWindow(anna);
        w.Show();
        // Opening the rooms window is expected to join #general by itself.
        await Stand.UntilAsync(() => w.Named<TextBlock>("RoomTitle").Text == "#general", "#general");
        Assert.Equal("Bernd · Anna", w.Named<TextBlock>("UsersText").Text);
        var heard = Stand.NextAsync<RoomMessage>(h => bernd.OnRoomMessage += h);
        w.Named<TextBox>("InputBox").Text = "Hallo Raum";
        w.Click("Senden");
        Assert.Equal("Hallo Raum", (await heard).Text);
        await Stand.UntilAsync(() => w.Named<StackPanel>("ChatPanel").Texts().Contains("Anna: Hallo Raum"));
        await bernd.SendRoomMessageAsync("#general", "Moin");
        await Stand.UntilAsync(() => w.Named<StackPanel>("ChatPanel").Texts().Contains("Bernd: Moin"));

        // Drives the new-room InputDialog and waits until the window has switched to that room.
        async Task Open(string room)
        {
            w.Click("Neuer Raum…");
            await Stand.UntilAsync(() => Stand.Opened.LastOrDefault() is InputDialog { IsVisible: true });
            Stand.Last<InputDialog>().Named<TextBox>("InputBox").Text = room;
            Stand.Last<InputDialog>().Click("OK");
            await Stand.UntilAsync(() => w.Named<TextBlock>("RoomTitle").Text == room, room);
        }
        await Open("#zocken");
        // This list is checked again after later clicks, so it must be the same collection that
        // the window updates.
        var rooms = (IList<string>)w.Named<ListBox>("RoomList").ItemsSource!;
        w.Click("Aktualisieren");
        Assert.Equal(["#general", "#zocken"], rooms);
        // Leaving drops the room from the list and falls back to #general.
        w.Click("Raum verlassen");
        await Stand.UntilAsync(() => w.Named<TextBlock>("RoomTitle").Text == "#general");
        Assert.Equal(["#general"], rooms);
        // Without a connection, leaving tells of the failure and keeps the room.
        await Open("#skat");
        await anna.ShutdownAsync();
        w.Click("Raum verlassen");
        // The title then carries the room name followed by the error text.
        await Stand.UntilAsync(() => w.Named<TextBlock>("RoomTitle").Text!.StartsWith("#skat — Fehler: "), "the error");
        Assert.Contains("#skat", rooms);
        w.Close();
        await bernd.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task History_shows_the_latest_finds_a_word_and_is_kept_on_disk()
    {
        var anna = await Stand.LoginAsync(100001);
        var bernd = await Stand.ConnectAsync(100002);
        // A random six-character suffix makes the word unique, so entries left by earlier runs
        // cannot match.
        var word = "Wort" + Guid.NewGuid().ToString("N")[..6];
        await anna.SendMessageAsync(100002, "Frage " + word);
        await bernd.SendMessageAsync(100001, "Antwort " + word);
        await Stand.UntilAsync(() => anna.HistoryFor(100002)[^1].Text == "Antwort " + word, "the answer");
        var w = new HistoryWindow(anna);
        w.Show();
        var results = w.Named<StackPanel>("ResultPanel");
        Assert.Contains("ich → Bernd:  Frage " + word, results.Texts());
        // The newest entry comes last in the result text.
        Assert.EndsWith("Bernd → Bernd:  Antwort " + word, results.Texts());
        // The upper-cased query still finds both messages, so search ignores case.
        w.Named<TextBox>("QueryBox").Text = word.ToUpper();
        w.Click("Suchen");
        Assert.Equal("2 Treffer", w.Named<TextBlock>("StatusText").Text);
        await anna.ShutdownAsync();
        await bernd.DisposeAsync();

        // History is stored per account and partner as JSON lines under the test home; the wait
        // gives the write time to finish after shutdown.
        var file = Path.Combine(Stand.Home, ".local", "share", "typeme", "history", "100001", "100002.jsonl");
        await Stand.UntilAsync(() => File.ReadAllText(file).Contains("Antwort " + word), "the history file");
        var again = await Stand.LoginAsync(100001);
        // A fresh login reads both messages back from disk in order.
        Assert.Equal(["Frage " + word, "Antwort " + word], again.HistoryFor(100002).TakeLast(2).Select(m => m.Text));
        await again.ShutdownAsync();
        // Another account on the same machine sees none of it.
        var clara = await Stand.LoginAsync(100003);
        Assert.DoesNotContain(clara.HistoryFor(100002), m => m.Text.EndsWith(word));
        await clara.ShutdownAsync();
    }

    [AvaloniaFact]
    public async Task Floating_contact_turns_green_and_opens_the_chat()
    {
        var anna = await Stand.LoginAsync(100001);
        var list = new ContactListWindow(anna);
        list.Show();
        list.RowMenu("Bernd", "Abheften (Floating)");
        var f = Stand.Last<FloatingContactWindow>();
        Assert.Equal("✾", f.Named<TextBlock>("FlowerText").Text);
        var bernd = await Stand.ConnectAsync(100002);
        await Stand.UntilAsync(() => f.Named<TextBlock>("FlowerText").Text == "✽", "the green flower");
        // The brush prints as ARGB hex, which is the list's green #2FAE4E with full alpha.
        Assert.Equal("#ff2fae4e", f.Named<TextBlock>("FlowerText").Foreground!.ToString());
        var chats = Stand.Opened.OfType<ChatWindow>().Count();
        // Two clicks still open only one chat, so an existing chat with the contact is reused.
        for (var i = 0; i < 2; i++)
        {
            f.MouseDown(new Avalonia.Point(20, 30), Avalonia.Input.MouseButton.Left);
            f.MouseUp(new Avalonia.Point(20, 30), Avalonia.Input.MouseButton.Left);
        }
        Assert.Equal(chats + 1, Stand.Opened.OfType<ChatWindow>().Count());
        Assert.Equal("TypeMe — Bernd", Stand.Last<ChatWindow>().Title);
        list.Close();
        f.Close();
        await bernd.DisposeAsync();
    }
}
