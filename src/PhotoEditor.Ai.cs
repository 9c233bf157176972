/*
 * These are the AI commands of the editor window: object removal by smart fill, noise reduction,
 * AI upscaling and background removal. Each command returns early while a document is missing or
 * another job holds the shared removing or aiBusy flag. It then calls EnsureAi, which can download
 * missing components, and checks the document again after that await. Next it commits the floating
 * content and runs the model on a copy of the pixels with Task.Run. The result is kept only if the
 * same document is still open: usually as a new top layer, and for upscaling as one image
 * operation over all layers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;

partial class PhotoEditor : Form
{
    private async void RemoveObject()
    {
        // Riempimento intelligente dell'area selezionata; il risultato va in un nuovo livello.
        if (doc == null || doc.Current == null || removing || aiBusy) return;
        // A selection is required; it only marks the area to fill, so a loose outline is enough.
        if (doc.Sel == null)
            { SetStatus("Seleziona l'oggetto da togliere (anche in modo largo, con il lazo o il poligono) e poi usa Rimuovi oggetto."); return; }
        if (!await EnsureAi(true, false, "riempire le aree (rimozione degli oggetti)")) return;
        // The user could close the document or drop the selection during the consent dialog or the
        // download, so this is checked again.
        if (doc == null || doc.Current == null || doc.Sel == null) return;
        CommitFloatSilently();
        var targetDoc = doc;
        int W = targetDoc.W, H = targetDoc.H;
        targetDoc.Compose();
        // The composite and the selection are cloned so the worker thread reads a fixed snapshot
        // while the UI thread stays free to change the document.
        var comp = (int[])targetDoc.Comp.Clone();
        var sel = (byte[])targetDoc.Sel.Clone();
        var sb = targetDoc.SelBounds;
        // The flag is set only after every early return, so the finally block always clears a flag
        // this call actually set.
        removing = true;
        Cursor = Cursors.WaitCursor;
        StartBusy("Riempimento intelligente in corso...", 14);
        var sw = Stopwatch.StartNew();
        try
        {
            var filled = await Task.Run(() => Inpaint.Fill(comp, W, H, sel, sb));
            // If another document became current during the fill, the result is dropped; finally
            // still clears the busy state.
            if (!ReferenceEquals(doc, targetDoc)) return;
            var ll = new Layer("Riempimento intelligente", W, H);
            ll.Px = filled;
            // Index Layers.Count puts the new layer on top of all the others.
            AddLayerObj(ll, "Rimuovi oggetto", targetDoc.Layers.Count);
            SetStatus("Oggetto rimosso in " + sw.Elapsed.TotalSeconds.ToString("0.0") + " s: il riempimento è in un nuovo livello (puoi ritoccarlo con la gomma o nasconderlo).");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Riempimento non riuscito:\n" + ex.Message, "Nice Photo Editor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            SetStatus("Riempimento non riuscito.");
        }
        finally { removing = false; Cursor = Cursors.Default; StopBusy(); }
    }

    private async void DenoiseImage()
    {
        if (doc == null || aiBusy || removing) return;
        // Stima indipendente dalla macchina: il lavoro scala col numero di piastrelle da 288 px.
        double estSec = (doc.W + 287) / 288 * ((doc.H + 287) / 288) * 5.0;
        // If the model is missing, the estimate goes into the download prompt; otherwise a
        // confirmation is asked only above 60 s.
        if (!AiParts.DnReady)
        {
            if (!await EnsureAi(false, false, "ridurre il rumore (l'elaborazione è lenta: circa " + FmtSec(estSec) + " per questa immagine)", false, true)) return;
        }
        else if (estSec > 60
            && MessageBox.Show(this, "L'elaborazione è lenta: circa " + FmtSec(estSec) + " per questa immagine.\n\nProcedere?",
               "Nice Photo Editor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        if (doc == null) return;
        CommitFloatSilently();
        var doc0 = doc;
        int W = doc0.W, H = doc0.H;
        doc0.Compose();
        var comp = (int[])doc0.Comp.Clone();
        var f = new AiProgressForm(this, "Riduci rumore con AI");
        f.Begin();
        aiBusy = true;
        var sw = Stopwatch.StartNew();
        try
        {
            // The remaining time is extrapolated linearly, el / fr - el: after 10 s at fr = 0.25
            // it shows 30 s. Below 3% progress it is left out. Cancellation goes through the
            // predicate that reads the form's token.
            var r = await Task.Run(() => Denoise.Run(comp, W, H,
                fr => { double el = sw.Elapsed.TotalSeconds; f.Report("Riduzione del rumore in corso..." + (fr > 0.03 ? " restano circa " + FmtSec(el / fr - el) : ""), fr); },
                () => f.Cts.IsCancellationRequested));
            if (!ReferenceEquals(doc, doc0)) return;
            // The form is nulled after End so that finally does not close it a second time.
            f.End(); f = null;
            var ll = new Layer("Rumore ridotto", W, H);
            ll.Px = r;
            AddLayerObj(ll, "Riduci rumore con AI", doc0.Layers.Count);
            SetStatus("Rumore ridotto in " + FmtSec(sw.Elapsed.TotalSeconds) + ": il risultato è in un nuovo livello (puoi confrontarlo nascondendolo).");
        }
        catch (OperationCanceledException) { SetStatus("Riduzione del rumore annullata."); }
        catch (Exception ex)
        {
            // The progress form is closed before the error box is shown, and nulled for the same
            // reason as above.
            if (f != null) { f.End(); f = null; }
            MessageBox.Show(this, "Riduzione del rumore non riuscita:\n" + ex.Message, "Nice Photo Editor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            SetStatus("Riduzione del rumore non riuscita.");
        }
        finally { aiBusy = false; if (f != null) f.End(); }
    }

    private async void UpscaleAi(int factor)
    {
        if (doc == null || aiBusy || removing) return;
        // The long cast keeps the product from overflowing int: 20000 x 20000 at factor 4 is 6.4e9
        // pixels.
        if ((long)doc.W * factor * doc.H * factor > Upscale.MaxOutputPixels)
            { SetStatus("L'immagine ingrandita " + factor + "× sarebbe troppo grande."); return; }
        if (!await EnsureAi(false, true, "ingrandire l'immagine")) return;
        if (doc == null) return;
        CommitFloatSilently();
        var doc0 = doc;
        int W = doc0.W, H = doc0.H;
        // Each layer goes through the model on its own, so the layers stay apart; the bar runs
        // over the tiles of all of them, and empty layers are only resized.
        var pxs = doc0.Layers.ConvertAll(L => L.Px);
        // Per-layer tile counts feed the shared progress bar. With 3 and 5 tiles, halfway through
        // the second layer it shows (3 + 0.5 x 5) / 8, about 0.69.
        var tiles = pxs.ConvertAll(p => Upscale.TileCount(p, W, H));
        int total = 0; foreach (int t in tiles) total += t;
        var f = new AiProgressForm(this, "Ingrandisci con AI " + factor + "×");
        f.Begin();
        aiBusy = true;
        var sw = Stopwatch.StartNew();
        try
        {
            // Arrays use reference equality, so each key is one layer's own pixel array.
            var res = new Dictionary<int[], int[]>();
            await Task.Run(() =>
            {
                // done sums the tiles of the layers already finished; d0 and n are copied so the
                // progress lambda captures this layer's values.
                for (int i = 0, done = 0; i < pxs.Count; done += tiles[i], i++)
                {
                    int d0 = done, n = tiles[i];
                    // A layer with zero tiles skips the model and is only resized.
                    res[pxs[i]] = n == 0 ? Img.Resize(pxs[i], W, H, W * factor, H * factor, true)
                        : Upscale.Run(pxs[i], W, H, factor, fr => f.Report("Ingrandimento in corso...", (d0 + fr * n) / total), () => f.Cts.IsCancellationRequested);
                }
            });
            if (!ReferenceEquals(doc, doc0)) return;
            f.End(); f = null;
            // One undo step, as the other image commands; masks are resized.
            ImageOp("Ingrandisci con AI " + factor + "×", W * factor, H * factor, px => { int[] r; return res.TryGetValue(px, out r) ? r : Img.Resize(px, W, H, W * factor, H * factor, true); });
            // doc.W and doc.H are read after ImageOp, so they report the enlarged size.
            SetStatus("Immagine ingrandita " + factor + "× in " + FmtSec(sw.Elapsed.TotalSeconds) + ": ora è " + doc.W + " x " + doc.H + " px.");
        }
        catch (OperationCanceledException) { SetStatus("Ingrandimento annullato."); }
        catch (Exception ex)
        {
            if (f != null) { f.End(); f = null; }
            MessageBox.Show(this, "Ingrandimento non riuscito:\n" + ex.Message, "Nice Photo Editor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            SetStatus("Ingrandimento non riuscito.");
        }
        finally { aiBusy = false; if (f != null) f.End(); }
    }

    /// <summary>
    /// Returns true at once when every requested part is ready. Otherwise it asks for consent and
    /// downloads; false means the user refused, cancelled or the download failed.
    /// </summary>
    private async Task<bool> EnsureAi(bool lama, bool upscale, string what, bool bg = false, bool dn = false)
    {
        // Se un componente AI manca: lo dice e, se si acconsente, lo scarica.
        if ((!lama || AiParts.LamaReady) && (!upscale || AiParts.UpscaleReady) && (!bg || AiParts.BgReady) && (!dn || AiParts.DnReady))
            return true;
        // Bytes become megabytes; Math.Max below shows at least 1 MB even for a small remainder.
        double mb = AiParts.MissingBytes(lama, upscale, bg, dn) / 1048576.0;
        // The message adds onnxruntime when its DLL is also missing.
        string extra = AiParts.DllReady ? " (il modello di intelligenza artificiale)" : " (il modello di intelligenza artificiale e onnxruntime)";
        if (MessageBox.Show(this, "Per " + what + " servono circa " + Math.Max(1, mb).ToString("0") + " MB di componenti"
                + extra + ".\n\nNon sono nel programma: si scaricano una volta sola, adesso, e restano in:\n" + AiParts.Dir + "\n\nScaricarli ora?",
                "Nice Photo Editor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return false;
        var prog = new AiProgressForm(this, "Scarico i componenti AI");
        prog.Begin();
        // Progress and cancellation come from the same form; a cancel ends in the
        // OperationCanceledException branch, which returns false.
        try { await AiParts.EnsureAsync(lama, upscale, prog.Report, prog.Cts.Token, bg, dn); return true; }
        catch (OperationCanceledException) { return false; }
        catch (Exception ex)
        {
            // The form is closed and nulled before the error box, so finally does not close it
            // again.
            prog.End();
            prog = null;
            MessageBox.Show(this, "Download non riuscito:\n" + ex.Message, "Nice Photo Editor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        finally { if (prog != null) prog.End(); }
    }

    private async void RemoveBackground()
    {
        // Il soggetto isolato va in un NUOVO livello, l'originale resta intatto.
        if (doc == null || aiBusy || removing) return;
        // Only the background model is requested (bg = true); this job has no cancel option.
        if (!await EnsureAi(false, false, "togliere lo sfondo", true)) return;
        if (doc == null) return;
        CommitFloatSilently();
        var targetDoc = doc;
        int W = targetDoc.W, H = targetDoc.H;
        targetDoc.Compose();
        // Like the other commands, the model runs on a clone of the composite taken after commit
        // and Compose.
        var comp = (int[])targetDoc.Comp.Clone();
        aiBusy = true;
        Cursor = Cursors.WaitCursor;
        StartBusy("Rimozione dello sfondo in corso...", 14);
        var sw = Stopwatch.StartNew();
        try
        {
            var r = await Task.Run(() => BgRemove.Run(comp, W, H));
            if (!ReferenceEquals(doc, targetDoc)) return;
            var ll = new Layer("Soggetto senza sfondo", W, H);
            ll.Px = r;
            // The original layers are left untouched; the subject goes into a new top layer.
            AddLayerObj(ll, "Rimuovi sfondo con AI", targetDoc.Layers.Count);
            SetStatus("Sfondo tolto in " + sw.Elapsed.TotalSeconds.ToString("0.0") + " s: il soggetto è in un nuovo livello (nascondi i livelli sotto per vederlo su fondo trasparente).");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Rimozione dello sfondo non riuscita:\n" + ex.Message, "Nice Photo Editor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            SetStatus("Rimozione dello sfondo non riuscita.");
        }
        finally { aiBusy = false; Cursor = Cursors.Default; StopBusy(); }
    }
}
