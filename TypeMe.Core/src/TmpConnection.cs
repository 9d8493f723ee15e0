/*
 * Keeps one connection to a chat server that carries JSON objects, one per text line, over TCP,
 * with TLS wrapped around it when enabled. ConnectAsync opens the socket, sends an auth object and
 * starts a background read loop. It then waits for that loop to record the server's auth answer.
 * The read loop parses each line, and Dispatch turns it into one of the public events according to
 * its "type" field, so handlers run on the loop's thread. The outgoing methods each build an
 * anonymous object, and SendRawAsync writes it as a single line under a lock.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TypeMe.Core;

public sealed class TmpConnection : IAsyncDisposable
{
    private readonly string _host;
    private readonly int _port;
    private readonly bool _useTls;
    private readonly bool _allowUntrustedTls;

    private TcpClient? _tcp;
    private Stream? _stream;
    private StreamReader? _reader;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Incremented by NextEcho before use, so the first echo id is "m1", the next "m2", and so on.
    /// </summary>
    private long _echoCounter;

    /// <summary>
    /// Has one permit, so only one SendRawAsync at a time writes and flushes, and lines from
    /// concurrent senders cannot interleave.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Stays null until Dispatch sees "auth-ok" (true) or "auth-fail" (false); ConnectAsync polls
    /// it to learn the outcome.
    /// </summary>
    private bool? AuthResult;
    private string? AuthFailReason;

    public bool Connected { get; private set; }
    /// <summary>
    /// Set only after the server accepts the auth message in ConnectAsync.
    /// </summary>
    public long? Tmn { get; private set; }
    /// <summary>
    /// Changed only by ConnectAsync and SetStatusAsync; incoming presence messages do not touch it.
    /// </summary>
    public TmStatus Status { get; private set; } = TmStatus.Online;

    public event Action? OnConnected;
    public event Action<string>? OnAuthFailed;
    public event Action? OnDisconnected;
    public event Action<IReadOnlyList<Contact>>? OnRoster;
    public event Action<ChatMessage>? OnMessage;
    public event Action<long, bool>? OnMessageAck;
    public event Action<long, bool>? OnTyping;
    public event Action<long, TmStatus>? OnPresence;
    public event Action<AuthRequest>? OnAuthRequest;
    public event Action<long, string, TmStatus>? OnAuthAccepted;
    public event Action<long>? OnAuthDeclined;
    public event Action<Contact>? OnContactAdded;
    public event Action<long>? OnContactRemoved;
    public event Action<string>? OnError;
    public event Action<string, IReadOnlyList<(long tmn, string nick)>>? OnRoomJoined;
    public event Action<string, long, string>? OnRoomUserJoined;
    public event Action<string, long>? OnRoomUserLeft;
    public event Action<string>? OnRoomLeft;
    public event Action<RoomMessage>? OnRoomMessage;
    public event Action<IReadOnlyList<(string name, int users)>>? OnRoomList;
    public event Action<FileOffer>? OnFileOffer;
    public event Action<long, string>? OnContactUpdated;

    /// <summary>
    /// By default it uses port 9092 and TLS, and it leaves certificate checks to the platform's
    /// default validation.
    /// </summary>
    public TmpConnection(string host, int port = 9092, bool useTls = true, bool allowUntrustedTls = false)
    {
        _host = host;
        _port = port;
        _useTls = useTls;
        _allowUntrustedTls = allowUntrustedTls;
    }

    public async Task ConnectAsync(long tmn, string token, TmStatus status, CancellationToken ct = default)
    {
        // The loop runs on this linked token, so cancelling the caller's token or calling
        // DisposeAsync stops it, even after connecting has finished.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _tcp = new TcpClient();
        await _tcp.ConnectAsync(_host, _port, ct);

        Stream s = _tcp.GetStream();
        if (_useTls)
        {
            // When untrusted TLS is allowed, the callback accepts every server certificate; null
            // keeps the default validation.
            var ssl = new SslStream(s, false, _allowUntrustedTls ? (_, _, _, _) => true : null);
            // The host name is sent as the TLS target host, and only TLS 1.2 and 1.3 may be
            // negotiated.
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = _host,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
            }, ct);
            s = ssl;
        }

        _stream = s;
        // Incoming lines are read from the same stream that SendRawAsync writes to, so with TLS
        // both directions go through the SslStream.
        _reader = new StreamReader(s, Encoding.UTF8);

        // The auth object is sent before the read loop starts; the server's reply waits in the
        // stream until the loop reads it.
        await SendRawAsync(new { type = "auth", tmn, token, status = status.ToWire() });

        // The task is not awaited: the loop runs for the life of the connection and reports its
        // end through OnDisconnected.
        _ = Task.Run(() => ReadLoopAsync(_cts.Token));

        // The check runs about every 30 ms until 8 seconds pass, which comes to roughly 266 checks
        // before the timeout exception.
        var deadline = DateTime.UtcNow.AddSeconds(8);
        while (AuthResult == null)
        {
            if (DateTime.UtcNow > deadline) throw new TypeMeException("Server antwortet nicht.");
            ct.ThrowIfCancellationRequested();
            await Task.Delay(30, ct);
        }
        // On rejection, the server's reason is used if it gave one. Tmn, Status and Connected stay
        // unchanged, and OnConnected is not raised.
        if (AuthResult == false) throw new TypeMeException(AuthFailReason ?? "Authentifizierung fehlgeschlagen.");

        Tmn = tmn;
        Status = status;
        Connected = true;
        OnConnected?.Invoke();
    }

    /// <summary>
    /// The loop ends at end of stream, on cancellation, or when a read throws. Blank lines are
    /// skipped, and lines that are not valid JSON are dropped one by one.
    /// </summary>
    private async Task ReadLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && _reader != null)
            {
                var line = await _reader.ReadLineAsync(ct);
                if (line == null) break;
                if (string.IsNullOrWhiteSpace(line)) continue;

                JsonDocument doc;
                try { doc = JsonDocument.Parse(line); }
                catch { continue; }
                // A message the client can't read, or a handler that throws, costs only that
                // message, like a malformed line; the loop reads on.
                using (doc)
                    try { Dispatch(doc.RootElement); }
                    catch { }
            }
        }
        catch { }
        // The whole loop sits inside the outer try, so every exit path reaches this point,
        // including cancellation from DisposeAsync.
        Connected = false;
        OnDisconnected?.Invoke();
    }

    /// <summary>
    /// A message without a "type" makes GetProperty throw, and the read loop drops it; unknown
    /// types fall through the switch and nothing happens. Fields read with GetProperty are
    /// required, so a missing one drops the whole message, while fields read with TryGetProperty
    /// fall back to defaults.
    /// </summary>
    private void Dispatch(JsonElement msg)
    {
        switch (msg.GetProperty("type").GetString())
        {
            // Only the flag is set here; ConnectAsync raises OnConnected once it sees the flag.
            case "auth-ok":
                AuthResult = true;
                break;
            case "auth-fail":
                AuthResult = false;
                // The reason is null when the field is missing or is JSON null, and listeners are
                // then given "auth failed".
                AuthFailReason = msg.TryGetProperty("reason", out var r) ? r.GetString() : null;
                OnAuthFailed?.Invoke(AuthFailReason ?? "auth failed");
                break;

            case "roster":
                var contacts = new List<Contact>();
                foreach (var c in msg.GetProperty("contacts").EnumerateArray())
                {
                    // Every field of every roster entry is required; a JSON null group becomes
                    // "General", and a bad entry drops the whole roster.
                    contacts.Add(new Contact(
                        c.GetProperty("tmn").GetInt64(),
                        c.GetProperty("nick").GetString() ?? "",
                        c.GetProperty("group").GetString() ?? "General",
                        c.GetProperty("authorized").GetBoolean(),
                        TmStatusExtensions.FromWire(c.GetProperty("status").GetString())));
                }
                OnRoster?.Invoke(contacts);
                break;

            case "msg":
                OnMessage?.Invoke(new ChatMessage(
                    msg.GetProperty("from").GetInt64(),
                    msg.TryGetProperty("fromNick", out var n) ? n.GetString() ?? "" : "",
                    msg.GetProperty("text").GetString() ?? "",
                    ParseStyle(msg),
                    ParseTs(msg),
                    msg.TryGetProperty("offline", out var off) && off.GetBoolean()));
                // The offline flag counts as false when it is absent.
                break;

            case "msg-ack":
                OnMessageAck?.Invoke(msg.GetProperty("to").GetInt64(),
                    msg.TryGetProperty("delivered", out var d) && d.GetBoolean());
                break;

            case "typing":
                OnTyping?.Invoke(msg.GetProperty("from").GetInt64(),
                    msg.TryGetProperty("stop", out var st) && st.GetBoolean());
                break;

            case "presence":
                OnPresence?.Invoke(msg.GetProperty("tmn").GetInt64(),
                    TmStatusExtensions.FromWire(msg.GetProperty("status").GetString()));
                break;

            case "auth-request":
                OnAuthRequest?.Invoke(new AuthRequest(
                    msg.GetProperty("id").GetInt64(),
                    msg.GetProperty("from").GetInt64(),
                    msg.TryGetProperty("fromNick", out var fn) ? fn.GetString() ?? "" : "",
                    msg.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "",
                    ParseTs(msg)));
                break;

            case "auth-accepted":
                OnAuthAccepted?.Invoke(
                    msg.GetProperty("tmn").GetInt64(),
                    msg.TryGetProperty("nick", out var an) ? an.GetString() ?? "" : "",
                    TmStatusExtensions.FromWire(msg.TryGetProperty("status", out var as_) ? as_.GetString() : "offline"));
                break;

            case "auth-declined":
                OnAuthDeclined?.Invoke(msg.GetProperty("tmn").GetInt64());
                break;

            case "contact-added":
                OnContactAdded?.Invoke(new Contact(
                    msg.GetProperty("tmn").GetInt64(),
                    msg.GetProperty("nick").GetString() ?? "",
                    msg.TryGetProperty("group", out var g) ? g.GetString() ?? "General" : "General",
                    msg.GetProperty("authorized").GetBoolean(),
                    TmStatusExtensions.FromWire(msg.TryGetProperty("status", out var s) ? s.GetString() : "offline")));
                break;

            case "contact-removed":
                OnContactRemoved?.Invoke(msg.GetProperty("tmn").GetInt64());
                break;

            case "room-joined":
                var roomUsers = new List<(long tmn, string nick)>();
                foreach (var u in msg.GetProperty("users").EnumerateArray())
                    roomUsers.Add((u.GetProperty("tmn").GetInt64(), u.GetProperty("nick").GetString() ?? ""));
                // A JSON null room name is reported as "#general".
                OnRoomJoined?.Invoke(msg.GetProperty("room").GetString() ?? "#general", roomUsers);
                break;

            case "room-user-joined":
                OnRoomUserJoined?.Invoke(
                    msg.GetProperty("room").GetString() ?? "",
                    msg.GetProperty("tmn").GetInt64(),
                    msg.TryGetProperty("nick", out var rn) ? rn.GetString() ?? "" : "");
                break;

            case "room-user-left":
                OnRoomUserLeft?.Invoke(
                    msg.GetProperty("room").GetString() ?? "",
                    msg.GetProperty("tmn").GetInt64());
                break;

            case "room-left":
                OnRoomLeft?.Invoke(msg.GetProperty("room").GetString() ?? "");
                break;

            case "room-msg":
                OnRoomMessage?.Invoke(new RoomMessage(
                    msg.GetProperty("room").GetString() ?? "",
                    msg.GetProperty("from").GetInt64(),
                    msg.TryGetProperty("fromNick", out var fnk) ? fnk.GetString() ?? "" : "",
                    msg.GetProperty("text").GetString() ?? "",
                    ParseTs(msg)));
                break;

            case "room-list":
                var rooms = new List<(string name, int users)>();
                foreach (var room in msg.GetProperty("rooms").EnumerateArray())
                    rooms.Add((room.GetProperty("name").GetString() ?? "", room.GetProperty("users").GetInt32()));
                OnRoomList?.Invoke(rooms);
                break;

            case "file-offer":
                OnFileOffer?.Invoke(new FileOffer(
                    msg.GetProperty("from").GetInt64(),
                    msg.TryGetProperty("fromNick", out var fon) ? fon.GetString() ?? "" : "",
                    msg.GetProperty("fileId").GetString() ?? "",
                    msg.GetProperty("name").GetString() ?? "",
                    msg.GetProperty("size").GetInt64(),
                    msg.GetProperty("ticket").GetString() ?? "",
                    msg.TryGetProperty("offline", out var foff) && foff.GetBoolean()));
                break;

            case "contact-updated":
                OnContactUpdated?.Invoke(
                    msg.GetProperty("tmn").GetInt64(),
                    msg.GetProperty("group").GetString() ?? "General");
                break;

            case "error":
                OnError?.Invoke(msg.TryGetProperty("reason", out var sr) ? sr.GetString() ?? "error" : "error");
                break;
        }
    }

    /// <summary>
    /// Returns null unless "style" is a JSON object. Each field is optional; for example
    /// {"color":"red"} gives color "red", bg and font null, and size 0.
    /// </summary>
    private static MessageStyle? ParseStyle(JsonElement msg)
    {
        if (!msg.TryGetProperty("style", out var st) || st.ValueKind != JsonValueKind.Object) return null;
        return new MessageStyle(
            st.TryGetProperty("color", out var c) ? c.GetString() : null,
            st.TryGetProperty("bg", out var b) ? b.GetString() : null,
            st.TryGetProperty("font", out var f) ? f.GetString() : null,
            st.TryGetProperty("size", out var z) ? z.GetInt32() : 0);
    }

    /// <summary>
    /// A ts that is missing, not a string or not parseable is replaced by the current local time,
    /// so the stamp then shows when the client handled the message.
    /// </summary>
    private static DateTime ParseTs(JsonElement msg)
    {
        if (msg.TryGetProperty("ts", out var ts) && ts.ValueKind == JsonValueKind.String &&
            DateTime.TryParse(ts.GetString(), out var dt))
            return dt.ToLocalTime();
        return DateTime.Now;
    }

    /// <summary>
    /// Throws before ConnectAsync has set up the stream. JSON encoding happens outside the lock,
    /// which covers only the write and the flush.
    /// </summary>
    private async Task SendRawAsync(object payload)
    {
        if (_stream == null) throw new TypeMeException("Nicht verbunden.");
        // The default serializer writes null properties, so AddContactAsync(5) sends
        // {"type":"add-contact","tmn":5,"text":null,"group":null} with the newline as delimiter.
        var json = JsonSerializer.Serialize(payload) + "\n";
        var bytes = Encoding.UTF8.GetBytes(json);
        await _writeLock.WaitAsync();
        try
        {
            await _stream.WriteAsync(bytes);
            await _stream.FlushAsync();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public string NextEcho() => $"m{++_echoCounter}";

    /// <summary>
    /// The echo id is made with NextEcho, which increments the counter, but this method does not
    /// return it; with no style the "style" property is sent as null.
    /// </summary>
    public Task SendMessageAsync(long to, string text, MessageStyle? style = null) =>
        SendRawAsync(new
        {
            type = "msg", to, text, echo = NextEcho(),
            style = style == null ? null : new { color = style.Color, bg = style.Bg, font = style.Font, size = style.Size }
        });

    public Task SendTypingAsync(long to, bool stop = false) =>
        SendRawAsync(new { type = "typing", to, stop });

    /// <summary>
    /// Status is updated locally before sending, so it holds the new value even if the send throws.
    /// </summary>
    public Task SetStatusAsync(TmStatus status)
    {
        Status = status;
        return SendRawAsync(new { type = "status", status = status.ToWire() });
    }

    public Task AddContactAsync(long tmn, string? text = null, string? group = null) =>
        SendRawAsync(new { type = "add-contact", tmn, text, group });

    public Task AnswerAuthRequestAsync(long id, bool accept) =>
        SendRawAsync(new { type = "auth-answer", id, accept });

    public Task RemoveContactAsync(long tmn) =>
        SendRawAsync(new { type = "remove-contact", tmn });

    public Task JoinRoomAsync(string room) =>
        SendRawAsync(new { type = "join-room", room });

    public Task LeaveRoomAsync(string room) =>
        SendRawAsync(new { type = "leave-room", room });

    public Task SendRoomMessageAsync(string room, string text) =>
        SendRawAsync(new { type = "room-msg", room, text });

    public Task ListRoomsAsync() =>
        SendRawAsync(new { type = "room-list" });

    public Task UpdateContactAsync(long tmn, string group) =>
        SendRawAsync(new { type = "update-contact", tmn, group });

    public Task SendIgnoreAsync(long tmn, bool remove) =>
        SendRawAsync(new { type = "ignore", tmn, remove });

    public Task SendFileOfferAsync(long to, string fileId) =>
        SendRawAsync(new { type = "file-offer", to, fileId });

    /// <summary>
    /// The token is cancelled first, so the read loop stops before the stream and socket close.
    /// Each step sits in its own try, so one failing step does not skip the rest.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Connected = false;
        try { _cts?.Cancel(); } catch { }
        try { _stream?.Dispose(); } catch { }
        try { _tcp?.Dispose(); } catch { }
        await Task.CompletedTask;
    }
}
