/*
 * Converts between a Bitmap and a flat int array indexed y*w+x. It always locks the bitmap as
 * 32bpp ARGB, so callers get the same packed layout whatever the bitmap's own format is.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

// Bitmap <-> packed 32-bit ARGB pixels, one int each, row by row.
internal static class PxIO
{
    public static int[] FromBitmap(Bitmap b, out int w, out int h)
    {
        w = b.Width; h = b.Height;
        int[] px = new int[w * h];
        BitmapData d = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        // Copies one row at a time because Stride can exceed w*4. UnlockBits in finally releases
        // the lock even if a copy throws.
        try { for (int y = 0; y < h; y++) Marshal.Copy(d.Scan0 + y * d.Stride, px, y * w, w); }
        finally { b.UnlockBits(d); }
        return px;
    }

    public static Bitmap ToBitmap(int[] px, int w, int h)
    {
        Bitmap b = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        BitmapData d = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try { for (int y = 0; y < h; y++) Marshal.Copy(px, y * w, d.Scan0 + y * d.Stride, w); }
        finally { b.UnlockBits(d); }
        return b;
    }
}
