/*
 * Builds the editor window's menu bar, tool column, color swatches and status bar, and drives a
 * busy indicator for long operations. BuildMenus creates each menu with NewMenuItem, adds entries
 * through Item (label, shortcut, handler delegate) and separators through Sep, and nests the
 * layer-style and layer-mask submenus inside the layer menu. BuildTools stacks one button per icon
 * and places the color swatches below them, so their position depends on how many tools exist.
 * BuildStatus creates right-anchored labels and a hidden BusyBar, and LayoutStatus repositions
 * them whenever the bar resizes. StartBusy and StopBusy share the busy fields and one lazily
 * created timer that animates the bar and the elapsed-seconds text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

partial class PhotoEditor : Form {
    // ------------------------- menu -------------------------

    void BuildMenus() {
        ToolStripMenuItem file = NewMenuItem("File");
        Item(file,"Nuovo...", Keys.Control|Keys.N, delegate { NewDocument(); });
        Item(file,"Apri...", Keys.Control|Keys.O, delegate { OpenDialog(); });
        Item(file,"Inserisci file collegato come livello...", Keys.None, delegate { InsertLinked(); });
        Sep(file);
        Item(file,"Salva", Keys.Control|Keys.S, delegate { SaveDoc(false); });
        Item(file,"Salva con nome...", Keys.Control|Keys.Shift|Keys.S, delegate { SaveDoc(true); });
        Sep(file);
        Item(file,"Esporta per il web...", Keys.Control|Keys.Shift|Keys.E, delegate { ExportWeb(); });
        Sep(file);
        Item(file,"Esci", Keys.Alt|Keys.F4, delegate { Close(); });

        ToolStripMenuItem edit = NewMenuItem("Modifica");
        Item(edit,"Annulla", Keys.Control|Keys.Z, delegate { DoUndo(); });
        Item(edit,"Ripeti", Keys.Control|Keys.Y, delegate { DoRedo(); });
        Sep(edit);
        Item(edit,"Taglia", Keys.Control|Keys.X, delegate { CopySel(true); });
        Item(edit,"Copia", Keys.Control|Keys.C, delegate { CopySel(false); });
        Item(edit,"Incolla", Keys.Control|Keys.V, delegate { PasteImage(); });
        Item(edit,"Elimina contenuto della selezione", Keys.Delete, delegate { ClearSel(); });
        Sep(edit);
        // The delegates read fg and bgc when the entry is clicked, not when the menu is built, so
        // the fill always uses the colors current at that moment.
        Item(edit,"Riempi con il colore primo piano", Keys.Alt|Keys.Back, delegate { FillSel(fg); });
        Item(edit,"Riempi con il colore di sfondo", Keys.Control|Keys.Back, delegate { FillSel(bgc); });
        Sep(edit);
        Item(edit,"Trasformazione libera", Keys.Control|Keys.T, delegate { BeginFreeTransform(); });
        Item(edit,"Deformazione a griglia", Keys.None, delegate { StartWarp(); });
        Item(edit,"Rimuovi oggetto (riempimento intelligente)",
            Keys.Control|Keys.Shift|Keys.Back, delegate { RemoveObject(); });

        ToolStripMenuItem sel = NewMenuItem("Selezione");
        Item(sel,"Seleziona tutto", Keys.Control|Keys.A, delegate {
            // Warp mode takes precedence over the normal selection; otherwise select-all needs an
            // open document and hands SelChange the full mask from AllMask.
            if (wOn) WarpSelectAll(); else if (doc != null) SelChange(AllMask(), 0, "Seleziona tutto"); });
        // Deselect goes through the same SelChange path with a null mask.
        Item(sel,"Deseleziona", Keys.Control|Keys.D, delegate { SelChange(null, 0, "Deseleziona"); });
        Item(sel,"Inverti selezione", Keys.Control|Keys.Shift|Keys.I, delegate { InvertSelection(); });
        Sep(sel);
        Item(sel,"Seleziona e maschera...", Keys.Control|Keys.Alt|Keys.R, delegate { RefineSelection(); });

        ToolStripMenuItem image = NewMenuItem("Immagine");
        Item(image,"Dimensione immagine...", Keys.Control|Keys.Alt|Keys.I, delegate { ImageSize(); });
        Item(image,"Dimensione tela...", Keys.Control|Keys.Alt|Keys.C, delegate { CanvasSize(); });
        Sep(image);
        Item(image,"Rimuovi sfondo con AI", Keys.None, delegate { RemoveBackground(); });
        Item(image,"Riduci rumore con AI (lento)", Keys.None, delegate { DenoiseImage(); });
        Item(image,"Ingrandisci con AI 2×", Keys.None, delegate { UpscaleAi(2); });
        Item(image,"Ingrandisci con AI 4×", Keys.None, delegate { UpscaleAi(4); });
        Sep(image);
        Item(image,"Ruota di 90° in senso orario", Keys.None, delegate { RotateImg(true); });
        Item(image,"Ruota di 90° in senso antiorario", Keys.None, delegate { RotateImg(false); });
        // A 180° turn is two successive clockwise 90° calls rather than its own operation.
        Item(image,"Ruota di 180°", Keys.None, delegate { RotateImg(true); RotateImg(true); });
        Item(image,"Rifletti orizzontalmente", Keys.None, delegate { FlipImg(true); });
        Item(image,"Rifletti verticalmente", Keys.None, delegate { FlipImg(false); });
        Sep(image);
        Item(image,"Ritaglia alla selezione", Keys.None, delegate { CropToSel(); });

        ToolStripMenuItem layer = NewMenuItem("Livello");
        Item(layer,"Nuovo livello", Keys.Control|Keys.Shift|Keys.N, delegate { NewLayer(); });
        Item(layer,"Duplica livello", Keys.Control|Keys.J, delegate { DuplicateLayer(); });
        Item(layer,"Elimina livello", Keys.None, delegate { DeleteLayer(); });
        Sep(layer);
        Item(layer,"Blocca / sblocca pixel trasparenti", Keys.Control|Keys.Shift|Keys.L,
            delegate { ToggleLockAlpha(null); });
        Item(layer,"Modifica contenuto collegato (doppio clic)", Keys.None, delegate { EditLinkedCurrent(); });
        Item(layer,"Aggiorna dal file collegato", Keys.None, delegate { UpdateLinkedNow(); });
        Item(layer,"Rasterizza livello", Keys.None, delegate { RasterizeLayer(); });
        Sep(layer);
        // When no document is open, RenameLayer receives -1 instead of a layer index.
        Item(layer,"Rinomina livello...", Keys.None, delegate { RenameLayer(doc != null ? doc.Cur : -1); });
        Item(layer,"Porta in alto", Keys.Control|Keys.Shift|Keys.OemCloseBrackets, delegate { MoveLayer(1); });
        Item(layer,"Porta in basso", Keys.Control|Keys.Shift|Keys.OemOpenBrackets, delegate { MoveLayer(-1); });
        Sep(layer);
        // Built like a top-level menu but inserted into the layer menu's dropdown once its entries
        // are filled; the mask submenu below is handled the same way.
        ToolStripMenuItem fx = NewMenuItem("Stile del livello");
        Item(fx,"Ombra esterna e interna...", Keys.None, delegate { LayerStyle(); });
        Sep(fx);
        Item(fx,"Copia effetti", Keys.None, delegate { CopyFx(); });
        Item(fx,"Incolla effetti", Keys.None, delegate { PasteFx(); });
        Item(fx,"Elimina effetti", Keys.None, delegate { ClearFx(); });
        layer.DropDownItems.Add(fx);
        Sep(layer);
        ToolStripMenuItem mask = NewMenuItem("Maschera di livello");
        // The integer passed to AddMask distinguishes the four entries, 0 to 3 in menu order.
        Item(mask,"Rivela tutto", Keys.None, delegate { AddMask(0); });
        Item(mask,"Nascondi tutto", Keys.None, delegate { AddMask(1); });
        Item(mask,"Rivela selezione", Keys.None, delegate { AddMask(2); });
        Item(mask,"Nascondi selezione", Keys.None, delegate { AddMask(3); });
        Sep(mask);
        Item(mask,"Inverti maschera", Keys.None, delegate { InvertMask(); });
        Item(mask,"Disattiva / attiva maschera", Keys.None, delegate { ToggleMask(); });
        Item(mask,"Mostra la maschera (\\)", Keys.None, delegate { ToggleMaskView(); });
        Item(mask,"Carica la maschera come selezione", Keys.None, delegate { MaskToSelection(); });
        Sep(mask);
        Item(mask,"Applica maschera", Keys.None, delegate { ApplyMask(); });
        Item(mask,"Elimina maschera", Keys.None, delegate { DeleteMask(); });
        layer.DropDownItems.Add(mask);
        Sep(layer);
        Item(layer,"Unisci con il livello sotto", Keys.Control|Keys.E, delegate { MergeDown(); });
        Item(layer,"Appiattisci immagine", Keys.None, delegate { FlattenImage(); });

        ToolStripMenuItem adj = NewMenuItem("Regola");
        Item(adj,"Luminosità / Contrasto...", Keys.None, delegate { AdjBrightness(); });
        Item(adj,"Tonalità / Saturazione...", Keys.Control|Keys.U, delegate { AdjHue(); });
        Item(adj,"Livelli...", Keys.Control|Keys.L, delegate { AdjLevels(); });
        Sep(adj);
        // Each quick adjustment passes its label together with an Img method group, so QuickAdjust
        // receives the pixel operation itself.
        Item(adj,"Inverti", Keys.Control|Keys.I, delegate { QuickAdjust("Inverti", Img.Invert); });
        Item(adj,"Scala di grigi", Keys.None, delegate { QuickAdjust("Scala di grigi", Img.Gray); });
        Item(adj,"Seppia", Keys.None, delegate { QuickAdjust("Seppia", Img.Sepia); });

        ToolStripMenuItem filter = NewMenuItem("Filtro");
        Item(filter,"Sfocatura gaussiana...", Keys.None, delegate { FilBlur(); });
        Item(filter,"Maschera di nitidezza...", Keys.None, delegate { FilSharpen(); });
        Item(filter,"Aggiungi rumore...", Keys.None, delegate { FilNoise(); });

        ToolStripMenuItem view = NewMenuItem("Visualizza");
        // Zoom is centered on the canvas midpoint; the factors 1.25 and 0.8 are reciprocals (1.25
        // × 0.8 = 1), so zooming in and then out returns to the same scale.
        Item(view,"Ingrandisci", Keys.Control|Keys.Oemplus,
            delegate { ZoomAt(new PointF(cv.Width/2f, cv.Height/2f), 1.25f); });
        Item(view,"Riduci", Keys.Control|Keys.OemMinus,
            delegate { ZoomAt(new PointF(cv.Width/2f, cv.Height/2f), 0.8f); });
        Item(view,"Adatta alla finestra", Keys.Control|Keys.D0,
            delegate { FitView(true); });
        Item(view,"Dimensioni reali (100%)", Keys.Control|Keys.D1,
            delegate { SetZoomCenter(1); });

        ToolStripMenuItem help = NewMenuItem("?");
        help.ToolTipText = "Scorciatoie da tastiera (F1)";
        Item(help,"Scorciatoie da tastiera", Keys.F1, delegate { ShowHelp(); });
        // Only these top-level items are attached to the menu bar, in this left-to-right order; fx
        // and mask reach the UI solely through the layer menu's dropdown.
        menu.Items.AddRange(new ToolStripItem[] { file, edit, sel, image, layer, adj, filter, view, help });
    }

    // ------------------------- strumenti -------------------------

    void BuildTools() {
        // The array length sets the number of tool buttons, and each icon's index is the tool id
        // passed to SetTool and ToolTipFor and compared with TDrop, TFill and the others, so the
        // order must match those constants.
        string[] ic = { "✥", "⬚","⬡", "✦", "✎", "⌫", "◉", "▤", "T", "S","H","W", "✒", "↖" };
        toolBtns = new Button[ic.Length];
        for (int i = 0; i < ic.Length; i++) {
            // Copying the loop variable gives each Click delegate its own index; capturing i
            // directly would leave every button with the final value of i, ic.Length.
            int ti = i;
            // Buttons are 38 px tall on a 40 px pitch, leaving a 2 px gap; for example index 3
            // sits at top 8 + 3 × 40 = 128.
            Button b = new Button { Text = ic[i], Left = 6, Top = 8 + i * 40, Width = 40, Height = 38,
                FlatStyle = FlatStyle.Flat, BackColor = Th.Bg1, ForeColor = Th.Text,
                Font = new Font("Segoe UI Symbol", 14),
                TabStop = false, Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Th.Bg3;
            // Five tools swap the text glyph for a drawn icon tinted with the theme text color;
            // the text is cleared so only the image shows.
            if (ti == TDrop) {
                b.Text = ""; b.Image = ToolIcons.Syringe(Th.Text); b.ImageAlign = ContentAlignment.MiddleCenter;
            } else if (ti == TFill) {
                b.Text = ""; b.Image = ToolIcons.Bucket(Th.Text); b.ImageAlign = ContentAlignment.MiddleCenter;
            } else if (ti == TClone) {
                b.Text = ""; b.Image = ToolIcons.Stamp(Th.Text); b.ImageAlign = ContentAlignment.MiddleCenter;
            } else if (ti == THist) {
                b.Text = ""; b.Image = ToolIcons.HistBrush(Th.Text); b.ImageAlign = ContentAlignment.MiddleCenter;
            } else if (ti == TWarp) {
                b.Text = ""; b.Image = ToolIcons.WarpGrid(Th.Text); b.ImageAlign = ContentAlignment.MiddleCenter;
            }
            b.Click += delegate { SetTool(ti); };
            tips.SetToolTip(b, ToolTipFor(i));
            toolBtns[i] = b;
            toolPanel.Controls.Add(b);
        }
        // swatch colori: primo piano davanti allo sfondo
        int top = 8 + ic.Length * 40 + 10;
        // The background swatch is offset 12 px right and down from the foreground one, so the two
        // overlap like stacked cards.
        bgBtn = new Button { Left = 20, Top = top + 20, Width = 24, Height = 24,
            FlatStyle = FlatStyle.Flat, BackColor = bgc, TabStop = false, UseVisualStyleBackColor = false };
        bgBtn.FlatAppearance.BorderColor = Color.White;
        // editBg records which of the two colors later color edits apply to, and RefreshColorUi
        // updates the display to match.
        bgBtn.Click += delegate { editBg = true; RefreshColorUi(); };
        tips.SetToolTip(bgBtn, "Colore di sfondo (clic per modificarlo)");
        fgBtn = new Button { Left = 8, Top = top + 8, Width = 24, Height = 24,
            FlatStyle = FlatStyle.Flat, BackColor = fg, TabStop = false, UseVisualStyleBackColor = false };
        fgBtn.FlatAppearance.BorderColor = Color.White;
        fgBtn.Click += delegate { editBg = false; RefreshColorUi(); };
        tips.SetToolTip(fgBtn, "Colore primo piano (clic per modificarlo)");
        // The foreground swatch is added after the background one and brought to the front so it
        // is drawn over the overlapping corner.
        toolPanel.Controls.Add(bgBtn); toolPanel.Controls.Add(fgBtn); fgBtn.BringToFront();
        // Swap and reset buttons sit below the swatches, which end at top + 44.
        Button sw = UI.Btn("⇄", 6, top + 52, 40, 24, Th.Bg3, delegate { SwapColors(); }, tips, "Scambia i colori (X)", Th.F9);
        Button nb = UI.Btn("◑", 6, top + 80, 40, 24, Th.Bg3, delegate {
            fg = Color.Black; bgc = Color.White; RefreshColorUi(); }, tips, "Colori predefiniti: nero e bianco (D)", Th.F9);
        toolPanel.Controls.Add(sw); toolPanel.Controls.Add(nb);
    }

    // ------------------------- barra di stato -------------------------

    void BuildStatus() {
        statusLbl = new Label { Left = 10, Top = 4, Width = 640, Height = 18, ForeColor = Th.Dim, Font = Th.F8, Text = "Pronto." };
        selLbl = new Label { Top = 4, Width = 200, Height = 18, ForeColor = Th.Dim, Font = Th.F8, TextAlign = ContentAlignment.MiddleRight,
            Anchor = AnchorStyles.Top | AnchorStyles.Right };
        posLbl = new Label { Top = 4, Width = 130, Height = 18, ForeColor = Th.Dim, Font = Th.F8, TextAlign = ContentAlignment.MiddleRight,
            Anchor = AnchorStyles.Top | AnchorStyles.Right };
        zoomLbl = new Label { Top = 4, Width = 60, Height = 18, ForeColor = Th.Text, Font = Th.F8B, TextAlign = ContentAlignment.MiddleRight,
            Anchor = AnchorStyles.Top | AnchorStyles.Right, Text = "100%" };
        statusBar.Controls.AddRange(new Control[] { statusLbl, selLbl, posLbl, zoomLbl });
        // The busy bar starts hidden; StartBusy shows it and LayoutStatus places it.
        busyBar = new BusyBar { Top = 6, Width = 220, Height = 14, Visible = false };
        statusBar.Controls.Add(busyBar);
        // Labels are laid out again on every resize because their positions are computed from the
        // bar's current width.
        statusBar.Resize += delegate { LayoutStatus(); };
    }
    void LayoutStatus() {
        // Returns early when the status bar does not exist yet.
        if (statusBar == null) return;
        int w = statusBar.ClientSize.Width;
        // Positions run right to left from the bar's width; with w = 1200 the zoom label goes to
        // 1130, position to 990, selection to 780 and the busy bar to 550.
        zoomLbl.Left = w - 70; posLbl.Left = zoomLbl.Left - 140; selLbl.Left = posLbl.Left - 210;
        busyBar.Left = selLbl.Left - 230;
        // The main label stops 20 px before the busy bar when it is visible, otherwise before the
        // selection label, and never drops below 100 px; for w = 1200 that is 530 or 760.
        statusLbl.Width = Math.Max(100, (busyBar.Visible ? busyBar.Left : selLbl.Left) - 20);
    }

    // indicatore dell'operazione in corso: barra percentuale e secondi trascorsi
    void StartBusy(string text, double expectedSeconds) {
        busyText = text;
        // The expected duration is floored at 2 seconds, so very short estimates do not rush the
        // bar to its ceiling.
        busyExpect = Math.Max(2, expectedSeconds);
        busyStart = DateTime.Now;
        busyBar.Value = 0;
        busyBar.Visible = true;
        LayoutStatus();
        // The timer and its handler are created only once; the handler reads the busy fields on
        // each tick, so later calls just update those fields and restart it.
        if (busyTimer == null) {
            busyTimer = new Timer { Interval = 100 };
            busyTimer.Tick += delegate {
                double e = (DateTime.Now - busyStart).TotalSeconds;
                // The bar follows 0.97 × (1 − e^(−t / (0.55 × expected))), approaching but never
                // reaching 97%; at t equal to the expected time it shows about 0.97 × (1 − 0.162)
                // ≈ 81%.
                busyBar.Value = 0.97 * (1 - Math.Exp(-e / (busyExpect * 0.55)));
                // Elapsed time is shown as whole seconds, truncated by the int cast.
                statusLbl.Text = busyText + "  " + (int)e + " s";
            };
        }
        // The label is set immediately because the first tick only arrives 100 ms later.
        statusLbl.Text = busyText;
        busyTimer.Start();
    }
    void StopBusy() {
        // The null checks let StopBusy run even if StartBusy never ran; the bar is set to full
        // before it is hidden, and the layout is recomputed so the main label widens again.
        if (busyTimer != null) busyTimer.Stop();
        if (busyBar != null) { busyBar.Value = 1; busyBar.Visible = false; LayoutStatus(); }
    }
    void SetStatus(string s) {
        // Calls from other threads are posted to the UI thread with BeginInvoke and return without
        // waiting; calls on the UI thread set the label directly.
        if (InvokeRequired) { BeginInvoke(new Action<string>(SetStatus), s); } else statusLbl.Text = s;
    }
    void UpdateStatus(PointF p) {
        // The pixel position is shown only while the point is inside the image, with coordinates
        // truncated by the int casts.
        posLbl.Text = InImg(p) ? ((int)p.X + ", " + (int)p.Y + " px") : "";
        // The selection size comes from SelBounds, and the label is blank when there is no
        // document or no selection.
        selLbl.Text = (doc != null && doc.Sel != null) ? "Selezione " + doc.SelBounds.Width + " x " + doc.SelBounds.Height : "";
    }
}
