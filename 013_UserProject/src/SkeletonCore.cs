/*
 * Pure 2D geometry: a point/vector struct, a segment class and static helpers for point-to-segment
 * distance, point-in-polygon, area, strict crossing, ring simplification and rotation. Simplify
 * cuts a closed ring at the vertex farthest from its first point and runs recursive
 * Douglas–Peucker on both open halves. MakeSimple removes one vertex per pass until no
 * non-adjacent edges cross or come closer than tol. Segment angles are folded into [0, π), so a
 * segment and its reverse report the same angle.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// هندسهٔ محض — بدون ETABS، بدون ویندوز. برای تست و استفادهٔ دوباره.
/// </summary>
public struct P
{
    public double X, Y;
    public P(double x, double y) { X = x; Y = y; }
    public static P operator +(P a, P b) { return new P(a.X + b.X, a.Y + b.Y); }
    public static P operator -(P a, P b) { return new P(a.X - b.X, a.Y - b.Y); }
    public static P operator *(P a, double k) { return new P(a.X * k, a.Y * k); }
    public double Len { get { return Math.Sqrt(X * X + Y * Y); } }
    public override string ToString() { return X.ToString("0.00") + "," + Y.ToString("0.00"); }
}

public class Seg
{
    public P A, B;
    public Seg(P a, P b) { A = a; B = b; }
    public double Length { get { return (B - A).Len; } }
    public P Mid { get { return new P((A.X + B.X) / 2, (A.Y + B.Y) / 2); } }
    /// <summary>
    /// Atan2 lies in (-π, π] and % keeps the sign, so negatives get +π; for example, direction
    /// (-1,-1) gives -3π/4, then π/4, matching (1,1), and (-1,0) gives π % π = 0.
    /// </summary>
    public double Angle { get { double a = Math.Atan2(B.Y - A.Y, B.X - A.X) % Math.PI; return a < 0 ? a + Math.PI : a; } }
}

public static class Geo
{
    public static double Dist(P a, P b) { return (a - b).Len; }
    public static double SegDist(P p, P a, P b)
    {
        double vx = b.X - a.X, vy = b.Y - a.Y, w2 = vx * vx + vy * vy;
        // t is the projection parameter clamped to [0,1], so past either end the distance is to
        // that endpoint; a zero-length segment falls back to A.
        double t = w2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * vx + (p.Y - a.Y) * vy) / w2));
        return Math.Sqrt(Math.Pow(p.X - a.X - t * vx, 2) + Math.Pow(p.Y - a.Y - t * vy, 2));
    }
    public static bool InPolygon(IList<P> poly, P q)
    {
        bool inside = false;
        // Even-odd ray casting: each edge straddling q.Y whose crossing lies to the right of q
        // toggles inside.
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            if ((poly[i].Y > q.Y) != (poly[j].Y > q.Y) &&
                q.X < (poly[j].X - poly[i].X) * (q.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                inside = !inside;
        return inside;
    }
    public static double Area(IList<P> poly)
    {
        double s = 0;
        for (int i = 0; i < poly.Count; i++)
        {
            var p = poly[i];
            var q = poly[(i + 1) % poly.Count];
            s += p.X * q.Y - q.X * p.Y;
        }
        // Shoelace sum; the absolute value makes clockwise and counterclockwise rings give the
        // same area.
        return Math.Abs(s) / 2;
    }
    /// <summary>آیا خطِ AB خطِ CD را وسط قطع می\u200Cکند؟ (نه نقطهٔ مشترکِ انتها)</summary>
    public static bool Crosses(P a, P b, P c, P d)
    {
        // Strict sign tests with 1e-9 margins mean a shared endpoint, a touch or a collinear
        // overlap returns false.
        double d1 = Cross(c, d, a), d2 = Cross(c, d, b), d3 = Cross(a, b, c), d4 = Cross(a, b, d);
        return ((d1 > 1e-9 && d2 < -1e-9) || (d1 < -1e-9 && d2 > 1e-9)) &&
               ((d3 > 1e-9 && d4 < -1e-9) || (d3 < -1e-9 && d4 > 1e-9));
    }
    static double Cross(P o, P a, P b) { return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X); }

    /// <summary>ساده\u200Cسازیِ حلقه با DP. حلقه در دورترین نقطه از نقطهٔ صفر به دو بخش بریده می\u200Cشود.</summary>
    public static List<P> Simplify(List<P> ring, double eps)
    {
        if (ring.Count < 4) return new List<P>(ring);
        // آغاز را از دورترین نقطه از نقطهٔ صفر بگیر — روی مستطیل این برشِ اصلی است
        int ai = 0; double far = -1;
        for (int k = 1; k < ring.Count; k++)
        {
            double d = Dist(ring[0], ring[k]);
            if (d > far) { far = d; ai = k; }
        }
        // part1 is ring[0..ai] and part2 is ring[ai..end] closed back to ring[0]; for a
        // four-corner rectangle with ai=2 that is [0,1,2] and [2,3,0].
        List<P> part1 = ring.GetRange(0, ai + 1);
        List<P> part2 = ring.GetRange(ai, ring.Count - ai); part2.Add(ring[0]);
        List<P> s1 = DP(part1, eps), s2 = DP(part2, eps);
        // Both DP results keep their endpoints, so dropping each last point removes the duplicated
        // joint; in the rectangle example [0,1]+[2,3] gives the ring back without repeating the
        // start.
        s1.RemoveAt(s1.Count - 1); s2.RemoveAt(s2.Count - 1);
        s1.AddRange(s2);
        return s1;
    }

    /// <summary>Ramer–Douglas–Peucker روی یک توالی باز.</summary>
    static List<P> DP(List<P> pts, double eps)
    {
        if (pts.Count < 3) return new List<P>(pts);
        int idx = 0; double dmax = 0;
        for (int i = 1; i < pts.Count - 1; i++)
        {
            double d = SegDist(pts[i], pts[0], pts[pts.Count - 1]);
            if (d > dmax) { dmax = d; idx = i; }
        }
        if (dmax <= eps) return new List<P> { pts[0], pts[pts.Count - 1] };
        // Both halves share pts[idx], so it is removed from the first before joining.
        List<P> a = DP(pts.GetRange(0, idx + 1), eps), b = DP(pts.GetRange(idx, pts.Count - idx), eps);
        a.RemoveAt(a.Count - 1);
        a.AddRange(b);
        return a;
    }

    /// <summary>
    /// حلقه را «ساده» می\u200Cکند: تا وقتی دو یالِ غیرهمسایه همدیگر را قطع کنند
    /// یا نزدیک\u200Cتر از tol به هم باشند، از رأس\u200Cهای درگیر تخت\u200Cترین حذف می\u200Cشود.
    /// </summary>
    public static List<P> MakeSimple(List<P> poly, double tol = 0.03)
    {
        List<P> p = new List<P>(poly);
        // At most 500 passes, and never below three vertices.
        for (int pass = 0; pass < 500 && p.Count > 3; pass++)
        {
            int n = p.Count;
            var bad = new HashSet<int>();
            for (int i = 0; i < n; i++)
                for (int j = i + 2; j < n; j++)
                {
                    // j starts at i+2 to skip neighbouring edges; edge 0 and edge n-1 are also
                    // neighbours through the closing edge.
                    if (i == 0 && j == n - 1) continue; // یال بستن
                    P a = p[i], b = p[(i + 1) % n], c = p[j], d = p[(j + 1) % n];
                    if (Crosses(a, b, c, d) || SegDist(a, c, d) < tol || SegDist(b, c, d) < tol ||
                        SegDist(c, a, b) < tol || SegDist(d, a, b) < tol)
                    { bad.Add(i); bad.Add((i + 1) % n); bad.Add(j); bad.Add((j + 1) % n); }
                }
            if (bad.Count == 0) break;
            // The flattest vertex has the smallest cross product with its two neighbours (twice
            // the triangle area); only that one is removed before rechecking.
            int pick = bad.OrderBy(i => Math.Abs(Cross(p[(i - 1 + n) % n], p[i], p[(i + 1) % n]))).First();
            p.RemoveAt(pick);
        }
        return p;
    }
    public static P Rotate(P p, double ang)
    {
        double c = Math.Cos(ang), s = Math.Sin(ang);
        // Counterclockwise rotation about the origin by ang radians.
        return new P(p.X * c - p.Y * s, p.X * s + p.Y * c);
    }
}
