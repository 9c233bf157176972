using System;
using System.Windows.Forms;

/// <summary>
/// Livelli: cursori d'ingresso sopra l'istogramma e d'uscita sotto, per il canale scelto.
/// </summary>
class LevelsDialog : DlgBase {
    public LevelsModel Model = new LevelsModel();
    ComboBox chan; LevelsBar inBar, outBar; Label info;
    public LevelsDialog(int[][] hist, Action<Func<int, int>> preview) : base("Livelli", 420, 420) {
        Controls.Add(UI.Lbl("Canale", 16, 16, 70, Th.Dim));
        chan = new ComboBox { Left = 90, Top = 13, Width = 150, DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat, BackColor = Th.Bg3, ForeColor = Th.Text };
        // Index c is the LevelsModel channel and the hist entry: 0 RGB (luminance), 1..3 R, G, B.
        chan.Items.AddRange(new object[] { "RGB", "Rosso", "Verde", "Blu" });
        Controls.Add(chan);
        Controls.Add(UI.Lbl("Livelli d'ingresso", 16, 50, 200, Th.Dim));
        inBar = new LevelsBar { Left = 8, Top = 72, Width = 388, Height = 160 }; Controls.Add(inBar);
        Controls.Add(UI.Lbl("Livelli d'uscita", 16, 240, 200, Th.Dim));
        outBar = new LevelsBar { Output = true, Left = 8, Top = 262, Width = 388, Height = 30 }; Controls.Add(outBar);
        info = UI.Lbl("", 16, 296, 380, Th.Text, Th.F8); Controls.Add(info);
        // Switching channel loads that channel's values into the bars.
        chan.SelectedIndexChanged += delegate { int c = chan.SelectedIndex;
            inBar.Hist = hist[c]; inBar.Lo = Model.InB[c]; inBar.Hi = Model.InW[c]; inBar.Gamma = Model.Gamma[c];
            outBar.Lo = Model.OutB[c]; outBar.Hi = Model.OutW[c];
            inBar.Invalidate(); outBar.Invalidate(); Info(); };
        // A moved handle stores the bars back into the current channel and previews the whole model.
        EventHandler moved = delegate { int c = chan.SelectedIndex;
            Model.InB[c] = inBar.Lo; Model.InW[c] = inBar.Hi; Model.Gamma[c] = inBar.Gamma;
            Model.OutB[c] = outBar.Lo; Model.OutW[c] = outBar.Hi;
            Info(); preview(Model.ToFunc()); };
        inBar.Changed += moved; outBar.Changed += moved;
        chan.SelectedIndex = 0;
        AddOkCancel("OK");
    }
    void Info() {
        int c = chan.SelectedIndex;
        info.Text = $"Ingresso {Model.InB[c]}  {Model.Gamma[c]:0.00}  {Model.InW[c]}      Uscita {Model.OutB[c]}  {Model.OutW[c]}";
    }
}
