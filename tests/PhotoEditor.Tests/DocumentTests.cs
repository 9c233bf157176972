/*
 * Checks Document, FileIO, Psd and Exporter without any window. The tests build small layered
 * documents in memory, compose them, write and read them in each supported format, and compare
 * pixels with a per-channel tolerance. Doc composes once after adding layers, so tests that change
 * a layer afterwards call Compose again themselves. Files go to a shared temp folder, which each
 * test creates first.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

public class DocumentTests
{
    static readonly string Dir = Path.Combine(Path.GetTempPath(), "pe_doc_tests");
    /// <summary>
    /// Packs the channels into the same signed ARGB int that Comp and Px hold.
    /// </summary>
    static int Argb(int a, int r, int g, int b) { return Color.FromArgb(a, r, g, b).ToArgb(); }
    static void Near(Color want, int got, int tol = 3)
    {
        Color c = Color.FromArgb(got);
        // Each of the four channels must be within tol; on failure, the message shows both
        // colours.
        Assert.True(Math.Abs(c.A - want.A) <= tol && Math.Abs(c.R - want.R) <= tol && Math.Abs(c.G - want.G) <= tol && Math.Abs(c.B - want.B) <= tol,
            "expected " + want + " got " + c);
    }

    static Document Doc(int w, int h, params Layer[] layers)
    {
        var d = new Document(w, h);
        d.Layers.AddRange(layers);
        d.Compose();
        return d;
    }

    static Layer Fill(string name, int w, int h, int c)
    {
        var L = new Layer(name, w, h);
        // Fills every pixel with one packed colour; a value of 0 gives a fully transparent layer.
        for (int i = 0; i < L.Px.Length; i++) L.Px[i] = c;
        return L;
    }

    [Fact]
    public void OpensRasterFormatsAndJpegOrientation()
    {
        Directory.CreateDirectory(Dir);
        using (var b = new Bitmap(6, 4))
        {
            using (var g = Graphics.FromImage(b)) g.Clear(Color.Blue);
            // A red 2x2 block in the top-left corner of a blue 6x4 image.
            for (int y = 0; y < 2; y++) for (int x = 0; x < 2; x++) b.SetPixel(x, y, Color.Red);
            foreach (var f in new[] { ImageFormat.Png, ImageFormat.Bmp, ImageFormat.Gif, ImageFormat.Tiff })
            {
                string p = Path.Combine(Dir, "o." + f.ToString().ToLower());
                b.Save(p, f);
                using (Document d = FileIO.Open(p))
                {
                    Assert.Equal(6, d.W); Assert.Equal(4, d.H);
                    // Comp[0] is (0,0) in the red block and Comp[5] is (5,0) on blue. Tolerance 8
                    // allows for GIF palette error.
                    Near(Color.Red, d.Comp[0], 8); Near(Color.Blue, d.Comp[5], 8);
                }
            }
            var ms = new MemoryStream(); b.Save(ms, ImageFormat.Jpeg);
            byte[] jpg = ms.ToArray();
            // An APP1 Exif segment saying orientation 6 (turn 90 degrees clockwise).
            byte[] tiff = { 0x49, 0x49, 42, 0, 8, 0, 0, 0, 1, 0, 0x12, 0x01, 3, 0, 1, 0, 0, 0, 6, 0, 0, 0, 0, 0, 0, 0 };
            // The segment length counts its two length bytes, the six-byte header and the block.
            // It fits in the low byte because the high byte is 0.
            byte[] app1 = new byte[] { 0xFF, 0xE1, 0, (byte)(2 + 6 + tiff.Length) }.Concat(new byte[] { 0x45, 0x78, 0x69, 0x66, 0, 0 }).Concat(tiff).ToArray();
            string jp = Path.Combine(Dir, "o.jpg");
            // The segment goes right after the first two bytes, the JPEG start-of-image marker,
            // ahead of the encoder's own segments.
            File.WriteAllBytes(jp, jpg.Take(2).Concat(app1).Concat(jpg.Skip(2)).ToArray());
            using (Document d = FileIO.Open(jp))
            {
                Assert.Equal(4, d.W); Assert.Equal(6, d.H);
                // Turned clockwise, the 6x4 image becomes 4x6 and pixel (x,y) moves to (3-y,x).
                // The red block lands at x 2..3, y 0..1, so (3,0) is red, while (0,5) comes from
                // blue pixel (5,3). Tolerance 60 covers JPEG loss.
                Near(Color.Red, d.Comp[3], 60); Near(Color.Blue, d.Comp[5 * 4], 60);
            }
        }
    }

    [Fact]
    public void OpensSvgSvgzAndWebp()
    {
        Directory.CreateDirectory(Dir);
        string svg = "<svg xmlns='http://www.w3.org/2000/svg' width='200' height='100'><rect width='100' height='100' fill='#00ff00'/></svg>";
        string p = Path.Combine(Dir, "v.svg"), pz = Path.Combine(Dir, "v.svgz");
        File.WriteAllText(p, svg);
        using (var gz = new GZipStream(File.Create(pz), CompressionMode.Compress)) { var bytes = System.Text.Encoding.UTF8.GetBytes(svg); gz.Write(bytes, 0, bytes.Length); }
        foreach (string f in new[] { p, pz })
            using (Document d = FileIO.Open(f))
            {
                // The rendered size may be scaled, so only the 2:1 ratio is checked.
                Assert.Equal(d.W, d.H * 2);
                Near(Color.Lime, d.Comp[d.H / 2 * d.W + d.W / 4]);
                // The left half is the lime square; the right half, where nothing is drawn, stays
                // transparent.
                Assert.Equal(0, Color.FromArgb(d.Comp[d.H / 2 * d.W + d.W * 3 / 4]).A);
            }

        using (Document src = Doc(5, 3, Fill("a", 5, 3, Argb(255, 10, 200, 30))))
        {
            // A half-transparent pixel checks that lossless WebP keeps alpha exactly, since Comp
            // must match bit for bit.
            src.Layers[0].Px[0] = Argb(128, 255, 0, 0);
            int w, h;
            string wp = Path.Combine(Dir, "l.webp");
            File.WriteAllBytes(wp, Exporter.Encode(src, new ExportOpts { Format = 2, Lossless = true }, out w, out h));
            using (Document d = FileIO.Open(wp)) Assert.Equal(src.Comp, d.Comp);
        }
    }

    [Fact]
    public void NpeKeepsMasksEffectsAndLinkedLayer()
    {
        Directory.CreateDirectory(Dir);
        string linked = Path.Combine(Dir, "linked.png");
        File.WriteAllBytes(linked, PngEnc.Encode(Enumerable.Repeat(Argb(255, 0, 0, 255), 16).ToArray(), 4, 4, false));
        var top = Fill("Sopra", 20, 10, 0);
        for (int y = 2; y < 8; y++) for (int x = 2; x < 8; x++) top.Px[y * 20 + x] = Argb(255, 250, 200, 0);
        // Columns 0..4 are fully shown and the rest are at 90.
        top.Mask = Enumerable.Range(0, 200).Select(i => (byte)(i % 20 < 5 ? 255 : 90)).ToArray();
        top.Drop = new ShadowFx { On = true, Col = Color.Navy, Blend = 1, Opacity = 70, Angle = 135, Dist = 3, Spread = 20, Size = 4 };
        top.Inner = new ShadowFx { On = true, Col = Color.Black, Opacity = 50, Size = 2 };
        top.LockAlpha = true;
        var link = Fill("Collegato", 20, 10, 0);
        link.Linked = new LinkedSrc { Path = linked, X = 15, Y = 5, Scale = 0.5, Rot = 30 };
        string p = Path.Combine(Dir, "t.npe");
        using (Document d = Doc(20, 10, Fill("Sfondo", 20, 10, Argb(255, 240, 240, 240)), top, link))
        {
            d.Paths.Add(new PathItem { Name = "T", Closed = true, Nodes = { new PNode(new PointF(1, 2)), new PNode(new PointF(5, 6)) } });
            FileIO.SaveNpe(d, p);
            using (Document r = FileIO.Open(p))
            {
                Assert.Equal(3, r.Layers.Count);
                Layer t = r.Layers[1];
                Assert.Equal(top.Mask, t.Mask);
                Assert.True(t.MaskOn && t.LockAlpha && t.HasFx);
                Assert.Equal(new[] { 1, 70, 135, 3, 20, 4 }, new[] { t.Drop.Blend, t.Drop.Opacity, t.Drop.Angle, t.Drop.Dist, t.Drop.Spread, t.Drop.Size });
                Assert.Equal(Color.Navy.ToArgb(), t.Drop.Col.ToArgb());
                Assert.Equal(linked, r.Layers[2].Linked.Path);
                Assert.Equal(0.5, r.Layers[2].Linked.Scale);
                // Open records the path it read from.
                Assert.Equal(p, r.Path);
                Assert.Equal("T", r.Paths[0].Name);
                // Identical composites show that the linked layer and the effects render the same
                // after reopening.
                Assert.Equal(d.Comp, r.Comp);
            }
        }
    }

    [Fact]
    public void PsdKeepsNamesOpacityBlendVisibilityAndMasks()
    {
        Directory.CreateDirectory(Dir);
        var a = Fill("Fondo è", 8, 6, Argb(255, 30, 60, 90));
        var b = Fill("Schermo", 8, 6, Argb(200, 200, 10, 10));
        b.Opacity = 40; b.Blend = 2; b.Visible = false;
        // Mask bytes run 0, 5, ... 235 with the mask turned off, so both the data and the flag
        // must survive.
        b.Mask = Enumerable.Range(0, 48).Select(i => (byte)(i * 5)).ToArray(); b.MaskOn = false;
        string p = Path.Combine(Dir, "t.psd");
        using (Document d = Doc(8, 6, a, b))
        {
            Psd.Write(d, p);
            Document r = Psd.Read(p);
            // The accented name checks that non-ASCII layer names survive the round trip.
            Assert.Equal(new[] { "Fondo è", "Schermo" }, r.Layers.Select(L => L.Name).ToArray());
            Layer rb = r.Layers[1];
            Assert.Equal(new object[] { 40, 2, false, false }, new object[] { rb.Opacity, rb.Blend, rb.Visible, rb.MaskOn });
            Assert.Equal(b.Mask, rb.Mask);
            // Equal Px means the alpha of 200 and the colour come back exactly.
            Assert.Equal(b.Px, rb.Px);
            // A layer saved without a mask reads back with none.
            Assert.Null(r.Layers[0].Mask);
        }
    }

    [Fact]
    public void ComposesOpacityBlendModesAndMask()
    {
        int bottom = Argb(255, 100, 150, 200), top = Argb(255, 200, 100, 50);
        // Expected results of top over bottom for each blend mode index. Mode 1 is bottom*top/255
        // per channel (100*200/255≈78), and mode 2 is 255-(255-bottom)*(255-top)/255
        // (255-155*55/255≈222).
        var want = new[] {
            Color.FromArgb(200, 100, 50), Color.FromArgb(78, 58, 39), Color.FromArgb(222, 192, 211), Color.FromArgb(156, 128, 167),
            Color.FromArgb(100, 100, 50), Color.FromArgb(200, 150, 200), Color.FromArgb(100, 50, 150), Color.FromArgb(134, 136, 173) };
        // Adding a blend mode without an expected colour here makes this check fail.
        Assert.Equal(want.Length, BlendModes.Names.Length);
        for (int m = 0; m < want.Length; m++)
        {
            var t = Fill("t", 1, 1, top); t.Blend = m;
            using (Document d = Doc(1, 1, Fill("b", 1, 1, bottom), t)) Near(want[m], d.Comp[0]);
        }
        var half = Fill("t", 2, 1, top); half.Opacity = 50; half.Mask = new byte[] { 255, 0 };
        using (Document d = Doc(2, 1, Fill("b", 2, 1, bottom), half))
        {
            // 50% opacity with mask 255 gives the average: (100+200)/2=150, (150+100)/2=125,
            // (200+50)/2=125. Mask 0 leaves the bottom colour exactly.
            Near(Color.FromArgb(150, 125, 125), d.Comp[0]);
            Assert.Equal(bottom, d.Comp[1]);
            // Compose with a rectangle recomposes only that area, here the pixel the mask had
            // hidden.
            half.MaskOn = false; d.Compose(new Rectangle(1, 0, 1, 1));
            Near(Color.FromArgb(150, 125, 125), d.Comp[1]);
            // CompBmp must hold the same values as Comp after a partial compose.
            Assert.Equal(new[] { d.Comp[0], d.Comp[1] }, new[] { d.CompBmp.GetPixel(0, 0).ToArgb(), d.CompBmp.GetPixel(1, 0).ToArgb() });
            using (Bitmap flat = d.Flatten(false)) Assert.Equal(d.Comp[1], flat.GetPixel(1, 0).ToArgb());
        }
        var glass = Fill("g", 1, 1, Argb(0, 0, 0, 0));
        // Flatten(true) puts a fully transparent pixel on white, while Flatten(false) keeps the
        // composite as it is.
        using (Document d = Doc(1, 1, glass)) using (Bitmap flat = d.Flatten(true)) Assert.Equal(Color.White.ToArgb(), flat.GetPixel(0, 0).ToArgb());
    }

    [Fact]
    public void ComposesDropAndInnerShadow()
    {
        int W = 40, H = 40;
        var sq = Fill("q", W, H, 0);
        for (int y = 10; y < 30; y++) for (int x = 10; x < 30; x++) sq.Px[y * W + x] = Argb(255, 255, 255, 255);
        // Angle 90 with distance 6 moves the shadow straight down, and size 2 softens its edge.
        sq.Drop = new ShadowFx { On = true, Col = Color.Black, Blend = 0, Opacity = 100, Angle = 90, Dist = 6, Spread = 0, Size = 2 };
        using (Document d = Doc(W, H, Fill("b", W, H, Argb(255, 255, 255, 255)), sq))
        {
            // Light from above: the shadow falls below the square, none above it.
            Assert.True(Color.FromArgb(d.Comp[33 * W + 20]).R < 100);
            // Row 33 lies 4 below the square's last row 29, inside the 6-pixel offset; row 7 is 3
            // above the top, where nothing falls.
            Assert.Equal(255, Color.FromArgb(d.Comp[7 * W + 20]).R);
            d.FxDefer = true; d.Compose();
            // With FxDefer set, Compose leaves effects out, so the shadow pixel is white again
            // until the flag is cleared.
            Assert.Equal(255, Color.FromArgb(d.Comp[33 * W + 20]).R);
            d.FxDefer = false;
            sq.Drop = null;
            sq.Inner = new ShadowFx { On = true, Col = Color.Black, Blend = 1, Opacity = 100, Angle = 90, Dist = 4, Spread = 0, Size = 2 };
            d.Compose();
            // Inside, near the lit top edge, the inner shadow darkens; the bottom edge stays white.
            Assert.True(Color.FromArgb(d.Comp[11 * W + 20]).R < 100);
            Assert.Equal(255, Color.FromArgb(d.Comp[28 * W + 20]).R);
            // Row 5 is outside the square, where the inner shadow does not draw.
            Assert.Equal(255, Color.FromArgb(d.Comp[5 * W + 20]).R);
        }
    }

    [Fact]
    public void ExportsPngJpegWebpAndMaxWidth()
    {
        var L = Fill("a", 64, 32, 0);
        // Columns 0..7 are transparent; the rest vary in red by x and green by y, so a 16-colour
        // palette must merge many colours.
        for (int y = 0; y < 32; y++) for (int x = 0; x < 64; x++) L.Px[y * 64 + x] = x < 8 ? 0 : Argb(255, x * 4, y * 8, 128);
        using (Document d = Doc(64, 32, L))
        {
            int w, h;
            foreach (bool dither in new[] { false, true })
                using (var b = new Bitmap(new MemoryStream(Exporter.Encode(d, new ExportOpts { Palette = 16, Dither = dither }, out w, out h))))
                {
                    int[] px = PxIO.FromBitmap(b, out w, out h);
                    // With and without dithering, the output holds at most 16 distinct values and
                    // the transparent corner keeps alpha 0.
                    Assert.True(px.Distinct().Count() <= 16);
                    Assert.Equal(0, Color.FromArgb(px[0]).A);
                }
            byte[] hi = Exporter.Encode(d, new ExportOpts { Format = 1, Quality = 95, Back = Color.Red }, out w, out h);
            byte[] lo = Exporter.Encode(d, new ExportOpts { Format = 1, Quality = 20, Back = Color.Red }, out w, out h);
            Assert.True(lo.Length < hi.Length);
            // (2,16) lies in the transparent strip, which the JPEG output fills with Back.
            using (var b = new Bitmap(new MemoryStream(hi))) Near(Color.Red, b.GetPixel(2, 16).ToArgb(), 12);
            byte[] lossy = Exporter.Encode(d, new ExportOpts { Format = 2, Quality = 30 }, out w, out h);
            byte[] lossless = Exporter.Encode(d, new ExportOpts { Format = 2, Lossless = true }, out w, out h);
            // Bytes 8..11 of a RIFF file name its form type, WEBP for both encodings.
            Assert.Equal("WEBP", System.Text.Encoding.ASCII.GetString(lossy, 8, 4));
            Assert.NotEqual(lossy.Length, lossless.Length);
            Exporter.Encode(d, new ExportOpts { MaxWidth = 16 }, out w, out h);
            // Width 64 capped at 16 scales height 32 by the same factor, to 8.
            Assert.Equal(new[] { 16, 8 }, new[] { w, h });
        }
    }
}
