/*
 * Runs two diagnostic tools in a WebView2 inside an off-taskbar WinForms form. Run loads each HTML
 * file twice, once through NavigateToString and once through PageHost, then probes the page's
 * video and YouTube state, saves a screenshot and logs the result. SwapTest overwrites a video
 * file behind a virtual host mapping and reloads it at the same and at a changed address. Both
 * start their work from the form's Shown event, close the form when done, and write the log only
 * after Application.Run returns. PageHost answers requests for its own host name from memory.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Text;
using System.Text.Json;

namespace AlveVex.Desktop;

// Tests what the current runtime makes of our pages: each page is loaded once as a string and
// once through our own private host, and what the browser then shows is written to a report.
internal static class PageCheck
{
    /// <summary>
    /// Returns 0 only when every file loaded through PageHost. NavigateToString failures are logged
    /// but do not change the result, and an exception in RunAsync leaves ok false, so it returns 1.
    /// </summary>
    public static int Run(IReadOnlyList<string> files)
    {
        var log = new StringBuilder();
        var ok = false;
        Application.EnableVisualStyles();
        using var form = new Form { Text = "AlveVex page check", ClientSize = new Size(1400, 900), StartPosition = FormStartPosition.Manual,
            Location = new Point(40, 40), ShowInTaskbar = false };
        var view = new WebView2 { Dock = DockStyle.Fill };
        form.Controls.Add(view);
        // The async handler catches everything itself so that form.Close always runs, which ends
        // the Application.Run call below.
        form.Shown += async (_, _) =>
        {
            try { ok = await RunAsync(view, files, log); }
            catch (Exception fail) { log.AppendLine("Failed: " + fail); }
            form.Close();
        };
        Application.Run(form);
        // The report is written only after the message loop has ended, so it includes the closing
        // "Failed:" line if there was one.
        Directory.CreateDirectory(AppSettings.Dir);
        File.WriteAllText(Path.Combine(AppSettings.Dir, "check-pages.txt"), log.ToString());
        return ok ? 0 : 1;
    }

    private static async Task<bool> RunAsync(WebView2 view, IReadOnlyList<string> files, StringBuilder log)
    {
        var settings = AppSettings.Load();
        // A fixed profile folder is reused across runs, unlike SwapTest, which makes a fresh one
        // each time.
        var folder = Path.Combine(Path.GetTempPath(), "AlveVex-page-check");
        var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: folder);
        await view.EnsureCoreWebView2Async(environment);
        var page = view.CoreWebView2;
        page.SetVirtualHostNameToFolderMapping("videos.alvevex.invalid", Recorder.VideosDir(settings), CoreWebView2HostResourceAccessKind.Allow);
        var host = new PageHost(page);
        // Runs before page scripts in every new document. The listener is attached in the capture
        // phase because media error events do not bubble up to window.
        await page.AddScriptToExecuteOnDocumentCreatedAsync(
            "window.__mcVideoErrors = []; addEventListener('error', function (e) { var t = e.target; if (t && t.tagName === 'VIDEO') { __mcVideoErrors.push((t.error ? t.error.code + ' ' + t.error.message : '?') + ' @ ' + t.currentSrc); } }, true);");
        var ok = true;
        for (var i = 0; i < files.Count; i++)
        {
            var file = files[i];
            // The base tag makes relative URLs resolve against the server. Only a bare "<head>"
            // matches, in any letter case, so a head tag with attributes gets no base.
            var html = File.ReadAllText(file)
                .Replace("<head>", "<head><base href=\"" + settings.ServerUrl + "/\">", StringComparison.OrdinalIgnoreCase);
            // Size in binary megabytes, for example 3,145,728 bytes gives "3.00 MB".
            log.AppendLine($"{Path.GetFileName(file)} ({Encoding.UTF8.GetByteCount(html) / 1048576.0:F2} MB)");

            string direct;
            // An ArgumentException from NavigateToString, for example for a string over its size
            // limit, is logged as refused instead of ending the loop.
            try { direct = await Loaded(page, () => page.NavigateToString(html)) ? "loaded " + await Look(page, $"check-pages-{i + 1}-before.png") : "navigation failed"; }
            catch (ArgumentException rejected) { direct = "refused: " + rejected.Message; }
            log.AppendLine("  NavigateToString: " + direct);

            // The same index names both screenshots, so the second file gives
            // check-pages-2-before.png and check-pages-2.png.
            var loaded = await Loaded(page, () => host.Show(html));
            log.AppendLine("  PageHost: " + (loaded ? "loaded " + await Look(page, $"check-pages-{i + 1}.png") : "navigation failed"));
            // One failed load fails the whole run, but the remaining files are still checked.
            ok &= loaded;
        }
        return ok;
    }

    /// <summary>
    /// Returns JSON text. Because ExecuteScriptAsync JSON-encodes the result, callers deserialize
    /// once to get that text back. The video is reported only if #vid is a visible VIDEO element,
    /// and the YouTube player only once it exposes getDuration.
    /// </summary>
    private const string Probe = "(function () {\n  var v = document.getElementById('vid'), p = null;\n  try { p = window.YT && YT.get ? YT.get('yt') : null; } catch (e) {}\n  return JSON.stringify({\n    address: location.href,\n    abilities: document.querySelectorAll('.ab').length,\n    rails: document.querySelectorAll('.rail').length,\n    video: v && v.tagName === 'VIDEO' && v.style.display !== 'none' ? { src: v.currentSrc, ready: v.readyState, seconds: Math.round(v.duration || 0) } : null,\n    videoErrors: window.__mcVideoErrors || [],\n    youtube: document.getElementById('yt') ? (p && p.getDuration ? { state: p.getPlayerState(), seconds: Math.round(p.getDuration()) } : 'player not ready') : null\n  });\n})()";

    /// <summary>
    /// Swaps a file under a fixed address and asks again, twice: once at that address and once at
    /// the same address with a new query.  If the second loads where the first shows an error,
    /// the runtime cached a rejection under a path and kept it after the file became right.
    /// </summary>
    public static int SwapTest(string dir, string a, string b)
    {
        var log = new StringBuilder();
        Application.EnableVisualStyles();
        using var form = new Form { Text = "AlveVex swap test", ClientSize = new Size(900, 600), StartPosition = FormStartPosition.Manual,
            Location = new Point(-4000, -4000), ShowInTaskbar = false };
        var view = new WebView2 { Dock = DockStyle.Fill };
        form.Controls.Add(view);
        form.Shown += async (_, _) =>
        {
            try
            {
                // A new profile folder, named with the tick count, keeps any cache from earlier
                // runs out of the test.
                var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: Path.Combine(Path.GetTempPath(), "AlveVex-swap-test-" + Environment.TickCount64));
                await view.EnsureCoreWebView2Async(environment);
                var page = view.CoreWebView2;
                page.SetVirtualHostNameToFolderMapping("videos.alvevex.invalid", dir, CoreWebView2HostResourceAccessKind.Allow);
                var host = new PageHost(page);
                var target = Path.Combine(dir, "swap.mp4");

                // Each call shows a new PageHost page, so a fresh video element is created. The
                // 6-second wait lets metadata load and the seek to two seconds before the end
                // happen. If neither event fired, String(null) logs "null".
                async Task Try(string label, string query)
                {
                    var html = $"<!DOCTYPE html><html><body><video id=\"v\" preload=\"metadata\" src=\"https://videos.alvevex.invalid/swap.mp4{query}\"></video>\n" +
                               "<script>window.__r=null;var v=document.getElementById('v');v.addEventListener('loadedmetadata',function(){__r='ok '+v.duration.toFixed(2)+'s';v.currentTime=v.duration-2;});v.addEventListener('error',function(){__r='error '+v.error.code+' '+v.error.message;});</script></body></html>";
                    await Loaded(page, () => host.Show(html));
                    await Task.Delay(6000);
                    log.AppendLine($"{label}: {JsonSerializer.Deserialize<string>(await page.ExecuteScriptAsync("String(window.__r)"))}");
                }

                File.Copy(a, target, true); log.AppendLine($"A {new FileInfo(a).Length} bytes, B {new FileInfo(b).Length} bytes");
                await Try("A, first load", "");
                await Try("A, again", "");
                // Navigating away first means no page still has the video loaded when B overwrites
                // the file.
                await Loaded(page, () => host.Show("<!DOCTYPE html><html><body>blank</body></html>"));
                File.Copy(b, target, true);
                await Try("B at the same address", "");
                // The query string changes the URL, so anything cached under the plain address
                // does not match.
                await Try("B with ?v=2", "?v=2");
            }
            catch (Exception fail) { log.AppendLine("Failed: " + fail); }
            form.Close();
        };
        Application.Run(form);
        Directory.CreateDirectory(AppSettings.Dir);
        File.WriteAllText(Path.Combine(AppSettings.Dir, "swap-test.txt"), log.ToString());
        // Always returns 0, since the outcome is read from swap-test.txt.
        return 0;
    }

    /// <summary>
    /// Waits 12 seconds, probes the page, and if #vid is visible and has a duration, seeks to 120
    /// seconds and probes again 3 seconds later. Then it saves a PNG of the view. The script's
    /// boolean comes back as the JSON text "true".
    /// </summary>
    private static async Task<string> Look(CoreWebView2 web, string picture)
    {
        await Task.Delay(12000);
        var state = JsonSerializer.Deserialize<string>(await web.ExecuteScriptAsync(Probe));
        var later = "";
        if (await web.ExecuteScriptAsync("(function () { var v = document.getElementById('vid'); if (!v || !v.duration || v.style.display === 'none') return false; v.currentTime = 120; return true; })()") == "true")
        {
            await Task.Delay(3000);
            later = "\n    at 2:00: " + JsonSerializer.Deserialize<string>(await web.ExecuteScriptAsync(Probe));
        }
        var png = Path.Combine(AppSettings.Dir, picture);
        using (var stream = File.Create(png)) await web.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        return state + later + "\n    picture: " + png;
    }

    /// <summary>
    /// Subscribes before navigating so that a fast completion is not missed. Returns false on a
    /// failed navigation or after 30 seconds with no event. The handler is removed in finally so
    /// handlers do not pile up across calls.
    /// </summary>
    private static async Task<bool> Loaded(CoreWebView2 web, Action navigate)
    {
        var done = new TaskCompletionSource<bool>();
        void OnDone(object? s, CoreWebView2NavigationCompletedEventArgs e) => done.TrySetResult(e.IsSuccess);
        web.NavigationCompleted += OnDone;
        try
        {
            navigate();
            return await Task.WhenAny(done.Task, Task.Delay(30000)) == done.Task && done.Task.Result;
        }
        finally { web.NavigationCompleted -= OnDone; }
    }
}

/// <summary>
/// Serves HTML we hold in memory.  The host's name is not real on the internet - .invalid is
/// reserved for exactly this - so nothing else can fetch it, and the front door can refuse
/// anything that does not begin with its own address.
/// </summary>
internal sealed class PageHost
{
    public const string Host = "app.alvevex.invalid";
    private const int Keep = 8;

    public static bool Owns(Uri uri) => uri.Host.Equals(Host, StringComparison.OrdinalIgnoreCase);

    private readonly CoreWebView2 _web;
    /// <summary>
    /// Page bytes are keyed by an increasing id that starts at 1.
    /// </summary>
    private readonly Dictionary<int, byte[]> _pages = new();
    private int _n;

    public PageHost(CoreWebView2 web)
    {
        _web = web;
        // The filter only routes this host's requests here, and OnRequest checks the host again.
        web.AddWebResourceRequestedFilter($"https://{Host}/*", CoreWebView2WebResourceContext.All);
        web.WebResourceRequested += OnRequest;
    }

    public void Show(string html)
    {
        // Keeps the 8 newest pages: showing page 9 removes id 1, leaving 2 to 9. Early ids at zero
        // or below are simply not found.
        _pages[++_n] = Encoding.UTF8.GetBytes(html);
        _pages.Remove(_n - Keep);
        // Every Show uses a new URL, so a previously loaded page is never reused.
        _web.Navigate($"https://{Host}/page/{_n}");
    }

    private void OnRequest(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // Requests for other hosts get no response set here and keep the runtime's default
        // handling.
        if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri) || !Owns(uri)) return;
        var path = uri.AbsolutePath;
        // The text after "/page/" is the id, so "/page/12" gives 12. Unknown, evicted or
        // non-numeric ids get an empty 404, and served pages are marked no-store.
        e.Response = path.StartsWith("/page/", StringComparison.Ordinal) && int.TryParse(path[6..], out var n) && _pages.TryGetValue(n, out var bytes)
            ? _web.Environment.CreateWebResourceResponse(new MemoryStream(bytes), 200, "OK", "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store")
            : _web.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
    }
}
