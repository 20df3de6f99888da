using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Timer = System.Threading.Timer;

namespace AlveVex.Desktop;

/// <summary>
/// Watches the combat log for an arena or a PvP battleground, asks OBS to record while one is on, and stops
/// when it ends. WoW already writes the log, so the replay can be tied to the match's own timestamps.
///
/// For the length of the start, OBS is pointed at the Videos folder and then set straight back to its own
/// folder, so that someone else's recordings keep going where they were saved. Should setting it back fail,
/// it is restored once the game ends. A recording OBS wrote into its own folder is moved afterwards.
/// </summary>
public sealed class Recorder : IDisposable
{
    /// <summary>The mark left beside a video so the random match round can be told apart from a whole game.</summary>
    public const string SidecarSuffix = ".alvevex.json";

    readonly AppSettings _settings;
    readonly Action<string> _log;
    private readonly LiveGame _live;
    readonly GameTrigger _trigger = new();
    readonly Timer _timer;

    string? _file;
    long _offset;
    int _busy;
    bool _disposed;
    ObsClient? _obs;
    Session? _session;
    TaskCompletionSource<DateTime>? _started;
    TaskCompletionSource<string?>? _stopped;

    /// <summary>When the app looked, so that opening it months after a match never starts recording it.</summary>
    readonly DateTime _sinceUtc = DateTime.UtcNow;
    DateTime _retryAfter = DateTime.MinValue;

    /// <summary>What WoW last wrote that has not yet ended in a newline - normally nothing, given it is read right up to the end.</summary>
    readonly List<byte> _carry = new();

    /// <summary>Whenever recording starts or stops, so that the tray tooltip switches without waiting a minute.</summary>
    public event Action<bool>? RecordingChanged;

    /// <summary>What the most recent game failed to record, and when, for the window to show instead of going quiet.</summary>
    public (DateTime When, string Why)? LastFailure { get; private set; }

    public Recorder(AppSettings settings, Action<string> log, LiveGame? live = null)
    {
        _settings = settings;
        _log = log;
        _live = live;
        _timer = new Timer(_ => _ = TickAsync(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public void Start() => _timer.Change(1_000, 1_000);

    public static string VideosDir(AppSettings s)
        => !string.IsNullOrWhiteSpace(s.VideosDir) ? s.VideosDir : AppSettings.DefaultVideosDir(s);

    async Task TickAsync()
    {
        // The exchange makes ticks exclusive: the one-second timer keeps firing while a slow OBS
        // request is awaited, and a second tick arriving then returns at once instead of reading
        // the log or finishing the recording a second time.
        if (_disposed || Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            var now = DateTime.Now;
            var events = ReadLog();

            if (!_settings.RecordGames)
            {
                if (_trigger.Recording) await FinishAsync("recording was turned off in Settings", discard: !_trigger.HasGame);
                return;
            }

            foreach (var e in events)
            {
                var act = GameTrigger.Act.None;
                switch (e.Kind)
                {
                    case Kind.Arriving:
                        act = _trigger.OnArriving(now);
                        break;
                    case Kind.Start:
                        // A game still open when the next one starts is finished first.
                        if (_trigger.EndsUnfinishedGame(e.Bracket ?? "Arena"))
                            await FinishAsync("the next game started", false);
                        act = _trigger.OnMatchStart(now, e.Time ?? now, e.Bracket ?? "Arena");
                        break;
                    case Kind.End:
                        _trigger.OnMatchEnd(now);
                        break;
                    case Kind.Grew:
                        _trigger.OnActivity(now);
                        break;
                }
                if (act == GameTrigger.Act.Start) await BeginAsync();
            }

            var (tickAct, reason) = _trigger.OnTick(now, Syncer.WowRunning());
            if (tickAct is GameTrigger.Act.Stop or GameTrigger.Act.Discard)
                await FinishAsync(reason!, discard: tickAct == GameTrigger.Act.Discard);
        }
        catch (Exception e)
        {
            _log("Recording: " + e.Message);
            // If the failure left the trigger recording with no session behind it, the trigger is
            // reset and new starts are held off for two minutes, so OBS is not asked again every
            // second.
            if (_session == null && _trigger.Recording)
            {
                _trigger.Reset();
                _retryAfter = DateTime.Now.AddMinutes(2);
            }
        }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    // ---------- watching the combat log ----------

    enum Kind { Arriving, Grew, Start, End }
    readonly record struct LogEvent(Kind Kind, DateTime? Time = null, string? Bracket = null);

    List<LogEvent> ReadLog()
    {
        var events = new List<LogEvent>();
        var dir = _settings.WowLogsDir;
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return events;

        var newest = new DirectoryInfo(dir).GetFiles("WoWCombatLog*.txt")
            .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
        if (newest == null) return events;

        var history = false;
        if (!string.Equals(newest.FullName, _file, StringComparison.OrdinalIgnoreCase))
        {
            // Before switching to the newer file, the rest of the previous one is drained so that
            // an end line written just before the switch is not lost.
            if (_file != null && File.Exists(_file))
                events.AddRange(ReadFrom(_file, history: false));

            var fresh = newest.CreationTimeUtc >= _sinceUtc;
            _file = newest.FullName;
            // An old file is not replayed from the start: only its last 1 MiB (1,048,576 bytes) is
            // read, as history, so the live view has context. A 200 MB log starts reading at byte
            // 199 * 1,048,576.
            _offset = fresh ? 0 : Math.Max(0, newest.Length - 1_048_576);
            _carry.Clear();
            // Lines from an old file feed only the live view; they raise no start or end events,
            // so a match that finished before the app looked is never recorded.
            history = !fresh;
            if (fresh) events.Add(new LogEvent(Kind.Arriving));   // the first match of a night

            // Reading from mid-file leaves a torn line for the next append to finish; starting one line
            // in avoids that. The match it covers has been watched before.
            else SkipToLineStart(newest.FullName);
        }

        events.AddRange(ReadFrom(newest.FullName, history));
        return events;
    }

    /// <summary>Moves to just after the next line break, recording nothing about anything in between.</summary>
    void SkipToLineStart(string path)
    {
        if (_offset == 0) return;
        using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        s.Seek(_offset, SeekOrigin.Begin);
        int b;
        while ((b = s.ReadByte()) >= 0)
        {
            _offset++;
            if (b == '\n') return;
        }
    }

    List<LogEvent> ReadFrom(string path, bool history)
    {
        var events = new List<LogEvent>();
        using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // A file shorter than the saved offset has been rewritten, so it is read again from the
        // start and any half line kept from before is dropped.
        if (s.Length < _offset) { _offset = 0; _carry.Clear(); }     // truncated on login or purge
        if (s.Length == _offset) return events;

        s.Seek(_offset, SeekOrigin.Begin);
        // One read takes at most 64 MiB; anything beyond that is left for the next tick, since the
        // offset only advances by what was read.
        var buf = new byte[Math.Min(s.Length - _offset, 64 * 1024 * 1024)];
        int n = s.Read(buf, 0, buf.Length);
        _offset += n;

        if (!history)
        {
            events.Add(new LogEvent(Kind.Grew));
            _live?.OnGrew();
        }

        int start = 0;
        for (int i = 0; i < n; i++)
        {
            if (buf[i] != '\n') continue;

            string line;
            if (_carry.Count > 0)
            {
                // A line split across two reads is put back together from its bytes before
                // decoding, so a multi-byte UTF-8 character cut at the boundary still decodes
                // correctly.
                _carry.AddRange(new ArraySegment<byte>(buf, start, i - start));
                line = Encoding.UTF8.GetString(_carry.ToArray()); _carry.Clear();
            }
            else line = Encoding.UTF8.GetString(buf, start, i - start);
            start = i + 1;
            _live?.OnLine(line.TrimEnd('\r'));

            if (history) continue;
            switch (GameTrigger.Classify(line))
            {
                case GameTrigger.LineKind.Start:
                    events.Add(new LogEvent(Kind.Start, GameTrigger.LineTime(line), GameTrigger.BracketOf(line)));
                    break;
                case GameTrigger.LineKind.End:
                    events.Add(new LogEvent(Kind.End));
                    break;
                case GameTrigger.LineKind.Arriving:
                    events.Add(new LogEvent(Kind.Arriving));
                    break;
            }
        }
        // Bytes after the last newline are kept until a later read supplies the end of that line.
        if (start < n) _carry.AddRange(new ArraySegment<byte>(buf, start, n - start));

        return events;
    }

    // ---------- recording through OBS ----------

    /// <summary>What is true about this game's recording, for as long as it lasts.</summary>
    sealed class Session
    {
        public DateTime StartedAt;          // what OBS itself reported, or the moment it was asked to start
        public bool External;               // it was already recording, so OBS stops - not this
        public bool FolderSet;              // it wrote straight into the Videos subfolder
        public string? RestoreFolder;       // where its own recordings went, if setting it back at the start failed
        public string? RestoreScene;        // which scene it had, when it was asked to use the one the game was captured on
        public string? Log;
    }

    async Task BeginAsync()
    {
        // Inside the back-off window the match is dropped by resetting the trigger, so the trigger
        // never believes a recording is running.
        if (DateTime.Now < _retryAfter) { _trigger.Reset(); return; }

        using var ct = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        if (_obs == null || !_obs.Connected)
        {
            if (_obs != null) await _obs.DisposeAsync();
            var (c, why) = await ObsSetup.ConnectAsync(openIfClosed: true, ct.Token);
            if (c == null)
            {
                _log("Could not record this game: " + why);
                LastFailure = (DateTime.Now, why!);
                _retryAfter = DateTime.Now.AddMinutes(2);
                _trigger.Reset();
                return;
            }
            _obs = c;
            _obs.RecordStateChanged += OnRecordState;
        }

        var status = await _obs.RequestAsync("GetRecordStatus", null, ct.Token);
        // A recording the user started is marked External: finishing it later only logs a message
        // and never stops OBS or moves the file.
        if (status.TryGetProperty("outputActive", out var act) && act.GetBoolean())
        {
            _session = new Session { StartedAt = DateTime.Now, External = true };
            _log("OBS is already recording, so the app left that recording alone for this game.");
            return;
        }

        // Put new recordings into the Videos folder rather than moving them there afterwards: an
        // overnight night is an hour of footage, and copying that would land on the reader's screen.
        var dir = VideosDir(_settings);
        Directory.CreateDirectory(dir);

        var cur = await _obs.TryRequestAsync("GetRecordDirectory", null, ct.Token);
        var previous = cur is { } c2 && c2.TryGetProperty("recordDirectory", out var d) ? d.GetString() : null;
        // The folder counts as set only when the current folder could be read, because without
        // that value it could never be set back.
        bool folderSet = previous != null &&
                         await _obs.TryRequestAsync("SetRecordDirectory",
                             new JsonObject { ["recordDirectory"] = dir }, ct.Token) != null;

        // OBS only records its current scene, so for the moment the recording is asked to run on the one the game is captured on.
        string? restoreScene = null;
        DateTime asked;
        try
        {
            if (_settings.ObsGameCapture)
            {
                var (was, warn) = await ObsSetup.UseWowSceneAsync(_obs, _settings, ct.Token);
                restoreScene = was;
                if (warn != null) _log(warn);
            }

            // The completion source has to exist before StartRecord is sent, because OBS may report
            // the started event before the request returns.
            _started = new TaskCompletionSource<DateTime>(TaskCreationOptions.RunContinuationsAsynchronously);
            asked = DateTime.Now;
            await _obs.RequestAsync("StartRecord", null, ct.Token);
        }
        catch
        {
            // Nothing records this game, so OBS gets its own folder and scene back before the
            // failure is reported.
            if (folderSet) await _obs.TryRequestAsync("SetRecordDirectory", new JsonObject { ["recordDirectory"] = previous }, ct.Token);
            await ObsSetup.RestoreSceneAsync(_obs, restoreScene, _settings, ct.Token);
            throw;
        }
        DateTime startedAt;
        // If no started event arrives within 10 seconds, the time of the request stands in as the
        // start, so round times may be slightly early.
        try { startedAt = await _started.Task.WaitAsync(TimeSpan.FromSeconds(10)); }
        catch (TimeoutException) { startedAt = asked; }

        // The folder is set back as soon as recording has begun, since OBS keeps the folder it had
        // when recording started. If setting it back fails, the previous folder is kept in the
        // session and restored at finish.
        bool restoreLater = folderSet && await _obs.TryRequestAsync("SetRecordDirectory",
            new JsonObject { ["recordDirectory"] = previous }, ct.Token) == null;

        _session = new Session
        {
            StartedAt = startedAt,
            FolderSet = folderSet,
            RestoreFolder = restoreLater ? previous : null,
            RestoreScene = restoreScene,
            Log = _file,
        };
        _log($"Recording this game with OBS (started {startedAt:HH:mm:ss.fff}).");
        LastFailure = null;
        RecordingChanged?.Invoke(true);
    }

    void OnRecordState(string state, string path)
    {
        if (state == "OBS_WEBSOCKET_OUTPUT_STARTED") _started?.TrySetResult(DateTime.Now);
        else if (state == "OBS_WEBSOCKET_OUTPUT_STOPPED") _stopped?.TrySetResult(path);
    }

    async Task FinishAsync(string reason, bool discard)
    {
        // The trigger and session are cleared before anything is awaited, so a failure partway
        // through cannot leave a game half finished and finish it a second time.
        var session = _session;
        var rounds = _trigger.Rounds.ToList();
        var bracket = _trigger.Bracket;
        _trigger.Reset();
        _session = null;
        if (session == null) return;

        if (session.External)
        {
            _log("That game is over; OBS is still recording as you set it.");
            return;
        }
        RecordingChanged?.Invoke(false);

        string? path = null;
        using var ct = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        if (_obs is { Connected: true } obs)
        {
            // As at the start, the completion source is created before StopRecord is sent, so a
            // quick stopped event still reaches it.
            _stopped = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            var resp = await obs.TryRequestAsync("StopRecord", null, ct.Token);
            path = resp is { } r && r.TryGetProperty("outputPath", out var p) ? p.GetString() : null;
            // The path in the stopped event is preferred, and the one in the StopRecord reply is
            // used when the event carries none or times out.
            try { path = await _stopped.Task.WaitAsync(TimeSpan.FromSeconds(20)) ?? path; }
            catch (TimeoutException) { /* the path from StopRecord is good enough */ }

            if (session.RestoreFolder != null)
                await obs.TryRequestAsync("SetRecordDirectory",
                    new JsonObject { ["recordDirectory"] = session.RestoreFolder }, ct.Token);

            await ObsSetup.RestoreSceneAsync(obs, session.RestoreScene, _settings, ct.Token);
        }

        var stoppedAt = DateTime.Now;
        // With no file to find, the move, the timing file and the size limit are all skipped.
        if (path == null || !File.Exists(path))
        {
            _log("OBS closed before this game's recording could be stopped (" + reason + "). Anything it saved is in OBS's own folder.");
            return;
        }

        if (discard)
        {
            try { File.Delete(path); } catch { }
            _log("Deleted a recording with no game in it (" + reason + ").");
            return;
        }

        var dir = VideosDir(_settings);
        // When FolderSet is true, the file is already in the Videos folder and stays where it is.
        if (!session.FolderSet)
        {
            // OBS wrote into its own folder and said so, which is exactly so this move can be made.
            var target = Path.Combine(dir, Path.GetFileName(path));
            try { await Task.Run(() => File.Move(path, target)); path = target; }
            catch (Exception e) { _log($"Could not move the video into {dir}: " + e.Message); }
        }

        WriteSidecar(path, session, stoppedAt, rounds, bracket, reason);

        // The size is shown in MiB; 1,572,864,000 bytes shows as 1,500 MB.
        var mb = new FileInfo(path).Length / 1048576.0;
        _log($"Saved this game's video: {Path.GetFileName(path)} ({mb:N0} MB, {rounds.Count} round(s); stopped because {reason}).");
        // The video just saved is passed as keep, so it is never deleted even when it alone is
        // over the limit.
        KeepWithinLimit(_settings, dir, path, _log);
    }

    static string Clock(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);

    void WriteSidecar(string video, Session session, DateTime stoppedAt, List<DateTime> rounds, string? bracket, string reason)
    {
        var j = new JsonObject
        {
            ["format"] = 1,
            ["app"] = "AlveVex " + System.Windows.Forms.Application.ProductVersion.Split('+')[0],
            ["video"] = Path.GetFileName(video),
            ["clock"] = "local time on this PC, the same clock as the combat log's own timestamps",
            ["recordingStarted"] = Clock(session.StartedAt),
            ["recordingStopped"] = Clock(stoppedAt),
            ["bracket"] = bracket,
            ["log"] = session.Log != null ? Path.GetFileName(session.Log) : null,
            ["rounds"] = new JsonArray(rounds.Select(r => (JsonNode)Clock(r)).ToArray()),
            ["stoppedBecause"] = reason,
        };
        try { File.WriteAllText(video + SidecarSuffix, j.ToJsonString(new JsonSerializerOptions { WriteIndented = true })); }
        catch (Exception e) { _log("Could not write the video's timing file: " + e.Message); }
    }

    /// <summary>
    /// The cap on how much disk the recordings may use, deleting the oldest first, together with its timing file.
    /// </summary>
    internal static void KeepWithinLimit(AppSettings settings, string dir, string keep, Action<string> log)
    {
        if (settings.VideoLimitGb <= 0) return;
        // The cast to long comes first: 4 GB is 4,294,967,296 bytes, which would overflow an int.
        long limit = (long)settings.VideoLimitGb * 1024 * 1024 * 1024;

        var all = new DirectoryInfo(dir).GetFiles("*" + SidecarSuffix, SearchOption.AllDirectories)
            .Select(s => (Side: s, Vid: new FileInfo(s.FullName[..^SidecarSuffix.Length])))
            .Where(x => x.Vid.Exists)
            .OrderBy(x => x.Vid.CreationTimeUtc).ToList();

        long total = all.Sum(x => x.Vid.Length);
        foreach (var (side, vid) in all)
        {
            if (total <= limit) break;
            // Skipping the new video still lets older ones go, so the total can fall under the
            // limit.
            if (string.Equals(vid.FullName, keep, StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                long n = vid.Length;
                vid.Delete();
                side.Delete();
                total -= n;

                // A forever night's own folder goes too, once nothing but its combat logs is left in it.
                // The Videos folder itself never does.
                if (vid.Directory is { } sub
                    && sub.FullName != Path.GetFullPath(dir).TrimEnd('\\')
                    && sub.Name.StartsWith("Forever ", StringComparison.Ordinal)
                    && sub.EnumerateFileSystemInfos().All(i => i is FileInfo f && f.Name.StartsWith("WoWCombatLog", StringComparison.OrdinalIgnoreCase)))
                    sub.Delete(recursive: true);

                log($"Deleted the oldest video, {vid.Name}, to stay under {settings.VideoLimitGb} GB.");
            }
            catch { /* in use by a viewer - taken the next night */ }
        }
    }

    // ---------- a test of its own ----------

    /// <summary>For the Settings button: records for a while with no game behind it and keeps it, to prove it works.</summary>
    public async Task RecordForAsync(TimeSpan length)
    {
        // The test holds the ticks' gate for its whole run, so a tick never finishes or resets the
        // test game while it records.
        while (Interlocked.Exchange(ref _busy, 1) == 1) await Task.Delay(50);
        try
        {
            // Into the same decision the trigger would have taken, with no match behind it.
            var now = DateTime.Now;
            // Starting the trigger as a match would leaves it in the recording state, so BeginAsync
            // and FinishAsync behave exactly as they do for a real game.
            _trigger.OnMatchStart(now, now, "Test");
            await BeginAsync();
            // BeginAsync sets no session when it could not connect or was in its back-off window, so
            // there is nothing to stop.
            if (_session == null) return;
            await Task.Delay(length);
            await FinishAsync("the test ended", discard: false);
            if (_obs != null) await _obs.DisposeAsync();
            _obs = null;
        }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Dispose();
        try
        {
            // Waiting for a tick already in flight, so that two finishings never race over the same recording.
            Task.Run(async () =>
            {
                var until = DateTime.UtcNow.AddSeconds(5);
                while (Volatile.Read(ref _busy) == 1 && DateTime.UtcNow < until) await Task.Delay(50);
                // A game whose match never started is discarded rather than kept.
                if (_trigger.Recording) await FinishAsync("the app was closed", discard: !_trigger.HasGame);
                if (_obs != null) await _obs.DisposeAsync();
            }).Wait(TimeSpan.FromSeconds(30));
        }
        catch { }
    }
}
