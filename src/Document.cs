/*
 * Warps a source image through a grid of movable control points, and keeps a layered image
 * document with masks, shadow effects, blend modes and a selection. WarpMesh turns grid parameters
 * into destination points with bicubic Hermite patches, and into source coordinates by linear
 * lookup. Render samples both over every cell and fills the resulting triangles from the source
 * pixels, in parallel horizontal bands. Document.Compose blends the visible layers bottom to top
 * through Over and BlendModes.Mix into Comp, then copies the composed rows into CompBmp. Sel holds
 * one byte per pixel, and its bounds and marching-ant edges are cached against the array they were
 * computed for.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

/// <summary>
/// A warp grid of NX by NY cells. P holds the destination positions of the (NY+1) by (NX+1) control
/// points, and CU and RV give the source coordinate of each column and row. Eval turns a parameter
/// (u in 0..NX, v in 0..NY) into a destination point. Inserting a column or row keeps the old mesh
/// as Parent and stores only offsets from a base snapshot, up to six levels deep, so the surface
/// does not change until points are moved.
/// </summary>
class WarpMesh
{
    public int NX, NY;
    public PointF[,] P;
    public float[] CU, RV;
    /// <summary>
    /// E is the padded grid that Eval interpolates, built lazily by Ext; it must be set to null
    /// whenever P changes, or Eval keeps using the stale grid.
    /// </summary>
    PointF[,] E;
    /// <summary>
    /// Parent is shared by reference between clones, not copied. Pb is the copy of P taken at
    /// insertion, so P minus Pb is the offset added on top of Parent.Eval.
    /// </summary>
    WarpMesh Parent;
    PointF[,] Pb;
    PointF[,] ED;
    /// <summary>
    /// PRow tells whether the step into Parent was a row insertion (remaps v) or a column insertion
    /// (remaps u); PK and PA are the cell and fraction handed to MapK, and Depth counts the Parent
    /// chain.
    /// </summary>
    bool PRow;
    int PK, Depth;
    double PA;

    /// <summary>
    /// Counts below 1 become 1. Points start evenly spaced over dest and source coordinates evenly
    /// over srcW by srcH, so the first mesh is a plain scaling of the source into dest.
    /// </summary>
    public WarpMesh(int nx, int ny, RectangleF dest, float srcW, float srcH)
    {
        NX = Math.Max(1, nx); NY = Math.Max(1, ny);
        P = new PointF[NY + 1, NX + 1];
        CU = new float[NX + 1]; RV = new float[NY + 1];
        for (int i = 0; i <= NX; i++) CU[i] = srcW * i / NX;
        for (int j = 0; j <= NY; j++) RV[j] = srcH * j / NY;
        for (int j = 0; j <= NY; j++)
            for (int i = 0; i <= NX; i++)
                P[j, i] = new PointF(dest.Left + dest.Width * i / NX, dest.Top + dest.Height * j / NY);
    }
    WarpMesh() { }

    /// <summary>
    /// E is left null, so the clone builds its own padded grid on its first Eval.
    /// </summary>
    public WarpMesh Clone()
    {
        return new WarpMesh
        {
            NX = NX, NY = NY, P = (PointF[,])P.Clone(), CU = (float[])CU.Clone(), RV = (float[])RV.Clone(),
            Parent = Parent, Pb = Pb == null ? null : (PointF[,])Pb.Clone(), PRow = PRow, PK = PK, PA = PA, Depth = Depth
        };
    }

    /// <summary>
    /// Call after moving points in P directly, because Ext returns early while E is set.
    /// </summary>
    public void Changed() { E = null; ED = null; }

    /// <summary>
    /// Maps destination coordinates to x*k+ox, y*k+oy and source coordinates by sk. Pb and every
    /// Parent are mapped the same way, so the offsets P−Pb scale by k while (ox,oy) enters once
    /// through the root parent. The tangent limits in Herm scale with the lengths, so Eval of the
    /// result matches the original Eval under the same mapping.
    /// </summary>
    public WarpMesh Scaled(float k, float ox, float oy, float sk)
    {
        WarpMesh m = Clone();
        for (int j = 0; j <= NY; j++)
            for (int i = 0; i <= NX; i++)
                m.P[j, i] = new PointF(P[j, i].X * k + ox, P[j, i].Y * k + oy);
        if (Pb != null)
        {
            for (int j = 0; j <= NY; j++)
                for (int i = 0; i <= NX; i++)
                    m.Pb[j, i] = new PointF(Pb[j, i].X * k + ox, Pb[j, i].Y * k + oy);
        }
        if (Parent != null) m.Parent = Parent.Scaled(k, ox, oy, sk);
        for (int i = 0; i <= NX; i++) m.CU[i] = CU[i] * sk;
        for (int j = 0; j <= NY; j++) m.RV[j] = RV[j] * sk;
        m.E = null; m.ED = null;
        return m;
    }

    /// <summary>
    /// Drops the insertion history; afterwards Eval interpolates P itself, so the surface becomes
    /// the plain spline through the current points.
    /// </summary>
    void Flat()
    {
        Parent = null; Pb = null; ED = null; Depth = 0;
    }

    /// <summary>
    /// With no Parent the absolute points are padded. Otherwise only P−Pb is padded, and that is
    /// zero everywhere right after an insertion, so a new level adds nothing until points move.
    /// </summary>
    void Ext()
    {
        if (E != null) return;
        if (Parent == null) E = Pad(P, NX, NY);
        else
        {
            PointF[,] d = new PointF[NY + 1, NX + 1];
            for (int j = 0; j <= NY; j++)
                for (int i = 0; i <= NX; i++)
                    d[j, i] = new PointF(P[j, i].X - Pb[j, i].X, P[j, i].Y - Pb[j, i].Y);
            E = Pad(d, NX, NY);
        }
    }

    /// <summary>
    /// Surrounds the grid with one ring of points extrapolated by reflection, so every cell, border
    /// cells included, has the four neighbours Herm needs. The side columns are filled first for
    /// the inner rows, then the top and bottom rows for all columns, so the corners come from the
    /// already extrapolated side columns.
    /// </summary>
    static PointF[,] Pad(PointF[,] p, int nx, int ny)
    {
        PointF[,] a = new PointF[ny + 3, nx + 3];
        for (int j = 0; j <= ny; j++)
            for (int i = 0; i <= nx; i++)
                a[j + 1, i + 1] = p[j, i];
        for (int j = 1; j <= ny + 1; j++)
        {
            a[j, 0] = Ex(a[j, 1], a[j, 2]);
            a[j, nx + 2] = Ex(a[j, nx + 1], a[j, nx]);
        }
        for (int i = 0; i <= nx + 2; i++)
        {
            a[0, i] = Ex(a[1, i], a[2, i]);
            a[ny + 2, i] = Ex(a[ny + 1, i], a[ny, i]);
        }
        return a;
    }

    /// <summary>
    /// Maps a parameter of the grid after an insertion in cell k at fraction a back to the grid
    /// before it. Up to k it is unchanged, the two new cells are squeezed into old cell k, and past
    /// k+2 it shifts down by one. Example with k=2, a=0.25: 2.5 gives 2.125, 3 gives 2.25, 3.5
    /// gives 2.625 and 5 gives 4.
    /// </summary>
    static double MapK(double x, int k, double a)
    {
        return x <= k ? x : x <= k + 1 ? k + (x - k) * a : x <= k + 2 ? k + a + (x - k - 1d) * (1d - a) : x - 1d;
    }

    /// <summary>
    /// Reflects b through a: the point as far beyond a as b lies before it.
    /// </summary>
    static PointF Ex(PointF a, PointF b)
    {
        return new PointF(2f * a.X - b.X, 2f * a.Y - b.Y);
    }

    /// <summary>
    /// Cubic Hermite segment from b (t=0) to c (t=1), with Catmull-Rom tangents (c−a)/2 and
    /// (d−b)/2. Each tangent is shortened to at most 1.5 times the shorter neighbouring segment,
    /// which limits overshoot where spacing is uneven. Example on a line with a=0, b=2, c=12, d=22:
    /// t0=6 is cut to 1.5·2=3, and t1=10 stays under 15.
    /// </summary>
    static void Herm(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy, double t, out double rx, out double ry)
    {
        double lab = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
        double lbc = Math.Sqrt((cx - bx) * (cx - bx) + (cy - by) * (cy - by));
        double lcd = Math.Sqrt((dx - cx) * (dx - cx) + (dy - cy) * (dy - cy));
        double t0x = (cx - ax) / 2d, t0y = (cy - ay) / 2d;
        double t1x = (dx - bx) / 2d, t1y = (dy - by) / 2d;
        double len0 = Math.Sqrt(t0x * t0x + t0y * t0y);
        double max0 = 1.5 * Math.Min(lab, lbc);
        if (len0 > max0 && len0 > 1e-09) { t0x *= max0 / len0; t0y *= max0 / len0; }
        double len1 = Math.Sqrt(t1x * t1x + t1y * t1y);
        double max1 = 1.5 * Math.Min(lbc, lcd);
        if (len1 > max1 && len1 > 1e-09) { t1x *= max1 / len1; t1y *= max1 / len1; }
        double t2 = t * t, t3 = t2 * t;
        double h00 = 2d * t3 - 3d * t2 + 1d;
        double h10 = t3 - 2d * t2 + t;
        double h01 = -2d * t3 + 3d * t2;
        double h11 = t3 - t2;
        rx = h00 * bx + h10 * t0x + h01 * cx + h11 * t1x;
        ry = h00 * by + h10 * t0y + h01 * cy + h11 * t1y;
    }

    /// <summary>
    /// Clamps u and v to the grid and picks cell (i,j); the last cell also takes u=NX or v=NY, so
    /// the far edge is reachable. E is shifted by one, so E columns i..i+3 are P columns i−1..i+2.
    /// Four horizontal Herm passes at fu give four points, and one vertical pass at fv finishes the
    /// bicubic patch.
    /// </summary>
    public PointF Eval(double u, double v)
    {
        Ext();
        u = Math.Max(0d, Math.Min(NX, u));
        v = Math.Max(0d, Math.Min(NY, v));
        PointF basePt = default(PointF);
        // A row insertion remaps only v and a column insertion only u; the recursion runs down the
        // whole Parent chain, adding each level's offset.
        if (Parent != null) basePt = Parent.Eval(PRow ? u : MapK(u, PK, PA), PRow ? MapK(v, PK, PA) : v);
        int i = Math.Min(NX - 1, (int)Math.Floor(u));
        int j = Math.Min(NY - 1, (int)Math.Floor(v));
        double fu = u - i, fv = v - j;
        double[] rx = new double[4], ry = new double[4];
        for (int k = 0; k < 4; k++)
            Herm(E[j + k, i].X, E[j + k, i].Y, E[j + k, i + 1].X, E[j + k, i + 1].Y,
                 E[j + k, i + 2].X, E[j + k, i + 2].Y, E[j + k, i + 3].X, E[j + k, i + 3].Y, fu, out rx[k], out ry[k]);
        double x, y;
        Herm(rx[0], ry[0], rx[1], ry[1], rx[2], ry[2], rx[3], ry[3], fv, out x, out y);
        return new PointF((float)(x + basePt.X), (float)(y + basePt.Y));
    }

    /// <summary>
    /// Interpolates linearly between neighbouring CU and RV values, clamped like Eval. Example: CU
    /// = {0, 40, 100} and u = 1.5 give 70.
    /// </summary>
    public void Src(double u, double v, out double sx, out double sy)
    {
        u = Math.Max(0d, Math.Min(NX, u));
        v = Math.Max(0d, Math.Min(NY, v));
        int i = Math.Min(NX - 1, (int)Math.Floor(u));
        int j = Math.Min(NY - 1, (int)Math.Floor(v));
        sx = CU[i] + (CU[i + 1] - CU[i]) * (u - i);
        sy = RV[j] + (RV[j + 1] - RV[j]) * (v - j);
    }

    /// <summary>
    /// Samples grid line idx: a column (u fixed) when col is true, else a row, with per points per
    /// cell and both ends included, so n+1 points.
    /// </summary>
    public PointF[] Line(bool col, int idx, int per)
    {
        int n = (col ? NY : NX) * per;
        PointF[] pts = new PointF[n + 1];
        for (int k = 0; k <= n; k++)
        {
            double t = (double)k / per;
            pts[k] = col ? Eval(idx, t) : Eval(t, idx);
        }
        return pts;
    }

    /// <summary>
    /// Walks the border once: top edge along increasing u, right edge down, bottom edge back, left
    /// edge up. Each side leaves out its last point, which is the next side's first, so there are
    /// 2*(NX+NY)*per points and the last does not repeat the first.
    /// </summary>
    public PointF[] Outline(int per)
    {
        List<PointF> pts = new List<PointF>();
        for (int k = 0; k < NX * per; k++) pts.Add(Eval((double)k / per, 0d));
        for (int k = 0; k < NY * per; k++) pts.Add(Eval(NX, (double)k / per));
        for (int k = 0; k < NX * per; k++) pts.Add(Eval(NX - (double)k / per, NY));
        for (int k = 0; k < NY * per; k++) pts.Add(Eval(0d, NY - (double)k / per));
        return pts.ToArray();
    }

    /// <summary>
    /// Adds a column inside cell k at fraction frac, clamped to 0.12..0.88 of the cell in
    /// parameter. The new points are Eval of the current surface and the new CU value is
    /// interpolated, so shape and texture mapping stay as they were. Returns the new column's
    /// index; u=2.95 gives k=2, frac 0.88 and column 3.
    /// </summary>
    public int InsertCol(double u)
    {
        int k = Math.Max(0, Math.Min(NX - 1, (int)Math.Floor(u)));
        double frac = Math.Max(0.12, Math.Min(0.88, u - k));
        double at = k + frac;
        // Eval here still reads the old grid: P is replaced only after every new point is
        // computed.
        PointF[,] np = new PointF[NY + 1, NX + 2];
        float[] nc = new float[NX + 2];
        for (int j = 0; j <= NY; j++)
            for (int i = 0; i <= NX + 1; i++)
                np[j, i] = i <= k ? P[j, i] : i == k + 1 ? Eval(at, j) : P[j, i - 1];
        for (int i = 0; i <= NX + 1; i++)
            nc[i] = i <= k ? CU[i] : i == k + 1 ? (float)(CU[k] + (CU[k + 1] - CU[k]) * frac) : CU[i - 1];
        // old is the mesh before insertion; it becomes the parent, or the target that Refit
        // matches.
        WarpMesh old = Clone();
        P = np; CU = nc; NX++;
        E = null; ED = null;
        if (old.Depth < 6)
        {
            Parent = old;
            // Pb is a copy of the new points, so P−Pb starts at zero and the new level reproduces
            // the parent exactly.
            Pb = (PointF[,])np.Clone();
            PRow = false; PK = k; PA = frac;
            Depth = old.Depth + 1;
        }
        else
        {
            // At depth six the chain is cut. Flattening turns the surface into the plain spline of
            // P, so Refit moves the inner points of columns k−3..k+5 back toward the old surface.
            Flat();
            Refit(old, x => MapK(x, k, frac), y => y, k - 3, k + 5, 1, NY - 1);
        }
        return k + 1;
    }

    /// <summary>
    /// Same as InsertCol along v: the new row comes from Eval, its RV value is interpolated, and
    /// the new row's index is returned.
    /// </summary>
    public int InsertRow(double v)
    {
        int k = Math.Max(0, Math.Min(NY - 1, (int)Math.Floor(v)));
        double frac = Math.Max(0.12, Math.Min(0.88, v - k));
        double at = k + frac;
        PointF[,] np = new PointF[NY + 2, NX + 1];
        float[] nr = new float[NY + 2];
        for (int j = 0; j <= NY + 1; j++)
            for (int i = 0; i <= NX; i++)
                np[j, i] = j <= k ? P[j, i] : j == k + 1 ? Eval(i, at) : P[j - 1, i];
        for (int j = 0; j <= NY + 1; j++)
            nr[j] = j <= k ? RV[j] : j == k + 1 ? (float)(RV[k] + (RV[k + 1] - RV[k]) * frac) : RV[j - 1];
        WarpMesh old = Clone();
        P = np; RV = nr; NY++;
        E = null; ED = null;
        if (old.Depth < 6)
        {
            Parent = old;
            Pb = (PointF[,])np.Clone();
            PRow = true; PK = k; PA = frac;
            Depth = old.Depth + 1;
        }
        else
        {
            Flat();
            // Here the refit window spans all inner columns and rows k−3..k+5.
            Refit(old, x => x, y => MapK(y, k, frac), 1, NX - 1, k - 3, k + 5);
        }
        return k + 1;
    }

    /// <summary>
    /// Least-squares-like fit of the inner points in columns c0..c1 and rows r0..r1 to old, sampled
    /// 3 by 3 per cell through the parameter maps. Windows are clamped to 1..N−1, so border points
    /// never move; an empty window, as with a single cell, does nothing. Sampled cells start one
    /// before the window, since a point shapes the cells on both of its sides.
    /// </summary>
    void Refit(WarpMesh old, Func<double, double> mapU, Func<double, double> mapV, int c0, int c1, int r0, int r1)
    {
        c0 = Math.Max(1, c0); c1 = Math.Min(NX - 1, c1);
        r0 = Math.Max(1, r0); r1 = Math.Min(NY - 1, r1);
        if (c0 > c1 || r0 > r1) return;
        int sc0 = Math.Max(0, c0 - 1), sc1 = Math.Min(NX - 1, c1);
        int sr0 = Math.Max(0, r0 - 1), sr1 = Math.Min(NY - 1, r1);
        List<double[]> samples = new List<double[]>();
        for (int r = sr0; r <= sr1; r++)
            for (int c = sc0; c <= sc1; c++)
                for (int a = 0; a < 3; a++)
                    for (int b = 0; b < 3; b++)
                    {
                        double u = c + a / 3d, v = r + b / 3d;
                        PointF target = old.Eval(mapU(u), mapV(v));
                        samples.Add(new double[] { u, v, target.X, target.Y });
                    }
        // Each of 80 rounds spreads every sample's residual over its cell's four corner points
        // with bilinear weights. Each movable point then moves 0.8 of its weighted mean residual.
        for (int it = 0; it < 80; it++)
        {
            double[,] sumX = new double[NY + 1, NX + 1];
            double[,] sumY = new double[NY + 1, NX + 1];
            double[,] sumW = new double[NY + 1, NX + 1];
            foreach (double[] s in samples)
            {
                PointF cur = Eval(s[0], s[1]);
                double dx = s[2] - cur.X, dy = s[3] - cur.Y;
                int u0 = Math.Min(NX - 1, (int)s[0]);
                int v0 = Math.Min(NY - 1, (int)s[1]);
                double fu = s[0] - u0, fv = s[1] - v0;
                for (int y = 0; y < 2; y++)
                    for (int x = 0; x < 2; x++)
                    {
                        int ci = u0 + x, ri = v0 + y;
                        double w = (x == 0 ? 1d - fu : fu) * (y == 0 ? 1d - fv : fv);
                        sumX[ri, ci] += w * dx;
                        sumY[ri, ci] += w * dy;
                        sumW[ri, ci] += w;
                    }
            }
            for (int r = r0; r <= r1; r++)
                for (int c = c0; c <= c1; c++)
                    if (sumW[r, c] > 1e-09)
                        P[r, c] = new PointF((float)(P[r, c].X + 0.8 * sumX[r, c] / sumW[r, c]), (float)(P[r, c].Y + 0.8 * sumY[r, c] / sumW[r, c]));
            // Cleared each round so the next Eval sees the moved points.
            E = null;
        }
    }

    /// <summary>
    /// Removes column i (0..NX, borders included) and its CU value; refused when one cell would be
    /// left or i is out of range. The history is flattened, so the surface becomes the spline
    /// through the remaining points.
    /// </summary>
    public bool DeleteCol(int i)
    {
        if (NX <= 1 || i < 0 || i > NX) return false;
        PointF[,] np = new PointF[NY + 1, NX];
        float[] nc = new float[NX];
        for (int j = 0; j <= NY; j++)
            for (int c = 0; c < NX; c++)
                np[j, c] = P[j, c < i ? c : c + 1];
        for (int c = 0; c < NX; c++) nc[c] = CU[c < i ? c : c + 1];
        P = np; CU = nc; NX--;
        // Flat does not clear E, so it is cleared here.
        E = null;
        Flat();
        return true;
    }

    /// <summary>
    /// Same as DeleteCol for row j and RV.
    /// </summary>
    public bool DeleteRow(int j)
    {
        if (NY <= 1 || j < 0 || j > NY) return false;
        PointF[,] np = new PointF[NY, NX + 1];
        float[] nr = new float[NY];
        for (int r = 0; r < NY; r++)
            for (int i = 0; i <= NX; i++)
                np[r, i] = P[r < j ? r : r + 1, i];
        for (int r = 0; r < NY; r++) nr[r] = RV[r < j ? r : r + 1];
        P = np; RV = nr; NY--;
        E = null;
        Flat();
        return true;
    }

    /// <summary>
    /// Rebuilds the grid with new counts by sampling the current surface at proportional
    /// parameters; it does not refit. Equal counts return early and keep the history.
    /// </summary>
    public void Resample(int nx, int ny)
    {
        nx = Math.Max(1, nx); ny = Math.Max(1, ny);
        if (nx == NX && ny == NY) return;
        PointF[,] np = new PointF[ny + 1, nx + 1];
        float[] nc = new float[nx + 1];
        float[] nr = new float[ny + 1];
        for (int i = 0; i <= nx; i++)
        {
            // Example: NX=4 and nx=6 put new column 3 at old u=2 and new column 1 at u=0.667.
            double u = (double)i * NX / nx;
            int k = Math.Min(NX - 1, (int)Math.Floor(u));
            nc[i] = (float)(CU[k] + (CU[k + 1] - CU[k]) * (u - k));
        }
        for (int j = 0; j <= ny; j++)
        {
            double v = (double)j * NY / ny;
            int k = Math.Min(NY - 1, (int)Math.Floor(v));
            nr[j] = (float)(RV[k] + (RV[k + 1] - RV[k]) * (v - k));
        }
        // Every Eval runs on the old grid; P and the counts change only after this loop.
        for (int j = 0; j <= ny; j++)
            for (int i = 0; i <= nx; i++)
                np[j, i] = Eval((double)i * NX / nx, (double)j * NY / ny);
        P = np; CU = nc; RV = nr; NX = nx; NY = ny;
        E = null;
        Flat();
    }

    /// <summary>
    /// Approximate inverse of Eval by grid search for the parameter whose point lies nearest q. The
    /// first pass covers the whole grid with max(10, 6·max(NX,NY)) steps per axis. Each later pass
    /// takes 10 steps in a window of ±1.5 previous steps around the best found, clamped to the
    /// grid. best carries over, so the answer only improves. Example NX=4, NY=2: 24 steps of 1/6 in
    /// u, window ±0.25, next step 0.05.
    /// </summary>
    public void ParamAt(PointF q, out double bu, out double bv)
    {
        bu = 0d; bv = 0d;
        double best = double.MaxValue;
        double u0 = 0d, u1 = NX, v0 = 0d, v1 = NY;
        int first = Math.Max(10, 6 * Math.Max(NX, NY));
        for (int pass = 0; pass < 3; pass++)
        {
            int su = pass == 0 ? first : 10;
            int sv = pass == 0 ? first : 10;
            for (int a = 0; a <= su; a++)
                for (int b = 0; b <= sv; b++)
                {
                    double u = u0 + (u1 - u0) * a / su;
                    double v = v0 + (v1 - v0) * b / sv;
                    PointF p = Eval(u, v);
                    double d = (p.X - q.X) * (p.X - q.X) + (p.Y - q.Y) * (p.Y - q.Y);
                    if (d < best) { best = d; bu = u; bv = v; }
                }
            double ru = (u1 - u0) / su * 1.5;
            double rv = (v1 - v0) / sv * 1.5;
            u0 = Math.Max(0d, bu - ru); u1 = Math.Min(NX, bu + ru);
            v0 = Math.Max(0d, bv - rv); v1 = Math.Min(NY, bv + rv);
        }
    }

    /// <summary>
    /// Warps sp (sw by sh ARGB) onto a W by H canvas. The result covers only bbox, the warped area
    /// plus one pixel clipped to the canvas, with 0 where nothing is drawn; an empty area gives
    /// null. Each cell is cut into gn by gn quads of two triangles, each vertex holding its Eval
    /// point and its Src coordinate.
    /// </summary>
    public static int[] Render(int[] sp, int sw, int sh, WarpMesh m, int W, int H, out Rectangle bbox, int maxGn = 36)
    {
        bbox = Rectangle.Empty;
        int nx = m.NX, ny = m.NY;
        double maxEdge = 0d;
        for (int j = 0; j < ny; j++)
            for (int i = 0; i < nx; i++)
            {
                PointF p00 = m.P[j, i], p01 = m.P[j, i + 1], p11 = m.P[j + 1, i + 1], p10 = m.P[j + 1, i];
                maxEdge = Math.Max(maxEdge, Math.Max(Math.Max(Dst(p00, p01), Dst(p01, p11)), Math.Max(Dst(p11, p10), Dst(p10, p00))));
            }
        // About 5 pixels per sub-quad along the longest straight edge between control points,
        // clamped to 4..maxGn. Example: maxEdge 100 gives 20; 400 gives 80, cut to 36 by default.
        int gn = (int)Math.Max(4d, Math.Min(maxGn, Math.Ceiling(maxEdge / 5d)));
        List<double[]> cells = new List<double[]>();
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        for (int j = 0; j < ny; j++)
            for (int i = 0; i < nx; i++)
            {
                int n = gn;
                // Layout: cell[0] is n, then four values per sample (dest x, dest y, source x,
                // source y), row by row.
                double[] cell = new double[(n + 1) * (n + 1) * 4 + 1];
                cell[0] = n;
                for (int r = 0; r <= n; r++)
                    for (int s = 0; s <= n; s++)
                    {
                        double u = i + (double)s / n, v = j + (double)r / n;
                        PointF dp = m.Eval(u, v);
                        double sx, sy;
                        m.Src(u, v, out sx, out sy);
                        int k = 1 + (r * (n + 1) + s) * 4;
                        cell[k] = dp.X; cell[k + 1] = dp.Y; cell[k + 2] = sx; cell[k + 3] = sy;
                        if (dp.X < minX) minX = dp.X;
                        if (dp.X > maxX) maxX = dp.X;
                        if (dp.Y < minY) minY = dp.Y;
                        if (dp.Y > maxY) maxY = dp.Y;
                    }
                cells.Add(cell);
            }
        if (double.IsNaN(minX) || double.IsNaN(maxX) || double.IsNaN(minY) || double.IsNaN(maxY)) return null;
        int x0 = Math.Max(0, (int)Math.Floor(minX) - 1);
        int y0 = Math.Max(0, (int)Math.Floor(minY) - 1);
        int x1 = Math.Min(W, (int)Math.Ceiling(maxX) + 1);
        int y1 = Math.Min(H, (int)Math.Ceiling(maxY) + 1);
        if (x1 <= x0 || y1 <= y0) return null;
        bbox = new Rectangle(x0, y0, x1 - x0, y1 - y0);
        int bw = bbox.Width, bh = bbox.Height;
        int[] o = new int[bw * bh];
        // Example: bh=100 on eight processors gives min(16, 6) = 6 bands.
        int nb = Math.Max(1, Math.Min(Environment.ProcessorCount * 2, bh / 16));
        // Each band draws every triangle but writes only its own rows, so no two threads write the
        // same element of o.
        Parallel.For(0, nb, band =>
        {
            // Example with bh=100 and 6 bands: band 0 gets rows y0..y0+15, band 1 rows
            // y0+16..y0+32.
            int by0 = y0 + (int)((long)bh * band / nb);
            int by1 = y0 + (int)((long)bh * (band + 1) / nb) - 1;
            foreach (double[] c in cells)
            {
                int n = (int)c[0];
                for (int r = 0; r < n; r++)
                    for (int s = 0; s < n; s++)
                    {
                        int k00 = 1 + (r * (n + 1) + s) * 4;
                        int k01 = k00 + 4;
                        int k10 = 1 + ((r + 1) * (n + 1) + s) * 4;
                        int k11 = k10 + 4;
                        Tri(c, k00, k01, k10, o, bw, bh, x0, y0, sp, sw, sh, by0, by1);
                        Tri(c, k01, k11, k10, o, bw, bh, x0, y0, sp, sw, sh, by0, by1);
                    }
            }
        });
        return o;
    }

    static double Dst(PointF a, PointF b)
    {
        double dx = a.X - b.X, dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Outside the source it returns 0, transparent, so bilinear samples at the edge fade out.
    /// </summary>
    static int Pix(int[] sp, int sw, int sh, int x, int y)
    {
        return !(x >= 0 && y >= 0 && x < sw && y < sh) ? 0 : sp[y * sw + x];
    }

    /// <summary>
    /// det is twice the signed area; dividing by it makes the barycentric weights w0, w1, w2
    /// independent of winding.
    /// </summary>
    static void Tri(double[] v, int ka, int kb, int kc, int[] o, int bw, int bh, int ox, int oy, int[] sp, int sw, int sh, int by0, int by1)
    {
        double ax = v[ka], ay = v[ka + 1];
        double bx = v[kb], by = v[kb + 1];
        double cx = v[kc], cy = v[kc + 1];
        double det = (by - cy) * (ax - cx) + (cx - bx) * (ay - cy);
        double area = Math.Abs(det);
        if (area < 1e-09) return;
        // Widened by one pixel for the edge tolerance, then clipped to bbox and to the band's
        // rows.
        int px0 = Math.Max(ox, (int)Math.Floor(Math.Min(ax, Math.Min(bx, cx)) - 1d));
        int px1 = Math.Min(ox + bw - 1, (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx)) + 1d));
        int py0 = Math.Max(by0, (int)Math.Floor(Math.Min(ay, Math.Min(by, cy)) - 1d));
        int py1 = Math.Min(by1, (int)Math.Ceiling(Math.Max(ay, Math.Max(by, cy)) + 1d));
        if (px0 > px1 || py0 > py1) return;
        double la = Math.Sqrt((bx - cx) * (bx - cx) + (by - cy) * (by - cy));
        double lb = Math.Sqrt((cx - ax) * (cx - ax) + (cy - ay) * (cy - ay));
        double lc = Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by));
        // Outside the edge opposite a, w0 equals −distance·la/area, so these limits accept pixel
        // centres up to 0.6 pixel beyond each edge. Neighbouring triangles overlap slightly and
        // leave no seams; an overlapped pixel keeps the last triangle drawn.
        double ta = -0.6 * la / area, tb = -0.6 * lb / area, tc = -0.6 * lc / area;
        double ua = v[ka + 2], va = v[ka + 3];
        double ub = v[kb + 2], vb = v[kb + 3];
        double uc = v[kc + 2], vc = v[kc + 3];
        for (int py = py0; py <= py1; py++)
        {
            double yc = py + 0.5;
            for (int px = px0; px <= px1; px++)
            {
                double xc = px + 0.5;
                double w0 = ((by - cy) * (xc - cx) + (cx - bx) * (yc - cy)) / det;
                double w1 = ((cy - ay) * (xc - cx) + (ax - cx) * (yc - cy)) / det;
                double w2 = 1d - w0 - w1;
                if (w0 < ta || w1 < tb || w2 < tc) continue;
                // Subtracting 0.5 moves to pixel-centre indices: source coordinate 10.5 samples
                // pixel 10 alone.
                double su = w0 * ua + w1 * ub + w2 * uc - 0.5;
                double sv = w0 * va + w1 * vb + w2 * vc - 0.5;
                // Samples more than a pixel outside the source are skipped; within that margin Pix
                // supplies transparent neighbours.
                if (su < -1d || sv < -1d || su > sw || sv > sh) continue;
                int sx = (int)Math.Floor(su), sy = (int)Math.Floor(sv);
                double fx = su - sx, fy = sv - sy;
                double w00 = (1d - fx) * (1d - fy);
                double w10 = fx * (1d - fy);
                double w01 = (1d - fx) * fy;
                double w11 = fx * fy;
                int p00 = Pix(sp, sw, sh, sx, sy);
                int p10 = Pix(sp, sw, sh, sx + 1, sy);
                int p01 = Pix(sp, sw, sh, sx, sy + 1);
                int p11 = Pix(sp, sw, sh, sx + 1, sy + 1);
                // Colours are averaged with alpha-scaled weights, so a transparent neighbour
                // lowers alpha but does not pull colour toward black. Half way between opaque red
                // and 0, alpha is 127.5 and red stays 255.
                double a00 = (p00 >> 24 & 255) * w00;
                double a10 = (p10 >> 24 & 255) * w10;
                double a01 = (p01 >> 24 & 255) * w01;
                double a11 = (p11 >> 24 & 255) * w11;
                double alpha = a00 + a10 + a01 + a11;
                if (alpha < 0.5) continue;
                double red = ((p00 >> 16 & 255) * a00 + (p10 >> 16 & 255) * a10 + (p01 >> 16 & 255) * a01 + (p11 >> 16 & 255) * a11) / alpha;
                double green = ((p00 >> 8 & 255) * a00 + (p10 >> 8 & 255) * a10 + (p01 >> 8 & 255) * a01 + (p11 >> 8 & 255) * a11) / alpha;
                double blue = ((p00 & 255) * a00 + (p10 & 255) * a10 + (p01 & 255) * a01 + (p11 & 255) * a11) / alpha;
                int ai = (int)Math.Round(alpha);
                if (ai <= 0) continue;
                if (ai > 255) ai = 255;
                // Written, not blended: the last triangle covering a pixel wins.
                o[(py - oy) * bw + (px - ox)] = ai << 24 | (int)red << 16 | (int)green << 8 | (int)blue;
            }
        }
    }
}

/// <summary>
/// One undo step: a name, the delegates that undo and redo it, and an Id.
/// </summary>
class HAction
{
    public string Name; public Action Undo, Redo; public long Id;
}

class DocState
{
    public int W, H, Cur;
    public List<Layer> Layers;
    public List<int[]> Px;
    public List<byte[]> Masks;
    public List<LinkedSrc> Links;
}

// Ombra esterna (Drop) o interna (Inner) di un livello. Blend indexes BlendModes.Names,
// Opacity is 0..100, Angle in degrees (light from that direction), Dist, Spread (percent of
// Size that is solid) and Size (blur) in pixels.
class ShadowFx
{
    public bool On;
    public Color Col = Color.Black;
    public int Blend = 1, Opacity = 75, Angle = 120, Dist = 10, Spread, Size = 10;
    /// <summary>
    /// A memberwise copy is complete, since every field is a value type.
    /// </summary>
    public ShadowFx Clone() { return (ShadowFx)MemberwiseClone(); }
}

// Un livello: pixel ARGB del formato del documento, maschera (255 = visibile) ed effetti.
class Layer
{
    public string Name;
    public int[] Px;
    public bool Visible = true, LockAlpha, MaskOn = true, EditMask;
    public int Opacity = 100, Blend;
    public byte[] Mask;
    public ShadowFx Drop, Inner;
    public LinkedSrc Linked;
    // Ver changes on every Touch; the layer list redraws a thumbnail whose version is older.
    public int Ver, ThumbVer = -1, MaskThumbVer = -1;
    public Bitmap Thumb, MaskThumb;

    /// <summary>
    /// Pixels start at 0, fully transparent.
    /// </summary>
    public Layer(string name, int w, int h) { Name = name; Px = new int[w * h]; }
    public bool HasFx { get { return (Drop != null && Drop.On) || (Inner != null && Inner.On); } }
    public void Touch() { Ver++; }
    /// <summary>
    /// Version and thumbnail fields are not copied, so the clone starts at Ver 0 with thumbnail
    /// versions −1 and its thumbnails are drawn anew. The empty pixel array from the constructor is
    /// replaced.
    /// </summary>
    public Layer Clone()
    {
        return new Layer(Name, 0, 0) { Px = (int[])Px.Clone(), Visible = Visible, LockAlpha = LockAlpha, MaskOn = MaskOn, EditMask = EditMask,
            Opacity = Opacity, Blend = Blend, Mask = Mask == null ? null : (byte[])Mask.Clone(),
            Drop = Drop == null ? null : Drop.Clone(), Inner = Inner == null ? null : Inner.Clone(), Linked = Linked == null ? null : Linked.Clone() };
    }
}

static class BlendModes
{
    /// <summary>
    /// Eight modes, matching the cases 0..7 of Mix; Psd has keys for the first six only.
    /// </summary>
    public static readonly string[] Names = { "Normale", "Moltiplica", "Scolora", "Sovrapponi", "Scurisci", "Schiarisci", "Differenza", "Luce soffusa" };
    public static readonly string[] Psd = { "norm", "mul ", "scrn", "over", "dark", "lite" };
    /// <summary>
    /// Array.IndexOf gives −1 for an unknown key, which Max turns into 0, Normale.
    /// </summary>
    public static int FromPsd(string key) { return Math.Max(0, Array.IndexOf(Psd, key)); }

    // Il canale risultante del metodo di fusione m, con s sopra e d sotto (0..255).
    public static int Mix(int m, int s, int d)
    {
        switch (m)
        {
            // Integer arithmetic throughout; s=128, d=200 gives 100.
            case 1: return s * d / 255;
            case 2: return 255 - (255 - s) * (255 - d) / 255;
            // The branch follows the lower colour d, not s.
            case 3: return d < 128 ? 2 * s * d / 255 : 255 - 2 * (255 - s) * (255 - d) / 255;
            case 4: return Math.Min(s, d);
            case 5: return Math.Max(s, d);
            case 6: return Math.Abs(s - d);
            // (255−2s) can be negative, and its division truncates toward zero. Example s=128,
            // d=100: the first term is 0, then 25600/255 gives 100.
            case 7: return ((255 - 2 * s) * d / 255 * d + 2 * s * d) / 255;
            default: return s;
        }
    }
}

// Il documento: livelli, composito (Comp, e CompBmp per il disegno), selezione e tracciati.
class Document : IDisposable
{
    public int W, H, Cur;
    public List<Layer> Layers = new List<Layer>();
    /// <summary>
    /// Comp is the W·H ARGB composite, and CompBmp the same pixels as a bitmap for drawing.
    /// </summary>
    public int[] Comp;
    public Bitmap CompBmp;
    // FxDefer: while a gesture runs the shadows are left out, and composed once at its end.
    public bool FxDefer, Dirty;
    /// <summary>
    /// One byte per pixel, 0..255; null means nothing selected.
    /// </summary>
    public byte[] Sel;
    /// <summary>
    /// When set with a mask, Compose shows that mask in grey instead of the layers.
    /// </summary>
    public Layer MaskView;
    public List<PathItem> Paths = new List<PathItem>();
    public int PathSel = -1;
    public string Path, SourcePath, LinkPath;
    public int SourceQuality = 90;
    public bool SourceLossless;
    /// <summary>
    /// The Sel arrays for which ants and bounds were last computed. They are compared by reference,
    /// so changes inside the same array go unseen until Compose() clears them.
    /// </summary>
    byte[] antsFor, boundsFor;
    List<float[]> ants;
    Rectangle bounds;

    public Document(int w, int h) { Resize(w, h); }
    public Layer Current { get { return Cur >= 0 && Cur < Layers.Count ? Layers[Cur] : null; } }
    /// <summary>
    /// Also called by Resize to free the old bitmap before making a new one.
    /// </summary>
    public void Dispose() { if (CompBmp != null) CompBmp.Dispose(); CompBmp = null; }

    // New size: the composite is remade and the selection dropped; the layers are the caller's.
    public void Resize(int w, int h)
    {
        W = w; H = h; Comp = new int[w * h]; Sel = null; MaskView = null;
        // The bitmap is at least 1 by 1 even when w or h is 0.
        Dispose(); CompBmp = new Bitmap(Math.Max(1, w), Math.Max(1, h), PixelFormat.Format32bppArgb);
    }

    /// <summary>
    /// Clears the ants and bounds caches too, so in-place edits of Sel are picked up.
    /// </summary>
    public void Compose() { antsFor = boundsFor = null; Compose(new Rectangle(0, 0, W, H)); }

    public void Compose(Rectangle r)
    {
        r.Intersect(new Rectangle(0, 0, W, H));
        if (r.Width <= 0 || r.Height <= 0) return;
        if (MaskView != null && MaskView.Mask != null)
        {
            byte[] m = MaskView.Mask;
            // Opaque grey with the mask value in all three channels.
            for (int y = r.Top; y < r.Bottom; y++) for (int x = r.Left; x < r.Right; x++) { int g = m[y * W + x]; Comp[y * W + x] = unchecked((int)0xFF000000) | g << 16 | g << 8 | g; }
        }
        else
        {
            // Layers whose pixel count differs from W·H are left out.
            var vis = Layers.FindAll(L => L.Visible && L.Opacity > 0 && L.Px.Length == W * H);
            byte[][] drop = new byte[vis.Count][], inner = new byte[vis.Count][];
            // Shadows are computed over the whole image, even when only r is composed, and skipped
            // entirely while FxDefer is set.
            for (int k = 0; k < vis.Count && !FxDefer; k++)
            {
                Layer L = vis[k];
                if (L.Drop != null && L.Drop.On) drop[k] = Shadow(L, L.Drop, false);
                if (L.Inner != null && L.Inner.On) inner[k] = Shadow(L, L.Inner, true);
            }
            // One iteration per row, so no two threads write the same element of Comp; the shadow
            // arrays are only read.
            Parallel.For(r.Top, r.Bottom, y =>
            {
                for (int x = r.Left; x < r.Right; x++)
                {
                    int i = y * W + x, c = 0;
                    // List order: index 0 is the bottom, and each later layer goes over the result
                    // so far.
                    for (int k = 0; k < vis.Count; k++)
                    {
                        Layer L = vis[k];
                        ShadowFx d = L.Drop, n = L.Inner;
                        // Shadow alpha scaled by both opacities: 255 at 75 and 100 gives 191.
                        if (drop[k] != null) c = Over(c, d.Col.ToArgb(), drop[k][i] * d.Opacity * L.Opacity / 10000, d.Blend);
                        int p = L.Px[i], a = Alpha(L, i);
                        // A layer transparent at this pixel adds nothing, but its drop shadow is
                        // already drawn, which is how the shadow shows outside the layer.
                        if (a == 0) continue;
                        // The inner shadow is mixed into the layer colour made opaque; the layer's
                        // own alpha applies afterwards, so the shadow stays inside its shape.
                        if (inner[k] != null) p = Over(p | unchecked((int)0xFF000000), n.Col.ToArgb(), inner[k][i] * n.Opacity / 100, n.Blend);
                        c = Over(c, p, a * L.Opacity / 100, L.Blend);
                    }
                    Comp[i] = c;
                }
            });
        }
        // The whole bitmap is locked: libgdiplus writes a part locked alone back at the origin too.
        BitmapData bd = CompBmp.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        // Only the rows and columns of r are copied.
        for (int y = r.Top; y < r.Bottom; y++) Marshal.Copy(Comp, y * W + r.X, bd.Scan0 + y * bd.Stride + r.X * 4, r.Width);
        CompBmp.UnlockBits(bd);
    }

    // The layer's alpha at pixel i, with its mask when the mask is on.
    static int Alpha(Layer L, int i)
    {
        int a = (L.Px[i] >> 24) & 255;
        // Example: alpha 200 with mask 128 gives 100.
        return L.Mask != null && L.MaskOn ? a * L.Mask[i] / 255 : a;
    }

    // Colour s with alpha a (0..255) blended in mode m over the backdrop b.
    static int Over(int b, int s, int a, int m)
    {
        if (a <= 0) return b;
        // ao is the result alpha times 255, and +127 rounds it. Over an opaque backdrop ao is
        // 65025, so the result stays opaque.
        int ab = (b >> 24) & 255, ao = a * 255 + ab * (255 - a);
        int o = (ao + 127) / 255 << 24;
        for (int sh = 0; sh < 24; sh += 8)
        {
            int cs = (s >> sh) & 255, cb = (b >> sh) & 255;
            // The blend result is weighted by the backdrop alpha: over transparency the plain
            // source colour is used, over opaque backdrop the pure Mix result.
            if (m != 0) cs = ((255 - ab) * cs + ab * BlendModes.Mix(m, cs, cb)) / 255;
            // ao is positive because a is, and the loop stops below bit 24, so s's own alpha byte
            // is ignored.
            o |= (a * 255 * cs + ab * (255 - a) * cb) / ao << sh;
        }
        return o;
    }

    // Alpha of a drop shadow (the layer's alpha moved, spread and blurred) or of an inner shadow
    // (the same from the outside, kept inside the layer).
    byte[] Shadow(Layer L, ShadowFx fx, bool inside)
    {
        int n = W * H;
        byte[] a = new byte[n];
        double rad = fx.Angle * Math.PI / 180;
        // The shadow moves away from the light. Angle 120, Dist 10 give dx=5, dy=9: each pixel
        // reads the layer 5 left and 9 up.
        int dx = (int)Math.Round(-Math.Cos(rad) * fx.Dist), dy = (int)Math.Round(Math.Sin(rad) * fx.Dist);
        for (int y = 0; y < H; y++) for (int x = 0; x < W; x++)
        {
            int sx = x - dx, sy = y - dy, v = 0;
            // Pixels outside the image count as transparent; inverted for an inner shadow they
            // become 255, so the image edges cast one too.
            if (sx >= 0 && sy >= 0 && sx < W && sy < H) v = Alpha(L, sy * W + sx);
            a[y * W + x] = (byte)(inside ? 255 - v : v);
        }
        a = Img.BlurMask(a, W, H, fx.Size / 2.0);
        // Clamped to 99 so the divisor stays at least 1.
        int spread = Math.Max(0, Math.Min(99, fx.Spread));
        for (int i = 0; i < n; i++)
        {
            // Spread 50 doubles every value: 100 becomes 200 and 128 reaches the 255 cap.
            int v = Math.Min(255, a[i] * 100 / (100 - spread));
            if (inside) v = v * Alpha(L, i) / 255;
            a[i] = (byte)v;
        }
        return a;
    }

    // The composite as a new bitmap; white puts it over a white background.
    public Bitmap Flatten(bool white)
    {
        int[] px = (int[])Comp.Clone();
        if (white) for (int i = 0; i < px.Length; i++) px[i] = Img.Over(px[i], unchecked((int)0xFFFFFFFF));
        return PxIO.ToBitmap(px, W, H);
    }

    public void SetSel(byte[] m) { Sel = m; }

    // mode 0 replaces the selection, 1 adds to it, 2 subtracts from it; an empty result deselects.
    public void ApplySel(byte[] m, int mode)
    {
        byte[] o = new byte[m.Length];
        bool any = false;
        for (int i = 0; i < o.Length; i++)
        {
            int s = Sel != null ? Sel[i] : 0;
            // Subtract example: s=200, m=100 gives 155. Any mode but 1 and 2 replaces. Sel is read
            // at m's indices, so both need the same length.
            o[i] = (byte)(mode == 1 ? Math.Max(s, m[i]) : mode == 2 ? Math.Min(s, 255 - m[i]) : m[i]);
            any |= o[i] != 0;
        }
        Sel = any ? o : null;
    }

    // Through ApplySel, so an empty result deselects.
    public void InvertSel()
    {
        // With no selection every pixel becomes 255, selecting the whole image.
        byte[] o = new byte[W * H];
        for (int i = 0; i < o.Length; i++) o[i] = (byte)(255 - (Sel != null ? Sel[i] : 0));
        ApplySel(o, 0);
    }

    // The polygon filled with anti-aliasing, its corners on pixel edges.
    public byte[] PolyMask(IList<PointF> pts)
    {
        byte[] m = new byte[W * H];
        // Fewer than three points give an empty mask, not null.
        if (pts.Count < 3) return m;
        using (Bitmap b = new Bitmap(W, H, PixelFormat.Format32bppArgb))
        {
            using (Graphics g = Graphics.FromImage(b))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                g.FillPolygon(Brushes.White, new List<PointF>(pts).ToArray());
            }
            int w, h; int[] px = PxIO.FromBitmap(b, out w, out h);
            // The alpha channel carries the anti-aliased coverage.
            for (int i = 0; i < m.Length; i++) m[i] = (byte)(px[i] >> 24);
        }
        return m;
    }

    public Rectangle SelBounds
    {
        get
        {
            if (Sel == null) return Rectangle.Empty;
            // Cached for the same Sel array; see antsFor.
            if (boundsFor == Sel) return bounds;
            int x0 = W, y0 = H, x1 = -1, y1 = -1;
            for (int y = 0; y < H; y++) for (int x = 0; x < W; x++)
                if (Sel[y * W + x] != 0) { x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y); }
            boundsFor = Sel;
            // Right and bottom are exclusive; an all-zero Sel gives Rectangle.Empty.
            return bounds = x1 < 0 ? Rectangle.Empty : Rectangle.FromLTRB(x0, y0, x1 + 1, y1 + 1);
        }
    }

    // The area that commands work on: the selection's bounds, or the whole image.
    public Rectangle WorkRect { get { return Sel != null ? SelBounds : new Rectangle(0, 0, W, H); } }

    // Marching ants: the edges between selected (128 or more) and unselected pixels, as x0,y0,x1,y1
    // segments in image pixels.
    public List<float[]> Ants
    {
        get
        {
            if (Sel == null) return null;
            if (antsFor == Sel) return ants;
            var a = new List<float[]>();
            // Pixels outside the image count as unselected, so a selection touching the border
            // gets edges along it.
            Func<int, int, bool> inSel = (x, y) => x >= 0 && y >= 0 && x < W && y < H && Sel[y * W + x] >= 128;
            // Horizontal edges lie between rows y−1 and y, so y runs through H inclusive.
            for (int y = 0; y <= H; y++)
                for (int x = 0; x < W; x++)
                {
                    if (inSel(x, y - 1) == inSel(x, y)) continue;
                    // The run grows while the next column also has an edge with the selected side
                    // on the same side; x stops at the run's end, so the loop goes on after it.
                    int x0 = x; while (x + 1 < W && inSel(x + 1, y - 1) != inSel(x + 1, y) && inSel(x + 1, y) == inSel(x0, y)) x++;
                    a.Add(new float[] { x0, y, x + 1, y });
                }
            for (int x = 0; x <= W; x++)
                for (int y = 0; y < H; y++)
                {
                    // Vertical edges, found and merged the same way between columns x−1 and x.
                    if (inSel(x - 1, y) == inSel(x, y)) continue;
                    int y0 = y; while (y + 1 < H && inSel(x - 1, y + 1) != inSel(x, y + 1) && inSel(x, y + 1) == inSel(x, y0)) y++;
                    a.Add(new float[] { x, y0, x, y + 1 });
                }
            antsFor = Sel;
            return ants = a;
        }
    }
}
