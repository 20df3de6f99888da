using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
#pragma warning disable CA1416

namespace AlveVex.Desktop;

/// <summary>Self-updater. The server publishes the newest version, together with a SHA-256 hash of the
/// file, at <c>/api/coach/app-version</c>. If that version is newer than the one running, it is
/// downloaded from the website, checked against the hash and run in place of this copy. The
/// user is told, because the old copy ends the moment the new one starts.</summary>
static class Updater
{
    /// <summary>
    /// Falls back to 0.0 when the assembly has no version, so any published version counts as
    /// newer.
    /// </summary>
    public static Version Current => typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0);

    /// <summary>The version published when that version is newer than this copy, or null if it is
    /// not.</summary>
    public static async Task<Version?> NewerAsync(string serverUrl, CancellationToken ct)
    {
        // A fresh client per call, with a 20-second limit, so a slow or unreachable site makes the
        // check fail quickly instead of holding up the caller.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        using var res = await http.GetAsync(serverUrl.TrimEnd('/') + "/api/coach/app-version", ct);
        // A failed status, a missing or non-string "version", or an unparsable one all mean "no
        // update" rather than an error. A network failure or a JSON parse failure here is not
        // caught and reaches the caller.
        if (!res.IsSuccessStatusCode) return null;
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
        if (!doc.RootElement.TryGetProperty("version", out var v) || v.ValueKind != JsonValueKind.String) return null;
        if (!Version.TryParse(v.GetString(), out var version)) return null;
        var now = new Version(Current.Major, Current.Minor, Math.Max(0, Current.Build));
        return version > now ? version : null;
    }
    /// <summary>The published version's SHA-256, as hex, or null if the site does not have it yet.</summary>
    static async Task<string?> ExpectedHashAsync(string serverUrl, CancellationToken ct)
    {
        // The same endpoint is fetched again for the hash. Network, timeout and JSON failures
        // become null, so the caller reports "no hash yet" and retries later instead of failing.
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            using var res = await http.GetAsync(serverUrl.TrimEnd('/') + "/api/coach/app-version", ct);
            if (!res.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
            // The hex case is not normalised here. Every comparison against it uses
            // OrdinalIgnoreCase, since Convert.ToHexString returns upper case.
            return doc.RootElement.TryGetProperty("sha256", out var h) && h.ValueKind == JsonValueKind.String ? h.GetString() : null;
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException) { return null; }
    }

    /// <summary>Downloads and runs <paramref name="version"/>. Returns true if an updated copy is
    /// running now and this one should exit.</summary>
    public static async Task<bool> InstallAsync(string serverUrl, Version version, Action<string> log, CancellationToken ct)
    {
        // Launch runs only when the download passed every check. A null path means this copy keeps
        // running.
        var path = await DownloadAsync(serverUrl, version, log, ct);
        return path is not null && Launch(path, version, log);
    }

    /// <summary>Downloads <paramref name="version"/> and checks it against the published
    /// hash, without running it. Returns null if anything about it is not right, and
    /// deletes what it wrote, so a broken file never stays in the temp folder to be
    /// offered up again later.</summary>
    public static async Task<string?> DownloadAsync(string serverUrl, Version version, Action<string> log, CancellationToken ct)
    {
        // The file name carries the version, so a copy already verified in an earlier attempt can
        // be reused and different versions never overwrite each other.
        var target = Path.Combine(Path.GetTempPath(), $"AlveVex-{version}.exe");
        var expected = await ExpectedHashAsync(serverUrl, ct);
        // With no published hash nothing is downloaded at all, so no file is ever run that was not
        // checked.
        if (string.IsNullOrWhiteSpace(expected))
        {
            log($"The website has no hash for {version} yet; will try again later.");
            return null;
        }
        // A file left from an earlier run is reused only if it matches the current hash. A stale
        // or partial file falls through and is overwritten by File.Create.
        if (File.Exists(target)
            && (await HashAsync(target, ct)).Equals(expected, StringComparison.OrdinalIgnoreCase))
            return target;
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // ResponseHeadersRead streams the body straight to disk instead of buffering the whole
        // executable in memory. The 10-minute limit covers the full transfer.
        using (var res = await http.GetAsync(serverUrl.TrimEnd('/') + "/wow/coach/app", HttpCompletionOption.ResponseHeadersRead, ct))
        {
            // A failed status throws here, and the caller handles it. The target is not created or
            // truncated until after this check.
            res.EnsureSuccessStatusCode();
            using var file = File.Create(target);
            await res.Content.CopyToAsync(file, ct);
        }
        // A cheap check before hashing: a download under 1,000,000 bytes, or one not starting with
        // the "MZ" executable header, is most likely an error page or a cut-off transfer.
        var head = new byte[2];
        // A file under 2 bytes leaves head as zeros, which also fails the MZ check.
        using (var s = File.OpenRead(target)) await s.ReadAsync(head, ct);
        if (new FileInfo(target).Length < 1_000_000 || head[0] != 'M' || head[1] != 'Z')
        {
            log($"The update to {version} did not download properly; will try again later.");
            // Deleted so that the reuse check cannot pick up a bad file on the next attempt.
            File.Delete(target);
            return null;
        }
        if (!(await HashAsync(target, ct)).Equals(expected, StringComparison.OrdinalIgnoreCase))
        {
            log($"The update to {version} did not match the website's hash; will try again later.");
            File.Delete(target);
            return null;
        }
        return target;
    }

    /// <summary>
    /// Returns true once the process is started. A failure to start throws rather than returning
    /// false.
    /// </summary>
    public static bool Launch(string path, Version version, Action<string> log)
    {
        log($"Updating AlveVex from {Current.ToString(3)} to {version}.");
        // The new copy is started with "--update". The caller is expected to exit once this
        // returns true. Process.Start throws if the file cannot be run.
        Process.Start(new ProcessStartInfo(path, "--update") { UseShellExecute = true });
        return true;
    }

    static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        using var f = File.OpenRead(path);
        // Hashes the file by streaming it, so a large executable is never held in memory whole.
        var bytes = await SHA256.HashDataAsync(f, ct);
        return Convert.ToHexString(bytes);
    }
}
