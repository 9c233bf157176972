using System;
using System.Drawing;
using System.IO;
using System.Collections.Generic;

// A linked, non-destructive raster SOURCE that lives in the same scene as vector shapes. It keeps
// the file PATH + COMPOSED PIXELS + its placement only -- NO Document/History/filters -- and the
// placement tags (position/scale/rotation) are plain values that can be edited directly.
class LinkedSrc {
    public string Path;
    public int[] Px;        // composed pixel cache
    public int W, H;        // SURFACE pixel size (the mip pyramid downsamples these)
  // Lazily build halved mip levels of the composed pixels; ForScale picks the level matching the
  // current scale. Unchanged at >=100%.
  private readonly List<int[]> mips = new List<int[]>();
  private readonly List<Size> mipSize = new List<Size>();
    public long StampTicks; // source write time the pixels were decoded from
    public double X, Y, Rot; // center, degrees
    public double Scale = 1; // 1 = 100% of pixel size
    public Rectangle LastBox;      // last drawn box
    public bool BoxKnown;

    /// <summary>
    /// The clone shares the same pixel array but starts with empty mip lists and no known box.
    /// </summary>
    public LinkedSrc Clone() { return new LinkedSrc { Path=Path, Px=Px, W=W, H=H, StampTicks=StampTicks, X=X, Y=Y, Scale=Scale, Rot=Rot }; }

    public bool Available { get { return Px != null || File.Exists(Path); } }

    // force a fresh decode next use (e.g., path retargeted, or tags reset for a new file)
    public void Reload() { mips.Clear(); mipSize.Clear(); Px=null; EnsureLoaded(); }

    // Decode the composed pixels from the file if they are not loaded yet. Returns false
    // if the file is gone.
    public bool EnsureLoaded() {
      if (Px != null) return true;          // already loaded; Reload() clears this
      if (!File.Exists(Path)) return false;
      // the stamp is captured BEFORE decoding, so a write that lands while decoding leaves an
      // older stamp behind and the newer file is picked up again.
      long stamp = File.GetLastWriteTimeUtc(Path).Ticks;
      // The composed pixels are copied so they outlive disposing the document.
      using (Document d=FileIO.Open(Path)) { d.Compose(); Px=(int[])d.Comp.Clone(); W=d.W; H=d.H; }
      StampTicks=stamp; mips.Clear(); mipSize.Clear();
      return true;
    }

    // pixels + dimensions of the mip level matching the CURRENT scale. Below 100% pick the level
    // whose halvings match the scale; at >=100% level 0 (full res) -- unchanged.
    const int MaxLinkedMips = 8;
    public int[] ForScale(out int w, out int h) {
      // Level is floor(log2(1/Scale)), so Scale 0.3 gives 1/0.3 ≈ 3.33, log2 ≈ 1.74, level 1 (half
      // size); the 0.0001 floor keeps Log finite at zero or negative scale.
      int lvl = Scale >= 1 ? 0 : (int)Math.Floor(Math.Log(1.0 / Math.Max(0.0001, Scale), 2));
      lvl = Math.Max(0, Math.Min(MaxLinkedMips, lvl));
      if (lvl == 0 || (W >> lvl) < 2) { w=W; h=H; return Px; }   // never halve a 1px-wide layer into nothing
      // Level k is stored at index k-1 and each is halved from the previous one, so a first
      // request for level 3 builds levels 1 and 2 too.
      while (mips.Count < lvl) {   // build missing levels progressively from the finest one we have
        int[] prev = mips.Count == 0 ? Px : mips[mips.Count - 1];
        int pw = mips.Count == 0 ? W : mipSize[mipSize.Count - 1].Width;
        int ph = mips.Count == 0 ? H : mipSize[mipSize.Count - 1].Height;
        // Max(1) keeps odd or 1px sides from reaching zero, e.g. 5x1 becomes 2x1.
        int nw = Math.Max(1, pw / 2), nh = Math.Max(1, ph / 2);
        mips.Add(Img.Resize(prev, pw, ph, nw, nh, true));
        mipSize.Add(new Size(nw, nh));
      }
      w = mipSize[lvl - 1].Width; h = mipSize[lvl - 1].Height;   // the level matching (W>>lvl, H>>lvl)
      return mips[lvl - 1];
    }

    // four corners after scale -> rotate(Rot, about the center) -> translate, order TL,TR,BR,BL
    public PointF[] Quad() {
      double w = W*Scale, h = H*Scale, rr = Rot*Math.PI/180, cs = Math.Cos(rr), sn = Math.Sin(rr);
      double[,] c = { {-w/2,-h/2}, {w/2,-h/2}, {w/2,h/2}, {-w/2,h/2} };
      PointF[] q = new PointF[4];
      // With Rot 90 the top-left corner (-w/2,-h/2) lands at (X+h/2, Y-w/2).
      for (int i=0;i<4;i++) q[i]=new PointF((float)(X+c[i,0]*cs-c[i,1]*sn), (float)(Y+c[i,0]*sn+c[i,1]*cs));
      return q;
    }
}
