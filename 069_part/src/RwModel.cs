using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// One retaining wall (an RW… pier) as built: plan centre, angle and length, thickness (m),
/// levels from its foot up (m) and the soil pressure on each story strip.
/// </summary>
public class RwStack
{
    /// <summary>The loads of one story strip (kN/m²) by load pattern: H, HEXP, …</summary>
    public class Strip
    {
        public double Z0, Z1;
        public Dictionary<string, double> Q = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    }

    public string Name = "";
    public double X, Y, Angle, Width, T, Z0;
    /// <summary>Unit vector in plan from the wall toward the soil.</summary>
    public double Sx, Sy;
    public List<double> Levels = new List<double>();
    public List<Strip> Strips = new List<Strip>();
}

/// <summary>A wall and the bars drawn for it (mm, kN·m/m, kN/m).</summary>
public class RwResult
{
    /// <summary>A bar layout: diameter and spacing (mm) and its text.</summary>
    public class Bar
    {
        public double Dia, S;
        public string Text { get { return "%%c" + Dia.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "@" + (S / 10).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture); } }
    }

    public class Check
    {
        public string Clause = "", Item = "", Value = "", Status = "OK";
    }

    public RwStack Stack;
    public double T, H, Fc, CoverIn;
    /// <summary>V1 on the soil face, V2 on the inner face, H1 on each face; null where none is given.</summary>
    public Bar VSoil, VIn, HIn;
    /// <summary>Moment envelope of the strip at the stations Z (m).</summary>
    public double[] Z = new double[0], MEnvPos = new double[0], MEnvNeg = new double[0];
    public double Mpos, Mneg, VuAtD, PhiVc;
    public List<Check> Checks = new List<Check>();
    public List<string> Notes = new List<string>();
    public bool Ok { get { return Checks.All(c => c.Status == "OK"); } }
}

/// <summary>Walls drawn on one section sheet; Rep is the wall the sheet shows.</summary>
public class RwType
{
    public string Tag = "";
    public List<RwResult> Walls = new List<RwResult>();
    public RwResult Rep { get { return Walls.OrderByDescending(w => w.H).First(); } }
}

public class RwSheetOptions
{
    public string Project = "", Designer = "", Date = "";
    /// <summary>Cover of the soil face, slab thickness and foundation depth (mm); fy (MPa).</summary>
    public double CoverSoil = 50, SlabT = 200, Fy = 400, FoundDepth = 1000;
}

/// <summary>One row of the bar schedule: lengths in m, spacing and lap in mm, weight in kg.</summary>
public class RwBarRow
{
    public string Type = "", Mark = "", Where = "";
    public double Dia, Spacing, Count, Length, Lap, Total, Weight;
    public int Laps;
}

/// <summary>
/// The bar schedule of the walls, with the bar shapes the section sheet draws: V1 hooked 12db on
/// the foundation mesh, up the soil face and 600 into the slab; V2 hooked likewise, up the inner
/// face and 550 under the slab; H1 on each face along the wall. Bars longer than a 12 m stock
/// bar are lapped, class B 1.3ld (9-21-4-2-1).
/// </summary>
public static class RwSchedule
{
    const double Stock = 12000;

    public static List<RwBarRow> Build(List<RwType> types, RwSheetOptions o)
    {
        var rows = new List<RwBarRow>();
        foreach (RwType t in types)
        {
            RwResult r = t.Rep;
            double d = o.FoundDepth;
            if (r.VSoil != null)
                rows.Add(Row(t, r, "V1", "SOIL", r.VSoil, 12 * r.VSoil.Dia + (d - 105) + (r.H - 40) + (r.T - o.CoverSoil - r.CoverIn + 600),
                    t.Walls.Sum(w => Along(w, r.VSoil.S)), false, o));
            if (r.VIn != null)
                rows.Add(Row(t, r, "V2", "INNER", r.VIn, 12 * r.VIn.Dia + (d - 105) + (r.H - o.SlabT + 60) + 550,
                    t.Walls.Sum(w => Along(w, r.VIn.S)), false, o));
            if (r.HIn != null)
                foreach (RwResult w in t.Walls)
                    rows.Add(Row(t, r, "H1", "EACH FACE", r.HIn, w.Stack.Width * 1000 - 2 * w.CoverIn,
                        2 * (Math.Floor((w.H - 80) / r.HIn.S + 1e-9) + 1), true, o));
        }
        return rows;
    }

    /// <summary>Bars of one face along a wall at spacing s.</summary>
    static double Along(RwResult w, double s)
    {
        return Math.Floor((w.Stack.Width * 1000 - 2 * w.CoverIn) / s + 1e-9) + 1;
    }

    static RwBarRow Row(RwType t, RwResult r, string mark, string where, RwResult.Bar bar, double length, double count, bool horizontal, RwSheetOptions o)
    {
        int laps = Math.Max(0, (int)Math.Ceiling(length / Stock - 1e-9) - 1);
        double ld = Mabhas9Splice.DevelopmentLength(bar.Dia, r.Fc, o.Fy, (horizontal ? r.CoverIn : o.CoverSoil) + bar.Dia / 2, 0,
            Mabhas9Splice.PsiT(horizontal), Mabhas9Splice.PsiE(false, false), Mabhas9Splice.PsiS(bar.Dia), Mabhas9Splice.PsiG(o.Fy));
        double lap = laps > 0 ? Math.Ceiling(Mabhas9Splice.TensionLapSplice(ld, Mabhas9Splice.LapClass.B) / 10) * 10 : 0;
        double total = count * (length + laps * lap) / 1000;
        return new RwBarRow
        {
            Type = t.Tag, Mark = mark, Where = where, Dia = bar.Dia, Spacing = bar.S, Count = count,
            Length = length / 1000, Laps = laps, Lap = lap, Total = total,
            Weight = total * 7850 * Math.PI * bar.Dia * bar.Dia / 4 / 1e6
        };
    }
}
