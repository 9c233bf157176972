/*
 * Reads and writes layered PSD images in big-endian byte order, converting between the file's
 * planar per-channel storage and a Document whose layers hold packed ARGB ints covering the whole
 * canvas. Read walks the header and skips two length-prefixed sections. It then reads every layer
 * record, decodes each record's channel data in the same order, and copies the pixels onto
 * canvas-sized layers. It falls back to the merged image only when no layer survives. Write
 * recomposes the document and emits the records, then all channel planes in record order, then a
 * PackBits merged composite. The Rd cursor is the only state shared while reading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

static class Psd {
    /// <summary>
    /// Writes the low 16 bits high byte first, so negative values such as -2 come out as 0xFFFE;
    /// channel ids and the negative layer count rely on this.
    /// </summary>
    static void W16(Stream s, int v) { s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
    static void W32(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
    /// <summary>
    /// Always writes exactly four bytes, so the tag must be at least four ASCII characters or
    /// Stream.Write throws.
    /// </summary>
    static void WTag(Stream s, string t) { byte[] b = Encoding.ASCII.GetBytes(t); s.Write(b, 0, 4); }

    // ---------------------------------------------------------------- LETTURA

    class Rd {
        /// <summary>
        /// P is the read cursor that every method advances; reads past the end of B surface as
        /// IndexOutOfRangeException, not as a format error.
        /// </summary>
        public byte[] B; public int P;
        public Rd(byte[] b) { B = b; }
        public int U8() { return B[P++]; }
        public int U16() { int v = (B[P] << 8) | B[P + 1]; P += 2; return v; }
        /// <summary>
        /// Reinterprets the 16-bit value as signed, so 0xFFFE reads as -2.
        /// </summary>
        public int S16() { return (short)U16(); }
        public uint U32() { uint v = ((uint)B[P] << 24) | ((uint)B[P + 1] << 16) | ((uint)B[P + 2] << 8) | B[P + 3]; P += 4; return v; }
        public int I32() { return (int)U32(); }
        public string Tag() { string t = Encoding.ASCII.GetString(B, P, 4); P += 4; return t; }
        public void Skip(long n) { P += (int)n; }
    }

    /// <summary>
    /// Parses a PSD file into a Document and throws on any format it cannot handle. At most one of
    /// the two image sources is used: the layer records, or the merged composite when no layer
    /// survives.
    /// </summary>
    public static Document Read(string path) {
        byte[] bytes = File.ReadAllBytes(path);
        Rd r = new Rd(bytes);
        if (bytes.Length < 30 || r.Tag() != "8BPS") throw new Exception("Non è un file PSD valido.");
        int ver = r.U16(); if (ver != 1) throw new Exception("I file PSB (grandi) non sono supportati.");
        // Six reserved bytes follow the version.
        r.Skip(6);
        int chans = r.U16(); int H = r.I32(); int W = r.I32();
        int depth = r.U16(); int mode = r.U16();
        if (mode != 3 && mode != 1) throw new Exception("Sono supportati solo i file PSD in RGB o scala di grigi (questo ha modalità " + mode + ").");
        if (depth != 8 && depth != 16) throw new Exception("Sono supportati solo i PSD a 8 o 16 bit per canale.");
        // The product is computed in long so that a huge width times height cannot overflow before
        // the cap is checked.
        if ((long)W * H > 120000000L) throw new Exception("Immagine troppo grande.");
        // Skips the colour mode data section and then the image resources section, each of which
        // starts with its own 32-bit length.
        r.Skip(r.U32()); r.Skip(r.U32());

        // lmStart marks the end of the layer and mask section, so the cursor can be restored there
        // however much of the section was parsed.
        long lmLen = r.U32(); int lmStart = r.P + (int)lmLen;
        Document doc = new Document(W, H);
        List<Rec> recs = new List<Rec>();
        if (lmLen > 0) {
            long linLen = r.U32(); int inStart = r.P + (int)linLen;
            if (linLen > 0) {
                // A negative count only flags the alpha meaning of the merged image, so just the
                // magnitude is used.
                int count = Math.Abs(r.S16());
                // All records must be read first, because the channel data for every layer follows
                // the last record.
                for (int i = 0; i < count; i++) recs.Add(ReadRec(r, chans));
                // dati canali, nello stesso ordine dei record
                foreach (Rec rc in recs) {
                    foreach (Chan c in rc.Ch) {
                        // A -2 mask channel is sized by the mask rectangle, and other ids below -1
                        // are skipped by their length. Ids -1 to 2 use the layer rectangle.
                        if (c.Id == -2 && rc.HasMask) {
                            int mw = rc.MRight - rc.MLeft, mh = rc.MBottom - rc.MTop;
                            c.Data = DecodeChannel(r, mw, mh, depth, c.Len);
                        } else if (c.Id <= -2) r.Skip(c.Len);
                        else c.Data = DecodeChannel(r, rc.Right - rc.Left, rc.Bottom - rc.Top, depth, c.Len);
                    }
                }
            }
            // Jumping to inStart ignores anything after the decoded channels, such as padding.
            r.P = inStart;
        }
        r.P = lmStart;

        foreach (Rec rc in recs) {
            Log.AppendLine("rec '" + rc.Name + "' rect " + rc.Left + "," + rc.Top + "," + rc.Right + "," + rc.Bottom + " sezione " + rc.Section + " canali " + rc.Ch.Length + " flags " + rc.Flags + " blend " + rc.Blend);
            // Records with a nonzero section other than 3 are dropped when they have no width.
            // Section 3 records are always dropped.
            if (rc.Section != 0 && rc.Section != 3 && rc.Right - rc.Left <= 0) continue;
            if (rc.Section == 3) continue; // divider
            int w = rc.Right - rc.Left, h = rc.Bottom - rc.Top;
            // Unnamed layers are numbered by how many layers have been added so far, not by record
            // index.
            Layer L = new Layer(rc.Name.Length > 0 ? rc.Name : "Livello " + (doc.Layers.Count + 1), W, H);
            // Flag bit 2 hides the layer and bit 1 locks alpha. Opacity 0..255 is scaled to
            // 0..100, so 128 gives 50.2, which rounds to 50.
            L.Visible = (rc.Flags & 2) == 0;
            L.LockAlpha = (rc.Flags & 1) != 0;
            L.Opacity = (int)Math.Round(rc.Opacity * 100.0 / 255.0);
            L.Blend = BlendModes.FromPsd(rc.Blend);
            if (w > 0 && h > 0) PlaceLayer(L, rc, W, H, mode);
            if (rc.HasMask) {
                foreach (Chan c in rc.Ch) if (c.Id == -2 && c.Data != null) {
                    int mw = rc.MRight - rc.MLeft, mh = rc.MBottom - rc.MTop;
                    // The mask is expanded to the full canvas and prefilled with 255 or 0 from
                    // MDef. The mask rectangle is then copied in with clipping. Data shorter than
                    // the rectangle leaves the default everywhere.
                    byte[] m = new byte[W * H];
                    for (int i = 0; i < m.Length; i++) m[i] = (byte)(rc.MDef != 0 ? 255 : 0);
                    if (mw > 0 && mh > 0 && c.Data.Length >= (long)mw * mh) {
                        for (int yy = 0; yy < mh; yy++) {
                            int ty = rc.MTop + yy; if (ty < 0 || ty >= H) continue;
                            for (int xx = 0; xx < mw; xx++) {
                                int tx = rc.MLeft + xx; if (tx < 0 || tx >= W) continue;
                                m[ty * W + tx] = c.Data[yy * mw + xx];
                            }
                        }
                    }
                    // Mask flag bit 2 means the mask is disabled.
                    L.Mask = m; L.MaskOn = (rc.MFlags & 2) == 0;
                }
            }
            doc.Layers.Add(L);
        }

        // This also runs when every record was skipped; the cursor sits at lmStart, where the
        // merged image's compression word begins.
        if (doc.Layers.Count == 0) {
            // immagine piatta: un solo livello col composito
            int comp = r.U16();
            Layer L = new Layer("Sfondo", W, H);
            ReadMerged(r, comp, chans, W, H, depth, mode, L.Px);
            doc.Layers.Add(L);
        }
        // Selects the last layer added, or -1 if none were added.
        doc.Cur = doc.Layers.Count - 1;
        doc.Compose();
        return doc;
    }

    /// <summary>
    /// Reads one layer record. The cursor always ends at extEnd, so a record's size comes from its
    /// extra-data length even when blocks inside it are unknown or malformed.
    /// </summary>
    static Rec ReadRec(Rd r, int docChans) {
        Rec rc = new Rec();
        rc.Top = r.I32(); rc.Left = r.I32(); rc.Bottom = r.I32(); rc.Right = r.I32();
        int nc = r.U16(); rc.Ch = new Chan[nc];
        for (int i = 0; i < nc; i++) { rc.Ch[i] = new Chan(); rc.Ch[i].Id = r.S16(); rc.Ch[i].Len = r.I32(); }
        // Skips the blend signature, then reads the blend key, opacity, a skipped byte, the flags
        // and a filler byte.
        r.Tag(); rc.Blend = r.Tag(); rc.Opacity = r.U8(); r.U8(); rc.Flags = r.U8(); r.U8();
        int extLen = r.I32(); int extEnd = r.P + extLen;
        int maskLen = r.I32();
        int maskStart = r.P;
        // Mask data shorter than 18 bytes is ignored. In every case the cursor moves past maskLen
        // bytes.
        if (maskLen >= 18) {
            rc.MTop = r.I32(); rc.MLeft = r.I32(); rc.MBottom = r.I32(); rc.MRight = r.I32();
            rc.MDef = r.U8(); rc.MFlags = r.U8();
            rc.HasMask = true;
        }
        r.P = maskStart + maskLen;
        int rangeLen = r.I32(); r.Skip(rangeLen);
        int nameLen = r.U8(); rc.Name = Encoding.GetEncoding(1252).GetString(r.B, r.P, nameLen); r.Skip(nameLen);
        // The length byte plus the name is padded to a multiple of four: nameLen 5 gives 6 bytes
        // and 2 pad bytes.
        int npad = (4 - ((nameLen + 1) % 4)) % 4; r.Skip(npad);
        // Each tagged block needs 12 header bytes; the loop stops at the first signature that is
        // neither 8BIM nor 8B64.
        while (r.P + 12 <= extEnd) {
            string sig = r.Tag();
            if (sig != "8BIM" && sig != "8B64") break;
            string key = r.Tag(); int len = r.I32();
            int end = r.P + len;
            if (key == "luni" && len >= 4) {
                int n = r.I32();
                // n counts UTF-16 units. The guard keeps the name inside the block, and it
                // replaces the 1252 name only when non-empty.
                if (n > 0 && (long)n * 2 <= len - 4) rc.Name = Encoding.BigEndianUnicode.GetString(r.B, r.P, n * 2);
            } else if (key == "lsct" && len >= 4) rc.Section = r.I32();
            r.P = end;
            // padding fino al successivo 8BIM
            if (r.P + 4 <= extEnd) {
                int p = r.P;
                bool found = false;
                for (int j = 0; j <= 3 && !found; j++) {
                    if (p + j + 4 > extEnd) break;
                    string t = Encoding.ASCII.GetString(r.B, p + j, 4);
                    if (t == "8BIM" || t == "8B64") { r.P = p + j; found = true; }
                }
                if (!found) r.P = extEnd;
            }
        }
        r.P = extEnd;
        return rc;
    }

    /// <summary>
    /// Decodes one channel to one byte per pixel. len includes the 2-byte compression word, and the
    /// cursor is always left at start + len.
    /// </summary>
    static byte[] DecodeChannel(Rd r, int w, int h, int depth, int len) {
        int start = r.P; int comp = r.U16();
        int bpp = depth / 8;
        // An empty or oversized rectangle yields an empty array, which PlaceLayer later ignores
        // because it is shorter than w*h.
        if (w <= 0 || h <= 0 || (long)w * h > 120000000L) { r.P = start + len; return new byte[0]; }
        byte[] raw = new byte[w * h * bpp];
        // end is clamped to the file length but never before the current position, so lengths stay
        // non-negative.
        int end = (int)Math.Max(r.P, Math.Min((long)start + len, r.B.Length));
        if (comp == 0) {
            Buffer.BlockCopy(r.B, r.P, raw, 0, Math.Min(raw.Length, end - r.P));
        } else if (comp == 1) {
            // RLE stores h 16-bit row byte counts ahead of the packed rows.
            int[] bc = new int[h];
            for (int i = 0; i < h; i++) bc[i] = r.U16();
            int p = r.P;
            for (int i = 0; i < h; i++) { UnPack(r.B, p, bc[i], raw, i * w * bpp, w * bpp); p += bc[i]; }
        } else if (comp == 2 || comp == 3) {
            // Skips the 2-byte zlib header, since DeflateStream expects raw deflate data.
            int zo = Math.Min(r.P + 2, end);
            using (MemoryStream ms = new MemoryStream(r.B, zo, end - zo))
            using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Decompress)) {
                int total = 0, n;
                while (total < raw.Length && (n = ds.Read(raw, total, raw.Length - total)) > 0) total += n;
            }
            // Each sample stores the difference from its left neighbour and is rebuilt by a
            // running sum. 16-bit words wrap, so 0xFFFF plus 0x0002 gives 0x0001.
            if (comp == 3) { // delta per riga
                for (int i = 0; i < h; i++) {
                    int ro = i * w * bpp;
                    if (bpp == 1) {
                        for (int x = 1; x < w; x++) raw[ro + x] = (byte)(raw[ro + x] + raw[ro + x - 1]);
                    } else {
                        for (int x = 1; x < w; x++) {
                            int o = ro + x * 2;
                            int v = ((raw[o - 2] << 8) | raw[o - 1]) + ((raw[o] << 8) | raw[o + 1]);
                            v &= 0xFFFF;
                            raw[o] = (byte)(v >> 8); raw[o + 1] = (byte)v;
                        }
                    }
                }
            }
        }
        r.P = start + len;
        // 16-bit samples keep only their high byte, so 0x1234 becomes 0x12.
        if (bpp == 2) {
            byte[] d8 = new byte[w * h];
            for (int i = 0; i < d8.Length; i++) d8[i] = raw[i * 2];
            return d8;
        }
        return raw;
    }

    /// <summary>
    /// PackBits decoder. A header n of 0..127 copies n+1 literal bytes; -127..-1 repeats the next
    /// byte 1-n times; -128 does nothing. Output is clipped to dlen, reading stops at the source
    /// bound, and unfilled bytes stay as they were.
    /// </summary>
    static void UnPack(byte[] src, int pos, int cnt, byte[] dst, int dpos, int dlen) {
        int end = (int)Math.Min((long)pos + cnt, src.Length); int d = 0;
        while (pos < end && d < dlen) {
            int n = (sbyte)src[pos++];
            if (n >= 0) {
                int run = n + 1;
                for (int i = 0; i < run && d < dlen && pos < end; i++) dst[dpos + d++] = src[pos++];
            } else if (n != -128) {
                int run = 1 - n;
                byte b = pos < end ? src[pos++] : (byte)0;
                for (int i = 0; i < run && d < dlen; i++) dst[dpos + d++] = b;
            }
        }
    }

    /// <summary>
    /// Combines the decoded channels into ARGB pixels and writes them into L.Px at the layer's
    /// offset, clipping to the canvas.
    /// </summary>
    static void PlaceLayer(Layer L, Rec rc, int W, int H, int mode) {
        int w = rc.Right - rc.Left, h = rc.Bottom - rc.Top;
        byte[] cr = null, cg = null, cb = null, ca = null;
        foreach (Chan c in rc.Ch) {
            // Channels with missing or short data are ignored, which leaves that colour at its
            // default below.
            if (c.Data == null || c.Data.Length < (long)w * h) continue;
            if (c.Id == 0) cr = c.Data; else if (c.Id == 1) cg = c.Data; else if (c.Id == 2) cb = c.Data;
            else if (c.Id == -1) ca = c.Data;
        }
        // Grayscale has only channel 0, so it feeds all three colours.
        if (mode == 1) { cg = cr; cb = cr; }
        // Nothing is placed unless all colours are present or an alpha channel exists; with alpha
        // alone, missing colours become 0.
        if (cr == null || cg == null || cb == null) { if (ca == null) return; }
        for (int y = 0; y < h; y++) {
            int ty = rc.Top + y; if (ty < 0 || ty >= H) continue;
            for (int x = 0; x < w; x++) {
                int tx = rc.Left + x; if (tx < 0 || tx >= W) continue;
                int i = y * w + x;
                int a = ca != null ? ca[i] : 255;
                int rr = cr != null ? cr[i] : 0, gg = cg != null ? cg[i] : 0, bb = cb != null ? cb[i] : 0;
                L.Px[ty * W + tx] = (a << 24) | (rr << 16) | (gg << 8) | bb;
            }
        }
    }

    /// <summary>
    /// Decodes the merged composite into dst as ARGB. Only grey plus alpha, or RGBA, is kept; extra
    /// channels are stepped over.
    /// </summary>
    static void ReadMerged(Rd r, int comp, int chans, int W, int H, int depth, int mode, int[] dst) {
        int bpp = depth / 8;
        int bytesPerChan = W * H * bpp;
        // used is at most 2 for grayscale and 4 for RGB.
        int used = Math.Min(chans, mode == 1 ? 2 : 4);
        byte[][] ch = new byte[used][];
        for (int i = 0; i < used; i++) ch[i] = new byte[bytesPerChan];
        if (comp == 0) {
            for (int i = 0; i < chans; i++) {
                // Raw planes lie back to back, so the cursor advances a full plane per channel
                // even when the copy is clipped.
                if (i < used) Buffer.BlockCopy(r.B, r.P, ch[i], 0, Math.Min(bytesPerChan, Math.Max(0, r.B.Length - r.P)));
                r.P += bytesPerChan;
            }
        } else if (comp == 1) {
            if (2L * chans * H > r.B.Length - r.P) throw new Exception("Non è un file PSD valido.");
            int[] bc = new int[used * H];
            for (int i = 0; i < bc.Length; i++) bc[i] = r.U16();
            // The count table holds chans*H entries but only used*H were read, so the data start
            // skips the unread counts.
            long p = r.P + 2L * (chans - used) * H; int bi = 0;
            for (int c = 0; c < used; c++) for (int y = 0; y < H; y++) {
                // Clamping p makes UnPack produce nothing for rows past the file end.
                if (p > r.B.Length) p = r.B.Length;
                UnPack(r.B, (int)p, bc[bi], ch[c], y * W * bpp, W * bpp); p += bc[bi++];
            }
        } else throw new Exception("Compressione dei dati uniti non supportata.");
        for (int i = 0; i < W * H; i++) {
            // Takes the first byte of each sample, which is the high byte at 16 bits.
            int red = ch[0][i * bpp];
            int green = mode == 1 ? red : ch[Math.Min(1, chans - 1)][i * bpp];
            int blue = mode == 1 ? red : ch[Math.Min(2, chans - 1)][i * bpp];
            // Alpha exists when there is one channel beyond the colours: channel 1 for grey,
            // channel 3 for RGB.
            int a = chans > (mode == 1 ? 1 : 3) ? ch[mode == 1 ? 1 : 3][i * bpp] : 255;
            dst[i] = (a << 24) | (red << 16) | (green << 8) | blue;
        }
    }

    // ---------------------------------------------------------------- SCRITTURA

    static byte[] PackBitsRow(byte[] src, int off, int len) {
        // PackBits-encodes one row, preferring runs of two or more equal bytes and otherwise
        // emitting literals.
        MemoryStream ms = new MemoryStream(len + len / 64 + 4);
        int i = 0;
        while (i < len) {
            int run = 1;
            while (i + run < len && run < 128 && src[off + i + run] == src[off + i]) run++;
            if (run >= 2) { ms.WriteByte((byte)(257 - run)); ms.WriteByte(src[off + i]); i += run; }
            else {
                int start = i; i++;
                while (i < len && i - start < 128 && !(i + 1 < len && src[off + i] == src[off + i + 1])) i++;
                ms.WriteByte((byte)(i - start - 1)); ms.Write(src, off + start, i - start);
            }
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Encodes each row separately and returns the rows concatenated, with each row's byte length
    /// in counts.
    /// </summary>
    static byte[] EncodeRle(byte[] plane, int w, int h, out int[] counts) {
        counts = new int[h];
        MemoryStream data = new MemoryStream();
        for (int y = 0; y < h; y++) {
            byte[] row = PackBitsRow(plane, y * w, w);
            counts[y] = row.Length;
            data.Write(row, 0, row.Length);
        }
        return data.ToArray();
    }

    /// <summary>
    /// Serialises the document as an 8-bit RGB PSD. It builds the whole file in memory and writes
    /// it with a single call at the end.
    /// </summary>
    public static void Write(Document doc, string path) {
        int W = doc.W, H = doc.H;
        doc.Compose();
        bool hasAlpha = false;
        // Any composite pixel that is not fully opaque adds a fourth merged channel and makes the
        // layer count negative.
        for (int i = 0; i < doc.Comp.Length; i++) if (((doc.Comp[i] >> 24) & 0xFF) != 0xFF) { hasAlpha = true; break; }

        MemoryStream file = new MemoryStream();
        // Header: version 1, reserved bytes, channel count, height, width, depth 8 and mode 3,
        // followed by empty colour mode and resource sections.
        WTag(file, "8BPS"); W16(file, 1); file.Write(new byte[6], 0, 6);
        W16(file, hasAlpha ? 4 : 3); W32(file, (uint)H); W32(file, (uint)W); W16(file, 8); W16(file, 3);
        W32(file, 0); W32(file, 0);

        MemoryStream lm = new MemoryStream();
        int n = doc.Layers.Count;
        W16(lm, hasAlpha ? -n : n);
        var planes = new List<byte[]>();
        foreach (Layer L in doc.Layers) {
            // Finds the bounding box of non-zero alpha; a fully transparent layer gets a 0x0
            // rectangle at the origin.
            int minx = W, miny = H, maxx = -1, maxy = -1;
            for (int y = 0; y < H; y++) for (int x = 0; x < W; x++)
                if (((L.Px[y * W + x] >> 24) & 0xFF) != 0) { if (x < minx) minx = x; if (x > maxx) maxx = x; if (y < miny) miny = y; if (y > maxy) maxy = y; }
            bool empty = maxx < 0;
            int w = empty ? 0 : maxx - minx + 1, h = empty ? 0 : maxy - miny + 1;
            int left = empty ? 0 : minx, top = empty ? 0 : miny;

            // canali: A, R, G, B
            byte[][] cp = new byte[4][];
            // Planes are in alpha, red, green, blue order to match ids -1, 0, 1, 2.
            for (int i = 0; i < 4; i++) cp[i] = new byte[w * h];
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) {
                int v = L.Px[(top + y) * W + left + x];
                int i = y * w + x;
                cp[0][i] = (byte)(v >> 24); cp[1][i] = (byte)(v >> 16); cp[2][i] = (byte)(v >> 8); cp[3][i] = (byte)v;
            }
            // A mask adds a fifth channel, -2. It is always encoded at full canvas size to match
            // the 0,0,H,W mask rectangle written below.
            int mch = L.Mask != null ? 5 : 4;
            W32(lm, (uint)top); W32(lm, (uint)left); W32(lm, (uint)(top + h)); W32(lm, (uint)(left + w));
            W16(lm, mch);
            int[] ids = new int[] { -1, 0, 1, 2, -2 };
            byte[][] chd = new byte[5][];
            for (int i = 0; i < mch; i++) {
                if (i == 4) {
                    MemoryStream md = new MemoryStream();
                    W16(md, 1); // compressione PackBits
                    int[] mc; byte[] mp = EncodeRle(L.Mask, W, H, out mc);
                    foreach (int v in mc) W16(md, v);
                    md.Write(mp, 0, mp.Length);
                    chd[i] = md.ToArray();
                } else {
                    MemoryStream cm = new MemoryStream();
                    W16(cm, 1); // compressione PackBits
                    // An empty layer's channel holds only the compression word, giving a length of
                    // 2.
                    if (w > 0 && h > 0) {
                        int[] cc; byte[] data = EncodeRle(cp[i], w, h, out cc);
                        foreach (int v in cc) W16(cm, v);
                        cm.Write(data, 0, data.Length);
                    }
                    chd[i] = cm.ToArray();
                }
                // The recorded length covers the compression word, the counts and the data. planes
                // keeps that same order for writing after all records.
                W16(lm, ids[i]); W32(lm, (uint)chd[i].Length);
                planes.Add(chd[i]);
            }

            // mode info
            WTag(lm, "8BIM");
            // The blend index is clamped to 0..5 before lookup.
            WTag(lm, BlendModes.Psd[Math.Max(0, Math.Min(5, L.Blend))]);
            // Opacity 50 gives 127.5, which Math.Round takes to even, giving 128.
            lm.WriteByte((byte)Math.Round(L.Opacity * 255.0 / 100.0));
            lm.WriteByte(0);
            // Same bit meanings that Read decodes: 2 hidden, 1 alpha locked.
            lm.WriteByte((byte)((L.Visible ? 0 : 2) | (L.LockAlpha ? 1 : 0)));
            lm.WriteByte(0);
            // extra data
            MemoryStream ex = new MemoryStream();
            if (L.Mask != null) {
                // 20 bytes of mask data: the rectangle, default 0, flags 2 when disabled, and two
                // padding bytes.
                W32(ex, 20); W32(ex, 0); W32(ex, 0); W32(ex, (uint)H); W32(ex, (uint)W);
                ex.WriteByte(0); ex.WriteByte(L.MaskOn ? (byte)0 : (byte)2); ex.WriteByte(0); ex.WriteByte(0);
            } else W32(ex, 0);
            W32(ex, 0); // blending ranges
            string name = L.Name ?? "Livello"; StringBuilder sb = new StringBuilder();
            // The Pascal name keeps printable ASCII only, with '_' for anything else, and at most
            // 31 characters; the full name goes in luni.
            foreach (char ch in name) sb.Append(ch < 128 && ch >= 32 ? ch : '_');
            string asciiName = sb.ToString(); if (asciiName.Length > 31) asciiName = asciiName.Substring(0, 31);
            ex.WriteByte((byte)asciiName.Length);
            byte[] nb = Encoding.ASCII.GetBytes(asciiName); ex.Write(nb, 0, nb.Length);
            int pad = (4 - ((nb.Length + 1) % 4)) % 4;
            for (int i = 0; i < pad; i++) ex.WriteByte(0);
            byte[] ub = Encoding.BigEndianUnicode.GetBytes(name);
            // The block holds a count, the UTF-16 bytes and a 2-byte terminator, padded to 4. For
            // "Ab", 4+4+2 = 10, which pads to 12.
            int ublock = 4 + ub.Length + 2, upad = (4 - (ublock % 4)) % 4;
            WTag(ex, "8BIM"); WTag(ex, "luni");
            W32(ex, (uint)(ublock + upad));
            W32(ex, (uint)name.Length);
            ex.Write(ub, 0, ub.Length); W16(ex, 0);
            for (int i = 0; i < upad; i++) ex.WriteByte(0);
            byte[] exb = ex.ToArray();
            W32(lm, (uint)exb.Length);
            lm.Write(exb, 0, exb.Length);
        }
        foreach (byte[] p in planes) lm.Write(p, 0, p.Length);
        // The layer info is padded to an even length.
        if ((lm.Length & 1) != 0) lm.WriteByte(0);
        byte[] lmd = lm.ToArray();
        // Section length = the 4-byte layer info length + its data + the 4-byte global mask
        // length, written as 0 below.
        W32(file, (uint)(4 + lmd.Length + 4));
        W32(file, (uint)lmd.Length); file.Write(lmd, 0, lmd.Length);
        W32(file, 0);

        // immagine unita
        int chans = hasAlpha ? 4 : 3;
        byte[][] mergedPlanes = new byte[chans][];
        for (int i = 0; i < chans; i++) mergedPlanes[i] = new byte[W * H];
        // Splits the composite into R, G, B and, when needed, A planes.
        for (int i = 0; i < W * H; i++) {
            int v = doc.Comp[i];
            mergedPlanes[0][i] = (byte)(v >> 16); mergedPlanes[1][i] = (byte)(v >> 8); mergedPlanes[2][i] = (byte)v;
            if (chans == 4) mergedPlanes[3][i] = (byte)(v >> 24);
        }
        // Compression 1, then every channel's row counts, before any packed data.
        W16(file, 1);
        var counts = new List<int>();
        MemoryStream mergedData = new MemoryStream();
        for (int i = 0; i < chans; i++) { int[] cc; byte[] data = EncodeRle(mergedPlanes[i], W, H, out cc); counts.AddRange(cc); mergedData.Write(data, 0, data.Length); }
        foreach (int v in counts) W16(file, v);
        byte[] rest = mergedData.ToArray(); file.Write(rest, 0, rest.Length);

        File.WriteAllBytes(path, file.ToArray());
    }

    /// <summary>
    /// Gains one line per layer record on every Read; this file never clears it.
    /// </summary>
    public static System.Text.StringBuilder Log = new System.Text.StringBuilder();
    /// <summary>
    /// Len includes the compression word; Data holds decoded 8-bit samples, or stays null for
    /// skipped channels.
    /// </summary>
    class Chan { public int Id, Len; public byte[] Data; }
    /// <summary>
    /// Defaults cover records whose fields are never read: normal blend, opaque, visible, section 0
    /// and an empty name.
    /// </summary>
    class Rec {
        public int MTop, MLeft, MBottom, MRight, MDef, MFlags; public bool HasMask;
        public int Top, Left, Bottom, Right; public Chan[] Ch;
        public string Blend = "norm"; public int Opacity = 255, Flags, Section;
        public string Name = "";
    }
}
