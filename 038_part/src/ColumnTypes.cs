/*
 * Turns plan columns into one ColumnSectionType per section name, with detailing figures from the
 * Mabhas9Column and Mabhas9Splice helpers. Build groups columns by section, skips sections with no
 * usable bar data, takes the largest clear height and joint depth in each group, and hands the
 * rest to Work. Work finds the steel ratio and tie spacings, then, for a special rectangular
 * column, adds tie legs until the hx and Ash limits are met or every bar is held. From the result
 * it derives the critical spacing, the first tie distance and the lap length, and collects changes
 * in Adjusted and code issues in Extra.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// One column section as drawn: its bars and ties and the Mabhas 9 figures worked out for it
/// (lengths in mm, Pu in N; Pu is -1 when unknown).
/// </summary>
public class ColumnSectionType
{
    /// <summary>
    /// Governs names the term that set the critical spacing. Adjusted lists changes made to the
    /// model's legs and spacing.
    /// </summary>
    public string Name = "", SizeLabel = "", Governs = "", Adjusted = "";
    public ColumnRebarInfo Rebar;
    /// <summary>
    /// Two legs per direction is the hoop alone.
    /// </summary>
    public int Count, Legs2 = 2, Legs3 = 2;
    public double Width, Depth, Diameter, Cover;
    public FrameClass Class;
    public double SplicedFraction, BarDiameter, TieDiameter, Rho, RhoAtSplice, MaxNominalRho;
    public double NormalTieSpacing, CriticalLength, CriticalTieSpacing, Hx, HxMax, AshRatio, Pu = -1;
    public double FirstTieFromJoint, DevelopmentLength, LapSpliceLength, ClearHeight, JointDepth;
    public Mabhas9Splice.LapClass LapClass;
    /// <summary>Code issues that lower Passed.</summary>
    public List<string> Extra = new List<string>();
    public bool Circular { get { return Diameter > 0; } }
}

/// <summary>Builds the section types of the drawn columns and works out their detailing.</summary>
public static class ColumnTypes
{
    /// <summary>
    /// Spacings are rounded down to multiples of 25 mm.
    /// </summary>
    const double Step = 25;   // tie spacings are rounded down to this

    public static List<ColumnSectionType> Build(ControlContext ctx, List<PlanColumn> columns,
        Dictionary<string, ColumnRebarInfo> rebar, double fy, double beamDepthMm, FrameClass cls,
        double splicedFraction, double fc, bool twiceRequiredArea, Dictionary<string, double> puBySection)
    {
        var types = new List<ColumnSectionType>();
        // This cover is used for sections whose bar data gives none.
        double defaultCover = ctx.GetNumber("DefaultCoverMm", 40);
        // Section names are grouped and ordered ignoring case, so the type list comes out in a
        // stable alphabetical order.
        foreach (var group in columns.GroupBy(c => c.Section, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            ColumnRebarInfo info;
            // A section with no bar entry, no bars or no bar diameter is logged and left out, so
            // its columns get no type.
            if (!rebar.TryGetValue(group.Key, out info) || info.TotalBars == 0 || info.BarDiameter <= 0)
            {
                ctx.Log("⚠ مقطعِ " + group.Key + " آرماتورِ تعریف‌شده ندارد — ستون‌هایش در نما کشیده نمی‌شوند.");
                continue;
            }
            // The first column's geometry stands for every column of the section.
            PlanColumn first = group.First();
            // The clear height is the largest, over the group, of height minus the joint depth
            // from ColumnLayout.LastBeams.
            double clear = group.Max(c => c.Height - ColumnLayout.JointDepth(c, ColumnLayout.LastBeams, beamDepthMm));
            double pu = -1;
            // Pu stays -1 when there is no load for the section.
            if (puBySection != null && puBySection.TryGetValue(group.Key, out double p)) pu = p;
            ColumnSectionType type = Work(group.Key, first, group.Count(), info, clear, info.Cover > 0 ? info.Cover : defaultCover,
                fy, fc, cls, splicedFraction, twiceRequiredArea, pu);
            type.JointDepth = group.Max(c => ColumnLayout.JointDepth(c, ColumnLayout.LastBeams, beamDepthMm));
            types.Add(type);
        }
        return types;
    }

    static ColumnSectionType Work(string name, PlanColumn geometry, int count, ColumnRebarInfo info, double clear,
        double cover, double fy, double fc, FrameClass cls, double f, bool twice, double pu)
    {
        var t = new ColumnSectionType
        {
            Name = name, Rebar = info, Count = count, Class = cls, SplicedFraction = f, Cover = cover, Pu = pu,
            Width = geometry.Width, Depth = geometry.Depth, Diameter = geometry.Diameter, ClearHeight = clear,
            BarDiameter = info.BarDiameter, TieDiameter = info.TieDiameter, Legs2 = info.Legs2, Legs3 = info.Legs3
        };
        double db = info.BarDiameter, dt = info.TieDiameter > 0 ? info.TieDiameter : Mabhas9Column.MinTieDiameterFor(db);
        // b, the smaller side, feeds the non-special spacing cap and the Governing terms.
        double t2 = t.Width, t3 = t.Depth, b = Math.Min(t2, t3);
        double ag = t.Circular ? Math.PI * t.Diameter * t.Diameter / 4 : t2 * t3;
        t.SizeLabel = t.Circular ? "D" + Cm(t.Diameter) : Cm(t2) + "x" + Cm(t3);
        // For a circular section the ratio is the total bar area over the circle's area.
        t.Rho = t.Circular ? info.TotalBars * Math.PI * db * db / 4 / ag : Mabhas9Column.Rho(info.TotalBars, db, t2, t3);
        t.RhoAtSplice = Mabhas9Column.RhoAtSplice(t.Rho, f);
        t.MaxNominalRho = Mabhas9Column.MaxNominalRho(cls, f);
        t.CriticalLength = Mabhas9Column.HasCriticalZone(cls) ? Mabhas9Column.CriticalLength(clear, t2, t3) : 0;
        bool special = Mabhas9Column.IsSpecial(cls);
        var adjusted = new List<string>();

        // Spacing outside the critical zone: the model's, unless the code caps it.
        double cap = special ? Mabhas9Column.SpecialOutsideSpacing(db, fy, cls) : Mabhas9Column.TieSpacing92161(db, dt, b);
        // A missing model spacing becomes MaxValue, so the code cap rounded down to 25 is used.
        // Example: cap 187 gives 175.
        double model = info.TieSpacing > 0 ? info.TieSpacing : double.MaxValue;
        t.NormalTieSpacing = model <= cap ? model : Down(cap);

        // A special column gets more tie legs (up to one on each bar of a face) while hx is over
        // its cap or Ash would need a closer spacing than the other terms of s0.
        t.HxMax = t.Circular ? 0 : Mabhas9Column.MaxHx(cls, pu > 0.3 * ag * fc, fc);
        // ach is the core area inside the cover, and ab the area of one tie bar.
        double ach = (t2 - 2 * cover) * (t3 - 2 * cover), ab = Math.PI * dt * dt / 4;
        if (special && !t.Circular) t.AshRatio = Mabhas9Column.AshRatio(ag, ach, fc, fy, Math.Max(0, pu), info.TotalBars);
        double s0, sAsh;
        while (true)
        {
            t.Hx = t.Circular ? 0 : Hx(t, db, dt);
            s0 = Mabhas9Column.CriticalTieSpacing(db, t2, t3, fy, cls, t.Hx, dt);
            // The Ash spacing is legs × tie area over ratio × core side, taking the tighter of the
            // two directions.
            sAsh = t.AshRatio > 0 ? Math.Min(t.Legs3 * ab / (t.AshRatio * (t2 - 2 * cover)), t.Legs2 * ab / (t.AshRatio * (t3 - 2 * cover))) : double.MaxValue;
            bool grow = special && !t.Circular && (t.Hx > t.HxMax || sAsh < s0);
            // The loop ends as soon as no growth is needed, which is the first pass for any
            // non-special or circular column. It also ends once each direction has a leg on every
            // bar, even if the limits are still missed.
            if (!grow || (t.Legs3 >= info.Bars2 && t.Legs2 >= info.Bars3)) break;
            if (t.Legs3 < info.Bars2) t.Legs3++;
            if (t.Legs2 < info.Bars3) t.Legs2++;
        }
        // Records the leg change, e.g. "legs 2x2->3x3".
        if (t.Legs2 != info.Legs2 || t.Legs3 != info.Legs3) adjusted.Add("legs " + info.Legs3 + "x" + info.Legs2 + "->" + t.Legs3 + "x" + t.Legs2);
        // The spacing change is noted only when the model gave a spacing larger than the cap.
        if (model > cap && info.TieSpacing > 0) adjusted.Add("s " + (int)model + "->" + (int)t.NormalTieSpacing);
        if (special && t.Hx > t.HxMax) t.Extra.Add("hx " + (int)Math.Round(t.Hx) + " > " + (int)t.HxMax + " - 9-20-6-3-3-2");

        // Critical zone spacing and the term that governs it.
        t.Governs = sAsh < s0 ? "Ash" : Governing(s0, db, dt, b, fy, cls, t.Hx);
        // The tighter value is rounded down to 25 and never exceeds the normal spacing. Example:
        // s0 112, sAsh 140 and normal 200 give 100.
        s0 = Math.Min(Down(Math.Min(s0, sAsh)), t.NormalTieSpacing);
        if (s0 < 50) t.Extra.Add("s0 " + (int)s0 + " < 50");
        t.CriticalTieSpacing = s0;
        // Without a critical zone the first tie is placed from the normal spacing.
        t.FirstTieFromJoint = Mabhas9Column.FirstTieFromJoint(Mabhas9Column.HasCriticalZone(cls) ? s0 : t.NormalTieSpacing);

        // Development and lap length of the longitudinal bars.
        double face = t.Circular ? Math.PI * (t.Diameter - 2 * cover - 2 * dt - db) / info.TotalBars
            : Math.Min(Pitch(t2, cover, dt, db, info.Bars2), Pitch(t3, cover, dt, db, info.Bars3));
        // across is half the bars for a circle, at least one, or the larger face bar count for a
        // rectangle.
        int across = t.Circular ? Math.Max(1, info.TotalBars / 2) : Math.Max(info.Bars2, info.Bars3);
        t.DevelopmentLength = Mabhas9Splice.ColumnDevelopmentLength(db, dt, s0, cover, face, across, fc, fy);
        t.LapClass = Mabhas9Splice.ClassFor(f, twice);
        t.LapSpliceLength = Mabhas9Splice.TensionLapSplice(t.DevelopmentLength, t.LapClass);

        t.Extra.AddRange(Mabhas9Column.GeometryWarnings(t2, t3, clear, cls));
        t.Adjusted = string.Join(", ", adjusted.ToArray());
        return t;
    }

    /// <summary>Largest centre distance of the bars held by tie legs, along either side.</summary>
    static double Hx(ColumnSectionType t, double db, double dt)
    {
        // The distance between the outer bar centres on each side is divided by the gaps between
        // legs. Example: width 400, cover 40, tie 10 and bar 20 give 280, so 280 with 2 legs or
        // 140 with 3.
        double inner2 = t.Width - 2 * t.Cover - 2 * dt - db, inner3 = t.Depth - 2 * t.Cover - 2 * dt - db;
        return Math.Max(inner2 / Math.Max(1, t.Legs3 - 1), inner3 / Math.Max(1, t.Legs2 - 1));
    }

    /// <summary>Centre distance of the bars on one face; 0 for a single bar.</summary>
    static double Pitch(double side, double cover, double dt, double db, int bars)
    {
        // Example: a 400 side with 4 bars, cover 40, tie 10 and bar 20 gives 280 / 3 = 93.3.
        return bars > 1 ? (side - 2 * cover - 2 * dt - db) / (bars - 1) : 0;
    }

    static string Governing(double s, double db, double dt, double b, double fy, FrameClass cls, double hx)
    {
        // Returns the label of the first term that equals s within 1e-6, falling back to "s0".
        var terms = new List<KeyValuePair<string, double>>();
        if (Mabhas9Column.IsSpecial(cls))
        {
            terms.Add(new KeyValuePair<string, double>("b/4", b / 4));
            terms.Add(new KeyValuePair<string, double>(fy <= 420 ? "6db" : "5db", (fy <= 420 ? 6 : 5) * db));
            terms.Add(new KeyValuePair<string, double>("s0", 0));
        }
        else if (Mabhas9Column.HasCriticalZone(cls))
        {
            terms.Add(new KeyValuePair<string, double>(fy <= 420 ? "8db" : "6db", (fy <= 420 ? 8 : 6) * db));
            terms.Add(new KeyValuePair<string, double>(fy <= 420 ? "200" : "150", fy <= 420 ? 200 : 150));
            terms.Add(new KeyValuePair<string, double>("b/2", b / 2));
        }
        else
        {
            terms.Add(new KeyValuePair<string, double>("16db", 16 * db));
            terms.Add(new KeyValuePair<string, double>("48dt", 48 * dt));
            terms.Add(new KeyValuePair<string, double>("b", b));
        }
        foreach (var term in terms)
            if (Math.Abs(term.Value - s) < 1e-6) return term.Key;
        // The special hx term is the one left.
        return "s0";
    }

    /// <summary>
    /// Example: 187 gives 175, and 175 stays 175.
    /// </summary>
    static double Down(double s) { return Math.Floor(s / Step + 1e-9) * Step; }

    /// <summary>
    /// Example: 400 mm gives "40" and 425 gives "42.5".
    /// </summary>
    static string Cm(double mm) { return (mm / 10).ToString("0.#", CultureInfo.InvariantCulture); }
}
