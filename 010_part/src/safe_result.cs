/*
 * Holds analysis results for a footing together with its geometry and with query methods shaped
 * like the callbacks of FdPunch.Check. In and Inside test points against Areas, whose values are
 * bounding boxes, refined by optional polygons in AreaPoly. EdgeFrom uses the same data to find
 * the footing edge in each direction from a column. SoilQ averages nodal soil pressures per load
 * key over a rectangle, and KsAt raises Ks by EdgeKsFactor inside the edge and corner bands.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class FdShearFix
{
    public string Strip;
    public bool AlongX;
    public bool Top;
    public int Remedy;
    public double A0, A1, Coord, Width;
    public double Vu;
    public double Bw, D;
    public double AsHave, AsReq, AsMax;
    public double VsReq, Vc2, Plain;
    public double Final;
    public int Stations;
}
public class FdSafeResult
{
    public string FdbPath;
    public double Uplift;
    public double PunchMax;     // بدترین نسبت پانچ
    public int PunchNotCalc;
    public double BetaMax;
    public double DiffMax;
    public double FootingWeight;
    public double FootingArea;
    public int WallStations;
    public double Ks;
    public double ShearFinal(string strip)
    {
        // A ratio after a shear remedy takes precedence. Otherwise element 2 of the strip's Shear
        // entry is used, and an unknown strip gives 0.
        if (ShearFixRatio.TryGetValue(strip, out double f)) return f;
        if (Shear.TryGetValue(strip, out var sv)) return sv[2];
        return 0;
    }

    // Ks با ضریبِ لبه در نوارهای لبه/گوشه
    public double EdgeKsFactor = 1;
    public List<double[]> EdgeBands = new List<double[]>();       // کرانِ نوارِ لبه/گوشه: {x0,y0,x1,y1}
    public double KsAt(double x, double y)
    {
        // Bands are tested with 1 mm tolerance on every side. The first match returns Ks ×
        // EdgeKsFactor, so overlapping bands do not compound.
        foreach (var b in EdgeBands)
            if (x >= b[0] - 0.001 && x <= b[2] + 0.001 && y >= b[1] - 0.001 && y <= b[3] + 0.001)
                return Ks * EdgeKsFactor;
        return Ks;
    }

    // هندسهٔ پی: کرانِ مستطیل‌های پی و رئوس چندضلعی‌ها
    public List<KeyValuePair<string, double[]>> Areas = new List<KeyValuePair<string, double[]>>();
    public List<double[]> WallBeams = new List<double[]>();
    public Dictionary<int, double[][]> AreaPoly = new Dictionary<int, double[][]>();
    public bool In(int i, double x, double y)
    {
        var a = Areas[i].Value;
        // The bounding box is checked first with 1 mm tolerance. An area without a polygon is
        // treated as its box.
        if (x < a[0] - 0.001 || x > a[2] + 0.001 || y < a[1] - 0.001 || y > a[3] + 0.001) return false;
        double[][] p;
        if (!AreaPoly.TryGetValue(i, out p)) return true;
        // The point must lie left of or on every edge, which treats the polygon as convex with
        // counterclockwise vertices. Scaling eps by edge length makes the tolerance 1 mm of
        // perpendicular distance.
        for (int q = 0; q < p.Length; q++)
        {
            double[] r1 = p[q], r2 = p[(q + 1) % p.Length];
            double eps = 0.001 * Math.Sqrt((r2[0] - r1[0]) * (r2[0] - r1[0]) + (r2[1] - r1[1]) * (r2[1] - r1[1]));
            if ((r2[0] - r1[0]) * (y - r1[1]) - (r2[1] - r1[1]) * (x - r1[0]) < -eps) return false;
        }
        return true;
    }
    public bool Inside(double x, double y)
    {
        for (int i = 0; i < Areas.Count; i++) if (In(i, x, y)) return true;
        return false;
    }
    // نزدیک‌ترین لبهٔ پی از مختصاتِ ستون در جهتِ Xm,Xp,Ym,Yp
    public double EdgeFrom(FdSupport s, int side)
    {
        // Only areas containing the column centre count. Side 0..3 means −X, +X, −Y, +Y.
        double best = double.NaN;
        for (int i = 0; i < Areas.Count; i++)
        {
            if (!In(i, s.X, s.Y)) continue;
            var a = Areas[i].Value;
            double cand;
            double[][] p;
            if (AreaPoly.TryGetValue(i, out p))
            {
                // Casts a ray from the column centre in the side's direction. u is the distance
                // along the ray and v the position along an edge; the nearest hit with u ≥ 0 and v
                // in 0..1 is kept.
                double d0 = side == 0 ? -1 : (side == 1 ? 1 : 0), d1 = side == 2 ? -1 : (side == 3 ? 1 : 0);
                double t = double.MaxValue;
                for (int q = 0; q < p.Length; q++)
                {
                    double[] r1 = p[q], r2 = p[(q + 1) % p.Length];
                    double sx = r2[0] - r1[0], sy = r2[1] - r1[1], den = d0 * sy - d1 * sx;
                    if (Math.Abs(den) < 1e-12) continue;
                    double u = ((r1[0] - s.X) * sy - (r1[1] - s.Y) * sx) / den, v = ((r1[0] - s.X) * d1 - (r1[1] - s.Y) * d0) / den;
                    if (u >= 0 && v >= -1e-9 && v <= 1 + 1e-9) t = Math.Min(t, u);
                }
                if (t == double.MaxValue) continue;
                cand = side < 2 ? s.X + d0 * t : s.Y + d1 * t;
            }
            else cand = side == 0 ? a[0] : side == 1 ? a[2] : side == 2 ? a[1] : a[3];
            // Across overlapping areas the outermost edge wins: the smallest coordinate for sides
            // 0 and 2, the largest for sides 1 and 3.
            if (!double.IsNaN(best) && (side % 2 == 0 ? cand >= best : cand <= best)) continue;
            best = cand;
        }
        // When no area contains the column centre, the column face is returned. Example: X = 5, Cx
        // = 0.4, side 1 gives 5.2.
        return double.IsNaN(best) ? (side == 0 ? s.X - s.Cx / 2 : side == 1 ? s.X + s.Cx / 2 : side == 2 ? s.Y - s.Cy / 2 : s.Y + s.Cy / 2) : best;
    }

    // فشارِ خاکِ گره‌ها به‌ازای هر بار: (x,y,q)
    public Dictionary<string, List<double[]>> SoilNodes = new Dictionary<string, List<double[]>>();
    public double SoilQ(FdLoadKey k, double x0, double y0, double x1, double y1)
    {
        List<double[]> nodes;
        // An unknown key or an empty node list gives zero pressure.
        if (!SoilNodes.TryGetValue(k.SafeName, out nodes) || nodes.Count == 0) return 0;
        var inC = nodes.Where(p => p[0] >= x0 && p[0] <= x1 && p[1] >= y0 && p[1] <= y1).ToList();
        if (inC.Count == 0)
        {
            // هیچ گره‌ای درونِ محدوده نیست — نزدیک‌ترین گره به مرکز به کار می‌رود
            double cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
            // Nearest is by the sum of x and y distances to the rectangle centre; on ties the
            // first node in the list is used.
            inC = new List<double[]> { nodes.OrderBy(p => Math.Abs(p[0] - cx) + Math.Abs(p[1] - cy)).First() };
        }
        // Tension nodes enter the average as 0, so they do not reduce it.
        return inC.Average(p => Math.Max(0, -p[2]));   // kN/m²، مثبت = فشاری
    }

    public Dictionary<string, double> SoilMax = new Dictionary<string, double>();
    public Dictionary<string, string> SoilCombo = new Dictionary<string, string>();
    public Dictionary<string, Dictionary<FdLoadKey, double[]>> Soil = new Dictionary<string, Dictionary<FdLoadKey, double[]>>();
    public List<string[]> Punch = new List<string[]>();
    public Dictionary<string, string[]> PunchBySupport = new Dictionary<string, string[]>();
    public Dictionary<string, double[]> Shear = new Dictionary<string, double[]>();
    public List<FdShearFix> ShearFix = new List<FdShearFix>();
    public Dictionary<string, double> ShearFixRatio = new Dictionary<string, double>(); // نسبت پس از اصلاح
    public Dictionary<string, double[]> Steel = new Dictionary<string, double[]>();
    public Dictionary<string, double[]> StripM = new Dictionary<string, double[]>();
    public Dictionary<string, double> Uz = new Dictionary<string, double>();
    public List<string[]> Distortion = new List<string[]>();
    public List<string> Log = new List<string>();
    public Dictionary<FdLoadKey, double[]> Transfer = new Dictionary<FdLoadKey, double[]>();
    public Dictionary<FdLoadKey, double[]> Equil = new Dictionary<FdLoadKey, double[]>();
}
