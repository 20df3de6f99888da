using System.Globalization;
using System.Text.Json;

namespace AlveVex.Desktop;

/// <summary>The fight a WoW Forever clip holds, as ForeverRecorder wrote it into the clip's timing file.</summary>
public sealed class ForeverFight
{
    public DateTime First { get; init; }
    public DateTime Last { get; init; }
    public string? Zone { get; init; }
    public DateTime? Entered { get; init; }
    public IReadOnlyList<string> Opponents { get; init; } = [];
    public IReadOnlyList<string> Killed { get; init; } = [];
    public bool YouDied { get; init; }
    /// <summary>The combat log the fight was read from, by file name.</summary>
    public string? Log { get; init; }

    /// <summary>The same title the fight had when it was found in the log.</summary>
    public string Title
    {
        get
        {
            var f = new FightFinder.Fight { YouDied = YouDied };
            f.Opponents.AddRange(Opponents);
            f.Killed.AddRange(Killed);
            return f.Title();
        }
    }

    /// <summary>Lost when you died, won when you killed someone; null when neither happened.</summary>
    public (int Reaction, string Phrase)? Outcome =>
        YouDied ? (-1, "Lost") : Killed.Count > 0 ? (1, "Won") : null;

    /// <summary>Reads the <c>fight</c> object of a timing file; <paramref name="log"/> is its <c>log</c>.</summary>
    internal static ForeverFight Read(JsonElement fight, string? log) => new()
    {
        First = VideoLibrary.Time(fight, "first") ?? default,
        Last = VideoLibrary.Time(fight, "last") ?? default,
        Zone = VideoLibrary.Text(fight, "zone"),
        Entered = VideoLibrary.Time(fight, "entered"),
        Opponents = Names(fight, "opponents"),
        Killed = Names(fight, "killed"),
        YouDied = fight.TryGetProperty("youDied", out var d) && d.ValueKind == JsonValueKind.True,
        Log = log,
    };

    static List<string> Names(JsonElement fight, string key) =>
        fight.TryGetProperty(key, out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Where(n => n.ValueKind == JsonValueKind.String).Select(n => n.GetString()!).ToList()
            : [];
}
