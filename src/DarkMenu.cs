/*
 * Builds context menus in the window's dark colours. Create makes a ContextMenuStrip whose
 * renderer takes its colours from a table mapped to Theme and hides the image margin. Item appends
 * a clickable entry, with optional shortcut text, a danger colour or a bold font, and Line appends
 * a separator. Create must come first, since Item and Line take the menu it returns.
 */
namespace AlveVex.Desktop;

// A context menu in the window's dark colours, without the image margin.
internal static class DarkMenu
{
    private sealed class Colours : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Theme.Raised;
        public override Color MenuBorder => Theme.Line;
        public override Color MenuItemBorder => Theme.Selected;
        public override Color MenuItemSelected => Theme.Selected;
        public override Color MenuItemSelectedGradientBegin => Theme.Selected;
        public override Color MenuItemSelectedGradientEnd => Theme.Selected;
        public override Color ImageMarginGradientBegin => Theme.Raised;
        public override Color ImageMarginGradientMiddle => Theme.Raised;
        public override Color ImageMarginGradientEnd => Theme.Raised;
        public override Color SeparatorDark => Theme.Line;
        public override Color SeparatorLight => Theme.Raised;
    }

    private sealed class Renderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// Turning RoundedEdges off gives the drop-down square corners.
        /// </summary>
        public Renderer() : base(new Colours()) => RoundedEdges = false;

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Keys are a reference, not an instruction.
            var item = e.Item as ToolStripMenuItem;
            // The renderer paints an item's label and its shortcut text as separate passes, so the
            // shortcut pass is recognised by its text matching ShortcutKeyDisplayString. An item
            // whose label equals its keys string would be greyed too.
            e.TextColor = item != null && e.Text == item.ShortcutKeyDisplayString
                ? Theme.Subtle : e.Item.ForeColor;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            // The base method is not called, so the default separator is replaced by one rule at
            // mid-height, inset 8 pixels at each end.
            int y = e.Item.Height / 2;
            using var rule = new Pen(Theme.Line);
            e.Graphics.DrawLine(rule, 8, y, e.Item.Width - 8, y);
        }
    }

    public static ContextMenuStrip Create()
    {
        var menu = new ContextMenuStrip { Renderer = new Renderer(), ShowImageMargin = false };
        menu.BackColor = Theme.Raised;
        menu.ForeColor = Theme.Ink;
        menu.Font = new Font("Segoe UI", 10f);
        menu.Padding = new Padding(4);
        return menu;
    }

    public static ToolStripMenuItem Item(ContextMenuStrip menu, string text, Action click,
        string? keys = null, bool danger = false, bool bold = false)
    {
        var item = new ToolStripMenuItem(text) { ShortcutKeyDisplayString = keys };
        item.ForeColor = danger ? Theme.Lost : Theme.Ink;
        item.Padding = new Padding(6, 5, 6, 5);
        // Regular items share the menu's own Font object, while bold items each get a new one.
        item.Font = bold ? new Font("Segoe UI Semibold", 10f) : menu.Font;
        item.Click += (_, _) => click();
        menu.Items.Add(item);
        return item;
    }

    public static void Line(ContextMenuStrip menu) => menu.Items.Add(new ToolStripSeparator());
}
