/*
 * Builds the Settings dialog. Its controls are created as fields, filled from AppSettings in the
 * constructor, laid out into three tabs by Page and Row, and copied back by Save. Save persists
 * the settings and changes start-with-Windows only when that box differs from the installer's
 * state. Set up OBS runs on a worker task: it installs OBS when ExePath finds none, then runs the
 * setup check. It hands lines back to the read-only steps box through BeginInvoke and asks
 * questions through Invoke. Closing the form cancels the token given to the install and setup
 * calls.
 */
namespace AlveVex.Desktop;

/// <summary>
/// The Settings dialog: the settings the app reads, in three tabs, with Set up OBS on the Recording tab. Save
/// writes them into the running app's own AppSettings, so the recorders use them on their next tick.
/// </summary>
internal sealed class SettingsForm : Form
{
    readonly AppSettings _settings;
    readonly Action<string> _log;
    /// <summary>
    /// Cancelled in FormClosed and passed to ObsInstaller and ObsCheck, so their work can end with
    /// the dialog.
    /// </summary>
    readonly CancellationTokenSource _closing = new();

    readonly CheckBox _recordGames = Check("Record my arenas and battlegrounds");
    readonly TextBox _videosDir = Field();
    readonly NumericUpDown _videoLimitGb = Number(0, 10000);
    readonly CheckBox _obsGameCapture = Check("Record on OBS's WoW scene (OBS captures the game)");
    readonly CheckBox _recordForever = Check("Save WoW Forever's PvP fights (OBS replay buffer)");
    /// <summary>
    /// Accepts 5 to 21600 seconds. A stored value outside that range is pulled to the nearest end
    /// by Put when shown.
    /// </summary>
    readonly NumericUpDown _bufferSeconds = Number(5, 21600);
    readonly NumericUpDown _leadSeconds = Number(0, 600);
    readonly NumericUpDown _tailSeconds = Number(0, 600);
    readonly Button _setUpObs = Theme.Button("Set up OBS", false);
    /// <summary>
    /// Its Dock is Fill, so Row gives it a percent-sized row that takes the page's remaining
    /// height.
    /// </summary>
    readonly TextBox _obsLines = new()
    {
        Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
        BorderStyle = BorderStyle.None, BackColor = Theme.Raised, ForeColor = Theme.Muted, Font = Theme.Small
    };

    readonly CheckBox _foreverObserver = Check("Auction House addon: what you looked at and its prices");
    readonly CheckBox _moveForeverLogs = Check("Keep Forever's combat logs with the fights' videos");
    readonly CheckBox _shareScans = Check("Share my auction house scans for the community's prices");
    readonly TextBox _foreverLogsDir = Field();

    readonly TextBox _key = Field();
    readonly TextBox _wowLogsDir = Field();
    readonly TextBox _moveTo = Field();
    readonly CheckBox _startWithWindows = Check("Start with Windows");

    public SettingsForm(AppSettings settings, Action<string> log, int tab = 0)
    {
        _settings = settings;
        _log = log;

        Text = "Settings";
        Icon = Theme.AppIcon();
        BackColor = Theme.Frame;
        ForeColor = Theme.Ink;
        Font = Theme.Ui;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(620, 560);
        Padding = new Padding(12);
        Theme.DarkTitleBar(this);

        _recordGames.Checked = settings.RecordGames;
        // Shows the folder Recorder.VideosDir gives for these settings rather than the raw
        // setting. Save stores whatever the box then holds.
        _videosDir.Text = Recorder.VideosDir(settings);
        Put(_videoLimitGb, settings.VideoLimitGb);
        _obsGameCapture.Checked = settings.ObsGameCapture;
        _recordForever.Checked = settings.RecordForever;
        Put(_bufferSeconds, settings.ForeverBufferSeconds);
        Put(_leadSeconds, settings.ForeverLeadSeconds);
        Put(_tailSeconds, settings.ForeverTailSeconds);
        _foreverObserver.Checked = settings.ForeverObserver;
        _moveForeverLogs.Checked = settings.MoveForeverLogs;
        _shareScans.Checked = settings.ShareScans;
        _foreverLogsDir.Text = settings.ForeverLogsDir ?? "";
        _key.Text = settings.Key ?? "";
        _wowLogsDir.Text = settings.WowLogsDir ?? "";
        _moveTo.Text = settings.MoveTo ?? "";
        // Read from the installer rather than from AppSettings, so the box shows the current
        // state.
        _startWithWindows.Checked = Installer.StartsWithWindows();

        // Owner drawing with a fixed 110x28 size makes DrawItem paint every tab.
        var tabs = new TabControl { Dock = DockStyle.Fill, DrawMode = TabDrawMode.OwnerDrawFixed, ItemSize = new Size(110, 28), SizeMode = TabSizeMode.Fixed };
        tabs.DrawItem += (_, e) =>
        {
            // The selected tab takes the page's panel colour so it joins its page; the others take
            // the frame colour.
            bool on = e.Index == tabs.SelectedIndex;
            using (var back = new SolidBrush(on ? Theme.Panel : Theme.Frame)) e.Graphics.FillRectangle(back, e.Bounds);
            TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, Theme.Ui, e.Bounds, on ? Theme.GoldLight : Theme.Muted);
        };

        var recording = Page(tabs, "Recording");
        Row(recording, null, _recordGames);
        Row(recording, "Videos folder", _videosDir, Browse(_videosDir));
        Row(recording, "Space for videos (GB, 0 for no limit)", _videoLimitGb);
        Row(recording, null, _obsGameCapture);
        Row(recording, null, _recordForever);
        Row(recording, "Replay buffer held (seconds)", _bufferSeconds);
        Row(recording, "Kept before a fight (seconds)", _leadSeconds);
        Row(recording, "Kept after a fight (seconds)", _tailSeconds);
        Row(recording, null, _setUpObs);
        Row(recording, null, _obsLines);
        // Replaces the Top dock set by Page, so the steps box's percent row has room to grow.
        recording.Dock = DockStyle.Fill;
        _setUpObs.Click += (_, _) => SetUpObs();

        var forever = Page(tabs, "WoW Forever");
        Row(forever, null, _foreverObserver);
        Row(forever, null, _moveForeverLogs);
        Row(forever, null, _shareScans);
        Row(forever, "Forever's Logs folder (empty: found by itself)", _foreverLogsDir, Browse(_foreverLogsDir));

        var account = Page(tabs, "Account");
        Row(account, "Account key", _key);
        Row(account, "WoW's Logs folder", _wowLogsDir, Browse(_wowLogsDir));
        Row(account, "Copy combat logs to", _moveTo, Browse(_moveTo));
        Row(account, null, _startWithWindows);
        // Clamps the requested tab: 5 with three tabs opens the last one, and -1 opens the first.
        tabs.SelectedIndex = Math.Max(0, Math.Min(tab, tabs.TabCount - 1));

        var save = Theme.Button("Save", primary: true);
        var cancel = Theme.Button("Cancel", false);
        save.Click += (_, _) => Save();
        // Cancel closes the dialog through its DialogResult without copying anything back.
        cancel.DialogResult = DialogResult.Cancel;
        AcceptButton = save;
        CancelButton = cancel;
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 48,
            Padding = new Padding(0, 12, 0, 0), BackColor = Theme.Frame
        };
        // Right-to-left flow puts Save at the right edge, with Cancel to its left.
        buttons.Controls.AddRange([save, cancel]);
        Controls.Add(tabs);
        Controls.Add(buttons);

        FormClosed += (_, _) => _closing.Cancel();
    }

    /// <summary>
    /// Copies every control back. Text fields are trimmed and blank ones stored as null. Numbers
    /// are cast from decimal and stay within their control's range.
    /// </summary>
    void Save()
    {
        _settings.RecordGames = _recordGames.Checked;
        _settings.VideosDir = Blank(_videosDir.Text);
        _settings.VideoLimitGb = (int)_videoLimitGb.Value;
        _settings.ObsGameCapture = _obsGameCapture.Checked;
        _settings.RecordForever = _recordForever.Checked;
        _settings.ForeverBufferSeconds = (int)_bufferSeconds.Value;
        _settings.ForeverLeadSeconds = (int)_leadSeconds.Value;
        _settings.ForeverTailSeconds = (int)_tailSeconds.Value;
        _settings.ForeverObserver = _foreverObserver.Checked;
        _settings.MoveForeverLogs = _moveForeverLogs.Checked;
        _settings.ShareScans = _shareScans.Checked;
        _settings.ForeverLogsDir = Blank(_foreverLogsDir.Text);
        _settings.Key = Blank(_key.Text);
        _settings.WowLogsDir = Blank(_wowLogsDir.Text);
        _settings.MoveTo = Blank(_moveTo.Text);
        _settings.Save();
        // The installer is touched only when the box disagrees with the current state.
        if (_startWithWindows.Checked != Installer.StartsWithWindows()) Installer.StartWithWindows(_startWithWindows.Checked);
        _log("Saved the settings.");
        // Setting the result closes the modal dialog as accepted.
        DialogResult = DialogResult.OK;
    }

    /// <summary>Installs OBS when it is missing, then sets it up and test-records, showing each step as it comes.</summary>
    void SetUpObs()
    {
        // Stays disabled until the worker finishes, so only one setup runs from this dialog at a
        // time.
        _setUpObs.Enabled = false;
        _obsLines.Clear();
        // Records each line put in the box, so the outcome's repeats can be skipped later.
        var shown = new HashSet<string>();
        // The setup runs off the window's thread; what it shows is handed back to it. Once the dialog is
        // closed there is nowhere to show it.
        void onForm(Action a) { try { BeginInvoke(a); } catch (InvalidOperationException) { } }
        void show(string line) { shown.Add(line); onForm(() => _obsLines.AppendText(line + Environment.NewLine)); }
        // Blocks the worker until the user answers the Yes/No box on the window's thread.
        bool ask(string question) => (bool)Invoke(new Func<bool>(() =>
            MessageBox.Show(this, question, "Set up OBS", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes));
        // Read here on the window's thread, because the worker must not touch controls.
        bool forever = _recordForever.Checked;
        Task.Run(async () =>
        {
            try
            {
                // Stays true when OBS is already found, so the setup runs straight away.
                bool installed = true;
                if (ObsSetup.ExePath() == null)
                {
                    show("Installing OBS…");
                    (installed, var message) = await ObsInstaller.InstallAsync(_closing.Token);
                    show(message);
                }
                if (installed)
                {
                    var outcome = await ObsCheck.SetUpAndTestAsync(_settings, forever, ask, show, _closing.Token);
                    // The outcome repeats the steps already shown; only its new lines are added.
                    foreach (var line in outcome.Lines.Where(l => !shown.Contains(l))) show(line);
                    show(outcome.Ready ? "OBS is ready to record." : "OBS isn't ready yet.");
                    // Logs "ready.", or else the outcome's last line, or "not ready." when it has
                    // no lines.
                    _log("Set up OBS: " + (outcome.Ready ? "ready." : outcome.Lines.LastOrDefault() ?? "not ready."));
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { show("Set up OBS failed: " + e.Message); }
            // Re-enables the button after success, failure or cancellation. If the form is gone,
            // onForm drops the call.
            onForm(() => _setUpObs.Enabled = true);
        });
    }

    static TableLayoutPanel Page(TabControl tabs, string title)
    {
        var page = new TabPage(title) { BackColor = Theme.Panel, ForeColor = Theme.Ink };
        // As tall as its rows, so no row is stretched; the Recording page fills its tab for the OBS steps.
        var table = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3, Padding = new Padding(12) };
        // The label column fits its text, the field column takes the remaining width, and the
        // button column fits the Browse button.
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        page.Controls.Add(table);
        tabs.TabPages.Add(page);
        return table;
    }

    /// <summary>One row: a label and its field (and a button beside it), or a control across the row.</summary>
    static void Row(TableLayoutPanel table, string? label, Control field, Control? beside = null)
    {
        // The post-increment returns the old count, which becomes the new row's index.
        int row = table.RowCount++;
        // Rows fit their controls; a filling control (the OBS steps) takes the rest of the page.
        table.RowStyles.Add(new RowStyle(field.Dock == DockStyle.Fill ? SizeType.Percent : SizeType.AutoSize, 100));
        // A control without a label spans all three columns.
        if (label is null) { table.Controls.Add(field, 0, row); table.SetColumnSpan(field, 3); return; }
        table.Controls.Add(new Label { Text = label, AutoSize = true, ForeColor = Theme.Muted, Anchor = AnchorStyles.Left }, 0, row);
        table.Controls.Add(field, 1, row);
        // Without a button, the field also takes the button's column.
        if (beside != null) table.Controls.Add(beside, 2, row);
        else table.SetColumnSpan(field, 2);
    }

    static CheckBox Check(string text) => new() { Text = text, AutoSize = true, ForeColor = Theme.Ink, Margin = new Padding(3, 6, 3, 6) };

    static TextBox Field() => new()
    {
        Anchor = AnchorStyles.Left | AnchorStyles.Right, BorderStyle = BorderStyle.FixedSingle,
        BackColor = Theme.Raised, ForeColor = Theme.Ink
    };

    static NumericUpDown Number(int min, int max) => new()
    {
        Minimum = min, Maximum = max, Width = 90, Anchor = AnchorStyles.Left,
        BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Raised, ForeColor = Theme.Ink
    };

    /// <summary>
    /// Clamps before assigning, because NumericUpDown rejects values outside its range. For
    /// example, 3 shows as 5 in the buffer field.
    /// </summary>
    static void Put(NumericUpDown n, int value) => n.Value = Math.Max(n.Minimum, Math.Min(value, n.Maximum));

    static Button Browse(TextBox target)
    {
        var b = Theme.Button("Browse", false);
        b.Click += (_, _) =>
        {
            // Opens at the folder already typed in the box.
            using var pick = new FolderBrowserDialog { SelectedPath = target.Text };
            // FindForm makes the settings form the picker's owner.
            if (pick.ShowDialog(b.FindForm()) == DialogResult.OK) target.Text = pick.SelectedPath;
        };
        return b;
    }

    /// <summary>
    /// For example, "  C:\Videos " becomes "C:\Videos", while spaces alone become null.
    /// </summary>
    static string? Blank(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
