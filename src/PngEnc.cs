/*
 * Turns an ARGB pixel array into PNG file bytes in memory. Encode picks an indexed, gray or
 * truecolor layout and packs the rows, then hands them to Filter, then Zlib, then Chunk, which
 * frames each chunk with its length and CRC. When a palette size is given, Quantize first maps the
 * pixels to median-cut palette indices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

// Codificatore PNG scritto qui a mano (filtri, zlib, CRC), con riduzione
// opzionale a tavolozza indicizzata e dithering.
internal static class PngEnc {
    // ---------- PNG ----------
    static uint[] crcT;
    /// <summary>
    /// Continues a CRC-32 from crc over len bytes starting at off, so chaining calls gives the CRC
    /// of the concatenated bytes; Chunk feeds the type and then the data this way. The shared table
    /// is built on the first call.
    /// </summary>
    static uint Crc(byte[] d, int off, int len, uint crc) {
        if (crcT == null) {
            crcT = new uint[256];
            for (uint n = 0; n < 256; n++) {
                uint c = n;
                for (var k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                crcT[n] = c;
            }
        }
        crc = ~crc;
        for (var i = 0; i < len; i++)
            crc = crcT[(crc ^ d[off + i]) & 0xFF] ^ (crc >> 8);
        return ~crc;
    }

    /// <summary>
    /// Chunk layout is a big-endian length, a four-letter type, the data, then a CRC over the type
    /// and data but not the length; data may be null only when len is 0.
    /// </summary>
    static void Chunk(Stream s, string type, byte[] data, int len) {
        var name = System.Text.Encoding.ASCII.GetBytes(type);
        var lb = new[] { (byte)(len >> 24), (byte)(len >> 16), (byte)(len >> 8), (byte)len };
        s.Write(lb, 0, 4);
        s.Write(name, 0, 4);
        if (len > 0) s.Write(data, 0, len);
        uint c = Crc(name, 0, 4, 0);
        c = Crc(data ?? new byte[0], 0, len, c);
        s.Write(new[] { (byte)(c >> 24), (byte)(c >> 16), (byte)(c >> 8), (byte)c }, 0, 4);
    }

    /// <summary>
    /// Adler-32 over the first len bytes; reducing at every byte keeps a and b from overflowing.
    /// </summary>
    static uint Adler(byte[] d, int len) {
        uint a = 1, b = 0;
        for (var i = 0; i < len; i++) { a = (a + d[i]) % 65521; b = (b + a) % 65521; }
        return (b << 16) | a;
    }

    // DEFLATE +  header zlib + adler32 (Best= ottimale, piu' lento)
    static byte[] Zlib(byte[] raw, bool best) {
        using (var ms = new MemoryStream()) {
            ms.WriteByte(0x78);
            ms.WriteByte((byte)(best ? 0xDA : 0x9C));
            // leaveOpen is true and the using block closes before the checksum is written, so the
            // deflate data is fully flushed into ms before the trailer is appended.
            using (var df = new System.IO.Compression.DeflateStream(ms,
                best ? System.IO.Compression.CompressionLevel.Optimal : System.IO.Compression.CompressionLevel.Fastest, true))
                df.Write(raw, 0, raw.Length);
            uint a = Adler(raw, raw.Length);
            ms.Write(new[] { (byte)(a >> 24), (byte)(a >> 16), (byte)(a >> 8), (byte)a }, 0, 4);
            return ms.ToArray();
        }
    }

    // filtri PNG riga per riga; adaptive sceglie per riga il filtro col
    // miglior indice somma-valori assoluti (standard). bpp = byte per pixel
    static byte[] Filter(byte[] raw, int rb, int h, int bpp, bool adaptive) {
        // Each output row is a filter-type byte plus rb bytes, so 3 rows of 10 bytes give 33.
        var outp = new byte[(rb + 1) * h];
        var cand = new byte[5][];
        for (var k = 0; k < 5; k++) cand[k] = new byte[rb];
        for (var y = 0; y < h; y++) {
            var cur = y * rb; var up = (y - 1) * rb;
            int best = 0; long bestScore = long.MaxValue;
            var ftypes = adaptive ? new[] { 0, 1, 2, 3, 4 } : new[] { 4 };
            foreach (var ft in ftypes) {
                var c = cand[ft];
                long score = 0;
                for (var i = 0; i < rb; i++) {
                    var x = raw[cur + i];
                    // These are the left, up and up-left bytes, bpp apart horizontally; outside
                    // the image they count as 0.
                    int a = i >= bpp ? raw[cur + i - bpp] : 0;
                    int b = y > 0 ? raw[up + i] : 0;
                    int cc = (i >= bpp && y > 0) ? raw[up + i - bpp] : 0;
                    int v;
                    switch (ft) {
                        case 0: v = x; break;
                        case 1: v = x - a; break;
                        case 2: v = x - b; break;
                        case 3: v = x - ((a + b) >> 1); break;
                        default: {
                            // Uses whichever of left, up and up-left is nearest to a+b-cc, with
                            // left winning ties and then up. Example: a=10, b=20, cc=15 gives p=15
                            // and distances 5, 5 and 0, so up-left is used.
                            int p = a + b - cc, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - cc);
                            int pr = pa <= pb && pa <= pc ? a : (pb <= pc ? b : cc);
                            v = x - pr; break;
                        }
                    }
                    var sb = (byte)v;
                    c[i] = sb;
                    // The byte is read as signed and its magnitude is added, so 250 scores 6; the
                    // lowest total wins, and the earlier filter wins ties.
                    score += sb < 128 ? sb : 256 - sb;
                }
                if (score < bestScore) { bestScore = score; best = ft; }
            }
            outp[y * (rb + 1)] = (byte)best;
            Buffer.BlockCopy(cand[best], 0, outp, y * (rb + 1) + 1, rb);
        }
        return outp;
    }

    // indicizzato se e' richiesta una tavolozza, altrimenti grigio o
    // truecolor, con alfa solo se serve.
    public static byte[] Encode(int[] px, int w, int h, bool best, int palette = 0, bool dither = false) {
        // opaque fails if any alpha is not 255, and gray fails if any pixel has unequal red, green
        // and blue; the scan stops once both have failed.
        bool opaque = true, gray = true;
        for (var i = 0; i < px.Length; i++) {
            var c = px[i];
            if (((c >> 24) & 0xFF) != 255) opaque = false;
            if (((c >> 16) & 0xFF) != ((c >> 8) & 0xFF) || ((c >> 8) & 0xFF) != (c & 0xFF)) gray = false;
            if (!opaque && !gray) break;
        }
        using (var png = new MemoryStream()) {
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            // profondita': indicizzato con la tavolozza richiesta (esatta
            // o con dither), grigio/truecolor altrimenti
            var ihdr = new byte[13];
            ihdr[0] = (byte)(w >> 24); ihdr[1] = (byte)(w >> 16); ihdr[2] = (byte)(w >> 8); ihdr[3] = (byte)w;
            ihdr[4] = (byte)(h >> 24); ihdr[5] = (byte)(h >> 16); ihdr[6] = (byte)(h >> 8); ihdr[7] = (byte)h;
            int bd, colt, bpp, rb;
            byte[] raw = null, plte = null, trns = null;
            // A palette value of 0 or 1 uses a direct layout; values above 256 are capped to 256.
            if (palette >= 2) {
                int[] pal;
                var idx = Quantize(px, w, h, Math.Min(256, palette), dither, out pal);
                // Depth is the smallest that holds every index of the returned palette, which may
                // be smaller than asked: 2 colors use 1 bit, 3-4 use 2, 5-16 use 4, and more use
                // 8.
                int psize = pal.Length; bd = psize <= 2 ? 1 : psize <= 4 ? 2 : psize <= 16 ? 4 : 8; colt = 3; bpp = 1;
                rb = (w * bd + 7) / 8;
                raw = new byte[rb * h];
                for (var y = 0; y < h; y++)
                    for (var x = 0; x < w; x++) {
                        var v = idx[y * w + x];
                        if (bd == 8) raw[y * rb + x] = v;
                        else { int bp = x * bd; raw[y * rb + bp / 8] |= (byte)(v << (8 - bd - bp % 8)); }
                    }
                plte = new byte[psize * 3];
                bool tr = false; int last = 0;
                for (var i = 0; i < psize; i++) { plte[i * 3] = (byte)(pal[i] >> 16); plte[i * 3 + 1] = (byte)(pal[i] >> 8); plte[i * 3 + 2] = (byte)pal[i]; if (((pal[i] >> 24) & 0xFF) != 255) tr = true; }
                if (tr) {
                    // tRNS stops at the last non-opaque entry; later palette entries count as
                    // opaque.
                    for (var i = 0; i < psize; i++) if (((pal[i] >> 24) & 0xFF) != 255) last = i;
                    trns = new byte[last + 1];
                    for (var i = 0; i <= last; i++) trns[i] = (byte)(pal[i] >> 24);
                }
            } else if (gray) {
                // Red, green and blue are equal here, so the low byte serves as the gray level;
                // alpha follows it only when some pixel is not opaque.
                bd = 8; colt = opaque ? 0 : 4; bpp = opaque ? 1 : 2; rb = w * bpp; raw = new byte[rb * h];
                for (var i = 0; i < px.Length; i++) { var c = px[i]; if (opaque) raw[i] = (byte)c; else { raw[i * 2] = (byte)c; raw[i * 2 + 1] = (byte)(c >> 24); } }
            }
            else if (opaque) { bd = 8; colt = 2; bpp = 3; rb = w * 3; raw = new byte[rb * h]; for (var i = 0; i < px.Length; i++) { var c = px[i]; raw[i * 3] = (byte)(c >> 16); raw[i * 3 + 1] = (byte)(c >> 8); raw[i * 3 + 2] = (byte)c; } }
            else { bd = 8; colt = 6; bpp = 4; rb = w * 4; raw = new byte[rb * h]; for (var i = 0; i < px.Length; i++) { var c = px[i]; raw[i * 4] = (byte)(c >> 16); raw[i * 4 + 1] = (byte)(c >> 8); raw[i * 4 + 2] = (byte)c; raw[i * 4 + 3] = (byte)(c >> 24); } }

            ihdr[8] = (byte)bd; ihdr[9] = (byte)colt;
            Chunk(png, "IHDR", ihdr, 13);
            if (plte != null) Chunk(png, "PLTE", plte, plte.Length);
            if (trns != null) Chunk(png, "tRNS", trns, trns.Length);
            // Indexed rows filter with a 1-byte distance at any bit depth; best also enables
            // adaptive filtering.
            var data = Filter(raw, rb, h, Math.Max(1, colt == 3 ? 1 : bpp), best);
            var zl = Zlib(data, best);
            Chunk(png, "IDAT", zl, zl.Length);
            Chunk(png, "IEND", null, 0);
            return png.ToArray();
        }
    }

    // Quantizzazione a tavolozza: median cut su istogramma ARGB a 4+5+5+5 bit
    // (out: pixel indicizzati e tavolozza ARGB). dither = Floyd-Steinberg.
    static byte[] Quantize(int[] px, int w, int h, int n, bool dither, out int[] palette) {
        // The histogram key packs 4 bits of alpha and 5 bits of each color into 19 bits: a=255,
        // r=200, g=100, b=8 gives 15<<15 | 25<<10 | 12<<5 | 1. Fully transparent pixels share one
        // bucket.
        const int N = 1 << 19;
        var cnt = new int[N];
        var sa = new long[N]; var sr = new long[N]; var sg = new long[N]; var sbl = new long[N];
        for (var i = 0; i < px.Length; i++) {
            var c = px[i];
            int a = (c >> 24) & 0xFF, r = (c >> 16) & 0xFF, g = (c >> 8) & 0xFF, b = c & 0xFF;
            if (a == 0) r = g = b = 0;
            var key = (a >> 4) << 15 | (r >> 3) << 10 | (g >> 3) << 5 | (b >> 3);
            // Exact channel sums are kept per bucket so the means keep full 8-bit precision.
            cnt[key]++; sa[key] += a; sr[key] += r; sg[key] += g; sbl[key] += b;
        }
        var keys = new List<int>();
        for (var k = 0; k < N; k++) if (cnt[k] > 0) keys.Add(k);
        Func<int, int[]> mean = k => new[] { (int)(sa[k] / cnt[k]), (int)(sr[k] / cnt[k]), (int)(sg[k] / cnt[k]), (int)(sbl[k] / cnt[k]) };

        var boxes = new List<Box> { new Box { Keys = keys, Cnt = px.Length } };
        // Splits the box covering the most pixels among those with more than one bucket; it stops
        // early when none can split, so fewer than n colors may come back.
        while (boxes.Count < n) {
            Box big = null; double most = 0;
            foreach (var bx in boxes) if (bx.Keys.Count > 1 && bx.Cnt > most) { most = bx.Cnt; big = bx; }
            if (big == null) break;
            var lo = new[] { 255, 255, 255, 255 }; var hi = new int[4];
            foreach (var k in big.Keys) {
                var m = mean(k);
                for (var s = 0; s < 4; s++) { if (m[s] < lo[s]) lo[s] = m[s]; if (m[s] > hi[s]) hi[s] = m[s]; }
            }
            // Channels 0 to 3 are alpha, red, green and blue; the channel with the widest weighted
            // spread of bucket means is cut, with green weighted up and blue weighted down.
            int ax = 1; double span = -1;
            var wt = new[] { 1.0, 1.0, 1.2, 0.8 };
            for (var s = 0; s < 4; s++) { var x = (hi[s] - lo[s]) * wt[s]; if (x > span) { span = x; ax = s; } }
            big.Keys.Sort((p, q) => mean(p)[ax].CompareTo(mean(q)[ax]));
            // Adds bucket counts in sorted order until half the box's pixels are reached; cut
            // stays within 1..Count-1, so both halves are non-empty.
            long half = big.Cnt / 2, acc = 0; int cut = 1;
            for (var i = 0; i < big.Keys.Count - 1; i++) {
                acc += cnt[big.Keys[i]]; cut = i + 1;
                if (acc >= half) break;
            }
            var b1 = new Box { Keys = big.Keys.GetRange(0, cut) };
            var b2 = new Box { Keys = big.Keys.GetRange(cut, big.Keys.Count - cut) };
            foreach (var k in b1.Keys) b1.Cnt += cnt[k];
            foreach (var k in b2.Keys) b2.Cnt += cnt[k];
            boxes.Remove(big); boxes.Add(b1); boxes.Add(b2);
        }

        var pal = new int[boxes.Count];
        palette = pal;
        for (var i = 0; i < boxes.Count; i++) {
            long ta = 0, tr = 0, tg = 0, tb = 0, tc = 0;
            foreach (var k in boxes[i].Keys) { ta += sa[k]; tr += sr[k]; tg += sg[k]; tb += sbl[k]; tc += cnt[k]; }
            // Each palette entry is the pixel-weighted mean over its box; an alpha within 7 of
            // either end snaps to 0 or 255.
            int a = (int)(ta / tc);
            if (a < 8) a = 0;
            if (a > 247) a = 255;
            pal[i] = a << 24 | (int)(tr / tc) << 16 | (int)(tg / tc) << 8 | (int)(tb / tc);
        }

        // Caches the palette index per 19-bit key, with -1 meaning not yet computed, so all colors
        // in one bucket share the first match computed for it.
        var map = new short[N];
        for (var k = 0; k < N; k++) map[k] = -1;
        Func<int, int, int, int, int> nearest = (a, r, g, b) => {
            var key = (a >> 4) << 15 | (r >> 3) << 10 | (g >> 3) << 5 | (b >> 3);
            if (map[key] >= 0) return map[key];
            int bi = 0; long bd = long.MaxValue;
            for (var i = 0; i < pal.Length; i++) {
                var p = pal[i];
                long da = a - ((p >> 24) & 0xFF), dr = r - ((p >> 16) & 0xFF), dg = g - ((p >> 8) & 0xFF), db = b - (p & 0xFF);
                // Weighted squared distance with green counted most; the first entry wins ties.
                long d = dr * dr * 3 + dg * dg * 4 + db * db * 2 + da * da * 3;
                if (d < bd) { bd = d; bi = i; }
            }
            map[key] = (short)bi;
            return bi;
        };

        var idx = new byte[w * h];
        if (!dither) {
            for (var i = 0; i < px.Length; i++) {
                var c = px[i];
                var a = (c >> 24) & 0xFF;
                idx[i] = (byte)(a == 0 ? nearest(0, 0, 0, 0) : nearest(a, (c >> 16) & 0xFF, (c >> 8) & 0xFF, c & 0xFF));
            }
            return idx;
        }
        // Two error rows per channel, each padded by one slot on both sides so x-1 and x+1 need no
        // bounds checks; rows alternate by the parity of y, and the next row is cleared before
        // use.
        var er = new float[(w + 2) * 2]; var eg = new float[(w + 2) * 2]; var eb = new float[(w + 2) * 2];
        for (var y = 0; y < h; y++) {
            int cur = (y & 1) * (w + 2), nxt = ((y + 1) & 1) * (w + 2);
            Array.Clear(er, nxt, w + 2); Array.Clear(eg, nxt, w + 2); Array.Clear(eb, nxt, w + 2);
            for (var x = 0; x < w; x++) {
                var c = px[y * w + x];
                var a = (c >> 24) & 0xFF;
                // Transparent pixels take no error and spread none; alpha is not dithered.
                if (a == 0) { idx[y * w + x] = (byte)nearest(0, 0, 0, 0); continue; }
                int r = Math.Max(0, Math.Min(255, (int)(((c >> 16) & 0xFF) + er[cur + x + 1])));
                int g = Math.Max(0, Math.Min(255, (int)(((c >> 8) & 0xFF) + eg[cur + x + 1])));
                int b = Math.Max(0, Math.Min(255, (int)((c & 0xFF) + eb[cur + x + 1])));
                var pi = nearest(a, r, g, b);
                idx[y * w + x] = (byte)pi;
                var pc = pal[pi];
                // The error is split in sixteenths: 7 to the right, 3 below-left, 5 below and 1
                // below-right. Red 100 mapped to 84 gives 1, so the right neighbour gains 7.
                float dr = (r - ((pc >> 16) & 0xFF)) / 16f, dg = (g - ((pc >> 8) & 0xFF)) / 16f, db = (b - (pc & 0xFF)) / 16f;
                er[cur + x + 2] += dr * 7; eg[cur + x + 2] += dg * 7; eb[cur + x + 2] += db * 7;
                er[nxt + x] += dr * 3; eg[nxt + x] += dg * 3; eb[nxt + x] += db * 3;
                er[nxt + x + 1] += dr * 5; eg[nxt + x + 1] += dg * 5; eb[nxt + x + 1] += db * 5;
                er[nxt + x + 2] += dr; eg[nxt + x + 2] += dg; eb[nxt + x + 2] += db;
            }
        }
        return idx;
    }

    /// <summary>
    /// A median-cut box: its histogram keys and the pixel total they cover.
    /// </summary>
    class Box {
        public List<int> Keys;
        public long Cnt;
    }
}
