/*
 * Builds and drives the editor window: the constructor reads saved settings, docks panels around a
 * scrollable canvas and picks what to open once the form is shown. Pen tools get custom cursors
 * made on first use and a row of mode buttons tied to penSub and tool. The paths tab lists
 * doc.Paths in an owner-drawn list. Each path command snapshots with PSnap and the old PathSel
 * first, records both with PPush after the change, then rebuilds the list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

partial class PhotoEditor : Form
{
	/// <summary>
	/// Draws a 32×32 pen with its tip at (2,2) plus a badge: '^' draws a caret, '+' a plus, and any
	/// other non-space sign only the minus bar.
	/// </summary>
	static Cursor MakePenCursor(char sign)
	{
		using (Bitmap bmp = new Bitmap(32, 32))
		{
			using (Graphics g = Graphics.FromImage(bmp))
			{
				g.SmoothingMode = SmoothingMode.AntiAlias;
				PointF[] arrow = { new PointF(2, 2), new PointF(10, 5), new PointF(5, 10) };
				PointF[] shaft = { new PointF(10, 5), new PointF(5, 10), new PointF(19, 24), new PointF(24, 19) };
				g.FillPolygon(Brushes.White, shaft);
				g.FillPolygon(Brushes.Black, arrow);
				using (Pen p = new Pen(Color.Black, 1.4f)) { g.DrawPolygon(p, shaft); g.DrawPolygon(p, arrow); }
				if (sign != ' ')
				{
					// Each badge stroke is drawn wide in white, then thin in black, giving it a
					// white outline.
					foreach (int p in new int[] { 0, 1 })
					{
						using (Pen pn = new Pen(p == 0 ? Color.White : Color.Black, p == 0 ? 4.2f : 1.8f))
						{
							if (sign == '^') { g.DrawLine(pn, 21, 30, 25, 25); g.DrawLine(pn, 25, 25, 29, 30); }
							else
							{
								g.DrawLine(pn, 21, 27, 30, 27);
								if (sign == '+') g.DrawLine(pn, 25.5f, 22.5f, 25.5f, 31.5f);
							}
						}
					}
				}
			}
			IntPtr h = bmp.GetHicon();
			// GetIconInfo returns mask and color bitmaps that the caller must delete. They and the
			// first icon are freed once CreateIconIndirect has built the cursor, with fIcon false
			// and the hotspot on the pen tip.
			ICONINFO ii; GetIconInfo(h, out ii);
			ii.xHotspot = 2; ii.yHotspot = 2; ii.fIcon = false;
			IntPtr c = CreateIconIndirect(ref ii);
			DeleteObject(ii.hbmMask); DeleteObject(ii.hbmColor);
			DestroyIcon(h);
			return new Cursor(c);
		}
	}

	/// <summary>
	/// PenMode 1 is editing: a move cursor on a node, a hand on a segment, an arrow elsewhere.
	/// Modes 2 to 4 show the add, delete and convert cursors, and any other value shows the plain
	/// pen.
	/// </summary>
	private Cursor PathHover(MouseEventArgs e)
	{
		if (curPen == null) { curPen = MakePenCursor(' '); curAdd = MakePenCursor('+'); curDel = MakePenCursor('-'); curConv = MakePenCursor('^'); }
		int m = PenMode;
		PathItem cp = CurPath;
		PointF q = new PointF(e.X, e.Y);
		if (m == 1)
		{
			if (cp != null)
			{
				if (HitNode(cp, q) != null) return Cursors.SizeAll;
				int si; double t;
				if (HitSegT(cp, q, out si, out t)) return Cursors.Hand;
			}
			return Cursors.Arrow;
		}
		if (m == 2) return curAdd;
		if (m == 3) return curDel;
		if (m == 4) return curConv;
		// penna
		if (cp != null && !PenOpen && cp.Nodes.Count > 0)
		{
			// On a finished pen path the cursor previews what a click will do. Nodes are tested
			// before segments, so a node lying on the curve shows delete rather than add.
			if (HitNode(cp, q) != null) return curDel;
			int si; double t;
			if (HitSegT(cp, q, out si, out t)) return curAdd;
		}
		return curPen;
	}

	private void BuildPenOptions()
	{
		// The array index is the mode passed to SetPenMode, so names, tooltips and widths must
		// stay in the same order.
		string[] nms = { "✒ Penna", "↖ Modifica", "＋ Aggiungi punto", "－ Elimina punto", "∧ Ancoraggio" };
		string[] tts = {
			"Penna: clic = nodo, trascina = curva. Su un tracciato concluso: clic sulla curva aggiunge un punto, clic su un punto lo elimina",
			"Modifica tracciati: sposta i punti e le maniglie, trascina direttamente la curva per modificarla (Ctrl con la penna)",
			"Aggiungi punto: clic sulla curva",
			"Elimina punto: clic su un punto",
			"Modifica ancoraggio: clic su un punto = angolo / curva, trascina da un punto per tirare fuori le maniglie"
		};
		int[] w = { 80, 92, 128, 122, 108 };
		optPen = new Button[5];
		// Each button starts 4 px after the previous one's width, giving x 210, 294, 390, 522 and
		// 648.
		int x = 210;
		for (int i = 0; i < 5; i++)
		{
			// The index is copied so each click handler captures its own mode rather than the
			// loop's final i.
			int mi = i;
			Button b = UI.Btn(nms[i], x, 8, w[i], 30, Th.Bg3, () => SetPenMode(mi), tips, tts[i], Th.F9);
			b.Visible = false;
			optPen[i] = b;
			optPanel.Controls.Add(b);
			x += w[i] + 4;
		}
	}

	private void SetPenMode(int m)
	{
		// Mode 1 switches to the node tool without touching penSub, so going back to the pen
		// restores the last pen sub-mode.
		if (m == 1) SetTool(TNode); else { penSub = m; SetTool(TPen); }
		UpdatePenOptions();
		cv.Invalidate();
	}

	private void UpdatePenOptions()
	{
		if (optPen == null) return;
		bool vis = tool == TPen || tool == TNode;
		int active = tool == TNode ? 1 : penSub;
		for (int i = 0; i < 5; i++)
		{
			optPen[i].Visible = vis;
			optPen[i].BackColor = (vis && i == active) ? Th.AccentDark : Th.Bg3;
		}
	}

	// Converte il tracciato in una selezione poligonale
	private void PathToSelection(PathItem p)
	{
		if (doc == null || p == null) return;
		// Fewer than three nodes cannot enclose an area.
		if (p.Nodes.Count < 3) { SetStatus("Servono almeno 3 nodi per ottenere una selezione."); return; }
		var pts = PFlatten(p);
		// SelChange merges the polygon mask with the current selection according to the held
		// modifier keys.
		SelChange(doc.PolyMask(pts), SelModeFromKeys(), "Selezione da tracciato");
		SetStatus("Il tracciato «" + p.Name + "» è diventato una selezione (Maiusc = aggiungi, Alt = sottrai). Ora puoi staccare l'oggetto con una maschera di livello.");
	}

	// ---------- Scheda "Tracciati" nella barra destra ----------

	private void BuildPathsTab(int x, int top, int w, int h, int firstLayerCtl)
	{
		// Every rightPanel control from firstLayerCtl on counts as the layers tab and is hidden
		// while paths are shown. pathsPanel is added later, so it stays out of that group.
		layerBlock.Clear();
		for (int i = firstLayerCtl; i < rightPanel.Controls.Count; i++) layerBlock.Add(rightPanel.Controls[i]);
		pathsPanel = new Panel { Left = x, Top = top, Width = w, Height = h, BackColor = Th.Bg1, Visible = false,
			Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
		// The list leaves 76 px below it for the icon buttons at h - 70 and the wide button at h -
		// 36, which ends 6 px above the bottom.
		pathList = new ListBox { Left = 0, Top = 0, Width = w, Height = h - 76, DrawMode = DrawMode.OwnerDrawFixed,
			ItemHeight = 26, BackColor = Th.Bg0, ForeColor = Th.Text, BorderStyle = BorderStyle.None, IntegralHeight = false,
			Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
		pathList.DrawItem += (s, e) =>
		{
			// Rows are drawn from doc.Paths, so indexes past the document's paths are skipped.
			if (e.Index < 0 || doc == null || e.Index >= doc.Paths.Count) return;
			Graphics g = e.Graphics;
			PathItem p = doc.Paths[e.Index];
			using (SolidBrush bg = new SolidBrush(e.Index == doc.PathSel ? Th.AccentDark : (e.Index % 2 == 0 ? Th.Bg0 : Color.FromArgb(20, 22, 27))))
				g.FillRectangle(bg, e.Bounds);
			using (Font sym = new Font("Segoe UI Symbol", 11f))
				TextRenderer.DrawText(g, p.Closed ? "⬭" : "⌒", sym, new Rectangle(e.Bounds.X + 2, e.Bounds.Y, 24, e.Bounds.Height),
					Th.Sel, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
			TextRenderer.DrawText(g, p.Name + "  (" + p.Nodes.Count + " nodi)", Th.F9,
				new Rectangle(e.Bounds.X + 30, e.Bounds.Y, e.Bounds.Width - 32, e.Bounds.Height), Th.Text,
				TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
		};
		pathList.SelectedIndexChanged += (s, e) =>
		{
			// pathUiSet is true while RefreshPathUi refills the list, so those programmatic
			// changes are not written back to the document.
			if (pathUiSet || doc == null) return;
			doc.PathSel = pathList.SelectedIndex;
			PClear();
			pathList.Invalidate(); cv.Invalidate();
		};
		pathList.MouseDown += (s, e) =>
		{
			// A click on another row updates doc.PathSel at once on mouse down. The later
			// SelectedIndexChanged then repeats the same assignment.
			int it = pathList.IndexFromPoint(e.Location);
			if (it >= 0 && doc != null && it != doc.PathSel)
			{
				doc.PathSel = it;
				PClear();
				pathList.Invalidate(); cv.Invalidate();
			}
		};
		pathList.MouseDoubleClick += (s, e) => { if (pathList.IndexFromPoint(e.Location) >= 0) RenamePath(); };
		tips.SetToolTip(pathList, "Tracciati del documento. Clic = seleziona, doppio clic = rinomina");
		pathsPanel.Controls.Add(pathList);
		int by = h - 70;
		string[] bt = { "✒", "⧉", "✕", "⬭" };
		string[] ts = { "Nuovo tracciato (penna, P)", "Duplica il tracciato", "Elimina il tracciato", "Chiudi / apri il tracciato" };
		// Switches to the pen and marks the current path Done before any drawing starts.
		Action[] ac = {
			() => { SetTool(TPen); if (doc != null && CurPath != null) CurPath.Done = true; },
			DuplicatePath, DeletePath, TogglePathClosed
		};
		for (int i = 0; i < 4; i++)
			pathsPanel.Controls.Add(UI.Btn(bt[i], i * 34, by, 31, 28, Th.Bg3, ac[i], tips, ts[i], new Font("Segoe UI Symbol", 10f)));
		pathsPanel.Controls.Add(UI.Btn("Tracciato → selezione", 0, by + 34, w, 30, Th.AccentDark, () => PathToSelection(CurPath), tips,
			"Trasforma il tracciato in selezione, per scontornare (Ctrl+Invio con la penna). Si combina con la selezione attuale secondo l'opzione scelta in alto", Th.F9));
		rightPanel.Controls.Add(pathsPanel);
		tabLayers.Click += (s, e) => ShowRightTab(false);
		tabPaths.Click += (s, e) => ShowRightTab(true);
		ShowRightTab(false);
	}

	private void ShowRightTab(bool paths)
	{
		if (pathsPanel == null) return;
		pathsTab = paths;
		foreach (Control c in layerBlock) c.Visible = !paths;
		pathsPanel.Visible = paths;
		tabLayers.BackColor = paths ? Th.Bg1 : Th.AccentDark;
		tabPaths.BackColor = paths ? Th.AccentDark : Th.Bg1;
		if (paths) RefreshPathUi();
	}

	private void RefreshPathUi()
	{
		if (pathList == null) return;
		pathUiSet = true;
		pathList.BeginUpdate();
		pathList.Items.Clear();
		if (doc != null) foreach (PathItem p in doc.Paths) pathList.Items.Add(p.Name);
		// The selection is restored only when doc.PathSel is in range. With -1 or no paths, the
		// list has no selection.
		if (doc != null && doc.PathSel >= 0 && doc.PathSel < pathList.Items.Count) pathList.SelectedIndex = doc.PathSel;
		pathList.EndUpdate();
		pathList.Invalidate();
		pathUiSet = false;
	}

	private void RenamePath()
	{
		PathItem p = CurPath; if (p == null) return;
		using (InputBox dlg = new InputBox("Rinomina tracciato", "Nome del tracciato", p.Name))
		{
			// Cancel or a blank name leaves the path untouched and records no undo step.
			if (dlg.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dlg.Value)) return;
			var b = PSnap(); int bi = doc.PathSel;
			p.Name = dlg.Value.Trim();
			PPush("Rinomina tracciato", b, bi);
			RefreshPathUi();
		}
	}

	private void DuplicatePath()
	{
		PathItem p = CurPath; if (p == null) return;
		var b = PSnap(); int bi = doc.PathSel;
		PathItem c = p.Clone();
		c.Name = p.Name + " copia"; c.Done = true;
		// The copy goes right after the original and becomes selected. With PathSel 2 it is
		// inserted at 3 and PathSel becomes 3, while the undo step keeps 2.
		doc.Paths.Insert(doc.PathSel + 1, c);
		doc.PathSel++;
		PClear();
		PPush("Duplica tracciato", b, bi);
		RefreshPathUi(); cv.Invalidate();
	}

	private void DeletePath()
	{
		PathItem p = CurPath; if (p == null) return;
		var b = PSnap(); int bi = doc.PathSel;
		doc.Paths.Remove(p);
		// The selection stays at the same index, which now holds the next path, clamped to the new
		// last one. Deleting index 2 of three paths gives min(2, 1) = 1, and deleting the only
		// path gives -1.
		doc.PathSel = Math.Min(bi, doc.Paths.Count - 1);
		PClear();
		PPush("Elimina tracciato", b, bi);
		RefreshPathUi(); cv.Invalidate();
	}

	private void TogglePathClosed()
	{
		PathItem p = CurPath; if (p == null) return;
		// Closing needs at least three nodes, but opening a closed path is always allowed.
		if (p.Nodes.Count < 3 && !p.Closed) { SetStatus("Servono almeno 3 nodi per chiudere il tracciato."); return; }
		var b = PSnap(); int bi = doc.PathSel;
		p.Closed = !p.Closed;
		p.Done = true;
		PPush(p.Closed ? "Chiudi tracciato" : "Apri tracciato", b, bi);
		RefreshPathUi(); cv.Invalidate();
	}

	public PhotoEditor(string[] args)
	{
		this.Text = "Nice Photo Editor";
		this.Icon = Res.AppIcon;
		this.BackColor = Th.Bg0;
		this.ForeColor = Th.Text;
		this.Font = Th.F9;
		this.Width = 1400; this.Height = 880;
		this.StartPosition = FormStartPosition.CenterScreen;
		this.KeyPreview = false;
		bSize = Cfg.GetInt("BrushSize", 30);
		// Hardness is saved as a percentage and kept as a fraction, so 70 becomes 0.7.
		bHard = Cfg.GetInt("BrushHard", 70) / 100f;
		bOpac = Cfg.GetInt("BrushOpac", 100);
		tol = Cfg.GetInt("Tolerance", 32);

		BuildUi();
		BuildLinkUi();
		StartLinkWatch();
		SetTool(TBrush);

		this.AllowDrop = true;
		this.DragEnter += OnDragEnter;
		this.DragDrop += OnDragDrop;

		FormClosing += OnClosing;

		// '--edit-linked' with an existing file opens it as linked; otherwise an existing first
		// argument is opened; otherwise the UI is just refreshed. Each choice runs on the Shown
		// event.
		if (args != null && args.Length >= 2 && args[0] == "--edit-linked" && File.Exists(args[1]))
			Shown += (s, e) => OpenLinked(args[1]);
		else if (args != null && args.Length > 0 && File.Exists(args[0]))
			Shown += (s, e) => OpenFile(args[0]);
		else
			Shown += (s, e) => UpdateAll();

		int wr = Cfg.GetInt("RightW", 322);
		// Overrides the 300 px set in BuildUi with the saved width, clamped to 260–520, so a saved
		// 600 gives 520.
		rightPanel.Width = Math.Max(260, Math.Min(520, wr));
	}

	private void BuildUi()
	{
		// area immagine
		cv = new CanvasCtl { Dock = DockStyle.Fill, AllowDrop = true };
		cv.Paint += CvPaint;
		cv.MouseDown += CvMouseDown;
		cv.MouseMove += CvMouseMove;
		cv.MouseUp += CvMouseUp;
		cv.MouseWheel += CvMouseWheel;
		cv.MouseLeave += (s, e) => { mouseIn = false; cv.Invalidate(); };
		cv.MouseEnter += (s, e) => cv.Focus();
		cv.Resize += (s, e) =>
		{
			if (doc != null && !cvInit) { /* mantieni */ }
			ClampView();
			cv.Invalidate();
		};
		cv.DragEnter += OnDragEnter;
		cv.DragDrop += OnDragDrop;

		rightPanel = new Panel { Dock = DockStyle.Right, Width = 300, BackColor = Th.Bg1, AutoScroll = true };
		BuildRight();
		toolPanel = new Panel { Dock = DockStyle.Left, Width = 52, BackColor = Th.Bg1, AutoScroll = true };
		BuildTools();
		statusBar = new Panel { Dock = DockStyle.Bottom, Height = 26, BackColor = Th.Bg2 };
		BuildStatus();
		optPanel = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Th.Bg1 };
		BuildOptions();
		header = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Th.Bg2 };
		BuildHeader();

		BuildCanvasHost();
		// Ordine di prelazione: dal piu esterno/basso al centro, altrimenti
		// il bordo centrale (cvHost) resta sopra e due figli lo sovrastano.
		this.Controls.Add(cvHost);               // 1
		this.Controls.Add(rightPanel);           // 2
		this.Controls.Add(toolPanel);            // 3
		this.Controls.Add(statusBar);            // 4
		this.Controls.Add(optPanel);             // 5
		this.Controls.Add(header);               // 6
		var splitR = new Splitter { Dock = DockStyle.Right, Width = 4, BackColor = Th.Bg0, MinSize = 220, MinExtra = 300 };
		splitR.SplitterMoved += (s, e) => Cfg.Set("RightW", rightPanel.Width);
		// WinForms docks from the highest child index down. Placing the splitter at index 1, just
		// above the fill host, makes it dock after the right panel and sit on that panel's left
		// edge. Moving it saves the panel width as RightW.
		this.Controls.Add(splitR); this.Controls.SetChildIndex(splitR, 1);
	}

	private void BuildCanvasHost()
	{
		cvHost = new Panel { Dock = DockStyle.Fill, BackColor = Th.Bg1 };
		cv.Dock = DockStyle.Fill;
		Panel corner = new Panel { Dock = DockStyle.Bottom, Height = 14, BackColor = Th.Bg1 };
		Panel cornerR = new Panel { Dock = DockStyle.Right, Width = 14, BackColor = Th.Bg1 };
		hs = new DarkScroll(false) { Dock = DockStyle.Fill };
		vs = new DarkScroll(true) { Dock = DockStyle.Right };
		corner.Controls.Add(hs); corner.Controls.Add(cornerR);
		cvHost.Controls.Add(cv); cvHost.Controls.Add(vs); cvHost.Controls.Add(corner);
		// At index 0 the canvas docks last and fills whatever the bottom strip and the vertical
		// bar leave.
		cv.BringToFront();
		hs.Scrolled += (s, e) =>
		{
			if (doc == null || syncingScroll) return;
			// This is the inverse of UpdateScrollbars: a value v sets the offset to width - 80 -
			// v. syncingScroll blocks this handler while the bars are being set.
			ox = cv.ClientSize.Width - 80 - (float)hs.Value;
			ClampView(); cv.Invalidate();
		};
		vs.Scrolled += (s, e) =>
		{
			if (doc == null || syncingScroll) return;
			oy = cv.ClientSize.Height - 80 - (float)vs.Value;
			ClampView(); cv.Invalidate();
		};
	}

	private void UpdateScrollbars()
	{
		if (doc == null || hs == null) return;
		syncingScroll = true;
		double vw = cv.ClientSize.Width, vh = cv.ClientSize.Height;
		double dw = doc.W * z, dh = doc.H * z;
		double m = 80;
		// The range is the scaled image plus a viewport on each side, minus two 80 px margins. A
		// 1000 px view over a 2000 px image at z 1 gives 2000 + 840 + 1000 = 3840, and ox 80 gives
		// position 840.
		hs.SetState(dw + (vw - 2 * m) + vw, vw, vw - m - ox);
		vs.SetState(dh + (vh - 2 * m) + vh, vh, vh - m - oy);
		syncingScroll = false;
	}

	private void BuildHeader()
	{
		// logo
		Bitmap logoBmp = null;
		try
		{
			using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("logo_scritta.png"))
			{
				// The image is copied because an Image loaded from a stream needs that stream kept
				// open, and the stream is disposed here. A missing resource or a load error leaves
				// the text label instead.
				if (s != null) using (Image im = Image.FromStream(s)) logoBmp = new Bitmap(im);
			}
		}
		catch { }
		int lx = 10;
		if (logoBmp != null)
		{
			int lh = 34;
			// The logo is scaled to 34 px tall keeping its aspect ratio, so a 300×60 logo becomes
			// 170 px wide.
			int lw = (int)((double)logoBmp.Width * lh / logoBmp.Height);
			header.Controls.Add(new PictureBox { Image = logoBmp, SizeMode = PictureBoxSizeMode.Zoom, Left = lx, Top = 6, Width = lw, Height = lh, BackColor = Color.Transparent });
			lx += lw + 14;
		}
		else
		{
			header.Controls.Add(new Label { Text = "Nice Photo Editor", Left = lx, Top = 8, Width = 200, Height = 30, Font = Th.F15B, ForeColor = Th.Accent });
			lx += 210;
		}
		menu = new MenuStrip { Dock = DockStyle.None, Left = lx, Top = 0, Height = 48, BackColor = Th.Bg2, ForeColor = Th.Text,
			Renderer = new DarkRenderer(), Font = Th.F9, AutoSize = false, GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(0) };
		BuildMenus();
		// With AutoSize off, the menu width is summed from each item's preferred width plus its 8
		// px right margin.
		int tot = 0;
		foreach (ToolStripItem it in menu.Items)
		{
			it.Margin = new Padding(0, 0, 8, 0);
			it.Padding = it.Text == "?" ? new Padding(9, 7, 9, 7) : new Padding(12, 7, 12, 7);
			it.AutoSize = true;
			tot += it.GetPreferredSize(Size.Empty).Width + 8;
		}
		menu.Width = tot + 8;
		header.Controls.Add(menu);
		var btnE = UI.Btn("Esporta per il web  ▸", 0, 8, 170, 32, Th.Accent, () => ExportWeb(), tips, "Esporta in PNG, JPEG o WebP ottimizzati per il web, con la dimensione stimata del file (Ctrl+Shift+E)", Th.F9B);
		btnE.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		btnE.Left = 1206;
		header.Controls.Add(btnE);
		header.Resize += (s, e) => { };
	}

	private ToolStripMenuItem NewMenuItem(string text)
	{
		return new ToolStripMenuItem(text) { ForeColor = Th.Text, BackColor = Th.Bg2 };
	}

	/// <summary>
	/// Adds an item that runs act on click, and returns it for further setup. Keys.None leaves it
	/// without a shortcut.
	/// </summary>
	private ToolStripMenuItem Item(ToolStripMenuItem parent, string text, Keys keys, Action act)
	{
		var it = NewMenuItem(text);
		if (keys != Keys.None) it.ShortcutKeys = keys;
		it.Click += (s, e) => act();
		parent.DropDownItems.Add(it);
		return it;
	}

	private void Sep(ToolStripMenuItem p)
	{
		p.DropDownItems.Add(new ToolStripSeparator());
	}
}
