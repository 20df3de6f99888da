using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NAudio.Wave;

namespace AlveVex.Desktop;

/// <summary>
/// The command-line switches Program.cs hands over: each runs the app's own classes on what it is given and
/// prints what they give. Exit 0 when it worked, 1 when it reports a failure (the reason on standard error).
/// </summary>
internal static class Diagnostics
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static void Say(string line) => Console.WriteLine(line);

    static int Fail(string why)
    {
        Console.Error.WriteLine(why);
        return 1;
    }

    /// <summary>Runs one command; an exception it did not expect is reported, not thrown.</summary>
    static int Guard(Func<Task<int>> run)
    {
        try { return run().GetAwaiter().GetResult(); }
        catch (Exception e) { return Fail("Failed: " + e.Message); }
    }

    static string Clock(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    /// <summary>The timed lines of a log, as the recorders read them.</summary>
    static IEnumerable<(string Line, DateTime Time)> TimedLines(string log) =>
        File.ReadLines(log).Select(l => l.TrimEnd('\r'))
            .Select(l => (Line: l, Time: GameTrigger.LineTime(l)))
            .Where(x => x.Time is not null).Select(x => (x.Line, x.Time!.Value));

    // ---------- combat logs ----------

    /// <summary>GameTrigger over a whole log, with the log's own clock as the time: the games it would record.</summary>
    public static int CheckLog(string log)
    {
        if (!File.Exists(log)) return Fail("No such log: " + log);
        var trigger = new GameTrigger();
        int games = 0;
        DateTime last = default, started = default;
        void Finish(GameTrigger.Act act, string reason, DateTime at)
        {
            // A stop after the end of a game falls when it was due, not at the line that found it due.
            if (trigger.StopAt is { } due && due < at) at = due;
            if (act == GameTrigger.Act.Discard)
                Say($"Discarded a recording from {Clock(started)}: {reason}.");
            else
                Say($"Game {++games}: {trigger.Bracket}, {trigger.Rounds.Count} round(s) at "
                    + string.Join(", ", trigger.Rounds.Select(r => r.ToString("HH:mm:ss", Inv)))
                    + $"; recorded {Clock(started)} to {Clock(at)} (stopped: {reason}).");
            trigger.Reset();
        }
        void Tick(DateTime at)
        {
            var (tick, why) = trigger.OnTick(at, wowRunning: true);
            if (tick is GameTrigger.Act.Stop or GameTrigger.Act.Discard) Finish(tick, why, at);
        }
        foreach (var (line, time) in TimedLines(log))
        {
            // The recorder's timer ticks every second, also while nothing is written: those ticks, and one at
            // the line's time, run before the line, so a stop that fell due in the quiet is taken then.
            for (var t = last.AddSeconds(1); trigger.Recording && t < time; t = t.AddSeconds(1)) Tick(t);
            Tick(time);
            last = time;
            var act = GameTrigger.Act.None;
            switch (GameTrigger.Classify(line))
            {
                case GameTrigger.LineKind.Arriving: act = trigger.OnArriving(time); break;
                case GameTrigger.LineKind.Start:
                    var bracket = GameTrigger.BracketOf(line);
                    if (trigger.EndsUnfinishedGame(bracket)) Finish(GameTrigger.Act.Stop, "the next game started", time);
                    act = trigger.OnMatchStart(time, time, bracket);
                    break;
                case GameTrigger.LineKind.End: trigger.OnMatchEnd(time); break;
                default: trigger.OnActivity(time); break;
            }
            if (act == GameTrigger.Act.Start) started = time;
            Tick(time);
        }
        if (trigger.Recording)
        {
            // A stop still due is taken at its time; otherwise the log simply ends here.
            var at = trigger.StopAt is { } stop && stop > last ? stop : last;
            var (tick, why) = trigger.OnTick(at, wowRunning: false);
            Finish(tick, trigger.StopAt is null ? "the log ends" : why, at);
        }
        Say($"{games} game(s) in {Path.GetFileName(log)}.");
        return 0;
    }

    /// <summary>FightFinder over a whole log: the Forever fights it would save, with their titles.</summary>
    public static int CheckForever(string log)
    {
        if (!File.Exists(log)) return Fail("No such log: " + log);
        var finder = new FightFinder();
        var fights = new List<FightFinder.Fight>();
        DateTime last = default;
        foreach (var (line, time) in TimedLines(log))
        {
            last = time;
            if (finder.Feed(line) is { } f) fights.Add(f);
        }
        if (finder.Due(last + FightFinder.Gap + TimeSpan.FromSeconds(1)) is { } open) fights.Add(open);
        foreach (var f in fights)
            Say($"{Clock(f.First)} to {f.Last.ToString("HH:mm:ss", Inv)} {f.Title()} · {f.Lines} line(s)"
                + (f.Zone is null ? "" : " · " + f.Zone) + (f.Entered is { } e ? " · entered " + e.ToString("HH:mm:ss", Inv) : ""));
        Say($"{fights.Count} fight(s) in {Path.GetFileName(log)}.");
        return 0;
    }

    /// <summary>LiveGame over a log, then over what is added to it for <paramref name="seconds"/>: its snapshot whenever it changes.</summary>
    public static int CheckLive(string log, int seconds) => Guard(async () =>
    {
        if (!File.Exists(log)) return Fail("No such log: " + log);
        var live = new LiveGame();
        live.RoundStarted += (visit, start) => Say($"Round started {Clock(start)} (visit {(visit is { } v ? Clock(v) : "none")}).");
        var empty = new Dictionary<string, JsonElement>();
        long offset = 0;
        var carry = "";
        int shown = -1;
        var until = DateTime.UtcNow.AddSeconds(Math.Max(0, seconds));
        do
        {
            using (var s = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (s.Length < offset) { offset = 0; carry = ""; }
                if (s.Length > offset)
                {
                    s.Seek(offset, SeekOrigin.Begin);
                    var buf = new byte[s.Length - offset];
                    offset += s.Read(buf, 0, buf.Length);
                    live.OnGrew();
                    var lines = (carry + Encoding.UTF8.GetString(buf)).Split('\n');
                    carry = lines[^1];
                    foreach (var line in lines.Take(lines.Length - 1)) live.OnLine(line.TrimEnd('\r'));
                }
            }
            if (live.Version != shown)
            {
                shown = live.Version;
                Say(live.Snapshot(empty).ToJsonString());
            }
            if (DateTime.UtcNow < until) await Task.Delay(500);
        } while (DateTime.UtcNow < until);
        return 0;
    });

    // ---------- Forever files ----------

    /// <summary>The Forever fights under a videos folder, sorted into games as the pages show them.</summary>
    public static int FightGroups(string dir)
    {
        if (!Directory.Exists(dir)) return Fail("No such folder: " + dir);
        var groups = ForeverPages.Groups(VideoLibrary.Load(dir));
        foreach (var game in groups)
        {
            var (kills, deaths) = ForeverPages.Tally(game);
            Say($"{ForeverPages.FolderName(game[0].Fight!.First, game[0].Fight!.Zone ?? "")}: {game.Count} fight(s), {kills} kill(s), died {deaths} time(s)");
            foreach (var v in game) Say($"  {v.Name}: {v.Custom ?? v.Fight!.Title}");
        }
        Say($"{groups.Count} game(s).");
        return 0;
    }

    /// <summary>ForeverRecorder's sweep: loose Forever clips into a folder for their game.</summary>
    public static int FileForever(string dir)
    {
        if (!Directory.Exists(dir)) return Fail("No such folder: " + dir);
        var moved = ForeverRecorder.FileIntoFolders(dir, Say);
        Say($"{moved} clip(s) moved.");
        return 0;
    }

    /// <summary>ForeverLogKeeper on the three folders it works with.</summary>
    public static int KeepForeverLogs(string logs, string videos, string archive)
    {
        if (!Directory.Exists(logs)) return Fail("No such logs folder: " + logs);
        var (slices, moved) = ForeverLogKeeper.Run(logs, videos, archive, Say);
        Say($"{slices} game folder(s) given their log lines, {moved} log(s) moved to {archive}.");
        return 0;
    }

    // ---------- auction data ----------

    /// <summary>The observer addon's saved data: the given file, or the one found beside Forever's logs.</summary>
    public static int CheckObserver(string? file)
    {
        var settings = AppSettings.Load();
        file ??= ObserverData.FindFile(settings.ForeverLogsDir ?? AppSettings.DetectForeverLogs(settings.WowLogsDir));
        if (file is null || !File.Exists(file)) return Fail("No observer data found" + (file is null ? "." : ": " + file));
        if (ObserverData.Load(file) is not { } data) return Fail("No AlveVexObserverDB in " + file);
        Say($"{file}, saved {Clock(data.Saved)}; looks count after {data.MinDwell.ToString(Inv)}s.");
        foreach (var kind in data.Subjects.GroupBy(s => s.Kind))
            Say($"{kind.Count()} {kind.Key}(s) looked at.");
        foreach (var s in data.Subjects.OrderByDescending(s => s.Looks).Take(10))
            Say($"  {s.Key} {s.Name}: {s.Looks} look(s), {s.Seconds.ToString("F0", Inv)}s"
                + (ObserverData.FirstPricedLook(s) is { Price: { } p } ? $", first priced at {ObserverPages.Money(p)}" : "")
                + (s.ItemId is int id && data.Latest(id) is { } now ? $", now {ObserverPages.Money(now.Min)} ({now.Source})" : ""));
        Say($"Prices for {data.Prices.Count} item(s), {data.Prices.Sum(p => p.Value.Count)} reading(s).");
        foreach (var (name, scan) in new[] { ("Last scan", data.LastScan), ("Scan before", data.PrevScan) })
            if (scan is not null) Say($"{name}: {Clock(scan.At)}, {scan.Auctions:N0} auctions, {scan.Prices.Count:N0} items.");
        return 0;
    }

    /// <summary>AlveVexObserverDB from a SavedVariables file, or why not.</summary>
    static Dictionary<object, object>? ObserverDb(string file, out string? why)
    {
        why = null;
        if (!File.Exists(file)) { why = "No such file: " + file; return null; }
        if (SavedVariables.Read(file).GetValueOrDefault("AlveVexObserverDB") is Dictionary<object, object> db) return db;
        why = "No AlveVexObserverDB in " + file;
        return null;
    }

    /// <summary>MarketShare.ItemsJson over the file's item sweep: the bodies sent to the site, one a line.</summary>
    public static int GearJson(string[] args)
    {
        if (ObserverDb(args[1], out var why) is not { } db) return Fail(why!);
        if (db.GetValueOrDefault("items") is not Dictionary<object, object> sweep || sweep.GetValueOrDefault("build") is not string build)
            return Fail("No item sweep (items with a build) in " + args[1]);
        var bodies = MarketShare.ItemsJson(sweep, build);
        File.WriteAllLines(args[2], bodies);
        Say($"{(sweep.GetValueOrDefault("got") as Dictionary<object, object>)?.Count ?? 0} item(s) of build {build} in {bodies.Count} body(ies), written to {args[2]}.");
        return 0;
    }

    /// <summary>MarketShare.ScanJson over the file's newest scan, for the auction house named (the realm, when not given, is the
    /// scan's own): what would be shared.</summary>
    public static int ScanJsonOffline(string[] args)
    {
        if (ObserverDb(args[1], out var why) is not { } db) return Fail(why!);
        if (MarketShare.Scans(db).LastOrDefault() is not { } scan) return Fail("No auction house scan in " + args[1]);
        var realm = args.Length > 4 ? args[4] : scan.GetValueOrDefault("realm") as string ?? "";
        var (json, count) = MarketShare.ScanJson(scan, args[2], realm, args[3], MarketShare.AsLong(scan.GetValueOrDefault("t")) ?? 0);
        Say(json);
        Console.Error.WriteLine($"{count} item(s).");
        return 0;
    }

    /// <summary>Shares the file's newest scan with the site, then MarketShare fetches the auction house's shared prices into
    /// the addon's Market.lua (without the addon, into a passing folder, and prints them).</summary>
    public static int ShareMarket(string[] args) => Guard(async () =>
    {
        var (file, region, realm, faction) = (args[1], args[2], args[3], args[4]);
        if (ObserverDb(file, out var why) is not { } db) return Fail(why!);
        var settings = AppSettings.Load();
        if (string.IsNullOrEmpty(settings.Key)) return Fail("No account key in the settings: nothing can be shared.");
        using var ct = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        if (MarketShare.Scans(db).LastOrDefault() is { } scan)
        {
            using var api = new ApiClient(settings.ServerUrl, settings.Key);
            var (json, count) = MarketShare.ScanJson(scan, region, realm, faction, MarketShare.AsLong(scan.GetValueOrDefault("t")) ?? 0);
            var (outcome, reason) = await api.ShareScanAsync(json, ct.Token);
            Say($"Scan of {count} item(s): {outcome}{(reason is null ? "" : " (" + reason + ")")}.");
            if (outcome is not ("stored" or "duplicate")) return 1;
        }
        else Say("No scan in the file to share.");
        // The addon is found from the game's Logs folder, beside the saved data (<game>/WTF/Account/<name>/SavedVariables), as the app finds it.
        var logs = Path.Combine(Path.GetFullPath(Path.Combine(file, "..", "..", "..", "..", "..")), "Logs");
        var passing = MarketShare.AddonFolder(logs) is null ? Path.Combine(Path.GetTempPath(), "alvevex-market-" + Guid.NewGuid().ToString("N")) : null;
        if (passing is not null)
        {
            Directory.CreateDirectory(Path.Combine(passing, "Interface", "AddOns", "AlveVexObserver"));
            logs = Path.Combine(passing, "Logs");
        }
        try
        {
            var state = new MarketShare.State { Region = region, Realm = realm, Faction = faction };
            await new MarketShare(settings, Say) { _historyIds = MarketShare.HistoryIds(db) }.FetchAsync(logs, state, ct.Token);
            if (state.Fetched == default) return Fail("The site has no prices for that auction house.");
            var lua = Path.Combine(MarketShare.AddonFolder(logs)!, "Market.lua");
            Say(passing is null ? "Wrote " + lua : File.ReadAllText(lua));
            return 0;
        }
        finally { if (passing is not null) Directory.Delete(passing, true); }
    });

    // ---------- sync and notes ----------

    /// <summary>One Syncer pass: each log's new bytes to the site (and to MoveTo, when set), notes handed on.</summary>
    public static int SyncOnce(string[] args) => Guard(async () =>
    {
        var settings = AppSettings.Load();
        if (string.IsNullOrEmpty(settings.Key)) return Fail("No account key in the settings: nothing goes to the website.");
        return await PassAsync(settings, localOnly: false);
    });

    /// <summary>One Syncer pass that only copies the logs into the folder given, which becomes MoveTo (each copy goes
    /// on from what the folder's own file holds).</summary>
    public static int LocalSyncOnce(string[] args) => Guard(async () =>
    {
        var settings = AppSettings.Load();
        settings.MoveTo = args[1];
        return await PassAsync(settings, localOnly: true);
    });

    static async Task<int> PassAsync(AppSettings settings, bool localOnly)
    {
        using var ct = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        await new Syncer(settings, Say, null, new NoteBook(settings, Say)).PassAsync(ct.Token, localOnly);
        var dir = settings.WowLogsDir;
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return Fail("No combat log folder: " + (dir ?? "none found"));
        var logs = new DirectoryInfo(dir).GetFiles("WoWCombatLog*.txt");
        if (logs.Length == 0) return Fail("No combat logs in " + dir);
        var behind = 0;
        foreach (var f in logs)
        {
            var p = settings.FileProgress.GetValueOrDefault(f.Name) ?? new FileProgress();
            var done = localOnly ? p.LocalOffset : p.Offset;
            Say($"{f.Name}: {done:N0} of {f.Length:N0} bytes {(localOnly ? "copied to " + settings.MoveTo : "on the website")}.");
            if (done < f.Length) behind++;
        }
        return behind == 0 ? 0 : Fail($"{behind} log(s) not all through yet.");
    }

    /// <summary>The NoteBook: adds the text given as a note, brings over the developer app's notes, lists them all.</summary>
    public static int CheckNotes(string[] args)
    {
        var settings = AppSettings.Load();
        var book = new NoteBook(settings, Say);
        if (args.Length > 1) book.Add("note", string.Join(" ", args.Skip(1)));
        book.ImportDevNotes();
        List<AppNote> notes;
        lock (settings.Gate) notes = settings.Notes.ToList();
        foreach (var n in notes)
            Say($"{n.At} {n.Kind}{(n.Round > 0 ? " round " + n.Round : "")}: {n.Text} [{(n.Sent ? "taken" : n.Refused is { } r ? "refused: " + r : "waiting")}]");
        Say($"{notes.Count} note(s), {notes.Count(n => !n.Sent && n.Refused is null)} to hand on, {book.Waiting(null).Count} for the next game.");
        return 0;
    }

    // ---------- the addons ----------

    /// <summary>
    /// Writes the addons the app carries into the game's Interface/AddOns: AlveVex always, AlveVexObserver with
    /// <paramref name="observer"/>. The folder is a game folder (_retail_, _forever_) or the World of Warcraft folder
    /// holding them, where <paramref name="forever"/> picks _forever_. An addon already there is left as it is unless
    /// <paramref name="replace"/>; Market.lua, which the app writes, is never replaced.
    /// </summary>
    public static int InstallAddon(string wowFolder, bool replace, bool forever, bool observer)
    {
        if (!Directory.Exists(wowFolder)) return Fail("No such WoW folder: " + wowFolder);
        var game = Path.Combine(wowFolder, forever ? "_forever_" : "_retail_");
        if (!Directory.Exists(game)) game = wowFolder;
        var addons = Path.Combine(game, "Interface", "AddOns");
        var asm = typeof(Diagnostics).Assembly;
        try
        {
            foreach (var name in observer ? new[] { "AlveVex", "AlveVexObserver" } : ["AlveVex"])
            {
                var target = Path.Combine(addons, name);
                if (Directory.Exists(target) && !replace)
                {
                    Say($"{name} is already in {addons}; left as it is (--replace writes it again).");
                    continue;
                }
                Directory.CreateDirectory(target);
                var prefix = "addons/" + name + "/";
                foreach (var res in asm.GetManifestResourceNames().Where(r => r.Replace('\\', '/').StartsWith(prefix, StringComparison.Ordinal)))
                {
                    using var reader = new StreamReader(asm.GetManifestResourceStream(res)!);
                    var text = reader.ReadToEnd();
                    // The one line that differs for WoW Forever, where every fight is logged, not only arenas.
                    if (forever) text = text.Replace("local FOREVER = false", "local FOREVER = true");
                    File.WriteAllText(Path.Combine(target, res.Replace('\\', '/')[prefix.Length..]), text, new UTF8Encoding(false));
                }
                // The .toc loads Market.lua; the app fills it once prices are shared.
                if (name == "AlveVexObserver" && !File.Exists(Path.Combine(target, "Market.lua")))
                    File.WriteAllText(Path.Combine(target, "Market.lua"), "-- The AlveVex app writes everyone's auction prices here.\n");
                Say($"Installed {name} in {target}.");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Fail($"Could not write into {addons}: {e.Message}");
        }
        return 0;
    }

    // ---------- OBS ----------

    static async Task<(ObsClient? Obs, CancellationTokenSource Ct)> ConnectAsync(bool open, int seconds = 60)
    {
        var ct = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        var (obs, message) = await ObsSetup.ConnectAsync(open, ct.Token);
        if (obs is null) Console.Error.WriteLine(message);
        else Say(message);
        return (obs, ct);
    }

    static string? Text(JsonElement? reply, string key) =>
        reply is { } r && r.TryGetProperty(key, out var v) ? v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText() : null;

    /// <summary>Connects to OBS (opening it if need be) and says what the app would record with.</summary>
    public static int ObsTest(string[] args) => Guard(async () =>
    {
        var (obs, cts) = await ConnectAsync(open: true);
        using var _ = cts;
        if (obs is null) return 1;
        await using (obs)
        {
            var ct = cts.Token;
            var version = await obs.RequestAsync("GetVersion", null, ct);
            Say($"OBS {Text(version, "obsVersion")}, websocket {Text(version, "obsWebSocketVersion")}.");
            Say($"Records {await ObsSetup.RecordFormatAsync(obs, ct)} into {Text(await obs.TryRequestAsync("GetRecordDirectory", null, ct), "recordDirectory")}"
                + $" ({await ObsSetup.ProfileParameterAsync(obs, "Output", "Mode", ct) ?? "Simple"} output, encoder {await ObsSetup.ProfileParameterAsync(obs, "SimpleOutput", "RecEncoder", ct) ?? "x264"}).");
            Say($"Scene: {Text(await obs.TryRequestAsync("GetCurrentProgramScene", null, ct), "currentProgramSceneName")}.");
            var replay = await obs.TryRequestAsync("GetReplayBufferStatus", null, ct);
            Say(replay is null ? "Replay buffer: off in OBS's profile." : $"Replay buffer running: {Text(replay, "outputActive")}.");
            Say($"Busy recording or streaming: {await ObsCheck.BusyAsync(obs, ct)}.");
        }
        return 0;
    });

    /// <summary>The Settings button's OBS setup and test; OBS is restarted only with <paramref name="restart"/>.</summary>
    public static int ObsCheckRun(bool forever, bool restart) => Guard(async () =>
    {
        using var ct = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        var shown = new HashSet<string>();
        var outcome = await ObsCheck.SetUpAndTestAsync(AppSettings.Load(), forever,
            question => { Say(question + (restart ? " Yes." : " No (add restart to say yes).")); return restart; },
            line => { shown.Add(line); Say(line); }, ct.Token);
        foreach (var line in outcome.Lines.Where(l => !shown.Contains(l))) Say(line);
        return outcome.Ready ? 0 : Fail("OBS is not ready.");
    });

    /// <summary>Recorder's own test: records for the seconds given as a game would be, and says what it kept.</summary>
    public static int CheckRecorder(IEnumerable<string> args) => Guard(async () =>
    {
        if (!int.TryParse(args.First(), out var seconds) || seconds <= 0) return Fail("--check-recorder <seconds>");
        var settings = AppSettings.Load();
        var since = DateTime.Now.AddSeconds(-2);
        using var recorder = new Recorder(settings, Say);
        await recorder.RecordForAsync(TimeSpan.FromSeconds(seconds));
        if (recorder.LastFailure is { } failed) return Fail("Not recorded: " + failed.Why);
        var video = VideoLibrary.Load(Recorder.VideosDir(settings)).FirstOrDefault(v => v.Started >= since && v.Bracket == "Test");
        if (video is null) return Fail("No test video was kept.");
        Say($"Kept {video.Name}: {(video.Length is { } l ? VideoLibrary.Duration(l) : "?")}, {video.Bytes:N0} bytes, the file says {Mp4.Duration(Path.Combine(Recorder.VideosDir(settings), video.Name))?.TotalSeconds.ToString("F1", Inv) ?? "?"}s.");
        return 0;
    });

    /// <summary>ForeverRecorder's own test: the replay buffer for the seconds given, then a made-up fight saved and cut.</summary>
    public static int ReplayTest(string[] args) => Guard(async () =>
    {
        var seconds = args.Length > 1 && int.TryParse(args[1], out var s) && s > 0 ? s : 15;
        var settings = AppSettings.Load();
        var since = DateTime.Now;
        using var recorder = new ForeverRecorder(settings, Say);
        await recorder.TestAsync(TimeSpan.FromSeconds(seconds));
        if (recorder.Problem is { } problem) return Fail(problem);
        var clip = VideoLibrary.Load(Recorder.VideosDir(settings))
            .Where(v => v.IsForever && File.GetLastWriteTime(Path.Combine(Recorder.VideosDir(settings), v.Name)) >= since).FirstOrDefault();
        if (clip is null) return Fail("No clip was saved.");
        Say($"Saved {clip.Name}: {(clip.Length is { } l ? VideoLibrary.Duration(l) : "?")}, {clip.Bytes:N0} bytes.");
        return 0;
    });

    /// <summary>Stops OBS's replay buffer, without opening OBS.</summary>
    public static int ReplayStop() => Guard(async () =>
    {
        var (obs, cts) = await ConnectAsync(open: false);
        using var _ = cts;
        if (obs is null) return 1;
        await using (obs)
        {
            var status = await obs.TryRequestAsync("GetReplayBufferStatus", null, cts.Token);
            if (status is null) Say("The replay buffer is off in OBS's profile.");
            else if (Text(status, "outputActive") != "true") Say("The replay buffer was not running.");
            else
            {
                await obs.RequestAsync("StopReplayBuffer", null, cts.Token);
                Say("Stopped the replay buffer.");
            }
        }
        return 0;
    });

    /// <summary>Switches OBS to the scene the game is captured on, then back.</summary>
    public static int ObsSceneTest(string[] args) => Guard(async () =>
    {
        var settings = AppSettings.Load();
        var (obs, cts) = await ConnectAsync(open: true);
        using var _ = cts;
        if (obs is null) return 1;
        await using (obs)
        {
            var ct = cts.Token;
            async Task<string?> Scene() => Text(await obs.TryRequestAsync("GetCurrentProgramScene", null, ct), "currentProgramSceneName");
            Say($"Scene before: {await Scene()}.");
            var (previous, note) = await ObsSetup.UseWowSceneAsync(obs, settings, ct);
            if (note is not null) Say(note);
            Say($"Scene for the game: {await Scene()}.");
            await ObsSetup.RestoreSceneAsync(obs, previous, settings, ct);
            Say($"Scene after: {await Scene()}.");
        }
        return 0;
    });

    /// <summary>OBS's sound sources: the recording has sound only when one of them is on.</summary>
    public static int ObsAudio() => Guard(async () =>
    {
        var (obs, cts) = await ConnectAsync(open: true);
        using var _ = cts;
        if (obs is null) return 1;
        await using (obs)
        {
            var ct = cts.Token;
            var special = await obs.RequestAsync("GetSpecialInputs", null, ct);
            var heard = 0;
            foreach (var p in special.EnumerateObject())
            {
                if (p.Value.GetString() is not { Length: > 0 } input) { Say($"{p.Name}: none."); continue; }
                var muted = Text(await obs.TryRequestAsync("GetInputMute", new JsonObject { ["inputName"] = input }, ct), "inputMuted") == "true";
                var db = Text(await obs.TryRequestAsync("GetInputVolume", new JsonObject { ["inputName"] = input }, ct), "inputVolumeDb");
                Say($"{p.Name}: {input}, {db ?? "?"} dB{(muted ? ", muted" : "")}.");
                if (!muted && p.Name.StartsWith("desktop", StringComparison.Ordinal)) heard++;
            }
            return heard > 0 ? 0 : Fail("No desktop sound source is on: recordings will have no sound.");
        }
    });

    // ---------- media ----------

    static bool Seconds(string text, out TimeSpan value)
    {
        var ok = double.TryParse(text, NumberStyles.Float, Inv, out var s) && s >= 0;
        value = TimeSpan.FromSeconds(ok ? s : 0);
        return ok;
    }

    /// <summary>ClipCutter on a video: trims seconds off its front and back.</summary>
    public static int Cut(string[] args) => Guard(async () =>
    {
        if (CutArgs(args) is not { } a) return 1;
        var error = await ClipCutter.CutAsync(args[1], args[2], a.FromStart, a.FromEnd, a.Full);
        if (error is not null) return Fail("Not cut: " + error);
        Say($"Cut {VideoLibrary.Duration(a.Full)} to {Mp4.Duration(args[2])?.TotalSeconds.ToString("F2", Inv) ?? "?"}s (expected {(a.Full - a.FromStart - a.FromEnd).TotalSeconds.ToString("F2", Inv)}s): {args[2]}");
        return 0;
    });

    static (TimeSpan FromStart, TimeSpan FromEnd, TimeSpan Full)? CutArgs(string[] args)
    {
        if (!File.Exists(args[1])) { Fail("No such video: " + args[1]); return null; }
        if (!Seconds(args[3], out var fromStart) || !Seconds(args[4], out var fromEnd)) { Fail("Seconds are numbers of 0 or more."); return null; }
        if (Mp4.Duration(args[1]) is not { } full) { Fail("Its length can't be read: " + args[1]); return null; }
        if (fromStart + fromEnd >= full) { Fail($"That leaves nothing of its {full.TotalSeconds.ToString("F1", Inv)}s."); return null; }
        return (fromStart, fromEnd, full);
    }

    /// <summary>A cut as a saved fight gets it, then the check the setup gives a clip: length, picture, sound.</summary>
    public static int ClipTest(string[] args) => Guard(async () =>
    {
        if (CutArgs(args) is not { } a) return 1;
        var error = await ClipCutter.CutAsync(args[1], args[2], a.FromStart, a.FromEnd, a.Full);
        if (error is not null) return Fail("Not cut: " + error);
        var expected = a.Full - a.FromStart - a.FromEnd;
        var check = ObsCheck.CheckVideo(args[2], expected - TimeSpan.FromSeconds(1), wantPicture: false);
        Say($"Cut clip: {check.Summary}; expected {expected.TotalSeconds.ToString("F1", Inv)}s.");
        if (check.Problem is { } problem) return Fail(problem);
        if (Mp4.Duration(args[2]) is not { } l || Math.Abs((l - expected).TotalSeconds) > 1) return Fail("The cut is not the length asked for.");
        return 0;
    });

    /// <summary>The page of the game a Forever clip belongs to, written to an HTML file.</summary>
    public static int ClipPage(string[] args)
    {
        if (!Directory.Exists(args[1])) return Fail("No such folder: " + args[1]);
        var name = args[2].Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        var game = ForeverPages.Groups(VideoLibrary.Load(args[1]))
            .FirstOrDefault(g => g.Any(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase)));
        if (game is null) return Fail($"No Forever fight {args[2]} in {args[1]}.");
        File.WriteAllText(args[3], ForeverPages.Group(game));
        Say($"Wrote the page of its game ({game.Count} fight(s)) to {args[3]}.");
        return 0;
    }

    /// <summary>ObsCheck.CheckVideo on a file: length, size, frame rate, sound; with full, that its picture is not black.</summary>
    public static int Probe(string file, bool full)
    {
        if (!File.Exists(file)) return Fail("No such file: " + file);
        Say($"mvhd length: {Mp4.Duration(file)?.TotalSeconds.ToString("F3", Inv) ?? "none"}");
        var check = ObsCheck.CheckVideo(file, TimeSpan.Zero, full);
        Say(check.Summary);
        return check.Problem is { } problem ? Fail(problem) : 0;
    }

    /// <summary>How loud a recording's sound is: its sound is transcoded to WAV through Windows, then measured.</summary>
    public static int Loudness(string file) => Guard(async () =>
    {
        if (!File.Exists(file)) return Fail("No such file: " + file);
        var temp = Path.Combine(Path.GetTempPath(), "AlveVex-loudness-" + Guid.NewGuid().ToString("N") + ".wav");
        try
        {
            var source = await Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(file));
            var folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(temp)!);
            var target = await folder.CreateFileAsync(Path.GetFileName(temp), Windows.Storage.CreationCollisionOption.ReplaceExisting);
            var profile = Windows.Media.MediaProperties.MediaEncodingProfile.CreateWav(Windows.Media.MediaProperties.AudioEncodingQuality.High);
            var prepared = await new Windows.Media.Transcoding.MediaTranscoder().PrepareFileTranscodeAsync(source, target, profile);
            if (!prepared.CanTranscode) return Fail($"Its sound can't be read ({prepared.FailureReason}).");
            await prepared.TranscodeAsync();
            using var wav = new WaveFileReader(temp);
            var samples = wav.ToSampleProvider();
            var buf = new float[wav.WaveFormat.SampleRate * wav.WaveFormat.Channels];
            double sum = 0, peak = 0;
            long count = 0;
            int n;
            while ((n = samples.Read(buf, 0, buf.Length)) > 0)
                for (var i = 0; i < n; i++) { sum += buf[i] * buf[i]; peak = Math.Max(peak, Math.Abs(buf[i])); count++; }
            string Db(double v) => v > 0 ? (20 * Math.Log10(v)).ToString("F1", Inv) + " dBFS" : "silence";
            Say($"{wav.TotalTime.TotalSeconds.ToString("F1", Inv)}s of sound, {wav.WaveFormat.SampleRate} Hz x{wav.WaveFormat.Channels}: loudest {Db(peak)}, average {Db(count > 0 ? Math.Sqrt(sum / count) : 0)}.");
            return peak > 0 ? 0 : Fail("The sound is silent.");
        }
        finally { try { File.Delete(temp); } catch { } }
    });

    /// <summary>NativeRecorder's own recording of WoW's window, for the seconds given; here without Windows it says why not.</summary>
    public static int RecTest(string[] args) => Guard(async () =>
    {
        var path = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppSettings.Dir, "rec-test.mp4"));
        var seconds = args.Length > 2 && int.TryParse(args[2], out var s) && s > 0 ? s : 5;
        var wow = NativeRecorder.FindWow();
        if (wow == IntPtr.Zero) Say("No WoW window is open; trying the capture anyway.");
        var r = await NativeRecorder.RecordAsync(wow, path, TimeSpan.FromSeconds(seconds));
        Say($"{r.Path}: {r.Width}x{r.Height}, {r.Length.TotalSeconds.ToString("F2", Inv)}s, {r.Bytes:N0} bytes in {r.Took.TotalSeconds.ToString("F1", Inv)}s; "
            + $"frames {r.Captured} captured, {r.Encoded} encoded, {r.Repeated} repeated, {r.Dropped} dropped, {r.Late} late.");
        if (r.Audio is not null) Say(r.Audio);
        return r.Error is { } error ? Fail(error) : 0;
    });

    // ---------- pictures ----------

    /// <summary>Draws a control (laid out on a form off screen) to a PNG file.</summary>
    static void Shoot(Control control, Size size, string png)
    {
        using var host = control as Form ?? new Form { FormBorderStyle = FormBorderStyle.None, BackColor = Theme.Panel };
        if (host != control) host.Controls.Add(control);
        host.StartPosition = FormStartPosition.Manual;
        host.Location = new Point(-5000, -5000);
        host.ShowInTaskbar = false;
        host.ClientSize = size;
        host.Show();
        Application.DoEvents();
        using var bitmap = new Bitmap(host.ClientSize.Width, host.ClientSize.Height);
        if (Type.GetType("Mono.Runtime") is null)
        {
            using var whole = new Bitmap(host.Width, host.Height);
            host.DrawToBitmap(whole, new Rectangle(Point.Empty, host.Size));
            using var g = Graphics.FromImage(bitmap);
            var client = host.RectangleToScreen(host.ClientRectangle);
            g.DrawImage(whole, new Rectangle(Point.Empty, bitmap.Size), new Rectangle(client.X - host.Left, client.Y - host.Top, client.Width, client.Height), GraphicsUnit.Pixel);
        }
        else
        {
            using var g = Graphics.FromImage(bitmap);
            PaintTree(host, g);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(png))!);
        bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        host.Close();
        Say("Wrote " + png);
    }

    /// <summary>
    /// Mono's DrawToBitmap paints the control alone and clipped to where it sits in its parent, so under Mono each
    /// control of the tree is painted in its place the way Mono's own paint message does it.
    /// </summary>
    static void PaintTree(Control c, Graphics g)
    {
        const System.Reflection.BindingFlags NonPublicInstance = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        var e = new PaintEventArgs(g, new Rectangle(Point.Empty, c.Size));
        void Call(string name) => typeof(Control).GetMethod(name, NonPublicInstance, null, [typeof(PaintEventArgs)], null)?.Invoke(c, [e]);
        Call("OnPaintBackground");
        Call("OnPaintBackgroundInternal");
        Call("OnPaintInternal");
        if (typeof(PaintEventArgs).GetProperty("Handled", NonPublicInstance)?.GetValue(e) is not true) Call("OnPaint");
        foreach (var child in c.Controls.Cast<Control>().Where(x => x.Visible).Reverse())
        {
            var state = g.Save();
            g.TranslateTransform(child.Left, child.Top);
            g.IntersectClip(new Rectangle(Point.Empty, child.Size));
            PaintTree(child, g);
            g.Restore(state);
        }
    }

    /// <summary>The Settings dialog, on the tab given, to a PNG file.</summary>
    public static int SettingsShot(string png, int? tab) => Guard(() =>
    {
        var form = new SettingsForm(AppSettings.Load(), Say, tab ?? 0);
        Shoot(form, form.ClientSize, png);
        return Task.FromResult(0);
    });

    /// <summary>The library list of the videos folder's recordings, as the window shows them, to a PNG file.</summary>
    public static int LibraryShot(string[] args) => Guard(() =>
    {
        var videos = VideoLibrary.Load(Recorder.VideosDir(AppSettings.Load()));
        var list = new LibraryList { Dock = DockStyle.Fill };
        foreach (var v in videos) list.Items.Add(MainForm.Row(v));
        if (list.Items.Count > 0) list.SelectedIndex = 0;
        Shoot(list, new Size(420, Math.Max(1, videos.Count) * list.ItemHeight + 8), args[1]);
        Say($"{videos.Count} recording(s).");
        return Task.FromResult(0);
    });

    /// <summary>The record light in each of its states, to PNG files in the data folder.</summary>
    public static int CheckRecordLight() => Guard(() =>
    {
        foreach (RecordLight.State state in Enum.GetValues(typeof(RecordLight.State)))
        {
            var light = new RecordLight();
            light.Set(state, state == RecordLight.State.Problem ? "OBS is not running." : null);
            var png = Path.Combine(AppSettings.Dir, $"record-light-{state.ToString().ToLowerInvariant()}.png");
            Shoot(light, light.Size, png);
            Say($"{state}: {light.Text}");
        }
        return Task.FromResult(0);
    });
}
