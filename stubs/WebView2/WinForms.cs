// Stand-in for Microsoft.Web.WebView2.WinForms on Mono (net48 build only; net8 uses the real Microsoft.Web.WebView2
// package). The WebView2 control shows the page CoreWebView2 (Core.cs) fetched as plain text in a scrolling
// LinkLabel; a click on a link goes back to CoreWebView2 as the real control's click does (NavigationStarting,
// which may cancel it).
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private readonly Panel _scroll = new() { Dock = DockStyle.Fill, AutoScroll = true };
    private readonly LinkLabel _page = new() { AutoSize = true, Location = new Point(8, 8), LinkBehavior = LinkBehavior.HoverUnderline };
    private Task? _initializing;

    public WebView2()
    {
        _scroll.Controls.Add(_page);
        Controls.Add(_scroll);
        _scroll.Resize += (_, _) => _page.MaximumSize = new Size(Math.Max(_scroll.ClientSize.Width - 24, 50), 0);
        _page.LinkClicked += (_, e) =>
        {
            if (e.Link.LinkData is (string uri, bool newWindow)) CoreWebView2?.Click(uri, newWindow);
        };
    }

    public CoreWebView2? CoreWebView2 { get; private set; }

    public Color DefaultBackgroundColor
    {
        get => _scroll.BackColor;
        set => _scroll.BackColor = value;
    }

    // The page's address; setting it starts the control if needed and navigates there.
    public Uri? Source
    {
        get => CoreWebView2 is { } web && Uri.TryCreate(web.Source, UriKind.Absolute, out var uri) ? uri : null;
        set
        {
            if (value is null) throw new ArgumentNullException(nameof(value));
            if (CoreWebView2 is { } web) web.Navigate(value.AbsoluteUri);
            else _ = EnsureCoreWebView2Async().ContinueWith(_ => CoreWebView2?.Navigate(value.AbsoluteUri), TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    public event EventHandler<CoreWebView2InitializationCompletedEventArgs>? CoreWebView2InitializationCompleted;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null) => _initializing ??= InitializeAsync(environment);

    private async Task InitializeAsync(CoreWebView2Environment? environment)
    {
        environment ??= await CoreWebView2Environment.CreateAsync();
        var web = new CoreWebView2(this, environment);
        web.NavigationStarting += (_, e) => NavigationStarting?.Invoke(this, e);
        web.NavigationCompleted += (_, e) => NavigationCompleted?.Invoke(this, e);
        web.WebMessageReceived += (_, e) => WebMessageReceived?.Invoke(this, e);
        CoreWebView2 = web;
        CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(null));
    }

    public Task<string> ExecuteScriptAsync(string script) =>
        (CoreWebView2 ?? throw new InvalidOperationException("The instance of CoreWebView2 is uninitialized.")).ExecuteScriptAsync(script);

    public void NavigateToString(string htmlContent) =>
        (CoreWebView2 ?? throw new InvalidOperationException("The instance of CoreWebView2 is uninitialized.")).NavigateToString(htmlContent);

    // Puts a page's text and links on screen.
    internal void ShowPage(string text, IReadOnlyList<(int Start, int Length, string Uri, bool NewWindow)> links)
    {
        if (InvokeRequired) { BeginInvoke((Action)(() => ShowPage(text, links))); return; }
        // Mono's LinkLabel fails on losing focus once its links are gone, so the focus moves on first.
        if (_page.Focused) FindForm()?.SelectNextControl(_page, true, true, true, true);
        _page.Links.Clear();
        _page.Text = text;
        _page.Links.Clear();
        foreach (var link in links) _page.Links.Add(link.Start, link.Length, (link.Uri, link.NewWindow));
        _scroll.AutoScrollPosition = Point.Empty;
    }
}
