/*
 * The app's main window builds the side bar, the top bar and a WebView2, then creates, wires and
 * starts the background parts, whose events reach it through Ui on the window's thread. The
 * library list is rebuilt by Fill from the videos folder, with _rows holding, index for index, the
 * VideoEntry or Forever fight group behind each list item. Every view is an action kept in _view:
 * Open runs it at once when the page host exists, StartWebAsync runs it once WebView2 is ready,
 * and Reload runs it again when it was opened as reloading. Pages talk back by navigating to
 * mc-app: addresses, handled by Go, or by posting messages, handled by Receive. The This game page
 * is kept current by PostState, which Tick calls whenever the live game's version changes.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace AlveVex.Desktop;

/// <summary>
/// The program's window. It creates and starts every background part, and shows the recorded games,
/// the Forever fights and every page in one WebView2. Closing it keeps the app in the tray.
/// </summary>
internal sealed class MainForm : Form
{
    const string VideoHost = "videos.alvevex.invalid";
    /// <summary>
    /// The id given to RegisterHotKey. WndProc matches it against WParam, and OnFormClosed uses it
    /// to unregister.
    /// </summary>
    const int HotKey = 1;

    /// <summary>
    /// Loaded once and shared by reference with every background part and with SettingsForm.
    /// </summary>
    readonly AppSettings _settings = AppSettings.Load();
    readonly LiveGame _live = new();
    readonly NoteBook _notes;
    readonly Recorder _recorder;
    readonly ForeverRecorder _forever;
    readonly MarketShare _market;
    readonly Syncer _sync;
    /// <summary>
    /// Cancelled first in OnFormClosed. Its token is passed to the update check and to the website
    /// games request in UploadAsync.
    /// </summary>
    readonly CancellationTokenSource _closing = new();

    readonly SectionSwitch _section = new() { Dock = DockStyle.Top };
    readonly NavItem _thisGame = new("\uE7FC", "This game") { Dock = DockStyle.Top };
    readonly NavItem _website = new("\uE774", "Your games") { Dock = DockStyle.Top };
    readonly NavItem _overview = new("\uE80F", "Overview") { Dock = DockStyle.Top };
    readonly NavItem _looked = new("\uE7B3", "What you looked at") { Dock = DockStyle.Top };
    readonly Label _listName = new() { Dock = DockStyle.Top, Height = 34, Font = Theme.Small, ForeColor = Theme.Subtle, BackColor = Theme.Panel, TextAlign = ContentAlignment.BottomLeft };
    readonly LibraryList _library = new() { Dock = DockStyle.Fill };
    readonly RecordLight _light = new();
    readonly Button _settingsButton = Theme.Button("Settings", false);
    readonly Button _upload = Theme.Button("Upload to YouTube", false);
    readonly WebView2 _web = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Theme.Frame };
    readonly NotifyIcon _tray = new() { Text = "AlveVex" };
    /// <summary>
    /// Ticks every second. Tick posts the live state when it changed, and does its slower work only
    /// on every fifth tick.
    /// </summary>
    readonly System.Windows.Forms.Timer _tick = new() { Interval = 1000 };

    // Behind each library row: a VideoEntry, or one Forever game's fights.
    readonly List<object> _rows = new();
    /// <summary>
    /// The folder's videos as of the last Fill. Group, Go, ShowForever and UploadAsync all read
    /// this list rather than the disk.
    /// </summary>
    List<VideoEntry> _videos = new();
    /// <summary>
    /// Stays null until StartWebAsync has a working CoreWebView2. Until then Open only stores the
    /// view.
    /// </summary>
    PageHost? _host;
    /// <summary>
    /// The view last chosen. StartWebAsync replays it once the page view starts, and Reload replays
    /// it when _viewReloads is set.
    /// </summary>
    Action? _view;
    /// <summary>
    /// _filling stops Picked from reacting to selection changes the code makes itself. _onThisGame
    /// limits PostState to the This game page. _hidden keeps the window invisible. _exiting lets a
    /// user close go through. _webStarted starts WebView2 only once.
    /// </summary>
    bool _viewReloads, _onThisGame, _filling, _hidden, _exiting, _recording, _webStarted;
    /// <summary>
    /// Starting at -1 makes the first Tick post the state, unless _live.Version is also -1. _ticks
    /// counts every tick so Tick can pick ticks 1, 6, 11 and so on.
    /// </summary>
    int _postedVersion = -1, _ticks;

    /// <summary>The last page the window showed, as HTML.</summary>
    internal string? Page { get; private set; }

    public MainForm(bool minimized, bool firstRun)
    {
        // A first run is never started hidden, so the window appears and its Shown handler can
        // open the settings.
        _hidden = minimized && !firstRun;
        Text = "AlveVex";
        Icon = Theme.AppIcon();
        BackColor = Theme.Frame;
        ForeColor = Theme.Ink;
        Font = Theme.Ui;
        ClientSize = new Size(1280, 800);
        MinimumSize = new Size(900, 600);
        StartPosition = FormStartPosition.CenterScreen;
        Padding = new Padding(8);

        // Width 320 with 10 px padding holds the section switch, the four nav items, the list
        // heading and the library list.
        var side = new RoundPanel { Dock = DockStyle.Left, Width = 320, Padding = new Padding(10) };
        // Docking lays out the last added first, so the switch ends up on top.
        side.Controls.AddRange(new Control[] { _library, _listName, _looked, _overview, _website, _thisGame, _section });
        // Right-to-left flow puts _light at the far right, with Settings and Upload to its left.
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 52, FlowDirection = FlowDirection.RightToLeft, BackColor = Theme.Frame, Padding = new Padding(0, 4, 0, 0) };
        bar.Controls.AddRange(new Control[] { _light, _settingsButton, _upload });
        var body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Frame, Padding = new Padding(8, 0, 0, 0) };
        body.Controls.Add(_web);
        body.Controls.Add(bar);
        Controls.Add(body);
        Controls.Add(side);

        // The What you looked at view is opened as reloading, so every Reload reads the observer
        // data again.
        _section.Picked += Section;
        _thisGame.Click += (_, _) => ShowThisGame();
        _website.Click += (_, _) => ShowSite();
        _overview.Click += (_, _) => ShowForever();
        _looked.Click += (_, _) => Open(_looked, () => Html(ObserverPages.LookedOverview(Observer()!, _settings)), true);
        // Right-clicking empty space gives an index of -1, which RowMenu ignores.
        _library.SelectedIndexChanged += (_, _) => Picked();
        _library.MouseUp += (_, e) => { if (e.Button == MouseButtons.Right) RowMenu(_library.IndexFromPoint(e.Location), e.Location); };
        _light.Click += (_, _) => OpenSettings();
        _settingsButton.Click += (_, _) => OpenSettings();
        _upload.Click += async (_, _) => await UploadAsync();
        _tick.Tick += (_, _) => Tick();
        // Coming back to the window rereads the folder, so files changed meanwhile show up.
        Activated += (_, _) => Fill();

        var menu = DarkMenu.Create();
        DarkMenu.Item(menu, "Open AlveVex", ShowWindow, bold: true);
        DarkMenu.Item(menu, "Mark the moment", Mark, "Ctrl+Shift+M");
        DarkMenu.Line(menu);
        DarkMenu.Item(menu, "Exit", Exit);
        _tray.Icon = Icon;
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => ShowWindow();
        _tray.Visible = true;

        // The background parts: each runs on its own timer and tells the window through events.
        _notes = new NoteBook(_settings, Log);
        _notes.ImportDevNotes();
        // Handlers from the background parts go through Ui, so they run on the window's thread.
        // RoundStarted below goes straight to the notebook, on whatever thread raises it.
        _notes.Changed += () => Ui(PostState);
        _live.RoundStarted += _notes.OnRoundStarted;
        _recorder = new Recorder(_settings, Log, _live);
        // When a recording stops, Fill lists the new video.
        _recorder.RecordingChanged += on => Ui(() =>
        {
            _recording = on;
            _tray.Text = on ? "AlveVex: recording this game" : "AlveVex";
            Light();
            if (!on) Fill();
        });
        _forever = new ForeverRecorder(_settings, Log);
        // Reload both refills the library and reruns a reloading view such as the Forever
        // overview.
        _forever.Saved += () => Ui(Reload);
        _forever.LogsFound += () => Ui(Reload);
        _market = new MarketShare(_settings, Log);
        _sync = new Syncer(_settings, Log, _live, _notes);
        _sync.ExperienceChanged += () => Ui(PostState);
        // The parts start only after every handler is attached, so an event raised right after
        // Start already has its handler.
        _recorder.Start();
        _forever.Start();
        _market.Start();
        _sync.Start();

        // Fills the library and picks This game. _host is still null here, so the page is stored
        // and only shown by StartWebAsync.
        Section(0);
        Light();
        _tick.Start();
        // BeginInvoke lets the Shown handler return and the window paint before the modal settings
        // dialog opens.
        Shown += (_, _) => { if (firstRun) BeginInvoke(() => OpenSettings()); };
        // Not awaited. UpdateAsync catches its own exceptions.
        _ = UpdateAsync();
    }

    // ---------- the window itself ----------

    /// <summary>Brings the window forward: from the tray, or when a second copy was started.</summary>
    public void ShowWindow()
    {
        // _hidden must be cleared before Show, or SetVisibleCore would force the window invisible
        // again.
        _hidden = false;
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>A --minimized start keeps the window in the tray, with its handle made so it can be called on.</summary>
    protected override void SetVisibleCore(bool value)
    {
        // A hidden start still creates the handle, because Ui returns early without one and the
        // hot key needs one.
        if (_hidden)
        {
            if (!IsHandleCreated) CreateHandle();
            value = false;
        }
        base.SetVisibleCore(value);
        // WebView2 is created only the first time the window really becomes visible, so a tray
        // start puts it off until the window is opened.
        if (value && !_webStarted) { _webStarted = true; _ = StartWebAsync(); }
    }

    [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr hwnd, int id);

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Done here so the title bar and hot key are set each time a handle is created.
        Theme.DarkTitleBar(this);
        // Ctrl+Shift+M, no repeat: marks the moment from inside WoW.
        try { if (!RegisterHotKey(Handle, HotKey, 0x2 | 0x4 | 0x4000, (uint)Keys.M)) Log("Ctrl+Shift+M is taken by another program, so it does not mark the moment."); }
        catch { /* no user32: no hot key */ }
    }

    protected override void WndProc(ref Message m)
    {
        // The message still goes on to the base handler after marking.
        if (m.Msg == 0x0312 && (int)m.WParam == HotKey) Mark();   // WM_HOTKEY
        base.WndProc(ref m);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The close box keeps the app in the tray; Exit, shutting down or logging off end it.
        if (e.CloseReason == CloseReason.UserClosing && !_exiting) { e.Cancel = true; Hide(); return; }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Cancellation comes first, so pending update and website requests stop. The background
        // parts are then disposed in the reverse of their start order.
        _closing.Cancel();
        _tick.Stop();
        _tray.Visible = false;
        _tray.Dispose();
        // Wrapped in try like the registration, for the case where user32 cannot be called.
        try { UnregisterHotKey(Handle, HotKey); } catch { }
        _sync.Dispose();
        _market.Dispose();
        _forever.Dispose();
        _recorder.Dispose();
        base.OnFormClosed(e);
    }

    internal void Exit()
    {
        // Without this flag OnFormClosing would take the close for the close box and only hide the
        // window.
        _exiting = true;
        Close();
    }

    /// <summary>Runs on the window's thread; events from the background parts come from theirs.</summary>
    void Ui(Action a)
    {
        // A call after the handle is gone, or racing its destruction, is dropped silently.
        // BeginInvoke queues the action and returns at once.
        if (!IsHandleCreated || IsDisposed) return;
        try { BeginInvoke(a); } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Static, so appends from the window and the background parts' threads never interleave in the
    /// log file.
    /// </summary>
    static readonly object LogGate = new();

    void Log(string line)
    {
        lock (LogGate)
            try
            {
                Directory.CreateDirectory(AppSettings.Dir);
                // Each entry is one line with a local time stamp. Any failure to write it is
                // ignored.
                File.AppendAllText(Path.Combine(AppSettings.Dir, "activity.log"), $"[{DateTime.Now:dd MMM HH:mm:ss}] {line}{Environment.NewLine}");
            }
            catch { }
    }

    /// <summary>Opens an address in the default browser.</summary>
    public static void OpenUrl(string url)
    {
        // Shell execution opens the address with whatever program the system has registered for
        // it.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* nothing to open it with */ }
    }

    void Tick()
    {
        // Posts only when the live game's version changed since the last post.
        if (_live.Version != _postedVersion) { _postedVersion = _live.Version; PostState(); }
        // _ticks % 5 == 1 holds on ticks 1, 6, 11 and so on, so the light and the This game dot
        // refresh every five seconds.
        if (++_ticks % 5 != 1) return;
        Light();
        var active = _live.Active;
        if (_thisGame.Dot != active) { _thisGame.Dot = active; _thisGame.Invalidate(); }
    }

    void Light()
    {
        // Checks in priority order: recording, then a recorder failure, then a Forever problem
        // (only while Forever runs), then ready, then off. For example, recording with a recorder
        // failure still shows Recording.
        if (_recording) _light.Set(RecordLight.State.Recording, null);
        else if (_settings.RecordGames && _recorder.LastFailure is { } f) _light.Set(RecordLight.State.Problem, $"{f.Why} ({f.When:HH:mm})");
        else if (_settings.RecordForever && ForeverRecorder.ForeverRunning() && _forever.Problem is { } p) _light.Set(RecordLight.State.Problem, p);
        else if (_settings.RecordGames || (_settings.RecordForever && _forever.Ready)) _light.Set(RecordLight.State.Ready, null);
        else _light.Set(RecordLight.State.Off, null);
    }

    void OpenSettings(int tab = 0)
    {
        using var form = new SettingsForm(_settings, Log, tab);
        // Only OK applies changes. The videos folder mapping is redone because the folder may have
        // moved, and then the light and the list are refreshed.
        if (form.ShowDialog(this) != DialogResult.OK) return;
        MapVideos();
        Light();
        Reload();
    }

    async Task UpdateAsync()
    {
        try
        {
            // Each step returns null to stop quietly. Exit runs only when Launch reports the new
            // version started.
            if (await Updater.NewerAsync(_settings.ServerUrl, _closing.Token) is not { } version) return;
            if (await Updater.DownloadAsync(_settings.ServerUrl, version, Log, _closing.Token) is not { } path) return;
            MessageBox.Show($"AlveVex {version} is ready. The app closes now and the new version starts in its place.",
                "AlveVex update", MessageBoxButtons.OK, MessageBoxIcon.Information);
            if (Updater.Launch(path, version, Log)) Exit();
        }
        catch (Exception e) when (!_closing.IsCancellationRequested) { Log("Could not check for an update: " + e.Message); }
        catch { }
    }

    // ---------- the side bar: sections, nav and the library ----------

    void Section(int side)
    {
        // Side 0 is recorded games with This game, Your games and Upload. Side 1 is Forever with
        // Overview and What you looked at.
        _section.SetSide(side);
        _thisGame.Visible = _website.Visible = _upload.Visible = side == 0;
        _overview.Visible = _looked.Visible = side == 1;
        _listName.Text = side == 0 ? "RECORDED GAMES" : "GAMES IN FOREVER";
        Fill();
        if (side == 0) ShowThisGame(); else ShowForever();
    }

    void Nav(NavItem? on)
    {
        foreach (var n in new[] { _thisGame, _website, _overview, _looked }) { n.Active = n == on; n.Invalidate(); }
        // Picking a nav item clears the list selection, with _filling set so Picked does not treat
        // the change as a pick.
        if (on is null) return;
        _filling = true;
        _library.ClearSelected();
        _filling = false;
    }

    /// <summary>Reads the videos folder again and lists the section's games, keeping the row that was picked.</summary>
    void Fill()
    {
        // The selected row's key is taken before _rows is rebuilt, so the same video or group can
        // be selected again.
        var picked = Key(_library.SelectedIndex >= 0 && _library.SelectedIndex < _rows.Count ? _rows[_library.SelectedIndex] : null);
        _videos = VideoLibrary.Load(Recorder.VideosDir(_settings));
        _rows.Clear();
        // Recorded games get one row per video. Forever videos are grouped into one row per game
        // by ForeverPages.Groups.
        if (_section.Selected == 0) _rows.AddRange(_videos.Where(v => !v.IsForever));
        else _rows.AddRange(ForeverPages.Groups(_videos.Where(v => v.IsForever)));
        _filling = true;
        _library.BeginUpdate();
        _library.Items.Clear();
        foreach (var r in _rows) _library.Items.Add(r is VideoEntry v ? Row(v) : GroupRow((List<VideoEntry>)r));
        // FindIndex gives -1 when the row is gone, which clears the selection. _filling keeps
        // Picked from replaying it.
        if (picked is not null) _library.SelectedIndex = _rows.FindIndex(r => Key(r) == picked);
        _library.EndUpdate();
        _filling = false;
    }

    /// <summary>
    /// A group is known by its first video's name. Group and Fill find it again by this key.
    /// </summary>
    static string? Key(object? row) => row switch { VideoEntry v => v.Name, List<VideoEntry> g => g[0].Name, _ => null };

    /// <summary>The library row for a video: title, details, outcome or YouTube badge, file and star.</summary>
    internal static LibraryRow Row(VideoEntry v)
    {
        var bits = new List<string> { v.Started.ToString("ddd d MMM, HH:mm", CultureInfo.InvariantCulture) };
        if (v.Length is { } length) bits.Add(VideoLibrary.Duration(length));
        if (v.Fight is { } f)
        {
            if (!string.IsNullOrEmpty(f.Zone)) bits.Add(f.Zone!);
            // Forever rows carry the fight's outcome phrase and reaction, and no size or round
            // count.
            return new LibraryRow(v.Custom ?? f.Title, string.Join(" · ", bits), f.Outcome?.Phrase, f.Outcome?.Reaction ?? 0, v.Name, v.Starred);
        }
        if (v.Rounds.Count > 1) bits.Add($"{v.Rounds.Count} rounds");
        // Bytes over 1048576 in whole units: 157286400 bytes shows as "150 MB".
        bits.Add($"{v.Bytes / 1048576.0:N0} MB");
        // The title falls back from the custom name to the bracket to "Recording". The badge reads
        // YouTube once a YouTube id is stored.
        return new LibraryRow(v.Custom ?? v.Bracket ?? "Recording", string.Join(" · ", bits), v.YouTubeId is null ? null : "YouTube", 0, v.Name, v.Starred);
    }

    static LibraryRow GroupRow(List<VideoEntry> fights)
    {
        // The reaction is the sign of kills minus deaths: 3 K and 1 D give 1, 2 K and 2 D give 0.
        var (kills, deaths) = ForeverPages.Tally(fights);
        var zone = fights[0].Fight!.Zone;
        // The time comes from the group's first fight, and "fight" gets an s unless there is
        // exactly one.
        var sub = $"{ForeverPages.FoughtAt(fights[0]).ToString("ddd d MMM, HH:mm", CultureInfo.InvariantCulture)} · {fights.Count} fight{(fights.Count == 1 ? "" : "s")}";
        return new LibraryRow(string.IsNullOrEmpty(zone) ? "Fights" : zone!, sub, $"{kills} K · {deaths} D", Math.Sign(kills - deaths), fights[0].Name, fights.Any(v => v.Starred));
    }

    void Picked()
    {
        // Ignores picks made while filling and indexes outside _rows.
        if (_filling || _library.SelectedIndex < 0 || _library.SelectedIndex >= _rows.Count) return;
        Nav(null);
        if (_rows[_library.SelectedIndex] is VideoEntry v) Play(v);
        else
        {
            var key = Key(_rows[_library.SelectedIndex]);
            // The group is looked up again by key each time the view runs. After a Reload it shows
            // fresh data, and nothing if the group is gone.
            Open(null, () => { if (Group(key) is { } fights) Html(ForeverPages.Group(fights)); }, true);
        }
    }

    List<VideoEntry>? Group(string? key) =>
        ForeverPages.Groups(_videos.Where(v => v.IsForever)).FirstOrDefault(g => g[0].Name == key);

    void RowMenu(int index, Point at)
    {
        if (index < 0 || index >= _rows.Count) return;
        var menu = DarkMenu.Create();
        var dir = Recorder.VideosDir(_settings);
        if (_rows[index] is VideoEntry v)
        {
            DarkMenu.Item(menu, "Play", () => Play(v), bold: true);
            // Writes the opposite of the star state at the moment the menu was built.
            DarkMenu.Item(menu, v.Starred ? "Remove the star" : "Star", () => Edit(v, j => j["starred"] = !v.Starred));
            DarkMenu.Item(menu, "Rename…", () =>
            {
                // Ask gives null on Cancel. An empty name removes "custom", so the row falls back
                // to its generated title.
                if (Ask("Rename", v.Custom ?? Row(v).Title) is { } name)
                    Edit(v, j => { if (name.Length == 0) j.Remove("custom"); else j["custom"] = name; });
            });
            DarkMenu.Item(menu, "Show in folder", () => ShowInFolder(Path.Combine(dir, v.Name)));
            DarkMenu.Line(menu);
            DarkMenu.Item(menu, "Delete", () =>
            {
                if (MessageBox.Show(this, $"Delete {Row(v).Title} ({v.Name}) from this PC?", "Delete video",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    Delete(v);
            }, danger: true);
        }
        else
        {
            var fights = (List<VideoEntry>)_rows[index];
            // Setting the selection raises SelectedIndexChanged, and Picked opens the group.
            DarkMenu.Item(menu, "Open", () => _library.SelectedIndex = index, bold: true);
            // Up to eight distinct opponents across the group's fights, in the order first met.
            var opponents = fights.SelectMany(f => f.Fight!.Opponents).Distinct().Take(8).ToList();
            if (opponents.Count > 0) DarkMenu.Line(menu);
            foreach (var name in opponents)
                DarkMenu.Item(menu, "Every fight with " + FightFinder.Fight.Short(name), () =>
                    Open(null, () => Html(ForeverPages.Opponent(name,
                        _videos.Where(x => x.Fight?.Opponents.Contains(name) == true).OrderByDescending(ForeverPages.FoughtAt).ToList())), true));
            DarkMenu.Line(menu);
            DarkMenu.Item(menu, "Show in folder", () => ShowInFolder(Path.Combine(dir, fights[0].Name)));
        }
        // Records which row the open menu belongs to, and clears it to -1 when the menu closes.
        _library.MenuIndex = index;
        menu.Closed += (_, _) => _library.MenuIndex = -1;
        menu.Show(_library, at);
    }

    void Edit(VideoEntry v, Action<JsonObject> change)
    {
        // Reload runs even when the edit failed, so the list shows what is on disk.
        try { VideoLibrary.Edit(Recorder.VideosDir(_settings), v.Name, change); }
        catch (Exception e) { Log($"Could not change {v.Name}: {e.Message}"); }
        Reload();
    }

    /// <summary>Removes a video and its timing file from the disk.</summary>
    internal void Delete(VideoEntry v)
    {
        var path = Path.Combine(Recorder.VideosDir(_settings), v.Name);
        // The page playing it lets go of the file first.
        if (Page?.Contains(VideoLibrary.Url(v.Name)) == true) Section(_section.Selected);
        try
        {
            // The video is deleted before its timing file. If the video cannot be deleted, the
            // timing file stays.
            File.Delete(path);
            File.Delete(path + Recorder.SidecarSuffix);
            Log($"Deleted the video {v.Name}.");
        }
        catch (Exception e) { MessageBox.Show(this, "Could not delete it: " + e.Message, "Delete video"); }
        // Refills whether or not the delete worked.
        Fill();
    }

    string? Ask(string title, string value)
    {
        using var form = new Form
        {
            Text = title, ClientSize = new Size(440, 112), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false,
            MinimizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent,
            BackColor = Theme.Frame, ForeColor = Theme.Ink, Font = Theme.Ui,
        };
        var box = new TextBox { Text = value, Location = new Point(16, 16), Width = 408, BackColor = Theme.Raised, ForeColor = Theme.Ink, BorderStyle = BorderStyle.FixedSingle };
        var ok = Theme.Button("Rename", true);
        var cancel = Theme.Button("Cancel", false);
        ok.DialogResult = DialogResult.OK;
        cancel.DialogResult = DialogResult.Cancel;
        // Buttons are right-aligned: Cancel ends 16 px from the 440 px edge, and Rename sits 8 px
        // to its left.
        cancel.Location = new Point(424 - cancel.Width, 60);
        ok.Location = new Point(cancel.Left - 8 - ok.Width, 60);
        form.Controls.AddRange(new Control[] { box, ok, cancel });
        // Enter confirms and Escape cancels.
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        Theme.DarkTitleBar(form);
        return form.ShowDialog(this) == DialogResult.OK ? box.Text.Trim() : null;
    }

    static void ShowInFolder(string path)
    {
        // Explorer's /select opens the folder with the file highlighted. If explorer cannot start,
        // the folder opens through the shell.
        try { Process.Start("explorer.exe", $"/select,\"{path}\""); }
        catch { OpenUrl(Path.GetDirectoryName(path)!); }
    }

    async Task UploadAsync()
    {
        // The website's games matched to the videos recorded here, by time.
        var items = new List<YouTubeQueueForm.Item>();
        // Without a key no games are matched, but the queue form still opens.
        if (!string.IsNullOrEmpty(_settings.Key))
            try
            {
                using var api = new ApiClient(_settings.ServerUrl, _settings.Key);
                var games = await api.GamesAsync(_closing.Token);
                foreach (var v in _videos.Where(v => !v.IsForever))
                    if (games.FirstOrDefault(g => g.Started <= (v.Stopped ?? v.Started) && (g.Ended ?? g.Started) >= v.Started) is { } game)
                        items.Add(new YouTubeQueueForm.Item(v, game.Lobby, game.Title, game.Character));
            }
            catch (Exception e) { Log("Could not load your games from the website: " + e.Message); }
        using var form = new YouTubeQueueForm(_settings, items, Log);
        form.ShowDialog(this);
        // Refills so new YouTube badges show.
        if (form.Uploaded) Fill();
    }

    // ---------- the page view ----------

    async Task StartWebAsync()
    {
        try
        {
            // WebView2 keeps its profile in the app's settings folder.
            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: Path.Combine(AppSettings.Dir, "WebView2"));
            await _web.EnsureCoreWebView2Async(environment);
        }
        catch (Exception e) { Log("The page view could not start: " + e.Message); return; }
        var web = _web.CoreWebView2!;
        // Maps the videos before creating the page host and attaching handlers, and only then
        // replays the view stored while waiting.
        MapVideos();
        _host = new PageHost(web);
        web.NavigationStarting += OnNavigating;
        web.NavigationCompleted += (_, _) => _ = OnNavigatedAsync();
        web.WebMessageReceived += (_, e) => Receive(e.WebMessageAsJson, e.Source);
        _view?.Invoke();
    }

    void MapVideos()
    {
        if (_web.CoreWebView2 is not { } web) return;
        var dir = Recorder.VideosDir(_settings);
        try
        {
            // The folder is created first so the mapping has a folder to point at.
            Directory.CreateDirectory(dir);
            web.SetVirtualHostNameToFolderMapping(VideoHost, dir, CoreWebView2HostResourceAccessKind.Allow);
        }
        catch (Exception e) { Log($"Videos in {dir} cannot be played: {e.Message}"); }
    }

    /// <summary>Shows a view now, or once the page view has started.</summary>
    void Open(NavItem? nav, Action show, bool reloads)
    {
        if (nav is not null) Nav(nav);
        _view = show;
        _viewReloads = reloads;
        // Cleared for every view. ShowThisGame sets it again after Open.
        _onThisGame = false;
        if (_host is not null) show();
    }

    void Html(string html)
    {
        // Kept so Delete can tell whether the current page plays the video.
        Page = html;
        _host?.Show(html);
    }

    void Reload()
    {
        Fill();
        if (_viewReloads) _view?.Invoke();
    }

    void ShowThisGame()
    {
        // This game is not reloading. PostState pushes its data instead.
        Open(_thisGame, () => Html(ThisGamePage.Html()), false);
        _onThisGame = true;
    }

    void ShowForever() => Open(_overview, () => Html(ForeverPages.Overview(_settings, _forever, _videos.Where(v => v.IsForever).ToList())), true);

    void ShowSite() => Open(_website, () =>
    {
        // The website is not HTML from this app, so Page is cleared.
        Page = null;
        _web.CoreWebView2?.Navigate(_settings.ServerUrl.TrimEnd('/') + "/wow/coach");
    }, false);

    void Play(VideoEntry v) => Open(null, () => Html(VideoPage(v)), false);

    ObserverData? Observer() => ObserverData.Load(ObserverData.FindFile(_settings.ForeverLogsDir));

    static string VideoPage(VideoEntry v)
    {
        var row = Row(v);
        // Buttons jump to each round's offset from the video start, and rounds before the start
        // are dropped. Starting at 20:00:00, a round at 20:01:30 gives currentTime=90.0 on "Round
        // 1". Numbering keeps each round's own index.
        var rounds = string.Join(" ", v.Rounds.Select((r, i) => (i, At: (r - v.Started).TotalSeconds)).Where(x => x.At >= 0).Select(x =>
            $"<button class=\"btn\" onclick=\"var p=document.getElementById('vid');p.currentTime={x.At.ToString("F1", CultureInfo.InvariantCulture)};p.play()\">Round {x.i + 1} · {VideoLibrary.Duration(TimeSpan.FromSeconds(x.At))}</button>"));
        // The subtitle is escaped with ForeverPages.H before going into the HTML.
        return ForeverPages.Wrap(v.IsForever ? "WoW Forever · fight" : "Recorded game", row.Title,
            $"<p class=\"muted\">{ForeverPages.H(row.Sub)}</p>\n" +
            $"<video id=\"vid\" src=\"https://{VideoHost}/{VideoLibrary.Url(v.Name)}\" controls autoplay style=\"width:100%;max-height:70vh;background:#000;border-radius:8px;margin-top:10px\"></video>\n" +
            (rounds.Length > 0 ? $"<p>{rounds}</p>" : ""));
    }

    /// <summary>
    /// Scheme, host and port must match ServerUrl. The result is false when ServerUrl is not an
    /// absolute address.
    /// </summary>
    bool OnSite(Uri u) => Uri.TryCreate(_settings.ServerUrl, UriKind.Absolute, out var site)
        && u.Scheme == site.Scheme && u.Authority.Equals(site.Authority, StringComparison.OrdinalIgnoreCase);

    void OnNavigating(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // mc-app addresses never load. Go runs later through Ui, outside the navigation event.
        if (e.Uri.StartsWith("mc-app:", StringComparison.OrdinalIgnoreCase))
        {
            e.Cancel = true;
            var address = e.Uri;
            Ui(() => Go(address));
            return;
        }
        // Addresses that are not http or https, the page host's own pages and the video host pass
        // through unchanged.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) || (u.Scheme != "http" && u.Scheme != "https")
            || PageHost.Owns(u) || u.Host.Equals(VideoHost, StringComparison.OrdinalIgnoreCase)) return;
        // The website opens in the view; any other address goes to the browser.
        if (OnSite(u)) { _onThisGame = false; Page = null; return; }
        e.Cancel = true;
        OpenUrl(e.Uri);
    }

    async Task OnNavigatedAsync()
    {
        // Going back to This game needs the state posted again into the fresh page.
        if (_onThisGame) { PostState(); return; }
        // A lobby page of the website gets the note bar, whose notes go to that lobby's game.
        if (_web.CoreWebView2 is not { } web || !Uri.TryCreate(web.Source, UriKind.Absolute, out var u) || !OnSite(u)) return;
        var segments = u.AbsolutePath.Split('/');
        var at = Array.IndexOf(segments, "lobby");
        // The lobby is the segment after "lobby": /wow/lobby/ab%20c gives "ab c". Without one, no
        // bar is added.
        if (at < 0 || at + 1 >= segments.Length || segments[at + 1].Length == 0) return;
        var bar = ThisGamePage.NoteBar(Uri.UnescapeDataString(segments[at + 1]));
        try
        {
            // The check stops a second bar on the same page. Scripts inserted through innerHTML do
            // not run, so each is replaced by a new script element. Serialize passes the HTML as a
            // JavaScript string literal.
            await web.ExecuteScriptAsync("(function(h){if(document.getElementById('mc-notebar'))return;var d=document.createElement('div');d.innerHTML=h;" +
                "Array.prototype.slice.call(d.querySelectorAll('script')).forEach(function(o){var s=document.createElement('script');s.textContent=o.textContent;o.parentNode.replaceChild(s,o);});" +
                "while(d.firstChild)document.body.appendChild(d.firstChild);})(" + JsonSerializer.Serialize(bar) + ")");
        }
        catch (Exception e) { Log("Could not add the note bar: " + e.Message); }
    }

    /// <summary>An mc-app:// link from one of the pages: settings, video/{name} or look/{key}.</summary>
    internal void Go(string address)
    {
        var parts = address.Substring(address.IndexOf("://", StringComparison.Ordinal) + 3).TrimEnd('/').Split('/').Select(Uri.UnescapeDataString).ToList();
        var rest = string.Join(Path.DirectorySeparatorChar.ToString(), parts.Skip(1));
        switch (parts[0])
        {
            case "settings":
                OpenSettings();
                break;
            case "video":
                if (_videos.FirstOrDefault(v => v.Name == rest) is { } video) Play(video);
                break;
            case "look":
                // Subject keys keep "/", unlike video paths.
                var key = string.Join("/", parts.Skip(1));
                if (Observer() is { } data && data.Subjects.FirstOrDefault(s => s.Key == key) is { } subject)
                    Open(_looked, () => Html(ObserverPages.Subject(data, subject)), false);
                break;
        }
    }

    /// <summary>A message a page posted: a note, or a mark. Both are answered with saved.</summary>
    internal void Receive(string json, string? source)
    {
        // Only the page host's pages and the website may post messages.
        if (!Uri.TryCreate(source, UriKind.Absolute, out var from) || !(PageHost.Owns(from) || OnSite(from))) return;
        using var doc = JsonDocument.Parse(json);
        var m = doc.RootElement;
        string? S(string k) => VideoLibrary.Text(m, k);
        switch (S("type"))
        {
            case "note":
                if (S("text") is not { } text || text.Trim().Length == 0) return;
                // Routing order: the next game, then a named lobby, then a text for an existing
                // mark, then the live game.
                if (S("target") == "next") _notes.Add("next", text);
                else if (S("lobby") is { } lobby) _notes.Add("note", text, lobby);
                else if (S("mark") is { } mark) _notes.Write(mark, text);
                else _notes.Add("note", text, live: Filing());
                break;
            case "mark":
                Mark();
                break;
            default:
                return;
        }
        // Note and mark messages get this reply. An empty note returns before it without one.
        _web.CoreWebView2?.PostWebMessageAsJson("{\"type\":\"saved\"}");
    }

    /// <summary>The game a note belongs to: the live one, and an ended one for five minutes after it ended.</summary>
    LiveGame? Filing() =>
        _live.State == "ended" && _live.EndedAtUtc is { } ended && DateTime.UtcNow - ended > TimeSpan.FromMinutes(5) ? null : _live;

    /// <summary>
    /// A mark is a note with empty text, filed like a live note.
    /// </summary>
    void Mark() => _notes.Add("mark", "", live: Filing());

    /// <summary>The live game, its notes and the notes waiting for the next game, for the This game page.</summary>
    void PostState()
    {
        // Posts only when This game is showing and the page view exists.
        if (!_onThisGame || _web.CoreWebView2 is not { } web) return;
        var state = _live.Snapshot(_sync.Experience);
        state["type"] = "state";
        var notes = new JsonArray();
        foreach (var n in _notes.ForVisit(_live.Visit))
            notes.Add(new JsonObject { ["id"] = n.Id, ["kind"] = n.Kind, ["text"] = n.Text, ["when"] = When(n), ["sent"] = n.Sent });
        state["notes"] = notes;
        // Waiting notes are measured from the game's end in local time, or from the visit when it
        // has not ended.
        state["waiting"] = new JsonArray(_notes.Waiting(_live.EndedAtUtc?.ToLocalTime() ?? _live.Visit).Select(n => (JsonNode?)n.Text).ToArray());
        try { web.PostWebMessageAsJson(state.ToJsonString()); } catch (Exception e) { Log("The This game page did not take the game: " + e.Message); }
    }

    /// <summary>A note's time: from the gates when it belongs to a round, else the clock.</summary>
    static string When(AppNote n)
    {
        var f = "yyyy-MM-dd HH:mm:ss";
        // A time that does not parse is shown as stored.
        if (!DateTime.TryParseExact(n.At, f, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)) return n.At;
        // A note at 20:03:15 in a round from 20:01:00 shows the 2:15 gap through
        // VideoLibrary.Duration. Without a round start, or before it, it shows "20:03".
        return n.RoundStart is { } rs && DateTime.TryParseExact(rs, f, CultureInfo.InvariantCulture, DateTimeStyles.None, out var start) && at >= start
            ? VideoLibrary.Duration(at - start) : at.ToString("HH:mm", CultureInfo.InvariantCulture);
    }
}
