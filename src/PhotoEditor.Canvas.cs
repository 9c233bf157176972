/*
 * Paints the editing canvas and routes its mouse input. CvPaint draws the composite bitmap scaled
 * by zoom z at offset ox/oy over a checkerboard, then the selection outline and the tool overlays.
 * The down, move and up handlers each test the same state flags (panningView, adjusting, wDrag,
 * pDrag, lkMode, selMode, stroking) in a fixed order. The flag set on mouse down therefore decides
 * which branch later moves and the release take. A brush stroke starts in StrokeDown, which
 * snapshots the layer pixels or mask and allocates a coverage buffer. Stamp then lays dabs along
 * each mouse segment, and FlushStroke recomposes the region marked in evDirty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;

// PhotoEditor: canvas painting, canvas mouse, brush strokes.
partial class PhotoEditor
{
    // ---------------- canvas ----------------
    void CvPaint(object s, PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(cv.BackColor);
        if (doc == null) { DrawEmpty(g); return; }
        UpdateScrollbars();
        UpdateDeselectUi();

        Rectangle vis = cv.ClientRectangle;
        // Image size on screen: for example an 800x600 document at z = 0.5 gives ix = 400 and iy =
        // 300.
        float ix = doc.W * z, iy = doc.H * z;
        RectangleF imgR = new RectangleF(ox, oy, ix, iy);

        // The shadow is offset by 3 px and drawn first, so the image covers it except along the
        // right and bottom edges.
        using (SolidBrush sh = new SolidBrush(Color.FromArgb(70, 0, 0, 0)))
            g.FillRectangle(sh, ox + 3, oy + 3, ix, iy);

        // Ceiling rounds the image rectangle outward, and the intersection keeps only the part
        // inside the client area; nothing more is drawn when it is empty.
        Rectangle onScr = Rectangle.Intersect(Rectangle.Ceiling(imgR), vis);
        if (onScr.Width > 0 && onScr.Height > 0)
        {
            // The 16x16 checker tile, with two darker 8x8 squares, is built on the first paint
            // that needs it and then reused through the cached TextureBrush.
            if (checkBrush == null)
            {
                checkTile = new Bitmap(16, 16);
                using (Graphics cg = Graphics.FromImage(checkTile))
                {
                    cg.Clear(Color.FromArgb(235, 235, 235));
                    using (SolidBrush dark = new SolidBrush(Color.FromArgb(200, 200, 200))) { cg.FillRectangle(dark, 0, 0, 8, 8); cg.FillRectangle(dark, 8, 8, 8, 8); }
                }
                checkBrush = new TextureBrush(checkTile);
            }
            g.FillRectangle(checkBrush, onScr);
            // image pixels visible
            int px0 = Math.Max(0, (int)Math.Floor((onScr.Left - ox) / z)), py0 = Math.Max(0, (int)Math.Floor((onScr.Top - oy) / z));
            int px1 = Math.Min(doc.W, (int)Math.Ceiling((onScr.Right - ox) / z)), py1 = Math.Min(doc.H, (int)Math.Ceiling((onScr.Bottom - oy) / z));
            if (px1 > px0 && py1 > py0)
            {
                // Nearest neighbour at 2x or more keeps pixels as sharp blocks; high-quality
                // bilinear is used when shrinking, and plain bilinear between 1x and 2x.
                g.InterpolationMode = (z >= 2f) ? InterpolationMode.NearestNeighbor : ((z < 1f) ? InterpolationMode.HighQualityBilinear : InterpolationMode.Bilinear);
                // Half offset aligns source pixel centres with screen pixels; it is reset
                // afterwards so the border and overlays use default placement.
                g.PixelOffsetMode = PixelOffsetMode.Half;
                // Only the visible pixel range is scaled into place, so a large zoomed image costs
                // no more than what is on screen.
                RectangleF dst = new RectangleF(ox + px0 * z, oy + py0 * z, (px1 - px0) * z, (py1 - py0) * z);
                // TileFlipXY makes interpolation at the sub-rectangle edges sample mirrored pixels
                // instead of blending in transparent ones.
                using (ImageAttributes ia = new ImageAttributes()) { ia.SetWrapMode(WrapMode.TileFlipXY); g.DrawImage(doc.CompBmp, Rectangle.Round(dst), px0, py0, px1 - px0, py1 - py0, GraphicsUnit.Pixel, ia); }
                g.PixelOffsetMode = PixelOffsetMode.Default;
            }
        }
        using (Pen bp = new Pen(Color.FromArgb(90, 90, 100))) g.DrawRectangle(bp, ox - 1, oy - 1, ix + 1, iy + 1);

        // The selection outline is drawn without anti-aliasing and only when no floating selection
        // is active; overlays after it are anti-aliased.
        g.SmoothingMode = SmoothingMode.None;
        if (!fActive && doc.Ants != null) DrawAnts(g);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        DrawToolOverlay(g);
    }
    void DrawEmpty(Graphics g)
    {
        string t = "Trascina qui un'immagine\r\noppure usa File > Nuovo / Apri";
        using (var f = new Font("Segoe UI", 13)) TextRenderer.DrawText(g, t, f, cv.ClientRectangle, Th.Dim, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
    void DrawAnts(Graphics g)
    {
        // Each entry is one segment, stored as x0, y0, x1, y1 in image coordinates.
        List<float[]> a = doc.Ants;
        int n = a.Count;
        if (n == 0) return;
        using (Pen black = new Pen(Color.Black, 1f))
        using (Pen white = new Pen(Color.White, 1f) { DashStyle = DashStyle.Dash, DashPattern = new float[] { 4, 4 } })
        {
            for (int i = 0; i < n; i++)
            {
                float[] s = a[i];
                float sx = ox + s[0] * z, sy = oy + s[1] * z, ex = ox + s[2] * z, ey = oy + s[3] * z;
                // Segments lying wholly outside the canvas are skipped.
                if (Math.Max(sx, ex) < 0 || Math.Min(sx, ex) > cv.Width || Math.Max(sy, ey) < 0 || Math.Min(sy, ey) > cv.Height) continue;
                g.DrawLine(black, sx, sy, ex, ey);
                // The white dashed pass goes over the solid black line; with 6000 or more segments
                // only the black pass runs.
                if (n < 6000) g.DrawLine(white, sx, sy, ex, ey);
            }
        }
    }

    // ---------------- quad / transform tool ----------------
    PointF[] ScrQuad(PointF[] q) { PointF[] r = new PointF[q.Length]; for (int i = 0; i < q.Length; i++) r[i] = ImgToScr(q[i]); return r; }

    // ----- overlay -----
    void DrawToolOverlay(Graphics g)
    {
        // Overlays are painted in this order, so later ones sit on top of earlier ones.
        if (tool == (int)Tools.Move && CurLinked && !fActive) DrawLinkedOverlay(g);
        if (wOn) DrawWarp(g);
        if (doc != null && doc.Paths.Count > 0) DrawPaths(g);
        if (fActive && !wOn)
        {
            PointF[] q = ScrQuad(fQuad);
            using (Pen p = new Pen(Color.Black, 3f)) g.DrawPolygon(p, q);
            using (Pen p = new Pen(Color.White, 1.5f) { DashStyle = DashStyle.Dash }) g.DrawPolygon(p, q);
            // Corner handles are filled with Th.Sel while Ctrl is held or selMode is 4, and white
            // otherwise.
            using (SolidBrush br = new SolidBrush((Control.ModifierKeys & Keys.Control) != 0 || selMode == 4 ? Th.Sel : Color.White))
                for (int i = 0; i < 4; i++) { g.FillRectangle(br, q[i].X - 5, q[i].Y - 5, 10, 10); g.DrawRectangle(Pens.Black, q[i].X - 5, q[i].Y - 5, 10, 10); }
        }
        if (selMode == 5)
        {
            // The rectangle from selA to selB goes through ScrQuad, so it follows pan and zoom.
            PointF[] q = ScrQuad(new PointF[] { selA, new PointF(selB.X, selA.Y), selB, new PointF(selA.X, selB.Y) });
            using (Pen p = new Pen(Color.Black, 3f)) g.DrawPolygon(p, q);
            using (Pen p = new Pen(Color.White, 1.5f) { DashStyle = DashStyle.Dash }) g.DrawPolygon(p, q);
        }
        if (pPoly.Count > 0)
        {
            List<PointF> pts = ScrQuad(pPoly.ToArray()).ToList();
            // Unless a freehand drag is under way, a rubber-band segment to the current mouse
            // position is added; the square marks the first point.
            if (!polyDragged) pts.Add(new PointF(mouse.X, mouse.Y));
            if (pts.Count >= 2)
            {
                using (Pen p = new Pen(Color.Black, 3f)) g.DrawLines(p, pts.ToArray());
                using (Pen p = new Pen(Color.White, 1.5f) { DashStyle = DashStyle.Dash }) g.DrawLines(p, pts.ToArray());
            }
            PointF s = pts[0];
            g.FillRectangle(Brushes.White, s.X - 4, s.Y - 4, 8, 8); g.DrawRectangle(Pens.Black, s.X - 4, s.Y - 4, 8, 8);
        }
        // clone source crosshair
        if (tool == (int)Tools.Clone && cloneSet && (mouseIn || stroking))
        {
            PointF m = ImgPt(mouse);
            // Once an offset exists or a stroke is running, the crosshair follows the mouse plus
            // (cloneDx, cloneDy). Example: source (100,50), stroke started at (300,200), offset
            // (-200,-150); a mouse at (310,210) shows the crosshair at (110,60).
            PointF src = (cloneOffsetSet || stroking) ? ImgToScr(new PointF(m.X + cloneDx, m.Y + cloneDy)) : ImgToScr(cloneSrc);
            // bSize is a diameter in image pixels, so the screen radius is half of it times z.
            float r = bSize / 2f * z;
            using (Pen p = new Pen(Color.Black, 3f)) { g.DrawEllipse(p, src.X - r, src.Y - r, r * 2, r * 2); g.DrawLine(p, src.X - 8, src.Y, src.X + 8, src.Y); g.DrawLine(p, src.X, src.Y - 8, src.X, src.Y + 8); }
            using (Pen p = new Pen(Color.White, 1.3f)) { g.DrawEllipse(p, src.X - r, src.Y - r, r * 2, r * 2); g.DrawLine(p, src.X - 8, src.Y, src.X + 8, src.Y); g.DrawLine(p, src.X, src.Y - 8, src.X, src.Y + 8); }
        }
        // The brush circle is hidden while panning or while Space (key 32) is held. While
        // adjusting, it stays at adjAnchor, where the right-drag began, so it does not move as the
        // size changes.
        if ((tool == (int)Tools.Brush || tool == (int)Tools.Eraser || tool == (int)Tools.Clone || tool == THist) && (mouseIn || adjusting) && !panningView && !Native.KeyDown(32))
        {
            Point c = adjusting ? adjAnchor : mouse;
            float r = bSize / 2f * z;
            using (Pen p = new Pen(Color.Black, 3f)) g.DrawEllipse(p, c.X - r, c.Y - r, r * 2, r * 2);
            using (Pen p = new Pen(Color.White, 1.3f)) g.DrawEllipse(p, c.X - r, c.Y - r, r * 2, r * 2);
            // The dotted inner ring at r * bHard marks where Falloff starts to fade; it is skipped
            // near full hardness and for circles of 4 px radius or less.
            if (bHard < 0.98f && r > 4)
            {
                float ir = r * bHard;
                using (Pen p = new Pen(Color.FromArgb(200, 255, 255, 255), 1f) { DashStyle = DashStyle.Dot }) g.DrawEllipse(p, c.X - ir, c.Y - ir, ir * 2, ir * 2);
            }
            g.FillRectangle(Brushes.Black, c.X - 2, c.Y - 2, 4, 4);
            g.FillRectangle(Brushes.White, c.X - 1, c.Y - 1, 2, 2);
            if (adjusting)
            {
                // Hardness is shown as a rounded percentage, for example 0.456 becomes 46%.
                string label = "Dimensione " + (int)Math.Round(bSize) + " px   Durezza " + (int)Math.Round(bHard * 100) + "%";
                SizeF ls = g.MeasureString(label, Th.F9B);
                float lx = c.X - ls.Width / 2f, ly = c.Y + r + 10;
                g.FillRectangle(Brushes.Black, lx - 5, ly - 2, ls.Width + 10, ls.Height + 4);
                g.DrawString(label, Th.F9B, Brushes.White, lx, ly);
            }
        }
        else if ((tool == (int)Tools.Pipette && mouseIn) || (DropperKey() && mouseIn))
        {
            Color c;
            // Nothing is drawn when the pixel is off the image or fully transparent.
            if (!ColorAtScr(mouse, out c)) return;
            // two-tone swatch: current colour on the left, picked colour on the right
            Rectangle sw = new Rectangle(mouse.X + 14, mouse.Y + 14, 26, 26);
            // GDI+ angles run clockwise from +X, so a 180° sweep from 90 fills the left half and
            // one from 270 fills the right half.
            using (SolidBrush br = new SolidBrush(CurColor())) g.FillPie(br, sw, 90, 180);
            using (SolidBrush br = new SolidBrush(c)) g.FillPie(br, sw, 270, 180);
            g.DrawEllipse(Pens.Black, sw);
            // A white ring just inside the black one keeps the swatch visible on any background.
            sw.Inflate(-1, -1);
            g.DrawEllipse(Pens.White, sw);
        }
    }
    bool DropperKey()
    {
        if (tool == (int)Tools.Clone || tool == THist || tool == TWarp) return false;   // these tools use Ctrl/Alt for themselves
        // Ctrl (17) turns brush, eraser and fill into a dropper. Alt (18) does so for every tool
        // except move, select, lasso and magic wand, and except the three excluded above.
        return ((tool == (int)Tools.Brush || tool == (int)Tools.Eraser || tool == (int)Tools.Fill) && Native.KeyDown(17)) ||
               (tool != (int)Tools.Move && Native.KeyDown(18) && tool != (int)Tools.Select && tool != (int)Tools.Lasso && tool != (int)Tools.MagicWand);
    }

    PointF ImgPt(Point m) { return ScrToImg(new PointF(m.X, m.Y)); }
    /// <summary>
    /// Bounds are half-open: x = W or y = H is outside.
    /// </summary>
    bool InImg(PointF p) { return doc != null && p.X >= 0 && p.Y >= 0 && p.X < doc.W && p.Y < doc.H; }

    // ================= canvas mouse =================
    void CvMouseDown(object s, MouseEventArgs e)
    {
        // The canvas takes focus even when there is no document.
        cv.Focus();
        if (doc == null) return;
        mouse = e.Location;
        // Panning stores the starting offset, so each move sets an absolute offset from the start
        // instead of adding up deltas.
        if (e.Button == MouseButtons.Middle || (e.Button == MouseButtons.Left && Native.KeyDown(32)))
        { panningView = true; panStart = e.Location; panOx = ox; panOy = oy; cv.Capture = true; cv.Cursor = Cursors.Hand; return; }
        PointF p = ImgPt(e.Location);
        // Warp and path tools take the event before right-button handling.
        if (tool == TWarp) { WarpDown(p, e); return; }
        if ((tool == TPen || tool == TNode) && e.Button == MouseButtons.Left && !Native.KeyDown(32)) { PathDown(p, e); return; }
        if (e.Button == MouseButtons.Right)
        {
            // A right-drag adjusts size and hardness only for the painting tools; for other tools
            // the right button is ignored.
            if (tool == (int)Tools.Brush || tool == (int)Tools.Eraser || tool == (int)Tools.Clone || tool == THist)
            {
                adjusting = true; adjStart = e.Location; adjAnchor = e.Location;
                adjSize0 = bSize; adjHard0 = bHard; cv.Capture = true; cv.Cursor = BlankCursor(); cv.Invalidate();
            }
            return;
        }
        if (e.Button != MouseButtons.Left) return;
        // While a float exists, a left click with any tool other than Move goes to the float.
        if (fActive && tool != (int)Tools.Move)
        {
            SelDownFloat(p, e); return;
        }
        // Ctrl or Alt with Clone sets the source; DropperKey returns false for Clone, so this test
        // does not clash with it.
        if (tool == (int)Tools.Clone && (Native.KeyDown(17) || Native.KeyDown(18))) { SetCloneSource(p); return; }
        if (DropperKey() || tool == (int)Tools.Pipette) { PickColor(e.Location); return; }
        switch (tool)
        {
            case (int)Tools.Move: MoveDown(p, e); break;
            case (int)Tools.Select: RectDown(p, e); break;
            case (int)Tools.Lasso: PolyDown(p, e); break;
            case (int)Tools.MagicWand: WandDown(p, e); break;
            case (int)Tools.Brush: case (int)Tools.Eraser: case THist: case (int)Tools.Clone: StrokeDown(p); break;
            case (int)Tools.Fill: FillDown(p); break;
            case (int)Tools.Text: TextDown(p); break;
        }
    }
    void CvMouseMove(object s, MouseEventArgs e)
    {
        if (doc == null) return;
        mouse = e.Location; mouseIn = true;
        PointF p = ImgPt(e.Location);
        UpdateStatus(p);
        // The new offset is the start offset plus the mouse travel, then clamped.
        if (panningView) { ox = panOx + e.X - panStart.X; oy = panOy + e.Y - panStart.Y; ClampView(); cv.Invalidate(); return; }
        if (adjusting)
        {
            int dx = e.X - adjStart.X, dy = e.Y - adjStart.Y;
            // Horizontal travel changes the diameter by 2/z image pixels per screen pixel, clamped
            // to 1..2000; for example 10 px right at z = 0.5 adds 40. Dragging up raises hardness
            // by 1 per 150 px, clamped to 0..1.
            bSize = Math.Max(1, Math.Min(2000, adjSize0 + 2 * dx / z));
            bHard = Math.Max(0, Math.Min(1, adjHard0 - dy / 150f));
            SyncBrushUi(); cv.Invalidate(); return;
        }
        // Active drags are checked in a fixed order and the first one found takes the move.
        if (wDrag != 0) { WarpMove(p, e); return; }
        if (pDrag != 0) { PathMove(p, e); return; }
        if (lkMode != 0) { LinkedMove(p, e); return; }
        if (selMode >= 1 && selMode <= 5) { SelMove(p, e); return; }
        // With no drag active, the canvas repaints only for tools whose overlay follows the mouse.
        if (stroking) { StrokeMove(p); }
        else if (pPoly.Count > 0 && (e.Button & MouseButtons.Left) != 0 && tool == (int)Tools.Lasso) PolyDrag(e);
        else if (Native.KeyDown(32)) { cv.Cursor = Cursors.Hand; }
        else { cv.Cursor = HoverCursor(e); if (tool == TPen && PenOpen) cv.Invalidate(); if (tool == (int)Tools.Brush || tool == (int)Tools.Eraser || tool == (int)Tools.Clone || tool == THist || tool == (int)Tools.Pipette || DropperKey() || pPoly.Count > 0) cv.Invalidate(); }
    }
    void CvMouseUp(object s, MouseEventArgs e)
    {
        if (doc == null) return;
        if (panningView) { panningView = false; cv.Capture = false; cv.Cursor = Cursors.Default; return; }
        // Size is saved as an integer and hardness as a whole percentage.
        if (adjusting) { adjusting = false; cv.Capture = false; Cfg.Set("BrushSize", (int)bSize); Cfg.Set("BrushHard", (int)(bHard * 100f)); cv.Invalidate(); return; }
        if (wDrag != 0) { WarpUp(ImgPt(e.Location), e); return; }
        if (pDrag != 0) { PathUp(); return; }
        if (lkMode != 0) { LinkedUp(); return; }
        if (selMode != 0) { SelUp(ImgPt(e.Location), e); return; }
        if (stroking) StrokeEnd();
        else if (tool == (int)Tools.Lasso && polyDragged) { polyDragged = false; if (pPoly.Count >= 3) FinishPoly(); cv.Invalidate(); }
    }
    void CvMouseWheel(object s, MouseEventArgs e)
    {
        if (doc == null) return;
        // Each wheel event zooms by 1.2 around the cursor, and the opposite direction divides by
        // 1.2, so in then out returns to the same zoom; a zero delta zooms out.
        ZoomAt(new PointF(e.X, e.Y), e.Delta > 0 ? 1.2f : 1 / 1.2f);
    }

    /// <summary>
    /// The empty 32x32 cursor is built once and cached; it hides the pointer so the painted brush
    /// circle takes its place.
    /// </summary>
    Cursor BlankCursor() { if (blankCur == null) { using (Bitmap b = new Bitmap(32, 32)) blankCur = new Cursor(b.GetHicon()); } return blankCur; }
    Cursor HoverCursor(MouseEventArgs e)
    {
        if (tool == TWarp) return WarpCursor(e);
        if (tool == TPen || tool == TNode) return PathHover(e);
        if (tool == (int)Tools.Move && CurLinked && !fActive) return LinkedHover(e);
        if (fActive)
        {
            PointF[] q = ScrQuad(fQuad);
            PointF m = new PointF(e.X, e.Y);
            double best = double.MaxValue;
            for (int i = 0; i < 4; i++)
            {
                // A corner within 9 px on both axes gets a resize cursor, or Cross while Ctrl is
                // held; this check comes before the inside and RotZone tests.
                if (Math.Abs(q[i].X - m.X) <= 9 && Math.Abs(q[i].Y - m.Y) <= 9) return (Control.ModifierKeys & Keys.Control) == 0 ? CornerCursor(q, i) : Cursors.Cross;
                best = Math.Min(best, Dist(m, q[i]));
            }
            if (InQuad(m, q)) return Cursors.SizeAll;
            if (best <= RotZone) return Cursors.Hand;
        }
        if (tool == (int)Tools.Brush || tool == (int)Tools.Eraser || tool == THist) return DropperKey() ? Cursors.Cross : BlankCursor();
        if (tool == (int)Tools.Clone) return (Native.KeyDown(17) || Native.KeyDown(18)) ? Cursors.Cross : BlankCursor();
        if (tool == (int)Tools.Move) return Cursors.SizeAll;
        if (tool == (int)Tools.Text) return Cursors.IBeam;
        return Cursors.Cross;
    }
    static Cursor CornerCursor(PointF[] sq, int i)
    {
        // direction from the quad centre makes the mapping rotation-independent
        float cx = (sq[0].X + sq[1].X + sq[2].X + sq[3].X) / 4, cy = (sq[0].Y + sq[1].Y + sq[2].Y + sq[3].Y) / 4;
        float dx = sq[i].X - cx, dy = sq[i].Y - cy;
        // Screen y grows downward, so dx * dy > 0 means top-left or bottom-right of the centre.
        // Example: centre (50,50), corner (10,10), product 1600 > 0, giving NWSE.
        return dx * dy > 0 ? Cursors.SizeNWSE : Cursors.SizeNESW;
    }
    static double Dist(PointF a, PointF b) { return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y)); }
    static PointF Centroid(PointF[] q) { return new PointF(q.Average(p => p.X), q.Average(p => p.Y)); }
    static bool InQuad(PointF p, PointF[] q)
    {
        // Each edge's cross product tells which side of it p lies on. The point counts as inside,
        // or on an edge, when no two nonzero signs differ, which holds for convex quads of either
        // winding.
        int pos = 0, neg = 0;
        for (int i = 0; i < q.Length; i++)
        {
            PointF a = q[i], b = q[(i + 1) % q.Length];
            double c = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
            if (c > 0) pos++; else if (c < 0) neg++;
        }
        return pos == 0 || neg == 0;
    }

    // ================= colour pick / clone source =================
    bool ColorAtScr(Point m, out Color c)
    {
        // Black is assigned first so the out value is set on every return path.
        c = Color.Black;
        if (doc == null) return false;
        PointF p = ImgPt(m);
        int x = (int)Math.Floor(p.X), y = (int)Math.Floor(p.Y);
        if (x < 0 || y < 0 || x >= doc.W || y >= doc.H) return false;
        // Comp holds packed ARGB ints in rows, at index y * W + x.
        int v = doc.Comp[y * doc.W + x];
        // Fully transparent pixels give no colour; otherwise alpha is dropped and the RGB is
        // returned as opaque.
        if (((v >> 24) & 255) == 0) return false;
        c = Color.FromArgb(255, (v >> 16) & 255, (v >> 8) & 255, v & 255);
        return true;
    }
    void PickColor(Point m)
    {
        Color c;
        if (!ColorAtScr(m, out c)) return;
        SetCurColor(c);
        SetStatus("Colore prelevato: #" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"));
    }
    void SetCloneSource(PointF p)
    {
        // Clearing cloneOffsetSet makes the next stroke recompute the offset from this source.
        cloneSrc = p; cloneSet = true; cloneOffsetSet = false;
        SetStatus("Sorgente scelta. Ora dipingi dove vuoi copiare: l'immagine viene riprodotta a partire dal mirino.");
        cv.Invalidate();
    }

    // ================= painting =================
    // coverage of a dab at distance d from its centre
    static float Falloff(float d, float r, float hard)
    {
        // At hardness 0.995 or more, the edge becomes a 1 px linear ramp. Example r = 10: d = 9.5
        // gives 1, d = 10 gives 0.5, d = 10.5 gives 0.
        if (hard >= 0.995f)
        {
            float v = r - d + 0.5f;
            return v <= 0 ? 0 : (v >= 1 ? 1 : v);
        }
        float inner = r * hard;
        if (d <= inner) return 1;
        if (d >= r) return 0;
        float t = (d - inner) / (r - inner);
        // Between r * hard and r the falloff is a smoothstep. Example r = 10, hard = 0.5, d = 7.5:
        // t = 0.5 gives 0.5.
        return 1 - t * t * (3 - 2 * t);
    }
    void StrokeDown(PointF p)
    {
        Layer L = doc.Current;
        if (L == null) return;
        if (!L.Visible) { SetStatus("Il livello selezionato è nascosto: rendilo visibile per disegnare."); return; }
        // Layer editability is checked only when painting pixels; painting on a mask skips that
        // check.
        if ((L.Mask == null || !L.EditMask) && !PixelsEditable(L, "disegnarci sopra")) return;
        if (tool == THist)
        {
            if (L.Mask != null && L.EditMask) { SetStatus("Il pennello storia lavora sui pixel: clicca l'anteprima del livello."); return; }
            histBuf = HistPx(L);
            if (histBuf == null) { SetStatus("Per questo livello non c'è uno stato precedente: usa Modifica > Pennello storia > Crea istantanea prima di modificarlo."); return; }
        }
        if (tool == (int)Tools.Clone)
        {
            if (!cloneSet) { SetStatus("Timbro clone: tieni premuto Ctrl e clicca sul punto da cui copiare, poi dipingi."); return; }
            if (L.Mask != null && L.EditMask) { SetStatus("Il timbro clone lavora sui pixel: clicca l'anteprima del livello."); return; }
            // The offset is recomputed on every stroke unless aligned mode is on, in which case
            // the first one is kept; it is rounded to whole pixels.
            if (!cloneAligned || !cloneOffsetSet)
            {
                cloneDx = (int)Math.Round(cloneSrc.X - p.X); cloneDy = (int)Math.Round(cloneSrc.Y - p.Y);
                cloneOffsetSet = true;
            }
            // Compose runs first so that cloneAll copies an up-to-date composite; the copy is
            // fixed for the whole stroke.
            doc.Compose();
            cloneBuf = cloneAll ? (int[])doc.Comp.Clone() : (int[])L.Px.Clone();
        }
        // The float is committed before the base snapshots below are taken.
        CommitFloat();
        doc.FxDefer = true;
        sLayer = L;
        sMaskMode = L.Mask != null && L.EditMask;
        sGray = Lum(tool == (int)Tools.Eraser ? bgc : fg);
        // Exactly one snapshot is kept, the mask in mask mode and the pixels otherwise; sCov
        // starts empty with one byte per document pixel.
        sBaseM = sMaskMode ? (byte[])L.Mask.Clone() : null;
        sBase = sMaskMode ? null : (int[])L.Px.Clone();
        sCov = new byte[doc.W * doc.H];
        sDirty = Rectangle.Empty;
        stroking = true; cv.Capture = true;
        evDirty = Rectangle.Empty;
        Stamp(p.X, p.Y, p.X, p.Y, true);
        FlushStroke();
    }
    void StrokeMove(PointF p)
    {
        evDirty = Rectangle.Empty;
        Stamp(sLast.X, sLast.Y, p.X, p.Y, false);
        FlushStroke();
    }
    void FlushStroke()
    {
        // Only the area marked in evDirty since the last reset is recomposed, and thumbnails are
        // refreshed on every flush.
        if (!evDirty.IsEmpty) { sLayer.Touch(); doc.Compose(evDirty); }
        cv.Invalidate();
        layersCtl.InvalidateThumbs();
    }
    // dabs along the segment, spaced by a fraction of the radius
    void Stamp(float x0, float y0, float x1, float y1, bool first)
    {
        float r = Math.Max(0.5f, bSize / 2f);
        // Dabs are spaced at 12% of the radius, with a 0.6 px minimum. Example: bSize 50 gives r =
        // 25 and step = 3, so a 30 px segment gets 10 dabs.
        float step = Math.Max(0.6f, r * 0.12f);
        float dx = x1 - x0, dy = y1 - y0;
        float len = (float)Math.Sqrt(dx * dx + dy * dy);
        int n = first ? 0 : (int)Math.Ceiling(len / step);
        if (first) Dab(x1, y1, r);
        for (int i = 1; i <= n; i++)
        {
            // t starts at 1/n, so the segment's start point, already dabbed by the previous call,
            // is not dabbed again; a zero-length move places no dab.
            float t = (float)i / n;
            Dab(x0 + dx * t, y0 + dy * t, r);
        }
        // sLast becomes the start of the next segment that StrokeMove passes in.
        sLast = new PointF(x1, y1);
    }
}
