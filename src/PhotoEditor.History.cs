/*
 * Handles brush painting, mouse selections, the magic wand and fill, free transform of lifted
 * pixels, and the history panel. During a stroke, Dab repaints each covered pixel from the
 * stroke-start buffers sBase or sBaseM, never from the pixel as it is now. StrokeEnd turns the
 * accumulated dirty rectangle into one history patch and drops the stroke buffers. A transform
 * starts in Lift, is redrawn by Recomposite on every drag step through SelMove, and ends in
 * CommitFloat or CancelFloat. History works on the list hist and the position hpos, where hist[i]
 * takes the document from state i to state i+1.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

// Pennelli, selezione, trasformazione libera e cronologia.
internal partial class PhotoEditor
{
    // ---------- pittore dei pennelli ----------
    // Punta morbida dentro la selezione: colore, gomma, timbro clone,
    // pennello storia oppure grigio sulla maschera del livello.

    void Dab(float cx, float cy, float r)
    {
        // The box to scan is the brush radius plus a one-pixel margin, clipped to the canvas. For
        // example, cx=10.2 and r=3 give x0=floor(6.2)=6 and x1=ceil(14.2)=15.
        int w = doc.W, h = doc.H;

        int x0 = Math.Max(0, (int)Math.Floor(cx - r - 1));
        int x1 = Math.Min(w - 1, (int)Math.Ceiling(cx + r + 1));
        int y0 = Math.Max(0, (int)Math.Floor(cy - r - 1));
        int y1 = Math.Min(h - 1, (int)Math.Ceiling(cy + r + 1));
        // The dab lies wholly outside the canvas.
        if (x0 > x1 || y0 > y1) return;

        // FromLTRB takes exclusive right and bottom edges, hence the +1. sDirty grows over the
        // whole stroke and becomes the history patch area in StrokeEnd.
        Rectangle sp = Rectangle.FromLTRB(x0, y0, x1 + 1, y1 + 1);
        sDirty = sDirty.IsEmpty ? sp : Rectangle.Union(sDirty, sp);
        evDirty = evDirty.IsEmpty ? sp : Rectangle.Union(evDirty, sp);

        // bOpac is a percentage, so 100 maps to full strength 1.0.
        float op = bOpac / 100f;
        // Locked transparency applies only to colour pixels, never to the mask.
        bool lockAlpha = sLayer.LockAlpha && !sMaskMode;
        bool erase = tool == TEraser;
        // Clone and history modes need their source buffer. Without it they fall through to
        // painting the foreground colour.
        bool clone = tool == TClone && cloneBuf != null;
        bool histBrush = tool == THist && histBuf != null;
        Color c = fg;
        int cr = c.R, cg = c.G, cb = c.B;
        byte[] sel = doc.Sel;
        int[] px = sLayer.Px;

        for (int yy = y0; yy <= y1; yy++)
        {
            // Distance is measured from the pixel centre, hence the +0.5.
            float dy = yy + 0.5f - cy;
            int row = yy * w;
            for (int xx = x0; xx <= x1; xx++)
            {
                float dx = xx + 0.5f - cx;
                float d = (float)Math.Sqrt(dx * dx + dy * dy);
                // Falloff gives this pixel's coverage from the tip profile. Zero or less means the
                // pixel lies outside the tip.
                float fo = Falloff(d, r, bHard);
                if (fo <= 0) continue;
                int i = row + xx;
                if (sel != null)
                {
                    // A soft selection scales coverage, and a zero selection value blocks the
                    // pixel entirely.
                    if (sel[i] == 0) continue;
                    fo *= sel[i] / 255f;
                }
                byte cov8 = (byte)(fo * 255 + 0.5f);
                // sCov keeps the highest coverage any dab of this stroke has given the pixel. A
                // pixel is rewritten only when a dab covers it more, and always from sBase, so
                // overlapping dabs never build up past that peak. A dab at 128 followed by one at
                // 100 leaves the pixel unchanged.
                if (cov8 <= sCov[i]) continue;
                sCov[i] = cov8;

                // --- maschera di livello: è grigia, non colore ---
                if (sMaskMode)
                {
                    // Mask values move from the stroke-start mask toward sGray. With before=0,
                    // sGray=255, full coverage and 50% opacity the result is
                    // (byte)(127.5+0.5)=128.
                    int before = sBaseM[i];
                    sLayer.Mask[i] = (byte)(before + (sGray - before) * (cov8 / 255f * op) + 0.5f);
                    continue;
                }

                // --- pennello storia: ripristina dalla sorgente, non dipinge colore ---
                if (histBrush)
                {
                    // Blends the stroke-start pixel toward the history snapshot, with a weight on
                    // a 0–255 scale built from coverage times opacity.
                    px[i] = Img.Lerp(sBase[i], histBuf[i], (int)(cov8 / 255f * op * 255 + 0.5f));
                    continue;
                }

                // The foreground colour is packed as opaque ARGB, and its strength is carried
                // separately in a.
                int oc = unchecked((int)0xFF000000) | cr << 16 | cg << 8 | cb;
                float a = cov8 / 255f * op;

                // --- timbro clone: la sorgente viene dal buffer spostato ---
                if (clone)
                {
                    // The source pixel sits at a fixed offset from the brush. Sources that fall
                    // off the canvas are skipped.
                    int sx = xx + cloneDx, sy = yy + cloneDy;
                    if (sx < 0 || sy < 0 || sx >= w || sy >= h) continue;
                    int src = cloneBuf[sy * w + sx];
                    int srcA = src >> 24 & 255;
                    if (srcA == 0) continue;                // sorgente trasparente
                    // The source colour is made opaque and its alpha is moved into a, so colour
                    // and strength stay separate.
                    oc = unchecked((int)0xFF000000) | (src >> 16 & 255) << 16 | (src >> 8 & 255) << 8 | (src & 255);
                    a *= srcA / 255f;                       // un bordo di livello non passa a nero
                }

                int basePx = sBase[i];
                // da is the stroke-start alpha of the destination, from 0 to 1.
                float da = (basePx >> 24 & 255) / 255f;

                if (lockAlpha)
                {
                    // --- trasparenza bloccata: dipinge solo dove il livello è già opaco ---
                    if (da <= 0 || erase) continue;
                    // Keeps the base alpha and mixes only RGB with weight a. Fully transparent
                    // pixels and the eraser leave the pixel alone.
                    px[i] = (basePx & unchecked((int)0xFF000000))
                        | ((int)((basePx >> 16 & 255) * (1 - a) + (oc >> 16 & 255) * a + 0.5f) << 16)
                        | ((int)((basePx >> 8 & 255) * (1 - a) + (oc >> 8 & 255) * a + 0.5f) << 8)
                        | (int)((basePx & 255) * (1 - a) + (oc & 255) * a + 0.5f);
                    continue;
                }

                if (erase)
                {
                    // The eraser keeps RGB and scales alpha by 1-a. For example, da=1 and a=0.25
                    // give 0.75, stored as 191.
                    float ao = da * (1 - a);
                    px[i] = ((int)(ao * 255 + 0.5f) << 24) | (basePx & 0x00FFFFFF);
                    continue;
                }

                // Non-premultiplied source-over. Painting a=0.5 onto a transparent pixel gives
                // outA=0.5 and ws=1, so the result is the pure colour at alpha 128.
                float outA = a + da * (1 - a);
                if (outA <= 0) { px[i] = 0; continue; }
                float wd = da * (1 - a) / outA;
                float ws = a / outA;
                int outR = (int)((oc >> 16 & 255) * ws + (basePx >> 16 & 255) * wd + 0.5f);
                int outG = (int)((oc >> 8 & 255) * ws + (basePx >> 8 & 255) * wd + 0.5f);
                int outB = (int)((oc & 255) * ws + (basePx & 255) * wd + 0.5f);
                // Math.Min clamps rounding overshoot, since the weighted sum plus 0.5 can exceed
                // 255.
                px[i] = ((int)(outA * 255 + 0.5f) << 24) | (Math.Min(255, outR) << 16) | (Math.Min(255, outG) << 8) | Math.Min(255, outB);
            }
        }
    }

    /// <summary>
    /// Ends a stroke by recording it in history and releasing the per-stroke buffers.
    /// </summary>
    void StrokeEnd()
    {
        stroking = false; cv.Capture = false;
        // FxDefer is cleared before Touch and Compose so the layer's effects are rebuilt here,
        // once for the whole stroke.
        doc.FxDefer = false;     // effetti rimandati durante il gesto: si ricompongono qui
        if (sLayer != null && sLayer.HasFx) { sLayer.Touch(); doc.Compose(); }
        // A stroke that painted nothing leaves no history entry.
        if (!sDirty.IsEmpty)
        {
            if (sMaskMode)
                PushMaskPatch("Pennello sulla maschera", sLayer, sDirty, sBaseM);
            else
                PushPatch(tool == TEraser ? "Gomma" : tool == THist ? "Pennello storia" : "Pennello", sLayer, sDirty, sBase, null, null);
        }
        // Dab reads sBase and sCov without a null check, so they must be set again before the next
        // stroke paints.
        sBaseM = null; sMaskMode = false;
        cloneBuf = null; histBuf = null; sBase = null; sCov = null;
        layersCtl.Invalidate(); cv.Invalidate();
    }

    // ---------- selezione col mouse ----------

    int SelModeFromKeys()
    {
        // Shift gives 1 and Alt gives 2, otherwise 0. When both are held, Shift wins.
        var k = Control.ModifierKeys;
        return (k & Keys.Shift) != 0 ? 1 : (k & Keys.Alt) != 0 ? 2 : 0;
    }

    void RectDown(PointF p, MouseEventArgs e)
    {
        // selMode 5 marks a rectangle drag, which SelMove and SelUp handle apart from the
        // transform modes.
        selA = selB = ClampImg(p); selMode = 5; selOp = SelModeFromKeys();
        cv.Capture = true;
    }

    /// <summary>
    /// Clamps to 0..W and 0..H inclusive rather than W-1, because selection points are corners
    /// between pixels.
    /// </summary>
    PointF ClampImg(PointF p)
    { return new PointF(Math.Max(0, Math.Min(doc.W, p.X)), Math.Max(0, Math.Min(doc.H, p.Y))); }

    // ---------- selezione a poligono ----------
    // Clic ripetuti definiscono i vertici; tenendo premuto e trascinando
    // si traccia a mano libera (stile lazo); doppio clic o clic vicino al
    // primo vertice chiude.

    void PolyDown(PointF p, MouseEventArgs e)
    {
        // Closing is tested in screen pixels, so the 9-pixel snap distance stays the same at any
        // zoom.
        if (pPoly.Count >= 3)
        {
            PointF sFirst = ImgToScr(pPoly[0]);
            if (e.Clicks >= 2 || Dist(new PointF(e.X, e.Y), sFirst) <= 9) { FinishPoly(); return; }
        }
        // The combine mode is read from the keys only at the first vertex.
        if (pPoly.Count == 0) selOp = SelModeFromKeys();
        pPoly.Add(ClampImg(p));
        polyDragged = false;
        cv.Capture = true;
        cv.Invalidate();
    }

    void PolyDrag(MouseEventArgs e)
    {
        PointF lastScr = ImgToScr(pPoly[pPoly.Count - 1]);
        // A new vertex is added only after the pointer moves at least 4 screen pixels from the
        // last one, which limits the vertex count while dragging.
        if (Dist(new PointF(e.X, e.Y), lastScr) < 4) return;
        polyDragged = true;
        pPoly.Add(ClampImg(ImgPt(e.Location)));
        cv.Invalidate();
    }

    void FinishPoly()
    {
        // The points are copied before the list is cleared. Fewer than 3 points end the polygon
        // without changing the selection.
        var pts = new List<PointF>(pPoly);
        pPoly.Clear(); polyDragged = false; cv.Capture = false;
        if (pts.Count >= 3)
            SelChange(doc.PolyMask(pts), selOp, "Selezione a poligono");
        cv.Invalidate();
    }

    void SelMove(PointF p, MouseEventArgs e)
    {
        // The rectangle drag needs no active transform. Every other mode edits fQuad.
        if (selMode == 5) { selB = ClampImg(p); cv.Invalidate(); return; }
        if (!fActive) return;

        float dx, dy;
        switch (selMode)
        {
            // Translation is applied to selQ0, the quad at press time, using the total offset from
            // selM0, so repeated moves do not drift.
            case 1:
                dx = p.X - selM0.X; dy = p.Y - selM0.Y;
                for (int i = 0; i < 4; i++) fQuad[i] = new PointF(selQ0[i].X + dx, selQ0[i].Y + dy);
                break;
            case 2:
            {
                // Scale is the current distance to the centroid over the distance at press, with a
                // floor of 0.02. Going from 50 to 100 image pixels gives k=2.
                double k = Math.Max(0.02, Dist(p, selC0) / selDist0);
                for (int i = 0; i < 4; i++)
                    fQuad[i] = new PointF((float)(selC0.X + (selQ0[i].X - selC0.X) * k), (float)(selC0.Y + (selQ0[i].Y - selC0.Y) * k));
                break;
            }
            case 3:
            {
                // The angle is taken relative to the press angle and wrapped into about -π..π.
                // With Shift, 0.3 rad (about 17.2°) rounds to 15°.
                double a = Math.Atan2(p.Y - selC0.Y, p.X - selC0.X) - selAng0;
                while (a > Math.PI) a -= 2 * Math.PI;
                while (a < -Math.PI) a += 2 * Math.PI;
                if ((Control.ModifierKeys & Keys.Shift) != 0) a = Math.Round(a * 180 / Math.PI / 15) * 15 * Math.PI / 180;
                double c = Math.Cos(a), s = Math.Sin(a);
                for (int i = 0; i < 4; i++)
                {
                    double vx = selQ0[i].X - selC0.X, vy = selQ0[i].Y - selC0.Y;
                    fQuad[i] = new PointF((float)(selC0.X + vx * c - vy * s), (float)(selC0.Y + vx * s + vy * c));
                }
                break;
            }
            default:
                // Mode 4, chosen with Ctrl on a corner, moves only that corner, which skews the
                // quad freely.
                fQuad[selCorner] = p;
                break;
        }
        // The layer is rebuilt on every move so the preview follows the pointer.
        Recomposite();
        cv.Invalidate();
    }

    void SelUp(PointF p, MouseEventArgs e)
    {
        int was = selMode; selMode = 0; cv.Capture = false;
        if (was == 5)
        {
            // Corners are rounded to the pixel grid, and both sides must span at least one image
            // pixel. A bare click with no modifier clears the selection instead.
            if (Math.Abs(selB.X - selA.X) >= 1 && Math.Abs(selB.Y - selA.Y) >= 1)
                SelChange(doc.PolyMask(new List<PointF>
                {
                    new PointF((float)Math.Round(selA.X), (float)Math.Round(selA.Y)),
                    new PointF((float)Math.Round(selB.X), (float)Math.Round(selA.Y)),
                    new PointF((float)Math.Round(selB.X), (float)Math.Round(selB.Y)),
                    new PointF((float)Math.Round(selA.X), (float)Math.Round(selB.Y))
                }), selOp, "Selezione rettangolare");
            else if (selOp == 0)
                SelChange(null, 0, "Deseleziona");
        }
        cv.Invalidate();
    }

    // Con una trasformazione aperta non si parte con una nuova selezione:
    // prima va confermata o annullata.

    void SelDownFloat(PointF p, MouseEventArgs e)
    {
        // A press during a transform only prints guidance and starts nothing.
        SetStatus("C'è una trasformazione in corso: premi Invio (o Applica) per confermarla, Esc per annullarla.");
        return;
    }

    // ---------- bacchetta magica e secchiello ----------

    void WandDown(PointF p, MouseEventArgs e)
    {
        // Coordinates are truncated to the clicked pixel. While the mask is being edited, the wand
        // samples the mask converted to pixels.
        Layer L = doc.Current; if (L == null || !InImg(p)) return;
        int x = (int)p.X, y = (int)p.Y;
        byte[] m = FloodMask(EditingMask ? FileIO.MaskToPx(L.Mask) : L.Px, doc.W, doc.H, x, y, tol, contiguous);
        SelChange(m, SelModeFromKeys(), "Bacchetta magica");
    }

    /// <summary>
    /// Compares colours by the largest difference of any single channel, alpha included.
    /// </summary>
    static bool Similar(int a, int b, int tolv)
    {
        int da = Math.Abs((a >> 24 & 255) - (b >> 24 & 255));
        int dr = Math.Abs((a >> 16 & 255) - (b >> 16 & 255));
        int dg = Math.Abs((a >> 8 & 255) - (b >> 8 & 255));
        int db = Math.Abs((a & 255) - (b & 255));
        return Math.Max(Math.Max(da, dr), Math.Max(dg, db)) <= tolv;
    }

    byte[] FloodMask(int[] px, int W, int H, int sx, int sy, int tolPct, bool contig)
    {
        byte[] m = new byte[W * H];
        // Every candidate is compared with the clicked pixel, not with its neighbour, so a
        // gradient cannot make the region creep.
        int target = px[sy * W + sx];
        // Tolerance is a percentage mapped onto 0–255, so 50 becomes 127 and 100 becomes 255. The
        // comparison uses the largest single-channel difference, alpha included.
        int tolv = tolPct * 255 / 100;
        // Without contiguity, every matching pixel on the canvas is selected.
        if (!contig)
        {
            for (int i = 0; i < px.Length; i++) if (Similar(px[i], target, tolv)) m[i] = 255;
            return m;
        }
        // An explicit stack avoids recursion depth on large regions. Pixels are marked when
        // pushed, so each is pushed at most once.
        Stack<int> st = new Stack<int>();
        st.Push(sy * W + sx); m[sy * W + sx] = 255;
        while (st.Count > 0)
        {
            int i = st.Pop();
            // The ix and iy checks stop the four-neighbour step from wrapping to the next or
            // previous row.
            int ix = i % W, iy = i / W;
            if (ix > 0 && m[i - 1] == 0 && Similar(px[i - 1], target, tolv)) { m[i - 1] = 255; st.Push(i - 1); }
            if (ix < W - 1 && m[i + 1] == 0 && Similar(px[i + 1], target, tolv)) { m[i + 1] = 255; st.Push(i + 1); }
            if (iy > 0 && m[i - W] == 0 && Similar(px[i - W], target, tolv)) { m[i - W] = 255; st.Push(i - W); }
            if (iy < H - 1 && m[i + W] == 0 && Similar(px[i + W], target, tolv)) { m[i + W] = 255; st.Push(i + W); }
        }
        return m;
    }

    // Se non c'è una selezione riempie solo nella zona che il clic ha toccato
    // (scelta dalla casella contiguo): con una selezione resta dentro a quella.
    void FillDown(PointF p)
    {
        Layer L = doc.Current; if (L == null || !InImg(p)) return;
        if (!L.Visible) { SetStatus("Il livello selezionato è nascosto."); return; }
        // The pixel permission check runs only when the fill goes to the pixels, not to the mask.
        if ((L.Mask == null || !L.EditMask) && !PixelsEditable(L, "riempirlo")) return;
        // Any open transform is committed first, so the fill works on final pixels.
        CommitFloat();
        int W = doc.W, H = doc.H;

        if (EditingMask)
        {
            byte[] fm = FloodMask(FileIO.MaskToPx(L.Mask), W, H, (int)p.X, (int)p.Y, tol, contiguous);
            byte[] before = (byte[])L.Mask.Clone();
            byte[] sel = doc.Sel;
            // gray is the foreground luminance and oa is opacity on 0–255. The selection value
            // scales oa into k, so gray=255, before=0 and k=127 give 127.
            int gray = Lum(fg), oa = bOpac * 255 / 100;
            bool any = false;
            for (int i = 0; i < fm.Length; i++)
            {
                if (fm[i] == 0) continue;
                int cov = sel != null ? sel[i] : 255;
                int k = cov * oa / 255;
                if (k <= 0) continue;
                L.Mask[i] = (byte)(before[i] + (gray - before[i]) * k / 255);
                any = true;
            }
            if (any)
            {
                L.Touch(); doc.Compose();
                // The mask patch covers the whole canvas, with before holding the full prior mask.
                PushMaskPatch("Riempimento maschera", L, new Rectangle(0, 0, W, H), before);
                cv.Invalidate();
            }
            return;
        }

        byte[] mask = FloodMask(L.Px, W, H, (int)p.X, (int)p.Y, tol, contiguous);
        byte[] selMask = doc.Sel;
        // px is both the undo snapshot and the read source, so the blend reads pre-fill values
        // while L.Px is being written.
        int[] px = (int[])L.Px.Clone();
        int o = unchecked((int)0xFF000000) | fg.R << 16 | fg.G << 8 | fg.B;
        int minX = W, minY = H, maxX = -1, maxY = -1;
        int op = bOpac * 255 / 100;
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                int i = y * W + x;
                if (mask[i] == 0) continue;
                int cov = selMask != null ? selMask[i] : 255;
                if (cov == 0) continue;
                // Integer coverage: full selection at 50% opacity gives op=127, then
                // a=255*127/255=127.
                int a = cov * op / 255;
                if (a <= 0) continue;
                if (L.LockAlpha)
                {
                    int o0 = px[i];
                    if ((o0 >> 24 & 255) == 0) continue;
                    // With transparency locked, alpha is kept and only the colour is lerped. Fully
                    // transparent pixels are skipped.
                    L.Px[i] = (o0 & unchecked((int)0xFF000000)) | (Img.Lerp(o0, o, a) & 0x00FFFFFF);
                }
                else L.Px[i] = Img.Lerp(px[i], Img.Over(o, px[i]), a);
                // The bounding box of changed pixels limits both recomposition and the history
                // patch.
                if (x < minX) minX = x; if (x > maxX) maxX = x;
                if (y < minY) minY = y; if (y > maxY) maxY = y;
            }
        // maxX stays -1 when nothing changed, so no history entry is made.
        if (maxX < 0) return;
        Rectangle r = new Rectangle(minX, minY, maxX - minX + 1, maxY - minY + 1);
        L.Touch(); doc.Compose(r);
        PushPatch("Riempimento", L, r, px, null, null);
        cv.Invalidate();
    }

    // ---------- livello di testo ----------
    // Chiede testo, carattere, grandezza e stile, poi aggiunge un livello
    // di testo nel punto indicato.

    void TextDown(PointF p)
    {
        // The dialog opens with the last font and size from Cfg. They are saved only when the
        // dialog is confirmed with non-empty text.
        using (TextDialog d = new TextDialog(Cfg.GetStr("TextFont", "Segoe UI"), Cfg.GetInt("TextSize", 48)))
        {
            if (d.ShowDialog(this) != DialogResult.OK || string.IsNullOrEmpty(d.TextValue)) return;
            Cfg.Set("TextFont", d.FontName);
            Cfg.Set("TextSize", (int)d.FontSize);
            AddTextLayer(d.TextValue, d.FontName, d.FontSize, d.Style, p);
        }
    }

    // ---------- trasformazione libera con anteprima ----------

    // Prende la selezione, se c'è, o tutto il livello.
    bool Lift()
    {
        Layer L = doc.Current;
        if (L == null) return false;
        if (!L.Visible) { SetStatus("Il livello selezionato è nascosto."); return false; }
        // Lifting works only on colour pixels, not on the mask.
        if (EditingMask) { SetStatus("Sei sulla maschera: clicca l'anteprima del livello per spostare i pixel."); return false; }

        int W = doc.W, H = doc.H;
        byte[] sel = doc.Sel;
        Rectangle box;
        // Uses the selection's bounds. Without a selection, the layer is scanned for the bounding
        // box of pixels with non-zero alpha.
        if (sel != null) box = doc.SelBounds;
        else
        {
            int x0 = W, y0 = H, x1 = -1, y1 = -1;
            for (int yy = 0; yy < H; yy++)
            {
                int row = yy * W;
                for (int xx = 0; xx < W; xx++)
                    if (L.Px[row + xx] >> 24 != 0)
                    { if (xx < x0) x0 = xx; if (xx > x1) x1 = xx; if (yy < y0) y0 = yy; if (yy > y1) y1 = yy; }
            }
            if (x1 < 0) { SetStatus("Il livello è vuoto: non c'è niente da spostare."); return false; }
            box = new Rectangle(x0, y0, x1 - x0 + 1, y1 - y0 + 1);
        }

        // fBefore keeps the layer as it was for Cancel and for the undo patch.
        fBefore = (int[])L.Px.Clone();
        int[] lifted = new int[box.Width * box.Height];
        bool any = false;
        for (int yy = 0; yy < box.Height; yy++)
            for (int xx = 0; xx < box.Width; xx++)
            {
                int i = (box.Y + yy) * W + box.X + xx;
                int cov = sel != null ? sel[i] : 255;
                if (cov == 0) continue;
                int o = L.Px[i], a = o >> 24 & 255;
                if (a == 0) continue;
                any = true;
                // A soft selection splits alpha between the float and the layer. With a=255 and
                // cov=128, the float gets 128 and the layer keeps 255*127/255=127.
                lifted[yy * box.Width + xx] = cov == 255 ? o : (o & 0x00FFFFFF) | a * cov / 255 << 24;
                int keep = a * (255 - cov) / 255;      // fuori dalla selezione resta qui
                L.Px[i] = (o & 0x00FFFFFF) | keep << 24;
            }
        // Nothing was lifted, so the layer is restored from fBefore and no transform starts.
        if (!any) { Array.Copy(fBefore, L.Px, L.Px.Length); fBefore = null; SetStatus("La selezione è vuota su questo livello."); return false; }

        doc.FxDefer = true;   // niente effetti mentre si trascina
        fl = new OvLayerFloat { W = box.Width, H = box.Height, Px = lifted };
        // fBase is the layer with the hole punched in it. Every Recomposite draws the float onto a
        // fresh copy of this.
        fBase = (int[])L.Px.Clone();
        fHole = box; fDirty = box; fLayer = L; fSelBefore = sel;
        // The quad starts as the box corners, clockwise from top-left. MoveDown and SelMove rely
        // on indices 0–3 in this order.
        fQuad = new[] { new PointF(box.Left, box.Top), new PointF(box.Right, box.Top), new PointF(box.Right, box.Bottom), new PointF(box.Left, box.Bottom) };
        fActive = true;
        Recomposite();
        UpdateFloatUi();
        return true;
    }

    // Rimette la base sotto il contorno precedente, disegna sopra quello nuovo
    // e ricompone solo la zona toccata.

    void Recomposite()
    {
        int W = doc.W, H = doc.H;
        int[] px = fLayer.Px;

        // Only the area drawn on the previous call is restored from fBase, clipped to the canvas.
        Rectangle vis = Rectangle.Intersect(fDirty, new Rectangle(0, 0, W, H));
        for (int yy = vis.Top; yy < vis.Bottom; yy++) Array.Copy(fBase, yy * W + vis.X, px, yy * W + vis.X, vis.Width);

        // Con la deformazione si disegna la griglia, altrimenti il quadrilatero.
        Rectangle r; int[] warped;
        // With the mesh warp on, the mesh is rendered. Otherwise the float is mapped onto the
        // quad. Both return a buffer and its canvas rectangle r.
        if (wOn) warped = WarpMesh.Render(fl.Px, fl.W, fl.H, wMesh, W, H, out r, 36);
        else warped = Img.Warp(fl.Px, fl.W, fl.H, fQuad, W, H, out r);
        if (warped != null)
            for (int yy = 0; yy < r.Height; yy++)
            {
                int row = (r.Y + yy) * W + r.X;
                for (int xx = 0; xx < r.Width; xx++)
                {
                    int s = warped[yy * r.Width + xx];
                    // Transparent warped pixels are skipped, and the rest go over the base with
                    // Img.Over.
                    if (s >> 24 == 0) continue;
                    px[row + xx] = Img.Over(s, px[row + xx]);
                }
            }

        // Composes the union of the old and new areas, so the ground the float left is repainted
        // too. fDirty then holds the new area for the next call.
        Rectangle upd = warped != null ? Rectangle.Union(vis, r) : vis;
        fDirty = warped != null ? r : Rectangle.Empty;
        fLayer.Touch();
        doc.Compose(upd);
        layersCtl.InvalidateThumbs();
    }

    // Conferma la trasformazione e la registra nella cronologia.
    void CommitFloat()
    {
        if (!fActive) return;

        // A warp still being edited is finalised and redrawn before the commit.
        if (wOn && wLive)       // commit dall'esterno (cambio strumento, deseleziona, ecc.)
        {
            wLive = false;
            WarpClearPrev();
            Recomposite();
        }

        fActive = false; selMode = 0;
        doc.FxDefer = false;     // rimandati per tutto il gesto: compone una volta sola
        Layer L = fLayer;
        int W = doc.W;
        // Effects were deferred during the transform, so a layer with effects is recomposed in
        // full once here.
        if (L.HasFx) { L.Touch(); doc.Compose(); }
        // The patch covers the original hole plus the last drawn area.
        Rectangle upd = fDirty.IsEmpty ? fHole : Rectangle.Union(fHole, fDirty);
        upd = Rectangle.Intersect(upd, new Rectangle(0, 0, W, doc.H));

        byte[] selAfter = null;
        bool warped = wOn;
        // A selection, if there was one, follows the transformed outline: the mesh outline when
        // warped, otherwise the quad.
        if (fSelBefore != null) selAfter = doc.PolyMask(wOn ? wMesh.Outline(8) : fQuad);

        int[] before = fBefore;
        fBefore = null; fBase = null; fl = null;
        if (upd.Width > 0 && upd.Height > 0)
            PushPatch(warped ? "Deformazione" : "Trasformazione", L, upd, before, fSelBefore, selAfter);
        // Dopo PushPatch, altrimenti l'aveva registrato come modifica della sagoma.
        if (selAfter != null) doc.SetSel(selAfter);
        WarpEnded();
        UpdateFloatUi();
        cv.Invalidate();
        layersCtl.Invalidate();
    }

    // Esc: il livello torna com'era prima di sollevarlo.
    void CancelFloat()
    {
        if (!fActive) return;
        doc.FxDefer = false;
        // Restores the layer from fBefore and recomposes the hole and the last drawn area. The
        // selection is left untouched.
        Array.Copy(fBefore, fLayer.Px, fLayer.Px.Length);
        fLayer.Touch();
        Rectangle upd = Rectangle.Union(fHole, fDirty.IsEmpty ? fHole : fDirty);
        doc.Compose(Rectangle.Intersect(upd, new Rectangle(0, 0, doc.W, doc.H)));
        fActive = false; selMode = 0;
        fBefore = null; fBase = null; fl = null;
        WarpEnded();
        UpdateFloatUi();
        cv.Invalidate(); layersCtl.Invalidate();
    }

    // Col livello collegato il muovi passa a LinkedDown; altrimenti solleva e
    // sceglie tra sposta, scala, ruota e angolo libero.
    void MoveDown(PointF p, MouseEventArgs e)
    {
        // A press with no float lifts first. A failed lift, such as on an empty layer, ends the
        // press.
        if (!fActive && CurLinked) { LinkedDown(p, e); return; }
        if (!fActive && !Lift()) return;
        PointF sp = new PointF(e.X, e.Y);
        PointF[] sq = ScrQuad(fQuad);
        int hit = -1;
        {
            double bestD = double.MaxValue;
            for (int i = 0; i < 4; i++)
            {
                // A corner is hit within a 9-pixel screen box. If several corners match, the
                // highest index wins.
                if (Math.Abs(sq[i].X - sp.X) <= 9 && Math.Abs(sq[i].Y - sp.Y) <= 9) hit = i;
                bestD = Math.Min(bestD, Dist(sp, sq[i]));
            }
            // The quad, the press point and the centroid are saved so SelMove computes each step
            // from the press state.
            selQ0 = (PointF[])fQuad.Clone(); selM0 = p; selC0 = Centroid(fQuad);
            // Ctrl on a corner gives free-corner mode 4, and a corner alone gives scale mode 2.
            // Just outside the quad within RotZone of a corner gives rotate mode 3, and anything
            // else gives move mode 1. selDist0 is floored to avoid dividing by zero.
            if (hit >= 0 && (Control.ModifierKeys & Keys.Control) != 0) { selMode = 4; selCorner = hit; }
            else if (hit >= 0) { selMode = 2; selDist0 = Math.Max(0.001, Dist(p, selC0)); }
            else if (!InQuad(sp, sq) && bestD <= RotZone)
            {
                selMode = 3;
                selAng0 = Math.Atan2(p.Y - selC0.Y, p.X - selC0.X);
            }
            else selMode = 1;
        }
        cv.Capture = true;
    }

    /// <summary>
    /// Does nothing without a document or while a transform is already open. Linked layers only get
    /// the hint, and the float starts on the next press.
    /// </summary>
    void BeginFreeTransform()
    {
        if (doc == null) return;
        if (fActive) return;
        SetTool(TMove);
        if (CurLinked) SetStatus("Livello collegato: trascina per spostare, un angolo per ingrandire, appena fuori da un angolo per ruotare.");
        else if (Lift()) SetStatus("Trasformazione: trascina per spostare, un angolo per ridimensionare, appena fuori da un angolo per ruotare, Ctrl + angolo per deformare. Invio = conferma, Esc = annulla.");
    }

    // ---------- storia ----------
    // Istantanee dei livelli per il pennello storia: quella di apertura e
    // quella dello stato scelto nell'elenco. Oltre HistMaxPx non si conservano.

    HistSnap TakeSnap()
    {
        if (doc == null) return null;
        // The product is computed in long so it cannot overflow. 10000×10000×30 is 3e9, past int's
        // range.
        if ((long)doc.W * doc.H * doc.Layers.Count > HistMaxPx) return null;
        HistSnap s = new HistSnap { W = doc.W, H = doc.H };
        // The snapshot is keyed by the Layer object, so layers added later have no entry.
        foreach (Layer L in doc.Layers) s.Px[L] = (int[])L.Px.Clone();
        return s;
    }

    void CaptureOpenSnapshot()
    {
        histOpen = TakeSnap();
        histSel = null;
        histSrcId = 0;
        histSrcLabel = "stato di apertura";
        RefreshHistUi();
        RefreshHistName();
    }

    // Pixel sorgente del pennello storia per il livello, se la sua misura torna.
    int[] HistPx(Layer L)
    {
        // The chosen state is used only when both histSrcId and histSel are set, otherwise the
        // opening snapshot. Null is returned on a canvas size change or a missing or resized
        // layer.
        HistSnap s = histSrcId != 0 && histSel != null ? histSel : histOpen;
        if (s == null || doc == null || s.W != doc.W || s.H != doc.H) return null;
        int[] px;
        return s.Px.TryGetValue(L, out px) && px.Length == L.Px.Length ? px : null;
    }

    // Va al passo k della cronologia, fotografa e torna dove si era.
    HistSnap SnapAtStep(int k)
    {
        if (doc == null) return null;
        CommitFloatSilently();
        int cur = hpos;
        if (k == cur) return TakeSnap();
        HistSnap s;
        if (k < cur)
        {
            // hist[i] moves state i to i+1. From cur=5 to k=2, this undoes 4, 3, 2, takes the
            // snapshot, then redoes 2, 3, 4. hpos is never changed.
            for (int i = cur - 1; i >= k; i--) hist[i].Undo();
            s = TakeSnap();
            for (int i = k; i < cur; i++) hist[i].Redo();
        }
        else
        {
            for (int i = cur; i < k; i++) hist[i].Redo();
            s = TakeSnap();
            for (int i = k - 1; i >= cur; i--) hist[i].Undo();
        }
        doc.Compose();
        RefreshLayerUi();
        cv.Invalidate();
        return s;
    }

    void SetHistSourceRow(int row)
    {
        if (doc == null) return;
        // Row 0 is the opening state, and row r is the state after hist[r-1].
        if (row <= 0)
        {
            if (histOpen == null) { SetStatus("Lo stato di apertura non è stato conservato (immagine molto grande)."); return; }
            histSel = null; histSrcId = 0; histSrcLabel = "stato di apertura";
        }
        else
        {
            if (row > hist.Count) return;
            HistSnap s = SnapAtStep(row);
            if (s == null) { SetStatus("L'immagine è troppo grande per tenere in memoria questo stato."); return; }
            histSel = s;
            // The source is remembered by the action's Id along with a copy of the pixels taken at
            // that step.
            histSrcId = hist[row - 1].Id;
            histSrcLabel = "«" + hist[row - 1].Name + "»";
        }
        if (tool != THist) SetTool(THist);
        RefreshHistName();
        RefreshHistUi();
        SetStatus("Il pennello storia ridipinge con lo " + (row <= 0 ? "stato di apertura" : "stato dopo «" + hist[row - 1].Name + "»") + ". Dipingi sul livello per riportare quel momento.");
    }

    void GoToHistRow(int row)
    {
        if (doc == null) return;
        CommitFloatSilently();
        // The row is clamped to 0..hist.Count. From hpos=3 to row 1, hist[2] and then hist[1] are
        // undone.
        row = Math.Max(0, Math.Min(hist.Count, row));
        if (row == hpos) return;
        while (hpos > row) hist[--hpos].Undo();
        while (hpos < row) hist[hpos++].Redo();
        doc.Compose();
        AfterHistory("Tornato a: " + (row == 0 ? "stato iniziale" : hist[row - 1].Name));
        cv.Invalidate();
    }

    string HistToolName()
    {
        return "Pennello storia (Y): ridipinge con " + histSrcLabel;
    }

    void RefreshHistName()
    {
        if (tool == THist && toolNameLbl != null) toolNameLbl.Text = HistToolName();
    }

    int BuildHistPanel(int x, int y, int w)
    {
        rightPanel.Controls.Add(UI.Lbl("STORIA", x, y, 120, Th.Dim, Th.F8B));
        histHint = UI.Lbl("clic = vai qui • ✎ a sinistra = fonte", x + 62, y + 1, w - 62, Th.Dim, Th.F8);
        rightPanel.Controls.Add(histHint);
        y += 22;
        histList = new ListBox
        {
            Left = x, Top = y, Width = w, Height = 140,
            DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 22,
            BackColor = Th.Bg0, ForeColor = Th.Text, BorderStyle = BorderStyle.None,
            SelectionMode = SelectionMode.None, IntegralHeight = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        histList.DrawItem += DrawHistItem;
        histList.MouseDown += delegate(object s, MouseEventArgs e)
        {
            int row = histList.IndexFromPoint(e.Location);
            if (row < 0 || e.Button != MouseButtons.Left) return;
            // The left 24 pixels, the pencil column, choose the brush source. The rest of the row
            // moves history there.
            if (e.X < 24) SetHistSourceRow(row); else GoToHistRow(row);
        };
        tips.SetToolTip(histList, "Clic su una voce: torna a quello stato della cronologia. Clic sulla matita a sinistra: quello stato sarà la fonte del pennello storia (Y)");
        rightPanel.Controls.Add(histList);
        // Returns the next free y: list top, plus 140 height, plus a 6-pixel gap.
        return y + 146;
    }

    void RefreshHistUi()
    {
        if (histList == null) return;
        histList.BeginUpdate();
        histList.Items.Clear();
        // Row 0 is the opening state, so a list index equals the history position it shows.
        histList.Items.Add("Stato di apertura");
        foreach (HAction a in hist) histList.Items.Add(a.Name);
        histList.EndUpdate();
        if (histList.Items.Count > 0)
        {
            int cur = Math.Max(0, Math.Min(histList.Items.Count - 1, hpos));
            // Scrolls so the current row stays visible with up to five rows above it.
            histList.TopIndex = Math.Max(0, cur - 5);
        }
        histList.Invalidate();
    }
}
