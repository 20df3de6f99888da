/*
 * Rebuilds the state of the current arena visit from combat-log text lines and turns it into JSON
 * for a dashboard feed. OnLine parses each line and moves State from idle to prep on entering an
 * arena, to live at each match start and to ended at match end or on leaving. Along the way it
 * collects combatants, resolves their names and finds the logging player. All fields are guarded
 * by one lock, and Version rises on each change. Snapshot reads the same state to build the
 * payload, and RoundStarted fires once per match start.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlveVex.Desktop;

/// <summary>
/// Reassembles one current arena from combat-log lines, for the dashboard's feed.
/// </summary>
public sealed class LiveGame
{
	/// <summary>
	/// Maps spec IDs, as the text of COMBATANT_INFO field 24, to display names; SpecName turns any
	/// other ID into "Spec " plus the ID.
	/// </summary>
	static readonly Dictionary<string, string> Specs = new()
	{
		["250"] = "Blood Death Knight", ["251"] = "Frost Death Knight", ["252"] = "Unholy Death Knight",
		["577"] = "Havoc Demon Hunter", ["581"] = "Vengeance Demon Hunter", ["1480"] = "Devourer Demon Hunter",
		["102"] = "Balance Druid", ["103"] = "Feral Druid", ["104"] = "Guardian Druid", ["105"] = "Restoration Druid",
		["1467"] = "Devastation Evoker", ["1468"] = "Preservation Evoker", ["1473"] = "Augmentation Evoker",
		["253"] = "Beast Mastery Hunter", ["254"] = "Marksmanship Hunter", ["255"] = "Survival Hunter",
		["62"] = "Arcane Mage", ["63"] = "Fire Mage", ["64"] = "Frost Mage",
		["268"] = "Brewmaster Monk", ["269"] = "Windwalker Monk", ["270"] = "Mistweaver Monk",
		["65"] = "Holy Paladin", ["66"] = "Protection Paladin", ["70"] = "Retribution Paladin",
		["256"] = "Discipline Priest", ["257"] = "Holy Priest", ["258"] = "Shadow Priest",
		["259"] = "Assassination Rogue", ["260"] = "Outlaw Rogue", ["261"] = "Subtlety Rogue",
		["262"] = "Elemental Shaman", ["263"] = "Enhancement Shaman", ["264"] = "Restoration Shaman",
		["265"] = "Affliction Warlock", ["266"] = "Demonology Warlock", ["267"] = "Destruction Warlock",
		["71"] = "Arms Warrior", ["72"] = "Fury Warrior", ["73"] = "Protection Warrior",
	};

	/// <summary>
	/// Matched by suffix in order, so "Demon Hunter" must stay before "Hunter", or Havoc and
	/// Vengeance would get the Hunter color.
	/// </summary>
	static readonly (string Class, string Color)[] Colors =
	{
		("Death Knight", "#C41F3B"), ("Demon Hunter", "#A330C9"), ("Warrior", "#C79C6E"),
		("Paladin", "#F58CBA"), ("Hunter", "#ABD473"), ("Rogue", "#FFF569"),
		("Priest", "#FFFFFF"), ("Shaman", "#0070DE"), ("Mage", "#69CCF0"),
		("Warlock", "#9482C9"), ("Monk", "#00FF96"), ("Druid", "#FF7D0A"), ("Evoker", "#33937F"),
	};

	/// <summary>
	/// One combatant of the current round; the list is cleared on each match start and new visit.
	/// </summary>
	public sealed class Player
	{
		public string Guid = "", Team = "", Spec = "";
		// Name exactly as the log writes it, realm included; it's never split or trimmed.
		// Short is a realm-less name seen before the full one arrives.
		public string? Name, Short;
	}

	/// <summary>
	/// Every read and write of the mutable state below goes through this lock, from OnLine,
	/// Snapshot, Names, Active and OnGrew.
	/// </summary>
	readonly object _gate = new();
	readonly List<Player> _players = new();
	/// <summary>
	/// Count of players still lacking a full name; once it is zero and Logger is known, ordinary
	/// event lines are skipped without splitting.
	/// </summary>
	int _unnamed;

	public int Round { get; private set; }
	public string State { get; private set; } = "idle";   // idle -> prep -> live -> ended
	public string Zone { get; private set; } = "";
	public string Bracket { get; private set; } = "";
	public DateTime? RoundStart { get; private set; }
	/// <summary>
	/// Log time of entering the arena; with prep state it decides whether a quick second zone
	/// change is the same visit.
	/// </summary>
	public DateTime? Visit { get; private set; }
	public string? Logger { get; private set; }
	public DateTime LastGrowthUtc { get; private set; }
	public DateTime? EndedAtUtc { get; private set; }
	/// <summary>Bumped on every change so the feed can send without waiting for the next round.</summary>
	public int Version { get; private set; }
	/// <summary>
	/// Raised with the visit time and the round start time, after the lock is released, so handlers
	/// never run while holding _gate.
	/// </summary>
	public event Action<DateTime?, DateTime>? RoundStarted;

	/// <summary>
	/// In prep or live, active only while the log grew within 20 minutes and Syncer.WowRunning() is
	/// true; after an end, active for one minute.
	/// </summary>
	public bool Active { get { lock (_gate) { var now = DateTime.UtcNow; return State is "prep" or "live" ? now - LastGrowthUtc < TimeSpan.FromMinutes(20) && Syncer.WowRunning() : State == "ended" && EndedAtUtc is { } ended && now - ended < TimeSpan.FromMinutes(1); } } }

	public void OnGrew()
	{
		lock (_gate) { LastGrowthUtc = DateTime.UtcNow; }
	}

	public void OnLine(string line)
	{
		// Timestamp and event are separated by two spaces; lines without that gap are ignored.
		int sep = line.IndexOf("  ", StringComparison.Ordinal);
		if (sep < 0) return;
		var rest = line[(sep + 2)..];
		DateTime? rs = null, visit = null;

		lock (_gate)
		{
			if (rest.StartsWith("ZONE_CHANGE,", StringComparison.Ordinal))
			{
				var at = GameTrigger.LineTime(line);
				var zone = GameTrigger.ZoneOf(line);
				int firstQuote = rest.IndexOf('"'), lastQuote = rest.LastIndexOf('"');
				// The zone name is the text between the first and last quote; with fewer than two
				// quotes it is empty.
				var name = lastQuote > firstQuote ? rest[(firstQuote + 1)..lastQuote] : "";
				if (zone is { } z && GameTrigger.IsArena(z) && at is { } t)
				{
					// stepping back into the same arena within seconds keeps the current visit
					if (State == "prep" && Visit is { } v && t - v < TimeSpan.FromSeconds(10))
						Zone = name;
					else NewVisit(name, t);
				}
				else if (State is "prep" or "live")
				{
					State = "ended";
					EndedAtUtc = DateTime.UtcNow;
				}
				Version++;
				return;
			}

			if (rest.StartsWith("ARENA_MATCH_START,", StringComparison.Ordinal))
			{
				// A start line whose time cannot be read is dropped entirely, with no state
				// change.
				if (GameTrigger.LineTime(line) is not { } at) return;
				// a start line with no zone change before it (enter-world straight into a match)
				if (Visit is null || State is "idle" or "ended") NewVisit(Zone, at);
				State = "live";
				// Every "Rated " is removed from the bracket text; Snapshot's shuffle flag reads
				// the result.
				Bracket = GameTrigger.BracketOf(line).Replace("Rated ", "");
				// Each start line counts as a new round within the visit, and the roster is
				// cleared so the following COMBATANT_INFO lines refill it.
				Round++;
				RoundStart = at;
				_players.Clear(); _unnamed = 0;
				Version++;
				rs = at; visit = Visit;
			}

			else if (rest.StartsWith("COMBATANT_INFO,", StringComparison.Ordinal))
			{
				// Field 1 is the GUID, field 2 the team, field 24 the spec ID.
				var f = rest.Split(',');
				// The spec is field 24, so shorter lines are ignored. A repeat GUID in the same
				// round is added only once.
				if (f.Length > 24 && !_players.Any(p => p.Guid == f[1]))
				{
					_players.Add(new() { Guid = f[1], Team = f[2], Spec = f[24] });
					_unnamed++;
					Version++;
				}
			}

			else if (rest.StartsWith("ARENA_MATCH_END,", StringComparison.Ordinal))
			{
				State = "ended";
				EndedAtUtc = DateTime.UtcNow;
				Version++;
			}

			else if (Logger is not null && _unnamed <= 0)
				return;

			else
			{
				// The split is capped at 9, so the tail stays in one field; at least 8 fields are
				// needed because index 7, the flags after the second GUID at 5, is read.
				var fields = rest.Split(',', 9);
				if (fields.Length < 8) return;
				foreach (int i in new[] { 1, 5 })
				{
					var guid = fields[i];
					if (!guid.StartsWith("Player-", StringComparison.Ordinal)) continue;
					var p = _players.FirstOrDefault(x => x.Guid == guid);
					// A name containing '-' is taken as final; a dash-less one only fills Short,
					// and a later full name still resolves the player.
					if (p is not null && p.Name is null)
					{
						var raw = fields[i + 1].Trim('"');
						if (raw.Contains('-'))
						{
							p.Name = raw;
							_unnamed--;
							Version++;
						}
						else if (p.Short is null)
						{
							p.Short = raw;
							Version++;
						}
					}
					// The first player GUID whose hex flags have low four bits equal to 1 becomes
					// Logger, and it is never reassigned within the object's life.
					if (Logger is null && fields[i + 2].StartsWith("0x", StringComparison.Ordinal)
						&& int.TryParse(fields[i + 2].AsSpan(2), System.Globalization.NumberStyles.HexNumber,
							System.Globalization.CultureInfo.InvariantCulture, out var flags)
						&& (flags & 0xF) == 0x1)
					{
						Logger = guid;
						Version++;
					}
				}
			}
		}

		if (rs is { } r) RoundStarted?.Invoke(visit, r);
	}

	/// <summary>
	/// Resets per-visit state; it does not bump Version, since both callers do. Round restarts at
	/// 0, so the next start line makes it 1.
	/// </summary>
	void NewVisit(string zone, DateTime at)
	{
		State = "prep";
		Zone = zone;
		Bracket = "";
		Round = 0;
		RoundStart = null;
		Visit = at;
		_players.Clear();
		_unnamed = 0;
		EndedAtUtc = null;
	}

	/// <summary>Resolved names only.</summary>
	public List<string> Names()
	{
		// Returns a new list, so callers can use it outside the lock.
		lock (_gate) return _players.Where(p => p.Name is not null).Select(p => p.Name!).ToList();
	}

	/// <summary>
	/// experience is keyed by full realm-qualified names; players without one get no experience
	/// fields.
	/// </summary>
	public JsonObject Snapshot(IReadOnlyDictionary<string, JsonElement> experience)
	{
		lock (_gate)
		{
			var mine = Logger is null ? null : _players.FirstOrDefault(p => p.Guid == Logger)?.Team;
			var players = new JsonArray();
			// OrderBy is stable, so the logger's team comes first and arrival order is kept within
			// each side; with no Logger the order is unchanged.
			foreach (var p in _players.OrderBy(p => mine is not null && p.Team == mine ? 0 : 1))
			{
				var spec = SpecName(p.Spec);
				var o = new JsonObject
				{
					["name"] = p.Name?.Split('-')[0] ?? p.Short ?? "…",
					["full"] = p.Name,
					["spec"] = spec,
					["color"] = ClassColor(spec),
					["side"] = mine is null ? "" : p.Team == mine ? "us" : "them",
					["you"] = p.Guid == Logger,
				};
				if (p.Name is not null && experience.TryGetValue(p.Name, out var x))
				{
					o["found"] = x.TryGetProperty("found", out var f) && f.ValueKind == JsonValueKind.True;
					if (x.TryGetProperty("gladSeasons", out var gs) && gs.ValueKind == JsonValueKind.Number) o["glad"] = gs.GetInt32();
					if (x.TryGetProperty("exp3v3", out var bt) && bt.ValueKind == JsonValueKind.Number) o["best"] = bt.GetInt32();
				}
				players.Add(o);
			}
			// sinceGates is local now minus RoundStart in seconds, clamped at zero, and null
			// before any match start.
			return new()
			{
				["state"] = State,
				["zone"] = Zone,
				["bracket"] = Bracket,
				["round"] = Round,
				["shuffle"] = Bracket.Contains("Shuffle"),
				["sinceGates"] = RoundStart is { } rs ? Math.Max(0, (DateTime.Now - rs).TotalSeconds) : null,
				["players"] = players,
			};
		}
	}

	public static string SpecName(string id) => Specs.TryGetValue(id, out var n) ? n : "Spec " + id;
	// unknown specs fall back to a neutral grey
	static string ClassColor(string spec) => Colors.FirstOrDefault(c => spec.EndsWith(c.Class, StringComparison.Ordinal)).Color ?? "#B3B3B3";
}
