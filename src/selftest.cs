/*
 * Runs stand-alone checks that build synthetic documents, images and masks, push them through
 * saving and reopening, export, fill and mask routines, and write plain-text reports, plus some
 * images, to a folder or a given output path. Each routine is independent and works only on its
 * own locals, except that Run clears the shared Psd.Log before its optional PSD read. Run and
 * RunLama catch exceptions so their report is still written, while RunFx, RunLink, RunQuality and
 * RunRefine let an exception escape before any report is written.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Diagnostics;

/// <summary>
/// Prove automatiche: generano file di prova in una cartella e scrivono un rapporto di testo con i risultati.
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// Builds a 360x240 document with an opaque background, a circle with a drop shadow and a
    /// square with inner and drop shadows, then saves fx.png, round-trips it through NPE and
    /// reports whether the effect fields and the composed pixels survived.
    /// </summary>
    public static void RunFx(string dir)
    {
        Directory.CreateDirectory(dir);
        int W = 360, H = 240;
        Document d = new Document(W, H);
        Layer bg = new Layer("Sfondo", W, H);
        // Pixels are packed ARGB ints indexed y * W + x; unchecked is needed because opaque
        // literals such as 0xFFE8E8F0 exceed int.MaxValue.
        for (int i = 0; i < bg.Px.Length; i++) bg.Px[i] = unchecked((int)0xFFE8E8F0);
        d.Layers.Add(bg);
        // Cerchio con ombra portata morbida
        Layer c = new Layer("Cerchio", W, H);
        // Circle centred at (120,120) with radius 70; the strict comparison leaves (190,120),
        // where dx² equals 4900, unpainted.
        for (int y = 0; y < H; y++) for (int x = 0; x < W; x++)
            { double dx = x - 120, dy = y - 120; if (dx * dx + dy * dy < 70 * 70) c.Px[y * W + x] = unchecked((int)0xFFD83A3A); }
        c.Drop = new ShadowFx { On = true, Col = Color.Black, Blend = 1, Opacity = 75, Angle = 120, Dist = 16, Spread = 0, Size = 14 };
        d.Layers.Add(c);
        // Quadrato con ombra interna e ombra portata
        Layer q = new Layer("Quadrato", W, H);
        for (int y = 60; y < 180; y++) for (int x = 220; x < 340; x++) q.Px[y * W + x] = unchecked((int)0xFFF2C94C);
        q.Inner = new ShadowFx { On = true, Col = Color.FromArgb(120, 40, 0), Blend = 1, Opacity = 80, Angle = 120, Dist = 10, Spread = 10, Size = 14 };
        q.Drop = new ShadowFx { On = true, Col = Color.FromArgb(0, 60, 200), Blend = 2, Opacity = 60, Angle = 60, Dist = 12, Spread = 0, Size = 8 };
        d.Layers.Add(q);
        d.Cur = 1; d.Compose();
        using (Bitmap b = d.Flatten(true)) b.Save(Path.Combine(dir, "fx.png"));
        // Roundtrip NPE con effetti
        string p = Path.Combine(dir, "fx.npe");
        FileIO.SaveNpe(d, p);
        Document d2 = FileIO.Open(p);
        StringBuilder info = new StringBuilder();
        // Layer indices assume the reopened document keeps the order background 0, circle 1,
        // square 2; the colour prints as eight hex digits, so FromArgb(0,60,200) with alpha 255
        // reads FF003CC8.
        info.AppendLine("NPE effetti: cerchio drop " + (d2.Layers[1].Drop != null && d2.Layers[1].Drop.On && d2.Layers[1].Drop.Size == 14)
            + ", quadrato inner " + (d2.Layers[2].Inner != null && d2.Layers[2].Inner.Spread == 10)
            + ", colore " + d2.Layers[2].Drop.Col.ToArgb().ToString("X8") + " blend " + d2.Layers[2].Drop.Blend);
        d2.Compose();
        bool same = true;
        // Stops at the first differing pixel; the loop walks d.Comp's length, so both composites
        // must be the same size.
        for (int i = 0; i < d.Comp.Length; i++) if (d.Comp[i] != d2.Comp[i]) { same = false; break; }
        info.AppendLine("composizione uguale dopo salvataggio: " + same);
        File.WriteAllText(Path.Combine(dir, "fx.txt"), info.ToString());
    }

    /// <summary>Riempie un rettangolo del primo livello: argomenti &lt;npe&gt; &lt;x&gt; &lt;y&gt; &lt;w&gt; &lt;h&gt; &lt;out.png&gt;.</summary>
    public static void RunLama(string[] a)
    {
        // Arguments are read from index 1, a[1] to a[6]; a[0] is not used here.
        StringBuilder rep = new StringBuilder();
        try
        {
            Document d = FileIO.Open(a[1]);
            Rectangle box = new Rectangle(int.Parse(a[2]), int.Parse(a[3]), int.Parse(a[4]), int.Parse(a[5]));
            byte[] mk = new byte[d.W * d.H];
            // The box is used unclipped, so it must lie inside the document; a box running past
            // the pixel array throws and is reported by the catch.
            for (int y = box.Top; y < box.Bottom; y++) for (int x = box.Left; x < box.Right; x++) mk[y * d.W + x] = 255;
            Stopwatch sw = Stopwatch.StartNew();
            // The fill reads only layer 0 pixels; the result goes into a new top layer, so the
            // flattened output shows it over the original.
            int[] res = Inpaint.Fill(d.Layers[0].Px, d.W, d.H, mk, box);
            rep.AppendLine("riempimento in " + sw.Elapsed.TotalSeconds.ToString("0.0") + " s");
            Layer L = new Layer("Riempimento", d.W, d.H);
            L.Px = res;
            d.Layers.Add(L);
            d.Compose();
            using (Bitmap r = d.Flatten(true)) r.Save(a[6]);
        }
        catch (Exception ex) { rep.AppendLine("ERRORE: " + ex); }
        // Written after the try, so the report next to the output file exists even when opening,
        // parsing or filling failed.
        File.WriteAllText(a[6] + ".txt", rep.ToString());
    }

    /// <summary>Prova di regressione per l'oggetto collegato: salvataggio e riapertura.</summary>
    public static void RunLink(string dir)
    {
        Directory.CreateDirectory(dir);
        string file = Path.Combine(dir, "oggetto.png");
        int W = 240, H = 120;
        int[] src = new int[W * H];
        for (int y = 0; y < H; y++) for (int x = 0; x < W; x++)
            src[y * W + x] = unchecked((int)(0xFFD20000 | ((uint)(x * 255 / W) << 8) | (uint)(60 + y)));
        File.WriteAllBytes(file, PngEnc.Encode(src, W, H, false, 0, false));
        // Inserisce l'oggetto nel documento come farebbe l'utente
        int DW = 480, DH = 320;
        Document d = new Document(DW, DH);
        Layer bg = new Layer("Sfondo", DW, DH);
        for (int i = 0; i < bg.Px.Length; i++) bg.Px[i] = unchecked((int)0xFFEDEDF3);
        d.Layers.Add(bg);
        Layer lk = new Layer("oggetto", DW, DH);
        // X and Y equal half of DW and DH.
        LinkedSrc ls = new LinkedSrc { Path = file, X = 240, Y = 160, Scale = 0.8, Rot = 20 };
        ls.EnsureLoaded();
        lk.Linked = ls;
        int sw, sh;
        int[] pix = ls.ForScale(out sw, out sh);
        Rectangle box;
        // Warp returns only the pixels inside box, row-major with box.Width per row, which is why
        // the copy below offsets each row by box.X and box.Y.
        int[] res = Img.Warp(pix, sw, sh, ls.Quad(), DW, DH, out box);
        // Each warped row lands at (box.Y + y) * DW + box.X, so the box must fit inside the
        // 480x320 layer.
        for (int y = 0; y < box.Height; y++)
            Array.Copy(res, y * box.Width, lk.Px, (box.Y + y) * DW + box.X, box.Width);
        // Records the placed box on the link before saving, so the NPE carries it along with the
        // link fields.
        ls.LastBox = box; ls.BoxKnown = true;
        d.Layers.Add(lk);
        d.Cur = 1; d.Compose();
        FileIO.SaveNpe(d, Path.Combine(dir, "link.npe"));
        Document d2 = FileIO.Open(Path.Combine(dir, "link.npe"));
        LinkedSrc ls2 = d2.Layers[1].Linked;
        // Checks that the reopened layer still has a link with the same scale, rotation and path;
        // scale and rotation print 0 when the link is missing.
        File.WriteAllText(Path.Combine(dir, "link.txt"),
            "NPE: collegamento " + (ls2 != null) + " scala " + (ls2 != null ? ls2.Scale : 0)
            + " rot " + (ls2 != null ? ls2.Rot : 0) + " percorso ok " + (ls2 != null && ls2.Path == file) + " box " + box + Environment.NewLine);
    }

    /// <summary>Mostra la qualità di ricompressione rilevata per ogni file indicato.</summary>
    public static void RunQuality(string[] files, string output)
    {
        StringBuilder sb = new StringBuilder();
        foreach (string f in files)
        {
            int q; bool ll;
            // Fills the detected save quality and a lossless flag for each file; an empty list
            // yields an empty report.
            FileIO.SourceInfo(f, out q, out ll);
            sb.AppendLine(Path.GetFileName(f) + " -> qualita' di salvataggio " + q + (ll ? " (senza perdita)" : ""));
        }
        File.WriteAllText(output, sb.ToString());
    }

    public static void RunRefine(string output)
    {
        // Maschera di prova: cerchio sfumato (alfa 0..255) su 300x200.
        int W = 300, H = 200;
        byte[] arco = new byte[W * H];
        for (int y = 0; y < H; y++) for (int x = 0; x < W; x++)
        {
            double d = Math.Sqrt((x - 150.0) * (x - 150.0) + (y - 100.0) * (y - 100.0));
            // Gives a soft edge about 6 pixels wide: v is 1 for d up to 57, 0 from 63, and 0.5
            // (byte 127) at d = 60.
            double v = Math.Max(0, Math.Min(1, (60.0 - d) / 6.0 + 0.5));
            arco[y * W + x] = (byte)(v * 255);
        }
        // Area in whole opaque pixels: the alpha sum divided by 255 and truncated, so partial edge
        // pixels contribute fractions; the base circle gives roughly π·60², about 11310.
        Func<byte[], long> area = m =>
        {
            long s = 0;
            foreach (byte b in m) s += b;
            return s / 255;
        };
        StringBuilder rep = new StringBuilder();
        rep.AppendLine("area base " + area(arco));
        // Espansione e contrazione, attenuazione, sfumatura, contrasto
        var varie = new double[][]
        {
            new double[]{ 8, 0, 0, 0 }, new double[]{ -8, 0, 0, 0 }, new double[]{ 0, 6, 0, 0 },
            new double[]{ 0, 0, 10, 0 }, new double[]{ 0, 0, 0, 80 },
        };
        // Each row supplies RefineMask's four arguments in order, shift, soften, feather and
        // contrast as the report labels them, and changes just one of them.
        foreach (double[] v in varie)
        {
            byte[] m = Img.RefineMask(arco, W, H, v[0], v[1], v[2], v[3]);
            int fill = 0;
            // Counts soft pixels, strictly between 10 and 245.
            foreach (byte b in m) if (b > 10 && b < 245) fill++;
            rep.AppendLine("sposta " + v[0] + " attenua " + v[1] + " sfuma " + v[2] + " contrasto " + v[3]
                + " -> area " + area(m) + ", pixel sfumati " + fill);
        }
        // Decontaminazione: rosso dentro il cerchio, verde fuori, mescolati secondo la maschera.
        int[] fg = new int[W * H];
        for (int i = 0; i < fg.Length; i++)
        {
            int a = arco[i];
            // Red equals the mask alpha and green its complement, so a = 127 gives R 127 and G
            // 128.
            int r = 255 * a / 255, g = 255 * (255 - a) / 255;   // miscela deliberatamente contaminata
            fg[i] = unchecked((int)0xFF000000) | (r << 16) | (g << 8);
        }
        int[] dec = Img.Decontaminate(fg, arco, W, H, 6);
        // Pixel (208,100) is 58 from the centre, so v ≈ 0.833 and the mask byte is 212, giving R
        // 212 and G 43 before decontamination.
        int px = 100 * W + 150 + 58; // bordo
        int prima = fg[px], dop = dec[px];
        rep.AppendLine("bordo prima R=" + ((prima >> 16) & 255) + " G=" + ((prima >> 8) & 255)
            + " dopo R=" + ((dop >> 16) & 255) + " G=" + ((dop >> 8) & 255) + " (alfa maschera " + arco[px] + ")");
        File.WriteAllText(output, rep.ToString());
    }

    /// <summary>
    /// Builds a 400x300 three-layer document with masks, then checks a PSD round trip, an NPE round
    /// trip, seven export variants, reopening the lossy WebP and, if in.psd exists, reading it; the
    /// WebP, in.psd and per-export steps each have their own catch, so a failure there does not
    /// stop later steps.
    /// </summary>
    public static void Run(string dir)
    {
        Directory.CreateDirectory(dir);
        StringBuilder rep = new StringBuilder();
        try
        {
            int W = 400, H = 300;
            Document d = new Document(W, H);
            Layer bg = new Layer("Sfondo", W, H);
            for (int y = 0; y < H; y++) for (int x = 0; x < W; x++)
                bg.Px[y * W + x] = unchecked((int)(0xFF000000 | ((uint)(x * 255 / W) << 16) | ((uint)(y * 255 / H) << 8) | 0x80));
            d.Layers.Add(bg);
            // The name holds non-ASCII characters, so the round trips also exercise how layer
            // names are stored.
            Layer fg = new Layer("Città ✓", W, H);
            fg.Opacity = 80; fg.Blend = 1;
            for (int y = 60; y < 200; y++) for (int x = 100; x < 260; x++)
            {
                double dx = x - 180, dy = y - 130;
                // Alpha C8 (200) leaves the disc partly transparent; the loop bounds cover the
                // disc at (180,130) with radius 60.
                if (dx * dx + dy * dy < 60 * 60) fg.Px[y * W + x] = unchecked((int)0xC8E62828);
            }
            d.Layers.Add(fg);
            Layer txt = new Layer("Testo", W, H);
            txt.Visible = false;
            for (int y = 10; y < 30; y++) for (int x = 10; x < 90; x++) txt.Px[y * W + x] = unchecked((int)0x800AC85A);
            d.Layers.Add(txt);
            // maschere di prova (sfumata su "Città", uniforme e disattivata su "Testo")
            fg.Mask = new byte[W * H];
            // Horizontal mask ramp from 0 at the left edge to 254 at x = 399.
            for (int y = 0; y < H; y++) for (int x = 0; x < W; x++) fg.Mask[y * W + x] = (byte)(x * 255 / W);
            txt.Mask = new byte[W * H];
            for (int i = 0; i < txt.Mask.Length; i++) txt.Mask[i] = 200;
            txt.MaskOn = false;
            d.Cur = 1;
            d.Compose();

            // 1) scrittura + rilettura PSD
            string psd = Path.Combine(dir, "t.psd");
            Psd.Write(d, psd);
            Document d2 = Psd.Read(psd);
            rep.AppendLine($"PSD: livelli {d2.Layers.Count} (attesi 3), dimensioni {d2.W}x{d2.H}");
            for (int li = 0; li < 3; li++)
            {
                Layer a = d.Layers[li], b = d2.Layers[li];
                int diff = 0;
                for (int i = 0; i < a.Px.Length; i++)
                {
                    int pa = a.Px[i], pb = b.Px[i];
                    // Pixels that are fully transparent in both copies are skipped, so colour
                    // differences under zero alpha are not counted.
                    if (((pa >> 24) & 255) == 0 && ((pb >> 24) & 255) == 0) continue;
                    if (pa != pb) diff++;
                }
                rep.AppendLine($"  livello {li}: nome '{b.Name}' (atteso '{a.Name}') opacita' {b.Opacity}/{a.Opacity} fusione {b.Blend}/{a.Blend} visibile {b.Visible}/{a.Visible} pixel diversi {diff}");
            }
            for (int li = 1; li < 3; li++)
            {
                // Counts as equal only when both masks exist; the comparison walks the reopened
                // mask's length.
                bool same = d2.Layers[li].Mask != null && d.Layers[li].Mask != null;
                if (same) for (int i = 0; i < d2.Layers[li].Mask.Length; i++)
                    if (d2.Layers[li].Mask[i] != d.Layers[li].Mask[i]) { same = false; break; }
                rep.AppendLine($"  maschera livello {li}: presente {d2.Layers[li].Mask != null} uguale {same} attiva {d2.Layers[li].MaskOn}/{d.Layers[li].MaskOn}");
            }

            // 2) salvataggio + rilettura NPE
            string np = Path.Combine(dir, "t.npe");
            FileIO.SaveNpe(d, np);
            Document d3 = FileIO.Open(np);
            // Checks the mask by a single sample, index 1000, rather than in full.
            rep.AppendLine("NPE maschera: " + (d3.Layers[1].Mask != null && d3.Layers[1].Mask[1000] == d.Layers[1].Mask[1000]) + " attiva livello2 " + d3.Layers[2].MaskOn);
            rep.AppendLine($"NPE: livelli {d3.Layers.Count} nome0 '{d3.Layers[1].Name}' pixel0 uguale {d3.Layers[0].Px[5000] == d.Layers[0].Px[5000]}");

            // 3) formati di uscita
            ExportOpts[] prove =
            {
                new ExportOpts { Format = 0 },                          // PNG reale
                new ExportOpts { Format = 0, Palette = 64, Dither = true },
                new ExportOpts { Format = 0, Palette = 16, Dither = false },
                new ExportOpts { Format = 1, Quality = 80 },            // JPEG
                new ExportOpts { Format = 2, Quality = 80 },            // WebP con perdita
                new ExportOpts { Format = 2, Lossless = true },         // WebP senza perdita
                new ExportOpts { Format = 0, MaxWidth = 200 },          // ridimensionamento
            };
            foreach (ExportOpts o in prove)
            {
                try
                {
                    int w, h;
                    byte[] bytes = Exporter.Encode(d, o, out w, out h);
                    // The name joins the format, palette, L for lossless and max width, so lossy
                    // WebP becomes e_2_0_0 plus Ext[2], the file opened in step 4, while the
                    // lossless one becomes e_2_0_L0.
                    string f = Path.Combine(dir, "e_" + o.Format + "_" + o.Palette + "_" + (o.Lossless ? "L" : "") + o.MaxWidth + Exporter.Ext[o.Format]);
                    File.WriteAllBytes(f, bytes);
                    rep.AppendLine($"Esporta {Path.GetFileName(f)}: {bytes.Length} byte, {w}x{h}");
                }
                catch (Exception ex) { rep.AppendLine($"Esporta formato {o.Format} ERRORE: {ex.Message.Split('\n')[0]}"); }
            }

            // 4) WebP di sistema (se presente)
            try
            {
                Document d4 = FileIO.Open(Path.Combine(dir, "e_2_0_0.webp"));
                rep.AppendLine($"Apri WebP: {d4.W}x{d4.H}");
            }
            catch (Exception ex) { rep.AppendLine($"Apri WebP ERRORE: {ex.Message.Split('\n')[0]}"); }

            // 5) PSD eterogeneo (se presente)
            try
            {
                string psd2 = Path.Combine(dir, "in.psd");
                if (File.Exists(psd2))
                {
                    // Cleared so the report shows only the messages from this read.
                    Psd.Log.Clear();
                    Document d5 = Psd.Read(psd2);
                    rep.AppendLine(Psd.Log.ToString());
                    rep.AppendLine($"in.psd: {d5.W}x{d5.H}, livelli {d5.Layers.Count}");
                    foreach (Layer L in d5.Layers)
                    {
                        int n = 0;
                        // Any non-zero alpha counts; the arithmetic shift makes alpha of 128 and
                        // above negative, but still non-zero.
                        foreach (int p in L.Px) if ((p >> 24) != 0) n++;
                        rep.AppendLine($"  '{L.Name}' opacita' {L.Opacity} visibile {L.Visible} pixel non trasparenti {n}");
                    }
                }
            }
            catch (Exception ex) { rep.AppendLine("in.psd ERRORE: " + ex.Message); }
        }
        catch (Exception ex) { rep.AppendLine("ERRORE: " + ex); }
        // Written outside the outer try, so selftest.txt exists even when an early step throws.
        File.WriteAllText(Path.Combine(dir, "selftest.txt"), rep.ToString());
    }
}
