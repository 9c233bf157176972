/*
 * Produces a copy of a packed ARGB image whose alpha is scaled by a foreground mask from the model
 * at AiParts.BgPath. Run resamples the image bilinearly into a 1024x1024 planar RGB tensor and
 * sends it through Ort.Run1. It then stretches the returned map so its minimum becomes 0 and its
 * maximum 1. That map is resampled bilinearly back to w x h and weights each source pixel's alpha.
 */
using System;

/// <summary>Removes the background with U^2-Net: 1024x1024 input shifted by -0.5, mask normalized by min-max, rescaled to the original size.</summary>
static class BgRemove {
    const int S = 1024;
    public static int[] Run(int[] px, int w, int h) {
        var input = new float[3 * S * S];
        const int P = S * S;
        // Each output pixel samples the source at its centre. For w = 2048, sx = 2, so row 0 maps
        // to y = 0.5 * 2 - 0.5 = 0.5 and blends source rows 0 and 1 equally. Coordinates are
        // clamped, so edge pixels repeat.
        double sx = w / (double)S, sy = h / (double)S;   // bilinear correction
        for (int r = 0; r < S; r++) {
            double y = Math.Max(0, Math.Min(h - 1, (r + 0.5) * sy - 0.5));
            int y0 = (int)y, y1 = Math.Min(h - 1, y0 + 1); double fy = y - y0;
            for (int c = 0; c < S; c++) {
                double x = Math.Max(0, Math.Min(w - 1, (c + 0.5) * sx - 0.5));
                int x0 = (int)x, x1 = Math.Min(w - 1, x0 + 1); double fx = x - x0;
                int p00 = px[y0 * w + x0], p10 = px[y0 * w + x1], p01 = px[y1 * w + x0], p11 = px[y1 * w + x1];
                for (int k = 0; k < 3; k++) {
                    // Shifts 16, 8 and 0 pick red, green and blue into planes 0, 1 and 2 of the
                    // channel-major tensor.
                    int s = 16 - 8 * k;
                    double v = ((p00 >> s & 255) * (1 - fx) + (p10 >> s & 255) * fx) * (1 - fy) +
                               ((p01 >> s & 255) * (1 - fx) + (p11 >> s & 255) * fx) * fy;
                    input[k * P + r * S + c] = (float)(v / 255.0 - 0.5);   // U^2-Net normalizes with (x - 0.5)
                }
            }
        }
        // Only the first S*S output values, one plane, are copied back.
        float[] pd = Ort.Run1(AiParts.BgPath, input, new long[] { 1, 3, S, S }, P);
        float lo = float.MaxValue, hi = float.MinValue;
        foreach (float u in pd) { if (u < lo) lo = u; if (u > hi) hi = u; }
        // The floor keeps a constant map from dividing by zero; in that case m - lo is 0 and every
        // pixel gets alpha 0.
        float range = Math.Max(1e-6f, hi - lo);
        var outBuf = new int[w * h];
        double rsx = S / (double)w, rsy = S / (double)h;           // back to the original size, bilinear correction
        for (int r = 0; r < h; r++) {
            double y = Math.Max(0, Math.Min(S - 1, (r + 0.5) * rsy - 0.5));
            int y0 = (int)y, y1 = Math.Min(S - 1, y0 + 1); double fy = y - y0;
            for (int c = 0; c < w; c++) {
                double x = Math.Max(0, Math.Min(S - 1, (c + 0.5) * rsx - 0.5));
                int x0 = (int)x, x1 = Math.Min(S - 1, x0 + 1); double fx = x - x0;
                double m = (pd[y0 * S + x0] * (1 - fx) + pd[y0 * S + x1] * fx) * (1 - fy)
                         + (pd[y1 * S + x0] * (1 - fx) + pd[y1 * S + x1] * fx) * fy;
                double alpha = Math.Max(0, Math.Min(1, (m - lo) / range));
                int p = px[r * w + c];
                int a = (int)(((p >> 24) & 255) * alpha + 0.5);
                // Alpha is source alpha times mask weight, rounded. Pixels that end at alpha 0
                // lose their colour too and become 0.
                outBuf[r * w + c] = a == 0 ? 0 : ((p & 0xFFFFFF) | (a << 24));
            }
        }
        return outBuf;
    }
}
