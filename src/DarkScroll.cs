/*
 * Draws a flat scrollbar thumb and turns mouse drags into a scroll position. Owners push the
 * content size, visible size and position through SetState, which clamps them and repaints. Thumb
 * maps those values onto a track inset by 2 px, and the mouse handlers map pointer positions back
 * through SetFromMouse, which updates Value and raises Scrolled. SetState never raises Scrolled,
 * so only user drags notify listeners.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

// --------------------------------------------------------------------------
// Flat dark scrollbar (vertical or horizontal)
// --------------------------------------------------------------------------
internal class DarkScroll : Control
{
    public bool Vertical;
    public event EventHandler Scrolled;
    /// <summary>
    /// range is the total content length, page the visible part and val the offset of its start;
    /// SetState keeps val within 0..range-page.
    /// </summary>
    private double range = 1, page = 1, val;
    private bool drag, hover;
    /// <summary>
    /// Distance from the thumb's leading edge to the point where it was grabbed, so a drag keeps
    /// that point under the pointer.
    /// </summary>
    private double grabOff;

    public DarkScroll(bool vertical)
    {
        Vertical = vertical;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Th.Bg1;
        if (vertical) Width = 14; else Height = 14;
    }

    public double Value { get { return val; } }

    public void SetState(double newRange, double newPage, double newVal)
    {
        newRange = Math.Max(1, newRange);
        newPage = Math.Max(1, Math.Min(newRange, newPage));
        newVal = Math.Max(0, Math.Min(newRange - newPage, newVal));
        // Changes under 0.01 are ignored so repeated identical calls do not repaint. Example:
        // SetState(0, 5, 3) is clamped to range 1, page 1, val 0.
        if (Math.Abs(newRange - range) < 0.01 && Math.Abs(newPage - page) < 0.01 && Math.Abs(newVal - val) < 0.01) return;
        range = newRange; page = newPage; val = newVal;
        Invalidate();
    }

    private int Len { get { return Vertical ? Height : Width; } }

    private Rectangle Thumb()
    {
        int track = Len - 4;
        double frac = page / range;
        // The thumb never shrinks below 24 px. Example: track 196, range 1000 and page 100 give 19
        // px, which is raised to 24; val 450 of maxVal 900 then puts the thumb at (196-24)*0.5 =
        // 86.
        int size = Math.Max(24, (int)(track * frac));
        double maxVal = range - page;
        int pos = maxVal <= 0 ? 0 : (int)((track - size) * (val / maxVal));
        return Vertical ? new Rectangle(2, 2 + pos, Width - 4, size) : new Rectangle(2 + pos, 2, size, Height - 4);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Th.Bg1);
        Rectangle t = Thumb();
        using (SolidBrush b = new SolidBrush(drag ? Th.Lighten(Th.Bg3, 70) : hover ? Th.Lighten(Th.Bg3, 52) : Th.Lighten(Th.Bg3, 30)))
            g.FillRectangle(b, t);
    }

    private void SetFromMouse(int m)
    {
        Rectangle t = Thumb();
        int track = Len - 4;
        int size = Vertical ? t.Height : t.Width;
        double maxVal = range - page;
        // When the thumb fills the track there is nothing to scroll, so the value stays put and no
        // event fires.
        if (track - size <= 0) return;
        double pos = Math.Max(0, Math.Min(track - size, m - 2 - grabOff));
        val = maxVal * pos / (track - size);
        Invalidate();
        if (Scrolled != null) Scrolled(this, EventArgs.Empty);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        Rectangle t = Thumb();
        int m = Vertical ? e.Y : e.X;
        int start = Vertical ? t.Top : t.Left;
        int size = Vertical ? t.Height : t.Width;
        // Clicking on the thumb keeps the grab point; clicking elsewhere on the track centers the
        // thumb on the pointer and jumps there at once.
        if (m >= start && m <= start + size) grabOff = m - start;
        else grabOff = size / 2.0;
        drag = true; Capture = true;
        SetFromMouse(m);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        bool over = Thumb().Contains(e.Location);
        if (over != hover) { hover = over; Invalidate(); }
        if (drag) SetFromMouse(Vertical ? e.Y : e.X);
    }

    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); }

    protected override void OnMouseUp(MouseEventArgs e) { drag = false; Capture = false; Invalidate(); }
}
