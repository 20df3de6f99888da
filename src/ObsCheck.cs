using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Windows.Media.Editing;
using Windows.Storage;

namespace AlveVex.Desktop;

/// <summary>Sets up OBS, then checks it can make a usable recording.</summary>
public static class ObsCheck
{
    /// <summary>
    /// Connects to OBS, sets up what setting it up needs, then asks OBS to save a few seconds of
    /// what it records and looks at the file. Everything says what to do, so the user doesn't
    /// have to work it out from a failure.
    /// </summary>
    public static async Task<Outcome> SetUpAndTestAsync(
        AppSettings settings, bool forever, Func<string, bool> ask,
        Action<string> progress, CancellationToken ct)
    {
        var lines = new List<string>();
        // Each finished step goes to both the returned list and the progress callback, so the
        // final Outcome repeats everything the user has already been shown.
        void done(string line) { lines.Add(line); progress(line); }

        // The port and the turn-on are written into OBS's own files, which OBS only reads at
        // startup. OBS keeps itself running in the tray when you close it, so closing and
        // opening a window isn't enough: the turn-on has to close OBS too. So restart it.
        if (ObsSetup.Running() && !ObsSetup.ReadConfig().Enabled)
        {
            var go = ask("OBS's remote control is off, and the app needs it to record. OBS has to close "
                + "and open again to turn it on.\n\nIf OBS is recording or streaming something, "
                + "that will stop. Restart OBS now?");
            if (!go)
                return new Outcome(false, lines.Concat([
                    "OBS's remote control is off. Click Set up OBS again when OBS can restart."]).ToList());

            progress("Restarting OBS to turn on its remote control…");
            // EnableServer runs only once OBS has closed, which is the only time it can change
            // OBS's files, and RestartAsync reopens OBS afterwards.
            var (restarted, reply) = await RestartAsync(() => ObsSetup.EnableServer(out _), ct);
            if (!restarted) return new Outcome(false, lines.Concat([reply]).ToList());
            done("Turned on OBS's remote control (restarted OBS).");
        }

        progress("Connecting to OBS…");
        // This is reached whether or not the restart above ran, so both paths share a single
        // connection attempt.
        var (obs, connectMessage) = await ObsSetup.ConnectAsync(true, ct);
        if (obs == null) return new Outcome(false, lines.Concat([connectMessage]).ToList());

        try {
        // This is set only after an encoder edit has been applied by a restart. It is cleared
        // before the restore, so a failing second test can't trigger another restore.
        string? target = null; // the recording settings OBS had, put back if the test recording fails
        try
        {
            done(connectMessage);

            var wowCapture = await ObsSetup.EnsureWowCaptureAsync(obs, ct);
            if (wowCapture != null) done(wowCapture);

            var mp4 = await EnsureMp4Async(obs, ct);
            if (mp4 != null) done(mp4);

            // Things that need OBS to restart. They are collected first and fixed, if the
            // user agrees, in one restart.
            var fixes = new List<string>();
            var edits = new List<Func<List<string>, bool>>();
            var bufferRunning = false;
            if (forever)
            {
                var replay = await obs.TryRequestAsync("GetReplayBufferStatus", ct: ct);
                // This is read before any restart. Later, a buffer that was already running and
                // wasn't started by the app counts as proof, and skips the save test.
                bufferRunning = replay?.TryGetProperty("outputActive", out var active) == true && active.GetBoolean();
                // A null reply means the request failed, and that is taken to mean the replay
                // buffer is off in the profile.
                if (replay is null)
                {
                    fixes.Add("turn on its replay buffer, which WoW Forever's fights are saved from");
                    edits.Add(l =>
                    {
                        ObsSetup.SetReplayBufferInProfile(true, settings.ForeverBufferSeconds, out _);
                        // Returning false reports that this edit didn't change the lines, because
                        // SetReplayBufferInProfile writes the profile itself.
                        return false;
                    });
                }
            }
            // The video encoder: the hardware one the app picked if there is one, otherwise the
            // stream's encoder, at a fixed quality.
            var encoder = await EncoderFixAsync(obs, ct);
            // The title and the edit are added together, so fixes and edits stay the same length
            // and in the same order.
            if (encoder != null) { fixes.Add(encoder.Value.Title); edits.Add(encoder.Value.Edit); }
            if (fixes.Count > 0)
            {
                // Without the replay buffer Forever fights can't be saved, so that change can't
                // be skipped the way the encoder change can.
                var needsRestart = forever && fixes[0].Contains("replay buffer");
                if (await BusyAsync(obs, ct))
                {
                    if (needsRestart)
                        return new Outcome(false, lines.Concat([
                            "OBS's replay buffer is off, and OBS is recording or streaming right now. "
                            + "When that's done, click Set up OBS again and the app will restart OBS to turn it on."]).ToList());
                    // The encoder change is optional, so a busy OBS skips it and the setup carries
                    // on.
                    done("OBS is recording or streaming, so its encoder was left as it is.");
                }
                else
                {
                    var go = ask("OBS has to close and open again to "
                        + string.Join(", and to ", fixes) + ". It isn't recording or streaming now."
                        + "\n\nRestart OBS now?");
                    if (!go)
                    {
                        if (needsRestart)
                            return new Outcome(false, lines.Concat([
                                "OBS's replay buffer is off, so Forever fights won't be saved. "
                                + "Click Set up OBS again when OBS can restart."]).ToList());
                        done("Left OBS's encoder as it is.");
                    }
                    else
                    {
                        progress("Restarting OBS…");
                        // Any existing connection is closed before OBS is restarted. Setting obs
                        // to null keeps the finally block from disposing it again if the steps
                        // below return early.
                        await obs.DisposeAsync();
                        obs = null;
                        // All collected edits are applied in one closed window, so the user sees a
                        // single restart however many fixes there are.
                        var (restarted, reply) = await RestartAsync(() => { foreach (var edit in edits) ObsSetup.EditProfile(edit, out _, out _); }, ct);
                        if (!restarted)
                            return new Outcome(false, lines.Concat([reply]).ToList());
                        var (newObs, reconnectMessage) = await ObsSetup.ConnectAsync(true, ct);
                        if (newObs == null) return new Outcome(false, lines.Concat([reconnectMessage]).ToList());
                        obs = newObs;
                        // The old encoder is kept only when the encoder edit was really applied,
                        // so the fallback below never restores something that wasn't changed.
                        if (encoder != null) target = encoder.Value.Was;
                        done("Restarted OBS to " + string.Join(", and to ", fixes) + ".");
                    }
                }
            }
            if (forever)
            {
                var (turned, startReply, _) = await ObsSetup.StartReplayBufferAsync(
                    obs, settings.ForeverBufferSeconds, ct);
                // A non-null reply from StartReplayBufferAsync is an error, and it ends setup
                // before any test runs.
                if (startReply != null) return new Outcome(false, lines.Concat([startReply]).ToList());
                if (bufferRunning && !turned)
                {
                    done("Forever fights: OBS's replay buffer is running.");
                }
                else
                {
                    // Try it: a few seconds into the buffer as it runs. A buffer started only for
                    // this test is stopped again unless WoW Forever is open.
                    progress("Testing a Forever fight save (5 seconds)…");
                    await Task.Delay(TimeSpan.FromSeconds(5), ct);
                    var saved = await SaveReplayAsync(obs, ct);
                    // The buffer is stopped only if this call turned it on and Forever isn't
                    // running. A buffer that was already on, or is needed by an open Forever, is
                    // left running.
                    if (turned && !ForeverOpen())
                        await obs.TryRequestAsync("StopReplayBuffer", ct: ct);
                    if (saved == null)
                        return new Outcome(false, lines.Concat([
                            "OBS didn't save a clip from its replay buffer. Check OBS's Settings > Output > Recording path exists."]).ToList());
                    // A 2-second minimum for a 5-second buffer wait leaves room for the buffer to
                    // hold less than was asked.
                    var replayFile = CheckVideo(saved, TimeSpan.FromSeconds(2), WowOpen());
                    TryDelete(saved);
                    if (replayFile.Problem != null)
                        return new Outcome(false, lines.Concat([$"Forever test: {replayFile.Problem}"]).ToList());
                    done($"Forever fights: OBS saved a test clip ({replayFile.Summary}).");
                }
            }

            // Give OBS back its connection: the recording test starts and stops it as the app.
            await obs.DisposeAsync();
            obs = null;

            var check = await TestRecordingAsync(settings, progress, ct);
            if (check.Problem != null && target != null)
            {
                // The new encoder couldn't record. Put the setting back and test with what
                // OBS had.
                done($"The test failed with the graphics card's encoder ({check.Problem}), so OBS's encoder was put back.");
                var was = target;
                target = null;
                // The restore reuses RestartAsync, so a busy OBS or one that won't close stops
                // setup with that reason rather than testing the wrong encoder.
                var restored = await RestartAsync(() => ObsSetup.EditProfile(l => RestoreEncoder(l, was), out _, out _), ct);
                if (!restored.Ok) return new Outcome(false, lines.Concat([restored.Message]).ToList());
                // Only one retry is made. If it fails too, the general failure below reports the
                // second problem.
                check = await TestRecordingAsync(settings, progress, ct);
            }
            if (check.Problem != null)
                return new Outcome(false, lines.Concat([$"Test recording: {check.Problem}"]).ToList());
            done($"Arena games: the test recording worked ({check.Summary}).");
            if (!WowOpen())
                done("WoW isn't open, so the picture couldn't be checked: OBS records it once the game is running.");
            return new Outcome(true, lines);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return new Outcome(false, lines.Concat([$"OBS setup stopped: {e.Message}"]).ToList());
        }
        } finally { if (obs != null) await obs.DisposeAsync(); }
    }

    private static async Task<VideoCheck> TestRecordingAsync(AppSettings settings, Action<string> progress,
        CancellationToken ct)
    {
        progress("Testing a recording (6 seconds)…");
        // The 2-second head start lets a file count as new even if its creation time lands
        // slightly before the recording is asked for.
        var since = DateTime.Now.AddSeconds(-2);
        var log = new List<string>();
        var test = new Recorder(settings, log.Add);
        await test.RecordForAsync(TimeSpan.FromSeconds(6));

        var dir = Recorder.VideosDir(settings);
        // The newest mp4 made since then is taken to be the test file. A missing folder is treated
        // the same as no file.
        var file = Directory.Exists(dir)
            ? new DirectoryInfo(dir).GetFiles("*.mp4")
                .Where(f => f.CreationTime >= since)
                .OrderByDescending(f => f.CreationTime)
                .FirstOrDefault()
            : null;
        if (file == null)
            return new VideoCheck("it didn't save a video. " + log.LastOrDefault(), "");

        var check = CheckVideo(file.FullName, TimeSpan.FromSeconds(1), WowOpen());
        TryDelete(file.FullName);
        // The recording's side file, named after the whole video file (Recorder.SidecarSuffix), is
        // removed as well.
        TryDelete(file.FullName + Recorder.SidecarSuffix);
        return check;
    }

    /// <summary>
    /// What to change about the Simple output's recording quality and encoder, the edit that
    /// makes the change, and what the two were before. None for an Advanced output or when
    /// there's nothing to change.
    /// </summary>
    private static async Task<(string Title, Func<List<string>, bool> Edit, string Was)?> EncoderFixAsync(
        ObsClient obs, CancellationToken ct)
    {
        // Only the Simple output is handled. Advanced output settings are never changed here.
        if (string.Equals(await ObsSetup.ProfileParameterAsync(obs, "Output", "Mode", ct), "Advanced",
                StringComparison.OrdinalIgnoreCase))
            return null;
        var quality = await ObsSetup.ProfileParameterAsync(obs, "SimpleOutput", "RecQuality", ct) ?? "Stream";
        var encoder = await ObsSetup.ProfileParameterAsync(obs, "SimpleOutput", "RecEncoder", ct) ?? "x264";
        var streaming = await ObsSetup.ProfileParameterAsync(obs, "SimpleOutput", "StreamEncoder", ct) ?? "x264";
        var hardware = ObsSetup.HardwareEncoder();
        // Only x264 is swapped out. The hardware encoder is preferred; without one, a non-x264
        // stream encoder is used. An encoder that isn't x264 is kept as it is.
        var target = IsX264(encoder)
            ? (hardware ?? (!IsX264(streaming) ? streaming : encoder))
            : encoder;
        // "Stream" quality always needs a change, even when the encoder stays the same, because it
        // ties the recording to the stream's bitrate.
        if (quality != "Stream" && target == encoder) return null; // nothing to change
        var what = IsX264(quality == "Stream" ? streaming : encoder) && !IsX264(target)
            ? "record on your graphics card instead of the processor (smoother games, sharper video)"
            : quality == "Stream" ? "record at high quality instead of the stream's low bitrate"
            : "record on your graphics card instead of the processor (smoother games, sharper video)";
        // Non-short-circuiting | makes sure both keys are written even if the first reports a
        // change. The result is true if either one changed.
        return (what, l => ObsSetup.SetIni(l, "SimpleOutput", "RecQuality", "Small", v => v == "Small")
            | ObsSetup.SetIni(l, "SimpleOutput", "RecEncoder", target, v => v == target), quality + "|" + encoder);
    }

    /// <summary>Puts the recording quality and encoder back to what they were.</summary>
    private static bool RestoreEncoder(List<string> lines, string was)
    {
        // This expects exactly the two-part form that EncoderFixAsync builds.
        var parts = was.Split('|'); // quality, encoder
        return ObsSetup.SetIni(lines, "SimpleOutput", "RecQuality", parts[0], v => v == parts[0])
            | ObsSetup.SetIni(lines, "SimpleOutput", "RecEncoder", parts[1], v => v == parts[1]);
    }

    /// <summary>True if OBS is recording or streaming right now.</summary>
    public static async Task<bool> BusyAsync(ObsClient obs, CancellationToken ct)
    {
        // The virtual camera counts as busy too, because a restart would stop it just like a
        // recording.
        foreach (var request in new[] { "GetRecordStatus", "GetStreamStatus", "GetVirtualCamStatus" })
        {
            var response = await obs.TryRequestAsync(request, ct: ct);
            if (response?.TryGetProperty("outputActive", out var on) == true && on.GetBoolean()) return true;
        }
        return false;
    }

    /// <summary>
    /// Restarts OBS so it reads what was just put in its files. OBS's windows are asked to close
    /// and the app waits for it to end; if OBS is recording or streaming, or won't close, it is
    /// left open and the reason comes back instead.
    /// </summary>
    public static async Task<(bool Ok, string Message)> RestartAsync(Action whileClosed, CancellationToken ct)
    {
        try
        {
            var (obs, _) = await ObsSetup.ConnectAsync(false, ct);
            // Without a connection, the busy check and the buffer stop are skipped, and the
            // windows are closed regardless.
            if (obs != null) await using (obs)
            {
                if (await BusyAsync(obs, ct))
                    return (false, "OBS is recording or streaming, so it was left open. When that's done, try again.");
                // Stop the replay buffer first, or OBS asks to keep saving it.
                await obs.TryRequestAsync("StopReplayBuffer", ct: ct);
                // Waits up to 10 seconds (40 × 250 ms) for the buffer to report that it has
                // stopped.
                for (var i = 0; i < 40; i++)
                {
                    var status = await obs.TryRequestAsync("GetReplayBufferStatus", ct: ct);
                    if (!(status?.TryGetProperty("outputActive", out var active) == true && active.GetBoolean())) break;
                    await Task.Delay(250, ct);
                }
            }
        }
        catch (Exception e) when (e is not OperationCanceledException) { /* closes OBS's windows anyway */ }

        // Only the process list from this moment is searched, so dialogs from a new OBS launched
        // by someone else aren't closed.
        var processes = Process.GetProcessesByName("obs64").Concat(Process.GetProcessesByName("obs32")).ToList();
        foreach (var process in processes)
            foreach (var window in WindowsOf(process.Id, "OBS "))
                PostMessage(window, WmClose, 0, 0);

        // A 20-second limit. If OBS is still running when it runs out, the files are left as they
        // are.
        var until = DateTime.UtcNow.AddSeconds(20);
        while (ObsSetup.Running() && DateTime.UtcNow < until)
        {
            await Task.Delay(250, ct);
            // OBS asks before it closes while something is still running: close that question
            // and leave OBS open.
            var answered = processes.SelectMany(p => WindowsOf(p.Id, "Active Outputs")).ToList();
            if (answered.Count > 0)
            {
                foreach (var window in answered) PostMessage(window, WmClose, 0, 0);
                return (false, "OBS has something running it wouldn't close with (a recording, stream or "
                    + "replay buffer), so it was left open. Stop it in OBS, then try again.");
            }
        }
        if (ObsSetup.Running())
            return (false, "OBS didn't close (it may be asking something on screen). "
                + "Close it yourself, then click Set up OBS again.");
        // The edits happen only after OBS has ended. Otherwise OBS would write its own settings
        // back over them on exit.
        whileClosed?.Invoke();
        return ObsSetup.Launch(out var message) ? (true, message) : (false, message);
    }

    private const uint WmClose = 0x0010;
    private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr param);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint param);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out int processId);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr hwnd, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hwnd, System.Text.StringBuilder text, int max);

    private static List<IntPtr> WindowsOf(int processId, string title)
    {
        var found = new List<IntPtr>();
        EnumWindows((hwnd, _) =>
        {
            GetWindowThreadProcessId(hwnd, out var pid);
            if (pid != processId) return true;
            var text = new System.Text.StringBuilder(256);
            GetWindowText(hwnd, text, 256);
            // Main OBS windows whose title starts with "OBS " are matched even when hidden,
            // because OBS can sit in the tray with its window hidden. Any other title has to be
            // visible.
            if (text.ToString().StartsWith(title, StringComparison.Ordinal) && IsWindowVisible(hwnd)
                || title == "OBS " && text.ToString().StartsWith(title, StringComparison.Ordinal))
                found.Add(hwnd);
            return true;
        }, 0);
        return found;
    }

    /// <summary>
    /// Sets OBS to record MP4 when what it records now can't be played. None if it already can.
    /// </summary>
    private static async Task<string?> EnsureMp4Async(ObsClient obs, CancellationToken ct)
    {
        var format = await ObsSetup.RecordFormatAsync(obs, ct);
        if (ObsSetup.Playable(format)) return null;
        var mode = await ObsSetup.ProfileParameterAsync(obs, "Output", "Mode", ct);
        var section = string.Equals(mode, "Advanced", StringComparison.OrdinalIgnoreCase)
            ? "AdvOut" : "SimpleOutput";
        // Both key names are written so that the setting takes effect under either key OBS reads.
        foreach (var key in new[] { "RecFormat2", "RecFormat" })
        {
            await obs.TryRequestAsync("SetProfileParameter", new System.Text.Json.Nodes.JsonObject
            {
                ["parameterCategory"] = section,
                ["parameterName"] = key,
                ["parameterValue"] = "mp4",
            }, ct);
        }
        return $"Set OBS to record MP4 (it was {format}), which the app can play.";
    }

    private static async Task<string?> SaveReplayAsync(ObsClient obs, CancellationToken ct)
    {
        var asked = DateTime.Now;
        await obs.RequestAsync("SaveReplayBuffer", ct: ct);
        for (var i = 0; i < 40; i++) // up to 10 seconds for it to write the file
        {
            await Task.Delay(250, ct);
            var last = await obs.TryRequestAsync("GetLastReplayBufferReplay", ct: ct);
            // An empty path is treated as no save yet, so the loop keeps polling.
            if (last?.TryGetProperty("savedReplayPath", out var path) == true
                && path.GetString() is { Length: > 0 } pathText)
            {
                var full = Path.GetFullPath(pathText);
                // The file has to be new, not left over from an earlier save.
                if (File.Exists(full) && File.GetLastWriteTime(full) >= asked.AddSeconds(-1))
                {
                    // Wait until it stops growing, so the picture test below can open it.
                    var size = -1L;
                    // This stops once two readings 250 ms apart match, or after 20 tries (about 5
                    // s), and returns the file even if it's still growing.
                    for (var i2 = 0; i2 < 20 && size != new FileInfo(full).Length; i2++)
                    {
                        size = new System.IO.FileInfo(full).Length;
                        await Task.Delay(250, ct);
                    }
                    return full;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Whether the file looks like usable footage: long enough, with a picture, with sound and,
    /// if asked, not black.
    /// </summary>
    public static VideoCheck CheckVideo(string path, TimeSpan atLeast, bool wantPicture)
    {
        try
        {
            path = Path.GetFullPath(path);
            var file = StorageFile.GetFileFromPathAsync(path).AsTask().GetAwaiter().GetResult();
            var clip = MediaClip.CreateFromFileAsync(file).AsTask().GetAwaiter().GetResult();
            var length = clip.OriginalDuration;
            var video = clip.GetVideoEncodingProperties();
            // A zero denominator is treated as 1, so a broken header can't cause a divide by zero.
            // For example, 60000/1001 gives 60 fps.
            var fps = (double)video.FrameRate.Numerator / Math.Max(video.FrameRate.Denominator, 1);
            var summary = $"{length.TotalSeconds:F1}s, {video.Width}x{video.Height} at {fps:F0} fps, "
                + (clip.EmbeddedAudioTracks.Count > 0 ? "with sound" : "no sound");
            if (length < atLeast)
                return new VideoCheck($"the video is only {length.TotalSeconds:F1}s long", summary);
            // A width of zero is taken to mean there is no video stream.
            if (video.Width == 0) return new VideoCheck("the video has no picture", summary);
            if (clip.EmbeddedAudioTracks.Count == 0)
                return new VideoCheck("the video has no sound: check OBS's Desktop Audio isn't muted or disabled", summary);
            if (wantPicture && IsBlack(clip))
                return new VideoCheck("the picture is black: OBS isn't capturing WoW. In OBS, check the scene shows the game", summary);
            return new VideoCheck(null, summary);
        }
        catch (Exception e)
        {
            // The summary is empty here because nothing could be read from the file.
            return new VideoCheck("Windows couldn't read the video (" + e.Message + ")", "");
        }
    }

    /// <summary>Whether the middle of the clip is almost all black, as it is when OBS isn't capturing WoW.</summary>
    private static bool IsBlack(MediaClip clip)
    {
        var composition = new MediaComposition();
        composition.Clips.Add(clip);
        using var image = composition.GetThumbnailAsync(clip.OriginalDuration / 2, 320, 180,
            VideoFramePrecision.NearestFrame).AsTask().GetAwaiter().GetResult();
        using var stream = image.AsStreamForRead();
        using var bitmap = new System.Drawing.Bitmap(stream);
        var brightest = 0;
        // Every 4th pixel in each direction is sampled, which is 80×45 samples from a 320×180
        // thumbnail.
        for (var y = 0; y < bitmap.Height; y += 4)
            for (var x = 0; x < bitmap.Width; x += 4)
            {
                var pixel = bitmap.GetPixel(x, y);
                // This is the Rec. 601 luma weighting (0.299, 0.587, 0.114). For example, pure
                // white gives 255 and pure red gives 76.
                brightest = Math.Max(brightest, (pixel.R * 299 + pixel.G * 587 + pixel.B * 114) / 1000);
            }
        // Only the brightest sample counts, so one pixel at 24 or above is enough for the frame
        // not to be black.
        return brightest < 24; // every sampled pixel is nearly black
    }

    private static bool WowOpen()
        => Process.GetProcessesByName("Wow").Length > 0
           || Process.GetProcessesByName("WowClassic").Length > 0;

    /// <summary>True if a running WoW was started from a Forever install.</summary>
    private static bool ForeverOpen()
        => Process.GetProcessesByName("Wow").Any(p =>
        {
            // Reading MainModule can throw for a process the app can't access. Such a process is
            // treated as not being Forever.
            try { return p.MainModule?.FileName.Contains("_forever_", StringComparison.OrdinalIgnoreCase) ?? false; }
            catch { return false; }
        });

    private static bool IsX264(string encoder)
        => encoder.StartsWith("x264", StringComparison.OrdinalIgnoreCase);

    public sealed record Outcome(bool Ready, IReadOnlyList<string> Lines);

    public sealed record VideoCheck(string? Problem, string Summary);

    private static void TryDelete(string path)
    {
        // Failures are ignored, so a file that is locked or already gone doesn't stop setup.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
