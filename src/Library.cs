using System.Runtime.InteropServices;

namespace AlveVex.Desktop;

/// <summary>One row of the library list: title, subtitle, an optional badge tinted by tone, the file behind it and a star.</summary>
sealed record LibraryRow(string Title, string Sub, string? Badge = null, int Tone = 0, string? File = null, bool Starred = false);

/// <summary>Owner-drawn ListBox: each row is painted through its own buffer, with hover and selection highlights and a tinted badge.</summary>
sealed class LibraryList : ListBox
{
    public LibraryList()
    {
        DrawMode = DrawMode.OwnerDrawFixed;
        // Fixed 58-pixel rows: the title band starts at 9 and the subtitle band at 31, which fit
        // within the card laid out by DrawRow.
        ItemHeight = 58;
        BorderStyle = BorderStyle.None;
        BackColor = Theme.Panel;
        ForeColor = Theme.Ink;
        // IntegralHeight off, so the list fills its space exactly and leaves a gap below the last
        // row that WM_ERASEBKGND paints.
        IntegralHeight = false;

        SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
        // Only the row that was hovered before and the one hovered now are repainted, and nothing
        // is repainted while the pointer stays on the same row.
        MouseMove += (_, e) => { var i = IndexFromPoint(e.Location); if (i == _hover) { return; } var old = _hover; _hover = i; if (old >= 0 && old < Items.Count) { Invalidate(GetItemRectangle(old)); } if (i >= 0) { Invalidate(GetItemRectangle(i)); } };
        MouseLeave += (_, _) => { var old = _hover; _hover = -1; if (old >= 0 && old < Items.Count) { Invalidate(GetItemRectangle(old)); } };
    }

    int _hover = -1;

    /// <summary>Row whose menu is open — it keeps its highlight after the pointer leaves it.</summary>
    int _menu = -1;
    public int MenuIndex
    {
        get => _menu;
        // The old index is range-checked because rows may have been removed since the menu opened.
        set { var old = _menu; _menu = value; if (old >= 0 && old < Items.Count) { Invalidate(GetItemRectangle(old)); } if (value >= 0 && value < Items.Count) { Invalidate(GetItemRectangle(value)); } }
    }

    public string? SelectedFile => (SelectedItem as LibraryRow)?.File;

    /// <summary>
    /// TextRenderer otherwise ignores the clip and translation of the buffer Graphics, and text
    /// would land offset from its row.
    /// </summary>
    const TextFormatFlags Buffered = TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.PreserveGraphicsTranslateTransform;

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    static extern int SetWindowTheme(nint hwnd, string app, string? idList);

    // Dark scrollbar through the DarkMode_Explorer theme.
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        try { SetWindowTheme(Handle, "DarkMode_Explorer", null); } catch { /* older uxtheme: the scrollbar stays light, the rows don't care */ }
    }
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == 0x14)   // WM_ERASEBKGND — the rows paint themselves; fill only the area below the last row with the panel colour
        {
            var last = Items.Count == 0 ? 0 : GetItemRectangle(Items.Count - 1).Bottom;
            if (last < ClientSize.Height)
            {
                using var g = Graphics.FromHdc(m.WParam);
                using var panel = new SolidBrush(Theme.Panel);
                g.FillRectangle(panel, 0, Math.Max(0, last), ClientSize.Width, ClientSize.Height - Math.Max(0, last));
            }
            // Returning 1 marks the background as erased, so the default erase never blanks the
            // rows and causes flicker.
            m.Result = (IntPtr)1; return;
        }
        base.WndProc(ref m);
    }
    static readonly Font StarFont = new("Segoe UI Symbol", 10);

    // Each row is painted into its own offscreen buffer and then rendered, so the background fill and the strokes reach the screen together.
    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // Allocating a buffer for an empty rectangle would throw, so collapsed rows are skipped.
        if (e.Bounds.Width <= 0 || e.Bounds.Height <= 0) return;
        using var ctx = BufferedGraphicsManager.Current.Allocate(e.Graphics, e.Bounds);
        // Mono's buffer starts at the row's corner, not at the list's.
        if (Type.GetType("Mono.Runtime") != null) ctx.Graphics.TranslateTransform(-e.Bounds.X, -e.Bounds.Y);
        DrawRow(ctx.Graphics, e.Bounds, e.Index, e.State);
        ctx.Render(e.Graphics);
    }

    void DrawRow(Graphics g, Rectangle bounds, int index, DrawItemState state)
    {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var bg = new SolidBrush(Theme.Panel)) g.FillRectangle(bg, bounds);
        // The background is filled before this check, so an empty or out-of-range index still
        // clears its slot.
        if (index < 0 || index >= Items.Count || Items[index] is not LibraryRow r) return;

        var selected = (state & DrawItemState.Selected) != 0;
        // The card is inset by one pixel on top and two pixels underneath, which leaves a gap
        // between neighbouring highlighted rows.
        var row = new Rectangle(bounds.X, bounds.Y + 1, bounds.Width - 1, bounds.Height - 3);
        if (selected || index == _hover || index == _menu)
        {
            using var path = Theme.Rounded(row, 6);
            using var fill = new SolidBrush(selected ? Theme.Selected : Theme.Raised);
            g.FillPath(fill, path);
        }
        if (selected) { using var tab = new SolidBrush(Theme.Gold); g.FillRectangle(tab, row.X, row.Y + 12, 3, row.Height - 24); }

        // Right side of the card, computed first so the row text knows where to stop.
        int badgeW = 0;
        if (!string.IsNullOrEmpty(r.Badge))
        {
            // A 14-pixel pad around the measured text; a 30-pixel label gives a 44-pixel pill with
            // a radius of 11, so its ends are round at a height of 22.
            badgeW = TextRenderer.MeasureText(r.Badge, Theme.Small).Width + 14;
            var bb = new Rectangle(row.Right - badgeW - 12, row.Y + (row.Height - 22) / 2, badgeW, 22);
            using var bp = Theme.Rounded(bb, 11);
            // Positive tone uses the won colours, negative tone uses the lost colours, and zero
            // gets the neutral selected fill.
            using var bf = new SolidBrush(r.Tone > 0 ? Theme.WonBg : r.Tone < 0 ? Theme.LostBg : Theme.Selected);
            g.FillPath(bf, bp);
            TextRenderer.DrawText(g, r.Badge, Theme.Small, bb, r.Tone > 0 ? Theme.Won : r.Tone < 0 ? Theme.Lost : Theme.Muted, Buffered | TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        // On a 300-pixel row with a 44-pixel badge, 300 - 24 - 60 leaves 216 pixels for the text.
        var w = row.Width - 24 - (badgeW > 0 ? badgeW + 16 : 0);

        var lead = 0;
        // The star pushes only the title right by 19 pixels; the subtitle keeps its 14-pixel
        // indent.
        if (r.Starred) { TextRenderer.DrawText(g, "★", StarFont, new Rectangle(row.X + 13, row.Y + 9, 20, 22), Theme.Gold, Buffered | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter); lead = 19; }
        TextRenderer.DrawText(g, r.Title, Theme.Bold, new Rectangle(row.X + 14 + lead, row.Y + 9, w - lead, 22), Theme.Ink, Buffered | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, r.Sub, Theme.Small, new Rectangle(row.X + 14, row.Y + 31, w, 20), Theme.Muted, Buffered | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}
