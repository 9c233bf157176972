/*
 * Drives the tools, keyboard shortcuts and side panels of the editor window with synthetic mouse
 * and key events, then checks selection bounds, pixels, layers, paths and stored settings. Open
 * gives every test the same 40x30 image at 100% with whole-pixel offsets. Panel controls are
 * reached by field name through w.Get, and their protected mouse handlers are invoked by
 * reflection. The last test closes one window and opens another to check what Cfg kept.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class ToolsPanelsTests
{
    // At 100% with the image at whole screen pixels, so image points land exactly.
    static Win Open(int w = 40, int h = 30)
    {
        // Columns 0 to w/2 - 1 are white and the rest are blue (0,0,200); for width 40 the split
        // is at column 20.
        var win = new Win(Win.Png("tools.png", w, h, (x, y) => x < w / 2 ? Color.White : Color.FromArgb(255, 0, 0, 200)));
        win.Menu("Visualizza", "Dimensioni reali (100%)");
        // "ox" and "oy" are rounded after switching to 100%, so a point given to w.Drag falls on
        // one whole pixel.
        win.Set("ox", (float)Math.Round(win.Get<float>("ox"))); win.Set("oy", (float)Math.Round(win.Get<float>("oy")));
        // "bOpac" is set to 100 so painted pixels can be compared with exact colours.
        win.Set("bOpac", 100);
        return win;
    }

    static PointF P(float x, float y) { return new PointF(x, y); }

    [Fact]
    public void SelectionToolsAddAndSubtract()
    {
        using (var w = Open())
        {
            w.Key(Keys.M);
            // A rectangle dragged from (2,2) through (6,6) to (10,10) has bounds 8x8 at (2,2).
            w.Drag(MouseButtons.Left, P(2, 2), P(6, 6), P(10, 10));
            Assert.Equal(new Rectangle(2, 2, 8, 8), w.Doc.SelBounds);
            // Mode 1 with "add" joins the rect at 20..30, so the bounds widen to 2..30, a width of
            // 28. Mode 2 with "sub" cuts 0..12, which removes the first rect and leaves only the
            // second.
            w.Call("SelChange", w.Doc.PolyMask(new[] { P(20, 2), P(30, 2), P(30, 10), P(20, 10) }), 1, "add");
            Assert.Equal(new Rectangle(2, 2, 28, 8), w.Doc.SelBounds);
            w.Call("SelChange", w.Doc.PolyMask(new[] { P(0, 0), P(12, 0), P(12, 12), P(0, 12) }), 2, "sub");
            Assert.Equal(new Rectangle(20, 2, 10, 8), w.Doc.SelBounds);

            w.Key(Keys.L);
            // Each click adds a point and Enter closes the shape. Points (5,15), (15,15) and
            // (15,25) give bounds 10x10 at (5,15).
            foreach (var p in new[] { P(5, 15), P(15, 15), P(15, 25) }) w.Drag(MouseButtons.Left, p);
            w.Key(Keys.Enter);
            Assert.Equal(new Rectangle(5, 15, 10, 10), w.Doc.SelBounds);

            w.Key(Keys.W);
            // The wand at (30,20), with contiguous picking on, takes the whole blue right half:
            // (20,0,20,30).
            w.Drag(MouseButtons.Left, P(30, 20));
            Assert.Equal(new Rectangle(20, 0, 20, 30), w.Doc.SelBounds);
            // With contiguous picking off, pixel 0 is painted blue and joins the selection even
            // though white separates it from the right half.
            w.Get<CheckBox>("chkContig").Checked = false;
            w.L.Px[0] = Color.FromArgb(255, 0, 0, 200).ToArgb();
            w.Drag(MouseButtons.Left, P(30, 20));
            Assert.Equal(255, w.Doc.Sel[0]);
            // At tolerance 100 the wand takes every colour, white next to blue too.
            w.L.Px[0] = Color.White.ToArgb();
            w.Get<NumericUpDown>("nTol").Value = 100;
            w.Drag(MouseButtons.Left, P(30, 20));
            Assert.True(w.Doc.Sel.All(b => b == 255));
            w.Get<NumericUpDown>("nTol").Value = 32;
        }
    }

    [Fact]
    public void MoveToolDragsTheLayer()
    {
        using (var w = Open())
        {
            w.Menu("Livello", "Duplica livello");
            w.Key(Keys.V);
            // The duplicate covers the background. Dragging it 10 px right puts the white from
            // (15,10) at (25,10) and leaves (5,10) transparent, because nothing moves in from the
            // left.
            w.UndoRedo(() => w.Drag(MouseButtons.Left, P(10, 10), P(15, 10), P(20, 10)));
            Assert.Equal(Color.White.ToArgb(), w.L.Px[10 * 40 + 25]);
            Assert.Equal(0, w.L.Px[10 * 40 + 5] >> 24);
        }
    }

    [Fact]
    public void BrushEraserSizeKeysAndRightDrag()
    {
        using (var w = Open())
        {
            w.Key(Keys.B);
            w.Set("bSize", 4f); w.Set("bHard", 1f);
            // A hard 4 px stroke along row 15 from x 5 to 15 paints black at (10,15) and leaves
            // (10,5) white.
            w.UndoRedo(() => w.Drag(MouseButtons.Left, P(5, 15), P(10, 15), P(15, 15)));
            Assert.Equal(Color.Black.ToArgb(), w.L.Px[15 * 40 + 10]);
            Assert.Equal(Color.White.ToArgb(), w.L.Px[5 * 40 + 10]);
            w.Key(Keys.E);
            w.Drag(MouseButtons.Left, P(10, 15));
            Assert.Equal(0, w.L.Px[15 * 40 + 10] >> 24);
            w.Key(Keys.OemCloseBrackets);
            // "]" sets the size to 4 * 1.18 + 1 = 5.72, and "[" brings it back below 5.8.
            Assert.Equal(4 * 1.18f + 1, w.Get<float>("bSize"), 3);
            w.Key(Keys.OemOpenBrackets);
            Assert.True(w.Get<float>("bSize") < 5.8f);
            float s0 = w.Get<float>("bSize");
            // A right-button drag 20 px across raises the size above its value before the drag.
            w.Drag(MouseButtons.Right, P(10, 10), P(30, 10));
            Assert.True(w.Get<float>("bSize") > s0);
            // Delete typed into a box of the options bar is left to the box, not run on the image.
            w.Menu("Selezione", "Seleziona tutto");
            string state = w.State();
            // A Delete typed into the text box inside "nSize" returns false from KeyIn, and the
            // state string stays the same, so the select-all is not acted on.
            Assert.False(Win.KeyIn(w.Get<NumericUpDown>("nSize").Controls.OfType<TextBox>().Single(), Keys.Delete));
            Assert.Equal(state, w.State());
        }
    }

    [Fact]
    public void EyedropperBucketAndText()
    {
        using (var w = Open())
        {
            w.Key(Keys.I);
            // The eyedropper at (30,10) takes the blue. The brush with Ctrl held samples too, and
            // (5,5) gives white.
            w.Drag(MouseButtons.Left, P(30, 10));
            Assert.Equal(Color.FromArgb(255, 0, 0, 200).ToArgb(), w.Get<Color>("fg").ToArgb());
            w.Key(Keys.B);
            Win.Hold("ctrl", () => w.Drag(MouseButtons.Left, P(5, 5)));
            Assert.Equal(Color.White.ToArgb(), w.Get<Color>("fg").ToArgb());
            w.Set("fg", Color.Red);
            w.Key(Keys.G);
            // The bucket at (30,10) fills the blue half with red: (39,29) turns red while (0,0)
            // stays white.
            w.UndoRedo(() => w.Drag(MouseButtons.Left, P(30, 10)));
            Assert.Equal(Color.Red.ToArgb(), w.L.Px[29 * 40 + 39]);
            Assert.Equal(Color.White.ToArgb(), w.L.Px[0]);
            w.Key(Keys.T);
            Win.OnDialog<TextDialog>(d => Win.Ctl<TextBox>(d).Text = "Ciao");
            // A text click opens the dialog, and "Ciao" adds a second layer with at least one
            // non-transparent pixel.
            w.Drag(MouseButtons.Left, P(2, 2));
            Assert.Equal(2, w.Doc.Layers.Count);
            Assert.True(w.L.Px.Any(p => (p >> 24) != 0));
        }
    }

    [Fact]
    public void CloneStampAndHistoryBrush()
    {
        using (var w = Open())
        {
            w.Key(Keys.S);
            w.Set("bSize", 4f); w.Set("bHard", 1f);
            // With no source set, the clone stamp only writes a hint to the status bar.
            w.Drag(MouseButtons.Left, P(5, 5));
            Assert.StartsWith("Timbro clone: tieni premuto Ctrl", w.Status);
            // A Ctrl-click sets the source at the blue (30,10), and a click at (5,10) then copies
            // blue there.
            Win.Hold("ctrl", () => w.Drag(MouseButtons.Left, P(30, 10)));
            w.Drag(MouseButtons.Left, P(5, 10));
            Assert.Equal(Color.FromArgb(255, 0, 0, 200).ToArgb(), w.L.Px[10 * 40 + 5]);

            w.Key(Keys.Y);
            // The history brush paints back the white of an earlier state. A layer created
            // afterwards has no earlier state and gets a status message instead.
            w.Drag(MouseButtons.Left, P(5, 10));
            Assert.Equal(Color.White.ToArgb(), w.L.Px[10 * 40 + 5]);
            w.Menu("Livello", "Nuovo livello");
            w.Drag(MouseButtons.Left, P(5, 10));
            Assert.StartsWith("Per questo livello non c'è uno stato precedente", w.Status);
        }
    }

    [Fact]
    public void PenNodesAndPathsPanel()
    {
        using (var w = Open())
        {
            w.Key(Keys.P);
            // Three clicks followed by a click on the first node close the path with 3 nodes.
            foreach (var p in new[] { P(5, 5), P(25, 5), P(25, 25) }) w.Drag(MouseButtons.Left, p);
            w.Drag(MouseButtons.Left, P(5, 5));
            Assert.Single(w.Doc.Paths);
            PathItem path = w.Doc.Paths[0];
            Assert.True(path.Closed);
            Assert.Equal(3, path.Nodes.Count);
            w.Key(Keys.A);
            // The node tool drags the third node from (25,25) through (30,28) to (35,28).
            w.Drag(MouseButtons.Left, P(25, 25), P(30, 28), P(35, 28));
            Assert.Equal(P(35, 28), w.Doc.Paths[0].Nodes[2].P);
            // Ctrl+Enter turns the path into a selection, and "Annulla" removes that selection
            // again.
            w.Key(Keys.Control | Keys.Enter);
            Assert.NotNull(w.Doc.Sel);
            var list = w.Get<ListBox>("pathList");
            Assert.Equal(1, list.Items.Count);
            w.Menu("Modifica", "Annulla");
            Assert.Null(w.Doc.Sel);
            var pp = w.Get<Panel>("pathsPanel");
            Func<string, Button> btn = t => pp.Controls.OfType<Button>().First(b => b.Text == t);
            // The panel buttons are found by glyph. In order they duplicate the path, toggle
            // whether it is closed, delete it, turn it into a selection and switch to the pen
            // tool.
            btn("⧉").PerformClick(); Win.Pump(2);
            Assert.Equal(2, w.Doc.Paths.Count);
            btn("⬭").PerformClick(); Win.Pump(2);
            Assert.False(w.Doc.Paths[w.Doc.PathSel].Closed);
            btn("✕").PerformClick(); Win.Pump(2);
            Assert.Single(w.Doc.Paths);
            btn("Tracciato → selezione").PerformClick(); Win.Pump(2);
            Assert.NotNull(w.Doc.Sel);
            btn("✒").PerformClick(); Win.Pump(2);
            Assert.Equal(PhotoEditor.TPen, w.Get<int>("tool"));
            // An open path with handles on its ends closes its selection with a straight line,
            // not with a curve from the last node's out handle to the first node's in handle.
            w.Drag(MouseButtons.Left, P(5, 20), P(5, 10));
            w.Drag(MouseButtons.Left, P(20, 5));
            w.Drag(MouseButtons.Left, P(35, 20), P(35, 30));
            w.Key(Keys.Control | Keys.Enter);
            Assert.Equal(255, w.Doc.Sel[15 * 40 + 20]);
            Assert.Equal(0, w.Doc.Sel[24 * 40 + 20]);
        }
    }

    [Fact]
    public void LayersPanelRowsButtonsOpacityBlendLock()
    {
        using (var w = Open())
        {
            w.Menu("Livello", "Nuovo livello");
            var list = w.Get<LayerList>("layersCtl");
            // mouse invokes a protected Control handler on the layer list with a left-button event
            // at (x,y).
            Action<string, int, int> mouse = (name, x, y) => typeof(Control).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(list, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
            // Rows from the top: the new layer (row 0), the background (row 1).
            mouse("OnMouseDown", 150, 46 + 20); mouse("OnMouseUp", 150, 46 + 20);
            Assert.Equal(0, w.Doc.Cur);
            mouse("OnMouseDown", 10, 46 + 20);
            Assert.False(w.Doc.Layers[0].Visible);
            mouse("OnMouseDown", 10, 46 + 20);
            // Pressing on row 1, dragging to y = 0 and releasing moves the background above the
            // new layer. The layer at index 1 is then "Sfondo", and Cur follows it to 1.
            mouse("OnMouseDown", 150, 46 + 20); mouse("OnMouseMove", 150, 20); mouse("OnMouseMove", 150, 0); mouse("OnMouseUp", 150, 0);
            Assert.Equal("Sfondo", w.Doc.Layers[1].Name);
            Assert.Equal(1, w.Doc.Cur);

            // The opacity slider pressed at 100, dragged to 45 and released: one history step.
            var op = w.Get<Slim>("layerOp");
            // slide maps v from 0..100 to x = 8 + (Width - 16) * v / 100; for a width of 116, v =
            // 45 gives x = 53.
            Action<string, int> slide = (name, v) => typeof(Control).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(op, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 8 + (int)Math.Round((op.Width - 16) * v / 100.0), 10, 0) });
            // The whole press, move and release runs inside one UndoRedo, and all three checked
            // values must read 45.
            w.UndoRedo(() => { slide("OnMouseDown", 100); slide("OnMouseMove", 45); slide("OnMouseUp", 45); Win.Pump(2); });
            Assert.Equal(new object[] { 45, 45, "45%" }, new object[] { w.L.Opacity, op.Value, w.Get<Label>("layerOpLbl").Text });
            w.Get<ComboBox>("layerBlend").SelectedIndex = 1;
            Assert.Equal(1, w.L.Blend);
            w.Get<CheckBox>("lockChk").Checked = true;
            Assert.True(w.L.LockAlpha);
            var rp = w.Get<Panel>("rightPanel");
            Func<string, Button> btn = t => rp.Controls.OfType<Button>().First(b => b.Text == t);
            // ▣ adds a mask, a click at (100,20) on row 0 sets EditMask, ⧉ duplicates (3 layers),
            // ⇩ merges down (2), ✕ deletes (1) and ＋ adds one (2).
            btn("▣").PerformClick(); Win.Pump(2);
            Assert.NotNull(w.L.Mask);
            mouse("OnMouseDown", 100, 20);
            Assert.True(w.L.EditMask);
            btn("⧉").PerformClick(); Win.Pump(2);
            Assert.Equal(3, w.Doc.Layers.Count);
            btn("⇩").PerformClick(); Win.Pump(2);
            Assert.Equal(2, w.Doc.Layers.Count);
            btn("✕").PerformClick(); Win.Pump(2);
            Assert.Single(w.Doc.Layers);
            btn("＋").PerformClick(); Win.Pump(2);
            Assert.Equal(2, w.Doc.Layers.Count);
            Win.OnDialog<InputBox>(d => Win.Ctl<TextBox>(d).Text = "Nome");
            // A double click on row 0 opens the rename box, which the handler fills with "Nome".
            typeof(Control).GetMethod("OnMouseDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(list, new object[] { new MouseEventArgs(MouseButtons.Left, 2, 150, 20, 0) });
            Win.Pump(5);
            Assert.Equal("Nome", w.L.Name);
        }
    }

    [Fact]
    public void HistoryAndColourPanelsAndStatusBar()
    {
        using (var w = Open())
        {
            w.Menu("Regola", "Inverti");
            w.Menu("Regola", "Scala di grigi");
            var hl = w.Get<ListBox>("histList");
            // The opening state plus two commands give 3 rows. A click on the second row moves
            // "hpos" to 1, the state after "Inverti", so the white at index 0 is now opaque black.
            Assert.Equal(3, hl.Items.Count);
            typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(hl, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 100, 22 + 5, 0) });
            Win.Pump(2);
            Assert.Equal(1, w.Get<int>("hpos"));
            Assert.Equal(unchecked((int)0xFF000000), w.L.Px[0]);
            // The pencil at the left of a row makes that state the history brush's source.
            typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(hl, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 10, 22 + 5, 0) });
            Win.Pump(2);
            Assert.Equal(unchecked((int)0xFF000000), ((int[])w.Call("HistPx", w.L))[0]);

            // Typing the hex text sets "fg" and the green box to 0x66, and setting the red box to
            // 255 writes back into "fg".
            w.Get<TextBox>("hexBox").Text = "#336699";
            Assert.Equal(Color.FromArgb(0x33, 0x66, 0x99).ToArgb(), w.Get<Color>("fg").ToArgb());
            Assert.Equal(0x66, (int)w.Get<NumericUpDown[]>("rgb")[1].Value);
            w.Get<NumericUpDown[]>("rgb")[0].Value = 255;
            Assert.Equal(255, w.Get<Color>("fg").R);
            // Here X makes "fg" white and D makes it black again.
            w.Key(Keys.X);
            Assert.Equal(Color.White.ToArgb(), w.Get<Color>("fg").ToArgb());
            w.Key(Keys.D);
            Assert.Equal(Color.Black.ToArgb(), w.Get<Color>("fg").ToArgb());

            // The selection (1,1)-(11,6) is 10 x 5. The mouse is moved to the screen point
            // ImgToScr gives for image (7,3), and the position label shows "7, 3".
            w.Call("SelChange", w.Doc.PolyMask(new[] { P(1, 1), P(11, 1), P(11, 6), P(1, 6) }), 0, "t");
            w.Call("CvMouseMove", null, new MouseEventArgs(MouseButtons.None, 0, (int)((PointF)w.Call("ImgToScr", P(7, 3))).X, (int)((PointF)w.Call("ImgToScr", P(7, 3))).Y, 0));
            Assert.Equal("Selezione 10 x 5", w.Get<Label>("selLbl").Text);
            Assert.StartsWith("7, 3", w.Get<Label>("posLbl").Text);
        }
    }

    [Fact]
    public void SettingsComeBackInASecondRun()
    {
        using (var w = Open())
        {
            // Each setting is changed in the first window. Typing 42 into "nHard" is read back as
            // 0.42. The 400 px width is kept once OnSplitterMoved is raised, and the export
            // choices are kept even though the dialog is cancelled.
            w.Get<NumericUpDown>("nOpac").Value = 55;
            w.Get<NumericUpDown>("nTol").Value = 21;
            w.Key(Keys.B);
            w.Set("bSize", 10f);
            w.Drag(MouseButtons.Right, P(10, 10), P(30, 12));
            Win.Type(w.Get<NumericUpDown>("nHard"), "ctrl+a 4 2 Tab");
            w.Get<Panel>("rightPanel").Width = 400;
            typeof(Splitter).GetMethod("OnSplitterMoved", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(w.F.Controls.OfType<Splitter>().Single(), new object[] { new SplitterEventArgs(0, 0, 0, 0) });
            Win.OnDialog<ExportDialog>(d => { Win.Ctl<ComboBox>(d, 0).SelectedIndex = 0; Win.Ctl<NumericUpDown>(d, 0).Value = 800; }, DialogResult.Cancel);
            w.Menu("File", "Esporta per il web...");
        }
        // Clearing the Cfg "data" field makes the second window read its values back from storage
        // rather than from memory.
        typeof(Cfg).GetField("data", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        using (var w = new Win(Path.Combine(Win.Dir, "tools.png")))
        {
            Assert.Equal(55, w.Get<int>("bOpac"));
            Assert.Equal(21, w.Get<int>("tol"));
            // The right-button drag in the first window left "bSize" above 10.
            Assert.True(w.Get<float>("bSize") > 10);
            Assert.Equal(0.42f, w.Get<float>("bHard"), 3);
            Assert.Equal(400, w.Get<Panel>("rightPanel").Width);
            int[] exp = null;
            Win.OnDialog<ExportDialog>(d => exp = new[] { Win.Ctl<ComboBox>(d, 0).SelectedIndex, (int)Win.Ctl<NumericUpDown>(d, 0).Value }, DialogResult.Cancel);
            w.Menu("File", "Esporta per il web...");
            Assert.Equal(new[] { 0, 800 }, exp);
        }
    }
}
