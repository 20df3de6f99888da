// Stand-in for Microsoft.Web.WebView2.WinForms on Mono (net48 build only; net8 uses the real Microsoft.Web.WebView2
// package). The WebView2 control shows the page CoreWebView2 (Core.cs) fetched as plain text, wrapped to its width
// and scrolled, with the links in the link colour; a click on a link goes back to CoreWebView2 as the real
// control's click does (NavigationStarting, which may cancel it). It paints the text itself: Mono's LinkLabel fails
// past 32 lines.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : ScrollableControl
{
    private const int Inset = 8;
    private string _text = "";
    private IReadOnlyList<(int Start, int Length, string Uri)> _links = [];
    // The laid-out words: where each is drawn, which part of the text it is, and its link (-1: none).
    private readonly List<(RectangleF Box, int Start, int Length, int Link)> _words = new();
    private readonly Dictionary<string, float> _widths = new();
    private Task? _initializing;

    public WebView2()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        AutoScroll = true;
    }

    // Null until EnsureCoreWebView2Async finishes, as in the real control (whose type is not annotated).
    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public Color DefaultBackgroundColor
    {
        get => BackColor;
        set => BackColor = value;
    }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null) => _initializing ??= InitializeAsync(environment);

    private async Task InitializeAsync(CoreWebView2Environment? environment)
    {
        environment ??= await CoreWebView2Environment.CreateAsync();
        CoreWebView2 = new CoreWebView2(this, environment);
    }

    // Puts a page's text and links on screen.
    internal void ShowPage(string text, IReadOnlyList<(int Start, int Length, string Uri)> links)
    {
        if (InvokeRequired) { BeginInvoke((Action)(() => ShowPage(text, links))); return; }
        _text = text;
        _links = links;
        AutoScrollPosition = Point.Empty;
        Lay();
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); Lay(); }

    protected override void OnFontChanged(EventArgs e) { _widths.Clear(); base.OnFontChanged(e); Lay(); }

    // Wraps the text word by word to the width; a link's words keep their link.
    private void Lay()
    {
        _words.Clear();
        using var graphics = CreateGraphics();
        var height = Font.GetHeight(graphics);
        var space = Measure(graphics, " ");
        var right = Math.Max(ClientSize.Width - Inset, Inset + 50);
        float x = Inset, y = Inset;
        var link = 0;
        var at = 0;
        while (at < _text.Length)
        {
            if (_text[at] == '\n') { x = Inset; y += height; at++; continue; }
            if (_text[at] == ' ') { x += space; at++; continue; }
            while (link < _links.Count && _links[link].Start + _links[link].Length <= at) link++;
            var inLink = link < _links.Count && _links[link].Start <= at;
            // A word ends at a space, a line end, or where a link starts or ends.
            var end = at;
            var stop = inLink ? _links[link].Start + _links[link].Length : link < _links.Count ? _links[link].Start : _text.Length;
            while (end < stop && _text[end] != ' ' && _text[end] != '\n') end++;
            var width = Measure(graphics, _text.Substring(at, end - at));
            if (x + width > right && x > Inset) { x = Inset; y += height; }
            _words.Add((new RectangleF(x, y, width, height), at, end - at, inLink ? link : -1));
            x += width;
            at = end;
        }
        AutoScrollMinSize = new Size(0, (int)(y + height) + Inset);
        Invalidate();
    }

    private float Measure(Graphics graphics, string word)
    {
        if (!_widths.TryGetValue(word, out var width))
            _widths[word] = width = graphics.MeasureString(word, Font, PointF.Empty, StringFormat.GenericTypographic).Width;
        return width;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
        var visible = new RectangleF(-AutoScrollPosition.X, -AutoScrollPosition.Y, ClientSize.Width, ClientSize.Height);
        using var text = new SolidBrush(ForeColor);
        using var linked = new SolidBrush(Color.FromArgb(64, 140, 255));
        foreach (var word in _words.Where(w => w.Box.IntersectsWith(visible)))
            e.Graphics.DrawString(_text.Substring(word.Start, word.Length), Font, word.Link < 0 ? text : linked, word.Box.Location, StringFormat.GenericTypographic);
    }

    private int LinkAt(Point point)
    {
        var at = new PointF(point.X - AutoScrollPosition.X, point.Y - AutoScrollPosition.Y);
        return _words.FirstOrDefault(w => w.Link >= 0 && w.Box.Contains(at)) is { Length: > 0 } word ? word.Link : -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Cursor = LinkAt(e.Location) >= 0 ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button == MouseButtons.Left && LinkAt(e.Location) is >= 0 and var link)
            CoreWebView2?.Click(_links[link].Uri);
    }
}
