/*
 * Loads an SVG file, decompressing it first when it is gzip-compressed. It indexes elements by id,
 * gathers simple CSS rules, and works out the intrinsic Width and Height from width, height and
 * viewBox. Two passes share this state. Render rasterises the tree through DrawNode into a bitmap
 * with System.Drawing, and Collect walks it through CollectNode into a list of SvgShape records
 * holding transformed paths, paint descriptions, text and bitmaps. Both passes build a viewBox and
 * preserveAspectRatio matrix, get each element's style from StyleOf, prepend the element transform
 * and recurse into g, svg, use and symbol content. Warnings gather in warn and go to
 * Vec.LastWarning when a pass ends.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Xml;
using System.Globalization;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;

/// Motore SVG interno: legge l'XML direttamente e disegna con System.Drawing.
/// Copertura: forme base, path, gradienti (lineari/radiali, userSpaceOnUse/objectBoundingBox), ritagli,
/// trasformazioni, colori nominali/hex/rgb/rgba, use/svg/symbol,
/// attributi di presentazione + style inline + <style>/CSS, immagini (file locali o data:base64).
/// Filtri e maschere sono ignorati o approssimati; il testo usa i font di sistema.
internal partial class SvgRenderer {
    /// <summary>
    /// Only these attributes are copied into the style; other attributes such as x, width or
    /// transform are read straight from the element.
    /// </summary>
    private static readonly string[] PresAttrs = {
        "fill","fill-opacity","fill-rule","stroke","stroke-width","stroke-opacity","stroke-linecap",
        "stroke-linejoin","stroke-miterlimit","stroke-dasharray","stroke-dashoffset","opacity","color",
        "display","visibility","clip-path","mask","filter","stop-color","stop-opacity","font-family",
        "font-size","font-weight","font-style","text-anchor","clip-rule"
    };

    /// <summary>
    /// Intrinsic size in user units; the constructor replaces the 300×150 default.
    /// </summary>
    public double Width = 300, Height = 150;
    // stato caricamento
    private XmlElement root;
    private XmlDocument doc = new XmlDocument();
    /// <summary>
    /// Keeps the first element for each id; later duplicates are ignored when the map is built.
    /// </summary>
    private Dictionary<string, XmlElement> ids = new Dictionary<string, XmlElement>();
    /// <summary>
    /// One entry per selector, kept in document order; the selectors of a grouped rule share one
    /// declaration dictionary.
    /// </summary>
    private List<KeyValuePair<string, Dictionary<string, string>>> css = new List<KeyValuePair<string, Dictionary<string, string>>>();
    /// <summary>
    /// hasVb is set only for a viewBox of four numbers with positive width and height.
    /// </summary>
    private double vbX, vbY, vbW, vbH; private bool hasVb;
    /// <summary>
    /// Read by both Render and Collect to align and scale the viewBox.
    /// </summary>
    private string par = "xMidYMid meet";
    // stato resa
    private Bitmap bmp; private Graphics g; private int pw, ph;
    // The viewport in user units (the viewBox, or the intrinsic size without one), against which
    // percentages of lengths drawn in user space are taken.
    private double UW => hasVb ? vbW : Width;
    private double UH => hasVb ? vbH : Height;
    /// <summary>
    /// Can hold the same message many times; duplicates are removed when the list is published.
    /// </summary>
    private List<string> warn = new List<string>();
    /// <summary>
    /// Folder of the SVG file; local image references are resolved against it and must stay inside
    /// it.
    /// </summary>
    private string baseDir;
    /// <summary>
    /// Nesting counter for use elements, shared by the recursion of both passes; a use is followed
    /// only while it is at most 12.
    /// </summary>
    private int useDepth;
    /// <summary>
    /// Parsing with the invariant culture makes "1.5" read the same under any system locale.
    /// </summary>
    private static CultureInfo IC = CultureInfo.InvariantCulture;

    /// <summary>
    /// Reads the whole file into memory before parsing.
    /// </summary>
    public SvgRenderer(string path) {
        baseDir = Path.GetDirectoryName(Path.GetFullPath(path));
        byte[] raw = File.ReadAllBytes(path);
        // SVG.gz (SVGZ): se il file e' compresso lo decomprimo al volo in memoria.
        if (raw.Length > 2 && raw[0] == 0x1f && raw[1] == 0x8b) {
            // When the first two bytes are the gzip signature, the data is fully decompressed in
            // memory and then parsed as XML.
            using (var gz = new GZipStream(new MemoryStream(raw), CompressionMode.Decompress))
            using (var mo = new MemoryStream()) { gz.CopyTo(mo); raw = mo.ToArray(); }
        }
        // DTDs are skipped and no resolver is set, so loading fetches no external resources.
        var rs = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
        using (var xr = XmlReader.Create(new MemoryStream(raw), rs)) doc.Load(xr);
        root = doc.DocumentElement;
        // Only the local name is checked, so a prefixed svg root is accepted.
        if (root == null || root.LocalName != "svg") throw new Exception("Non e' un file SVG valido.");
        // Visits every element in document order, including those inside defs, so any style
        // element anywhere adds its rules.
        foreach (XmlElement e in doc.GetElementsByTagName("*")) {
            string id = e.GetAttribute("id"); if (id.Length > 0 && !ids.ContainsKey(id)) ids[id] = e;
            if (e.LocalName == "style") ParseCss(e.InnerText);
        }
        string vb = root.GetAttribute("viewBox");
        // A viewBox with fewer than four numbers or a size that is not positive is ignored, and
        // the document keeps its plain size.
        if (vb.Length > 0) { var p = Nums(vb); if (p.Count >= 4 && p[2] > 0 && p[3] > 0) { hasVb = true; vbX = p[0]; vbY = p[1]; vbW = p[2]; vbH = p[3]; } }
        string pa = root.GetAttribute("preserveAspectRatio"); if (pa.Length > 0) par = pa.Trim();
        // Length attributes default to the viewBox size, or to 300×150 when there is no viewBox.
        double wa = Len(root.GetAttribute("width"), hasVb ? vbW : 300, hasVb ? vbW : 300);
        double ha = Len(root.GetAttribute("height"), hasVb ? vbH : 150, hasVb ? vbH : 150);
        // A percentage or missing size has no container to refer to, so it falls back to the
        // viewBox size or the default.
        if (root.GetAttribute("width").Contains("%") || root.GetAttribute("width") == "") wa = hasVb ? vbW : 300;
        if (root.GetAttribute("height").Contains("%") || root.GetAttribute("height") == "") ha = hasVb ? vbH : 150;
        // When only one size is given, the other follows the viewBox aspect ratio: with viewBox "0
        // 0 200 100" and width="400", the height becomes 200.
        if (hasVb && root.GetAttribute("width") != "" && root.GetAttribute("height") == "") ha = wa * vbH / vbW;
        else if (hasVb && root.GetAttribute("height") != "" && root.GetAttribute("width") == "") wa = ha * vbW / vbH;
        // The size is kept at 1 or more, so later divisions and bitmap sizes stay valid.
        Width = Math.Max(1, wa); Height = Math.Max(1, ha);
    }

    // ----------------------------------------------------- utility di base
    private static List<double> Nums(string s) {
        var r = new List<double>();
        // Pulls every number out regardless of separators: "10-5" gives 10 and -5, and "1.5.5"
        // gives 1.5 and .5.
        foreach (Match m in Regex.Matches(s ?? "", @"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?"))
            r.Add(double.Parse(m.Value, IC));
        return r;
    }
    /// Lunghezza SVG: numero nudo, px, em, ex, pt, pc, mm, cm, in oppure % (riferito a refSize).
    private static double Len(string s, double def, double refSize) {
        // An empty or blank value returns def unchanged.
        if (string.IsNullOrWhiteSpace(s)) return def;
        s = s.Trim();
        // Accepts a number with an optional unit made of letters or %; anything else, such as
        // "auto", returns def.
        var m = Regex.Match(s, @"^([-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?)\s*([a-zA-Z%]*)$");
        if (!m.Success) return def;
        double v = double.Parse(m.Groups[1].Value, IC);
        switch (m.Groups[2].Value.ToLowerInvariant()) {
            // Units assume 96 pixels per inch, so 12pt becomes 16. em and ex are fixed at 16 and 8
            // pixels and do not follow the font size.
            case "pt": return v * 96.0 / 72.0;
            case "pc": return v * 16.0;
            case "mm": return v * 96.0 / 25.4;
            case "cm": return v * 96.0 / 2.54;
            case "in": return v * 96.0;
            case "em": return v * 16.0;
            case "ex": return v * 8.0;
            // A percentage is taken of refSize: "50%" with refSize 200 gives 100.
            case "%":  return v * refSize / 100.0;
            // A bare number, px, or any unknown unit is taken as user units.
            default:   return v;
        }
    }

    // --------------------------------------------------------------- CSS
    private void ParseCss(string text) {
        // Removes comments first, and Singleline lets a comment span several lines.
        text = Regex.Replace(text, @"/\*.*?\*/", "", RegexOptions.Singleline);
        // Each match is a selector list followed by a declaration block with no braces inside it.
        foreach (Match m in Regex.Matches(text, @"([^{}]+)\{([^}]*)\}")) {
            var decl = ParseDecl(m.Groups[2].Value);
            foreach (string sel in m.Groups[1].Value.Split(',')) {
                // Empty selectors left by stray commas are dropped.
                string ss = sel.Trim(); if (ss.Length > 0) css.Add(new KeyValuePair<string, Dictionary<string, string>>(ss, decl));
            }
        }
    }
    /// <summary>
    /// Splits on ';' and then at the first ':', so a value that contains ':' keeps its tail. Blocks
    /// without a name are skipped, a repeated name keeps its last value, and "!important" is
    /// removed and gives no priority.
    /// </summary>
    private static Dictionary<string, string> ParseDecl(string s) {
        var d = new Dictionary<string, string>();
        foreach (string part in (s ?? "").Split(';')) {
            int i = part.IndexOf(':');
            if (i <= 0) continue;
            d[part.Substring(0, i).Trim()] = part.Substring(i + 1).Replace("!important", "").Trim();
        }
        return d;
    }
    /// <summary>
    /// Matches only compound selectors made of an optional type, any number of classes and one
    /// trailing id; "rect.a.b#x" matches a rect with both classes a and b and the id x.
    /// </summary>
    private bool CssMatch(string sel, XmlElement e) {
        sel = sel.Trim();
        if (sel == "*") return true;
        // Descendant, child, pseudo-class and attribute selectors never match.
        if (sel.Contains(" ") || sel.Contains(">") || sel.Contains(":") || sel.Contains("[")) return false;
        // The id must come last, so "#x.a" does not match this pattern and the rule is ignored.
        var m = Regex.Match(sel, @"^([a-zA-Z0-9_-]*)((?:\.[a-zA-Z0-9_-]+)*)(#[a-zA-Z0-9_-]+)?$");
        if (!m.Success) return false;
        if (m.Groups[1].Value.Length > 0 && m.Groups[1].Value != e.LocalName) return false;
        string cls = e.GetAttribute("class") ?? "";
        var myclass = cls.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        // Every class in the selector must appear among the element's space-separated classes.
        foreach (string c in m.Groups[2].Value.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
            if (!Array.Exists(myclass, x => x == c)) return false;
        if (m.Groups[3].Value.Length > 0 && m.Groups[3].Value.Substring(1) != e.GetAttribute("id")) return false;
        return true;
    }

    // -------------------------------------------- stile effettivo (ereditato + cascata)
    private SvgStyle StyleOf(XmlElement e, SvgStyle parent) {
        var st = parent.Child();
        // Matching rules are applied in document order, so a later rule overrides an earlier one
        // whatever their specificity.
        foreach (var r in css) if (CssMatch(r.Key, e)) foreach (var kv in r.Value) st.P[kv.Key] = kv.Value;
        // A presentation attribute is copied only when no matching CSS rule declares the same
        // property, so stylesheet rules win over attributes.
        foreach (string a in PresAttrs) {
            if (e.HasAttribute(a) && !(st.P.ContainsKey("__css_" + a)))
                if (!css.Exists(r => CssMatch(r.Key, e) && r.Value.ContainsKey(a))) st.P[a] = e.GetAttribute(a);
        }
        // style="" inline ha priorita' sui presentation attributes
        string inl = e.GetAttribute("style");
        // Written last, so inline declarations also override the stylesheet rules.
        if (inl.Length > 0) foreach (var kv in ParseDecl(inl)) st.P[kv.Key] = kv.Value;
        return st;
    }

    // ----------------------------------------------------- trasformazioni
    private static Matrix ParseTransform(string s) {
        // An empty transform gives the identity matrix.
        var m = new Matrix();
        if (string.IsNullOrWhiteSpace(s)) return m;
        // Applies the transform functions in order; unknown function names are skipped.
        foreach (Match mm in Regex.Matches(s, @"(matrix|translate|scale|rotate|skewX|skewY)\s*\(([^)]*)\)")) {
            var args = Nums(mm.Groups[2].Value);
            // Prepend makes later functions act on points first, as SVG requires: "translate(10)
            // scale(2)" scales a point and then moves it.
            using (Matrix t = ParseOneTransform(mm.Groups[1].Value, args)) m.Multiply(t, MatrixOrder.Prepend);
        }
        return m;
    }
    private static Matrix ParseOneTransform(string name, List<double> n) {
        var t = new Matrix();
        switch (name) {
            // A matrix() with fewer than six numbers leaves the identity.
            case "matrix": if (n.Count >= 6) { t.Dispose(); return new Matrix((float)n[0], (float)n[1], (float)n[2], (float)n[3], (float)n[4], (float)n[5]); } break;
            case "translate": t.Translate((float)(n.Count > 0 ? n[0] : 0), (float)(n.Count > 1 ? n[1] : 0)); break;
            // scale with one argument scales both axes equally.
            case "scale": t.Scale((float)(n.Count > 0 ? n[0] : 1), (float)(n.Count > 1 ? n[1] : n.Count > 0 ? n[0] : 1)); break;
            case "rotate":
                // Rotation about (cx,cy): because each call prepends, a point is moved by -c,
                // rotated, and then moved back.
                if (n.Count >= 3) { t.Translate((float)n[1], (float)n[2]); t.Rotate((float)n[0]); t.Translate((float)-n[1], (float)-n[2]); }
                else if (n.Count >= 1) t.Rotate((float)n[0]);
                break;
            // The skew angle in degrees becomes a shear factor through tan, so skewX(45) shears by
            // 1.
            case "skewX": t.Shear((float)Math.Tan((n.Count > 0 ? n[0] : 0) * Math.PI / 180.0), 0); break;
            case "skewY": t.Shear(0, (float)Math.Tan((n.Count > 0 ? n[0] : 0) * Math.PI / 180.0)); break;
        }
        return t;
    }

    // ------------------------------------------------------------ colori
    private static bool ParseColor(string s, SvgStyle st, out Color c, out double alpha) {
        // On failure c stays black and alpha stays 1; a false return means "no paint".
        c = Color.Black; alpha = 1;
        if (string.IsNullOrWhiteSpace(s)) return false;
        s = s.Trim();
        string low = s.ToLowerInvariant();
        // "none" returns false, so callers paint nothing.
        if (low == "none") return false;
        // transparent counts as a paint with zero alpha.
        if (low == "transparent") { alpha = 0; return true; }
        // currentColor resolves through the color property; a color that is itself currentColor
        // becomes black, which prevents endless recursion.
        if (low == "currentcolor") { var cc = st.Get("color", "black"); return ParseColor(cc == "currentColor" ? "black" : cc, st, out c, out alpha); }
        // rgb() / rgba()
        var rm = Regex.Match(low, @"^rgba?\(([^)]*)\)$");
        // Components may be separated by commas, spaces or a slash. A percentage is multiplied by
        // 2.55, so "50%" gives 128, and each channel is clamped to 0–255; a fourth value becomes
        // alpha, divided by 100 when it is a percentage.
        if (rm.Success) {
            var a = rm.Groups[1].Value.Split(new[] { ',', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length < 3) return false;
            Func<string, int> comp = p => p.EndsWith("%") ? (int)Math.Round(double.Parse(p.TrimEnd('%'), IC) * 2.55) : (int)Math.Round(double.Parse(p, IC));
            c = Color.FromArgb(Math.Max(0, Math.Min(255, comp(a[0]))), Math.Max(0, Math.Min(255, comp(a[1]))), Math.Max(0, Math.Min(255, comp(a[2]))));
            if (a.Length > 3) alpha = a[3].EndsWith("%") ? double.Parse(a[3].TrimEnd('%'), IC) / 100.0 : double.Parse(a[3], IC);
            return true;
        }
        // #rgb #rgba #rrggbb #rrggbbaa
        try {
            if (low.StartsWith("#")) {
                string h = low.Substring(1);
                // Short forms repeat each digit: "#f80" becomes "ff8800", and four digits also
                // carry an alpha digit.
                if (h.Length == 3 || h.Length == 4) h = string.Concat(h.Select(ch => string.Concat(ch, ch)));
                if (h.Length == 6) { c = Color.FromArgb(Convert.ToInt32(h.Substring(0, 2), 16), Convert.ToInt32(h.Substring(2, 2), 16), Convert.ToInt32(h.Substring(4, 2), 16)); return true; }
                // In the eight-digit form the last pair is alpha, divided by 255.
                if (h.Length == 8) { c = Color.FromArgb(Convert.ToInt32(h.Substring(0, 2), 16), Convert.ToInt32(h.Substring(2, 2), 16), Convert.ToInt32(h.Substring(4, 2), 16)); alpha = Convert.ToInt32(h.Substring(6, 2), 16) / 255.0; return true; }
                // Any other number of hex digits is rejected.
                return false;
            }
            // Any name that Color.FromName knows is accepted, and the colour is rebuilt from RGB
            // so its alpha comes only through the alpha output.
            Color k = Color.FromName(s);
            if (k.IsKnownColor) { c = Color.FromArgb(k.R, k.G, k.B); return true; }
        } catch { }
        // Conversion errors in the hex and named branches end here as false.
        return false;
    }
    /// url(#id) oppure #id -> nodo referenziato.
    private XmlElement RefOf(string s) {
        // Accepts url(#id) with optional quotes, or a bare #id; any other form, and any unknown
        // id, gives null.
        if (string.IsNullOrEmpty(s)) return null;
        var m = Regex.Match(s, @"url\(\s*['""]?#([^)'""\s]+)['""]?\s*\)");
        if (m.Success) { XmlElement e; return ids.TryGetValue(m.Groups[1].Value, out e) ? e : null; }
        if (s.StartsWith("#")) { XmlElement e; return ids.TryGetValue(s.Substring(1), out e) ? e : null; }
        return null;
    }
    /// <summary>
    /// Tries plain href first, then href in the XLink namespace, then an attribute literally named
    /// xlink:href.
    /// </summary>
    private static string Href(XmlElement e) {
        string v = e.GetAttribute("href"); if (v.Length == 0) v = e.GetAttribute("href", "http://www.w3.org/1999/xlink");
        if (v.Length == 0) v = e.GetAttribute("xlink:href");
        return v;
    }

    // ----------------------------------------------------- path delle forme
    private GraphicsPath ShapePath(XmlElement e, SvgStyle st, double vw, double vh) {
        // Only the value evenodd selects even-odd filling; anything else fills nonzero.
        bool evenOdd = st.Get("fill-rule", "nonzero") == "evenodd";
        switch (e.LocalName) {
            case "path":
                return PathBuilder.Parse(e.GetAttribute("d"), evenOdd);
            case "rect": {
                // Percentages for x and width use the viewport width, and those for y and height
                // use the viewport height.
                double x = Len(e.GetAttribute("x"), 0, vw), y = Len(e.GetAttribute("y"), 0, vh);
                double w = Len(e.GetAttribute("width"), 0, vw), h = Len(e.GetAttribute("height"), 0, vh);
                // A rect with zero or negative size produces no path.
                if (w <= 0 || h <= 0) return null;
                double rx = Len(e.GetAttribute("rx"), -1, vw), ry = Len(e.GetAttribute("ry"), -1, vh);
                // A missing radius is marked -1: if only rx is given, ry copies it and the
                // reverse; with neither given the corners are square. rx="5" alone gives ry=5.
                if (rx < 0 && ry < 0) rx = ry = 0; else if (rx < 0) rx = ry; else if (ry < 0) ry = rx;
                // Radii are limited to half the side, so the corner arcs never overlap.
                rx = Math.Min(rx, w / 2); ry = Math.Min(ry, h / 2);
                var p = new GraphicsPath();
                if (rx <= 0 || ry <= 0) p.AddRectangle(new RectangleF((float)x, (float)y, (float)w, (float)h));
                else {
                    float dx = (float)(rx * 2), dy = (float)(ry * 2);
                    // Four quarter-ellipse arcs go clockwise from the top-left corner;
                    // GraphicsPath joins consecutive arcs with straight lines, which form the
                    // straight sides.
                    p.AddArc((float)x, (float)y, dx, dy, 180, 90);
                    p.AddArc((float)(x + w - dx), (float)y, dx, dy, 270, 90);
                    p.AddArc((float)(x + w - dx), (float)(y + h - dy), dx, dy, 0, 90);
                    p.AddArc((float)x, (float)(y + h - dy), dx, dy, 90, 90);
                    p.CloseFigure();
                }
                return p;
            }
            case "circle": {
                double cx = Len(e.GetAttribute("cx"), 0, vw), cy = Len(e.GetAttribute("cy"), 0, vh);
                // A percentage radius is taken against the normalised diagonal sqrt((vw²+vh²)/2).
                double r = Len(e.GetAttribute("r"), 0, Math.Sqrt((vw * vw + vh * vh) / 2));
                if (r <= 0) return null;
                var p = new GraphicsPath(); p.AddEllipse((float)(cx - r), (float)(cy - r), (float)(2 * r), (float)(2 * r)); return p;
            }
            case "ellipse": {
                double cx = Len(e.GetAttribute("cx"), 0, vw), cy = Len(e.GetAttribute("cy"), 0, vh);
                double rx = Len(e.GetAttribute("rx"), 0, vw), ry = Len(e.GetAttribute("ry"), 0, vh);
                if (rx <= 0 || ry <= 0) return null;
                var p = new GraphicsPath(); p.AddEllipse((float)(cx - rx), (float)(cy - ry), (float)(2 * rx), (float)(2 * ry)); return p;
            }
            case "line":
                var pl = new GraphicsPath();
                pl.AddLine((float)Len(e.GetAttribute("x1"), 0, vw), (float)Len(e.GetAttribute("y1"), 0, vh),
                           (float)Len(e.GetAttribute("x2"), 0, vw), (float)Len(e.GetAttribute("y2"), 0, vh));
                return pl;
            case "polyline":
            case "polygon": {
                // Fewer than two coordinate pairs gives no shape; a trailing odd number is
                // dropped.
                var pts = Nums(e.GetAttribute("points"));
                if (pts.Count < 4) return null;
                var list = new List<PointF>();
                for (int i = 0; i + 1 < pts.Count; i += 2) list.Add(new PointF((float)pts[i], (float)pts[i + 1]));
                var p = new GraphicsPath(evenOdd ? FillMode.Alternate : FillMode.Winding);
                p.AddLines(list.ToArray());
                // A polygon is closed, while a polyline stays open.
                if (e.LocalName == "polygon") p.CloseFigure();
                return p;
            }
        }
        // Unknown elements give null, which FillStroke and the collection pass both skip.
        return null;
    }

    // ----------------------------------------------------------- gradienti
    private class Stop { public double Off; public Color C; public double A; }
    /// <summary>
    /// Stop styles start from a fresh SvgStyle, so stops take nothing from the gradient's
    /// ancestors.
    /// </summary>
    private List<Stop> Stops(XmlElement grad, SvgStyle st, int depth = 0) {
        var r = new List<Stop>();
        foreach (XmlNode n in grad.ChildNodes) {
            var e = n as XmlElement; if (e == null || e.LocalName != "stop") continue;
            var ss = StyleOf(e, new SvgStyle());
            // The offset may be a fraction or a percentage; a missing offset is 0, and the value
            // is clamped to 0–1 below.
            string off = e.GetAttribute("offset"); double o = off.EndsWith("%") ? double.Parse(off.TrimEnd('%'), IC) / 100 : (off.Length > 0 ? double.Parse(off, IC) : 0);
            Color c; double a;
            // A stop-color that is invalid or none becomes opaque black.
            if (!ParseColor(ss.Get("stop-color", "black"), ss, out c, out a)) { c = Color.Black; a = 1; }
            double so; if (double.TryParse(ss.Get("stop-opacity", "1"), NumberStyles.Float, IC, out so)) a *= so;
            r.Add(new Stop { Off = Math.Max(0, Math.Min(1, o)), C = c, A = a });
        }
        // A gradient with no stops takes them from the gradient it references, following up to 8
        // links.
        if (r.Count == 0 && depth < 8) { var h = RefOf(Href(grad)); if (h != null) return Stops(h, st, depth + 1); }
        // Offsets are made non-decreasing, as SVG requires: 0.5 followed by 0.2 becomes 0.5, 0.5.
        for (int i = 1; i < r.Count; i++) if (r[i].Off < r[i - 1].Off) r[i].Off = r[i - 1].Off;
        return r;
    }
    /// <summary>
    /// Reads an attribute from the gradient or the first gradient in its href chain that has it, up
    /// to 8 levels; returns "" when none has it.
    /// </summary>
    private string GAttr(XmlElement grad, string name, int depth = 0) {
        if (grad.HasAttribute(name)) return grad.GetAttribute(name);
        if (depth < 8) { var h = RefOf(Href(grad)); if (h != null) return GAttr(h, name, depth + 1); }
        return "";
    }
    /// <summary>
    /// Returns null when there is nothing to paint. For a radial gradient, under is set to the
    /// outer colour, which callers paint first.
    /// </summary>
    private Brush MakeBrush(string paint, SvgStyle st, RectangleF bb, double opacity, out Color? under) {
        under = null;
        var gr = RefOf(paint);
        if (gr == null) {
            // A url() to an unknown id uses the fallback colour written after it, such as
            // "url(#missing) red"; without one nothing is painted.
            if (paint != null && paint.StartsWith("url(")) { int k = paint.IndexOf(')'); string rest = k > 0 ? paint.Substring(k + 1).Trim() : ""; if (rest.Length > 0 && ParseColor(rest, st, out Color fb, out double fa)) return new SolidBrush(Color.FromArgb((int)Math.Round(255 * fa * opacity), fb)); return null; }
            Color c; double a; if (!ParseColor(paint, st, out c, out a)) return null;
            // The alpha byte is 255 × colour alpha × opacity: 0.5 and 0.5 give 64.
            return new SolidBrush(Color.FromArgb((int)Math.Round(255 * a * opacity), c));
        }
        if (gr.LocalName != "linearGradient" && gr.LocalName != "radialGradient") {
            warn.Add("pattern non supportato"); return null;
        }
        var stops = Stops(gr, st); if (stops.Count == 0) return null;
        Func<Stop, Color> col = s => Color.FromArgb((int)Math.Round(255 * s.A * opacity), s.C);
        // A single stop gives a plain colour.
        if (stops.Count == 1) return new SolidBrush(col(stops[0]));
        // objectBoundingBox is the default, so any value other than userSpaceOnUse uses
        // bounding-box units.
        bool bbox = GAttr(gr, "gradientUnits", 0) != "userSpaceOnUse";
        var gt = ParseTransform(GAttr(gr, "gradientTransform", 0));
        var gm = new Matrix();
        if (bbox) {
            // A zero-width or zero-height bounding box cannot hold a bounding-box gradient, so the
            // last stop colour is used instead.
            if (bb.Width <= 0 || bb.Height <= 0) { gt.Dispose(); return new SolidBrush(col(stops[stops.Count - 1])); }
            // Maps the unit square onto the bounding box.
            gm.Multiply(new Matrix(bb.Width, 0, 0, bb.Height, bb.X, bb.Y), MatrixOrder.Append);
        }
        // Prepending applies gradientTransform in gradient units before the bounding-box mapping.
        gm.Multiply(gt, MatrixOrder.Prepend); gt.Dispose();
        Func<string, string, double, double> num = (nm, def, rf) => {
            string sv = GAttr(gr, nm); if (sv.Length == 0) sv = def;
            // In bounding-box units a value is a fraction: "50%" and "0.5" both give 0.5. A unit
            // suffix makes double.Parse throw. In user space, percentages are taken against UW/UH.
            return bbox ? (sv.EndsWith("%") ? double.Parse(sv.TrimEnd('%'), IC) / 100 : double.Parse(sv, IC)) : Len(sv, 0, rf);
        };
        if (gr.LocalName == "linearGradient") {
            // Defaults give a horizontal axis across the whole box.
            double x1 = num("x1", "0%", UW), y1 = num("y1", "0%", UH), x2 = num("x2", "100%", UW), y2 = num("y2", "0%", UH);
            // When both end points coincide, the last stop colour fills the shape.
            if (Math.Abs(x2 - x1) < 1e-9 && Math.Abs(y2 - y1) < 1e-9) { gm.Dispose(); return new SolidBrush(col(stops[stops.Count - 1])); }
            // GDI+ ripete il gradiente oltre gli estremi, SVG (spread=pad) prolunga i colori finali:
            // allungo l'asse di 4 volte per lato e rimappo gli stop al centro, con i colori estremi ai bordi.
            double dx = x2 - x1, dy = y2 - y1;
            double ax = x1 - 4 * dx, ay = y1 - 4 * dy, bx = x2 + 4 * dx, by = y2 + 4 * dy;
            var br = new LinearGradientBrush(new PointF((float)ax, (float)ay), new PointF((float)bx, (float)by), Color.Black, Color.White);
            var poss = new List<float> { 0f }; var cols = new List<Color> { col(stops[0]) };
            // Stops are packed into the middle ninth: offset 0 maps to 4/9 ≈ 0.444 and offset 1 to
            // 5/9 ≈ 0.556, while positions 0 and 1 repeat the end colours.
            foreach (var s in stops) { poss.Add((float)((4 + s.Off) / 9.0)); cols.Add(col(s)); }
            poss.Add(1f); cols.Add(col(stops[stops.Count - 1]));
            // ColorBlend needs strictly increasing positions, so equal ones are moved up by 1e-6.
            for (int i = 1; i < poss.Count; i++) if (poss[i] <= poss[i - 1]) poss[i] = poss[i - 1] + 0.000001f;
            // The last position must be exactly 1, so the one before it is kept just below 1.
            poss[poss.Count - 1] = 1f; if (poss[poss.Count - 2] >= 1f) poss[poss.Count - 2] = 0.9999999f;
            br.InterpolationColors = new ColorBlend(poss.Count) { Positions = poss.ToArray(), Colors = cols.ToArray() };
            // The brush geometry is in gradient units; gm carries it into the user space of the
            // shape.
            br.MultiplyTransform(gm, MatrixOrder.Append);
            gm.Dispose(); return br;
        } else {
            // A percentage r is taken against the normalised diagonal sqrt((UW²+UH²)/2). fx/fy
            // fall back to cx/cy when no gradient in the href chain sets them.
            double cx = num("cx", "50%", UW), cy = num("cy", "50%", UH), r = num("r", "50%", Math.Sqrt((UW * UW + UH * UH) / 2));
            string fxs = GAttr(gr, "fx"), fys = GAttr(gr, "fy");
            // fx and fy follow cx and cy unless some gradient in the chain sets them.
            double fx = fxs.Length > 0 ? num("fx", "50%", UW) : cx, fy = fys.Length > 0 ? num("fy", "50%", UH) : cy;
            // A zero radius shows only the last stop colour.
            if (r <= 1e-9) { gm.Dispose(); return new SolidBrush(col(stops[stops.Count - 1])); }
            // PathGradientBrush blends from its CenterPoint, which is the focus here, out to the
            // edge of this circle.
            var path = new GraphicsPath(); path.AddEllipse((float)(cx - r), (float)(cy - r), (float)(2 * r), (float)(2 * r));
            var pgb = new PathGradientBrush(path); path.Dispose();
            pgb.CenterPoint = new PointF((float)fx, (float)fy);
            var poss = new List<float>(); var cols = new List<Color>();
            // Blend positions run from the edge (0) to the centre (1), so stops are reversed and
            // stored as 1 - offset: stops red at 0 and blue at 1 become blue at 0 and red at 1.
            for (int i = stops.Count - 1; i >= 0; i--) { poss.Add((float)(1 - stops[i].Off)); cols.Add(col(stops[i])); }
            // Adds end entries so the blend covers 0 to 1 with the outermost and innermost
            // colours.
            if (poss[0] > 0f) { poss.Insert(0, 0f); cols.Insert(0, cols[0]); }
            if (poss[poss.Count - 1] < 1f) { poss.Add(1f); cols.Add(cols[cols.Count - 1]); }
            for (int i = 1; i < poss.Count; i++) if (poss[i] <= poss[i - 1]) poss[i] = poss[i - 1] + 0.000001f;
            poss[poss.Count - 1] = 1f;
            pgb.InterpolationColors = new ColorBlend(poss.Count) { Positions = poss.ToArray(), Colors = cols.ToArray() };
            pgb.MultiplyTransform(gm, MatrixOrder.Append);
            gm.Dispose();
            // PathGradientBrush paints nothing outside its circle, so the outer colour is painted
            // beneath it to fill the rest of the shape.
            under = col(stops[stops.Count - 1]);
            return pgb;
        }
    }

    // ------------------------------------------- riempimento e tratto di una forma
    private void FillStroke(GraphicsPath p, SvgStyle st, double opacity) {
        // Null or empty paths draw nothing.
        if (p == null || p.PointCount == 0) return;
        if (st.Get("visibility", "visible") == "hidden") return;
        // The bounds are in the element's user space, which is the box objectBoundingBox gradients
        // map onto.
        RectangleF bb = p.GetBounds();
        // Fill defaults to black, while stroke below defaults to none.
        string fill = st.Get("fill", "black");
        double fo = 1; if (!double.TryParse(st.Get("fill-opacity", "1"), NumberStyles.Float, IC, out fo)) fo = 1;
        // riempimento
        if (fill != "none") {
            Color? under;
            using (var br = MakeBrush(fill, st, bb, opacity * fo, out under)) {
                if (br != null) {
                    // The outer colour of a radial gradient is painted first, and the gradient on
                    // top.
                    if (under.HasValue) using (var ub = new SolidBrush(under.Value)) g.FillPath(ub, p);
                    g.FillPath(br, p);
                }
            }
        }
        string stroke = st.Get("stroke", "none");
        if (stroke != "none") {
            double so; if (!double.TryParse(st.Get("stroke-opacity", "1"), NumberStyles.Float, IC, out so)) so = 1;
            // A percentage stroke width uses the normalised viewport diagonal sqrt((UW²+UH²)/2).
            double sw = Len(st.Get("stroke-width", "1"), 1, Math.Sqrt((UW * UW + UH * UH) / 2));
            // A zero or negative stroke width draws no stroke; the fill is already done.
            if (sw <= 0) return;
            Color? under;
            using (var br = MakeBrush(stroke, st, bb, opacity * so, out under)) {
                if (br != null) {
                    // A radial stroke also gets its outer colour drawn first with a plain pen of
                    // the same width.
                    if (under.HasValue) using (var ub = new SolidBrush(under.Value)) using (var up = new Pen(ub, (float)sw)) g.DrawPath(up, p);
                    using (var pen = new Pen(br, (float)sw)) {
                        string cap = st.Get("stroke-linecap", "butt");
                        pen.StartCap = pen.EndCap = cap == "round" ? LineCap.Round : cap == "square" ? LineCap.Square : LineCap.Flat;
                        // DashCap has no square form, so square caps use flat dash ends.
                        pen.DashCap = cap == "round" ? DashCap.Round : DashCap.Flat;
                        string join = st.Get("stroke-linejoin", "miter");
                        // The miter join maps to MiterClipped.
                        pen.LineJoin = join == "round" ? LineJoin.Round : join == "bevel" ? LineJoin.Bevel : LineJoin.MiterClipped;
                        // The miter limit is kept at 1 or more.
                        double ml; if (double.TryParse(st.Get("stroke-miterlimit", "4"), NumberStyles.Float, IC, out ml)) pen.MiterLimit = (float)Math.Max(1, ml);
                        string da = st.Get("stroke-dasharray", "none");
                        if (da != "none") {
                            var dash = Nums(da);
                            if (dash.Count > 0 && dash.Exists(v => v > 0)) {
                                // An odd dash list is repeated to make it even, as SVG requires:
                                // "5 3 2" becomes "5 3 2 5 3 2".
                                if (dash.Count % 2 == 1) dash.AddRange(dash.ToList());
                                // Pen dash lengths are in multiples of the pen width, so each is
                                // divided by the width: width 2 and "4 2" give 2 and 1. The 0.01
                                // floor keeps every entry positive.
                                pen.DashPattern = dash.Select(v => (float)Math.Max(0.01, v / sw)).ToArray();
                                // The dash offset is also expressed in pen widths.
                                double off; if (double.TryParse(st.Get("stroke-dashoffset", "0"), NumberStyles.Float, IC, out off)) pen.DashOffset = (float)(off / sw);
                            }
                        }
                        g.DrawPath(pen, p);
                    }
                }
            }
        }
    }

    private void SwapGraphics(Graphics ng, Bitmap nb) { }

    // ----------------------------------------------------- resa dell'albero
    private void DrawNode(XmlElement e, SvgStyle parent, Matrix ctm, double vw, double vh, int depth) {
        // Recursion stops past 60 levels.
        if (depth > 60) return;
        switch (e.LocalName) {
            // These elements draw nothing when reached as children; their content is drawn only
            // through references such as use, clip-path or a paint url.
            case "defs": case "clipPath": case "mask": case "linearGradient":
            case "radialGradient": case "style": case "title": case "desc": case "metadata":
            case "pattern": case "symbol": case "marker": case "filter": case "script":
            case "foreignObject": case "switch": return; // tutto cio' che non e' disegnabile qui
        }
        SvgStyle st = StyleOf(e, parent);
        if (st.Get("display", "inline") == "none") return;
        // Opacity is read from the style when the element or its style has it; a value that does
        // not parse counts as 1.
        double opacity; if (!double.TryParse(e.HasAttribute("opacity") || (st.P.ContainsKey("opacity")) ? st.Get("opacity", "1") : "1", NumberStyles.Float, IC, out opacity)) opacity = 1;
        // Removed so that children do not apply it again; the whole element is composited once
        // with it further down.
        if (st.P.ContainsKey("opacity")) st.P.Remove("opacity");
        // A copy, so the caller's matrix is untouched; the finally block disposes it.
        Matrix m = ctm.Clone();
        using (Matrix t = ParseTransform(e.GetAttribute("transform"))) m.Multiply(t, MatrixOrder.Prepend);

        // Saving the state lets the clip and transform set here be undone on exit.
        var gsave = g.Save();
        Graphics oldG = g; Bitmap layer = null; Graphics lg = null;
        try {
            g.Transform = m;
            // clip-path
            var clip = RefOf(st.Get("clip-path", "")); 
            // Only a clip-path that references a clipPath element is applied; it is intersected
            // with the current clip.
            if (clip != null && clip.LocalName == "clipPath") ApplyClip(clip, m, vw, vh);
            if (e.HasAttribute("filter") && e.GetAttribute("filter") != "none") warn.Add("filtri ignorati");
            if (e.HasAttribute("mask")) warn.Add("maschere ignorate");
            // Partial opacity draws into an offscreen layer that is composited once, so
            // overlapping children do not show through each other.
            bool group = opacity < 0.999;
            if (group) {
                layer = new Bitmap(pw, ph, PixelFormat.Format32bppPArgb);
                // The layer is the size of the canvas and gets the same setup, transform and clip,
                // so what it draws lines up with the main bitmap.
                lg = Graphics.FromImage(layer); Setup(lg); lg.Transform = m;
                lg.Clip = g.Clip;
                // The helpers draw to g, so pointing g at the layer sends all child output there
                // until the finally block restores it.
                g = lg;
            }
            // Inside a layer children are drawn opaque, because the layer itself carries the
            // opacity.
            double op = group ? 1 : opacity;
            switch (e.LocalName) {
                case "g": case "a":
                    foreach (XmlNode n in e.ChildNodes) { var ce = n as XmlElement; if (ce != null) DrawNode(ce, st, m, vw, vh, depth + 1); }
                    break;
                case "svg": {
                        // A nested svg only offsets its children by x and y; they keep the outer
                        // viewport size for percentages.
                        var m2 = m.Clone();
                        double sx = Len(e.GetAttribute("x"), 0, vw), sy = Len(e.GetAttribute("y"), 0, vh);
                        m2.Translate((float)sx, (float)sy);
                        foreach (XmlNode n in e.ChildNodes) { var ce = n as XmlElement; if (ce != null) DrawNode(ce, st, m2, vw, vh, depth + 1); }
                        m2.Dispose(); break;
                    }
                case "use": {
                        var tgt = RefOf(Href(e));
                        // The use nesting limit, together with the depth limit, stops circular
                        // references from recursing without end.
                        if (tgt != null && useDepth <= 12) {
                            useDepth++;
                            var m2 = m.Clone();
                            double ux = Len(e.GetAttribute("x"), 0, vw), uy = Len(e.GetAttribute("y"), 0, vh);
                            m2.Translate((float)ux, (float)uy);
                            // A symbol is skipped in the switch above, so its children are drawn
                            // directly.
                            if (tgt.LocalName == "symbol") {
                                foreach (XmlNode n in tgt.ChildNodes) { var ce = n as XmlElement; if (ce != null) DrawNode(ce, st, m2, vw, vh, depth + 1); }
                            } else DrawNode(tgt, st, m2, vw, vh, depth + 1);
                            m2.Dispose(); useDepth--;
                        }
                        break;
                    }
                case "image":
                    DrawImage(e, vw, vh); break;
                case "text":
                    DrawText(e, st, op); break;
                default: {
                        // ShapePath may return null; both using and FillStroke accept that.
                        var p = ShapePath(e, st, vw, vh);
                        using (p) FillStroke(p, st, op);
                        break;
                    }
            }
        } finally {
            if (layer != null) {
                // The layer already holds device pixels, so it is copied with no transform.
                g = oldG; g.ResetTransform();
                using (var ia = new ImageAttributes()) {
                    // alpha-only matrix (attenua solo alpha),  raster gia' premoltiplicato
                    ia.SetColorMatrix(new ColorMatrix { Matrix33 = (float)opacity });
                    // Copies the whole layer over the whole canvas at the element's opacity.
                    g.DrawImage(layer, new Rectangle(0, 0, pw, ph), 0, 0, pw, ph, GraphicsUnit.Pixel, ia);
                }
                lg.Dispose(); layer.Dispose();
            }
            // Runs even when drawing throws, so g always returns to the main canvas in its saved
            // state.
            g = oldG; g.Restore(gsave); m.Dispose();
        }
    }

    /// clipPath: ritaglia la clip corrente.
    private void ApplyClip(XmlElement cp, Matrix ctm, double vw, double vh) {
        // Builds the union of the clipPath's child shapes.
        var clip = new GraphicsPath();
        // The clipPath's style is computed from a fresh base, so it inherits nothing from the
        // clipped element.
        var cst = StyleOf(cp, new SvgStyle());
        using (Matrix cm = ParseTransform(cp.GetAttribute("transform"))) {
            foreach (XmlNode n in cp.ChildNodes) {
                var e = n as XmlElement; if (e == null) continue;
                SvgStyle s2 = StyleOf(e, cst);
                var p = ShapePath(e, s2, vw, vh); if (p == null) continue;
                using (Matrix m = ParseTransform(e.GetAttribute("transform"))) p.Transform(m);
                // Each child's own transform is applied first, then the clipPath's transform.
                using (Matrix c2 = cm.Clone()) p.Transform(c2);
                clip.AddPath(p, false); p.Dispose();
            }
        }
        // A clipPath with no usable shapes clips everything away, so the element is hidden.
        if (clip.PointCount == 0) g.SetClip(new RectangleF(0, 0, 0, 0));
        else { using (var rg = new Region(clip)) g.SetClip(rg, CombineMode.Intersect); }
        clip.Dispose();
    }

    private void DrawImage(XmlElement e, double vw, double vh) {
        // An image without a reference draws nothing.
        string href = Href(e); if (href.Length == 0) return;
        Bitmap bi = null;
        try {
            if (href.StartsWith("data:")) {
                // Only base64 data URIs are decoded; any other data URI is skipped.
                int i = href.IndexOf("base64,"); if (i < 0) return;
                byte[] b = Convert.FromBase64String(href.Substring(i + 7));
                // Copying into a new Bitmap lets the stream close while the image stays usable.
                using (var ms = new MemoryStream(b)) using (var im = Image.FromStream(ms)) bi = new Bitmap(im);
            } else {
                // A path that resolves outside the SVG's folder, or a missing file, is skipped.
                string p = LocalImagePath(href);
                if (p == null || !File.Exists(p)) return;
                using (var im = Image.FromFile(p)) bi = new Bitmap(im);
            }
            double x = Len(e.GetAttribute("x"), 0, vw), y = Len(e.GetAttribute("y"), 0, vh);
            // A missing width or height uses the image's size in pixels.
            double w = Len(e.GetAttribute("width"), bi.Width, vw), h = Len(e.GetAttribute("height"), bi.Height, vh);
            // preserveAspectRatio semplice: meet, centrato
            double s = Math.Min(w / bi.Width, h / bi.Height);
            double dw = bi.Width * s, dh = bi.Height * s;
            g.DrawImage(bi, (float)(x + (w - dw) / 2), (float)(y + (h - dh) / 2), (float)dw, (float)dh);
        } catch { }
        finally { if (bi != null) bi.Dispose(); }
    }
    /// Percorso di un'immagine locale, risolto nella cartella del file SVG; null se ne esce.
    private string LocalImagePath(string href) {
        // The href is URL-decoded, combined with the folder and normalised: "img/a%20b.png"
        // becomes the folder's img/a b.png. An absolute href replaces the folder entirely.
        string p = Path.GetFullPath(Path.Combine(baseDir, Uri.UnescapeDataString(href)));
        string dir = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseDir : baseDir + Path.DirectorySeparatorChar;
        // A path that leaves the folder, through "../" or by being absolute, gives null; the
        // comparison ignores case.
        return p.StartsWith(dir, StringComparison.OrdinalIgnoreCase) ? p : null;
    }
    /// <summary>
    /// Text is flattened to one line: tspan positions are lost and only the first font family is
    /// used. Bold means "bold" or "700" only. x/y percentages use UW/UH. An unknown family falls
    /// back to sans serif.
    /// </summary>
    private void DrawText(XmlElement e, SvgStyle st, double opacity) {
        double x = Len(e.GetAttribute("x"), 0, UW), y = Len(e.GetAttribute("y"), 0, UH);
        string txt = e.InnerText;
        // Blank text draws nothing.
        if (string.IsNullOrWhiteSpace(txt)) return;
        // Runs of whitespace, including line breaks between tspans, become single spaces.
        txt = Regex.Replace(txt.Trim(), "\\s+", " ");
        // font-size defaults to 16, and percentages are taken of 16.
        double fs = Len(st.Get("font-size", "16"), 16, 16);
        string ff = st.Get("font-family", "Arial").Split(',')[0].Trim().Trim('\'', '"');
        var fstyle = FontStyle.Regular;
        if (st.Get("font-weight", "normal") == "bold" || st.Get("font-weight", "normal") == "700") fstyle |= FontStyle.Bold;
        if (st.Get("font-style", "normal") == "italic") fstyle |= FontStyle.Italic;
        FontFamily fam;
        try { fam = new FontFamily(ff); } catch { fam = FontFamily.GenericSansSerif; }
        using (fam) using (var gp = new GraphicsPath()) {
            // The typographic format adds no padding, so the measured width matches the glyphs.
            var sf = new StringFormat(StringFormat.GenericTypographic);
            string anchor = st.Get("text-anchor", "start");
            double tw;
            using (GraphicsPath tmp = new GraphicsPath()) {
                tmp.AddString(txt, fam, (int)fstyle, (float)fs, new PointF(0, 0), sf);
                // The width is the right edge of the outline laid out at the origin.
                tw = tmp.GetBounds().Right;
            }
            // middle moves the text left by half its width, and end by its full width.
            double dx = anchor == "middle" ? -tw / 2 : anchor == "end" ? -tw : 0;
            // AddString places the top of the line at the point, but SVG y is the baseline, so the
            // ascent is subtracted: a 20px font whose ascent is 0.9 em moves up by 18.
            double ascent = fs * fam.GetCellAscent(fstyle) / fam.GetEmHeight(fstyle);
            gp.AddString(txt, fam, (int)fstyle, (float)fs, new PointF((float)(x + dx), (float)(y - ascent)), sf);
            // Glyph outlines go through FillStroke, so fill, stroke and gradients apply to text as
            // to shapes.
            FillStroke(gp, st, opacity);
            sf.Dispose();
        }
        // Added for every text element drawn; duplicates are removed when the list is published.
        warn.Add("testo reso in modo semplice");
    }

    /// <summary>
    /// Used for the main canvas and for every opacity layer, so both render at the same quality.
    /// </summary>
    private void Setup(Graphics gr) {
        gr.SmoothingMode = SmoothingMode.AntiAlias;
        gr.PixelOffsetMode = PixelOffsetMode.HighQuality;
        gr.InterpolationMode = InterpolationMode.HighQualityBicubic;
        gr.CompositingQuality = CompositingQuality.HighQuality;
    }

    /// Fill/Stroke di una forma: colore unico, o gradiente tradotto per il motore Vec.
    private SvgPaint PaintInfo(string paint, SvgStyle st, RectangleF bb, Matrix m, double alphaMul) {
        // Returned unchanged means no paint; Kind becomes 1 for a plain colour, 2 for a linear
        // gradient and 3 for a radial one.
        var res = new SvgPaint();
        var gr = RefOf(paint);
        if (gr == null) {
            Color c; double a;
            if (!ParseColor(paint, st, out c, out a)) return res;
            // alphaMul carries the element and fill or stroke opacity into the colour alpha.
            res.Kind = 1; res.C = c; res.Alpha = a * alphaMul;
            return res;
        }
        if (gr.LocalName != "linearGradient" && gr.LocalName != "radialGradient") return res;
        var stops = Stops(gr, st); if (stops.Count == 0) return res;
        foreach (var s in stops) res.Stops.Add(new SvgStopInfo { Pos = s.Off, C = s.C, Alpha = s.A * alphaMul });
        // A single stop is a plain colour, so the stop list is emptied.
        if (stops.Count == 1) {
            res.Kind = 1; res.C = stops[0].C; res.Alpha = stops[0].A * alphaMul;
            res.Stops.Clear();
            return res;
        }
        res.Kind = gr.LocalName == "linearGradient" ? 2 : 3;
        // Radial gradients carry only their stops, with no geometry.
        if (res.Kind == 3) return res;
        bool bbox = GAttr(gr, "gradientUnits", 0) != "userSpaceOnUse";
        Func<string, string, double, double> num = (nm, def, rf) => {
            string sv = GAttr(gr, nm); if (sv.Length == 0) sv = def;
            // In user space, percentages are taken against UW/UH, as in MakeBrush.
            return bbox ? (sv.EndsWith("%") ? double.Parse(sv.TrimEnd('%'), IC) / 100 : double.Parse(sv, IC)) : Len(sv, 0, rf);
        };
        // The end points pass through gradientTransform, then the bounding-box mapping, then the
        // element matrix, which gives device coordinates.
        using (var gt = ParseTransform(GAttr(gr, "gradientTransform", 0))) {
            var pts = new[] { new PointF((float)num("x1", "0%", UW), (float)num("y1", "0%", UH)), new PointF((float)num("x2", "100%", UW), (float)num("y2", "0%", UH)) };
            gt.TransformPoints(pts);
            if (bbox) for (int k = 0; k < 2; k++) pts[k] = new PointF(bb.X + pts[k].X * bb.Width, bb.Y + pts[k].Y * bb.Height);
            m.TransformPoints(pts);
            // gradiente lineare: angolo in gradi
            res.Angle = Math.Atan2(pts[1].Y - pts[0].Y, pts[1].X - pts[0].X) * 180.0 / Math.PI;
            if (res.Angle < 0) res.Angle += 360;
        }
        return res;
    }

    /// Valore uniforme di una maschera semplice; NaN se non si riduce a un'unica opacita'.
    private double MaskValue(XmlElement el, bool luma, bool inv, int depth) {
        // Checks whether every visible shape in the mask gives the same opacity within 0.01;
        // returns that value, -1 when only empty shapes were found, and NaN otherwise. NaN is also
        // returned past 12 levels.
        if (depth > 12) return double.NaN;
        double acc = -2;                                  // -2 nessuna forma, -1 solo forme vuote
        foreach (XmlNode nd in el.ChildNodes) {
            var c = nd as XmlElement; if (c == null || c.LocalName == "clipPath" || c.LocalName == "defs") continue;
            string cf = c.GetAttribute("filter");         // filtri riconosciuti: remove-color e invert-alpha
            // luma makes MaskLeaf use alpha only; a remove-color filter on a child sets it for
            // that child.
            bool rm = luma || cf.Contains("remove-color");
            bool inv2 = inv ^ cf.Contains("invert-alpha");
            double v;
            // A referenced shape is evaluated directly, and any other referenced element as a
            // group.
            if (c.LocalName == "use") { var t = RefOf(Href(c)); if (t == null) return double.NaN; v = IsMaskShape(t) ? MaskLeaf(t, rm, inv2) : MaskValue(t, rm, inv2, depth + 1); }
            else if (c.LocalName == "g" || c.LocalName == "a") v = MaskValue(c, rm, inv2, depth + 1);
            else if (IsMaskShape(c)) v = MaskLeaf(c, rm, inv2);
            else return double.NaN;
            if (v >= 0 && inv2 != false && c.HasAttribute("clip-path")) v = 1;
            // Any value that cannot be reduced makes the whole mask non-uniform.
            if (double.IsNaN(v)) return double.NaN;
            // Empty shapes do not change a value already found: 0.5 and 0.505 give 0.5, while 0.5
            // and 0.7 give NaN.
            if (v < 0) { if (acc < -1) acc = -1; }
            else if (acc < 0) acc = v; else if (Math.Abs(acc - v) > 0.01) return double.NaN;
        }
        // A mask with no shapes at all cannot be reduced.
        return acc < -1 ? double.NaN : acc;
    }

    /// Maschera raster: moltiplica l'alpha delle immagini raccolte per luminanza e alpha
    /// dell'unica immagine contenuta nella maschera.
    private bool ApplyCollectedMask(XmlElement e, Matrix ctm, double vw, double vh, List<SvgShape> res, int first, int depth) {
        // Only a mask attribute that references a mask element can be applied.
        var mnd = RefOf(e.GetAttribute("mask")); if (mnd == null || mnd.LocalName != "mask") return false;
        var inner = new List<SvgShape>();
        // Mask content is collected into its own list with the same matrix and opacity 1, so its
        // image rectangles are in the same device space as the element's.
        foreach (XmlNode n in mnd.ChildNodes) { var c = n as XmlElement; if (c != null) CollectNode(c, new SvgStyle(), ctm, vw, vh, 1, inner, depth + 1); }
        try {
            // Works only when the mask produced exactly one image and the element produced at
            // least one shape.
            if (inner.Count != 1 || inner[0].Image == null || first >= res.Count) return false;
            var mk = inner[0];
            bool did = false;
            // Only image shapes from this element are masked; vector shapes are left as they are.
            for (int i = first; i < res.Count; i++) {
                var sh = res[i]; if (sh.Image == null) continue;
                // Redrawing into 32bpp ARGB gives a known byte order of B, G, R, A per pixel.
                var mask = new Bitmap(sh.Image.Width, sh.Image.Height, PixelFormat.Format32bppArgb);
                using (var gg = Graphics.FromImage(mask)) gg.DrawImage(sh.Image, 0, 0, mask.Width, mask.Height);
                var bd = mask.LockBits(new Rectangle(0, 0, mask.Width, mask.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                using (Bitmap msrc = new Bitmap(mk.Image.Width, mk.Image.Height, PixelFormat.Format32bppArgb)) {
                    using (var gg = Graphics.FromImage(msrc)) gg.DrawImage(mk.Image, 0, 0, msrc.Width, msrc.Height);
                    var bs = msrc.LockBits(new Rectangle(0, 0, msrc.Width, msrc.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    try {
                        byte[] pm = new byte[Math.Abs(bd.Stride) * mask.Height], ps = new byte[Math.Abs(bs.Stride) * msrc.Height];
                        System.Runtime.InteropServices.Marshal.Copy(bd.Scan0, pm, 0, pm.Length);
                        System.Runtime.InteropServices.Marshal.Copy(bs.Scan0, ps, 0, ps.Length);
                        for (int qy = 0; qy < mask.Height; qy++) for (int qx = 0; qx < mask.Width; qx++) {
                            // The centre of each pixel is mapped into device space through
                            // ImgRect, then into the mask image's pixel grid.
                            double sx = sh.ImgRect.X + (qx + 0.5) * sh.ImgRect.Width / mask.Width, sy = sh.ImgRect.Y + (qy + 0.5) * sh.ImgRect.Height / mask.Height;
                            int mx = (int)((sx - mk.ImgRect.X) * msrc.Width / mk.ImgRect.Width), my = (int)((sy - mk.ImgRect.Y) * msrc.Height / mk.ImgRect.Height);
                            int o = qy * bd.Stride + qx * 4;
                            // Pixels that fall outside the mask image become transparent.
                            if (mx < 0 || my < 0 || mx >= msrc.Width || my >= msrc.Height) { pm[o + 3] = 0; continue; }
                            int so = my * bs.Stride + mx * 4;
                            // Luminance uses the Rec. 709 weights on the R, G and B bytes.
                            double v = (ps[so + 2] * 0.2126 + ps[so + 1] * 0.7152 + ps[so] * 0.0722) / 255.0;
                            // Alpha becomes alpha × luminance × mask alpha / 255: alpha 200 under
                            // opaque grey 128 gives about 100.
                            pm[o + 3] = (byte)Math.Round(pm[o + 3] * v * ps[so + 3] / 255.0);
                        }
                        System.Runtime.InteropServices.Marshal.Copy(pm, 0, bd.Scan0, pm.Length);
                    } finally { msrc.UnlockBits(bs); mask.UnlockBits(bd); }
                }
                // The masked copy replaces the original image, which is disposed.
                sh.Image.Dispose(); sh.Image = mask;
                did = true;
            }
            return did;
        } finally { foreach (var k in inner) { if (k.Image != null) k.Image.Dispose(); if (k.Path != null) k.Path.Dispose(); } }
    }
    /// <summary>Raccolta forme vettoriali: path, colori piatti e gradienti; le immagini restano bitmap.</summary>
    public List<SvgShape> Collect() {
        // The matrix built here works in intrinsic user units, not in Render's pixel size.
        var res = new List<SvgShape>();
        double vw = Width, vh = Height, sxf = 1, syf = 1;
        using (Matrix vb = new Matrix()) {
            if (hasVb) {
                // With a 200×200 size and viewBox 100×50, sxf=2 and syf=4; meet scales by 2, slice
                // by 4.
                sxf = Width / vbW; syf = Height / vbH;
                string[] al = par.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                bool stretch = al.Length > 0 && al[0] == "none";
                double s = al.Length > 1 && al[1] == "slice" ? Math.Max(sxf, syf) : Math.Min(sxf, syf);
                // xMin aligns at 0 and xMax at 1, and anything else centres: in the example above,
                // meet moves the content down by (200-50×2)×0.5 = 50.
                double ax = al.Length > 0 && al[0].StartsWith("xMin") ? 0 : (al.Length > 0 && al[0].StartsWith("xMax") ? 1 : 0.5);
                double ay = al.Length > 0 && al[0].Contains("YMin") ? 0 : (al.Length > 0 && al[0].Contains("YMax") ? 1 : 0.5);
                // Matrix calls prepend, so a point is first moved by -vbX and -vbY, then scaled,
                // then offset for alignment.
                if (stretch) { vb.Scale((float)sxf, (float)syf); vb.Translate((float)(-vbX), (float)(-vbY)); }
                else { vb.Translate((float)((Width - vbW * s) * ax), (float)((Height - vbH * s) * ay)); vb.Scale((float)s, (float)s); vb.Translate((float)(-vbX), (float)(-vbY)); }
                vw = vbW; vh = vbH;
            }
            // pw and ph hold the intrinsic size here; text percentages in CollectNode are taken
            // against them.
            pw = (int)Width; ph = (int)Height;
            SvgStyle rootSt = StyleOf(root, new SvgStyle());   // come Render(): gli stili presentazione di <svg> valgono per tutti i figli
            foreach (XmlNode n in root.ChildNodes) { var e = n as XmlElement; if (e != null) CollectNode(e, rootSt, vb, vw, vh, 1, res, 0); }
        }
        // Publishes the warnings, each message once.
        Vec.LastWarning = string.Join("; ", warn.Distinct().ToArray());
        return res;
    }

    private void CollectNode(XmlElement e, SvgStyle parent, Matrix ctm, double vw, double vh, double opMul, List<SvgShape> res, int depth) {
        // Recursion stops past 60 levels, as in DrawNode.
        if (depth > 60) return;
        switch (e.LocalName) {
            case "defs": case "clipPath": case "mask": case "linearGradient":
            case "radialGradient": case "style": case "title": case "desc": case "metadata":
            case "pattern": case "symbol": case "marker": case "filter": case "script":
            case "foreignObject": case "switch": return;
        }
        SvgStyle st = StyleOf(e, parent);
        if (st.Get("display", "inline") == "none") return;
        // Here opacity comes only from the cascaded style.
        double opacity; if (!double.TryParse(st.P.ContainsKey("opacity") ? st.Get("opacity", "1") : "1", NumberStyles.Float, IC, out opacity)) opacity = 1;
        // Removed so children do not take it again; they receive it through opMul.
        st.P.Remove("opacity");
        // Nested opacities multiply: a 0.5 element inside a 0.5 group ends up at 0.25.
        opacity *= opMul;                 // opacità del gruppo/elemento applicata per moltiplicazione
        // clip-path: non supportato nella raccolta
        if (st.P.ContainsKey("clip-path") && st.Get("clip-path", "none") != "none") warn.Add("ritagli ignorati");
        Matrix m = ctm.Clone();
        using (Matrix t = ParseTransform(e.GetAttribute("transform"))) m.Multiply(t, MatrixOrder.Prepend);

        // filter="url(#id)" con feImage: l'immagine del filtro e' la sorgente da raccogliere al posto dell'elemento.
        string filt = e.GetAttribute("filter");
        // A filter whose element holds feImage children is replaced by the images those children
        // reference, and the element itself is not collected. Any other filter is only reported.
        if (filt.Length > 0 && filt != "none") {
            var filterEl = RefOf(filt);
            var fimgs = filterEl == null ? new List<XmlElement>() : filterEl.ChildNodes.Cast<XmlNode>().OfType<XmlElement>().Where(x => x.LocalName == "feImage").ToList();
            if (fimgs.Count > 0) {
                // An feImage whose result is "destination" is collected first.
                foreach (var fi in fimgs.OrderBy(x => x.GetAttribute("result") == "destination" ? 0 : 1)) {
                    var img = RefOf(Href(fi)); if (img != null) CollectNode(img, st, m, vw, vh, opacity, res, depth + 1);
                }
                m.Dispose(); return;
            }
            warn.Add("filtri ignorati");
        }
        double gmv = double.NaN;                          // NaN: maschera non riducibile a un'opacita' uniforme
        // A mask that reduces to one opacity multiplies it in, and below 0.001 the element is
        // dropped; a mask with only empty shapes counts as 0. A non-uniform mask stays NaN and is
        // handled after collection.
        if (e.HasAttribute("mask")) { var mnd = RefOf(e.GetAttribute("mask")); if (mnd != null) { gmv = MaskValue(mnd, false, false, 0); if (gmv < 0) gmv = 0; if (!double.IsNaN(gmv)) { if (gmv < 0.001) { m.Dispose(); return; } opacity *= gmv; } } }
        try {
            // Shapes added from this index on belong to this element, which is what a raster mask
            // works on.
            int first = res.Count;
            switch (e.LocalName) {
                case "g": case "a":
                    foreach (XmlNode n in e.ChildNodes) { var ce = n as XmlElement; if (ce != null) CollectNode(ce, st, m, vw, vh, opacity, res, depth + 1); }
                    break;
                case "svg": {
                        var m2 = m.Clone();
                        double sxv = Len(e.GetAttribute("x"), 0, vw), syv = Len(e.GetAttribute("y"), 0, vh);
                        m2.Translate((float)sxv, (float)syv);
                        foreach (XmlNode n in e.ChildNodes) { var ce = n as XmlElement; if (ce != null) CollectNode(ce, st, m2, vw, vh, opacity, res, depth + 1); }
                        m2.Dispose(); break;
                    }
                case "use": {
                        var tgt = RefOf(Href(e));
                        if (tgt != null && useDepth <= 12) {
                            useDepth++;
                            var m2 = m.Clone();
                            double ux = Len(e.GetAttribute("x"), 0, vw), uy = Len(e.GetAttribute("y"), 0, vh);
                            m2.Translate((float)ux, (float)uy);
                            if (tgt.LocalName == "symbol") {
                                foreach (XmlNode n in tgt.ChildNodes) { var ce = n as XmlElement; if (ce != null) CollectNode(ce, st, m2, vw, vh, opacity, res, depth + 1); }
                            } else CollectNode(tgt, st, m2, vw, vh, opacity, res, depth + 1);
                            m2.Dispose(); useDepth--;
                        }
                        break;
                    }
                case "image": {
                        // Loads the image as DrawImage does; any failure adds no shape.
                        string href = Href(e); if (href.Length == 0) break;
                        Bitmap bi = null;
                        try {
                            if (href.StartsWith("data:")) {
                                int i = href.IndexOf("base64,"); if (i < 0) break;
                                byte[] b = Convert.FromBase64String(href.Substring(i + 7));
                                using (var ms = new MemoryStream(b)) using (var im = Image.FromStream(ms)) bi = new Bitmap(im);
                            } else {
                                string p = LocalImagePath(href);
                                if (p == null || !File.Exists(p)) break;
                                using (var im = Image.FromFile(p)) bi = new Bitmap(im);
                            }
                        } catch { break; }
                        double x = Len(e.GetAttribute("x"), 0, vw), y = Len(e.GetAttribute("y"), 0, vh);
                        double w = Len(e.GetAttribute("width"), bi.Width, vw), h = Len(e.GetAttribute("height"), bi.Height, vh);
                        // ImgRect is the axis-aligned box of the two transformed corners, and the
                        // image fills that whole box.
                        var pp = new[] { new PointF((float)x, (float)y), new PointF((float)(x + w), (float)(y + h)) };
                        m.TransformPoints(pp);
                        res.Add(new SvgShape { Image = bi, ImgRect = new RectangleF(Math.Min(pp[0].X, pp[1].X), Math.Min(pp[0].Y, pp[1].Y), Math.Abs(pp[1].X - pp[0].X), Math.Abs(pp[1].Y - pp[0].Y)), Opacity = opacity });
                        break;
                    }
                case "text": {
                        string txt = Regex.Replace((e.InnerText ?? "").Trim(), @"\s+", " ");
                        if (txt.Length == 0) break;
                        // Percentages here are taken against pw and ph, the intrinsic size.
                        var pt = new[] { new PointF((float)Len(e.GetAttribute("x"), 0, pw), (float)Len(e.GetAttribute("y"), 0, ph)) };
                        m.TransformPoints(pt);
                        // sqrt of |determinant| is the average scale of the matrix: scale(2,8)
                        // gives 4, and the font size is multiplied by it.
                        float[] mel = m.Elements; double ss = Math.Sqrt(Math.Abs(mel[0] * mel[3] - mel[1] * mel[2]));
                        // Text paint uses an empty bounding box, and the element opacity goes into
                        // the fill alpha, so the shape's own Opacity stays 1.
                        var fill = PaintInfo(st.Get("fill", "black"), st, RectangleF.Empty, m, opacity);
                        string anch = st.Get("text-anchor", "start");
                        res.Add(new SvgShape {
                            Text = txt, TextX = pt[0].X, TextY = pt[0].Y,
                            FontSize = Len(st.Get("font-size", "16"), 16, 16) * ss,
                            Font = st.Get("font-family", "Arial").Split(',')[0].Trim().Trim('\'', '"'),
                            Bold = st.Get("font-weight", "normal") == "bold" || st.Get("font-weight", "normal") == "700",
                            Italic = st.Get("font-style", "normal") == "italic",
                            Anchor = anch == "middle" ? 1 : anch == "end" ? 2 : 0,
                            Fill = fill, Opacity = 1 });
                        warn.Add("testo con i font del tuo PC");
                        break;
                    }
                default: {
                        using (var p = ShapePath(e, st, vw, vh)) {
                            if (p != null && p.PointCount > 0) {
                                // The bounds are taken before the transform, in the user space
                                // that objectBoundingBox gradients need.
                                var b = p.GetBounds();
                                // Opacity goes into the fill and stroke alphas, so the shape's
                                // Opacity stays 1.
                                var sh = new SvgShape { Path = (GraphicsPath)p.Clone(), Opacity = 1, EvenOdd = st.Get("fill-rule", "nonzero") == "evenodd" };
                                sh.Path.Transform(m);
                                double fo; if (!double.TryParse(st.Get("fill-opacity", "1"), NumberStyles.Float, IC, out fo)) fo = 1;
                                double so; if (!double.TryParse(st.Get("stroke-opacity", "1"), NumberStyles.Float, IC, out so)) so = 1;
                                // A line never gets a fill.
                                sh.Fill = e.LocalName == "line" ? new SvgPaint() : PaintInfo(st.Get("fill", "black"), st, b, m, opacity * fo);
                                sh.Stroke = PaintInfo(st.Get("stroke", "none"), st, b, m, opacity * so);
                                float[] me = m.Elements;
                                double sc = Math.Sqrt(Math.Abs(me[0] * me[3] - me[1] * me[2]));
                                // The stroke width is scaled to device units: width 2 under
                                // scale(3) gives 6. Percentages use the normalised viewport
                                // diagonal.
                                sh.StrokeWidth = Len(st.Get("stroke-width", "1"), 1, Math.Sqrt((vw * vw + vh * vh) / 2.0)) * sc;
                                string cap = st.Get("stroke-linecap", "butt");
                                sh.Cap = cap == "round" ? 1 : cap == "square" ? 2 : 0;
                                string join = st.Get("stroke-linejoin", "miter");
                                sh.Join = join == "round" ? 1 : join == "bevel" ? 2 : 0;
                                string da = st.Get("stroke-dasharray", "none");
                                if (da != "none") {
                                    var dash = Nums(da);
                                    if (dash.Count > 0 && dash.Exists(v => v > 0)) {
                                        if (dash.Count % 2 == 1) dash.AddRange(dash.ToList());
                                        // Dash lengths are absolute and scaled like the stroke
                                        // width, whereas FillStroke divides them by the width.
                                        sh.Dash = dash.Select(v => (float)(v * sc)).ToArray();
                                    }
                                }
                                // A shape with neither fill nor stroke is discarded and its path
                                // disposed.
                                if (sh.Fill.Kind != 0 || sh.Stroke.Kind != 0) res.Add(sh); else sh.Path.Dispose();
                            }
                        }
                        break;
                    }
            }
            // A mask that did not reduce to one opacity is applied as a raster mask to this
            // element's images.
            if (e.HasAttribute("mask") && double.IsNaN(gmv)) {
                if (!ApplyCollectedMask(e, m, vw, vh, res, first, depth)) {
                    // When the raster mask cannot be applied, this element's vector shapes are
                    // removed and its images are kept.
                    for (int i = res.Count - 1; i >= first; i--) if (res[i].Image == null) res.RemoveAt(i);   // maschera non applicabile: restano solo le immagini
                    warn.Add("ombre e maschere morbide omesse");
                }
            }
        } finally { m.Dispose(); }
    }
    /// <summary>
    /// The shapes whose fill MaskLeaf can turn into a single opacity.
    /// </summary>
    private static bool IsMaskShape(XmlElement c) { string cl = c.LocalName; return cl == "rect" || cl == "path" || cl == "circle" || cl == "ellipse" || cl == "polygon"; }
    /// <summary>
    /// Opacity of one mask shape: fill-opacity × colour alpha × luminance, or without luminance
    /// when luma is set, and inverted when inv is set; -1 when the shape is transparent or has no
    /// paint.
    /// </summary>
    private double MaskLeaf(XmlElement c, bool luma, bool inv) {
        var s2 = StyleOf(c, new SvgStyle());
        double fo; if (!double.TryParse(s2.Get("fill-opacity", "1"), NumberStyles.Float, IC, out fo)) fo = 1;   // fill-opacity moltiplica l'alpha del colore
        if (fo <= 0.001) return -1;                                              // opacita' zero: niente
        Color mc; double ma;
        if (!ParseColor(s2.Get("fill", "black"), s2, out mc, out ma)) return -1;
        double v = fo * ma;
        // An opaque #808080 fill gives 128/255 ≈ 0.502.
        if (!luma) v *= (0.2126 * mc.R + 0.7152 * mc.G + 0.0722 * mc.B) / 255.0;
        return inv ? 1 - v : v;
    }

    /// Resa raster: lato maggiore pari a maxSide (se > 0), altrimenti dimensione naturale fino a 4096.
    public Bitmap Render(int maxSide) {
        // A positive maxSide sets the longer side. Otherwise the natural size is kept, never
        // enlarged and capped at 4096: 8000×2000 becomes 4096×1024.
        double scale = maxSide > 0 ? maxSide / Math.Max(Width, Height) : Math.Min(1, 4096 / Math.Max(Width, Height));
        pw = (int)Math.Max(1, Math.Round(Width * scale));
        ph = (int)Math.Max(1, Math.Round(Height * scale));
        // Above 80 million pixels both sides shrink by the same factor: 10000×10000 is scaled by
        // about 0.894 to 8944×8944.
        if ((long)pw * ph > 80000000L) {
            double k = Math.Sqrt(8e7 / ((double)pw * ph));
            pw = (int)(pw * k); ph = (int)(ph * k);
        }
        // The working canvas is premultiplied, the format the opacity layers also use.
        bmp = new Bitmap(pw, ph, PixelFormat.Format32bppPArgb);
        g = Graphics.FromImage(bmp); Setup(g);
        var vb = new Matrix();
        // Later calls prepend, so this pixel scale is applied to points last, after the viewBox
        // mapping.
        vb.Scale((float)(pw / Width), (float)(ph / Height));
        double vw = Width, vh = Height;
        if (hasVb) {
            double sxf = Width / vbW, syf = Height / vbH;
            string[] al = par.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            bool stretch = al.Length > 0 && al[0] == "none";
            if (stretch) { vb.Scale((float)sxf, (float)syf); vb.Translate((float)(-vbX), (float)(-vbY)); }
            else {
                double s = al.Length > 1 && al[1] == "slice" ? Math.Max(sxf, syf) : Math.Min(sxf, syf);
                double ax = al.Length > 0 && al[0].StartsWith("xMin") ? 0 : (al.Length > 0 && al[0].StartsWith("xMax") ? 1 : 0.5);
                double ay = al.Length > 0 && al[0].Contains("YMin") ? 0 : (al.Length > 0 && al[0].Contains("YMax") ? 1 : 0.5);
                // Same alignment as in Collect: move by -vbX and -vbY, scale by s, then offset for
                // alignment.
                vb.Translate((float)((Width - vbW * s) * ax), (float)((Height - vbH * s) * ay)); vb.Scale((float)s, (float)s); vb.Translate((float)(-vbX), (float)(-vbY));
            }
            vw = vbW; vh = vbH;
        }
        // The root's own presentation attributes and CSS become the style that every child
        // inherits.
        SvgStyle rootSt = StyleOf(root, new SvgStyle());
        foreach (XmlNode n in root.ChildNodes) { var e = n as XmlElement; if (e != null) DrawNode(e, rootSt, vb, vw, vh, 0); }
        g.Dispose(); vb.Dispose();
        // Warnings are published before the output copy, each message once.
        Vec.LastWarning = string.Join("; ", warn.Distinct().ToArray());
        // uscita non premoltiplicata
        var result = new Bitmap(pw, ph, PixelFormat.Format32bppArgb);
        // SourceCopy writes the pixels over the empty bitmap rather than blending them, converting
        // the premultiplied canvas to straight alpha.
        using (var rg = Graphics.FromImage(result)) {
            rg.CompositingMode = CompositingMode.SourceCopy;
            rg.DrawImage(bmp, 0, 0, pw, ph);
        }
        // Only the converted copy is returned; the premultiplied canvas is freed here.
        bmp.Dispose();
        return result;
    }
}
