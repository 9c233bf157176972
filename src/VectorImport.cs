/*
 * Renders pages of PDF-compatible files (AI or PDF) to bitmaps through the Windows Runtime PDF
 * API, reached entirely by reflection, and defines the records used when importing SVG vector
 * shapes. PageSize, PageCount and Render each run their work on a thread-pool thread through
 * OnPool. There they get a StorageFile for the full path, load a PdfDocument and block on every
 * WinRT async call through CallAsync. The runtime-extensions assembly is loaded once and cached in
 * a static field. The SVG part holds shape, paint and gradient-stop records, plus a style
 * dictionary whose Child copies only the inheritable properties.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using System.Resources;
using System.Windows.Forms;

internal static class PdfVec {
  // ============================================================
  // Lettura degli AI/PDF tramite l'API nativa di Windows
  // (Windows.Data.Pdf + Windows.Storage), raggiunta per riflessione.
  // Le operazioni asincrone WinRT (IAsyncOperation / IAsyncAction)
  // vengono attese con il metodo AsTask di
  // System.WindowsRuntimeSystemExtensions. Se le API non ci sono
  // si lancia un'eccezione.
  // ============================================================

  static System.Reflection.Assembly rtAsm;
  /// <summary>
  /// Resolves a WinRT type from the Windows metadata by its full name and returns null when it
  /// cannot be found, which OpenPage turns into an exception.
  /// </summary>
  static Type WT(string n) { return Type.GetType(n + ", Windows, ContentType=WindowsRuntime"); }
  static System.Reflection.Assembly Rt() {
    // Loaded on first use and kept for every later call, since both the AsTask and AsStreamForRead
    // extension classes live in this assembly.
    if (rtAsm == null) rtAsm = System.Reflection.Assembly.Load("System.Runtime.WindowsRuntime, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
    return rtAsm;
  }
  // Esegue un'operazione IAsyncOperation/IAsyncAction e ne aspetta il risultato.
  static object CallAsync(System.Reflection.MethodInfo mi, object target, params object[] args) {
    object op = mi.Invoke(target, args);
    Type rt = mi.ReturnType;
    Type ext = Rt().GetType("System.WindowsRuntimeSystemExtensions");
    // Picks the AsTask overload from the declared return type. A generic IAsyncOperation`1 gets
    // the generic AsTask closed over its result type. Anything else is treated as an IAsyncAction
    // and yields null after waiting.
    if (rt.IsGenericType && rt.Name == "IAsyncOperation`1") {
      var asTask = ext.GetMethods().First(m => m.Name == "AsTask" && m.IsGenericMethodDefinition && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.Name == "IAsyncOperation`1");
      var gen = asTask.MakeGenericMethod(rt.GetGenericArguments()[0]);
      var task = (System.Threading.Tasks.Task)gen.Invoke(null, new object[] { op });
      // Wait blocks until completion and wraps failures in AggregateException, which OnPool later
      // unwraps. Result is read by reflection because the Task<T> type is only known at runtime.
      task.Wait();
      return task.GetType().GetProperty("Result").GetValue(task);
    } else {
      var asTask = ext.GetMethods().First(m => m.Name == "AsTask" && !m.IsGenericMethodDefinition && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.Name == "IAsyncAction");
      var task = (System.Threading.Tasks.Task)asTask.Invoke(null, new object[] { op });
      task.Wait(); return null;
    }
  }
  /// <summary>
  /// Holds the document together with the page taken from it. TPage is the page's runtime type,
  /// used for every later reflection lookup, and W and H are the page size read from Size.
  /// </summary>
  class PageInfo { public object Doc, Page; public Type TPage; public double W, H; }
  static PageInfo OpenPage(string path, int index = 0) {
    Type tFile = WT("Windows.Storage.StorageFile");
    Type tDoc = WT("Windows.Data.Pdf.PdfDocument");
    if (tFile == null || tDoc == null) throw new Exception("Per i file AI e PDF serve Windows 10 o 11.");
    var getFile = tFile.GetMethod("GetFileFromPathAsync");
    var file = CallAsync(getFile, null, System.IO.Path.GetFullPath(path));
    var loadM = tDoc.GetMethods().First(m => m.Name == "LoadFromFileAsync" && m.GetParameters().Length == 1);
    var doc = CallAsync(loadM, null, file);
    var getPage = tDoc.GetMethod("GetPage");
    var pageInfo = new PageInfo { Doc = doc, TPage = getPage.ReturnType };
    pageInfo.Page = getPage.Invoke(doc, new object[] { (uint)index });
    var size = pageInfo.TPage.GetProperty("Size").GetValue(pageInfo.Page);
    var st = pageInfo.TPage.GetProperty("Size").PropertyType;
    // Width and Height are each read as a field when the Size type exposes one, otherwise as a
    // property.
    pageInfo.W = Convert.ToDouble(st.GetField("Width") != null ? st.GetField("Width").GetValue(size) : st.GetProperty("Width").GetValue(size));
    pageInfo.H = Convert.ToDouble(st.GetField("Height") != null ? st.GetField("Height").GetValue(size) : st.GetProperty("Height").GetValue(size));
    return pageInfo;
  }
  /// <summary>
  /// Disposes only the page and swallows any disposal error, so cleanup in a finally block cannot
  /// replace the exception already in flight.
  /// </summary>
  static void Close(PageInfo pi) { try { var d = pi.Page as IDisposable; if (d != null) d.Dispose(); } catch {} }
  // Esegue su un thread di sistema (evita i blocchi del message loop di WinForms)
  static T OnPool<T>(Func<T> f) {
    // Digs through nested TargetInvocationException and AggregateException wrappers down to the
    // innermost cause, so callers see the original WinRT error rather than reflection or task
    // wrappers.
    try { return System.Threading.Tasks.Task.Run(f).Result; }
    catch (AggregateException ae) { Exception ex = ae.InnerException; while ((ex is System.Reflection.TargetInvocationException || ex is AggregateException) && ex.InnerException != null) ex = ex.InnerException; throw ex; }
  }
  public static SizeF PageSize(string path) { return OnPool(() => { PageInfo info = OpenPage(path, 0); try { return new SizeF((float)info.W, (float)info.H); } finally { Close(info); } }); }
  public static int PageCount(string path) {
    // Loads the document without opening any page and returns its PageCount property converted to
    // int.
    return OnPool(delegate {
    Type tDoc = WT("Windows.Data.Pdf.PdfDocument"), tFile = WT("Windows.Storage.StorageFile");
    var gf = tFile.GetMethod("GetFileFromPathAsync");
    var f = CallAsync(gf, null, System.IO.Path.GetFullPath(path));
    var loadM = tDoc.GetMethods().First(m => m.Name == "LoadFromFileAsync" && m.GetParameters().Length == 1);
    var doc = CallAsync(loadM, null, f);
    return Convert.ToInt32(tDoc.GetProperty("PageCount").GetValue(doc));
    });
  }
  public static Bitmap Render(string path, int maxSide, int page = 0) {
    // Any failure is rethrown with a message that names the file, explains that .ai files need
    // PDF-compatible content, and appends the original message.
    try { return OnPool(() => RenderCore(path, maxSide, page)); }
    catch (Exception ex) { throw new Exception("Impossibile leggere il file " + Path.GetFileName(path) + ". I file .ai devono essere salvati con \"Crea file compatibile PDF\" (Illustrator lo fa di default). Dettagli: " + ex.Message); }
  }
  static Bitmap RenderCore(string path, int maxSide, int page = 0) {
    PageInfo info = OpenPage(path, page);
    try {
    double w = info.W, h = info.H;
    // With maxSide 1000 and a 612x792 page, the scale is 1000/792 ≈ 1.2626, giving 773x1000. With
    // maxSide at zero or below, the longest side is limited to 4096 without enlarging, so the same
    // page keeps scale 1.
    double scale = maxSide > 0 ? maxSide / Math.Max(w, h) : Math.Min(1, 4096.0 / Math.Max(w, h));
    int pw = (int)Math.Max(1, Math.Round(w * scale)), ph = (int)Math.Max(1, Math.Round(h * scale));
    // Caps the longest side at 8192 while keeping proportions. For example, 10000x5000 gives k =
    // 0.8192, and the result is 8192x4096 after truncation.
    if (pw > 8192 || ph > 8192) {
      double k = 8192.0 / Math.Max(pw, ph); pw = (int)(pw * k); ph = (int)(ph * k);
    }
    Type tOpt = WT("Windows.Data.Pdf.PdfPageRenderOptions");
    object opt = Activator.CreateInstance(tOpt);
    tOpt.GetProperty("DestinationWidth").SetValue(opt, (uint)pw);
    tOpt.GetProperty("DestinationHeight").SetValue(opt, (uint)ph);
    var bgP = tOpt.GetProperty("BackgroundColor");
    // Sets A, R, G and B of the background color to 0, through a field or else a writable
    // property, so areas the page does not paint stay fully transparent.
    if (bgP != null) { Type ct = bgP.PropertyType; object c = Activator.CreateInstance(ct); foreach (string f in new[]{"A","R","G","B"}) { var fi = ct.GetField(f); if (fi != null) fi.SetValue(c, (byte)0); else { var pi = ct.GetProperty(f); if (pi != null && pi.CanWrite) pi.SetValue(c, (byte)0); } } bgP.SetValue(opt, c); }
    Type tMem = WT("Windows.Storage.Streams.InMemoryRandomAccessStream");
    object mem = Activator.CreateInstance(tMem);
    try {
      var renderM = info.TPage.GetMethods().First(m => m.Name == "RenderToStreamAsync" && m.GetParameters().Length == 2);
      CallAsync(renderM, info.Page, mem, opt);
      // Rewinds the in-memory stream to position 0 so that the encoded image is read from its
      // beginning.
      tMem.GetMethod("Seek").Invoke(mem, new object[] { 0UL });
      var asStreamM = Rt().GetType("System.IO.WindowsRuntimeStreamExtensions").GetMethods().First(m => m.Name == "AsStreamForRead" && m.GetParameters().Length == 1);
      using (Stream s = (Stream)asStreamM.Invoke(null, new object[] { mem })) using (Image img = Image.FromStream(s)) {
        // Redraws into a new 32bpp ARGB bitmap with SourceCopy, which copies alpha instead of
        // blending it. The returned bitmap therefore no longer depends on the stream and image
        // that the using blocks dispose.
        var bmp = new Bitmap(img.Width, img.Height, PixelFormat.Format32bppArgb);
        using (Graphics gg = Graphics.FromImage(bmp)) { gg.CompositingMode = CompositingMode.SourceCopy; gg.DrawImage(img, 0, 0, img.Width, img.Height); }
        return bmp;
      }
    } finally { var d = mem as IDisposable; if (d != null) d.Dispose(); }
    } finally { Close(info); }
  }
}

// ============================================================
// Strutture dati per l'importazione vettoriale dei file .svg:
// forme, riempimenti/tratti e stile ereditabile.
// ============================================================
internal class SvgStopInfo { public double Pos; public Color C; public double Alpha = 1; }
internal class SvgPaint {
  public int Kind;
  /// <summary>
  /// Alpha defaults to 1 (opaque), and Stops starts as an empty list rather than null.
  /// </summary>
  public Color C; public double Alpha = 1;
  public List<SvgStopInfo> Stops = new List<SvgStopInfo>();
  public double Angle;
}
// Forma vettoriale importata: percorso piatto + riempimento/tratto (colore, gradiente o pattern riprodotto come bitmap)
internal class SvgShape {
  public GraphicsPath Path;
  public SvgPaint Fill, Stroke;
  public double StrokeWidth = 1, Opacity = 1;
  public int Cap, Join;
  public float[] Dash;
  public bool EvenOdd;
  public string Text; public double TextX, TextY; public bool Bold, Italic; public int Anchor; // testo vettoriale
  public string Font = "Arial"; public double FontSize = 16;
  public Bitmap Image; public RectangleF ImgRect;                       // riempimento/tratto da maschera o pattern
}

internal static class SvgImportData {
  /// <summary>
  /// Builds a new SvgRenderer for the path and returns its Collect result, so each call parses the
  /// file again.
  /// </summary>
  public static List<SvgShape> Load(string path) { return new SvgRenderer(path).Collect(); }
}
// Stile (inline+CSS) ereditabile di un elemento SVG
internal class SvgStyle {
  /// <summary>
  /// Only these properties pass from a parent to its children. Any key not listed, such as opacity,
  /// is dropped by Child.
  /// </summary>
  static readonly string[] Inherited = new[] { "fill", "fill-opacity", "fill-rule", "stroke", "stroke-width", "stroke-opacity",
    "stroke-linecap", "stroke-linejoin", "stroke-miterlimit", "stroke-dasharray", "stroke-dashoffset", "color", "visibility",
    "font-family", "font-size", "font-weight", "font-style", "text-anchor", "clip-rule" };
  public Dictionary<string, string> P = new Dictionary<string, string>();
  /// <summary>
  /// Copies each listed key that is set on this style into a fresh style. Properties not in
  /// Inherited start out absent in the child.
  /// </summary>
  public SvgStyle Child() {
    SvgStyle s = new SvgStyle();
    foreach (string k in Inherited) { string v; if (P.TryGetValue(k, out v)) s.P[k] = v; }
    return s;
  }
  /// <summary>
  /// Returns def only when the key is absent from P.
  /// </summary>
  public string Get(string k, string def) { string v; return P.TryGetValue(k, out v) ? v : def; }
}
