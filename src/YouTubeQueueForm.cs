/*
 * Lists recorded games, narrowed by a character filter, lets the user tick the ones not yet on
 * YouTube, uploads them one at a time, and shows what the website reports is already on the
 * channel. The constructor builds the starting ticks and the layout. Fill rebuilds the checked
 * list from _items, and _shown keeps each list index tied to its Item. The check handler and the
 * tick buttons edit _ticked, and Count refreshes the buttons from it. RunAsync has the website
 * prepare each game, uploads the file off the UI thread, reports the video back, marks it locally
 * and refills the list. LoadChannelAsync runs when the window is shown and again after any upload
 * succeeds.
 */
using System.Windows.Forms;

namespace AlveVex.Desktop;

/// <summary>
/// Lists the recorded games, with the titles and chapters the website writes for them, and
/// uploads each ticked one from this PC to YouTube.
/// </summary>
internal sealed class YouTubeQueueForm : Form
{
    readonly AppSettings _settings;
    readonly Action<string> _log;
    readonly List<Item> _items;
    /// <summary>
    /// True while Fill rebuilds the list, so the ItemCheck handler ignores the check states Fill
    /// sets itself.
    /// </summary>
    bool _filling;

    // What is already on the channel, fetched from the website when the window opens.
    List<ApiClient.YouTubeVideoInfo> _videos = new();
    /// <summary>
    /// Page link the website returns with the video list; the Manage button falls back to a path on
    /// ServerUrl while this is null.
    /// </summary>
    string? _manageUrl;

    readonly CheckedListBox _list = new()
    {
        Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Theme.Raised,
        ForeColor = Theme.Ink, CheckOnClick = true
    };
    readonly ComboBox _character = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList, Width = 180,
        FlatStyle = FlatStyle.Flat, BackColor = Theme.Raised, ForeColor = Theme.Ink
    };
    readonly Button _all = Theme.Button("Tick all", false);
    readonly Button _none = Theme.Button("Untick all", false);

    // What the list shows right now, in order, and what is ticked.
    readonly List<Item> _shown = new();
    readonly HashSet<Item> _ticked = new();
    /// <summary>
    /// Games uploaded in this window. Their Item records still carry the old YouTubeId, so
    /// OnYouTube checks this set as well.
    /// </summary>
    readonly HashSet<Item> _uploadedHere = new();
    readonly ComboBox _privacy = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList, Width = 140,
        FlatStyle = FlatStyle.Flat, BackColor = Theme.Raised, ForeColor = Theme.Ink
    };
    readonly Label _privacyMeans = new()
    {
        Dock = DockStyle.Fill, ForeColor = Theme.Muted, Font = Theme.Small,
        Padding = new Padding(0, 4, 0, 0)
    };
    /// <summary>
    /// Upload progress arrives as a fraction and is scaled to this 0–1000 range, so 0.4275 shows as
    /// 427.
    /// </summary>
    readonly ProgressBar _bar = new()
    {
        Dock = DockStyle.Fill, Height = 8, Maximum = 1000, Visible = false
    };
    readonly Label _status = new() { Dock = DockStyle.Fill, ForeColor = Theme.Muted };
    readonly Button _upload = Theme.Button("Upload", primary: true);
    readonly Button _close = Theme.Button("Close", false);

    // The videos that already are on the channel, from the website's own records.
    readonly ListBox _channel = new()
    {
        Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Theme.Raised,
        ForeColor = Theme.Ink, IntegralHeight = false
    };
    readonly Label _channelLine = new()
    {
        Dock = DockStyle.Fill, ForeColor = Theme.Muted, Font = Theme.Small
    };
    readonly Button _open = Theme.Button("Open its page", false);
    readonly Button _copy = Theme.Button("Copy link", false);
    readonly Button _manage = Theme.Button("Manage on the website", false);

    /// <summary>
    /// Becomes true once any game finishes uploading, so the caller can tell after the window
    /// closes.
    /// </summary>
    public bool Uploaded { get; private set; }

    public YouTubeQueueForm(AppSettings settings, List<Item> items, Action<string> log)
    {
        _settings = settings;
        _items = items;
        _log = log;

        Text = "Upload to YouTube";
        Icon = Theme.AppIcon();
        BackColor = Theme.Frame;
        ForeColor = Theme.Ink;
        Font = Theme.Ui;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(720, 700);
        MinimumSize = new Size(560, 560);
        Padding = new Padding(16);
        Theme.DarkTitleBar(this);

        // A game from the last day that is not on YouTube yet starts ticked.
        var cutoff = DateTime.Now.AddDays(-1);
        // The cutoff is exactly 24 hours back: opened at 20:00, a game started at 21:00 the day
        // before is ticked, one started at 19:00 is not.
        foreach (var it in items)
            if (it.Video.Started >= cutoff && !OnYouTube(it)) _ticked.Add(it);

        var characters = items.Select(i => i.Character).OfType<string>().Distinct().OrderBy(c => c).ToList();
        _character.Items.Add("All characters");
        foreach (var c in characters) _character.Items.Add(c);
        // If the saved character is not in the list, IndexOf gives -1 and Math.Max turns it into
        // 0, "All characters".
        _character.SelectedIndex = Math.Max(0, settings.Character is { } chosen ? _character.Items.IndexOf(chosen) : 0);
        // With one character or none, the filter box is hidden because it has nothing to choose
        // between.
        _character.Visible = characters.Count > 1;
        // Drops starting ticks on games the saved filter hides, so the upload count only covers
        // games the list shows.
        _ticked.RemoveWhere(i => !Matches(i));

        _character.SelectedIndexChanged += (_, _) =>
        {
            // Index 0 is stored as null, meaning no filter, and the choice is saved straight away.
            _settings.Character = _character.SelectedIndex > 0 ? _character.SelectedItem as string : null;
            _settings.Save();
            _ticked.RemoveWhere(i => !Matches(i));
            Fill();
        };

        _list.ItemCheck += (_, e) =>
        {
            // Index checks guard against an event for a row that _shown has no entry for.
            if (_filling || e.Index < 0 || e.Index >= _shown.Count) return;
            var it = _shown[e.Index];
            // A game that is on the channel already cannot be ticked for another upload.
            if (e.NewValue == CheckState.Checked && OnYouTube(it))
            {
                // Changing NewValue inside ItemCheck cancels the tick, so the box stays clear.
                e.NewValue = CheckState.Unchecked;
                _status.ForeColor = Theme.Muted;
                _status.Text = "That game is on your channel already: it is listed below, under On your channel.";
                return;
            }
            if (e.NewValue == CheckState.Checked) _ticked.Add(it); else _ticked.Remove(it);
            Count();
        };

        _all.Click += (_, _) =>
        {
            // Only shown games are ticked, and games already on YouTube are skipped; ticks on
            // other characters' games are left alone.
            foreach (var it in _shown) if (!OnYouTube(it)) _ticked.Add(it);
            Fill();
        };
        _none.Click += (_, _) =>
        {
            foreach (var it in _shown) _ticked.Remove(it);
            Fill();
        };

        _privacy.Items.AddRange(new object[] { "Unlisted", "Public", "Private" });
        _privacy.SelectedIndexChanged += (_, _) => _privacyMeans.Text = Means(_privacy.SelectedItem?.ToString());
        // The handler is attached first, so choosing Unlisted here also fills _privacyMeans with
        // its text.
        _privacy.SelectedIndex = 0;

        var privacyRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight,
            BackColor = Theme.Frame, Margin = Padding.Empty
        };
        privacyRow.Controls.AddRange(new Control[]
        {
            new Label { Text = "Who can see them:", AutoSize = true, ForeColor = Theme.Muted,
                        Margin = new Padding(0, 8, 8, 0) },
            _privacy
        });

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft,
            BackColor = Theme.Frame, Margin = Padding.Empty
        };
        buttons.Controls.AddRange(new Control[] { _close, _upload });

        var channelButtons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight,
            BackColor = Theme.Frame, Margin = Padding.Empty
        };
        channelButtons.Controls.AddRange(new Control[] { _open, _copy, _manage });

        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, BackColor = Theme.Frame
        };
        // Each call adds one row and puts the control in it, so the order of the Row calls below
        // is the top-to-bottom order on screen.
        void Row(Control c, SizeType type, float size)
        {
            grid.RowStyles.Add(new RowStyle(type, size));
            c.Margin = new Padding(0, 2, 0, 2);
            grid.RowCount = grid.RowStyles.Count;
            grid.Controls.Add(c, 0, grid.RowStyles.Count - 1);
        }

        var head = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight,
            BackColor = Theme.Frame, Margin = Padding.Empty
        };
        _character.Margin = new Padding(0, 6, 12, 0);
        head.Controls.AddRange(new Control[] { _character, _all, _none });

        Row(Heading("To upload"), SizeType.Absolute, 28);
        Row(new Label
        {
            Dock = DockStyle.Fill, ForeColor = Theme.Muted,
            Text = "Tick the games to send to your YouTube channel. Each gets a title and chapters " +
                   "written from the game, and goes straight from this PC to YouTube. Games from the " +
                   "last day are ticked; ones already on YouTube say so."
        }, SizeType.Absolute, 40);
        Row(head, SizeType.Absolute, 42);
        // The two 50 percent rows, this list and the channel list, split whatever height the fixed
        // rows leave.
        Row(_list, SizeType.Percent, 50);
        Row(privacyRow, SizeType.Absolute, 40);
        Row(_privacyMeans, SizeType.Absolute, 40);
        Row(_bar, SizeType.Absolute, 10);
        Row(_status, SizeType.Absolute, 40);
        Row(buttons, SizeType.Absolute, 46);
        Row(Heading("On your channel"), SizeType.Absolute, 32);
        Row(_channel, SizeType.Percent, 50);
        Row(_channelLine, SizeType.Absolute, 40);
        Row(channelButtons, SizeType.Absolute, 46);

        Controls.Add(grid);

        if (items.Count == 0)
        {
            _status.Text = "No recorded games yet: a video shows here once its game is on the website.";
            _upload.Enabled = false;
        }
        else if (items.All(OnYouTube))
        {
            _status.Text = "Every recorded game is on YouTube already.";
        }
        _upload.Click += async (_, _) => await RunAsync();
        _close.Click += (_, _) => Close();

        _channel.SelectedIndexChanged += (_, _) => ShowSelected();
        _channel.DoubleClick += (_, _) => { if (Selected() is { } v) Open(v.Page); };
        _open.Click += (_, _) => { if (Selected() is { } v) Open(v.Page); };
        _copy.Click += (_, _) =>
        {
            if (Selected() is not { } v) return;
            // Clipboard.SetText can throw when another program holds the clipboard; the error is
            // dropped and the line keeps its old text.
            try
            {
                Clipboard.SetText(v.Page);
                _channelLine.Text = "Copied " + v.Page + ". Anyone you send it to sees the game with its timeline.";
            }
            catch { }
        };
        _manage.Click += (_, _) => Open(_manageUrl ?? _settings.ServerUrl.TrimEnd('/') + "/wow/coach#videos");
        // The channel list loads after the window appears, so the form does not wait on the
        // network call.
        Shown += async (_, _) => await LoadChannelAsync();
        // Cancels a running upload when the window closes; the report to the website that follows
        // an upload uses its own token and is not cancelled.
        FormClosing += (_, _) => _running?.Cancel();
        ShowSelected();

        Fill();
    }

    CancellationTokenSource? _running;

    bool OnYouTube(Item it) => it.Video.YouTubeId != null || _uploadedHere.Contains(it);
    /// <summary>
    /// Index 0 ("All characters") and -1 (nothing selected) both match every game.
    /// </summary>
    bool Matches(Item it) => _character.SelectedIndex <= 0 || it.Character == _character.SelectedItem as string;

    void Fill()
    {
        _filling = true;
        _list.BeginUpdate();
        _list.Items.Clear();
        _shown.Clear();
        foreach (var it in _items.Where(Matches))
        {
            _shown.Add(it);
            // Games without a recorded length get no length part.
            var len = it.Video.Length is { } d ? "   ·   " + VideoLibrary.Duration(d) : "";
            var on = OnYouTube(it) ? "   ·   on YouTube" : "";
            _list.Items.Add($"{it.Title}   ·   {it.Video.Started:ddd d MMM, HH:mm}{len}{on}", _ticked.Contains(it));
        }
        _list.EndUpdate();
        _filling = false;
        Count();
    }

    /// <summary>
    /// Updates the Upload label and the tick buttons from _ticked, _shown and _running; call it
    /// after any of these change.
    /// </summary>
    void Count()
    {
        var n = _ticked.Count;
        // One tick reads "Upload 1 game", three read "Upload 3 games"; the button is then widened
        // to fit the text plus 40 pixels.
        _upload.Text = n == 0 ? "Upload" : $"Upload {n} game{(n == 1 ? "" : "s")}";
        _upload.Width = TextRenderer.MeasureText(_upload.Text, _upload.Font).Width + 40;
        // Both tick buttons stay disabled while an upload runs, because _running is set then.
        _all.Enabled = _running is null && _shown.Any(i => !OnYouTube(i) && !_ticked.Contains(i));
        _none.Enabled = _running is null && _shown.Any(i => _ticked.Contains(i));
    }

    static Label Heading(string text) => new()
    {
        Dock = DockStyle.Fill, Text = text, Font = Theme.Heading, ForeColor = Theme.Ink
    };

    static string Means(string? choice) => choice switch
    {
        "Public" => "Anyone can find it on YouTube, and it goes in AlveVex's video library with its timeline.",
        "Private" => "Only you can watch it. Anyone you send it to gets an error, on YouTube and on its AlveVex page.",
        _ => "Anyone with the link can watch it, on YouTube or on its AlveVex page with the timeline, but nobody can find it by searching."
    };

    /// <summary>
    /// Indexes match because _channel is filled from _videos in the same order; anything out of
    /// range gives null.
    /// </summary>
    ApiClient.YouTubeVideoInfo? Selected() =>
        _channel.SelectedIndex >= 0 && _channel.SelectedIndex < _videos.Count
            ? _videos[_channel.SelectedIndex] : null;

    void ShowSelected()
    {
        var v = Selected();
        _open.Enabled = v != null;
        _copy.Enabled = v is { Watchable: true };
        // With no videos and no selection the current text stays, so "Nothing uploaded yet." or a
        // load error stays visible.
        _channelLine.Text = v?.Line
            ?? (_videos.Count > 0 ? "Pick a video to see who can watch it and to share its page." : _channelLine.Text);
    }

    /// <summary>What is already on the channel, from the website's own records.</summary>
    async Task LoadChannelAsync()
    {
        // Without an account key the channel list is not asked for at all.
        if (string.IsNullOrEmpty(_settings.Key)) return;
        _channelLine.Text = "Asking YouTube about your videos…";
        try
        {
            using var api = new ApiClient(_settings.ServerUrl, _settings.Key);
            (_videos, _manageUrl) = await api.YouTubeVideosAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            _channelLine.Text = "Could not load your videos: " + ex.Message;
            return;
        }
        // The window may have closed while the request was running.
        if (IsDisposed) return;
        _channel.Items.Clear();
        foreach (var v in _videos) _channel.Items.Add(Row(v));
        _channelLine.Text = _videos.Count == 0 ? "Nothing uploaded yet." : "";
        ShowSelected();
    }

    static string Row(ApiClient.YouTubeVideoInfo v)
    {
        // Privacy values the website sends that are not listed here are shown as they come.
        var privacy = v.Privacy switch
        {
            "public" => "Public",
            "unlisted" => "Unlisted",
            "private" => "Private",
            "removed" => "Gone from YouTube",
            _ => v.Privacy
        };
        var state = privacy;
        if (v.Processing) state += ", still processing";
        if (v.InLibrary) state += ", in the library";
        // For example "unlisted", still processing, with 1 view, shows as "Unlisted, still
        // processing · 1 view"; N0 groups thousands as 1,234.
        var seen = v.Views is { } n ? $"   ·   {n:N0} view{(n == 1 ? "" : "s")}" : "";
        return (v.Title ?? v.VideoId) + "   ·   " + state + seen;
    }

    static void Open(string url) => MainForm.OpenUrl(url);

    async Task RunAsync()
    {
        // Games are taken in list order, and only those the current filter shows.
        var picked = _shown.Where(_ticked.Contains).ToList();
        if (picked.Count == 0)
        {
            _status.Text = "Tick at least one game.";
            return;
        }
        if (string.IsNullOrEmpty(_settings.Key))
        {
            _status.Text = "Connect the app to your account first.";
            return;
        }
        // The shown choice is lowercased, so "Unlisted" is sent as "unlisted".
        var privacy = _privacy.SelectedItem?.ToString()?.ToLowerInvariant() ?? "unlisted";

        _upload.Enabled = false;
        _list.Enabled = false;
        _character.Enabled = false;
        _bar.Visible = true;

        // _running is set before Count, so the tick buttons are disabled while the upload runs.
        _running = new CancellationTokenSource();
        Count();
        var ct = _running.Token;
        var done = 0;
        try
        {
            using var api = new ApiClient(_settings.ServerUrl, _settings.Key);
            foreach (var it in picked)
            {
                _status.ForeColor = Theme.Muted;
                _status.Text = $"Uploading {done + 1} of {picked.Count}: {it.Title}";
                _bar.Value = 0;

                var prep = await api.PrepareYouTubeAsync(it.Lobby, it.Video, ct);
                // The return still runs the finally block, and the channel reloads below if
                // earlier games were uploaded.
                if (prep.Status == "not-linked")
                {
                    _status.ForeColor = Theme.Lost;
                    _status.Text = "Link your YouTube channel first: on the website, Your games > YouTube > Connect YouTube. Opening it now.";
                    if (prep.Connect is { } connect) Open(connect);
                    return;
                }
                // Stopping here as a failure keeps the count of games done in the status and reloads
                // the channel when some were uploaded.
                if (prep.Status != "ok" || prep.Token is null || prep.Title is null)
                    throw new InvalidOperationException(prep.Reason ?? "The website could not prepare this upload (" + prep.Status + ").");

                // The first token is the one prepared above; later requests ask the website for a new one.
                bool first = true;
                // A Progress created on the UI thread posts its callbacks back to that thread, so
                // the bar can be set from inside the upload.
                var progress = new Progress<double>(p => _bar.Value = (int)Math.Clamp(p * 1000, 0, 1000));
                var path = Path.Combine(Recorder.VideosDir(_settings), it.Video.Name);
                // The upload runs on a pool thread; the token delegate is called by the uploader
                // whenever it needs a token.
                var id = await Task.Run(() => YouTubeUploader.UploadAsync(
                    path, prep.Title, prep.Description ?? "", prep.Tags, privacy,
                    async () =>
                    {
                        // After the first call, each further token costs another prepare request
                        // to the website.
                        if (first) { first = false; return prep.Token!; }
                        return (await api.PrepareYouTubeAsync(it.Lobby, it.Video, ct)).Token
                            ?? throw new YouTubeUploader.UploadException("The website could not give a new YouTube token.");
                    },
                    progress, ct), ct);

                // The website is told about the video before it is marked in the local library. If
                // that call throws, the game is not marked and the loop stops, although the video
                // is already on YouTube. Closing the window does not stop it: the video is up.
                await api.UploadedYouTubeAsync(it.Lobby, id, privacy, it.Video, CancellationToken.None);
                VideoLibrary.MarkUploaded(Recorder.VideosDir(_settings), it.Video.Name, id, privacy);
                _log($"Uploaded to YouTube ({privacy}): {prep.Title} https://youtu.be/{id}");
                done++;
                Uploaded = true;
                _uploadedHere.Add(it);
                // The game counts as on YouTube through _uploadedHere, and Fill redraws its row
                // with "on YouTube".
                _ticked.Remove(it);
                Fill();
            }
            _status.ForeColor = Theme.Won;
            _status.Text = privacy == "private"
                ? $"Done: {done} game(s) on your channel, private. Only you can play them."
                : $"Done: {done} game(s) on your channel. Each has a page with its timeline to send to people: pick it below and click Copy link.";
        }
        catch (OperationCanceledException)
        {
            // The status colour is not changed here, so it stays muted as the loop set it.
            _status.Text = $"Stopped. {done} uploaded before that.";
        }
        catch (Exception ex)
        {
            _status.ForeColor = Theme.Lost;
            _status.Text = $"Stopped after {done}: {ex.Message}";
            _log("YouTube upload stopped: " + ex.Message);
        }
        finally
        {
            // Clearing _running before Count lets the tick buttons enable again.
            _running = null;
            _upload.Enabled = true;
            _list.Enabled = true;
            _character.Enabled = true;
            _bar.Visible = false;
            if (!IsDisposed) Count();
        }
        // Reloads the channel list so new uploads show, even after a failure, once at least one
        // game was done.
        if (done > 0 && !IsDisposed) await LoadChannelAsync();
    }

    /// <summary>One picked game, with the title AlveVex wrote for it.</summary>
    public sealed record Item(VideoEntry Video, string Lobby, string Title, string? Character);
}
