/*
 * Draws a black-to-white strip with triangle handles for levels editing and lets the user drag
 * them. In input mode a histogram sits above the strip and a gray midtone handle lies between
 * black and white. Output mode shows only the strip with two handles. Dragging updates Lo, Hi or
 * Gamma, repaints and raises Changed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>Striscia con i cursori di Livelli: tre triangoli sull'asse degli ingressi
/// (nero, grigio medio, bianco), o due (nero, bianco) sulla striscia in uscita.</summary>
class LevelsBar : Control {
    public bool Output;
    /// <summary>
    /// Read at indices 0..255, so it needs at least 256 entries.
    /// </summary>
    public int[] Hist;
    /// <summary>
    /// DragTo keeps Lo at least one below Hi. Values assigned from outside are not checked.
    /// </summary>
    public int Lo = 0, Hi = 255;
    public double Gamma = 1;
    public event EventHandler Changed;
    /// <summary>
    /// Which handle is being dragged: -1 none, 0 black, 1 gray, 2 white.
    /// </summary>
    private int drag = -1;

    public LevelsBar() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Th.Bg1; Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Leaves an 8 px margin on each side. With Width 271 the span is 255 px, so value v lands at x
    /// = 8 + v.
    /// </summary>
    private int XOf(double v) { return 8 + (int)Math.Round(v * (Width - 16) / 255.0); }
    /// <summary>
    /// The inverse of XOf, clamped to 0..255. Max(1, ...) avoids dividing by zero on very narrow
    /// controls.
    /// </summary>
    private double VOf(int x) { return Math.Max(0, Math.Min(255, (x - 8) * 255.0 / Math.Max(1, Width - 16))); }
    /// <summary>
    /// Places the gray handle at Lo + (Hi − Lo)·0.5^Gamma. For example, Lo 0, Hi 255 and Gamma 2
    /// give 63.75.
    /// </summary>
    private double MidVal() { return Lo + (Hi - Lo) * Math.Pow(0.5, Gamma); }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        int barY = Output ? 2 : (Height - 26), barH = 14;
        if (!Output) {
            // istogramma sopra la striscia
            Rectangle chart = new Rectangle(8, 0, Width - 16, barY - 4);
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(60, 62, 68))) g.FillRectangle(bg, chart);
            if (Hist != null) {
                int max = 1;
                for (int i = 1; i < 255; i++) if (Hist[i] > max) max = Hist[i];
                if (max < 2) max = Math.Max(1, System.Linq.Enumerable.Max(Hist));
                using (SolidBrush bar = new SolidBrush(Color.FromArgb(215, 215, 215))) {
                    for (int x = 0; x < chart.Width; x++) {
                        // Maps each pixel column to a bin, for example two columns per bin on a
                        // 512 px chart. Bars taller than the chart are clipped.
                        int v = (int)(x * 256L / Math.Max(1, chart.Width));
                        int h = (int)Math.Min(chart.Height, (long)Hist[Math.Min(255, v)] * chart.Height / max);
                        if (h > 0) g.FillRectangle(bar, chart.X + x, chart.Bottom - h, 1, h);
                    }
                }
            }
        }
        using (LinearGradientBrush lg = new LinearGradientBrush(new Rectangle(8, barY, Width - 16, barH), Color.Black, Color.White, 0f))
            g.FillRectangle(lg, 8, barY, Width - 16, barH);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Tri(g, XOf(Lo), barY + barH, Color.Black);
        if (!Output) Tri(g, XOf(MidVal()), barY + barH, Color.Gray);
        Tri(g, XOf(Hi), barY + barH, Color.White);
    }

    private void Tri(Graphics g, int x, int y, Color fill) {
        PointF[] pts = { new PointF(x, y + 1), new PointF(x - 6, y + 11), new PointF(x + 6, y + 11) };
        using (SolidBrush b = new SolidBrush(fill)) g.FillPolygon(b, pts);
        using (Pen p = new Pen(Color.FromArgb(170, 170, 175))) g.DrawPolygon(p, pts);
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        if (e.Button != MouseButtons.Left) return;
        // il cursore piú vicino al punto cliccato
        int[] pos = { XOf(Lo), Output ? int.MinValue : XOf(MidVal()), XOf(Hi) };
        // Only handles closer than 14 px can be picked. On a tie the gray handle loses to black or
        // white.
        int best = -1, bd = 14;
        for (int i = 0; i < 3; i++) {
            if (Output && i == 1) continue;
            int d = Math.Abs(e.X - pos[i]);
            if (d < bd || (d == bd && best == 1)) { bd = d; best = i; }
        }
        // A click far from every handle grabs whichever of black or white is nearer and moves it
        // to the click.
        if (best < 0) best = Math.Abs(e.X - pos[0]) < Math.Abs(e.X - pos[2]) ? 0 : 2;
        // Capture keeps mouse moves arriving while dragging outside the control.
        drag = best; Capture = true; DragTo(e.X);
    }
    protected override void OnMouseMove(MouseEventArgs e) { if (drag >= 0) DragTo(e.X); }
    protected override void OnMouseUp(MouseEventArgs e) { drag = -1; Capture = false; }

    private void DragTo(int x) {
        double v = VOf(x);
        if (drag == 0) Lo = (int)Math.Round(Math.Min(v, Hi - 1));
        else if (drag == 2) Hi = (int)Math.Round(Math.Max(v, Lo + 1));
        else if (drag == 1) {
            double f = (v - Lo) / Math.Max(1, Hi - Lo);
            // il cursore grigio deve stare nella parte centrale
            f = Math.Max(0.01, Math.Min(0.99, f));
            // f is clamped so the logarithm stays finite, then inverted from MidVal. For example,
            // f 0.25 gives Gamma 2, limited to 0.1..9.99.
            Gamma = Math.Max(0.1, Math.Min(9.99, Math.Log(f) / Math.Log(0.5)));
        }
        Invalidate();
        if (Changed != null) Changed(this, EventArgs.Empty);
    }
}
