/*
 * Checks punching shear at a column support of a footing and, when the check fails, searches for
 * punching stirrups or a shear cap under the footing. Check probes the footing around the column
 * to find which of the four sides are open and builds the critical perimeter with Make. It then
 * compares the largest corner stress that Vmax finds over all load keys with φ·vc from Vc, and
 * tries Stirrups before Cap unless the remedy is "cap". The code sees the footing only through
 * callbacks: inside tests a point, edgeAt gives the footing edge coordinate for a side (0 west, 1
 * east, 2 south, 3 north), and soilQ gives the mean soil pressure over a rectangle for a load key.
 * All results, including the chosen remedy and its texts, are written into one FdPunchResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// Result of FdPunch.Check for one support. Fields left at their defaults mean that stage was never
/// reached; for example, a "Beam action" result has zero B0 and Ratio.
/// </summary>
public class FdPunchResult
{
    public FdSupport S;
    public string Kind = "";        // برای نمایش
    /// <summary>
    /// B0 is the critical perimeter length, and Vu is the net punching force of the governing key
    /// (column axial force minus the soil reaction inside the perimeter). Vmax is the largest
    /// corner stress, PhiVc is 0.75·vc in the same units, and Ratio = Vmax / PhiVc.
    /// </summary>
    public double B0, D, Vu, Vmax, PhiVc, Ratio;
    /// <summary>
    /// Fractions of the unbalanced moment carried by eccentric shear, about the X and Y axes, taken
    /// from Make.
    /// </summary>
    public double GvX, GvY;
    public string Combo = "";
    // خاموت و کتیبهٔ برشی
    public int StirLegs, StirDia, StirLines;
    /// <summary>
    /// StirS is the line spacing in mm, and StirZone is the distance in m of the last stirrup line
    /// from the column face. AvS is the stirrup area per spacing in mm²/mm, and OuterRatio is the
    /// ratio of the unreinforced section beyond that line.
    /// </summary>
    public double StirS, StirZone, AvS, OuterRatio;
    public double CapDepth;           // عمقِ کتیبه زیرِ کفِ پی [m]
    public double CapX0, CapY0, CapX1, CapY1; // کرانِ کتیبه [m]
    /// <summary>
    /// Ratios of the section beside the column (at footing plus cap depth) and of the section
    /// around the cap edge.
    /// </summary>
    public double CapInner, CapOuter;
    public string SafeLocation = "";     // شکلِ بحرانی (Edge 1..4 / Corner 1..4 / Interior / Auto)
    public double SafeRatio = double.NaN;
    public string SafeStatus = "";
    public string Remedy = "";           // "" | None | Cap | Stirrups
    public double Final;                 // نسبتِ نهایی پس از اصلاح
    public string RemedyText = "";       // توضیح فارسی
    public string RemedyLatin = "";      // متن Latin
}

public static class FdPunch
{
    /// <summary>برای هر ضلع (غرب، شرق، جنوب، شمال)، true اگر بیرونِ پی باشد.</summary>
    public static bool[] OpenSides(FdSupport s, double d, Func<double, double, bool> inside)
    {
        // Each probe sits 5 mm beyond the d/2 critical line. A footing edge that lies exactly on
        // the critical perimeter therefore counts as open.
        double ex = s.Cx / 2 + d / 2 + 0.005, ey = s.Cy / 2 + d / 2 + 0.005;
        return new[]
        {
            !inside(s.X - ex, s.Y), !inside(s.X + ex, s.Y),
            !inside(s.X, s.Y - ey), !inside(s.X, s.Y + ey),
        };
    }

    /// <summary>
    /// Uses the same four probes as OpenSides, but around any rectangle, at its mid-sides and
    /// offset a + 5 mm. Used for the sections around stirrup zones and cap edges.
    /// </summary>
    private static bool[] OpenAt(double lx0, double ly0, double lx1, double ly1, double a, Func<double, double, bool> inside)
    {
        double mx = (lx0 + lx1) / 2, my = (ly0 + ly1) / 2, off = a + 0.005;
        return new[]
        {
            !inside(lx0 - off, my), !inside(lx1 + off, my),
            !inside(mx, ly0 - off), !inside(mx, ly1 + off),
        };
    }

    /// <summary>شکلِ بحرانی: Interior، Edge 1..4، Corner 1..4 یا Auto.</summary>
    public static string SafeLocation(bool[] open)
    {
        bool w = open[0], e = open[1], s = open[2], n = open[3];
        int c = open.Count(b => b);
        if (c == 0) return "Interior";
        // With one open side, the label names that side: south gives Edge 1, east Edge 2, north
        // Edge 3 and west Edge 4.
        if (c == 1)
        {
            if (s) return "Edge 1";
            if (e) return "Edge 2";
            if (n) return "Edge 3";
            return "Edge 4";
        }
        // Two open sides make a corner only when one is west/east and the other south/north:
        // west+south is Corner 1, east+south Corner 2, east+north Corner 3, west+north Corner 4.
        // Opposite pairs and three or more open sides fall through to "Auto".
        if (c == 2 && ((w || e) && (s || n)))
        {
            if (!w && !s) return "Corner 3";
            if (!w) return "Corner 2";
            if (!s) return "Corner 4";
            return "Corner 1";
        }
        return "Auto";
    }

    /// <summary>
    /// Segments are axis-aligned, so the sum of both coordinate differences is the true length.
    /// </summary>
    private class Seg { public double X1, Y1, X2, Y2; public double L => Math.Abs(X2 - X1) + Math.Abs(Y2 - Y1); public bool AlongX => Math.Abs(Y2 - Y1) < 1e-9; }

    /// <summary>
    /// Critical section data: perimeter segments, their centroid (Cx, Cy), the moment terms Jx and
    /// Jy, the enclosed rectangle Xl..Xr × Yb..Yt with its Area and centre (Ax, Ay), and the code
    /// parameters αs and β.
    /// </summary>
    private class Sec
    {
        public List<Seg> Segs = new List<Seg>();
        public double B0, Cx, Cy, Jx, Jy, Gvx, Gvy;
        public double Xl, Xr, Yb, Yt, Area, Ax, Ay, D, Beta;
        public int AlphaS;
        public List<double[]> Corners;
    }

    private static Sec Make(double lx0, double ly0, double lx1, double ly1, double a, double d, bool[] open,
        Func<int, double> edgeAt)
    {
        double xl = lx0 - a, xr = lx1 + a, yb = ly0 - a, yt = ly1 + a;
        // On an open side, the boundary moves in to the footing edge when that edge is nearer than
        // a, but never past the loaded face. Example: face at x = 2.0, a = 0.3, edge at 1.85 gives
        // xl = max(1.7, 1.85) = 1.85.
        if (open[0]) xl = Math.Min(lx0, Math.Max(xl, edgeAt(0)));
        if (open[1]) xr = Math.Max(lx1, Math.Min(xr, edgeAt(1)));
        if (open[2]) yb = Math.Min(ly0, Math.Max(yb, edgeAt(2)));
        if (open[3]) yt = Math.Max(ly1, Math.Min(yt, edgeAt(3)));
        var sec = new Sec { Xl = xl, Xr = xr, Yb = yb, Yt = yt, D = d };
        if (!open[2]) sec.Segs.Add(new Seg { X1 = xl, Y1 = yb, X2 = xr, Y2 = yb });
        if (!open[3]) sec.Segs.Add(new Seg { X1 = xl, Y1 = yt, X2 = xr, Y2 = yt });
        if (!open[0]) sec.Segs.Add(new Seg { X1 = xl, Y1 = yb, X2 = xl, Y2 = yt });
        if (!open[1]) sec.Segs.Add(new Seg { X1 = xr, Y1 = yb, X2 = xr, Y2 = yt });
        // With every side open there is no perimeter, and the caller receives null.
        if (sec.Segs.Count == 0) return null;
        sec.B0 = sec.Segs.Sum(q => q.L);
        // The centroid is of the perimeter lines weighted by length, not of the enclosed area, so
        // it shifts towards the closed sides for edge and corner sections.
        sec.Cx = sec.Segs.Sum(q => q.L * (q.X1 + q.X2) / 2) / sec.B0;
        sec.Cy = sec.Segs.Sum(q => q.L * (q.Y1 + q.Y2) / 2) / sec.B0;
        foreach (var q in sec.Segs)
        {
            double x1 = q.X1 - sec.Cx, x2 = q.X2 - sec.Cx, y1 = q.Y1 - sec.Cy, y2 = q.Y2 - sec.Cy;
            // A segment along X adds its x-spread d(x2³−x1³)/3 plus L·d³/12 to Jy, and d·L·y1² to
            // Jx. Segments along Y swap these roles.
            if (q.AlongX) { sec.Jy += d * (Math.Pow(x2, 3) - Math.Pow(x1, 3)) / 3 + q.L * d * d * d / 12; sec.Jx += d * q.L * y1 * y1; }
            else { sec.Jx += d * (Math.Pow(y2, 3) - Math.Pow(y1, 3)) / 3 + q.L * d * d * d / 12; sec.Jy += d * q.L * x1 * x1; }
        }
        sec.Jx = Math.Abs(sec.Jx); sec.Jy = Math.Abs(sec.Jy);
        double W = xr - xl, H = yt - yb;
        // γ = 1 − 1/(1 + 2⁄3·sqrt(·)). gvx روی ممانِ حول محور X و gvy حول Y.
        sec.Gvy = 1 - 1 / (1 + (2.0 / 3.0) * Math.Sqrt(W / H));
        sec.Gvx = 1 - 1 / (1 + (2.0 / 3.0) * Math.Sqrt(H / W));
        // Area covers the whole enclosed rectangle, including parts clipped to a footing edge;
        // Vmax subtracts the soil reaction over it.
        sec.Area = W * H;
        sec.Ax = (xl + xr) / 2; sec.Ay = (yb + yt) / 2;
        // αs is 40 with four sides, 30 with three and 20 with two or fewer.
        sec.AlphaS = sec.Segs.Count >= 4 ? 40 : (sec.Segs.Count == 3 ? 30 : 20);
        double a1 = lx1 - lx0, b1 = ly1 - ly0;
        // β is the long-to-short side ratio of the loaded area. The 1e-6 floor keeps a zero-width
        // side from dividing by zero.
        sec.Beta = Math.Max(a1, b1) / Math.Max(1e-6, Math.Min(a1, b1));
        // Each segment end is a stress check point. Shared corners appear twice, which leaves the
        // maximum unchanged.
        sec.Corners = sec.Segs.SelectMany(q => new[] { new[] { q.X1, q.Y1 }, new[] { q.X2, q.Y2 } }).ToList();
        return sec;
    }

    private static double Vc(Sec c, double sq)
    {
        // vc₁ (۰٫۱۷(1+۲⁄β)sqrt(fc'))، vc₂ (۰٫۰۸۳(2+αs·d/b₀)sqrt(fc'))، vc₃=۰٫۳۳sqrt(fc')
        double v1 = 0.17 * (1 + 2 / c.Beta);
        double v2 = 0.083 * (2 + c.AlphaS * c.D / c.B0);
        return Math.Min(0.33, Math.Min(v1, v2)) * sq * 1000;
    }

    /// <summary>بیشینهٔ تنشِ برشی روی محیط b₀ با فشارِ خاکِ زیرِ محیط به‌ازای هر لودکیس.</summary>
    private static double Vmax(Sec c, FdSupport s, IEnumerable<FdLoadKey> keys, Func<FdLoadKey, double, double, double, double, double> soilQ,
        out string combo, out double vuGov)
    {
        // best starts at 0, so if every key is skipped or all stresses are negative, the result is
        // 0 with an empty combo.
        double best = 0; combo = ""; vuGov = 0;
        foreach (var k in keys)
        {
            double[] r;
            // Keys with no reaction at this support, and keys whose axial r[2] is not positive,
            // are skipped.
            if (!s.R.TryGetValue(k.Key, out r)) continue;
            double p = r[2]; if (p <= 0) continue;
            double qu = Math.Max(0, soilQ(k, c.Xl, c.Yb, c.Xr, c.Yt));
            // vu removes the soil resultant over the enclosed area. mu and nu add to the column
            // moments r[3] and r[4] the moments of p about the perimeter centroid and of the soil
            // resultant acting at the rectangle centre.
            double vu = p - qu * c.Area, mu = -r[3] + (s.Y - c.Cy) * (-p) + (c.Ay - c.Cy) * (qu * c.Area), nu = -r[4] - (s.X - c.Cx) * (-p) - (c.Ax - c.Cx) * (qu * c.Area);
            double w = double.MinValue;
            foreach (var q in c.Corners)
            {
                // Corner stress is the direct shear vu/(b0·d) plus each γ-weighted moment over J
                // times the corner's offset from the centroid; the largest corner governs this
                // key.
                double st = vu / (c.B0 * c.D) - c.Gvx * mu * (q[1] - c.Cy) / c.Jx + c.Gvy * nu * (q[0] - c.Cx) / c.Jy;
                w = Math.Max(w, st);
            }
            if (w > best) { best = w; combo = k.Label; vuGov = vu; }
        }
        return best;
    }

    public static FdPunchResult Check(FdSupport s, double d, double fc,
        IEnumerable<FdLoadKey> keys, Func<double, double, bool> inside, Func<int, double> edgeAt,
        Func<FdLoadKey, double, double, double, double, double> soilQ, string remedy = "none", double fy = 400)
    {
        // Materialized once because the keys are enumerated again for every section tried.
        var keyList = keys.ToList();
        double a = d / 2;
        bool[] open = OpenSides(s, d, inside);
        var r = new FdPunchResult { S = s, D = d, SafeLocation = SafeLocation(open) };
        int openCount = open.Count(b => b);
        // Kind counts any two or more open sides as Corner; the test below can still override
        // this.
        r.Kind = openCount == 1 ? "Edge" : (openCount == 0 ? "Interior" : "Corner");
        // Two opposite open sides end the check here, labelled beam action with Ratio left at 0.
        bool existE = open[0] && open[1], existN = open[2] && open[3];
        if (existE || existN)
        {
            r.Kind = "Beam action";
            r.SafeLocation = "Auto";
            return r;
        }
        double lx0 = s.X - s.Cx / 2, lx1 = s.X + s.Cx / 2, ly0 = s.Y - s.Cy / 2, ly1 = s.Y + s.Cy / 2;

        var sec = Make(lx0, ly0, lx1, ly1, a, d, open, edgeAt);
        if (sec == null) { r.Kind = "—"; return r; }

        // √fc′ is capped at 8.3, i.e. fc′ above about 69 gives no further gain.
        double sq = Math.Min(Math.Sqrt(fc), 8.3);
        r.B0 = sec.B0;
        r.GvX = sec.Gvx; r.GvY = sec.Gvy;
        r.PhiVc = 0.75 * Vc(sec, sq);
        double vuGov;
        r.Vmax = Vmax(sec, s, keyList, soilQ, out string combo, out vuGov);
        r.Vu = vuGov; r.Combo = combo;
        r.Ratio = r.Vmax / r.PhiVc;

        r.Final = r.Ratio;
        // A passing ratio returns unchanged. A failing ratio with remedy "none" is flagged "None"
        // without any search.
        if (r.Ratio <= 1 || remedy == "none")
        {
            if (r.Ratio > 1) r.Remedy = "None";
            return r;
        }
        // Stirrups are tried first unless the remedy is "cap". Any other value, "stirrups"
        // included, falls through to the cap search when stirrups fail.
        if (remedy != "cap" && Stirrups(r, sec, s, keyList, soilQ, inside, edgeAt, lx0, ly0, lx1, ly1, d, sq, fy))
            return r;
        if (Cap(r, s, keyList, inside, soilQ, open, edgeAt, lx0, ly0, lx1, ly1, d, sq))
            return r;

        // Neither remedy works, so Final stays at the unreinforced ratio.
        r.Remedy = "None";
        r.Final = r.Ratio;
        r.RemedyText = "نه خاموت (۹-۸-۵-۴) و نه کتیبهٔ برشی (۹-۱۰-۶-۶-۵) بس نیست — ضخامتِ پی";
        return r;
    }

    /// <summary>خاموتِ برشی: خطوطِ محیطی، اولی در sf/2 و بقیه @sf تا ۴d از بَرِ ستون،
    /// تا نخستین خطی که مقطعِ بیرونیِ آن بدونِ خاموت کفایت کند.</summary>
    private static bool Stirrups(FdPunchResult r, Sec c, FdSupport s, List<FdLoadKey> keys,
        Func<FdLoadKey, double, double, double, double, double> soilQ, Func<double, double, bool> inside,
        Func<int, double> edgeAt, double lx0, double ly0, double lx1, double ly1, double d, double sq, double fy)
    {
        // Depths under 0.15 m get no stirrups.
        if (d < 0.15) return false;
        double phi = 0.75;
        double vmax = r.Vmax;
        // Above φ·0.5√fc′ the stress cannot be carried even with stirrups, so the search stops.
        if (vmax > phi * 0.5 * sq * 1000) return false;
        // With stirrups, the concrete share is capped at 0.17√fc′, and the steel carries the rest:
        // vs = vmax/φ − vc.
        double vc = Math.Min(Vc(c, sq), 0.17 * sq * 1000);
        double vs = Math.Max(0, vmax / phi - vc);
        double bo = c.B0 * 1000, dmm = d * 1000;
        // Required Av/s in mm²/mm is vs (converted to MPa) times b0 in mm over fy, but not less
        // than 0.17√fc′·b0/fy.
        double avMin = Math.Max(vs / 1000 * bo / fy, 0.17 * sq * bo / fy);
        // Line spacing is d/2 rounded down to 25 mm; d = 0.6 gives 300 mm.
        double sf = Math.Floor(dmm / 2 / 25) * 25;
        // Minimum legs per line: one per 2d of each perimeter segment, rounded up, plus one.
        int legs0 = c.Segs.Sum(q => (int)Math.Ceiling(q.L / (2 * d))) + 1;

        foreach (int db in new[] { 10, 12, 14, 16, 18, 20, 22, 25 })
        {
            // Bars larger than d/16 are not used. The list ascends, so the loop stops at the first
            // bar that is too large.
            if (dmm < 16 * db) break;
            double ac = Math.PI * db * db / 4, step = sf;
            int n = Math.Max(legs0, (int)Math.Ceiling(avMin * step / ac));
            // Bar counts that leave less than 100 mm between legs along the perimeter are skipped.
            if (bo / n < 100) continue;
            double avs = n * ac / step;
            double vs1 = avs * fy / bo * 1000;
            // The inner ratio must satisfy both the capacity φ(vc + vs) and the φ·0.5√fc′ ceiling.
            double ratio = Math.Max(vmax / (phi * (vc + vs1)), vmax / (phi * 0.5 * sq * 1000));
            if (ratio > 1) continue;
            double first = Math.Min(sf, dmm / 2) / 1000, gap = step / 1000;
            // Lines run out to 4d from the column face. With d = 0.6 and 300 mm spacing that is at
            // most 8 lines, the last at 2.4 m.
            for (int line = 1; first + (line - 1) * gap <= 4 * d + 1e-9; line++)
            {
                double zone = first + (line - 1) * gap;
                // The unreinforced section lies d/2 beyond the current line, with open sides
                // probed again for that larger rectangle.
                var sec = Make(lx0, ly0, lx1, ly1, zone + d / 2, d, OpenAt(lx0, ly0, lx1, ly1, zone + d / 2, inside), edgeAt);
                if (sec == null) break;
                // The outer section has no stirrups, so vc is again capped at 0.17√fc′. The first
                // line whose outer ratio is at most 1 fixes the layout.
                double outR = Vmax(sec, s, keys, soilQ, out _, out _) / (phi * Math.Min(Vc(sec, sq), 0.17 * sq * 1000));
                if (outR > 1) continue;
                r.Remedy = "Stirrups"; r.StirDia = db; r.StirLegs = n; r.StirS = step; r.StirLines = line;
                r.StirZone = zone; r.AvS = avs; r.OuterRatio = outR; r.Final = Math.Max(ratio, outR);
                r.RemedyText = "خاموتِ برشی: " + line + " خطِ محیطی، هر خط " + n + " ساق Φ" + db +
                    ("، اولی در " + F(first * 1000) + " و بقیه @" + F(step) + " mm تا " + F(zone * 1000) + " mm از بَرِ ستون (Av/s = " + avs.ToString("0.00") + " mm²/mm؛ نسبتِ داخلی " + ratio.ToString("0.00") + "، بیرونی " + outR.ToString("0.00") + ")");
                r.RemedyLatin = "PUNCH STIRRUPS " + line + " LINES x " + n + " LEGS T" + db + " @" + F(step) + ", ZONE " + F(zone * 1000) + " FROM FACE";
                return true;
            }
        }
        return false;
    }

    /// <summary>کتیبهٔ برشی: عمق از ۰٫۱m با گامِ ۰٫۱m تا ۲m، و گسترشِ کتیبه با گامِ ۰٫۱m تا ۴m از بَرِ ستون.</summary>
    private static bool Cap(FdPunchResult r, FdSupport s, List<FdLoadKey> keys, Func<double, double, bool> inside,
        Func<FdLoadKey, double, double, double, double, double> soilQ, bool[] open, Func<int, double> edgeAt,
        double lx0, double ly0, double lx1, double ly1, double d, double sq)
    {
        double phi = 0.75;
        // Cap depth h grows in 0.1 m steps. The 1e-9 tolerance keeps h = 2.0 despite
        // floating-point accumulation.
        for (double h = 0.1; h <= 2.0 + 1e-9; h += 0.1)
        {
            // Beside the column, the section depth is d + h and its offset is (d + h)/2, with open
            // sides probed at that offset.
            double a = d + h;
            var o = OpenSides(s, a, inside);
            var sIn = Make(lx0, ly0, lx1, ly1, a / 2, a, o, edgeAt);
            if (sIn == null) return false;
            double vIn = Vmax(sIn, s, keys, soilQ, out _, out _) / (phi * Vc(sIn, sq));
            if (vIn > 1) continue;       // مقطعِ کنارِ ستون کنترل می‌شود
            // Cap extent g starts at h rounded up to 0.1 m and grows to 4 m from the column face.
            for (double g = Math.Ceiling(h * 10 - 1e-9) / 10; g <= 4 + 1e-9; g += 0.1)
            {
                // Open sides keep the cap at the column face. Closed sides extend by g, but not
                // past the footing edge.
                double x0 = open[0] ? lx0 : Math.Max(edgeAt(0), lx0 - g);
                double x1 = open[1] ? lx1 : Math.Min(edgeAt(1), lx1 + g);
                double y0 = open[2] ? ly0 : Math.Max(edgeAt(2), ly0 - g);
                double y1 = open[3] ? ly1 : Math.Min(edgeAt(3), ly1 + g);
                var oo = OpenAt(x0, y0, x1, y1, d / 2, inside);
                // A side of the outer section also counts as open when the cap already reaches the
                // footing edge within 1e-6 m.
                var adj = new[]
                {
                    oo[0] || x0 <= edgeAt(0) + 1e-6, oo[1] || x1 >= edgeAt(1) - 1e-6,
                    oo[2] || y0 <= edgeAt(2) + 1e-6, oo[3] || y1 >= edgeAt(3) - 1e-6
                };
                var sO = Make(x0, y0, x1, y1, d / 2, d, adj, edgeAt);
                // The section around the cap uses footing depth d only. If no perimeter remains,
                // the ratio is taken as 0 and passes.
                double vO = sO == null ? 0 : Vmax(sO, s, keys, soilQ, out _, out _) / (phi * Vc(sO, sq));
                if (vO > 1) continue;
                // The first passing pair gives the shallowest depth, and for that depth the
                // smallest extent.
                r.Remedy = "Cap"; r.CapDepth = h; r.CapX0 = x0; r.CapY0 = y0; r.CapX1 = x1; r.CapY1 = y1;
                r.CapInner = vIn; r.CapOuter = vO; r.Final = Math.Max(vIn, vO);
                r.RemedyText = "کتیبهٔ برشی زیرِ پی: عمقِ " + F(h * 1000) + " mm زیرِ کفِ پی، " + F((x1 - x0) * 1000) + "×" + F((y1 - y0) * 1000) +
                    " mm (نسبتِ مقطعِ کنارِ ستون " + vIn.ToString("0.00") + "، کنارِ لبهٔ کتیبه " + vO.ToString("0.00") + ")";
                r.RemedyLatin = "SHEAR CAP " + F((x1 - x0) * 1000) + "x" + F((y1 - y0) * 1000) + ", " + F(h * 1000) + " BELOW FOOTING";
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Rounds to a whole number and formats with invariant culture, so the remedy texts do not
    /// depend on the machine locale.
    /// </summary>
    private static string F(double v) { return Math.Round(v).ToString("0", CultureInfo.InvariantCulture); }
}
