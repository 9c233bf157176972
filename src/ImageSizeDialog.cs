/*
 * Modal dialogs collect parameters for image edits: new pixel size, canvas size with a 3×3 anchor,
 * slider-driven adjustment values with a live preview callback, text with font settings, and a
 * single line of input. Each dialog builds its controls in its constructor. Results go into public
 * fields inside a FormClosing handler, so they are filled however the dialog is closed. The size
 * and adjustment dialogs keep linked controls in step through event handlers, guarded by a flag
 * that stops the handlers from firing each other.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.IO.Compression;
using System.Linq;

class ImageSizeDialog : DlgBase {
    /// <summary>
    /// busy stops the three ValueChanged handlers from re-entering each other when one sets
    /// another's Value; ar is the original width/height ratio used to keep the proportions.
    /// </summary>
    NumericUpDown nw, nh, np; CheckBox lockAr, smooth; bool busy; double ar;
    public int NewW, NewH; public bool Smooth;
    public ImageSizeDialog(int w, int h) : base("Dimensione immagine", 360, 240) {
        ar = (double)w / h;
        Controls.Add(UI.Lbl("Larghezza (px)", 16, 20, 100, Th.Dim));
        nw = UI.Num(130, 17, 100, 1, 30000, w, 0); Controls.Add(nw);
        Controls.Add(UI.Lbl("Altezza (px)", 16, 54, 100, Th.Dim));
        nh = UI.Num(130, 51, 100, 1, 30000, h, 0); Controls.Add(nh);
        Controls.Add(UI.Lbl("Percentuale", 16, 88, 100, Th.Dim));
        np = UI.Num(130, 85, 100, 1, 1000, 100, 0); Controls.Add(np);
        lockAr = new CheckBox { Text = "Mantieni le proporzioni", Left = 16, Top = 120, Width = 220, Checked = true, ForeColor = Th.Text }; Controls.Add(lockAr);
        smooth = new CheckBox { Text = "Interpolazione morbida (consigliata)", Left = 16, Top = 144, Width = 280, Checked = true, ForeColor = Th.Text }; Controls.Add(smooth);
        // Width drives height only while the proportion box is checked. The percentage is always
        // recomputed. With 800×600 and width set to 400: height becomes round(400/1.333) = 300 and
        // the percentage round(400·100/800) = 50.
        nw.ValueChanged += (s, e) => { if (busy) return; busy = true;
            if (lockAr.Checked) nh.Value = Math.Max(1, Math.Min(nh.Maximum, (decimal)Math.Round((double)nw.Value / ar)));
            np.Value = Math.Max(1, Math.Min(1000, Math.Round(nw.Value * 100 / w)));
            busy = false; };
        nh.ValueChanged += (s, e) => { if (busy) return; busy = true;
            if (lockAr.Checked) nw.Value = Math.Max(1, Math.Min(nw.Maximum, (decimal)Math.Round((double)nh.Value * ar)));
            np.Value = Math.Max(1, Math.Min(1000, Math.Round(nh.Value * 100 / h)));
            busy = false; };
        // The percentage always scales both sides from the original size, whatever the proportion
        // box says. 50% of 800×600 gives 400×300, and each side is clamped to 1..the control
        // maximum.
        np.ValueChanged += (s, e) => { if (busy) return; busy = true;
            nw.Value = Math.Max(1, Math.Min(nw.Maximum, Math.Round(w * np.Value / 100m)));
            nh.Value = Math.Max(1, Math.Min(nh.Maximum, Math.Round(h * np.Value / 100m)));
            busy = false; };
        AddOkCancel("OK"); FormClosing += (s, e) => { NewW = (int)nw.Value; NewH = (int)nh.Value; Smooth = smooth.Checked; };
    }
}

class CanvasSizeDialog : DlgBase {
    /// <summary>
    /// The nine buttons form a 3×3 grid. Index i sits at column i%3 and row i/3, and they share one
    /// container, so only one stays checked.
    /// </summary>
    NumericUpDown nw, nh; RadioButton[] anch = new RadioButton[9];
    public int NewW, NewH, AnchorX = 1, AnchorY = 1;
    public CanvasSizeDialog(int w, int h) : base("Dimensione tela", 360, 270) {
        Controls.Add(UI.Lbl("Larghezza (px)", 16, 20, 100, Th.Dim));
        nw = UI.Num(130, 17, 100, 1, 30000, w, 0); Controls.Add(nw);
        Controls.Add(UI.Lbl("Altezza (px)", 16, 54, 100, Th.Dim));
        nh = UI.Num(130, 51, 100, 1, 30000, h, 0); Controls.Add(nh);
        Controls.Add(UI.Lbl("Ancoraggio", 16, 98, 100, Th.Dim));
        // Index 4, the centre, starts checked. This matches the AnchorX/AnchorY defaults of 1.
        for (int i = 0; i < 9; i++) { var rb = new RadioButton { Left = 130 + (i % 3) * 30, Top = 96 + (i / 3) * 26, Width = 26, Height = 22,
            Appearance = Appearance.Button, FlatStyle = FlatStyle.Flat, BackColor = Th.Bg3, Checked = i == 4, TextAlign = ContentAlignment.MiddleCenter };
            anch[i] = rb; Controls.Add(rb); }
        Controls.Add(UI.Lbl("L'immagine resta nel punto scelto; le aree nuove sono trasparenti.", 16, 176, 330, Th.Dim, Th.F8));
        AddOkCancel("OK"); FormClosing += (s, e) => {
            NewW = (int)nw.Value; NewH = (int)nh.Value;
            // The checked index is split back into a column and a row. Index 6 gives AnchorX 0 and
            // AnchorY 2, the bottom-left cell.
            for (int i = 0; i < 9; i++) if (anch[i].Checked) { AnchorX = i % 3; AnchorY = i / 3; }
        };
    }
}

/// <summary>
/// Gamma 1 means a linear slider. Curve sets a different exponent and returns the same instance, so
/// it can be chained after the constructor.
/// </summary>
class AdjParam { public string Name; public double Min, Max, Val; public int Dec; public double Gamma = 1;
    public AdjParam(string n, double mn, double mx, double v, int dec) { Name = n; Min = mn; Max = mx; Val = v; Dec = dec; }
    public AdjParam Curve(double g) { Gamma = g; return this; }
}

class AdjustDialog : DlgBase {
    const int CurveSteps = 10000;
    public double[] Values;
    Slim[] sl; NumericUpDown[] nu; AdjParam[] ps; Action<double[]> preview; CheckBox chk;
    bool syncing;
    /// <summary>
    /// Converts a value to a slider position. Linear parameters use value × 10^Dec (Dec 1: 2.5 →
    /// 25). Curved ones map the clamped fraction t onto 0..CurveSteps as t^(1/Gamma). With Gamma 2 on
    /// 0..100, the value 25 gives t 0.25 and position 5000.
    /// </summary>
    int Pos(int i, double v) { var p = ps[i];
        if (p.Gamma == 1) return (int)Math.Round(v * Math.Pow(10, p.Dec));
        double t = (v - p.Min) / (p.Max - p.Min);
        return (int)Math.Round(CurveSteps * Math.Pow(Math.Max(0, Math.Min(1, t)), 1 / p.Gamma));
    }
    /// <summary>
    /// Inverse of Pos. Linear positions divide by 10^Dec. Curved ones raise pos/CurveSteps to
    /// Gamma, so with Gamma 2 on 0..100, position 5000 gives 0.25 and then 25. The result is
    /// clamped to Min..Max and rounded to Dec places.
    /// </summary>
    double Val(int i, int pos) { var p = ps[i];
        double v = p.Gamma == 1 ? pos / Math.Pow(10, p.Dec) : p.Min + (p.Max - p.Min) * Math.Pow(pos / (double)CurveSteps, p.Gamma);
        return Math.Round(Math.Max(p.Min, Math.Min(p.Max, v)), p.Dec);
    }
    /// <summary>
    /// The window grows by 52 px for each parameter, and each row takes a label, a number box and a
    /// slider below them.
    /// </summary>
    public AdjustDialog(string title, AdjParam[] p, Action<double[]> onPreview) : base(title, 380, 130 + p.Length * 52) {
        ps = p; preview = onPreview; sl = new Slim[p.Length]; nu = new NumericUpDown[p.Length]; Values = new double[p.Length];
        for (int i = 0; i < p.Length; i++) {
            double m = Math.Pow(10, p[i].Dec);
            bool curve = p[i].Gamma != 1;
            Controls.Add(UI.Lbl(p[i].Name, 16, 14 + i * 52, 240, Th.Dim));
            nu[i] = UI.Num(268, 10 + i * 52, 86, (decimal)p[i].Min, (decimal)p[i].Max, (decimal)p[i].Val, p[i].Dec);
            // The number box steps by one unit of the last shown decimal, so Dec 2 gives 0.01.
            nu[i].Increment = (decimal)(1 / m);
            Controls.Add(nu[i]);
            // Curved sliders span 0..CurveSteps. Linear ones span Min..Max scaled to integers by 10^Dec.
            sl[i] = new Slim { Min = curve ? 0 : (int)Math.Round(p[i].Min * m), Max = curve ? CurveSteps : (int)Math.Round(p[i].Max * m), Default = Pos(i, p[i].Val),
                Left = 8, Top = 34 + i * 52, Width = 345, BackColor = Th.Bg1 };
            sl[i].SetSilently(Pos(i, p[i].Val));
            Controls.Add(sl[i]);
            // k copies i so that each handler pair refers to its own row instead of the loop
            // variable.
            int k = i;
            // The slider and the number box mirror each other. syncing keeps the mirrored update
            // from bouncing back, and the preview runs once per user change.
            sl[i].ValueChanged += (s, e) => { if (syncing) return; syncing = true; nu[k].Value = (decimal)Val(k, sl[k].Value); syncing = false; ApplyPreview(); };
            nu[i].ValueChanged += (s, e) => { if (syncing) return; syncing = true; sl[k].SetSilently(Pos(k, (double)nu[k].Value)); syncing = false; ApplyPreview(); };
        }
        chk = new CheckBox { Text = "Anteprima", Left = 16, Top = ClientSize.Height - 42, Width = 100, Checked = true, ForeColor = Th.Text }; Controls.Add(chk);
        chk.CheckedChanged += (s, e) => ApplyPreview();
        // Shown triggers a first preview so that the initial values are applied before any control
        // is touched.
        AddOkCancel("OK"); Shown += (s, e) => ApplyPreview();
    }
    /// <summary>
    /// All number box values are copied into the shared Values array, which is the same instance on
    /// every call. The callback gets null while the preview box is unchecked.
    /// </summary>
    public void ApplyPreview() {
        for (int i = 0; i < ps.Length; i++) Values[i] = (double)nu[i].Value;
        if (preview != null) preview(chk.Checked ? Values : null);
    }
}

class TextDialog : DlgBase {
    TextBox tb; ComboBox fonts; NumericUpDown size; CheckBox bold, italic;
    public string TextValue; public string FontName; public float FontSize; public FontStyle Style;
    public TextDialog(string fontName, float sz) : base("Testo", 420, 290) {
        tb = new TextBox { Left = 16, Top = 16, Width = 380, Height = 90, Multiline = true,
            BackColor = Th.Bg3, ForeColor = Th.Text, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 12), AcceptsReturn = true };
        Controls.Add(tb);
        Controls.Add(UI.Lbl("Carattere", 16, 122, 70, Th.Dim));
        fonts = new ComboBox { Left = 90, Top = 119, Width = 220, DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat, BackColor = Th.Bg3, ForeColor = Th.Text, MaxDropDownItems = 16 };
        // Every installed font family is listed. If the requested name is not among them, the
        // first entry is selected.
        foreach (FontFamily ff in FontFamily.Families) fonts.Items.Add(ff.Name);
        int fi = fonts.Items.IndexOf(fontName);
        fonts.SelectedIndex = fi >= 0 ? fi : 0;
        Controls.Add(fonts);
        Controls.Add(UI.Lbl("Corpo (px)", 16, 156, 70, Th.Dim));
        size = UI.Num(90, 153, 80, 4, 2000, (decimal)sz, 0); Controls.Add(size);
        bold = new CheckBox { Text = "Grassetto", Left = 190, Top = 154, Width = 90, ForeColor = Th.Text };
        italic = new CheckBox { Text = "Corsivo", Left = 290, Top = 154, Width = 90, ForeColor = Th.Text };
        Controls.Add(bold); Controls.Add(italic);
        Controls.Add(UI.Lbl("Il testo usa il colore primo piano e diventa un nuovo livello.", 16, 188, 380, Th.Dim, Th.F8));
        AddOkCancel("OK");
        Shown += (s, e) => tb.Focus();
        // Falls back to "Segoe UI" when the selected item is not a string. The style ORs Bold and
        // Italic, and leaves 0 (Regular) when neither is checked.
        FormClosing += (s, e) => { TextValue = tb.Text; FontName = fonts.SelectedItem as string ?? "Segoe UI"; FontSize = (float)size.Value;
            Style = (bold.Checked ? FontStyle.Bold : 0) | (italic.Checked ? FontStyle.Italic : 0); };
    }
}

class InputBox : DlgBase {
    TextBox tb; public string Value;
    public InputBox(string title, string label, string val) : base(title, 360, 150) {
        Controls.Add(UI.Lbl(label, 16, 16, 320, Th.Dim));
        tb = new TextBox { Left = 16, Top = 40, Width = 322, Text = val, BackColor = Th.Bg3, ForeColor = Th.Text, BorderStyle = BorderStyle.FixedSingle };
        Controls.Add(tb);
        AddOkCancel("OK");
        // All of the starting text is selected, so typing replaces it instead of appending to it.
        Shown += (s, e) => { tb.Focus(); tb.SelectAll(); };
        FormClosing += (s, e) => Value = tb.Text;
    }
}
