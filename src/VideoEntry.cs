using System;
using System.Collections.Generic;
namespace AlveVex.Desktop;

/// <summary>One finished recording: its name, when it started and stopped, its bracket and
/// rounds, its size, and what is known about it besides.</summary>
public sealed record VideoEntry(string Name, DateTime Started, DateTime? Stopped, string? Bracket,
    IReadOnlyList<DateTime> Rounds, long Bytes, string? YouTubeId = null,
    ForeverFight? Fight = null,
    string? Custom = null,
    bool Starred = false)
{
    /// <summary>The recording's length, when it has a stop time after its start.</summary>
    public TimeSpan? Length => Stopped is { } stopped && stopped > Started ? stopped - Started : null;

    /// <summary>A Forever Fight: one with a fight attached, or a bracket whose name starts
    /// with Forever.</summary>
    public bool IsForever => Fight is not null || (Bracket?.StartsWith("Forever", StringComparison.Ordinal) ?? false);
}
