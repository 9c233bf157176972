/*
 * Loads images and projects into a Document, saves and reloads the layered binary project format,
 * and estimates the quality of a lossy source so that export can follow it. Open sends project and
 * PSD files to their readers, vector files to Vec and WebP files to a temporary PNG conversion,
 * and everything else to LoadBitmap. Each of these ends in a single background layer. SaveNpe and
 * ReadNpe must write and read fields in exactly the same order, and the signature selects which
 * optional blocks are present. VectorSide is shared state that one vector open consumes and then
 * resets.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

/// <summary>I/O: apertura immagine, il formato progetto .npe (PNG per layer + maschera: leggero)
/// e la stima della qualità della sorgente per l'esportazione.</summary>
static class FileIO
{
    /// <summary>Filtro unico per l'apertura con anteprima: include ogni formato supportato
    /// (progetto NPE, immagini raster e vettoriali).</summary>
    public const string OpenFilter = "Tutte le immagini|*.npe;*.psd;*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff;*.svg;*.svgz;*.ai;*.pdf|Progetto Nice Photo Editor|*.npe|Photoshop|*.psd|Vettoriali (SVG, AI, PDF)|*.svg;*.svgz;*.ai;*.pdf|PNG|*.png|JPEG|*.jpg;*.jpeg|WebP|*.webp|Tutti i file|*.*";

    /// <summary>Lato in pixel da usare per la prossima apertura di un file vettoriale (0 = automatico).</summary>
    public static int VectorSide = 0;

    /// <summary>Auto-rileva la qualità della sorgente dai suoi byte reali così da esportare a una
    /// qualità leggermente migliore di quella di partenza: per i JPEG viene decodificata la tabella
    /// di quantizzazione della luminanza (DQT) per stimare il fattore di qualità IJG; per i WebP si
    /// legge il quantizzatore della luminanza. La codifica lossless WebP viene segnalata; in ogni
    /// tipo non-lossless la qualità segue la sorgente di 5 punti (capped 100).
    /// Le sorgenti non riconoscibili partono dal default.</summary>
    public static void SourceInfo(string path, out int quality, out bool lossless)
    {
        // Defaults returned when the extension is not recognised or when anything throws, because
        // the empty catch below swallows every exception and leaves these values in place.
        quality = 90; lossless = false;
        try
        {
            string e = Path.GetExtension(path).ToLowerInvariant();
            byte[] b = File.ReadAllBytes(path);
            if (e == ".jpg" || e == ".jpeg")
                quality = JpegQuality(b, 90);
            else if (e == ".webp")
            {
                // The default is 85 here rather than 90, so an unparseable WebP exports at 90
                // after the bump below.
                quality = WebpQuality(b, out lossless, 85);
            }
            // Misura approssimativa ma significativa: la sorgente con perdita viene esportata a 5 punti
            // in più, mantenendo un guadagno visivo senza penalizzare le dimensioni in modo eccessivo.
            if (!lossless) quality = Math.Min(100, quality + 5);
        }
        catch { }
    }

    /// <summary>Tabella standard IJG della luminanza (ordine zig-zag), riferimento per la stima
    /// della qualità dei JPEG.</summary>
    static readonly int[] StdLuma = {16,11,12,14,12,10,16,14,13,14,18,17,16,19,24,
        40,26,24,22,22,24,49,35,37,29,40,58,51,61,60,57,51,56,55,64,72,92,78,64,68,87,69,
        55,56,80,109,81,87,95,98,103,104,103,62,77,113,121,112,100,120,92,101,103,99};

    // Decodificatore booleano VP8: serve a leggere i bit dell'intestazione del frame
    // e il quantizzatore della luminanza dei WebP.
    sealed class BoolDec
    {
        /// <summary>
        /// value holds a 16-bit window, which is the two bytes loaded by the constructor. range
        /// starts at 255 and is kept at 128 or above. bits counts shifts until the next byte is
        /// pulled in.
        /// </summary>
        byte[] b; int pos, end, value, bits, range = 255;
        public BoolDec(byte[] buf, int start, int stop)
        { b = buf; pos = start + 2; end = stop; value = (buf[start] << 8) | buf[start + 1]; }
        /// <summary>
        /// Decodes one bit whose probability of being zero is prob/256. For example, with range 255
        /// and prob 128, split = 1 + (254*128 &gt;&gt; 8) = 128 and bitBig = 32768.
        /// </summary>
        public int Bool(int prob)
        {
            // split divides range in proportion to prob. Comparing value against split shifted
            // left by 8 aligns it with the 16-bit window in value.
            int split = 1 + ((range - 1) * prob >> 8), bit, bitBig = split << 8;
            if (value >= bitBig) { bit = 1; range -= split; value -= bitBig; }
            else { bit = 0; range = split; }
            while (range < 128) { value <<= 1; range <<= 1;
                // One new byte is ORed in after every 8 shifts. Past stop no byte is added, so
                // zero bits shift in instead of reading out of range.
                if (++bits == 8) { bits = 0; if (pos < end) value |= b[pos]; pos++; } }
            return bit;
        }
        /// <summary>
        /// Reads an n-bit unsigned value most significant bit first, each bit at even probability,
        /// as the VP8 header stores its literal fields.
        /// </summary>
        public int Lit(int n) { int r = 0; while (n-- > 0) r = (r << 1) | Bool(128); return r; }
    }

    /// <summary>Stima IJG dalla tabella di quantizzazione della luminanza (JPEG): trova il primo
    /// segmento DQT per la luminanza (ID 0), ne calcola la scala rispetto alla tabella standard e
    /// applica l'inverso della formula IJG.
    /// Restituisce la qualità predefinita quando la sorgente non è un JPEG riconoscibile.</summary>
    static int JpegQuality(byte[] b, int def)
    {
        // Reading starts after the two-byte start-of-image marker. The loop needs bytes up to i+4
        // to read a marker and its length.
        int i = 2;                                        // segmenti: FF <marcatore> <lunghezza> ...
        while (i + 4 < b.Length)
        {
            // Bytes that are not 0xFF are skipped one at a time, so the scan can move past stray
            // bytes until it finds the next marker.
            if (b[i] != 0xFF) { i++; continue; }
            int m = b[i + 1];
            // These markers have no length field. A 0xFF fill byte advances by one, the others by
            // two.
            if (m == 0xD8 || m == 0x01 || (m >= 0xD0 && m <= 0xD7) || m == 0xFF) { i += m == 0xFF ? 1 : 2; continue; }
            int len = (b[i + 2] << 8) | b[i + 3];
            // Only segments before SOS are searched. If no luminance table appears before it, def
            // is returned.
            if (m == 0xDA) break;                          // SOS: dati scansione, niente marcatori DQT dopo
            if (m == 0xDB)                                 // DQT
            {
                // A single DQT segment can hold several tables back to back. segEnd is the marker
                // position plus 2 plus the length, because the length counts its own two bytes.
                int r = i + 4, segEnd = i + 2 + len;
                while (r < segEnd)
                {
                    // pq is the precision (0 means 8-bit entries, otherwise 16-bit big-endian),
                    // and tq is the table id.
                    int pq = b[r] >> 4, tq = b[r] & 0x0F; r++;
                    int[] qv = new int[64];
                    int k;
                    for (k = 0; k < 64; k++) qv[k] = pq == 0 ? b[r + k] : (b[r + 2 * k] << 8) | b[r + 2 * k + 1];
                    // The cursor advances over this table even when it is not the luminance table,
                    // so the next table in the segment is read correctly.
                    r += pq == 0 ? 64 : 128;
                    if (tq == 0)                           // trovata DQT della luminanza
                    {
                        double sum = 0, std = 0;
                        for (k = 0; k < 64; k++) { sum += qv[k]; std += StdLuma[k]; }
                        // s compares the sum of the table with the sum of the reference table, so
                        // it measures overall scale rather than individual entries.
                        double s = sum / std * 100.0;      // scala in percentuale rispetto alla tabella standard
                        // Worked example: tables summing to half the reference give s = 50 and q =
                        // (200-50)/2 = 75, while twice the reference gives s = 200 and q =
                        // 5000/200 = 25.
                        double q = s <= 100 ? (200 - s) / 2 : 5000.0 / s;   // invertire l'equazione IJG
                        return Math.Max(1, Math.Min(100, (int)Math.Round(q)));
                    }
                }
            }
            i += 2 + len;
        }
        return def;    // non un JPEG (o DQT assente)
    }

    /// <summary>Legge la qualità dal quantizzatore della luminanza (segmento "VP8 ") o segnala la
    /// codifica lossless (segmento VP8L). Se non riconoscibile usa il default fornito.
    /// L'indice del quantizzatore (0..127) viene mappato in 1..100: un'approssimazione per la UI,
    /// non esatta ma utilizzabile.</summary>
    static int WebpQuality(byte[] b, out bool lossless, int def)
    {
        lossless = false;
        // A file shorter than 20 bytes or without the RIFF signature returns def with lossless
        // false.
        if (b.Length < 20 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF") return def;
        // Chunks start at offset 12, after the RIFF tag, the file size and the form type.
        int pos = 12;
        while (pos + 8 <= b.Length)
        {
            string tag = Encoding.ASCII.GetString(b, pos, 4);
            // The chunk size is a little-endian 32-bit value.
            int size = b[pos + 4] | (b[pos + 5] << 8) | (b[pos + 6] << 16) | (b[pos + 7] << 24);
            if (tag == "VP8L") { lossless = true; return 100; }
            // The size is clamped to the bytes actually present, so the decoder's stop does not
            // run past the buffer.
            if (tag == "VP8 ") return VP8Quality(b, pos + 8, Math.Min(size, b.Length - pos - 8), def);
            // Chunks are padded to an even length. For example, size 7 advances by 8 + 7 + 1 = 16.
            pos += 8 + size + (size & 1);
        }
        return def;
    }

    /// <summary>
    /// Walks the VP8 keyframe header field by field with BoolDec up to the luma AC index, then maps
    /// it to 1..100. Every skipped field must still be read so that the later bits stay aligned.
    /// </summary>
    static int VP8Quality(byte[] b, int start, int size, int def)
    {
        int tag = b[start] | (b[start + 1] << 8) | (b[start + 2] << 16);
        bool kf = (tag & 1) == 0;
        // Bit 0 of the 24-bit frame tag is clear on keyframes.
        if (!kf) return def;                              // non è un keyframe: nessun quantizzatore lì
        int part0 = start + 10;                            // 3 tag + 3 start code + 4 dim.
        var d = new BoolDec(b, part0, start + size);
        d.Lit(1); d.Lit(1);                                // spazio colore + clamping
        // The colour-space and clamping bits have already been consumed. The segmentation flag
        // decides whether the per-segment blocks follow.
        bool segOn = d.Lit(1) != 0, segAbsolute = false;
        double sum = 0; int cnt = 0;
        if (segOn)
        {
            bool updMap = d.Lit(1) != 0;
            bool updData = d.Lit(1) != 0;
            if (updData)
            {
                segAbsolute = d.Lit(1) != 0;                  // valori assoluti per segmento
                for (int i = 0; i < 4; i++)                // quantizzatore per segmento
                    if (d.Lit(1) != 0) { int v = d.Lit(7); if (d.Lit(1) != 0) v = -v; sum += v; cnt++; }
                for (int i = 0; i < 4; i++) if (d.Lit(1) != 0) { d.Lit(6); d.Lit(1); }   // livelli del filtro
            }
            // Segment map probabilities are 8-bit values, each guarded by its own flag.
            if (updMap) { for (int i = 0; i < 3; i++) if (d.Lit(1) != 0) d.Lit(8); }
        }
        d.Lit(1); d.Lit(6); d.Lit(3);     // filtro semplice/normale + livello + nitidezza
        // The per-reference and per-mode deltas are read only when both the enable bit and the
        // update bit are set, and the && keeps that order.
        if (d.Lit(1) != 0 && d.Lit(1) != 0)   // delta abilitati, aggiornamenti del frame
            for (int i = 0; i < 8; i++) if (d.Lit(1) != 0) { d.Lit(6); d.Lit(1); }
        d.Lit(2);                          // log2 di partizioni token
        int ac = d.Lit(7);                 // Y_AC (luma, indice 0..127, più alto => più compresso)
        // Absolute segment quantizers replace the frame index, while delta-mode segments fall back
        // to the base index.
        double dq = (segAbsolute && cnt > 0) ? sum / cnt : ac;
        double f = 1.0 - dq / 127.0;
        double curve = f * f * f;
        // Worked example: ac = 0 gives f = 1, curve = 1 and ij = 1, so the result is 100. ac = 64
        // gives f ≈ 0.496, curve ≈ 0.122 and ij ≈ 0.183, so the result is 18.
        double ij = (curve < 0.5) ? curve * 1.5 : (curve + 1) / 2.0;
        return Math.Max(1, Math.Min(100, (int)Math.Round(ij * 100)));
    }

    /// <summary>
    /// Expands an 8-bit mask into opaque grey ARGB pixels so it can be stored as a PNG. For
    /// example, 128 becomes 0xFF808080.
    /// </summary>
    public static int[] MaskToPx(byte[] m)
    {
        int[] p = new int[m.Length];
        for (int i = 0; i < m.Length; i++) p[i] = unchecked((int)0xFF000000) | (m[i] << 16) | (m[i] << 8) | m[i];
        return p;
    }
    /// <summary>
    /// Reverses MaskToPx by taking the low byte of each pixel. Fully transparent pixels become 255.
    /// </summary>
    public static byte[] PxToMask(int[] p)
    {
        byte[] m = new byte[p.Length];
        for (int i = 0; i < p.Length; i++) m[i] = (byte)((p[i] >> 24) == 0 ? 255 : p[i] & 0xFF);
        return m;
    }

    public static Document Open(string path)
    {
        string e = Path.GetExtension(path).ToLowerInvariant();
        if (e == ".npe") return ReadNpe(path);
        // The path is cleared after a PSD read, just as for any other imported image, so only a
        // .npe project keeps its file path.
        if (e == ".psd") { Document pd = Psd.Read(path); pd.Path = null; return pd; }
        Bitmap src;
        if (Vec.IsVector(path))
        {
            int side = VectorSide > 0 ? VectorSide
                     : Vec.SuggestSide(Vec.NaturalSize(path), 1500, 3000); // dimensione naturale al primo apri
            // The reserved size is used once. Resetting it means the next vector open goes back to
            // the automatic size.
            VectorSide = 0;                                      // prenotazione usata
            src = Vec.Render(path, side);
        }
        else if (e == ".webp")                               // System.Drawing non decodifica VP8: ponte ffmpeg
        {
            string png = Ffm.Tmp(".png");
            // The temporary PNG is deleted in the finally block whether the conversion or the load
            // succeeds or throws.
            try { Ffm.Run("-y -i " + Ffm.Quote(path) + " -frames:v 1 -c:v png " + Ffm.Quote(png)); src = LoadBitmap(png); }
            finally { try { File.Delete(png); } catch { } }
        }
        else src = LoadBitmap(path);
        // The source bitmap is disposed after its pixels have been copied into the background
        // layer.
        using (src)
        {
            int w, h;
            int[] px = PxIO.FromBitmap(src, out w, out h);
            var doc = new Document(w, h);
            // Every non-project import becomes one background layer that is made current, and
            // Compose then builds the composite.
            var bg = new Layer("Sfondo", w, h); bg.Px = px; doc.Layers.Add(bg); doc.Cur = 0;
            doc.Compose();
            return doc;
        }
    }

    // Legge l'immagine in un bitmap 32bpp ARGB e applica l'orientamento EXIF (tag 0x0112)
    // per rotazioni di 90/180/270 gradi, ribaltamenti orizzontali o verticali e trasposizioni.
    static Bitmap LoadBitmap(string path)
    {
        // From the file, not a stream: Mono's libgdiplus reads EXIF tags only from files.
        using (Image raw = Image.FromFile(path, true))
        {
            // The image is copied into a fresh 32bpp ARGB bitmap. SourceCopy writes pixels, alpha
            // included, without blending them over the empty target.
            var bmp = new Bitmap(raw.Width, raw.Height, PixelFormat.Format32bppArgb);
            using (Graphics gr = Graphics.FromImage(bmp))
            { gr.CompositingMode = CompositingMode.SourceCopy; gr.DrawImage(raw, 0, 0, raw.Width, raw.Height); }
            try
            {
                // Only images that carry the orientation tag are transformed. Reading it can
                // throw, and the catch then leaves the bitmap unrotated.
                if (Array.IndexOf(raw.PropertyIdList, 0x0112) >= 0)
                {
                    byte ori = raw.GetPropertyItem(0x0112).Value[0];
                    // Worked example: orientation 6 selects Rotate90FlipNone, so a sideways camera
                    // shot becomes upright. Orientation 1 and unknown values leave the bitmap
                    // unchanged.
                    RotateFlipType t = ori == 3 ? RotateFlipType.Rotate180FlipNone
                                     : ori == 6 ? RotateFlipType.Rotate90FlipNone
                                     : ori == 8 ? RotateFlipType.Rotate270FlipNone
                                     : ori == 2 ? RotateFlipType.RotateNoneFlipX
                                     : ori == 4 ? RotateFlipType.RotateNoneFlipY
                                     : ori == 5 ? RotateFlipType.Rotate90FlipX
                                     : ori == 7 ? RotateFlipType.Rotate270FlipX
                                     : RotateFlipType.RotateNoneFlipNone;
                    if (t != RotateFlipType.RotateNoneFlipNone) bmp.RotateFlip(t);
                }
            }
            catch { }
            return bmp;
        }
    }

    /// <summary>
    /// Always writes the newest signature. The field order below is the format, and ReadNpe must
    /// mirror it exactly.
    /// </summary>
    public static void SaveNpe(Document doc, string path)
    {
        using (var fs = new FileStream(path, FileMode.Create))
        using (var bw = new BinaryWriter(fs, Encoding.UTF8))
        {
            bw.Write(Encoding.ASCII.GetBytes("NPE5"));          // maschera, ombre, blocco trasparenza e collegamento per layer
            // Header fields are the width, the height, the layer count and the current layer
            // index, each as a 32-bit integer.
            bw.Write(doc.W); bw.Write(doc.H); bw.Write(doc.Layers.Count); bw.Write(doc.Cur);
            foreach (var L in doc.Layers)
            {
                bw.Write(L.Name ?? "");
                bw.Write(L.Visible); bw.Write(L.Opacity); bw.Write(L.Blend);
                // Each layer is stored as a length-prefixed PNG at the document size, which keeps
                // the file small compared with raw pixels.
                byte[] png = PngEnc.Encode(L.Px, doc.W, doc.H, false);
                bw.Write(png.Length); bw.Write(png);
                // A boolean flag precedes every optional block, so the reader knows whether to
                // expect its bytes.
                bw.Write(L.Mask != null);
                if (L.Mask != null)
                {
                    bw.Write(L.MaskOn);
                    byte[] mpng = PngEnc.Encode(MaskToPx(L.Mask), doc.W, doc.H, false);
                    bw.Write(mpng.Length); bw.Write(mpng);
                }
                // Drop and Inner are always written in this order, each with its own presence
                // flag. The reader uses the loop index to tell them apart.
                foreach (var fx in new[] { L.Drop, L.Inner }) // ombre esterne + interne (versione 3)
                {
                    bw.Write(fx != null);
                    if (fx == null) continue;
                    bw.Write(fx.On); bw.Write(fx.Col.ToArgb()); bw.Write(fx.Blend);
                    bw.Write(fx.Opacity); bw.Write(fx.Angle); bw.Write(fx.Dist); bw.Write(fx.Spread); bw.Write(fx.Size);
                }
                bw.Write(L.LockAlpha);
                bw.Write(L.Linked != null);   // collegato a file esterno
                if (L.Linked != null)
                {
                    LinkedSrc ls = L.Linked;
                    bw.Write(ls.Path ?? ""); bw.Write(ls.X); bw.Write(ls.Y);
                    bw.Write(ls.Scale); bw.Write(ls.Rot); bw.Write(ls.StampTicks);
                }
            }
            // Sezione Tracciati dopo i layer: se non ci sono tracciati il file termina prima.
            if (doc.Paths.Count > 0)
            {
                // The tag is written only when paths exist, so a file without paths ends after the
                // last layer.
                bw.Write(Encoding.ASCII.GetBytes("PTHS"));
                bw.Write(doc.Paths.Count);
                foreach (var p in doc.Paths)
                {
                    bw.Write(p.Name ?? ""); bw.Write(p.Closed); bw.Write(p.Nodes.Count);
                    foreach (var nd in p.Nodes)
                    {
                        bw.Write(nd.P.X); bw.Write(nd.P.Y);
                        bw.Write(nd.In.X); bw.Write(nd.In.Y);
                        bw.Write(nd.Out.X); bw.Write(nd.Out.Y);
                        bw.Write(nd.Smooth);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Accepts every signature from NPE1 to NPE5 and reads only the blocks that the version
    /// includes, so older projects still load.
    /// </summary>
    static Document ReadNpe(string path)
    {
        using (var fs = File.OpenRead(path))
        using (var br = new BinaryReader(fs, Encoding.UTF8))
        {
            string sig = Encoding.ASCII.GetString(br.ReadBytes(4));
            if (sig != "NPE1" && sig != "NPE2" && sig != "NPE3" && sig != "NPE4" && sig != "NPE5") throw new Exception("File progetto non valido.");
            // The version flags are cumulative. For example, NPE4 enables masks, shadows and alpha
            // lock, but not linked sources.
            bool v2 = sig != "NPE1"; bool v3 = sig == "NPE3" || sig == "NPE4" || sig == "NPE5";
            bool v4 = sig == "NPE4" || sig == "NPE5", v5 = sig == "NPE5";
            int w = br.ReadInt32(), h = br.ReadInt32();
            // The product is computed as a long so that a width and height whose product overflows
            // int are rejected before any allocation.
            if (w <= 0 || h <= 0 || (long)w * h > int.MaxValue) throw new Exception("File progetto non valido.");
            int n = br.ReadInt32(), cur = br.ReadInt32();
            var doc = new Document(w, h);
            for (int i = 0; i < n; i++)
            {
                // The layer is created at zero size and its pixels are assigned from the PNG.
                var L = new Layer(br.ReadString(), 0, 0);
                L.Visible = br.ReadBoolean(); L.Opacity = br.ReadInt32(); L.Blend = br.ReadInt32();
                int len = br.ReadInt32(); byte[] png = br.ReadBytes(len);
                // A layer PNG whose size differs from the document is replaced with blank
                // transparent pixels of the correct size.
                using (var ms = new MemoryStream(png)) using (var b = new Bitmap(ms)) { int pw, ph; L.Px = PxIO.FromBitmap(b, out pw, out ph); if (pw != w || ph != h) L.Px = new int[w * h]; }
                if (v2 && br.ReadBoolean())
                {
                    L.MaskOn = br.ReadBoolean();
                    int mlen = br.ReadInt32(); byte[] mpng = br.ReadBytes(mlen);
                    // A mask whose size differs from the document is dropped, but its bytes have
                    // still been consumed, so reading stays aligned.
                    using (var ms = new MemoryStream(mpng)) using (var b = new Bitmap(ms)) { int pw, ph; L.Mask = PxToMask(PxIO.FromBitmap(b, out pw, out ph)); if (pw != w || ph != h) L.Mask = null; }
                }
                if (v3)
                {
                    for (int k = 0; k < 2; k++) // ombre esterne poi interne (nello stesso ordine del writer)
                    {
                        if (!br.ReadBoolean()) continue;
                        var fx = new ShadowFx { On = br.ReadBoolean(), Col = Color.FromArgb(br.ReadInt32()), Blend = br.ReadInt32(),
                            Opacity = br.ReadInt32(), Angle = br.ReadInt32(), Dist = br.ReadInt32(), Spread = br.ReadInt32(), Size = br.ReadInt32() };
                        if (k == 0) L.Drop = fx; else L.Inner = fx;
                    }
                }
                if (v4) L.LockAlpha = br.ReadBoolean();
                if (v5 && br.ReadBoolean())
                {
                    var ls = new LinkedSrc
                    {
                        Path = br.ReadString(), X = br.ReadDouble(), Y = br.ReadDouble(),
                        Scale = br.ReadDouble(), Rot = br.ReadDouble(), StampTicks = br.ReadInt64()
                    };
                    L.Linked = ls;
                }
                doc.Layers.Add(L);
            }
            // Tracciati come sezione opzionale dopo i layer: i file senza tracciati
            // non hanno byte extra da leggere.
            if (fs.Length - fs.Position >= 8
                && Encoding.ASCII.GetString(br.ReadBytes(4)) == "PTHS")
            {
                int np = br.ReadInt32();
                for (int i = 0; i < np; i++)
                {
                    // Loaded paths are marked as done, and the last path in the list becomes the
                    // selected one.
                    var pit = new PathItem { Name = br.ReadString(), Closed = br.ReadBoolean(), Done = true };
                    int nn = br.ReadInt32();
                    for (int k = 0; k < nn; k++)
                    {
                        var nd = new PNode(new PointF(br.ReadSingle(), br.ReadSingle()));
                        nd.In = new PointF(br.ReadSingle(), br.ReadSingle());
                        nd.Out = new PointF(br.ReadSingle(), br.ReadSingle());
                        nd.Smooth = br.ReadBoolean();
                        pit.Nodes.Add(nd);
                    }
                    doc.Paths.Add(pit);
                }
                doc.PathSel = doc.Paths.Count - 1;
            }
            // The stored index is clamped into range. For example, with zero layers Min gives -1
            // and Max raises it to 0.
            doc.Cur = Math.Max(0, Math.Min(doc.Layers.Count - 1, cur));
            doc.Path = path; doc.Compose(); return doc;
        }
    }
}
