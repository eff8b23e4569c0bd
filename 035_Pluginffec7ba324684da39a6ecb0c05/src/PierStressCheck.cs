using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>آرماتور در جعبهٔ دیوار — در دستگاهِ محلیِ خودِ دیوار</summary>
public class WallBar
{
    public double U;      // طولِ محلی
    public double V;      // عرضِ محلی
    public double Area;
    public double Fy;
}

/// <summary>
/// مقطعِ دیوار در جعبه — هندسه (چندضلعی‌ها) و آرماتورها
/// </summary>
public class PierSection
{
    /// <summary>مقطعی با سطحِ آرماتورِ ضرب‌شده در k</summary>
    public PierSection Scaled(double k)
    {
        // This is a shallow copy, so Polys is shared with the original. Only Bars is rebuilt, with
        // each area multiplied by k.
        var s = (PierSection)MemberwiseClone();
        s.Bars = Bars.Select(b => new WallBar { U = b.U, V = b.V, Area = b.Area * k, Fy = b.Fy }).ToList();
        return s;
    }

    // ─── مشخصاتِ مقطع در جعبه ───
    public List<List<double[]>> Polys = new List<List<double[]>>();   // هر record = یک چندضلعی
    public List<WallBar> Bars = new List<WallBar>();
    public double A, I, U0, UMin, UMax;
    public double Lw { get { return UMax - UMin; } }
    public double Ag
    {
        get
        {
            return Polys.Sum(p =>
            {
                double[] cs = ClipArea(p, 1, 0, double.MinValue);
                return cs[0];
            });
        }
    }
    public double As { get { return Bars.Sum(b => b.Area); } }
    public bool Design;
    public string Source = "";

    // ═══════════════════════════════════════════════════════════════════ //
    //  تعادلِ مقطع                                                         //
    // ═══════════════════════════════════════════════════════════════════ //

    /// <summary>موقعِ محورِ خنثی از تعادلِ نیرو</summary>
    public double NeutralAxis(int dir, double pu, double fc)
    {
        var strip = Strip(dir);
        double span = strip[1] - strip[0];
        Func<double, double> pAt = c => Forces(dir, c, fc)[0];
        double lo = 1.0, hi = 3.0 * span;
        // Bisection assumes axial force grows with c. If pu is outside [pAt(1), pAt(3·span)], the
        // bound is returned unchanged. After 80 halvings the bracket is negligibly small.
        if (pAt(lo) >= pu) return lo;
        if (pAt(hi) <= pu) return hi;
        for (int i = 0; i < 80; i++)
        {
            double m = (lo + hi) / 2.0;
            if (pAt(m) < pu) lo = m; else hi = m;
        }
        return (lo + hi) / 2.0;
    }

    /// <summary>نیرویِ محوری و لنگر + کرنشِ ماکزیممِ فولاد</summary>
    public double[] Forces(int dir, double c, double fc)
    {
        // dir: ۱ یعنی فشار در جهتِ U فزاینده، -۱ یعنی فشار در جهتِ U کاهشی
        double ux = dir;
        double uRight = Polys.SelectMany(p => p).Max(q => q[0] * ux);
        double uLeft = Polys.SelectMany(p => p).Min(q => q[0] * ux);
        double span = uRight - uLeft;
        // بلوکِ تنشِ معادل: a = β₁c با β₁ = ۰٫۸۵ − ۰٫۰۵(fc′−28)/۷ و ۰٫۶۵≤β₁≤۰٫۸۵
        double bMin = fc <= 28 ? 0.85 : Math.Max(0.65, 0.85 - 0.05 * (fc - 28) / 7.0);
        // The block depth is capped at the section span so the clipped compression zone never
        // exceeds the section.
        double aLimited = Math.Min(bMin * c, span);
        double N = 0, M = 0;
        double j = U0 * ux;
        double maxFs = 0;
        foreach (var p in Polys)
        {
            double[] cs = ClipArea(p, ux, 0, uRight - aLimited);   // بخشِ بتنِ فشاری
            N += 0.85 * fc * cs[0];
            M += 0.85 * fc * (cs[1] * ux - j * cs[0]);
        }
        foreach (WallBar b in Bars)
        {
            // d is the depth from the extreme compression fiber. maxFs ends as the deepest bar
            // depth, which gives the extreme steel strain.
            double d = uRight - b.U * ux;                 // فاصله از دورترین تار
            maxFs = Math.Max(maxFs, d);
            // 600 = Es·εcu = 200000·0.003 (MPa). Stress is clamped to ±Fy.
            double fs = Math.Max(-b.Fy, Math.Min(b.Fy, 600 * (c - d) / c));
            // فقط آن بخشِ فولادی که داخلِ ناحیهٔ فشاری قرار گرفته از بتن کم می‌شود
            if (d < aLimited) fs -= 0.85 * fc;
            N += fs * b.Area;
            M += fs * b.Area * (b.U * ux - j);
        }
        // The third entry is the strain at the deepest bar, 0.003·(d − c)/c, positive in tension.
        // It drives φ in Holds.
        return new[] { N, M, 0.003 * (maxFs - c) / c };
    }

    private double[] Strip(int dir)
    {
        var us = Polys.SelectMany(p => p).Select(q => q[0] * dir).ToList();
        return new[] { us.Min(), us.Max() };
    }

    /// <summary>آیا این مقطع بارِ محوریِ pu و لنگرِ mu را تحمل می‌کند؟ (تعادلِ کامل با ضریبِ φ)</summary>
    public bool Holds(double pu, double mu, double fc, double phiT, double phiC, double pmaxFactor)
    {
        // سقفِ ظرفیتِ محوری
        double pst = 0.85 * fc * (Ag - As) + Bars.Sum(b => b.Fy * b.Area);
        // Example: pmaxFactor 0.8, phiC 0.65 and pst 10000 kN reject any pu above 5200 kN.
        if (pu > pmaxFactor * phiC * pst) return false;

        int dir = mu >= 0 ? -1 : 1;
        // تعادلِ کامل با دوبخشی روی عمقِ محورِ خنثی
        double fy = Bars.Count > 0 ? Bars.Max(b => b.Fy) : 400;
        double ey = fy / 200000.0;
        // φ is phiC up to ey and phiT from 0.005, interpolated linearly between. Example: ey 0.002
        // and strain 0.0035 give the midpoint.
        Func<double, double> phi = et => et <= ey ? phiC : et >= 0.005 ? phiT
            : phiC + (phiT - phiC) * (et - ey) / (0.005 - ey);
        Func<double, double[]> reactions = c =>
        {
            double[] f = Forces(dir, c, fc);
            double phiWall = phi(f[2]);
            return new[] { phiWall * f[0], phiWall * f[1] };
        };
        var strip = Strip(dir);
        double lo = 0.001, hi = 50 * (strip[1] - strip[0]);

        // If even c = 0.001 gives more factored compression than pu, pu is below the section's
        // tension capacity.
        if (reactions(lo)[0] > pu) return false;
        // If pu cannot be reached even at c = 50·span, the section holds only when the moment is
        // essentially zero.
        if (reactions(hi)[0] < pu) return Math.Abs(mu) < 1e-6;
        for (int i = 0; i < 80; i++)
        {
            double m = (lo + hi) / 2.0;
            if (reactions(m)[0] < pu) lo = m; else hi = m;
        }
        // After bisecting c so that φN ≈ pu, the section holds when φM at that depth reaches |mu|.
        return reactions((lo + hi) / 2)[1] >= Math.Abs(mu);
    }

    /// <summary>
    /// کوچک‌ترین ضریبِ آرماتور که همهٔ ترکیباتِ بار را تحمل کند — دودویی بین کمینه و بیشینهٔ نسبتِ آرماتور
    /// </summary>
    public double RequiredScale(IList<double[]> loads, double fc, double phiT, double phiC, double pmaxFactor,
                                double rhoMin, double rhoMax, out bool enough)
    {
        enough = true;
        double ag = Ag, a = As;
        if (a <= 0 || ag <= 0) { enough = false; return 1.0; }

        // These scales set the steel ratio to rhoMin and rhoMax. Example: Ag 600000, As 3000,
        // rhoMin 0.0025 gives gLow 0.5.
        double gLow = rhoMin * ag / a, gHigh = rhoMax * ag / a;
        Func<double, bool> holdsAll = g =>
        {
            var sec = Scaled(g);
            return loads.All(l => sec.Holds(l[0], l[1], fc, phiT, phiC, pmaxFactor));
        };
        if (holdsAll(gLow)) return gLow;
        // enough is false when even rhoMax fails, or when there is no steel or gross area. The
        // returned scale is then not sufficient.
        if (!holdsAll(gHigh)) { enough = false; return gHigh; }

        double lo = gLow, hi = gHigh;
        for (int i = 0; i < 40; i++)
        {
            double m = (lo + hi) / 2.0;
            if (holdsAll(m)) hi = m; else lo = m;
        }
        // hi always holds all loads, so the result is the smallest scale found that passes.
        return hi;
    }

    /// <summary>
    /// سطح و لنگرِ اولِ بخشی از چندضلعی که در سمتِ ux·u + uy·v ≥ u0 قرار دارد
    /// </summary>
    public static double[] ClipArea(List<double[]> poly, double ux, double uy, double u0)
    {
        var kept = new List<double[]>();
        int n = poly.Count;
        for (int i = 0; i < n; i++)
        {
            // Keeps the vertices on the kept side and inserts the crossing point on each edge that
            // changes side, a half-plane clip.
            double[] p = poly[i], q = poly[(i + 1) % n];
            double dp = p[0] * ux + p[1] * uy - u0;
            double dq = q[0] * ux + q[1] * uy - u0;
            if (dp >= 0) kept.Add(p);
            if ((dp >= 0) != (dq >= 0))
            {
                double t = dp / (dp - dq);
                kept.Add(new[] { p[0] + (q[0] - p[0]) * t, p[1] + (q[1] - p[1]) * t });
            }
        }
        double twiceArea = 0, moment = 0;
        for (int i = 0; i < kept.Count; i++)
        {
            double[] p = kept[i], q = kept[(i + 1) % kept.Count];
            // Shoelace terms: twiceArea is 2A, and moment/6 is the first moment about the u = 0
            // axis.
            double cross = p[0] * q[1] - q[0] * p[1];
            twiceArea += cross;
            moment += (p[0] + q[0]) * cross;
        }
        double area = twiceArea / 2.0;
        if (area != 0)
            return new[] { Math.Abs(area), Math.Abs(area) * moment / (6.0 * area) };
        return new double[2];
    }

    // ═══════════════════════════════════════════════════════════════════ //
    //  مشخصاتِ مقطع خامِ دیوار در جعبه                                    //
    // ═══════════════════════════════════════════════════════════════════ //

    /// <summary>مشخصاتِ مقطعِ خام در جعبه — سطح، لنگرِ اینرسی، بازهٔ محور</summary>
    public void Gross(List<double[]> rects)
    {
        A = rects.Sum(r => r[2] * r[3]);
        // With zero area this returns early and leaves U0, I, UMin and UMax as they were.
        if (A <= 0) return;
        U0 = rects.Sum(r => r[2] * r[3] * r[0]) / A;
        I = 0;
        UMin = double.MaxValue; UMax = double.MinValue;
        foreach (var r in rects)
        {
            double area = r[2] * r[3];
            double d = r[0] - U0;
            // r[4] and r[5] are the direction components of the rectangle's length axis. The
            // second term is its own inertia about the u axis.
            I += area * d * d + area * (r[2] * r[2] * r[4] * r[4] + r[3] * r[3] * r[5] * r[5]) / 12.0;
            foreach (double su in new[] { -0.5, 0.5 })
                foreach (double sv in new[] { -0.5, 0.5 })
                {
                    // Runs through all four corners projected on u, so UMin and UMax, and hence
                    // Lw, cover rotated rectangles.
                    double u = r[0] + su * r[2] * r[4] - sv * r[3] * r[5];
                    UMin = Math.Min(UMin, u); UMax = Math.Max(UMax, u);
                }
        }
    }

    // ═══════════════════════════════════════════════════════════════════ //
    //  جاگذاریِ خودکارِ آرماتور                                            //
    // ═══════════════════════════════════════════════════════════════════ //

    /// <summary>
    /// آرماتورگذاری در چندضلعی: یک میلگرد در هر گوشه و میلگردهای میانی در طولِ هر ضلع
    /// (به تعدادِ داده‌شده یا با فاصلهٔ داده‌شده).
    /// </summary>
    public static List<WallBar> PlaceBars(List<double[]> P, double[] cDia, double[] eDia,
        double[] eCov, double[] eSp, int[] eNum, double fy)
    {
        var bars = new List<WallBar>();
        // Fewer than 3 vertices gives no bars. The per-vertex and per-edge arrays must have n
        // entries.
        int n = P.Count; if (n < 3) return bars;
        double area = 0; for (int i = 0; i < n; i++) { var p = P[i]; var q = P[(i + 1) % n]; area += p[0] * q[1] - q[0] * p[1]; }
        double sgn = area >= 0 ? +1.0 : -1.0;
        Func<int, double[]> U = i => { var p = P[i]; var q = P[(i + 1) % n];
            double x = q[0] - p[0], y = q[1] - p[1]; double len = Math.Sqrt(x * x + y * y);
            // sgn flips the left normal for clockwise polygons, so U(i) always points into the
            // polygon.
            return new[] { -y / len * sgn, x / len * sgn }; };
        Func<double, double> Ar = d => Math.PI * d * d / 4.0;
        var pl = new double[n][];
        for (int i = 0; i < n; i++)
        {
            int pv = (i - 1 + n) % n;
            // With no corner bar, the larger adjacent edge diameter still sets the inset, so edge
            // bars line up with where a corner bar would be.
            double d = cDia[i] > 0 ? cDia[i] : Math.Max(eDia[pv], eDia[i]);
            // A zero cover on one edge borrows the neighbouring edge's cover.
            double covA = eCov[pv] > 0 ? eCov[pv] : eCov[i];
            double covB = eCov[i] > 0 ? eCov[i] : eCov[pv];
            double aPv = covA + d / 2.0, bPi = covB + d / 2.0;
            double[] Uo = U(pv), Uc = U(i);
            pl[i] = new[] { P[i][0] + Uo[0] * aPv + Uc[0] * bPi, P[i][1] + Uo[1] * aPv + Uc[1] * bPi };
            if (cDia[i] > 0) bars.Add(new WallBar { U = pl[i][0], V = pl[i][1], Area = Ar(cDia[i]), Fy = fy });
        }
        for (int i = 0; i < n; i++)
        {
            if (eDia[i] <= 0) continue;
            double[] s = pl[i], e = pl[(i + 1) % n];
            double dx = e[0] - s[0], dy = e[1] - s[1];
            double len = Math.Sqrt(dx * dx + dy * dy);
            // Edges shorter than 1 model length unit get no intermediate bars.
            if (len < 1) continue;
            int count = eNum[i] > 0 ? eNum[i]
                : eSp[i] > 0 ? Math.Max(0, (int)Math.Ceiling(len / eSp[i] - 1e-6) - 1) : 0;
            for (int k = 1; k <= count; k++)
            {
                double t = (double)k / (count + 1);
                bars.Add(new WallBar { U = s[0] + dx * t, V = s[1] + dy * t, Area = Ar(eDia[i]), Fy = fy });
            }
        }
        return bars;
    }

    /// <summary>آرماتورِ یکنواخت برای هر مستطیل: گوشه‌ها و دو ضلعِ بلند با فاصلهٔ ثابت</summary>
    public void Uniform(List<double[]> rects, double endBar, double edgeBar, double spacing, double cover, double fy)
    {
        foreach (double[] r in rects)
        {
            double hv = r[3] / 2, lu = r[2] / 2;
            double ux = r[4], uy = r[5];
            double S = r[0] - ux * lu, T = r[1] - uy * lu, E = r[0] + ux * lu, W = r[1] + uy * lu;
            var P = new List<double[]>
            {
                new[]{S - uy*hv, T + ux*hv}, new[]{E - uy*hv, W + ux*hv},
                new[]{E + uy*hv, W - ux*hv}, new[]{S + uy*hv, T - ux*hv},
            };
            Polys.Add(P);
            var cD = Enumerable.Repeat(endBar > 0 ? endBar : edgeBar, 4).ToArray();
            // Only edges 0 and 2, the long sides, get distributed bars. The short ends get corner
            // bars only.
            var eD = new[] { edgeBar, 0.0, edgeBar, 0.0 };
            var cv = Enumerable.Repeat(cover, 4).ToArray();
            var sp = new[] { spacing, 0.0, spacing, 0.0 };
            // Passing zero counts makes every bar count come from the spacing.
            Bars.AddRange(PlaceBars(P, cD, eD, cv, sp, new int[4], fy));
        }
    }
}
