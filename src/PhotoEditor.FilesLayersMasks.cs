/*
 * Implements the editor's undo records for pixel, mask and selection changes, the document
 * lifecycle (new, open, save, export, close) and the layer and layer-mask commands. Most commands
 * follow one pattern: change the document first, recompose, repaint, then call Push with two
 * closures. The first closure restores the earlier state and the second reapplies the change; they
 * capture the layer objects and arrays involved. Commands that change the document usually call
 * CommitFloatSilently first, so floating content is settled before layers move or the document is
 * replaced. Saving chooses its target from LinkPath, SourcePath and Path, which OpenFile and
 * OpenLinked set.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;

partial class PhotoEditor : Form
{
    /// <summary>
    /// Refresh step run by the layer-command undo and redo closures, which pass null as the
    /// message.
    /// </summary>
    void AfterHistory(string msg)
    {
        // Only the Dirty assignment depends on the null check; UpdateTitle and SetStatus run even
        // without a document.
        if (doc != null) doc.Dirty = true; UpdateTitle(); SetStatus(msg);
        RefreshLayerUi();
        RefreshHistUi();
    }

    /* ---------- generic patch undo (pixel-modifying ops) ------------- */

    void PushPatch(string name, Layer L, Rectangle r, int[] beforeFull, byte[] selBefore, byte[] selAfter)
    {
        // Clips the touched area to the canvas; if nothing is left, no history entry is recorded.
        r = Rectangle.Intersect(r, new Rectangle(0, 0, doc.W, doc.H));
        if (r.Width <= 0 || r.Height <= 0) return;
        // b takes the old pixels from beforeFull and a takes the current pixels of L, so callers
        // pass a full-size copy made before the edit and call this after L.Px changed. With r =
        // (10,5,3,2) and W = 100, row 0 copies 3 ints from offset 510 and row 1 from offset 610.
        int W = doc.W; int[] b = new int[r.Width * r.Height]; int[] a = new int[r.Width * r.Height];
        for (int y = 0; y < r.Height; y++)
        {
            Array.Copy(beforeFull, (r.Y + y) * W + r.X, b, y * r.Width, r.Width);
            Array.Copy(L.Px, (r.Y + y) * W + r.X, a, y * r.Width, r.Width);
        }
        // A change in selection is detected by reference, so the selection is swapped back only
        // when the operation installed a new array.
        bool selCh = !ReferenceEquals(selBefore, selAfter);
        Action<int[]> apply = (arr) =>
        {
            for (int y = 0; y < r.Height; y++) Array.Copy(arr, y * r.Width, L.Px, (r.Y + y) * W + r.X, r.Width);
            L.Touch();
            // The reference test on arr decides which of the two saved selections goes with the
            // restored pixels.
            if (selCh) doc.Sel = arr == b ? selBefore : selAfter;
            doc.Compose(); cv.Invalidate();
        };
        Push(name, () => apply(b), () => apply(a));
    }

    /// <summary>
    /// A null mask clears the selection and does nothing when there is none; otherwise mode is
    /// handed on to ApplySel.
    /// </summary>
    void SelChange(byte[] mask, int mode, string name)
    {
        if (doc == null) return;
        byte[] oldSel = doc.Sel;
        if (mask == null) { if (oldSel == null) return; doc.SetSel(null); }
        else doc.ApplySel(mask, mode);
        byte[] newSel = doc.Sel;
        // If ApplySel left the same array in place, nothing is recorded.
        if (ReferenceEquals(oldSel, newSel)) return;
        // Each undo or redo passes SetSel a fresh copy made by ToArray, so oldSel and newSel stay
        // intact however often the history is replayed.
        Push(name, () => { doc.SetSel(oldSel?.ToArray()); cv.Invalidate(); }, () => { doc.SetSel(newSel?.ToArray()); cv.Invalidate(); });
        cv.Invalidate();
    }

    /// <summary>
    /// Full-coverage mask: W*H bytes, each set to 255.
    /// </summary>
    byte[] AllMask() { var m = new byte[doc.W * doc.H]; for (int i = 0; i < m.Length; i++) m[i] = 255; return m; }

    void InvertSelection()
    {
        if (doc == null) return;
        // Unlike SelChange, this records an entry without comparing the old and new selection.
        byte[] o = doc.Sel; doc.InvertSel(); byte[] n = doc.Sel;
        Push("Inverti selezione", () => { doc.SetSel(o?.ToArray()); cv.Invalidate(); }, () => { doc.SetSel(n?.ToArray()); cv.Invalidate(); });
        cv.Invalidate();
    }

    /* ---------- document lifecycle & picture I/O ---------------------- */

    bool ConfirmDiscard()
    {
        // Returns true when the caller may drop the document, and false to cancel.
        if (doc == null || !doc.Dirty) return true;
        var ans = MessageBox.Show(this, "Il documento \"" + docName + "\" ha modifiche non salvate. Vuoi salvarle?",
            "Nice Photo Editor", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (ans == DialogResult.Cancel) return false;
        // After Yes, the caller may go on only if the save cleared Dirty. A cancelled save dialog
        // or a failed write keeps the document and aborts the caller.
        if (ans == DialogResult.Yes) { SaveDoc(false); return !doc.Dirty; }
        return true;
    }

    /// <summary>
    /// Floating content is committed before the old document is disposed. History, polygon points,
    /// selection mode and stroke state are then reset, because they belong to the old document.
    /// </summary>
    void ReplaceDoc(Document nd, string name)
    {
        CommitFloatSilently();
        if (doc != null) doc.Dispose();
        doc = nd; docName = name; hist.Clear(); hpos = 0; pPoly.Clear(); selMode = 0; stroking = false;
        cvInit = true; FitView(false); cvInit = false;
        UpdateAll();
        CaptureOpenSnapshot();
        // The status text uses the singular label for one layer and the plural for more, e.g.
        // "1920 x 1080 px, 3 livelli".
        SetStatus(doc.W + " x " + doc.H + " px, " + doc.Layers.Count + (doc.Layers.Count == 1 ? " livello" : " livelli"));
    }

    void NewDocument()
    {
        if (!ConfirmDiscard()) return;
        using (var d = new NewDocDialog(Cfg.GetInt("NewW", 1920), Cfg.GetInt("NewH", 1080)))
        {
            if (d.ShowDialog(this) != DialogResult.OK) return;
            Cfg.Set("NewW", d.DocW); Cfg.Set("NewH", d.DocH);
            var nd = new Document(d.DocW, d.DocH);
            var bg = new Layer("Sfondo", d.DocW, d.DocH);
            // The colour is packed as opaque ARGB: fg (255,128,0) gives 0xFFFF8000. Bg 0 gives -1,
            // with all bits set. Bg 2 uses the foreground colour, Bg 3 the background colour, and
            // any other value gives 0.
            int fill = d.Bg == 0 ? -1 : (d.Bg == 2 ? ((int)(0xFF000000u | (uint)((fg.R << 16) | (fg.G << 8) | fg.B))) :
                       (d.Bg == 3 ? ((int)(0xFF000000u | (uint)((bgc.R << 16) | (bgc.G << 8) | bgc.B))) : 0));
            // A fill of 0 leaves the layer's pixels as the Layer constructor made them.
            if (fill != 0) for (int i = 0; i < bg.Px.Length; i++) bg.Px[i] = fill;
            nd.Layers.Add(bg); nd.Cur = 0; nd.Compose();
            // Dirty is cleared after ReplaceDoc, so closing an untouched new document does not
            // prompt.
            ReplaceDoc(nd, "Senza titolo"); doc.Dirty = false; UpdateTitle();
        }
    }

    void OpenDialog()
    {
        // The first filter entry lists every readable extension; the others narrow the list by
        // format.
        using (var d = new OpenFileDialog { Filter = "Tutte le immagini|*.npe;*.psd;*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff;*.svg;*.svgz;*.ai;*.pdf|" +
            "Progetto Nice Photo Editor|*.npe|Photoshop|*.psd|Vettoriali (SVG, AI, PDF)|*.svg;*.svgz;*.ai;*.pdf|PNG|*.png|JPEG|*.jpg;*.jpeg|WebP|*.webp|Tutti i file|*.*",
            InitialDirectory = Cfg.GetStr("OpenDir", null) })
        {
            if (d.ShowDialog(this) != DialogResult.OK) return;
            Cfg.Set("OpenDir", Path.GetDirectoryName(d.FileName));
            OpenFile(d.FileName);
        }
    }

    /// <summary>
    /// Limits v to [a, b]; used to keep the vector dialog's linked width and height inside the spin
    /// boxes' range.
    /// </summary>
    static decimal Clamp(decimal v, decimal a, decimal b) { return Math.Max(a, Math.Min(b, v)); }

    // Opens the file of a linked layer (--edit-linked): Save writes the image back into it, and
    // the link watch of the window that launched this one reloads the layer.
    void OpenLinked(string path)
    {
        // LinkPath is set only when the opened file gave no project Path (anything other than .npe
        // or .psd). SaveDoc then writes the flattened image back to this file.
        OpenFile(path);
        if (doc != null && doc.Path == null) { doc.LinkPath = path; UpdateTitle(); }
    }

    // file vettoriale: scegli a quale dimensione disegnarlo nitido
    int AskVectorSide(string path)
    {
        SplashForm.Dismiss();
        Size nat;
        try { nat = Vec.NaturalSize(path); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Nice Photo Editor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return -1; }
        // Starting size: pc scales the natural size so its longer side equals side. For a 600x400
        // file and a side of 1500, pc is 2.5 and the boxes start at 1500x1000.
        int side = Vec.SuggestSide(nat, 1500, 3000);
        double pc = side / (double)Math.Max(nat.Width, nat.Height);
        // res stays -1 unless Apri is pressed. upd is a re-entry guard for the two ValueChanged
        // handlers.
        int res = -1; bool upd = false;
        var f = UI.Dialog("Apri file vettoriale", 380, 210);
        var l = UI.Lbl("Dimensione originale: " + nat.Width + " x " + nat.Height + " px. Il file si disegna nitido alla dimensione scelta.", 14, 12, 350, Th.Dim, Th.F8);
        l.Height = 34; f.Controls.Add(l);
        var nw = UI.Num(110, 56, 90, 16, 16000, (int)Math.Round(nat.Width * pc));
        var nh = UI.Num(110, 88, 90, 16, 16000, (int)Math.Round(nat.Height * pc));
        f.Controls.Add(UI.Lbl("Larghezza (px)", 14, 59, 90, Th.Text, Th.F9)); f.Controls.Add(UI.Lbl("Altezza (px)", 14, 91, 90, Th.Text, Th.F9));
        f.Controls.Add(nw); f.Controls.Add(nh);
        // Each box recomputes the other at the natural aspect ratio. upd stops the second handler
        // from firing back: setting width 1200 on a 600x400 file sets height 1200*400/600 = 800
        // and nothing more.
        nw.ValueChanged += (s, e) => { if (!upd && nat.Width > 0) { upd = true; nh.Value = Clamp(nw.Value * nat.Height / nat.Width, nh.Minimum, nh.Maximum); upd = false; } };
        nh.ValueChanged += (s, e) => { if (!upd && nat.Height > 0) { upd = true; nw.Value = Clamp(nh.Value * nat.Width / nat.Height, nw.Minimum, nw.Maximum); upd = false; } };
        // The value returned is the chosen width, which OpenFile passes as FileIO.VectorSide.
        f.Controls.Add(UI.Btn("Apri", 150, 132, 100, 30, Th.Accent, () => { res = (int)nw.Value; f.Close(); }, null, null, Th.F9B));
        f.Controls.Add(UI.Btn("Annulla", 258, 132, 100, 30, Th.Bg3, () => f.Close()));
        using (f) f.ShowDialog(this);
        return res;
    }

    /// <summary>
    /// The whole body runs inside try/finally, so the cursor is reset even on the early return
    /// after a cancelled vector dialog.
    /// </summary>
    void OpenFile(string path)
    {
        if (!ConfirmDiscard()) return;
        try
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // For vector files the user picks a render size first; cancelling or an error in that
            // dialog returns before anything is read. The size is stored on FileIO before Open is
            // called.
            if (Vec.IsVector(path)) { int vs = AskVectorSide(path); if (vs <= 0) return; FileIO.VectorSide = vs; }
            Cursor = Cursors.WaitCursor; SetStatus("Apertura di " + Path.GetFileName(path) + "...");
            Document res = FileIO.Open(path);
            ReplaceDoc(res, Path.GetFileNameWithoutExtension(path));
            // Only layered formats keep Path, so a plain Save writes straight back to them. Other
            // files go through the Save dialog or the source-overwrite branch of SaveDoc.
            doc.Path = (ext == ".npe" || ext == ".psd") ? path : null;
            // Only PNG, JPEG and WebP sources are remembered for overwriting. Their quality and
            // lossless flag are read so WriteFlat and ExportWeb can reuse them.
            doc.SourcePath = (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".webp") ? path : null;
            if (doc.SourcePath != null) { int q; bool lossless; FileIO.SourceInfo(path, out q, out lossless); doc.SourceQuality = q; doc.SourceLossless = lossless; }
            doc.Dirty = false; UpdateTitle();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Non riesco ad aprire il file:\n" + ex.Message, "Nice Photo Editor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            SetStatus("Apertura non riuscita.");
        }
        finally { Cursor = Cursors.Default; }
    }

    void OnDragEnter(object s, DragEventArgs e)
    {
        // Only file drops are accepted; any other data leaves the effect unset.
        if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
    }
    void OnDragDrop(object s, DragEventArgs e)
    {
        var files = e.Data.GetData(DataFormats.FileDrop) as string[];
        // Only the first dropped file is opened.
        if (files != null && files.Length > 0) OpenFile(files[0]);
    }

    /// <summary>
    /// Branches in order: a linked file is written back silently. A single-layer image from an
    /// exchange format with no project path overwrites its source. Anything else is saved as .npe
    /// or .psd, asking for a path when none is known or saveAs is set.
    /// </summary>
    void SaveDoc(bool saveAs)
    {
        if (doc == null) return;
        CommitFloatSilently();
        // file collegato: salva nello stesso file, senza chiedere.
        if (!saveAs && doc.LinkPath != null) { SaveToLinkPath(); return; }
        // immagine aperta da un formato di scambio, senza livelli extra e senza
        // "Salva con nome": si scrive sopra il file di provenienza nel formato giusto
        if (!saveAs && doc.Path == null && doc.SourcePath != null && doc.Layers.Count == 1) { if (WriteFlat(doc.SourcePath)) SetStatus("Salvato sopra l'immagine originale: " + doc.SourcePath); return; }
        // The dialog starts in the source image's folder when there is one, otherwise in the last
        // opened folder.
        string startDir = doc.SourcePath != null ? Path.GetDirectoryName(doc.SourcePath) : null;
        string path = doc.Path;
        if (path == null || saveAs)
        {
            using (var d = new SaveFileDialog { Filter = "Progetto a livelli Nice Photo Editor (*.npe)|*.npe|" +
                "Photoshop con livelli (*.psd)|*.psd", FileName = docName,
                InitialDirectory = startDir ?? Cfg.GetStr("OpenDir", null) })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                path = d.FileName;
            }
        }
        try
        {
            Cursor = Cursors.WaitCursor;
            // The extension picks the writer: .psd goes to Psd.Write and any other extension is
            // written as .npe.
            if (Path.GetExtension(path).ToLowerInvariant() == ".psd") Psd.Write(doc, path);
            else FileIO.SaveNpe(doc, path);
            // After a successful write, Path points to the new file, so the next plain Save goes
            // there without a dialog.
            doc.Path = path; docName = Path.GetFileNameWithoutExtension(path); doc.Dirty = false; UpdateTitle(); SetStatus("Salvato: " + path);
        }
        catch (Exception ex) { MessageBox.Show(this, "Salvataggio non riuscito:\n" + ex.Message, "Nice Photo Editor", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { Cursor = Cursors.Default; }
    }

    // salva l'immagine composita sopra il file collegato
    void SaveToLinkPath()
    {
        if (WriteFlat(doc.LinkPath)) SetStatus("Salvato nel file collegato: " + doc.LinkPath);
    }

    // scrive l'immagine appiattita nel formato giusto (per estensione)
    bool WriteFlat(string p)
    {
        // The extension picks the encoder. JPEG, WebP and BMP are handled explicitly; any other
        // extension, including .png, is written as PNG. Returns false after showing the error.
        string ext = Path.GetExtension(p).ToLowerInvariant();
        try
        {
            Cursor = Cursors.WaitCursor;
            // Compose refreshes the composite before Flatten or Comp is read.
            doc.Compose();
            if (ext == ".jpg" || ext == ".jpeg")
            {
                using (var bmp = doc.Flatten(true))
                {
                    var enc = ImageCodecInfo.GetImageEncoders().First(x => x.MimeType == "image/jpeg");
                    var ep = new EncoderParameters(1);
                    // Quality is clamped to 1–100, so a SourceQuality of 0 is written as 1.
                    ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Math.Max(1, Math.Min(100, doc.SourceQuality)));
                    // The JPEG is encoded into p + ".tmp" and only then copied over p and deleted.
                    // If encoding throws, p is left as it was.
                    string tmp = p + ".tmp"; bmp.Save(tmp, enc, ep); File.Copy(tmp, p, true); File.Delete(tmp);
                }
            }
            else if (ext == ".webp")
            {
                int w, h;
                File.WriteAllBytes(p, Exporter.Encode(doc, new ExportOpts { Format = 2, Lossless = doc.SourceLossless, Quality = doc.SourceQuality }, out w, out h));
            }
            else if (ext == ".bmp") { using (var bmp = doc.Flatten(false)) bmp.Save(p, System.Drawing.Imaging.ImageFormat.Bmp); }
            else File.WriteAllBytes(p, PngEnc.Encode((int[])doc.Comp.Clone(), doc.W, doc.H, false, 0, false));
            // Dirty is cleared here too, so both the link and source-overwrite paths count as
            // saved.
            doc.Dirty = false; UpdateTitle(); return true;
        }
        catch (Exception ex) { MessageBox.Show(this, "Salvataggio non riuscito:\n" + ex.Message, "Nice Photo Editor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
        finally { Cursor = Cursors.Default; }
    }

    void ExportWeb()
    {
        if (doc == null) return;
        CommitFloatSilently();
        // When the image came from a PNG, JPEG or WebP file, the dialog opens in that folder and
        // is preset to its format and quality.
        using (var d = new ExportDialog(doc, docName, doc.SourcePath != null ? Path.GetDirectoryName(doc.SourcePath) : null))
        {
            // partenza dal formato dell'originale
            if (doc.SourcePath != null) d.Preset(doc.SourcePath, doc.SourceQuality, doc.SourceLossless);
            // The status line is set only when the dialog reports a written file, whose size is
            // read back from disk.
            if (d.ShowDialog(this) == DialogResult.OK && d.SavedPath != null)
                SetStatus("Esportato: " + d.SavedPath + " (" + ExportDialog.FmtSize(new FileInfo(d.SavedPath).Length) + ")");
        }
    }

    /// <summary>
    /// Closing is cancelled when the user cancels the save prompt or the save does not clear Dirty.
    /// </summary>
    void OnClosing(object s, FormClosingEventArgs e) { if (!ConfirmDiscard()) e.Cancel = true; }

    /* ---------- layers ------------------------------------------------ */

    void SelectLayer(int idx)
    {
        // Out-of-range indexes are ignored.
        if (doc == null || idx < 0 || idx >= doc.Layers.Count) return;
        CommitFloatSilently();
        // la maschera smette di essere visualizzata quando si passa a un altro livello
        if (idx != doc.Cur && doc.MaskView != null) { doc.MaskView = null; doc.Compose(); cv.Invalidate(); }
        doc.Cur = idx; RefreshLayerUi();
    }

    void ToggleVisible(int idx)
    {
        if (doc == null || idx < 0 || idx >= doc.Layers.Count) return;
        // The flip is applied first; the recorded closures set the explicit value (!nv or nv)
        // rather than toggling, so replaying them is idempotent.
        Layer L = doc.Layers[idx]; bool nv = !L.Visible; L.Visible = nv; doc.Compose(); cv.Invalidate();
        Push(nv ? "Mostra livello" : "Nascondi livello", () => { L.Visible = !nv; doc.Compose(); cv.Invalidate(); RefreshLayerUi(); },
            () => { L.Visible = nv; doc.Compose(); cv.Invalidate(); RefreshLayerUi(); });
    }

    void AddLayerObj(Layer L, string name, int index)
    {
        // Undo removes the same Layer object by reference and restores the previous current index.
        // Redo reinserts that object at the original index.
        doc.Layers.Insert(index, L); int oldCur = doc.Cur; doc.Cur = index; doc.Compose();
        Push(name, () => { doc.Layers.Remove(L); doc.Cur = oldCur; doc.Compose(); AfterHistory(null); },
            () => { doc.Layers.Insert(index, L); doc.Cur = index; doc.Compose(); AfterHistory(null); });
    }

    void NewLayer()
    {
        if (doc == null) return;
        CommitFloatSilently();
        // The default name counts layers, so names can repeat after deletions.
        var L = new Layer("Livello " + (doc.Layers.Count + 1), doc.W, doc.H);
        // Inserts at Cur + 1, the position just above the current layer in the order MergeDown
        // uses, where index - 1 is the layer below.
        AddLayerObj(L, "Nuovo livello", doc.Cur + 1);
    }

    void DuplicateLayer()
    {
        if (doc == null || doc.Current == null) return;
        CommitFloatSilently();
        var L = doc.Current.Clone(); L.Name = doc.Current.Name + " copia";
        AddLayerObj(L, "Duplica livello", doc.Cur + 1);
    }

    void DeleteLayer()
    {
        if (doc == null || doc.Current == null) return;
        // At least one layer always remains.
        if (doc.Layers.Count <= 1) { SetStatus("Deve restare almeno un livello."); return; }
        CommitFloatSilently();
        int idx = doc.Cur; Layer L = doc.Layers[idx];
        // The selection moves to the layer now at idx, or to the new last layer: deleting index 3
        // of 4 makes index 2 current.
        doc.Layers.RemoveAt(idx); doc.Cur = Math.Min(idx, doc.Layers.Count - 1); doc.Compose();
        Push("Elimina livello", () => { doc.Layers.Insert(idx, L); doc.Cur = idx; doc.Compose(); AfterHistory(null); },
            () => { doc.Layers.Remove(L); doc.Cur = Math.Min(idx, doc.Layers.Count - 1); doc.Compose(); AfterHistory(null); });
    }

    void MoveLayerTo(int from, int to)
    {
        if (doc == null || from == to || from < 0 || to < 0 || from >= doc.Layers.Count || to >= doc.Layers.Count) return;
        CommitFloatSilently(); Layer L = doc.Layers[from];
        // to is the final position after removal. Moving from 0 to 2 in A B C D gives B C A D, and
        // undo removes index 2 and reinserts A at index 0.
        doc.Layers.RemoveAt(from); doc.Layers.Insert(to, L); doc.Cur = to; doc.Compose();
        Push("Sposta livello", () => { doc.Layers.RemoveAt(to); doc.Layers.Insert(from, L); doc.Cur = from; doc.Compose(); AfterHistory(null); },
            () => { doc.Layers.RemoveAt(from); doc.Layers.Insert(to, L); doc.Cur = to; doc.Compose(); AfterHistory(null); });
    }

    /// <summary>
    /// Moves that leave the list are ignored by MoveLayerTo's bounds check.
    /// </summary>
    void MoveLayer(int delta) { if (doc != null) MoveLayerTo(doc.Cur, doc.Cur + delta); }

    void RenameLayer(int idx)
    {
        if (doc == null || idx < 0 || idx >= doc.Layers.Count) return;
        Layer L = doc.Layers[idx];
        using (var dlg = new InputBox("Rinomina livello", "Nome del livello", L.Name))
        {
            // Blank or whitespace-only names are ignored, and the kept name is trimmed.
            if (dlg.ShowDialog(this) != DialogResult.OK || String.IsNullOrWhiteSpace(dlg.Value)) return;
            string old = L.Name, nn = dlg.Value.Trim(); L.Name = nn;
            Push("Rinomina livello", () => { L.Name = old; RefreshLayerUi(); }, () => { L.Name = nn; RefreshLayerUi(); });
        }
    }

    /// <summary>
    /// The two layers are composited in a temporary document. The result is a clone of that
    /// composite, made before the temporary document is disposed, and keeps the lower layer's name.
    /// </summary>
    Layer MergeTwo(Layer lower, Layer upper)
    {
        using (var tmp = new Document(doc.W, doc.H))
        {
            tmp.Layers.Add(lower); tmp.Layers.Add(upper); tmp.Compose();
            return new Layer(lower.Name, 0, 0) { Px = (int[])tmp.Comp.Clone() };
        }
    }

    void MergeDown()
    {
        // Index 0 has no layer below it.
        if (doc == null || doc.Cur <= 0) { SetStatus("Non c'è un livello sotto."); return; }
        CommitFloatSilently();
        int idx = doc.Cur; Layer up = doc.Layers[idx], low = doc.Layers[idx - 1];
        // The lower layer's pixels and properties are saved so undo can put them back on the same
        // Layer object.
        int[] oldPx = low.Px; int oldOp = low.Opacity; int oldBl = low.Blend; bool oldVis = low.Visible;
        byte[] oldMask = low.Mask; bool oldMaskOn = low.MaskOn; LinkedSrc oldLink = low.Linked; ShadowFx oldDrop = low.Drop, oldInner = low.Inner;
        Layer m = MergeTwo(low, up);
        // Opacity 100, blend 0, visible and no shadows, because the merged pixels already contain
        // those effects.
        low.Px = m.Px; low.Mask = null; low.EditMask = false; low.Linked = null; low.Opacity = 100; low.Blend = 0; low.Visible = true; low.Drop = low.Inner = null; low.Touch();
        doc.Layers.RemoveAt(idx); doc.Cur = idx - 1; doc.Compose();
        // Undo restores the lower layer and reinserts the upper one above it. Redo repeats the
        // merge with the pixels already computed in m.
        Push("Unisci livelli", () =>
        {
            low.Px = oldPx; low.Opacity = oldOp; low.Blend = oldBl; low.Visible = oldVis; low.Mask = oldMask; low.MaskOn = oldMaskOn; low.Linked = oldLink; low.Drop = oldDrop; low.Inner = oldInner; low.Touch();
            doc.Layers.Insert(idx, up); doc.Cur = idx; doc.Compose(); AfterHistory(null);
        }, () =>
        {
            low.Px = m.Px; low.Mask = null; low.EditMask = false; low.Linked = null; low.Opacity = 100; low.Blend = 0; low.Visible = true; low.Drop = low.Inner = null; low.Touch();
            doc.Layers.Remove(up); doc.Cur = idx - 1; doc.Compose(); AfterHistory(null);
        });
    }

    void FlattenImage()
    {
        // A single layer is already flat.
        if (doc == null || doc.Layers.Count <= 1) return;
        CommitFloatSilently();
        // The full state is captured before the composite is read.
        DocState before = CaptureState(); doc.Compose();
        int[] flat = (int[])doc.Comp.Clone();
        Layer merged = new Layer("Sfondo", 0, 0); merged.Px = flat;
        // The new state has one layer whose pixels are the composite. The same array is both
        // merged.Px and the state's Px entry.
        DocState after = new DocState { W = doc.W, H = doc.H, Cur = 0, Layers = new List<Layer> { merged },
            Px = new List<int[]> { flat }, Masks = new List<byte[]> { null }, Links = new List<LinkedSrc> { null } };
        ApplyState(after);
        // Undo and redo swap whole document states through ApplyState.
        Push("Appiattisci immagine", () => { ApplyState(before); AfterHistory(null); }, () => { ApplyState(after); AfterHistory(null); });
    }

    /* ---------- layer mask --------------------------------------------- */

    bool EditingMask { get { Layer L = doc != null ? doc.Current : null; return L != null && L.Mask != null && L.EditMask; } }
    /// <summary>
    /// Weighted luminance in 0–255 using weights 299, 587 and 114 per thousand; pure red (255,0,0)
    /// gives 76.
    /// </summary>
    static int Lum(Color c) { return (c.R * 299 + c.G * 587 + c.B * 114) / 1000; }

    /// <summary>
    /// Mask version of PushPatch. L must already have a mask that has been changed, and beforeFull
    /// must be a full-size copy of the mask taken before the change.
    /// </summary>
    void PushMaskPatch(string name, Layer L, Rectangle r, byte[] beforeFull)
    {
        r = Rectangle.Intersect(r, new Rectangle(0, 0, doc.W, doc.H)); if (r.Width <= 0 || r.Height <= 0) return;
        int W = doc.W; byte[] b = new byte[r.Width * r.Height], a = new byte[r.Width * r.Height];
        for (int y = 0; y < r.Height; y++) { Array.Copy(beforeFull, (r.Y + y) * W + r.X, b, y * r.Width, r.Width); Array.Copy(L.Mask, (r.Y + y) * W + r.X, a, y * r.Width, r.Width); }
        Action<byte[]> apply = (arr) =>
        {
            for (int y = 0; y < r.Height; y++) Array.Copy(arr, y * r.Width, L.Mask, (r.Y + y) * W + r.X, r.Width);
            L.Touch();
            doc.Compose(); cv.Invalidate();
        };
        Push(name, () => apply(b), () => apply(a));
    }

    /// <summary>
    /// Holds references, not copies, of the mask and pixel arrays.
    /// </summary>
    struct MaskState { public byte[] M; public bool On, Edit; public int[] Px; }

    MaskState GetMaskState(Layer L)
    {
        return new MaskState { M = L.Mask, On = L.MaskOn, Edit = L.EditMask, Px = L.Px };
    }

    /// <summary>
    /// EditMask is kept only when a mask exists. Mask view is dropped if it points at a layer that
    /// no longer has a mask.
    /// </summary>
    void SetMaskState(Layer L, MaskState s)
    {
        L.Mask = s.M; L.MaskOn = s.On; L.EditMask = s.Edit && s.M != null; L.Px = s.Px; L.Touch();
        if (doc.MaskView == L && L.Mask == null) doc.MaskView = null;
        doc.Compose(); RefreshLayerUi();
    }

    // Gives L a mask of the document's size, revealing everything, where it has none, and a
    // copy of its own otherwise: inside MaskCmd the mask is then written into a new array.
    void InitMask(Layer L)
    {
        if (L.Mask != null) { L.Mask = (byte[])L.Mask.Clone(); return; }
        L.Mask = new byte[doc.W * doc.H];
        for (int i = 0; i < L.Mask.Length; i++) L.Mask[i] = 255;
    }

    /// <summary>
    /// Records the layer's mask and pixel references before and after change. This gives a true
    /// undo only because every change here assigns new arrays (m, nm, np) instead of editing them
    /// in place.
    /// </summary>
    void MaskCmd(string name, Action change)
    {
        Layer L = doc.Current;
        MaskState before = GetMaskState(L);
        change();
        MaskState after = GetMaskState(L);
        L.Touch(); doc.Compose(); cv.Invalidate();
        Push(name, () => { SetMaskState(L, before); cv.Invalidate(); }, () => { SetMaskState(L, after); cv.Invalidate(); });
    }

    /// <summary>
    /// Modes: 0 fills the mask with 255, 1 with 0, 2 copies the selection and 3 copies it inverted.
    /// </summary>
    void AddMask(int mode)
    {
        if (doc == null || doc.Current == null) return;
        CommitFloatSilently(); Layer L = doc.Current;
        if (L.Mask != null) { SetStatus("Questo livello ha già una maschera."); return; }
        // Modes 2 and 3 read the selection, so one must exist.
        if ((mode == 2 || mode == 3) && doc.Sel == null) { SetStatus("Fai prima una selezione."); return; }
        int n = doc.W * doc.H; byte[] m = new byte[n];
        // A selection byte of 200 gives 200 in mode 2 and 55 in mode 3.
        for (int i = 0; i < n; i++) m[i] = mode == 0 ? (byte)255 : (mode == 1 ? (byte)0 : (mode == 2 ? doc.Sel[i] : (byte)(255 - doc.Sel[i])));
        MaskCmd("Aggiungi maschera", () => { L.Mask = m; L.MaskOn = true; L.EditMask = true; });
        SetStatus("Maschera aggiunta: dipingi in nero per nascondere e in bianco per mostrare (clic sull'anteprima del livello per tornare ai pixel).");
    }

    void DeleteMask()
    {
        if (doc == null || doc.Current == null || doc.Current.Mask == null) return;
        Layer L = doc.Current;
        // Mask view is cleared inside the change, so the history entry covers it as well.
        MaskCmd("Elimina maschera", () => { L.Mask = null; L.MaskOn = true; L.EditMask = false; if (doc.MaskView == L) doc.MaskView = null; });
    }

    void InvertMask()
    {
        if (doc == null || doc.Current == null || doc.Current.Mask == null) return;
        Layer L = doc.Current; byte[] nm = new byte[L.Mask.Length];
        // Built in a new array, so the state captured before the change keeps the old mask.
        for (int i = 0; i < nm.Length; i++) nm[i] = (byte)(255 - L.Mask[i]);
        MaskCmd("Inverti maschera", () => { L.Mask = nm; });
    }

    void ToggleMask()
    {
        if (doc == null || doc.Current == null || doc.Current.Mask == null) return;
        Layer L = doc.Current;
        // The entry name is chosen from the state before the flip.
        MaskCmd(L.MaskOn ? "Disattiva maschera" : "Attiva maschera", () => { L.MaskOn = !L.MaskOn; });
    }

    void ApplyMask()
    {
        if (doc == null || doc.Current == null || doc.Current.Mask == null) return;
        Layer L = doc.Current; int[] np = (int[])L.Px.Clone();
        byte[] m = L.Mask;
        // Multiplies each pixel's alpha by the mask: alpha 200 under mask 128 gives 200*128/255 =
        // 100. When the mask is off, the pixels stay as they are and the mask is simply removed.
        if (L.MaskOn) for (int i = 0; i < np.Length; i++) { int p = np[i], a = ((p >> 24) & 255) * m[i] / 255; np[i] = (p & 0xFFFFFF) | (a << 24); }
        MaskCmd("Applica maschera", () => { L.Px = np; L.Mask = null; L.EditMask = false; });
    }

    void ToggleMaskView()
    {
        if (doc == null || doc.Current == null || doc.Current.Mask == null) { SetStatus("Il livello non ha una maschera."); return; }
        // Toggles between showing the current layer's mask and the normal image.
        doc.MaskView = (doc.MaskView == doc.Current) ? null : doc.Current;
        doc.Compose(); cv.Invalidate();
        SetStatus(doc.MaskView != null ? "Si vede la maschera (premi \\ per tornare all'immagine)." : "Immagine normale.");
    }

    void MaskToSelection()
    {
        if (doc == null || doc.Current == null || doc.Current.Mask == null) return;
        // The mask is cloned so the selection never shares the layer's mask array.
        SelChange((byte[])doc.Current.Mask.Clone(), 0, "Maschera come selezione");
    }

    /// <summary>
    /// Selects the layer first. Kind 1 on a layer with a mask: Shift toggles the mask, then Ctrl
    /// loads it as a selection, and otherwise mask editing starts. Any other click returns to
    /// editing pixels.
    /// </summary>
    public void LayerThumbClick(int idx, int kind, Keys mods)
    {
        if (doc == null || idx < 0 || idx >= doc.Layers.Count) return;
        SelectLayer(idx); Layer L = doc.Current;
        if (kind == 1 && L.Mask != null)
        {
            if ((mods & Keys.Shift) != 0) { ToggleMask(); return; }
            if ((mods & Keys.Control) != 0) { MaskToSelection(); return; }
            L.EditMask = true;
        }
        else L.EditMask = false;
        RefreshLayerUi(); cv.Invalidate();
    }
}
