/*
 * Builds the tool options bar and the right-hand color and layer panel, and keeps their controls
 * in step with the editor state and the undo history. Every handler that writes editor state from
 * a control first checks uiSet. Code that writes values back into controls (SyncBrushUi,
 * RefreshColorUi, RefreshLayerUi, ApplyHex) sets uiSet around those writes, so the writes do not
 * re-enter the handlers. SetTool switches the active tool and calls LayoutOptions, which hides
 * every option block, then shows and positions only those the tool needs. Push, DoUndo and DoRedo
 * share the hist list and the hpos cursor, which counts how many steps are currently applied.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

internal partial class PhotoEditor : Form
{
    /// <summary>Barra opzioni per pennello (Tampone usa questa), gomma e timbro.</summary>
    void BuildOptions()
    {
        // Nome dello strumento in cima alla barra: si vede sempre qual e' lo
        // strumento attivo.
        toolNameLbl = new Label { Left = 12, Top = 13, Width = 190, Height = 20, ForeColor = Th.Text, Font = Th.F9B };
        // The label is added before any option control, and SetTool rewrites its text on every
        // tool change.
        optPanel.Controls.Add(toolNameLbl);

        // Each setting is a trio of label, number box and slider that share the same range and
        // default. The left of 0 given here is only a placeholder, since LayoutOptions assigns the
        // real positions.
        lSize = UI.Lbl("Dimensione", 0, 14, 80, Th.Dim, Th.F9);
        sSize = new Slim { Min = 1, Max = 500, Default = 30, Top = 12, Width = 112, BackColor = Th.Bg1 };
        nSize = UI.Num(0, 11, 58, 1, 500, 30);
        lHard = UI.Lbl("Durezza", 0, 14, 80, Th.Dim, Th.F9);
        sHard = new Slim { Min = 0, Max = 100, Default = 70, Top = 12, Width = 112, BackColor = Th.Bg1 };
        nHard = UI.Num(0, 11, 58, 0, 100, 70);
        lOpac = UI.Lbl("Opacità", 0, 14, 80, Th.Dim, Th.F9);
        sOpac = new Slim { Min = 1, Max = 100, Default = 100, Top = 12, Width = 112, BackColor = Th.Bg1 };
        nOpac = UI.Num(0, 11, 58, 1, 100, 100);
        lTol = UI.Lbl("Tolleranza", 0, 14, 80, Th.Dim, Th.F9);
        sTol = new Slim { Min = 0, Max = 100, Default = 32, Top = 12, Width = 112, BackColor = Th.Bg1 };
        nTol = UI.Num(0, 11, 58, 0, 100, 32);
        // The order inside each group is label, number, slider. LayoutOptions and PlaceGroups
        // index it as g[0], g[1], g[2] to place the three controls at x, x+82 and x+146.
        grpSize = new Control[] { lSize, nSize, sSize };
        grpHard = new Control[] { lHard, nHard, sHard };
        grpOpac = new Control[] { lOpac, nOpac, sOpac };
        grpTol = new Control[] { lTol, nTol, sTol };
        // The slider gives an integer, while hardness is stored as a fraction, so 70 becomes bHard
        // 0.7. SyncBrushUi then copies the value into the twin control, and the uiSet check stops
        // that copy from firing this handler again.
        sSize.ValueChanged += (s, e2) => { if (!uiSet) { bSize = sSize.Value; SyncBrushUi(); cv.Invalidate(); } };
        nSize.ValueChanged += (s, e2) => { if (!uiSet) { bSize = (float)nSize.Value; SyncBrushUi(); cv.Invalidate(); Cfg.Set("BrushSize", (int)bSize); } };
        sHard.ValueChanged += (s, e2) => { if (!uiSet) { bHard = sHard.Value / 100f; SyncBrushUi(); cv.Invalidate(); } };
        nHard.ValueChanged += (s, e2) => { if (!uiSet) { bHard = (float)nHard.Value / 100f; SyncBrushUi(); cv.Invalidate(); Cfg.Set("BrushHard", (int)(bHard * 100)); } };
        // Opacity and tolerance are saved on every change, and so are size and hardness taken by
        // their boxes, while their sliders save them only when a drag ends.
        sOpac.ValueChanged += (s, e2) => { if (!uiSet) { bOpac = sOpac.Value; SyncBrushUi(); Cfg.Set("BrushOpac", bOpac); } };
        nOpac.ValueChanged += (s, e2) => { if (!uiSet) { bOpac = (int)nOpac.Value; SyncBrushUi(); Cfg.Set("BrushOpac", bOpac); } };
        sTol.ValueChanged += (s, e2) => { if (!uiSet) { tol = sTol.Value; SyncBrushUi(); Cfg.Set("Tolerance", tol); } };
        nTol.ValueChanged += (s, e2) => { if (!uiSet) { tol = (int)nTol.Value; SyncBrushUi(); Cfg.Set("Tolerance", tol); } };
        // Memoria: l'ultima dimensione e durezza del
        // pennello valgono anche al riavvio.
        sSize.DragEnd += (s, e2) => Cfg.Set("BrushSize", (int)bSize);
        sHard.DragEnd += (s, e2) => Cfg.Set("BrushHard", (int)(bHard * 100));
        // Every toggle clears cloneOffsetSet, so the next clone stroke measures its source offset
        // afresh.
        chkAlign = new CheckBox { Text = "Allineato", Top = 12, Width = 90, Checked = true, ForeColor = Th.Text, Visible = false };
        chkAlign.CheckedChanged += (s, e2) => { cloneAligned = chkAlign.Checked; cloneOffsetSet = false; };
        tips.SetToolTip(chkAlign, "Acceso: la distanza dal punto sorgente resta la stessa anche dopo aver rilasciato il mouse. Spento: ogni nuovo tratto riparte dal punto sorgente");
        chkAllL = new CheckBox { Text = "Tutti i livelli", Top = 12, Width = 110, Checked = false, ForeColor = Th.Text, Visible = false };
        chkAllL.CheckedChanged += (s, e2) => cloneAll = chkAllL.Checked;
        tips.SetToolTip(chkAllL, "Copia da tutti i livelli visibili invece che solo dal livello corrente");
        optPanel.Controls.Add(chkAlign);
        optPanel.Controls.Add(chkAllL);
        chkContig = new CheckBox { Text = "Pixel contigui", Top = 12, Width = 120, Checked = true, ForeColor = Th.Text };
        chkContig.CheckedChanged += (s, e2) => contiguous = chkContig.Checked;
        // The hint starts at 210, just right of the tool name label, which spans 12 to 202.
        // LayoutOptions shows it only for the rectangle and polygon tools.
        Label lh = UI.Lbl("Maiusc = aggiungi alla selezione   •   Alt = sottrai dalla selezione   •   Doppio clic o Invio chiude il poligono", 210, 14, 700, Th.Dim, Th.F8);
        optSel = new Control[] { lh };
        // Both buttons start hidden. UpdateFloatUi shows them only while fActive is set.
        applyBtn = UI.Btn("✔  Applica (Invio)", 0, 8, 130, 30, Th.AccentDark, () => CommitFloat(), tips, "Conferma la trasformazione", Th.F8);
        cancelBtn = UI.Btn("✕  Annulla (Esc)", 0, 8, 130, 30, Th.Bg3, () => CancelFloat(), tips, "Annulla la trasformazione", Th.F8);
        // The right anchor keeps them at the right edge as the panel resizes. PlaceRightButtons
        // also sets their Left on each Resize.
        applyBtn.Anchor = cancelBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        applyBtn.Visible = cancelBtn.Visible = false;
        foreach (var g in new Control[][] { grpSize, grpHard, grpOpac, grpTol })
            optPanel.Controls.AddRange(g);
        // The three selection buttons start hidden. LayoutOptions shows them whenever deselShown
        // is true.
        removeBtn = UI.Btn("RIMUOVI OGGETTO", 10, 8, 150, 30, Th.AccentDark, () => RemoveObject(),
            tips, "Toglie dalla foto quello che hai selezionato e lo riempie con lo sfondo circostante (intelligenza artificiale in locale, circa 10 secondi). Crea un nuovo livello, quindi l'originale resta intatto (Ctrl+Maiusc+Backspace)", Th.F9B);
        removeBtn.ForeColor = Color.White;
        removeBtn.Visible = false;
        removeBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        optPanel.Controls.Add(removeBtn);
        refineBtn = UI.Btn("SELEZIONA E MASCHERA", 10, 8, 170, 30, Th.AccentDark, () => RefineSelection(),
            tips, "Rifinisce il bordo della selezione (capelli, sfumature) e la trasforma in maschera di livello, selezione o nuovo livello (Ctrl+Alt+R)", Th.F9B);
        refineBtn.ForeColor = Color.White;
        refineBtn.Visible = false;
        refineBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        optPanel.Controls.Add(refineBtn);
        deselBtn = UI.Btn("DESELEZIONA", 0, 8, 120, 30, Th.Accent, () => SelChange(null, 0, "Deseleziona"),
            tips, "Toglie la selezione (Ctrl+D)", Th.F9B);
        deselBtn.ForeColor = Color.White;
        deselBtn.Visible = false;
        deselBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        optPanel.Controls.Add(deselBtn);
        optPanel.Controls.Add(chkContig);
        optPanel.Controls.AddRange(optSel);
        optPanel.Controls.Add(applyBtn);
        optPanel.Controls.Add(cancelBtn);
        BuildPenOptions();
        BuildWarpOptions();
        // PlaceRightButtons is called here on every resize, because its positions are computed
        // from the panel width.
        optPanel.Resize += (s, e2) => PlaceRightButtons();
        // Fills the sliders and number boxes from the current bSize, bHard, bOpac and tol, so they
        // start out matching the stored values.
        SyncBrushUi();
    }

    /// <summary>Dispone dei blocchi (etichetta, numero, cursore) a larghezza fissa.</summary>
    void PlaceGroups(params Control[][] groups)
    {
        // Blocks are 268 pixels apart starting at 210. For example, two groups give label, number
        // and slider at 210, 292, 356 and at 478, 560, 624.
        int x = 210;
        foreach (var g in groups)
        {
            g[0].Left = x;                                   // etichetta
            g[1].Left = x + 82;                              // numero
            g[2].Left = x + 146;                             // cursore
            x += 268;
        }
    }

    /// <summary>Barre e campi numerici mostrano lo stesso valore (eventi bloccati).</summary>
    void SyncBrushUi()
    {
        // uiSet makes every ValueChanged handler above return without writing state or saving
        // config. It must be cleared at the end, or the controls would stop responding.
        uiSet = true;
        // Values are rounded before display, so bSize 29.6 shows as 30 and bHard 0.7 shows as 70.
        int s = (int)Math.Round(bSize);
        int h = (int)Math.Round(bHard * 100);
        sSize.SetSilently(s);
        sHard.SetSilently(h);
        sOpac.SetSilently(bOpac);
        sTol.SetSilently(tol);
        // NumericUpDown.Value throws if set outside Minimum..Maximum, so each value is clamped
        // first. Size uses the box's own limits, and the others use the same fixed ranges their
        // boxes were built with.
        nSize.Value = Math.Max(nSize.Minimum, Math.Min(nSize.Maximum, s));
        nHard.Value = Math.Max(0, Math.Min(100, h));
        nOpac.Value = Math.Max(1, Math.Min(100, bOpac));
        nTol.Value = Math.Max(0, Math.Min(100, tol));
        uiSet = false;
    }

    /// <summary>Mostra Applica/Annulla solo a trasformazione aperta.</summary>
    void UpdateFloatUi()
    {
        // applyBtn is null until BuildOptions has run, so calls made before that do nothing.
        if (applyBtn == null) return;
        applyBtn.Visible = cancelBtn.Visible = fActive;
    }

    void SetTool(int t)
    {
        // A floating transformation stays open only when switching to the tool that owns it: TWarp
        // while wOn is set, TMove otherwise. Any other tool commits it first.
        if (fActive && (wOn ? t != TWarp : t != TMove)) CommitFloat();
        // Polygon points collected by TPoly are discarded on leaving it, so a half-drawn polygon
        // never carries over.
        if (tool == TPoly && t != TPoly) pPoly.Clear();
        // selMode goes back to 0 on every call, even when the same tool is picked again.
        selMode = 0;
        // prevTool changes only on a real switch, so picking the active tool again keeps the
        // earlier previous tool.
        if (t != tool) prevTool = tool;
        tool = t;
        // A button's index in toolBtns matches the tool id, so the button equal to t gets the
        // accent color.
        for (int i = 0; i < toolBtns.Length; i++) toolBtns[i].BackColor = i == t ? Th.AccentDark : Th.Bg1;
        toolNameLbl.Text = t == THist ? HistToolName() : ToolNames[t];
        UpdateLinkUi();
        LayoutOptions();
        UpdateFloatUi();
        cv.Invalidate();
        // Choosing warp with an open document and no floating transformation starts one. This runs
        // after the layout, so the warp options are already in place.
        if (t == TWarp && doc != null && !fActive) BeginWarp();
        if (t == TPen || t == TNode) ShowRightTab(true);
    }

    /// <summary>I pulsanti destri della barra opzioni: Rimuovi oggetto,
    /// Seleziona e maschera e Deseleziona (compaiono con una selezione), poi Applica/Annulla.</summary>
    void PlaceRightButtons()
    {
        // The Resize handler can fire before these buttons exist, so it returns until all three
        // are built.
        if (deselBtn == null || refineBtn == null || removeBtn == null) return;
        int w = optPanel.ClientSize.Width;
        // With w = 1000: Deselect sits at 870, Refine at 692 and Remove at 534. The 466 is 130 +
        // 178 + 158, the span of the three selection buttons. So with a selection Cancel moves to
        // 394, ending 10 pixels before Remove, and Apply to 256. Without a selection they sit at
        // 860 and 722.
        deselBtn.Left = w - 130;
        refineBtn.Left = w - 130 - 178;
        removeBtn.Left = w - 130 - 178 - 158;
        cancelBtn.Left = w - 140 - (deselShown ? 466 : 0);
        applyBtn.Left = cancelBtn.Left - 138;
    }

    void UpdateDeselectUi()
    {
        // The selection buttons are tied to whether the document has a Sel.
        bool has = doc != null && doc.Sel != null;
        // A relayout happens only when that state changes, or before the button exists.
        if (has == deselShown || deselBtn == null) return;
        deselShown = has;
        LayoutOptions();
    }

    void LayoutOptions()
    {
        // The null check lets this layout run before the link scale and rotation controls exist.
        if (lLkScale != null)
        {
            foreach (Control c in new Control[] { lLkScale, nLkScale, lLkRot, nLkRot }) c.Visible = linkUiShown;
            if (linkUiShown) { lLkScale.Left = 210; nLkScale.Left = 284; lLkRot.Left = 380; nLkRot.Left = 484; }
        }
        UpdatePenOptions();
        deselBtn.Visible = deselShown;
        refineBtn.Visible = deselShown;
        removeBtn.Visible = deselShown;
        toolNameLbl.Left = 12;
        PlaceRightButtons();
        // Brush, eraser, clone and history brush share the same size, hardness and opacity blocks.
        bool isBrush = tool == TBrush || tool == TEraser || tool == TClone || tool == THist;
        bool isWand = tool == TWand;
        bool isFill = tool == TFill;
        // Everything optional is hidden first, then only what the current tool needs is shown
        // again, so no control carries over from the previous tool.
        chkAlign.Visible = chkAllL.Visible = false;
        foreach (Control[] g in new Control[][] { grpSize, grpHard, grpOpac, grpTol })
        {
            foreach (Control c in g) c.Visible = false;
        }
        chkContig.Visible = false;
        foreach (Control c in optSel)
        {
            c.Visible = tool == TRect || tool == TPoly;
            c.Left = 210;
        }
        List<Control[]> groups = new List<Control[]>();
        if (isBrush) { groups.Add(grpSize); groups.Add(grpHard); groups.Add(grpOpac); }
        else if (isWand) groups.Add(grpTol);
        else if (isFill) { groups.Add(grpTol); groups.Add(grpOpac); }
        // Blocks step 270 from 210. For the brush tools, size sits at 210, hardness at 480 and
        // opacity at 750, leaving x at 1020. That puts the clone checkboxes at 1024 and 1120.
        int x = 210;
        foreach (var g in groups)
        {
            g[0].Left = x; g[1].Left = x + 82; g[2].Left = x + 146;
            foreach (var c in g) c.Visible = true;
            x += 270;
        }
        if (tool == TClone)
        {
            chkAlign.Visible = chkAllL.Visible = true;
            chkAlign.Left = x + 4;
            chkAllL.Left = chkAlign.Left + 96;
        }
        if (isWand || isFill)
        {
            // For the wand, only tolerance is placed, so x is 480 and the checkbox lands at the
            // same 480 that the fill tool uses.
            chkContig.Visible = true;
            // The fill tool puts the checkbox at a fixed 480 and pushes the opacity block 130 to
            // the right. With tolerance at 210 and opacity at 480, opacity ends up at 610.
            if (isFill) { chkContig.Left = 480; foreach (Control c in grpOpac) c.Left += 130; }
            else chkContig.Left = x;
        }
        // Warp options are laid out last, after the shared controls have been set.
        LayoutWarpOptions();
    }

    /// <summary>Pannello destro: snippet colore (in alto), livelli sotto.</summary>
    void BuildRight()
    {
        // Controls are stacked top to bottom, and y advances past each row.
        int x = 10, y = 8;
        int w = 270;
        rightPanel.Controls.Add(UI.Lbl("COLORE", x, y, 200, Th.Dim, Th.F8B));
        y += 22;
        picker = new HsvPicker { Left = x, Top = y, Width = 220, Height = 130, BackColor = Th.Bg1 };
        picker.ColorChanged += (s, e) =>
        {
            SetCurColor(picker.Color);
        };
        rightPanel.Controls.Add(picker);
        y += 138;
        // Campo codice colore: web esadecimale (#RRGGBB / #RGB) o R,G,B
        hexBox = new TextBox { Left = x, Top = y + 2, Width = 78, MaxLength = 24,
            BackColor = Th.Bg3, ForeColor = Th.Text, BorderStyle = BorderStyle.FixedSingle,
            Font = Th.F9 };
        rightPanel.Controls.Add(hexBox);
        tips.SetToolTip(hexBox, "Codice colore: esadecimale web (#RRGGBB o #RGB) oppure R,G,B");
        // Typing applies the color as soon as the text parses, without reformatting. Return and
        // Leave apply it with final set, which rewrites the field in #RRGGBB form.
        hexBox.TextChanged += (s, e) => { if (!uiSet) ApplyHex(false); };
        hexBox.KeyDown += (s, e) =>
        {
            // SuppressKeyPress keeps the Return key from reaching the text box after it has been
            // handled.
            if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; ApplyHex(true); }
        };
        hexBox.Leave += (s, e) => ApplyHex(true);
        rgb = new NumericUpDown[3];
        string[] rn = { "R", "G", "B" };
        for (int i = 0; i < 3; i++)
        {
            // Each label is added just before its field. PlaceColorFields relies on this when it
            // finds a label at the child index before the field.
            rightPanel.Controls.Add(UI.Lbl(rn[i], x + 86 + i * 60, y + 4, 14, Th.Dim, Th.F8));
            var n = UI.Num(x + 86 + i * 60 + 12, y + 2, 46, 0, 255, 0);
            rgb[i] = n;
            rightPanel.Controls.Add(n);
            n.ValueChanged += (s, e) =>
            {
                // Passing true makes RefreshColorUi skip the R/G/B boxes, so a value being typed
                // is not overwritten.
                if (!uiSet) SetCurColor(Color.FromArgb(255, (int)rgb[0].Value, (int)rgb[1].Value, (int)rgb[2].Value), true);
            };
        }
        y += 40;
        rightPanel.Controls.Add(new Panel { Left = x, Top = y, Width = w, Height = 1, BackColor = Th.Line });
        y += 10;
        // Scheda LIVELLI / TRACCIATI: stessa intestazione in entrambe
        tabLayers = new Button { Text = "LIVELLI", Left = x, Top = y - 2, Width = 92, Height = 22,
            FlatStyle = FlatStyle.Flat, BackColor = Th.AccentDark, ForeColor = Th.Text, Font = Th.F8B, TabStop = false };
        tabLayers.FlatAppearance.BorderSize = 0;
        tabPaths = new Button { Text = "TRACCIATI", Left = x + 96, Top = y - 2, Width = 100, Height = 22,
            FlatStyle = FlatStyle.Flat, BackColor = Th.Bg1, ForeColor = Th.Text, Font = Th.F8B, TabStop = false };
        tabPaths.FlatAppearance.BorderSize = 0;
        rightPanel.Controls.Add(tabLayers);
        rightPanel.Controls.Add(tabPaths);
        y += 22;
        // These two values mark where the layer tab area starts, in pixels and in child index, for
        // BuildPathsTab.
        int layersTop = y;                                // il quadro della scheda parte qui
        int rightCount = rightPanel.Controls.Count;       // da qui, tutti i controlli dei livelli
        layersCtl = new LayerList(this) { Left = x, Top = y, Width = w, Height = 170,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        rightPanel.Controls.Add(layersCtl);
        y += 178;
        // Three parallel arrays of seven: symbol, tooltip and action share the index i. The mask
        // button passes 2 when a selection exists and 0 otherwise.
        string[] lb = { "＋", "⧉", "✕", "▲", "▼", "⇩", "▣" };
        string[] lt = { "Nuovo livello", "Duplica livello", "Elimina livello", "Porta in alto", "Porta in basso", "Unisci con il livello sotto", "Aggiungi maschera di livello (rivela la selezione, o tutto se non c'è selezione)" };
        Action[] la = { NewLayer, DuplicateLayer, DeleteLayer, () => MoveLayer(1), () => MoveLayer(-1), MergeDown,
                        () => AddMask(doc != null && doc.Sel != null ? 2 : 0) };
        for (int i = 0; i < 7; i++)
        {
            var b = UI.Btn(lb[i], x + i * 34, y, 31, 28, Th.Bg3, la[i], tips, lt[i],
                new Font("Segoe UI Symbol", 10f));
            rightPanel.Controls.Add(b);
        }
        rightPanel.Controls.Add(UI.Btn("fx", x + 238, y, 31, 28, Th.Bg3, () => LayerStyle(),
            tips, "Stile del livello: ombra esterna e interna",
            new Font("Segoe UI", 9f, FontStyle.Bold | FontStyle.Italic)));
        y += 38;
        rightPanel.Controls.Add(UI.Lbl("Opacità del livello", x, y, 160, Th.Dim, Th.F8));
        layerOpLbl = UI.Lbl("100%", x + 190, y, 70, Th.Text, Th.F8);
        layerOpLbl.TextAlign = ContentAlignment.MiddleRight;
        rightPanel.Controls.Add(layerOpLbl);
        y += 18;
        layerOp = new Slim { Min = 0, Max = 100, Default = 100, Left = x - 6, Top = y, Width = w + 8, BackColor = Th.Bg1 };
        rightPanel.Controls.Add(layerOp);
        y += 30;
        // Blocca pixel trasparenti: si opera solo sul visibile, Ctrl+Maiusc+L
        lockChk = new CheckBox { Text = "Blocca pixel trasparenti", Left = x, Top = y, Width = 250,
            ForeColor = Th.Text, Font = Th.F8 };
        rightPanel.Controls.Add(lockChk);
        tips.SetToolTip(lockChk, "Si dipinge, si riempie e si correggono i colori solo sulla parte visibile del livello: la trasparenza non cambia (Ctrl+Maiusc+L)");
        lockChk.CheckedChanged += (s, e) => { if (!uiSet) ToggleLockAlpha(lockChk.Checked); };
        y += 26;
        rightPanel.Controls.Add(UI.Lbl("Metodo di fusione", x, y + 3, 110, Th.Dim, Th.F8));
        layerBlend = new ComboBox { Left = x + 112, Top = y, Width = 150, DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat, BackColor = Th.Bg3, ForeColor = Th.Text };
        layerBlend.Items.AddRange(BlendModes.Names);
        layerBlend.SelectedIndex = 0;
        rightPanel.Controls.Add(layerBlend);
        y += 38;
        // The tab area height runs from layersTop to just above the current y, minus an 8-pixel
        // gap.
        BuildPathsTab(x, layersTop, w, (y - layersTop - 8), rightCount);
        // BuildHistPanel places its controls starting at y and returns the next free y.
        y = BuildHistPanel(x, y, w);
        // Opacità del livello: trascinamento = una azione solo
        int opOld = 100;
        layerOp.DragStart += (s, e) => { opOld = layerOp.Value; };
        layerOp.ValueChanged += (s, e) =>
        {
            if (uiSet || doc == null || doc.Current == null) return;
            doc.Current.Opacity = layerOp.Value;
            layerOpLbl.Text = layerOp.Value + "%";
            doc.Compose();
            cv.Invalidate();
        };
        layerOp.DragEnd += (s, e) =>
        {
            // A drag that ends on its starting value adds no step.
            if (doc == null || doc.Current == null || layerOp.Value == opOld) return;
            // The layer is captured, so undo and redo change this layer even if another layer
            // becomes current later.
            Layer L = doc.Current;
            int nv = layerOp.Value;
            Push("Opacità del livello", () => { L.Opacity = opOld; doc.Compose(); }, () => { L.Opacity = nv; doc.Compose(); });
        };
        layerBlend.SelectedIndexChanged += (s, e) =>
        {
            if (uiSet || doc == null || doc.Current == null) return;
            Layer L = doc.Current;
            int ov = L.Blend, nv = layerBlend.SelectedIndex;
            // Picking the mode already set adds no step. Otherwise the mode is applied first and
            // then pushed, since Push does not run redo.
            if (ov == nv) return;
            L.Blend = nv;
            doc.Compose();
            cv.Invalidate();
            Push("Metodo di fusione", () => { L.Blend = ov; doc.Compose(); }, () => { L.Blend = nv; doc.Compose(); });
        };
        rightPanel.Resize += (s, e) => PlaceColorFields();
    }

    // The R, G, B fields keep to the right edge of the panel, each label before its field; the
    // hex field takes the width left of them.
    void PlaceColorFields()
    {
        int right = rightPanel.ClientSize.Width - 10;
        for (int i = 0; i < 3; i++)
        {
            // With a client width of 290, right is 280, and the fields sit at 114, 174 and 234
            // with their labels 12 to the left of each.
            rgb[i].Left = right - 46 - (2 - i) * 60;
            rightPanel.Controls[rightPanel.Controls.GetChildIndex(rgb[i]) - 1].Left = rgb[i].Left - 12;
        }
        // Continuing that example with hexBox at 10, its width is 114 - 12 - 8 - 10 = 84. It never
        // shrinks below 60.
        hexBox.Width = Math.Max(60, rgb[0].Left - 12 - 8 - hexBox.Left);
    }

    /// <summary>Colore della selezione attiva (primario o secondario).</summary>
    Color CurColor()
    {
        // editBg chooses whether the secondary or the primary color is being edited.
        return editBg ? bgc : fg;
    }
    /// <summary>Aggiorna il colore della selezione attiva, lo snippet e i campi R/G/B/Hex.</summary>
    void SetCurColor(Color c, bool fromRgb)
    {
        // Alpha is forced to 255, so every stored color is opaque.
        c = Color.FromArgb(255, c.R, c.G, c.B);
        if (editBg) bgc = c; else fg = c;
        // fromRgb gives skip 1, which leaves the R/G/B boxes alone. Otherwise skip 0 leaves the
        // HSV picker alone, which suits calls coming from the picker itself.
        RefreshColorUi(fromRgb ? 1 : 0);
    }

    void SetCurColor(Color c) { SetCurColor(c, false); }

    void RefreshColorUi() { RefreshColorUi(2); }

    /// skip: 0 = non tocca il selettore HSV (lo si sta trascinando); 1 = non tocca R/G/B
    /// (ci si sta scrivendo); 2 = aggiorna tutti i campi.
    void RefreshColorUi(int skip)
    {
        uiSet = true;
        fgBtn.BackColor = fg;
        bgBtn.BackColor = bgc;
        // The color being edited gets the Th.Sel border, and the other gets white.
        fgBtn.FlatAppearance.BorderColor = !editBg ? Th.Sel : Color.White;
        bgBtn.FlatAppearance.BorderColor = editBg ? Th.Sel : Color.White;
        Color cur = CurColor();
        // The picker is set only when skip is not 0 and its color actually differs.
        if (skip != 0 && picker.Color.ToArgb() != cur.ToArgb()) picker.SetColor(cur);
        // The hex field is not rewritten while it has focus, so text being typed there stays as it
        // is.
        if (!hexBox.Focused)
            hexBox.Text = "#" + cur.R.ToString("X2") + cur.G.ToString("X2") + cur.B.ToString("X2");
        if (skip != 1)
        {
            rgb[0].Value = cur.R;
            rgb[1].Value = cur.G;
            rgb[2].Value = cur.B;
        }
        uiSet = false;
        cv.Invalidate();
    }

    void SwapColors()
    {
        Color t = fg;
        fg = bgc;
        bgc = t;
        // The full refresh updates the picker, hex and R/G/B fields to match the swapped color.
        RefreshColorUi();
    }

    /// <summary>Interpreta un codice colore: web esadecimale (#RRGGBB o #RGB) oppure
    /// R,G,B (0-255, separati da virgola, spazio o punto e virgola; prefisso rgb( ). Alfa sempre pieno.</summary>
    static bool ParseColorText(string t, out Color c)
    {
        // c is Black whenever the method returns false.
        c = Color.Black;
        if (t == null) return false;
        t = t.Trim().ToLowerInvariant();
        if (t.Length == 0) return false;
        // "rgb(12, 34, 56)" becomes "12, 34, 56". Only parentheses and spaces at the ends are
        // trimmed.
        if (t.StartsWith("rgb")) t = t.Substring(3).Trim(new char[] { '(', ')', ' ' });
        // A comma, a space or a semicolon means a decimal triple; hex text contains none of them.
        if (t.IndexOf(',') >= 0 || t.IndexOf(' ') >= 0 || t.IndexOf(';') >= 0)
        {
            string[] p = t.Split(new char[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
            int r, g, b;
            // Exactly three parts, each 0 to 255, are required. "12,34" or "300,0,0" return false.
            if (p.Length == 3 && int.TryParse(p[0], out r) && int.TryParse(p[1], out g) && int.TryParse(p[2], out b)
                && r >= 0 && r < 256 && g >= 0 && g < 256 && b >= 0 && b < 256)
            {
                c = Color.FromArgb(255, r, g, b);
                return true;
            }
            return false;
        }
        t = t.TrimStart('#');
        // The short form doubles each digit, so "abc" becomes "aabbcc".
        if (t.Length == 3) t = "" + t[0] + t[0] + t[1] + t[1] + t[2] + t[2];
        if (t.Length != 6) return false;
        int v;
        if (!int.TryParse(t, System.Globalization.NumberStyles.HexNumber, null, out v)) return false;
        // "1a2b3c" parses to 0x1A2B3C, giving r 26, g 43 and b 60.
        c = Color.FromArgb(255, (v >> 16) & 255, (v >> 8) & 255, v & 255);
        return true;
    }

    /// <summary>Aggiorna il colore attivo dal campo codice. final=true riformatta il campo.</summary>
    void ApplyHex(bool final)
    {
        Color c;
        // Text that does not parse, or that names the current color, leaves the colors untouched.
        if (ParseColorText(hexBox.Text, out c) && c.ToArgb() != CurColor().ToArgb())
        {
            if (editBg) bgc = c; else fg = c;
            RefreshColorUi(2);
        }
        if (final)
        {
            // uiSet keeps this rewrite from running ApplyHex again through TextChanged. Text that
            // is not valid gets replaced by the current color's code.
            uiSet = true;
            Color cur = CurColor();
            hexBox.Text = "#" + cur.R.ToString("X2") + cur.G.ToString("X2") + cur.B.ToString("X2");
            uiSet = false;
        }
    }

    void RefreshLayerUi()
    {
        if (layersCtl == null) return;
        layersCtl.Invalidate();
        cv.Invalidate();
        UpdateLinkUi();
        RefreshPathUi();
        uiSet = true;
        Layer cur = doc != null ? doc.Current : null;
        // Lock, blend and opacity are enabled only while the document has a current layer.
        lockChk.Enabled = layerBlend.Enabled = layerOp.Enabled = cur != null;
        if (cur != null)
        {
            lockChk.Checked = cur.LockAlpha;
            layerOp.SetSilently(cur.Opacity);
            layerOpLbl.Text = cur.Opacity + "%";
            // The stored blend index is clamped into the range of BlendModes.Names before it is
            // selected.
            layerBlend.SelectedIndex = Math.Max(0, Math.Min(BlendModes.Names.Length - 1, cur.Blend));
        }
        uiSet = false;
    }

    void UpdateAll()
    {
        RefreshLayerUi();
        RefreshColorUi();
        UpdateTitle();
        UpdateFloatUi();
        UpdateZoomUi();
        cv.Invalidate();
    }

    void UpdateTitle()
    {
        // The title shows docName with an asterisk when the document is Dirty, followed by the
        // application name. With no document, only the name is shown.
        this.Text = (doc != null ? docName + (doc.Dirty ? "*" : "") + " - " : "") + "Nice Photo Editor";
    }

    void Push(string name, Action undo, Action redo)
    {
        // Steps past hpos were undone, so a new step discards them. With 5 steps and hpos 3, steps
        // 3 and 4 are removed.
        if (hpos < hist.Count) hist.RemoveRange(hpos, hist.Count - hpos);
        hist.Add(new HAction { Name = name, Undo = undo, Redo = redo, Id = ++histIdSeq });
        hpos = hist.Count;
        // History holds at most 60 steps. The 61st drops the oldest and moves hpos back to 60.
        if (hist.Count > 60)
        {
            hist.RemoveAt(0);
            hpos--;
        }
        if (doc != null) doc.Dirty = true;
        UpdateTitle();
        RefreshLayerUi();
        RefreshHistUi();
    }

    /// <summary>Torna indietro di un passo (annulla). Anche via strumento Cronologia.</summary>
    void DoUndo()
    {
        // Any open transformation is closed first, so undo never runs while one is still floating.
        CommitFloatSilently();
        if (hpos == 0) { SetStatus("Niente da annullare."); return; }
        // hpos counts applied steps. Undo lowers it and runs that step's Undo, while redo runs
        // hist[hpos].Redo and then raises it.
        HAction a = hist[--hpos];
        a.Undo();
        AfterHistory("Annullato: " + a.Name);
    }

    /// <summary>Ripete il passo annullato per ultimo.</summary>
    void DoRedo()
    {
        CommitFloatSilently();
        if (hpos >= hist.Count) { SetStatus("Niente da ripetere."); return; }
        HAction a = hist[hpos++];
        a.Redo();
        AfterHistory("Ripetuto: " + a.Name);
    }

    /// <summary>Chiude un'eventuale trasformazione in corso prima di annullare o ripetere.</summary>
    void CommitFloatSilently()
    {
        if (fActive) CommitFloat();
    }
}
