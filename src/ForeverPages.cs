using System.Globalization;
using System.Net;

namespace AlveVex.Desktop;

/// <summary>HTML pages about WoW Forever fights.</summary>
internal static class ForeverPages
{
    /// <summary>Two loose fights further apart than this in one zone are a different session.</summary>
    public static readonly TimeSpan GroupGap = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Whether fights are being saved, what is in the way, and how it works.
    /// </summary>
    public static string Overview(AppSettings settings, ForeverRecorder recorder, IReadOnlyList<VideoEntry> fights)
    {
        var rows = new List<(string Item, string Status, bool Ok)>
        {
            ("Saving fights", settings.RecordForever ? "On" : "Off: turn it on in Settings > Recording", settings.RecordForever),
            ("WoW Forever", ForeverRecorder.ForeverRunning() ? "Open" : "Not running", ForeverRecorder.ForeverRunning()),
        };
        // The OBS row shows only when saving is on and the game is running, as only then is the
        // recorder expected to hold video.
        if (settings.RecordForever && ForeverRecorder.ForeverRunning())
            rows.Add(("OBS", recorder.Ready ? $"Holding the last {recorder.HeldSeconds / 60} minutes" : (recorder.Problem ?? "Starting…"), recorder.Ready));
        rows.Add(("Logs", settings.ForeverLogsDir ?? "Not found yet", settings.ForeverLogsDir != null));

        string html = string.Join("", rows.Select(r =>
            $"<tr><td>{H(r.Item)}</td><td class=\"{(r.Ok ? "ok" : "no")}\">{H(r.Status)}</td></tr>"));
        string note = fights.Count == 0
            ? "No fights saved yet."
            : $"{fights.Count} fight{(fights.Count == 1 ? "" : "s")} saved, the last {FoughtAt(fights.First()).ToString("ddd d MMM, HH:mm", CultureInfo.InvariantCulture)}. Pick one on the left.";

        return Wrap("WoW Forever", "Your PvP fights", $@"<p class=""muted"">{H(note)}</p>
<table>{html}</table>
{(settings.RecordForever ? "" : @"<p><a class=""btn gold"" href=""mc-app://settings"">Open Settings</a></p>")}
<h2>How it works</h2>
<p>While Forever is open, OBS keeps the last few minutes of video. When a fight against another player ends, the app keeps a minute before your first hit through to a few seconds after the last one, and saves it here. Duels and world PvP both count; fights with mobs don't.</p>
<p>WoW only writes a fight to its log once you leave combat, so a clip appears about half a minute after the fight ends.</p>");
    }

    /// <summary>Every fight you had with one character.</summary>
    public static string Opponent(string name, IReadOnlyList<VideoEntry> fights)
    {
        // A kill counts once per fight in which this name is among those killed, however the fight
        // went otherwise.
        int kills = fights.Count(v => v.Fight!.Killed.Contains(name));
        int deaths = fights.Count(v => v.Fight!.YouDied);
        string rows = FightList(fights, withZone: true);
        string note = $"{fights.Count} fight{(fights.Count == 1 ? "" : "s")} · you killed them {kills} time{(kills == 1 ? "" : "s")} · you died {deaths} time{(deaths == 1 ? "" : "s")}";

        return Wrap("WoW Forever · player", FightFinder.Fight.Short(name),
            $@"<p class=""muted"">{H(note)}</p>
<div class=""list"">{rows}</div>");
    }

    /// <summary>A list of fights, each a link to its clip.</summary>
    private static string FightList(IEnumerable<VideoEntry> fights, bool withZone) =>
        string.Join("", fights.Select(v =>
        {
            var f = v.Fight!;
            var bits = new List<string>
            {
                FoughtAt(v).ToString(withZone ? "ddd d MMM, HH:mm" : "HH:mm:ss", CultureInfo.InvariantCulture),
            };
            if (v.Length is { } length) bits.Add(VideoLibrary.Duration(length));
            if (withZone && !string.IsNullOrEmpty(f.Zone)) bits.Add(f.Zone);
            string outcome = f.Outcome is { } o
                ? $@"<span class=""badge {(o.Reaction > 0 ? "won" : o.Reaction < 0 ? "lost" : "")}"">{H(o.Phrase)}</span>" : "";
            // A renamed fight keeps its original title among the details.
            if (v.Custom != null) bits.Insert(0, f.Title);
            string star = v.Starred ? @"<span class=""star"" title=""Starred"">★</span>" : "";
            return $@"<a class=""row"" href=""mc-app://video/{VideoLibrary.Url(v.Name)}""><span>{star}<b>{H(v.Custom ?? f.Title)}</b><br><span class=""muted"">{H(string.Join(" · ", bits))}</span></span>{outcome}</a>";
        }));

    /// <summary>The video entries that are Forever fights, sorted into games, newest first: a game's folder holds one game, and loose fights join the loose game before them when <see cref="SameGame"/> says so.</summary>
    public static List<List<VideoEntry>> Groups(IEnumerable<VideoEntry> fights)
    {
        var games = new List<List<VideoEntry>>();
        var inGame = new Dictionary<string, List<VideoEntry>>(StringComparer.OrdinalIgnoreCase);
        // Entries without a fight are dropped, and the rest are sorted by when they were fought so
        // folder order never decides grouping.
        foreach (var v in fights.Where(v => v.Fight is not null).OrderBy(FoughtAt))
        {
            string dir = Path.GetDirectoryName(v.Name)!;
            if (!string.IsNullOrEmpty(dir))
            {
                if (inGame.TryGetValue(dir, out var g)) g.Add(v);
                else games.Add(inGame[dir] = [v]);
                continue;
            }
            // A loose fight only joins the newest game when that game is itself loose; a game
            // folder never takes in loose fights.
            var last = games.Count > 0 && string.IsNullOrEmpty(Path.GetDirectoryName(games[^1][0].Name)) ? games[^1] : null;
            var previous = last?[^1].Fight;
            var next = v.Fight!;
            // Each loose fight is compared with the last fight added, not the game's first, so a
            // chain of fights each within ten minutes of the next stays one game however long it
            // runs.
            if (previous is not null && SameGame(previous.Zone, previous.Entered, previous.Last, next.Zone, next.Entered, next.First)) last!.Add(v);
            else games.Add([v]);
        }
        // Groups are built oldest first so each fight meets the one before it, then reversed to
        // show newest first.
        games.Reverse();
        return games;
    }

    /// <summary>Whether the next fight belongs to the same game as the one before it.</summary>
    /// <remarks>
    /// Only fights in the same named zone can. When both know when their instance was entered, those times
    /// must match; otherwise the fights must be no more than <see cref="GroupGap"/> apart.
    /// </remarks>
    public static bool SameGame(string zone, DateTime? entered, DateTime last, string nextZone, DateTime? nextEntered, DateTime nextFirst)
    {
        // An empty zone never matches, so unnamed fights each start their own game.
        if (!string.IsNullOrEmpty(nextZone) && zone == nextZone)
        {
            // When both entry times are known they alone decide, however far apart the fights are.
            if (entered is { } first && nextEntered is { } second) return first == second;
            // For example a fight ending at 14:00 and the next starting at 14:10 share a game; at
            // 14:11 they do not.
            return nextFirst - last <= GroupGap;
        }
        return false;
    }

    /// <summary>The folder a game's fights are saved under, one per game: when it began (to the minute), then where.</summary>
    public static string FolderName(DateTime first, string zone)
    {
        // Characters not allowed in file names become hyphens, and an empty zone is written as
        // Fights.
        string where = string.Concat((zone is { Length: > 0 } ? zone : "Fights").Select(c =>
            Path.GetInvalidFileNameChars().Contains(c) ? '-' : c)).Trim();
        // The time is to the minute, so two games begun in the same minute in the same zone share
        // a folder.
        return $"Forever {first:yyyy-MM-dd HH-mm} {where}";
    }

    /// <summary>The kills and deaths one game tallies to.</summary>
    public static (int Kills, int Deaths) Tally(IEnumerable<VideoEntry> fights) =>
        (fights.Sum(v => v.Fight!.Killed.Count), fights.Count(v => v.Fight!.YouDied));

    /// <summary>Every fight from one game, in one list, each linked to its own clip.</summary>
    public static string Group(IReadOnlyList<VideoEntry> fights)
    {
        // The list must hold at least one fight; the zone and start come from the first and the
        // end from the last, so the list is expected in fought order.
        var firstFight = fights[0];
        string zone = firstFight.Fight!.Zone;
        if (string.IsNullOrEmpty(zone)) zone = "Fights";
        var (kills, deaths) = Tally(fights);
        var first = FoughtAt(firstFight);
        // The end is shown as a clock time only, so a game running past midnight shows an end
        // earlier than its start.
        var last = fights[^1].Fight!.Last;

        string summary = $@"{first.ToString("ddd d MMM, HH:mm", CultureInfo.InvariantCulture)} to {last.ToString("HH:mm", CultureInfo.InvariantCulture)} · {fights.Count} fights · {kills} kill{(kills == 1 ? "" : "s")} · died {deaths} time{(deaths == 1 ? "" : "s")}";

        return Wrap("WoW Forever · one game", zone, $@"<p class=""muted"">{H(summary)}</p>
<div class=""list"">{FightList(fights, withZone: false)}</div>");
    }

    /// <summary>When a Forever fight happened: its first hit, else the video's start.</summary>
    public static DateTime FoughtAt(VideoEntry v) => v.Fight?.First ?? v.Started;

    /// <summary>
    /// Every piece of text from names, zones or settings goes through this before entering the
    /// page.
    /// </summary>
    internal static string H(string s) => WebUtility.HtmlEncode(s);

    /// <summary>The dark page template.</summary>
    internal static string Wrap(string eyebrow, string title, string body) => $@"<!doctype html><html><head><meta charset=""utf-8""><style>
html,body{{margin:0;background:#121212;color:#fff;font-family:'Segoe UI',Arial,sans-serif}}
.wrap{{padding:24px 28px;max-width:860px}}
.eyebrow{{color:#C8952C;font-size:12px;font-weight:700;letter-spacing:.08em;text-transform:uppercase}}
h1{{font-size:26px;font-weight:800;letter-spacing:-.02em;margin:6px 0 4px}}
h2{{font-size:16px;font-weight:700;margin:28px 0 6px}}
p{{font-size:14px;line-height:1.55;color:#E6E6E6;margin:8px 0}}
.muted{{color:#B3B3B3;font-size:13.5px}}
table{{border-collapse:collapse;margin-top:12px;font-size:14px}}
td{{padding:7px 18px 7px 0;vertical-align:top}}
td:first-child{{color:#B3B3B3;white-space:nowrap}}
td.ok{{color:#86EFAC}}td.no{{color:#FCA5A5}}
.btn{{display:inline-block;border-radius:999px;padding:8px 14px;font-weight:700;font-size:13px;background:#2A2A2A;color:#fff;text-decoration:none}}
.btn.gold{{background:#C8952C;color:#000}}.btn.gold:hover{{background:#E8B84B}}
.list{{margin-top:14px;display:flex;flex-direction:column;gap:6px}}
.row{{display:flex;justify-content:space-between;align-items:center;gap:12px;padding:10px 14px;background:#181818;border-radius:8px;color:#fff;text-decoration:none;font-size:14px;line-height:1.45}}
.row:hover{{background:#242424}}
.badge{{border-radius:999px;padding:3px 10px;font-size:12px;font-weight:700;background:#2A2A2A;color:#B3B3B3;white-space:nowrap}}
.badge.won{{background:#163420;color:#86EFAC}}.badge.lost{{background:#3E181A;color:#FCA5A5}}
.star{{color:#C8952C;margin-right:6px}}
</style></head><body><div class=""wrap"">
<div class=""eyebrow"">{H(eyebrow)}</div>
<h1>{H(title)}</h1>
{body}
</div></body></html>";
}
