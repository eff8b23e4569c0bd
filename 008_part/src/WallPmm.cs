/*
 * Checks a wall section by bending capacity against rows of [P, M3, M2] demands, compression taken
 * as positive. Ratio screens the rows with a Bresler-type estimate built from uniaxial capacities
 * (Mn, PhiMn), then runs the slower Radial check only on the rows that screen near the worst.
 * Radial builds capacity points from the bar grid of Layout and the compressed polygon of Point
 * and Clip, and searches them by bisection. RequiredRho calls Ratio repeatedly, building a fresh
 * section for each trial steel ratio.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// PMM تقریبی دیوار برشی مستطیلی و معیار بریسلر: ردیف‌هایی که نسبتِ بریسلرشان
/// دست‌کم ۸۰٪ بیشینه است با روشِ شعاعی روی سطحِ اندرکنشِ P–M–M بررسی می‌شوند.
/// فرضِ کرنشِ مستوی با بلوکِ تنشِ معادلِ 0.85·f'c.
/// </summary>
public static class WallPmm
{
    /// <summary>
    /// Ecu times Es is 600; Mn writes that product as a literal, so changing either constant leaves
    /// Mn out of step.
    /// </summary>
    private const double Ecu = 0.003;
    private const double Es = 200000.0;
    private const double Phi = 0.65;
    /// <summary>
    /// Bresler raises the summed terms to 2/3, which equals 1/Alpha only while Alpha is 1.5.
    /// </summary>
    private const double Alpha = 1.5;

    /// <summary>بیشینهٔ نسبتِ شعاعی روی ردیف‌های P–M که بریسلرشان ≥ ۸۰٪ بیشینه است.</summary>
    public static double Ratio(WallSection s, List<double[]> rows)
    {
        // With no rows the ratio is 0, so RequiredRho returns rhoMin at once.
        if (rows.Count == 0) return 0.0;
        var breslers = rows.Select(r => Bresler(s, r)).ToArray();
        double bmax = breslers.Max();
        double ratio = 0.0;
        // Example: Bresler values {1.0, 0.85, 0.5} give bmax 1.0, so only rows 0 and 1 reach
        // Radial.
        for (int i = 0; i < rows.Count; i++)
            if (breslers[i] >= 0.8 * bmax)
                ratio = Math.Max(ratio, Radial(s, rows[i][0], rows[i][1], rows[i][2]));
        return ratio;
    }

    /// <summary>کوچک‌ترین نسبتِ فولاد طولی ≥ rhoMin که نسبت به ≤ ۱ برسد (دودویی).</summary>
    public static double RequiredRho(double L, double t, double fc, double fy,
        List<double[]> rows, double rhoMin, double rhoMax)
    {
        Func<double, double> ratioAt = rho => Ratio(WallSection.Of(L, t, rho, fc, fy), rows);
        // A ratio that passes at the lower bound wins outright; one that fails at the upper bound
        // yields infinity.
        if (ratioAt(rhoMin) <= 1.0) return rhoMin;
        if (ratioAt(rhoMax) > 1.0) return double.PositiveInfinity;
        double lo = rhoMin, hi = rhoMax;
        // Each pass halves the bracket, so 14 passes shrink it by 16384; a 0.0375-wide range ends
        // near 2.3e-6.
        for (int k = 0; k < 14; k++)
        {
            double mid = (lo + hi) / 2;
            if (ratioAt(mid) > 1.0) lo = mid; else hi = mid;
        }
        // hi is always a value found to pass (ratio ≤ 1), so rounding errs toward more steel.
        return hi;
    }

    /// <summary>
    /// Places 2·N3 bars on the two faces at ±(H/2−Edge) and N2−2 intermediate pairs on the sides,
    /// 2(N3+N2)−4 bars in all, matching Mn's count; every bar gets an equal share of As.
    /// </summary>
    private static void Layout(WallSection s, out double[] ys, out double[] zs, out double a)
    {
        var ysL = new List<double>();
        var zsL = new List<double>();
        double zCoverStart = s.H / 2 - s.Edge;
        double yInside = s.B / 2 - s.Edge;
        for (int j = 0; j < s.N3; j++)
        {
            // A single bar per face sits at z = 0, which avoids dividing by zero.
            double z = s.N3 == 1 ? 0 : -yInside + 2.0 * yInside * j / (s.N3 - 1);
            ysL.Add(zCoverStart); zsL.Add(z);
            ysL.Add(-zCoverStart); zsL.Add(z);
        }
        for (int i = 1; i < s.N2 - 1; i++)
        {
            double y = -zCoverStart + 2.0 * zCoverStart * i / (s.N2 - 1);
            ysL.Add(y); zsL.Add(yInside);
            ysL.Add(y); zsL.Add(-yInside);
        }
        ys = ysL.ToArray();
        zs = zsL.ToArray();
        a = s.As / ysL.Count;
    }

    /// <summary>
    /// Example: 35 gives 0.85−0.05 = 0.80; from 56 upward the 0.65 floor holds.
    /// </summary>
    private static double Beta1(double fc)
        => fc <= 28.0 ? 0.85 : Math.Max(0.65, 0.85 - 0.05 * (fc - 28.0) / 7.0);

    private static double PhiOf(double et, double fy)
    {
        // Linear between yield strain and 0.005; with Fy 420, yield strain is 0.0021 and a strain
        // of 0.0035 gives 0.65+0.25·0.0014/0.0029 ≈ 0.771.
        double phi = Phi + 0.25 * (et - fy / Es) / (0.005 - fy / Es);
        if (et <= fy / Es) return Phi;
        if (et >= 0.005) return 0.9;
        return phi;
    }

    /// <summary>
    /// Returns scaled [P, My, Mz] for neutral-axis depth c with the compressed side facing
    /// direction th.
    /// </summary>
    private static double[] Point(WallSection s, double[] by, double[] bz, double ba, double th, double c)
    {
        double ny = Math.Cos(th), nz = Math.Sin(th);
        var corners = new[]
        {
            new[] { s.H / 2, s.B / 2 }, new[] { s.H / 2, -s.B / 2 },
            new[] { -s.H / 2, -s.B / 2 }, new[] { -s.H / 2, s.B / 2 },
        };
        double hi = corners.Max(p => p[0] * ny + p[1] * nz);
        double lo = corners.Min(p => p[0] * ny + p[1] * nz);
        // The block depth is capped at the section's full extent along the direction, so very
        // large c compresses the whole rectangle.
        double ccap = Math.Min(Beta1(s.Fc) * c, hi - lo);
        // Keeps the part of the rectangle whose projection is at least hi − ccap.
        var poly = Clip(corners, ny, nz, hi - ccap);
        // سطحِ مؤثر و مرکزِ آن برای بلوکِ تنشِ معادل.
        double area = 0, cy = 0, cz = 0;
        for (int i = 0; i < poly.Count; i++)
        {
            double[] u = poly[i], w = poly[(i + 1) % poly.Count];
            double cross = u[0] * w[1] - w[0] * u[1];
            area += cross;
            cy += (u[0] + w[0]) * cross;
            cz += (u[1] + w[1]) * cross;
        }
        area /= 2.0;
        // A degenerate polygon has no centroid, so its zero area contributes nothing.
        if (Math.Abs(area) > 1e-9) { cy /= 6.0 * area; cz /= 6.0 * area; } else { cy = cz = 0; }
        area = Math.Abs(area);

        double P = 0.85 * s.Fc * area, My = 0.85 * s.Fc * area * cy, Mz = 0.85 * s.Fc * area * cz;
        double axis = hi - c;
        double eps0hi = -1e9;
        for (int i = 0; i < by.Length; i++)
        {
            double zi = by[i] * ny + bz[i] * nz;
            // Strain is Ecu at the extreme fibre hi and falls linearly through zero at the axis.
            double eps = Ecu * (zi - axis) / c;
            double stress = Math.Max(-s.Fy, Math.Min(s.Fy, Es * eps));
            // Subtracting the concrete stress avoids counting both the bar and the block concrete
            // it displaces.
            if (zi >= hi - ccap) stress -= 0.85 * s.Fc;
            P += stress * ba;
            My += stress * ba * by[i];
            Mz += stress * ba * bz[i];
            // Tracks the largest tensile strain over all bars, which PhiOf turns into the factor.
            eps0hi = Math.Max(eps0hi, -eps);
        }

        double ratio = PhiOf(eps0hi, s.Fy);
        return new[] { ratio * P, ratio * My, ratio * Mz };
    }

    /// <summary>
    /// Clips a convex polygon against one half-plane, keeping the vertices with projection ≥ s0 and
    /// adding a crossing point wherever an edge changes side.
    /// </summary>
    private static List<double[]> Clip(double[][] pts, double ny, double nz, double s0)
    {
        var outp = new List<double[]>();
        for (int i = 0; i < pts.Length; i++)
        {
            double[] cur = pts[i], nxt = pts[(i + 1) % pts.Length];
            double a = cur[0] * ny + cur[1] * nz - s0, b = nxt[0] * ny + nxt[1] * nz - s0;
            if (a >= 0) outp.Add(cur);
            if ((a >= 0) != (b >= 0))
            {
                double frac = a / (a - b);
                outp.Add(new[] { cur[0] + frac * (nxt[0] - cur[0]), cur[1] + frac * (nxt[1] - cur[1]) });
            }
        }
        return outp;
    }

    /// <summary>
    /// Scales the demand against the capacity point that shares its P/M ratio and moment direction.
    /// </summary>
    private static double Radial(WallSection s, double P, double M3, double M2)
    {
        M3 = Math.Abs(M3); M2 = Math.Abs(M2);
        double phiPmax = 0.85 * s.Fc * (s.Ag - s.As) + s.Fy * s.As;
        double pnModel = 0.52 * phiPmax; // phiPnWeb ≈ 0.52*phiPmax
        double Mdem = Math.Sqrt(M3 * M3 + M2 * M2);
        // With negligible moment only axial checks remain: compression against pnModel, tension
        // against 0.9·Fy·As.
        if (Mdem < 1e-6)
        {
            if (P > 0.0) return P / pnModel;
            return s.As > 0.0 ? -P / (s.Fy * s.As * 0.9) : 9.99;
        }
        Layout(s, out var ys, out var zs, out var ba);
        double ntheta = Math.Atan2(M2, M3);
        double cbig = 50.0 * Math.Max(s.H, s.B);
        Func<double, double[]> findCP = th =>
        {
            // g is zero where capacity P/Mn equals demand P/Mdem; an unbracketed root clamps to
            // the nearest end.
            Func<double, double> g = c => { var pt = Point(s, ys, zs, ba, th, c); return pt[0] * Mdem - Math.Sqrt(pt[1] * pt[1] + pt[2] * pt[2]) * P; };
            double lo = 1e-3, hi = cbig;
            if (g(lo) > 0.0) return Point(s, ys, zs, ba, th, lo);
            if (g(hi) < 0.0) return Point(s, ys, zs, ba, th, hi);
            for (int k = 0; k < 40; k++)
            {
                // The geometric mean bisects in log space across the wide 1e-3 to 50·max range.
                double mid = Math.Sqrt(lo * hi);
                if (g(mid) < 0.0) lo = mid; else hi = mid;
            }
            return Point(s, ys, zs, ba, th, Math.Sqrt(lo * hi));
        };
        double tlo = 0.0, thi = Math.PI / 2.0;
        double[] last = null;
        // Bisects the neutral-axis angle until the capacity moment's direction matches the
        // demand's ntheta.
        for (int k = 0; k < 30; k++)
        {
            double tmid = (tlo + thi) / 2.0;
            var pt = findCP(tmid);
            last = pt;
            if (Math.Atan2(pt[2], pt[1]) < ntheta) tlo = tmid; else thi = tmid;
        }
        double Mn = Math.Sqrt(last[1] * last[1] + last[2] * last[2]);
        double at0 = phiPmax;
        double ring = phiPmax * Math.Max(s.B, s.H) / 4.0;
        // P is normalised by phiPmax and moment by phiPmax·max(B,H)/4 before the Euclidean norms
        // are compared.
        double phiN0 = Math.Sqrt(Math.Pow(P / at0, 2) + Math.Pow(Mdem / ring, 2));
        double phiN = Math.Sqrt(Math.Pow(last[0] / at0, 2) + Math.Pow(Mn / ring, 2));
        double dre = phiN > 0.0 ? phiN0 / phiN : 9.99;
        // When the matched capacity lies above the axial cap, the plain axial ratio replaces the
        // radial one.
        if (last[0] > pnModel && P > 0.0) dre = P / pnModel;
        return dre;
    }

    private static double Bresler(WallSection s, double[] row)
    {
        double P = row[0], M3 = Math.Abs(row[1]), M2 = Math.Abs(row[2]);
        double phiPmax = 0.85 * s.Fc * (s.Ag - s.As) + s.Fy * s.As, pnModel = 0.52 * phiPmax;
        // At or above the axial cap the moments are ignored.
        if (P >= pnModel) return P / pnModel;
        double axial = 0.0;
        if (P < 0.0 && s.As > 0.0) axial = -P / (0.9 * s.Fy * s.As);
        double pmnB = PhiMn(s.B, s.H, s.Edge, s.N3, s.N2, s.As, s.Fc, s.Fy, P);
        // Swapping the dimensions and bar counts gives the capacity about the other axis.
        double pmnH = PhiMn(s.H, s.B, s.Edge, s.N2, s.N3, s.As, s.Fc, s.Fy, P);
        if (pmnB <= 0.0 || pmnH <= 0.0) return 9.99;
        // Example: terms 0.6 and 0.3 give 0.465+0.164 = 0.629, and 0.629^(2/3) ≈ 0.734.
        double inverse = Math.Pow(Math.Pow(M3 / pmnB, Alpha) + Math.Pow(M2 / pmnH, Alpha), 2.0 / 3.0);
        return Math.Max(axial, Math.Max(inverse, P / pnModel));
    }

    private static double PhiMn(double b, double h, double edge, int nEdge, int nSide, double As, double fc, double fy, double P)
    {
        double md = Mn(b, h, edge, nEdge, nSide, As, fc, fy, P, out double c);
        if (md <= 0.0) return 0.0;
        // Tension strain is taken at the far bar row, depth h − edge.
        double phi = PhiOf(Ecu * (h - edge - c) / c, fy);
        return phi * md;
    }

    /// <summary>
    /// Measures depth from the compression face and finds by bisection the c that balances force
    /// with P; moment is taken about mid-depth.
    /// </summary>
    private static double Mn(double b, double h, double edge, int nEdge, int nSide, double As, double fc, double fy, double P, out double cOut)
    {
        cOut = h;
        int nr = 2 * (nEdge + nSide) - 4;
        double area = As / nr;
        var ys = new List<double>();
        var areas = new List<double>();
        // The end rows carry nEdge bars each and the inner rows two, summing to nr bars.
        ys.Add(edge); areas.Add(nEdge * area);
        for (int i = 1; i < nSide - 1; i++) { ys.Add(edge + (h - 2 * edge) * i / (nSide - 1)); areas.Add(2 * area); }
        ys.Add(h - edge); areas.Add(nEdge * area);
        double beta1 = Beta1(fc);
        Func<double, double[]> solve = c =>
        {
            double a = Math.Min(beta1 * c, h);
            double force = 0.85 * fc * a * b, moment = force * (h / 2 - a / 2);
            for (int i = 0; i < ys.Count; i++)
            {
                double s = Math.Max(-fy, Math.Min(fy, 600.0 * (c - ys[i]) / c));
                if (ys[i] < a) s -= 0.85 * fc;
                force += s * areas[i]; moment += s * areas[i] * (h / 2 - ys[i]);
            }
            return new[] { force, moment };
        };
        double lo = 1e-3, hi = 50 * h;
        // If P lies outside the force range over c, no balance exists and 0 is returned.
        if (solve(hi)[0] < P || solve(lo)[0] > P) return 0.0;
        for (int k = 0; k < 50; k++)
        {
            double mid = (lo + hi) / 2;
            if (solve(mid)[0] < P) lo = mid; else hi = mid;
        }
        cOut = (lo + hi) / 2;
        return Math.Max(0.0, solve(cOut)[1]);
    }
}
