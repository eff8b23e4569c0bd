using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Where two floor systems meet: panels, systems, the shared length and whether a beam carries it.</summary>
public class FInterface
{
    public string A = "", B = "", SysA = "", SysB = "", Note = "";
    public double Length;
    public bool OnBeam, Ok = true;
}

/// <summary>Floor-wide design: the interfaces between waffle, joist, U-mould and solid panels.</summary>
public static class FloorDesign
{
    /// <summary>
    /// Every shared edge (at least 300 mm) of two panels of different systems, or of two joist
    /// panels whose joists cross. Joists that end on an interface need a beam under it.
    /// </summary>
    public static List<FInterface> Interfaces(WaffleModel m, JoistModel jm)
    {
        var sys = new List<Tuple<WPanel, string, JPanel>>();
        foreach (WPanel p in m.WafflePanels) sys.Add(Tuple.Create(p, "WAFFLE", (JPanel)null));
        foreach (JPanel jp in jm.Panels) sys.Add(Tuple.Create(jp.P, jp.Sec.IsJoist ? (jp.Sec.Moulded ? "U-MOULD" : "JOIST") : "SOLID", jp));
        var list = new List<FInterface>();
        for (int i = 0; i < sys.Count; i++)
            for (int j = i + 1; j < sys.Count; j++)
            {
                var a = sys[i]; var b = sys[j];
                bool crossing = a.Item3 != null && b.Item3 != null && a.Item3.Sec.IsJoist && b.Item3.Sec.IsJoist
                    && Math.Abs(a.Item3.Ux * b.Item3.Ux + a.Item3.Uy * b.Item3.Uy) < 0.99;
                if (a.Item2 == b.Item2 && !crossing) continue;
                double[] e = Shared(a.Item1.Poly, b.Item1.Poly);
                if (e == null) continue;
                double len = Math.Sqrt((e[2] - e[0]) * (e[2] - e[0]) + (e[3] - e[1]) * (e[3] - e[1]));
                double[] mid = { (e[0] + e[2]) / 2, (e[1] + e[3]) / 2 };
                WBeam beam = m.Beams.FirstOrDefault(q => Geo.SegDist(mid, q.X1, q.Y1, q.X2, q.Y2) < q.Width / 2 + 80);
                bool wall = m.Walls.Any(q => Geo.SegDist(mid, q.X1, q.Y1, q.X2, q.Y2) < q.Thickness / 2 + 80);
                // joists of a panel end on the edge when they run across it
                var ends = new[] { a, b }.Where(s => s.Item3 != null && s.Item3.Sec.IsJoist
                    && Math.Abs(s.Item3.Ux * (e[2] - e[0]) + s.Item3.Uy * (e[3] - e[1])) / len < 0.5).Select(s => s.Item1.Name).ToList();
                var f = new FInterface { A = a.Item1.Name, B = b.Item1.Name, SysA = a.Item2, SysB = b.Item2, Length = len, OnBeam = beam != null || wall };
                if (f.OnBeam) f.Note = "on " + (beam != null ? "beam " + beam.Name : "wall");
                else if (ends.Count > 0)
                {
                    f.Ok = false;
                    f.Note = "joists of " + string.Join(", ", ends.ToArray()) + " end here with no beam under them - add a beam or a solid band";
                }
                else f.Note = "continuous slab: top bars lap across the interface";
                list.Add(f);
            }
        return list;
    }

    /// <summary>The longest stretch (>= 300 mm) that an edge of one polygon shares with an edge of the other.</summary>
    static double[] Shared(List<double[]> pa, List<double[]> pb)
    {
        double[] best = null;
        double bestLen = 300;
        for (int i = 0; i < pa.Count; i++)
        {
            double[] a0 = pa[i], a1 = pa[(i + 1) % pa.Count];
            double dx = a1[0] - a0[0], dy = a1[1] - a0[1], len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1) continue;
            dx /= len; dy /= len;
            for (int k = 0; k < pb.Count; k++)
            {
                double[] b0 = pb[k], b1 = pb[(k + 1) % pb.Count];
                // both ends of the other edge lie on this edge's line (60 mm)
                if (Math.Abs(-(b0[0] - a0[0]) * dy + (b0[1] - a0[1]) * dx) > 60 || Math.Abs(-(b1[0] - a0[0]) * dy + (b1[1] - a0[1]) * dx) > 60) continue;
                double t0 = (b0[0] - a0[0]) * dx + (b0[1] - a0[1]) * dy, t1 = (b1[0] - a0[0]) * dx + (b1[1] - a0[1]) * dy;
                double lo = Math.Max(0, Math.Min(t0, t1)), hi = Math.Min(len, Math.Max(t0, t1));
                if (hi - lo < bestLen) continue;
                bestLen = hi - lo;
                best = new[] { a0[0] + dx * lo, a0[1] + dy * lo, a0[0] + dx * hi, a0[1] + dy * hi };
            }
        }
        return best;
    }
}
