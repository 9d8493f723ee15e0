/*
 * Exercises TypeMe.Core directly, without windows. It uses the HTTP API client on localhost port
 * 9091 for login, search, details, logout and file transfer, and the realtime TmpConnection for a
 * rejected token, messages, acks, typing, presence and rooms. It also checks the TmStatus wire and
 * display mapping. Failures are expected as a TypeMeException carrying the server's German text.
 * Realtime tests create NextAsync waiters before the action that causes an event, await them
 * afterwards and dispose each connection at the end.
 */
using TypeMe.Core;

namespace TypeMe.Tests;

public class ApiTests
{
    /// <summary>
    /// Logs in by e-mail while the tests below also log in by TMN, so both forms of login are
    /// covered.
    /// </summary>
    private static async Task<(TypeMeApiClient api, string token)> LoginAsync()
    {
        await Stand.EnsureAsync();
        var api = new TypeMeApiClient(new Uri("http://localhost:9091"));
        return (api, (await api.LoginAsync("anna@typeme.example", "anna123")).Token);
    }

    [Fact]
    public async Task Login_gives_the_user_or_the_text_of_its_failure()
    {
        var (api, token) = await LoginAsync();
        // A TMN works as the login name too, and Tmn, Nick and Premium come back with the result.
        var ok = await api.LoginAsync("100001", "anna123");
        Assert.Equal((100001L, "Anna", true), (ok.Tmn, ok.Nick, ok.Premium));
        Assert.NotEqual("", token);
        // A wrong password and an unknown user give the same text, so the message does not reveal
        // which one was wrong; unconfirmed and blocked accounts each get their own text.
        foreach (var (login, password, text) in new[]
                 {
                     ("100001", "falsch", "Login-Daten ungültig."),
                     ("nobody@typeme.example", "x", "Login-Daten ungültig."),
                     ("100004", "dieter123", "E-Mail-Adresse noch nicht bestätigt."),
                     ("erika@typeme.example", "erika123", "Konto ist gesperrt."),
                 })
            Assert.Equal(text, (await Assert.ThrowsAsync<TypeMeException>(() => api.LoginAsync(login, password))).Message);
    }

    [Fact]
    public async Task Search_matches_nick_tmn_and_interests_and_details_come_with_the_profile()
    {
        var (api, token) = await LoginAsync();
        // Search ignores case and looks at interests too: "SCHACH" finds Clara, "ern" matches
        // inside a nick, and "1000" matches the TMN of five users.
        Assert.Equal(["Clara"], (await api.SearchAsync(token, "SCHACH")).Select(r => r.Nick));
        Assert.Equal(["Bernd"], (await api.SearchAsync(token, "ern")).Select(r => r.Nick));
        Assert.Equal(5, (await api.SearchAsync(token, "1000")).Count);

        // Details carry fields the search results lack; an unknown TMN gives null instead of an
        // exception.
        var d = await api.GetUserDetailsAsync(token, 100001);
        Assert.Equal(("Anna", "Schmidt", "1990-03-14", "Musik, Jazz", true), (d!.FirstName, d.LastName, d.Birthday, d.Interests, d.Premium));
        Assert.Null(await api.GetUserDetailsAsync(token, 999));
    }

    [Fact]
    public async Task Logout_revokes_the_token()
    {
        var (api, token) = await LoginAsync();
        // After logout the same token is refused quietly: search returns an empty list and details
        // return null, with no exception.
        await api.LogoutAsync(token);
        Assert.Empty(await api.SearchAsync(token, "Anna"));
        Assert.Null(await api.GetUserDetailsAsync(token, 100001));
    }

    [Fact]
    public async Task Upload_and_download_keep_the_bytes_and_report_progress_to_the_end()
    {
        var (api, token) = await LoginAsync();
        var source = Path.GetTempFileName();
        // Random content makes the byte comparison after the round trip meaningful; each Recorder
        // keeps the progress values, and the last one must be 1.0.
        var bytes = new byte[200_000];
        Random.Shared.NextBytes(bytes);
        File.WriteAllBytes(source, bytes);
        var up = new Stand.Recorder();
        var file = await api.UploadFileAsync(token, source, up);
        // The upload reports the source file's own name and its byte count.
        Assert.Equal((Path.GetFileName(source), 200_000L), (file.Name, file.Size));
        Assert.Equal(1.0, up.Values[^1]);

        var target = source + ".down";
        var down = new Stand.Recorder();
        // Downloading needs the ticket returned by the upload in addition to the token.
        await api.DownloadFileAsync(token, file.FileId, file.Ticket, target, down);
        Assert.Equal(bytes, File.ReadAllBytes(target));
        Assert.Equal(1.0, down.Values[^1]);

        // A wrong ticket gives the 403 text and leaves no target file behind.
        var wrong = await Assert.ThrowsAsync<TypeMeException>(() => api.DownloadFileAsync(token, file.FileId, "x", target + "2"));
        Assert.Equal("Download fehlgeschlagen (403).", wrong.Message);
        Assert.False(File.Exists(target + "2"));
    }

    [Fact]
    public async Task An_expired_file_gives_its_text()
    {
        // With a lifetime of 0 the upload is already expired when downloaded; the finally restarts
        // with defaults.
        await Stand.RestartAsync("--file-ttl", "0");
        try
        {
            var (api, token) = await LoginAsync();
            var source = Path.GetTempFileName();
            File.WriteAllText(source, "alt");
            var file = await api.UploadFileAsync(token, source);
            var ex = await Assert.ThrowsAsync<TypeMeException>(() => api.DownloadFileAsync(token, file.FileId, file.Ticket, source + ".down"));
            Assert.Equal("Datei ist abgelaufen.", ex.Message);
        }
        finally { await Stand.RestartAsync(); }
    }
}

public class RealtimeTests
{
    [Fact]
    public async Task A_bad_token_fails_with_the_servers_reason()
    {
        await Stand.EnsureAsync();
        var conn = new TmpConnection("localhost", useTls: false);
        // A rejected token makes ConnectAsync throw with the server's reason as its message.
        var ex = await Assert.ThrowsAsync<TypeMeException>(() => conn.ConnectAsync(100001, "100001.00.00", TmStatus.Online));
        Assert.Equal("Token ungültig oder abgelaufen.", ex.Message);
    }

    [Fact]
    public async Task A_styled_message_reaches_the_partner_and_is_acknowledged()
    {
        var anna = await Stand.ConnectAsync(100001);
        var bernd = await Stand.ConnectAsync(100002);
        var style = new MessageStyle("#FF0000", "#FFFFFF", "Comic", 12);
        var message = Stand.NextAsync<ChatMessage>(h => bernd.OnMessage += h);
        var ack = Stand.NextAsync<(long, bool)>(h => anna.OnMessageAck += (to, d) => h((to, d)));
        var typing = Stand.NextAsync<(long, bool)>(h => bernd.OnTyping += (from, stop) => h((from, stop)));
        // Subscribed after the waiter and throws on every call, yet the waiter above still gets
        // the typing event and the message after it still arrives.
        bernd.OnTyping += (_, _) => throw new InvalidOperationException("a failing handler loses only its own message");
        // The typing stop is sent before the message, and the partner sees it as (100001, true).
        await anna.SendTypingAsync(100002, stop: true);
        await anna.SendMessageAsync(100002, "Hallo :)", style);
        var m = await message;
        Assert.Equal((100001L, "Anna", "Hallo :)", style, false), (m.From, m.FromNick, m.Text, m.Style, m.Offline));
        // The sender's ack names the recipient and true, because Bernd is connected; compare the
        // offline case below, where it is false.
        Assert.Equal((100002L, true), await ack);
        Assert.Equal((100001L, true), await typing);
        await anna.DisposeAsync();
        await bernd.DisposeAsync();
    }

    [Fact]
    public async Task A_message_to_an_offline_user_arrives_flagged_at_the_next_connect()
    {
        var anna = await Stand.ConnectAsync(100001);
        var ack = Stand.NextAsync<(long, bool)>(h => anna.OnMessageAck += (to, d) => h((to, d)));
        // Clara is not connected, so the ack reports false.
        await anna.SendMessageAsync(100003, "Bist du da?");
        Assert.Equal((100003L, false), await ack);
        Task<ChatMessage>? message = null;
        // The before hook subscribes on the new connection ahead of connecting, so a stored
        // message delivered right at connect is not missed.
        var clara = await Stand.ConnectAsync(100003, before: c => message = Stand.NextAsync<ChatMessage>(h => c.OnMessage += h));
        var m = await message!;
        Assert.Equal(("Bist du da?", true), (m.Text, m.Offline));
        await anna.DisposeAsync();
        await clara.DisposeAsync();
    }

    [Fact]
    public async Task Presence_follows_connect_status_and_disconnect()
    {
        var anna = await Stand.ConnectAsync(100001);
        // Completes only on Bernd's presence with the given status and ignores all other presence
        // events.
        Task<(long, TmStatus)> Next(TmStatus s) =>
            Stand.NextAsync<(long, TmStatus)>(h => anna.OnPresence += (t, st) => h((t, st)), p => p == (100002, s));
        var online = Next(TmStatus.Away);
        var bernd = await Stand.ConnectAsync(100002, TmStatus.Away);
        await online;
        var invisible = Next(TmStatus.Offline);
        // Invisible reads as Offline to others, and choosing Dnd afterwards makes Bernd visible
        // again.
        await bernd.SetStatusAsync(TmStatus.Invisible);
        await invisible;
        var back = Next(TmStatus.Dnd);
        await bernd.SetStatusAsync(TmStatus.Dnd);
        await back;
        var gone = Next(TmStatus.Offline);
        await bernd.DisposeAsync();
        await gone;
        await anna.DisposeAsync();
    }

    [Fact]
    public async Task Rooms_join_talk_list_and_leave()
    {
        var anna = await Stand.ConnectAsync(100001);
        var bernd = await Stand.ConnectAsync(100002);
        var joined = Stand.NextAsync<(string, IReadOnlyList<(long, string)>)>(h => bernd.OnRoomJoined += (r, u) => h((r, u)));
        var seen = Stand.NextAsync<(string, long, string)>(h => anna.OnRoomUserJoined += (r, t, n) => h((r, t, n)));
        await anna.JoinRoomAsync("#zocken");
        // The pause puts Bernd's join second, so he gets a user list of two and Anna sees him
        // arrive.
        await Task.Delay(100);
        await bernd.JoinRoomAsync("#zocken");
        Assert.Equal(2, (await joined).Item2.Count);
        Assert.Equal(("#zocken", 100002L, "Bernd"), await seen);

        var said = Stand.NextAsync<RoomMessage>(h => anna.OnRoomMessage += h);
        await bernd.SendRoomMessageAsync("#zocken", "gg");
        Assert.Equal(("#zocken", 100002L, "gg"), ((await said).Room, (await said).From, (await said).Text));

        var rooms = Stand.NextAsync<IReadOnlyList<(string, int)>>(h => anna.OnRoomList += h);
        await anna.ListRoomsAsync();
        // The room list pairs each name with its user count.
        Assert.Contains(("#general", 0), await rooms);
        Assert.Contains(("#zocken", 2), await rooms);

        var left = Stand.NextAsync<string>(h => bernd.OnRoomLeft += h);
        var userLeft = Stand.NextAsync<(string, long)>(h => anna.OnRoomUserLeft += (r, t) => h((r, t)));
        // Leaving confirms the room to the leaver and tells the others the room and the leaver's
        // TMN.
        await bernd.LeaveRoomAsync("#zocken");
        Assert.Equal("#zocken", await left);
        Assert.Equal(("#zocken", 100002L), await userLeft);
        await anna.DisposeAsync();
        await bernd.DisposeAsync();
    }
}

public class StatusTests
{
    [Fact]
    public void Every_status_round_trips_and_unknown_text_reads_as_offline()
    {
        // Every value must survive ToWire followed by FromWire; NA is written as lower-case "na".
        foreach (var s in Enum.GetValues<TmStatus>()) Assert.Equal(s, TmStatusExtensions.FromWire(s.ToWire()));
        Assert.Equal("na", TmStatus.NA.ToWire());
        // FromWire accepts only the exact wire spelling: a capitalised name, an unknown word or
        // null all read as Offline.
        Assert.Equal(TmStatus.Offline, TmStatusExtensions.FromWire("Online"));
        Assert.Equal(TmStatus.Offline, TmStatusExtensions.FromWire("busy"));
        Assert.Equal(TmStatus.Offline, TmStatusExtensions.FromWire(null!));
        // The German display names follow the enum's value order.
        Assert.Equal(["Offline", "Online", "Bereit zum Chatten", "Abwesend", "Nicht da", "Bitte nicht stören", "Beschäftigt", "Unsichtbar"],
            Enum.GetValues<TmStatus>().Select(s => s.DisplayName()));
    }
}
