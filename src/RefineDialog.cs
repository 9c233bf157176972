using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Seleziona e maschera: rifinisce la selezione con Img.RefineMask e sceglie dove mandare il risultato.
/// </summary>
class RefineDialog : DlgBase {
    readonly byte[] orig; readonly int w, h;
    NumericUpDown[] nums = new NumericUpDown[4]; ComboBox outp; CheckBox deco;
    /// <summary>0 maschera di livello, 1 selezione, 2 nuovo livello con maschera, 3 nuovo livello ritagliato.</summary>
    public int Output => outp.SelectedIndex;
    public bool Decontaminate => deco.Checked;
    public RefineDialog(byte[] orig, int w, int h, Rectangle selBounds, Action<byte[]> preview) : base("Seleziona e maschera", 380, 390) {
        this.orig = orig; this.w = w; this.h = h;
        // Order matches the RefineMask arguments: shift, smooth, feather, contrast.
        string[] names = { "Sposta bordo (px)", "Arrotonda", "Sfuma (px)", "Contrasto" };
        int[] min = { -50, 0, 0, 0 }, max = { 50, 20, 50, 100 };
        for (int i = 0; i < 4; i++) {
            Controls.Add(UI.Lbl(names[i], 16, 14 + i * 52, 240, Th.Dim));
            NumericUpDown n = nums[i] = UI.Num(268, 10 + i * 52, 86, min[i], max[i], 0); Controls.Add(n);
            Slim s = new Slim { Min = min[i], Max = max[i], Default = 0, Left = 8, Top = 34 + i * 52, Width = 345, BackColor = Th.Bg1 };
            Controls.Add(s);
            // The slider only moves the box; the box syncs the slider back and previews once.
            s.ValueChanged += delegate { n.Value = s.Value; };
            n.ValueChanged += delegate { s.SetSilently((int)n.Value); preview(Final()); };
        }
        Controls.Add(UI.Lbl("Uscita", 16, 226, 80, Th.Dim));
        outp = new ComboBox { Left = 100, Top = 223, Width = 254, DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat, BackColor = Th.Bg3, ForeColor = Th.Text };
        outp.Items.AddRange(new object[] { "Maschera di livello", "Selezione", "Nuovo livello con maschera", "Nuovo livello ritagliato" });
        Controls.Add(outp);
        deco = new CheckBox { Text = "Decontamina i colori", Left = 16, Top = 258, Width = 240, ForeColor = Th.Text }; Controls.Add(deco);
        tips.SetToolTip(deco, "Toglie l'alone dello sfondo dai bordi (solo per i nuovi livelli)");
        // Decontamination only applies to the outputs that create a new layer.
        outp.SelectedIndexChanged += delegate { deco.Enabled = Output >= 2; };
        outp.SelectedIndex = 0;
        AddOkCancel("OK");
        // The preview writes into the live selection, so every close puts the original back;
        // the caller then applies Final() to the output it chose.
        FormClosing += delegate { preview(orig); };
    }
    public byte[] Final() {
        return Img.RefineMask(orig, w, h, (double)nums[0].Value, (double)nums[1].Value, (double)nums[2].Value, (double)nums[3].Value);
    }
}
