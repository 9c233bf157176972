/*
 * Builds RefineDialog, StyleDialog and LevelsDialog directly, sets their controls in code, and
 * checks that each change reaches the preview callback and the dialog's result properties.
 * Controls are found by type and position, so the tests depend on the order in which each dialog
 * adds them.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class DialogTests
{
    [Fact]
    public void Refine_ControlsRefinePreviewAndFinal()
    {
        int W = 40, H = 30; byte[] m = new byte[W * H];
        // A 20x14 fully selected rectangle at (10,8), the same one passed in as the bounds.
        for (int y = 8; y < 22; y++) for (int x = 10; x < 30; x++) m[y * W + x] = 255;
        byte[] got = null;
        using (var d = new RefineDialog(m, W, H, new Rectangle(10, 8, 20, 14), a => got = a))
        {
            NumericUpDown[] nums = d.Controls.OfType<NumericUpDown>().ToArray(); // shift, smooth, feather, contrast
            nums[0].Value = 3; nums[2].Value = 2;
            // Each value change calls the preview callback at once with the same result that
            // RefineMask gives for those parameters directly.
            Assert.Equal(Img.RefineMask(m, W, H, 3, 0, 2, 0), got);
            Assert.Equal(got, d.Final());
            // A positive shift grows the mask, so its byte sum rises.
            Assert.True(got.Sum(b => (int)b) > m.Sum(b => (int)b));
            // The slider drives its number box and the preview too.
            d.Controls.OfType<Slim>().First().Value = -3;
            Assert.Equal(-3, nums[0].Value);
            Assert.Equal(Img.RefineMask(m, W, H, -3, 0, 2, 0), got);
            d.Controls.OfType<ComboBox>().Single().SelectedIndex = 3;
            d.Controls.OfType<CheckBox>().Single().Checked = true;
            Assert.Equal(3, d.Output); Assert.True(d.Decontaminate);
        }
    }

    [Fact]
    public void Style_EditsCopiesOfBothShadowsAndPreviews()
    {
        var inner = new ShadowFx { On = true, Opacity = 80 };
        ShadowFx pd = null, pi = null;
        using (var d = new StyleDialog(null, inner, (a, b) => { pd = a; pi = b; }))
        {
            // A null drop shadow becomes a fresh one that is off, and the inner shadow is a
            // separate copy with the same opacity.
            Assert.False(d.Drop.On); Assert.NotSame(inner, d.Inner); Assert.Equal(80, d.Inner.Opacity);
            d.Controls.OfType<CheckBox>().First().Checked = true;           // Ombra esterna
            NumericUpDown[] nums = d.Controls.OfType<NumericUpDown>().ToArray(); // 5 per shadow, drop first
            // With five boxes per shadow, index 0 is the drop opacity and index 9 is the inner
            // size.
            nums[0].Value = 40; nums[9].Value = 25;
            d.Controls.OfType<ComboBox>().Last().SelectedIndex = 2;
            Assert.Same(d.Drop, pd); Assert.Same(d.Inner, pi);
            Assert.True(pd.On); Assert.Equal(40, pd.Opacity); Assert.Equal(25, pi.Size); Assert.Equal(2, pi.Blend);
            Assert.Equal(10, inner.Size); Assert.Equal(1, inner.Blend);     // the caller's undo copy is untouched
        }
    }

    /// <summary>
    /// Sets a handle, then raises the bar's private Changed event through reflection. It needs at
    /// least one subscriber, because an event field with no handlers is null.
    /// </summary>
    internal static void Move(LevelsBar b, Action<LevelsBar> set)
    {
        set(b);
        ((EventHandler)typeof(LevelsBar).GetField("Changed", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(b))(b, EventArgs.Empty);
    }

    [Fact]
    public void Levels_HandlesEditTheChosenChannel()
    {
        int[][] hist = Enumerable.Range(0, 4).Select(_ => new int[256]).ToArray();
        Func<int, int> got = null;
        using (var d = new LevelsDialog(hist, f => got = f))
        {
            LevelsBar[] bars = d.Controls.OfType<LevelsBar>().ToArray(); // input, output
            // Channel 0 is shown first. All-zero histograms are enough here, since only the
            // handles are tested.
            Assert.Same(hist[0], bars[0].Hist); Assert.True(d.Model.IsIdentity);
            d.Controls.OfType<ComboBox>().Single().SelectedIndex = 1;         // Rosso
            Assert.Same(hist[1], bars[0].Hist);
            Move(bars[0], b => b.Lo = 100);
            Move(bars[1], b => b.Hi = 200);
            // Only channel 1's entries change; InB[0] stays 0.
            Assert.Equal(new[] { 0, 100 }, new[] { d.Model.InB[0], d.Model.InB[1] });
            Assert.Equal(200, d.Model.OutW[1]); Assert.False(d.Model.IsIdentity);
            // Red below 100 goes to 0, red 255 to 200; green and blue are untouched.
            Assert.Equal(unchecked((int)0xFF00C8C8), got(unchecked((int)0xFF64C8C8)));
            Assert.Equal(unchecked((int)0xFFC8C8C8), got(unchecked((int)0xFFFFC8C8)));
            d.Controls.OfType<ComboBox>().Single().SelectedIndex = 0;
            // Returning to channel 0 shows its own untouched handles, so each channel keeps
            // separate settings.
            Assert.Equal(0, bars[0].Lo); Assert.Equal(255, bars[1].Hi);
        }
    }
}
