using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>هندسهٔ پلانِ مدلِ فولادی روی P ِ مشترک با مدل‌سازِ بتنی (013).</summary>
public static class GeoUtil
{
    public static double Dist(this P a, P b) { return Geo.Dist(a, b); }

    public static double PolyArea(List<P> poly) { return Geo.Area(poly); }

    /// <summary>Area centroid; the vertex average for a polygon without area (a point, a line).</summary>
    public static P PolyCentroid(List<P> poly)
    {
        double a = 0, cx = 0, cy = 0;
        for (int i = 0; i < poly.Count; i++)
        {
            P p = poly[i], q = poly[(i + 1) % poly.Count];
            double c = p.X * q.Y - q.X * p.Y;
            a += c; cx += (p.X + q.X) * c; cy += (p.Y + q.Y) * c;
        }
        if (Math.Abs(a) < 1e-12) return new P(poly.Average(p => p.X), poly.Average(p => p.Y));
        return new P(cx / (3 * a), cy / (3 * a));
    }

    /// <summary>A four-cornered outline with square corners: centre, first side w, second side h and the
    /// first side's angle (radians).</summary>
    public static bool TryExtractRect(List<P> pts, out P c, out double w, out double h, out double ang)
    {
        var v = pts.Where((p, i) => i == 0 || p.Dist(pts[i - 1]) > 1e-6).ToList();
        if (v.Count > 1 && v[0].Dist(v[v.Count - 1]) < 1e-6) v.RemoveAt(v.Count - 1);
        c = new P(0, 0); w = h = ang = 0;
        if (v.Count != 4) return false;
        for (int i = 0; i < 4; i++)
        {
            P a = v[(i + 3) % 4], b = v[i], d = v[(i + 1) % 4];
            double dot = (b.X - a.X) * (d.X - b.X) + (b.Y - a.Y) * (d.Y - b.Y);
            if (Math.Abs(dot) > 0.02 * a.Dist(b) * b.Dist(d)) return false;
        }
        c = new P(v.Average(p => p.X), v.Average(p => p.Y));
        w = v[0].Dist(v[1]); h = v[1].Dist(v[2]);
        ang = Math.Atan2(v[1].Y - v[0].Y, v[1].X - v[0].X);
        return w > 1e-3 && h > 1e-3;
    }

    public static void BoundingBox(List<P> poly, out double minx, out double miny, out double maxx, out double maxy)
    {
        minx = poly.Min(p => p.X); miny = poly.Min(p => p.Y); maxx = poly.Max(p => p.X); maxy = poly.Max(p => p.Y);
    }

    /// <summary>Where the line y crosses the polygon's edges, ascending.</summary>
    public static List<double> IntersectHorizontal(List<P> poly, double y) { return Cross(poly, y, p => p.Y, p => p.X); }

    /// <summary>Where the line x crosses the polygon's edges, ascending.</summary>
    public static List<double> IntersectVertical(List<P> poly, double x) { return Cross(poly, x, p => p.X, p => p.Y); }

    static List<double> Cross(List<P> poly, double at, Func<P, double> across, Func<P, double> along)
    {
        var res = new List<double>();
        for (int i = 0; i < poly.Count; i++)
        {
            P a = poly[i], b = poly[(i + 1) % poly.Count];
            // Half-open test, so a vertex on the line counts once.
            if ((across(a) > at) == (across(b) > at)) continue;
            res.Add(along(a) + (along(b) - along(a)) * (at - across(a)) / (across(b) - across(a)));
        }
        res.Sort();
        return res;
    }
}
