using System;
using System.Drawing;
using System.Drawing.Drawing2D;

// Drawn icons for the tool buttons that have no fitting glyph, in colour c on a clear 24x24 image.
internal static class ToolIcons
{
    static Image Draw(Color c, Action<Graphics, Pen, Brush> paint)
    {
        Bitmap b = new Bitmap(24, 24);
        using (Graphics g = Graphics.FromImage(b))
        using (Pen p = new Pen(c, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
        using (SolidBrush br = new SolidBrush(c))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            paint(g, p, br);
        }
        return b;
    }

    // Contagocce: a tilted tube with a bulb at the top and a drop at the tip.
    public static Image Syringe(Color c)
    {
        return Draw(c, (g, p, br) =>
        {
            g.DrawLine(p, 5, 19, 14, 10);
            g.DrawLine(p, 8, 20, 16, 12);
            g.FillEllipse(br, 14, 4, 7, 7);
            g.DrawLine(p, 12, 8, 17, 13);
            g.FillEllipse(br, 3, 19, 3, 3);
        });
    }

    // Secchiello: a tipped pail pouring paint.
    public static Image Bucket(Color c)
    {
        return Draw(c, (g, p, br) =>
        {
            g.DrawPolygon(p, new[] { new PointF(4, 10), new PointF(12, 3), new PointF(19, 10), new PointF(11, 18) });
            g.DrawArc(p, 7, 1, 8, 8, 180, 180);
            g.FillPolygon(br, new[] { new PointF(19, 10), new PointF(21, 16), new PointF(19, 19), new PointF(17, 16) });
        });
    }

    // Timbro clone: a handle on a block over a base.
    public static Image Stamp(Color c)
    {
        return Draw(c, (g, p, br) =>
        {
            g.DrawEllipse(p, 9, 2, 6, 6);
            g.DrawLine(p, 12, 8, 12, 12);
            g.DrawRectangle(p, 5, 12, 14, 5);
            g.FillRectangle(br, 4, 19, 16, 2);
        });
    }

    // Pennello storia: a brush with a curved arrow going back.
    public static Image HistBrush(Color c)
    {
        return Draw(c, (g, p, br) =>
        {
            g.DrawLine(p, 9, 20, 17, 9);
            g.FillEllipse(br, 5, 17, 5, 5);
            g.DrawArc(p, 3, 3, 12, 12, 150, 240);
            g.FillPolygon(br, new[] { new PointF(2, 7), new PointF(7, 8), new PointF(3, 12) });
        });
    }

    // Deformazione a griglia: a bent 3x3 mesh.
    public static Image WarpGrid(Color c)
    {
        return Draw(c, (g, p, br) =>
        {
            for (int i = 0; i < 3; i++)
            {
                int o = 4 + i * 8;
                g.DrawBezier(p, 4, o, 9, o - 3, 15, o + 3, 20, o);
                g.DrawBezier(p, o, 4, o + 3, 9, o - 3, 15, o, 20);
            }
        });
    }
}
