/*
 * Drives the editor window through its Italian menu labels, dialogs and layers panel, then checks
 * the document's size, pixels, masks and layer list after each command. Each test builds a fresh
 * 40x30 document with TwoLayers, so no state crosses between tests. Select turns a rectangle into
 * a selection through the same SelChange call the tools use. Most commands run inside w.UndoRedo
 * and are followed by "Annulla", so the next check starts again from the original two layers. A
 * dialog is answered by registering a handler with Win.OnDialog before the menu item that opens
 * it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class ImageLayerAdjustTests
{
    // Two layers on a 40x30 image: a gradient background and a top layer with a red square and
    // a mask that hides its right half; the current layer is the top one.
    static Win TwoLayers()
    {
        // For pixel (11,12) the red channel is (11 ^ 12) * 29 % 256 = 7 * 29 = 203, the value the
        // levels check in AdjustmentsAndFilters starts from.
        var w = new Win(Win.Png("two.png", 40, 30, (x, y) => Color.FromArgb(255, (x ^ y) * 29 % 256, y * 8, 100)));
        w.Menu("Livello", "Nuovo livello");
        // Pixels are indexed y * 40 + x; for example, (5,5) is index 205.
        for (int y = 5; y < 20; y++) for (int x = 5; x < 25; x++) w.L.Px[y * 40 + x] = Color.Red.ToArgb();
        w.L.Mask = Enumerable.Range(0, 1200).Select(i => (byte)(i % 40 < 20 ? 255 : 0)).ToArray();
        w.L.Touch(); w.Doc.Compose();
        return w;
    }

    /// <summary>
    /// The four corners go in as a closed polygon in order; the 0 and "t" arguments are passed on
    /// as they stand.
    /// </summary>
    static void Select(Win w, float x0, float y0, float x1, float y1)
    {
        w.Call("SelChange", w.Doc.PolyMask(new[] { new PointF(x0, y0), new PointF(x1, y0), new PointF(x1, y1), new PointF(x0, y1) }), 0, "t");
    }

    [Fact]
    public void ImageSizeCanvasRotateFlipCrop()
    {
        using (var w = TwoLayers())
        {
            // Index 0 of the bottom layer is recorded before any transform, and each geometric
            // check then looks for this value where the transform should have moved it.
            int corner = w.Doc.Layers[0].Px[0];
            Win.OnDialog<ImageSizeDialog>(d => Win.Ctl<NumericUpDown>(d, 2).Value = 50);
            w.UndoRedo(() => w.Menu("Immagine", "Dimensione immagine..."));
            // Entering 50 in the third numeric box halves 40x30 to 20x15, and the mask is resized
            // with the layer to 20 * 15 = 300 bytes.
            Assert.Equal(new[] { 20, 15 }, new[] { w.Doc.W, w.Doc.H });
            Assert.Equal(300, w.L.Mask.Length);
            w.Menu("Modifica", "Annulla");

            // With width 60 and the fourth radio button checked, the corner value stays at index 0
            // and index 59, the new top-right pixel, is 0. The old pixels therefore keep the left
            // edge and the added columns are empty.
            Win.OnDialog<CanvasSizeDialog>(d => { Win.Ctl<NumericUpDown>(d, 0).Value = 60; Win.Ctl<RadioButton>(d, 3).Checked = true; });
            w.UndoRedo(() => w.Menu("Immagine", "Dimensione tela..."));
            Assert.Equal(60, w.Doc.W);
            Assert.Equal(corner, w.Doc.Layers[0].Px[0]);
            Assert.Equal(0, w.Doc.Layers[0].Px[59]);
            w.Menu("Modifica", "Annulla");

            w.UndoRedo(() => w.Menu("Immagine", "Ruota di 90° in senso orario"));
            // A clockwise turn makes the image 30x40, and the old top-left pixel lands at the end
            // of the first row, index 29.
            Assert.Equal(new[] { 30, 40 }, new[] { w.Doc.W, w.Doc.H });
            Assert.Equal(corner, w.Doc.Layers[0].Px[29]);
            w.Menu("Modifica", "Annulla");
            w.UndoRedo(() => w.Menu("Immagine", "Ruota di 90° in senso antiorario"));
            // A counter-clockwise turn puts the corner at the start of the last row, index 39 * 30
            // = 1170.
            Assert.Equal(corner, w.Doc.Layers[0].Px[39 * 30]);
            w.Menu("Modifica", "Annulla");
            w.UndoRedo(() => w.Menu("Immagine", "Ruota di 180°"), 2);
            // After a 180° turn the corner is the last pixel, 40 * 30 - 1 = 1199.
            Assert.Equal(corner, w.Doc.Layers[0].Px[1199]);
            w.Menu("Modifica", "Annulla"); w.Menu("Modifica", "Annulla");
            w.UndoRedo(() => w.Menu("Immagine", "Rifletti orizzontalmente"));
            // A horizontal flip puts the corner at the end of the first row, index 39. A vertical
            // flip puts it at the start of the last row, 29 * 40 = 1160.
            Assert.Equal(corner, w.Doc.Layers[0].Px[39]);
            w.Menu("Modifica", "Annulla");
            w.UndoRedo(() => w.Menu("Immagine", "Rifletti verticalmente"));
            Assert.Equal(corner, w.Doc.Layers[0].Px[29 * 40]);
            w.Menu("Modifica", "Annulla");

            // Without a selection, cropping leaves the width at 40 and only sets the status text.
            w.Menu("Immagine", "Ritaglia alla selezione");
            Assert.Equal(40, w.Doc.W);
            Assert.StartsWith("Fai prima una selezione", w.Status);
            // The selection from (5,5) to (25,20) is exactly the 20x15 red square, so after
            // cropping, pixel 0 is the old (5,5), which is red.
            Select(w, 5, 5, 25, 20);
            w.UndoRedo(() => w.Menu("Immagine", "Ritaglia alla selezione"));
            Assert.Equal(new[] { 20, 15 }, new[] { w.Doc.W, w.Doc.H });
            Assert.Equal(Color.Red.ToArgb(), w.L.Px[0]);
        }
    }

    [Fact]
    public void LayersNewDuplicateDeleteOrderRenameLock()
    {
        using (var w = TwoLayers())
        {
            // Duplicating gives three layers, and the mask read through w.L equals the mask of
            // layer 1.
            w.UndoRedo(() => w.Menu("Livello", "Duplica livello"));
            Assert.Equal(3, w.Doc.Layers.Count);
            Assert.Equal(w.Doc.Layers[1].Mask, w.L.Mask);
            w.UndoRedo(() => w.Menu("Livello", "Elimina livello"));
            Assert.Equal(2, w.Doc.Layers.Count);
            // "Porta in basso" moves the layer to index 0, sets Cur to 0 and carries the mask with
            // it.
            w.UndoRedo(() => w.Menu("Livello", "Porta in basso"));
            Assert.Equal(0, w.Doc.Cur);
            Assert.NotNull(w.Doc.Layers[0].Mask);
            w.UndoRedo(() => w.Menu("Livello", "Porta in alto"));
            Assert.Equal(1, w.Doc.Cur);
            // The text "  Quadrato " is stored trimmed as "Quadrato", and undo restores the name
            // "Livello 2".
            Win.OnDialog<InputBox>(d => Win.Ctl<TextBox>(d).Text = "  Quadrato ");
            w.Menu("Livello", "Rinomina livello...");
            Assert.Equal("Quadrato", w.L.Name);
            w.Menu("Modifica", "Annulla");
            Assert.Equal("Livello 2", w.L.Name);
            // The blend mode from the layers panel, undone and redone on the canvas too.
            w.UndoRedo(() => w.Get<ComboBox>("layerBlend").SelectedIndex = 1);
            // Locking transparent pixels is a single step in the history, so one "Annulla" turns
            // LockAlpha back off.
            w.Menu("Livello", "Blocca / sblocca pixel trasparenti");
            Assert.True(w.L.LockAlpha);
            w.Menu("Modifica", "Annulla");
            Assert.False(w.L.LockAlpha);
        }
    }

    [Fact]
    public void LinkedLayerUpdatesAndRasterizes()
    {
        // The linked file is written yellow before the layer is added, then rewritten cyan. Only
        // the refresh command brings cyan into the composite at (20,15), index 615.
        string src = Win.Png("lk.png", 10, 10, (x, y) => Color.Yellow);
        using (var w = TwoLayers())
        {
            w.Call("AddLinked", src);
            Assert.NotNull(w.L.Linked);
            Win.Png("lk.png", 10, 10, (x, y) => Color.Cyan);
            w.Menu("Livello", "Aggiorna dal file collegato");
            Assert.Equal(Color.Cyan.ToArgb(), w.Doc.Comp[15 * 40 + 20]);
            // After rasterizing, Linked is null and the same cyan sits at index 615 of the array
            // read through w.L.Px.
            w.UndoRedo(() => w.Menu("Livello", "Rasterizza livello"));
            Assert.Null(w.L.Linked);
            Assert.Equal(Color.Cyan.ToArgb(), w.L.Px[15 * 40 + 20]);
        }
    }

    [Fact]
    public void LayerStyleAndEffectsClipboard()
    {
        using (var w = TwoLayers())
        {
            // With no effects on the layer, copying changes nothing but the status message.
            w.Menu("Livello", "Stile del livello", "Copia effetti");
            Assert.Equal("Questo livello non ha effetti da copiare.", w.Status);
            bool shown = false;
            // The handler records whether the second numeric box shows digits, checks the first
            // box and sets the third numeric box to 8. These settings come back as Drop.On and
            // Drop.Dist.
            Win.OnDialog<StyleDialog>(d => { shown = Win.ShowsDigits(Win.Ctl<NumericUpDown>(d, 1)); Win.Ctl<CheckBox>(d, 0).Checked = true; Win.Ctl<NumericUpDown>(d, 2).Value = 8; });
            w.UndoRedo(() => w.Menu("Livello", "Stile del livello", "Ombra esterna e interna..."));
            Assert.True(shown);
            Assert.True(w.L.Drop.On);
            Assert.Equal(8, w.L.Drop.Dist);
            // Effects copied from layer 1 are pasted onto layer 0 after SelectLayer and arrive
            // with distance 8. "Elimina effetti" then leaves HasFx false.
            w.Menu("Livello", "Stile del livello", "Copia effetti");
            w.Call("SelectLayer", 0);
            w.UndoRedo(() => w.Menu("Livello", "Stile del livello", "Incolla effetti"));
            Assert.Equal(8, w.L.Drop.Dist);
            w.UndoRedo(() => w.Menu("Livello", "Stile del livello", "Elimina effetti"));
            Assert.False(w.L.HasFx);
        }
    }

    [Fact]
    public void LayerMaskCommands()
    {
        using (var w = TwoLayers())
        {
            // Inverting turns the 255 in column 0 into 0 and the 0 in column 39 into 255.
            w.UndoRedo(() => w.Menu("Livello", "Maschera di livello", "Inverti maschera"));
            Assert.Equal(0, w.L.Mask[0]);
            w.UndoRedo(() => w.Menu("Livello", "Maschera di livello", "Disattiva / attiva maschera"));
            Assert.False(w.L.MaskOn);
            // A second toggle turns the mask back on before it is shown.
            w.Menu("Livello", "Maschera di livello", "Disattiva / attiva maschera");
            w.Menu("Livello", "Maschera di livello", "Mostra la maschera (\\)");
            // While the mask is shown, the composite at (39,0) is opaque white, matching the
            // inverted mask value 255. Showing it a second time clears MaskView.
            Assert.Equal(unchecked((int)0xFFFFFFFF), w.Doc.Comp[39]);
            w.Menu("Livello", "Maschera di livello", "Mostra la maschera (\\)");
            Assert.Null(w.Doc.MaskView);
            // Loading the mask as a selection copies it byte for byte into Sel, and the load is
            // itself an undoable step.
            w.Menu("Livello", "Maschera di livello", "Carica la maschera come selezione");
            Assert.Equal(w.L.Mask, w.Doc.Sel);
            w.Menu("Modifica", "Annulla");
            Assert.Null(w.Doc.Sel);
            // Applying the inverted mask removes it. Pixel (10,10), a red square pixel in a column
            // the inverted mask hid, is left with alpha 0.
            w.UndoRedo(() => w.Menu("Livello", "Maschera di livello", "Applica maschera"));
            Assert.Null(w.L.Mask);
            Assert.Equal(0, w.L.Px[10 * 40 + 10] >> 24);
            // With columns 0 to 9 selected, mask index 5 is inside the selection and index 15 is
            // outside. Each pair in want is therefore (inside, outside) for one mode.
            Select(w, 0, 0, 10, 30);
            string[] modes = { "Rivela tutto", "Nascondi tutto", "Rivela selezione", "Nascondi selezione" };
            byte[][] want = { new byte[] { 255, 255 }, new byte[] { 0, 0 }, new byte[] { 255, 0 }, new byte[] { 0, 255 } };
            for (int i = 0; i < 4; i++)
            {
                w.UndoRedo(() => w.Menu("Livello", "Maschera di livello", modes[i]));
                Assert.Equal(want[i], new[] { w.L.Mask[5], w.L.Mask[15] });
                // Asking for a mask again while one exists is refused with a status message. The
                // mask is deleted before the next mode so that mode can add one.
                w.Menu("Livello", "Maschera di livello", modes[i]);
                Assert.Equal("Questo livello ha già una maschera.", w.Status);
                w.UndoRedo(() => w.Menu("Livello", "Maschera di livello", "Elimina maschera"));
                Assert.Null(w.L.Mask);
            }
        }
    }

    [Fact]
    public void MergeDownAndFlatten()
    {
        using (var w = TwoLayers())
        {
            // An inner shadow on the lower layer is in the merged pixels once, not twice.
            w.Call("SelectLayer", 0);
            Win.OnDialog<StyleDialog>(d => Win.Ctl<CheckBox>(d, 1).Checked = true);
            w.Menu("Livello", "Stile del livello", "Ombra esterna e interna...");
            w.Call("SelectLayer", 1);
            // This snapshot of the composite, inner shadow included, must equal the merged layer
            // and the new composite. That proves the merge does not apply the shadow a second
            // time.
            int[] comp = (int[])w.Doc.Comp.Clone();
            w.UndoRedo(() => w.Menu("Livello", "Unisci con il livello sotto"));
            Assert.Single(w.Doc.Layers);
            Assert.Equal(comp, w.L.Px);
            Assert.Equal(comp, w.Doc.Comp);
            // With one layer left, merging down only reports that there is no layer below. The
            // following "Annulla" restores two layers for the flatten check.
            w.Menu("Livello", "Unisci con il livello sotto");
            Assert.Equal("Non c'è un livello sotto.", w.Status);
            w.Menu("Modifica", "Annulla");
            w.UndoRedo(() => w.Menu("Livello", "Appiattisci immagine"));
            Assert.Single(w.Doc.Layers);
            Assert.Equal(comp, w.L.Px);
        }
    }

    [Fact]
    public void AdjustmentsAndFilters()
    {
        using (var w = TwoLayers())
        {
            w.Call("SelectLayer", 0);
            // Columns 0 to 19 of the bottom layer are selected. Pixel (11,12), index 491, lies
            // inside and (30,10), index 430, lies outside. Every adjustment must change the first
            // and leave the second.
            Select(w, 0, 0, 20, 30);
            int inside = w.L.Px[12 * 40 + 11], outside = w.L.Px[10 * 40 + 30];
            // run registers the dialog handler, runs the command through UndoRedo, checks the
            // inside and outside pixels, then undoes so each command starts from the same pixels.
            Action<string, string, Action<AdjustDialog>> run = (menu, item, set) =>
            {
                Win.OnDialog<AdjustDialog>(set);
                w.UndoRedo(() => w.Menu(menu, item));
                Assert.NotEqual(inside, w.L.Px[12 * 40 + 11]);
                Assert.Equal(outside, w.L.Px[10 * 40 + 30]);
                w.Menu("Modifica", "Annulla");
            };
            bool shown = false;
            run("Regola", "Luminosità / Contrasto...", d => { Win.Ctl<NumericUpDown>(d, 0).Value = 40; shown = Win.ShowsDigits(Win.Ctl<NumericUpDown>(d, 0)); });
            Assert.True(shown);
            run("Regola", "Tonalità / Saturazione...", d => Win.Ctl<NumericUpDown>(d, 0).Value = 90);
            run("Filtro", "Sfocatura gaussiana...", d => Win.Ctl<NumericUpDown>(d, 0).Value = 4);
            run("Filtro", "Maschera di nitidezza...", d => Win.Ctl<NumericUpDown>(d, 0).Value = 5);
            run("Filtro", "Aggiungi rumore...", d => Win.Ctl<NumericUpDown>(d, 0).Value = 80);
            // The three commands that open no dialog must keep the same inside and outside rule.
            foreach (string q in new[] { "Inverti", "Scala di grigi", "Seppia" })
            {
                w.UndoRedo(() => w.Menu("Regola", q));
                Assert.NotEqual(inside, w.L.Px[12 * 40 + 11]);
                Assert.Equal(outside, w.L.Px[10 * 40 + 30]);
                w.Menu("Modifica", "Annulla");
            }
            // cancel checks that a dialog closed with Cancel leaves the pixels unchanged. After
            // Win.Pump, Ver must also equal ThumbVer again.
            Action<Action> cancel = open =>
            {
                int[] before = (int[])w.L.Px.Clone();
                open();
                Win.Pump();
                Assert.Equal(before, w.L.Px);
                Assert.Equal(w.L.Ver, w.L.ThumbVer);
            };
            cancel(() => { Win.OnDialog<AdjustDialog>(d => Win.Ctl<NumericUpDown>(d, 0).Value = 85, DialogResult.Cancel); w.Menu("Regola", "Luminosità / Contrasto..."); });
            cancel(() => { Win.OnDialog<LevelsDialog>(d => DialogTests.Move(Win.Ctl<LevelsBar>(d), b => b.Hi = 100), DialogResult.Cancel); w.Menu("Regola", "Livelli..."); });
            // Setting both the bar and the model's first input value to 120 stretches 120..255
            // onto 0..255. The red channel at (11,12) was 203, and (203 - 120) * 255 / 135 ≈ 156.8
            // comes back as 157.
            Win.OnDialog<LevelsDialog>(d => { var bar = Win.Ctl<LevelsBar>(d); bar.Lo = 120; d.Model.InB[0] = 120; });
            w.UndoRedo(() => w.Menu("Regola", "Livelli..."));
            Assert.Equal(157, Color.FromArgb(w.L.Px[12 * 40 + 11]).R);
        }
    }

    [Fact]
    public void ViewZoomPanAndHelp()
    {
        using (var w = TwoLayers())
        {
            float z0 = w.Get<float>("z");
            w.Menu("Visualizza", "Ingrandisci");
            // "Ingrandisci" multiplies the value read as "z" by 1.25 and "Riduci" divides it back.
            // Comparing to 3 decimals absorbs float rounding.
            Assert.Equal(z0 * 1.25f, w.Get<float>("z"), 3);
            w.Menu("Visualizza", "Riduci");
            Assert.Equal(z0, w.Get<float>("z"), 3);
            w.Menu("Visualizza", "Dimensioni reali (100%)");
            Assert.Equal(1f, w.Get<float>("z"));
            w.Menu("Visualizza", "Adatta alla finestra");
            // Fitting the 40x30 image to the window gives a value above 4.
            Assert.True(w.Get<float>("z") > 4);
            float z = w.Get<float>("z");
            // One wheel notch (delta 120) at (100,100) multiplies "z" by 1.2.
            w.Call("CvMouseWheel", null, new MouseEventArgs(MouseButtons.None, 0, 100, 100, 120));
            Assert.Equal(z * 1.2f, w.Get<float>("z"), 3);
            float ox = w.Get<float>("ox");
            // A middle-button press, a move 30 px to the right and a release raise "ox" by exactly
            // those 30 px.
            w.Call("CvMouseDown", null, new MouseEventArgs(MouseButtons.Middle, 1, 100, 100, 0));
            w.Call("CvMouseMove", null, new MouseEventArgs(MouseButtons.Middle, 0, 130, 100, 0));
            w.Call("CvMouseUp", null, new MouseEventArgs(MouseButtons.Middle, 1, 130, 100, 0));
            Assert.Equal(ox + 30, w.Get<float>("ox"), 1);
            string help = null;
            // The handler catches the title of the next form shown, which is the shortcuts window
            // opened from the "?" menu.
            Win.OnDialog<Form>(f => help = f.Text);
            w.Menu("?", "Scorciatoie da tastiera");
            Assert.Equal("Scorciatoie - Nice Photo Editor", help);
        }
    }
}
