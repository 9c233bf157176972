/*
 * Pixel operations on images held as int arrays of non-premultiplied ARGB, row-major with the
 * width as stride. Per-pixel adjustments are returned as Func<int,int> lookups that Apply runs
 * over a rectangle. Blur, Sharpen and Noise write src into dst only inside that rectangle. Each of
 * these blends its result in through an optional byte mask indexed like the pixels. Mask helpers
 * blur and reshape byte masks with a smoothstep curve, and the geometric functions return new
 * arrays.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;

/// <summary>
/// Manipolazione dei pixel ARGB (int[]): trasformazioni e filtri.
/// </summary>
internal static class Img
{
    // ---------------------------------------------------------------- trasformazioni

    // matrice H (convenzione PointF[] di GraphicsPath.Warp): punto-sorgente -> punto-destinazione
    public static double[] Homography(PointF[] s, PointF[] d)
    {
        // Solves for the eight unknowns of a projective map, with the bottom-right term fixed at
        // 1. Each of the four point pairs gives two rows of an 8x9 augmented system, so s and d
        // must each hold at least four points.
        double[,] a = new double[8, 9];
        for (int i = 0; i < 4; i++)
        {
            double x = s[i].X, y = s[i].Y, X = d[i].X, Y = d[i].Y;
            int r = 2 * i;
            a[r, 0] = x; a[r, 1] = y; a[r, 2] = 1; a[r, 6] = -X * x; a[r, 7] = -X * y; a[r, 8] = X;
            a[r + 1, 3] = x; a[r + 1, 4] = y; a[r + 1, 5] = 1; a[r + 1, 6] = -Y * x; a[r + 1, 7] = -Y * y; a[r + 1, 8] = Y;
        }
        // Gaussian elimination with partial pivoting. A pivot below 1e-10 means the points are
        // degenerate, such as three collinear corners, and null is returned.
        for (int i = 0; i < 8; i++)
        {
            int p = i; double pv = Math.Abs(a[i, i]);
            for (int r = i + 1; r < 8; r++)
                if (Math.Abs(a[r, i]) > pv) { pv = Math.Abs(a[r, i]); p = r; }
            if (pv < 1e-10) return null;
            if (p != i) for (int c = 0; c < 9; c++) { double t = a[i, c]; a[i, c] = a[p, c]; a[p, c] = t; }
            for (int r = i + 1; r < 8; r++)
            {
                double f = a[r, i] / a[i, i];
                for (int c = i; c < 9; c++) a[r, c] -= f * a[i, c];
            }
        }
        double[] h = new double[8];
        // Back substitution on the upper triangular system yields h0 to h7 in row order.
        for (int i = 7; i >= 0; i--)
        {
            double v = a[i, 8];
            for (int c = i + 1; c < 8; c++) v -= a[i, c] * h[c];
            h[i] = v / a[i, i];
        }
        return h;
    }

    public static PointF ApplyH(double[] h, PointF p)
    {
        // A divisor within 1e-9 of zero is replaced by 1e-9, so the result stays finite.
        double w = h[6] * p.X + h[7] * p.Y + 1.0;
        if (Math.Abs(w) < 1e-9) w = 1e-9;
        return new PointF((float)((h[0] * p.X + h[1] * p.Y + h[2]) / w), (float)((h[3] * p.X + h[4] * p.Y + h[5]) / w));
    }

    static int Pix(int[] sp, int sw, int sh, int x, int y)
    {
        // Samples outside the source read as 0, which is fully transparent, so the bilinear
        // weights fade the edges out.
        return x < 0 || y < 0 || x >= sw || y >= sh ? 0 : sp[y * sw + x];
    }

    // Raddrizzamento prospettico: l'immagine sorgente viene proiettata sul quadrilatero q,
    // con campionamento bilineare; restituisce solo il riquadro che lo contiene (bbox).
    public static int[] Warp(int[] sp, int sw, int sh, PointF[] q, int W, int H, out Rectangle bbox)
    {
        // bbox starts empty, so every null return leaves it empty for the caller.
        bbox = Rectangle.Empty;
        // riquadro del quadrilatero (min/max dei punti di appoggio)
        float minX = q.Min(p => p.X), maxX = q.Max(p => p.X), minY = q.Min(p => p.Y), maxY = q.Max(p => p.Y);
        if (float.IsNaN(minX) || float.IsNaN(maxX) || float.IsNaN(minY) || float.IsNaN(maxY)) return null;
        // The box gets one pixel of margin and is clipped to the W by H canvas; for example, minX
        // 10.3 gives a left edge of 9.
        int x0t = Math.Max(0, (int)Math.Floor(minX) - 1), y0t = Math.Max(0, (int)Math.Floor(minY) - 1);
        int x1t = Math.Min(W, (int)Math.Ceiling(maxX) + 1), y1t = Math.Min(H, (int)Math.Ceiling(maxY) + 1);
        if (x1t <= x0t || y1t <= y0t) return null;
        bbox = new Rectangle(x0t, y0t, x1t - x0t, y1t - y0t);

        // The map goes from q to the source corners. Each output pixel is therefore pulled back
        // into the source, and no holes appear.
        double[] h = Homography(q, new PointF[] { new PointF(0, 0), new PointF(sw, 0), new PointF(sw, sh), new PointF(0, sh) });
        if (h == null) { bbox = Rectangle.Empty; return null; }

        int rw = bbox.Width, rh = bbox.Height;
        int[] dst = new int[rw * rh];
        for (int oy = 0; oy < rh; oy++)
        {
            // Sampling uses pixel centres. The −0.5 applied to fx and fy below brings coordinates back to index
            // space, where an integer is a pixel centre.
            double dyc = oy + y0t + 0.5;
            for (int ox = 0; ox < rw; ox++)
            {
                double dxc = ox + x0t + 0.5;
                double w = h[6] * dxc + h[7] * dyc + 1.0;
                // Output pixels stay 0 when the divisor is near zero or when the source point lies
                // more than a pixel outside the image.
                if (Math.Abs(w) < 1e-9) continue;
                double fx = (h[0] * dxc + h[1] * dyc + h[2]) / w - 0.5;
                double fy = (h[3] * dxc + h[4] * dyc + h[5]) / w - 0.5;
                if (fx < -1 || fy < -1 || fx > sw || fy > sh) continue;
                int ix = (int)Math.Floor(fx), iy = (int)Math.Floor(fy);
                double tx = fx - ix, ty = fy - iy;
                // campionamento bilineare pesato sull'alpha (niente bordi neri mangiati dal pesaggio)
                double w00 = (1 - tx) * (1 - ty), w10 = tx * (1 - ty), w01 = (1 - tx) * ty, w11 = tx * ty;
                int p00 = Pix(sp, sw, sh, ix, iy), p10 = Pix(sp, sw, sh, ix + 1, iy), p01 = Pix(sp, sw, sh, ix, iy + 1), p11 = Pix(sp, sw, sh, ix + 1, iy + 1);
                // a is the weighted alpha. Each colour channel is weighted by its bilinear weight
                // times its alpha, then divided by a. With equal weights on an opaque red and a
                // transparent neighbour, a is 127.5 and red stays 255 instead of halving.
                double a = ((p00 >> 24) & 255) * w00 + ((p10 >> 24) & 255) * w10 + ((p01 >> 24) & 255) * w01 + ((p11 >> 24) & 255) * w11;
                // Samples under half an alpha unit stay transparent, which also keeps the division
                // by a away from zero.
                if (a < 0.5) continue;
                double rr = (((p00 >> 16) & 255) * w00 * ((p00 >> 24) & 255) + ((p10 >> 16) & 255) * w10 * ((p10 >> 24) & 255) + ((p01 >> 16) & 255) * w01 * ((p01 >> 24) & 255) + ((p11 >> 16) & 255) * w11 * ((p11 >> 24) & 255)) / a;
                double gg = (((p00 >> 8) & 255) * w00 * ((p00 >> 24) & 255) + ((p10 >> 8) & 255) * w10 * ((p10 >> 24) & 255) + ((p01 >> 8) & 255) * w01 * ((p01 >> 24) & 255) + ((p11 >> 8) & 255) * w11 * ((p11 >> 24) & 255)) / a;
                double bb = ((p00 & 255) * w00 * ((p00 >> 24) & 255) + (p10 & 255) * w10 * ((p10 >> 24) & 255) + (p01 & 255) * w01 * ((p01 >> 24) & 255) + (p11 & 255) * w11 * ((p11 >> 24) & 255)) / a;
                int al = (int)Math.Round(a); if (al <= 0) continue; if (al > 255) al = 255;
                dst[oy * rw + ox] = (al << 24) | ((int)rr << 16) | ((int)gg << 8) | (int)bb;
            }
        }
        return dst;
    }

    // ---------------------------------------------------------------- fusione

    // Sorgente sopra destinazione (alpha non premoltiplicata).
    public static int Over(int s, int d)
    {
        // Non-premultiplied source-over in integer arithmetic. A transparent source returns d; an
        // opaque source or an empty destination returns s.
        int sa = (s >> 24) & 255;
        if (sa == 0) return d;
        int da = (d >> 24) & 255;
        if (sa == 255 || da == 0) return s;
        // Output alpha is sa plus the destination's remaining coverage. For sa 128 over da 255 it
        // is 128 + 127 = 255, and ifd is that same 127 share, used to weight the destination
        // colour.
        int oa = sa + da * (255 - sa) / 255;
        if (oa == 0) return 0;
        int ifd = (da * (255 - sa)) / 255; // peso di d sul risultato non premoltiplicato
        int r = ((((s >> 16) & 255) * sa + ((d >> 16) & 255) * ifd) / oa);
        int g = ((((s >> 8) & 255) * sa + ((d >> 8) & 255) * ifd) / oa);
        int b = (((s & 255) * sa + (d & 255) * ifd) / oa);
        return (oa << 24) | (Math.Min(255, r) << 16) | (Math.Min(255, g) << 8) | Math.Min(255, b);
    }

    // Interpolazione t in 0..255 (0 = a, 255 = b).
    public static int Lerp(int a, int b, int t)
    {
        // All four channels, alpha included, are mixed with weights (255 - t) and t, divided by
        // 255 and truncated. Lerp(a, b, 128) takes 127/255 of a and 128/255 of b.
        if (t <= 0) return a;
        if (t >= 255) return b;
        int u = 255 - t;
        int al = ((((a >> 24) & 255) * u + ((b >> 24) & 255) * t) / 255);
        int r = ((((a >> 16) & 255) * u + ((b >> 16) & 255) * t) / 255);
        int g = ((((a >> 8) & 255) * u + ((b >> 8) & 255) * t) / 255);
        int bl = (((a & 255) * u + (b & 255) * t) / 255);
        return (al << 24) | (r << 16) | (g << 8) | bl;
    }

    /// <summary>
    /// Rounds to nearest and clamps to 0..255.
    /// </summary>
    static int Cl(double v) { return v < 0 ? 0 : (v > 255 ? 255 : (int)(v + 0.5)); }

    // ---------------------------------------------------------------- aggiustamenti

    public static Func<int, int> BrightnessContrast(int bright, int contrast)
    {
        // The contrast factor c is 1 when contrast is 0 and grows as contrast approaches 259. Each
        // channel is stretched about 128 and shifted by bright times 2.55, so bright 100 adds 255.
        double c = 259.0 * (contrast + 255) / (255.0 * (259 - contrast));
        int[] lut = new int[256];
        for (int i = 0; i < 256; i++) lut[i] = Cl(c * (i - 128) + 128 + bright * 2.55);
        // One 256-entry table serves red, green and blue; alpha passes through unchanged.
        return p => (p & unchecked((int)0xFF000000)) | lut[(p >> 16) & 255] << 16 | lut[(p >> 8) & 255] << 8 | lut[p & 255];
    }

    // Livelli: ingressi neri/bianchi, gamma in stile Photoshop (divisore), uscite nere/bianche.
    public static Func<int, int> Levels(int inBlack, int inWhite, double gamma, int outBlack, int outWhite)
    {
        int[] lut = new int[256];
        // span is at least 1, so an inWhite at or below inBlack cannot divide by zero. A gamma
        // below 0.05 is treated as 0.05.
        double span = Math.Max(1, inWhite - inBlack);
        for (int i = 0; i < 256; i++)
        {
            double v = Math.Max(0, Math.Min(1, (i - inBlack) / span));
            // The exponent is 1/gamma, so a gamma above 1 brightens the midtones. With full input
            // and output ranges and gamma 2, input 64 normalises to 0.251, its square root is
            // 0.501, and the output is 128.
            v = Math.Pow(v, 1.0 / Math.Max(0.05, gamma));
            lut[i] = Cl(outBlack + v * (outWhite - outBlack));
        }
        return p => (p & unchecked((int)0xFF000000)) | lut[(p >> 16) & 255] << 16 | lut[(p >> 8) & 255] << 8 | lut[p & 255];
    }

    public static void RgbToHsl(int r, int g, int b, out double h, out double s, out double l)
    {
        // Returns h in degrees from 0 to 360, and s and l in 0..1. Greys, with chroma under 1e-9,
        // get h and s of 0.
        double rf = r / 255.0, gf = g / 255.0, bf = b / 255.0;
        double mx = Math.Max(rf, Math.Max(gf, bf)), mn = Math.Min(rf, Math.Min(gf, bf));
        double c = mx - mn;
        l = (mx + mn) / 2;
        h = 0; s = 0;
        if (c < 1e-9) return;
        s = l > 0.5 ? c / (2 - mx - mn) : c / (mx + mn);
        // The +6 wraps negative red-sector hues, so magenta-side colours land near 360 rather than
        // below 0.
        if (mx == rf) h = (gf - bf) / c + (gf < bf ? 6 : 0);
        else if (mx == gf) h = (bf - rf) / c + 2;
        else h = (rf - gf) / c + 4;
        h = h * 60;
    }
    static double Hue2(double p, double q, double t)
    {
        // Evaluates one channel from the hue offset t, wrapped once into 0..1, as a
        // piecewise-linear ramp between p and q.
        if (t < 0) t += 1;
        if (t > 1) t -= 1;
        if (t < 1.0 / 6) return p + (q - p) * 6 * t;
        if (t < 1.0 / 2) return q;
        if (t < 2.0 / 3) return p + (q - p) * (2.0 / 3 - t) * 6;
        return p;
    }
    public static void HslToRgb(double h, double s, double l, out int r, out int g, out int b)
    {
        if (s < 1e-9) { r = g = b = Cl(l * 255); return; }
        // q and p are the upper and lower channel values for lightness l. Red, green and blue
        // sample the hue a third of a turn apart.
        double q = l < 0.5 ? l * (1 + s) : l + s - l * s, p = 2 * l - q, hk = h / 360.0;
        r = Cl(Hue2(p, q, hk + 1.0 / 3) * 255);
        g = Cl(Hue2(p, q, hk) * 255);
        b = Cl(Hue2(p, q, hk - 1.0 / 3) * 255);
    }

    // Tinta in gradi, Saturazione e Luminosità -100..100.
    public static Func<int, int> HueSat(int hue, int sat, int light)
    {
        // sat -100 gives a factor of 0, which is full grey. Positive values scale the saturation,
        // which is then clamped at 1.
        double sf = 1 + sat / 100.0;
        return p =>
        {
            double h, s, l;
            RgbToHsl((p >> 16) & 255, (p >> 8) & 255, p & 255, out h, out s, out l);
            // Adding 360 keeps the modulo positive for hue shifts down to -360.
            h = (h + hue + 360) % 360;
            s = Math.Max(0, Math.Min(1, s * sf));
            // A positive light moves l toward 1 by that percentage of the remaining gap; a
            // negative one scales l toward 0. light 50 turns l 0.4 into 0.7.
            if (light > 0) l = l + (1 - l) * light / 100.0; else if (light < 0) l = l * (1 + light / 100.0);
            int r, g, b; HslToRgb(h, s, l, out r, out g, out b);
            return (p & unchecked((int)0xFF000000)) | r << 16 | g << 8 | b;
        };
    }

    public static int Invert(int p) { return (p & unchecked((int)0xFF000000)) | (~p & 0x00FFFFFF); }
    public static int Gray(int p)
    {
        // Uses luma weights 0.299, 0.587 and 0.114, written in thousandths and truncated; alpha is
        // kept.
        int v = (((p >> 16) & 255) * 299 + ((p >> 8) & 255) * 587 + (p & 255) * 114) / 1000;
        return (p & unchecked((int)0xFF000000)) | v << 16 | v << 8 | v;
    }
    public static int Sepia(int p)
    {
        int r = (p >> 16) & 255, g = (p >> 8) & 255, b = p & 255;
        // Each output channel is a fixed mix of the inputs. It is clamped at 255 because the
        // weights sum above 1 for red and green.
        int nr = Math.Min(255, (int)(r * 0.393 + g * 0.769 + b * 0.189));
        int ng = Math.Min(255, (int)(r * 0.349 + g * 0.686 + b * 0.168));
        int nb = Math.Min(255, (int)(r * 0.272 + g * 0.534 + b * 0.131));
        return (p & unchecked((int)0xFF000000)) | nr << 16 | ng << 8 | nb;
    }

    // Applica una trasformazione pixel per pixel dentro il ROI, attenuata dalla maschera.
    public static void Apply(int[] src, int[] dst, int W, Rectangle r, byte[] mask, Func<int, int> fn)
    {
        // Only pixels inside r are written to dst; the rest of dst keeps whatever it held. Mask 0
        // copies the source, 255 takes fn's result, and anything between blends with Lerp.
        for (int y = r.Top; y < r.Bottom; y++)
        {
            int idx = y * W;
            for (int x = r.Left; x < r.Right; x++)
            {
                int i = idx + x;
                int m = mask == null ? 255 : mask[i];
                if (m == 0) { dst[i] = src[i]; continue; }
                int f = fn(src[i]);
                dst[i] = m == 255 ? f : Lerp(src[i], f, m);
            }
        }
    }

    // ---------------------------------------------------------------- sfocatura / sfuocatura

    // Sfocatura gaussiana (kernel esatto per raggi piccoli, box blur a 3 passate altrimenti), con maschera di fusione.
    public static void Blur(int[] src, int[] dst, int W, int H, Rectangle r, byte[] mask, double radius)
    {
        double sigma = radius;
        // A radius under 0.05 copies the whole of src into dst, ignoring r and mask.
        if (sigma < 0.05) { Array.Copy(src, dst, src.Length); return; }

        // Sigma under 3 uses an exact separable Gaussian. Larger values use three box passes whose
        // radii approximate the Gaussian.
        int[] radii = sigma < 3 ? null : BoxRadii(sigma);
        float[] kern = sigma < 3 ? GaussKernel(sigma) : null;
        // The working area is r widened by the filter's reach plus 2 and clipped to the image.
        // Pixels near r's edges therefore average real neighbours rather than repeated edge
        // values.
        int pad = (kern != null ? kern.Length / 2 : radii[0] + radii[1] + radii[2]) + 2;

        Rectangle area = Rectangle.Intersect(Rectangle.Inflate(r, pad, pad), new Rectangle(0, 0, W, H));
        int aw = area.Width, ah = area.Height;
        int n = aw * ah;
        float[] a = new float[n], cr = new float[n], cg = new float[n], cb = new float[n];

        for (int y = 0; y < ah; y++)
            for (int x = 0; x < aw; x++)
            {
                int p = src[(area.Y + y) * W + (area.X + x)];
                int al = (p >> 24) & 255;
                int j = y * aw + x;
                a[j] = al;
                // Channels are premultiplied by alpha so transparent pixels do not darken the
                // blur. The division by alpha in the output loop undoes this.
                cr[j] = ((p >> 16) & 255) * al / 255f;
                cg[j] = ((p >> 8) & 255) * al / 255f;
                cb[j] = (p & 255) * al / 255f;
            }

        if (kern != null)
        {
            Kern(a, aw, ah, kern); Kern(cr, aw, ah, kern); Kern(cg, aw, ah, kern); Kern(cb, aw, ah, kern);
        }
        else
            for (int k = 0; k < 3; k++)
            {
                Box(a, aw, ah, radii[k]); Box(cr, aw, ah, radii[k]); Box(cg, aw, ah, radii[k]); Box(cb, aw, ah, radii[k]);
            }

        for (int y = r.Top; y < r.Bottom; y++)
        {
            for (int x = r.Left; x < r.Right; x++)
            {
                int i = y * W + x;
                int j = (y - area.Y) * aw + (x - area.X);
                // The blurred colour is divided back by the blurred alpha. Where that alpha rounds
                // to 0, the result is fully transparent.
                int al = (int)(a[j] + 0.5f);
                int b;
                if (al <= 0) b = 0;
                else
                {
                    float inv = 255f / a[j];
                    b = (Math.Min(255, al) << 24) | (Math.Min(255, (int)(cr[j] * inv + 0.5f)) << 16)
                        | (Math.Min(255, (int)(cg[j] * inv + 0.5f)) << 8) | Math.Min(255, (int)(cb[j] * inv + 0.5f));
                }
                int m = mask == null ? 255 : mask[i];
                dst[i] = m == 0 ? src[i] : (m == 255 ? b : Lerp(src[i], b, m));
            }
        }
    }

    static int[] BoxRadii(double sigma)
    {
        // Computes box widths for three passes. wl is the largest odd width not above the ideal,
        // wu is wl + 2, and m passes use wl. For sigma 3, the ideal 6.08 gives wl 5, wu 7 and m 2,
        // so the radii are 2, 2 and 3.
        double wi = Math.Sqrt(12.0 * sigma * sigma / 3 + 1);
        int wl = (int)Math.Floor(wi);
        if (wl % 2 == 0) wl--;
        if (wl < 1) wl = 1;
        int wu = wl + 2;
        int m = (int)Math.Round((12.0 * sigma * sigma - 3 * wl * wl - 12 * wl - 9) / (-4.0 * wl - 4));
        m = Math.Max(0, Math.Min(3, m));
        int[] rr = new int[3];
        for (int k = 0; k < 3; k++) rr[k] = ((k < m ? wl : wu) - 1) / 2;
        return rr;
    }

    static float[] GaussKernel(double sigma)
    {
        // The kernel reaches ceil(3 sigma) taps on each side, at least 1, and is normalised to sum
        // to 1; sigma 1 gives 7 taps.
        int rad = Math.Max(1, (int)Math.Ceiling(sigma * 3));
        float[] k = new float[rad * 2 + 1];
        double sum = 0;
        for (int i = -rad; i <= rad; i++)
        {
            double v = Math.Exp(-(i * (double)i) / (2 * sigma * sigma));
            k[i + rad] = (float)v; sum += v;
        }
        for (int i = 0; i < k.Length; i++) k[i] = (float)(k[i] / sum);
        return k;
    }

    // convoluzione orizzontale e verticale a bordo ripetuto
    static void Kern(float[] a, int w, int h, float[] k)
    {
        // Rows, then columns, are convolved in place through the scratch buffer t. Indices are
        // clamped, so edge pixels repeat outward.
        int rad = k.Length / 2;
        float[] t = new float[Math.Max(w, h)];
        for (int y = 0; y < h; y++)
        {
            int o = y * w;
            for (int x = 0; x < w; x++)
            {
                float s = 0;
                for (int i = -rad; i <= rad; i++) s += k[i + rad] * a[o + Math.Max(0, Math.Min(w - 1, x + i))];
                t[x] = s;
            }
            Array.Copy(t, 0, a, o, w);
        }
        for (int x = 0; x < w; x++)
        {
            for (int y = 0; y < h; y++)
            {
                float s = 0;
                for (int i = -rad; i <= rad; i++) s += k[i + rad] * a[Math.Max(0, Math.Min(h - 1, y + i)) * w + x];
                t[y] = s;
            }
            for (int y = 0; y < h; y++) a[y * w + x] = t[y];
        }
    }

    static void Box(float[] a, int w, int h, int rad)
    {
        if (rad < 1) return;
        float[] t = new float[Math.Max(w, h)];
        // Running-sum box filter: each step adds the sample entering the window and removes the
        // one leaving it, both clamped to the edge. Cost therefore does not depend on rad.
        float iarr = 1.0f / (2 * rad + 1);
        for (int y = 0; y < h; y++)
        {
            int o = y * w;
            float s = 0;
            for (int x = -rad; x <= rad; x++) s += a[o + Math.Max(0, Math.Min(w - 1, x))];
            for (int x = 0; x < w; x++)
            {
                t[x] = s * iarr;
                s += a[o + Math.Min(w - 1, x + rad + 1)] - a[o + Math.Max(0, x - rad)];
            }
            Array.Copy(t, 0, a, o, w);
        }
        for (int x = 0; x < w; x++)
        {
            float s = 0;
            for (int y = -rad; y <= rad; y++) s += a[Math.Max(0, Math.Min(h - 1, y)) * w + x];
            for (int y = 0; y < h; y++)
            {
                t[y] = s * iarr;
                s += a[Math.Min(h - 1, y + rad + 1) * w + x] - a[Math.Max(0, y - rad) * w + x];
            }
            for (int y = 0; y < h; y++) a[y * w + x] = t[y];
        }
    }

    // Sfumatura della maschera.
    public static byte[] BlurMask(byte[] m, int W, int H, double radius)
    {
        // Radii under 0.5 return a copy. Otherwise one box radius, derived from the
        // Gaussian-equivalent width, is applied three times. Radius 2 gives sqrt(17)/2, about
        // 2.06, so rad is 2.
        if (radius < 0.5) return (byte[])m.Clone();
        int rad = (int)Math.Max(1, Math.Round(Math.Sqrt(12.0 * radius * radius / 3 + 1) / 2));
        float[] f = new float[m.Length];
        for (int i = 0; i < f.Length; i++) f[i] = m[i];
        for (int k = 0; k < 3; k++) Box(f, W, H, rad);
        byte[] o = new byte[m.Length];
        for (int i = 0; i < o.Length; i++) o[i] = (byte)Math.Max(0, Math.Min(255, (int)(f[i] + 0.5f)));
        return o;
    }

    // Raffinamento della maschera: sfuma, stringe/allarga, attenua l'effetto.
    public static byte[] RefineMask(byte[] m, int W, int H, double shift, double smooth, double feather, double contrast)
    {
        // Steps run in a fixed order: smooth, shift, contrast, feather. If no step applies, the
        // input array itself is returned, not a copy.
        byte[] r = m;
        if (smooth > 0.4)
        {
            r = BlurMask(r, W, H, smooth);
            r = Curve(r, 128, 40); // rimette nitidezza ai bordi degli oggetti
        }
        if (Math.Abs(shift) >= 0.5)
        {
            double mag = Math.Abs(shift);
            byte[] b = BlurMask(r, W, H, mag);
            // Shifting blurs by the absolute shift and then re-thresholds. A threshold of 41 turns
            // any pixel whose blurred value passes 75 fully on, which grows the mask. A threshold
            // of 214 sends anything under 180 to 0, which shrinks it.
            double thr = shift > 0 ? 41 : 214;
            r = Curve(b, thr, 34);
        }
        // contrast narrows the curve's half-width from 127 toward a floor of 8.
        if (contrast > 0) r = Curve(r, 128, Math.Max(8, 127 - contrast * 1.2));
        if (feather > 0.4) r = BlurMask(r, W, H, feather);
        return r;
    }

    static byte[] Curve(byte[] m, double t, double w)
    {
        int[] lut = new int[256];
        for (int i = 0; i < 256; i++)
        {
            // Smoothstep lookup from t - w to t + w: values below become 0 and values above become
            // 255. With t 128 and w 40, 88 maps to 0, 128 to 128 and 168 to 255.
            double v = ((i - (t - w)) / (2 * w));
            v = Math.Max(0, Math.Min(1, v));
            v = v * v * (3 - 2 * v);
            lut[i] = (int)Math.Round(v * 255);
        }
        byte[] o = new byte[m.Length];
        for (int i = 0; i < o.Length; i++) o[i] = (byte)lut[m[i]];
        return o;
    }

    // Decontaminazione dell’alone: il colore vicino ai bordi diventa quello dell’oggetto
    // (né bianco né nero). Niente flood: i fori nell’oggetto restano intatti.
    public static int[] Decontaminate(int[] px, byte[] mask, int W, int H, double radius)
    {
        int n = px.Length;
        int[] seed = new int[n];
        // Only pixels with a mask of at least 235 seed the colour, forced opaque. Blurring them
        // premultiplied spreads the object colour outward without mixing in the background.
        for (int i = 0; i < n; i++) seed[i] = mask[i] >= 235 ? (px[i] | unchecked((int)0xFF000000)) : 0;
        int[] blurred = new int[n];
        Blur(seed, blurred, W, H, new Rectangle(0, 0, W, H), null, radius);
        int[] dst = (int[])px.Clone();
        for (int i = 0; i < n; i++)
        {
            // Solid and fully transparent pixels keep their colour. An edge pixel takes the
            // blurred RGB, keeping its own alpha, when at least 10 units of seed alpha reach it.
            if (mask[i] >= 235 || ((px[i] >> 24) & 255) == 0) continue;
            int c = blurred[i];
            if (((c >> 24) & 255) < 10) continue; // nessun oggetto vicino
            dst[i] = (dst[i] & unchecked((int)0xFF000000)) | (c & 0x00FFFFFF);
        }
        return dst;
    }

    // ---------------------------------------------------------------- nitidezza / grana

    public static void Sharpen(int[] src, int[] dst, int W, int H, Rectangle r, byte[] mask, double radius, double amount)
    {
        int[] blurred = new int[src.Length];
        // Unsharp mask: each channel moves away from its blurred value by amount times the
        // difference, so s 150, blur 130 and amount 1 give 170. The blur covers only r, plus the
        // padding it reads.
        Blur(src, blurred, W, H, r, null, radius);
        for (int y = r.Top; y < r.Bottom; y++)
        {
            for (int x = r.Left; x < r.Right; x++)
            {
                int i = y * W + x;
                int s = src[i], b = blurred[i];
                int m = mask == null ? 255 : mask[i];
                if (m == 0) { dst[i] = s; continue; }
                int rb = Cl(((s >> 16) & 255) + amount * (((s >> 16) & 255) - ((b >> 16) & 255)));
                int gb = Cl(((s >> 8) & 255) + amount * (((s >> 8) & 255) - ((b >> 8) & 255)));
                int bb = Cl((s & 255) + amount * ((s & 255) - (b & 255)));
                int f = (s & unchecked((int)0xFF000000)) | rb << 16 | gb << 8 | bb;
                dst[i] = m == 255 ? f : Lerp(s, f, m);
            }
        }
    }

    public static void Noise(int[] src, int[] dst, int W, Rectangle r, byte[] mask, int amount, bool mono)
    {
        // A fixed seed makes the grain repeat identically on every call with the same image, r and
        // mask.
        Random rng = new Random(12345);
        for (int y = r.Top; y < r.Bottom; y++)
        {
            for (int x = r.Left; x < r.Right; x++)
            {
                int i = y * W + x;
                int s = src[i];
                int m = mask == null ? 255 : mask[i];
                if (m == 0 || ((s >> 24) & 255) == 0) { dst[i] = s; continue; }
                // Offsets are uniform within plus or minus amount times 2.55. In mono mode all
                // channels reuse the red offset, so the grain has no colour.
                int dr = (int)((rng.NextDouble() * 2 - 1) * amount * 2.55);
                int dg = mono ? dr : (int)((rng.NextDouble() * 2 - 1) * amount * 2.55);
                int db = mono ? dr : (int)((rng.NextDouble() * 2 - 1) * amount * 2.55);
                int f = (s & unchecked((int)0xFF000000)) | Cl(((s >> 16) & 255) + dr) << 16 | Cl(((s >> 8) & 255) + dg) << 8 | Cl((s & 255) + db);
                dst[i] = m == 255 ? f : Lerp(s, f, m);
            }
        }
    }

    // ---------------------------------------------------------------- trasformazioni globali

    // Ridimensionamento: riusa l’interpolazione di GDI+.
    public static int[] Resize(int[] px, int w, int h, int nw, int nh, bool smooth)
    {
        using (Bitmap src = PxIO.ToBitmap(px, w, h))
        using (Bitmap dst = new Bitmap(nw, nh, PixelFormat.Format32bppArgb))
        {
            using (Graphics g = Graphics.FromImage(dst))
            {
                // SourceCopy writes alpha as-is instead of blending over the empty target.
                // TileFlipXY mirrors edge samples, so interpolation does not pull transparency in
                // at the borders.
                g.CompositingMode = CompositingMode.SourceCopy;
                g.InterpolationMode = smooth ? InterpolationMode.HighQualityBicubic : InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.SmoothingMode = SmoothingMode.HighQuality;
                using (ImageAttributes ia = new ImageAttributes())
                {
                    ia.SetWrapMode(WrapMode.TileFlipXY);
                    g.DrawImage(src, new Rectangle(0, 0, nw, nh), 0, 0, w, h, GraphicsUnit.Pixel, ia);
                }
            }
            int ow, oh;
            return PxIO.FromBitmap(dst, out ow, out oh);
        }
    }

    public static int[] Rotate90(int[] px, int w, int h, bool clockwise)
    {
        // The result has width h and height w. Clockwise sends (x, y) to (h - 1 - y, x); in a 3 by
        // 2 image, (0, 0) goes to (1, 0).
        int[] o = new int[px.Length];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int nx = clockwise ? (h - 1 - y) : y;
                int ny = clockwise ? x : (w - 1 - x);
                o[ny * h + nx] = px[y * w + x];
            }
        return o;
    }
    public static int[] Flip(int[] px, int w, int h, bool horizontal)
    {
        // A horizontal flip mirrors each row; otherwise the rows are mirrored top to bottom.
        int[] o = new int[px.Length];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                o[y * w + x] = horizontal ? px[y * w + (w - 1 - x)] : px[(h - 1 - y) * w + x];
        return o;
    }

    public static int[] Crop(int[] px, int w, int h, Rectangle r)
    {
        // r may extend past the image; the output pixels that fall outside it stay 0, which is
        // transparent.
        int[] o = new int[r.Width * r.Height];
        for (int y = 0; y < r.Height; y++)
        {
            int sy = r.Y + y;
            if (sy < 0 || sy >= h) continue;
            for (int x = 0; x < r.Width; x++)
            {
                int sx = r.X + x;
                if (sx < 0 || sx >= w) continue;
                o[y * r.Width + x] = px[sy * w + sx];
            }
        }
        return o;
    }
}
