/*
 * Runs the dialog that exports the document as PNG, JPEG or WebP, showing the real encoded file
 * size as options change. Every option change calls Schedule, which restarts a 400 ms timer. When
 * the timer fires, Estimate snapshots the options and encodes on a worker task. The result is
 * posted back to the UI thread and kept only if the version counter `ver` hasn't moved on. For
 * JPEG and WebP, a lossless PNG size at the same maximum width is cached to show the saving. Save
 * encodes again and writes the file, and closing the form stores the settings in Cfg.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Generic;

/// <summary>
/// Esportazione: PNG (con palette z. retinata), JPEG, WebP; anteprima dimensione reale.
/// </summary>
class ExportDialog : DlgBase {
    private readonly Document doc;
    private readonly string baseName;
    private ComboBox fmt, pal;
    private Slim q;
    private Label qLbl, sizeLbl, infoLbl;
    private NumericUpDown maxW, colors;
    private CheckBox lossless, dither;
    private Panel pPng, pJpg, pWebp;
    private Button back;
    /// <summary>
    /// Each Estimate takes a new value and applies its result only if `ver` still holds that value,
    /// so slower, older encodes are dropped. Closing the form also increments it, which discards
    /// any encode still running.
    /// </summary>
    private int ver;
    private byte[] lastBytes;
    private ExportOpts lastOpts;
    /// <summary>
    /// A value of -1 means no reference PNG size is cached yet. `pngBaseW` records the maximum
    /// width that size was computed for.
    /// </summary>
    private long pngBase = -1;
    private int pngBaseW;
    private Color backColor = Color.White;
    private Timer debounce;
    public string SavedPath;
    private readonly string startDir;

    public ExportDialog(Document d, string name, string folder) : base("Esporta per il web", 470, 440) {
        doc = d; baseName = name; startDir = folder;
        int pad = 16;
        Controls.Add(UI.Lbl("Formato", pad, 16, 80, Th.Dim));
        fmt = new ComboBox { Left = 100, Top = 13, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat, BackColor = Th.Bg3, ForeColor = Th.Text };
        fmt.Items.AddRange(new object[] { "PNG (senza perdita)", "JPEG", "WebP" });
        // The stored index is clamped to 0..2 so an out-of-range value can't make SelectedIndex
        // throw.
        fmt.SelectedIndex = Math.Max(0, Math.Min(2, Cfg.GetInt("ExpFmt", 2)));
        Controls.Add(fmt);

        Controls.Add(UI.Lbl("Larghezza massima (px)", pad, 52, 160, Th.Dim));
        // The range is 0..30000, and 0 keeps the document's own size, as the label beside it says.
        maxW = UI.Num(180, 49, 90, 0, 30000, Cfg.GetInt("ExpMaxW", 0), 0);
        Controls.Add(maxW);
        Controls.Add(UI.Lbl("0 = dimensioni originali (" + doc.W + " x " + doc.H + ")", 280, 52, 180, Th.Dim, Th.F8));

        // ---- PNG ----
        pPng = new Panel { Left = 0, Top = 90, Width = 470, Height = 150 };
        // The three option panels share the same position, and UpdatePanels makes only the current
        // format's panel visible.
        Controls.Add(pPng);
        pPng.Controls.Add(UI.Lbl("Colori", pad, 8, 80, Th.Dim));
        pal = new ComboBox { Left = 100, Top = 5, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat, BackColor = Th.Bg3, ForeColor = Th.Text };
        pal.Items.AddRange(new object[] { "Tutti i colori (24/32 bit)", "Palette (PNG-8, file molto più piccolo)" });
        pal.SelectedIndex = Cfg.GetInt("ExpPal", 0);
        pPng.Controls.Add(pal);
        pPng.Controls.Add(UI.Lbl("Numero di colori", pad, 44, 100, Th.Dim));
        // Palette colour count, limited to 2..256, with 128 as the fallback.
        colors = UI.Num(130, 41, 70, 2, 256, Cfg.GetInt("ExpColors", 128), 0);
        pPng.Controls.Add(colors);
        dither = new CheckBox { Text = "Retinatura (dithering): sfumature più morbide", Left = pad, Top = 74, Width = 360,
            Checked = true, ForeColor = Th.Text };
        pPng.Controls.Add(dither);

        // ---- JPEG ----
        pJpg = new Panel { Left = 0, Top = 90, Width = 470, Height = 150 };
        Controls.Add(pJpg);
        back = UI.Btn("Sfondo per le trasparenze", pad, 8, 200, 28, Th.Bg3, delegate {
            using (var cd = new ColorDialog { Color = backColor }) {
                if (cd.ShowDialog(this) == DialogResult.OK) {
                    backColor = cd.Color;
                    back.BackColor = backColor;
                    // The text colour follows the chosen background's brightness, black above 0.5
                    // and white otherwise, so the caption stays readable.
                    back.ForeColor = backColor.GetBrightness() > 0.5 ? Color.Black : Color.White;
                    Schedule();
                }
            }
        }, tips, "Il JPEG non ha trasparenza: le parti trasparenti si riempiono con questo colore", Th.F8);
        back.BackColor = Color.White; back.ForeColor = Color.Black;
        pJpg.Controls.Add(back);

        // ---- WebP ----
        pWebp = new Panel { Left = 0, Top = 90, Width = 470, Height = 150 };
        Controls.Add(pWebp);
        lossless = new CheckBox { Text = "Senza perdita (lossless)", Left = pad, Top = 8, Width = 240, ForeColor = Th.Text };
        pWebp.Controls.Add(lossless);

        Controls.Add(UI.Lbl("Qualità", pad, 252, 80, Th.Dim));
        qLbl = UI.Lbl("", 380, 252, 70, Th.Text);
        qLbl.TextAlign = ContentAlignment.MiddleRight;
        Controls.Add(qLbl);
        q = new Slim { Min = 1, Max = 100, Default = 80, Left = 8, Top = 274, Width = 440, BackColor = Th.Bg1 };
        q.SetSilently(Cfg.GetInt("ExpQ", 80));
        Controls.Add(q);

        sizeLbl = UI.Lbl("", pad, 318, 430, Th.Text, Th.F9B);
        Controls.Add(sizeLbl);
        infoLbl = UI.Lbl("", pad, 342, 430, Th.Dim, Th.F8);
        Controls.Add(infoLbl);

        AddOkCancel("Salva...");
        // With DialogResult None the button doesn't close the form by itself. Save closes it only
        // after a successful write, so cancelling the file dialog or a write error leaves it open.
        ok.DialogResult = DialogResult.None;
        ok.Click += delegate { Save(); };

        debounce = new Timer { Interval = 400 };
        // The tick stops the timer first, so Estimate runs once per pause rather than every 400
        // ms.
        debounce.Tick += delegate { debounce.Stop(); Estimate(); };
        fmt.SelectedIndexChanged += delegate { UpdatePanels(); Schedule(); };
        pal.SelectedIndexChanged += delegate { UpdatePanels(); Schedule(); };
        q.ValueChanged += delegate { qLbl.Text = q.Value + "%"; Schedule(); };
        maxW.ValueChanged += delegate { Schedule(); };
        colors.ValueChanged += delegate { Schedule(); };
        dither.CheckedChanged += delegate { Schedule(); };
        lossless.CheckedChanged += delegate { UpdatePanels(); Schedule(); };
        qLbl.Text = q.Value + "%"; UpdatePanels();
        // The first estimate is scheduled on Shown because Estimate does nothing until the window
        // handle exists.
        Shown += delegate { Schedule(); };
        FormClosing += delegate { Cfg.Set("ExpFmt", fmt.SelectedIndex); Cfg.Set("ExpMaxW", (int)maxW.Value);
            Cfg.Set("ExpPal", pal.SelectedIndex); Cfg.Set("ExpColors", (int)colors.Value);
            Cfg.Set("ExpQ", q.Value); ver++; };
    }

    /// <summary>Preimposta i parametri in base al file sorgente.</summary>
    public void Preset(string sourcePath, int quality, bool isLossless) {
        string ext = Path.GetExtension(sourcePath).ToLowerInvariant();
        // Maps the source extension to a format index, for example "photo.JPG" becomes ".jpg" and
        // gives 1. Any other extension leaves the dialog unchanged.
        int f = ext == ".png" ? 0 : (ext == ".jpg" || ext == ".jpeg") ? 1 : ext == ".webp" ? 2 : -1;
        if (f < 0) return;
        fmt.SelectedIndex = f;
        // Quality applies only to JPEG and WebP and is clamped to 1..100.
        if (f != 0) { q.SetSilently(Math.Max(1, Math.Min(100, quality))); qLbl.Text = q.Value + "%"; }
        if (f == 2) lossless.Checked = isLossless;
        UpdatePanels(); Schedule();
    }

    private void UpdatePanels() {
        pPng.Visible = fmt.SelectedIndex == 0;
        pJpg.Visible = fmt.SelectedIndex == 1;
        pWebp.Visible = fmt.SelectedIndex == 2;
        // Colour count and dithering only matter in palette mode, so they are enabled only for
        // palette index 1.
        colors.Enabled = dither.Enabled = pal.SelectedIndex == 1;
        // Quality is used only by JPEG and by lossy WebP.
        bool qEnabled = fmt.SelectedIndex == 1 || (fmt.SelectedIndex == 2 && !lossless.Checked);
        q.Enabled = qEnabled; qLbl.Visible = qEnabled;
        if (fmt.SelectedIndex == 2 && !Ffm.Available) infoLbl.Text = "Attenzione: per il WebP serve ffmpeg.exe (non trovato).";
    }

    /// <summary>
    /// Reads every control on the UI thread so the worker task never touches controls. Palette is
    /// the colour count only for PNG in palette mode, otherwise 0.
    /// </summary>
    private ExportOpts Opts() {
        return new ExportOpts { Format = fmt.SelectedIndex, Quality = q.Value, Lossless = lossless.Checked,
            Palette = fmt.SelectedIndex == 0 && pal.SelectedIndex == 1 ? (int)colors.Value : 0,
            Dither = dither.Checked, MaxWidth = (int)maxW.Value, Back = backColor };
    }

    private void Schedule() {
        // Returns until the timer exists. Stop followed by Start restarts the full interval on
        // each change.
        if (debounce == null) return;
        sizeLbl.Text = "Calcolo della dimensione...";
        debounce.Stop(); debounce.Start();
    }

    private void Estimate() {
        ExportOpts o = Opts();
        int myVer = ++ver;
        sizeLbl.Text = "Calcolo della dimensione...";
        // Without a handle BeginInvoke can't post the result, so nothing is encoded. The Shown
        // handler schedules the estimate again later.
        if (!IsHandleCreated) return;
        Task.Run(delegate {
            try {
                int w, h;
                byte[] data = Exporter.Encode(doc, o, out w, out h);
                long baseSz = -1;
                // The lossless PNG reference size is encoded on the first non-PNG estimate at each
                // maximum width, and then cached in pngBase.
                if ((pngBase < 0 || pngBaseW != o.MaxWidth) && o.Format != 0) {
                    // The worker reads `pngBase` and `pngBaseW` here, but they are written only in
                    // the UI-thread callback below.
                    ExportOpts p = new ExportOpts { Format = 0, MaxWidth = o.MaxWidth };
                    int pw, ph;
                    baseSz = Exporter.Encode(doc, p, out pw, out ph).LongLength;
                }
                // Skips posting when a newer estimate has already started. The check is repeated
                // on the UI thread because `ver` can change before the callback runs.
                if (myVer != ver) return;
                BeginInvoke(new Action(delegate {
                    if (myVer != ver) return;
                    lastBytes = data; lastOpts = o;
                    if (baseSz >= 0) { pngBase = baseSz; pngBaseW = o.MaxWidth; }
                    sizeLbl.Text = "Dimensione del file: " + FmtSize(data.LongLength) + "   (" + w + " x " + h + " px)";
                    // The saving uses integer arithmetic and is floored at 0. For example, 300 KB
                    // against a 1200 KB PNG gives 100 − 30000/1200 = 75%.
                    infoLbl.Text = o.Format != 0 && pngBase > 0
                        ? "Un PNG senza perdita sarebbe " + FmtSize(pngBase) + " → risparmio " +
                          Math.Max(0, 100 - data.LongLength * 100 / pngBase) + "%"
                        : "";
                    if (o.Format == 2 && !Ffm.Available) infoLbl.Text = "Per il WebP serve ffmpeg.exe";
                }));
            } catch (Exception ex) {
                // Shows only the first line of the error message. The outer catch swallows a
                // BeginInvoke failure, for example when the form is already gone.
                try { BeginInvoke(new Action(delegate { if (myVer != ver) return; sizeLbl.Text = "Errore: " + ex.Message.Split('\n')[0]; lastBytes = null; })); }
                catch { }
            }
        });
    }

    /// <summary>
    /// Below 1024 bytes the size is shown in B, below 1 MiB in KB with up to one decimal, and above
    /// that in MB with up to two. For example, 1536 shows as "1.5 KB", with the current culture's
    /// decimal separator.
    /// </summary>
    public static string FmtSize(long b) {
        if (b < 1024) return b + " B";
        if (b < 1024 * 1024) return (b / 1024.0).ToString("0.#") + " KB";
        return (b / 1048576.0).ToString("0.##") + " MB";
    }

    private void Save() {
        ExportOpts o = Opts();
        // `Exporter.Ext` is indexed by format and includes the dot, which TrimStart removes for
        // DefaultExt.
        string ext = Exporter.Ext[o.Format];
        using (var dlg = new SaveFileDialog {
            Filter = o.Format == 0 ? "PNG|*.png" : o.Format == 1 ? "JPEG|*.jpg" : "WebP|*.webp",
            FileName = baseName + ext, DefaultExt = ext.TrimStart('.'),
            InitialDirectory = startDir ?? Cfg.GetStr("ExpDir", null) }) {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            try {
                Cursor = Cursors.WaitCursor;
                int w, h;
                // Encodes again from the options read when Save began.
                byte[] data = Exporter.Encode(doc, o, out w, out h);
                File.WriteAllBytes(dlg.FileName, data);
                SavedPath = dlg.FileName;
                Cfg.Set("ExpDir", Path.GetDirectoryName(dlg.FileName));
                // SavedPath and the OK result tell the caller where the file went.
                DialogResult = DialogResult.OK; Close();
            } catch (Exception ex) {
                // On failure the dialog stays open, and the finally block restores the cursor
                // either way.
                MessageBox.Show(this, ex.Message, "Nice Photo Editor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            } finally { Cursor = Cursors.Default; }
        }
    }
}
