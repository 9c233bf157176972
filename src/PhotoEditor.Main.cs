/*
 * Part of the main editor form. It applies a levels correction with a histogram and live preview,
 * runs blur, sharpen and noise filters through the shared adjustment runner, and routes keyboard
 * shortcuts so that typed text in input boxes is left alone. It also shows the shortcut help box
 * and exposes layer actions by index. Main either runs a headless render or test mode chosen by
 * the first argument, or checks the licence, shows a splash and starts the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Linq;

partial class PhotoEditor : Form
{
    /// <summary>
    /// Display labels for the tools, each with its shortcut key in parentheses; the clone stamp
    /// label also carries the Ctrl-click hint.
    /// </summary>
    static readonly string[] ToolNames = new string[] {
        "Sposta (V)", "Selezione rettangolare (M)", "Selezione a poligono / lazo (L)",
        "Bacchetta magica (W)", "Pennello (B)", "Gomma (E)", "Contagocce (I)",
        "Secchiello (G)", "Testo (T)", "Timbro clone (S): tieni Ctrl e clicca per scegliere il punto da copiare",
        "Pennello storia (Y)", "Deformazione a griglia", "Penna (P)", "Modifica nodi (A)"
    };
    public Document CurrentDoc { get { return doc; } }

    class LinkState { public double X, Y, Scale, Rot; }

    class OvLayerFloat { public int[] Px; public int W, H; }

    /// <summary>
    /// Pixel arrays keyed by the Layer object itself, together with the width and height they were
    /// taken at.
    /// </summary>
    class HistSnap
    {
        public Dictionary<Layer, int[]> Px = new Dictionary<Layer, int[]>();
        public int W, H;
    }

    /// <summary>
    /// Levels on the current layer, limited to doc.WorkRect and the selection mask. The pixel-lock
    /// check is skipped when the mask is being edited, so that case reaches the mask message
    /// instead of the lock refusal.
    /// </summary>
    void AdjLevels()
    {
        if (doc != null && doc.Current != null && !EditingMask && !PixelsEditable(doc.Current, "applicare questa correzione")) return;
        if (EditingMask)
        {
            SetStatus("Sei sulla maschera: clicca l'anteprima del livello per applicare le correzioni ai pixel.");
            return;
        }
        if (doc == null || doc.Current == null) return;
        // Commit any floating content before the pixels are copied, so the copy, preview and undo
        // patch all see the same layer.
        CommitFloatSilently();
        Layer L = doc.Current;
        if (!L.Visible)
        {
            SetStatus("Il livello selezionato è nascosto.");
            return;
        }
        Rectangle r = doc.WorkRect;
        int W = doc.W;
        // Every preview, the final apply, the cancel restore and the undo patch read from this
        // copy. Because of that, previews never build on one another.
        int[] orig = (int[])L.Px.Clone();
        byte[] mask = doc.Sel;
        Document d = doc;

        // Slot 0 holds luminance with 299/587/114 weights; slots 1 to 3 hold red, green and blue.
        // For example, pure red (255,0,0) adds to luminance bin 76, because 255*299/1000 is 76.
        int[][] histogram = new int[4][];
        for (int i = 0; i < 4; i++) histogram[i] = new int[256];
        for (int y = r.Top; y < r.Bottom; y++)
            for (int x = r.Left; x < r.Right; x++)
            {
                int idx = y * W + x;
                // Any non-zero mask byte counts the pixel fully in the histogram. Fully
                // transparent pixels are skipped on the next check.
                if (mask != null && mask[idx] == 0) continue;
                int c = orig[idx];
                if ((c >> 24 & 255) == 0) continue;
                int cr = c >> 16 & 255, cg = c >> 8 & 255, cb = c & 255;
                histogram[0][(cr * 299 + cg * 587 + cb * 114) / 1000]++;
                histogram[1][cr]++;
                histogram[2][cg]++;
                histogram[3][cb]++;
            }

        // The dialog calls this with each new curve. It rewrites L.Px from orig inside r, puts the
        // original alpha back when alpha is locked, and recomposes only r.
        Action<Func<int, int>> preview = f =>
        {
            Img.Apply(orig, L.Px, W, r, mask, f);
            if (L.LockAlpha) RestoreAlpha(L.Px, orig, r, W);
            L.Touch();
            d.Compose(r);
            cv.Invalidate();
        };

        using (LevelsDialog dlg = new LevelsDialog(histogram, preview))
        {
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                // An identity model adds no history entry.
                if (dlg.Model.IsIdentity) return;
                Img.Apply(orig, L.Px, W, r, mask, dlg.Model.ToFunc());
                if (L.LockAlpha) RestoreAlpha(L.Px, orig, r, W);
                L.Touch();
                d.Compose(r);
                // The untouched copy goes into the undo patch, so "Livelli" can be undone for
                // rectangle r.
                PushPatch("Livelli", L, r, orig, null, null);
            }
            else
            {
                // On cancel, only the rows of r are copied back, since previews change nothing
                // outside r.
                for (int y = r.Top; y < r.Bottom; y++)
                    Array.Copy(orig, y * W + r.X, L.Px, y * W + r.X, r.Width);
                L.Touch();
                d.Compose(r);
                cv.Invalidate();
                layersCtl.Invalidate();
            }
        }
    }

    void FilBlur()
    {
        // The radius runs from 0 to 100 with a default of 3. The lambda's last argument carries
        // the slider values in the order the params are listed.
        RunAdjust("Sfocatura gaussiana",
            new AdjParam[] { new AdjParam("Raggio (px)", 0, 100, 3, 1).Curve(3) },
            (s, d, W, H, r, m, v) => Img.Blur(s, d, W, H, r, m, v[0]));
    }

    void FilSharpen()
    {
        // The sliders are listed as amount then radius, but Img.Sharpen takes the radius (v[1])
        // before the amount (v[0]).
        RunAdjust("Maschera di nitidezza",
            new AdjParam[] { new AdjParam("Quantità", 0, 5, 1, 1), new AdjParam("Raggio (px)", 0.5, 20, 1.5, 1) },
            (s, d, W, H, r, m, v) => Img.Sharpen(s, d, W, H, r, m, v[1], v[0]));
    }

    void FilNoise()
    {
        // The amount is truncated to an int before reaching Img.Noise.
        RunAdjust("Aggiungi rumore",
            new AdjParam[] { new AdjParam("Quantità", 0, 100, 15, 0) },
            (s, d, W, H, r, m, v) => Img.Noise(s, d, W, r, m, (int)v[0], false));
    }

    /// <summary>
    /// Text-entry controls get first claim on editing keys. Tool letters apply only with a document
    /// open, and anything unhandled goes to the base processing.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys k)
    {
        Control ac = ActiveControl;
        bool typing = ac is TextBox || ac is NumericUpDown || ac is ComboBox
            || (ac != null && ac.GetContainerControl() is Form && ac is UpDownBase);
        Control fc = FocusedControl();
        // ActiveControl can be a container, so the innermost focused control is checked too. This
        // catches boxes nested inside user controls.
        if (fc is TextBox || fc is NumericUpDown || fc is ComboBox) typing = true;
        if (typing)
        {
            switch (k)
            {
                case Keys.Control | Keys.C:
                case Keys.Control | Keys.V:
                case Keys.Control | Keys.X:
                case Keys.Control | Keys.Z:
                case Keys.Control | Keys.A:
                case Keys.Delete:
                case Keys.Back:
                    // Returning false leaves copy, paste, cut, undo, select-all, Delete and
                    // Backspace to the text control, instead of running the form's menu shortcuts.
                    return false;
            }
            return base.ProcessCmdKey(ref msg, k);
        }
        if (doc != null)
        {
            switch (k)
            {
                case Keys.V: SetTool(TMove); return true;
                case Keys.M: SetTool(TRect); return true;
                case Keys.L: SetTool(TPoly); return true;
                case Keys.W: SetTool(TWand); return true;
                case Keys.B: SetTool(TBrush); return true;
                case Keys.E: SetTool(TEraser); return true;
                case Keys.I: SetTool(TDrop); return true;
                case Keys.G: SetTool(TFill); return true;
                case Keys.S: SetTool(TClone); return true;
                case Keys.T: SetTool(TText); return true;
                case Keys.Y: SetTool(THist); return true;
                case Keys.OemPipe: ToggleMaskView(); return true;
                case Keys.X: SwapColors(); return true;
                case Keys.D:
                    fg = Color.Black;
                    bgc = Color.White;
                    RefreshColorUi();
                    return true;
                case Keys.OemOpenBrackets:
                    // Shrinking is at least 1 px, and steps faster at large sizes. For example, 20
                    // becomes 16 (20*0.85-1); with ] it becomes 24.6 (20*1.18+1), capped at 2000.
                    bSize = Math.Max(1f, bSize * 0.85f - 1f);
                    SyncBrushUi();
                    cv.Invalidate();
                    return true;
                case Keys.OemCloseBrackets:
                    bSize = Math.Min(2000f, bSize * 1.18f + 1f);
                    SyncBrushUi();
                    cv.Invalidate();
                    return true;
                case Keys.P: SetTool(TPen); return true;
                case Keys.A: SetTool(TNode); return true;
                case Keys.Delete:
                    // Delete removes a node only for the pen or node tool when a node is selected.
                    // Otherwise it falls through to the base processing.
                    if ((tool == TPen || tool == TNode) && pSel != null) { DeleteNode(); return true; }
                    break;
                case Keys.Control | Keys.Enter:
                    if ((tool == TPen || tool == TNode) && CurPath != null) { PathToSelection(CurPath); return true; }
                    break;
                case Keys.Enter:
                    // Enter is tried in priority order: the path tools first, then the floating
                    // content, then closing a polygon of at least three points.
                    if (PathKey(true)) return true;
                    if (fActive) { CommitFloat(); return true; }
                    if (pPoly.Count >= 3) { FinishPoly(); return true; }
                    break;
                case Keys.Escape:
                    // Escape uses the same order. Last, it discards an unfinished polygon or
                    // leaves selection mode 5, and releases the mouse capture.
                    if (PathKey(false)) return true;
                    if (fActive) { CancelFloat(); return true; }
                    if (pPoly.Count > 0 || selMode == 5)
                    {
                        pPoly.Clear();
                        selMode = 0;
                        cv.Capture = false;
                        cv.Invalidate();
                        return true;
                    }
                    break;
            }
        }
        return base.ProcessCmdKey(ref msg, k);
    }

    // Under Mono a NumericUpDown is a container control whose own ProcessCmdKey runs the menu
    // shortcuts before the key reaches the form, so in this window its boxes hand the key to the
    // form's rule above first.
    internal class NumBox : NumericUpDown
    {
        /// <summary>
        /// Outside a PhotoEditor window, the box keeps NumericUpDown's own key handling.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys k)
        {
            PhotoEditor f = FindForm() as PhotoEditor;
            return f != null ? f.ProcessCmdKey(ref msg, k) : base.ProcessCmdKey(ref msg, k);
        }
    }

    /// <summary>
    /// Follows the ActiveControl chain down through nested ContainerControls, and returns the
    /// deepest control that has focus.
    /// </summary>
    Control FocusedControl()
    {
        Control c = ActiveControl;
        while (c is ContainerControl && ((ContainerControl)c).ActiveControl != null)
            c = ((ContainerControl)c).ActiveControl;
        return c;
    }

    void ShowHelp()
    {
        MessageBox.Show(this,
            "STRUMENTI\nV Sposta   M Selezione rettangolare   L Poligono / lazo   W Bacchetta magica\nB Pennello   E Gomma   I Contagocce   G Secchiello   T Testo   S Timbro   Y Pennello storia\n\n" +
            "PENNELLO\nTasto destro + trascina: sinistra/destra = dimensione, su/giù = durezza\n[ e ] cambiano la dimensione.  Ctrl (o Alt) + clic = contagocce al volo\n\n" +
            "SELEZIONE E TRASFORMAZIONE\nMaiusc = aggiungi, Alt = sottrai.  Ctrl+T = trasformazione libera.\nAngoli = ridimensiona, appena fuori dagli angoli = ruota, Ctrl + angolo = deforma.\nInvio = applica, Esc = annulla\n\n" +
            "PENNELLO STORIA (Y)\nNel pannello Storia a destra: clic su una voce = momento da cui ridipingere, doppio clic = torna a quel punto.\n\n" +
            "DEFORMAZIONE A GRIGLIA\nModifica > Deformazione a griglia: trascina un punto o un'area, clic su una linea = nuova divisione, tasto destro = altre opzioni,\ntrascina nel vuoto = scegli i punti (Ctrl+A = tutti): le maniglie del gruppo ruotano (tonda) e ingrandiscono (quadrati).\n\n" +
            "VISTA\nRotella = zoom, Spazio + trascina (o tasto centrale) = sposta\nCtrl+0 adatta, Ctrl+1 dimensioni reali\n\n" +
            "COLORI\nX scambia primo piano e sfondo, D = nero/bianco",
            "Scorciatoie - Nice Photo Editor", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
    }

    /// <summary>
    /// Public wrappers that let code outside the form run the private layer actions, given a layer
    /// index.
    /// </summary>
    public void ToggleVisiblePublic(int i) { ToggleVisible(i); }
    public void SelectLayerPublic(int i) { SelectLayer(i); }
    public void MoveLayerToPublic(int from, int to) { MoveLayerTo(from, to); }
    public void RenameLayerPublic(int i) { RenameLayer(i); }
    public void EditLinkedPublic(int i) { EditLinked(i); }

    [STAThread]
    static void Main(string[] args)
    {
        // Headless render: open args[1], compose all layers, copy the composite into a 32-bit ARGB
        // bitmap and save it as PNG to args[2]. Any exception's text is written to args[2] plus
        // ".err" instead.
        if (args.Length >= 3 && args[0] == "--vectortest")
        {
            try
            {
                using (Document d = FileIO.Open(args[1]))
                {
                    d.Compose();
                    Bitmap bmp = new Bitmap(d.W, d.H, PixelFormat.Format32bppArgb);
                    BitmapData bd = bmp.LockBits(new Rectangle(0, 0, d.W, d.H), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    // The count passed is the number of ints in Comp, one per pixel. This fills
                    // the locked bitmap buffer directly.
                    Marshal.Copy(d.Comp, 0, bd.Scan0, d.Comp.Length);
                    bmp.UnlockBits(bd);
                    bmp.Save(args[2], ImageFormat.Png);
                }
            }
            catch (Exception ex)
            {
                File.WriteAllText(args[2] + ".err", ex.ToString());
            }
            return;
        }
        // The test modes return before visual styles, the licence check or any window. The lama
        // mode needs at least seven arguments and receives all of them.
        if (args.Length >= 2 && args[0] == "--selftest") { SelfTest.Run(args[1]); return; }
        if (args.Length >= 2 && args[0] == "--selftest-fx") { SelfTest.RunFx(args[1]); return; }
        if (args.Length >= 7 && args[0] == "--selftest-lama") { SelfTest.RunLama(args); return; }
        if (args.Length >= 2 && args[0] == "--selftest-link") { SelfTest.RunLink(args[1]); return; }
        if (args.Length >= 3 && args[0] == "--selftest-q") { SelfTest.RunQuality(args.Skip(2).ToArray(), args[1]); return; }
        if (args.Length >= 2 && args[0] == "--selftest-refine") { SelfTest.RunRefine(args[1]); return; }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // If the licence check fails, the program exits before any window is created.
        if (!NiceLicense.Check("photo", "Nice Photo Editor")) return;
        SplashForm sp = null;
        // A splash that fails to open does not stop start-up. DoEvents lets it paint before the
        // slower form constructor runs, and it closes once the main form is first shown.
        try
        {
            sp = new SplashForm();
            sp.Show();
            Application.DoEvents();
        }
        catch { }
        PhotoEditor f = new PhotoEditor(args);
        f.Shown += (s, e) =>
        {
            if (sp != null) sp.Close();
        };
        Application.Run(f);
    }
}
