/*
 * Paints the rows of the history list, runs a mesh-warp tool on a lifted object, and ends with a
 * few path and pen helpers. The warp code builds and places its option controls, starts, resets
 * and ends a warp, hit-tests grid points, grid lines, group handles and the mesh interior, and
 * turns mouse gestures into point moves, area pulls, group rotation or scaling, and marquee
 * selection. The chosen points live in wSel as keys made by WKey, and wDrag holds the gesture: 1
 * point, 2 area pull, 3 marquee, 4 rotate, 5 scale, 6 line. During a drag, WarpLiveStart restores
 * the touched area of the layer once. WarpPreview then warps a downsampled copy into wPrev, which
 * DrawWarp stretches onto the canvas. On release, Recomposite redraws at full resolution.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

partial class PhotoEditor
{
    /// <summary>
    /// Owner-draw handler for histList. Row hpos is the current step: it gets the accent background
    /// and bold font. Rows after hpos are drawn dim, and the others alternate two backgrounds by
    /// index parity.
    /// </summary>
    void DrawHistItem(object sender, DrawItemEventArgs e)
    {
        // WinForms can pass -1 (for example when the list is empty), and an index may be past the
        // items, so both are skipped.
        if (e.Index < 0 || e.Index >= histList.Items.Count) return;
        Graphics g = e.Graphics;
        // The source marker is offset by one. Row 0 is marked when histSrcId is 0. Row n is marked
        // when hist[n-1].Id equals a nonzero histSrcId, so hist[2] matching marks row 3.
        bool sel = e.Index == hpos, future = e.Index > hpos;
        // Un passo di disegno con a fianco l'immagine iniziale → indicatore di modifica
        bool withSrc = e.Index == 0 ? histSrcId == 0L
            : e.Index - 1 < hist.Count && hist[e.Index - 1].Id == histSrcId && histSrcId != 0L;
        using (SolidBrush bg = new SolidBrush(sel ? Th.AccentDark
            : (e.Index % 2 == 0 ? Th.Bg0 : Color.FromArgb(20, 22, 27))))
            g.FillRectangle(bg, e.Bounds);
        // Width of the icon column. The label starts 6 px after it and is narrowed by 8 + iw, so
        // the text never overlaps the icon.
        const int iw = 18;
        string ico = withSrc ? "✎" : "";                               // ✎ = disegna nella foto
        using (Font f = new Font("Segoe UI Symbol", 9))
            TextRenderer.DrawText(g, ico, f,
                new Rectangle(e.Bounds.X + 2, e.Bounds.Y, iw, e.Bounds.Height),
                withSrc ? Th.Sel : Th.Dim, TextFormatFlags.HorizontalCenter
                | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        // Only the selected row that is not in the future gets the bold font; future rows are
        // always plain and dim.
        TextRenderer.DrawText(g, (string)histList.Items[e.Index],
            future ? Th.F8 : (sel ? Th.F8B : Th.F8),
            new Rectangle(e.Bounds.X + 6 + iw, e.Bounds.Y, e.Bounds.Width - 8 - iw, e.Bounds.Height),
            future ? Th.Dim : Th.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter
            | TextFormatFlags.NoPadding);
    }

    // Chiave di un punto della griglia (i colonna, j riga)
    static int WKey(int i, int j) { return j * 64 + i; }

    /// <summary>
    /// Creates the warp option controls once, hidden, inside optPanel. LayoutWarpOptions later
    /// shows and places them only while the warp tool is active.
    /// </summary>
    void BuildWarpOptions()
    {
        lWCols = UI.Lbl("Colonne", 0, 14, 56, Th.Dim, Th.F9);
        nWCols = UI.Num(0, 11, 46, 1, 12, 3, 0);
        lWRows = UI.Lbl("Righe", 0, 14, 44, Th.Dim, Th.F9);
        nWRows = UI.Num(0, 11, 46, 1, 12, 3, 0);
        btnWAll = UI.Btn("Tutti i punti", 0, 8, 90, 30, Th.Bg3, delegate { WarpSelectAll(); }, tips,
            "Sceglie tutti i punti (Ctrl+A): compaiono le maniglie per ruotare e ingrandire tutta la griglia", Th.F8);
        btnWNone = UI.Btn("Nessuno", 0, 8, 70, 30, Th.Bg3,
            delegate { wSel.Clear(); cv.Invalidate(); }, tips, "Toglie la scelta dei punti", Th.F8);
        btnWReset = UI.Btn("Ripristina", 0, 8, 84, 30, Th.Bg3, delegate { WarpReset(); }, tips,
            "Riporta la griglia e l'immagine come all'inizio", Th.F8);
        warpHint = UI.Lbl("Scegli due o più punti (rettangolo nel vuoto, o Maiusc + clic):" +
            " compaiono le maniglie, tonda = ruota, quadrati = scala",
            0, 14, 520, Th.Dim, Th.F8);
        warpCtrls = new Control[] { lWCols, nWCols, lWRows, nWRows, btnWAll, btnWNone, btnWReset, warpHint };
        foreach (Control c in warpCtrls) { c.Visible = false; optPanel.Controls.Add(c); }
        // Rebuilds the mesh when a spinner changes. It is skipped while uiSet is true
        // (SyncWarpSpinners writing the values) and when no warp is running. The selection is
        // cleared because its keys refer to the old grid indices.
        EventHandler resample = delegate
        {
            if (uiSet || !wOn) return;
            wMesh.Resample((int)nWCols.Value, (int)nWRows.Value);
            wSel.Clear();
            Recomposite();
            cv.Invalidate();
        };
        nWCols.ValueChanged += resample;
        nWRows.ValueChanged += resample;
    }

    /// <summary>
    /// Places the controls at fixed offsets from x = 210. The hint takes the remaining width,
    /// reserving 420 px when deselShown is true and 300 px otherwise, and never less than 120.
    /// Example: client width 1400 with deselShown false gives 1400 - 706 - 300 = 394.
    /// </summary>
    void LayoutWarpOptions()
    {
        if (warpCtrls == null) return;
        bool v = tool == TWarp;
        foreach (Control c in warpCtrls) c.Visible = v;
        if (!v) return;
        int x = 210;
        lWCols.Left = x;        nWCols.Left = x + 58;
        lWRows.Left = x + 120;  nWRows.Left = x + 166;
        btnWAll.Left = x + 230;
        btnWNone.Left = x + 326;
        btnWReset.Left = x + 402;
        warpHint.Left = x + 496;
        warpHint.Width = Math.Max(120, optPanel.ClientSize.Width - (x + 496) - (deselShown ? 420 : 300));
    }

    /// <summary>
    /// uiSet is raised so the ValueChanged handler does not resample the mesh that is being
    /// mirrored. Counts are clamped to 1..12, so a mesh that grew past 12 divisions through
    /// insertions still shows a value in that range.
    /// </summary>
    void SyncWarpSpinners()
    {
        uiSet = true;
        nWCols.Value = Math.Max(1, Math.Min(12, wMesh.NX));
        nWRows.Value = Math.Max(1, Math.Min(12, wMesh.NY));
        uiSet = false;
    }

    /// <summary>
    /// Selects every node, (NX + 1) × (NY + 1) keys. This is the set that makes the group handles
    /// appear.
    /// </summary>
    void WarpSelectAll()
    {
        if (!wOn) return;
        wSel.Clear();
        for (int j = 0; j <= wMesh.NY; j++)
            for (int i = 0; i <= wMesh.NX; i++) wSel.Add(WKey(i, j));
        cv.Invalidate();
    }

    // Attiva la deformazione dal comando: prima lo strumento, poi la deformazione.
    void StartWarp()
    {
        if (doc == null) return;
        // When the warp tool is not current, this only switches tools. BeginWarp runs here only
        // when the tool is already current and nothing is lifted.
        if (tool != TWarp) SetTool(TWarp);
        else if (!fActive) BeginWarp();
    }

    // Solleva l'oggetto da deformare; la griglia copre il buco lasciato.
    void BeginWarp()
    {
        // Lift must succeed before any warp state is set. The mesh is fitted to fHole in the
        // coordinates of fl's W × H pixels.
        if (doc == null || fActive) return;
        if (!Lift()) return;
        wOn = true;
        wLive = false;
        wSel.Clear();
        wDrag = 0;
        wMesh = new WarpMesh((int)nWCols.Value, (int)nWRows.Value,
            new RectangleF(fHole.X, fHole.Y, fHole.Width, fHole.Height), fl.W, fl.H);
        // Snapshot taken right after creation, so WarpReset can return to this exact grid.
        wMesh0 = wMesh.Clone();
        Recomposite();
        cv.Invalidate();
        SetStatus("Deformazione a griglia: trascina un punto o un'area per deformare, clic su una linea" +
            " per aggiungere una divisione; scegli più punti per ruotarli e ingrandirli con le maniglie." +
            " Invio = conferma, Esc = annulla.");
    }

    /// <summary>
    /// Restores a clone of the snapshot, so later edits never change wMesh0. It also drops the
    /// preview and resyncs the spinners, since the snapshot may have other row and column counts
    /// than the edited mesh.
    /// </summary>
    void WarpReset()
    {
        if (!wOn) return;
        wMesh = wMesh0.Clone();
        wSel.Clear();
        wDrag = 0;
        wLive = false;
        WarpClearPrev();
        SyncWarpSpinners();
        Recomposite();
        cv.Invalidate();
    }

    /// <summary>
    /// Clears every piece of warp state, so stale keys or a stale preview bitmap cannot leak into
    /// the next warp.
    /// </summary>
    void WarpEnded()
    {
        wOn = false;
        wLive = false;
        WarpClearPrev();
        wMesh = null;
        wMesh0 = null;
        wSel.Clear();
        wDrag = 0;
    }

    void WarpClearPrev()
    {
        // Disposes the preview bitmap before dropping the reference, so a GDI bitmap does not pile
        // up on each preview frame.
        if (wPrev != null) { wPrev.Dispose(); wPrev = null; }
    }

    // Mentre si trascina si disegna direttamente sul livello, dove si lavora su una zona piccola:
    // il livello va riportato allo stato salvato nella zona toccata, la deformazione poi è solo
    // per lei; la deformazione finale è sempre esatta.
    void WarpLiveStart()
    {
        // Runs once per drag, guarded by wLive. Setting wSm to null makes WarpPreview rebuild the
        // small copy from the current fl. fDirty is clipped to the document, and each of its rows
        // is copied back from fBase into the layer pixels. Only that area is then recomposed.
        if (wLive) return;
        wLive = true;
        wSm = null;
        int W = doc.W;
        Rectangle b = Rectangle.Intersect(fDirty, new Rectangle(0, 0, W, doc.H));
        int[] px = fLayer.Px;
        for (int y = b.Top; y < b.Bottom; y++)
            Array.Copy(fBase, y * W + b.X, px, y * W + b.X, b.Width);
        fLayer.Touch();
        doc.Compose(b);
    }

    /// <summary>
    /// Box-filter downsample of fl to scale s = z × WarpPreviewScale, clamped to 0.02..1. Each
    /// output pixel averages the exact source block it covers. Example: W = 1000 and s = 0.25 give
    /// w = 250, and x = 3 reads source columns 12..15. Alpha is the mean alpha, and each colour
    /// channel is weighted by alpha, so transparent pixels add no colour.
    /// </summary>
    void WarpSmall()
    {
        int W = fl.W, H = fl.H;
        float s = Math.Min(1f, Math.Max(0.02f, z * WarpPreviewScale));
        int w = Math.Max(1, (int)Math.Round(W * s)), h = Math.Max(1, (int)Math.Round(H * s));
        int[] pre = new int[w * h];
        int[] fp = fl.Px;
        for (int y = 0; y < h; y++)
        {
            // media nel rettangolo esatto della sorgente da coprire
            int y0 = (int)((long)y * H / h), y1 = Math.Max(y0 + 1, (int)((long)(y + 1) * H / h));
            for (int x = 0; x < w; x++)
            {
                int x0 = (int)((long)x * W / w), x1 = Math.Max(x0 + 1, (int)((long)(x + 1) * W / w));
                long a = 0, rp = 0, gp = 0, bp = 0; int n = 0;
                for (int yy = y0; yy < y1; yy++)
                for (int xx = x0; xx < x1; xx++)
                {
                    int p = fp[yy * W + xx];
                    // The uint shift takes alpha from the top byte without sign extension; a plain
                    // >> on a negative int would give a negative value.
                    int pa = (int)((uint)p >> 24); a += pa;
                    rp += ((p >> 16) & 255) * pa;
                    gp += ((p >> 8) & 255) * pa;
                    bp += (p & 255) * pa; n++;
                }
                // prealfa; una zona interamente trasparente resta trasparente
                pre[y * w + x] = a == 0 ? 0 : (int)(((uint)(a / n) << 24) | ((uint)(rp / a) << 16) | ((uint)(gp / a) << 8) | (uint)(bp / a));
            }
        }
        // wSmK is the small image's width divided by the full width (250 / 1000 = 0.25 in the
        // example). Scaled uses it to map mesh coordinates onto the small image.
        wSm = pre; wSmW = w; wSmH = h; wSmK = (float)w / W;
    }

    // Mentre si trascina si deforma l'immagine rimpicciolita, a risoluzione ridotta: non
    // si campiona l'immagine intera a ogni fotogramma. La griglia scala con l'immagine, su
    // schermo resta ferma; a rilascio il resto ha la risoluzione piena.
    void WarpPreview()
    {
        // The mesh is scaled by the zoom and offsets times WarpPreviewScale, so it lands in
        // preview-pixel space. Render limits its output to half the canvas client size plus one
        // pixel and reports the covered area in r.
        if (wSm == null) WarpSmall();
        WarpMesh m = wMesh.Scaled(z * WarpPreviewScale, ox * WarpPreviewScale, oy * WarpPreviewScale, wSmK);
        Rectangle r;
        int[] outp = WarpMesh.Render(wSm, wSmW, wSmH, m,
            cv.ClientSize.Width / 2 + 1, cv.ClientSize.Height / 2 + 1, out r, 10);
        WarpClearPrev();
        // When Render returns null, no bitmap is made and the previous one is already gone, so no
        // preview is drawn.
        if (outp != null) { wPrev = PxIO.ToBitmap(outp, r.Width, r.Height); wPrevPos = r.Location; }
        cv.Invalidate();
    }

    // Punto della griglia entro 10 pixel dal mouse; vince il più vicino
    bool WHitPoint(PointF m, out int pi, out int pj)
    {
        // Distances are measured in screen pixels after ImgToScr. Because of <=, a tie goes to the
        // node visited later, which has the higher row, then the higher column.
        pi = pj = -1;
        double best = 10;
        for (int j = 0; j <= wMesh.NY; j++)
            for (int i = 0; i <= wMesh.NX; i++)
            {
                double d = Dist(m, ImgToScr(wMesh.P[j, i]));
                if (d <= best) { best = d; pi = i; pj = j; }
            }
        return pi >= 0;
    }

    // Linea della griglia sotto il mouse (intera, non i singoli tratti), prima le verticali; t è la
    // posizione lungo la linea
    bool WHitLine(PointF m, out bool col, out int idx, out double t)
    {
        // Each grid line is sampled into 10 segments and mapped to the screen. The mouse is
        // projected onto each segment with u clamped to 0..1. t = (s + u) / 10, so a hit 40% along
        // segment 3 gives t = 0.34. Because of the strict <, a tie keeps the earlier line, and
        // vertical lines are checked first.
        col = false;
        idx = -1;
        t = 0;
        double best = 7;
        for (int horiz = 0; horiz < 2; horiz++)
        {
            bool c = horiz == 0;
            int n = c ? wMesh.NX : wMesh.NY;
            for (int k = 0; k <= n; k++)
            {
                PointF[] pts = ScrQuad(wMesh.Line(c, k, 10));
                for (int s = 0; s + 1 < pts.Length; s++)
                {
                    double dx = pts[s + 1].X - pts[s].X, dy = pts[s + 1].Y - pts[s].Y;
                    double len2 = dx * dx + dy * dy;
                    // A segment of zero length would divide by zero, so its start point is used
                    // instead.
                    double u = len2 < 1e-9 ? 0
                        : Math.Max(0, Math.Min(1, ((m.X - pts[s].X) * dx + (m.Y - pts[s].Y) * dy) / len2));
                    double dlx = pts[s].X + dx * u, dly = pts[s].Y + dy * u;
                    double d = Math.Sqrt((m.X - dlx) * (m.X - dlx) + (m.Y - dly) * (m.Y - dly));
                    if (d < best) { best = d; col = c; idx = k; t = (s + u) / 10.0; }
                }
            }
        }
        return idx >= 0;
    }

    // Dentro l'area della griglia, bordo compreso (per il trascinamento)
    bool WInside(PointF img)
    {
        // Even-odd ray test against the outline, sampled with 6 steps per side, in image
        // coordinates. The edge condition guarantees q[j].Y != q[i].Y, so the division in the
        // crossing test is never by zero.
        PointF[] q = wMesh.Outline(6);
        bool inside = false;
        for (int i = 0, j = q.Length - 1; i < q.Length; j = i++)
            if ((q[i].Y > img.Y) != (q[j].Y > img.Y) &&
                img.X < (q[j].X - q[i].X) * (img.Y - q[i].Y) / (q[j].Y - q[i].Y) + q[i].X)
                inside = !inside;
        return inside;
    }

    /// <summary>
    /// ParamAt gives continuous cell coordinates for q. The floor is capped at NX - 1 and NY - 1,
    /// so a point on the right or bottom border uses the last cell and u or v becomes 1.
    /// </summary>
    void WSetupPull(PointF q)
    {
        double ci, cj;
        wMesh.ParamAt(q, out ci, out cj);
        int i = Math.Min(wMesh.NX - 1, (int)Math.Floor(ci));
        int j = Math.Min(wMesh.NY - 1, (int)Math.Floor(cj));
        double u = ci - i, v = cj - j;
        wPullI = i; wPullJ = j;
        // These are the bilinear weights of the four corners of cell (i, j), in the order that WarpMove
        // decodes: k&1 is the column step and k>>1 is the row step.
        wPullW = new[] { (1 - u) * (1 - v), u * (1 - v), (1 - u) * v, u * v };
        // WarpMove moves corner k by d × w_k / S, where S is the sum of the squared weights. The
        // bilinear value at the grab point then moves by exactly d. Example: u = v = 0.5 gives
        // four weights of 0.25 and S = 0.25, so every corner moves by d and the cell translates. u
        // = v = 0 gives S = 1, so only corner 0 moves.
        wPullS = 0;
        foreach (double w in wPullW) wPullS += w * w;
        // Floor on S, so the division in WarpMove can never be by zero.
        if (wPullS < 1e-6) wPullS = 1e-6;
    }

    // Centroide dei punti scelti
    PointF WCentroid()
    {
        // Averages the selected nodes in image coordinates and returns (0, 0) when none are
        // selected. The rotate and scale pivot is taken from it at mouse-down.
        double sx = 0, sy = 0; int n = 0;
        for (int j = 0; j <= wMesh.NY; j++)
            for (int i = 0; i <= wMesh.NX; i++)
                if (wSel.Contains(WKey(i, j)))
                { sx += wMesh.P[j, i].X; sy += wMesh.P[j, i].Y; n++; }
        return n == 0 ? new PointF() : new PointF((float)(sx / n), (float)(sy / n));
    }

    // Riquadro dei punti scelti (in coordinate dello schermo)
    RectangleF WGroupBox()
    {
        // Bounds of the selected nodes on screen, padded by 16 px. Key k decodes as row k / 64 and
        // column k % 64. In the shown code it is called only when at least two nodes are selected,
        // so the MaxValue/MinValue start values are always replaced.
        float l = float.MaxValue, t = float.MaxValue, r = float.MinValue, b = float.MinValue;
        foreach (int k in wSel)
        {
            PointF s = ImgToScr(wMesh.P[k / 64, k % 64]);
            l = Math.Min(l, s.X); t = Math.Min(t, s.Y);
            r = Math.Max(r, s.X); b = Math.Max(b, s.Y);
        }
        return RectangleF.FromLTRB(l - 16, t - 16, r + 16, b + 16);
    }

    // Maniglie dei punti scelti: le quattro d'angolo sono quadrate e scalano i punti rispetto
    // al loro centroide; l'ultima, sopra, ruota
    PointF[] WGroupHandles()
    {
        // Handle order: 0 top-left, 1 top-right, 2 bottom-right, 3 bottom-left, then the rotation
        // knob 30 px above the top centre.
        RectangleF r = WGroupBox();
        return new[] { new PointF(r.Left, r.Top), new PointF(r.Right, r.Top),
            new PointF(r.Right, r.Bottom), new PointF(r.Left, r.Bottom),
            new PointF((r.Left + r.Right) / 2f, r.Top - 30) };
    }

    // Quale maniglia dei punti scelti sta sotto il mouse → indice di WGroupHandles +1; -1 = fuori
    int WGroupHit(PointF m)
    {
        // The rotation knob is tested first, as a circle of radius 11. The corners are tested as 9
        // px squares. Results are shifted by one, so 0 is never returned and 5 means rotation.
        if (wSel.Count < 2) return -1;
        PointF[] h = WGroupHandles();
        if (Dist(m, h[4]) <= 11) return 5;
        for (int i = 0; i < 4; i++)
            if (Math.Abs(m.X - h[i].X) <= 9 && Math.Abs(m.Y - h[i].Y) <= 9) return i + 1;
        return -1;
    }

    /// <summary>
    /// Decides the gesture in priority order: right button opens the menu, then group handle, node,
    /// grid line, mesh interior, and finally marquee on empty space.
    /// </summary>
    void WarpDown(PointF p, MouseEventArgs e)
    {
        if (!wOn)
        {
            // The first left click with no warp running only starts the warp and is consumed.
            if (e.Button == MouseButtons.Left) BeginWarp();
            return;
        }
        if (e.Button == MouseButtons.Right) { WarpMenu(e.Location); return; }
        if (e.Button != MouseButtons.Left) return;
        PointF m = new PointF(e.X, e.Y);
        bool shift = (ModifierKeys & Keys.Shift) != 0;
        wDown = p;
        wDownScr = e.Location;
        wMoved = false;
        // Snapshot of all node positions. WarpMove always applies the total offset from the press
        // to this copy, so repeated moves never accumulate drift.
        wP0 = (PointF[,])wMesh.P.Clone();
        int gh = WGroupHit(m);
        if (gh > 0)
        {
            wCen = WCentroid();
            wAng0 = Math.Atan2(p.Y - wCen.Y, p.X - wCen.X);
            // The start distance is at least 2, so scale = distance / wDist0 cannot blow up when
            // the press is right on the centroid.
            wDist0 = Math.Max(2, Dist(p, wCen));
            wDrag = gh < 5 ? 5 : 4;       // 4 = rotazione, 5 = scala
            cv.Capture = true;
            return;
        }
        int hi, hj;
        if (WHitPoint(m, out hi, out hj))
        {
            int k = WKey(hi, hj);
            // With Shift, the node toggles: Add returns false when the key is present, and then it
            // is removed. Without Shift, clicking a node that is already selected keeps the group,
            // so the whole selection drags together.
            if (shift)
            {
                if (!wSel.Add(k)) wSel.Remove(k);
            }
            else if (!wSel.Contains(k)) { wSel.Clear(); wSel.Add(k); }
            wDrag = 1;
            cv.Capture = true;
            cv.Invalidate();
            return;
        }
        bool col; int idx; double tt;
        if (WHitLine(m, out col, out idx, out tt))
        {
            wLineCol = col; wLineIdx = idx; wLineT = tt;
            // For a vertical line (col), idx is the column parameter and tt the row parameter; for
            // a horizontal line they swap. The pull is anchored at that spot on the line. Gesture
            // 6 is later resolved into a click (insert) or a drag (pull).
            WSetupPull(wMesh.Eval(col ? idx : tt, col ? tt : idx));
            wDrag = 6;
            cv.Capture = true;
            return;
        }
        if (WInside(p))
        {
            WSetupPull(p);
            wDrag = 2;
            cv.Capture = true;
            return;
        }
        // The marquee corner is kept in image coordinates. Without Shift, the old selection is
        // dropped at the press.
        wMarqB = p;
        wDrag = 3;
        if (!shift) wSel.Clear();
        cv.Capture = true;
        cv.Invalidate();
    }

    /// <summary>
    /// A press counts as a drag only after a Manhattan screen distance of 4 px for a line and 2 px
    /// for other gestures. Below that, a line press stays a click, which WarpUp turns into a new
    /// division.
    /// </summary>
    void WarpMove(PointF p, MouseEventArgs e)
    {
        if (!wOn || wDrag == 0) return;
        PointF d = new PointF(p.X - wDown.X, p.Y - wDown.Y);
        // The marquee only tracks its corner and never touches the mesh or the live layer.
        if (wDrag == 3) { wMarqB = p; cv.Invalidate(); return; }
        if (wDrag == 6 && !wMoved
            && Math.Abs(e.X - wDownScr.X) + Math.Abs(e.Y - wDownScr.Y) < 4) return;
        if (!wMoved && wDrag != 6
            && Math.Abs(e.X - wDownScr.X) + Math.Abs(e.Y - wDownScr.Y) < 2) return;
        wMoved = true;
        WarpLiveStart();
        if (wDrag == 1)
        {
            foreach (int k in wSel)
            {
                int hi = k % 64, hj = k / 64;
                wMesh.P[hj, hi] = new PointF(wP0[hj, hi].X + d.X, wP0[hj, hi].Y + d.Y);
            }
        }
        else if (wDrag == 2 || wDrag == 6)
        {
            for (int k = 0; k < 4; k++)
            {
                // Corner k of the pulled cell: k & 1 adds one column and k >> 1 adds one row,
                // matching the weight order from WSetupPull.
                int i = wPullI + (k & 1), j = wPullJ + (k >> 1);
                double m = wPullW[k] / wPullS;
                wMesh.P[j, i] = new PointF((float)(wP0[j, i].X + d.X * m),
                    (float)(wP0[j, i].Y + d.Y * m));
            }
        }
        else
        {
            // Angle relative to the press, wrapped into -π..π. With Shift, rotation snaps to 15°:
            // 0.5 rad (28.6°) / 15 ≈ 1.91, which rounds to 2, giving 30°.
            double a = Math.Atan2(p.Y - wCen.Y, p.X - wCen.X) - wAng0;
            while (a > Math.PI) a -= 2 * Math.PI;
            while (a < -Math.PI) a += 2 * Math.PI;
            if (wDrag == 4 && (ModifierKeys & Keys.Shift) != 0)
                a = Math.Round(a * 180 / Math.PI / 15) * 15 * Math.PI / 180;
            double ca = Math.Cos(a), sa = Math.Sin(a);
            // Scale ratio against the press distance, floored at 0.05 so the group never collapses
            // or flips. It is computed for rotation too but used only when wDrag is 5.
            double s = Math.Max(0.05, Dist(p, wCen) / wDist0);
            foreach (int k in wSel)
            {
                int hi = k % 64, hj = k / 64;
                double rx = wP0[hj, hi].X - wCen.X, ry = wP0[hj, hi].Y - wCen.Y;
                wMesh.P[hj, hi] = wDrag == 4
                    ? new PointF((float)(wCen.X + rx * ca - ry * sa),
                        (float)(wCen.Y + rx * sa + ry * ca))
                    : new PointF((float)(wCen.X + rx * s), (float)(wCen.Y + ry * s));
            }
        }
        // The mesh is marked changed before the preview renders from it.
        wMesh.Changed();
        WarpPreview();
    }

    /// <summary>
    /// wDrag and mouse capture are released before the wOn check, so they are reset even if the
    /// warp ended during the drag.
    /// </summary>
    void WarpUp(PointF p, MouseEventArgs e)
    {
        int kind = wDrag;
        wDrag = 0;
        cv.Capture = false;
        if (!wOn) return;
        // Marquee: node positions and both corners are in image coordinates. Matching nodes are
        // added to the selection that survived the press.
        if (kind == 3)
        {
            // Rettangolo di selezione: i punti dentro vengono scelti
            float l = Math.Min(wDown.X, wMarqB.X), r = Math.Max(wDown.X, wMarqB.X);
            float t = Math.Min(wDown.Y, wMarqB.Y), b = Math.Max(wDown.Y, wMarqB.Y);
            for (int j = 0; j <= wMesh.NY; j++)
                for (int i = 0; i <= wMesh.NX; i++)
                {
                    PointF q = wMesh.P[j, i];
                    if (q.X >= l && q.X <= r && q.Y >= t && q.Y <= b) wSel.Add(WKey(i, j));
                }
        }
        else if (kind == 6 && !wMoved)
        {
            // Clic sulla linea: divisione alla posizione del clic
            if (wLineCol) wMesh.InsertRow(wLineT);
            else wMesh.InsertCol(wLineT);
            // Clicking a vertical line inserts a row at wLineT, and a horizontal line inserts a
            // column. Indices shift, so the selection is cleared and the spinners are resynced.
            wSel.Clear();
            SyncWarpSpinners();
            Recomposite();
        }
        else if (wLive)
        {
            // End of a real drag: the low-resolution preview is dropped and Recomposite produces
            // the full-resolution result.
            wLive = false;
            WarpClearPrev();
            Recomposite();
        }
        cv.Invalidate();
    }

    /// <summary>
    /// The hit test uses screen coordinates, while ParamAt uses the image point, so an insertion
    /// lands at the clicked spot. The delete items are enabled only on a node and while at least
    /// two divisions would be left.
    /// </summary>
    void WarpMenu(Point scr)
    {
        ContextMenuStrip m = new ContextMenuStrip();
        PointF img = ImgPt(scr);
        int hi, hj;
        bool hit = WHitPoint(new PointF(scr.X, scr.Y), out hi, out hj);
        double u, v;
        wMesh.ParamAt(img, out u, out v);
        m.Items.Add("Aggiungi una riga qui", null, delegate { wMesh.InsertRow(v); SyncWarpSpinners(); Recomposite(); cv.Invalidate(); });
        m.Items.Add("Aggiungi una colonna qui", null, delegate { wMesh.InsertCol(u); SyncWarpSpinners(); Recomposite(); cv.Invalidate(); });
        ToolStripItem dr = m.Items.Add("Elimina la riga del punto", null, delegate { wMesh.DeleteRow(hj); wSel.Clear(); SyncWarpSpinners(); Recomposite(); cv.Invalidate(); });
        dr.Enabled = hit && wMesh.NY > 1;
        ToolStripItem dc = m.Items.Add("Elimina la colonna del punto", null, delegate { wMesh.DeleteCol(hi); wSel.Clear(); SyncWarpSpinners(); Recomposite(); cv.Invalidate(); });
        dc.Enabled = hit && wMesh.NX > 1;
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add("Scegli tutti i punti", null, delegate { WarpSelectAll(); });
        m.Items.Add("Togli la scelta dei punti", null, delegate { wSel.Clear(); cv.Invalidate(); });
        m.Items.Add("Ripristina", null, delegate { WarpReset(); });
        // Disposed once the menu has closed and its item has run.
        m.Closed += delegate { BeginInvoke(new Action(m.Dispose)); };
        m.Show(cv, scr);
    }

    /// <summary>
    /// Follows the same priority as WarpDown, so the cursor shows which gesture a press would
    /// start. A line shows Cross, the same cursor as before a warp starts.
    /// </summary>
    Cursor WarpCursor(MouseEventArgs e)
    {
        if (!wOn) return Cursors.Cross;
        PointF m = new PointF(e.X, e.Y);
        int gh = WGroupHit(m);
        if (gh == 5) return Cursors.Hand;   // maniglia in alto = rotazione
        if (gh > 0) return Cursors.SizeAll;
        int hi, hj;
        if (WHitPoint(m, out hi, out hj)) return Cursors.SizeAll;
        bool col; int idx; double tt;
        if (WHitLine(m, out col, out idx, out tt)) return Cursors.Cross;
        if (WInside(ImgPt(e.Location))) return Cursors.Hand;
        return Cursors.Default;
    }

    /// <summary>
    /// While a live drag is running, the preview bitmap is stretched back by 1 / WarpPreviewScale
    /// with bilinear filtering and half-pixel offset. The previous graphics modes are restored
    /// afterwards. Then the grid lines, nodes, group box and marquee are drawn on top.
    /// </summary>
    void DrawWarp(Graphics g)
    {
        if (!wOn) return;
        if (wLive && wPrev != null)
        {
            InterpolationMode im = g.InterpolationMode;
            PixelOffsetMode pm = g.PixelOffsetMode;
            g.InterpolationMode = InterpolationMode.Bilinear;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(wPrev, new Rectangle((int)(wPrevPos.X / WarpPreviewScale), (int)(wPrevPos.Y / WarpPreviewScale),
                (int)Math.Ceiling(wPrev.Width / WarpPreviewScale), (int)Math.Ceiling(wPrev.Height / WarpPreviewScale)));
            g.InterpolationMode = im;
            g.PixelOffsetMode = pm;
        }
        for (int hv = 0; hv < 2; hv++)
        {
            bool col = hv == 0;
            int n = col ? wMesh.NX : wMesh.NY;
            for (int k = 0; k <= n; k++)
            {
                // Lines are drawn from 12 samples each, finer than the 10 used for hit testing. A
                // dark, wider pen under the blue one keeps lines visible on any image, and the
                // border lines get a thicker, opaque stroke.
                PointF[] pts = ScrQuad(wMesh.Line(col, k, 12));
                bool border = k == 0 || k == n;
                using (Pen glow = new Pen(Color.FromArgb(150, 0, 0, 0), border ? 3.4f : 3f))
                    g.DrawLines(glow, pts);
                using (Pen ink = new Pen(border ? Color.FromArgb(255, 120, 175, 255)
                    : Color.FromArgb(235, 100, 155, 255), 1.3f))
                    g.DrawLines(ink, pts);
            }
        }
        for (int j = 0; j <= wMesh.NY; j++)
            for (int i = 0; i <= wMesh.NX; i++)
            {
                PointF q = ImgToScr(wMesh.P[j, i]);
                bool sel = wSel.Contains(WKey(i, j));
                using (SolidBrush b = new SolidBrush(sel ? Th.Sel : Color.White))
                    g.FillRectangle(b, q.X - 4.5f, q.Y - 4.5f, 9, 9);
                using (Pen p = new Pen(sel ? Color.Black : Color.FromArgb(255, 70, 120, 230), 1.4f))
                    g.DrawRectangle(p, q.X - 4.5f, q.Y - 4.5f, 9, 9);
            }
        if (wSel.Count >= 2)
        {
            RectangleF r = WGroupBox();
            PointF[] h = WGroupHandles();
            using (Pen outline = new Pen(Color.Black, 3))
            {
                g.DrawRectangle(outline, r.X, r.Y, r.Width, r.Height);
                g.DrawLine(outline, h[4].X, r.Top, h[4].X, h[4].Y);
            }
            using (Pen ink = new Pen(Th.Sel, 1.4f) { DashStyle = DashStyle.Dash })
            {
                g.DrawRectangle(ink, r.X, r.Y, r.Width, r.Height);
                // The white 1 px connector drawn over the 3 px black one gives the rotation stem
                // an outline.
                g.DrawLine(Pens.White, h[4].X, r.Top, h[4].X, h[4].Y);
            }
            for (int i = 0; i < 4; i++)
            {
                g.FillRectangle(Brushes.White, h[i].X - 5, h[i].Y - 5, 10, 10);
                g.DrawRectangle(Pens.Black, h[i].X - 5, h[i].Y - 5, 10, 10);
            }
            g.FillEllipse(Brushes.White, h[4].X - 6, h[4].Y - 6, 12, 12);
            g.DrawEllipse(Pens.Black, h[4].X - 6, h[4].Y - 6, 12, 12);
            // A 270° arc inside the knob serves as the rotation symbol.
            using (Pen ink = new Pen(Th.Sel, 2)) g.DrawArc(ink, h[4].X - 3.5f, h[4].Y - 3.5f, 7, 7, 40, 270);
        }
        if (wDrag == 3)
        {
            // The marquee corners are stored in image coordinates and converted here, so the
            // rectangle follows zoom and panning.
            PointF a = ImgToScr(wDown), b = ImgToScr(wMarqB);
            RectangleF r = RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
                Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
            using (Pen p = new Pen(Color.Black, 3)) g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
            using (Pen p = new Pen(Color.White, 1.3f) { DashStyle = DashStyle.Dash })
                g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
        }
    }

    // --------------------------------------------------------
    // Percorso
    // --------------------------------------------------------

    void PClear()
    {
        // Drops both the single path selection and the multiple selection.
        pSel = null;
        pMulti.Clear();
    }

    // Suggerimento del pulsante di ogni strumento; Penna e Modifica nodi hanno le istruzioni complete
    static string ToolTipFor(int i)
    {
        // The pen and node tools get full instructions; any other index falls back to its entry in
        // ToolNames.
        if (i == TPen) return "Penna (P): clic = nodo, trascina = curva, clic sul primo nodo = chiudi," +
            " Invio = fine, Alt+clic su un punto = togli le curve (sull'ultimo solo quella in uscita)," +
            " Alt+trascina = nuove curve, tieni Ctrl = modifica nodi e curve, Ctrl+Invio = in selezione";
        if (i == TNode) return "Modifica nodi (A): trascina nodi e maniglie, doppio clic su un nodo" +
            " = angolo/curva, doppio clic sul tracciato = nuovo nodo, Canc = elimina";
        return ToolNames[i];
    }

    // Tracciato in uso come percorso (null = nessuno)
    PathItem CurPath { get { return doc != null && doc.PathSel >= 0 && doc.PathSel < doc.Paths.Count
        ? doc.Paths[doc.PathSel] : null; } }

    // Modo della penna: Ctrl dà la modifica nodi e curve, anche quando si disegna
    int PenMode { get { return tool == TNode ? 1 : (PenCtrl ? 1 : penSub); } }

    // Ctrl premuto
    static bool PenCtrl { get { return (ModifierKeys & Keys.Control) != 0; } }

    // Tracciato ancora da chiudere
    bool PenOpen { get { PathItem p = CurPath; return p != null && !p.Closed && !p.Done; } }

    /// <summary>
    /// Square tolerance per axis, not a circle: points 3 px apart on both axes are near for r = 3,
    /// although their true distance is about 4.24.
    /// </summary>
    static bool Near(PointF a, PointF b, float r) { return Math.Abs(a.X - b.X) <= r && Math.Abs(a.Y - b.Y) <= r; }

    /// <summary>
    /// t = 0 gives a and t = 1 gives b. t is not clamped, so values outside 0..1 extrapolate along
    /// the line.
    /// </summary>
    static PointF Lerp(PointF a, PointF b, double t)
    {
        return new PointF((float)(a.X + (b.X - a.X) * t), (float)(a.Y + (b.Y - a.Y) * t));
    }

    /// <summary>
    /// Cubic Bézier in Bernstein form. At t = 0.5 it gives (a + 3b + 3c + d) / 8, and it passes
    /// through a and d at the ends.
    /// </summary>
    static PointF Bez(PointF a, PointF b, PointF c, PointF d, double t)
    {
        double u = 1 - t;
        return new PointF((float)(u * u * u * a.X + 3 * u * u * t * b.X + 3 * u * t * t * c.X + t * t * t * d.X),
            (float)(u * u * u * a.Y + 3 * u * u * t * b.Y + 3 * u * t * t * c.Y + t * t * t * d.Y));
    }
}
