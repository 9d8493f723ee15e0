/*
 * Wraps the messaging service's HTTP API. Each method sends a request through the shared
 * HttpClient, adds the caller's Bearer token where the call needs one, and maps the JSON reply
 * into a result record. LoginAsync returns the token that every later call needs. Failures surface
 * differently per call: login, upload and download throw TypeMeException, search returns an empty
 * list, details return null, and logout ignores them.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace TypeMe.Core;

public sealed class TypeMeApiClient
{
    private readonly HttpClient _http;

    /// <param name="apiBase">Base URL of the API server.</param>
    /// <param name="userAgent">Sent as the User-Agent of every request when set.</param>
    public TypeMeApiClient(Uri apiBase, bool allowUntrustedTls = false, string? userAgent = null)
    {
        var handler = new HttpClientHandler();
        if (allowUntrustedTls) handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
        _http = new HttpClient(handler);
        _http.BaseAddress = apiBase;
        if (!string.IsNullOrEmpty(userAgent)) _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);
    }

    public async Task<LoginResult> LoginAsync(string login, string password, CancellationToken ct = default)
    {
        var response = await _http.PostAsJsonAsync("/api/v1/login", new { login, password }, ct);
        if (!response.IsSuccessStatusCode)
        {
            // The body is read only to tell the two 403 cases apart. The Forbidden arm with the
            // when clause must stay above the plain Forbidden arm, or every 403 would read as a
            // locked account. For example, a 403 whose body contains not confirmed yields the
            // confirmation text, and a 500 yields Login fehlgeschlagen (500).
            var body = await response.Content.ReadAsStringAsync(ct);
            throw new TypeMeException(response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => "Login-Daten ungültig.",
                HttpStatusCode.Forbidden when body.Contains("not confirmed") => "E-Mail-Adresse noch nicht bestätigt.",
                HttpStatusCode.Forbidden => "Konto ist gesperrt.",
                _ => $"Login fehlgeschlagen ({(int)response.StatusCode}).",
            });
        }
        // tmn, nick, premium and token are required: a missing property throws from GetProperty,
        // while a JSON null for nick or token becomes an empty string.
        var element = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        return new LoginResult(
            element.GetProperty("tmn").GetInt64(),
            element.GetProperty("nick").GetString() ?? "",
            element.GetProperty("premium").GetBoolean(),
            element.GetProperty("token").GetString() ?? "");
    }

    public async Task<IReadOnlyList<SearchResult>> SearchAsync(string token, string query, CancellationToken ct = default)
    {
        // The query is escaped so that spaces, ampersands and other reserved characters stay
        // inside the q parameter.
        using var request = new HttpRequestMessage(HttpMethod.Get, $"/api/v1/search?q={Uri.EscapeDataString(query)}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var response = await _http.SendAsync(request, ct);
        // Any error status yields an empty list, so callers cannot tell a rejected request from a
        // search without matches.
        if (!response.IsSuccessStatusCode) return [];
        var element = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // interests and about are optional: an absent property gives null, as does a JSON null,
        // which GetString also turns into null.
        return element.GetProperty("results").EnumerateArray().Select(item => new SearchResult(
            item.GetProperty("tmn").GetInt64(),
            item.GetProperty("nick").GetString() ?? "",
            item.TryGetProperty("interests", out var i) ? i.GetString() : null,
            item.TryGetProperty("about", out var a) ? a.GetString() : null)).ToList();
    }

    /// <summary>
    /// <c>POST /api/v1/logout</c> — revokes the Bearer token server-side rather than just
    /// forgetting it locally.
    /// </summary>
    public async Task LogoutAsync(string token, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/logout");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        try
        {
            // The response status is not examined, so a rejected token also returns normally.
            await _http.SendAsync(request, ct);
        }
        catch
        {
            // Best-effort: a failure to reach the server must not block the caller from
            // clearing its own local session.
        }
    }

    /// <summary>
    /// <c>GET /api/v1/users/:tmn</c> — returns the user's profile (if any) alongside account basics.
    /// </summary>
    public async Task<UserDetails?> GetUserDetailsAsync(string token, long tmn, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"/api/v1/users/{tmn}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var response = await _http.SendAsync(request, ct);
        // Any error status, such as one for an unknown user, yields null instead of an exception.
        if (!response.IsSuccessStatusCode) return null;
        var element = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var hasProfile = element.TryGetProperty("profile", out var profile) && profile.ValueKind == JsonValueKind.Object;
        // P returns a field only when profile is a JSON object and the field is a string, so a
        // missing profile, or a number, boolean or null inside it, all read as null.
        string? P(string name) => hasProfile && profile.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        // premium defaults to false when absent, while tmn and nick are required and throw if
        // missing.
        return new UserDetails(
            element.GetProperty("tmn").GetInt64(),
            element.GetProperty("nick").GetString() ?? "",
            element.TryGetProperty("premium", out var p) && p.GetBoolean(),
            P("first_name"), P("last_name"), P("birthday"), P("about"), P("interests"), P("homepage"));
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Streams a request body from another stream and reports the fraction sent. It does not
    /// dispose the inner stream; the caller owns it.
    /// </summary>
    private sealed class ProgressableStreamContent : HttpContent
    {
        private readonly Stream _inner;
        private readonly long _length;
        private readonly IProgress<double>? _progress;
        public ProgressableStreamContent(Stream inner, long length, IProgress<double>? progress)
        {
            _inner = inner;
            _length = length;
            _progress = progress;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            byte[] buffer = new byte[81920];
            long sent = 0;
            int n;
            while ((n = await _inner.ReadAsync(buffer)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, n));
                sent += n;
                // Progress is the byte count so far divided by the declared length. A 200000-byte
                // file reports 0.4096, 0.8192 and 1.0 after its three reads. With length 0 nothing
                // is reported, which avoids dividing by zero.
                if (_length > 0) _progress?.Report((double)sent / _length);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = _length;
            return true;
        }
    }

    // MARK: — Files

    /// <summary>
    /// Uploads the file at <paramref name="filePath"/> (<c>POST /api/v1/files?name=…</c>,
    /// raw body) and returns its ticket.
    /// </summary>
    /// <param name="progress">0–1 fraction of the body stream read so far.</param>
    public async Task<UploadedFile> UploadFileAsync(string token, string filePath, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var name = Path.GetFileName(filePath);
        await using var stream = File.OpenRead(filePath);
        using var content = new ProgressableStreamContent(stream, stream.Length, progress);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using var request = new HttpRequestMessage(HttpMethod.Post, $"/api/v1/files?name={Uri.EscapeDataString(name)}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Content = content;
        var response = await _http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode) throw new TypeMeException($"Upload fehlgeschlagen ({(int)response.StatusCode}).");
        var element = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // fileId, name, size and ticket must all be present in the reply. The ticket is later
        // passed to DownloadFileAsync together with the fileId.
        return new UploadedFile(
            element.GetProperty("fileId").GetString() ?? "",
            element.GetProperty("name").GetString() ?? "",
            element.GetProperty("size").GetInt64(),
            element.GetProperty("ticket").GetString() ?? "");
    }

    /// <summary>
    /// Downloads a file to <paramref name="targetPath"/> using its ticket.
    /// </summary>
    /// <param name="progress">0–1 fraction of the response body read so far.</param>
    public async Task DownloadFileAsync(string token, string fileId, string ticket, string targetPath, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"/api/v1/files/{fileId}?ticket={Uri.EscapeDataString(ticket)}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // ResponseHeadersRead returns as soon as the headers arrive, so the body is copied in
        // chunks instead of being buffered in memory first; disposing the response hands its
        // connection back, also when an error status throws below.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // The status is checked before File.Create runs, so an error reply leaves targetPath
        // untouched. A 410 Gone status means the file has expired.
        if (!response.IsSuccessStatusCode) throw new TypeMeException(response.StatusCode == HttpStatusCode.Gone ? "Datei ist abgelaufen." : $"Download fehlgeschlagen ({(int)response.StatusCode}).");
        // Without a Content-Length header, total is 0 and no progress is reported.
        var total = response.Content.Headers.ContentLength ?? 0;
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        await using var output = File.Create(targetPath);
        var buffer = new byte[81920];
        long read = 0;
        int n;
        while ((n = await input.ReadAsync(buffer, ct)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, n), ct);
            read += n;
            if (total > 0) progress?.Report((double)read / total);
        }
    }
}
