/*
 * Lets the user pick a color by hue, saturation and value. The color is held as HSV fields;
 * SetColor converts RGB in and FromHsv converts back out. The left square shows saturation across
 * and value down for the current hue, cached as a bitmap by BuildSq; the right bar is a painted
 * hue gradient. Mouse down chooses which area a drag edits, and Pick updates the fields, repaints
 * and raises ColorChanged on every move until release.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// --------------------------------------------------------------------------
// Custom HSV color picker: saturation/value square + hue bar.
// --------------------------------------------------------------------------
internal class HsvPicker : Control
{
    private float h, sat, val = 1f;   // h in [0,360), sat/val in [0,1]
    public event EventHandler ColorChanged;

    public HsvPicker()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Cursor = Cursors.Cross;
        // Assigning through the Color property runs SetColor, so the starting hue, saturation and
        // value all come from this RGB value.
        Color = Color.FromArgb(230, 40, 40);
    }

    public Color Color
    {
        get { return FromHsv(h, sat, val); }
        set { SetColor(value); }
    }

    public void SetColor(Color c)
    {
        float r = c.R / 255f, g = c.G / 255f, b = c.B / 255f;
        float mx = Math.Max(r, Math.Max(g, b)), mn = Math.Min(r, Math.Min(g, b));
        float d = mx - mn;
        val = mx;
        sat = mx <= 0 ? 0 : d / mx;
        // For grays, where max equals min, hue is undefined, so the previous hue is kept and only
        // saturation and value change. Example: white gives val 1, sat 0, h unchanged.
        if (d > 0.0001f)
        {
            // In the red-max case the modulo and the later +360 bring negative results into range.
            // Example: RGB (255, 0, 128) has d 1, (0 - 0.502) % 6 = -0.502, times 60 is -30.1,
            // plus 360 is 329.9.
            if (mx == r) h = ((g - b) / d) % 6;
            else if (mx == g) h = (b - r) / d + 2;
            else h = (r - g) / d + 4;
            h *= 60;
            if (h < 0) h += 360;
        }
        Invalidate();
    }

    private static Color FromHsv(float h, float s, float v)
    {
        float c = v * s, x = c * (1 - Math.Abs((h / 60f) % 2 - 1)), m = v - c;
        float r = 0, g = 0, b = 0;
        // The sextant index picks which two channels receive the chroma c and the intermediate x;
        // m then lifts all three to the value. Example: h 90, s 1, v 1 is sextant 1 with c 1 and x
        // 0.5, giving RGB (128, 255, 0).
        switch ((int)(h / 60f) % 6)
        {
            case 0: r = c; g = x; break;
            case 1: r = x; g = c; break;
            case 2: g = c; b = x; break;
            case 3: g = x; b = c; break;
            case 4: r = x; b = c; break;
            default: r = c; b = x; break;
        }
        return Color.FromArgb(255, (int)Math.Round((r + m) * 255), (int)Math.Round((g + m) * 255), (int)Math.Round((b + m) * 255));
    }

    /// <summary>
    /// The square takes the width minus 34 px, at least 10, and the bar sits 24 px from the right
    /// edge, leaving a gap where the hue marker overhangs.
    /// </summary>
    private Rectangle SqRect { get { return new Rectangle(0, 0, Math.Max(10, Width - 34), Height - 1); } }
    private Rectangle BarRect { get { return new Rectangle(Width - 24, 0, 22, Height - 1); } }

    private Bitmap sq;
    private float sqHue = -1;
    private void BuildSq()
    {
        Rectangle r = SqRect;
        // The bitmap is reused while its size and hue match, so saturation and value drags do not
        // rebuild it.
        if (sq != null && sq.Width == r.Width && sq.Height == r.Height && sqHue == h) return;
        if (sq != null) sq.Dispose();
        sq = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppArgb);
        sqHue = h;
        // compute via locked bits
        var data = sq.LockBits(new Rectangle(0, 0, r.Width, r.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        int[] px = new int[r.Width * r.Height];
        Color hueCol = FromHsv(h, 1f, 1f);
        for (int y = 0; y < r.Height; y++)
        {
            // Rows go from value 1 at the top to 0 at the bottom; Max(1, ...) avoids a division by
            // zero for a one-pixel dimension.
            float v = 1f - (float)y / Math.Max(1, r.Height - 1);
            for (int x = 0; x < r.Width; x++)
            {
                float s = (float)x / Math.Max(1, r.Width - 1);
                // blend white->hue horizontally then scale by value
                float iw = 1 - s;
                int rr = (int)((iw + s * hueCol.R / 255f) * v * 255);
                int gg = (int)((iw + s * hueCol.G / 255f) * v * 255);
                int bb = (int)((iw + s * hueCol.B / 255f) * v * 255);
                // Pixels are packed as opaque ARGB ints matching the 32bpp layout and copied into
                // the locked bits in one block.
                px[y * r.Width + x] = unchecked((int)0xFF000000) | (rr << 16) | (gg << 8) | bb;
            }
        }
        Marshal.Copy(px, 0, data.Scan0, px.Length);
        sq.UnlockBits(data);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        BuildSq();
        Rectangle sqR = SqRect, barR = BarRect;
        g.DrawImageUnscaled(sq, sqR.X, sqR.Y);
        // hue bar
        using (var b = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new Rectangle(barR.X, barR.Y, barR.Width, barR.Height + 1),
                    Color.Red, Color.Red, 90f))
        {
            System.Drawing.Drawing2D.ColorBlend cb = new System.Drawing.Drawing2D.ColorBlend(7);
            cb.Positions = new[] { 0f, 1f / 6, 2f / 6, 3f / 6, 4f / 6, 5f / 6, 1f };
            cb.Colors = new[] { Color.FromArgb(255, 0, 0), Color.FromArgb(255, 255, 0), Color.FromArgb(0, 255, 0),
                                Color.FromArgb(0, 255, 255), Color.FromArgb(0, 0, 255), Color.FromArgb(255, 0, 255), Color.FromArgb(255, 0, 0) };
            b.InterpolationColors = cb;
            g.FillRectangle(b, barR);
        }
        // indicators
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        float cx = sqR.X + sat * (sqR.Width - 1);
        float cy = sqR.Y + (1 - val) * (sqR.Height - 1);
        g.DrawEllipse(Pens.Black, cx - 6, cy - 6, 12, 12);
        g.DrawEllipse(Pens.White, cx - 5, cy - 5, 10, 10);
        float yy = barR.Y + (h / 360f) * barR.Height;
        PointF[] tri = { new PointF(barR.X - 1, yy - 5), new PointF(barR.X - 1, yy + 5), new PointF(barR.X + 6, yy) };
        g.FillPolygon(Brushes.White, tri);
        g.DrawPolygon(Pens.Black, tri);
    }

    private int drag; // 0 none, 1 sq, 2 bar
    private void Pick(Point m)
    {
        Rectangle sqR = SqRect, barR = BarRect;
        if (drag == 1)
        {
            sat = Math.Max(0, Math.Min(1, (m.X - sqR.X) / (float)Math.Max(1, sqR.Width - 1)));
            val = 1f - Math.Max(0, Math.Min(1, (m.Y - sqR.Y) / (float)Math.Max(1, sqR.Height - 1)));
        }
        else if (drag == 2)
        {
            // Hue is capped at 359.9 so it stays below 360.
            h = Math.Max(0, Math.Min(359.9f, (m.Y - barR.Y) / (float)Math.Max(1, barR.Height) * 360f));
        }
        Invalidate();
        if (ColorChanged != null) ColorChanged(this, EventArgs.Empty);
    }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        // Clicks on the bar or within 28 px of the right edge, gap included, edit hue; all others
        // edit the square, and drag stays fixed so later moves keep editing that area even outside
        // it.
        drag = BarRect.Contains(e.Location) || e.X >= Width - 28 ? 2 : 1;
        Capture = true;
        Pick(e.Location);
    }
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (drag != 0) Pick(e.Location); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); drag = 0; Capture = false; }
}
