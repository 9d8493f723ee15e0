/*
 * Checks the contact list window against the test server: how contacts are grouped, sorted and
 * marked by presence, how the status box reaches other clients, how toggles and contact menu
 * actions are saved to settings.json, and how a birthday is shown. Groups reads the group list
 * back from the ItemsControl's ItemsSource, and Row picks one contact row by nick across all
 * groups; Row is also used by the dialog tests. Tests that change server options or saved settings
 * restore them in finally blocks.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using TypeMe.Core;
using TypeMe.Desktop.Services;
using TypeMe.Desktop.Views;
using static TypeMe.Desktop.Views.ContactListWindow;

namespace TypeMe.Tests;

public class ContactListTests
{
    /// <summary>
    /// Casts ItemsSource to a sequence of ContactGroup; a null source makes ToList throw.
    /// </summary>
    internal static List<ContactGroup> Groups(ContactListWindow w) =>
        ((IEnumerable<ContactGroup>)w.Named<ItemsControl>("GroupList").ItemsSource!).ToList();

    /// <summary>
    /// Single fails the test if the nick is missing or appears in more than one group.
    /// </summary>
    internal static ContactRow Row(ContactListWindow w, string nick) =>
        Groups(w).SelectMany(g => g.Contacts).Single(r => r.Nick == nick);

    [AvaloniaFact]
    public async Task List_groups_sorts_and_follows_presence_and_the_status_box()
    {
        await Stand.RestartAsync();
        // Clara is connected as Away before Anna logs in, so her presence is known when the window
        // is built.
        var clara = await Stand.ConnectAsync(100003, TmStatus.Away);
        var anna = await Stand.LoginAsync(100001);
        var w = new ContactListWindow(anna);
        w.Show();
        Assert.Equal(("Anna", "TMN 100001 ★ Premium"), (w.Named<TextBlock>("NickText").Text, w.Named<TextBlock>("TmnText").Text));
        var g = Assert.Single(Groups(w));
        // The count is online/total: away Clara counts as online and Bernd is offline, giving 1/2.
        Assert.Equal("Freunde (1/2)", g.Name);
        // Connected Clara is sorted ahead of offline Bernd, even though Bernd comes first
        // alphabetically.
        Assert.Equal(["Clara", "Bernd"], g.Contacts.Select(r => r.Nick));
        // Away keeps the green flower and adds the status as a hint in brackets; offline shows a
        // different flower in red.
        Assert.Equal(("✽", "#2FAE4E", "(away)"), (Row(w, "Clara").Flower, Row(w, "Clara").FlowerColor, Row(w, "Clara").StatusHint));
        Assert.Equal(("✾", "#E0332E"), (Row(w, "Bernd").Flower, Row(w, "Bernd").FlowerColor));

        // Bernd connecting as Dnd raises the count to 2/2, so Dnd also counts as online.
        var bernd = await Stand.ConnectAsync(100002, TmStatus.Dnd);
        await Stand.UntilAsync(() => Groups(w)[0].Name == "Freunde (2/2)", "Bernd's presence");
        Assert.Equal("(dnd)", Row(w, "Bernd").StatusHint);

        // The filter drops presence events of other users, such as Bernd's, so only Anna's change
        // completes the task.
        var seen = Stand.NextAsync<(long, TmStatus)>(h => clara.OnPresence += (t, s) => h((t, s)), p => p.Item1 == 100001);
        // Index 4 of the box is expected to be Occupied, which is position 6 in the enum order, so
        // the box does not list the statuses in enum order.
        w.Named<ComboBox>("StatusBox").SelectedIndex = 4;
        Assert.Equal((100001L, TmStatus.Occupied), await seen);
        await Stand.UntilAsync(() => w.Named<TextBlock>("FooterText").Text == "Status: Beschäftigt");

        // Closing the window is expected to announce Anna as Offline to her contacts.
        var offline = Stand.NextAsync<(long, TmStatus)>(h => clara.OnPresence += (t, s) => h((t, s)), p => p == (100001, TmStatus.Offline));
        w.Close();
        await offline;
        await clara.DisposeAsync();
        await bernd.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task Toggles_are_saved_the_notice_shows_and_a_contact_can_be_moved_and_removed()
    {
        await Stand.RestartAsync();
        var anna = await Stand.LoginAsync(100001);
        var w = new ContactListWindow(anna);
        w.Show();
        var footer = w.Named<TextBlock>("FooterText");
        // Reads the file afresh each time, so every check sees what was written to disk.
        Settings Saved() => JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path.Combine(Stand.ConfigDir, "settings.json")))!;
        try
        {
            // Raising Click directly runs the handler without pointer input; one click switches
            // advanced mode off and hides search.
            w.Named<Button>("ModeButton").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            Assert.False(Saved().AdvancedMode);
            Assert.False(w.Named<Button>("SearchButton").IsVisible);
            // One click switches sound off, changes the caption and is reflected in anna.Sounds.
            w.Named<Button>("SoundButton").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            Assert.Equal(("🔇 aus", false), (w.Named<Button>("SoundButton").Content, anna.Sounds.Enabled));

            // Toggling twice adds 100002 to IgnoredTmns and then removes it, and each change is
            // reported in the footer.
            w.RowMenu("Bernd", "Ignorieren umschalten");
            await Stand.UntilAsync(() => footer.Text == "Bernd wird ignoriert");
            Assert.Equal([100002L], Saved().IgnoredTmns);
            w.RowMenu("Bernd", "Ignorieren umschalten");
            await Stand.UntilAsync(() => footer.Text == "Bernd wird nicht mehr ignoriert");
            Assert.Empty(Saved().IgnoredTmns);

            // The online notice is saved at once, and when Bernd connects the footer announces
            // him.
            w.RowMenu("Bernd", "Benachrichtigen wenn online");
            Assert.Equal([100002L], Saved().NotifyOnlineTmns);
            var bernd = await Stand.ConnectAsync(100002);
            await Stand.UntilAsync(() => footer.Text == "✽ Bernd ist jetzt online!", "the online notice");
            await bernd.DisposeAsync();

            // The group name is asked for in an InputDialog; Bernd lands in Skat with 0 of 1
            // online, as he disconnected just before.
            w.RowMenu("Bernd", "In Gruppe verschieben…");
            await Stand.UntilAsync(() => Stand.Opened.LastOrDefault() is InputDialog { IsVisible: true });
            var dialog = Stand.Last<InputDialog>();
            dialog.Named<TextBox>("InputBox").Text = "Skat";
            dialog.Click("OK");
            await Stand.UntilAsync(() => Groups(w).Any(g => g.Name == "Skat (0/1)"), "the moved contact");

            w.RowMenu("Clara", "Entfernen");
            await Stand.UntilAsync(() => anna.Contacts.All(c => c.Nick != "Clara"), "the removal");
            // Freunde is empty after the move and the removal and is no longer listed, which
            // leaves only Skat.
            Assert.Equal(["Skat (0/1)"], Groups(w).Select(g => g.Name));
        }
        finally
        {
            w.Close();
            // Deleting the saved settings and restarting keep these toggles out of later tests.
            File.Delete(Path.Combine(Stand.ConfigDir, "settings.json"));
            await Stand.RestartAsync();
        }
    }

    [AvaloniaFact]
    public async Task A_birthday_today_shows_in_the_footer_and_as_a_cake()
    {
        // Reads users.json from the test output and rewrites its fixed 1985 birth date to today's
        // month and day, keeping the year, in a temp copy.
        var users = JsonSerializer.Deserialize<List<Dictionary<string, JsonElement>>>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "users.json")))!;
        var data = Path.GetTempFileName();
        File.WriteAllText(data, JsonSerializer.Serialize(users).Replace("1985-11-02", DateTime.Now.ToString("1985-MM-dd")));
        // The server gets the edited data and TLS; the finally restarts it without them.
        await Stand.RestartAsync("--tls", "--data", data);
        try
        {
            // Over TLS (the default) the roster comes in after the window is built.
            var anna = new ClientService();
            await anna.LoginAsync("localhost", "100001", "anna123");
            var w = new ContactListWindow(anna);
            w.Show();
            // Waits for the row instead of checking at once; on a birthday the cake replaces the
            // presence flower and the footer names the contact.
            await Stand.UntilAsync(() => Groups(w).SelectMany(g => g.Contacts).Any(r => r.Nick == "Bernd" && r.Flower == "🎂"), "the cake");
            Assert.Equal("🎂 Bernd hat heute Geburtstag!", w.Named<TextBlock>("FooterText").Text);
            w.Close();
        }
        finally { await Stand.RestartAsync(); }
    }
}
