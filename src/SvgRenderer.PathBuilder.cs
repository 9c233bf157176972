/*
 * Parses an SVG path data string into a GraphicsPath made only of lines and cubic Béziers. Parse
 * moves a shared cursor through the string with small tokenizer helpers, dispatches each command
 * letter, and turns relative coordinates into absolute ones using the current point. The drawing
 * helpers all update shared state: the current point, the subpath start, the last control point
 * and the tag of the last command. Smooth S and T commands read that state to mirror the previous
 * control point. Quadratic curves and elliptical arcs become cubics before they are added to the
 * path.
 */
using System;
using System.IO.Compression;
using System.Globalization;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;

/// Parser di path SVG (comandi d, M m L l H h V v C c S s Q q T t A a Z z) in GraphicsPath,
/// con gestione corretta di archi ellittici (conversione endpoint->centro e segmentazione).
internal partial class SvgRenderer {
    /// <summary>
    /// Each instance is used for one Parse call, because the cursor and pen state live in its
    /// fields.
    /// </summary>
    private class PathBuilder {
        /// <summary>
        /// The path being built; Parse returns this object.
        /// </summary>
        public GraphicsPath P = new GraphicsPath();
        /// <summary>
        /// cx,cy is the current point; sx,sy is the start of the open subpath, which Close returns
        /// to; lcx,lcy is the last control point, which S and T mirror.
        /// </summary>
        private double cx, cy, sx, sy, lcx, lcy;
        /// <summary>
        /// S mirrors lcx/lcy only after C or S, and T only after Q or T; after any other tag the
        /// current point is used as the first control point.
        /// </summary>
        private char lastCmd = ' ';
        /// <summary>
        /// True from MoveTo until Close; a drawing command on a closed figure first calls MoveTo at
        /// the current point, so a figure drawn after Z starts at the closed subpath's start.
        /// </summary>
        private bool open;
        // tokenizer
        private string s;
        /// <summary>
        /// i is the read position in s and n is its length; every tokenizer method advances i.
        /// </summary>
        private int i, n;
        /// <summary>
        /// Commas count as whitespace, so "10,20", "10 20" and "10,,20" all read as two numbers.
        /// </summary>
        private void Skip() { while (i < n && (char.IsWhiteSpace(s[i]) || s[i] == ',')) i++; }
        /// <summary>
        /// Looks only at the first character, so a number may begin with a sign or a bare dot, as
        /// in ".5".
        /// </summary>
        private bool HasNum() { Skip(); return i < n && (char.IsDigit(s[i]) || s[i] == '-' || s[i] == '+' || s[i] == '.'); }
        /// <summary>
        /// Reads a sign, then digits with at most one dot, so "1.5.5" reads as 1.5 and then .5, and
        /// "-1.5e3" reads as -1500.
        /// </summary>
        private double Num() {
            Skip(); int st = i;
            if (i < n && (s[i] == '-' || s[i] == '+')) i++;
            bool dot = false;
            while (i < n && (char.IsDigit(s[i]) || (s[i] == '.' && !dot))) { if (s[i] == '.') dot = true; i++; }
            // The exponent is taken only when a digit follows 'e', either directly or after a
            // sign; otherwise the 'e' stays in the input for the main loop, which reads it as a
            // letter.
            if (i < n && (s[i] == 'e' || s[i] == 'E') && (i + 1 < n) && (char.IsDigit(s[i + 1]) || ((s[i + 1] == '-' || s[i + 1] == '+') && i + 2 < n && char.IsDigit(s[i + 2])))) {
                // Steps over 'e' and the sign or first digit, then reads the remaining digits.
                i += 2; while (i < n && char.IsDigit(s[i])) i++;
            }
            double v;
            // When nothing was read or parsing fails, the result is 0, so a missing argument
            // becomes 0 and throws no exception.
            return (i > st) && double.TryParse(s.Substring(st, i - st), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
        }
        /// <summary>
        /// Arc flags may be written without separators: in "a1 1 0 00 10 10" the two flags are read
        /// one character each as 0 and 0, and then x and y are 10 and 10.
        /// </summary>
        private double Flag() { Skip(); if (i < n && (s[i] == '0' || s[i] == '1')) return s[i++] - '0'; return Num(); }
        /// <summary>
        /// evenOdd selects FillMode.Alternate for evenodd filling and Winding for nonzero.
        /// </summary>
        public static GraphicsPath Parse(string d, bool evenOdd) {
            var pb = new PathBuilder();
            pb.P.FillMode = evenOdd ? FillMode.Alternate : FillMode.Winding;
            // A null d gives an empty path.
            pb.s = d ?? ""; pb.n = pb.s.Length; pb.i = 0;
            // cmd persists between iterations, so extra numbers after a command repeat that
            // command with no new letter.
            char cmd = ' ';
            while (true) {
                pb.Skip();
                if (pb.i >= pb.n) break;
                char c = pb.s[pb.i];
                // Z or z closes the figure at once and takes no arguments, so the loop moves on
                // without reading numbers.
                if (char.IsLetter(c)) { cmd = c; pb.i++; if (cmd == 'Z' || cmd == 'z') { pb.Close(); continue; } }
                else if (cmd == ' ' || !pb.HasNum()) { pb.i++; continue; }   // formati esotici: salto il carattere
                // An unknown letter clears cmd, so the numbers after it are skipped one character
                // at a time until a known letter appears.
                if ("MmLlHhVvCcSsQqTtAa".IndexOf(cmd) < 0) { cmd = ' '; continue; }
                bool rel = char.IsLower(cmd); char CMD = char.ToUpper(cmd);
                // Records the cursor so the loop can tell whether the command read any input.
                int before = pb.i;
                switch (CMD) {
                    case 'M': {
                            double x = pb.Num(), y = pb.Num(); if (rel) { x += pb.cx; y += pb.cy; }
                            // By the SVG rule, coordinate pairs after a moveto are implicit
                            // linetos: "M0 0 10 10" moves to 0,0 and draws a line to 10,10, and
                            // lowercase m gives relative l.
                            pb.MoveTo(x, y); cmd = rel ? 'l' : 'L'; break;
                        }
                    case 'L': { double x = pb.Num(), y = pb.Num(); if (rel) { x += pb.cx; y += pb.cy; } pb.LineTo(x, y); break; }
                    case 'H': { double x = pb.Num(); if (rel) x += pb.cx; pb.LineTo(x, pb.cy); break; }
                    case 'V': { double y = pb.Num(); if (rel) y += pb.cy; pb.LineTo(pb.cx, y); break; }
                    case 'C': {
                            double x1 = pb.Num(), y1 = pb.Num(), x2 = pb.Num(), y2 = pb.Num(), x = pb.Num(), y = pb.Num();
                            if (rel) { x1 += pb.cx; y1 += pb.cy; x2 += pb.cx; y2 += pb.cy; x += pb.cx; y += pb.cy; }
                            pb.CubicTo(x1, y1, x2, y2, x, y, 'C'); break;
                        }
                    case 'S': {
                            double x2 = pb.Num(), y2 = pb.Num(), x = pb.Num(), y = pb.Num();
                            if (rel) { x2 += pb.cx; y2 += pb.cy; x += pb.cx; y += pb.cy; }
                            double x1 = pb.cx, y1 = pb.cy;
                            // Mirrors the previous second control point about the current point: a
                            // C that ended at (10,0) with control (8,2) gives a first control
                            // point of (12,-2).
                            if (pb.lastCmd == 'C' || pb.lastCmd == 'S') { x1 = 2 * pb.cx - pb.lcx; y1 = 2 * pb.cy - pb.lcy; }
                            pb.CubicTo(x1, y1, x2, y2, x, y, 'S'); break;
                        }
                    case 'Q': {
                            double x1 = pb.Num(), y1 = pb.Num(), x = pb.Num(), y = pb.Num();
                            if (rel) { x1 += pb.cx; y1 += pb.cy; x += pb.cx; y += pb.cy; }
                            pb.QuadTo(x1, y1, x, y, 'Q'); break;
                        }
                    case 'T': {
                            double x = pb.Num(), y = pb.Num();
                            if (rel) { x += pb.cx; y += pb.cy; }
                            double x1 = pb.cx, y1 = pb.cy;
                            // Mirrors the previous quadratic control point, which QuadTo stores in
                            // lcx/lcy, in the same way.
                            if (pb.lastCmd == 'Q' || pb.lastCmd == 'T') { x1 = 2 * pb.cx - pb.lcx; y1 = 2 * pb.cy - pb.lcy; }
                            pb.QuadTo(x1, y1, x, y, 'T'); break;
                        }
                    case 'A': {
                            // The arguments are rx, ry, x-axis rotation in degrees, large-arc
                            // flag, sweep flag, x and y; only the endpoint is made absolute for a
                            // relative arc.
                            double rx = pb.Num(), ry = pb.Num(), rot = pb.Num(), la = pb.Flag(), sw = pb.Flag(), x = pb.Num(), y = pb.Num();
                            if (rel) { x += pb.cx; y += pb.cy; }
                            pb.ArcTo(rx, ry, rot, la != 0, sw != 0, x, y); break;
                        }
                }
                // A command that read nothing, such as one facing a stray character, still moves
                // the cursor one step, so the loop cannot stall.
                if (pb.i == before) pb.i++;   // in caso di comando malformato non resto fermo
            }
            return pb.P;
        }
        /// <summary>
        /// StartFigure keeps the new subpath from joining the previous one.
        /// </summary>
        private void MoveTo(double x, double y) { P.StartFigure(); cx = sx = x; cy = sy = y; lastCmd = 'M'; open = true; }
        /// <summary>
        /// Coordinates become float here because GraphicsPath stores single precision, while the
        /// pen state stays double.
        /// </summary>
        private void LineTo(double x, double y) { if (!open) MoveTo(cx, cy); P.AddLine((float)cx, (float)cy, (float)x, (float)y); cx = x; cy = y; lastCmd = 'L'; }
        private void CubicTo(double x1, double y1, double x2, double y2, double x, double y, char tag = 'C') {
            if (!open) MoveTo(cx, cy);
            P.AddBezier((float)cx, (float)cy, (float)x1, (float)y1, (float)x2, (float)y2, (float)x, (float)y);
            // lcx/lcy keep the second control point, which a following S mirrors.
            lcx = x2; lcy = y2; cx = x; cy = y; lastCmd = tag;
        }
        private void QuadTo(double x1, double y1, double x, double y, char tag = 'Q') {
            // Turns the quadratic into a cubic: each cubic control point lies 2/3 of the way
            // toward the quadratic control. From (0,0) with control (3,3) to (6,0), this gives
            // (2,2) and (4,2).
            CubicTo(cx + 2.0 / 3 * (x1 - cx), cy + 2.0 / 3 * (y1 - cy), x + 2.0 / 3 * (x1 - x), y + 2.0 / 3 * (y1 - y), x, y);
            // Replaces the cubic control point and the 'C' tag that CubicTo stored, so a following
            // T mirrors the quadratic control point.
            lcx = x1; lcy = y1; lastCmd = tag;
        }
        /// <summary>
        /// Does nothing when no figure is open, so "ZZ" closes only once; otherwise the current
        /// point returns to the subpath start.
        /// </summary>
        private void Close() { if (open) { P.CloseFigure(); cx = sx; cy = sy; open = false; lastCmd = 'Z'; } }

        /// Arco SVG (endpoint parametrization -> center, poi segmentato in cubiche).
        private void ArcTo(double rx, double ry, double rotDeg, bool large, bool sweep, double x, double y) {
            // An arc can begin a figure, like the other drawing commands.
            if (!open) MoveTo(cx, cy);
            // When the endpoint equals the current point, the arc is omitted, as SVG requires.
            if (Math.Abs(x - cx) < 1e-9 && Math.Abs(y - cy) < 1e-9) return;   // endpoint == start: nulla
            rx = Math.Abs(rx); ry = Math.Abs(ry);
            // A zero radius makes the arc a straight line, as SVG specifies.
            if (rx < 1e-9 || ry < 1e-9) { LineTo(x, y); return; }             // raggio zero: segmento
            double phi = rotDeg * Math.PI / 180.0, cp = Math.Cos(phi), sp = Math.Sin(phi);
            double dx = (cx - x) / 2, dy = (cy - y) / 2;
            // First step of the endpoint-to-centre conversion: half the chord, rotated into the
            // ellipse's own axes.
            double x1p = cp * dx + sp * dy, y1p = -sp * dx + cp * dy;
            double lam = x1p * x1p / (rx * rx) + y1p * y1p / (ry * ry);
            // lam > 1 means the radii are too small to reach the endpoint, so both are scaled by
            // sqrt(lam). From (0,0) to (4,0) with rx=ry=1: x1p=-2, lam=4, and the radii become 2.
            if (lam > 1) { double s2 = Math.Sqrt(lam); rx *= s2; ry *= s2; }
            double num = rx * rx * ry * ry - rx * rx * y1p * y1p - ry * ry * x1p * x1p;
            double den = rx * rx * y1p * y1p + ry * ry * x1p * x1p;
            // There are two possible centres; the large-arc and sweep flags choose one by the sign
            // of the root, which is negative when the flags are equal.
            double sign = (large == sweep) ? -1 : 1;
            // Max(0, …) stops a slightly negative ratio from rounding, after the radii were
            // scaled, from turning into NaN.
            double co = sign * Math.Sqrt(Math.Max(0, num / den));
            double cxp = co * rx * y1p / ry, cyp = -co * ry * x1p / rx;
            // Rotates the centre back by phi and moves it to the chord midpoint to get user
            // coordinates.
            double ccx = cp * cxp - sp * cyp + (cx + x) / 2, ccy = sp * cxp + cp * cyp + (cy + y) / 2;
            // angoli start/sweep
            Func<double, double, double, double, double> ang = (ux, uy, vx, vy) => Math.Atan2(ux * vy - uy * vx, ux * vx + uy * vy);
            double th1 = ang(1, 0, (x1p - cxp) / rx, (y1p - cyp) / ry);
            double dth = ang((x1p - cxp) / rx, (y1p - cyp) / ry, (-x1p - cxp) / rx, (-y1p - cyp) / ry);
            // A zero sweep flag needs a negative angle and a sweep of one needs a positive angle,
            // so a full turn is added or removed to match.
            if (!sweep && dth > 0) dth -= 2 * Math.PI;
            else if (sweep && dth < 0) dth += 2 * Math.PI;
            // Splits the arc into pieces of at most 90°: 270° gives 3 pieces. The small epsilon
            // keeps exactly 90° as one piece.
            int segs = (int)Math.Ceiling(Math.Abs(dth) / (Math.PI / 2) - 1e-9);
            double delta = dth / segs;
            // Handle length of the standard cubic that approximates a circular arc of angle delta:
            // for 90° it is about 0.5523.
            double t = 4.0 / 3.0 * Math.Tan(delta / 4);
            double px = cx, py = cy;
            // Maps a point on the unit circle onto the ellipse: scale by rx and ry, rotate by phi,
            // then move to the centre.
            Func<double, double, double[]> pt = (ux, uy) => new[] { cp * rx * ux - sp * ry * uy + ccx, sp * rx * ux + cp * ry * uy + ccy };
            for (int k = 0; k < segs; k++) {
                double a1 = th1 + k * delta, a2 = a1 + delta;
                double c1, s1_, c2, s2_;
                c1 = Math.Cos(a1); s1_ = Math.Sin(a1); c2 = Math.Cos(a2); s2_ = Math.Sin(a2);
                // The control points are the segment ends pushed along their tangents by t,
                // forward at the start and backward at the end.
                double e1x = c1 - t * s1_, e1y = s1_ + t * c1;
                double e2x = c2 + t * s2_, e2y = s2_ - t * c2;
                var p1 = pt(e1x, e1y); var p2 = pt(e2x, e2y); var p3 = pt(c2, s2_);
                // The last piece ends exactly on the requested endpoint, so rounding leaves no gap
                // before the next command.
                if (k == segs - 1) { p3[0] = x; p3[1] = y; }  // assorbo l'errore dell'ultimo segmento
                P.AddBezier((float)px, (float)py, (float)p1[0], (float)p1[1], (float)p2[0], (float)p2[1], (float)p3[0], (float)p3[1]);
                px = p3[0]; py = p3[1];
            }
            // lcx/lcy are left as they were, and the 'A' tag makes a following S or T use the
            // current point as its first control point.
            cx = x; cy = y; lastCmd = 'A';
        }
    }
}
