/*
 * Collects width, height and background for a new document, starting from the size passed in;
 * choosing a preset overwrites both size fields, and the values are copied to the public fields
 * when the form closes.
 */
using System.Windows.Forms;

// Dialogo per il nuovo documento.

internal class NewDocDialog : DlgBase {
    NumericUpDown nw, nh;
    ComboBox preset, bg;
    public int DocW, DocH, Bg;
    /// <summary>
    /// Parallel to Sizes: the combo index selects both the name and the size, so the two arrays
    /// must keep the same order.
    /// </summary>
    static readonly string[] Names = { "Personalizzato", "Web 1920 x 1080", "Web 1280 x 720", "Quadrato 1080 x 1080 (social)",
        "Storia verticale 1080 x 1920", "Foto 3000 x 2000", "A4 300 dpi (2480 x 3508)", "Icona 512 x 512" };
    /// <summary>
    /// Null for the custom entry, so choosing it leaves the current spinner values alone.
    /// </summary>
    static readonly int[][] Sizes = { null, new[] { 1920, 1080 }, new[] { 1280, 720 }, new[] { 1080, 1080 },
        new[] { 1080, 1920 }, new[] { 3000, 2000 }, new[] { 2480, 3508 }, new[] { 512, 512 } };
    public NewDocDialog(int w, int h) : base("Nuovo documento", 380, 250) {
        Controls.Add(UI.Lbl("Modello", 16, 18, 90));
        preset = new ComboBox { Left = 110, Top = 15, Width = 240, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Th.Bg3, ForeColor = Th.Text };
        preset.Items.AddRange(Names); preset.SelectedIndex = 0; Controls.Add(preset);
        Controls.Add(UI.Lbl("Larghezza (px)", 16, 56, 90)); nw = UI.Num(110, 53, 100, 1, 20000, w); Controls.Add(nw);
        Controls.Add(UI.Lbl("Altezza (px)", 16, 90, 90)); nh = UI.Num(110, 87, 100, 1, 20000, h); Controls.Add(nh);
        Controls.Add(UI.Lbl("Sfondo", 16, 126, 90));
        bg = new ComboBox { Left = 110, Top = 123, Width = 240, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Th.Bg3, ForeColor = Th.Text };
        bg.Items.AddRange(new object[] { "Bianco", "Trasparente", "Colore primo piano", "Colore di sfondo" });
        bg.SelectedIndex = 0; Controls.Add(bg);
        preset.SelectedIndexChanged += delegate { int[] s = Sizes[preset.SelectedIndex]; if (s != null) { nw.Value = s[0]; nh.Value = s[1]; } };
        AddOkCancel("Crea");
        this.FormClosing += delegate {
            // Runs on every close, confirmed or cancelled; Bg is the index of the background entry
            // in the order listed above.
            DocW = (int)nw.Value; DocH = (int)nh.Value; Bg = bg.SelectedIndex;
        };
    }
}
