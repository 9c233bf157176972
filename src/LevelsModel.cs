/*
 * Holds levels settings for a master channel and for red, green and blue. ToFunc turns them into
 * 256-entry tables, running each colour channel's table and then the master table. It returns a
 * function that remaps a packed ARGB pixel while keeping its alpha. IsIdentity reports whether
 * every setting is at its neutral value.
 */
using System;
using System.Windows.Forms;

/// <summary>
/// Modello della regolazione Livelli: 4 canali (0=Maestro, 1=R, 2=G, 3=B), ognuno con
/// intervallo d'ingresso [inB,inW], gamma, e intervallo d'uscita [outB,outW].
/// Viene convertito in tabelle LUT (256 valori per canale).
/// </summary>
class LevelsModel {
    public int[] InB = new int[4];
    public int[] InW = { 255, 255, 255, 255 };
    public int[] OutB = new int[4];
    public int[] OutW = { 255, 255, 255, 255 };
    public double[] Gamma = { 1, 1, 1, 1 };

    private static int[] Lut(int inB, int inW, double gamma, int outB, int outW) {
        int[] t = new int[256];
        // Max(1, ...) avoids dividing by zero when the white point is at or below the black point.
        double den = Math.Max(1, inW - inB);
        for (int i = 0; i < 256; i++) {
            double v = Math.Max(0, Math.Min(1, (i - inB) / den));
            // The exponent is 1/gamma. With gamma 2, input 64 normalises to 0.251, whose square
            // root 0.501 gives 128, matching where LevelsBar draws the gray handle.
            v = Math.Pow(v, 1.0 / Math.Max(0.05, gamma));
            t[i] = (int)Math.Max(0, Math.Min(255, Math.Round(outB + v * (outW - outB))));
        }
        return t;
    }

    public Func<int, int> ToFunc() {
        int[] master = Lut(InB[0], InW[0], Gamma[0], OutB[0], OutW[0]);
        int[][] ch = new int[3][];
        for (int c = 0; c < 3; c++) {
            int[] t = Lut(InB[c + 1], InW[c + 1], Gamma[c + 1], OutB[c + 1], OutW[c + 1]);
            ch[c] = new int[256];
            // Each channel's table output is looked up in the master table, so the channel curve
            // applies first.
            for (int i = 0; i < 256; i++) ch[c][i] = master[t[i]];
        }
        int[] lr = ch[0], lg = ch[1], lb = ch[2];
        return delegate(int p) {
            // The alpha byte is kept as is, and red, green and blue are read from bits 16, 8 and
            // 0.
            int a = p & unchecked((int)0xFF000000);
            return a | lr[(p >> 16) & 255] << 16 | lg[(p >> 8) & 255] << 8 | lb[p & 255];
        };
    }

    public bool IsIdentity {
        get {
            for (int c = 0; c < 4; c++) {
                // A gamma within 0.005 of 1 counts as neutral.
                if (InB[c] != 0 || InW[c] != 255 || OutB[c] != 0 || OutW[c] != 255 || Math.Abs(Gamma[c] - 1) > .005) return false;
            }
            return true;
        }
    }
}
