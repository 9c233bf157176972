/*
 * Runs the window through Win and its menu commands to check opening, saving, linked layers,
 * export, editing, transforms and selections end to end. Each test registers dialog answers with
 * Win.OnDialog before the command that shows them. It then picks the menu item or calls a window
 * method by name, and reads the document or named fields back. Images are first written to disk
 * with Win.Png, so every test starts from a known file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class FileEditSelectTests
{
    static readonly Color Sky = Color.FromArgb(255, 40, 120, 220);

    [Fact]
    public void NewOpenAndDropDocuments()
    {
        using (var w = new Win())
        {
            w.Menu("Selezione", "Seleziona tutto");
            // Commands that need a document do nothing while none is open.
            Assert.Null(w.Doc);
            Win.OnDialog<NewDocDialog>(d => { Win.Ctl<ComboBox>(d, 0).SelectedIndex = 7; Win.Ctl<ComboBox>(d, 1).SelectedIndex = 1; });
            w.Menu("File", "Nuovo...");
            Assert.Equal(new Size(512, 512), new Size(w.Doc.W, w.Doc.H));
            // The combo choices made in the dialog produce a 512x512 document whose first pixel is
            // 0, fully transparent.
            Assert.Equal(0, w.Doc.Comp[0]);

            string png = Win.Png("open.png", 30, 20, (x, y) => Sky);
            // Every format is written from the same 30x20 sky-blue image by that format's own
            // route, then opened through the window.
            foreach (string ext in new[] { "bmp", "gif", "tif", "jpg", "webp", "npe", "psd" })
            {
                string f = Path.Combine(Win.Dir, "open." + ext);
                using (Document d = FileIO.Open(png))
                {
                    if (ext == "npe") FileIO.SaveNpe(d, f); else if (ext == "psd") Psd.Write(d, f);
                    else if (ext == "webp") { int ww, hh; File.WriteAllBytes(f, Exporter.Encode(d, new ExportOpts { Format = 2, Lossless = true }, out ww, out hh)); }
                    else using (Bitmap b = d.Flatten(false)) b.Save(f, ext == "bmp" ? System.Drawing.Imaging.ImageFormat.Bmp : ext == "gif" ? System.Drawing.Imaging.ImageFormat.Gif : ext == "tif" ? System.Drawing.Imaging.ImageFormat.Tiff : System.Drawing.Imaging.ImageFormat.Jpeg);
                }
                w.Call("OpenFile", f);
                Assert.Equal(new Size(30, 20), new Size(w.Doc.W, w.Doc.H));
                Color c = Color.FromArgb(w.Doc.Comp[0]);
                // A loose 40 per channel covers lossy JPEG and the GIF palette.
                Assert.True(Math.Abs(c.B - Sky.B) < 40 && Math.Abs(c.R - Sky.R) < 40, ext + " " + c);
            }

            string svg = Path.Combine(Win.Dir, "open.svg");
            File.WriteAllText(svg, "<svg xmlns='http://www.w3.org/2000/svg' width='40' height='30'><rect width='40' height='30' fill='red'/></svg>");
            Win.OnDialog<Form>(f => f.Controls.OfType<Button>().First(b => b.Text == "Apri").PerformClick());
            w.Call("OpenFile", svg);
            // The dialog's Apri button accepts its offer. The 40x30 drawing then opens at
            // 1500x1125, the same 4:3 shape scaled by 37.5.
            Assert.Equal(new Size(1500, 1125), new Size(w.Doc.W, w.Doc.H));

            // AI and PDF need Windows' PDF API: the program says so and keeps the document.
            string pdf = Path.Combine(Win.Dir, "open.pdf");
            File.WriteAllText(pdf, "%PDF-1.4");
            string said = null;
            // said gathers the texts of whatever form comes up, proving that a message was shown.
            Win.OnDialog<Form>(f => said = string.Join(" ", f.Controls.Cast<Control>().Select(c => c.Text)) + f.Text);
            w.Call("OpenFile", pdf);
            Assert.NotNull(said);
            // Width 1500 is still the SVG document, so the failed open left it in place.
            Assert.Equal(1500, w.Doc.W);

            var drop = new DataObject(DataFormats.FileDrop, new[] { png });
            // The drop is delivered straight to OnDragDrop with a null sender, and the dropped
            // file is opened like any other.
            w.Call("OnDragDrop", null, new DragEventArgs(drop, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
            Assert.Equal(30, w.Doc.W);
        }
    }

    [Fact]
    public void LinkedLayerFollowsItsFileAndEditsInItsOwnWindow()
    {
        string src = Win.Png("linked.png", 20, 20, (x, y) => Color.Red);
        using (var w = new Win(Win.Png("base.png", 40, 40, (x, y) => Color.White)))
        {
            w.Call("AddLinked", src);
            Assert.Equal(2, w.Doc.Layers.Count);
            // The linked red image covers pixel (20,20) of the white base.
            Assert.Equal(Color.Red.ToArgb(), w.Doc.Comp[20 * 40 + 20]);
            Win.Png("linked.png", 20, 20, (x, y) => Color.Lime);
            // The write time is moved a minute ahead so the file counts as newer. The loop then
            // waits up to 80 pump rounds for lime to show.
            File.SetLastWriteTimeUtc(src, DateTime.UtcNow.AddMinutes(1));
            for (int i = 0; i < 80 && w.Doc.Comp[20 * 40 + 20] != Color.Lime.ToArgb(); i++) Win.Pump(10);
            Assert.Equal(Color.Lime.ToArgb(), w.Doc.Comp[20 * 40 + 20]);
        }
        using (var w = new Win("--edit-linked", src))
        {
            // Started with --edit-linked, the window opens the linked file itself and keeps its
            // path in LinkPath.
            Assert.Equal(src, w.Doc.LinkPath);
            w.Call("FillSel", Color.Blue);
            w.Menu("File", "Salva");
            // Saving writes straight back to the PNG, so reopening it shows the blue fill.
            using (Document d = FileIO.Open(src)) Assert.Equal(Color.Blue.ToArgb(), d.Comp[0]);
        }
    }

    [Fact]
    public void SaveWritesSourceOrProjectAndExitAsks()
    {
        string png = Win.Png("save.png", 16, 16, (x, y) => Color.White);
        using (var w = new Win(png))
        {
            w.Call("FillSel", Color.Black);
            w.Menu("File", "Salva");
            Assert.False(w.Doc.Dirty);
            // Saving a document opened from a PNG overwrites that PNG and clears Dirty.
            using (Document d = FileIO.Open(png)) Assert.Equal(Color.Black.ToArgb(), d.Comp[0]);
            w.Menu("Livello", "Nuovo livello");
            w.Doc.Path = Path.Combine(Win.Dir, "save.npe");
            w.Menu("File", "Salva");
            // With a second layer and an .npe path, Salva writes a project that keeps both layers.
            using (Document d = FileIO.Open(w.Doc.Path)) Assert.Equal(2, d.Layers.Count);

            w.Call("FillSel", Color.Red);
            Win.OnDialog<Form>(null, DialogResult.Cancel);
            w.Menu("File", "Esci");
            // Leaving with unsaved changes asks first: Cancel keeps the window open, and No lets
            // it close.
            Assert.True(w.F.Visible);
            Win.OnDialog<Form>(null, DialogResult.No);
            w.Menu("File", "Esci");
            Assert.False(w.F.Visible);
        }
    }

    [Fact]
    public void ExportDialogEstimatesTheSize()
    {
        using (var w = new Win(Win.Png("exp.png", 64, 48, (x, y) => Color.FromArgb(255, x * 4, y * 5, 90))))
        {
            string size = null;
            var png = new List<string>();
            Win.OnDialog<ExportDialog>(d =>
            {
                Win.Ctl<ComboBox>(d, 0).SelectedIndex = 1;
                // The lossless PNG compared with is the one of the width asked for.
                foreach (int maxW in new[] { 32, 0 })
                {
                    Win.Ctl<NumericUpDown>(d, 0).Value = maxW;
                    size = null;
                    // Polls for at most 400 pump rounds, until the size label is ready or an error
                    // shows.
                    for (int i = 0; i < 400 && (size == null || !size.StartsWith("Dimensione")); i++) { Win.Pump(2); size = d.Controls.OfType<Label>().Select(l => l.Text).FirstOrDefault(t => t.StartsWith("Dimensione") || t.StartsWith("Errore")); }
                    // Each pass records the lossless PNG label for the width just set, 32 first
                    // and then 0.
                    png.Add(d.Controls.OfType<Label>().Select(l => l.Text).First(t => t.StartsWith("Un PNG")));
                }
            }, DialogResult.Cancel);
            w.Menu("File", "Esporta per il web...");
            Assert.StartsWith("Dimensione del file", size);
            // The last pass used width 0, so the estimate names the full 64 x 48.
            Assert.Contains("64 x 48", size);
            int pw, ph;
            for (int i = 0; i < 2; i++)
                Assert.StartsWith("Un PNG senza perdita sarebbe " + ExportDialog.FmtSize(Exporter.Encode(w.Doc, new ExportOpts { MaxWidth = 32 * (1 - i) }, out pw, out ph).LongLength) + " ", png[i]);
        }
    }

    [Fact]
    public void EditUndoRedoCopyPasteDeleteFill()
    {
        using (var w = new Win(Win.Png("edit.png", 20, 20, (x, y) => Color.White)))
        {
            w.Call("SelChange", w.Doc.PolyMask(new[] { new PointF(5, 5), new PointF(10, 5), new PointF(10, 10), new PointF(5, 10) }), 0, "t");
            w.Menu("Modifica", "Riempi con il colore primo piano");
            // (7,7) is inside the 5..10 square and turns black; (0,0) outside it stays white.
            Assert.Equal(Color.Black.ToArgb(), w.L.Px[7 * 20 + 7]);
            Assert.Equal(Color.White.ToArgb(), w.L.Px[0]);
            w.Menu("Modifica", "Annulla");
            Assert.Equal(Color.White.ToArgb(), w.L.Px[7 * 20 + 7]);
            w.Menu("Modifica", "Ripeti");
            Assert.Equal(Color.Black.ToArgb(), w.L.Px[7 * 20 + 7]);
            w.Menu("Modifica", "Taglia");
            // Cut clears the selected pixels to 0, fully transparent.
            Assert.Equal(0, w.L.Px[7 * 20 + 7]);
            w.Menu("Modifica", "Incolla");
            Assert.Equal(2, w.Doc.Layers.Count);
            Assert.Equal(Color.Black.ToArgb(), w.L.Px[7 * 20 + 7]);
            // Paste makes a new layer holding only the cut pixels, in place and transparent
            // elsewhere.
            Assert.Equal(0, w.L.Px[0]);
            w.Call("SelChange", null, 0, "t");
            w.Menu("Modifica", "Riempi con il colore di sfondo");
            // With the selection cleared, the fill covers the whole layer, so (0,0) turns white.
            Assert.Equal(Color.White.ToArgb(), w.L.Px[0]);
            w.Menu("Modifica", "Elimina contenuto della selezione");
            // Deleting with no selection also acts on the whole layer.
            Assert.Equal(0, w.L.Px[0]);
        }
    }

    [Fact]
    public void FreeTransformAndMeshWarp()
    {
        using (var w = new Win(Win.Png("tr.png", 40, 40, (x, y) => x < 20 ? Color.Red : Color.Blue)))
        {
            w.Menu("Modifica", "Trasformazione libera");
            // fActive is read by name from the window and shows that the transform is running.
            Assert.True(w.Get<bool>("fActive"));
            // A corner dragged halfway in scales the layer to half about its centre.
            w.Drag(MouseButtons.Left, new PointF(40, 40), new PointF(35, 35), new PointF(30, 30));
            w.Key(Keys.Enter);
            Assert.False(w.Get<bool>("fActive"));
            // After halving about the centre, the layer spans 10..30: (5,5) is empty, (12,15) is
            // in the red half and (28,15) is in the blue half.
            Assert.Equal(0, w.L.Px[5 * 40 + 5] >> 24);
            Assert.Equal(Color.Red.ToArgb(), w.L.Px[15 * 40 + 12]);
            Assert.Equal(Color.Blue.ToArgb(), w.L.Px[15 * 40 + 28]);
            w.Menu("Modifica", "Annulla");
            // Undo brings back the full-size layer, blue at (30,30).
            Assert.Equal(Color.Blue.ToArgb(), w.L.Px[30 * 40 + 30]);
            w.Menu("Modifica", "Trasformazione libera");
            w.Key(Keys.Escape);
            // Escape cancels, leaving the layer unchanged.
            Assert.Equal(Color.Blue.ToArgb(), w.L.Px[30 * 40 + 30]);

            w.Menu("Modifica", "Deformazione a griglia");
            Assert.True(w.Get<bool>("wOn"));
            // The grid point at a third of the side pulled right drags the red half with it.
            w.Drag(MouseButtons.Left, new PointF(13.3f, 13.3f), new PointF(20, 13.3f), new PointF(26, 13.3f));
            w.Key(Keys.Enter);
            Assert.False(w.Get<bool>("wOn"));
            // (24,13) was blue before; the pull drags red there, while (24,38) on the bottom row
            // stays blue.
            Assert.True(Color.FromArgb(w.L.Px[13 * 40 + 24]).R > 200);
            Assert.Equal(Color.Blue.ToArgb(), w.L.Px[38 * 40 + 24]);
        }
    }

    [Fact]
    public void SelectAllInvertDeselectAndSelectAndMask()
    {
        using (var w = new Win(Win.Png("sel.png", 30, 30, (x, y) => Color.Green)))
        {
            w.Menu("Selezione", "Seleziona e maschera...");
            // With no selection, the command changes nothing.
            Assert.Null(w.Doc.Sel);
            w.Menu("Selezione", "Seleziona tutto");
            Assert.True(w.Doc.Sel.All(b => b == 255));
            w.Menu("Selezione", "Inverti selezione");
            // Inverting a full selection leaves nothing, which is stored as null; inverting again
            // selects everything.
            Assert.Null(w.Doc.Sel);
            w.Menu("Selezione", "Inverti selezione");
            Assert.True(w.Doc.Sel.All(b => b == 255));
            w.Menu("Selezione", "Deseleziona");
            Assert.Null(w.Doc.Sel);
            w.Call("SelChange", w.Doc.PolyMask(new[] { new PointF(10, 10), new PointF(20, 10), new PointF(20, 20), new PointF(10, 20) }), 0, "t");
            byte[] before = (byte[])w.Doc.Sel.Clone();
            bool shown = false;
            // The handler records whether the first number box shows digits, then sets shift 3,
            // output 2 and the checkbox.
            Win.OnDialog<RefineDialog>(d => { shown = Win.ShowsDigits(Win.Ctl<NumericUpDown>(d, 0)); Win.Ctl<NumericUpDown>(d, 0).Value = 3; Win.Ctl<ComboBox>(d, 0).SelectedIndex = 2; Win.Ctl<CheckBox>(d, 0).Checked = true; });
            w.Menu("Selezione", "Seleziona e maschera...");
            Assert.True(shown);
            Assert.Equal(2, w.Doc.Layers.Count);
            Assert.Equal(Img.RefineMask(before, 30, 30, 3, 0, 0, 0), w.L.Mask);
            // Output 2 puts the refined mask on a new layer and leaves the selection as it was.
            Assert.Equal(before, w.Doc.Sel);
            // Output 0 on a layer that has a mask multiplies it in, as one undo step.
            byte[] mask = (byte[])w.L.Mask.Clone();
            Win.OnDialog<RefineDialog>(d => Win.Ctl<NumericUpDown>(d, 0).Value = -3);
            w.UndoRedo(() => w.Menu("Selezione", "Seleziona e maschera..."));
            // A shift of -3 shrinks the 10..20 square, so (11,11) drops out of the combined mask.
            Assert.Equal(0, w.L.Mask[11 * 30 + 11]);
            w.Menu("Modifica", "Annulla");
            Assert.Equal(mask, w.L.Mask);
            Win.OnDialog<RefineDialog>(d => Win.Ctl<ComboBox>(d, 0).SelectedIndex = 1);
            w.Menu("Selezione", "Seleziona e maschera...");
            // Output 1 replaces the selection with the refined one; with every setting left at 0,
            // it equals RefineMask(before,30,30,0,0,0,0).
            Assert.Equal(Img.RefineMask(before, 30, 30, 0, 0, 0, 0), w.Doc.Sel);
        }
    }
}
