// Stand-in for the AlveVex website, which can't be had here. A small HttpListener program bound to 127.0.0.1 that
// answers the /api/coach/ endpoints the app's ApiClient and Updater call, and does the work on what it is sent:
// it stores shared auction house scans and pools their prices per auction house (market, history), stores gear and
// vendor lists, takes notes (refusing one with no text), stores combat-log bytes at their offsets and finds the arena
// games in them (games, players' experience), keeps the live snapshot, and publishes the version and SHA-256 of the
// file it serves at /wow/coach/app. For the first --key's account (a browser view sends no key) it serves the games
// page /wow/coach and each game's page /wow/coach/lobby/<lobby>, in plain HTML. YouTube sign-in is not rebuilt:
// prepare answers "not-linked" unless --youtube gives a token. Point AppSettings.ServerUrl at http://127.0.0.1:<port>.
//
// mono AlveVex.Site.exe <port> [--data <dir>] [--key <account key>]... [--app <file> <version>] [--youtube <token>]

using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AlveVex.Site;

public sealed class Server : IDisposable
{
    public static int Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("usage: AlveVex.Site <port> [--data <dir>] [--key <key>]... [--app <file> <version>] [--youtube <token>]");
            return 2;
        }
        string? Opt(string name, int skip = 1) { var i = Array.IndexOf(args, name); return i >= 0 && i + skip < args.Length ? args[i + skip] : null; }
        var keys = args.Select((a, i) => (a, i)).Where(x => x.a == "--key" && x.i + 1 < args.Length).Select(x => args[x.i + 1]).ToList();
        using var site = new Server(port, Opt("--data") ?? Path.Combine(Path.GetTempPath(), "alvevex-site"), keys,
            Opt("--app"), Opt("--app", 2), Opt("--youtube"));
        Console.WriteLine($"AlveVex website stand-in on {site.Url}, data in {site._data}");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    readonly HttpListener _listener = new();
    readonly string _data;
    readonly HashSet<string> _keys;
    readonly string? _browserKey;
    readonly string? _app, _appVersion, _appHash, _youtube;
    readonly object _gate = new();

    public string Url { get; }

    public Server(int port, string dataDir, IEnumerable<string> keys, string? appFile = null, string? appVersion = null,
        string? youtubeToken = null)
    {
        Url = $"http://127.0.0.1:{port}";
        _data = dataDir;
        _keys = new HashSet<string>(keys);
        // A browser view sends no key: the pages show the first key's account.
        _browserKey = keys.FirstOrDefault();
        (_app, _appVersion, _youtube) = (appFile, appVersion, youtubeToken);
        // The hash is published once, when the version is: the file served later is checked against it.
        if (appFile is not null) { using var f = File.OpenRead(appFile); using var sha = SHA256.Create(); _appHash = Hex(sha.ComputeHash(f)); }
        Directory.CreateDirectory(Path.Combine(_data, "scans"));
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public void Dispose() { try { _listener.Stop(); _listener.Close(); } catch (ObjectDisposedException) { } }

    async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    sealed record Reply(int Status, JsonNode? Json, string? File = null, string? Html = null);

    static Reply Fail(int status, string reason) => new(status, new JsonObject { ["reason"] = reason });
    static Reply Rejected(string reason) => new(400, new JsonObject { ["outcome"] = "rejected", ["reason"] = reason });
    static Reply Json(JsonNode json) => new(200, json);

    void Handle(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            Reply reply;
            try { reply = Route(ctx.Request); }
            catch (Exception e) { reply = Fail(500, e.Message); }
            res.StatusCode = reply.Status;
            if (reply.File is not null)
            {
                res.ContentType = "application/octet-stream";
                using var f = File.OpenRead(reply.File);
                res.ContentLength64 = f.Length;
                f.CopyTo(res.OutputStream);
            }
            else if (reply.Json is not null || reply.Html is not null)
            {
                var bytes = Encoding.UTF8.GetBytes(reply.Html ?? reply.Json!.ToJsonString());
                res.ContentType = reply.Html is null ? "application/json; charset=utf-8" : "text/html; charset=utf-8";
                res.ContentLength64 = bytes.Length;
                res.OutputStream.Write(bytes, 0, bytes.Length);
            }
        }
        catch (Exception e) { Console.Error.WriteLine(e.Message); }
        finally { try { res.Close(); } catch { } }
    }

    Reply Route(HttpListenerRequest req)
    {
        var path = req.Url!.AbsolutePath.TrimEnd('/');
        if (path == "/api/coach/app-version")
            return _app is null ? Fail(404, "nothing published") : Json(new JsonObject { ["version"] = _appVersion, ["sha256"] = _appHash });
        if (path == "/wow/coach/app") return _app is null ? Fail(404, "nothing published") : new(200, null, _app);
        if (path == "/wow/coach" || path.StartsWith("/wow/coach/lobby/", StringComparison.Ordinal)) lock (_gate) return Page(path);
        if (!path.StartsWith("/api/coach/", StringComparison.Ordinal)) return Fail(404, "not found");
        var auth = req.Headers["Authorization"];
        var key = auth is not null && auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7).Trim() : null;
        if (key is null || !_keys.Contains(key)) return Fail(401, "unknown account key");
        var acct = Account(key);
        Directory.CreateDirectory(acct);
        var q = req.QueryString;
        var route = path.Substring("/api/coach/".Length);
        lock (_gate)
            return (req.HttpMethod, route) switch
            {
                ("POST", "scans") => Scan(acct, Body(req)),
                ("POST", _) when route.StartsWith("gear/", StringComparison.Ordinal) => Gear(acct, route.Substring(5), Body(req)),
                ("GET", "market") => Market(q["region"] ?? "", q["realm"] ?? "", q["faction"] ?? ""),
                ("POST", "history") => History(Body(req)),
                ("POST", "notes") => Note(acct, Body(req)),
                ("PUT", "logs") => Log(acct, q["name"], q["offset"], req.InputStream),
                ("GET", "games") => Json(new JsonObject { ["games"] = new JsonArray(Games(acct).Select(g => (JsonNode)g.ToJson()).ToArray()) }),
                ("POST", "experience") => Experience(acct, Body(req)),
                ("POST", "live") => Save(Path.Combine(acct, "live.json"), Body(req)),
                ("GET", "youtube/videos") => Json(new JsonObject { ["videos"] = Load(Path.Combine(acct, "youtube.json")) ?? new JsonArray(), ["manage"] = Url + "/wow/coach#videos" }),
                ("POST", "youtube/prepare") => Prepare(acct, Body(req)),
                ("POST", "youtube/uploaded") => Uploaded(acct, Body(req)),
                _ => Fail(404, "no such endpoint"),
            };
    }

    string Account(string key) => Path.Combine(_data, Hex(Encoding.UTF8.GetBytes(key).Sha256()).Substring(0, 12));

    /// <summary>The games page (each game's title and start, linking to its lobby page) and one game's lobby page.</summary>
    Reply Page(string path)
    {
        var games = _browserKey is null ? new List<Game>() : Games(Account(_browserKey));
        static string H(string s) => WebUtility.HtmlEncode(s);
        static string T(DateTime t) => t.ToString("d MMM yyyy, HH:mm:ss", CultureInfo.InvariantCulture);
        string Html(string title, string body) => $"<!DOCTYPE html><html><head><title>{H(title)}</title></head><body><h1>{H(title)}</h1>{body}</body></html>";
        if (path == "/wow/coach")
            return new(200, null, Html: Html("Your games", games.Count == 0 ? "<p>No games in your uploaded logs yet.</p>"
                : "<ul>" + string.Concat(games.Select(g => $"<li><a href=\"/wow/coach/lobby/{g.Lobby}\">{H(g.Title)}</a> {T(g.Started)}</li>")) + "</ul>"));
        var game = games.FirstOrDefault(g => g.Lobby == path.Substring("/wow/coach/lobby/".Length));
        return game is null ? Fail(404, "no such game")
            : new(200, null, Html: Html(game.Title, $"<p>{T(game.Started)}{(game.Ended is { } e ? " to " + T(e) : "")}</p><p>{H(game.Bracket)}</p>"));
    }

    // ---- prices ----

    /// <summary>One shared scan, kept once per account; its rows are [id, price, listed, (listed by time left x4)].</summary>
    Reply Scan(string acct, JsonNode? body)
    {
        if (body is not JsonObject o) return Rejected("not a JSON object");
        var (region, faction, t) = (Str(o["region"]), Str(o["faction"]), Long(o["t"]));
        if (string.IsNullOrEmpty(region) || string.IsNullOrEmpty(faction)) return Rejected("the scan names no auction house");
        if (t is not > 0) return Rejected("the scan has no time");
        if (o["items"] is not JsonArray items || items.Count == 0) return Rejected("the scan has no prices");
        var id = Path.GetFileName(acct) + "-" + Hex(Encoding.UTF8.GetBytes($"{region}|{Str(o["realm"])}|{faction}|{t}").Sha256()).Substring(0, 16);
        var file = Path.Combine(_data, "scans", id + ".json");
        if (File.Exists(file)) return Json(new JsonObject { ["outcome"] = "duplicate" });
        o["account"] = Path.GetFileName(acct);
        File.WriteAllText(file, o.ToJsonString());
        return Json(new JsonObject { ["outcome"] = "stored" });
    }

    sealed record Reading(long T, long Price, long Listed, JsonArray? Flats, string Account);

    /// <summary>Every reading of every item in the scans of one auction house (realm "" matches any), oldest first.</summary>
    Dictionary<long, List<Reading>> Readings(string region, string realm, string faction, out List<JsonObject> scans)
    {
        scans = Directory.GetFiles(Path.Combine(_data, "scans"), "*.json").Select(f => JsonNode.Parse(File.ReadAllText(f))!.AsObject())
            .Where(s => Str(s["region"]) == region && Str(s["faction"]) == faction
                        && (realm == "" || string.IsNullOrEmpty(Str(s["realm"])) || Str(s["realm"]) == realm))
            .OrderBy(s => Long(s["t"])).ToList();
        var by = new Dictionary<long, List<Reading>>();
        foreach (var s in scans)
            foreach (var row in s["items"]!.AsArray().OfType<JsonArray>())
            {
                if (row.Count < 3 || Long(row[0]) is not { } id || Long(row[1]) is not { } price || Long(row[2]) is not { } listed) continue;
                var flats = row.Count >= 7 ? new JsonArray(row.Skip(3).Take(4).Select(x => (JsonNode?)JsonValue.Create(Long(x))).ToArray()) : null;
                if (!by.TryGetValue(id, out var list)) by[id] = list = new();
                list.Add(new(Long(s["t"])!.Value, price, listed, flats, Str(s["account"]) ?? ""));
            }
        return by;
    }

    /// <summary>Each item: { t, min, listed, prev t, prev min, prev listed, prev listed by time left (4), lowest in 7 days,
    /// scans in 7 days, median over 7 days, readings }.</summary>
    Reply Market(string region, string realm, string faction)
    {
        var by = Readings(region, realm, faction, out var scans);
        var items = new JsonObject();
        foreach (var kv in by)
        {
            var (id, r) = (kv.Key, kv.Value);
            var last = r[r.Count - 1];
            var prev = r.Count > 1 ? r[r.Count - 2] : null;
            var week = r.Where(x => x.T >= last.T - 7 * 86400).Select(x => x.Price).ToList();
            var row = new JsonArray(last.T, last.Price, last.Listed, prev?.T, prev?.Price, prev?.Listed);
            for (int i = 0; i < 4; i++) row.Add(prev?.Flats?[i]?.DeepClone());
            row.Add(week.Min()); row.Add(week.Count); row.Add(Median(week)); row.Add(r.Count);
            items[id.ToString(CultureInfo.InvariantCulture)] = row;
        }
        return Json(new JsonObject
        {
            ["market"] = realm == "" ? $"{region}-{faction}" : $"{region}-{realm}-{faction}",
            ["t"] = scans.Count == 0 ? null : Long(scans[scans.Count - 1]["t"]),
            ["players"] = scans.Select(s => Str(s["account"])).Distinct().Count(),
            ["items"] = items,
        });
    }

    /// <summary>Per asked item, one entry a day: [day, lowest, median, listed at the day's last reading, readings].</summary>
    Reply History(JsonNode? body)
    {
        if (body is not JsonObject o || o["ids"] is not JsonArray ids) return Fail(400, "no ids");
        var by = Readings(Str(o["region"]) ?? "", "", Str(o["faction"]) ?? "", out _);
        var items = new JsonObject();
        foreach (var id in ids.Select(Long).OfType<long>().Distinct())
            if (by.TryGetValue(id, out var r))
                items[id.ToString(CultureInfo.InvariantCulture)] = new JsonArray(r.GroupBy(x => x.T / 86400 * 86400)
                    .Select(d => (JsonNode)new JsonArray(d.Key, d.Min(x => x.Price), Median(d.Select(x => x.Price).ToList()), d.Last().Listed, d.Count()))
                    .ToArray());
        return Json(new JsonObject { ["items"] = items });
    }

    Reply Gear(string acct, string kind, JsonNode? body)
    {
        if (kind is not ("items" or "vendors")) return Rejected("unknown kind " + kind);
        if (body is not JsonObject o) return Rejected("not a JSON object");
        if (kind == "items" ? Str(o["build"]) is null : o["vendor"] is not JsonArray) return Rejected("nothing to store");
        var dir = Path.Combine(acct, "gear");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, $"{kind}-{Directory.GetFiles(dir, kind + "-*").Length + 1:D5}.json"), o.ToJsonString());
        return Json(new JsonObject { ["outcome"] = "stored" });
    }

    // ---- notes ----

    Reply Note(string acct, JsonNode? body)
    {
        if (body is not JsonObject o) return Fail(400, "not a JSON object");
        if (string.IsNullOrWhiteSpace(Str(o["text"]))) return Fail(422, "the note has no text");
        var file = Path.Combine(acct, "notes.json");
        var notes = Load(file) as JsonObject ?? new JsonObject();
        notes[Str(o["id"]) ?? Guid.NewGuid().ToString("N")] = o.DeepClone();
        File.WriteAllText(file, notes.ToJsonString());
        return Json(new JsonObject { ["outcome"] = "taken" });
    }

    // ---- combat logs and the games in them ----

    Reply Log(string acct, string? name, string? offsetText, Stream data)
    {
        name = Path.GetFileName(name ?? "");
        if (name.Length == 0 || !long.TryParse(offsetText, out var offset) || offset < 0) return Fail(400, "name and offset needed");
        var dir = Path.Combine(acct, "logs");
        Directory.CreateDirectory(dir);
        using var f = new FileStream(Path.Combine(dir, name), FileMode.OpenOrCreate, FileAccess.ReadWrite);
        // Bytes past what is held would leave a hole: say how much is held, and the sender resumes there.
        if (offset > f.Length) return new(409, new JsonObject { ["length"] = f.Length, ["reason"] = "offset past the end" });
        f.SetLength(offset);
        f.Position = offset;
        data.CopyTo(f);
        return Json(new JsonObject { ["length"] = f.Length });
    }

    sealed class Game
    {
        public string Lobby = "", Bracket = "Arena", Zone = "";
        public DateTime Started;
        public DateTime? Ended;
        public string? Winner, Logger;
        public readonly Dictionary<string, string> Teams = new(), Names = new();
        public readonly int?[] Ratings = new int?[2];

        public string? Character => Logger is not null && Names.TryGetValue(Logger, out var n) ? n : null;
        public bool? Won => Logger is not null && Winner is not null && Teams.TryGetValue(Logger, out var t) ? t == Winner : null;
        public string Title => $"{Bracket} in {(Zone == "" ? "the arena" : Zone)}" + (Won is { } w ? w ? ", won" : ", lost" : "");

        public JsonObject ToJson() => new()
        {
            ["lobby"] = Lobby, ["title"] = Title, ["character"] = Character, ["started"] = Started, ["ended"] = Ended, ["bracket"] = Bracket,
        };
    }

    static readonly Regex Stamp = new(@"^(\d{1,2})/(\d{1,2})/(\d{4}) (\d{1,2}):(\d{2}):(\d{2})\.(\d{1,3})");

    /// <summary>The games in every stored log, newest first: a game runs from its first ARENA_MATCH_START to ARENA_MATCH_END.</summary>
    static List<Game> Games(string acct)
    {
        var games = new List<Game>();
        var dir = Path.Combine(acct, "logs");
        if (!Directory.Exists(dir)) return games;
        foreach (var log in Directory.GetFiles(dir))
        {
            Game? g = null;
            var zone = "";
            foreach (var line in File.ReadLines(log))
            {
                int sep = line.IndexOf("  ", StringComparison.Ordinal);
                if (sep < 0) continue;
                var f = line.Substring(sep + 2).Split(',');
                switch (f[0])
                {
                    case "ZONE_CHANGE":
                        int firstQuote = line.IndexOf('"'), lastQuote = line.LastIndexOf('"');
                        zone = lastQuote > firstQuote ? line.Substring(firstQuote + 1, lastQuote - firstQuote - 1) : "";
                        break;
                    case "ARENA_MATCH_START":
                        // Further starts before the end are the rounds of one game (Solo Shuffle).
                        if ((g is null || g.Ended is not null) && Time(line) is { } at)
                            games.Add(g = new Game
                            {
                                Started = at, Zone = zone, Bracket = f.Length > 3 ? f[3].Trim() : "Arena",
                                Lobby = Hex(Encoding.UTF8.GetBytes(Path.GetFileName(log) + "|" + at.Ticks).Sha256()).Substring(0, 12),
                            });
                        break;
                    case "ARENA_MATCH_END" when g is not null && g.Ended is null:
                        g.Ended = Time(line);
                        g.Winner = f.Length > 1 ? f[1] : null;
                        for (int i = 0; i < 2; i++) g.Ratings[i] = f.Length > 3 + i && int.TryParse(f[3 + i], out var r) ? r : null;
                        break;
                    case "COMBATANT_INFO" when g is not null && g.Ended is null && f.Length > 2:
                        g.Teams[f[1]] = f[2];
                        break;
                    default:
                        if (g is null || g.Ended is not null || f.Length < 8) break;
                        foreach (int i in new[] { 1, 5 })
                        {
                            if (!f[i].StartsWith("Player-", StringComparison.Ordinal)) continue;
                            var name = f[i + 1].Trim('"');
                            if (name.Contains('-')) g.Names[f[i]] = name;
                            // The unit whose flags say "mine" is the one who wrote the log.
                            if (g.Logger is null && f[i + 2].StartsWith("0x", StringComparison.Ordinal)
                                && int.TryParse(f[i + 2].Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var flags)
                                && (flags & 0xF) == 0x1)
                                g.Logger = f[i];
                        }
                        break;
                }
            }
        }
        return games.OrderByDescending(x => x.Started).ToList();
    }

    /// <summary>Per asked name: found (seen in a game here) and the best 3v3 rating their team reached.</summary>
    Reply Experience(string acct, JsonNode? body)
    {
        if (body is not JsonObject o || o["names"] is not JsonArray names) return Fail(400, "no names");
        var games = Games(acct);
        var answer = new JsonObject();
        foreach (var name in names.Select(Str).OfType<string>().Distinct())
        {
            var seen = games.SelectMany(g => g.Names.Where(n => n.Value == name)
                .Select(n => (g, Team: g.Teams.TryGetValue(n.Key, out var t) && int.TryParse(t, out var ti) && ti is 0 or 1 ? ti : -1))).ToList();
            var x = new JsonObject { ["found"] = seen.Count > 0 };
            var best = seen.Where(s => s.g.Bracket.Contains("3v3") && s.Team >= 0).Select(s => s.g.Ratings[s.Team]).Max();
            if (best is not null) x["exp3v3"] = best;
            answer[name] = x;
        }
        return Json(answer);
    }

    // ---- YouTube ----

    Reply Prepare(string acct, JsonNode? body)
    {
        if (_youtube is null) return Json(new JsonObject { ["status"] = "not-linked", ["connect"] = Url + "/wow/coach#youtube" });
        var game = Games(acct).FirstOrDefault(g => g.Lobby == Str(body?["lobby"]));
        if (game is null) return Json(new JsonObject { ["status"] = "unknown-game", ["reason"] = "The website has no such game in your logs yet." });
        return Json(new JsonObject
        {
            ["status"] = "ok", ["token"] = _youtube, ["title"] = game.Title,
            ["description"] = $"{game.Title}, {game.Started.ToString("d MMM yyyy, HH:mm", CultureInfo.InvariantCulture)}. Recorded with AlveVex.",
            ["tags"] = new JsonArray("World of Warcraft", game.Bracket),
        });
    }

    Reply Uploaded(string acct, JsonNode? body)
    {
        var (id, privacy) = (Str(body?["id"]), Str(body?["privacy"]) ?? "unlisted");
        if (id is null) return Fail(400, "no video id");
        var file = Path.Combine(acct, "youtube.json");
        var list = Load(file) as JsonArray ?? new JsonArray();
        foreach (var old in list.Where(v => Str(v?["videoId"]) == id).ToList()) list.Remove(old);
        var title = Games(acct).FirstOrDefault(g => g.Lobby == Str(body?["lobby"]))?.Title ?? Str(body?["video"]);
        list.Insert(0, new JsonObject
        {
            ["videoId"] = id, ["title"] = title, ["privacy"] = privacy, ["processing"] = false, ["inLibrary"] = privacy == "public",
            ["views"] = null, ["page"] = Url + "/wow/coach/v/" + id, ["watchable"] = privacy != "private",
            ["line"] = privacy == "private" ? "Private: only you can watch it." : "Anyone with the link can watch it with its timeline.",
        });
        File.WriteAllText(file, list.ToJsonString());
        return Json(new JsonObject { ["outcome"] = "stored" });
    }

    // ---- plumbing ----

    static JsonNode? Body(HttpListenerRequest req)
    {
        using var r = new StreamReader(req.InputStream, Encoding.UTF8);
        try { return JsonNode.Parse(r.ReadToEnd()); } catch (JsonException) { return null; }
    }

    static Reply Save(string file, JsonNode? body)
    {
        if (body is not JsonObject) return Fail(400, "not a JSON object");
        File.WriteAllText(file, body.ToJsonString());
        return Json(new JsonObject { ["outcome"] = "stored" });
    }

    static JsonNode? Load(string file) => File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) : null;

    static DateTime? Time(string line)
    {
        var m = Stamp.Match(line);
        int I(int g) => int.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);
        try { return m.Success ? new DateTime(I(3), I(1), I(2), I(4), I(5), I(6), I(7) * (m.Groups[7].Length == 1 ? 100 : m.Groups[7].Length == 2 ? 10 : 1)) : null; }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    static long Median(List<long> v) { v.Sort(); return v.Count % 2 == 1 ? v[v.Count / 2] : (v[v.Count / 2 - 1] + v[v.Count / 2]) / 2; }
    static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    static long? Long(JsonNode? n) => n is JsonValue v ? v.TryGetValue<long>(out var l) ? l : v.TryGetValue<double>(out var d) ? (long)d : null : null;
    static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "");
}

static class Bytes
{
    public static byte[] Sha256(this byte[] b) { using var sha = SHA256.Create(); return sha.ComputeHash(b); }
}
