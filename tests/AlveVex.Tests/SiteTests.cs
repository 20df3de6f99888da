/*
 * Runs the desktop side's site jobs against an in-process Server that has its own port and data
 * folder. The tests check the files that land in that folder and the replies read back through
 * ApiClient or plain HTTP. Each test points AppSettings or ApiClient at the server's URL with the
 * one accepted key, or on purpose at a wrong key or an unused port. Covered are market scan
 * sharing, note sending with retry, log sync with resume and copy, a rejected key, and downloading
 * an update checked against a published hash.
 */
using System.Reflection;
using System.Text.Json;
using AlveVex.Desktop;
using AlveVex.Site;

namespace AlveVex.Tests;

/// <summary>The website's jobs (prices, notes, log sync, update check) against the stand-in site, run in-process.</summary>
public class SiteTests
{
    const string Key = "test-key";

    /// <summary>
    /// Each server gets an unused port and its own data folder unless one is passed, and it accepts
    /// only Key. The app path and version give it a file to serve as an update.
    /// </summary>
    static Server Site(string? data = null, string? app = null, string? version = null) =>
        new(TestData.FreePort(), data ?? TestData.Folder(), [Key], app, version);

    // A rated 3v3 in Nagrand Arena, written by Me-Realm (flags 0x511), won by team 0 at 1850.
    const string Arena = """
        9/24/2024 14:14:30.100  ZONE_CHANGE,1505,"Nagrand Arena",0
        9/24/2024 14:15:00.340  ARENA_MATCH_START,1505,33,3v3,1
        9/24/2024 14:15:00.341  COMBATANT_INFO,Player-1-0001,0,1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16,17,18,19,20,5000,262,[(62075,80001,1)],(0,0,0,0)
        9/24/2024 14:15:00.342  COMBATANT_INFO,Player-1-0002,1,1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16,17,18,19,20,5000,64,[(62075,80001,1)],(0,0,0,0)
        9/24/2024 14:15:05.000  SPELL_DAMAGE,Player-1-0001,"Me-Realm",0x511,0x0,Player-1-0002,"Foe-Realm",0x548,0x0,188196
        9/24/2024 14:17:00.000  ARENA_MATCH_END,0,120,1850,1790

        """;

    [Fact]
    public async Task A_market_pass_shares_new_scans_and_gear_and_writes_the_pooled_prices()
    {
        var data = TestData.Folder();
        // The site's folder is made before Fresh switches the app's data folder, so the site and
        // the app keep separate files.
        TestData.Fresh();
        using var site = Site(data);
        var game = TestData.Folder();
        Directory.CreateDirectory(Path.Combine(game, "Logs"));
        Directory.CreateDirectory(Path.Combine(game, "Interface", "AddOns", "AlveVexObserver"));
        var sv = Directory.CreateDirectory(Path.Combine(game, "WTF", "Account", "ME", "SavedVariables")).FullName;
        var file = Path.Combine(sv, "AlveVexObserver.lua");
        File.WriteAllText(file, """
            AlveVexObserverDB = {
            ["lastScan"] = {["t"] = 1700003600, ["region"] = "EU", ["realm"] = "Argent Dawn", ["faction"] = "Horde", ["n"] = 2, ["prices"] = {[2589] = {100, 7}, [2592] = {900, 1}}},
            ["prevScan"] = {["t"] = 1700000000, ["region"] = "EU", ["realm"] = "Argent Dawn", ["faction"] = "Horde", ["n"] = 1, ["prices"] = {[2589] = {120, 4}}},
            ["tracked"] = {[2589] = true},
            ["items"] = {["build"] = "11.0.5", ["done"] = 1, ["got"] = {[19019] = {"Thunderfury"}}},
            ["vendorLists"] = {[1234] = {["name"] = "Bob", ["t"] = 1700000100, ["items"] = {}}},
            }
            """);
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(-1));
        var share = new MarketShare(new AppSettings { Key = Key, ServerUrl = site.Url, ForeverLogsDir = Path.Combine(game, "Logs"), ShareScans = true }, _ => { });
        // RunAsync is not public, so one market pass is started through reflection and the
        // returned Task is awaited directly.
        await (Task)typeof(MarketShare).GetMethod("RunAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(share, [CancellationToken.None])!;

        // Both lastScan and prevScan are uploaded, one file each.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(data, "scans")).Length);
        Assert.Equal(["items-00001.json", "vendors-00001.json"],
            Directory.GetFiles(data, "*.json", SearchOption.AllDirectories)
                .Where(f => Path.GetFileName(Path.GetDirectoryName(f)) == "gear").Select(Path.GetFileName).OrderBy(n => n));
        var lua = File.ReadAllText(Path.Combine(game, "Interface", "AddOns", "AlveVexObserver", "Market.lua"));
        // Newest reading, the one before it, no time-left split, lowest, scans, median, readings.
        Assert.Contains("[2589] = {1700003600, 100, 7, 1700000000, 120, 4, nil, nil, nil, nil, 100, 2, 110, 2},", lua);
        // 1699920000 is both scan times, 1700003600 and 1700000000, rounded down to a multiple of
        // 86400. The two scans therefore fall in one entry, with lowest 100 and median 110 of 100
        // and 120.
        Assert.Contains("[2589] = \";1699920000:100:110:7:2;\"", lua);
        Assert.Contains("market = \"EU-Argent Dawn-Horde\"", lua);
    }

    [Fact]
    public async Task Notes_are_taken_a_blank_one_is_refused_and_a_site_out_of_reach_means_later()
    {
        TestData.Fresh();
        using var site = Site();
        var book = new NoteBook(new AppSettings(), _ => { });
        var good = book.Add("note", "Trinket the stun");
        // A text of only spaces counts as blank.
        var blank = book.Add("note", "   ");
        using (var api = new ApiClient(site.Url, Key)) await book.FlushAsync(api, default);
        Assert.True(good.Sent);
        // The refusal reason is kept on the note, and the note stays unsent.
        Assert.Equal(("the note has no text", false), (blank.Refused, blank.Sent));
        // A refused note that is written again is sent again.
        book.Write(blank.Id, "Kick the heal");
        using (var api = new ApiClient(site.Url, Key)) await book.FlushAsync(api, default);
        Assert.True(blank.Sent);

        var later = book.Add("next", "Open on the healer");
        // Nothing listens on a freshly freed port, so the send fails. The note is then neither
        // sent nor refused, and it waits for a later flush.
        using (var api = new ApiClient("http://127.0.0.1:" + TestData.FreePort(), Key)) await book.FlushAsync(api, default);
        Assert.Equal((false, null), (later.Sent, later.Refused));
    }

    [Fact]
    public async Task A_sync_pass_uploads_and_copies_the_logs_hands_notes_on_and_sends_the_live_game()
    {
        var data = TestData.Folder();
        TestData.Fresh();
        using var site = Site(data);
        var logs = TestData.Folder();
        var copy = Path.Combine(TestData.Folder(), "copy");
        var log = Path.Combine(logs, "WoWCombatLog-092424_141400.txt");
        File.WriteAllText(log, Arena);
        // With MoveTo set, the pass copies each log to that folder as well as uploading it.
        var s = new AppSettings { Key = Key, ServerUrl = site.Url, WowLogsDir = logs, MoveTo = copy };
        var live = new LiveGame();
        // Feeding the log's lines through LiveGame gives the pass a live game to send, which the
        // site writes as live.json.
        foreach (var line in File.ReadLines(log)) live.OnLine(line);
        var notes = new NoteBook(s, _ => { });
        var note = notes.Add("note", "gg");
        await new Syncer(s, _ => { }, live, notes).PassAsync(default);

        Assert.Equal(File.ReadAllBytes(log), File.ReadAllBytes(Path.Combine(copy, Path.GetFileName(log))));
        // The saved offset equals the file's length, so every byte was uploaded. Progress is keyed
        // by the file name alone.
        Assert.Equal(new FileInfo(log).Length, s.FileProgress[Path.GetFileName(log)].Offset);
        Assert.True(note.Sent);
        using var api = new ApiClient(site.Url, Key);
        var g = Assert.Single(await api.GamesAsync(default));
        Assert.Equal(("3v3 in Nagrand Arena, won", "Me-Realm"), (g.Title, g.Character));
        // The games page the window's view opens (it sends no key), and the game's page behind its link.
        using var http = new HttpClient();
        // The page is fetched with a plain HttpClient and no key, as the window's view fetches it.
        Assert.Contains($"<a href=\"/wow/coach/lobby/{g.Lobby}\">3v3 in Nagrand Arena, won</a> 24 Sep 2024, 14:15:00", await http.GetStringAsync(site.Url + "/wow/coach"));
        Assert.Contains("<p>3v3</p>", await http.GetStringAsync(site.Url + "/wow/coach/lobby/" + g.Lobby));
        using var snap = JsonDocument.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(data, "live.json", SearchOption.AllDirectories))));
        var me = snap.RootElement.GetProperty("players")[0];
        // The player appears by name without its realm, with the 1850 from the match end line as
        // best.
        Assert.Equal(("Me", 1850), (me.GetProperty("name").GetString(), me.GetProperty("best").GetInt32()));
    }

    [Fact]
    public async Task Sync_resumes_from_its_offset_after_a_restart_and_starts_over_when_a_log_shrinks()
    {
        var data = TestData.Folder();
        TestData.Fresh();
        using var site = Site(data);
        var logs = TestData.Folder();
        var log = Path.Combine(logs, "WoWCombatLog-1.txt");
        File.WriteAllText(log, "line one\n");
        var s = new AppSettings { Key = Key, ServerUrl = site.Url, WowLogsDir = logs };
        await new Syncer(s, _ => { }).PassAsync(default);
        // The site's stored copy of the log, found anywhere under its data folder.
        var held = Assert.Single(Directory.GetFiles(data, "WoWCombatLog-1.txt", SearchOption.AllDirectories));
        // Marked on the site's side: only bytes past the offset are sent again.
        File.WriteAllText(held, "LINE ONE\n");
        File.AppendAllText(log, "line two\n");
        // A new Syncer with settings loaded from disk acts as a restart, so the offset must come
        // from the saved file and not from s.
        await new Syncer(AppSettings.Load(), _ => { }).PassAsync(default);
        // The upper-case first line survives, so only "line two\n" was sent and appended.
        Assert.Equal("LINE ONE\nline two\n", File.ReadAllText(held));

        // The log is now 4 bytes, shorter than the 18 already synced. The pass starts from zero
        // and replaces the stored copy, leaving offset 4.
        File.WriteAllText(log, "new\n");
        var again = AppSettings.Load();
        await new Syncer(again, _ => { }).PassAsync(default);
        Assert.Equal("new\n", File.ReadAllText(held));
        Assert.Equal(4, again.FileProgress["WoWCombatLog-1.txt"].Offset);
    }

    [Fact]
    public async Task A_refused_key_throws_KeyRejected_and_the_sync_still_copies_the_logs()
    {
        TestData.Fresh();
        using var site = Site();
        using (var api = new ApiClient(site.Url, "not-the-key"))
            await Assert.ThrowsAsync<ApiClient.KeyRejectedException>(() => api.ShareScanAsync("{}", default));

        var logs = TestData.Folder();
        var copy = Path.Combine(TestData.Folder(), "copy");
        File.WriteAllText(Path.Combine(logs, "WoWCombatLog-1.txt"), "line\n");
        var told = new List<string>();
        var sync = new Syncer(new AppSettings { Key = "not-the-key", ServerUrl = site.Url, WowLogsDir = logs, MoveTo = copy }, told.Add);
        await sync.PassAsync(default);
        // Two passes with the rejected key still produce a single message in told, while the copy
        // to MoveTo goes ahead.
        await sync.PassAsync(default);
        Assert.Equal("line\n", File.ReadAllText(Path.Combine(copy, "WoWCombatLog-1.txt")));
        Assert.Single(told);
    }

    [Fact]
    public async Task An_update_is_seen_fetched_and_checked_and_one_that_fails_its_hash_is_refused()
    {
        TestData.Fresh();
        var app = Path.Combine(TestData.Folder(), "AlveVex.exe");
        var bytes = new byte[1_100_000];
        // A fixed seed makes the 1.1 MB of bytes identical on every run.
        new Random(7).NextBytes(bytes);
        (bytes[0], bytes[1]) = ((byte)'M', (byte)'Z');
        File.WriteAllBytes(app, bytes);
        // The build part is TickCount masked to 0..32767, so the version differs between runs.
        // NewerAsync must then return exactly this version.
        var version = new Version(99, 0, Environment.TickCount & 0x7fff);
        using var site = Site(app: app, version: version.ToString());

        Assert.Equal(version, await Updater.NewerAsync(site.Url, default));
        var path = await Updater.DownloadAsync(site.Url, version, _ => { }, default);
        // The downloaded file matches the served bytes exactly.
        Assert.Equal(bytes, File.ReadAllBytes(path!));
        File.Delete(path!);

        // The file served changes after its hash was published.
        bytes[500] ^= 1;
        File.WriteAllBytes(app, bytes);
        var told = new List<string>();
        // The bad download gives null, leaves no file at the earlier path, and reports one message
        // naming the hash mismatch.
        Assert.Null(await Updater.DownloadAsync(site.Url, version, told.Add, default));
        Assert.False(File.Exists(path));
        Assert.Contains("did not match the website's hash", Assert.Single(told));
    }
}
