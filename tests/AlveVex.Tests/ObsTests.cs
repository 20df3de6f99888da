/*
 * Runs the recorders and ObsSetup against a real OBS under Xvfb. ObsFixture starts OBS once
 * through a shell script and shares it through the obs xUnit collection. After starting OBS it
 * points XDG_CONFIG_HOME at its scratch config so ObsSetup finds OBS's files, and on dispose it
 * restores the variable and kills OBS's process group. FakeWow runs a process named Wow from a
 * _retail_ or _forever_ folder so the recorders see a game running. The recorder tests write
 * timestamped log lines with Line, poll with Until for the recorder's messages, and then check the
 * mp4 and sidecar left behind; the size-limit, SetIni and websocket-config tests use files alone.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using AlveVex.Desktop;

namespace AlveVex.Tests;

/// <summary>The real OBS (Debian's obs-studio) under Xvfb, started by stubs/obs/start-obs.sh with a scratch config.</summary>
public sealed class ObsFixture : IDisposable
{
    /// <summary>
    /// Made when the fixture is built; it holds the scripted OBS's files, its obs.out log and the
    /// config folder ObsSetup is pointed at.
    /// </summary>
    public readonly string Dir = TestData.Folder();
    /// <summary>
    /// Field initializers run before the constructor body, so this is the caller's value, which
    /// Dispose puts back; a null puts back an unset variable.
    /// </summary>
    readonly string? _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    /// <summary>
    /// The process group id the script prints, which Stop kills as a whole.
    /// </summary>
    string _group = "";

    public ObsFixture()
    {
        // OBS starts before the variable changes, so the script inherits XDG_CONFIG_HOME as the
        // test run had it.
        Start();
        // Mono's ApplicationData, where ObsSetup finds OBS's files.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, "config"));
    }

    /// <summary>Starts OBS on a free port, its config written afresh by the script.</summary>
    public void Start()
    {
        var script = Path.GetFullPath(Path.Combine(Repo, "stubs", "obs", "start-obs.sh"));
        // The script is given the folder, a free port and a fixed password.
        using var p = Process.Start(new ProcessStartInfo("bash", $"\"{script}\" \"{Dir}\" {TestData.FreePort()} obs-test-pw")
            { RedirectStandardOutput = true, UseShellExecute = false })!;
        // Standard output is read to its end before WaitForExit, so a full pipe cannot stall the
        // script; its trimmed output is taken as the group id.
        _group = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, "OBS did not start: " + File.ReadAllText(Path.Combine(Dir, "obs.out")));
    }

    /// <summary>
    /// kill with -- and a negative id signals the whole process group, so OBS and whatever the
    /// script started with it end together.
    /// </summary>
    public void Stop() => Process.Start("kill", "-- -" + _group)!.WaitForExit();

    static string Repo
    {
        get
        {
            // Walks up from the test binaries' folder until one holds stubs; trimming the trailing
            // slash matters because GetDirectoryName of /a/b/ gives /a/b, the same folder, while
            // /a/b gives /a.
            var dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'))!;
            return dir;
        }
    }

    /// <summary>A running process named Wow from a folder of this name (_retail_ or _forever_), as WowRegistry sees it.</summary>
    public sealed class FakeWow : IDisposable
    {
        readonly Process _process;

        public FakeWow(string folder)
        {
            // A copy of /bin/sleep named Wow, run with 300, stays a live process named Wow in that
            // folder for 300 s or until Dispose kills it.
            var dir = Path.Combine(TestData.Folder(), "World of Warcraft", folder);
            Directory.CreateDirectory(dir);
            File.Copy("/bin/sleep", Path.Combine(dir, "Wow"));
            _process = Process.Start(Path.Combine(dir, "Wow"), "300")!;
        }

        public void Dispose()
        {
            // Dispose can run twice, as when a test ends the game early and the using disposes it
            // again; the catch keeps a failing Kill from failing the test.
            try { _process.Kill(); _process.WaitForExit(); } catch (InvalidOperationException) { }
        }
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        Stop();
    }
}

/// <summary>
/// Tests marked obs share one ObsFixture, built before the first and disposed after the last, and
/// xUnit runs a collection's tests one after another, so they never meet on the one OBS.
/// </summary>
[CollectionDefinition("obs")]
public sealed class ObsCollection : ICollectionFixture<ObsFixture>;

[Collection("obs")]
public class ObsTests(ObsFixture obs)
{
    static readonly string Stamp = "M/d/yyyy HH:mm:ss.fff";
    /// <summary>
    /// Timestamps use the invariant culture so the slash date and dot milliseconds do not change
    /// with the machine's locale; lines end in a bare newline.
    /// </summary>
    static string Line(DateTime t, string text) => t.ToString(Stamp, System.Globalization.CultureInfo.InvariantCulture) + "  " + text + "\n";

    static async Task Until(Func<bool> done, int seconds, Func<string> what)
    {
        // done is checked before the deadline, so a condition met on the last poll still passes;
        // between checks it waits 250 ms, and a timeout reports what() as it is at that moment.
        for (var end = DateTime.Now.AddSeconds(seconds); !done(); await Task.Delay(250))
            Assert.True(DateTime.Now < end, "timed out: " + what());
    }

    [Fact]
    public async Task An_arena_game_in_the_combat_log_is_recorded_into_the_videos_folder()
    {
        TestData.Fresh();
        var (logs, videos, said) = (TestData.Folder(), TestData.Folder(), new List<string>());
        using var wow = new ObsFixture.FakeWow("_retail_");
        var settings = new AppSettings { RecordGames = true, WowLogsDir = logs, VideosDir = videos, ObsGameCapture = false };
        // Messages may arrive on the recorder's own threads, so each one is added under a lock on
        // the list.
        using (var recorder = new Recorder(settings, s => { lock (said) said.Add(s); }))
        {
            var recording = false;
            recorder.RecordingChanged += on => recording = on;
            recorder.Start();
            await Task.Delay(1500);
            var log = Path.Combine(logs, "WoWCombatLog-121326_200000.txt");
            File.WriteAllText(log, Line(DateTime.Now, "ZONE_CHANGE,1552,\"Ashamane's Fall\",0"));
            // Entering an arena zone is enough to start recording, before any match line is
            // written.
            await Until(() => recording, 30, () => string.Join(" | ", said));
            File.AppendAllText(log, Line(DateTime.Now, "ARENA_MATCH_START,1552,33,2v2,1"));
            await Task.Delay(3000);
            File.AppendAllText(log, Line(DateTime.Now, "ARENA_MATCH_END,1,8,1500,1500"));
            await Until(() => said.Any(s => s.StartsWith("Saved this game's video")), 40, () => string.Join(" | ", said));
        }

        // Exactly one mp4 is left, with its sidecar beside it under the same name plus
        // Recorder.SidecarSuffix.
        var video = Assert.Single(Directory.GetFiles(videos, "*.mp4"));
        var sidecar = JsonNode.Parse(File.ReadAllText(video + Recorder.SidecarSuffix))!;
        Assert.Equal("2v2", (string?)sidecar["bracket"]);
        Assert.Single(sidecar["rounds"]!.AsArray());
        Assert.Equal("the game ended", (string?)sidecar["stoppedBecause"]);
        // The match lines are about 3 s apart, yet the video must last over 5 s, since recording
        // began at the zone change and stopped only when the game's stop fell due.
        Assert.True(Mp4.Duration(video) > TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task A_recording_with_no_match_in_it_is_deleted_when_WoW_closes()
    {
        TestData.Fresh();
        var (logs, videos, said) = (TestData.Folder(), TestData.Folder(), new List<string>());
        using var wow = new ObsFixture.FakeWow("_retail_");
        var settings = new AppSettings { RecordGames = true, WowLogsDir = logs, VideosDir = videos, ObsGameCapture = false };
        using var recorder = new Recorder(settings, s => { lock (said) said.Add(s); });
        var recording = false;
        recorder.RecordingChanged += on => recording = on;
        recorder.Start();
        await Task.Delay(1500);
        File.WriteAllText(Path.Combine(logs, "WoWCombatLog-121326_200000.txt"), Line(DateTime.Now, "ZONE_CHANGE,1552,\"Ashamane's Fall\",0"));
        await Until(() => recording, 30, () => string.Join(" | ", said));
        await Task.Delay(2000);
        // Ending the fake Wow is what tells the recorder the game has closed; the using disposes
        // it again at the end.
        wow.Dispose();
        await Until(() => said.Any(s => s.StartsWith("Deleted a recording with no game")), 30, () => string.Join(" | ", said));
        Assert.Empty(Directory.GetFiles(videos, "*.mp4"));
    }

    [Fact]
    public async Task A_forever_fight_is_saved_from_the_replay_buffer_filed_and_cut()
    {
        TestData.Fresh();
        var (logs, videos, said) = (TestData.Folder(), TestData.Folder(), new List<string>());
        using var wow = new ObsFixture.FakeWow("_forever_");
        var log = Path.Combine(logs, "WoWCombatLog-121326_200000.txt");
        // The log exists and is empty before the recorder starts, so the lines appended later are
        // the only ones in it.
        File.WriteAllText(log, "");
        var settings = new AppSettings
        {
            RecordForever = true, ForeverLogsDir = logs, VideosDir = videos, MoveForeverLogs = false, ObsGameCapture = false,
            ForeverBufferSeconds = 60, ForeverLeadSeconds = 2, ForeverTailSeconds = 2,
        };
        using var recorder = new ForeverRecorder(settings, s => { lock (said) said.Add(s); });
        recorder.Start();
        // After Ready, 20 s of running fills the replay buffer back past where the clip must
        // start: the first hit 18 s ago less the 2 s lead is 20 s ago.
        await Until(() => recorder.Ready, 30, () => string.Join(" | ", said));
        await Task.Delay(20_000);
        // A fight 18 to 16 seconds ago, quiet since: over, and 14 s of the clip's end are not part of it.
        var now = DateTime.Now;
        // The zone change comes a second before the first hit, so the fight is placed in Ashenvale
        // and its folder is named after that zone.
        File.AppendAllText(log, Line(now.AddSeconds(-19), "ZONE_CHANGE,1,\"Ashenvale\",0"));
        // Hits 18, 17 and 16 s ago make a 2 s fight; with 2 s of lead and 2 s of tail the clip
        // covers 20 to 14 s ago, so the newest 14 s of the saved buffer are cut off.
        foreach (var ago in new[] { 18, 17, 16 })
            File.AppendAllText(log, Line(now.AddSeconds(-ago),
                "SPELL_DAMAGE,Player-1-01,\"Me-Realm-EU\",0x511,0x0,Player-2-02,\"Rogue-Realm-EU\",0x548,0x0,1,\"Hit\",0x1"));
        await Until(() => said.Any(s => s.StartsWith("Cut the") || s.StartsWith("Kept the whole")), 90, () => string.Join(" | ", said));

        // Both outcomes are searched, and the last of them must be a cut rather than keeping the
        // whole buffer.
        Assert.StartsWith("Cut the", said.Last(s => s.StartsWith("Cut the") || s.StartsWith("Kept the whole")));
        var clip = Assert.Single(Directory.GetFiles(videos, "Forever *.mp4", SearchOption.AllDirectories));
        Assert.Equal(ForeverPages.FolderName(now.AddSeconds(-18), "Ashenvale"), Path.GetFileName(Path.GetDirectoryName(clip)));
        var sidecar = JsonNode.Parse(File.ReadAllText(clip + ".alvevex.json"))!;
        Assert.Equal("Rogue-Realm-EU", (string?)sidecar["fight"]!["opponents"]![0]);
        // Lead, fight and tail add up to about 6 s; the range 3 to 12 s leaves room for cuts that
        // land off the exact times.
        Assert.InRange(Mp4.Duration(clip)!.Value.TotalSeconds, 3, 12);
    }

    [Fact]
    public async Task The_recorders_own_tests_keep_what_they_record_while_their_timers_tick()
    {
        TestData.Fresh();
        var (logs, videos, said) = (TestData.Folder(), TestData.Folder(), new List<string>());
        var settings = new AppSettings
        {
            RecordGames = true, RecordForever = true, WowLogsDir = logs, ForeverLogsDir = logs, VideosDir = videos, MoveForeverLogs = false,
            ObsGameCapture = false, ForeverBufferSeconds = 30, ForeverLeadSeconds = 1, ForeverTailSeconds = 1,
        };
        // With WoW closed a tick would stop the test game as over.
        using (var recorder = new Recorder(settings, s => { lock (said) said.Add(s); }))
        {
            recorder.Start();
            // No Wow process runs and no log line is written, yet the test game records for 5 s
            // and leaves one video whose bracket is Test.
            await recorder.RecordForAsync(TimeSpan.FromSeconds(5));
        }
        var video = Assert.Single(Directory.GetFiles(videos, "*.mp4"));
        var sidecar = JsonNode.Parse(File.ReadAllText(video + Recorder.SidecarSuffix))!;
        Assert.Equal(("Test", "the test ended"), ((string?)sidecar["bracket"], (string?)sidecar["stoppedBecause"]));

        // With Forever closed a tick would stop the replay buffer the test saves from.
        using (var forever = new ForeverRecorder(settings, s => { lock (said) said.Add(s); }))
        {
            forever.Start();
            await forever.TestAsync(TimeSpan.FromSeconds(5));
        }
        Assert.True(said.Any(s => s.StartsWith("Saved the PvP fight")), string.Join(" | ", said));
        // Forever clips are filed into subfolders, so the search goes through all directories.
        Assert.Single(Directory.GetFiles(videos, "Forever *.mp4", SearchOption.AllDirectories));
    }

    [Fact]
    public void The_oldest_videos_go_first_to_keep_under_the_size_limit()
    {
        var videos = TestData.Folder();
        var night = Directory.CreateDirectory(Path.Combine(videos, "Forever 2026-12-13 20-00 Ashenvale")).FullName;
        File.WriteAllText(Path.Combine(night, "WoWCombatLog-121326_200000.txt"), "");
        string Video(string dir, string name)
        {
            var path = Path.Combine(dir, name);
            // SetLength makes a 600 MiB file (600 << 20 bytes) without writing its contents; the
            // 1.1 s sleep puts each file's time more than a second after the one before, so their
            // order by age is clear.
            using (var f = File.Create(path)) f.SetLength(600L << 20);
            File.WriteAllText(path + Recorder.SidecarSuffix, "{}");
            Thread.Sleep(1100);
            return path;
        }
        Video(night, "Forever 2026-12-13 20-00-05.mp4");
        var (middle, newest) = (Video(videos, "b.mp4"), Video(videos, "c.mp4"));
        // Three 600 MiB files make 1800 MiB against a 1 GB limit. Removing the oldest, the whole
        // Forever night folder with its log, still leaves 1200 MiB, which is over, so the middle
        // file goes too; at 600 MiB it fits, and newest stays.
        Recorder.KeepWithinLimit(new AppSettings { VideoLimitGb = 1 }, videos, newest, _ => { });
        Assert.False(Directory.Exists(night));
        Assert.False(File.Exists(middle));
        Assert.True(File.Exists(newest));
    }

    [Fact]
    public void SetIni_says_whether_it_changed_the_profile()
    {
        var lines = new List<string> { "[General]", "Name=A", "", "[SimpleOutput]", "RecRB=true", "", "[Video]", "BaseCX=640" };
        Assert.False(ObsSetup.SetIni(lines, "SimpleOutput", "RecRB", "true", v => v == "true"));
        Assert.True(ObsSetup.SetIni(lines, "SimpleOutput", "RecRB", "false", v => v == "false"));
        Assert.True(ObsSetup.SetIni(lines, "SimpleOutput", "RecRBTime", "30", v => v == "30"));
        Assert.True(ObsSetup.SetIni(lines, "AdvOut", "RecRB", "true", v => v == "true"));
        // Traced: a key already matching the predicate is left alone and false returned, a
        // differing value is rewritten in place, a missing key is added at the end of its section
        // before the blank line, and a missing section is appended after a new blank line.
        Assert.Equal(new[] { "[General]", "Name=A", "", "[SimpleOutput]", "RecRB=false", "RecRBTime=30", "", "[Video]", "BaseCX=640", "", "[AdvOut]", "RecRB=true" }, lines);
    }

    [Fact]
    public void The_websocket_settings_come_from_config_json_else_global_ini()
    {
        var was = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var dir = TestData.Folder();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        try
        {
            // With no OBS config files at all, the defaults are server off, port 4455 and no
            // password.
            Assert.Equal(new ObsSetup.WebSocketConfig(false, 4455, null), ObsSetup.ReadConfig());
            Directory.CreateDirectory(Path.Combine(dir, "obs-studio", "plugin_config", "obs-websocket"));
            File.WriteAllText(Path.Combine(dir, "obs-studio", "global.ini"),
                "[OBSWebSocket]\nServerEnabled=true\nServerPort=4466\nAuthRequired=true\nServerPassword=ini\n");
            Assert.Equal(new ObsSetup.WebSocketConfig(true, 4466, "ini"), ObsSetup.ReadConfig());
            File.WriteAllText(Path.Combine(dir, "obs-studio", "plugin_config", "obs-websocket", "config.json"),
                "{\"server_enabled\":false,\"server_port\":4477,\"auth_required\":false,\"server_password\":\"json\"}");
            // config.json wins over global.ini when both exist, and with auth_required false the
            // password comes back null even though the file gives one.
            Assert.Equal(new ObsSetup.WebSocketConfig(false, 4477, null), ObsSetup.ReadConfig());
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", was); }
    }

    [Fact]
    public async Task Obs_commands_run_against_the_real_obs()
    {
        TestData.Fresh();
        var (code, text) = DiagnosticsTests.Run("--obs-test");
        Assert.True(code == 0, text);
        Assert.Contains("Records mp4 into", text);
        // A scene named ObsSetup.WowScene is made first so the scene test has the game's scene to
        // switch to and back from; the token gives the connection and the request 30 s together.
        using (var ct = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
        await using (var client = (await ObsSetup.ConnectAsync(false, ct.Token)).Obs!)
            await client.RequestAsync("CreateScene", new JsonObject { ["sceneName"] = ObsSetup.WowScene }, ct.Token);
        text = DiagnosticsTests.Run("--obs-scene-test").Out;
        Assert.Contains("Scene before: Scene.\n", text);
        Assert.Contains($"Scene for the game: {ObsSetup.WowScene}.\n", text);
        Assert.Contains("Scene after: Scene.\n", text);
        (code, text) = DiagnosticsTests.Run("--replay-stop");
        Assert.True(code == 0 && text.Contains("replay buffer"), text);
        (code, text) = DiagnosticsTests.Run("--obs-audio");
        Assert.True(code == 0, text);
        Assert.Contains("desktop1: Desktop Audio, 0.0 dB.", text);

        // A closed OBS has its profile changed and is opened on it (a running one is closed only on Windows).
        obs.Stop();
        // Polls for up to 20 s until ObsSetup sees no OBS process.
        await Until(() => !ObsSetup.Running(), 20, () => "OBS is still running");
        try
        {
            (code, text) = DiagnosticsTests.Run("--obs-buffer-off");
            Assert.True(code == 0, text);
            // A second --obs-test reads the edited profile back.
            Assert.Contains("Replay buffer: off in OBS's profile.", DiagnosticsTests.Run("--obs-test").Out);
        }
        finally
        {
            // The OBS it opened ends, and the collection's OBS starts again on its own profile.
            static string Env(Process p) { try { return File.ReadAllText($"/proc/{p.Id}/environ"); } catch (IOException) { return ""; } catch (UnauthorizedAccessException) { return ""; } }
            // Only OBS processes carrying the fixture's XDG_CONFIG_HOME came from the app, which
            // inherited the variable the fixture set, so only those are killed.
            foreach (var opened in Process.GetProcessesByName("obs").Where(p => Env(p).Contains("XDG_CONFIG_HOME=" + Path.Combine(obs.Dir, "config"))))
            {
                opened.Kill();
                opened.WaitForExit();
            }
            // The script writes OBS's config afresh, so the profile change made above does not
            // carry into later tests.
            obs.Start();
        }
    }
}
