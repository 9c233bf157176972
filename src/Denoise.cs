/*
 * Returns a denoised copy of a packed ARGB image that keeps each pixel's alpha and replaces RGB
 * with output from the model at AiParts.DnPath. The image is walked in 288-pixel cores, and each
 * core is read with 16 pixels of extra context per side into a 320x320 tile. Each tile goes
 * through Ort.Run1, and only its core part is written back, so tile seams fall where the model had
 * context. Cancellation is checked before each tile and progress is reported after it.
 */
using System;

/// <summary>Denoises in 320x320 tiles with mirrored edges outside the image (no black corners), 16px context and 288px core.</summary>
static class Denoise {
    const int Tile = 320, Pad = 16, Core = 288;
    /// <summary>
    /// Reflects v into 0..n-1 without repeating the edge pixel, with period 2(n-1). For n = 5, -1
    /// maps to 1 and 5 maps to 3; an image one pixel wide always maps to 0.
    /// </summary>
    static int Mirror(int v, int n) { if (n == 1) return 0; int p = 2 * (n - 1); v %= p; if (v < 0) v += p; return v < n ? v : p - v; }
    /// <summary>
    /// Maps a model value in 0..1 to a rounded byte, clamping anything outside that range.
    /// </summary>
    static int Cl(float v) { int q = (int)(v * 255 + 0.5f); return q < 0 ? 0 : (q > 255 ? 255 : q); }

    public static int[] Run(int[] px, int w, int h, Action<double> progress, Func<bool> cancelled) {
        var outBuf = (int[])px.Clone();
        // Ceiling division: w = 600 gives 3 columns of tiles, and the last one covers 600 - 576 =
        // 24 pixels.
        int tx = (w + Core - 1) / Core, ty = (h + Core - 1) / Core, total = tx * ty, done = 0;
        var input = new float[3 * Tile * Tile];
        const int P = Tile * Tile;
        for (int yy = 0; yy < ty; yy++)
            for (int xx = 0; xx < tx; xx++) {
                if (cancelled != null && cancelled()) throw new OperationCanceledException();
                int cx = xx * Core, cy = yy * Core, padX = cx - Pad, padY = cy - Pad;
                for (int y = 0; y < Tile; y++) {
                    int sy = Mirror(padY + y, h);
                    for (int x = 0; x < Tile; x++) {
                        int v = px[sy * w + Mirror(padX + x, w)], o = y * Tile + x;
                        input[o] = ((v >> 16) & 255) / 255f;
                        input[P + o] = ((v >> 8) & 255) / 255f;
                        input[2 * P + o] = (v & 255) / 255f;
                    }
                }
                float[] q = Ort.Run1(AiParts.DnPath, input, new long[] { 1, 3, Tile, Tile }, 3 * P);
                // Cores on the right and bottom edges are clipped to what remains of the image.
                int cw = Math.Min(Core, w - cx), ch = Math.Min(Core, h - cy);
                for (int y = 0; y < ch; y++)
                    for (int x = 0; x < cw; x++) {
                        int o = (Pad + y) * Tile + Pad + x, d = (cy + y) * w + cx + x, src = px[d];
                        outBuf[d] = (src & unchecked((int)0xFF000000)) | (Cl(q[o]) << 16) | (Cl(q[P + o]) << 8) | Cl(q[2 * P + o]);
                    }
                done++;
                if (progress != null) progress(done / (double)total);
            }
        return outBuf;
    }
}
