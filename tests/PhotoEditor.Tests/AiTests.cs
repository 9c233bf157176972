/*
 * Drives the AI menu commands on a Win instance and pumps messages until the background job
 * changes the document, then checks pixels on the new layer or the resized document. One test
 * calls Upscale.Run directly and one runs Main's self-test through reflection. The last test hides
 * the models folder to exercise the download prompt and its failure path, then puts the folder
 * back.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The AI jobs through onnxruntime and the stand-in models that the build puts beside the exe.
public class AiTests
{
    /// <summary>
    /// Polls up to 1500 times with pumping between checks, then asserts the condition, so a job
    /// that never finishes fails the test instead of hanging.
    /// </summary>
    static void Until(Func<bool> done)
    {
        for (int i = 0; i < 1500 && !done(); i++) Win.Pump(2);
        Assert.True(done());
    }

    static Color Px(int p) { return Color.FromArgb(p); }

    [Fact]
    public void RemoveObjectFillsTheSelectionOnANewLayer()
    {
        using (var w = new Win(Win.Png("obj.png", 64, 48, (x, y) => x >= 24 && x < 36 && y >= 18 && y < 30 ? Color.Red : Color.FromArgb(255, 30, 160, 60))))
        {
            w.Menu("Modifica", "Rimuovi oggetto (riempimento intelligente)");
            // With no selection, the command only asks for one in the status text and starts
            // nothing.
            Assert.StartsWith("Seleziona l'oggetto da togliere", w.Status);
            w.Call("SelChange", w.Doc.PolyMask(new[] { new PointF(22, 16), new PointF(38, 16), new PointF(38, 32), new PointF(22, 32) }), 0, "t");
            w.Menu("Modifica", "Rimuovi oggetto (riempimento intelligente)");
            Until(() => w.Doc.Layers.Count == 2);
            Color c = Px(w.Doc.Comp[24 * 64 + 30]);
            // Pixel (30,24) lies inside the red square, so mostly green with little red means it
            // was filled from the surroundings.
            Assert.True(c.G > 120 && c.R < 90, "filled from around: " + c);
        }
    }

    [Fact]
    public void RemoveBackgroundKeepsTheBrightSubject()
    {
        using (var w = new Win(Win.Png("bg.png", 60, 40, (x, y) => (x - 30) * (x - 30) + (y - 20) * (y - 20) < 100 ? Color.White : Color.FromArgb(255, 20, 20, 30))))
        {
            w.Menu("Immagine", "Rimuovi sfondo con AI");
            Until(() => w.Doc.Layers.Count == 2);
            Assert.True(Px(w.L.Px[20 * 60 + 30]).A > 200);
            // (30,20) is the circle's centre and (2,2) a far corner: the subject stays opaque
            // while the dark background becomes mostly transparent.
            Assert.True(Px(w.L.Px[2 * 60 + 2]).A < 60);
        }
    }

    [Fact]
    public void ReduceNoiseSmoothsOnANewLayer()
    {
        var rnd = new Random(3);
        using (var w = new Win(Win.Png("noise.png", 48, 40, (x, y) => { int v = 128 + rnd.Next(-60, 60); return Color.FromArgb(255, v, v, v); })))
        {
            w.Menu("Immagine", "Riduci rumore con AI (lento)");
            Until(() => w.Doc.Layers.Count == 2);
            // Sum of squared deviations of the red channel from its mean. The grey image has equal
            // channels, so red alone measures the noise.
            Func<int[], double> spread = px => { var r = px.Select(p => (double)((p >> 16) & 255)).ToArray(); double m = r.Average(); return r.Sum(v => (v - m) * (v - m)); };
            Assert.True(spread(w.L.Px) < spread(w.Doc.Layers[0].Px) / 2);
        }
    }

    [Fact]
    public void UpscaleGrowsTheDocumentAsOneStep()
    {
        using (var w = new Win(Win.Png("up.png", 30, 20, (x, y) => x < 15 ? Color.Navy : Color.Gold)))
        {
            w.Menu("Livello", "Nuovo livello");
            w.Menu("Immagine", "Ingrandisci con AI 2×");
            Until(() => w.Doc.W == 60);
            Assert.Equal(40, w.Doc.H);
            // Pixel (50,20) comes from the gold right half. OR-ing in full alpha means only the
            // colour is compared.
            Assert.Equal(Color.Gold.ToArgb(), w.Doc.Layers[0].Px[20 * 60 + 50] | unchecked((int)0xFF000000));
            w.Menu("Modifica", "Annulla");
            // One undo returns the width to 30, so the upscale is a single undo step.
            Assert.Equal(30, w.Doc.W);
            w.Menu("Immagine", "Ingrandisci con AI 4×");
            Until(() => w.Doc.W == 120);
            // The 4x run keeps both layers, including the one added at the start.
            Assert.Equal(2, w.Doc.Layers.Count);
        }
        // A transparent first core beside an opaque pixel: where alpha reaches into the skipped
        // core, its colour is that pixel's and not black.
        int[] px = new int[113 * 4];
        for (int y = 0; y < 4; y++) px[y * 113 + 112] = Color.Gold.ToArgb();
        int[] up = Upscale.Run(px, 113, 4, 2, null, null);
        // Output (223,2) falls in the 2x block of transparent source pixel 111, right next to the
        // gold column 112. It must gain alpha and take gold's RGB.
        Assert.NotEqual(0, up[2 * 226 + 223] >> 24);
        Assert.Equal(Color.Gold.ToArgb() & 0xFFFFFF, up[2 * 226 + 223] & 0xFFFFFF);
    }

    [Fact]
    public void SelfTestLamaWritesTheFilledImage()
    {
        string npe = Path.Combine(Win.Dir, "lama.npe"), outp = Path.Combine(Win.Dir, "lama_out.png");
        using (Document d = FileIO.Open(Win.Png("lama.png", 40, 30, (x, y) => x >= 15 && x < 25 && y >= 10 && y < 20 ? Color.Black : Color.SkyBlue)))
            FileIO.SaveNpe(d, npe);
        typeof(PhotoEditor).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "--selftest-lama", npe, "14", "9", "12", "12", outp } });
        Assert.StartsWith("riempimento in ", File.ReadAllText(outp + ".txt"));
        // (20,15) sits in the black square, so a strong blue channel means the fill drew on the
        // sky blue around it.
        using (var b = new Bitmap(outp)) Assert.True(b.GetPixel(20, 15).B > 150);
    }

    [Fact]
    public void MissingModelsPromptDownloadAndFailCleanly()
    {
        string models = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "models"), aside = models + ".aside";
        // The models folder is moved aside and the finally block moves it back, so other tests
        // keep their files.
        Directory.Move(models, aside);
        try
        {
            using (var w = new Win(Win.Png("miss.png", 20, 20, (x, y) => Color.Gray)))
            {
                string ask = null, error = null;
                bool progress = false;
                Win.OnDialog<Form>(f =>
                {
                    ask = f.Text;
                    // The error handler is registered only once the first dialog appears, so it
                    // catches the next form rather than the prompt itself.
                    Win.OnDialog<Form>(e => error = e.Text);
                }, DialogResult.Yes);
                // The progress form gives the window back just before it closes.
                w.F.EnabledChanged += delegate { progress |= w.F.Enabled && Application.OpenForms.OfType<AiProgressForm>().Any(); };
                w.Menu("Immagine", "Ingrandisci con AI 2×");
                Until(() => error != null);
                // Extra pumping lets the progress form finish closing before the checks run.
                Win.Pump(20);
                Assert.Equal("Nice Photo Editor", ask);
                Assert.True(progress);
                // Width 20 shows the document was left as it was. The following checks confirm the
                // failed download left no partial file and no model file behind.
                Assert.Equal(20, w.Doc.W);
                Assert.Empty(Directory.GetFiles(AiParts.Dir, "*.part"));
                Assert.False(File.Exists(Path.Combine(AiParts.Dir, "realesr_general_x4v3.onnx")));
            }
        }
        finally { Directory.Move(aside, models); }
    }
}
