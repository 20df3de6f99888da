// Stand-in for Microsoft.Web.WebView2.Core on Mono (net48 build only; net8 uses the real Microsoft.Web.WebView2
// package). A renderer is not rebuilt: a document is fetched the way the real control fetches it (hosts with a
// WebResourceRequested filter through that event, virtual host folder mappings from disk, other http(s) pages
// with HttpClient, NavigateToString's HTML as given) and shown as its text and links in the WebView2 control
// (WinForms.cs). NavigationStarting/NavigationCompleted are raised as the real control raises them, for code and
// for link clicks; scripts are not run (ExecuteScriptAsync answers "null"), so pages send no web messages.
using System.Drawing.Imaging;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using View = Microsoft.Web.WebView2.WinForms.WebView2;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2HostResourceAccessKind { Deny = 0, Allow = 1, DenyCors = 2 }

public enum CoreWebView2WebResourceContext { All = 0, Document = 1, Stylesheet = 2, Image = 3, Media = 4, Font = 5, Script = 6, XmlHttpRequest = 7, Fetch = 8, Other = 16 }

public enum CoreWebView2CapturePreviewImageFormat { Png = 0, Jpeg = 1 }

/// <summary>
/// Empty here, unlike the real options class, which carries settings such as additional browser
/// arguments and language; a caller cannot set any of them on this stub.
/// </summary>
public sealed class CoreWebView2EnvironmentOptions { }

public sealed class CoreWebView2Environment
{
    private CoreWebView2Environment(string? userDataFolder) => UserDataFolder = userDataFolder ?? "";

    public string UserDataFolder { get; }

    /// <summary>
    /// Both browserExecutableFolder and options are ignored here and the call always succeeds,
    /// whereas the real CreateAsync looks for an installed WebView2 runtime and fails when none is
    /// found.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null) =>
        Task.FromResult(new CoreWebView2Environment(userDataFolder));

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? Content, int StatusCode, string ReasonPhrase, string Headers) =>
        new(Content, StatusCode, ReasonPhrase, Headers);
}

/// <summary>
/// Keeps headers only as the raw string given: this stub has no Headers collection, unlike the real
/// response, and LoadAsync reads nothing from it but Content-Type.
/// </summary>
public sealed class CoreWebView2WebResourceResponse
{
    internal CoreWebView2WebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
    {
        Content = content;
        StatusCode = statusCode;
        ReasonPhrase = reasonPhrase;
        RawHeaders = headers;
    }

    public Stream? Content { get; set; }
    public int StatusCode { get; set; }
    public string ReasonPhrase { get; set; }
    internal readonly string RawHeaders;
}

/// <summary>
/// Only Uri and Method exist here; the real request also exposes Headers and Content.
/// </summary>
public sealed class CoreWebView2WebResourceRequest
{
    internal CoreWebView2WebResourceRequest(string uri) => Uri = uri;
    public string Uri { get; set; }
    public string Method { get; set; } = "GET";
}

public sealed class CoreWebView2Deferral
{
    internal readonly TaskCompletionSource<bool> Done = new();
    public void Complete() => Done.TrySetResult(true);
}

public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    internal CoreWebView2Deferral? Deferral;
    internal CoreWebView2WebResourceRequestedEventArgs(string uri, CoreWebView2WebResourceContext context) { Request = new(uri); ResourceContext = context; }
    public CoreWebView2WebResourceRequest Request { get; }
    public CoreWebView2WebResourceResponse? Response { get; set; }
    public CoreWebView2WebResourceContext ResourceContext { get; }
    public CoreWebView2Deferral GetDeferral() => Deferral ??= new();
}

public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri, bool user, bool redirected, ulong id) { Uri = uri; IsUserInitiated = user; IsRedirected = redirected; NavigationId = id; }
    public string Uri { get; }
    public bool IsUserInitiated { get; }
    public bool IsRedirected { get; }
    public ulong NavigationId { get; }
    public bool Cancel { get; set; }
}

/// <summary>
/// Lacks the real args' WebErrorStatus, so a failed or cancelled navigation here shows only
/// IsSuccess false and status 0.
/// </summary>
public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool success, int httpStatus, ulong id) { IsSuccess = success; HttpStatusCode = httpStatus; NavigationId = id; }
    public bool IsSuccess { get; }
    public int HttpStatusCode { get; }
    public ulong NavigationId { get; }
}

public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
    public string Source { get; }
    public string WebMessageAsJson { get; }
}

public sealed class CoreWebView2
{
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false });
    private readonly View _view;
    private readonly List<(Regex Uri, CoreWebView2WebResourceContext Context)> _filters = new();
    private readonly Dictionary<string, string> _folders = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _scripts = new();
    private ulong _navigation;

    internal CoreWebView2(View view, CoreWebView2Environment environment) { _view = view; Environment = environment; }

    public CoreWebView2Environment Environment { get; }
    public string Source { get; private set; } = "about:blank";

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
#pragma warning disable CS0067 // raised only by a page's script, which is not run here
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
#pragma warning restore CS0067

    public void Navigate(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out _)) throw new ArgumentException("Value does not fall within the expected range.", nameof(uri));
        _ = NavigateAsync(uri, null, false);
    }

    public void NavigateToString(string htmlContent)
    {
        var bytes = Encoding.UTF8.GetBytes(htmlContent);
        if (bytes.Length > 2 * 1024 * 1024) throw new ArgumentException("Value does not fall within the expected range.", nameof(htmlContent));
        _ = NavigateAsync("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(bytes), htmlContent, false);
    }

    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) =>
        _filters.Add((new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase), ResourceContext));

    /// <summary>
    /// accessKind is ignored here, unlike the real control, which uses it to govern access to the
    /// mapped host from other origins.
    /// </summary>
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
        _folders[hostName] = Path.GetFullPath(folderPath);

    public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

    // Kept as the real control keeps them, but never run: there is no script engine here.
    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        _scripts.Add(javaScript);
        return Task.FromResult("{" + _scripts.Count + "}");
    }

    /// <summary>
    /// Both bodies are empty: the real control delivers the message to the page's script, but
    /// nothing here receives it.
    /// </summary>
    public void PostWebMessageAsJson(string webMessageAsJson) { }
    public void PostWebMessageAsString(string webMessageAsString) { }

    /// <summary>
    /// Draws the WinForms control as it is shown, with its plain text, rather than the rendered web
    /// page that the real control captures.
    /// </summary>
    public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
    {
        void Draw()
        {
            using var bitmap = new Bitmap(Math.Max(_view.Width, 1), Math.Max(_view.Height, 1));
            _view.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
            bitmap.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Jpeg ? ImageFormat.Jpeg : ImageFormat.Png);
        }
        if (_view.InvokeRequired) _view.Invoke((Action)Draw); else Draw();
        return Task.CompletedTask;
    }

    // A click on a link in the shown page, as the real control takes it.
    internal void Click(string uri) => _ = NavigateAsync(uri, null, true);

    private async Task NavigateAsync(string uri, string? html, bool user)
    {
        var id = ++_navigation;
        // Events come after Navigate returns, as the real control's do.
        await Task.Yield();
        var redirected = false;
        while (true)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri, user, redirected, id);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) { Completed(id, 0); return; }
            Page page;
            try { page = html is not null ? new Page(200, "text/html", Encoding.UTF8.GetBytes(html), null) : await LoadAsync(uri); }
            catch (Exception failure) { page = Page.Failed(failure); }
            if (id != _navigation) { Completed(id, 0); return; }
            if (page.Location is { } next && Uri.TryCreate(new Uri(uri), next, out var target))
            {
                uri = target.AbsoluteUri;
                redirected = true;
                continue;
            }
            Source = uri;
            page.Show(_view, uri);
            Completed(id, page.Status);
            return;
        }
    }

    // A page that was not reached (cancelled, or failed to load) has no HTTP status.
    private void Completed(ulong id, int httpStatus) =>
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(httpStatus is >= 200 and < 400, httpStatus, id));

    private async Task<Page> LoadAsync(string address)
    {
        var uri = new Uri(address);
        if (address == "about:blank") return new Page(200, "text/html", [], null);
        // Only the top-level document goes through this event here; the real control also raises
        // WebResourceRequested for images, scripts, stylesheets and other subresources that match
        // a filter.
        if (_filters.Any(f => f.Uri.IsMatch(address) && f.Context is CoreWebView2WebResourceContext.All or CoreWebView2WebResourceContext.Document))
        {
            var asked = new CoreWebView2WebResourceRequestedEventArgs(address, CoreWebView2WebResourceContext.Document);
            WebResourceRequested?.Invoke(this, asked);
            if (asked.Deferral is { } deferral) await deferral.Done.Task;
            if (asked.Response is { } response)
            {
                var body = new MemoryStream();
                using (var content = response.Content) content?.CopyTo(body);
                var type = Regex.Match(response.RawHeaders, @"(?im)^\s*Content-Type\s*:\s*(.+?)\s*$").Groups[1].Value;
                return new Page(response.StatusCode, type, body.ToArray(), null);
            }
        }
        if (_folders.TryGetValue(uri.Host, out var folder))
        {
            var file = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
            return file.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(file)
                ? new Page(200, MimeMapping.GetMimeMapping(file), File.ReadAllBytes(file), null)
                : new Page(404, "text/plain", [], null);
        }
        if (uri.IsFile) return new Page(200, MimeMapping.GetMimeMapping(uri.LocalPath), File.ReadAllBytes(uri.LocalPath), null);
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) throw new NotSupportedException("no handler for " + uri.Scheme + ": addresses");
        using var answer = await Http.GetAsync(uri);
        var status = (int)answer.StatusCode;
        return new Page(status, answer.Content.Headers.ContentType?.ToString() ?? "", await answer.Content.ReadAsByteArrayAsync(),
            status is >= 300 and < 400 ? answer.Headers.Location : null);
    }

    // A fetched document and how it is shown: its text with the links kept.
    private sealed class Page(int status, string type, byte[] body, Uri? location)
    {
        public readonly int Status = status;
        public readonly Uri? Location = location;

        public static Page Failed(Exception failure) =>
            new(0, "text/plain", Encoding.UTF8.GetBytes("Can't reach this page: " + failure.Message), null);

        // Shows the page in the view.
        public void Show(View view, string address)
        {
            var charset = Regex.Match(type, @"charset=""?([\w-]+)", RegexOptions.IgnoreCase).Groups[1].Value;
            Encoding encoding;
            try { encoding = charset.Length > 0 ? Encoding.GetEncoding(charset) : Encoding.UTF8; } catch (ArgumentException) { encoding = Encoding.UTF8; }
            var text = encoding.GetString(body);
            if (type.StartsWith("text/html", StringComparison.OrdinalIgnoreCase) || (type.Length == 0 && text.TrimStart().StartsWith("<")))
            {
                PageText.Show(view, text, address, Status);
                return;
            }
            if (!type.StartsWith("text/", StringComparison.OrdinalIgnoreCase) && !type.Contains("json") && body.Length > 0)
                text = $"({type}, {body.Length} bytes)";
            if (Status >= 400) text = $"{Status} {text}";
            view.ShowPage(text, []);
        }
    }
}

// HTML read plainly: tags stripped (script and style dropped), entities decoded, <a href> kept as links.
internal static class PageText
{
    private static readonly Regex Dropped = new(@"<!--.*?-->|<[!?][^>]*>|<(script|style|template|title)\b[^>]*>.*?</\1\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    private static readonly Regex Tag = new(@"<(/?)([a-zA-Z][\w-]*)([^>]*)>");
    private static readonly Regex Href = new(@"\bhref\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase);
    private static readonly HashSet<string> Blocks = new()
        { "p", "div", "br", "li", "tr", "h1", "h2", "h3", "h4", "h5", "h6", "ul", "ol", "table", "section", "article", "header", "footer", "nav", "main", "pre", "blockquote", "hr", "form", "dt", "dd", "aside", "figure" };

    public static void Show(View view, string html, string address, int status)
    {
        html = Dropped.Replace(html, "");
        var baseHref = Tag.Matches(html).Cast<Match>().FirstOrDefault(m => m.Groups[2].Value.Equals("base", StringComparison.OrdinalIgnoreCase) && Href.IsMatch(m.Groups[3].Value));
        // NavigateToString's page is about:blank underneath: relative links lead nowhere unless <base> says where.
        var baseUri = address.StartsWith("data:", StringComparison.Ordinal) || !Uri.TryCreate(address, UriKind.Absolute, out var pageUri) ? null : pageUri;
        if (baseHref is not null && Uri.TryCreate(baseUri, HrefOf(baseHref.Groups[3].Value), out var declared)) baseUri = declared;

        var text = new StringBuilder();
        var links = new List<(int Start, int Length, string Uri)>();
        // The link being read: its address, and where its text starts (-1: no text yet).
        string? open = null;
        var openStart = -1;
        var lineBreaks = 0;
        void Add(string piece)
        {
            piece = Regex.Replace(WebUtility.HtmlDecode(piece), @"\s+", " ");
            if (text.Length == 0 || lineBreaks > 0) piece = piece.TrimStart();
            if (piece.Length == 0) return;
            if (text.Length > 0 && lineBreaks > 0) text.Append('\n', Math.Min(lineBreaks, 2));
            lineBreaks = 0;
            if (open is not null && openStart < 0) openStart = text.Length;
            text.Append(piece);
        }
        void Close()
        {
            if (open is { } link && openStart >= 0) links.Add((openStart, text.Length - openStart, link));
            open = null;
            openStart = -1;
        }
        var at = 0;
        foreach (Match tag in Tag.Matches(html))
        {
            Add(html.Substring(at, tag.Index - at));
            at = tag.Index + tag.Length;
            var name = tag.Groups[2].Value.ToLowerInvariant();
            var closing = tag.Groups[1].Value == "/";
            if (Blocks.Contains(name)) lineBreaks += name == "br" || lineBreaks == 0 ? 1 : 0;
            else if (name is "td" or "th" && !closing) Add(" ");
            if (name != "a") continue;
            Close();
            var attributes = tag.Groups[3].Value;
            if (!closing && Href.IsMatch(attributes) && HrefOf(attributes) is var href && !href.StartsWith("#")
                && Uri.TryCreate(baseUri, href, out var target) && target.Scheme != "javascript")
                open = target.AbsoluteUri;
        }
        Add(html.Substring(at));
        Close();
        if (text.Length == 0 && status >= 400) text.Append(status);
        view.ShowPage(text.ToString(), links);
    }

    private static string HrefOf(string attributes)
    {
        var m = Href.Match(attributes);
        return WebUtility.HtmlDecode(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value).Trim();
    }
}
