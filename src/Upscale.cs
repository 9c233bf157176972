/*
 * Enlarges a packed ARGB image by 2 or 4 with the model at AiParts.UpscalePath, whose output is
 * four times its input size. Run first bleeds colour into transparent pixels, then walks 112-pixel
 * cores, each read with 8 pixels of clamped context into a 128x128 tile. Only the core's share of
 * the 512x512 output is written: directly for x4, or averaged over 2x2 blocks for x2. Cores with
 * no visible pixel skip inference. RGB and alpha are built separately, and ApplyAlpha then
 * resamples the source alpha bilinearly onto the enlarged RGB.
 */
using System;

/// <summary>RealESR x2/x4: each local pixel expands to four or sixteen output pixels.</summary>
static class Upscale {
    /// <summary>
    /// Tile = Core + 2 * Pad, so each inferred core has 8 pixels of context on every side.
    /// </summary>
    const int Tile = 128, Pad = 8, Core = 112;

    /// <summary>Maximum allowed output pixels (W*f)*(H*f); beyond this the memory allocation was too big.</summary>
    public const long MaxOutputPixels = 100000000L;

    /// <summary>Number of non-empty tiles the upscaler will actually infer (for an accurate progress bar).</summary>
    public static int TileCount(int[] px, int w, int h) {
        // Uses the same grid as Run: w = 1000 gives (1000 + 111) / 112 = 9 columns, and the last
        // one covers 1000 - 896 = 104 pixels.
        int n = 0, tx = (w + Core - 1) / Core, ty = (h + Core - 1) / Core;
        for (int yy = 0; yy < ty; yy++)
            for (int xx = 0; xx < tx; xx++) if (!CoreEmpty(px, w, h, xx * Core, yy * Core)) n++;
        return n;
    }

    /// <summary>
    /// True only if every pixel of the core, clipped to the image, has alpha 0.
    /// </summary>
    static bool CoreEmpty(int[] px, int w, int h, int cx, int cy) {
        int cw = Math.Min(Core, w - cx), ch = Math.Min(Core, h - cy);
        for (int y = 0; y < ch; y++) {
            int row = (cy + y) * w + cx;
            for (int x = 0; x < cw; x++) if ((px[row + x] >>> 24) != 0) return false;
        }
        return true;
    }

    // Propagates colour into fully transparent pixels (iteratively from solid neighbours) so it isn't averaged
    // with black — inference should be color-pure at boundaries; otherwise a residual band of dark outline remains.
    static int[] Bleed(int[] px, int w, int h) {
        bool any = false;
        for (int i = 0; i < px.Length; i++) if ((px[i] >>> 24) == 0) { any = true; break; }
        // With no transparent pixel, the input array itself is returned rather than a copy.
        if (!any) return px;
        var src = (int[])px.Clone();
        var solid = new bool[src.Length]; for (int i = 0; i < src.Length; i++) solid[i] = (src[i] >>> 24) != 0;
        // At most 10 passes run, so colour spreads at most 10 pixels from opaque areas; farther
        // pixels keep their original value.
        for (int iter = 0; iter < 10; iter++) {
            var next = (bool[])solid.Clone();
            bool progressed = false;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) {
                    // Neighbours are tested against the previous pass's solid map while new fills
                    // go into next. Each pass therefore grows exactly one ring, whatever the scan
                    // order.
                    int i = y * w + x; if (solid[i]) continue;
                    int r = 0, g = 0, b = 0, n = 0;
                    for (int dy = -1; dy <= 1; dy++) {
                        int yy = y + dy; if (yy < 0 || yy >= h) continue;
                        for (int dx = -1; dx <= 1; dx++) {
                            int xx = x + dx; if (xx < 0 || xx >= w) continue;
                            int j = yy * w + xx; if (!solid[j]) continue;
                            int pcol = src[j]; r += (pcol >> 16) & 255; g += (pcol >> 8) & 255; b += pcol & 255; n++;
                        }
                    }
                    // A filled pixel takes the mean RGB of its solid 8-neighbours, rounded down,
                    // and is marked opaque in the copy. ApplyAlpha later takes the real alpha from
                    // px.
                    if (n > 0) { src[i] = unchecked((int)0xFF000000) | ((r / n) << 16) | ((g / n) << 8) | (b / n); next[i] = true; progressed = true; }
                }
            solid = next;
            if (!progressed) break;
        }
        return src;
    }

    public static int[] Run(int[] px, int w, int h, int factor, Action<double> progress, Func<bool> cancel) {
        if (factor != 2 && factor != 4) throw new ArgumentException("Il fattore puo' essere 2 o 4.");
        int ow = w * factor, oh = h * factor;
        // Every entry keeps alpha 0 until ApplyAlpha fills it in.
        var outRgb = new int[(long)ow * oh];                                // alpha resized separately (bilinear)
        int tx = (w + Core - 1) / Core, ty = (h + Core - 1) / Core;
        var bled = Bleed(px, w, h);
        var input = new float[3 * Tile * Tile];
        int done = 0, total = tx * ty;
        for (int yy = 0; yy < ty; yy++)
            for (int xx = 0; xx < tx; xx++) {
                if (cancel != null && cancel()) throw new OperationCanceledException();
                int cx = xx * Core, cy = yy * Core;         // Core-pixel block produces Core*f realEsrgan output pixels
                int padX = cx - Pad, padY = cy - Pad;                            // padded cut: replicated edges
                // Empty cores are skipped but still count toward progress. Their RGB is the bled
                // colour of each source pixel, so alpha that reaches in from a neighbour core does
                // not show black.
                if (CoreEmpty(px, w, h, cx, cy)) {
                    // Each output pixel copies the bled colour of the source pixel it falls in, so
                    // empty cores are scaled nearest-neighbour.
                    for (int y = cy * factor; y < Math.Min(h, cy + Core) * factor; y++)
                        for (int x = cx * factor; x < Math.Min(w, cx + Core) * factor; x++) outRgb[(long)y * ow + x] = bled[y / factor * w + x / factor] & 0xFFFFFF;
                    done++; if (progress != null) progress(done / (double)total); continue;
                }
                for (int y = 0; y < Tile; y++) {
                    // Clamping repeats the edge row and column for context outside the image,
                    // unlike the mirroring in Denoise.
                    int sy = Math.Max(0, Math.Min(h - 1, padY + y));
                    for (int x = 0; x < Tile; x++) {
                        int sx = Math.Max(0, Math.Min(w - 1, padX + x));
                        int pcol = bled[sy * w + sx];
                        int o = y * Tile + x;
                        input[o] = ((pcol >> 16) & 255) / 255f;
                        input[Tile * Tile + o] = ((pcol >> 8) & 255) / 255f;
                        input[2 * Tile * Tile + o] = (pcol & 255) / 255f;
                    }
                }
                // The output length assumes a x4 model: 3 planes of 512x512.
                float[] res = Ort.Run1(AiParts.UpscalePath, input, new long[] { 1, 3, Tile, Tile }, 3 * (Tile * 4) * (Tile * 4));
                int od = Tile * 4;
                int cw = Math.Min(Core, w - cx), ch = Math.Min(Core, h - cy);
                for (int y = 0; y < ch; y++) {
                    for (int fy = 0; fy < factor; fy++) {
                        long rowOut = ((cy + y) * factor + fy) * (long)ow;
                        for (int x = 0; x < cw; x++) {
                            for (int fx = 0; fx < factor; fx++) {
                                float rr, gg, bb;
                                if (factor == 4) {
                                    // For x4, each source pixel maps to a 4x4 block. For example,
                                    // y = 0, fy = 1, x = 0, fx = 2 reads row 8*4+1 = 33 and column
                                    // 8*4+2 = 34, past the padded context.
                                    int o = ((Pad + y) * 4 + fy) * od + (Pad + x) * 4 + fx;
                                    rr = res[o]; gg = res[od * od + o]; bb = res[2 * od * od + o];
                                } else {
                                    // x2: the x4 model output is averaged over 2x2 blocks.
                                    float sr = 0, sg = 0, sb = 0;
                                    for (int dy = 0; dy < 2; dy++) for (int dx = 0; dx < 2; dx++) {
                                        // Output sub-pixel (fy, fx) averages the 2x2 block that
                                        // starts at row 4(Pad+y)+2fy and column 4(Pad+x)+2fx of
                                        // the x4 result.
                                        int o = ((Pad + y) * 4 + fy * 2 + dy) * od + (Pad + x) * 4 + fx * 2 + dx;
                                        sr += res[o]; sg += res[od * od + o]; sb += res[2 * od * od + o];
                                    }
                                    rr = sr / 4; gg = sg / 4; bb = sb / 4;
                                }
                                outRgb[rowOut + (cx + x) * factor + fx] = Cl(rr) << 16 | Cl(gg) << 8 | Cl(bb);
                            }
                        }
                    }
                }
                done++; if (progress != null) progress(done / (double)total);
            }
        ApplyAlpha(px, w, h, outRgb, ow, oh);
        return outRgb;
    }

    static int Cl(float v) { int q = (int)(v * 255 + 0.5f); return q < 0 ? 0 : (q > 255 ? 255 : q); }

    static void ApplyAlpha(int[] src, int w, int h, int[] dst, int ow, int oh) {
        double sx = w / (double)ow, sy = h / (double)oh;
        for (int r = 0; r < oh; r++) {
            // Uses the same centre-aligned mapping as BgRemove. For factor 2, sx = 0.5: column 1
            // samples x = 0.25, a quarter of the way to the next source pixel, and column 0 clamps
            // to 0.
            double y = Math.Max(0, Math.Min(h - 1, (r + 0.5) * sy - 0.5)); int y0 = (int)y, y1 = Math.Min(h - 1, y0 + 1); double fy = y - y0;
            for (int c = 0; c < ow; c++) {
                double x = Math.Max(0, Math.Min(w - 1, (c + 0.5) * sx - 0.5)); int x0 = (int)x, x1 = Math.Min(w - 1, x0 + 1); double fx = x - x0;
                double a = (A(src[y0 * w + x0]) * (1 - fx) + A(src[y0 * w + x1]) * fx) * (1 - fy) +
                           (A(src[y1 * w + x0]) * (1 - fx) + A(src[y1 * w + x1]) * fx) * fy;
                int ai = (int)(a + 0.5); long ix = (long)r * ow + c;
                // Zero alpha clears the whole pixel; otherwise the rounded alpha fills the top
                // byte above the computed RGB.
                dst[ix] = (ai == 0) ? 0 : ((ai << 24) | (dst[ix] & 0xFFFFFF));
            }
        }
    }
    static int A(int p) { return (p >> 24) & 255; }
}
