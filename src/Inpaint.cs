/*
 * Fills a selected region of a packed ARGB image with LaMa output and returns it as a separate W x
 * H layer. Fill binarises the selection and widens it by blurring and thresholding inside a padded
 * work rectangle. It then cuts a square crop around that area, resizes the crop and its mask to
 * 512x512 and runs Ort.Lama. The result is resized back and written only where a blurred copy of
 * the mask gives it alpha; everything else stays transparent.
 */
using System;
using System.Drawing;

/// <summary>Removes the selected object with LaMa and integrates the result in the selected area.</summary>
static class Inpaint {

    public static int[] Fill(int[] px, int W, int H, byte[] sel, Rectangle selBounds) {
        // Feather width scales with image size and has a floor of 3: a 2000x1500 image gives 1500
        // / 250 = 6.
        int featherPixels = Math.Max(3, Math.Min(W, H) / 250);
        // The mask is grown by blur + threshold so the hole also covers the selection's soft edges.
        var mask = new byte[W * H];
        for (int i = 0; i < mask.Length; i++) mask[i] = (byte)(sel[i] >= 128 ? 255 : 0);
        // A margin of 3*feather+2 leaves room for the blur to spread, and the intersection keeps
        // the rectangle inside the image.
        Rectangle work = Rectangle.Intersect(Rectangle.Inflate(selBounds, featherPixels * 3 + 2, featherPixels * 3 + 2),
            new Rectangle(0, 0, W, H));
        var local = new byte[work.Width * work.Height];
        for (int y = 0; y < work.Height; y++) Array.Copy(mask, (work.Y + y) * W + work.X, local, y * work.Width, work.Width);
        byte[] filled = Img.BlurMask(local, work.Width, work.Height, featherPixels);
        // Any pixel the blur raised above 24 joins the hole, so the mask grows outward by roughly
        // the feather width.
        for (int i = 0; i < filled.Length; i++) filled[i] = (byte)(filled[i] > 24 ? 255 : 0);
        Array.Clear(mask, 0, mask.Length);
        for (int y = 0; y < work.Height; y++) Array.Copy(filled, y * work.Width, mask, (work.Y + y) * W + work.X, work.Width);
        // A local crop balances resolution and context and reduces distant unrelated texture.
        int longSide = Math.Max(work.Width, work.Height);
        // The crop side is the larger of 2.2 times the work area's long side and that side plus
        // 96. It is capped at the image's short side and raised to 256 where the image allows. A
        // 100-pixel work area gives max(220, 196) = 220, which is raised to 256.
        int cropSize = (int)Math.Min(Math.Min(W, H), Math.Max(longSide * 2.2, longSide + 96));
        cropSize = Math.Max(cropSize, Math.Min(Math.Min(W, H), 256));
        int centerX = work.X + work.Width / 2, centerY = work.Y + work.Height / 2;
        // The crop is centred on the work area, then shifted so the square stays inside the image;
        // the shift is valid because cropSize never exceeds min(W, H).
        int cropX = Math.Max(0, Math.Min(W - cropSize, centerX - cropSize / 2));
        int cropY = Math.Max(0, Math.Min(H - cropSize, centerY - cropSize / 2));
        var crop = new int[cropSize * cropSize];
        var cropMask = new byte[cropSize * cropSize];
        for (int y = 0; y < cropSize; y++) {
            int s = ((cropY + y) * W + cropX), d = y * cropSize;
            for (int x = 0; x < cropSize; x++) {
                int v = px[s + x], a = (v >> 24) & 255;
                // Model input is made opaque: fully transparent pixels become white, and partly
                // transparent ones keep their RGB.
                crop[d + x] = a == 255 ? v : unchecked((int)0xFF000000 | (a == 0 ? 0xFFFFFF : (v & 0xFFFFFF)));
                cropMask[d + x] = mask[s + x];
            }
        }
        int[] ip = cropSize == 512 ? crop : Img.Resize(crop, cropSize, cropSize, 512, 512, true);
        var m = new int[cropSize * cropSize];
        // The mask is stored as a grey image so the same Resize can scale it; after scaling it is
        // thresholded back to 0 or 1 at 128.
        for (int i = 0; i < m.Length; i++) m[i] = unchecked((int)0xFF000000 | (cropMask[i] << 16) | (cropMask[i] << 8) | cropMask[i]);
        int[] mp = cropSize == 512 ? m : Img.Resize(m, cropSize, cropSize, 512, 512, true);
        var img = new float[3 * 512 * 512];
        var msk = new float[512 * 512];
        for (int i = 0; i < 512 * 512; i++) {
            int v = ip[i];
            img[i] = ((v >> 16) & 255) / 255f; img[512 * 512 + i] = ((v >> 8) & 255) / 255f; img[2 * 512 * 512 + i] = (v & 255) / 255f;
            msk[i] = (mp[i] & 255) >= 128 ? 1f : 0f;
        }
        float[] outp = Ort.Lama(img, msk);
        float maxV = 0;
        for (int i = 0; i < outp.Length; i++) if (outp[i] > maxV) maxV = outp[i];
        // If any output exceeds 1.5, the values are taken as already 0..255; otherwise they are
        // taken as 0..1 and multiplied by 255.
        float scale = maxV > 1.5f ? 1f : 255f;
        var res = new int[512 * 512];
        for (int i = 0; i < 512 * 512; i++) {
            int R = Cl(outp[i] * scale), G = Cl(outp[512 * 512 + i] * scale), B = Cl(outp[2 * 512 * 512 + i] * scale);
            res[i] = unchecked((int)0xFF000000 | (R << 16) | (G << 8) | B);
        }
        int[] cropResult = cropSize == 512 ? res : Img.Resize(res, 512, 512, cropSize, cropSize, true);
        // Blending alpha comes from the grown crop mask blurred with radius 0.8*feather, with a
        // minimum of 1.5.
        byte[] featherAlpha = Img.BlurMask(cropMask, cropSize, cropSize, Math.Max(1.5, featherPixels * 0.8));
        var outBuf = new int[W * H];
        for (int y = 0; y < cropSize; y++)
            for (int x = 0; x < cropSize; x++) {
                int alpha = featherAlpha[y * cropSize + x];
                // Pixels with zero feather alpha stay 0 in the layer, so only the filled area and
                // its soft rim carry colour.
                if (alpha == 0) continue;
                int dst = (cropY + y) * W + cropX + x;
                outBuf[dst] = (alpha << 24) | (cropResult[y * cropSize + x] & 0xFFFFFF);
            }
        return outBuf;
    }

    /// <summary>
    /// Unlike the byte conversion in Denoise and Upscale, this expects values already in 0..255 and
    /// rounds them.
    /// </summary>
    static int Cl(float v) { return v < 0 ? 0 : (v > 255 ? 255 : (int)(v + 0.5f)); }
}
