using System.Windows.Forms;
using AlveVex.Desktop;
using Microsoft.Web.WebView2.WinForms;

namespace AlveVex.Tests;

// The window as Program starts it, in an isolated data folder, under Xvfb with the WebView2 stand-in.
public sealed class WindowTests
{
    readonly string _data = TestData.Fresh();
    readonly string _videos = TestData.Folder(), _logs = TestData.Folder();

    public WindowTests() => File.WriteAllText(Path.Combine(_data, "settings.json"),
        $$"""{"ServerUrl":"http://127.0.0.1:9","VideosDir":{{Json(_videos)}},"WowLogsDir":{{Json(_logs)}},"DevNotesImported":true}""");

    static string Json(string s) => System.Text.Json.JsonSerializer.Serialize(s);

    static void Pump(Func<bool> done)
    {
        var until = DateTime.Now.AddSeconds(15);
        while (!done() && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(20); }
    }

    static IEnumerable<Control> Controls(Control c) => c.Controls.Cast<Control>().SelectMany(x => Controls(x).Prepend(x));

    /// <summary>The window as Program opens it, on the tests' window thread; closed after the work.</summary>
    static void Open(Action<MainForm> work) => TestData.OnUi(() =>
    {
        var form = new MainForm(minimized: false, firstRun: false);
        form.Show();
        try
        {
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
            Pump(() => form.Page!.Contains("https://videos.alvevex.invalid/Arena%201.mp4"));
            Assert.Contains("<video id=\"vid\" src=\"https://videos.alvevex.invalid/Arena%201.mp4\"", form.Page);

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
            form.Receive("""{"type":"note","text":"not ours","target":"live"}""", "https://elsewhere.example/");

            var notes = AppSettings.Load().Notes;
            Assert.Equal(new[] { "note", "mark" }, notes.Select(n => n.Kind));
            Assert.All(notes, n => Assert.Equal((NoteBook.Clock(t), NoteBook.Clock(t.AddSeconds(20)), 1), (n.Visit, n.RoundStart, n.Round)));
            Assert.Equal("kick the healer", notes[0].Text);
        });
    }
}
