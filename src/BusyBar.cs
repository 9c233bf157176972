/*
 * Paints a flat bar whose filled width follows a fraction clamped to 0..1, using double-buffered
 * user painting so each change repaints without flicker.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

// A thin progress bar: Value is the fraction done, 0..1.
internal class BusyBar : Control
{
    private double val;
    public BusyBar() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
    public double Value
    {
        get { return val; }
        // Out-of-range input is clamped, not rejected: 1.7 stores 1 and -0.2 stores 0. Invalidate
        // then queues a repaint.
        set { val = Math.Max(0, Math.Min(1, value)); Invalidate(); }
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        using (SolidBrush b = new SolidBrush(Th.Bg3)) g.FillRectangle(b, 0, 0, Width, Height);
        using (SolidBrush b = new SolidBrush(Th.Accent)) g.FillRectangle(b, 0, 0, (int)Math.Round(Width * val), Height);
        using (Pen p = new Pen(Th.Line)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
    }
}
