using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The main window behind the licence check, driven through its own menus, keys and handlers.
sealed class Win : IDisposable
{
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "pe_win_tests");
    public readonly PhotoEditor F;

    public Win(params string[] args)
    {
        Directory.CreateDirectory(Dir);
        F = new PhotoEditor(args);
        F.Show();
        Pump(args.Length > 0 ? 100 : 10);
    }

    public Document Doc { get { return F.CurrentDoc; } }
    public Layer L { get { return Doc.Current; } }
    public string Status { get { return Get<Label>("statusLbl").Text; } }

    static Exception error;
    static Win() { Application.ThreadException += (s, e) => error = e.Exception; }

    // Runs the window's messages; an exception that a handler threw fails the test here.
    public static void Pump(int n = 10)
    {
        for (int i = 0; i < n; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(5); }
        Exception e = error; error = null;
        if (e != null) throw new Exception("handler failed", e);
    }

    public T Get<T>(string field) { return (T)typeof(PhotoEditor).GetField(field, All).GetValue(F); }
    public void Set(string field, object v) { typeof(PhotoEditor).GetField(field, All).SetValue(F, v); }
    public object Call(string method, params object[] a)
    {
        var m = typeof(PhotoEditor).GetMethods(All).First(x => x.Name == method && x.GetParameters().Length == a.Length);
        object r = m.Invoke(F, a);
        Pump(2);
        return r;
    }

    // Clicks a menu item by its path of texts, e.g. "Selezione", "Seleziona tutto".
    public void Menu(params string[] path)
    {
        ToolStripItemCollection items = Get<MenuStrip>("menu").Items;
        ToolStripMenuItem it = null;
        foreach (string p in path) { it = items.OfType<ToolStripMenuItem>().First(x => x.Text == p); items = it.DropDownItems; }
        it.PerformClick();
        Pump(5);
    }

    public void Key(Keys k)
    {
        var m = new Message();
        typeof(PhotoEditor).GetMethod("ProcessCmdKey", All).Invoke(F, new object[] { m, k });
        Pump(2);
    }

    // A press, moves and release on the canvas at image coordinates.
    public void Drag(MouseButtons b, params PointF[] pts)
    {
        Func<PointF, MouseEventArgs> ev = p => { PointF s = (PointF)Call("ImgToScr", p); return new MouseEventArgs(b, 1, (int)Math.Round(s.X), (int)Math.Round(s.Y), 0); };
        Call("CvMouseDown", null, ev(pts[0]));
        foreach (PointF p in pts.Skip(1)) Call("CvMouseMove", null, ev(p));
        Call("CvMouseUp", null, ev(pts[pts.Length - 1]));
    }

    static void X(string a) { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdotool", a) { UseShellExecute = false }).WaitForExit(); }

    // Holds a key down on the X server (as Native.KeyDown reads it) while act runs.
    public static void Hold(string key, Action act)
    {
        X("keydown " + key);
        try { Pump(2); act(); } finally { X("keyup " + key); Pump(2); }
    }

    // Clicks into a box on the X server and presses keys there as a user types, e.g. "ctrl+a 4 2 Tab".
    public static void Type(Control c, string keys)
    {
        Point p = c.PointToScreen(new Point(c.Width / 4, c.Height / 2));
        X("mousemove " + p.X + " " + p.Y + " click 1"); Pump(10);
        X("key --delay 30 " + keys); Pump(20);
    }

    // A key pressed in c as the program's message loop hands it on: first to
    // PreProcessControlMessage, which runs the shortcuts; true when they took it.
    public static bool KeyIn(Control c, Keys k)
    {
        c.Focus(); Pump(2);
        Message m = Message.Create(c.Handle, 0x100, (IntPtr)(int)k, IntPtr.Zero);
        bool taken = c.PreProcessControlMessage(ref m) == PreProcessControlState.MessageProcessed;
        Pump(2);
        return taken;
    }

    // Whether the screen shows light pixels, i.e. digits, in the left half of a number box.
    public static bool ShowsDigits(NumericUpDown n)
    {
        Pump(10);
        TextBox tb = n.Controls.OfType<TextBox>().Single();
        using (var b = new Bitmap(tb.Width / 2, tb.Height))
        using (Graphics g = Graphics.FromImage(b))
        {
            g.CopyFromScreen(tb.PointToScreen(Point.Empty), Point.Empty, b.Size);
            return Enumerable.Range(0, b.Width * b.Height).Any(i => b.GetPixel(i % b.Width, i / b.Width).GetBrightness() > 0.6);
        }
    }

    // Answers the next modal form of type T (a dialog, or a message box when T is Form) with
    // act, then closes it with r.
    public static void OnDialog<T>(Action<T> act, DialogResult r = DialogResult.OK) where T : Form
    {
        var t = new Timer { Interval = 30 };
        t.Tick += delegate
        {
            T f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Modal);
            if (f == null) return;
            t.Stop(); t.Dispose();
            if (act != null) act(f);
            f.DialogResult = r;
        };
        t.Start();
    }

    // Everything undo has to bring back: size, the composite shown, layers with their settings,
    // pixels and masks.
    public string State()
    {
        Func<Array, string> h = a => a == null ? "-" : Convert.ToBase64String(System.Security.Cryptography.MD5.Create().ComputeHash(
            a is int[] ? ((int[])a).SelectMany(BitConverter.GetBytes).ToArray() : (byte[])a));
        return Doc.W + "x" + Doc.H + " " + Doc.Cur + h(Doc.Comp) + string.Concat(Doc.Layers.Select(L => "|" + L.Name + L.Opacity + L.Blend + L.Visible + L.LockAlpha + L.MaskOn
            + (L.Drop != null && L.Drop.On) + (L.Inner != null && L.Inner.On) + (L.Linked != null) + h(L.Px) + h(L.Mask)));
    }

    // Runs a job, then checks that Annulla brings back the state before it and Ripeti the state
    // after it, pixel for pixel.
    public void UndoRedo(Action job, int steps = 1)
    {
        string before = State();
        job();
        string after = State();
        Assert.NotEqual(before, after);
        for (int i = 0; i < steps; i++) Menu("Modifica", "Annulla");
        Assert.Equal(before, State());
        for (int i = 0; i < steps; i++) Menu("Modifica", "Ripeti");
        Assert.Equal(after, State());
    }

    public static T Ctl<T>(Control parent, int index = 0) where T : Control { return parent.Controls.OfType<T>().ElementAt(index); }

    public static string Png(string name, int w, int h, Func<int, int, Color> c)
    {
        Directory.CreateDirectory(Dir);
        string p = Path.Combine(Dir, name);
        var px = new int[w * h];
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) px[y * w + x] = c(x, y).ToArgb();
        File.WriteAllBytes(p, PngEnc.Encode(px, w, h, false));
        return p;
    }

    public void Dispose()
    {
        if (Doc != null) Doc.Dirty = false;
        F.Close(); F.Dispose();
        Pump(2);
    }
}
