using System.Diagnostics;
using Microsoft.Win32;

namespace AlveVex.Desktop;

/// <summary>
/// Two jobs: on launch from anywhere other than the install folder, copy the running binary there and relaunch from the copy; on demand, flip the
/// "start with Windows" switch.
/// </summary>
static class Installer
{
    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string RunName = "AlveVex";

    public static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", RunName);
    public static string InstalledExe => Path.Combine(Dir, "AlveVex.exe");

    // ── first launch ───────────────────────────────────────────────────────────
    public static bool InstallIfNeeded(bool fromUpdate = false)
    {
        var self = Environment.ProcessPath;
        if (self is null) return false;
        // Already running from the install folder, so there is nothing to copy and the caller
        // keeps running.
        if (string.Equals(Path.GetFullPath(self), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase)) return false;

        try
        {
            // Taken before the copy, because afterwards the file always exists and every launch
            // would look like an upgrade.
            var fresh = !File.Exists(InstalledExe);
            // Must run before File.Copy, since a running installed copy keeps its exe locked and
            // the overwrite would fail.
            CloseRunningCopies();
            Directory.CreateDirectory(Dir);
            File.Copy(self, InstalledExe, overwrite: true);
            Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "AlveVex.lnk"));
            Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "AlveVex.lnk"));

            // If the user had it set to start with Windows, rewrite the Run value at the new path — otherwise
            // it dangles at the old one and Windows relaunches a file that isn't there.
            if (fresh) StartWithWindows(true);                                              // first install: default on
            else if (StartsWithWindows()) StartWithWindows(true);

            // A fresh install gets --first-run, an update relaunch gets --minimized, and any other
            // reinstall gets no arguments.
            Process.Start(new ProcessStartInfo(InstalledExe) { UseShellExecute = true, WorkingDirectory = Dir, Arguments = fresh ? "--first-run" : fromUpdate ? "--minimized" : "" });
            // True tells the caller that the installed copy has been started and this process
            // should exit.
            return true;
        }
        catch (Exception e)
        {
            // Logging is best effort; a failure to write the log is swallowed so that install
            // failure still returns false.
            try { File.AppendAllText(Path.Combine(AppSettings.Dir, "activity.log"), $"[{DateTime.Now:dd MMM HH:mm:ss}] Could not install to {Dir}: {e.Message}{Environment.NewLine}"); } catch { }
            return false;
        }
    }

    // ── start with Windows ─────────────────────────────────────────────────────
    public static bool StartsWithWindows()
    {
        using var k = Registry.CurrentUser.OpenSubKey(RunKey);
        return k?.GetValue(RunName) is not null;
    }

    public static void StartWithWindows(bool on)
    {
        using var k = Registry.CurrentUser.OpenSubKey(RunKey, true);
        // Quoted so a path with spaces survives, and --minimized keeps logon starts out of the
        // way.
        if (on) k?.SetValue(RunName, $"\"{InstalledExeOrSelf()}\" --minimized");
        else    k?.DeleteValue(RunName, false);
    }

    /// <summary>
    /// Before installation the Run value points at the running binary, so the switch still works
    /// for an uninstalled build.
    /// </summary>
    static string InstalledExeOrSelf() => File.Exists(InstalledExe) ? InstalledExe : Application.ExecutablePath;

    // The file locks on a running copy stop the copy — close any instance running from the install folder first,
    // but leave a dev build running from somewhere else alone.
    static void CloseRunningCopies()
    {
        foreach (var p in Process.GetProcessesByName(RunName))
        {
            try
            {
                // Never kill this process, which shares the process name while running from
                // elsewhere.
                if (p.Id == Environment.ProcessId) continue;
                if (!string.Equals(p.MainModule?.FileName, InstalledExe, StringComparison.OrdinalIgnoreCase)) continue;
                p.Kill();
                // Waits up to five seconds for the lock to be released; if the process outlives
                // that, the copy may still fail and is caught.
                p.WaitForExit(5000);
            }
            catch { }
            finally { p.Dispose(); }
        }
    }

    static void Shortcut(string path)
    {
        // WScript.Shell through late binding, so no COM interop reference is needed.
        var t = Type.GetTypeFromProgID("WScript.Shell");
        if (t is null) return;
        dynamic shell = Activator.CreateInstance(t)!;
        dynamic lnk = shell.CreateShortcut(path);
        lnk.TargetPath = InstalledExe;
        lnk.WorkingDirectory = Dir;
        lnk.IconLocation = InstalledExe + ",0";
        lnk.Description = RunName;
        lnk.Save();
    }
}
