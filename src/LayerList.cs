/*
 * Draws the current document's layers as a scrolling list of fixed-height rows, with the top layer
 * first, and turns clicks, drags, double-clicks and wheel turns into calls on the PhotoEditor
 * passed to the constructor. Every handler maps display row i to layer index n-1-i, so row 0 shows
 * the last entry of Layers. Pixel and mask thumbnails are cached on the layer and rebuilt only
 * when its Ver or the document size changes. A drag is armed in OnMouseDown, becomes real in
 * OnMouseMove after 6 pixels of travel, and is committed and reset in OnMouseUp.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// ═══════════════════════════════════════════════════════════════
//  LayerList — owner-drawn layer tree with thumbnails, visibility
//  eye, drag-reorder, double-click rename, linked-layer indicator.
// ═══════════════════════════════════════════════════════════════
class LayerList : Control {
    /// <summary>
    /// Every hit test, drop boundary and scroll limit multiplies or divides by this row height.
    /// </summary>
    const int RowH = 46;
    readonly PhotoEditor ed;
    int scrollY;
    int downY;
    bool dragging;
    /// <summary>
    /// dragIdx is the pressed layer index, or -1 when no press is active; dropRow is a boundary
    /// between display rows from 0 to n, or -1.
    /// </summary>
    int dragIdx = -1;
    int dropRow = -1;

    public LayerList(PhotoEditor e) {
        ed = e;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Th.Bg0;
    }
    /// <summary>
    /// Repaints everything; Thumb and MaskThumb decide per layer whether the cached bitmap can be
    /// reused.
    /// </summary>
    public void InvalidateThumbs() { Invalidate(); }

    /// <summary>
    /// With scrollY 46 and y 10, (10+46)/46 gives 1, the second display row.
    /// </summary>
    int RowOf(int y) { return (y + scrollY) / RowH; }

    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics;
        g.Clear(Th.Bg0);
        Document doc = ed.CurrentDoc;
        if (doc == null) return;
        int n = doc.Layers.Count;
        for (int i = 0; i < n; i++) {
            int idx = n - 1 - i;
            int y = i * RowH - scrollY;
            // Rows lying wholly above or below the visible area are skipped.
            if (y + RowH < 0 || y > Height) continue;
            Layer L = doc.Layers[idx];
            bool sel = idx == doc.Cur;
            // Stripes alternate by display row rather than by layer index, so they stay stable
            // when layers are reordered.
            using (var b = new SolidBrush(sel ? Th.AccentDark : (i % 2 == 0 ? Th.Bg1 : Th.Bg2)))
                g.FillRectangle(b, 0, y, Width, RowH - 1);
            // eye
            int ex = 16, ey = y + 23;
            using (var b = new SolidBrush(L.Visible ? Color.White : Th.Bg3))
                g.FillEllipse(b, ex - 7, ey - 7, 14, 14);
            if (L.Visible) using (var b = new SolidBrush(Th.Bg0))
                g.FillEllipse(b, ex - 3, ey - 3, 6, 6);
            // thumbnail
            Bitmap th = Thumb(L, doc);
            g.DrawImage(th, 34, y + 3, th.Width, th.Height);
            g.DrawRectangle(Pens.Gray, 34, y + 3, th.Width - 1, th.Height - 1);
            int tx = 82;
            // mask thumbnail (greyscale: white = revealed)
            bool editingMask = L.Mask != null && L.EditMask;
            // When a mask exists, its thumbnail takes the slot at x 78 and the name text shifts
            // right to 122.
            if (L.Mask != null) {
                Bitmap mt = MaskThumb(L, doc);
                g.DrawImage(mt, 78, y + 3, mt.Width, mt.Height);
                g.DrawRectangle(Pens.Gray, 78, y + 3, mt.Width - 1, mt.Height - 1);
                tx = 122;
                // A red cross over the mask thumbnail marks a mask that exists but is switched
                // off.
                if (!L.MaskOn) using (var pen = new Pen(Th.Red, 2f)) {
                    g.DrawLine(pen, 78, y + 3, 78 + mt.Width - 1, y + 3 + mt.Height - 1);
                    g.DrawLine(pen, 78 + mt.Width - 1, y + 3, 78, y + 3 + mt.Height - 1);
                }
            }
            if (sel) using (var pen = new Pen(Color.White, 2f)) {
                // While the mask is being edited, the white selection frame moves to a fixed 37×37
                // box in the mask slot.
                if (editingMask) g.DrawRectangle(pen, 78, y + 3, 37, 37);
                else g.DrawRectangle(pen, 34, y + 3, th.Width - 1, th.Height - 1);
            }
            // name
            TextRenderer.DrawText(g, L.Name, Th.F9, new Rectangle(tx, y + 4, Width - tx - 6, 20),
                L.Visible ? Th.Text : Th.Dim, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            if (L.Linked != null) {
                // link glyph
                int lx = Width - 70, ly = y + 15;
                using (var pen = new Pen(Th.Accent, 1.6f)) {
                    g.DrawEllipse(pen, lx, ly, 9, 6);
                    g.DrawEllipse(pen, lx + 6, ly, 9, 6);
                }
            }
            if (L.LockAlpha) {               // padlock
                int lockX = Width - 46, lockY = y + 16;
                using (var pen = new Pen(Th.Dim, 1.5f)) g.DrawArc(pen, lockX + 1.5f, lockY - 6, 7, 8, 180, 180);
                using (var b = new SolidBrush(Th.Dim)) g.FillRectangle(b, lockX, lockY, 10, 8);
            }
            if (L.HasFx) using (var fxFont = new Font("Segoe UI", 8, FontStyle.Bold | FontStyle.Italic)) TextRenderer.DrawText(g, "fx", fxFont,
                new Rectangle(Width - 26, y + 14, 22, 16), Th.Accent, TextFormatFlags.NoPadding);
            // The blend name is appended only when the blend index is non-zero.
            TextRenderer.DrawText(g, L.Opacity + "%" + (L.Blend != 0 ? "  " + BlendModes.Names[L.Blend] : ""), Th.F8,
                new Rectangle(tx, y + 24, Width - tx - 6, 16), Th.Dim, TextFormatFlags.NoPadding);
        }
        // The drop indicator is drawn on the top edge of display row dropRow.
        if (dragging && dropRow >= 0) {
            int y = dropRow * RowH - scrollY;
            using (var pen = new Pen(Th.Sel, 3f)) g.DrawLine(pen, 0, y, Width, y);
        }
    }

    Bitmap MaskThumb(Layer L, Document doc) {
        // The cache key packs the size into Tag, so 800×600 gives 80000600; the layer's Ver must
        // also match.
        if (L.MaskThumb != null && L.MaskThumbVer == L.Ver && L.MaskThumb.Tag is int && (int)L.MaskThumb.Tag == doc.W * 100000 + doc.H) return L.MaskThumb;
        int tw = 38;
        // Fits the document into a 38-pixel box; for 800×600, sc is 0.0475, giving a 38×28
        // thumbnail.
        double sc = Math.Min((double)tw / doc.W, (double)tw / doc.H);
        int BW = Math.Max(1, (int)(doc.W * sc)), BH = Math.Max(1, (int)(doc.H * sc));
        var bmp = new Bitmap(BW, BH, PixelFormat.Format32bppArgb);
        int[] row = new int[BW * BH];
        byte[] M = L.Mask;
        int W = doc.W, H = doc.H;
        for (int yy = 0; yy < BH; yy++) for (int xx = 0; xx < BW; xx++) {
            // Each thumbnail pixel covers at least one source pixel, which matters when the
            // document is smaller than the thumbnail and sc exceeds 1.
            int x0 = (int)((long)xx * W / BW), x1 = Math.Max(x0 + 1, (int)((long)(xx + 1) * W / BW));
            int y0 = (int)((long)yy * H / BH), y1 = Math.Max(y0 + 1, (int)((long)(yy + 1) * H / BH));
            // The step gives roughly a 3×3 sample grid per cell; for example, a 21-pixel span
            // gives a step of 7.
            int stx = Math.Max(1, (x1 - x0) / 3), sty = Math.Max(1, (y1 - y0) / 3);
            long s = 0; int n = 0;
            for (int y = y0; y < y1 && y < H; y += sty) for (int x = x0; x < x1 && x < W; x += stx) { s += M[y * W + x]; n++; }
            int v = n > 0 ? (int)(s / n) : 0;
            // Mask bytes become opaque grey, so an average of 255 shows as white.
            row[yy * BW + xx] = unchecked((int)0xFF000000) | (v << 16) | (v << 8) | v;
        }
        BitmapData bd = bmp.LockBits(new Rectangle(0, 0, BW, BH), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        Marshal.Copy(row, 0, bd.Scan0, row.Length);
        bmp.UnlockBits(bd);
        bmp.Tag = doc.W * 100000 + doc.H;
        // The old bitmap is disposed only after its replacement is built.
        if (L.MaskThumb != null) L.MaskThumb.Dispose();
        L.MaskThumb = bmp; L.MaskThumbVer = L.Ver;
        return bmp;
    }

    Bitmap Thumb(Layer L, Document doc) {
        if (L.Thumb != null && L.ThumbVer == L.Ver && L.Thumb.Tag is int && (int)L.Thumb.Tag == doc.W * 100000 + doc.H) return L.Thumb;
        int tw = 38;
        double sc = Math.Min((double)tw / doc.W, (double)tw / doc.H);
        int BW = Math.Max(1, (int)(doc.W * sc)), BH = Math.Max(1, (int)(doc.H * sc));
        var bmp = new Bitmap(BW, BH, PixelFormat.Format32bppArgb);
        int[] row = new int[BW * BH];
        int[] px = L.Px;
        int W = doc.W, H = doc.H;
        for (int yy = 0; yy < BH; yy++) {
            for (int xx = 0; xx < BW; xx++) {
                long ra = 0, rr = 0, rg = 0, rb = 0;
                int cnt = 0;
                int x0 = (int)((long)xx * W / BW), x1 = Math.Max(x0 + 1, (int)((long)(xx + 1) * W / BW));
                int y0 = (int)((long)yy * H / BH), y1 = Math.Max(y0 + 1, (int)((long)(yy + 1) * H / BH));
                int stx = Math.Max(1, (x1 - x0) / 3), sty = Math.Max(1, (y1 - y0) / 3);
                for (int y = y0; y < y1 && y < H; y += sty)
                    for (int x = x0; x < x1 && x < W; x += stx) {
                        int c = px[y * W + x], a = (c >> 24) & 0xFF;
                        // The colour sums are weighted by alpha, so transparent samples do not
                        // pull the colour toward black.
                        ra += a; rr += ((c >> 16) & 0xFF) * a; rg += ((c >> 8) & 0xFF) * a; rb += (c & 0xFF) * a; cnt++;
                    }
                // One opaque red sample plus one fully clear sample gives ra 255 and r 255, with A
                // = 510/2 = 255/2 = 127.
                int A = cnt > 0 ? (int)(ra / cnt) : 0;
                int r = ra > 0 ? (int)(rr / ra) : 0, gg = ra > 0 ? (int)(rg / ra) : 0, b = ra > 0 ? (int)(rb / ra) : 0;
                // The checker squares are 4 thumbnail pixels wide and alternate between greys 200
                // and 235.
                int checker = ((xx / 4 + yy / 4) % 2 == 0) ? 200 : 235;
                // This composites over the checker; with A 127, r 255 and checker 200,
                // (32385+25600)/255 gives 227.
                r = (r * A + checker * (255 - A)) / 255;
                gg = (gg * A + checker * (255 - A)) / 255;
                b = (b * A + checker * (255 - A)) / 255;
                row[yy * BW + xx] = unchecked((int)0xFF000000) | (r << 16) | (gg << 8) | b;
            }
        }
        BitmapData bd = bmp.LockBits(new Rectangle(0, 0, BW, BH), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        Marshal.Copy(row, 0, bd.Scan0, row.Length);
        bmp.UnlockBits(bd);
        bmp.Tag = doc.W * 100000 + doc.H;
        if (L.Thumb != null) L.Thumb.Dispose();
        L.Thumb = bmp; L.ThumbVer = L.Ver;
        return bmp;
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        Document doc = ed.CurrentDoc;
        if (doc == null) return;
        int i = RowOf(e.Y);
        int n = doc.Layers.Count;
        if (i < 0 || i >= n) return;
        int idx = n - 1 - i;
        // Clicks in the eye column toggle visibility without selecting the layer or arming a drag.
        if (e.X < 30) { ed.ToggleVisiblePublic(idx); return; }
        Layer L = doc.Layers[idx];
        // The mask slot responds only to the left button, and only when a mask exists; the second
        // argument is 1 for the mask and 0 for the pixel thumbnail.
        if (e.Button == MouseButtons.Left && e.X >= 78 && e.X <= 118 && L.Mask != null) { ed.LayerThumbClick(idx, 1, Control.ModifierKeys); return; }
        if (e.Button == MouseButtons.Left && e.X >= 34 && e.X < 78) { ed.LayerThumbClick(idx, 0, Control.ModifierKeys); return; }
        ed.SelectLayerPublic(idx);
        dragIdx = idx;
        downY = e.Y;
        dragging = false;
        // Capturing the mouse keeps move and up events arriving after the pointer leaves the
        // control.
        Capture = true;
    }
    protected override void OnMouseMove(MouseEventArgs e) {
        if (dragIdx < 0) return;
        if (!dragging && Math.Abs(e.Y - downY) > 6) dragging = true;
        if (dragging) {
            Document doc = ed.CurrentDoc;
            int n = doc.Layers.Count;
            // Adding half a row snaps to the nearest boundary, clamped to 0..n; with scrollY 0 and
            // Y 100, (100+23)/46 gives 2.
            dropRow = Math.Max(0, Math.Min(n, (e.Y + scrollY + RowH / 2) / RowH));
            Invalidate();
        }
    }
    protected override void OnMouseUp(MouseEventArgs e) {
        if (dragIdx >= 0 && dragging && dropRow >= 0) {
            Document doc = ed.CurrentDoc;
            int n = doc.Layers.Count;
            // dropRow in display rows (top row = top layer). Convert to layer index.
            int toIdx = n - 1 - Math.Min(n - 1, dropRow > RowOfIdx(dragIdx, n) ? dropRow - 1 : dropRow);
            ed.MoveLayerToPublic(dragIdx, toIdx);
        }
        // These fields are reset after plain clicks too, so the next move event does nothing until
        // another press.
        dragIdx = -1; dragging = false; dropRow = -1;
        Capture = false;
        Invalidate();
    }
    int RowOfIdx(int idx, int n) { return n - 1 - idx; }

    protected override void OnMouseDoubleClick(MouseEventArgs e) {
        Document doc = ed.CurrentDoc;
        if (doc == null || e.X < 30) return;
        int i = RowOf(e.Y);
        int n = doc.Layers.Count;
        // A double-click on a linked layer edits the link instead of renaming the layer; the eye
        // column is ignored.
        if (i >= 0 && i < n) { if (doc.Layers[n - 1 - i].Linked != null) ed.EditLinkedPublic(n - 1 - i); else ed.RenameLayerPublic(n - 1 - i); }
    }
    protected override void OnMouseWheel(MouseEventArgs e) {
        Document doc = ed.CurrentDoc;
        if (doc == null) return;
        int max = Math.Max(0, doc.Layers.Count * RowH - Height);
        // Each wheel event scrolls by exactly one row in the sign's direction, whatever the size
        // of Delta.
        scrollY = Math.Max(0, Math.Min(max, scrollY - Math.Sign(e.Delta) * RowH));
        Invalidate();
    }
}
