/*
 * Implements vector path editing for the canvas: drawing pen paths node by node, editing nodes,
 * handles and segments, hit testing, rendering, and recording undo steps. Paths hold nodes in
 * image coordinates, while all hit tests compare in screen pixels through ImgToScr. A gesture
 * begins in PathDown (which dispatches to PenDown, NodeDown or ConvertDown), continues in PathMove
 * and ends in PathUp; the shared pDrag kind selects what moving does. PBegin snapshots the paths
 * before a drag so PathUp can record the whole gesture as one undo step through PPush. Discrete
 * edits such as inserting, deleting or toggling a node push their own step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;

internal partial class PhotoEditor : Form
{
    /// <summary>
    /// Snapshot of the current document's paths, each cloned, used as the before or after state of
    /// an undo step.
    /// </summary>
    List<PathItem> PSnap()
    {
        return doc.Paths.Select(p => p.Clone()).ToList();
    }

    /// <summary>
    /// Applies a snapshot to document d by cloning it again, so undo and redo can apply the same
    /// stored list more than once.
    /// </summary>
    void PRestore(Document d, List<PathItem> s, int sel)
    {
        d.Paths = s.Select(p => p.Clone()).ToList();
        // Clamps a stale selection to the last path, which gives -1 when the snapshot is empty.
        d.PathSel = sel < d.Paths.Count ? sel : d.Paths.Count - 1;
        d.Dirty = true;
        if (d == doc) { PClear(); RefreshPathUi(); cv.Invalidate(); }
    }

    /// <summary>
    /// Captures the document now, so the undo closures still act on it after another document
    /// becomes current; the after state is taken at push time.
    /// </summary>
    void PPush(string name, List<PathItem> before, int selBefore)
    {
        var d = doc;
        var after = PSnap();
        int selAfter = d.PathSel;
        d.Dirty = true;
        Push(name, () => PRestore(d, before, selBefore), () => PRestore(d, after, selAfter));
    }

    /// <summary>
    /// Starts a drag gesture of kind drag (1 new node handles, 2 move nodes, 3 in handle, 4 out
    /// handle, 5 bend segment, 7 convert, 8 marquee); the snapshot lets PathUp push one undo step,
    /// and capturing keeps mouse events coming outside the canvas.
    /// </summary>
    void PBegin(int drag, string name)
    {
        pBefore = PSnap();
        pBeforeSel = doc.PathSel;
        pMoved = false;
        pDrag = drag;
        pDragName = name;
        cv.Capture = true;
    }

    /// <summary>
    /// Samples segment i into steps+1 image points, wrapping to node 0 for the closing segment; it
    /// is curved when either facing handle exists, otherwise straight.
    /// </summary>
    PointF[] PSeg(PathItem p, int i, int steps)
    {
        int n = p.Nodes.Count;
        var a = p.Nodes[i];
        var b = p.Nodes[(i + 1) % n];
        var res = new PointF[steps + 1];
        for (int k = 0; k <= steps; k++)
            res[k] = (a.HasOut || b.HasIn) ? Bez(a.P, a.Out, b.In, b.P, k / (double)steps) : Lerp(a.P, b.P, k / (double)steps);
        return res;
    }

    /// <summary>
    /// Open paths have n-1 segments and closed paths n; for example 4 closed nodes give 4 segments,
    /// and fewer than two nodes give none.
    /// </summary>
    int PSegCount(PathItem p)
    {
        int n = p.Nodes.Count;
        if (n < 2) return 0;
        return p.Closed ? n : n - 1;
    }

    /// <summary>
    /// Polyline in image coordinates: each node position, followed by interior samples of a curved
    /// outgoing segment; straight segments need only their end nodes.
    /// </summary>
    List<PointF> PFlatten(PathItem p)
    {
        var res = new List<PointF>();
        int n = p.Nodes.Count;
        if (n == 0) return res;
        for (int i = 0; i < n; i++)
        {
            var a = p.Nodes[i];
            var b = p.Nodes[(i + 1) % n];
            res.Add(a.P);
            // An open path has no segment from its last node back to the first.
            if ((a.HasOut || b.HasIn) && (p.Closed || i < n - 1))
            {
                // Chord length plus both handle lengths, a rough upper estimate of the curve
                // length.
                double guess = Math.Sqrt((b.P.X - a.P.X) * (b.P.X - a.P.X) + (b.P.Y - a.P.Y) * (b.P.Y - a.P.Y))
                    + Math.Sqrt((a.Out.X - a.P.X) * (a.Out.X - a.P.X) + (a.Out.Y - a.P.Y) * (a.Out.Y - a.P.Y))
                    + Math.Sqrt((b.In.X - b.P.X) * (b.In.X - b.P.X) + (b.In.Y - b.P.Y) * (b.In.Y - b.P.Y));
                // About one sample per 2 units, clamped to 8..200; for example chord 100 with two
                // handles of 30 gives 160, so 80 steps and 79 added points.
                int steps = (int)Math.Max(8, Math.Min(200, guess / 2));
                for (int k = 1; k < steps; k++)
                    res.Add(Bez(a.P, a.Out, b.In, b.P, k / (double)steps));
            }
        }
        return res;
    }

    /// <summary>
    /// Builds a screen-space GraphicsPath for drawing; the caller disposes it.
    /// </summary>
    GraphicsPath PScreenPath(PathItem p, PointF? tail)
    {
        var gp = new GraphicsPath();
        int segs = PSegCount(p);
        int n = p.Nodes.Count;
        for (int i = 0; i < segs; i++)
        {
            var a = p.Nodes[i];
            var b = p.Nodes[(i + 1) % n];
            var pa = ImgToScr(a.P);
            var pb = ImgToScr(b.P);
            if (a.HasOut || b.HasIn)
                gp.AddBezier(pa, ImgToScr(a.Out), ImgToScr(b.In), pb);
            else
                gp.AddLine(pa, pb);
        }
        // The tail is a rubber-band segment from the last node to a screen point, curved when that
        // node already has an out handle.
        if (tail != null && n > 0)
        {
            var a = p.Nodes[n - 1];
            var t = tail.Value;
            var pa = ImgToScr(a.P);
            if (a.HasOut) gp.AddBezier(pa, ImgToScr(a.Out), t, t);
            else gp.AddLine(pa, t);
        }
        // A closed path with only two nodes is left as an open figure.
        if (p.Closed && n > 2) gp.CloseFigure();
        return gp;
    }

    /// <summary>
    /// Returns the index of the path whose outline lies within 6 screen pixels of m, testing later
    /// paths first so the topmost wins; -1 if none.
    /// </summary>
    int HitPath(PointF m)
    {
        for (int i = doc.Paths.Count - 1; i >= 0; i--)
        {
            var p = doc.Paths[i];
            int segs = PSegCount(p);
            for (int s = 0; s < segs; s++)
            {
                var pts = PSeg(p, s, 24);
                for (int k = 0; k + 1 < pts.Length; k++)
                    if (DistSeg(m, ImgToScr(pts[k]), ImgToScr(pts[k + 1])) <= 6) return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Distance from m to segment ab: projects m onto the line, clamps the parameter to 0..1, and
    /// measures to that point.
    /// </summary>
    static double DistSeg(PointF m, PointF a, PointF b)
    {
        double vx = b.X - a.X, vy = b.Y - a.Y, wx = m.X - a.X, wy = m.Y - a.Y;
        // A zero-length segment uses t = 0, the distance to a; for a=(0,0), b=(10,0), m=(15,3) the
        // clamp gives t=1 and distance sqrt(34).
        double len2 = vx * vx + vy * vy, t = len2 < 1e-9 ? 0 : Math.Max(0, Math.Min(1, (wx * vx + wy * vy) / len2));
        double dx = a.X + vx * t - m.X, dy = a.Y + vy * t - m.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Returns the lowest unused number; with names ending in 1 and 3 present it yields 2.
    /// </summary>
    string NextPathName()
    {
        int k = 1;
        while (doc.Paths.Any(p => p.Name == "Tracciato " + k)) k++;
        return "Tracciato " + k;
    }

    /// <summary>
    /// Paints paths, node squares, handles, the marquee and the closing marker on top of the image,
    /// restoring the caller's smoothing mode afterwards.
    /// </summary>
    void DrawPaths(Graphics g)
    {
        bool pathTool = tool == TPen || tool == TNode;
        var sm = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        for (int pi = 0; pi < doc.Paths.Count; pi++)
        {
            var p = doc.Paths[pi];
            bool cur = pi == doc.PathSel;
            if (p.Nodes.Count == 0) continue;
            // Without the pen or node tool only the selected path is shown.
            if (!cur && !pathTool) continue;
            PointF? tail = null;
            // While a pen path is being drawn and no drag is active, the outline follows the
            // cursor.
            if (cur && tool == TPen && PenMode == 0 && PenOpen && pDrag == 0 && mouseIn)
                tail = ImgToScr(ImgPt(mouse));
            using (var gp = PScreenPath(p, tail))
            {
                if (gp.PointCount > 1)
                {
                    // A wide translucent dark stroke under a thin light one keeps the outline
                    // visible over any image.
                    using (var pen = new Pen(Color.FromArgb(cur ? 200 : 110, 0, 0, 0), 3.5f)) g.DrawPath(pen, gp);
                    using (var pen = new Pen(cur ? Th.Sel : Color.FromArgb(150, 255, 255, 255), 1.5f)) g.DrawPath(pen, gp);
                }
            }
            if (!cur || !pathTool) continue;
            foreach (var nd in p.Nodes)
            {
                bool s = nd == pSel || pMulti.Contains(nd);
                var sp = ImgToScr(nd.P);
                // Handles are drawn for every node with the node tool or pen handle modes,
                // otherwise only for selected nodes and the last node.
                if (tool == TNode || (tool == TPen && (PenCtrl || penSub == 4)) || s || nd == p.Nodes[p.Nodes.Count - 1])
                {
                    foreach (int which in new int[] { 1, 2 })
                    {
                        bool has = which == 1 ? nd.HasIn : nd.HasOut;
                        if (!has) continue;
                        var hp = ImgToScr(which == 1 ? nd.In : nd.Out);
                        using (var pen = new Pen(Color.FromArgb(190, 255, 255, 255))) g.DrawLine(pen, sp, hp);
                        g.FillEllipse(Brushes.White, hp.X - 3.5f, hp.Y - 3.5f, 7, 7);
                        using (var pen = new Pen(Color.Black)) g.DrawEllipse(pen, hp.X - 3.5f, hp.Y - 3.5f, 7, 7);
                    }
                }
                g.FillRectangle(s ? Brushes.Orange : Brushes.White, sp.X - 4, sp.Y - 4, 8, 8);
                using (var pen = new Pen(Color.Black)) g.DrawRectangle(pen, sp.X - 4, sp.Y - 4, 8, 8);
            }
            if (pDrag == 8)
            {
                var pa = ImgToScr(pMqA);
                var pb = ImgToScr(pMqB);
                var rect = RectangleF.FromLTRB(Math.Min(pa.X, pb.X), Math.Min(pa.Y, pb.Y), Math.Max(pa.X, pb.X), Math.Max(pa.Y, pb.Y));
                using (var fill = new SolidBrush(Color.FromArgb(40, 58, 134, 255))) g.FillRectangle(fill, rect);
                using (var outline = new Pen(Color.White) { DashStyle = DashStyle.Dash }) g.DrawRectangle(outline, rect.X, rect.Y, rect.Width, rect.Height);
            }
            // This ring marks the first node as a target for closing, matching the
            // more-than-two-nodes and 9-pixel test in PenDown.
            if (tool == TPen && PenMode == 0 && PenOpen && p.Nodes.Count > 2)
            {
                var first = ImgToScr(p.Nodes[0].P);
                using (var pen = new Pen(Th.Sel, 1.5f)) g.DrawEllipse(pen, first.X - 7, first.Y - 7, 14, 14);
            }
        }
        // Restored so later drawing on the same Graphics is unaffected.
        g.SmoothingMode = sm;
    }

    /// <summary>
    /// Left-button entry point for path tools; m is the mouse in screen pixels and p its image
    /// position.
    /// </summary>
    void PathDown(PointF p, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || doc == null) return;
        var m = new PointF(e.X, e.Y);
        // PenMode 1 edits nodes, 2 inserts, 3 deletes, 4 converts; any other value falls through
        // to drawing.
        switch (PenMode)
        {
            case 1:
                NodeDown(p, e, m);
                return;
            case 2:
                var cp2 = CurPath;
                if (cp2 != null && InsertNodeAt(cp2, p)) PBegin(2, "Sposta nodo");
                return;
            case 3:
                var cp3 = CurPath;
                var nd3 = cp3 == null ? null : HitNode(cp3, m);
                if (nd3 != null) DeleteNodeOf(cp3, nd3);
                return;
            case 4:
                ConvertDown(p, e, m);
                return;
        }
        var cp = CurPath;
        // Alt on a node starts a convert gesture; PathUp decides between pulling new handles and
        // collapsing them.
        if (cp != null && (ModifierKeys & Keys.Alt) != 0)
        {
            var hit = HitNode(cp, m);
            if (hit != null)
            {
                pSel = hit;
                pMulti.Clear();
                pAlt = true;
                PBegin(7, "Cambia curve");
                cv.Invalidate();
                return;
            }
        }
        // When no path is being drawn, clicking a node of the current path deletes it and clicking
        // its outline inserts a node, before a new path is started.
        if (cp != null && !PenOpen && cp.Nodes.Count > 0)
        {
            var nd = HitNode(cp, m);
            if (nd != null)
            {
                DeleteNodeOf(cp, nd);
                return;
            }
            int seg; double t;
            if (HitSegT(cp, m, out seg, out t))
            {
                if (InsertNodeAt(cp, p)) { PBegin(2, "Sposta nodo"); return; }
            }
        }
        PenDown(p, e, m);
    }

    /// <summary>
    /// Pen click: ends, closes or extends the path being drawn, or starts a new path.
    /// </summary>
    void PenDown(PointF p, MouseEventArgs e, PointF m)
    {
        var cp = CurPath;
        bool open = PenOpen;
        var before = PSnap();
        int selB = doc.PathSel;
        // The first click of a double click already added a node, so a last node within 5 pixels
        // of the previous one is dropped before finishing.
        if (e.Clicks == 2 && open)
        {
            int c = cp.Nodes.Count;
            if (c >= 2 && Dist(ImgToScr(cp.Nodes[c - 1].P), ImgToScr(cp.Nodes[c - 2].P)) < 5) cp.Nodes.RemoveAt(c - 1);
            cp.Done = true;
            // A finished path with fewer than two nodes is discarded.
            if (cp.Nodes.Count < 2) { doc.Paths.Remove(cp); doc.PathSel = doc.Paths.Count - 1; }
            PClear(); RefreshPathUi();
            PPush("Fine tracciato", before, selB);
            cv.Invalidate();
            return;
        }
        // Clicking within 9 pixels of the first node closes the path when it has more than two
        // nodes.
        if (open && cp.Nodes.Count > 2 && Near(ImgToScr(cp.Nodes[0].P), m, 9))
        {
            cp.Closed = true;
            cp.Done = true;
            PClear(); RefreshPathUi();
            PPush("Chiudi tracciato", before, selB);
            cv.Invalidate();
            return;
        }
        if (open)
        {
            var nd = HitNode(cp, m);
            if (nd != null) { DeleteNodeOf(cp, nd); return; }
            int seg; double t;
            if (cp.Nodes.Count > 1 && HitSegT(cp, m, out seg, out t))
            {
                if (InsertNodeAt(cp, p)) { PBegin(2, "Sposta nodo"); return; }
            }
        }
        // Begins before the node is added, so the undo snapshot excludes it; PathUp always pushes
        // for kind 1, and dragging pulls symmetric handles.
        PBegin(1, "Aggiungi nodo");
        // With no path open, the first node starts a new path, which becomes the selection.
        if (!open)
        {
            cp = new PathItem { Name = NextPathName() };
            doc.Paths.Add(cp);
            doc.PathSel = doc.Paths.Count - 1;
            RefreshPathUi();
        }
        var nd2 = new PNode(p);
        cp.Nodes.Add(nd2);
        pMulti.Clear();
        pSel = nd2;
        cv.Invalidate();
    }

    /// <summary>
    /// Node-tool click, tested in priority order: handles of the selected node, other handles,
    /// anchors, then segments, and finally path selection or a marquee.
    /// </summary>
    void NodeDown(PointF p, MouseEventArgs e, PointF m)
    {
        var cp = CurPath;
        if (cp != null)
        {
            // The selected node's handles get a 6-pixel target and are checked first because they
            // may overlap other nodes.
            if (pSel != null && cp.Nodes.Contains(pSel))
            {
                if (pSel.HasIn && Near(ImgToScr(pSel.In), m, 6)) { PBegin(3, "Modifica maniglia"); return; }
                if (pSel.HasOut && Near(ImgToScr(pSel.Out), m, 6)) { PBegin(4, "Modifica maniglia"); return; }
            }
            for (int i = cp.Nodes.Count - 1; i >= 0; i--)
            {
                var nd = cp.Nodes[i];
                var sp = ImgToScr(nd.P);
                foreach (int which in new int[] { 1, 2 })
                {
                    if (nd == pSel) continue;
                    // A handle of another node counts only when the click is not also within 7
                    // pixels of that node's anchor, so the anchor wins.
                    bool ok = (which == 1 ? nd.HasIn : nd.HasOut) && Near(ImgToScr(which == 1 ? nd.In : nd.Out), m, 5) && !Near(sp, m, 7);
                    if (ok) { pSel = nd; PBegin(which == 1 ? 3 : 4, "Modifica maniglia"); cv.Invalidate(); return; }
                }
                if (Near(sp, m, 7))
                {
                    // A double click on an anchor switches it between corner and smooth and
                    // records its own undo step.
                    if (e.Clicks == 2)
                    {
                        var before = PSnap();
                        int selB = doc.PathSel;
                        ToggleSmooth(cp, nd);
                        pSel = nd;
                        PPush("Nodo: angolo / curva", before, selB);
                        cv.Invalidate();
                        return;
                    }
                    bool shift = (ModifierKeys & Keys.Shift) != 0;
                    // Shift toggles membership in the multi-selection without starting a drag.
                    if (shift)
                    {
                        if (!pMulti.Add(nd)) pMulti.Remove(nd);
                        pSel = nd;
                        cv.Invalidate();
                        return;
                    }
                    // Clicking an unselected node replaces the selection; clicking a selected one
                    // keeps the group so all its nodes move together.
                    if (!pMulti.Contains(nd)) { pMulti.Clear(); pMulti.Add(nd); }
                    pSel = nd;
                    PBegin(2, pMulti.Count > 1 ? "Sposta nodi" : "Sposta nodo");
                    cv.Invalidate();
                    return;
                }
            }
            // A double click on the outline inserts a node instead of bending.
            if (e.Clicks == 2 && InsertNodeAt(cp, p)) return;
            int si; double st;
            if (HitSegT(cp, m, out si, out st))
            {
                pSegI = si;
                // The parameter is kept within 0.1..0.9 so the 3t(1-t) divisor in SegDrag stays at
                // least 0.27.
                pSegT = Math.Max(0.1, Math.Min(0.9, st));
                PClear();
                PBegin(5, "Modifica curva");
                cv.Invalidate();
                return;
            }
        }
        // Clicking another path selects it; clicking empty space starts a marquee, additive with
        // Shift.
        int idx = doc.Paths.Count > 0 ? HitPath(m) : -1;
        PClear();
        if (idx >= 0 && idx != doc.PathSel)
        {
            doc.PathSel = idx;
            RefreshPathUi();
            cv.Invalidate();
        }
        else
        {
            if (idx < 0 && cp != null)
            {
                if ((ModifierKeys & Keys.Shift) == 0) pMulti.Clear();
                pMqA = pMqB = p;
                PBegin(8, "Selezione nodi");
            }
            cv.Invalidate();
        }
    }

    /// <summary>
    /// Continues the active drag; p is the image position under the mouse.
    /// </summary>
    void PathMove(PointF p, MouseEventArgs e)
    {
        var cp = CurPath;
        if (cp != null && pDrag == 5)
        {
            pMoved = true;
            SegDrag(cp, p);
            cv.Invalidate();
            return;
        }
        if (cp != null && pDrag == 8)
        {
            pMqB = p;
            pMoved = true;
            cv.Invalidate();
            return;
        }
        var n = pSel;
        if (cp == null || n == null) return;
        pMoved = true;
        if (pDrag == 1 || pDrag == 7)
        {
            float dx = p.X - n.P.X, dy = p.Y - n.P.Y;
            // A drag shorter than 2/z leaves a corner with collapsed handles; otherwise the out
            // handle follows the cursor and the in handle mirrors it.
            if (Math.Abs(dx) + Math.Abs(dy) < 2f / z) { n.Out = n.In = n.P; n.Smooth = false; }
            else { n.Out = new PointF(n.P.X + dx, n.P.Y + dy); n.In = new PointF(n.P.X - dx, n.P.Y - dy); n.Smooth = true; }
        }
        else if (pDrag == 2)
        {
            float dx = p.X - n.P.X, dy = p.Y - n.P.Y;
            // Every selected node moves by the primary node's offset to the cursor, so that node
            // lands under it and the others keep their spacing.
            var sel = pMulti.Contains(n) ? pMulti.ToList() : new List<PNode> { n };
            foreach (var nd in sel)
            {
                nd.P = new PointF(nd.P.X + dx, nd.P.Y + dy);
                nd.In = new PointF(nd.In.X + dx, nd.In.Y + dy);
                nd.Out = new PointF(nd.Out.X + dx, nd.Out.Y + dy);
            }
        }
        else
        {
            bool alt = (ModifierKeys & Keys.Alt) != 0;
            if (alt) n.Smooth = false;
            // The opposite handle before the edit; its length is kept when mirroring.
            var before = pDrag == 3 ? n.Out : n.In;
            if (pDrag == 3) n.In = p; else n.Out = p;
            // A smooth node keeps its handles collinear: the opposite handle points away from the
            // cursor with its old length; e.g. node (0,0), cursor (10,0), old handle length 5
            // gives (-5,0).
            if (n.Smooth)
            {
                float dx = n.P.X - p.X, dy = n.P.Y - p.Y;
                float dist0 = (float)Math.Sqrt(dx * dx + dy * dy);
                float dist1 = (float)Math.Sqrt((before.X - n.P.X) * (before.X - n.P.X) + (before.Y - n.P.Y) * (before.Y - n.P.Y));
                if (dist0 > 0.001f && dist1 > 0)
                {
                    var q = new PointF(n.P.X + dx / dist0 * dist1, n.P.Y + dy / dist0 * dist1);
                    if (pDrag == 3) n.Out = q; else n.In = q;
                }
            }
        }
        cv.Invalidate();
    }

    /// <summary>
    /// Ends the gesture: clears drag state and capture, then applies click-only behaviour and
    /// pushes the undo step.
    /// </summary>
    void PathUp()
    {
        int kind = pDrag;
        // Reset before any early return so no drag state lingers.
        pDrag = 0;
        cv.Capture = false;
        if (doc == null) return;
        // A marquee only changes the selection, so no undo step is recorded.
        if (kind == 8)
        {
            SelectNodesInRect();
            pBefore = null;
            cv.Invalidate();
            return;
        }
        // Kind 7 without movement is a click: Alt collapses handles, the convert tool toggles
        // smooth.
        if (kind == 7 && !pMoved && pSel != null && CurPath != null)
        {
            var cp = CurPath;
            if (pAlt)
            {
                // On the last node of a path still being drawn only the out handle is collapsed,
                // keeping the incoming curve.
                bool firstOpen = !cp.Closed && cp.Nodes.Count > 0 && cp.Nodes[cp.Nodes.Count - 1] == pSel && !cp.Done;
                if (firstOpen) pSel.Out = pSel.P;
                else { pSel.In = pSel.Out = pSel.P; }
                pSel.Smooth = false;
            }
            else ToggleSmooth(cp, pSel);
        }
        pAlt = false;
        // Adding or converting a node is recorded even without movement; other gestures only when
        // something moved.
        if (kind == 1 || kind == 7 || pMoved) PPush(pDragName, pBefore, pBeforeSel);
        pBefore = null;
        RefreshPathUi();
        cv.Invalidate();
    }

    /// <summary>
    /// Adds current-path nodes whose image positions lie inside the marquee, edges included, to the
    /// selection; the last one found becomes the primary node.
    /// </summary>
    void SelectNodesInRect()
    {
        var cp = CurPath;
        if (cp == null) return;
        float x1 = Math.Min(pMqA.X, pMqB.X), x2 = Math.Max(pMqA.X, pMqB.X);
        float y1 = Math.Min(pMqA.Y, pMqB.Y), y2 = Math.Max(pMqA.Y, pMqB.Y);
        foreach (var nd in cp.Nodes)
            if (nd.P.X >= x1 && nd.P.X <= x2 && nd.P.Y >= y1 && nd.P.Y <= y2) { pMulti.Add(nd); pSel = nd; }
    }

    /// <summary>
    /// Turns a node with any handle into a corner; otherwise gives it smooth handles parallel to
    /// the line between its neighbours.
    /// </summary>
    void ToggleSmooth(PathItem sp, PNode n)
    {
        if (n.HasIn || n.HasOut)
        {
            n.In = n.Out = n.P;
            n.Smooth = false;
            return;
        }
        int c = sp.Nodes.Count, i = sp.Nodes.IndexOf(n);
        // Neighbour indices wrap around the node list.
        var a = sp.Nodes[(i + c - 1) % c];
        var b = sp.Nodes[(i + 1) % c];
        float dx = b.P.X - a.P.X, dy = b.P.Y - a.P.Y;
        float dist = (float)Math.Sqrt(dx * dx + dy * dy);
        if (dist < 0.001f) return;
        // Handles are one sixth of the neighbour distance; neighbours 60 apart give handles 10
        // long.
        float hl = dist / 6;
        n.Out = new PointF(n.P.X + dx / dist * hl, n.P.Y + dy / dist * hl);
        n.In = new PointF(n.P.X - dx / dist * hl, n.P.Y - dy / dist * hl);
        n.Smooth = true;
    }

    /// <summary>
    /// Inserts a node on the segment nearest image point l without changing the outline's shape;
    /// returns false when no segment is within 8/z.
    /// </summary>
    bool InsertNodeAt(PathItem sp, PointF l)
    {
        double best = 1e9;
        int seg = -1;
        int n = sp.Nodes.Count;
        // Coarse pass: 19 interior samples per segment pick the nearest segment.
        for (int s = 0; s < PSegCount(sp); s++)
        {
            var pts = PSeg(sp, s, 20);
            for (int k = 1; k < 20; k++)
            {
                double dd = Math.Sqrt((pts[k].X - l.X) * (pts[k].X - l.X) + (pts[k].Y - l.Y) * (pts[k].Y - l.Y));
                if (dd < best) { best = dd; seg = s; }
            }
        }
        // Callers use false to fall back to other actions.
        if (seg < 0 || best > 8 / z) return false;
        var a = sp.Nodes[seg];
        var b = sp.Nodes[(seg + 1) % n];
        // Fine pass: finds t on that segment to 0.01 resolution.
        double t = 0.5, bestPt = 1e9;
        for (int k = 1; k < 100; k++)
        {
            var pt = (a.HasOut || b.HasIn) ? Bez(a.P, a.Out, b.In, b.P, k / 100.0) : Lerp(a.P, b.P, k / 100.0);
            double dd = Math.Sqrt((pt.X - l.X) * (pt.X - l.X) + (pt.Y - l.Y) * (pt.Y - l.Y));
            if (dd < bestPt) { bestPt = dd; t = k / 100.0; }
        }
        var before = PSnap();
        int selB = doc.PathSel;
        // De Casteljau subdivision at t: p01 and p23 become the neighbours' new handles, p012 and
        // p123 the new node's handles, and mid the point on the curve.
        var p01 = Lerp(a.P, a.Out, t);
        var p12 = Lerp(a.Out, b.In, t);
        var p23 = Lerp(b.In, b.P, t);
        var p012 = Lerp(p01, p12, t);
        var p123 = Lerp(p12, p23, t);
        var mid = Lerp(p012, p123, t);
        bool straight = !a.HasOut && !b.HasIn;
        // A straight segment stays straight: the node is placed on the line, e.g. t=0.5 between
        // (0,0) and (10,0) gives (5,0), with no handles.
        var node = new PNode(straight ? Lerp(a.P, b.P, t) : mid);
        if (!straight)
        {
            node.In = p012;
            node.Out = p123;
            node.Smooth = true;
            a.Out = p01;
            b.In = p23;
        }
        sp.Nodes.Insert(seg + 1, node);
        pMulti.Clear();
        pSel = node;
        PPush("Aggiungi nodo", before, selB);
        cv.Invalidate();
        return true;
    }

    /// <summary>
    /// Deletes the multi-selection as one undo step, or the single selected node.
    /// </summary>
    void DeleteNode()
    {
        var cp = CurPath;
        if (cp == null) return;
        if (pMulti.Count > 1)
        {
            var before = PSnap();
            int selB = doc.PathSel;
            foreach (var nd in pMulti.ToList()) cp.Nodes.Remove(nd);
            PClear();
            // A path left with fewer than three nodes is reopened, and an empty path is removed.
            if (cp.Nodes.Count < 3) cp.Closed = false;
            if (cp.Nodes.Count == 0) { doc.Paths.Remove(cp); doc.PathSel = doc.Paths.Count - 1; }
            RefreshPathUi();
            PPush("Elimina nodi", before, selB);
            cv.Invalidate();
            return;
        }
        if (pSel != null) DeleteNodeOf(cp, pSel);
    }

    /// <summary>
    /// Removes a node as its own undo step; a node not in cp is ignored.
    /// </summary>
    void DeleteNodeOf(PathItem cp, PNode nd)
    {
        if (!cp.Nodes.Contains(nd)) return;
        var before = PSnap();
        int selB = doc.PathSel;
        cp.Nodes.Remove(nd);
        PClear();
        // A path left with fewer than three nodes is reopened.
        if (cp.Nodes.Count < 3) cp.Closed = cp.Closed && cp.Nodes.Count > 2;
        if (cp.Nodes.Count == 0) { doc.Paths.Remove(cp); doc.PathSel = doc.Paths.Count - 1; }
        RefreshPathUi();
        PPush("Elimina nodo", before, selB);
        cv.Invalidate();
    }

    /// <summary>
    /// Finishes the path being drawn from the keyboard; returns false without changes when the pen
    /// has no open path.
    /// </summary>
    bool PathKey(bool enter)
    {
        if (doc == null || tool != TPen || !PenOpen) return false;
        var cp = CurPath;
        var before = PSnap();
        int selB = doc.PathSel;
        cp.Done = true;
        if (cp.Nodes.Count < 2) { doc.Paths.Remove(cp); doc.PathSel = doc.Paths.Count - 1; }
        PClear(); RefreshPathUi();
        PPush("Fine tracciato", before, selB);
        cv.Invalidate();
        return true;
    }

    /// <summary>
    /// Node within 7 screen pixels of m, later nodes first so the one drawn on top wins.
    /// </summary>
    PNode HitNode(PathItem cp, PointF m)
    {
        for (int i = cp.Nodes.Count - 1; i >= 0; i--)
            if (Near(ImgToScr(cp.Nodes[i].P), m, 7)) return cp.Nodes[i];
        return null;
    }

    /// <summary>
    /// Finds the segment nearest m within 6.5 screen pixels and the approximate curve parameter t
    /// of the nearest point.
    /// </summary>
    bool HitSegT(PathItem cp, PointF m, out int seg, out double t)
    {
        seg = -1; t = 0;
        // Starting best at the tolerance means segments farther away are never chosen.
        double best = 6.5;
        for (int s = 0; s < PSegCount(cp); s++)
        {
            var pts = PSeg(cp, s, 32);
            for (int k = 0; k < 32; k++)
            {
                var q0 = ImgToScr(pts[k]);
                var q1 = ImgToScr(pts[k + 1]);
                double vx = q1.X - q0.X, vy = q1.Y - q0.Y, wx = m.X - q0.X, wy = m.Y - q0.Y;
                double len2 = vx * vx + vy * vy;
                double tt = len2 < 1e-9 ? 0 : Math.Max(0, Math.Min(1, (wx * vx + wy * vy) / len2));
                double dx = q0.X + vx * tt - m.X, dy = q0.Y + vy * tt - m.Y;
                double d = Math.Sqrt(dx * dx + dy * dy);
                // t combines the sample index and the position within that chord: k=16, tt=0.5
                // gives 16.5/32 ≈ 0.516.
                if (d < best) { best = d; seg = s; t = (k + tt) / 32.0; }
            }
        }
        return seg >= 0;
    }

    /// <summary>
    /// Bends segment pSegI so the curve at parameter pSegT passes through p, by moving both inner
    /// handles by the same offset.
    /// </summary>
    void SegDrag(PathItem cp, PointF p)
    {
        int n = cp.Nodes.Count;
        var a = cp.Nodes[pSegI];
        var b = cp.Nodes[(pSegI + 1) % n];
        // A straight segment first gets handles at one and two thirds along the chord, so it can
        // be bent.
        if (!a.HasOut && !b.HasIn)
        {
            a.Out = Lerp(a.P, b.P, 1.0 / 3);
            b.In = Lerp(a.P, b.P, 2.0 / 3);
        }
        double t = pSegT;
        var onCurve = Bez(a.P, a.Out, b.In, b.P, t);
        // Moving both inner control points by d moves the cubic point at t by 3t(1-t)·d, so the
        // cursor offset is divided by that; at t=0.5 a 3-unit offset moves the handles 4.
        double bt = 3 * t * (1 - t);
        float dx = (float)((p.X - onCurve.X) / bt), dy = (float)((p.Y - onCurve.Y) / bt);
        a.Out = new PointF(a.Out.X + dx, a.Out.Y + dy);
        b.In = new PointF(b.In.X + dx, b.In.Y + dy);
        if (a.Smooth) MirrorHandle(a, true);
        if (b.Smooth) MirrorHandle(b, false);
    }

    /// <summary>
    /// After one handle of a smooth node has moved, turns the other to the opposite side of the
    /// anchor, keeping its own length.
    /// </summary>
    static void MirrorHandle(PNode n, bool movedOut)
    {
        var moved = movedOut ? n.Out : n.In;
        var keep = movedOut ? n.In : n.Out;
        float dx = n.P.X - moved.X, dy = n.P.Y - moved.Y;
        float dist = (float)Math.Sqrt(dx * dx + dy * dy);
        float dist0 = (float)Math.Sqrt((keep.X - n.P.X) * (keep.X - n.P.X) + (keep.Y - n.P.Y) * (keep.Y - n.P.Y));
        // Nothing is done if the moved handle sits on the anchor or the kept handle has zero
        // length.
        if (dist < 0.001f || dist0 <= 0) return;
        var q = new PointF(n.P.X + dx / dist * dist0, n.P.Y + dy / dist * dist0);
        if (movedOut) n.In = q; else n.Out = q;
    }

    /// <summary>
    /// Convert-tool click: handles of the selected node are dragged independently, and a click on a
    /// node converts it.
    /// </summary>
    void ConvertDown(PointF p, MouseEventArgs e, PointF m)
    {
        var cp = CurPath;
        if (cp == null) return;
        if (pSel != null && cp.Nodes.Contains(pSel))
        {
            // Clearing Smooth lets PathMove move this handle without mirroring the other.
            if (pSel.HasIn && Near(ImgToScr(pSel.In), m, 6)) { PBegin(3, "Modifica maniglia"); pSel.Smooth = false; return; }
            if (pSel.HasOut && Near(ImgToScr(pSel.Out), m, 6)) { PBegin(4, "Modifica maniglia"); pSel.Smooth = false; return; }
        }
        var nd = HitNode(cp, m);
        // A click away from any node clears the selection.
        if (nd == null) { PClear(); cv.Invalidate(); return; }
        pSel = nd;
        // pAlt stays false here, so a click without movement toggles smooth in PathUp, while a
        // drag pulls symmetric handles.
        PBegin(7, "Cambia ancoraggio");
        cv.Invalidate();
    }
}
