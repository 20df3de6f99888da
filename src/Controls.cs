using System.Drawing.Drawing2D;

namespace AlveVex.Desktop;

// Custom-drawn controls for the dark window: pill buttons, the recording
// indicator, rounded panels, the section switch and the side-nav rows.

/// <summary>A fully rounded button: a gold fill when primary, an outlined
/// pill otherwise. Hover lightens the gold or lays a faint white veil over
/// the outline.</summary>
internal sealed class PillButton : Button
{
    private readonly bool _primary;
    private bool _hover;

    public PillButton(string text, bool primary)
    {
        _primary = primary;
        Text = text;
        Font = new Font("Segoe UI Semibold", 9.75f);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        Margin = new Padding(8, 0, 0, 0);
        AutoSize = false;
        Height = 36;
        // Sized once from the constructor text, 20px padding per side; nothing here resizes it if
        // Text changes later.
        Width = TextRenderer.MeasureText(text, Font).Width + 40;
        // SetStyle must come before the transparent BackColor below, since a control without
        // SupportsTransparentBackColor rejects Color.Transparent.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        MouseEnter += (_, _) => { _hover = true; Invalidate(); };
        MouseLeave += (_, _) => { _hover = false; Invalidate(); };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // All painting is custom, so the corners outside the pill are filled with the parent's
        // colour to pass for transparency; Theme.Panel stands in while unparented.
        g.Clear(Parent?.BackColor ?? Theme.Panel);

        // One pixel short on the right and bottom so the 1px outline stays inside the client area.
        var shape = new Rectangle(0, 0, Width - 1, Height - 1);
        // Half the height (18 for the 36px height) gives the fully rounded ends.
        using var path = Theme.Rounded(shape, Height / 2);

        if (_primary)
        {
            using var fill = new SolidBrush(_hover ? Theme.GoldLight : Theme.Gold);
            g.FillPath(fill, path);
        }
        else
        {
            using var line = new Pen(_hover ? Theme.Ink : Theme.Subtle, 1f);
            if (_hover)
            {
                // Alpha 18 of 255 is about a 7% white wash.
                using var veil = new SolidBrush(Color.FromArgb(18, 255, 255, 255));
                g.FillPath(veil, path);
            }
            g.DrawPath(line, path);
        }

        // ClearType needs an opaque surface to draw onto; a translucent
        // fill leaves the letterforms with bleeding edges.
        TextRenderer.DrawText(g, Text, Font, shape,
            _primary ? Color.Black : Theme.Ink,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
            | TextFormatFlags.NoPadding);
    }
}

/// <summary>The recording indicator, drawn as the same pill as the buttons
/// beside it with a coloured dot: red while OBS is recording, green when it is
/// ready to, amber when the next game will not be recorded. The tooltip says
/// why.</summary>
internal sealed class RecordLight : Button
{
    public enum State { Off, Ready, Recording, Problem }

    private static readonly Color Red = Color.FromArgb(239, 68, 68);
    private static readonly Color Green = Color.FromArgb(74, 222, 128);
    private static readonly Color Amber = Color.FromArgb(245, 158, 11);

    public State Current { get; private set; }
    public string? Why { get; private set; }
    private bool _hover;
    private readonly ToolTip _tip = new();

    public RecordLight()
    {
        Font = new Font("Segoe UI Semibold", 9.75f);   // 9 looked tiny; this is text, not chrome
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        Margin = new Padding(8, 0, 0, 0);
        AutoSize = false;
        Height = 36;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        MouseEnter += (_, _) => { _hover = true; Invalidate(); };
        MouseLeave += (_, _) => { _hover = false; Invalidate(); };
        // Current and Why already hold Off and null here, so only the empty-Text test in Set lets
        // this first call through to set the text, width and tooltip.
        Set(State.Off, null);
    }

    public void Set(State state, string? why)
    {
        // Repeat calls with the same state and reason skip re-measuring and re-setting the
        // tooltip.
        if (state == Current && why == Why && Text != "") return;
        Current = state;
        Why = why;
        Text = state switch
        {
            State.Recording => "Recording",
            State.Ready => "Ready to record",
            State.Problem => "Not recording",
            _ => "Recording off",
        };
        var width = TextRenderer.MeasureText(Text, Font).Width;
        // 52 covers the 32px lead-in for the dot plus right padding; a 100px label gives a 152px
        // pill.
        Width = width + 52;
        // The reason is shown only for Problem, with a generic line when it is null; other states
        // ignore it.
        _tip.SetToolTip(this, state switch
        {
            State.Recording => "Recording this game with OBS.",
            State.Ready => "The next arena game will be recorded with OBS.",
            State.Problem => why ?? "The next game will not be recorded.",
            _ => "Recording is off. Click to turn it on in Settings.",
        });
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Panel);

        var shape = new Rectangle(0, 0, Width - 1, Height - 1);
        using var path = Theme.Rounded(shape, Height / 2);

        // Each state picks the dot colour, the text colour and the outline colour, in that order.
        var (dot, text, border) = Current switch
        {
            State.Recording => (Red, Theme.Ink, Red),
            State.Ready => (Green, Theme.Ink, Theme.Subtle),
            State.Problem => (Amber, Amber, Amber),
            _ => (Theme.Subtle, Theme.Muted, Theme.Subtle),
        };

        // While recording, the pill is tinted red; otherwise hover lays a
        // faint veil over it, like the button next to it.
        if (Current == State.Recording)
        {
            using var glow = new SolidBrush(Color.FromArgb(48, Red));
            g.FillPath(glow, path);
        }
        else if (_hover)
        {
            using var veil = new SolidBrush(Color.FromArgb(18, 255, 255, 255));
            g.FillPath(veil, path);
        }

        // Hover turns the outline to Ink in every state, red border included.
        using var line = new Pen(_hover ? Theme.Ink : border, 1f);
        g.DrawPath(line, path);

        using var bullet = new SolidBrush(dot);
        // A 10px dot centred on the height: for 36 it spans y 13 to 23.
        g.FillEllipse(bullet, 16, Height / 2 - 5, 10, 10);

        TextRenderer.DrawText(g, Text, Font,
            new Rectangle(32, 0, Width - 40, Height), text,
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    protected override void Dispose(bool disposing)
    {
        // The ToolTip is not a child control, so it is released here rather than with the Controls
        // collection.
        if (disposing) _tip.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>A panel that paints its own rounded rectangle on the frame
/// colour.</summary>
internal sealed class RoundPanel : Panel
{
    public int Radius { get; set; } = 8;
    public Color Fill { get; set; } = Theme.Panel;

    public RoundPanel()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        // The frame colour shows in the corners outside the rounded fill, so the panel blends with
        // the frame behind it.
        BackColor = Theme.Frame;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.Clear(Theme.Frame);
        using var path = Theme.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), Radius);
        using var brush = new SolidBrush(Fill);
        e.Graphics.FillPath(brush, path);
    }
}

/// <summary>The Retail | Forever switch: one recessed two-segment track with
/// the chosen segment filled in gold. Click either half to pick it.</summary>
internal sealed class SectionSwitch : Control
{
    /// <summary>
    /// Raised with the clicked half, 0 for Retail and 1 for Forever; Selected stays unchanged until
    /// the owner calls SetSide.
    /// </summary>
    public event Action<int>? Picked;
    public int Selected { get; private set; }
    private static readonly string[] Names = { "Retail", "Forever" };
    private int _hover = -1;

    public SectionSwitch()
    {
        Height = 44;
        Cursor = Cursors.Hand;
        Font = new Font("Segoe UI Semibold", 10f);
        BackColor = Theme.Panel;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        MouseMove += (_, e) => { int h = Half(e.X); if (h != _hover) { _hover = h; Invalidate(); } };
        MouseLeave += (_, _) => { _hover = -1; Invalidate(); };
        // Clicking the half that is already selected raises nothing.
        MouseClick += (_, e) => { int h = Half(e.X); if (h != Selected) Picked?.Invoke(h); };
    }

    /// <summary>
    /// A value other than 0 or 1 leaves neither half gold.
    /// </summary>
    public void SetSide(int side) { if (side != Selected) { Selected = side; Invalidate(); } }

    /// <summary>
    /// Integer halving: at width 101, x 0 to 49 is Retail and 50 to 100 is Forever.
    /// </summary>
    private int Half(int x) => x < Width / 2 ? 0 : 1;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Theme.Panel);

        const int pad = 6;
        // Inset 6px left and right; with the 44px height the track is 32 high, leaving 4px above
        // and 8px below.
        var track = new Rectangle(pad, 4, Width - pad * 2 - 1, Height - 12);
        using (var path = Theme.Rounded(track, track.Height / 2))
        using (var fill = new SolidBrush(Theme.Raised)) g.FillPath(fill, path);

        // Any odd pixel of the track goes unused by both segments.
        int seg = track.Width / 2;
        for (int i = 0; i < Names.Length; i++)
        {
            // Each seat sits 3px inside its segment so the recessed track shows round the gold.
            var seat = new Rectangle(track.X + i * seg + 3, track.Y + 3, seg - 6, track.Height - 6);
            if (i == Selected)
            {
                using var path = Theme.Rounded(seat, seat.Height / 2);
                using var fill = new SolidBrush(Theme.Gold);
                g.FillPath(fill, path);
            }
            // Selected wins over hover, so the gold half always has black text.
            var ink = i == Selected ? Color.Black : i == _hover ? Theme.Ink : Theme.Muted;
            TextRenderer.DrawText(g, Names[i], Font, seat, ink,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}

/// <summary>A side-nav row: glyph, name, a gold bar at the left when active.</summary>
internal sealed class NavItem : Control
{
    private bool _hover;
    public bool Active { get; set; }
    public bool Dot { get; set; }   // a small gold beacon at the end of the name
    public string Glyph { get; }

    public NavItem(string glyph, string text)
    {
        Glyph = glyph;
        Text = text;
        Height = 40;
        Cursor = Cursors.Hand;
        Font = new Font("Segoe UI Semibold", 11f);
        BackColor = Theme.Panel;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        MouseEnter += (_, _) => { _hover = true; Invalidate(); };
        MouseLeave += (_, _) => { _hover = false; Invalidate(); };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Theme.Panel);

        if (Active)
        {
            // A raised rounded highlight with a thin gold bar at its left edge.
            using (var pill = Theme.Rounded(new Rectangle(0, 2, Width - 1, Height - 5), 6))
            using (var fill = new SolidBrush(Theme.Raised))
                g.FillPath(fill, pill);
            using var foot = new SolidBrush(Theme.Gold);
            // On a 40px row the bar runs from y 10 to 30, 3px wide.
            g.FillRectangle(foot, 0, 10, 3, Height - 20);
        }

        var ink = Active || _hover ? Theme.Ink : Theme.Muted;
        // Glyph first, then the label, then the optional beacon right after
        // the name's measured width.
        TextRenderer.DrawText(g, Glyph, Theme.Icons,
            new Rectangle(14, 0, 28, Height), ink,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(g, Text, Font,
            new Rectangle(52, 0, Width - 56, Height), ink,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        if (Dot)
        {
            // The beacon is 8px, placed 4px past the measured name and centred vertically.
            int width = TextRenderer.MeasureText(g, Text, Font).Width;
            using var gold = new SolidBrush(Theme.Gold);
            g.FillEllipse(gold, 52 + width + 4, Height / 2 - 4, 8, 8);
        }
    }
}
