/*
 * Commands of the main window that change the current document or layer: turning a refined
 * selection into a mask, a selection or a cut-out layer; drop and inner shadow styles; the
 * transparent-pixel lock; text layers; whole-image resize, canvas, rotate, flip and crop;
 * clipboard copy and paste; fill and erase; and live adjustments. Most commands call
 * CommitFloatSilently, change pixel or mask arrays, recompose and register undo through Push,
 * PushPatch, PushMaskPatch or MaskCmd. Dialog commands preview by writing straight into the layer,
 * then put the old state back before recording the result, so undo starts from the pre-dialog
 * state. Whole-image commands go through ImageOp, which swaps complete per-layer arrays held in
 * DocState snapshots.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

// Finestra principale: selezione, stili del livello, testo, comandi immagine, appunti e correzioni.
internal partial class PhotoEditor : Form {

    // ---------- Maschera di selezione: raffina con i contorni ----------
    private void RefineSelection() {
        if (doc == null || doc.Current == null) return;
        if (doc.Sel == null) { SetStatus("Fai prima una selezione (per esempio con Seleziona soggetto)."); return; }
        CommitFloatSilently();
        // The selection is cloned so the dialog keeps a fixed source while the preview overwrites
        // d.Sel in place; d and L are captured so the delegates keep using the document and layer
        // that were current when the command began.
        Document d = doc; Layer L = doc.Current; byte[] orig = (byte[])doc.Sel.Clone();
        MaskState pre = GetMaskState(L);               // maschera prima dell'anteprima
        // Each preview first puts back the mask state from before the dialog, then copies the
        // candidate mask byte for byte into the live selection buffer (m must not be longer than
        // d.Sel), then recomposes.
        Action<byte[]> preview = delegate(byte[] m) { SetMaskState(L, pre); if (d.Sel != null) Buffer.BlockCopy(m, 0, d.Sel, 0, m.Length); doc.Compose(); };
        using (RefineDialog rd = new RefineDialog(orig, d.W, d.H, d.SelBounds, preview)) {
            bool ok = rd.ShowDialog(this) == DialogResult.OK;
            // ripristina la maschera com'era prima dell'anteprima
            L.Mask = pre.M; L.MaskOn = pre.On; L.EditMask = pre.Edit; L.Touch(); d.Compose();
            // On cancel nothing is recorded; the restore just above has already brought the mask
            // back.
            if (!ok) { cv.Invalidate(); layersCtl.Invalidate(); return; }
            Cursor = Cursors.WaitCursor;
            try {
                // Output codes as handled below: 1 replaces the selection, 0 applies it as a layer
                // mask, 2 makes a new layer with a mask, 3 makes a new layer with the cut-out
                // baked into alpha.
                byte[] fin = rd.Final(); int output = rd.Output;
                // Returning here still runs the finally block, so the wait cursor is always reset.
                if (output == 1) { SelChange(fin, 0, "Rifinisci selezione"); return; }
                int[] dec = L.Px;
                // Decontamination only feeds the new-layer outputs; otherwise dec stays the same
                // array as L.Px and is cloned below before any change.
                if (rd.Decontaminate && output >= 2) dec = Img.Decontaminate(L.Px, fin, d.W, d.H, 6);
                if (output == 0) {                      // applica come maschera
                    byte[] m = fin;
                    // An existing mask is combined by multiplying: fin 128 with mask 128 gives
                    // 16384 / 255 = 64, so the new mask can only hide more than the old one.
                    if (L.Mask != null) { m = new byte[fin.Length]; for (int i = 0; i < m.Length; i++) m[i] = (byte)((fin[i] * L.Mask[i]) / 255); }
                    // m is captured by the delegate that MaskCmd receives, and it calls InitMask
                    // before copying m into L.Mask.
                    MaskCmd("Maschera dalla selezione", delegate { InitMask(L); Buffer.BlockCopy(m, 0, L.Mask, 0, m.Length); L.MaskOn = true; L.EditMask = true; L.Touch(); doc.Compose(); cv.Invalidate(); layersCtl.Invalidate(); });
                    SetStatus("Maschera applicata: dipingi in nero o bianco sulla maschera per ritoccare il ritaglio."); return;
                }
                // output 2/3: nuovo livello col soggetto ritagliato
                Layer nl = L.Clone(); nl.Px = (int[])dec.Clone(); nl.Name = L.Name + (output == 3 ? " ritagliato" : " con maschera");
                // Clone copies the source layer's mask, so it is dropped here and set again only
                // for output 2.
                nl.Mask = null; nl.EditMask = false;
                // Output 3 scales each pixel's alpha by the refined selection and, when the source
                // mask is on, by that mask too; output 2 keeps the pixels and attaches fin as an
                // editable mask instead.
                if (output == 3) {                       // ritaglio "rigido": soggetto, non sfumature
                    for (int i = 0; i < nl.Px.Length; i++) {
                        // Example: alpha 255 with fin 128 gives 128; a mask value of 128 then
                        // gives 64.
                        int px = nl.Px[i]; int a = ((px >> 24) & 0xFF) * fin[i] / 255;
                        if (L.Mask != null && L.MaskOn) a = a * L.Mask[i] / 255;
                        // RGB is kept and only the alpha byte is replaced; a never exceeds 255, so
                        // the shift stays within the top byte.
                        nl.Px[i] = (px & 0xFFFFFF) | (a << 24);
                    }
                } else { nl.Mask = fin; nl.MaskOn = true; nl.EditMask = true; }              // ha maschera vera: raffinabile e ritoccabile
                // The new layer goes at index doc.Cur + 1, just above the source layer.
                AddLayerObj(nl, output == 3 ? "Ritaglia soggetto" : "Nuovo livello con maschera", doc.Cur + 1);
                SetStatus("Creato un nuovo livello con il soggetto ritagliato.");
            } finally { Cursor = Cursors.Default; }
        }
    }

    // ---------- Stile del livello (ombra esterna + ombra interna) ----------
    private static ShadowFx CloneFx(ShadowFx f) { return f == null ? null : f.Clone(); }

    // Applica lo stile (senza registrare undo): usato da anteprima e da annullo.
    private void SetFx(Layer L, ShadowFx drop, ShadowFx inner) {
        // Effects are cloned so the layer never shares a ShadowFx object with the dialog, the
        // effects clipboard or an undo snapshot.
        L.Drop = CloneFx(drop); L.Inner = CloneFx(inner);
        doc.Compose(); layersCtl.Invalidate(); cv.Invalidate(); RefreshLayerUi();
    }

    /// <summary>
    /// Old and new effects are cloned once, applied, and kept by the undo and redo closures; SetFx
    /// clones again on every apply, so later edits to the layer cannot change these snapshots.
    /// </summary>
    private void FxCmd(string name, Layer L, ShadowFx nd, ShadowFx ni) {
        ShadowFx od = CloneFx(L.Drop), oi = CloneFx(L.Inner), cd = CloneFx(nd), ci = CloneFx(ni);
        SetFx(L, cd, ci);
        Push(name, delegate { SetFx(L, od, oi); }, delegate { SetFx(L, cd, ci); });
    }

    private void LayerStyle() {
        if (doc == null || doc.Current == null) return;
        CommitFloatSilently();
        Layer L = doc.Current;
        ShadowFx od = CloneFx(L.Drop), oi = CloneFx(L.Inner);
        // The preview writes the layer directly and records nothing; the final change is recorded
        // after the dialog closes.
        Action<ShadowFx, ShadowFx> preview = delegate(ShadowFx ad, ShadowFx ai) {
            L.Drop = CloneFx(ad); L.Inner = CloneFx(ai); doc.Compose(); cv.Invalidate(); layersCtl.Invalidate();
        };
        using (StyleDialog d = new StyleDialog(od, oi, preview)) {
            if (d.ShowDialog(this) == DialogResult.OK) {
                // The old effects are put back before FxCmd, so FxCmd captures the pre-dialog
                // state as the undo target instead of the last preview.
                ShadowFx nd = d.Drop, ni = d.Inner; L.Drop = od; L.Inner = oi;
                // An undo entry is made only if a new effect is on or the layer had effects
                // before; otherwise SetFx just reapplies od and oi, which are null in that case.
                if ((nd != null && nd.On) || (ni != null && ni.On) || od != null || oi != null) FxCmd("Stile del livello", L, nd, ni); else SetFx(L, od, oi);
            } else { L.Drop = od; L.Inner = oi; doc.Compose(); cv.Invalidate(); layersCtl.Invalidate(); }
        }
    }

    private void CopyFx() {
        if (doc == null || doc.Current == null) return;
        Layer L = doc.Current;
        if (!L.HasFx) { SetStatus("Questo livello non ha effetti da copiare."); return; }
        // fxClipFull separates "something was copied" from an empty clipboard, since both stored
        // effects may be null; copying requires HasFx.
        fxClipDrop = CloneFx(L.Drop); fxClipInner = CloneFx(L.Inner); fxClipFull = true;
        SetStatus("Effetti copiati: selezionane un altro livello e usa Livello > Stile del livello > Incolla effetti.");
    }

    private void PasteFx() {
        if (doc == null || doc.Current == null) return;
        if (!fxClipFull) { SetStatus("Prima copia gli effetti da un livello."); return; }
        FxCmd("Incolla effetti", doc.Current, fxClipDrop, fxClipInner);
        SetStatus("Effetti incollati sul livello.");
    }

    /// <summary>
    /// Removing effects goes through FxCmd with nulls, so it can be undone; layers without effects
    /// are left alone and no entry is made.
    /// </summary>
    private void ClearFx() { if (doc == null || doc.Current == null || !doc.Current.HasFx) return; FxCmd("Elimina effetti", doc.Current, null, null); }

    /// <summary>
    /// Values under 90 s are rounded up in seconds, longer ones in whole minutes: 45.2 gives "46
    /// s", 150 gives "3 min"; negative input is clamped to "0 s".
    /// </summary>
    private static string FmtSec(double s) { s = Math.Max(0, s); return s < 90 ? Math.Ceiling(s).ToString("0") + " s" : Math.Ceiling(s / 60).ToString("0") + " min"; }

    // Dentro r ripristina l'alfa originale: i pixel che erano trasparenti restano trasparenti.
    private static void RestoreAlpha(int[] px, int[] orig, Rectangle r, int W) {
        // W is the row stride. New RGB is kept with the original alpha, and any pixel whose
        // original alpha was 0 becomes fully zero; the uint cast makes the shift unsigned.
        for (int y = r.Top; y < r.Bottom; y++) { int b = y * W; for (int x = r.Left; x < r.Right; x++) { int i = b + x; px[i] = (px[i] & 0xFFFFFF) | (orig[i] & unchecked((int)0xFF000000)); if ((uint)orig[i] >> 24 == 0) px[i] = 0; } }
    }

    // ---------- Blocca pixel trasparenti: colorare solo il contenuto già presente ----------
    private void SetLockAlpha(Layer L, bool v) { L.LockAlpha = v; RefreshLayerUi(); }

    /// <summary>
    /// A null want toggles the lock; asking for the value already set returns early, so no undo
    /// entry is pushed.
    /// </summary>
    private void ToggleLockAlpha(bool? want) {
        if (doc == null || doc.Current == null) return;
        Layer L = doc.Current; bool nv = want != null ? want.Value : !L.LockAlpha;
        if (nv == L.LockAlpha) return;
        bool ov = L.LockAlpha;
        SetLockAlpha(L, nv);
        Push(nv ? "Blocca pixel trasparenti" : "Sblocca pixel trasparenti", delegate { SetLockAlpha(L, ov); }, delegate { SetLockAlpha(L, nv); });
        SetStatus(nv ? "Pixel trasparenti bloccati: si scrive solo sulla parte visibile del livello." : "Pixel trasparenti sbloccati.");
    }

    // ---------- Testo: nuovo livello col testo disegnato nel punto indicato ----------
    private void AddTextLayer(string text, string font, float size, FontStyle style, PointF p) {
        CommitFloatSilently(); int W = doc.W, H = doc.H;
        // GraphicsUnit.Pixel makes size a height in image pixels rather than points.
        using (Font f = new Font(font, size, style, GraphicsUnit.Pixel))
        using (Bitmap mb = new Bitmap(1, 1)) using (Graphics mg = Graphics.FromImage(mb)) {
            // The 1x1 bitmap only provides a Graphics for measuring; the +4 leaves the 2-pixel
            // margin on each side used by DrawString at (2, 2).
            SizeF m = mg.MeasureString(text, f); int w = (int)Math.Ceiling(m.Width) + 4, h = (int)Math.Ceiling(m.Height) + 4; if (w < 1 || h < 1) return;
            using (Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb)) {                                                      // antialiasing grigio: niente alone
                // Text is drawn in the current fg colour onto a transparent 32-bit ARGB bitmap.
                using (Graphics g = Graphics.FromImage(bmp)) { g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit; using (SolidBrush br = new SolidBrush(fg)) g.DrawString(text, f, br, 2, 2); }
                int bw, bh; int[] px = PxIO.FromBitmap(bmp, out bw, out bh);
                // The layer name is the text cut to its first 24 characters.
                Layer nl = new Layer(text.Length > 24 ? text.Substring(0, 24) : text, W, H);
                int ox = (int)Math.Round(p.X), oy = (int)Math.Round(p.Y);
                // The rendered block is copied to the rounded point p; rows and columns outside
                // the canvas are skipped, so text near an edge is clipped.
                for (int y = 0; y < bh; y++) { int dy = oy + y; if (dy < 0 || dy >= H) continue; for (int x = 0; x < bw; x++) { int dx = ox + x; if (dx < 0 || dx >= W) continue; nl.Px[dy * W + dx] = px[y * bw + x]; } }
                AddLayerObj(nl, "Testo", doc.Cur + 1); cv.Invalidate();
            }
        }
    }

    // ---------- Comandi immagine: dimensione, canvas, ruota, rifletti, ritaglia ----------
    // Stato del documento (livelli con pixel, maschere e collegamenti): serve ad annullare i comandi immagine.
    private DocState CaptureState() {
        // Only references are stored: the layer list is copied, but each pixel array, mask and
        // link is the layer's own object. Restoring works for ImageOp because it gives layers new
        // arrays instead of writing into the old ones.
        DocState s = new DocState { W = doc.W, H = doc.H, Cur = doc.Cur, Layers = new List<Layer>(doc.Layers), Px = new List<int[]>(), Masks = new List<byte[]>(), Links = new List<LinkedSrc>() };
        foreach (Layer L in doc.Layers) { s.Px.Add(L.Px); s.Masks.Add(L.Mask); s.Links.Add(L.Linked); }
        return s;
    }

    private void ApplyState(DocState s) {
        // When the size matches, only the selection is cleared.
        if (s.W != doc.W || s.H != doc.H) doc.Resize(s.W, s.H); else doc.SetSel(null);
        doc.MaskView = null;
        doc.Layers.Clear();
        // The same Layer objects are put back in saved order with their saved arrays; Touch runs
        // on each after its arrays are reassigned.
        for (int i = 0; i < s.Layers.Count; i++) {
            Layer L = s.Layers[i];
            L.Px = s.Px[i];
            L.Mask = s.Masks != null ? s.Masks[i] : null;
            L.Linked = s.Links != null ? s.Links[i] : null;
            L.Touch();
            doc.Layers.Add(L);
        }
        // Cur is clamped to the restored list; with no layers Count - 1 is -1 and the Max gives 0.
        doc.Cur = Math.Max(0, Math.Min(doc.Layers.Count - 1, s.Cur));
        doc.Compose(); RefreshLayerUi(); cv.Invalidate();
    }

    // Applica fn a pixel e maschere di ogni livello (nuova dimensione nw x nh), con annullo.
    private void ImageOp(string name, int nw, int nh, Func<int[], int[]> fn) {
        if (doc == null) return;
        CommitFloatSilently();
        DocState s0 = CaptureState();
        // s1 shares the Layer objects with s0 and differs only in the arrays. Each link is null in
        // the new state, so transformed layers lose Linked until undo restores it from s0.
        DocState s1 = new DocState { W = nw, H = nh, Cur = doc.Cur, Layers = new List<Layer>(doc.Layers), Px = new List<int[]>(), Masks = new List<byte[]>(), Links = new List<LinkedSrc>() };
        foreach (Layer L in doc.Layers) {
            s1.Links.Add(null);
            s1.Px.Add(fn(L.Px));
            // Masks are turned into pixel arrays so the same fn can transform them, then converted
            // back.
            s1.Masks.Add(L.Mask != null ? FileIO.PxToMask(fn(FileIO.MaskToPx(L.Mask))) : null);
        }
        bool dimCh = nw != doc.W || nh != doc.H;
        ApplyState(s1);
        // The view is refitted only when width or height changed, and again on undo and redo.
        if (dimCh) FitView(false);
        Push(name, delegate { ApplyState(s0); if (dimCh) FitView(false); }, delegate { ApplyState(s1); if (dimCh) FitView(false); });
    }

    private void ImageSize() {
        if (doc == null) return;
        using (ImageSizeDialog d = new ImageSizeDialog(doc.W, doc.H)) {
            if (d.ShowDialog(this) != DialogResult.OK) return;
            // ow and oh are captured now because ImageOp changes doc.W and doc.H before the
            // delegate is called for later layers.
            int ow = doc.W, oh = doc.H; var sm = d.Smooth;
            Cursor = Cursors.WaitCursor;
            try {
                ImageOp("Dimensione immagine", d.NewW, d.NewH, delegate(int[] px) { return Img.Resize(px, ow, oh, d.NewW, d.NewH, sm); });
            } finally { Cursor = Cursors.Default; }
        }
    }

    private void CanvasSize() {
        if (doc == null) return;
        using (CanvasSizeDialog d = new CanvasSizeDialog(doc.W, doc.H)) {
            if (d.ShowDialog(this) != DialogResult.OK) return;
            int ow = doc.W, oh = doc.H, nw = d.NewW, nh = d.NewH;
            // Anchor 0 pins the left edge, 1 centres, 2 pins the right. Example: ow 100, nw 160,
            // centred gives dx 30; nw 60 gives dx -20, cutting 20 pixels off each side.
            int dx = d.AnchorX == 0 ? 0 : d.AnchorX == 1 ? (nw - ow) / 2 : nw - ow;
            int dy = d.AnchorY == 0 ? 0 : d.AnchorY == 1 ? (nh - oh) / 2 : nh - oh;
            ImageOp("Dimensione tela", nw, nh, delegate(int[] px) {
                int[] o = new int[nw * nh];
                for (int y = 0; y < oh; y++) {
                    int ty = y + dy; if (ty < 0 || ty >= nh) continue;
                    // Source pixels that land outside the new canvas are skipped; new areas stay
                    // 0, fully transparent.
                    for (int x = 0; x < ow; x++) { int tx = x + dx; if (tx < 0 || tx >= nw) continue; o[ty * nw + tx] = px[y * ow + x]; }
                }
                return o;
            });
        }
    }

    private void RotateImg(bool cw) {
        if (doc == null) return;
        int w = doc.W, h = doc.H;
        // Width and height are swapped for the rotated image.
        ImageOp("Ruota immagine", h, w, delegate(int[] px) {
            int[] o = new int[w * h];
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) {
                // New width is h. With w 4, h 2: clockwise, the source top-left (0, 0) goes to (1,
                // 0), the new top-right; counter-clockwise it goes to (0, 3), the new bottom-left.
                int nx = cw ? h - 1 - y : y, ny = cw ? x : w - 1 - x;
                o[ny * h + nx] = px[y * w + x];
            }
            return o;
        });
    }

    private void FlipImg(bool horiz) {
        if (doc == null) return;
        int w = doc.W, h = doc.H;
        ImageOp("Rifletti immagine", w, h, delegate(int[] px) {
            int[] o = new int[w * h];
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) {
                // Each output pixel reads its mirrored source: horizontal reverses x within the
                // row, vertical reverses the row order.
                int sx = horiz ? w - 1 - x : x, sy = horiz ? y : h - 1 - y;
                o[y * w + x] = px[sy * w + sx];
            }
            return o;
        });
    }

    private void CropToSel() {
        if (doc == null || doc.Sel == null) { SetStatus("Fai prima una selezione da usare come ritaglio."); return; }
        // w is the old width, used as the source stride; the new size is the selection bounds.
        Rectangle r = doc.SelBounds; int w = doc.W;
        ImageOp("Ritaglia", r.Width, r.Height, delegate(int[] px) {
            int[] o = new int[r.Width * r.Height];
            // Each output row is one contiguous copy from the source row at offset r.X.
            for (int y = 0; y < r.Height; y++) Array.Copy(px, (r.Y + y) * w + r.X, o, y * r.Width, r.Width);
            return o;
        });
    }

    // ---------- Appunti ----------
    private void CopySel(bool cut) {
        if (doc == null || doc.Current == null) return;
        CommitFloatSilently();
        Layer L = doc.Current; Rectangle r = doc.WorkRect;
        // An empty work rectangle means there is nothing to copy.
        if (r.Width <= 0) return;
        int[] px = new int[r.Width * r.Height];
        for (int y = 0; y < r.Height; y++) for (int x = 0; x < r.Width; x++) {
            // The selection value weights alpha: alpha 200 with selection 128 gives 100; without a
            // selection s is 255 and alpha is kept.
            int i = (r.Y + y) * doc.W + r.X + x; int s = doc.Sel != null ? doc.Sel[i] : 255;
            int c = L.Px[i]; int a = ((c >> 24) & 0xFF) * s / 255;
            px[y * r.Width + x] = (c & 0xFFFFFF) | (a << 24);
        }
        try {
            using (Bitmap bmp = PxIO.ToBitmap(px, r.Width, r.Height)) {
                DataObject data = new DataObject();
                // The image is stored in the clipboard as PNG bytes under the "PNG" format, which
                // PasteImage reads first, together with a standard bitmap image.
                using (MemoryStream ms = new MemoryStream()) { bmp.Save(ms, ImageFormat.Png); data.SetData("PNG", ms.ToArray()); }
                // A copy, because the clipboard may read the image after bmp is disposed.
                data.SetImage((Bitmap)bmp.Clone());
                // Passing true keeps the data on the clipboard after the application exits.
                Clipboard.SetDataObject(data, true);
            }
            // The source rectangle and clipboard sequence number are saved so a later paste can
            // tell that the clipboard is unchanged.
            lastCopyRect = r; lastCopySeq = Native.GetClipboardSequenceNumber();     // per incollare nello stesso punto
            SetStatus(cut ? "Tagliato negli appunti." : "Copiato negli appunti.");
        } catch (Exception ex) { SetStatus("Appunti non disponibili: " + ex.Message); return; }
        // Cut clears only after a successful copy, because the catch block returns before this
        // line.
        if (cut) ClearSel();
    }

    private void PasteImage() {
        if (doc == null) return;
        CommitFloatSilently();
        Bitmap bmp = null;
        try {
            IDataObject data = Clipboard.GetDataObject();
            if (data == null) return;
            if (data.GetDataPresent("PNG")) {
                object o = data.GetData("PNG");
                byte[] bytes = o as byte[];
                // The "PNG" data may come back as a byte array or a MemoryStream, depending on who
                // put it there.
                if (bytes == null && o is MemoryStream) bytes = ((MemoryStream)o).ToArray();
                // new Bitmap(b) makes a copy that stays valid after the stream and the decoded
                // bitmap are disposed.
                if (bytes != null) using (MemoryStream ms = new MemoryStream(bytes)) using (Bitmap b = new Bitmap(ms)) bmp = new Bitmap(b);
            }
            if (bmp == null && Clipboard.ContainsImage()) using (Image img = Clipboard.GetImage()) { if (img != null) bmp = new Bitmap(img); }
            if (bmp == null) { SetStatus("Negli appunti non c'è un'immagine."); return; }
        } catch (Exception ex) { SetStatus("Appunti non disponibili: " + ex.Message); return; }
        using (bmp) {
            int bw, bh; int[] px = PxIO.FromBitmap(bmp, out bw, out bh);
            int W = doc.W, H = doc.H;
            Layer nl = new Layer("Incollato", W, H);
            // The paste is centred on the middle of the visible canvas, or on the image centre if
            // that point is outside the image.
            PointF c = ScrToImg(new PointF(cv.Width / 2f, cv.Height / 2f));
            if (!InImg(c)) c = new PointF(W / 2f, H / 2f);
            // Example: centre (400, 300) with a 200 x 100 image gives top-left (300, 250).
            int ox = (int)Math.Round(c.X - bw / 2.0), oy = (int)Math.Round(c.Y - bh / 2.0);
            // If the clipboard sequence number has not changed since our copy and the size
            // matches, the paste goes back to the original position.
            bool same = lastCopySeq != 0 && Native.GetClipboardSequenceNumber() == lastCopySeq && bw == lastCopyRect.Width && bh == lastCopyRect.Height;
            if (same) { ox = lastCopyRect.X; oy = lastCopyRect.Y; }
            for (int y = 0; y < bh; y++) { int dy = oy + y; if (dy < 0 || dy >= H) continue; for (int x = 0; x < bw; x++) { int dx = ox + x; if (dx >= 0 && dx < W) nl.Px[dy * W + dx] = px[y * bw + x]; } }
            AddLayerObj(nl, "Incolla", doc.Cur + 1);
            SetTool(TMove);
            cv.Invalidate();
            SetStatus(same ? "Incollato in un nuovo livello, nello stesso punto da cui è stato copiato." : "Incollato in un nuovo livello: usa Sposta per posizionarlo.");
        }
    }

    // ---------- Elimina / riempi selezione ----------
    private void ClearSel() {
        if (doc == null || doc.Current == null) return;
        // When fActive is set, fl.Px is replaced by a zeroed array of the same length, then
        // Recomposite and CommitFloat run instead of the erase path.
        if (fActive) { fl.Px = new int[fl.Px.Length]; Recomposite(); CommitFloat(); }
        else FillSelCore("Elimina", 0, true);
    }

    /// <summary>
    /// Builds an opaque ARGB value: RGB(255, 128, 0) becomes 0xFFFF8000.
    /// </summary>
    private void FillSel(Color c) { FillSelCore("Riempi", unchecked((int)0xFF000000) | c.R << 16 | c.G << 8 | c.B, false); }

    private void FillSelCore(string name, int color, bool erase) {
        if (doc == null || doc.Current == null) return;
        CommitFloatSilently();
        Layer L = doc.Current;
        if (!L.Visible) return;
        // Pixel editability is checked only when painting pixels, not the mask.
        if (!EditingMask && !PixelsEditable(L, "modificarne i pixel")) return;
        Rectangle r = doc.WorkRect; int W = doc.W;
        if (EditingMask) {                              // sulla maschera: luminosità del colore (nero se si elimina)
            // On the mask, fill uses the colour's luminance and erase uses 0, which is black.
            byte v = erase ? (byte)0 : (byte)Lum(Color.FromArgb(color));
            byte[] old = (byte[])L.Mask.Clone();
            for (int y = r.Top; y < r.Bottom; y++) for (int x = r.Left; x < r.Right; x++) {
                int i = y * W + x; int s = doc.Sel != null ? doc.Sel[i] : 255; if (s == 0) continue;
                // Blend toward v by selection strength: old 200, v 0, s 128 gives 200 - 25600 /
                // 255 = 100.
                L.Mask[i] = (byte)(old[i] + (v - old[i]) * s / 255);
            }
            L.Touch(); doc.Compose(r); PushMaskPatch(name, L, r, old); cv.Invalidate();
        } else {
            int[] old = (int[])L.Px.Clone();
            // With the lock on, erasing is refused because it would only touch pixels that are
            // already transparent.
            if (L.LockAlpha && erase) { SetStatus("I pixel trasparenti sono bloccati: sblocca il livello per eliminare il contenuto."); return; }
            for (int y = r.Top; y < r.Bottom; y++) for (int x = r.Left; x < r.Right; x++) {
                int i = y * W + x; int s = doc.Sel != null ? doc.Sel[i] : 255; if (s == 0) continue;
                // With the lock on, transparent pixels are skipped and filled pixels keep their
                // alpha, taking only the blended RGB.
                if (L.LockAlpha && (uint)old[i] >> 24 == 0) continue;
                L.Px[i] = erase ? Img.Lerp(old[i], 0, s) : L.LockAlpha ? (old[i] & unchecked((int)0xFF000000)) | (Img.Lerp(old[i], color, s) & 0xFFFFFF) : Img.Lerp(old[i], color, s);
            }
            // old holds the whole layer, and PushPatch uses it with r as the state to restore.
            L.Touch(); doc.Compose(r); PushPatch(name, L, r, old, null, null); cv.Invalidate();
        }
    }

    // ---------- Correzioni: dialogo con anteprima dal vivo ----------
    private void RunAdjust(string title, AdjParam[] ps, Processor proc) {
        // The editability check runs first, then the mask message, and only then the null guard.
        if (doc != null && doc.Current != null && !EditingMask && !PixelsEditable(doc.Current, "applicare questa correzione")) return;
        if (EditingMask) { SetStatus("Sei sulla maschera: clicca l'anteprima del livello per applicare le correzioni ai pixel."); return; }
        if (doc == null || doc.Current == null) return;
        CommitFloatSilently();
        Layer L = doc.Current;
        if (!L.Visible) { SetStatus("Il livello selezionato è nascosto."); return; }
        Rectangle r = doc.WorkRect; int W = doc.W, H = doc.H;
        // Every preview recomputes from orig, the full clone made before the dialog, so moving a
        // slider never stacks effects; mask is the selection at opening time.
        int[] orig = (int[])L.Px.Clone(); byte[] mask = doc.Sel; Document d = doc;
        Action<double[]> preview = delegate(double[] v) {
            // proc reads orig and writes L.Px within r, weighted by mask.
            proc(orig, L.Px, W, H, r, mask, v);
            if (L.LockAlpha) RestoreAlpha(L.Px, orig, r, W);
            L.Touch(); d.Compose(r); cv.Invalidate();
        };
        using (AdjustDialog dlg = new AdjustDialog(title, ps, preview)) {
            // On OK the last preview stays in the layer and orig is recorded as the before-state
            // for r.
            if (dlg.ShowDialog(this) == DialogResult.OK) { dlg.ApplyPreview(); PushPatch(title, L, r, orig, null, null); }
            else {
                // On cancel only the rows of r are copied back from orig, the only area the
                // preview wrote.
                for (int y = r.Top; y < r.Bottom; y++) Array.Copy(orig, y * W + r.X, L.Px, y * W + r.X, r.Width);
                L.Touch(); d.Compose(r); cv.Invalidate(); layersCtl.Invalidate();
            }
        }
    }

    /// <summary>
    /// The single-step version without a dialog: fn maps one pixel value to another and is applied
    /// once through the selection.
    /// </summary>
    private void QuickAdjust(string name, Func<int, int> fn) {
        if (doc != null && doc.Current != null && !EditingMask && !PixelsEditable(doc.Current, "applicare questa correzione")) return;
        if (EditingMask) { SetStatus("Sei sulla maschera: clicca l'anteprima del livello per applicare le correzioni ai pixel."); return; }
        if (doc == null || doc.Current == null) return;
        CommitFloatSilently();
        Layer L = doc.Current;
        if (!L.Visible) return;
        Rectangle r = doc.WorkRect;
        int[] old = (int[])L.Px.Clone();
        Img.Apply(old, L.Px, doc.W, r, doc.Sel, fn);
        if (L.LockAlpha) RestoreAlpha(L.Px, old, r, doc.W);
        L.Touch(); doc.Compose(r); PushPatch(name, L, r, old, null, null); cv.Invalidate();
    }

    private void AdjBrightness() {
        AdjParam[] ps = new AdjParam[] { new AdjParam("Luminosità", -100, 100, 0, 0), new AdjParam("Contrasto", -100, 100, 0, 0) };
        // Slider values arrive as doubles and are truncated to int for BrightnessContrast.
        RunAdjust("Luminosità / Contrasto", ps, (s, d, W, H, r, m, v) => Img.Apply(s, d, W, r, m, Img.BrightnessContrast((int)v[0], (int)v[1])));
    }

    private void AdjHue() {
        AdjParam[] ps = new AdjParam[] { new AdjParam("Tonalità", -180, 180, 0, 0), new AdjParam("Saturazione", -100, 100, 0, 0), new AdjParam("Luminosità", -100, 100, 0, 0) };
        // Hue runs from -180 to 180, saturation and lightness from -100 to 100, passed to HueSat
        // in that order.
        RunAdjust("Tonalità / Saturazione", ps, (s, d, W, H, r, m, v) => Img.Apply(s, d, W, r, m, Img.HueSat((int)v[0], (int)v[1], (int)v[2])));
    }
}
