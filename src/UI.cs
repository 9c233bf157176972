/*
 * Gathers Win32 key and clipboard calls, the dark menu theme and factory helpers for the program's
 * controls. DarkColors maps the professional renderer's color slots onto Th's palette, and
 * DarkRenderer uses that table while overriding text, arrows, top-level item backgrounds and
 * borders. UI builds buttons, labels, numeric boxes and fixed dialogs preset with the theme, so
 * callers only add layout and handlers.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// --------------------------------------------------------------------------
// Native key state (non-blocking modifier polling while dragging)
// --------------------------------------------------------------------------
internal static class Native
{
    [DllImport("user32.dll")] private static extern short GetKeyState(int vk);
    [DllImport("user32.dll")] public static extern uint GetClipboardSequenceNumber();
    /// <summary>
    /// GetKeyState sets the high bit of its result while the key is down, so only that bit is
    /// tested.
    /// </summary>
    public static bool KeyDown(int vk) { return (GetKeyState(vk) & 0x8000) != 0; }
}

// --------------------------------------------------------------------------
// Dark menu colors and renderer
// --------------------------------------------------------------------------
internal class DarkColors : ProfessionalColorTable
{
    public override Color MenuItemSelected { get { return Th.Bg3; } }
    public override Color MenuItemSelectedGradientBegin { get { return Th.Bg3; } }
    public override Color MenuItemSelectedGradientEnd { get { return Th.Bg3; } }
    public override Color MenuItemBorder { get { return Th.Bg3; } }
    public override Color MenuBorder { get { return Th.Line; } }
    public override Color ToolStripDropDownBackground { get { return Th.Bg2; } }
    public override Color ImageMarginGradientBegin { get { return Th.Bg2; } }
    public override Color ImageMarginGradientMiddle { get { return Th.Bg2; } }
    public override Color ImageMarginGradientEnd { get { return Th.Bg2; } }
    public override Color MenuItemPressedGradientBegin { get { return Th.Bg3; } }
    public override Color MenuItemPressedGradientEnd { get { return Th.Bg3; } }
    public override Color SeparatorDark { get { return Th.Line; } }
    public override Color SeparatorLight { get { return Th.Line; } }
    public override Color MenuStripGradientBegin { get { return Th.Bg2; } }
    public override Color MenuStripGradientEnd { get { return Th.Bg2; } }
    public override Color CheckBackground { get { return Th.AccentDark; } }
    public override Color CheckSelectedBackground { get { return Th.AccentDark; } }
    public override Color CheckPressedBackground { get { return Th.AccentDark; } }
}

internal class DarkRenderer : ToolStripProfessionalRenderer
{
    public DarkRenderer() : base(new DarkColors()) { RoundedEdges = false; }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        e.TextColor = e.Item.Enabled ? Th.Text : Color.FromArgb(100, 106, 118);
        base.OnRenderItemText(e);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        e.ArrowColor = Th.Text;
        base.OnRenderArrow(e);
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        ToolStripItem it = e.Item;
        // Top-level menu bar items get a custom band inset 9 px top and bottom, lightened by 22
        // when hovered and by 14 when pressed; dropdown items keep the base rendering with
        // DarkColors.
        if (it.OwnerItem == null && !(it.Owner is ToolStripDropDown))
        {
            Color c = it.Pressed ? Th.Lighten(Th.Bg3, 14) : it.Selected ? Th.Lighten(Th.Bg3, 22) : Th.Bg3;
            using (SolidBrush b = new SolidBrush(c)) e.Graphics.FillRectangle(b, 0, 9, it.Width, it.Height - 18);
        }
        else base.OnRenderMenuItemBackground(e);
    }

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        // The whole affected area is filled with plain Bg2, so strips show no gradient.
        using (SolidBrush b = new SolidBrush(Th.Bg2)) e.Graphics.FillRectangle(b, e.AffectedBounds);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        // Only dropdowns get a border; menu bars and tool strips are drawn without one.
        if (e.ToolStrip is ToolStripDropDown) base.OnRenderToolStripBorder(e);
    }
}

// --------------------------------------------------------------------------
// UI primitives
// --------------------------------------------------------------------------
internal static class UI
{
    public static Button Btn(string text, int x, int y, int w, int h, Color back, Action click, ToolTip tips = null, string tip = null, Font font = null)
    {
        Button b = new Button();
        b.Text = text; b.Left = x; b.Top = y; b.Width = w; b.Height = h;
        b.FlatStyle = FlatStyle.Flat; b.BackColor = back; b.ForeColor = Th.Text;
        b.Font = font ?? Th.F9; b.Cursor = Cursors.Hand; b.TabStop = false;
        // The hover color is derived from the back color, so each button brightens by 22 per
        // channel on mouse over.
        b.FlatAppearance.BorderSize = 0; b.FlatAppearance.MouseOverBackColor = Th.Lighten(back, 22);
        b.UseVisualStyleBackColor = false;
        // click may be null when handlers are attached elsewhere; the tooltip is set only when
        // both tips and tip are given.
        if (click != null) b.Click += delegate { click(); };
        if (tip != null && tips != null) tips.SetToolTip(b, tip);
        return b;
    }

    public static Label Lbl(string text, int x, int y, int w, Color col = default(Color), Font f = null)
    {
        Label l = new Label();
        l.Text = text; l.Left = x; l.Top = y; l.Width = w; l.Height = 20;
        // With the default col the ForeColor is Color.Empty, which WinForms treats as unset, so
        // the label inherits its parent's color.
        l.ForeColor = col; l.Font = f ?? Th.F9; l.AutoEllipsis = true;
        return l;
    }

    public static NumericUpDown Num(int x, int y, int w, decimal min, decimal max, decimal val, int dec = 0)
    {
        NumericUpDown n = new PhotoEditor.NumBox();
        n.Left = x; n.Top = y; n.Width = w; n.Minimum = min; n.Maximum = max;
        // Minimum and Maximum are set before Value and val is clamped, because NumericUpDown
        // throws when Value lies outside its range.
        n.Value = Math.Max(min, Math.Min(max, val)); n.DecimalPlaces = dec;
        n.BackColor = Th.Bg3; n.ForeColor = Th.Text; n.BorderStyle = BorderStyle.FixedSingle;
        return n;
    }

    public static Form Dialog(string title, int w, int h)
    {
        Form f = new Form();
        f.Text = title; f.Width = w; f.Height = h;
        f.FormBorderStyle = FormBorderStyle.FixedDialog; f.StartPosition = FormStartPosition.CenterParent;
        f.MaximizeBox = false; f.MinimizeBox = false; f.ShowInTaskbar = false;
        f.BackColor = Th.Bg1; f.ForeColor = Th.Text; f.Font = Th.F9;
        f.Icon = Res.AppIcon;
        return f;
    }
}
