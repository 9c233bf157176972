using System;
using System.Windows.Forms;

/// <summary>
/// Stile del livello: ombra esterna (Drop) e ombra interna (Inner), una colonna ciascuna.
/// </summary>
class StyleDialog : DlgBase {
    /// <summary>Copies of what the caller passed, edited in place and read after OK.</summary>
    public ShadowFx Drop, Inner;
    readonly Action<ShadowFx, ShadowFx> preview;
    public StyleDialog(ShadowFx drop, ShadowFx inner, Action<ShadowFx, ShadowFx> preview) : base("Stile del livello", 640, 430) {
        // Cloned because the caller keeps the originals as the undo state; null means no shadow yet.
        Drop = drop != null ? drop.Clone() : new ShadowFx();
        Inner = inner != null ? inner.Clone() : new ShadowFx();
        this.preview = preview;
        Column(Drop, "Ombra esterna", 8);
        Column(Inner, "Ombra interna", 320);
        AddOkCancel("OK");
    }
    void Changed() { preview(Drop, Inner); }
    void Column(ShadowFx f, string title, int x) {
        CheckBox on = new CheckBox { Text = title, Left = x + 8, Top = 12, Width = 280, Checked = f.On, ForeColor = Th.Text, Font = Th.F9B };
        on.CheckedChanged += delegate { f.On = on.Checked; Changed(); };
        Controls.Add(on);
        Button col = null;
        col = UI.Btn("", x + 8, 44, 40, 24, f.Col, delegate {
            using (var cd = new ColorDialog { Color = f.Col }) {
                if (cd.ShowDialog(this) == DialogResult.OK) { f.Col = col.BackColor = cd.Color; Changed(); }
            }
        }, tips, "Colore dell'ombra");
        Controls.Add(col);
        ComboBox blend = new ComboBox { Left = x + 60, Top = 45, Width = 224, DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat, BackColor = Th.Bg3, ForeColor = Th.Text };
        blend.Items.AddRange(BlendModes.Names);
        blend.SelectedIndex = Math.Max(0, Math.Min(BlendModes.Names.Length - 1, f.Blend));
        blend.SelectedIndexChanged += delegate { f.Blend = blend.SelectedIndex; Changed(); };
        Controls.Add(blend);
        Row(x, 80, "Opacità (%)", 0, 100, f.Opacity, n => f.Opacity = n);
        Row(x, 132, "Angolo (°)", -180, 180, f.Angle, n => f.Angle = n);
        Row(x, 184, "Distanza (px)", 0, 200, f.Dist, n => f.Dist = n);
        Row(x, 236, "Estensione (%)", 0, 100, f.Spread, n => f.Spread = n);
        Row(x, 288, "Dimensione (px)", 0, 150, f.Size, n => f.Size = n);
    }
    void Row(int x, int y, string name, int min, int max, int val, Action<int> set) {
        Controls.Add(UI.Lbl(name, x + 8, y + 4, 180, Th.Dim));
        NumericUpDown n = UI.Num(x + 208, y, 76, min, max, val); Controls.Add(n);
        Slim s = new Slim { Min = min, Max = max, Default = val, Left = x, Top = y + 24, Width = 292, BackColor = Th.Bg1 };
        s.SetSilently(val); Controls.Add(s);
        // The slider only moves the box; the box syncs the slider back and previews once.
        s.ValueChanged += delegate { n.Value = s.Value; };
        n.ValueChanged += delegate { s.SetSilently((int)n.Value); set((int)n.Value); Changed(); };
    }
}
