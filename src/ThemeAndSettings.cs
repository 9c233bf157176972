/*
 * Holds the shared dark palette and fonts, the user's persisted settings and the embedded app
 * icon. Th supplies colors, fonts, a per-channel Lighten and Clamp helpers for the controls. Cfg
 * keeps key=value settings in memory, loading the file on first access and writing it back in full
 * on each Set. Res loads the icon from the assembly's resources and caches it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

internal static class Th
{
    public static readonly Color Bg0 = Color.FromArgb(14, 15, 18);
    public static readonly Color Bg1 = Color.FromArgb(24, 26, 31);
    public static readonly Color Bg2 = Color.FromArgb(34, 37, 44);
    public static readonly Color Bg3 = Color.FromArgb(48, 52, 62);
    public static readonly Color Line = Color.FromArgb(54, 58, 68);
    public static readonly Color Text = Color.FromArgb(226, 229, 235);
    public static readonly Color Dim = Color.FromArgb(138, 146, 160);
    public static readonly Color Accent = Color.FromArgb(58, 134, 255);
    public static readonly Color AccentDark = Color.FromArgb(40, 98, 190);
    public static readonly Color Sel = Color.FromArgb(255, 196, 61);
    public static readonly Color Red = Color.FromArgb(240, 70, 70);
    public static readonly Font F9 = new Font("Segoe UI", 9.0f);
    public static readonly Font F9B = new Font("Segoe UI", 9.0f, FontStyle.Bold);
    public static readonly Font F8 = new Font("Segoe UI", 8.0f);
    public static readonly Font F8B = new Font("Segoe UI", 8.0f, FontStyle.Bold);
    public static readonly Font F11 = new Font("Segoe UI", 11f);
    public static readonly Font Sym = new Font("Segoe UI Symbol", 13f);
    public static readonly Font F15B = new Font("Segoe UI", 15f, FontStyle.Bold);

    public static Color Lighten(Color c, int n)
    {
        // Adds n to each channel, saturating at 255, and returns an opaque color, so any alpha of
        // c is dropped. Example: Bg3 (48, 52, 62) with n 30 gives (78, 82, 92).
        return Color.FromArgb(Math.Min(255, c.R + n), Math.Min(255, c.G + n), Math.Min(255, c.B + n));
    }
    public static double Clamp(double v, double a, double b) { return Math.Max(a, Math.Min(b, v)); }
    public static int Clamp(int v, int a, int b) { return Math.Max(a, Math.Min(b, v)); }
}

// Persisted user preferences (%APPDATA%\NicePhotoEditor\settings.ini)
internal static partial class Cfg
{
    /// <summary>
    /// Null until the first Get or Set calls Ensure.
    /// </summary>
    private static Dictionary<string, string> data;
    // Set when the settings file exists but could not be read; the file is then not written over.
    private static bool unread;
    private static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NicePhotoEditor"); } }
    private static string FilePath { get { return Path.Combine(Dir, "settings.ini"); } }

    private static void Ensure()
    {
        // Loaded once, on first use. If reading fails the dictionary stays empty, the file is
        // not read again this session and unread keeps Set from writing over it.
        if (data != null) return;
        data = new Dictionary<string, string>();
        try
        {
            if (File.Exists(FilePath))
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int i = line.IndexOf('=');
                    // Lines without '=' or starting with it are skipped; keys and values are
                    // trimmed, and a repeated key keeps its last value.
                    if (i > 0) data[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
        }
        catch { unread = true; }
    }
    /// <summary>
    /// A missing key and a value that does not parse as an int both return def.
    /// </summary>
    public static int GetInt(string key, int def) { Ensure(); string v; int r; return data.TryGetValue(key, out v) && int.TryParse(v, out r) ? r : def; }
    public static string GetStr(string key, string def) { Ensure(); string v; return data.TryGetValue(key, out v) ? v : def; }
    public static void Set(string key, string value)
    {
        // Every Set rewrites the whole file, unless it could not be read. Write errors are
        // swallowed, but the in-memory value still holds for the session.
        Ensure(); data[key] = value;
        if (unread) return;
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllLines(FilePath, data.Select(kv => kv.Key + "=" + kv.Value).ToArray());
        }
        catch { }
    }
    /// <summary>
    /// Ints are stored in their ToString form, which GetInt parses back.
    /// </summary>
    public static void Set(string key, int value) { Set(key, value.ToString()); }
}

// Embedded resources
internal static class Res
{
    private static System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
    private static Icon icon;
    public static Icon AppIcon
    {
        get
        {
            // A failed or missing resource leaves icon null, so each later access tries again and
            // callers may receive null.
            if (icon == null)
                try
                {
                    using (Stream s = asm.GetManifestResourceStream("icona.ico"))
                        if (s != null) icon = new Icon(s);
                }
                catch { }
            return icon;
        }
    }
}
