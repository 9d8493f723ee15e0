/*
 * Wraps the REST client and the realtime connection for the UI, and rebuilds both whenever the
 * target server changes. Connection events go through Ui, so the contact list, the history and the
 * raised events are changed on the Avalonia UI thread. Login or resume fills the identity fields
 * and loads the on-disk history before connecting. An unplanned disconnect starts a background
 * loop that retries with growing delays and swaps in a fresh connection. Sent and received
 * messages go into an in-memory list per partner and, in the background, into JSON-lines files
 * that HistoryFor and SearchHistory read from memory.
 */
using Avalonia.Threading;
using System.Collections.ObjectModel;
using System.Text.Json;
using TypeMe.Core;

namespace TypeMe.Desktop.Services;

/// <summary>
/// The service layer the UI talks to: owns the REST client and the realtime
/// connection, raises UI events marshalled onto the Avalonia UI thread.
/// </summary>
public sealed class ClientService
{
    public const string DefaultHost = "messenger.example";
    public const int DefaultApiPort = 9091;
    public const int DefaultRealtimePort = 9092;

    private readonly bool _useTls;
    private readonly bool _allowUntrustedTls;
    private readonly string? _userAgent;
    /// <summary>
    /// ConnectRealtime cancels and replaces it, and shutdown cancels it; its token stops a running
    /// reconnect loop, and a null or cancelled source keeps StartReconnectLoop from starting one.
    /// </summary>
    private CancellationTokenSource? _lifecycle;
    /// <summary>
    /// ShutdownAsync sets this so the OnDisconnected handler does not start reconnecting;
    /// ConnectRealtime clears it again.
    /// </summary>
    private bool _intentionalDisconnect;

    public TypeMeApiClient Api { get; private set; }
    public TmpConnection Connection { get; private set; }
    public SoundPlayer Sounds { get; } = new();
    public SessionStore Sessions { get; } = new();
    public long Tmn { get; private set; }
    public string Nick { get; private set; } = "";
    public string Token { get; private set; } = "";
    public bool Premium { get; private set; }
    public string ServerHost { get; private set; } = DefaultHost;
    public TmStatus Status { get; private set; } = TmStatus.Online;
    public ObservableCollection<Contact> Contacts { get; } = new();

    public ClientService(bool useTls = true, bool allowUntrustedTls = false, string? userAgent = null)
    {
        _useTls = useTls;
        _allowUntrustedTls = allowUntrustedTls;
        _userAgent = userAgent;
        // Both clients exist from construction against the default host, so they are never null
        // before login; LoginAsync and TryResumeAsync replace them.
        Api = BuildApi(DefaultHost);
        Connection = BuildConnection(DefaultHost);
    }

    private TypeMeApiClient BuildApi(string host) =>
        new(new Uri($"{(_useTls ? "https" : "http")}://{host}:{DefaultApiPort}"), _allowUntrustedTls, _userAgent);

    /// <summary>
    /// Every connection built here gets the same handlers, so the reconnect loop can build a fresh
    /// one and swap it in without rewiring.
    /// </summary>
    private TmpConnection BuildConnection(string host)
    {
        var conn = new TmpConnection(host, DefaultRealtimePort, _useTls, _allowUntrustedTls);

        conn.OnRoster += list => Ui(() =>
        {
            // A roster replaces the whole list instead of merging into it.
            Contacts.Clear();
            foreach (var c in list) Contacts.Add(c);
            ContactsChanged?.Invoke();
        });
        conn.OnPresence += (tmn, status) => Ui(() =>
        {
            for (int i = 0; i < Contacts.Count; i++)
                if (Contacts[i].Tmn == tmn)
                {
                    // The online sound plays only on a change out of Offline, not on changes
                    // between other statuses; a copy with the new status is stored back at the
                    // same index so the collection reports the change.
                    var wentOnline = Contacts[i].Status == TmStatus.Offline && status != TmStatus.Offline;
                    if (wentOnline) Sounds.PlayOnline();
                    Contacts[i] = Contacts[i] with { Status = status };
                }
            ContactsChanged?.Invoke();
        });
        conn.OnMessage += m => Ui(() =>
        {
            // Incoming messages are keyed by sender, so together with SendMessageAsync a partner's
            // list holds both directions.
            AppendHistory(m.From, m); // "[Away]" auto-replies are history but not notifications
            if (!m.Text.StartsWith("[Away]")) Sounds.PlayIncoming();
            MessageReceived?.Invoke(m);
        });
        conn.OnTyping += (from, stop) => Ui(() => TypingReceived?.Invoke(from, stop));
        conn.OnAuthRequest += r => Ui(() => AuthRequestReceived?.Invoke(r));
        conn.OnAuthAccepted += (tmn, nick, st) => Ui(() =>
        {
            // An accepted request inserts or refreshes the contact in the "General" group with the
            // reported status.
            UpsertContact(new Contact(tmn, nick, "General", true, st));
        });
        conn.OnContactAdded += c => Ui(() => UpsertContact(c));
        conn.OnContactRemoved += tmn => Ui(() =>
        {
            // Removing an unknown contact changes nothing but still raises ContactsChanged.
            var existing = Contacts.FirstOrDefault(c => c.Tmn == tmn);
            if (existing != null) Contacts.Remove(existing);
            ContactsChanged?.Invoke();
        });
        conn.OnError += e => Ui(() => ErrorReceived?.Invoke(e));
        conn.OnRoomMessage += rm => Ui(() => RoomMessageReceived?.Invoke(rm));
        conn.OnFileOffer += fo => Ui(() => { Sounds.PlayIncoming(); FileOfferReceived?.Invoke(fo); });
        conn.OnContactUpdated += (tmn, group) => Ui(() =>
        {
            for (int i = 0; i < Contacts.Count; i++)
                if (Contacts[i].Tmn == tmn)
                    Contacts[i] = Contacts[i] with { Group = group };
            ContactsChanged?.Invoke();
        });
        conn.OnDisconnected += () => Ui(() =>
        {
            Disconnected?.Invoke();
            // Only unplanned drops of the connection in use reconnect; ShutdownAsync sets the flag
            // first, so closing the window does not start the loop, and a fresh connection that
            // failed inside the loop does not start another one.
            if (!_intentionalDisconnect && conn == Connection) StartReconnectLoop();
        });

        return conn;
    }

    /// <summary>
    /// The first contact with the same Tmn is replaced in place, otherwise the contact is appended,
    /// so repeated add events do not create duplicates.
    /// </summary>
    private void UpsertContact(Contact c)
    {
        int idx = -1;
        for (int i = 0; i < Contacts.Count; i++) if (Contacts[i].Tmn == c.Tmn) { idx = i; break; }
        if (idx >= 0) Contacts[idx] = c; else Contacts.Add(c);
        ContactsChanged?.Invoke();
    }

    /// <summary>Points the clients at the given server, authenticates, connects
    /// the realtime channel and, when storeTicket is set, stores the session for later resuming.</summary>
    public async Task LoginAsync(string server, string login, string password, bool storeTicket = true)
    {
        // The clients are rebuilt before authenticating, so both the REST call and the realtime
        // channel target the chosen server.
        ServerHost = server;
        Api = BuildApi(server);
        Connection = BuildConnection(server);

        // If login or connect throws, the exception reaches the caller and no session is saved;
        // the session is written only once the realtime channel is up.
        var result = await Api.LoginAsync(login, password);
        ApplyLogin(result, server);
        await ConnectRealtime();
        if (storeTicket) Sessions.Save(new SessionStore.StoredSession(result.Tmn, result.Nick, result.Token, server, result.Premium));
    }

    private void ApplyLogin(LoginResult result, string server)
    {
        Tmn = result.Tmn;
        Nick = result.Nick;
        Token = result.Token;
        Premium = result.Premium;
        ServerHost = server;
        // Runs before connecting for both login and resume, so messages that arrive later are
        // appended to the loaded lists.
        LoadHistoryFromDisk();
    }

    private async Task ConnectRealtime()
    {
        _intentionalDisconnect = false;
        // Cancelling the previous source stops any reconnect loop still running before a new
        // lifecycle begins.
        _lifecycle?.Cancel();
        _lifecycle = new CancellationTokenSource();
        await Connection.ConnectAsync(Tmn, Token, Status);
        ConnectionStateChanged?.Invoke("Verbunden");
    }

    /// <summary>Resume from a stored session: reconnects with the saved token
    /// without asking for the password again.</summary>
    public async Task<bool> TryResumeAsync()
    {
        var stored = Sessions.Load();
        if (stored == null) return false;
        try
        {
            Api = BuildApi(stored.Server);
            Connection = BuildConnection(stored.Server);
            // The stored fields are rebuilt into a LoginResult so resume follows the same path as
            // a fresh login.
            ApplyLogin(new LoginResult(stored.Tmn, stored.Nick, stored.Premium, stored.Token), stored.Server);
            await ConnectRealtime();
            return true;
        }
        catch
        {
            Sessions.Clear(); // token rejected or server unreachable — start fresh
            return false;
        }
    }

    private void StartReconnectLoop()
    {
        // Without a live lifecycle (never connected, or shut down) no loop starts.
        if (_lifecycle == null || _lifecycle.IsCancellationRequested) return;
        var ct = _lifecycle.Token;
        _ = Task.Run(async () =>
        {
            // The delay doubles after each failed attempt and is capped at 30 seconds, so the
            // waits run 1, 2, 4, 8, 16, 30, 30 seconds.
            int delayMs = 1000;
            while (!ct.IsCancellationRequested)
            {
                Ui(() => ConnectionStateChanged?.Invoke("Verbinde…"));
                TmpConnection? fresh = null;
                try
                {
                    await Task.Delay(delayMs, ct);
                    // The new connection must connect before it replaces Connection, so callers
                    // keep using the old object until then; one that fails is disposed.
                    fresh = BuildConnection(ServerHost);
                    await fresh.ConnectAsync(Tmn, Token, Status, ct);
                    var old = Connection;
                    Connection = fresh;
                    // Errors from disposing the dead connection are ignored so they do not count
                    // as a failed attempt.
                    try { await old.DisposeAsync(); } catch { }
                    Ui(() => { ConnectionStateChanged?.Invoke("Verbunden"); Reconnected?.Invoke(); });
                    return;
                }
                catch (OperationCanceledException) { if (fresh != null) await fresh.DisposeAsync(); return; }
                catch
                {
                    if (fresh != null) await fresh.DisposeAsync();
                    delayMs = Math.Min(delayMs * 2, 30000);
                }
            }
        });
    }

    /// <summary>Clean shutdown on window close: tells the server OFFLINE (if we
    /// still can) and closes the realtime connection.</summary>
    public async Task ShutdownAsync()
    {
        _intentionalDisconnect = true;
        try { _lifecycle?.Cancel(); } catch { }
        // The offline notice gets at most two seconds so an unresponsive server cannot hold up
        // shutdown; failures are ignored and disposal still runs.
        try { await Connection.SetStatusAsync(TmStatus.Offline).WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
        try { await Connection.DisposeAsync(); } catch { }
    }

    public async Task SetStatusAsync(TmStatus status)
    {
        // The status is kept locally first, so a later ConnectRealtime or reconnect announces it
        // even if this send fails.
        Status = status;
        await Connection.SetStatusAsync(status);
    }

    public async Task SendMessageAsync(long to, string text, MessageStyle? style = null)
    {
        await Connection.SendMessageAsync(to, text, style);
        // the server doesn't send own messages back, so record them locally
        AppendHistory(to, new ChatMessage(Tmn, Nick, text, style, DateTime.Now, false), outgoingTo: to);
    }

    // === Local message history ===
    // One JSONL file per partner tmn, newest appended last.
    private readonly Dictionary<long, List<ChatMessage>> _history = new();

    private void AppendHistory(long partnerKey, ChatMessage m, long? outgoingTo = null)
    {
        // Outgoing messages pass outgoingTo so they are stored under the recipient; incoming ones
        // use partnerKey, the sender.
        var key = outgoingTo ?? partnerKey;
        if (!_history.TryGetValue(key, out var list)) _history[key] = list = new List<ChatMessage>();
        list.Add(m);
        // The in-memory list is updated at once; the disk write happens in the background.
        PersistHistoryLine(key, m);
    }

    /// <summary>
    /// Returns the live list rather than a copy; unknown partners get an empty array.
    /// </summary>
    public IReadOnlyList<ChatMessage> HistoryFor(long tmn) =>
        _history.TryGetValue(tmn, out var l) ? l : Array.Empty<ChatMessage>();

    /// <summary>
    /// For a profile folder /home/u and the own TMN 100001 this is
    /// /home/u/.local/share/typeme/history/100001, holding files such as 12345.jsonl, so accounts
    /// on one machine keep their conversations apart.
    /// </summary>
    private string HistoryDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "typeme", "history", Tmn.ToString());

    private string HistoryFile(long tmn) => Path.Combine(HistoryDir, $"{tmn}.jsonl");

    /// <summary>Taken around each append, so lines written at the same time don't collide.</summary>
    private static readonly object HistoryWriteLock = new();

    private void PersistHistoryLine(long key, ChatMessage m)
    {
        // Runs off the caller's thread, and every error is swallowed, including the permission
        // calls failing on systems without Unix file modes.
        _ = Task.Run(() =>
        {
            try
            {
                Directory.CreateDirectory(HistoryDir);
                // Limits the directory to the owner's read, write and execute rights, and each
                // file to the owner's read and write rights.
                try { File.SetUnixFileMode(HistoryDir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute); } catch { }
                // Style is not written, so reloaded messages come back with a null style; the
                // timestamp is stored in UTC and turned back into local time on load.
                var entry = new { from = m.From, fromNick = m.FromNick, text = m.Text, ts = m.Timestamp.ToUniversalTime(), offline = m.Offline };
                var line = JsonSerializer.Serialize(entry) + "\n";
                lock (HistoryWriteLock) File.AppendAllText(HistoryFile(key), line);
                try { File.SetUnixFileMode(HistoryFile(key), UnixFileMode.UserRead | UnixFileMode.UserWrite); } catch { }
            }
            catch { /* history is best-effort */ }
        });
    }

    private void LoadHistoryFromDisk()
    {
        try
        {
            if (!Directory.Exists(HistoryDir)) return;
            foreach (var path in Directory.GetFiles(HistoryDir, "*.jsonl"))
            {
                // Only files whose name parses as a number become history; all others are skipped.
                if (!long.TryParse(Path.GetFileNameWithoutExtension(path), out var key)) continue;
                var list = new List<ChatMessage>();
                foreach (var line in File.ReadLines(path))
                {
                    try
                    {
                        // Each line is parsed on its own, so a bad line or a missing from or text
                        // drops only that message; a missing fromNick becomes empty, a missing ts
                        // becomes the load time, and a missing offline becomes false.
                        var doc = JsonDocument.Parse(line);
                        var root = doc.RootElement;
                        var from = root.GetProperty("from").GetInt64();
                        var fromNick = root.TryGetProperty("fromNick", out var fn) ? (fn.GetString() ?? "") : "";
                        var text = root.GetProperty("text").GetString() ?? "";
                        var ts = root.TryGetProperty("ts", out var t) ? t.GetDateTime().ToLocalTime() : DateTime.Now;
                        var offline = root.TryGetProperty("offline", out var off) && off.GetBoolean();
                        list.Add(new ChatMessage(from, fromNick, text, null, ts, offline));
                    }
                    catch { /* skip malformed line */ }
                }
                // A file with no readable lines adds no entry; a key already in memory is replaced
                // by the file's contents.
                if (list.Count > 0) _history[key] = list;
            }
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Case-insensitive substring match over every loaded conversation; hits are sorted newest
    /// first and capped at 200, and an empty query matches every message.
    /// </summary>
    public IReadOnlyList<(long partner, ChatMessage message)> SearchHistory(string query)
    {
        var hits = new List<(long, ChatMessage)>();
        foreach (var (key, list) in _history)
        {
            foreach (var m in list)
            {
                if (m.Text.Contains(query, StringComparison.OrdinalIgnoreCase))
                    hits.Add((key, m));
            }
        }
        return hits.OrderByDescending(h => h.Item2.Timestamp).Take(200).ToList();
    }

    public event Action? ContactsChanged;
    public event Action<ChatMessage>? MessageReceived;
    public event Action<long, bool>? TypingReceived;
    public event Action<AuthRequest>? AuthRequestReceived;
    public event Action<string>? ErrorReceived;
    public event Action? Disconnected;
    public event Action? Reconnected;
    public event Action<string>? ConnectionStateChanged;
    public event Action<RoomMessage>? RoomMessageReceived;
    public event Action<FileOffer>? FileOfferReceived;

    /// <summary>
    /// Runs the action at once when already on the UI thread, so it finishes before the caller goes
    /// on; otherwise it is queued.
    /// </summary>
    private static void Ui(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Post(action);
    }
}
