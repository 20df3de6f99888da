using System.Globalization;
using System.Text;
using System.Text.Json;

namespace AlveVex.Desktop;

/// <summary>
/// Shared prices, both ways. New auction house scans from AlveVexObserver's saved data are sent to the site,
/// together with the item catalogue and vendor lists when sharing is switched on. Every half hour, or straight after a
/// scan was shared, the community's prices for that auction house are fetched and written to the addon's Market.lua.
/// Price history for the items the account tracks or has prices for travels in the same file.
/// </summary>
public sealed class MarketShare : IDisposable
{
    private readonly AppSettings _settings;
    private readonly Action<string> _log;

    private System.Threading.Timer? _timer;
    private int _busy;
    private DateTime _seenFile;                              // when the saved data was last read
    internal List<long> _historyIds = [];                    // items to ask the site's price history for
    /// <summary>Create the shared-prices sender.</summary>
    /// <param name="settings">The app's settings.</param>
    /// <param name="log">Called with a short message for the log.</param>
    public MarketShare(AppSettings settings, Action<string> log)
    {
        _settings = settings;
        _log = log;
    }

    /// <summary>Start the poll timer.</summary>
    public void Start() => _timer = new System.Threading.Timer(_ => Tick(), null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(30));
    /// <summary>Stop polling.</summary>
    public void Dispose() => _timer?.Dispose();

    /// <summary>Start a pass.</summary>
    private void Tick()
    {
        // Only one pass runs at a time; a tick that finds a pass still running is dropped, not
        // queued, and the flag is cleared in finally so a failing pass never blocks later ones.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try { await RunAsync(CancellationToken.None); }
            catch (ApiClient.KeyRejectedException) { }
            catch (Exception ex) { _log("Shared prices: " + ex.Message); }
            finally { Interlocked.Exchange(ref _busy, 0); }
        });
    }

    // ---- sharing ----

    /// <summary>Run one pass of sharing.</summary>
    private async Task RunAsync(CancellationToken ct)
    {
        if (string.IsNullOrEmpty(_settings.Key)) return;
        var logs = _settings.ForeverLogsDir ?? AppSettings.DetectForeverLogs(_settings.WowLogsDir);
        var state = LoadState();
        var sent = false;
        var file = ObserverData.FindFile(logs);
        if (file is not null)
        {
            var modified = File.GetLastWriteTimeUtc(file);
            // The saved data is read once it has changed and has been left alone for a second.
            if (modified != _seenFile && DateTime.UtcNow - modified > TimeSpan.FromSeconds(1))
            {
                if (SavedVariables.Read(file).GetValueOrDefault("AlveVexObserverDB") is Dictionary<object, object> db)
                {
                    // _seenFile is only updated once the table was found, so a file caught
                    // half-written or missing the table is read again on the next tick.
                    _seenFile = modified;
                    _historyIds = HistoryIds(db);
                    sent = await SendNewScansAsync(db, state, ct);
                    if (_settings.ShareScans && await SendGearAsync(db, state, ct)) sent = true;
                }
            }
        }
        // The shared Market.lua is rewritten every half hour (or straight after a new scan), if there is an auction house.
        if (!string.IsNullOrEmpty(state.Region) && !string.IsNullOrEmpty(state.Faction)
            && (sent || DateTime.UtcNow - state.Tried > FetchEvery))
            await FetchAsync(logs, state, ct);
        SaveState(state);
    }

    /// <summary>Send the scans not sent yet, oldest first; true if any was accepted.</summary>
    private async Task<bool> SendNewScansAsync(Dictionary<object, object> db, State state, CancellationToken ct)
    {
        var sent = false;
        using var api = new ApiClient(_settings.ServerUrl, _settings.Key);
        var fresh = Scans(db);
        foreach (var scan in fresh)
        {
            long t = AsLong(scan.GetValueOrDefault("t")) ?? 0;
            if (t <= state.LastSent) continue;
            if (scan.GetValueOrDefault("region") is not string region || region.Length == 0) continue;
            if (scan.GetValueOrDefault("faction") is not string faction || faction.Length == 0) continue;
            string realm = scan.GetValueOrDefault("realm") as string ?? "";
            state.Region = region;
            if (realm != "")
                state.Realm = realm;
            // "side" wins over the scan's faction for fetching, and an earlier known faction is
            // kept when a scan carries no "side".
            state.Faction = scan.GetValueOrDefault("side") as string ?? state.Faction ?? faction;
            if (!_settings.ShareScans) { state.LastSent = t; continue; }  // switched off, but never resent when switched back on
            var (json, count) = ScanJson(scan, region, realm, faction, t);
            var (outcome, reason) = await api.ShareScanAsync(json, ct);
            if (outcome is "stored" or "duplicate") { state.LastSent = t; sent = true; if (outcome == "stored") _log($"Shared your scan of the {faction} auction house ({count:N0} items)."); }
            else if (outcome == "rejected") { state.LastSent = t; _log("The website didn't take your scan of the " + faction + " auction house: " + reason); }
            else { _log("Couldn't share your auction house scan yet (" + (reason ?? outcome) + "); trying again later."); break; }
        }
        return sent;
    }

    /// <summary>The scans the saved data holds, oldest first.</summary>
    internal static List<Dictionary<object, object>> Scans(Dictionary<object, object> db)
    {
        var fresh = new List<Dictionary<object, object>>();
        foreach (var key in new[] { "prevScan", "lastScan" })
            if (db.GetValueOrDefault(key) is Dictionary<object, object> s) fresh.Add(s);
        if (db.GetValueOrDefault("otherScans") is Dictionary<object, object> others)
            fresh.AddRange(others.Values.OfType<Dictionary<object, object>>());
        // Scans are sent oldest first because LastSent is a high-water mark: a newer scan accepted
        // first would make every older one look already sent. A scan without "t" sorts as 0 and is
        // then always skipped.
        fresh = fresh.OrderBy(s => AsLong(s.GetValueOrDefault("t")) ?? 0).ToList();
        return fresh;
    }

    /// <summary>Build the JSON for a scan.</summary>
    internal static (string Json, int Count) ScanJson(Dictionary<object, object> scan, string region, string realm,
                                                      string faction, long t)
    {
        // The four cheapest bands get a rank; an item's time-left levels are summed per rank when all four exist.
        var rank = new Dictionary<object, int>();
        if (scan.GetValueOrDefault("bands") is Dictionary<object, object> bands)
        {
            // Bands are ranked by the first number in their list; a band with no number counts as
            // price 0 and so ranks cheapest.
            var cheapest = bands.Select(b => { var p = SavedVariables.List(b.Value); return (b.Key, Price: p is not null && p.Count > 0 ? AsLong(p[0]) ?? 0 : 0L); })
                                .OrderBy(b => b.Price).ToList();
            for (int i = 0; i < cheapest.Count && i < 4; i++) rank[cheapest[i].Key] = i;
        }

        var items = new List<long[]>();
        var variants = new List<object[]>();
        var prices = SavedVariables.ScanPrices(scan);
        if (prices is not null)
            foreach (var (k, v) in prices)
            {
                var e = SavedVariables.List(v);
                // An entry needs a positive price and a positive minimum; anything else is left
                // out of both items and variants.
                if (AsLong(k) is not { } blizzId || e.Count < 2 || AsDouble(e[0]) is not { } raw || raw <= 0 || AsLong(e[1]) is not { } min || min <= 0) continue;
                if (v is Dictionary<object, object> variant)
                    foreach (var (choice, price, deadline) in SavedVariables.Variants(variant.GetValueOrDefault("v")))
                        if (price > 0 && deadline > 0) variants.Add(new object[] { blizzId, choice, (long)Math.Round(price), deadline });
                var item = new List<long> { blizzId, (long)Math.Round(raw), min };
                // The four per-rank sums are appended only when exactly four bands were ranked, so
                // an item row has either 3 or 7 numbers. For example, rank {a:0, b:1, c:2, d:3}
                // and tl {a:2, c:5} give [...,2,0,5,0].
                if (rank.Count == 4 && v is Dictionary<object, object> full && full.GetValueOrDefault("tl") is Dictionary<object, object> tls)
                {
                    var sums = new long[4];
                    foreach (var (choice, level) in tls) if (rank.TryGetValue(choice, out var rankAt) && AsLong(level) is { } l2) sums[rankAt] += l2;
                    item.AddRange(sums);
                }
                items.Add(item.ToArray());
            }
        var json = JsonSerializer.Serialize(new { region, realm, faction, t, n = AsLong(scan.GetValueOrDefault("n")) ?? 0, items, variants });
        return (json, items.Count);
    }

    /// <summary>Send gear (sweep + variants) and vendor lists; true if the sweep was accepted.</summary>
    private async Task<bool> SendGearAsync(Dictionary<object, object> db, State state, CancellationToken ct)
    {
        using var api = new ApiClient(_settings.ServerUrl, _settings.Key);
        var sweepSent = false;
        var sweep = db.GetValueOrDefault("items") as Dictionary<object, object>;
        var build = sweep?.GetValueOrDefault("build") as string;
        var done = AsLong(sweep?.GetValueOrDefault("done"));
        // Sweep: the weapon/armour catalogue, sent whole again whenever its build or progress changes.
        if (sweep is not null && build is not null && done is not null && sweep.GetValueOrDefault("got") is Dictionary<object, object>)
        {
            // The sweep is keyed by build and progress together, so "12:300" to "12:450" resends
            // the whole catalogue, not just the new rows.
            if (state.ItemsSent != $"{build}:{done}")
            {
                var ok = true;
                foreach (var chunk in ItemsJson(sweep, build))
                {
                    var (outcome, reason) = await api.ShareGearAsync("items", chunk, ct);
                    // Any chunk that isn't stored aborts the rest and leaves ItemsSent unchanged,
                    // so the next pass starts again from the first chunk.
                    if (outcome != "stored") { _log("Couldn't send the game's weapons and armour to the website yet (" + (reason ?? outcome) + "); trying again later."); ok = false; break; }
                }
                if (ok)
                {
                    state.ItemsSent = $"{build}:{done}";
                    sweepSent = true;
                    _log($"Sent the game's weapons and armour to the website ({(sweep.GetValueOrDefault("got") as Dictionary<object, object>)?.Count ?? 0:N0} items).");
                }
            }
        }
        // Variants are resent whenever their count differs from the last stored count; a change
        // that keeps the count the same goes unnoticed.
        if (db.GetValueOrDefault("variants") is Dictionary<object, object> variants && variants.Count != state.VariantsSent && build is not null)
        {
            var payload = JsonSerializer.Serialize(new
            {
                build,
                attr = new Dictionary<string, object?>(),
                var = variants.Where(v => v.Key is string).ToDictionary(v => (string)v.Key, v =>
                {
                    var d = SavedVariables.List(v.Value);
                    return (object?)new object?[] { d.Count > 0 ? d[0] : null, d.Count > 1 ? Plain(d[1]) : null };
                }),
            });
            if ((await api.ShareGearAsync("items", payload, ct)).outcome == "stored") state.VariantsSent = variants.Count;
        }

        // Vendor lists: every list newer than the last one sent goes out together.
        if (db.GetValueOrDefault("vendorLists") is Dictionary<object, object> vl)
        {
            var fresh = vl.Select(l => (Npc: AsLong(l.Key), Body: l.Value as Dictionary<object, object>))
                          .Where(l => l.Npc is not null && l.Body is not null && (AsLong(l.Body!.GetValueOrDefault("t")) ?? 0) > state.VendorsSent)
                          .ToList();
            if (fresh.Count > 0)
            {
                var payload = JsonSerializer.Serialize(new
                {
                    vendor = fresh.Select(l => new Dictionary<string, object?>
                    {
                        ["npc"] = l.Npc, ["name"] = l.Body!.GetValueOrDefault("name"),
                        ["zone"] = l.Body.GetValueOrDefault("zone"), ["sub"] = l.Body.GetValueOrDefault("sub"),
                        ["mapID"] = l.Body.GetValueOrDefault("mapID"), ["x"] = l.Body.GetValueOrDefault("x"),
                        ["y"] = l.Body.GetValueOrDefault("y"), ["t"] = l.Body.GetValueOrDefault("t"),
                        ["items"] = SavedVariables.List(l.Body.GetValueOrDefault("items")).Select(i => Positions(i, 6)).ToList(),
                    }).ToList(),
                });
                var (outcome, reason) = await api.ShareGearAsync("vendors", payload, ct);
                if (outcome == "stored")
                {
                    // The high-water mark is the newest "t" among the lists just sent, so a list
                    // saved later with an older time would be skipped.
                    state.VendorsSent = fresh.Max(l => AsLong(l.Body!.GetValueOrDefault("t")) ?? 0);
                    _log($"Sent {fresh.Count} vendor list{(fresh.Count == 1 ? "" : "s")} to the website.");
                }
                else _log("Couldn't send vendor lists to the website yet (" + (reason ?? outcome) + "); trying again later.");
            }
        }
        return sweepSent;
    }

    /// <summary>Every item id the account tracks or has prices for (up to 400).</summary>
    internal static List<long> HistoryIds(Dictionary<object, object> db)
    {
        var ids = new List<long>();
        foreach (var key in new[] { "tracked", "prices" })
            if (db.GetValueOrDefault(key) is Dictionary<object, object> table)
                foreach (var k in table.Keys)
                    if (AsLong(k) is { } id && id > 0 && !ids.Contains(id)) ids.Add(id);
        // The 400 cap keeps the first ids met, tracked items before priced ones, in the table's
        // enumeration order.
        return ids.Take(400).ToList();
    }

    /// <summary>Build one or more JSON bodies for a whole sweep, each carrying its chunk of the catalogue.</summary>
    internal static List<string> ItemsJson(Dictionary<object, object> sweep, string build)
    {
        var got = (sweep.GetValueOrDefault("got") as Dictionary<object, object>) ?? new Dictionary<object, object>();
        var items = got.Where(i => AsLong(i.Key) is not null)
                       .Select(i => (Id: AsLong(i.Key)!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                     Row: Positions(i.Value, 12)))
                       .ToList();
        var gone = ((sweep.GetValueOrDefault("gone") as Dictionary<object, object>) ?? new Dictionary<object, object>())
                   .Select(g => AsLong(g.Key)).Where(g => g is not null).ToList();
        var bodies = new List<string>();
        // The loop always yields at least one body, so an empty catalogue still sends its "gone"
        // list. With 9,000 items this gives chunks of 4000, 4000 and 1000.
        for (int off = 0; off < items.Count || bodies.Count == 0; off += 4000)
        {
            var chunk = items.Skip(off).Take(4000).ToDictionary(i => i.Id, i => (object)i.Row);
            var last = off + 4000 >= items.Count;
            bodies.Add(JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["build"] = build,
                ["items"] = chunk,
                ["gone"] = last ? gone : new List<long?>(), // the complete delisted set rides with the final chunk
            }));
        }
        return bodies;
    }

    // The positional rows are stored as maps keyed 1..n; undo that for the JSON (missing fields become null).

    /// <summary>Unpack a positional row into an array of n fields.</summary>
    private static object?[] Positions(object? v, int n)
    {
        var d = v as Dictionary<object, object>;
        var a = new object?[n];
        // Lua rows are keyed from 1 while the array is 0-based, so field k comes from key k+1;
        // keys past n are dropped.
        for (int k = 0; k < n; k++) a[k] = d is not null && d.TryGetValue(k + 1L, out var x) ? Plain(x) : null;
        return a;
    }
    // Back to the JSON side of the round trip (null = sparse hole; a map with all positional keys = an array).

    /// <summary>Turn a saved-variables value into plain lists and maps.</summary>
    private static object? Plain(object? v)
    {
        if (v is not Dictionary<object, object> d) return v;
        // Only a map with every key a number becomes a list; its length is the key count, so {1:a,
        // 3:b} becomes [a, null], losing b.
        if (d.Count > 0 && d.Keys.All(k => k is long))
            return Enumerable.Range(1, d.Count).Select(i => d.TryGetValue((long)i, out var e) ? Plain(e) : null).ToList();
        // Mixed or string keys become a JSON object with invariant-culture key text.
        return d.ToDictionary(e => Convert.ToString(e.Key, System.Globalization.CultureInfo.InvariantCulture)!, e => Plain(e.Value));
    }

    /// <summary>Fetch the shared prices (and price history) and write the addon's Market.lua.</summary>
    internal async Task FetchAsync(string logs, State state, CancellationToken ct)
    {
        var addon = AddonFolder(logs); if (addon is null) return;
        // Tried is set before the request, so a failing fetch still waits the full half hour
        // instead of retrying every tick.
        state.Tried = DateTime.UtcNow;
        using var api = new ApiClient(_settings.ServerUrl, _settings.Key);
        using var doc = await api.MarketAsync(state.Region!, state.Realm ?? "", state.Faction!, ct);
        if (doc is null) return;
        var root = doc.RootElement;
        if (!root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Object) return;
        JsonDocument? history = null;
        if (_historyIds.Count > 0)
        {
            // A rejected key must reach Tick so the pass ends quietly; any other history failure
            // only loses history, and prices are still written.
            try { history = await api.HistoryAsync(state.Region!, state.Faction!, _historyIds, ct); }
            catch (ApiClient.KeyRejectedException) { throw; }
            catch (Exception ex) { _log("Couldn't fetch price history yet (" + ex.Message + ")."); }
        }
        // The history document stays alive until the Lua is built because MarketLua reads from its
        // elements.
        using var keep = history;
        var lua = MarketLua(root, history?.RootElement, state.ItemsSent);
        var outPath = Path.Combine(addon, "Market.lua");
        // Writing to a temporary file and then moving it over means the addon never loads a
        // half-written Market.lua. UTF-8 without a byte order mark keeps the first line valid Lua.
        File.WriteAllText(outPath + ".tmp", lua, new UTF8Encoding(false));
        File.Move(outPath + ".tmp", outPath, overwrite: true);
        // The first successful write is always logged, even when empty; later ones only when there
        // are items.
        var firstTime = state.Fetched == default;
        state.Fetched = DateTime.UtcNow;
        var n = items.EnumerateObject().Count();
        var players = root.TryGetProperty("players", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : 0;
        if (firstTime || n > 0)
            _log($"Everyone's {state.Faction} auction prices: {n:N0} items from {players} player{(players == 1 ? "" : "s")}. /reload in Forever to load them.");
    }

    // `history`, the site's history reply: its `items` hold a list of five-number entries per item.

    /// <summary>Write the market feed (and history) as Lua for the addon.</summary>
    internal static string MarketLua(JsonElement root, JsonElement? history = null, string? itemsSent = null)
    {
        // Raw JSON number text is copied as Lua numbers; any non-number becomes nil, which keeps
        // positions in the row.
        string Num(JsonElement e) => e.ValueKind == JsonValueKind.Number ? e.GetRawText() : "nil";
        // Newlines are flattened to spaces because a Lua quoted string cannot span lines.
        string Str(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ") + "\"";
        var o = new StringBuilder();
        o.Append("-- Written by the AlveVex app ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append(": auction house prices pooled from every player who shares their scans.\n");
        o.Append("-- Each item: { t, min, listed, prev t, prev min, prev listed, prev listed by time left (4), lowest in 7 days, scans, usual (median over 7 days), readings }\n");
        o.Append("AlveVexObserverMarket = {\n");
        o.Append("  market = ").Append(Str(root.TryGetProperty("market", out var mi) ? mi.GetString() ?? "" : "")).Append(",\n");
        o.Append("  at = ").Append(DateTimeOffset.UtcNow.ToUnixTimeSeconds()).Append(",\n");
        o.Append("  t = ").Append(root.TryGetProperty("t", out var seenAt) ? Num(seenAt) : "nil").Append(",\n");
        o.Append("  players = ").Append(root.TryGetProperty("players", out var ps) ? Num(ps) : "0").Append(",\n");
        if (!string.IsNullOrEmpty(itemsSent)) o.Append("  itemsSent = ").Append(Str(itemsSent)).Append(",\n");
        if (history is { } hist && hist.TryGetProperty("items", out var hi) && hi.ValueKind == JsonValueKind.Object)
        {
            o.Append("  history = {\n");
            foreach (var item in hi.EnumerateObject())
            {
                if (!long.TryParse(item.Name, out var id)) continue;
                // Entries of exactly five numbers are joined with ':'; anything else is dropped.
                var parts = item.Value.ValueKind == JsonValueKind.Array
                    ? item.Value.EnumerateArray()
                          .Where(d => d.ValueKind == JsonValueKind.Array && d.GetArrayLength() == 5 && d.EnumerateArray().All(x => x.ValueKind == JsonValueKind.Number))
                          .Select(d => string.Join(":", d.EnumerateArray().Select(x => x.GetRawText())))
                          .ToList()
                    : new List<string>();
                // History strings start and end with ';' so every entry sits between two
                // separators, e.g. ";a:b:c:d:e;f:g:h:i:j;".
                if (parts.Count > 0) o.Append("    [").Append(id).Append("] = \";").Append(string.Join(";", parts)).Append(";\",\n");
            }
            o.Append("  },\n");
        }
        o.Append("  items = {\n");
        foreach (var it in root.TryGetProperty("items", out var rows) && rows.ValueKind == JsonValueKind.Object ? rows.EnumerateObject().ToList() : new List<JsonProperty>())
        {
            if (!long.TryParse(it.Name, out var id) || it.Value.ValueKind != JsonValueKind.Array) continue;
            o.Append("    [").Append(id).Append("] = {").Append(string.Join(", ", it.Value.EnumerateArray().Select(Num))).Append("},\n");
        }
        o.Append("  },\n}\n");
        return o.ToString();
    }

    /// <summary>Addon folder.</summary>
    internal static string? AddonFolder(string? logs)
    {
        // The addon folder is found from the logs folder's parent, the game folder.
        var wow = logs is null ? null : Directory.GetParent(logs.TrimEnd('\\', '/'))?.FullName;
        if (wow is null) return null;
        var dir = Path.Combine(wow, "Interface", "AddOns", "AlveVexObserver");
        return Directory.Exists(dir) ? dir : null;
    }

    // ---- state ----

    private static readonly TimeSpan FetchEvery = TimeSpan.FromMinutes(30);
    private static readonly string StateFile = Path.Combine(AppSettings.Dir, "market.json");

    /// <summary>Load state.</summary>
    private static State LoadState()
    { try { return File.Exists(StateFile) ? JsonSerializer.Deserialize<State>(File.ReadAllText(StateFile)) ?? new() : new(); } catch { return new(); } }
    /// <summary>Save state.</summary>

    private static void SaveState(State state)
    {
        Directory.CreateDirectory(AppSettings.Dir);
        // The temporary-file-and-move write keeps market.json whole if the app stops mid-write.
        File.WriteAllText(StateFile + ".tmp", JsonSerializer.Serialize(state));
        File.Move(StateFile + ".tmp", StateFile, overwrite: true);
    }
    /// <summary>Long value.</summary>

    internal static long? AsLong(object? v) => v switch { long l => l, double d => (long)d, string s when long.TryParse(s, out var n) => n, _ => null };
    /// <summary>Double value.</summary>
    private static double? AsDouble(object? v) => v switch { long l => l, double d => d, _ => null };

    internal sealed class State
    {
        public long LastSent { get; set; }
        public string? Region { get; set; }
        public string? Realm { get; set; }
        public string? Faction { get; set; }
        public DateTime Fetched { get; set; }
        public DateTime Tried { get; set; }
        public string? ItemsSent { get; set; }
        public int VariantsSent { get; set; }
        public long VendorsSent { get; set; }
    }
}
