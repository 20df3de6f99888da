using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlveVex.Desktop;

/// <summary>
/// The AlveVex website's coach API, under <c>/api/coach/</c>, with the account key as a bearer token. A 401 or 403
/// answer throws <see cref="KeyRejectedException"/> from every call.
/// </summary>
public sealed class ApiClient : IDisposable
{
    /// <summary>The website refused the account key (401/403).</summary>
    public sealed class KeyRejectedException(string message) : Exception(message);

    /// <summary>What became of a note: taken, to be sent again later, or refused for good.</summary>
    public enum NoteOutcome { Taken, Later, Refused }

    /// <summary>A video on the account's YouTube channel, as the website knows it.</summary>
    public sealed record YouTubeVideoInfo(string VideoId, string? Title, string Privacy, bool Processing, bool InLibrary,
        long? Views, string Page, bool Watchable, string? Line);

    /// <summary>The website's answer to an upload about to start: Status "ok" with a token, title and description, or
    /// "not-linked" with the page that links the channel, or another status with its Reason.</summary>
    public sealed record YouTubePrep(string Status, string? Connect, string? Token, string? Title, string? Description,
        IReadOnlyList<string> Tags, string? Reason);

    /// <summary>A game the website found in the uploaded combat logs.</summary>
    public sealed record Game(string Lobby, string Title, string? Character, DateTime Started, DateTime? Ended, string Bracket);

    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    readonly HttpClient _http;
    readonly string _base;

    public ApiClient(string serverUrl, string? key)
    {
        _base = serverUrl.TrimEnd('/') + "/api/coach/";
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
        if (!string.IsNullOrEmpty(key)) _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", key);
    }

    public void Dispose() => _http.Dispose();

    // ---- prices ----

    /// <summary>Share one auction house scan: ("stored" | "duplicate" | "rejected" | another failure, reason).</summary>
    public Task<(string outcome, string? reason)> ShareScanAsync(string json, CancellationToken ct) => ShareAsync("scans", json, ct);

    /// <summary>Share the item catalogue ("items") or vendor lists ("vendors").</summary>
    public Task<(string outcome, string? reason)> ShareGearAsync(string kind, string json, CancellationToken ct) =>
        ShareAsync("gear/" + Uri.EscapeDataString(kind), json, ct);

    /// <summary>The prices pooled for one auction house, or null when the website has none.</summary>
    public async Task<JsonDocument?> MarketAsync(string region, string realm, string faction, CancellationToken ct)
    {
        var (status, body) = await SendAsync(HttpMethod.Get,
            $"market?region={Uri.EscapeDataString(region)}&realm={Uri.EscapeDataString(realm)}&faction={Uri.EscapeDataString(faction)}", null, ct);
        return Ok(status) ? body : Drop(body);
    }

    /// <summary>The daily price history of the given items, or null when the website has none.</summary>
    public async Task<JsonDocument?> HistoryAsync(string region, string faction, IEnumerable<long> ids, CancellationToken ct)
    {
        var (status, body) = await SendAsync(HttpMethod.Post, "history", Json(new { region, faction, ids }), ct);
        return Ok(status) ? body : Drop(body);
    }

    // ---- notes ----

    /// <summary>Hand a note on. A website that can't be reached or is failing means Later; any other refusal is for good.</summary>
    public async Task<(NoteOutcome outcome, string? detail)> NoteAsync(AppNote note, CancellationToken ct)
    {
        HttpStatusCode status;
        JsonDocument? body;
        try { (status, body) = await SendAsync(HttpMethod.Post, "notes", Json(note), ct); }
        catch (Exception e) when (e is HttpRequestException || (e is TaskCanceledException && !ct.IsCancellationRequested))
        { return (NoteOutcome.Later, e.Message); }
        using (body)
        {
            var outcome = NoteOutcomeOf(status);
            return (outcome, outcome == NoteOutcome.Taken ? null : Reason(body) ?? $"HTTP {(int)status}");
        }
    }

    /// <summary>2xx: taken; 408, 429 and 5xx: later; other answers: refused.</summary>
    static NoteOutcome NoteOutcomeOf(HttpStatusCode status) => (int)status switch
    {
        >= 200 and < 300 => NoteOutcome.Taken,
        408 or 429 or >= 500 => NoteOutcome.Later,
        _ => NoteOutcome.Refused,
    };

    // ---- YouTube ----

    /// <summary>The channel's videos the website knows of, and its page to manage them.</summary>
    public async Task<(List<YouTubeVideoInfo>, string?)> YouTubeVideosAsync(CancellationToken ct)
    {
        var (status, body) = await SendAsync(HttpMethod.Get, "youtube/videos", null, ct);
        using (body)
        {
            Ensure(status, body);
            var root = body!.RootElement;
            var videos = root.TryGetProperty("videos", out var v) ? v.Deserialize<List<YouTubeVideoInfo>>(Web) ?? new() : new();
            return (videos, VideoLibrary.Text(root, "manage"));
        }
    }

    /// <summary>Ask for the title, description, tags and a fresh upload token for one game's video.</summary>
    public async Task<YouTubePrep> PrepareYouTubeAsync(string lobby, VideoEntry video, CancellationToken ct)
    {
        var (status, body) = await SendAsync(HttpMethod.Post, "youtube/prepare", Json(VideoBody(lobby, video)), ct);
        using (body)
        {
            if (body is null) return new("error", null, null, null, null, [], $"HTTP {(int)status}");
            var r = body.RootElement;
            var tags = r.TryGetProperty("tags", out var t) && t.ValueKind == JsonValueKind.Array
                ? t.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : new List<string>();
            return new(VideoLibrary.Text(r, "status") ?? (Ok(status) ? "ok" : $"HTTP {(int)status}"), VideoLibrary.Text(r, "connect"), VideoLibrary.Text(r, "token"),
                VideoLibrary.Text(r, "title"), VideoLibrary.Text(r, "description"), tags, VideoLibrary.Text(r, "reason"));
        }
    }

    /// <summary>Tell the website a game's video is on YouTube now.</summary>
    public async Task UploadedYouTubeAsync(string lobby, string id, string privacy, VideoEntry video, CancellationToken ct)
    {
        var o = VideoBody(lobby, video);
        o["id"] = id;
        o["privacy"] = privacy;
        var (status, body) = await SendAsync(HttpMethod.Post, "youtube/uploaded", Json(o), ct);
        using (body) Ensure(status, body);
    }

    // ---- log sync, live feed, games ----

    /// <summary>Send a combat log's bytes from offset; returns how much of that log the website holds afterwards.</summary>
    public async Task<long> UploadLogAsync(string name, long offset, byte[] data, int count, CancellationToken ct)
    {
        var content = new ByteArrayContent(data, 0, count);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        var (status, body) = await SendAsync(HttpMethod.Put, $"logs?name={Uri.EscapeDataString(name)}&offset={offset}", content, ct);
        using (body)
        {
            // 409: the website holds less than offset; it says how much, and sending resumes there.
            if (status != HttpStatusCode.Conflict) Ensure(status, body);
            return body!.RootElement.GetProperty("length").GetInt64();
        }
    }

    /// <summary>What the website knows of these players (found, gladSeasons, exp3v3), by full name.</summary>
    public async Task<Dictionary<string, JsonElement>> ExperienceAsync(IEnumerable<string> names, CancellationToken ct)
    {
        var (status, body) = await SendAsync(HttpMethod.Post, "experience", Json(new { names }), ct);
        using (body)
        {
            Ensure(status, body);
            return body!.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone());
        }
    }

    /// <summary>Send the running game's snapshot for the live feed.</summary>
    public async Task LiveAsync(JsonObject snapshot, CancellationToken ct)
    {
        var (status, body) = await SendAsync(HttpMethod.Post, "live", Json(snapshot.ToJsonString()), ct);
        using (body) Ensure(status, body);
    }

    /// <summary>The games found in the account's uploaded logs, newest first.</summary>
    public async Task<List<Game>> GamesAsync(CancellationToken ct)
    {
        var (status, body) = await SendAsync(HttpMethod.Get, "games", null, ct);
        using (body)
        {
            Ensure(status, body);
            return body!.RootElement.GetProperty("games").Deserialize<List<Game>>(Web) ?? new();
        }
    }

    // ---- plumbing ----

    async Task<(string, string?)> ShareAsync(string path, string json, CancellationToken ct)
    {
        var (status, body) = await SendAsync(HttpMethod.Post, path, Json(json), ct);
        using (body)
            return (body is null ? null : VideoLibrary.Text(body.RootElement, "outcome")) is { } outcome
                ? (outcome, Reason(body))
                : (Ok(status) ? "stored" : $"HTTP {(int)status}", Reason(body));
    }

    async Task<(HttpStatusCode, JsonDocument?)> SendAsync(HttpMethod method, string path, HttpContent? content, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, _base + path) { Content = content };
        using var res = await _http.SendAsync(req, ct);
        var text = await res.Content.ReadAsStringAsync();
        JsonDocument? body = null;
        try { if (!string.IsNullOrWhiteSpace(text)) body = JsonDocument.Parse(text); } catch (JsonException) { }
        if (res.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            var reason = Reason(body);
            body?.Dispose();
            throw new KeyRejectedException(reason ?? "The website did not accept the account key.");
        }
        return (res.StatusCode, body);
    }

    static JsonObject VideoBody(string lobby, VideoEntry v) => new()
    {
        ["lobby"] = lobby, ["video"] = v.Name, ["started"] = v.Started, ["stopped"] = v.Stopped, ["bracket"] = v.Bracket,
    };

    static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");
    static StringContent Json(object o) => Json(o is JsonNode n ? n.ToJsonString() : JsonSerializer.Serialize(o, Web));
    static bool Ok(HttpStatusCode s) => (int)s is >= 200 and < 300;
    static JsonDocument? Drop(JsonDocument? d) { d?.Dispose(); return null; }
    static string? Reason(JsonDocument? d) => d is null ? null : VideoLibrary.Text(d.RootElement, "reason") ?? VideoLibrary.Text(d.RootElement, "error");

    static void Ensure(HttpStatusCode status, JsonDocument? body)
    {
        if (!Ok(status) || body is null)
            throw new HttpRequestException(Reason(body) ?? $"The website answered HTTP {(int)status}.");
    }
}
