/*
 * Tests the pixel-level code without the window: PNG encoding read back through Bitmap and
 * PxIO.FromBitmap, SVG rendering through Vec, and the Img routines for resizing, colour maps,
 * blur, mask refinement and decontamination. Pixels are ARGB ints indexed y * w + x. Inputs come
 * from Gradient or from arrays filled by hand.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

public class ImagingTests
{
    /// <summary>
    /// Red rises from 0 to 255 across the width and green down the height; in a 16-wide image, x =
    /// 15 gives 15 * 255 / 15 = 255. Width and height must be at least 2, or the division is by
    /// zero.
    /// </summary>
    static int[] Gradient(int w, int h)
    {
        var px = new int[w * h];
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            px[y * w + x] = Color.FromArgb(255, x * 255 / (w - 1), y * 255 / (h - 1), 90).ToArgb();
        return px;
    }

    static int[] Decode(byte[] png, out int w, out int h)
    {
        using (var ms = new MemoryStream(png)) using (var b = new Bitmap(ms)) return PxIO.FromBitmap(b, out w, out h);
    }

    [Fact]
    public void PngPlainAndPaletteReadBack()
    {
        int[] px = Gradient(16, 8);
        // The first four columns become 0, fully transparent, so the palette encoder must keep a
        // transparent entry; back[3] is pixel (3,0).
        for (int y = 0; y < 8; y++) for (int x = 0; x < 4; x++) px[y * 16 + x] = 0;
        int w, h;
        // Encoding without a palette must give back exactly the same ints.
        Assert.Equal(px, Decode(PngEnc.Encode(px, 16, 8, false), out w, out h));
        Assert.Equal(16, w); Assert.Equal(8, h);
        foreach (bool dither in new[] { false, true })
        {
            // The palette is limited to 8 colours, with and without dithering. The bottom-right
            // pixel (15,7) started with red and green at 255, and no more than 8 distinct values
            // may come back.
            int[] back = Decode(PngEnc.Encode(px, 16, 8, true, 8, dither), out w, out h);
            Assert.Equal(0, Color.FromArgb(back[3]).A);
            Color a = Color.FromArgb(back[8 * 16 - 1]);
            Assert.True(a.R > 150 && a.G > 150, "bottom-right stays light: " + a);
            Assert.True(new System.Collections.Generic.HashSet<int>(back).Count <= 8);
        }
    }

    [Fact]
    public void SvgRendersShapesAtTheirPlaces()
    {
        string f = Path.Combine(Path.GetTempPath(), "pe_test.svg");
        File.WriteAllText(f, "<svg xmlns='http://www.w3.org/2000/svg' width='40' height='20'>" +
            "<rect x='0' y='0' width='20' height='20' fill='#ff0000'/><circle cx='30' cy='10' r='8' fill='blue'/></svg>");
        Assert.Equal(new Size(40, 20), Vec.NaturalSize(f));
        using (Bitmap b = Vec.Render(f, 40))
        {
            Assert.Equal(40, b.Width);
            // The red rect covers x 0 to 19 and the blue circle is centred at (30,10). Pixel
            // (39,0) is sqrt(9² + 10²) ≈ 13.5 from that centre, outside the radius 8, so it stays
            // transparent.
            Assert.Equal(Color.FromArgb(255, 255, 0, 0), b.GetPixel(5, 10));
            Assert.Equal(Color.FromArgb(255, 0, 0, 255), b.GetPixel(30, 10));
            Assert.Equal(0, b.GetPixel(39, 0).A);
        }
        using (Bitmap b = Vec.RenderPage(f, 0, 40)) Assert.Equal(Color.FromArgb(255, 255, 0, 0), b.GetPixel(5, 10));
        // Drawn four times larger than the viewBox: user-space percentages of the gradient, the
        // stroke width and the text position still follow the viewBox.
        File.WriteAllText(f, "<svg xmlns='http://www.w3.org/2000/svg' width='100' height='100' viewBox='0 0 100 100'><defs>" +
            "<linearGradient id='g' gradientUnits='userSpaceOnUse' x2='100%'><stop offset='0' stop-color='red'/><stop offset='1' stop-color='blue'/></linearGradient></defs>" +
            "<rect width='100' height='100' fill='url(#g)'/><line x1='0' y1='50' x2='100' y2='50' stroke='lime' stroke-width='10%'/>" +
            "<text x='50%' y='95' font-size='30' fill='black'>M</text></svg>");
        // Rendering 400 px wide from a 100-unit viewBox is a scale of 4. Pixel x = 200 is user x =
        // 50, halfway along a gradient whose x2 is 100% of the viewBox width, so red and blue mix
        // there.
        using (Bitmap b = Vec.Render(f, 400))
        {
            Color mid = b.GetPixel(200, 80);
            Assert.True(mid.R > 90 && mid.B > 90, "purple halfway: " + mid);
            // A 10% stroke width on a 100x100 viewBox is 10 units, or 40 px, centred on y = 200.
            // It covers about 180 to 220, so 200 is lime and 170 is not.
            Assert.Equal(Color.Lime.ToArgb(), b.GetPixel(200, 200).ToArgb());
            Assert.NotEqual(Color.Lime.ToArgb(), b.GetPixel(200, 170).ToArgb());
            bool text = false;
            // The text is placed at x 50% (200 px) with its baseline at 95 (380 px), so the loop
            // looks for a dark pixel above the baseline, to the right of x = 200.
            for (int y = 290; y < 380; y++) for (int x = 200; x < 300; x++) text |= b.GetPixel(x, y).GetBrightness() < 0.1;
            Assert.True(text);
        }
    }

    [Fact]
    public void ImgMenuOperations()
    {
        int[] px = Gradient(8, 4);
        // Doubling 8x4 gives 16 * 8 = 128 pixels.
        int[] big = Img.Resize(px, 8, 4, 16, 8, true);
        Assert.Equal(128, big.Length);
        // Inverting maps each channel c to 255 - c, so 10, 20, 30 become 245, 235, 225 and alpha
        // stays 255.
        Color c = Color.FromArgb(Img.Invert(Color.FromArgb(255, 10, 20, 30).ToArgb()));
        Assert.Equal(Color.FromArgb(255, 245, 235, 225), c);
        Color g = Color.FromArgb(Img.Gray(Color.FromArgb(255, 200, 50, 50).ToArgb()));
        Assert.True(g.R == g.G && g.G == g.B);
        Color s = Color.FromArgb(Img.Sepia(Color.FromArgb(255, 100, 100, 100).ToArgb()));
        Assert.True(s.R > s.G && s.G > s.B);

        // A single opaque white pixel sits at index 40, the centre (4,4) of a 9x9 image. A blur of
        // radius 2 must give its neighbour at index 41 some alpha and take some away from the
        // centre.
        int[] spot = new int[9 * 9]; spot[40] = unchecked((int)0xFFFFFFFF);
        int[] blurred = new int[81];
        Img.Blur(spot, blurred, 9, 9, new Rectangle(0, 0, 9, 9), null, 2);
        Assert.True(((blurred[41] >> 24) & 255) > 0 && ((blurred[40] >> 24) & 255) < 255);
    }

    [Fact]
    public void RefineMaskGrowsAndDecontaminateRecolours()
    {
        int W = 40, H = 40;
        byte[] m = new byte[W * H];
        for (int y = 5; y < 35; y++) for (int x = 5; x < 35; x++) m[y * W + x] = 255;
        // With every amount at zero, the same array instance comes back.
        Assert.Same(m, Img.RefineMask(m, W, H, 0, 0, 0, 0));
        // The square covers 5 to 34. Growing by 3 must reach column 3 on row 20, shrinking by 3
        // must clear column 6, and the centre must stay at 255.
        byte[] grown = Img.RefineMask(m, W, H, 3, 0, 0, 0);
        byte[] shrunk = Img.RefineMask(m, W, H, -3, 0, 0, 0);
        Assert.True(grown[20 * W + 3] > 128);
        Assert.True(shrunk[20 * W + 6] < 128);
        Assert.Equal(255, shrunk[20 * W + 20]);

        int[] px = new int[W * H];
        // Pixels inside the mask are opaque red, and pixels outside are white at alpha 0x80.
        for (int i = 0; i < px.Length; i++) px[i] = m[i] == 255 ? unchecked((int)0xFFFF0000) : unchecked((int)0x80FFFFFF);
        int[] d = Img.Decontaminate(px, m, W, H, 4);
        // Pixel (4,20), one step outside the square and within radius 4, keeps its alpha of 0x80
        // but must take on the red of the object.
        Color edge = Color.FromArgb(d[20 * W + 4]);
        Assert.Equal(0x80, edge.A);
        Assert.True(edge.R > 200 && edge.G < 60, "halo takes the object's colour: " + edge);
    }
}
