using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlveVex.Desktop;

/// <summary>
/// Records WoW Forever's PvP fights: OBS's replay buffer stays running while Forever is open, and the
/// combat log decides where a fight began and ended. Saving keeps the configured seconds before the
/// fight and after it, and the file is moved into a folder for its game like any WoW recording.
/// </summary>
public sealed class ForeverRecorder : IDisposable
{
    private readonly AppSettings _settings;
    private readonly Action<string> _log;
    private readonly System.Threading.Timer _timer;
    private readonly FightFinder _finder = new();
    private readonly List<byte> _carry = new();
    // One cut at a time, the same reasoning as Recorder.cs's: several running at once on one GPU are slower
    // than queueing, and gaming stutters where queueing does not.
    private readonly SemaphoreSlim _cutting = new(1, 1);
    private Task _lastCut = Task.CompletedTask;
    private string? _file;
    private long _offset;
    private int _busy;
    private int _ticks;
    private DateTime _retryAfter = DateTime.MinValue;
    private bool _wasRunning;
    private bool _disposed;

    // Our own OBS connection, so the replay buffer can stay on while Forever is open without fighting the
    // shared connection the Recorder uses for WoW.
    private ObsClient? _obs;
    private bool _bufferOn;          // OBS says the replay buffer is running
    private bool _ours;              // we turned it on, so we turn it off
    private string? _restoreScene;   // the scene showing in OBS before we switched it

    // Asking OBS to save the buffer and waiting for the file to be written, which is reported later over
    // the same connection.
    private TaskCompletionSource<string>? _saved;

    /// <summary>The clip has been kept; the page reloads.</summary>
    public event Action? Saved;

    /// <summary>
    /// Where WoW Forever keeps its logs was not in the registry, and has now been found, so the page can
    /// show them.
    /// </summary>
    public event Action? LogsFound;

    /// <summary>Why OBS's replay buffer could not be started, or null.</summary>
    public string? Problem { get; private set; }

    public ForeverRecorder(AppSettings settings, Action<string> log)
    {
        _settings = settings;
        _log = log;
        // TickAsync guards itself against running twice at once, so the timer just ticks on a pace.
        _timer = new System.Threading.Timer(_ => TickAsync(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public void Start()
    {
        // A previous run that ended mid-save can leave its half-cut file beside the recordings; the same
        // sweep Recorder.cs does for WoW.
        try
        {
            string dir = Recorder.VideosDir(_settings);
            if (Directory.Exists(dir))
            {
                foreach (string stray in Directory.EnumerateFiles(dir, "Forever *.cutting", SearchOption.AllDirectories))
                    File.Delete(stray);

                // Put clips that still lie loose in the videos folder under their game's own folder.
                FileIntoFolders(dir, _log);
            }
        }
        catch { }

        // Forever's logs can only be moved while it is not writing them.
        if (!ForeverRunning())
            KeepLogs();

        _timer.Change(1000, 1000);
    }

    /// <summary>
    /// Keeps Forever's logs, if they are not already being kept. Off the timer tick, so the disk work
    /// never delays a save.
    /// </summary>
    private int _keeping;

    private void KeepLogs()
    {
        // Only one sweep runs at a time; a request made while one is running is dropped, not
        // queued.
        if (!_settings.MoveForeverLogs || Interlocked.Exchange(ref _keeping, 1) == 1)
            return;

        Task.Run(() =>
        {
            try
            {
                // The game is checked again on the worker thread, since it may have opened since
                // the sweep was asked for.
                if (!ForeverRunning())
                    ForeverLogKeeper.Run(_settings, _log);
            }
            catch (Exception e) { _log($"Keeping Forever's logs: {e.Message}"); }
            finally { Interlocked.Exchange(ref _keeping, 0); }
        });
    }

    /// <summary>
    /// Moves Forever clips that lie loose in the videos folder into the folder for the game they were in,
    /// with their timing files.
    /// </summary>
    internal static int FileIntoFolders(string dir, Action<string> log)
    {
        List<VideoEntry> entries = VideoLibrary.Load(dir);
        List<VideoEntry> strays = entries
            .Where(v => v.IsForever && v.Fight is not null && Path.GetDirectoryName(v.Name) is not { Length: > 0 })
            .ToList();

        int moved = 0;
        // ForeverPages.Groups decides which clips belong to the same game.
        foreach (var night in ForeverPages.Groups(strays))
        {
            // A group's folder is named after its first clip's fight.
            string folder = Path.Combine(dir, ForeverPages.FolderName(night[0].Fight!.First, night[0].Fight!.Zone!));
            Directory.CreateDirectory(folder);

            foreach (VideoEntry v in night)
            {
                try
                {
                    string from = Path.Combine(dir, v.Name);
                    File.Move(from, Path.Combine(folder, v.Name));

                    // A clip's timing file moves with it, so the export tool still finds it beside
                    // the video.
                    if (File.Exists(from + ".alvevex.json"))
                        File.Move(from + ".alvevex.json", Path.Combine(folder, v.Name + ".alvevex.json"));

                    moved++;
                }
                catch (Exception e)
                {
                    log($"Could not move {v.Name} into its game's folder: {e.Message}");
                }
            }
        }

        if (moved > 0) log($"Moved {moved} Forever clip{(moved == 1 ? "" : "s")} into a folder for each game.");
        return moved;
    }

    /// <summary>
    /// The folder for a fight: that of the latest Forever clip if the fight belongs to the same game,
    /// otherwise a new one for the fight.
    /// </summary>
    private static string GameFolder(string dir, FightFinder.Fight fight)
    {
        VideoEntry? last = VideoLibrary.Load(dir)
            .Where(v => v.IsForever && v.Fight is not null)
            .OrderByDescending(v => v.Fight!.First)
            .FirstOrDefault();

        if (last is not null)
        {
            string? under = Path.GetDirectoryName(last.Name);
            // A fight joins the latest clip's folder only when that clip is already in a folder
            // and ForeverPages.SameGame puts both in one game; anything else gets a folder of its
            // own.
            if (under is { Length: > 0 }
                && ForeverPages.SameGame(last.Fight!.Zone, last.Fight.Entered, last.Fight.Last, fight.Zone, fight.Entered, fight.First))
                return Path.Combine(dir, under);
        }

        return Path.Combine(dir, ForeverPages.FolderName(fight.First, fight.Zone));
    }

    /// <summary>
    /// OBS is running the replay buffer for Forever. The UI asks this to work out what state to show.
    /// </summary>
    public bool Ready => _bufferOn;

    /// <summary>How far back a saved fight reaches, for the start cut-off notice.</summary>
    public int HeldSeconds => _settings.ForeverBufferSeconds;

    /// <summary>
    /// WoW Forever is open right now. The UI asks this too, to tell "waiting for WoW Forever" apart from
    /// "waiting for a fight".
    /// </summary>
    public static bool ForeverRunning() => WowRegistry.RunningForever().Any();

    // ──────────── the timer ────────────

    private async Task TickAsync()
    {
        // The timer keeps firing while a tick waits on OBS; a tick that finds another running
        // returns at once rather than queuing.
        if (_disposed || Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            if (!_settings.RecordForever)
            {
                _file = null;
                if (_bufferOn) await StopBufferAsync("recording Forever fights was turned off");
                return;
            }

            _ticks++;

            // The combat log folder has nothing in the registry to say where it is, so it is found from
            // where WoW's logs are. Checked while the game is open, otherwise once a minute.
            if (_settings.ForeverLogsDir is null && (ForeverRunning() || (_ticks % 60) == 1))
            {
                _settings.ForeverLogsDir = AppSettings.DetectForeverLogs(_settings.WowLogsDir);
                if (_settings.ForeverLogsDir is not null) LogsFound?.Invoke();
            }

            bool running = ForeverRunning();

            // OBS closed or crashed while its buffer was running.
            if (_bufferOn && _obs is not { Connected: true })
            {
                _bufferOn = false;
                _ours = false;
                _log("OBS went away while its replay buffer was running (closed, or it crashed)."
                   + (running ? " Opening it and starting the buffer again." : ""));
            }

            // The log is read whether or not OBS is ready, so a fight is still tracked when nothing was
            // recording it.
            var fights = ReadLog();

            // A fight that has been quiet long enough is over.
            var due = _finder.Due(DateTime.Now);
            // A fight that ended by going quiet is saved after the fights completed by log lines
            // in this tick.
            if (due is not null) fights.Add(due);

            if (running && !_bufferOn && DateTime.Now >= _retryAfter)
                await StartBufferAsync();

            // Oldest first, so the names within one tick follow the order things happened in.
            foreach (FightFinder.Fight fight in fights)
                await SaveAsync(fight);

            // Closing Forever closes the buffer too, once no fight is still open.
            if (!running && _bufferOn && _finder.Current is null)
                await StopBufferAsync("WoW Forever closed");

            if (running)
            {
                _wasRunning = true;
            }
            else if (_wasRunning && _finder.Current is null)
            {
                // Forever just closed: sweep its logs.
                _wasRunning = false;
                KeepLogs();
            }
        }
        catch (Exception e)
        {
            _log($"Forever recording: {e.Message}");
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    // ──────────── the combat log ────────────

    private List<FightFinder.Fight> ReadLog()
    {
        var found = new List<FightFinder.Fight>();
        string? dir = _settings.ForeverLogsDir;
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return found;

        // Between rescans the same file is reread; every fifth tick the folder is searched again,
        // so a newer log that WoW starts is picked up within about five seconds.
        FileInfo? log = (_file is not null && _ticks % 5 != 0 && File.Exists(_file)) ? new FileInfo(_file)
            : new DirectoryInfo(dir).GetFiles("WoWCombatLog*.txt").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
        if (log is null) return found;

        if (!string.Equals(log.FullName, _file, StringComparison.OrdinalIgnoreCase))
        {
            // A new log found on the first read starts at its end, so fights already in it are not
            // saved again; a log that replaces a known one is read from its start, since all of it
            // is new.
            _offset = _file is null ? log.Length : 0;
            _file = log.FullName;
            _carry.Clear();
        }

        using FileStream fs = new(log.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // A log shorter than the point already read was truncated or rewritten, so it is read
        // again from the start.
        if (fs.Length < _offset) { _offset = 0; _carry.Clear(); }
        if (fs.Length == _offset) return found;

        // At most 64 MB per tick; the rest is read on the following ticks.
        const long MaxBacklog = 64L * 1024 * 1024;

        fs.Seek(_offset, SeekOrigin.Begin);
        // With a backlog of 100 MB, this tick reads 64 MB and the next tick reads the remaining 36
        // MB, picking up at _offset.
        var bytes = new byte[Math.Min(fs.Length - _offset, MaxBacklog)];
        int read = fs.Read(bytes, 0, bytes.Length);
        // The offset moves by what was read, not by what was asked, so a short read is carried on
        // from the next tick.
        _offset += read;

        int start = 0;
        for (int i = 0; i < read; i++)
        {
            if (bytes[i] != 0x0A) continue;

            string line;
            if (_carry.Count > 0)
            {
                _carry.AddRange(new ArraySegment<byte>(bytes, start, i - start));
                line = Encoding.UTF8.GetString(_carry.ToArray());
                _carry.Clear();
            }
            else
            {
                line = Encoding.UTF8.GetString(bytes, start, i - start);
            }

            start = i + 1;
            // The log may use CRLF endings; splitting on LF leaves the CR, which is trimmed here.
            var fight = _finder.Feed(line.TrimEnd('\r'));
            if (fight is not null) found.Add(fight);
        }

        // Bytes after the last newline are an unfinished line; they wait in _carry and are joined
        // to the front of the next read, so a line split across reads, or a UTF-8 character split
        // across them, is decoded whole.
        if (start < read) _carry.AddRange(new ArraySegment<byte>(bytes, start, read - start));
        return found;
    }

    // ──────────── OBS ────────────

    /// <summary>
    /// Connects to OBS, starting it first if it is not running.
    /// </summary>
    private async Task<bool> ConnectAsync(CancellationToken ct)
    {
        if (_obs is { Connected: true }) return true;
        if (_obs is not null) { await _obs.DisposeAsync(); _obs = null; }

        // OBS can only run the replay buffer if that is switched on in its profile, and the profile is
        // only read when OBS starts, so it is switched on while OBS is not running.
        if (!ObsSetup.Running() && ObsSetup.EnableReplayBufferInProfile(_settings.ForeverBufferSeconds, out string report)
            && !report.Contains("already"))
            _log(report);

        var (obs, problem) = await ObsSetup.ConnectAsync(true, ct);
        if (obs is null) { Problem = problem; return false; }

        _obs = obs;

        // Two streams of events come down the same connection: the saved replay buffer's path, and OBS
        // turning the buffer on or off behind our back.
        _obs.ReplayBufferSaved += path => _saved?.TrySetResult(path);
        _obs.ReplayBufferStateChanged += on =>
        {
            // Only an unexpected stop while we think the buffer is on matters; our own stop clears
            // _bufferOn first, so it is ignored here.
            if (on || !_bufferOn) return;

            _bufferOn = false;
            _ours = false;
            // This handler is attached to each new connection; _retryAfter holds the restart back
            // for ten seconds after OBS turns the buffer off.
            _retryAfter = DateTime.Now.AddSeconds(10); // do not fight it straight back
            _log("OBS's replay buffer was stopped while WoW Forever is open. Starting it again in a moment.");
        };

        return true;
    }

    private async Task StartBufferAsync()
    {
        using var ct = new CancellationTokenSource(TimeSpan.FromSeconds(120));

        if (!await ConnectAsync(ct.Token))
        {
            _log($"Could not start OBS's replay buffer for WoW Forever: {Problem}");
            _retryAfter = DateTime.Now.AddMinutes(2);
            return;
        }

        // Switch OBS to WoW's scene while Forever is open and put the previous one back when it closes.
        if (_settings.ObsGameCapture && _restoreScene is null)
        {
            var (previous, why) = await ObsSetup.UseWowSceneAsync(_obs!, _settings, ct.Token);
            _restoreScene = previous;
            if (why is not null) _log(why);
        }

        var (ours, problem, off) = await ObsSetup.StartReplayBufferAsync(_obs!, _settings.ForeverBufferSeconds, ct.Token);

        // The replay buffer is off in OBS's profile: OBS is restarted with it switched on, unless OBS is
        // busy recording or streaming.
        if (off)
            off = !await ObsCheck.BusyAsync(_obs!, ct.Token);

        if (off)
        {
            _log("OBS's replay buffer was off: restarting OBS to turn it on (it wasn't recording or streaming).");

            await _obs!.DisposeAsync();
            _obs = null;

            // ConnectAsync would reconnect and then start the buffer against the old profile, so
            // the profile is switched on during the restart itself.
            var (restarted, why) = await ObsCheck.RestartAsync(() => ObsSetup.EnableReplayBufferInProfile(_settings.ForeverBufferSeconds, out _), ct.Token);
            bool connected = restarted;
            if (connected) connected = await ConnectAsync(ct.Token);

            if (connected)
            {
                // OBS comes back on its usual scene, so WoW's is put back again here.
                if (_settings.ObsGameCapture)
                {
                    var (previous, note) = await ObsSetup.UseWowSceneAsync(_obs!, _settings, ct.Token);
                    // The scene from before the first switch is the one restored, not WoW's scene
                    // that the restarted OBS may already show.
                    if (_restoreScene is null) _restoreScene = previous;
                    if (note is not null) _log(note);
                }

                (ours, problem, _) = await ObsSetup.StartReplayBufferAsync(_obs!, _settings.ForeverBufferSeconds, ct.Token);
            }
            else
            {
                // If the restart worked but the connection did not, ConnectAsync has set Problem;
                // otherwise the restart's own reason is used.
                problem = restarted ? Problem : why;
            }
        }

        if (problem is not null)
        {
            Problem = problem;
            _log(problem);
            // A failure waits two minutes before the next try, so a broken OBS is not restarted
            // every second.
            _retryAfter = DateTime.Now.AddMinutes(2);
            return;
        }

        _bufferOn = true;
        _ours = ours;
        Problem = null;
        _log(ours
            ? $"WoW Forever is open: OBS's replay buffer is running ({_settings.ForeverBufferSeconds}s). Each PvP fight is saved when it ends."
            : "WoW Forever is open: using the replay buffer already running in OBS. Each PvP fight is saved when it ends.");
    }

    private async Task StopBufferAsync(string reason)
    {
        // The flag is cleared first, so the ReplayBufferStateChanged handler does not treat our
        // own stop as OBS stopping it behind our back.
        _bufferOn = false;

        if (_ours && _obs is { Connected: true })
        {
            using var ct = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // The buffer is stopped only if we started it; a buffer the user had running is left
            // on.
            await _obs.TryRequestAsync("StopReplayBuffer", null, ct.Token);
            _log($"Stopped OBS's replay buffer ({reason}).");
        }

        if (_obs is { Connected: true })
        {
            using var ct = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await ObsSetup.RestoreSceneAsync(_obs, _restoreScene, _settings, ct.Token);
        }
        _restoreScene = null;
        _ours = false;

        if (_obs is not null) { await _obs.DisposeAsync(); _obs = null; }
    }

    // ──────────── saving ────────────

    private async Task SaveAsync(FightFinder.Fight fight)
    {
        string what = $"PvP fight at {fight.First:HH:mm:ss} {fight.Title()}";

        var (path, asked) = await SaveWithObsAsync(what);
        if (path is null) return;

        string dir = Recorder.VideosDir(_settings);
        Directory.CreateDirectory(dir);

        // Into the folder for the game, the same as a WoW clip.
        string folder = GameFolder(dir, fight);
        string target = Path.Combine(folder, $"Forever {fight.First:yyyy-MM-dd HH-mm-ss}{Path.GetExtension(path)}");
        try
        {
            Directory.CreateDirectory(folder);
            await Task.Run(() => File.Move(path, target));
            path = target;
        }
        catch (Exception e)
        {
            _log($"Could not move the clip into {folder}: {e.Message}");
        }

        // The clip's length tells where it begins; it can be read only once the file is complete, so a
        // few tries are made.
        TimeSpan? duration = Mp4.Duration(path);
        for (int tries = 0; duration is null && tries < 5; tries++)
        {
            await Task.Delay(400);
            duration = Mp4.Duration(path);
        }

        // Without a readable length, the clip is taken to span the configured buffer seconds back
        // from the request; the sidecar marks that timing as assumed.
        DateTime clipStart = asked - (duration ?? TimeSpan.FromSeconds(HeldSeconds));
        WriteSidecar(path, fight, clipStart, asked, duration is not null);

        double mb = new FileInfo(path).Length / 1_048_576.0;
        // The fight began before the oldest buffered frame, so its start is missing from the clip.
        string note = fight.First < clipStart
            ? $" Its first {(clipStart - fight.First).TotalSeconds:N0}s were before the replay: hold more minutes (ForeverBufferSeconds) to keep longer fights whole."
            : "";
        _log($"Saved the {what}: {Path.GetFileName(path)} ({mb:N0} MB, {(duration ?? TimeSpan.Zero).TotalSeconds:N0}s).{note}");
        Saved?.Invoke();

        // Cutting happens in the background; the last cut is remembered so the test can wait for it.
        if (duration is TimeSpan full)
        {
            string video = path;
            _lastCut = Task.Run(() => CutAsync(video, fight, clipStart, asked, full, what));
        }
        else
        {
            // No length means no cut, so the space limit is checked straight away.
            Recorder.KeepWithinLimit(_settings, dir, path, _log);
        }
    }

    /// <returns>the saved file's path and when it was asked for, or null after reporting why not</returns>
    private async Task<(string? Path, DateTime Asked)> SaveWithObsAsync(string what)
    {
        DateTime asked = DateTime.Now;

        // SaveReplayBuffer is rejected when the buffer is off, and then there is no path to wait for: a
        // detected fight in that state is reported rather than waited on.
        if (!_bufferOn || _obs is not { Connected: true })
        {
            _bufferOn = false;
            _log($"Did not save the {what}: OBS's replay buffer is not running{(Problem is not null ? $" ({Problem})" : "")}.");
            return (null, asked);
        }

        using var ct = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // Continuations run asynchronously, so the event handler that completes this on OBS's
        // receive path does not run the rest of the save inline.
        _saved = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The time is taken again right before the request, so the connection work above does not
        // shift where the clip is said to end.
        asked = DateTime.Now;

        try
        {
            await _obs.RequestAsync("SaveReplayBuffer", null, ct.Token);
        }
        catch (ObsClient.ObsException ex)
        {
            _log($"Did not save the {what}: {ex.Message}");
            if (!_obs.Connected) _bufferOn = false;
            return (null, asked);
        }

        string? path;
        try
        {
            path = await _saved.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }
        catch (TimeoutException)
        {
            // The saved event may be missed or late; OBS is asked for the last replay's path
            // instead. A path from an earlier save could come back here, and File.Exists only
            // rules out a path that no longer exists.
            var last = await _obs.TryRequestAsync("GetLastReplayBufferReplay", null, ct.Token);
            path = last?.TryGetProperty("savedReplayPath", out var p) == true ? p.GetString() : null;
        }

        if (path is null || !File.Exists(path))
        {
            _log($"OBS did not say where it saved the {what}.");
            return (null, asked);
        }

        return (path, asked);
    }

    private async Task CutAsync(string video, FightFinder.Fight fight, DateTime clipStart, DateTime clipEnd, TimeSpan full, string what)
    {
        // With a clip from 12:00:00, a fight from 12:01:30 to 12:02:00, 10 s lead and 5 s tail,
        // and a request at 12:02:30: fromStart is 80 s and fromEnd is 25 s.
        TimeSpan fromStart = fight.First - TimeSpan.FromSeconds(_settings.ForeverLeadSeconds) - clipStart;
        TimeSpan fromEnd = clipEnd - (fight.Last + TimeSpan.FromSeconds(_settings.ForeverTailSeconds));
        // A margin that reaches past the clip's own edge means nothing is trimmed on that side,
        // not a negative cut.
        if (fromStart < TimeSpan.Zero) fromStart = TimeSpan.Zero;
        if (fromEnd < TimeSpan.Zero) fromEnd = TimeSpan.Zero;

        // Under 10 s of trimming in all is not worth a re-encode; the clip is kept whole.
        if (fromStart + fromEnd < TimeSpan.FromSeconds(10))
        {
            // The whole clip is the fight and its margins: nothing worth cutting.
            Recorder.KeepWithinLimit(_settings, Path.GetDirectoryName(video), video, _log);
            return;
        }

        // The semaphore is taken only after the early return above, so the finally below releases
        // only what was acquired here.
        await _cutting.WaitAsync();
        try
        {
            string temp = video + ".cutting";
            var started = DateTime.Now;

            string? error = await ClipCutter.CutAsync(video, temp, fromStart, fromEnd, full);
            if (error is not null || !File.Exists(temp))
            {
                _log($"Kept the whole clip of the {what}: {error ?? "the cut was not written"}.");
                return;
            }

            TimeSpan? length = Mp4.Duration(temp);
            TimeSpan expected = full - fromStart - fromEnd;

            long before = new FileInfo(video).Length;
            // The cut replaces the clip in one move, so a failed cut never leaves the clip
            // missing; a leftover temp file is deleted at the next Start.
            File.Move(temp, video, overwrite: true);

            // The note is rewritten to where the video now begins and ends.
            DateTime cutStart = clipStart + fromStart;
            // The sidecar is written again so that its start and stop times match the trimmed
            // video rather than the whole buffer.
            WriteSidecar(video, fight, cutStart, cutStart + (length ?? expected), length is not null);

            _log($"Cut the {what} to {(length ?? expected).TotalSeconds:N0}s ({before / 1_048_576.0:N0} MB to {new FileInfo(video).Length / 1_048_576.0:N0} MB, {(DateTime.Now - started).TotalSeconds:N0}s to cut; expected {expected.TotalSeconds:F2}s, the file says {length?.TotalSeconds.ToString("F2", CultureInfo.InvariantCulture) ?? "?"}s).");
            Saved?.Invoke(); // let the page show the shortened size rather than only when it reloads
        }
        catch (Exception e)
        {
            _log($"Kept the whole clip of the {what}: the cut failed ({e.Message}).");
            try { File.Delete(video + ".cutting"); } catch { }
        }
        finally
        {
            _cutting.Release();

            // Only once this clip is settled, so the space limit sees its final size.
            Recorder.KeepWithinLimit(_settings, Path.GetDirectoryName(video), video, _log);
        }
    }

    private static string Clock(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

    private void WriteSidecar(string video, FightFinder.Fight fight, DateTime clipStart, DateTime clipEnd, bool exact)
    {
        // The same record the WoW clips get, so the export tool can be pointed at this folder, with the
        // fight as read from the combat log.
        var metadata = new JsonObject
        {
            ["format"] = 1,
            ["app"] = "AlveVex " + System.Windows.Forms.Application.ProductVersion.Split('+')[0],
            ["game"] = "forever",
            ["video"] = Path.GetFileName(video),
            ["clock"] = "local time on this PC, the same clock as the combat log's own timestamps",
            ["recordingStarted"] = Clock(clipStart),
            ["recordingStopped"] = Clock(clipEnd),
            ["timing"] = exact ? "clip length read from the file" : "clip length assumed from the buffer setting",
            ["bracket"] = $"Forever: {fight.Title()}{(fight.Zone is not null ? " · " + fight.Zone : "")}",
            ["log"] = _file is not null ? Path.GetFileName(_file) : null,
            ["rounds"] = new JsonArray(Clock(fight.First)),
            ["fight"] = new JsonObject
            {
                ["first"] = Clock(fight.First),
                ["last"] = Clock(fight.Last),
                ["lines"] = fight.Lines,
                ["zone"] = fight.Zone,
                ["entered"] = fight.Entered is DateTime entered ? Clock(entered) : null,

                ["opponents"] = new JsonArray(fight.Opponents.Select(o => (JsonNode?)o).ToArray()),
                ["killed"] = new JsonArray(fight.Killed.Select(o => (JsonNode?)o).ToArray()),
                ["youDied"] = fight.YouDied,
                // The clip's own start sits after the moment the fight began.
                ["startCutOff"] = fight.First < clipStart
            }
        };

        try
        {
            File.WriteAllText(video + ".alvevex.json", metadata.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e)
        {
            _log($"Could not write the clip's timing file: {e.Message}");
        }
    }

    // ──────────── testing ────────────

    /// <summary>
    /// Starts the buffer, lets it record for a known number of seconds, then saves a made-up fight the
    /// way a real one is saved.
    /// </summary>
    public async Task TestAsync(TimeSpan wait)
    {
        // The test holds the ticks' gate for its whole run, so a tick never stops the buffer or
        // shares the OBS connection while it records.
        while (Interlocked.Exchange(ref _busy, 1) == 1) await Task.Delay(50);
        try
        {
            await StartBufferAsync();
            // The test stops when the buffer did not start, since there is nothing to save.
            if (!_bufferOn) return;

            await Task.Delay(wait);

            var now = DateTime.Now;
            var fight = new FightFinder.Fight
            {
                First = now - TimeSpan.FromSeconds(Math.Min(10, wait.TotalSeconds / 2)),
                Last = now,
                Lines = 1,
                Zone = "Test"
            };
            fight.Opponents.Add("Test-Clip-Test-US");
            await SaveAsync(fight);
            await StopBufferAsync("the test ended");
            // The test returns only when the background cut is done, so its result can be checked.
            await _lastCut;
        }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Dispose();

        // The buffer is switched off, but a running tick is given a few seconds to finish first rather
        // than having the connection pulled out from under a save.
        try
        {
            Task.Run(async () =>
            {
                var until = DateTime.UtcNow.AddSeconds(5);
                while (Volatile.Read(ref _busy) == 1 && DateTime.UtcNow < until) await Task.Delay(50);
                if (_bufferOn) await StopBufferAsync("the app was closed");
            }).Wait(TimeSpan.FromSeconds(20));
        }
        catch { }
    }
}
