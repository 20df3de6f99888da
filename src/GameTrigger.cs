namespace AlveVex.Desktop;

// WoW writes ARENA_MATCH_START when a round begins and ARENA_MATCH_END when the
// game is over, and the zone change on the way in names the zone.
//
// How a recording ends:
//  - the recording stops a short while after ARENA_MATCH_END rather than at
//    once, so the reaction to the final kill is in it;
//  - WoW going away ends the recording on its own; and
//  - the combat log going quiet does the same if WoW does not.
// A recording in which no game started is discarded rather than stopped.
public sealed class GameTrigger
{
    public bool Recording { get; private set; }
    /// <summary>
    /// A game exists once at least one ARENA_MATCH_START has been recorded.
    /// </summary>
    public bool HasGame => Rounds.Count > 0;
    public DateTime StartedAt { get; private set; }
    public DateTime? StopAt { get; private set; }
    public DateTime LastActivity { get; private set; }
    public string? Bracket { get; private set; }
    public List<DateTime> Rounds { get; } = [];

    /// <summary>
    /// Delay after ARENA_MATCH_END before the stop takes effect.
    /// </summary>
    public static readonly TimeSpan EndTail = TimeSpan.FromSeconds(8);
    public static readonly TimeSpan Quiet = TimeSpan.FromMinutes(3);
    public static readonly TimeSpan QuietInGame = TimeSpan.FromMinutes(20);
    public static readonly TimeSpan NoGame = TimeSpan.FromMinutes(4);
    public static readonly TimeSpan Longest = TimeSpan.FromMinutes(90);

    // Only arenas, so a map that happens to look the same cannot start a file.
    // An arena zone's own MATCH_START adds one as well.
    private static readonly HashSet<int> Arenas =
    [
        572, 617, 980, 1134, 1504, 1505, 1552, 1825, 1911, 2167, 2373, 2509, 2547, 2563, 2759,
    ];

    /// <summary>
    /// Matches the leading timestamp, for example "1/24/2024 14:55:00.319"; group 7 is the fraction
    /// of a second.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Stamp = new(
        @"^(\d{1,2})/(\d{1,2})/(\d{4}) (\d{1,2}):(\d{2}):(\d{2})\.(\d+)",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    public static bool IsArena(int zone)
    {
        // The set is shared by all instances and grows at run time through LearnArena, so reads
        // and writes take the same lock.
        lock (Arenas) return Arenas.Contains(zone);
    }

    public static void LearnArena(int zone)
    {
        lock (Arenas) Arenas.Add(zone);
    }

    public enum Act { None, Start, Stop, Discard }

    public enum LineKind { Other, Start, End, Arriving }

    public Act OnArriving(DateTime now)
    {
        LastActivity = now;
        if (Recording)
        {
            return Act.None;
        }

        // Begin clears rounds, bracket and any pending stop from before.
        Begin(now);
        return Act.Start;
    }

    public Act OnMatchStart(DateTime now, DateTime logTime, string bracket)
    {
        LastActivity = now;
        var act = Act.None;
        if (!Recording)
        {
            Begin(now);
            act = Act.Start;
        }

        // Rounds hold log time, not wall time; a new round also cancels a pending stop, so Solo
        // Shuffle rounds after an END keep one recording going.
        Rounds.Add(logTime);
        // The first round's bracket is kept for the whole recording.
        Bracket ??= bracket;
        StopAt = null;
        return act;
    }

    // A match starting while a game is still open means the previous one is over.
    // Solo Shuffle is exempt, since its rounds all share the same bracket.
    public bool EndsUnfinishedGame(string bracket) => Recording && HasGame
        && StopAt is null && !(RoundBased(Bracket) && RoundBased(bracket));

    private static bool RoundBased(string? bracket)
        => bracket?.Contains("Solo Shuffle", StringComparison.Ordinal) ?? false;

    public void OnMatchEnd(DateTime now)
    {
        LastActivity = now;
        if (Recording && HasGame)
        {
            // An END with no recording or no round started is ignored apart from updating
            // LastActivity.
            StopAt = now + EndTail;
        }
    }

    public void OnActivity(DateTime now) => LastActivity = now;

    public (Act, string) OnTick(DateTime now, bool wowRunning)
    {
        if (!Recording) return (Act.None, "");
        // Checks run in this order: a due end-of-game stop wins over the WoW and quiet checks, and
        // a recording with no game is discarded before WoW closing is considered.
        if (StopAt is { } stop && now >= stop) return (Act.Stop, "the game ended");
        if (!HasGame && now - StartedAt > NoGame) return (Act.Discard, "no arena game started");
        if (!wowRunning) return (HasGame ? Act.Stop : Act.Discard, "WoW closed");
        if (!HasGame && now - LastActivity > Quiet)
            return (Act.Discard, "the combat log went quiet");
        if (HasGame && now - LastActivity > QuietInGame)
            return (Act.Stop, "nothing was written to the combat log for 20 minutes");
        // Applies only once the earlier checks pass, measured from StartedAt.
        if (now - StartedAt > Longest) return (Act.Stop, "it ran for 90 minutes");
        return (Act.None, "");
    }

    public void Reset()
    {
        Recording = false;
        StopAt = null;
        Bracket = null;
        Rounds.Clear();
    }

    private void Begin(DateTime now)
    {
        // LastActivity and StartedAt are not cleared by Reset, so they are set here.
        Reset();
        Recording = true;
        StartedAt = now;
        LastActivity = now;
    }

    // "1/24/2024 14:55:00.319-0" - local time, month first.
    public static DateTime? LineTime(string line)
    {
        var m = Stamp.Match(line);
        // The local helper is only called after the Success check below.
        int I(int g) => int.Parse(m.Groups[g].Value, System.Globalization.CultureInfo.InvariantCulture);
        if (!m.Success) return null;
        try
        {
            // The fraction is read as a decimal and rounded to milliseconds: "319" gives 319,
            // "3196" gives 319.6 and rounds to 320.
            var ms = (int)Math.Round(double.Parse("0." + m.Groups[7].Value,
                System.Globalization.CultureInfo.InvariantCulture) * 1000);
            return new DateTime(I(3), I(1), I(2), I(4), I(5), I(6), DateTimeKind.Local).AddMilliseconds(ms);
        }
        catch
        {
            // Out-of-range values such as month 13 end up here and yield null.
            return null;
        }
    }

    public static string BracketOf(string line)
    {
        // Falls back to "Arena" when the line has fewer than four fields.
        return Field(line, 3)?.Trim() ?? "Arena";
    }

    public static int? ZoneOf(string line)
    {
        return int.TryParse(Field(line, 1), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var z) ? z : null;
    }

    // 1-based: after "9/24/2024 14:15:00.340  ARENA_MATCH_START".
    private static string? Field(string line, int index)
    {
        // Everything up to and including the double space is cut off, so field 0 is the event name
        // and field 1 the first value after it; a line without a double space is split whole.
        var fields = (line.Contains("  ") ? line[(line.IndexOf("  ", StringComparison.Ordinal) + 2)..] : line).Split(',');
        return fields.ElementAtOrDefault(index);
    }

    public static LineKind Classify(string line)
    {
        if (line.Contains("ARENA_MATCH_START,", StringComparison.Ordinal))
        {
            // Any zone that starts a match is added to the arena set, so later ZONE_CHANGE lines
            // into it count as arriving.
            if (ZoneOf(line) is { } zone) LearnArena(zone);
            return LineKind.Start;
        }

        if (line.Contains("ARENA_MATCH_END,", StringComparison.Ordinal)) return LineKind.End;
        if (line.Contains("ZONE_CHANGE,", StringComparison.Ordinal))
            return ZoneOf(line) is { } z && IsArena(z) ? LineKind.Arriving : LineKind.Other;
        return LineKind.Other;
    }
}
