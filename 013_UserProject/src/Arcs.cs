using System;
using System.Collections.Generic;

/// <summary>
/// گسترشِ کمانِ LWPOLYLINE (گروهِ bulge ۴۲) و کمانِ دایره‌ای به رأسِ چندضلعی.
/// </summary>
public static class Arcs
{
    /// <summary>ضلعِ v_i تا v_{i+1} با bulge[i] کمان می‌شود؛ اگر بسته باشد ضلعِ پایانی از v_{n-1} تا v_0 می‌رود.</summary>
    public static List<P> Expand(List<P> v, List<double> bulge, bool closed, double maxSeg)
    {
        var o = new List<P>();
        int n = v.Count;
        for (int i = 0; i < n; i++)
        {
            o.Add(v[i]);
            // An open polyline's last vertex has no outgoing edge.
            if (i == n - 1 && !closed) break;
            double b = i < bulge.Count ? bulge[i] : 0;
            if (Math.Abs(b) < 1e-9) continue;
            var p0 = v[i]; var p1 = v[(i + 1) % n];
            double d = Geo.Dist(p0, p1);
            if (d < 1e-9) continue;
            // Bulge 1 gives theta = 180 degrees, a semicircle.
            double theta = 4 * Math.Atan(b);          // زاویهٔ مرکزی کمان؛ b>0 پادساعت‌گرد
            // The radius keeps the sign of b, which puts the centre on the correct side.
            double radius = d / (2 * Math.Sin(theta / 2));
            double bearing = Math.Atan2(p1.Y - p0.Y, p1.X - p0.X);
            double off = Math.PI / 2 - theta / 2;     // مرکز چپ/راست بسته به علامتِ b
            var ctr = new P(p0.X + radius * Math.Cos(bearing + off), p0.Y + radius * Math.Sin(bearing + off));
            double startAng = Math.Atan2(p0.Y - ctr.Y, p0.X - ctr.X);
            double r = Math.Abs(radius);
            // The count comes from arc length over maxSeg, with at least 2 segments.
            int k = Math.Max(2, (int)Math.Ceiling(Math.Abs(theta) * r / maxSeg));
            // Only interior points are added, because the end vertex is added on the next pass.
            for (int j = 1; j < k; j++)
            {
                double ang = startAng + theta * j / k;
                o.Add(new P(ctr.X + r * Math.Cos(ang), ctr.Y + r * Math.Sin(ang)));
            }
        }
        return o;
    }

    /// <summary>تقریبِ نقاطِ پیوستهٔ یک قوسِ دایره‌ای (چرخشِ پادساعت‌گرد از a0 به a1، بر حسبِ درجه).</summary>
    public static List<P> Arc(double cx, double cy, double r, double a0, double a1, double maxSeg)
    {
        if (a1 < a0) a1 += 360;
        double spanRad = (a1 - a0) * Math.PI / 180.0;
        // Unlike Expand, both endpoints are included, giving k+1 points.
        int k = Math.Max(2, (int)Math.Ceiling(spanRad * r / maxSeg));
        var o = new List<P>();
        for (int i = 0; i <= k; i++)
        {
            double ang = a0 * Math.PI / 180.0 + spanRad * i / k;
            o.Add(new P(cx + r * Math.Cos(ang), cy + r * Math.Sin(ang)));
        }
        return o;
    }
}
