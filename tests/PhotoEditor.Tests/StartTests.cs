/*
 * Runs the program's command-line modes through its private static Main and checks the files they
 * write, plus one test that opens the window with a file argument. Every file goes under one
 * folder in the temp directory. Each self-test mode writes a text report whose Italian lines are
 * matched exactly, by count or by pattern.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class StartTests
{
    static readonly string Dir = Path.Combine(Path.GetTempPath(), "pe_start_tests");

    /// <summary>
    /// Main is non-public, so it is invoked by reflection. The args array is wrapped in an object[]
    /// so it arrives as the single string[] parameter.
    /// </summary>
    static void Main(params string[] args)
    {
        Directory.CreateDirectory(Dir);
        typeof(PhotoEditor).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
    }

    /// <summary>
    /// Writes a solid w x h PNG of colour c into Dir and returns its path.
    /// </summary>
    static string Png(string name, int w, int h, Color c)
    {
        Directory.CreateDirectory(Dir);
        string p = Path.Combine(Dir, name);
        File.WriteAllBytes(p, PngEnc.Encode(Enumerable.Repeat(c.ToArgb(), w * h).ToArray(), w, h, false));
        return p;
    }

    [Fact]
    public void VectorTestRendersOrWritesError()
    {
        string svg = Path.Combine(Dir, "v.svg"), png = Path.Combine(Dir, "v.png"), bad = Path.Combine(Dir, "bad.png");
        Directory.CreateDirectory(Dir);
        File.WriteAllText(svg, "<svg xmlns='http://www.w3.org/2000/svg' width='30' height='20'><rect width='30' height='20' fill='red'/></svg>");
        // The 30x20 SVG comes out 1500 px wide, a scale of 50, so pixel (700,500) falls inside the
        // red rect.
        Main("--vectortest", svg, png);
        using (var b = new Bitmap(png)) { Assert.Equal(1500, b.Width); Assert.Equal(Color.FromArgb(255, 255, 0, 0), b.GetPixel(700, 500)); }
        // A missing input file makes the mode write a file named after the output path plus ".err"
        // instead of an image.
        Main("--vectortest", Path.Combine(Dir, "missing.png"), bad);
        Assert.True(File.Exists(bad + ".err"));
    }

    [Fact]
    public void SelfTestReportsRoundTripsAndExports()
    {
        string d = Path.Combine(Dir, "st");
        Main("--selftest", d);
        string rep = File.ReadAllText(Path.Combine(d, "selftest.txt"));
        Assert.DoesNotContain("ERRORE", rep);
        Assert.Contains("livelli 3 (attesi 3)", rep);
        // The report must have exactly three lines with zero differing pixels, two lines where an
        // item is present and equal, and seven export lines.
        Assert.Equal(3, rep.Split('\n').Count(l => l.Contains("pixel diversi 0")));
        Assert.Equal(2, rep.Split('\n').Count(l => l.Contains("presente True uguale True")));
        Assert.Equal(7, rep.Split('\n').Count(l => l.StartsWith("Esporta ")));
        Assert.Contains("Apri WebP: 400x300", rep);
    }

    [Fact]
    public void SelfTestFxKeepsShadowsThroughNpe()
    {
        string d = Path.Combine(Dir, "fx");
        Main("--selftest-fx", d);
        Assert.Equal("NPE effetti: cerchio drop True, quadrato inner True, colore FF003CC8 blend 2\ncomposizione uguale dopo salvataggio: True\n",
            File.ReadAllText(Path.Combine(d, "fx.txt")).Replace("\r", ""));
        using (var b = new Bitmap(Path.Combine(d, "fx.png"))) Assert.True(b.GetPixel(150, 200).R < 150);
    }

    [Fact]
    public void SelfTestLinkReopensLinkedLayer()
    {
        string d = Path.Combine(Dir, "link");
        Main("--selftest-link", d);
        Assert.StartsWith("NPE: collegamento True scala 0.8 rot 20 percorso ok True", File.ReadAllText(Path.Combine(d, "link.txt")));
    }

    [Fact]
    public void SelfTestQReadsSourceQuality()
    {
        Directory.CreateDirectory(Dir);
        string jpg = Path.Combine(Dir, "q.jpg"), webp = Path.Combine(Dir, "q.webp"), outp = Path.Combine(Dir, "q.txt");
        // The document is disposed once the JPEG at quality 60 and the lossless WebP are encoded.
        using (var doc = FileIO.Open(Png("q.png", 64, 64, Color.Teal)))
        {
            int w, h;
            File.WriteAllBytes(jpg, Exporter.Encode(doc, new ExportOpts { Format = 1, Quality = 60 }, out w, out h));
            File.WriteAllBytes(webp, Exporter.Encode(doc, new ExportOpts { Format = 2, Lossless = true }, out w, out h));
        }
        Main("--selftest-q", outp, jpg, webp);
        string[] lines = File.ReadAllLines(outp);
        // The estimated quality is the last word of the first line. It only has to fall between 55
        // and 75, because it is read back from the JPEG file rather than passed in.
        int q = int.Parse(lines[0].Split(' ').Last());
        Assert.InRange(q, 55, 75);
        Assert.EndsWith("(senza perdita)", lines[1]);
    }

    [Fact]
    public void SelfTestRefineReportsAreasAndDecontamination()
    {
        string outp = Path.Combine(Dir, "refine.txt");
        Main("--selftest-refine", outp);
        string[] l = File.ReadAllLines(outp);
        // area takes the number that follows "area" or "area base", which is regex group 2.
        Func<int, long> area = i => long.Parse(System.Text.RegularExpressions.Regex.Match(l[i], @"area (base )?(\d+)").Groups[2].Value);
        Assert.True(area(1) > area(0) && area(2) < area(0));
        Assert.Matches(@"dopo R=25\d G=\d ", l[6]);
    }

    [Fact]
    public void WindowOpensTheFileGivenAsArgument()
    {
        string png = Png("w.png", 40, 30, Color.Orange);
        using (var f = new PhotoEditor(new[] { png }))
        {
            f.Show();
            // The file loads after Show, so this loop pumps messages up to 200 times, 10 ms apart,
            // until CurrentDoc is set.
            for (int i = 0; i < 200 && f.CurrentDoc == null; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
            Assert.Equal(new Size(40, 30), new Size(f.CurrentDoc.W, f.CurrentDoc.H));
            Assert.Equal(Color.Orange.ToArgb(), f.CurrentDoc.Comp[0]);
            Assert.Equal(png, f.CurrentDoc.SourcePath);
            // Dirty is cleared before Close, so the window closes with the document marked
            // unmodified.
            f.CurrentDoc.Dirty = false;
            f.Close();
        }
    }
}
