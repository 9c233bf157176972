/*
 * Manages image layers linked to external files, and converts between screen and image coordinates
 * for zooming and panning. A linked layer keeps a LinkedSrc that holds position, scale and
 * rotation. RenderLinked warps that source into the layer's pixels and recomposes only the area
 * that changed. A timer reloads a layer when its file's write time moves forward. Mouse handlers
 * (LinkedDown, then LinkedMove, then LinkedUp) and the scale and rotation boxes change the
 * transform, and each change that actually alters it becomes one undo entry. All screen mapping
 * uses the shared zoom z and offsets ox and oy.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

internal partial class PhotoEditor : Form
{
    /// <summary>
    /// Integer tool ids kept in `tool`; the linked-layer controls appear only when `tool` is TMove,
    /// and inserting a linked file switches to it.
    /// </summary>
    public const int TMove = 0;
    public const int TRect = 1;
    public const int TPoly = 2;
    public const int TWand = 3;
    public const int TBrush = 4;
    public const int TEraser = 5;
    public const int TDrop = 6;
    public const int TFill = 7;
    public const int TText = 8;
    public const int TClone = 9;
    /// <summary>
    /// Screen-pixel distance from the nearest quad corner within which a press or hover outside the
    /// quad means rotate. Corner handles are tested first, with a 9 px box on each axis.
    /// </summary>
    private const double RotZone = 40d;
    // Tool indices in the order of the tool bar (BuildTools, ToolNames); the later tools follow.
    enum Tools { Move, Select, Lasso, MagicWand, Brush, Eraser, Pipette, Fill, Text, Clone }
    public const int THist = 10;
    public const int TWarp = 11;
    private const long HistMaxPx = 90000000L;
    private const float WarpPreviewScale = 0.5f;
    public const int TPen = 12;
    public const int TNode = 13;

    /// <summary>
    /// Polling timer for linked files; linkChecking stops a tick from starting while another tick
    /// is still inside its loop.
    /// </summary>
    private System.Windows.Forms.Timer linkTimer;
    private bool linkChecking;
    /// <summary>
    /// Drag mode for a linked layer: 0 idle, 1 move, 2 scale from a corner, 3 rotate around the
    /// centre.
    /// </summary>
    private int lkMode;
    /// <summary>
    /// Transform, press point (image coordinates), centre, centre distance and angle captured at
    /// press time; every LinkedMove step is computed from these, not from the previous step.
    /// </summary>
    private LinkState lkStart;
    private PointF lkM0;
    private PointF lkC0;
    private double lkDist0;
    private double lkAng0;
    private LinkedSrc lkSrc;
    private Layer lkLayer;
    private NumericUpDown nLkScale;
    private NumericUpDown nLkRot;
    private Label lLkScale;
    private Label lLkRot;
    private bool linkUiShown;
    /// <summary>
    /// View transform: screen = (ox, oy) + image * z, so (ox, oy) is where image pixel (0, 0) lands
    /// on screen.
    /// </summary>
    private float z = 1;
    private float ox;
    private float oy;
    private bool panningView;
    private Point panStart;
    private float panOx;
    private float panOy;
    private Bitmap checkTile;
    private TextureBrush checkBrush;
    private Point mouse;
    private bool mouseIn;
    private Cursor blankCur;
    private bool adjusting;
    private Point adjStart;
    private Point adjAnchor;
    private float adjSize0;
    private float adjHard0;
    private bool cloneSet;
    private bool cloneOffsetSet;
    private bool cloneAligned = true;
    private bool cloneAll;
    private PointF cloneSrc;
    private int cloneDx;
    private int cloneDy;
    private int[] cloneBuf;
    private bool stroking;
    private bool sMaskMode;
    private byte[] sBaseM;
    private int sGray;
    private int[] sBase;
    private byte[] sCov;
    private Rectangle sDirty;
    private Rectangle evDirty;
    private PointF sLast;
    private Layer sLayer;
    private int selMode;
    private PointF selA;
    private PointF selB;
    private PointF selM0;
    private PointF selC0;
    private PointF[] selQ0;
    private double selDist0;
    private double selAng0;
    private int selCorner;
    private int selOp;
    private bool polyDragged;
    private readonly List<PointF> pPoly = new List<PointF>();
    private bool fActive;
    private OvLayerFloat fl;
    private PointF[] fQuad;
    private int[] fBase;
    private int[] fBefore;
    private Rectangle fHole;
    private Rectangle fDirty;
    private Layer fLayer;
    private byte[] fSelBefore;
    private HistSnap histOpen;
    private HistSnap histSel;
    private long histSrcId;
    private string histSrcLabel;
    private int[] histBuf;
    private ListBox histList;
    private Label histHint;
    private long histIdSeq;
    private bool wOn;
    private bool wLive;
    private WarpMesh wMesh;
    private WarpMesh wMesh0;
    private readonly HashSet<int> wSel = new HashSet<int>();
    private int wDrag;
    private int wLineIdx;
    private int wPullI;
    private int wPullJ;
    private bool wLineCol;
    private bool wMoved;
    private double wLineT;
    private double wAng0;
    private double wDist0;
    private double wPullS;
    private double[] wPullW;
    private PointF wDown;
    private PointF wMarqB;
    private PointF wCen;
    private PointF[,] wP0;
    private Point wDownScr;
    private Bitmap wPrev;
    private Point wPrevPos;
    private int[] wSm;
    private int wSmW;
    private int wSmH;
    private float wSmK;
    private NumericUpDown nWCols;
    private NumericUpDown nWRows;
    private Button btnWAll;
    private Button btnWNone;
    private Button btnWReset;
    private Label lWCols;
    private Label lWRows;
    private Label warpHint;
    private Control[] warpCtrls;
    private int penSub;
    private Button[] optPen;
    private Cursor curPen;
    private Cursor curAdd;
    private Cursor curDel;
    private Cursor curConv;
    private int pSegI;
    private double pSegT;
    private readonly HashSet<PNode> pMulti = new HashSet<PNode>();
    private PointF pMqA;
    private PointF pMqB;
    private bool pAlt;
    private int pDrag;
    private PNode pSel;
    private List<PathItem> pBefore;
    private int pBeforeSel;
    private bool pMoved;
    private string pDragName;
    private ListBox pathList;
    private Panel pathsPanel;
    private Button tabLayers;
    private Button tabPaths;
    private List<Control> layerBlock = new List<Control>();
    private bool pathsTab;
    private bool pathUiSet;
    private Document doc;
    private string docName;
    private CanvasCtl cv;
    private readonly ToolTip tips = new ToolTip();
    private int tool;
    private int prevTool;
    private Color fg = Color.Black;
    private Color bgc = Color.White;
    private bool editBg;
    private float bSize;
    private float bHard;
    private int bOpac;
    private int tol;
    private bool contiguous = true;
    private MenuStrip menu;
    private Panel toolPanel;
    private Panel optPanel;
    private Panel rightPanel;
    private Panel header;
    private Panel statusBar;
    private Label zoomLbl;
    private Label statusLbl;
    private Label posLbl;
    private Label selLbl;
    private Label toolNameLbl;
    private LayerList layersCtl;
    private Slim layerOp;
    private Label layerOpLbl;
    private ComboBox layerBlend;
    /// <summary>
    /// Set while code writes control values, so the ValueChanged handlers do not treat the write as
    /// user input.
    /// </summary>
    private bool uiSet;
    private CheckBox lockChk;
    private HsvPicker picker;
    private TextBox hexBox;
    private NumericUpDown[] rgb;
    private Button fgBtn;
    private Button bgBtn;
    private Button[] toolBtns;
    private Slim sSize;
    private Slim sHard;
    private Slim sOpac;
    private Slim sTol;
    private Label lSize;
    private Label lHard;
    private Label lOpac;
    private Label lTol;
    private CheckBox chkContig;
    private CheckBox chkAlign;
    private CheckBox chkAllL;
    private Button applyBtn;
    private Button cancelBtn;
    private Control[] optSel;
    private readonly List<HAction> hist = new List<HAction>();
    private int hpos;
    private bool cvInit;
    private Panel cvHost;
    private DarkScroll hs;
    private DarkScroll vs;
    private bool syncingScroll;
    private BusyBar busyBar;
    private System.Windows.Forms.Timer busyTimer;
    private DateTime busyStart;
    private double busyExpect;
    private string busyText;
    private NumericUpDown nSize;
    private NumericUpDown nHard;
    private NumericUpDown nOpac;
    private NumericUpDown nTol;
    private Control[] grpSize;
    private Control[] grpHard;
    private Control[] grpOpac;
    private Control[] grpTol;
    private Button deselBtn;
    private Button refineBtn;
    private Button removeBtn;
    private bool deselShown;
    private ShadowFx fxClipDrop;
    private ShadowFx fxClipInner;
    private bool fxClipFull;
    private bool removing;
    private bool aiBusy;
    private Rectangle lastCopyRect;
    private uint lastCopySeq;

    /// <summary>
    /// Win32 imports for icon handles and GDI object release.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetIconInfo")]
    private static extern bool GetIconInfo(IntPtr h, out ICONINFO ii);
    [DllImport("user32.dll", EntryPoint = "CreateIconIndirect")]
    private static extern IntPtr CreateIconIndirect(ref ICONINFO ii);
    [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
    private static extern bool DestroyIcon(IntPtr h);
    [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
    private static extern bool DeleteObject(IntPtr h);

    /// <summary>
    /// Checks every 1.5 s whether a linked file was rewritten, and reloads that layer. Ticks are
    /// skipped during a floating selection or a brush stroke, so a reload cannot change pixels in
    /// the middle of those edits.
    /// </summary>
    private void StartLinkWatch()
    {
        linkTimer = new System.Windows.Forms.Timer(); linkTimer.Interval = 1500;
        linkTimer.Tick += (s, e) => {
            if (doc == null || linkChecking || fActive || stroking) return;
            linkChecking = true;
            try {
                // Iterates over a copy, so layers added or removed during a reload do not break
                // the loop.
                foreach (var L in doc.Layers.ToArray()) {
                    var link = L.Linked; if (link == null || !System.IO.File.Exists(link.Path)) continue;
                    var ticks = System.IO.File.GetLastWriteTimeUtc(link.Path).Ticks;
                    // A zero stamp means no write time has been recorded yet: the first tick only
                    // stores it and does not reload.
                    if (link.StampTicks != 0 && ticks > link.StampTicks) {
                        try {
                            // Opening and closing the file with shared read/write checks that it
                            // can be read yet. If the writer still holds it, the IOException is
                            // ignored, this code leaves the stamp as it was, and a later tick
                            // compares again.
                            using (var probe = System.IO.File.Open(link.Path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite)) { }
                            link.Reload(); RenderLinked(L); doc.Dirty = true; UpdateTitle(); cv.Invalidate(); layersCtl.Invalidate();
                            SetStatus("Il livello \"" + L.Name + "\" è stato aggiornato dal file modificato.");
                        } catch (IOException) { }
                    } else if (link.StampTicks == 0 && ticks != 0) link.StampTicks = ticks;
                }
            } finally { linkChecking = false; }
        };
        linkTimer.Start();
    }
    private bool CurLinked { get { return doc != null && doc.Current != null && doc.Current.Linked != null; } }

    // (x, y, scala, rotazione)
    static LinkState LS(LinkedSrc s) { return new LinkState { X = s.X, Y = s.Y, Scale = s.Scale, Rot = s.Rot }; }
    static void SetLS(LinkedSrc s, LinkState st) { s.X = st.X; s.Y = st.Y; s.Scale = st.Scale; s.Rot = st.Rot; }

    /// <summary>
    /// Re-renders a linked layer from its source at the current transform. It clears the previous
    /// bounding box, writes the warped pixels into the new box, and recomposes the union. Example:
    /// old box (10,10,100,50) and new box (20,10,100,50) recompose (10,10,110,50).
    /// </summary>
    private void RenderLinked(Layer L)
    {
        var src = L.Linked;
        if (src == null || !src.EnsureLoaded()) return;
        int W = doc.W, H = doc.H;
        int sw, sh; var spx = src.ForScale(out sw, out sh);
        Rectangle old = src.LastBox;
        // With no known previous box, or a layer size that no longer matches the document, the
        // whole layer is reset and the whole canvas counts as dirty.
        if (!src.BoxKnown || L.Px.Length != W * H) {
            if (L.Px.Length != W * H) L.Px = new int[W * H]; else Array.Clear(L.Px, 0, L.Px.Length);
            old = new Rectangle(0, 0, W, H);
        } else { Rectangle o = Rectangle.Intersect(old, new Rectangle(0, 0, W, H)); for (int y = o.Top; y < o.Bottom; y++) Array.Clear(L.Px, y * W + o.X, o.Width); }
        Rectangle box;
        var warped = Img.Warp(spx, sw, sh, src.Quad(), W, H, out box);
        if (warped != null) {
            // The warp result is a packed box.Width × box.Height buffer, copied row by row at the
            // box offset.
            for (int y = 0; y < box.Height; y++) Array.Copy(warped, y * box.Width, L.Px, (box.Y + y) * W + box.X, box.Width);
            src.LastBox = box;
        } else src.LastBox = Rectangle.Empty;
        src.BoxKnown = true; L.Touch();
        doc.Compose(old.IsEmpty ? box : box.IsEmpty ? old : Rectangle.Union(old, box));
    }

    private void InsertLinked()
    {
        if (doc == null) return;
        // A floating selection is committed first, so it does not stay pending over the new layer.
        CommitFloatSilently();
        using (var dlg = new OpenFileDialog {
            Filter = "Tutte le immagini|*.npe;*.psd;*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff;*.svg;*.svgz;*.ai;*.pdf|Progetto Nice Photo Editor|*.npe|Photoshop|*.psd|Vettoriali (SVG, AI, PDF)|*.svg;*.svgz;*.ai;*.pdf|PNG|*.png|JPEG|*.jpg;*.jpeg|WebP|*.webp|Tutti i file|*.*",
            Title = "Inserisci un file collegato come livello",
            InitialDirectory = Cfg.GetStr("OpenDir", null) }) {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            Cfg.Set("OpenDir", Path.GetDirectoryName(dlg.FileName));
            AddLinked(dlg.FileName);
        }
    }

    /// <summary>
    /// Loads the file and adds it as a linked layer above the current one, centred and scaled to
    /// fit. A read failure only sets the status; an exception shows a message. In both cases no
    /// layer is added.
    /// </summary>
    private void AddLinked(string path)
    {
        var src = new LinkedSrc { Path = path };
        try {
            Cursor = Cursors.WaitCursor;
            if (!src.EnsureLoaded()) { SetStatus("Non riesco a leggere il file."); return; }
        } catch (Exception ex) {
            MessageBox.Show(this, "Non riesco ad aprire il file:\n" + ex.Message, "Nice Photo Editor", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return;
        } finally { Cursor = Cursors.Default; }
        // Fits the source within 80% of the canvas and never enlarges it. Example: a 2000×1000
        // source on a 1000×800 canvas gives min(0.5, 0.8) = 0.5, then 0.8 × 0.5 = 0.4.
        src.Scale = Math.Min(1d, 0.8 * Math.Min((double)doc.W / src.W, (double)doc.H / src.H));
        src.X = doc.W / 2d;
        src.Y = doc.H / 2d;
        var L = new Layer(Path.GetFileNameWithoutExtension(path), doc.W, doc.H);
        L.Linked = src;
        AddLayerObj(L, "Inserisci file collegato", doc.Cur + 1);
        // Rendering happens after the layer is added, since RenderLinked reads doc.W and doc.H and
        // writes into L.Px.
        RenderLinked(L);
        SetTool(TMove);
        UpdateLinkUi();
        SetStatus("File collegato inserito: trascina per spostarlo, un angolo per ingrandirlo, appena fuori da un angolo per ruotarlo. Doppio clic sul livello = modifica il file.");
    }

    /// <summary>
    /// Detaches the file link from the current layer and keeps the pixels already rendered. Undo
    /// reattaches the same LinkedSrc object, so its transform comes back too.
    /// </summary>
    private void RasterizeLayer()
    {
        if (doc == null || doc.Current == null || doc.Current.Linked == null) return;
        var L = doc.Current;
        var old = L.Linked;
        L.Linked = null;
        RefreshLayerUi();
        UpdateLinkUi();
        Push("Rasterizza livello",
            () => { L.Linked = old; RefreshLayerUi(); UpdateLinkUi(); },
            () => { L.Linked = null; RefreshLayerUi(); UpdateLinkUi(); });
        SetStatus("Livello rasterizzato: ora si può modificare come gli altri.");
    }

    /// <summary>
    /// Returns true if L can take pixel edits. For a linked layer it asks the user first, and
    /// returns true only if L is no longer linked after the rasterize step.
    /// </summary>
    private bool PixelsEditable(Layer L, string what)
    {
        if (L == null || L.Linked == null) return true;
        if (MessageBox.Show(this, "Questo livello è un oggetto collegato al file:\n" + L.Linked.Path + "\n\nPer " + what + " va rasterizzato (poi non sarà più collegato al file). Rasterizzarlo ora?", "Nice Photo Editor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return false;
        RasterizeLayer();
        return L.Linked == null;
    }

    private void EditLinked(int idx)
    {
        if (doc == null || idx < 0 || idx >= doc.Layers.Count) return;
        var L = doc.Layers[idx];
        if (L.Linked == null) return;
        if (!File.Exists(L.Linked.Path)) {
            MessageBox.Show(this, "Il file collegato non esiste più:\n" + L.Linked.Path + "\n\nPuoi rasterizzare il livello (Livello > Rasterizza livello) per usarlo come immagine normale.", "Nice Photo Editor", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return;
        }
        try {
            // Starts this same executable with --edit-linked and the quoted path. Saves made in
            // that window are picked up by the timer in StartLinkWatch.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath, "--edit-linked \"" + L.Linked.Path + "\"") { UseShellExecute = false });
            SetStatus("File aperto in una nuova finestra: salva lì e questo livello si aggiornerà da solo.");
        } catch (Exception ex) {
            SetStatus("Non riesco ad aprire una nuova finestra: " + ex.Message);
        }
    }

    private void EditLinkedCurrent()
    {
        if (doc != null) EditLinked(doc.Cur);
    }

    /// <summary>
    /// Manual reload of the current linked layer; any exception goes to the status bar instead of a
    /// dialog.
    /// </summary>
    private void UpdateLinkedNow()
    {
        if (doc == null || doc.Current == null || doc.Current.Linked == null) return;
        var L = doc.Current;
        try {
            L.Linked.Reload();
            RenderLinked(L);
            cv.Invalidate();
            RefreshLayerUi();
            SetStatus("Livello aggiornato dal file.");
        } catch (Exception ex) {
            SetStatus("Aggiornamento non riuscito: " + ex.Message);
        }
    }

    /// <summary>
    /// Chooses the drag mode from where the press lands in screen space. A corner handle scales, a
    /// point outside the quad within RotZone of a corner rotates, and anything else moves,
    /// including presses far outside the quad.
    /// </summary>
    private void LinkedDown(PointF p, MouseEventArgs e)
    {
        var L = doc.Current;
        var src = L.Linked;
        if (!L.Visible) { SetStatus("Il livello selezionato è nascosto."); return; }
        if (!src.EnsureLoaded()) { SetStatus("Il file collegato non è raggiungibile: rasterizza il livello per usarlo come immagine normale."); return; }
        PointF[] q = ScrQuad(src.Quad());
        var m = new PointF(e.X, e.Y);
        int corner = -1;
        double nearest = double.MaxValue;
        for (int i = 0; i < 4; i++) {
            // When handle boxes overlap, the later corner wins, because the loop keeps assigning.
            if (Math.Abs(q[i].X - m.X) <= 9f && Math.Abs(q[i].Y - m.Y) <= 9f) corner = i;
            nearest = Math.Min(nearest, Dist(m, q[i]));
        }
        lkSrc = src;
        lkLayer = L;
        lkStart = LS(src);
        lkM0 = p;
        lkC0 = new PointF((float)src.X, (float)src.Y);
        if (corner >= 0) {
            lkMode = 2;
            // The distance floor prevents a divide by zero when a corner sits on the centre.
            lkDist0 = Math.Max(0.001, Dist(p, lkC0));
        } else if (!InQuad(m, q) && nearest <= RotZone) {
            lkMode = 3;
            lkAng0 = Math.Atan2(p.Y - lkC0.Y, p.X - lkC0.X);
        } else lkMode = 1;
        // Capturing the mouse keeps move events arriving when the pointer leaves the canvas
        // mid-drag.
        cv.Capture = true;
    }

    private void LinkedMove(PointF p, MouseEventArgs e)
    {
        var src = lkSrc;
        if (lkMode == 1) {
            // Moves by the total offset since the press, added to the start position.
            src.X = lkStart.X + (p.X - lkM0.X);
            src.Y = lkStart.Y + (p.Y - lkM0.Y);
        } else if (lkMode == 2) {
            // Scales by the ratio of current to initial distance from the centre, clamped to
            // 0.005–50. Example: start scale 1, pressed 100 px from the centre, now 150 px away,
            // gives 1.5.
            src.Scale = Math.Max(0.005, Math.Min(50d, lkStart.Scale * Dist(p, lkC0) / lkDist0));
        } else {
            // Image Y grows downward, so a positive angle delta turns clockwise on screen.
            double delta = Math.Atan2(p.Y - lkC0.Y, p.X - lkC0.X) - lkAng0;
            double rot = lkStart.Rot + delta * 180d / Math.PI;
            // Shift snaps to 15° steps. The angle is then wrapped into (-180, 180]; for example
            // 190 becomes -170.
            if ((Control.ModifierKeys & Keys.Shift) != 0) rot = Math.Round(rot / 15d) * 15d;
            while (rot > 180d) rot -= 360d;
            while (rot <= -180d) rot += 360d;
            src.Rot = rot;
        }
        RenderLinked(lkLayer);
        UpdateLinkUi();
        cv.Invalidate();
        layersCtl.InvalidateThumbs();
    }

    /// <summary>
    /// Ends the drag and records one undo step for the whole gesture. A drag that changed nothing
    /// adds no entry.
    /// </summary>
    private void LinkedUp()
    {
        lkMode = 0;
        cv.Capture = false;
        LinkState before = lkStart;
        LinkState after = LS(lkSrc);
        // Locals are captured instead of the lk fields, because the next drag overwrites those
        // fields while the undo closures live on.
        LinkedSrc src = lkSrc;
        Layer L = lkLayer;
        if (Math.Abs(before.X - after.X) + Math.Abs(before.Y - after.Y) + Math.Abs(before.Scale - after.Scale) + Math.Abs(before.Rot - after.Rot) < 1e-09) return;
        Push("Trasforma livello collegato",
            () => { SetLS(src, before); RenderLinked(L); UpdateLinkUi(); cv.Invalidate(); },
            () => { SetLS(src, after); RenderLinked(L); UpdateLinkUi(); cv.Invalidate(); });
    }

    /// <summary>
    /// Uses the same hit-test order as LinkedDown, so the cursor shows the action a press there
    /// would start.
    /// </summary>
    private Cursor LinkedHover(MouseEventArgs e)
    {
        PointF[] q = ScrQuad(doc.Current.Linked.Quad());
        var m = new PointF(e.X, e.Y);
        double nearest = double.MaxValue;
        for (int i = 0; i < 4; i++) {
            if (Math.Abs(q[i].X - m.X) <= 9f && Math.Abs(q[i].Y - m.Y) <= 9f) return CornerCursor(q, i);
            nearest = Math.Min(nearest, Dist(m, q[i]));
        }
        if (InQuad(m, q)) return Cursors.SizeAll;
        return nearest <= RotZone ? Cursors.Hand : Cursors.SizeAll;
    }

    private void DrawLinkedOverlay(Graphics g)
    {
        PointF[] q = ScrQuad(doc.Current.Linked.Quad());
        // A wide black outline under a thin white one keeps the frame visible on both light and
        // dark pixels.
        using (var pen = new Pen(Color.Black, 3f)) g.DrawPolygon(pen, q);
        using (var pen = new Pen(Color.White, 1.5f)) g.DrawPolygon(pen, q);
        foreach (var c in q) {
            g.FillRectangle(Brushes.White, c.X - 5f, c.Y - 5f, 10f, 10f);
            g.DrawRectangle(Pens.Black, c.X - 5f, c.Y - 5f, 10f, 10f);
        }
    }

    /// <summary>
    /// Builds the scale and rotation boxes hidden; UpdateLinkUi decides when they show.
    /// </summary>
    private void BuildLinkUi()
    {
        lLkScale = UI.Lbl("Scala (%)", 0, 14, 70, Th.Dim, Th.F9);
        nLkScale = UI.Num(0, 11, 70, 1m, 5000m, 100m, 0);
        lLkRot = UI.Lbl("Rotazione (°)", 0, 14, 100, Th.Dim, Th.F9);
        nLkRot = UI.Num(0, 11, 70, -360m, 360m, 0m, 1);
        nLkScale.ValueChanged += (s, e) => { if (uiSet || !CurLinked) return; ApplyLinkNumbers(true); };
        nLkRot.ValueChanged += (s, e) => { if (uiSet || !CurLinked) return; ApplyLinkNumbers(false); };
        foreach (Control c in new Control[] { lLkScale, nLkScale, lLkRot, nLkRot }) {
            c.Visible = false;
            optPanel.Controls.Add(c);
        }
    }

    /// <summary>
    /// Applies a value typed into one of the link boxes as an undoable transform. Unchanged values
    /// add no undo entry.
    /// </summary>
    private void ApplyLinkNumbers(bool scaleBox)
    {
        Layer L = doc.Current;
        LinkedSrc src = L.Linked;
        LinkState before = LS(src);
        // Only the box that changed is read, since the other shows its value rounded and clamped.
        // The scale box shows a percentage: 100 means scale 1.0.
        if (scaleBox) src.Scale = (double)nLkScale.Value / 100d;
        else src.Rot = (double)nLkRot.Value;
        LinkState after = LS(src);
        if (Math.Abs(before.Scale - after.Scale) + Math.Abs(before.Rot - after.Rot) < 1e-09) return;
        RenderLinked(L);
        cv.Invalidate();
        Push("Trasforma livello collegato",
            () => { SetLS(src, before); RenderLinked(L); UpdateLinkUi(); cv.Invalidate(); },
            () => { SetLS(src, after); RenderLinked(L); UpdateLinkUi(); cv.Invalidate(); });
    }

    /// <summary>
    /// Shows the link boxes only with the move tool, a linked current layer and no floating
    /// selection. While shown, it copies the transform into them.
    /// </summary>
    private void UpdateLinkUi()
    {
        if (nLkScale == null) return;
        bool show = tool == TMove && CurLinked && !fActive;
        if (show) {
            uiSet = true;
            var src = doc.Current.Linked;
            // Values are rounded and clamped to each box's range, because a NumericUpDown rejects
            // a Value outside Minimum–Maximum. uiSet stops this refresh from pushing an undo
            // entry.
            nLkScale.Value = (decimal)Math.Max(1d, Math.Min(5000d, Math.Round(src.Scale * 100d)));
            nLkRot.Value = (decimal)Math.Max(-360d, Math.Min(360d, Math.Round(src.Rot, 1)));
            uiSet = false;
        }
        // Layout is redone only when visibility actually changes.
        if (show != linkUiShown) {
            linkUiShown = show;
            LayoutOptions();
        }
    }

    /// <summary>
    /// Example: z = 2 and ox = oy = 10 map image (5, 5) to screen (20, 20); ScrToImg reverses it.
    /// </summary>
    private PointF ImgToScr(PointF p)
    {
        return new PointF(ox + p.X * z, oy + p.Y * z);
    }

    private PointF ScrToImg(PointF p)
    {
        return new PointF((p.X - ox) / z, (p.Y - oy) / z);
    }

    /// <summary>
    /// Zooms so the whole image fits with 20 px of margin per side, then centres it. Without
    /// allowEnlarge it never goes above 100%.
    /// </summary>
    private void FitView(bool allowEnlarge)
    {
        if (doc == null) return;
        // At least 50 px of room is assumed, so a tiny or minimised canvas still gives a positive
        // zoom; 0.02 is the zoom floor.
        double fx = (double)Math.Max(50, cv.ClientSize.Width - 40) / doc.W;
        double fy = (double)Math.Max(50, cv.ClientSize.Height - 40) / doc.H;
        double f = Math.Min(fx, fy);
        if (!allowEnlarge) f = Math.Min(f, 1d);
        z = (float)Math.Max(0.02, f);
        ox = (cv.ClientSize.Width - doc.W * z) / 2f;
        oy = (cv.ClientSize.Height - doc.H * z) / 2f;
        UpdateZoomUi();
        cv.Invalidate();
    }

    /// <summary>
    /// Zooms by factor while keeping the image point under scr in place. It solves ox = scr.X −
    /// img.X × z with the new z. Example: img.X = 100 at scr.X = 300, new z = 2 gives ox = 100.
    /// </summary>
    private void ZoomAt(PointF scr, float factor)
    {
        if (doc == null) return;
        PointF img = ScrToImg(scr);
        // Zoom stays within 2%–6400%; a change too small to matter returns early, skipping clamp
        // and repaint.
        float nz = Math.Max(0.02f, Math.Min(64f, z * factor));
        if (Math.Abs(nz - z) < 1e-05) return;
        z = nz;
        ox = scr.X - img.X * z;
        oy = scr.Y - img.Y * z;
        // Clamping can shift the view after the zoom, so the point under the cursor may move near
        // the edges.
        ClampView();
        UpdateZoomUi();
        cv.Invalidate();
    }

    private void SetZoomCenter(float nz)
    {
        // Converts the target zoom into a factor around the canvas centre.
        ZoomAt(new PointF(cv.ClientSize.Width / 2f, cv.ClientSize.Height / 2f), nz / z);
    }

    /// <summary>
    /// Keeps at least 80 px of the image inside the canvas on each axis. Example: w = 1000 and cw =
    /// 800 limit ox to between −920 and 720.
    /// </summary>
    private void ClampView()
    {
        if (doc == null) return;
        float margin = 80f;
        float w = doc.W * z;
        float h = doc.H * z;
        float cw = cv.ClientSize.Width;
        float ch = cv.ClientSize.Height;
        ox = Math.Max(margin - w, Math.Min(cw - margin, ox));
        oy = Math.Max(margin - h, Math.Min(ch - margin, oy));
    }

    private void UpdateZoomUi()
    {
        // Shows zoom as a rounded percentage, for example z = 0.333 gives "33%".
        if (zoomLbl != null) zoomLbl.Text = (int)Math.Round(z * 100f) + "%";
    }
}
