/*
 * A horizontal slider for an integer between Min and Max, drawn as a track filled up to a round
 * handle. User input goes through Value, which clamps and raises ValueChanged only when the value
 * actually changes; SetSilently updates without the event. Each drag is bracketed by DragStart and
 * DragEnd, and a double-click resets to Default inside the same pair of events.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal class Slim : Control
{
    public event EventHandler ValueChanged, DragStart, DragEnd;
    public int Min = 0, Max = 100, Default = 100;
    private int val;
    private bool drag;
    public Slim() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); Height = 22; Cursor = Cursors.Hand; }
    public int Value
    {
        get { return val; }
        set
        {
            int v = Math.Max(Min, Math.Min(Max, value));
            if (v == val) return;
            val = v; Invalidate();
            if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
        }
    }
    public void SetSilently(int v) { val = Math.Max(Min, Math.Min(Max, v)); Invalidate(); }
    /// <summary>
    /// The handle center runs from x 8 to Width-8. Example: Width 216, Min 0, Max 100 and val 25
    /// give 8 + 200*0.25 = 58.
    /// </summary>
    private int HX() { return 8 + (int)((Width - 16) * (double)(val - Min) / Math.Max(1, Max - Min)); }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Parent != null ? Parent.BackColor : Th.Bg1);
        int cy = Height / 2, hx = HX();
        Color on = Enabled ? Th.Accent : Th.Bg3;
        using (SolidBrush b = new SolidBrush(Th.Bg3)) g.FillRectangle(b, 8, cy - 2, Width - 16, 4);
        using (SolidBrush b = new SolidBrush(on)) g.FillRectangle(b, 8, cy - 2, Math.Max(0, hx - 8), 4);
        using (SolidBrush b = new SolidBrush(Enabled ? Color.White : Th.Dim)) g.FillEllipse(b, hx - 7, cy - 7, 14, 14);
    }
    private void SetX(int x)
    {
        // Inverse of HX with rounding; Value clamps clicks beyond either end. Example: x 58 on
        // width 216 gives round(50/200*100) = 25.
        Value = Min + (int)Math.Round((x - 8) / (double)Math.Max(1, Width - 16) * (Max - Min));
    }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        drag = true; Capture = true; if (DragStart != null) DragStart(this, EventArgs.Empty); SetX(e.X);
    }
    protected override void OnMouseMove(MouseEventArgs e) { if (drag) SetX(e.X); }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        // Keeps DragEnd from firing twice when both the capture-change handler and the real
        // release arrive.
        if (!drag) return;
        drag = false; Capture = false; if (DragEnd != null) DragEnd(this, EventArgs.Empty);
    }
    // Capture lost mid-drag, e.g. to another window, ends the drag as a release does.
    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        if (drag && !Capture) OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
    }
    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        // A Default below Min turns off the double-click reset.
        if (Default < Min) return;
        if (DragStart != null) DragStart(this, EventArgs.Empty);
        Value = Default;
        if (DragEnd != null) DragEnd(this, EventArgs.Empty);
    }
}
