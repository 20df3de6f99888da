/*
 * Groups combat-log lines, fed one at a time, into fights between you and hostile players, closing
 * a fight once a later line or a Due poll comes more than Gap after its last line. Feed reads the
 * timestamp and the comma-separated event after the first double space. It tracks the zone from
 * ZONE_CHANGE lines, attaches deaths to the open fight and hands back a closed fight only when
 * Counts holds.
 */
namespace AlveVex.Desktop;

/// <summary>A fight reconstructed from lines already on disk: hostile PLAYERS, gap below <see cref="Gap"/>.</summary>
public sealed class FightFinder
{
    public const int MinLines = 3;
    public static readonly TimeSpan Gap = TimeSpan.FromSeconds(15);

    public sealed class Fight
    {
        public DateTime First, Last;
        public int Lines;
        public string? Zone;
        public DateTime? Entered;
        public readonly List<string> Opponents = [], Killed = [];
        public bool YouDied;

        // A lone skirmish that never hurt you doesn't count
        public bool Counts => Lines >= MinLines || YouDied || Killed.Count > 0;

        public string Title() =>
            $"vs {(Opponents.Count == 0 ? "a player" : string.Join(", ", Opponents.Take(3).Select(Short)) + (Opponents.Count > 3 ? $" +{Opponents.Count - 3}" : ""))}"
            + (YouDied ? " (you died)" : Killed.Count > 0 ? $" (killed {string.Join(", ", Killed.Take(3).Select(Short))})" : "");

        public static string Short(string name) =>
            name.Split('-') is [_, _, _, ..] parts ? string.Join('-', parts.SkipLast(2)) : name;
    }

    private const uint Mine = 0x1, Hostile = 0x40, PlayerControlled = 0x100, PlayerType = 0x400;
    private Fight? _current;
    private string? _zone;
    private DateTime? _entered;

    public Fight? Current => _current;

    public Fight? Feed(string line)
    {
        // Lines lacking the double space or a readable time are skipped.
        var mark = line.IndexOf("  ", StringComparison.Ordinal);
        if (mark < 0 || GameTrigger.LineTime(line) is not { } time) return null;
        var body = line.AsSpan(mark + 2);

        if (body.StartsWith("ZONE_CHANGE,"))
        {
            var f = line[(mark + 2)..].Split(',');
            var to = f.Length > 2 ? f[2].Trim('"') : null;
            // Re-entering the same zone keeps the earlier entry time.
            if (to != _zone) _entered = time;
            _zone = to;
            return null;
        }

        // c[0] is the event, c[2] and c[6] the source and target names, c[3] and c[7] their hex
        // flags.
        var c = line[(mark + 2)..].Split(',', 10);
        if (c.Length < 9 || !TryFlags(c[3], out var src) || !TryFlags(c[7], out var dst)) return null;

        // a death counts only within the current fight: ours, or an opponent's
        if (c[0] is "UNIT_DIED" or "UNIT_DESTROYED")
        {
            // Deaths never open a fight, and one arriving after the gap is dropped.
            if (_current is null || time - _current.Last > Gap) return null;
            if ((dst & Mine) != 0 && (dst & PlayerType) != 0) { _current.YouDied = true; _current.Last = time; }
            else if ((dst & Hostile) != 0 && (dst & PlayerType) != 0 && _current.Opponents.Contains(Name(c[6]))) { _current.Killed.Add(Name(c[6])); _current.Last = time; }
            return null;
        }

        string? opponent;
        // A hostile controlled unit that is not a player still adds a line but no opponent name.
        if ((src & Mine) != 0 && IsHostilePlayer(dst)) opponent = (dst & PlayerType) != 0 ? Name(c[6]) : null;
        else if (IsHostilePlayer(src) && (dst & Mine) != 0) opponent = (src & PlayerType) != 0 ? Name(c[2]) : null;
        else return null;

        Fight? closed = null;
        // The stale fight closes before this line starts a new one.
        if (_current is not null && time - _current.Last > Gap) { closed = _current.Counts ? _current : null; _current = null; }
        _current ??= new() { First = time, Zone = _zone, Entered = _entered };
        _current.Last = time;
        _current.Lines++;
        if (opponent is not null && !_current.Opponents.Contains(opponent)) _current.Opponents.Add(opponent);
        return closed;
    }

    public Fight? Due(DateTime now)
    {
        // Due closes a fight when no further lines arrive.
        if (_current is null || now - _current.Last <= Gap) return null;
        var fight = _current; _current = null;
        return fight.Counts ? fight : null;
    }

    private static bool IsHostilePlayer(uint flags) =>
        (flags & Hostile) != 0 && (flags & PlayerControlled) != 0;

    /// <summary>
    /// Flags without "0x" parse an empty string, which fails, so the line is ignored.
    /// </summary>
    private static bool TryFlags(string s, out uint flags) => uint.TryParse(
        s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? s[2..] : "",
        System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out flags);

    private static string Name(string quoted) => quoted.Trim('"');
}
