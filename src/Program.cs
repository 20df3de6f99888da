/*
 * Main either runs one command-line diagnostic mode and returns its exit code, or starts the
 * desktop window. Modes are matched by the first argument together with a minimum argument count,
 * and the first match wins. With no match, it may hand off to the installer. Otherwise a named
 * mutex allows one running copy per key: a later copy signals a named event and exits, and the
 * first copy runs MainForm with a background thread that brings the window forward each time that
 * event is set.
 */
using System.Security.Cryptography;
using System.Text;

namespace AlveVex.Desktop;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Every mode checks args.Length before reading positional arguments, so a mode given too
        // few arguments is not matched and control falls through to the later checks and finally
        // the normal start, rather than throwing.
        if (args.Length >= 2 && args[0] == "--check-log") return Diagnostics.CheckLog(args[1]);
        if (args.Length >= 1 && args[0] == "--sync-once") return Diagnostics.SyncOnce(args);
        // The trailing flags such as --replace are found anywhere in args, so their order does not
        // matter; only args[2] is positional.
        if (args.Length >= 3 && args[0] == "--install-addon")
            return Diagnostics.InstallAddon(args[2], args.Contains("--replace"), args.Contains("--forever"), args.Contains("--observer"));
        if (args.Length >= 1 && args[0] == "--check-observer")
            return Diagnostics.CheckObserver(args.Length > 1 ? args[1] : null);
        if (args.Length >= 5 && args[0] == "--share-market")
            return Diagnostics.ShareMarket(args);
        if (args.Length >= 3 && args[0] == "--gear-json")
            return Diagnostics.GearJson(args);
        if (args.Length >= 4 && args[0] == "--scan-json")
            return Diagnostics.ScanJsonOffline(args);
        if (args.Length >= 2 && args[0] == "--check-recorder")
            return Diagnostics.CheckRecorder(args.Skip(1));
        if (args.Length >= 1 && args[0] == "--obs-test")
            return Diagnostics.ObsTest(args);
        if (args.Length >= 2 && args[0] == "--check-forever")
            return Diagnostics.CheckForever(args[1]);
        if (args.Length >= 1 && args[0] == "--replay-test")
            return Diagnostics.ReplayTest(args);
        if (args.Length >= 1 && args[0] == "--replay-stop")
            return Diagnostics.ReplayStop();
        if (args.Length >= 2 && args[0] == "--settings-shot")
            return Diagnostics.SettingsShot(args[1], args.Length > 2 && int.TryParse(args[2], out var tabIndex) ? tabIndex : null);
        if (args.Length >= 1 && args[0] == "--obs-scene-test")
            return Diagnostics.ObsSceneTest(args);
        if (args.Length >= 5 && args[0] == "--cut")
            return Diagnostics.Cut(args);
        if (args.Length >= 5 && args[0] == "--clip-test")
            return Diagnostics.ClipTest(args);
        if (args.Length >= 4 && args[0] == "--clip-page")
            return Diagnostics.ClipPage(args);
        if (args.Length >= 2 && args[0] == "--library-shot")
            return Diagnostics.LibraryShot(args);
        if (args.Length >= 1 && args[0] == "--check-record-light") return Diagnostics.CheckRecordLight();
        if (args.Length >= 1 && args[0] == "--rec-test")
            return Diagnostics.RecTest(args);
        if (args.Length >= 2 && args[0] == "--snap")
        {
            // Exit code 2 means no WoW window handle was found; otherwise the snapshot is awaited
            // synchronously and 0 is returned.
            var found = NativeRecorder.FindWow();
            if (found == IntPtr.Zero) return 2;
            NativeRecorder.SnapAsync(found, args[1]).GetAwaiter().GetResult();
            return 0;
        }
        if (args.Length >= 1 && args[0] == "--obs-buffer-off")
        {
            // The profile edit is passed as a delegate so RestartAsync decides when it runs; exit
            // code 1 follows a result that is not Ok.
            var r = ObsCheck.RestartAsync(() => ObsSetup.SetReplayBufferInProfile(false, 0, out _),
                CancellationToken.None).GetAwaiter().GetResult();
            Console.WriteLine(r.Message);
            return r.Ok ? 0 : 1;
        }
        if (args.Length >= 1 && args[0] == "--obs-check")
            return Diagnostics.ObsCheckRun(args.Contains("forever"), args.Contains("restart"));
        if (args.Length >= 2 && args[0] == "--loudness")
            return Diagnostics.Loudness(args[1]);
        if (args.Length >= 1 && args[0] == "--obs-audio")
            return Diagnostics.ObsAudio();
        if (args.Length >= 2 && args[0] == "--fight-groups")
            return Diagnostics.FightGroups(args[1]);
        if (args.Length >= 2 && args[0] == "--file-forever")
            return Diagnostics.FileForever(args[1]);
        if (args.Length >= 4 && args[0] == "--keep-forever-logs")
            return Diagnostics.KeepForeverLogs(args[1], args[2], args[3]);
        if (args.Length >= 3 && args[0] == "--obs-set-encoder")
        {
            var (enc, q) = (args[1], args[2]);
            // The non-short-circuit | makes every SetIni call run, so a true from the first edit
            // does not skip the others; the stream encoder edit only happens when a fourth
            // argument is given, and otherwise contributes false.
            var r = ObsCheck.RestartAsync(() => ObsSetup.EditProfile(l =>
                ObsSetup.SetIni(l, "SimpleOutput", "RecEncoder", enc, v => v == enc) |
                ObsSetup.SetIni(l, "SimpleOutput", "RecQuality", q, v => v == q) |
                (args.Length > 3 ? ObsSetup.SetIni(l, "SimpleOutput", "StreamEncoder", args[3], v => v == args[3]) : false),
                out _, out _), CancellationToken.None).GetAwaiter().GetResult();
            Console.WriteLine(r.Message);
            return r.Ok ? 0 : 1;
        }
        if (args.Length >= 2 && args[0] == "--probe")
            return Diagnostics.Probe(args[1], args.Contains("full"));
        if (args.Length >= 1 && args[0] == "--check-notes")
            return Diagnostics.CheckNotes(args);
        if (args.Length >= 2 && args[0] == "--local-sync-once")
            return Diagnostics.LocalSyncOnce(args);
        if (args.Length >= 4 && args[0] == "--swap-test")
            return PageCheck.SwapTest(args[1], args[2], args[3]);
        if (args.Length >= 2 && args[0] == "--check-pages")
            return PageCheck.Run(args.Skip(1).ToList());
        if (args.Length >= 2 && args[0] == "--check-live")
            return Diagnostics.CheckLive(args[1], args.Length > 2 && int.TryParse(args[2], out var s) ? s : 0);

        // The installed copy refuses to start beside one that is already open, so it
        // answers by asking that copy to take the foreground. One process, one window.
        var isolated = Environment.GetEnvironmentVariable("ALVEVEX_DATA");
        // The installer check is skipped when the running executable sits under a bin directory or
        // ALVEVEX_DATA is set; when InstallIfNeeded returns true this process ends with 0, and
        // --update is passed through as a flag.
        if (!(Environment.ProcessPath is { } running
            && running.Contains(Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            && isolated is null
            && Installer.InstallIfNeeded(args.Contains("--update")))
            return 0;
        var minimized = args.Contains("--minimized");
        var first = args.Contains("--first-run");
        // An isolated run gets its own mutex (so it does not pick up the real copy)
        // and a show-event of its own. The key is derived from the same string used
        // as the data directory.
        var key = "Local\\AlveVexDesktop" + (isolated is null ? ""
            : "-" + Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(isolated))).Substring(0, 12));
        // The Local\ prefix scopes the name to the current session, and the isolated suffix is the
        // first 12 of SHA1's 40 hex characters. Because the mutex is requested with initial
        // ownership, newInstance is false when another process already holds this name.
        using var mutex = new Mutex(true, key, out var newInstance);
        // Auto-reset means each Set releases exactly one WaitOne, so each later launch produces
        // one show request.
        using var show = new EventWaitHandle(false, EventResetMode.AutoReset, key + "-show");

        if (!newInstance)
        {
            // The running copy's show-window thread wakes on this Set, so this process can exit at
            // once.
            show.Set();
            return 0;
        }

        ApplicationConfiguration.Initialize();
        var form = new MainForm(minimized, first);
        // BeginInvoke moves ShowWindow onto the UI thread; the catch keeps the loop alive if the
        // call throws, and IsBackground stops the thread from keeping the process alive after the
        // form closes.
        new Thread(() => { while (show.WaitOne()) try { form.BeginInvoke(form.ShowWindow); } catch { } })
        { IsBackground = true, Name = "show-window" }.Start();
        // Run blocks until the form closes, after which the using declarations release the mutex
        // and the event.
        Application.Run(form);
        return 0;
    }
}
