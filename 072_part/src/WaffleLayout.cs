using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Places the waffle moulds of each waffle panel on its rib grid (rib origin and local axes of
/// the panel, rib spacings of its section). A mould keeps the clearance (the solid zone) from
/// columns, beams, walls, openings and the free edges of the slab; a cell that the panel's edge
/// cuts is a closure.
/// </summary>
public static class WaffleLayout
{
    public static List<WMould> Place(WaffleModel m, double clearance, out List<WPanelGap> closures)
    {
        var moulds = new List<WMould>();
        closures = new List<WPanelGap>();
        var free = FreeEdges(m);
        foreach (WPanel p in m.WafflePanels)
        {
            WSection sec = m.SectionOf(p);
            double s1 = sec.Spacing1 > 0 ? sec.Spacing1 : 600, s2 = sec.Spacing2 > 0 ? sec.Spacing2 : s1;
            double rib = sec.RibTop > 0 ? sec.RibTop : sec.RibBottom > 0 ? sec.RibBottom : 120;
            double a = p.Angle * Math.PI / 180, ux = Math.Cos(a), uy = Math.Sin(a);
            double ox = p.HasRibOrigin ? p.RibX : p.Poly[0][0], oy = p.HasRibOrigin ? p.RibY : p.Poly[0][1];
            var us = p.Poly.Select(q => (q[0] - ox) * ux + (q[1] - oy) * uy).ToList();
            var vs = p.Poly.Select(q => -(q[0] - ox) * uy + (q[1] - oy) * ux).ToList();
            string mark = "M" + Math.Round((s1 - rib) / 10) + "x" + Math.Round((s2 - rib) / 10);
            for (int i = (int)Math.Floor(us.Min() / s1); i * s1 < us.Max(); i++)
                for (int j = (int)Math.Floor(vs.Min() / s2); j * s2 < vs.Max(); j++)
                {
                    double u0 = i * s1 + rib / 2, u1 = (i + 1) * s1 - rib / 2, v0 = j * s2 + rib / 2, v1 = (j + 1) * s2 - rib / 2;
                    Func<double, double, double[]> g = (u, v) => new[] { ox + u * ux - v * uy, oy + u * uy + v * ux };
                    var corners = new[] { g(u0, v0), g(u1, v0), g(u1, v1), g(u0, v1) };
                    int inside = corners.Count(c => Geo.Inside(c, p.Poly));
                    if (inside == 0 || Near(m, free, corners, clearance)) continue;
                    if (inside < 4) { closures.Add(new WPanelGap { Panel = p.Name, Corners = corners.SelectMany(c => c).ToArray() }); continue; }
                    double[] c0 = g((u0 + u1) / 2, (v0 + v1) / 2);
                    moulds.Add(new WMould { Panel = p.Name, Mark = mark, X = c0[0], Y = c0[1], A = u1 - u0, B = v1 - v0, Angle = p.Angle });
                }
        }
        return moulds;
    }

    /// <summary>Edges of the slab with no panel beyond them: [x1, y1, x2, y2].</summary>
    static List<double[]> FreeEdges(WaffleModel m)
    {
        var slabs = m.Panels.Where(q => q.Poly.Count >= 3 && !string.Equals(q.PropertyType, "Opening", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(q.PropertyType, "Wall", StringComparison.OrdinalIgnoreCase)).ToList();
        var edges = new List<double[]>();
        foreach (WPanel p in m.WafflePanels)
            for (int k = 0; k < p.Poly.Count; k++)
            {
                double[] a = p.Poly[k], b = p.Poly[(k + 1) % p.Poly.Count];
                double dx = b[0] - a[0], dy = b[1] - a[1], len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1) continue;
                double mx = (a[0] + b[0]) / 2, my = (a[1] + b[1]) / 2, nx = -dy / len * 100, ny = dx / len * 100;
                // the side of the edge that lies outside this panel
                double[] out1 = { mx + nx, my + ny }, out2 = { mx - nx, my - ny };
                double[] outside = Geo.Inside(out1, p.Poly) ? out2 : out1;
                if (!slabs.Any(q => !ReferenceEquals(q, p) && Geo.Inside(outside, q.Poly))) edges.Add(new[] { a[0], a[1], b[0], b[1] });
            }
        return edges;
    }

    /// <summary>Whether the mould (corners) comes nearer than the clearance to a column, beam,
    /// wall, opening or free edge.</summary>
    static bool Near(WaffleModel m, List<double[]> free, double[][] c, double clearance)
    {
        var poly = c.ToList();
        foreach (WColumn col in m.Columns)
            if (Dist(poly, col.X, col.Y, col.X, col.Y) < Math.Max(col.Width, col.Depth) / 2 + clearance) return true;
        foreach (WBeam b in m.Beams)
            if (Dist(poly, b.X1, b.Y1, b.X2, b.Y2) < b.Width / 2 + clearance) return true;
        foreach (WWall w in m.Walls)
            if (Dist(poly, w.X1, w.Y1, w.X2, w.Y2) < w.Thickness / 2 + clearance) return true;
        foreach (double[] h in m.Holes)
        {
            double[][] e = { new[] { h[0], h[1], h[2], h[1] }, new[] { h[2], h[1], h[2], h[3] }, new[] { h[2], h[3], h[0], h[3] }, new[] { h[0], h[3], h[0], h[1] } };
            if (Geo.Inside(new[] { (c[0][0] + c[2][0]) / 2, (c[0][1] + c[2][1]) / 2 }, new List<double[]> { new[] { h[0], h[1] }, new[] { h[2], h[1] }, new[] { h[2], h[3] }, new[] { h[0], h[3] } })
                || e.Any(s => Dist(poly, s[0], s[1], s[2], s[3]) < clearance)) return true;
        }
        return free.Any(s => Dist(poly, s[0], s[1], s[2], s[3]) < clearance);
    }

    /// <summary>Distance between a convex polygon and the segment (ax, ay)-(bx, by); 0 when they meet.</summary>
    static double Dist(List<double[]> poly, double ax, double ay, double bx, double by)
    {
        if (Geo.Inside(new[] { ax, ay }, poly) || Geo.Inside(new[] { bx, by }, poly)) return 0;
        double d = Math.Min(Geo.PolyDist(new[] { ax, ay }, poly), Geo.PolyDist(new[] { bx, by }, poly));
        for (int k = 0; k < poly.Count; k++)
        {
            double[] p = poly[k], q = poly[(k + 1) % poly.Count];
            if (Cross(p, q, ax, ay, bx, by)) return 0;
            d = Math.Min(d, Geo.SegDist(p, ax, ay, bx, by));
        }
        return d;
    }

    static bool Cross(double[] p, double[] q, double ax, double ay, double bx, double by)
    {
        Func<double, double, double, double, double, double, double> o = (x1, y1, x2, y2, x3, y3) => (x2 - x1) * (y3 - y1) - (y2 - y1) * (x3 - x1);
        return o(p[0], p[1], q[0], q[1], ax, ay) * o(p[0], p[1], q[0], q[1], bx, by) < 0
            && o(ax, ay, bx, by, p[0], p[1]) * o(ax, ay, bx, by, q[0], q[1]) < 0;
    }
}
