/*
 * STAND-IN for the TypeMe messaging server, which can't be had here. It does the real work for
 * exactly the calls the client makes: the REST API on localhost:9091 and the realtime channel (one
 * JSON object a line) on localhost:9092, plain or, with --tls, both over TLS with a self-signed
 * certificate for localhost made at start. Users come from a JSON file (users.json beside it, or
 * --data FILE); all other state lives in memory. Tokens are signed with a key taken from the
 * users file, so a client's token still works after the stand-in restarts.
 *
 * Options: --tls, --data FILE, --file-ttl SECONDS (default a day), --cert FILE (where the PEM
 * certificate is written with --tls; default typeme-stub-localhost.pem in the temp folder).
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TypeMe.Stub;

public sealed class StubServer
{
    public const int ApiPort = 9091;
    public const int RealtimePort = 9092;

    private sealed class Profile
    {
        public string? FirstName, LastName, Birthday, About, Interests, Homepage;
    }

    private sealed class ContactEntry
    {
        public long Tmn;
        public string Group = "General";
        public bool Authorized;
    }

    private sealed class User
    {
        public long Tmn;
        public string Nick = "", Email = "", Password = "";
        public bool Premium, Locked, Confirmed = true;
        public Profile Profile = new();
        public List<ContactEntry> Contacts = new();
    }

    private sealed class Session(Stream stream, TcpClient tcp)
    {
        public readonly Stream Stream = stream;
        public readonly TcpClient Tcp = tcp;
        public long Tmn;
        public string Status = "online";
    }

    private sealed record StoredFile(long Owner, string Name, byte[] Data, string Ticket, DateTime Created);

    private static readonly JsonSerializerOptions DataJson = new()
    {
        IncludeFields = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private readonly object _gate = new();
    private readonly Dictionary<long, User> _users;
    private readonly byte[] _tokenKey;
    private readonly HashSet<string> _revoked = new();
    private readonly Dictionary<long, Session> _online = new();
    private readonly Dictionary<long, List<JsonObject>> _pending = new();
    private readonly Dictionary<long, HashSet<long>> _ignores = new();
    private readonly Dictionary<string, HashSet<long>> _rooms = new() { ["#general"] = new() };
    private readonly Dictionary<long, (long From, long To)> _authRequests = new();
    private readonly Dictionary<string, StoredFile> _files = new();
    private readonly TimeSpan _fileTtl;
    private readonly X509Certificate2? _cert;
    private readonly List<TcpListener> _listeners = new();
    private readonly CancellationTokenSource _stop = new();
    private static X509Certificate2? s_cert;
    private WebApplication? _web;
    private long _nextRequestId;

    private StubServer(string dataFile, TimeSpan fileTtl, X509Certificate2? cert)
    {
        var bytes = File.ReadAllBytes(dataFile);
        _users = JsonSerializer.Deserialize<List<User>>(bytes, DataJson)!.ToDictionary(u => u.Tmn);
        _tokenKey = SHA256.HashData(bytes);
        _fileTtl = fileTtl;
        _cert = cert;
    }

    public static async Task<StubServer> StartAsync(string[] args)
    {
        string? Opt(string name) { var i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : null; }
        X509Certificate2? cert = null;
        if (args.Contains("--tls"))
        {
            var certFile = Opt("--cert") ?? Path.Combine(Path.GetTempPath(), "typeme-stub-localhost.pem");
            cert = MakeCertificate(certFile);
            Console.WriteLine($"TLS-Zertifikat für localhost: {certFile}");
        }
        var server = new StubServer(Opt("--data") ?? Path.Combine(AppContext.BaseDirectory, "users.json"),
            TimeSpan.FromSeconds(double.Parse(Opt("--file-ttl") ?? "86400")), cert);
        await server.StartApiAsync();
        server.StartRealtime();
        Console.WriteLine($"TypeMe-Stand-in: REST auf localhost:{ApiPort}, Echtzeit auf localhost:{RealtimePort}" +
                          (cert != null ? " (TLS)" : " (ohne TLS)"));
        return server;
    }

    public Task WaitForShutdownAsync() => _web!.WaitForShutdownAsync();

    public async Task StopAsync()
    {
        _stop.Cancel();
        foreach (var l in _listeners) l.Stop();
        lock (_gate)
            foreach (var s in _online.Values) s.Tcp.Close();
        await _web!.StopAsync();
        await _web.DisposeAsync();
    }

    /// <summary>A self-signed certificate for localhost, written as PEM for clients to trust.</summary>
    private static X509Certificate2 MakeCertificate(string pemFile)
    {
        // Made once a process, so a client that already trusts it keeps trusting it after a restart.
        if (s_cert != null) return s_cert;
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var made = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        File.WriteAllText(pemFile, made.ExportCertificatePem());
        return s_cert = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    // === Tokens: "tmn.nonce.signature", signed with the users file's hash ===

    private string IssueToken(long tmn)
    {
        var body = $"{tmn}.{Convert.ToHexString(RandomNumberGenerator.GetBytes(8))}";
        return body + "." + Convert.ToHexString(HMACSHA256.HashData(_tokenKey, Encoding.UTF8.GetBytes(body)));
    }

    private long? CheckToken(string? token)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 } || !long.TryParse(parts[0], out var tmn)) return null;
        var sig = Convert.ToHexString(HMACSHA256.HashData(_tokenKey, Encoding.UTF8.GetBytes(parts[0] + "." + parts[1])));
        lock (_gate)
            return sig == parts[2] && !_revoked.Contains(token!) && _users.ContainsKey(tmn) ? tmn : null;
    }

    // === REST API ===

    private async Task StartApiAsync()
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(ApiPort, l => { if (_cert != null) l.UseHttps(_cert); }));
        var app = builder.Build();
        app.Use(async (ctx, next) =>
        {
            Console.WriteLine($"REST {ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} (User-Agent: {ctx.Request.Headers.UserAgent})");
            await next();
        });

        app.MapPost("/api/v1/login", async (HttpContext ctx) =>
        {
            var body = await JsonNode.ParseAsync(ctx.Request.Body);
            var login = (string?)body?["login"] ?? "";
            var password = (string?)body?["password"] ?? "";
            User? user;
            lock (_gate)
                user = _users.Values.FirstOrDefault(u => u.Tmn.ToString() == login ||
                                                         string.Equals(u.Email, login, StringComparison.OrdinalIgnoreCase));
            if (user == null || user.Password != password) return Results.Text("invalid login", statusCode: 401);
            if (!user.Confirmed) return Results.Text("account not confirmed", statusCode: 403);
            if (user.Locked) return Results.Text("account locked", statusCode: 403);
            return Results.Json(new { tmn = user.Tmn, nick = user.Nick, premium = user.Premium, token = IssueToken(user.Tmn) });
        });

        app.MapGet("/api/v1/search", (HttpContext ctx, string? q) =>
        {
            if (Caller(ctx) == null) return Results.StatusCode(401);
            q ??= "";
            lock (_gate)
                return Results.Json(new
                {
                    results = _users.Values
                        .Where(u => u.Nick.Contains(q, StringComparison.OrdinalIgnoreCase) || u.Tmn.ToString().Contains(q) ||
                                    (u.Profile.Interests ?? "").Contains(q, StringComparison.OrdinalIgnoreCase))
                        .Select(u => new { tmn = u.Tmn, nick = u.Nick, interests = u.Profile.Interests, about = u.Profile.About })
                        .ToList()
                });
        });

        app.MapGet("/api/v1/users/{tmn:long}", (HttpContext ctx, long tmn) =>
        {
            if (Caller(ctx) == null) return Results.StatusCode(401);
            lock (_gate)
            {
                if (!_users.TryGetValue(tmn, out var u)) return Results.NotFound();
                var p = u.Profile;
                return Results.Json(new
                {
                    tmn = u.Tmn, nick = u.Nick, premium = u.Premium,
                    profile = new { first_name = p.FirstName, last_name = p.LastName, birthday = p.Birthday, about = p.About, interests = p.Interests, homepage = p.Homepage },
                });
            }
        });

        app.MapPost("/api/v1/logout", (HttpContext ctx) =>
        {
            if (Caller(ctx) == null) return Results.StatusCode(401);
            lock (_gate) _revoked.Add(BearerOf(ctx)!);
            return Results.Ok();
        });

        app.MapPost("/api/v1/files", async (HttpContext ctx, string? name) =>
        {
            if (Caller(ctx) is not { } owner) return Results.StatusCode(401);
            using var buffer = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(buffer);
            var file = new StoredFile(owner, Path.GetFileName(name ?? "datei"), buffer.ToArray(),
                Convert.ToHexString(RandomNumberGenerator.GetBytes(12)), DateTime.UtcNow);
            var id = Guid.NewGuid().ToString("N");
            lock (_gate) _files[id] = file;
            return Results.Json(new { fileId = id, name = file.Name, size = file.Data.Length, ticket = file.Ticket });
        });

        app.MapGet("/api/v1/files/{fileId}", (HttpContext ctx, string fileId, string? ticket) =>
        {
            if (Caller(ctx) == null) return Results.StatusCode(401);
            StoredFile? file;
            lock (_gate) _files.TryGetValue(fileId, out file);
            if (file == null) return Results.NotFound();
            if (file.Ticket != ticket) return Results.StatusCode(403);
            if (DateTime.UtcNow - file.Created > _fileTtl) return Results.StatusCode(410);
            return Results.Bytes(file.Data, "application/octet-stream");
        });

        await app.StartAsync();
        _web = app;
    }

    private static string? BearerOf(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ") ? header[7..] : null;
    }

    private long? Caller(HttpContext ctx) => CheckToken(BearerOf(ctx));

    // === Realtime channel ===

    private void StartRealtime()
    {
        foreach (var address in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
        {
            var listener = new TcpListener(address, RealtimePort);
            try { listener.Start(); } catch (SocketException) when (address.Equals(IPAddress.IPv6Loopback)) { continue; }
            _listeners.Add(listener);
            _ = Task.Run(async () =>
            {
                while (!_stop.IsCancellationRequested)
                {
                    TcpClient tcp;
                    try { tcp = await listener.AcceptTcpClientAsync(_stop.Token); } catch { return; }
                    _ = Task.Run(() => ServeAsync(tcp));
                }
            });
        }
    }

    private async Task ServeAsync(TcpClient tcp)
    {
        Session? session = null;
        try
        {
            Stream stream = tcp.GetStream();
            if (_cert != null)
            {
                var ssl = new SslStream(stream);
                await ssl.AuthenticateAsServerAsync(_cert);
                stream = ssl;
            }
            session = new Session(stream, tcp);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            while (await reader.ReadLineAsync(_stop.Token) is { } line)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                Console.WriteLine($"TMP {(session.Tmn != 0 ? session.Tmn : "?")}: {line}");
                var msg = JsonNode.Parse(line)!.AsObject();
                lock (_gate)
                {
                    if (session.Tmn == 0 && (string?)msg["type"] != "auth") continue;
                    if (!Handle(session, msg)) break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or JsonException or AuthenticationException) { }
        finally
        {
            tcp.Close();
            if (session is { Tmn: not 0 })
                lock (_gate)
                    if (_online.TryGetValue(session.Tmn, out var current) && current == session)
                    {
                        _online.Remove(session.Tmn);
                        foreach (var room in _rooms.Where(r => r.Value.Contains(session.Tmn)).Select(r => r.Key).ToList())
                            LeaveRoom(session.Tmn, room, tellLeaver: false);
                        SendPresence(session.Tmn);
                    }
        }
    }

    private static void Send(Session s, object payload)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload) + "\n");
        try { s.Stream.Write(bytes); s.Stream.Flush(); } catch { s.Tcp.Close(); }
    }

    /// <summary>Sends to a user who is online; with keep, one who is offline gets it at the next connect.</summary>
    private void SendTo(long tmn, object payload, bool keep = false)
    {
        if (_online.TryGetValue(tmn, out var s)) { Send(s, payload); return; }
        if (!keep) return;
        var node = JsonSerializer.SerializeToNode(payload)!.AsObject();
        node["offline"] = true;
        if (!_pending.TryGetValue(tmn, out var list)) _pending[tmn] = list = new();
        list.Add(node);
    }

    /// <summary>The status others see: offline when not connected or invisible.</summary>
    private string VisibleStatus(long tmn) =>
        _online.TryGetValue(tmn, out var s) && s.Status != "invisible" ? s.Status : "offline";

    private bool Ignores(long who, long whom) => _ignores.TryGetValue(who, out var set) && set.Contains(whom);

    private static string Now() => DateTime.UtcNow.ToString("o");

    /// <summary>Tells everyone who has this user as an authorized contact its visible status.</summary>
    private void SendPresence(long tmn)
    {
        foreach (var u in _users.Values)
            if (u.Contacts.Any(c => c.Tmn == tmn && c.Authorized))
                SendTo(u.Tmn, new { type = "presence", tmn, status = VisibleStatus(tmn) });
    }

    private JsonObject ContactJson(long tmn, string group, bool authorized, string? type = null)
    {
        var o = JsonSerializer.SerializeToNode(new
        {
            tmn, nick = _users.TryGetValue(tmn, out var u) ? u.Nick : tmn.ToString(), group, authorized,
            status = authorized ? VisibleStatus(tmn) : "offline",
        })!.AsObject();
        if (type != null) o["type"] = type;
        return o;
    }

    private void LeaveRoom(long tmn, string room, bool tellLeaver)
    {
        if (!_rooms.TryGetValue(room, out var members) || !members.Remove(tmn)) return;
        if (tellLeaver) SendTo(tmn, new { type = "room-left", room });
        foreach (var m in members) SendTo(m, new { type = "room-user-left", room, tmn });
        if (members.Count == 0 && room != "#general") _rooms.Remove(room);
    }

    /// <summary>Handles one message of a connection; false ends the connection.</summary>
    private bool Handle(Session s, JsonObject msg)
    {
        long L(string name) => msg[name]?.GetValue<long>() ?? 0;
        string? S(string name) => (string?)msg[name];
        bool B(string name) => msg[name]?.GetValue<bool>() ?? false;
        var me = s.Tmn;
        var user = me != 0 ? _users[me] : null;

        switch (S("type"))
        {
            case "auth":
                if (CheckToken(S("token")) is not { } tmn || tmn != L("tmn"))
                {
                    Send(s, new { type = "auth-fail", reason = "Token ungültig oder abgelaufen." });
                    return false;
                }
                if (_online.TryGetValue(tmn, out var old)) old.Tcp.Close();
                s.Tmn = tmn;
                s.Status = S("status") ?? "online";
                _online[tmn] = s;
                Send(s, new { type = "auth-ok" });
                Send(s, new { type = "roster", contacts = _users[tmn].Contacts.Select(c => ContactJson(c.Tmn, c.Group, c.Authorized)).ToList() });
                if (_pending.Remove(tmn, out var kept))
                    foreach (var k in kept) Send(s, k);
                SendPresence(tmn);
                break;

            case "status":
                s.Status = S("status") ?? "online";
                SendPresence(me);
                break;

            case "msg":
            {
                var to = L("to");
                var reaches = _users.ContainsKey(to) && !Ignores(to, me);
                if (reaches)
                    SendTo(to, new { type = "msg", from = me, fromNick = user!.Nick, text = S("text"), style = msg["style"]?.DeepClone(), ts = Now() }, keep: true);
                Send(s, new { type = "msg-ack", to, delivered = reaches && _online.ContainsKey(to) });
                break;
            }

            case "typing":
                if (!Ignores(L("to"), me)) SendTo(L("to"), new { type = "typing", from = me, stop = B("stop") });
                break;

            case "add-contact":
            {
                var other = L("tmn");
                if (!_users.TryGetValue(other, out var target) || other == me)
                {
                    Send(s, new { type = "error", reason = $"TMN {other} nicht gefunden." });
                    break;
                }
                var entry = user!.Contacts.FirstOrDefault(c => c.Tmn == other);
                if (entry == null) user.Contacts.Add(entry = new ContactEntry { Tmn = other, Group = S("group") ?? "General" });
                Send(s, ContactJson(other, entry.Group, entry.Authorized, "contact-added"));
                var id = ++_nextRequestId;
                _authRequests[id] = (me, other);
                SendTo(other, new { type = "auth-request", id, from = me, fromNick = user.Nick, text = S("text") ?? "", ts = Now() }, keep: true);
                break;
            }

            case "auth-answer":
            {
                if (!_authRequests.TryGetValue(L("id"), out var req) || req.To != me) break;
                _authRequests.Remove(L("id"));
                if (B("accept"))
                {
                    var entry = _users[req.From].Contacts.FirstOrDefault(c => c.Tmn == me);
                    if (entry != null) entry.Authorized = true;
                    SendTo(req.From, new { type = "auth-accepted", tmn = me, nick = user!.Nick, status = VisibleStatus(me) });
                    var back = user.Contacts.FirstOrDefault(c => c.Tmn == req.From);
                    if (back == null) user.Contacts.Add(back = new ContactEntry { Tmn = req.From });
                    back.Authorized = true;
                    Send(s, ContactJson(req.From, back.Group, true, "contact-added"));
                }
                else SendTo(req.From, new { type = "auth-declined", tmn = me });
                break;
            }

            case "remove-contact":
                user!.Contacts.RemoveAll(c => c.Tmn == L("tmn"));
                Send(s, new { type = "contact-removed", tmn = L("tmn") });
                break;

            case "update-contact":
                foreach (var c in user!.Contacts.Where(c => c.Tmn == L("tmn"))) c.Group = S("group") ?? "General";
                Send(s, new { type = "contact-updated", tmn = L("tmn"), group = S("group") ?? "General" });
                break;

            case "ignore":
                if (!_ignores.TryGetValue(me, out var ignored)) _ignores[me] = ignored = new();
                if (B("remove")) ignored.Remove(L("tmn")); else ignored.Add(L("tmn"));
                break;

            case "join-room":
            {
                var room = S("room") ?? "#general";
                if (!_rooms.TryGetValue(room, out var members)) _rooms[room] = members = new();
                foreach (var m in members) SendTo(m, new { type = "room-user-joined", room, tmn = me, nick = user!.Nick });
                members.Add(me);
                Send(s, new { type = "room-joined", room, users = members.Select(m => new { tmn = m, nick = _users[m].Nick }).ToList() });
                break;
            }

            case "leave-room":
                LeaveRoom(me, S("room") ?? "", tellLeaver: true);
                break;

            case "room-msg":
            {
                var room = S("room") ?? "";
                if (!_rooms.TryGetValue(room, out var members) || !members.Contains(me)) break;
                foreach (var m in members)
                    SendTo(m, new { type = "room-msg", room, from = me, fromNick = user!.Nick, text = S("text"), ts = Now() });
                break;
            }

            case "room-list":
                Send(s, new { type = "room-list", rooms = _rooms.Select(r => new { name = r.Key, users = r.Value.Count }).ToList() });
                break;

            case "file-offer":
            {
                if (!_files.TryGetValue(S("fileId") ?? "", out var f) || f.Owner != me || !_users.ContainsKey(L("to")))
                {
                    Send(s, new { type = "error", reason = "Datei nicht gefunden." });
                    break;
                }
                if (!Ignores(L("to"), me))
                    SendTo(L("to"), new { type = "file-offer", from = me, fromNick = user!.Nick, fileId = S("fileId"), name = f.Name, size = f.Data.Length, ticket = f.Ticket }, keep: true);
                break;
            }
        }
        return true;
    }
}
