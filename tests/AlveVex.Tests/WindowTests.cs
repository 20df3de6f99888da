/*
 * Opens MainForm the way Program does, on TestData's UI thread, with a fresh data folder and a
 * settings file naming temporary video and log folders. The tests then act on the window through
 * page messages, view navigation and synthesized mouse messages. Pump lets queued work run until a
 * condition holds or 15 seconds pass, and Open calls Exit even when the work throws. The last test
 * drives YouTubeQueueForm against an in-process Server instead of the main window.
 */
using System.Net;
using System.Windows.Forms;
using AlveVex.Desktop;
using AlveVex.Site;
using Microsoft.Web.WebView2.WinForms;

namespace AlveVex.Tests;

// The window as Program starts it, in an isolated data folder, under Xvfb with the WebView2 stand-in.
public sealed class WindowTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own data, video and log
    /// folders before the constructor writes settings.json.
    /// </summary>
    readonly string _data = TestData.Fresh();
    readonly string _videos = TestData.Folder(), _logs = TestData.Folder();

    /// <summary>
    /// settings.json is written before any window opens, so MainForm reads these folders when it
    /// starts.
    /// </summary>
    public WindowTests() => File.WriteAllText(Path.Combine(_data, "settings.json"),
        $$"""{"ServerUrl":"http://127.0.0.1:9","VideosDir":{{Json(_videos)}},"WowLogsDir":{{Json(_logs)}},"DevNotesImported":true}""");

    /// <summary>
    /// Serializing yields a quoted JSON string with backslashes and quotes escaped, so Windows
    /// paths splice into the JSON text as valid strings.
    /// </summary>
    static string Json(string s) => System.Text.Json.JsonSerializer.Serialize(s);

    static void Pump(Func<bool> done)
    {
        var until = DateTime.Now.AddSeconds(15);
        // On timeout Pump returns quietly, and the assertion that follows reports the failure.
        while (!done() && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(20); }
    }

    /// <summary>
    /// Returns every descendant, each followed by its own descendants, without the root itself.
    /// </summary>
    static IEnumerable<Control> Controls(Control c) => c.Controls.Cast<Control>().SelectMany(x => Controls(x).Prepend(x));

    /// <summary>A click as the system hands it to the control: the button's down and up messages at a point of it.</summary>
    static void Click(Control c, int x, int y, bool right = false)
    {
        // These are the Win32 button messages: left down and up, or right down and up. wParam
        // carries the button held, and 0 on release.
        foreach (var (message, buttons) in right ? new[] { (0x204, 2), (0x205, 0) } : new[] { (0x201, 1), (0x202, 0) })
        {
            // lParam packs the point with y in the high 16 bits and x in the low, so (20, 10)
            // becomes 10 << 16 | 20 = 655380.
            var m = Message.Create(c.Handle, message, (IntPtr)buttons, (IntPtr)((y << 16) | x));
            // Handing the message to WindowTarget delivers it straight to the control's window
            // procedure, with no message queue.
            c.WindowTarget.OnMessage(ref m);
        }
    }

    /// <summary>Finds the menu the window opens by the messages it is sent.</summary>
    sealed class OpenMenu : IMessageFilter
    {
        public ContextMenuStrip? Menu;
        /// <summary>
        /// Keeps the first visible ContextMenuStrip that any message is addressed to. It returns
        /// false so each message is still delivered.
        /// </summary>
        public bool PreFilterMessage(ref Message m) { Menu ??= Control.FromHandle(m.HWnd) is ContextMenuStrip { Visible: true } open ? open : null; return false; }
    }

    /// <summary>The window as Program opens it, on the tests' window thread; closed after the work.</summary>
    static void Open(Action<MainForm> work) => TestData.OnUi(() =>
    {
        var form = new MainForm(minimized: false, firstRun: false);
        form.Show();
        try
        {
            // Page stays null until the view has shown something, so the work starts only after
            // the first page.
            Pump(() => form.Page is not null);
            work(form);
        }
        finally { form.Exit(); }
    });

    [Fact]
    public void Library_lists_a_recorded_game_plays_it_and_deletes_it_with_its_sidecar()
    {
        var video = Path.Combine(_videos, "Arena 1.mp4");
        File.WriteAllBytes(video, new byte[1024]);
        File.WriteAllText(video + Recorder.SidecarSuffix,
            """{"recordingStarted":"2026-01-10 20:15:00.000","recordingStopped":"2026-01-10 20:19:30.000","bracket":"Rated Solo Shuffle","rounds":[],"starred":true}""");
        Open(form =>
        {
            var row = Assert.IsType<LibraryRow>(Assert.Single(Controls(form).OfType<LibraryList>().Single().Items.Cast<object>()));
            Assert.Equal(("Rated Solo Shuffle", true, "Arena 1.mp4"), (row.Title, row.Starred, row.File));

            // The link as the page's click hands it to the view.
            Controls(form).OfType<WebView2>().Single().CoreWebView2!.Navigate("mc-app://video/Arena%201.mp4");
            // The view answers asynchronously, so the test pumps until Page holds the video's URL.
            Pump(() => form.Page!.Contains("https://videos.alvevex.invalid/Arena%201.mp4"));
            Assert.Contains("<video id=\"vid\" src=\"https://videos.alvevex.invalid/Arena%201.mp4\"", form.Page);

            // Delete takes the library entry and removes the video, its sidecar and its list row.
            form.Delete(VideoLibrary.Load(_videos).Single());
            Assert.False(File.Exists(video) || File.Exists(video + Recorder.SidecarSuffix));
            Assert.Empty(Controls(form).OfType<LibraryList>().Single().Items);
        });
    }

    [Fact]
    public void Notes_and_marks_from_the_page_go_to_the_live_game()
    {
        // A log that was there before the app started is read as history: it feeds the live game only.
        var t = DateTime.Now.AddSeconds(-30);
        // Formats times as the log lines below write them, whatever the machine's culture.
        string At(int s) => t.AddSeconds(s).ToString("M/d/yyyy HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
        File.WriteAllText(Path.Combine(_logs, "WoWCombatLog-010126_200000.txt"),
            $"{At(0)}  ZONE_CHANGE,1552,\"Ashamane's Fall\",0\n{At(20)}  ARENA_MATCH_START,1552,33,Rated Solo Shuffle,1\n");
        Open(form =>
        {
            // The recorder reads the logs a second after the window starts.
            var read = DateTime.Now.AddSeconds(3);
            Pump(() => DateTime.Now > read);
            const string page = "https://app.alvevex.invalid/page/1";
            form.Receive("""{"type":"note","text":"kick the healer","target":"live","mark":null}""", page);
            form.Receive("""{"type":"mark"}""", page);
            // This message comes from another origin and is dropped, so only two notes are stored.
            form.Receive("""{"type":"note","text":"not ours","target":"live"}""", "https://elsewhere.example/");

            var notes = AppSettings.Load().Notes;
            Assert.Equal(new[] { "note", "mark" }, notes.Select(n => n.Kind));
            // Both notes carry the zone change time as the visit, the match start 20 s later as
            // the round start, and round 1.
            Assert.All(notes, n => Assert.Equal((NoteBook.Clock(t), NoteBook.Clock(t.AddSeconds(20)), 1), (n.Visit, n.RoundStart, n.Round)));
            Assert.Equal("kick the healer", notes[0].Text);
        });
    }

    [Fact]
    public void Forever_pages_show_the_saved_fights_and_observer_pages_what_was_looked_at()
    {
        // Forever's folder (its logs are not there yet) with the observer addon's saved data, and two fights of one game.
        var game = Path.Combine(TestData.Folder(), "_forever_");
        var saved = Path.Combine(game, "WTF", "Account", "ACC", "SavedVariables", "AlveVexObserver.lua");
        Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
        File.WriteAllText(saved, DiagnosticsTests.Observer);
        var settings = Path.Combine(_data, "settings.json");
        // Adds ForeverLogsDir by putting it right after the opening brace of the settings text.
        File.WriteAllText(settings, File.ReadAllText(settings).Replace("{", "{\"ForeverLogsDir\":" + Json(Path.Combine(game, "Logs")) + ","));
        // Two clips from one log, three minutes apart, are expected to count as one game of two
        // fights.
        DiagnosticsTests.Clip(_videos, "21:02:00", "Ashenvale", "Foe-Area52-US", true, "WoWCombatLog-121326_210000.txt");
        DiagnosticsTests.Clip(_videos, "21:05:00", "Ashenvale", "Two-Area52-US", false, "WoWCombatLog-121326_210000.txt");
        Open(form =>
        {
            string Shown() => WebUtility.HtmlDecode(form.Page!);
            var section = Controls(form).OfType<SectionSwitch>().Single();
            // A click three quarters across the section switch picks the section that lists saved
            // fights.
            Click(section, section.Width * 3 / 4, section.Height / 2);
            Assert.Contains("2 fights saved, the last Sun 13 Dec, 21:05.", Shown());

            var list = Controls(form).OfType<LibraryList>().Single();
            // Selecting the first row shows that game's summary.
            list.SelectedIndex = 0;
            Assert.Contains("Sun 13 Dec, 21:02 to 21:05 · 2 fights · 1 kill · died 1 time", Shown());

            // The game's row menu: every fight with one of its opponents.
            var menus = new OpenMenu();
            Application.AddMessageFilter(menus);
            // A right click near the top of the list opens the row menu, which the filter catches
            // once it is visible.
            Click(list, 20, 10, right: true);
            Pump(() => menus.Menu is not null);
            // The filter is removed once the menu is found, so it does not keep watching messages
            // afterwards.
            Application.RemoveMessageFilter(menus);
            menus.Menu!.Items.Cast<ToolStripItem>().Single(i => i.Text == "Every fight with Foe").PerformClick();
            Assert.Contains("1 fight · you killed them 1 time · you died 0 times", Shown());

            Click(Controls(form).OfType<NavItem>().Single(n => n.Text == "What you looked at"), 20, 20);
            Assert.Contains("1 items looked at.", Shown());
            Assert.Contains("1g 50s to 1g 40s · 25 listed · you looked at this", Shown());

            // A look's link, as the page's click hands it to the view.
            Controls(form).OfType<WebView2>().Single().CoreWebView2!.Navigate("mc-app://look/item:190320");
            Pump(() => form.Page!.Contains("Latest price"));
            Assert.Contains("<td>Latest price</td><td>1g 40s, 25 listed", Shown());
        });
    }

    [Fact]
    public void The_upload_queue_stops_at_the_websites_answer_that_no_channel_is_linked()
    {
        var video = Path.Combine(_videos, "Arena 2.mp4");
        File.WriteAllBytes(video, new byte[1024]);
        File.WriteAllText(video + Recorder.SidecarSuffix, $$"""{"recordingStarted":"{{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}}","bracket":"3v3","rounds":[]}""");
        // The server accepts k1, and the queue's upload is answered that no channel is linked.
        using var site = new Server(TestData.FreePort(), TestData.Folder(), ["k1"]);
        TestData.OnUi(() =>
        {
            var item = new YouTubeQueueForm.Item(VideoLibrary.Load(_videos).Single(), "lobby-1", "3v3 in Nagrand", "Me");
            using var form = new YouTubeQueueForm(new AppSettings { Key = "k1", ServerUrl = site.Url }, [item], _ => { });
            form.Show();
            Controls(form).OfType<Button>().Single(b => b.Text == "Upload 1 game").PerformClick(); // a game of today is ticked
            // The answer arrives asynchronously, so the test pumps until the label appears.
            Pump(() => Controls(form).OfType<Label>().Any(l => l.Text.StartsWith("Link your YouTube channel first")));
            Assert.Contains(Controls(form).OfType<Label>(), l => l.Text.StartsWith("Link your YouTube channel first"));
        });
    }
}
