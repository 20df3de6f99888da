using System.Diagnostics;

namespace AlveVex.Desktop;

/// <summary>Installs OBS on a student's PC for the "Set up OBS" button, via Windows' own
/// installer (winget), silently. The download page stays the fallback for when winget isn't
/// on the machine or the install doesn't finish.</summary>
public static class ObsInstaller
{
    /// <summary>OBS's download page, for when winget can't be used.</summary>
    public const string DownloadPage = "https://obsproject.com/download";

    static readonly TimeSpan Limit = TimeSpan.FromMinutes(10);

    /// <summary>winget's full path under this user's WindowsApps execution alias, or the
    /// first winget.exe on the PATH, or null when neither is found.</summary>
    public static string? WingetPath()
    {
        string alias = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", "winget.exe");
        if (File.Exists(alias)) return alias;
        // An unset PATH yields one empty entry, which the length check skips.
        foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            try
            {
                string candidate = Path.Combine(dir.Trim(), "winget.exe");
                if (dir.Length > 0 && File.Exists(candidate)) return candidate;
            }
            catch { }
        }
        return null;
    }

    /// <summary>Install OBS through winget (OBSProject.OBSStudio), silently and with no
    /// window. A hang becomes a cancel bounded at 10 min. When the install can't finish
    /// (no winget, a failing installer, a hang), the download page opens and the student
    /// is asked to install it by hand.</summary>
    public static async Task<(bool Ok, string Message)> InstallAsync(CancellationToken ct)
    {
        if (ObsSetup.ExePath() != null) return (true, "OBS is already installed.");
        string? winget = WingetPath();
        if (winget == null) return OpenDownloadPage("Windows' installer (winget) isn't on this PC");
        ProcessStartInfo psi = new(
            winget,
            "install --id OBSProject.OBSStudio --exact --silent --accept-source-agreements --accept-package-agreements")
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        try
        {
            using Process? p = Process.Start(psi);
            if (p == null) return OpenDownloadPage("the installer didn't start");
            // Stdout and stderr are redirected, so both must be drained while winget runs, or a
            // full pipe could stall the process before it exits.
            var output = p.StandardOutput.ReadToEndAsync(ct);
            _ = p.StandardError.ReadToEndAsync(ct);
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(Limit);
            try { await p.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException)
            {
                // WaitForExitAsync only stops waiting on cancel; the winget tree is killed here so
                // the install doesn't keep running behind the fallback. A cancel of the caller's
                // own goes back to the caller.
                try { p.Kill(entireProcessTree: true); } catch { }
                ct.ThrowIfCancellationRequested();
                return OpenDownloadPage("the install took more than 10 minutes");
            }
            // Success is judged by OBS being found on disk, not by winget's exit code.
            if (ObsSetup.ExePath() != null) return (true, "OBS is installed.");
            // The last non-blank output line is shown as winget's reason; with no output, the exit
            // code stands in.
            string last = (await output).Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0)
                ?? $"exit {p.ExitCode}";
            return OpenDownloadPage($"the install didn't finish (winget said: {last})");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return OpenDownloadPage($"the installer couldn't run ({ex.Message})");
        }
    }

    static (bool Ok, string Message) OpenDownloadPage(string why)
    {
        // A failure to open the browser is ignored, since the message still names the fix.
        try { Process.Start(new ProcessStartInfo(DownloadPage) { UseShellExecute = true }); } catch { }
        return (false, $"Couldn't install OBS here: {why}. " +
            "Its download page is open: install it, then click Set up OBS again.");
    }
}
