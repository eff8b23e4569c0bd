using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// رمپ: کفِ S-RAMP در امتدادِ خطِ جهتش تکه‌تکه می‌شود؛ هر تکه چهارگوشی شیب‌دار
/// (گوشه‌های ۰ و ۱ سرِ پایین، ۳ و ۲ سرِ بالا) با رقومِ هر گوشه و پهنایش.
/// </summary>
public static class Ramp
{
    public static double Length(List<P> path)
    {
        double s = 0;
        for (int i = 0; i + 1 < path.Count; i++) s += Geo.Dist(path[i], path[i + 1]);
        return s;
    }

    /// <summary>The point halfway along the path.</summary>
    public static P Mid(List<P> path)
    {
        double half = Length(path) / 2;
        for (int i = 0; i + 1 < path.Count; i++)
        {
            double d = Geo.Dist(path[i], path[i + 1]);
            if (half <= d && d > 0) return path[i] + (path[i + 1] - path[i]) * (half / d);
            half -= d;
        }
        return path[path.Count - 1];
    }

    /// <summary>Total turning of the path, in degrees.</summary>
    public static double Turn(List<P> path)
    {
        double t = 0;
        for (int i = 1; i + 1 < path.Count; i++)
        {
            double a = Math.Atan2(path[i].Y - path[i - 1].Y, path[i].X - path[i - 1].X), b = Math.Atan2(path[i + 1].Y - path[i].Y, path[i + 1].X - path[i].X);
            double d = Math.Abs(b - a) % (2 * Math.PI);
            t += Math.Min(d, 2 * Math.PI - d);
        }
        return t * 180 / Math.PI;
    }

    /// <summary>Sloped pieces from z0 at the path's start to z1 at its end; empty when a cross-section
    /// through the path does not meet the outline on both sides.</summary>
    public static List<Tuple<List<P>, List<double>, double>> Pieces(List<P> outline, List<P> path, double z0, double z1)
    {
        var res = new List<Tuple<List<P>, List<double>, double>>();
        var pts = path.Where((p, i) => i == 0 || Geo.Dist(p, path[i - 1]) > 1e-6).ToList();
        if (pts.Count < 2) return res;
        // The path is carried on to the outline at both ends.
        P e0 = Ray(outline, pts[0], pts[0] - pts[1]), e1 = Ray(outline, pts[pts.Count - 1], pts[pts.Count - 1] - pts[pts.Count - 2]);
        if (!double.IsNaN(e0.X)) pts[0] = e0;
        if (!double.IsNaN(e1.X)) pts[pts.Count - 1] = e1;
        var left = new List<P>(); var right = new List<P>(); var run = new List<double> { 0 };
        for (int i = 0; i < pts.Count; i++)
        {
            P d = i == 0 ? pts[1] - pts[0] : i == pts.Count - 1 ? pts[i] - pts[i - 1] : Unit(pts[i] - pts[i - 1]) + Unit(pts[i + 1] - pts[i]);
            P n = new P(-d.Y, d.X);
            P l = Ray(outline, pts[i], n), r = Ray(outline, pts[i], n * -1);
            if (double.IsNaN(l.X) || double.IsNaN(r.X)) return new List<Tuple<List<P>, List<double>, double>>();
            left.Add(l); right.Add(r);
            if (i > 0) run.Add(run[i - 1] + Geo.Dist(pts[i - 1], pts[i]));
        }
        double total = run[run.Count - 1];
        for (int i = 0; i + 1 < pts.Count; i++)
        {
            double za = z0 + (z1 - z0) * run[i] / total, zb = z0 + (z1 - z0) * run[i + 1] / total;
            var corners = new List<P> { left[i], right[i], right[i + 1], left[i + 1] };
            double width = (Geo.Dist(left[i], right[i]) + Geo.Dist(left[i + 1], right[i + 1])) / 2;
            res.Add(Tuple.Create(corners, new List<double> { za, za, zb, zb }, width));
        }
        return res;
    }

    /// <summary>Run of a piece: from the middle of its lower edge to the middle of its upper edge.</summary>
    public static double PieceRun(Tuple<List<P>, List<double>, double> q)
    {
        var c = q.Item1;
        return Geo.Dist((c[0] + c[1]) * 0.5, (c[3] + c[2]) * 0.5);
    }

    /// <summary>The two ends: (true, a point 0.3 m beyond the lower edge), (false, beyond the upper edge).</summary>
    public static IEnumerable<Tuple<bool, P>> Ends(List<Tuple<List<P>, List<double>, double>> pieces)
    {
        var a = pieces[0].Item1; var b = pieces[pieces.Count - 1].Item1;
        P lo = (a[0] + a[1]) * 0.5, hi = (b[3] + b[2]) * 0.5;
        yield return Tuple.Create(true, lo + Unit(lo - (a[3] + a[2]) * 0.5) * 0.3);
        yield return Tuple.Create(false, hi + Unit(hi - (b[0] + b[1]) * 0.5) * 0.3);
    }

    /// <summary>The nearest real beam met by the ray from p along d within max metres, and where.</summary>
    public static Tuple<P, Beam> HitBeam(List<Beam> beams, P p, P d, double max)
    {
        d = Unit(d);
        Tuple<P, Beam> best = null; double bt = double.MaxValue;
        foreach (var bm in beams.Where(x => !x.IsNone))
        {
            double t = Cut(p, d, bm.A, bm.B);
            if (t >= -0.05 && t <= max && t < bt) { bt = t; best = Tuple.Create(p + d * Math.Max(0, t), bm); }
        }
        return best;
    }

    static P Unit(P v) { double l = v.Len; return l < 1e-12 ? new P(0, 0) : v * (1 / l); }

    /// <summary>Distance along the unit ray p + t·d to segment ab; NaN when it misses.</summary>
    static double Cut(P p, P d, P a, P b)
    {
        P u = b - a;
        double den = d.X * u.Y - d.Y * u.X;
        if (Math.Abs(den) < 1e-12) return double.NaN;
        P ao = a - p;
        double t = (ao.X * u.Y - ao.Y * u.X) / den, s = (ao.X * d.Y - ao.Y * d.X) / den;
        return s >= -1e-9 && s <= 1 + 1e-9 ? t : double.NaN;
    }

    /// <summary>First crossing of the outline by the ray from p along d; NaN point when none.</summary>
    static P Ray(List<P> outline, P p, P d)
    {
        d = Unit(d);
        double best = double.MaxValue;
        for (int i = 0; i < outline.Count; i++)
        {
            double t = Cut(p, d, outline[i], outline[(i + 1) % outline.Count]);
            if (t > 1e-6 && t < best) best = t;
        }
        return best == double.MaxValue ? new P(double.NaN, double.NaN) : p + d * best;
    }
}
