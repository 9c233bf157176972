/*
 * Holds a borderless splash window that draws an embedded logo, a base class giving dialogs a
 * fixed frame with OK and Cancel buttons, and the export routine. Exporter.Encode composes the
 * document and optionally scales it down. It then returns PNG bytes from PngEnc directly, or
 * writes a temporary PNG and converts it to JPG or WebP with ffmpeg; JPG falls back to GDI+ when
 * ffmpeg is unavailable.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

internal class SplashForm : Form {
    /// <summary>
    /// Set by the constructor so Dismiss can close the splash without the caller holding a
    /// reference.
    /// </summary>
    public static SplashForm Current;
    static Bitmap LoadSplash() {
        try {
            using (System.IO.Stream st = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("logo_splash.png")) {
                if (st == null) return null;
                // Copied into a new Bitmap so the image no longer depends on the stream disposed
                // right after; any failure yields null, and the splash is then drawn without a
                // logo.
                using (Image img = Image.FromStream(st)) return new Bitmap(img);
            }
        } catch { return null; }
    }
    public static void Dismiss() {
        // Close errors are swallowed and Current is cleared either way, so repeated calls do
        // nothing.
        if (Current != null) { try { Current.Close(); } catch { } Current = null; }
    }
    readonly Bitmap img = LoadSplash();
    public SplashForm() {
        Current = this;
        this.FormBorderStyle = FormBorderStyle.None;
        this.StartPosition = FormStartPosition.Manual;
        this.ShowInTaskbar = false;
        this.TopMost = true;
        this.BackColor = Th.Bg0;
        this.ClientSize = new Size(300, 210);
        this.DoubleBuffered = true;
        Rectangle wa = Screen.PrimaryScreen.Bounds;
        this.Location = new Point(wa.Left + (wa.Width - this.Width) / 2, wa.Top + (wa.Height - this.Height) / 2);
        if (Res.AppIcon != null) this.Icon = Res.AppIcon;
    }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.Clear(Th.Bg0);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        if (img != null) {
            // Scales the logo to the client width while keeping its aspect: a 600x420 image
            // becomes 300x210, drawn 4 pixels above centre.
            int h = (int)Math.Round(this.ClientSize.Width * img.Height / (double)img.Width);
            g.DrawImage(img, 0, (this.ClientSize.Height - h) / 2 - 4, this.ClientSize.Width, h);
        }
        using (Pen p = new Pen(Th.Line)) g.DrawRectangle(p, 0, 0, this.ClientSize.Width - 1, this.ClientSize.Height - 1);
        TextRenderer.DrawText(g, "Caricamento...", Th.F8,
            new Rectangle(0, this.ClientSize.Height - 20, this.ClientSize.Width, 16),
            Th.Dim, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}

// ---------------- dialog base ----------------

internal abstract class DlgBase : Form {
    protected Button ok, cancel;
    protected ToolTip tips = new ToolTip();
    protected DlgBase(string title, int w, int h) {
        Text = title; Width = w; Height = h;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = Th.Bg1; ForeColor = Th.Text; Font = Th.F9;
        Icon = Res.AppIcon;
    }
    protected void AddOkCancel(string okText) {
        // Positions come from ClientSize, so call this after the size is set; anchoring keeps both
        // buttons at the bottom-right.
        ok = UI.Btn(okText, ClientSize.Width - 200, ClientSize.Height - 46, 90, 30, Th.Accent, null, tips, null, Th.F9B);
        ok.DialogResult = DialogResult.OK;
        cancel = UI.Btn("Annulla", ClientSize.Width - 104, ClientSize.Height - 46, 90, 30, Th.Bg3, null, tips, null, Th.F9);
        cancel.DialogResult = DialogResult.Cancel;
        ok.Anchor = cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        Controls.Add(ok); Controls.Add(cancel);
        this.AcceptButton = ok; this.CancelButton = cancel;
    }
}

// ---------------- Exporter ----------------

internal static class Exporter {
    public static byte[] Encode(Document doc, ExportOpts o, out int outW, out int outH) {
        doc.Compose();
        int w = doc.W, h = doc.H;
        int[] px = doc.Comp;
        // Only wider images are scaled, keeping their aspect: 4000x3000 with MaxWidth 1920 becomes
        // 1920x1440, and the height never drops below 1.
        if (o.MaxWidth > 0 && w > o.MaxWidth) {
            int nh = Math.Max(1, (int)Math.Round(h * (double)o.MaxWidth / w));
            px = Img.Resize(px, w, h, o.MaxWidth, nh, true);
            w = o.MaxWidth; h = nh;
        }
        outW = w; outH = h;
        // PNG is encoded directly with the slower compression and the palette options; the other
        // formats go through temporary files.
        if (o.Format == 0) return PngEnc.Encode(px, w, h, true, o.Palette, o.Dither);
        int[] px2 = px;
        if (o.Format == 1) {                          // jpg: compone su sfondo
            px2 = new int[px.Length];
            // JPG has no alpha, so every pixel is first composited over the opaque background
            // color.
            int bgp = (int)(0xFF000000u | (uint)(o.Back.R << 16 | o.Back.G << 8 | o.Back.B));
            for (var i = 0; i < px.Length; i++) px2[i] = Img.Over(px[i], bgp);
        }
        // JPG e WebP: ffmpeg converte un png temporaneo
        string tmp_png = Ffm.Tmp(".png"), tmp = Ffm.Tmp(Ext[o.Format]);
        try {
            // The intermediate PNG uses fast compression and no palette; only its pixels matter to
            // the converter.
            System.IO.File.WriteAllBytes(tmp_png, PngEnc.Encode(px2, w, h, false, 0, false));
            if (o.Format == 1) {
                // jpg: qscale di ffmpeg 2..31 (piu' basso = migliore);
                // senza ffmpeg usa l'encoder JPEG di GDI+
                if (Ffm.Available) {
                    // Maps quality 0-100 to qscale 31-2: 100 gives 2, 82 gives round(7.22)=7, and
                    // 0 gives 31.
                    int qv = Math.Max(2, Math.Min(31, (int)Math.Round((100 - o.Quality) * 0.29 + 2)));
                    Ffm.Run($"-y -i {Ffm.Quote(tmp_png)} -c:v mjpeg -q:v {qv} -huffman optimal -pix_fmt yuvj420p -an {Ffm.Quote(tmp)}");
                    return System.IO.File.ReadAllBytes(tmp);
                }
                using (Bitmap bmp = PxIO.ToBitmap(px2, w, h)) using (MemoryStream ms = new MemoryStream()) {
                    ImageCodecInfo jc = System.Linq.Enumerable.First(ImageCodecInfo.GetImageEncoders(),
                        e => e.MimeType == "image/jpeg");
                    EncoderParameters ep = new EncoderParameters(1);
                    ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)o.Quality);
                    bmp.Save(ms, jc, ep);
                    return ms.ToArray();
                }
            }
            // For WebP, lossless forces quality 100; otherwise Quality is passed through.
            string q = "-y -i " + Ffm.Quote(tmp_png) + " -c:v libwebp -compression_level 6 " +
                (o.Lossless ? "-lossless 1 -quality 100" : "-quality " + o.Quality) + " -an " + Ffm.Quote(tmp);
            Ffm.Run(q);
            return System.IO.File.ReadAllBytes(tmp);
        } finally {
            // Both temporary files are deleted on every path, including early returns and
            // exceptions, and delete errors are ignored.
            try { System.IO.File.Delete(tmp_png); } catch { }
            try { System.IO.File.Delete(tmp); } catch { }
        }
    }
    /// <summary>
    /// Indexed by ExportOpts.Format, so its order must match 0=PNG, 1=JPG, 2=WebP.
    /// </summary>
    public static string[] Ext = { ".png", ".jpg", ".webp" };
}

/// <summary>
/// Export settings read by Exporter.Encode; Lossless only affects WebP, and a Palette below 2 means
/// a direct-color PNG.
/// </summary>
internal class ExportOpts {
    public int Format = 0;            // 0=PNG 1=JPG 2=WebP
    public bool Lossless = false;
    public int Quality = 82;          // JPG/WebP (0-100)
    public int Palette = 0;           // 0=nessuna 2..256 = colori PNG indicizzato
    public bool Dither = true;        // solo assieme alla palette: puntinato del gradiente
    public int MaxWidth = 0;          // 0 = risoluzione originale
    public Color Back = Color.White;  // sfondo per la trasparenza (JPG)
}
