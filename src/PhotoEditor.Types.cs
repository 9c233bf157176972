/*
 * Declares helper types for a photo editor form: a pixel-processing delegate and a native icon
 * struct nested in the form, a self-painting canvas control, and editable paths built from nodes
 * with in and out handles. Cloning a path deep-copies every node, so editing a copy leaves the
 * original path intact.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Net.Http;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.IO.Compression;

internal partial class PhotoEditor : Form {

    private delegate void Processor(int[] src, int[] dst, int W, int H, Rectangle r, byte[] mask, double[] v);

    /// <summary>
    /// Sequential layout keeps the fields in declared order so the struct can match the native
    /// ICONINFO layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct ICONINFO { public bool fIcon; public int xHotspot, yHotspot; public IntPtr hbmMask, hbmColor; }
}

internal class CanvasCtl : Control {
    public CanvasCtl() {
        // Selectable lets the canvas take focus, and the three painting flags make it draw itself
        // double-buffered without a separate background erase.
        this.SetStyle(ControlStyles.Selectable | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        this.TabStop = true;
        this.BackColor = Color.FromArgb(44, 46, 52);
    }

    protected override bool IsInputKey(Keys k) {
        // Returning false leaves arrow and navigation keys to normal dialog processing instead of
        // treating them as input for the canvas.
        return false;
    }
}

internal class PNode {
    public PointF P, In, Out;
    public bool Smooth;
    /// <summary>
    /// Both handles start on the anchor, so a new node reports neither HasIn nor HasOut.
    /// </summary>
    public PNode(PointF p) { this.P = p; this.In = p; this.Out = p; }
    public PNode Clone() => new PNode(this.P) { In = this.In, Out = this.Out, Smooth = this.Smooth };
    /// <summary>
    /// A handle within 1e-4 of the anchor on both axes counts as absent.
    /// </summary>
    public bool HasIn => Math.Abs(this.In.X - this.P.X) > 1e-4 || Math.Abs(this.In.Y - this.P.Y) > 1e-4;
    public bool HasOut => Math.Abs(this.Out.X - this.P.X) > 1e-4 || Math.Abs(this.Out.Y - this.P.Y) > 1e-4;
}

internal class PathItem {
    public string Name;
    public List<PNode> Nodes = new List<PNode>();
    public bool Closed, Done;
    public PathItem Clone() => new PathItem { Name = this.Name, Closed = this.Closed, Done = this.Done, Nodes = this.Nodes.Select(n => n.Clone()).ToList() };
}
