using System;
using System.IO;
using System.Drawing;

/// <summary>
/// Facciata comune per i formati vettoriali (SVG, PDF e il suo guscio .ai): estensioni importabili,
/// dimensione naturale, numero di pagine e rasterizzazione.
/// </summary>
static class Vec
{
    public const string FilterExts = "*.svg;*.svgz;*.ai;*.pdf";

    /// <summary>
    /// Null or empty gives false. The match ignores case and uses the same list as FilterExts.
    /// </summary>
    public static bool IsVector(string f)
    {
        if (string.IsNullOrEmpty(f)) return false;
        string x = Path.GetExtension(f).ToLowerInvariant();
        return x == ".svg" || x == ".svgz" || x == ".ai" || x == ".pdf";
    }

    /// <summary>La dimensione naturale dichiarata dal documento.</summary>
    public static Size NaturalSize(string path)
    {
        string e = Path.GetExtension(path).ToLowerInvariant();
        if (e == ".ai" || e == ".pdf")
        {
            SizeF pg = PdfVec.PageSize(path);
            // Rounded and raised to at least 1: a 0.4 wide page gives 1 pixel.
            return new Size((int)Math.Max(1, Math.Round(pg.Width)), (int)Math.Max(1, Math.Round(pg.Height)));
        }
        var r = new SvgRenderer(path);
        return new Size((int)Math.Max(1, Math.Round(r.Width)), (int)Math.Max(1, Math.Round(r.Height)));
    }

    public static Bitmap Render(string path, int maxSide)
    {
        // Reset so a warning from an earlier render is not reported for this one.
        LastWarning = "";
        string e = Path.GetExtension(path).ToLowerInvariant();
        if (e == ".ai" || e == ".pdf") return PdfVec.Render(path, maxSide, 0);
        return new SvgRenderer(path).Render(maxSide);
    }

    public static string LastWarning = "";

    public static int PageCount(string path)
    {
        string e = Path.GetExtension(path).ToLowerInvariant();
        // SVG always counts as one page.
        return (e == ".ai" || e == ".pdf") ? PdfVec.PageCount(path) : 1;
    }

    public static Bitmap RenderPage(string path, int page, int maxSide)
    {
        LastWarning = "";
        // SVG has only page 0, which Render draws.
        string e = Path.GetExtension(path).ToLowerInvariant();
        if (e != ".ai" && e != ".pdf") return Render(path, maxSide);
        return PdfVec.Render(path, maxSide, page);
    }

    /// <summary>Il lato maggiore naturale del documento, limitato tra minSide e maxSide.</summary>
    public static int SuggestSide(Size nat, int minSide, int maxSide)
    {
        int big = Math.Max(nat.Width, nat.Height);
        // With min 256 and max 2048, 50×30 gives 256 and 3000×1000 gives 2048. If minSide exceeds
        // maxSide, minSide wins.
        return Math.Max(minSide, Math.Min(maxSide, big < minSide ? minSide : big));
    }
}
