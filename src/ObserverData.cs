/*
 * Reads the observer addon's saved-variables Lua file into immutable records. FindFile picks the
 * most recently written AlveVexObserver.lua under the account folders, and Load walks the
 * AlveVexObserverDB table returned by SavedVariables.Read into subjects, per-item price histories
 * and the last two scans. Loosely typed values are coerced through AsInt, AsDouble and Time, and
 * in the parts shown, missing or mistyped entries are skipped or defaulted rather than raising.
 * Latest then merges a stored price history with the newer of the scan rows.
 */
using System.Text.RegularExpressions;

namespace AlveVex.Desktop;

/// <summary>
/// The observer addon's saved-variables file.
/// </summary>
public sealed class ObserverData {
    public required string Path { get; init; }
    public required DateTime Saved { get; init; }
    public required IReadOnlyList<Subject> Subjects { get; init; }
    /// <summary>
    /// Keyed by item id; each list holds only positive minimums, sorted oldest first by Load.
    /// </summary>
    public required IReadOnlyDictionary<int, IReadOnlyList<PricePoint>> Prices { get; init; }
    public Scan? LastScan { get; init; }
    public Scan? PrevScan { get; init; }
    /// <summary>
    /// Used when the file has no numeric minDwell; Load applies the same 2.5 default.
    /// </summary>
    public double MinDwell { get; init; } = 2.5;

    /// <summary>
    /// Finds the observer's data file through the WTF\Account folder in the parent of the given log folder.
    /// </summary>
    public static string? FindFile(string? foreverLogsDir) {
        // Trailing separators are trimmed so GetParent climbs one level: "C:\Game\Logs\" becomes
        // "C:\Game\Logs", whose parent is "C:\Game"; without the trim the parent would be the log
        // folder itself.
        string? gameDir = foreverLogsDir is null ? null : Directory.GetParent(foreverLogsDir.TrimEnd('\\', '/'))?.FullName;
        if (gameDir is null) return null;
        string account = System.IO.Path.Combine(gameDir, "WTF", "Account");
        if (!Directory.Exists(account)) return null;
        // Every account subfolder is probed; when several hold the file the newest write wins, and
        // null is returned when none do.
        return Directory.EnumerateDirectories(account)
            .Select(d => System.IO.Path.Combine(d, "SavedVariables", "AlveVexObserver.lua"))
            .Where(File.Exists)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }

    public static ObserverData? Load(string? path) {
        if (path is null || !File.Exists(path)) return null;
        Dictionary<string, object?> vars = SavedVariables.Read(path);
        // Null when the top-level table is absent or is not a table.
        if (vars.GetValueOrDefault("AlveVexObserverDB") is not Dictionary<object, object?> db) return null;

        List<Subject> subjects = [];
        // Entries whose key is not a string or whose value is not a table are skipped.
        if (db.GetValueOrDefault("subjects") is Dictionary<object, object?> subs)
            foreach (var (k, v) in subs)
                if (v is Dictionary<object, object?> s && k is string key) subjects.Add(ReadSubject(key, s));

        Dictionary<int, IReadOnlyList<PricePoint>> prices = [];
        // Keys pass through AsInt, so both numeric and numeric-string keys are accepted; points
        // with a missing or non-positive min are dropped, and the rest are sorted by time so
        // Latest can take the final element.
        if (db.GetValueOrDefault("prices") is Dictionary<object, object?> prs)
            foreach (var (k, v) in prs)
                if (AsInt(k) is { } id)
                    prices[id] = SavedVariables.List(v).OfType<Dictionary<object, object?>>()
                        .Select(p => new PricePoint(Time(p.GetValueOrDefault("t")), (long)(AsDouble(p.GetValueOrDefault("min")) ?? 0), AsInt(p.GetValueOrDefault("q")), p.GetValueOrDefault("src") as string))
                        .Where(p => p.Min > 0).OrderBy(p => p.At).ToList();

        // Saved comes from the file's local write time, not from any value inside the file.
        return new ObserverData {
            Path = path,
            Saved = File.GetLastWriteTime(path),
            Subjects = subjects,
            Prices = prices,
            LastScan = ReadScan(db.GetValueOrDefault("lastScan")),
            PrevScan = ReadScan(db.GetValueOrDefault("prevScan")),
            MinDwell = AsDouble(db.GetValueOrDefault("minDwell")) ?? 2.5,
        };
    }

    /// <summary>The newest price known for an item: the last price point, or the last scan when that is newer.</summary>
    public PricePoint? Latest(int itemId) {
        // Example: stored point at 10:00 and scan at 10:05 gives the scan row with source "scan";
        // a scan at 09:55, or at exactly 10:00, leaves the stored point, since the comparison is
        // strict.
        PricePoint? last = Prices.TryGetValue(itemId, out IReadOnlyList<PricePoint>? points) && points.Count > 0 ? points[^1] : null;
        if (LastScan is { } scan && scan.Prices.TryGetValue(itemId, out var row) && (last is null || scan.At > last.At))
            return new PricePoint(scan.At, row.Min, row.Listed, "scan");
        return last;
    }

    /// <summary>
    /// A null price makes the lifted comparison false, so unpriced looks are passed over; the first
    /// match is by stored order, not by time.
    /// </summary>
    public static Look? FirstPricedLook(Subject s) => s.Events.FirstOrDefault(e => e.Price > 0);

    private static Subject ReadSubject(string key, Dictionary<object, object?> s) {
        // Missing seconds become 0 and a missing place becomes "?"; a fractional price is
        // truncated by the cast to long.
        List<Look> events = SavedVariables.List(s.GetValueOrDefault("events")).OfType<Dictionary<object, object?>>()
            .Select(e => new Look(
                Time(e.GetValueOrDefault("t")),
                AsInt(e.GetValueOrDefault("s")) ?? 0,
                e.GetValueOrDefault("ctx") as string ?? "?",
                AsDouble(e.GetValueOrDefault("p")) is { } p ? (long?)p : null,
                AsInt(e.GetValueOrDefault("q")),
                AsInt(e.GetValueOrDefault("n")),
                e.GetValueOrDefault("g") as string,
                e.GetValueOrDefault("why") as string,
                e.GetValueOrDefault("ch") as string)).ToList();
        List<Note> notes = SavedVariables.List(s.GetValueOrDefault("notes")).OfType<Dictionary<object, object?>>()
            .Select(n => new Note(Time(n.GetValueOrDefault("t")), StripColors(n.GetValueOrDefault("text") as string ?? ""))).ToList();

        // Without a kind field the key prefix before the first colon is used, e.g. "item:1234"
        // gives "item"; a key with no colon is used whole.
        string kind = s.GetValueOrDefault("kind") as string ?? key.Split(':')[0];
        string name = s.GetValueOrDefault("name") as string ?? key;
        // Drops a trailing parenthesised suffix from player names, e.g. "Name (x)" becomes "Name";
        // the greedy match starts at the first " (" when the name ends with ")".
        if (kind == "player") name = Regex.Replace(name, @" \(.*\)$", "");
        // TakenAt stays null only when the field is absent, and HadIt is true only for a boolean
        // true, not for other truthy values.
        return new Subject(
            Key: key,
            Kind: kind,
            Id: Convert.ToString(s.GetValueOrDefault("id"), System.Globalization.CultureInfo.InvariantCulture) ?? "",
            Name: name,
            First: Time(s.GetValueOrDefault("first")),
            Last: Time(s.GetValueOrDefault("last")),
            Looks: AsInt(s.GetValueOrDefault("looks")) ?? 0,
            Seconds: AsDouble(s.GetValueOrDefault("secs")) ?? 0,
            Events: events,
            Notes: notes,
            TakenAt: s.GetValueOrDefault("takenAt") is null ? null : Time(s.GetValueOrDefault("takenAt")),
            HadIt: s.GetValueOrDefault("hadIt") is true,
            Class: s.GetValueOrDefault("class") as string,
            Level: AsInt(s.GetValueOrDefault("level")));
    }

    private static Scan? ReadScan(object? v) {
        // Null when the value is not a table or SavedVariables.ScanPrices yields nothing.
        if (v is not Dictionary<object, object?> s || SavedVariables.ScanPrices(s) is not { } rows) return null;
        Dictionary<int, (long Min, int Listed, string? Name)> prices = [];
        foreach (var (k, val) in rows) {
            List<object?> row = SavedVariables.List(val);
            // A row needs at least a minimum and a count, and the minimum must be positive; it is
            // rounded to the nearest unit, the count defaults to 0, and a third element, when a
            // string, is kept as the name.
            if (AsInt(k) is { } id && row.Count >= 2 && AsDouble(row[0]) is { } min and > 0)
                prices[id] = ((long)Math.Round(min), AsInt(row[1]) ?? 0, row.Count > 2 ? row[2] as string : null);
        }
        return new Scan(Time(s.GetValueOrDefault("t")), AsInt(s.GetValueOrDefault("n")) ?? 0, prices);
    }

    /// <summary>
    /// Removes colour escapes: "|c" followed by eight hex digits, and the "|r" reset.
    /// </summary>
    public static string StripColors(string s) => Regex.Replace(s, @"\|c[0-9a-fA-F]{8}|\|r", "");
    /// <summary>
    /// Fractional seconds are truncated; non-numeric or missing values map to DateTime.MinValue
    /// rather than failing.
    /// </summary>
    private static DateTime Time(object? v) => AsDouble(v) is { } t ? DateTimeOffset.FromUnixTimeSeconds((long)t).LocalDateTime : DateTime.MinValue;
    /// <summary>
    /// Doubles are truncated toward zero, e.g. 3.9 becomes 3; numeric strings are parsed, anything
    /// else gives null.
    /// </summary>
    private static int? AsInt(object? v) => v is long l ? (int)l : v is double d ? (int)d : v is string str && int.TryParse(str, out int i) ? i : null;
    /// <summary>
    /// Unlike AsInt, strings are not parsed here, so a numeric string yields null.
    /// </summary>
    private static double? AsDouble(object? v) => v is long l ? l : v is double d ? d : null;

    /// <summary>One visit, as the observer addon wrote it.</summary>
    public sealed record Look(DateTime At, int Seconds, string Place, long? Price, int? Listed, int? Had, string? Guess, string? Why, string? Character);

    /// <summary>A note the observer addon wrote about a subject.</summary>
    public sealed record Note(DateTime At, string Text);

    /// <summary>One item or character the observer watched.</summary>
    public sealed record Subject(string Key, string Kind, string Id, string Name,
        DateTime First, DateTime Last, int Looks, double Seconds,
        IReadOnlyList<Look> Events, IReadOnlyList<Note> Notes,
        DateTime? TakenAt, bool HadIt, string? Class, int? Level) {

        /// <summary>The item id when this subject is an item, else null.</summary>
        public int? ItemId => Kind == "item" && int.TryParse(Id, out int id) ? id : null;
        /// <summary>
        /// Last in stored order; events are not re-sorted when read.
        /// </summary>
        public Look? LastLook => Events.Count > 0 ? Events[^1] : null;
    }

    /// <summary>One price point for one item: when it was read, the minimum price, and how many units are listed.</summary>
    public sealed record PricePoint(DateTime At, long Min, int? Listed, string? Source);

    /// <summary>One auction scan: when it ran, how many auctions it saw, and the minimum price per item.</summary>
    public sealed record Scan(DateTime At, int Auctions, IReadOnlyDictionary<int, (long Min, int Listed, string? Name)> Prices);
}
