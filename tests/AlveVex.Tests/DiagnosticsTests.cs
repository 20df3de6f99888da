/*
 * Runs the app's command-line switches end to end. Run calls the non-public Program.Main by
 * reflection on a new STA thread and returns its exit code with stdout and stderr captured as one
 * string; ObsTests reuses it. Each test builds its inputs in TestData scratch folders: combat logs
 * assembled from L, Hit and Died, fake Forever clips with JSON sidecars from Clip, an observer
 * saved-variables file, or a settings.json pointing at a local Server. The tests then assert on
 * printed text, written files and exit codes. Several end by checking that a missing input gives
 * exit code 1.
 */
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using AlveVex.Desktop;
using AlveVex.Site;

namespace AlveVex.Tests;

/// <summary>The command-line switches, run through Program.Main as a user runs them, each on input made for it.</summary>
public class DiagnosticsTests
{
    /// <summary>Program.Main with the arguments given, on an STA thread as the app's own: its exit code and all it printed.</summary>
    internal static (int Code, string Out) Run(params string[] args)
    {
        // Both console streams are saved first so the finally block can put them back, and both
        // are later sent to one StringWriter, so the text holds stdout and stderr interleaved in
        // the order they were written.
        var (was, wasError, text, code) = (Console.Out, Console.Error, new StringWriter(), -1);
        Exception? failed = null;
        var thread = new Thread(() =>
        {
            // Main is private and static and takes a string array, so args is passed as the one
            // element of the parameter array and the boxed int result is unboxed; an exception
            // thrown inside Main arrives wrapped by reflection in a TargetInvocationException and
            // is kept in failed.
            try { code = (int)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [args])!; }
            catch (Exception e) { failed = e; }
        });
        // The apartment state has to be set before Start, because the thread refuses the change
        // once it is running.
        thread.SetApartmentState(ApartmentState.STA);
        Console.SetOut(text);
        Console.SetError(text);
        // The redirection lasts only while Main runs, and the finally block restores the streams
        // even if Start or Join throws; Console's writers are process-wide, so any other output
        // written at that time lands in this capture too.
        try { thread.Start(); thread.Join(); }
        finally { Console.SetOut(was); Console.SetError(wasError); }
        // A failure inside Main is rethrown on the test's own thread so xUnit reports it there;
        // otherwise the exit code and everything printed are returned.
        return failed is null ? (code, text.ToString()) : throw failed;
    }

    /// <summary>
    /// One combat-log line: the fixed date 12/13/2026, the given time with -0 appended, two spaces,
    /// the event text and a CRLF ending.
    /// </summary>
    static string L(string time, string body) => $"12/13/2026 {time}-0  {body}\r\n";
    /// <summary>
    /// Unit descriptors in four comma-separated fields (GUID, quoted name, two flag values),
    /// dropped into an event as its source or target; the checks report these opponents by the part
    /// of the name before the first hyphen, such as Foe.
    /// </summary>
    const string Me = "Player-1-AAA,\"Me-Stormrage-US\",0x511,0x0", Foe = "Player-2-BBB,\"Foe-Area52-US\",0x548,0x0", Two = "Player-2-CCC,\"Two-Area52-US\",0x548,0x0";
    /// <summary>
    /// A SPELL_DAMAGE line from one descriptor to another, in which only the time and the two units
    /// vary.
    /// </summary>
    static string Hit(string time, string from, string to) => L(time, $"SPELL_DAMAGE,{from},{to},188196,\"Bolt\",0x8,x,0,100,100");
    /// <summary>
    /// A UNIT_DIED line with an empty source and the unit that died as its target.
    /// </summary>
    static string Died(string time, string who) => L(time, $"UNIT_DIED,0000000000000000,nil,0x80000000,0x80000000,{who}");

    /// <summary>
    /// A 3v3 in Enigma Crucible runs from 20:01:00 to 20:03:00. A Solo Shuffle in Nagrand Arena has
    /// two rounds, 20:10:30 to 20:12:00 and 20:12:05 to 20:14:00. After a move to Oribos a third
    /// shuffle round starts at 20:20:00, but its end line comes only at 20:45:00, nearly 25 minutes
    /// after its last hit at 20:20:05, so the quiet-log rule stops that game first.
    /// </summary>
    static readonly string Arena = L("20:00:01.000", "ZONE_CHANGE,2547,\"Enigma Crucible\",0") + L("20:01:00.000", "ARENA_MATCH_START,2547,33,3v3,1")
        + Hit("20:01:05.000", Me, Foe) + L("20:03:00.000", "ARENA_MATCH_END,0,180,1500,1510") + L("20:09:00.000", "ZONE_CHANGE,1505,\"Nagrand Arena\",0")
        + L("20:10:30.000", "ARENA_MATCH_START,1505,33,Rated Solo Shuffle,1") + L("20:12:00.000", "ARENA_MATCH_END,0,90,1500,1510")
        + L("20:12:05.000", "ARENA_MATCH_START,1505,33,Rated Solo Shuffle,1") + L("20:14:00.000", "ARENA_MATCH_END,0,100,1500,1510")
        + L("20:14:30.000", "ZONE_CHANGE,2222,\"Oribos\",0") + L("20:20:00.000", "ARENA_MATCH_START,572,33,Rated Solo Shuffle,1")
        + L("20:20:00.100", "COMBATANT_INFO,Player-1-AAA,0," + string.Join(",", Enumerable.Range(1, 20)) + ",5000,262,[(62075,80001,1)],(0,0,0,0)")
        + Hit("20:20:05.000", Me, Foe) + L("20:45:00.000", "ARENA_MATCH_END,0,100,1500,1510");

    // Two fights in Ashenvale: one won, then after the quiet gap one lost, which the log ends inside.
    static readonly string Forever = L("21:00:00.000", "COMBAT_LOG_VERSION,20,ADVANCED_LOG_ENABLED,1") + L("21:00:01.000", "ZONE_CHANGE,1,\"Ashenvale\",0")
        + Hit("21:02:00.000", Me, Foe) + Hit("21:02:03.000", Foe, Me) + Hit("21:02:06.000", Me, Foe) + Died("21:02:07.000", Foe)
        + Hit("21:05:00.000", Two, Me) + Hit("21:05:02.000", Two, Me) + Died("21:05:03.000", Me);

    /// <summary>
    /// Writes both logs to a scratch folder and runs three read-only checks on them: recorded
    /// games, open-world fights, and the live state the log leaves.
    /// </summary>
    [Fact]
    public void Log_checks_find_games_fights_and_the_live_state()
    {
        TestData.Fresh();
        var dir = TestData.Folder();
        string arena = Path.Combine(dir, "arena.txt"), forever = Path.Combine(dir, "forever.txt");
        File.WriteAllText(arena, Arena);
        File.WriteAllText(forever, Forever);

        var (code, text) = Run("--check-log", arena);
        Assert.Equal(0, code);
        // The first game stops when its stop fell due (8 s after its end), not at the next line, so entering the next arena
        // starts the second; the shuffle's rounds are one game; the third stops when the log has been quiet for 20 minutes.
        Assert.Contains("Game 1: 3v3, 1 round(s) at 20:01:00; recorded 2026-12-13 20:00:01 to 2026-12-13 20:03:08 (stopped: the game ended)", text);
        // Game 1's recording runs from its zone change at 20:00:01 to 20:03:00 plus 8 s. Game 2's
        // runs from the zone change into Nagrand Arena at 20:09:00 to the second round's end at
        // 20:14:00 plus 8 s, giving 20:14:08.
        Assert.Contains("Game 2: Rated Solo Shuffle, 2 round(s) at 20:10:30, 20:12:05; recorded 2026-12-13 20:09:00 to 2026-12-13 20:14:08 (stopped: the game ended)", text);
        // Game 3 is recorded from its match start at 20:20:00, not from the Oribos zone change,
        // and its stop at 20:40:06 comes about 20 minutes after the last line before the gap, the
        // hit at 20:20:05.
        Assert.Contains("Game 3: Rated Solo Shuffle, 1 round(s) at 20:20:00; recorded 2026-12-13 20:20:00 to 2026-12-13 20:40:06 (stopped: nothing was written", text);
        (code, text) = Run("--check-forever", forever);
        // The first fight runs from the first hit at 21:02:00 to Foe's death at 21:02:07 and is
        // named after the zone entered at 21:00:01.
        Assert.Contains("21:02:00 to 21:02:07 vs Foe (killed Foe) · 3 line(s) · Ashenvale", text);
        Assert.Contains("vs Two (you died)", text); // still open when the log ends
        // The quiet gap from 21:02:07 to 21:05:00 splits the log into two fights rather than
        // joining them into one.
        Assert.Contains("2 fight(s)", text);
        (code, text) = Run("--check-live", arena);
        // The live state comes out as JSON read at the end of arena.txt, where the latest match
        // has ended, and the bracket is given without its Rated prefix.
        Assert.Contains("\"state\":\"ended\",\"zone\":\"Nagrand Arena\",\"bracket\":\"Solo Shuffle\"", text);
        // The COMBATANT_INFO line has the numbers 1 to 20 after the GUID and 0, then 5000 and then
        // the spec field, so the spec is found only by counting past those twenty stats and the
        // armor.
        Assert.Contains("\"spec\":\"Elemental Shaman\"", text); // after 20 stats and the armor
        // A log path that does not exist gives exit code 1 instead of an exception, which Run
        // would rethrow.
        Assert.Equal(1, Run("--check-log", Path.Combine(dir, "missing.txt")).Code);
    }

    /// <summary>
    /// Fakes a saved Forever clip: 100 zero bytes plus a sidecar JSON whose fight starts and ends
    /// at that time, entered its zone at 21:00:01, names the one opponent, lists it as killed when
    /// won, and sets youDied to the opposite of won. The JSON is built by string concatenation, so
    /// zone, opponent and log must hold no quotes or backslashes.
    /// </summary>
    internal static void Clip(string videos, string time, string zone, string opponent, bool won, string log)
    {
        // The colons become hyphens, so 21:02:00 gives Forever 2026-12-13 21-02-00.mp4.
        var path = Path.Combine(videos, $"Forever 2026-12-13 {time.Replace(':', '-')}.mp4");
        File.WriteAllBytes(path, new byte[100]);
        var at = "2026-12-13 " + time + ".000";
        File.WriteAllText(path + Recorder.SidecarSuffix, "{\"recordingStarted\":\"" + at + "\",\"log\":\"" + log + "\",\"fight\":{\"first\":\"" + at
            + "\",\"last\":\"" + at + "\",\"zone\":\"" + zone + "\",\"entered\":\"2026-12-13 21:00:01.000\",\"opponents\":[\"" + opponent
            + "\"],\"killed\":[" + (won ? "\"" + opponent + "\"" : "") + "],\"youDied\":" + (won ? "false" : "true") + "}}");
    }

    /// <summary>
    /// The two Ashenvale clips, three minutes apart and sharing one log, make one group named after
    /// the first at 21-02; the Duskwood clip at 23:00 is not part of that group.
    /// </summary>
    [Fact]
    public void Forever_files_are_grouped_filed_and_given_their_log()
    {
        TestData.Fresh();
        string videos = TestData.Folder(), logs = TestData.Folder(), archive = Path.Combine(TestData.Folder(), "archive");
        const string log = "WoWCombatLog-121326_210000.txt";
        File.WriteAllText(Path.Combine(logs, log), Forever);
        Clip(videos, "21:02:00", "Ashenvale", "Foe-Area52-US", true, log);
        Clip(videos, "21:05:00", "Ashenvale", "Two-Area52-US", false, log);
        Clip(videos, "23:00:00", "Duskwood", "Three-Area52-US", false, log);

        // All three clips are moved out of the loose videos folder into game folders.
        Assert.Contains("3 clip(s) moved", Run("--file-forever", videos).Out);
        var (code, text) = Run("--fight-groups", videos);
        Assert.Contains("Forever 2026-12-13 21-02 Ashenvale: 2 fight(s), 1 kill(s), died 1 time(s)", text);
        var page = Path.Combine(videos, "game.html");
        // The clip is named by its path relative to the videos folder, inside its group folder and
        // with forward slashes; the page for a clip in a two-fight group tells of both fights.
        Assert.Equal(0, Run("--clip-page", videos, "Forever 2026-12-13 21-02 Ashenvale/Forever 2026-12-13 21-05-00.mp4", page).Code);
        Assert.Contains("2 fights", File.ReadAllText(page));
        // Duskwood's time is past the log's end, so only Ashenvale gets lines.
        Assert.Contains("1 game folder(s) given their log lines, 1 log(s) moved", Run("--keep-forever-logs", logs, videos, archive).Out);
        // After the pass the log is in the Ashenvale game folder and in the archive, and it is
        // gone from the logs folder, which is why it is written there again below.
        Assert.True(File.Exists(Path.Combine(videos, "Forever 2026-12-13 21-02 Ashenvale", log)));
        Assert.True(File.Exists(Path.Combine(archive, log)));
        // A log that can't be put under its name in the archive stays where it was.
        File.WriteAllText(Path.Combine(logs, log), Forever);
        // The archive already holds the log under its own name from the first pass, and a
        // directory now sits at the -2 name beside it, so the move has no free name to take and
        // fails.
        Directory.CreateDirectory(Path.Combine(archive, Path.GetFileNameWithoutExtension(log) + "-2.txt"));
        Assert.Contains("Could not move the Forever log", Run("--keep-forever-logs", logs, videos, archive).Out);
        // Unchanged content shows the log was neither moved nor cut short.
        Assert.Equal(Forever, File.ReadAllText(Path.Combine(logs, log)));
        Assert.Equal(1, Run("--fight-groups", Path.Combine(videos, "missing")).Code);
    }

    // The observer's saved data as WoW writes it: a look at an item and two scans of the auction house.
    internal const string Observer = """

        AlveVexObserverDB = {
        	["subjects"] = {
        		["item:190320"] = {
        			["kind"] = "item", ["id"] = 190320, ["name"] = "Draconium Ore", ["looks"] = 1, ["secs"] = 4, ["first"] = 1765650000,
        			["events"] = {
        				{ ["t"] = 1765650000, ["s"] = 4, ["ctx"] = "Auction House", ["p"] = 15000, ["q"] = 420, }, -- [1]
        			},
        		},
        	},
        	["prices"] = { [190320] = { { ["t"] = 1765650000, ["min"] = 15000, ["q"] = 420, }, -- [1]
        	}, },
        	["prevScan"] = { ["t"] = 1765650000, ["n"] = 3, ["region"] = "US", ["realm"] = "Stormrage", ["faction"] = "Horde", ["prices"] = { [190320] = { 15000, 25, "Draconium Ore", }, }, },
        	["lastScan"] = { ["t"] = 1765736400, ["n"] = 3, ["region"] = "US", ["realm"] = "Stormrage", ["faction"] = "Horde", ["prices"] = { [190320] = { 14000, 25, "Draconium Ore", }, }, },
        	["items"] = { ["build"] = "11.2.0.62213", ["done"] = 2, ["got"] = { [19019] = { "Thunderfury", 5, }, }, },
        }
        """;

    [Fact]
    public void Auction_data_is_read_turned_into_what_is_shared_and_shared()
    {
        var data = TestData.Fresh();
        var game = Path.Combine(TestData.Folder(), "_forever_");
        var saved = Path.Combine(game, "WTF", "Account", "ACC", "SavedVariables", "AlveVexObserver.lua");
        Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
        // Market.lua is later expected in this addon folder.
        Directory.CreateDirectory(Path.Combine(game, "Interface", "AddOns", "AlveVexObserver"));
        File.WriteAllText(saved, Observer);
        // The site runs on a free port with k1 among its keys, the same key that settings.json
        // gives the app.
        using var site = new Server(TestData.FreePort(), TestData.Folder(), ["k1"]);
        // Backslashes are doubled so Windows paths stay valid JSON; the Logs folder is never
        // created, only its parent holds the WTF and Interface folders the switches use.
        File.WriteAllText(Path.Combine(data, "settings.json"), $$"""{"Key":"k1","ServerUrl":"{{site.Url}}","ForeverLogsDir":"{{Path.Combine(game, "Logs").Replace("\\", "\\\\")}}"}""");

        var (code, text) = Run("--check-observer"); // found beside Forever's logs
        Assert.Equal(0, code);
        // Prices are in copper: 15000 from the item's first priced look is 1g 50s, and 14000 from
        // the newest scan is 1g 40s, marked as coming from a scan.
        Assert.Contains("item:190320 Draconium Ore: 1 look(s), 4s, first priced at 1g 50s, now 1g 40s (scan)", text);
        // The newest scan; the realm is the scan's own when not given.
        Assert.Contains("{\"region\":\"US\",\"realm\":\"Stormrage\",\"faction\":\"Horde\",\"t\":1765736400,\"n\":3,\"items\":[[190320,14000,25]]", Run("--scan-json", saved, "US", "Horde").Out);
        // The item list is written as JSON keyed by item id, each entry holding the name, the
        // saved number 5, and then a null where the saved data has nothing more.
        var gear = Path.Combine(data, "gear.json");
        Assert.Equal(0, Run("--gear-json", saved, gear).Code);
        Assert.StartsWith("{\"build\":\"11.2.0.62213\",\"items\":{\"19019\":[\"Thunderfury\",5,null", File.ReadAllText(gear));
        (code, text) = Run("--share-market", saved, "US", "Stormrage", "Horde");
        // The scan is sent to the site and also written back for the addon as Market.lua, each
        // item with the scan's time, its price 14000 and the scan's 25.
        Assert.Contains("Scan of 1 item(s): stored.", text);
        Assert.Contains("[190320] = {1765736400, 14000, 25", File.ReadAllText(Path.Combine(game, "Interface", "AddOns", "AlveVexObserver", "Market.lua")));
        Assert.Equal(1, Run("--check-observer", saved + ".missing").Code);
    }

    /// <summary>
    /// Runs sync passes against a local site: first with no key, then with a key but no log folder,
    /// then with a log, and last into a new local folder after the log has grown.
    /// </summary>
    [Fact]
    public void Sync_switches_hand_notes_on_without_logs_and_copy_a_grown_log_whole_into_a_new_folder()
    {
        var data = TestData.Fresh();
        var logs = Path.Combine(TestData.Folder(), "Logs");
        var log = Path.Combine(logs, "WoWCombatLog-121326_200000.txt");
        string old = Path.Combine(TestData.Folder(), "old"), moved = Path.Combine(TestData.Folder(), "moved");
        using var site = new Server(TestData.FreePort(), TestData.Folder(), ["k1"]);
        var settings = Path.Combine(data, "settings.json");
        File.WriteAllText(settings, $$"""{"ServerUrl":"{{site.Url}}","WowLogsDir":"{{logs.Replace("\\", "\\\\")}}","MoveTo":"{{old.Replace("\\", "\\\\")}}"}""");
        Assert.Equal(1, Run("--sync-once").Code); // no key: nothing can go

        // Every opening brace gains the key; the settings object is the only one in the text as
        // long as the folder paths hold no brace.
        File.WriteAllText(settings, File.ReadAllText(settings).Replace("{", "{\"Key\":\"k1\","));
        // The words after the switch are joined with spaces into one note, which stays waiting
        // until a sync pass takes it.
        Assert.Contains("lost to double dps [waiting]", Run("--check-notes", "lost", "to", "double", "dps").Out);
        // No log folder yet: the pass still hands the note on, and tells of the folder after it.
        var (code, text) = Run("--sync-once");
        // The pass exits with 1 for the missing folder even though it has already handed the note
        // on.
        Assert.Equal(1, code);
        Assert.Contains("No combat log folder", text);
        Assert.Contains("lost to double dps [taken]", Run("--check-notes").Out);

        Directory.CreateDirectory(logs);
        File.WriteAllText(log, Arena);
        (code, text) = Run("--sync-once");
        Assert.Equal(0, code);
        // Arena is plain ASCII, so its length in characters equals the file's size in bytes, and
        // the whole file is reported as being on the website.
        Assert.Contains($"{Arena.Length:N0} of {Arena.Length:N0} bytes on the website", text);
        // Copied whole into a new folder, not from where the old folder's copy ended.
        File.AppendAllText(log, Arena);
        Assert.Equal(0, Run("--local-sync-once", moved).Code);
        Assert.Equal(Arena + Arena, File.ReadAllText(Path.Combine(moved, Path.GetFileName(log))));
    }

    /// <summary>
    /// Installs into the Forever and the Retail game folders, then checks that a second install
    /// leaves changed files alone unless --replace is given, and that even then the app's
    /// Market.lua is kept.
    /// </summary>
    [Fact]
    public void Install_addon_writes_the_carried_addons_and_keeps_what_is_there()
    {
        TestData.Fresh();
        var wow = TestData.Folder();
        var addons = Path.Combine(wow, "_forever_", "Interface", "AddOns");
        Directory.CreateDirectory(Path.Combine(wow, "_forever_"));
        // The WoW folder is given with --forever, and the addons land under its _forever_ folder;
        // --observer adds AlveVexObserver beside AlveVex.
        Assert.Equal(0, Run("--install-addon", "_", wow, "--forever", "--observer").Code);
        Assert.Contains("local FOREVER = true", File.ReadAllText(Path.Combine(addons, "AlveVex", "AlveVex.lua")));
        // Carriage returns are dropped before matching, so the check holds whichever line ending
        // the toc was written with; Market.lua must come on the line right after the
        // SavedVariables line.
        Assert.Contains("## SavedVariables: AlveVexObserverDB\nMarket.lua", File.ReadAllText(Path.Combine(addons, "AlveVexObserver", "AlveVexObserver.toc")).Replace("\r", ""));

        var lua = Path.Combine(addons, "AlveVexObserver", "AlveVexObserver.lua");
        var market = Path.Combine(addons, "AlveVexObserver", "Market.lua");
        File.WriteAllText(lua, "changed");
        File.WriteAllText(market, "AlveVexObserverMarket = {}");
        // Without --replace, addons already present are kept and the output says so.
        Assert.Contains("already", Run("--install-addon", "_", wow, "--forever", "--observer").Out);
        Assert.Equal("changed", File.ReadAllText(lua));
        Assert.Equal(0, Run("--install-addon", "_", wow, "--forever", "--observer", "--replace").Code);
        Assert.Contains("AlveVexObserverDB", File.ReadAllText(lua));
        Assert.Equal("AlveVexObserverMarket = {}", File.ReadAllText(market)); // the app's prices stay
        // Retail, given its own folder: arenas only, no observer.
        var retail = Path.Combine(wow, "_retail_");
        Directory.CreateDirectory(retail);
        // Given a _retail_ folder directly, with neither flag, only AlveVex is written, with
        // FOREVER false.
        Assert.Equal(0, Run("--install-addon", "_", retail).Code);
        Assert.Contains("local FOREVER = false", File.ReadAllText(Path.Combine(retail, "Interface", "AddOns", "AlveVex", "AlveVex.lua")));
        Assert.False(Directory.Exists(Path.Combine(retail, "Interface", "AddOns", "AlveVexObserver")));
        Assert.Equal(1, Run("--install-addon", "_", Path.Combine(wow, "missing")).Code);
    }

    /// <summary>
    /// Needs ffmpeg on the path: a 6 s clip at 320x240 and 30 fps with a 440 Hz tone feeds the
    /// probe, cut, clip-test and loudness switches.
    /// </summary>
    [Fact]
    public void Media_commands_probe_cut_and_measure_a_clip()
    {
        TestData.Fresh();
        var dir = TestData.Folder();
        string clip = Path.Combine(dir, "clip.mp4"), cut = Path.Combine(dir, "cut.mp4"), checkedCut = Path.Combine(dir, "checked.mp4");
        // ffmpeg's output is not captured; the test only waits for it to exit before using the
        // clip.
        Process.Start(new ProcessStartInfo("ffmpeg", $"-v error -y -f lavfi -i testsrc=size=320x240:rate=30 -f lavfi -i sine=frequency=440 -t 6 -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest \"{clip}\"") { UseShellExecute = false })!.WaitForExit();

        Assert.Contains("320x240 at 30 fps, with sound", Run("--probe", clip).Out);
        // The two numbers trim from the start and from the end, so 6 s less 1 s and 2 s leaves
        // 3.00 s, which the measured duration then confirms to within a tenth of a second.
        Assert.Contains("expected 3.00s", Run("--cut", clip, cut, "1", "2").Out);
        Assert.InRange(Mp4.Duration(cut)!.Value.TotalSeconds, 2.9, 3.1);
        Assert.Equal(0, Run("--clip-test", clip, checkedCut, "2", "1").Code);
        Assert.Equal(1, Run("--cut", clip, cut, "4", "2").Code); // nothing would be left
        var mono = Path.Combine(dir, "mono.wav"); // a 0.1 sine: -20 dBFS at its peak, in both channels
        Process.Start(new ProcessStartInfo("ffmpeg", $"-v error -y -f lavfi -i aevalsrc=0.1*sin(2*PI*1000*t):s=44100:d=2 \"{mono}\"") { UseShellExecute = false })!.WaitForExit();
        Assert.Contains("x2: loudest -20.0 dBFS", Run("--loudness", mono).Out);
        Assert.Equal(1, Run("--probe", Path.Combine(dir, "missing.mp4")).Code);
    }

    /// <summary>
    /// Two Ashenvale clips give the library two recordings to draw; settings.json sets only
    /// VideosDir, and the pictures are read back pixel by pixel.
    /// </summary>
    [Fact]
    public void Pictures_show_the_controls()
    {
        var data = TestData.Fresh();
        var videos = TestData.Folder();
        Clip(videos, "21:02:00", "Ashenvale", "Foe-Area52-US", true, "x.txt");
        Clip(videos, "21:05:00", "Ashenvale", "Two-Area52-US", false, "x.txt");
        File.WriteAllText(Path.Combine(data, "settings.json"), $$"""{"VideosDir":"{{videos.Replace("\\", "\\\\")}}"}""");
        // The tests' window thread waits while a picture is drawn: with both threads reading X events, a text box
        // scrolling on the drawing thread can wait for good for its expose event (Mono's XplatUIX11.ScrollWindow).
        (int Code, string Out) Shot(params string[] args) { var r = (0, ""); TestData.OnUi(() => r = Run(args)); return r; }
        Assert.Equal(0, Shot("--check-record-light").Code);
        using (var light = new Bitmap(Path.Combine(data, "record-light-recording.png")))
            Assert.Equal(Color.FromArgb(239, 68, 68).ToArgb(), light.GetPixel(21, 18).ToArgb()); // the red dot
        var library = Path.Combine(data, "library.png");
        Assert.Contains("2 recording(s)", Shot("--library-shot", library).Out);
        using (var shot = new Bitmap(library))
        {
            Assert.Equal(Theme.Gold.ToArgb(), shot.GetPixel(1, 29).ToArgb()); // the selected row's gold tab
            Assert.Equal(Theme.WonBg.ToArgb(), shot.GetPixel(400, 86).ToArgb()); // the second row's Won badge, in its place
        }
        var settings = Path.Combine(data, "settings.png");
        // The trailing 1 picks the tab by zero-based index, so it is the second tab that is drawn.
        Assert.Equal(0, Shot("--settings-shot", settings, "1").Code);
        using (var shot = new Bitmap(settings)) Assert.Equal(Theme.Panel.ToArgb(), shot.GetPixel(130, 36).ToArgb()); // the second tab is the one shown
    }

    [Fact]
    public void Capture_without_Windows_and_pages_through_the_stand_in()
    {
        var data = TestData.Fresh();
        Assert.Equal(2, Run("--snap", Path.Combine(data, "snap.png")).Code);
        var page = Path.Combine(data, "page.html");
        File.WriteAllText(page, "<html><head></head><body><a href=\"https://alvevex.invalid/x\">x</a></body></html>");
        Assert.Equal(0, Run("--check-pages", page).Code);
        Assert.Contains("PageHost: loaded", File.ReadAllText(Path.Combine(data, "check-pages.txt")));
    }
}
