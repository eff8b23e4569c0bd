/*
 * Lays out a column drawing sheet through ICad, stacking the title lines, the elevations of column
 * groups, the sections, the joint details, the schedules and a bar list downward from the origin.
 * Each drawing step returns the y below itself, and the next step starts from there. Group merges
 * chains with matching lifts before Draw is called. While drawing, the elevations fill the static
 * Tally with every bar and tie, multiplied by member count, and fill LapOutside; TallyTable prints
 * that tally afterwards, so elevations must come first. FootingMm is shared static state and must
 * be set before Draw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// Settings read by Draw. Lengths are in mm; Fc and Fy are printed as MPa. Special centres each lap
/// in the lift's clear height and turns on the middle-half lap check in Elevation.
/// </summary>
public class ColumnSheetOptions
{
    public double BeamDepthMm, Fc, Fy, DefaultCoverMm = 40;
    /// <summary>
    /// An empty SheetDate makes DateText print today's date instead.
    /// </summary>
    public string Version = "", ProjectName = "", Designer = "", SheetDate = "";
    public bool Special, FlushEdges;
    public List<string> SeismicNotes = new List<string>();
}

/// <summary>The bar list (listofer) counted from the bars and ties drawn on the elevations.</summary>
public class BarTally
{
    /// <summary>
    /// A long-bar row. Dia, TotalCm and HookCm together are its key, and Count adds up every lift
    /// and group that shares that key.
    /// </summary>
    public class Long { public double Dia; public int TotalCm, HookCm, Count; }
    /// <summary>
    /// Cross marks an open cross-tie leg rather than a closed hoop; LengthCm already includes both
    /// hooks.
    /// </summary>
    public class Tie { public bool Cross; public double Dia; public int LengthCm, HookCm, Count; }

    public List<Long> Longs = new List<Long>();
    public List<Tie> Ties = new List<Tie>();

    /// <summary>
    /// Each row's weight is kg/m times its length in metres times its count. Example: a 20 bar
    /// (2.466 kg/m) at 300 cm, 8 off, gives 2.466 × 3 × 8 = 59.2 kg.
    /// </summary>
    public double TotalKg
    {
        get
        {
            return Longs.Sum(r => KgPerMetre(r.Dia) * r.TotalCm / 100.0 * r.Count)
                 + Ties.Sum(r => KgPerMetre(r.Dia) * r.LengthCm / 100.0 * r.Count);
        }
    }

    /// <summary>Steel of 7850 kg/m³: 0.00617 d² kg/m, 2.47 kg/m for a 20 bar.</summary>
    public static double KgPerMetre(double dia) { return 7850 * Math.PI * dia * dia / 4 / 1e6; }

    /// <summary>
    /// Adds to the row with equal diameter, length and hook, or opens a new one. Dia is compared
    /// exactly, and a zero count still opens a row.
    /// </summary>
    public void AddLong(double dia, int totalCm, int hookCm, int count)
    {
        Long row = Longs.FirstOrDefault(r => r.Dia == dia && r.TotalCm == totalCm && r.HookCm == hookCm);
        if (row == null) Longs.Add(row = new Long { Dia = dia, TotalCm = totalCm, HookCm = hookCm });
        row.Count += count;
    }

    public void AddTie(bool cross, double dia, int lengthCm, int hookCm, int count)
    {
        // A zero or negative count is dropped before any row is made, so cross-tie calls for a
        // section with only two legs add nothing.
        if (count <= 0) return;
        Tie row = Ties.FirstOrDefault(r => r.Cross == cross && r.Dia == dia && r.LengthCm == lengthCm && r.HookCm == hookCm);
        if (row == null) Ties.Add(row = new Tie { Cross = cross, Dia = dia, LengthCm = lengthCm, HookCm = hookCm });
        row.Count += count;
    }
}

/// <summary>
/// The column sheet in cm: elevations of the column groups with their bars, ties and laps,
/// the sections, the joint details, the schedules and the listofer.
/// </summary>
public static class ColumnSheet
{
    /// <summary>Footing depth under the columns (mm); set before Draw.</summary>
    public static double FootingMm = FootingDepth.DefaultMm;
    /// <summary>Bars counted on the last sheet's elevations; null when none was drawn.</summary>
    public static BarTally Tally;
    /// <summary>Lifts whose lap runs out of the column's middle half: "label story: lap/clear".</summary>
    public static List<string> LapOutside;

    const double K = 0.1;          // mm to sheet cm
    const double SectionK = 0.4;   // sections drawn four times larger
    const double H = 12;           // text height
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    /// <summary>Chains that match lift by lift (type, levels and, with flush edges, exterior faces).</summary>
    public static List<ColumnGroup> Group(List<ColumnChain> chains, bool flushEdges)
    {
        var groups = new List<ColumnGroup>();
        var keys = new Dictionary<string, ColumnGroup>();
        foreach (ColumnChain chain in chains)
        {
            string key = string.Join("|", chain.Segments.Select(s => s.Type.Name + "@" + Math.Round(s.Bottom) + "-" +
                Math.Round(s.Top) + (flushEdges ? "/" + s.ExteriorSides : "")).ToArray());
            if (!keys.TryGetValue(key, out ColumnGroup g))
            {
                g = new ColumnGroup { Name = "CT" + (groups.Count + 1), Chain = chain };
                keys[key] = g;
                groups.Add(g);
            }
            g.Members.Add(chain);
        }
        return groups;
    }

    /// <summary>Draws the sheet downward from (0, 0) and returns its lower left corner.</summary>
    public static double[] Draw(ControlContext ctx, List<ColumnGroup> groups, List<ColumnSectionType> types,
        List<PlanBeamLine> beams, ColumnSheetOptions options)
    {
        ICad cad = ctx.Cad;
        // Both outputs are reset on every call so they describe this sheet alone. Tally stays null
        // when elevations are off, and that also leaves out the bar list.
        Tally = null;
        LapOutside = new List<string>();
        TitleBlock.Drawn.Add("COLUMN DRAWINGS");
        // Any exception from setting the title style is swallowed, so the sheet still draws with
        // the current style.
        try { cad.TextStyle("FORG_TITLE", "romanc.shx"); } catch { }

        // y runs downward in sheet cm, and each block subtracts what it used.
        double y = 0;
        cad.Layer("FORG_TEXT", 7);
        cad.Text(TitleBlock.Logo + " >> COLUMN DRAWINGS", 0, y, H * 3);
        y -= H * 3;
        cad.Text("PROJECT: " + options.ProjectName + "    DESIGNER: " + options.Designer + "    DATE: " + DateText(options), 0, y, H * 1.5);
        y -= H * 2.5;
        cad.Text("f'c = " + N(options.Fc, "0.#") + " MPa    fy = " + N(options.Fy, "0") + " MPa    FOOTING DEPTH = " + N(FootingMm / 10, "0") + " cm", 0, y, H * 1.5);
        y -= H * 4;

        // Every part defaults to on when the context has no flag, and each needs something to
        // draw.
        if (ctx.GetBool("DrawElevations", true) && groups.Count > 0)
        {
            Tally = new BarTally();
            y = Elevations(cad, groups, beams, options, y) - H * 6;
        }
        if (ctx.GetBool("DrawSections", true) && types.Count > 0) y = Sections(cad, types, y) - H * 6;
        if (ctx.GetBool("DrawJointDetails", true) && types.Count > 0) y = Joints(cad, types, y) - H * 6;
        if (ctx.GetBool("DrawSchedule", true) && types.Count > 0) y = Schedule(cad, groups, types, y) - H * 4;
        // The bar list needs a tally with at least one row, which elevations drawn in this call
        // provide.
        if (Tally != null && (Tally.Longs.Count > 0 || Tally.Ties.Count > 0)) y = TallyTable(cad, Tally, y) - H * 4;

        cad.Layer("FORG_TEXT", 7);
        foreach (string note in options.SeismicNotes) { cad.Text(note, 0, y, H); y -= H * 2; }
        y -= H * 2;
        cad.Text("Drawing Generated by " + TitleBlock.Brand + " colplan v" + options.Version + " at " + DateText(options), 0, y, H);
        y -= H * 2;
        // The lower left corner is at x 0 and the last y reached.
        return new[] { 0.0, y };
    }

    static string DateText(ColumnSheetOptions o)
    {
        // Falls back to the local date as yyyy-MM-dd when SheetDate is empty.
        return string.IsNullOrEmpty(o.SheetDate) ? DateTime.Now.ToString("yyyy-MM-dd", CI) : o.SheetDate;
    }

    // ------------------------------------------------------------------ elevations

    static double Elevations(ICad cad, List<ColumnGroup> groups, List<PlanBeamLine> beams, ColumnSheetOptions options, double top)
    {
        // z0 is the lowest lift bottom and z1 the highest top over all groups, so every elevation
        // shares one level scale and baseline.
        double z0 = groups.Min(g => g.Chain.Segments[0].Bottom), z1 = groups.Max(g => g.Chain.Segments.Last().Top);
        // baseY is the sheet y of level z0. Example: z0 0 and z1 9600 mm give a drawing 960 cm
        // tall below the heading gap.
        double baseY = top - H * 4 - (z1 - z0) * K;
        double footing = FootingMm * K;
        // The first axis sits at x 150. Each next axis moves by the group's widest lift plus 300.
        double x = 150;
        foreach (ColumnGroup g in groups)
        {
            double width = g.Chain.Segments.Max(s => s.Column.Width) * K;
            // Passing baseY - z0 * K lets Elevation map any level z to y0 + z * K.
            Elevation(cad, g, beams, options, x, baseY - z0 * K);
            x += width + 300;
        }
        // Levels across all elevations.
        cad.Layer("FORG_LEVEL", 8);
        // One level line for each distinct lift top plus the base. Distinct merges only exactly
        // equal values.
        foreach (double z in groups.SelectMany(g => g.Chain.Segments.Select(s => s.Top)).Concat(new[] { z0 }).Distinct())
        {
            double ly = baseY + (z - z0) * K;
            cad.Line(0, ly, x, ly);
            cad.Text(Level(z), 5, ly + 3, H);
        }
        cad.Layer("FORG_FOOTING", 8);
        // The footing band runs from x 50 to 100 short of the last x, and FootingMm * K below the
        // baseline.
        cad.Rectangle(50, baseY - footing, x - 100, baseY);
        return baseY - footing - H * 3;
    }

    static void Elevation(ICad cad, ColumnGroup g, List<PlanBeamLine> beams, ColumnSheetOptions options, double ax, double y0)
    {
        int members = g.Members.Count;
        List<ElevationSegment> lifts = g.Chain.Segments;
        // The first lift's faces fix where flush exterior faces stay when later lifts change
        // width.
        double left0 = ax - lifts[0].Column.Width * K / 2, right0 = ax + lifts[0].Column.Width * K / 2;
        for (int i = 0; i < lifts.Count; i++)
        {
            ElevationSegment s = lifts[i];
            ColumnSectionType t = s.Type;
            ColumnRebarInfo r = t.Rebar;
            double w = s.Column.Width * K;
            bool west = s.ExteriorSides.Contains("W"), east = s.ExteriorSides.Contains("E");
            // West exterior only keeps the left face at left0. East exterior only keeps the right
            // face at right0. Any other case centres the lift on the axis.
            double left = west && !east ? left0 : east && !west ? right0 - w : ax - w / 2;
            double yb = y0 + s.Bottom * K, yt = y0 + s.Top * K;
            // jd is the beam depth at the top of the lift, so the column is drawn up to the beam's
            // underside and clear is the height between.
            double jd = ColumnLayout.JointDepth(s.Column, beams, options.BeamDepthMm);
            double clear = s.Top - s.Bottom - jd;
            double cover = t.Cover;

            cad.Layer("FORG_COLUMN", 2);
            cad.Rectangle(left, yb, left + w, yt - jd * K);
            cad.Layer("FORG_BEAM", 3);
            // The beam band sticks out 40 on each side over the joint depth.
            cad.Rectangle(left - 40, yt - jd * K, left + w + 40, yt);

            // Longitudinal bars: middle lifts run on past the floor by a lap, the last one ends
            // under the roof with a hook; the starters stand in the footing.
            double lap = t.LapSpliceLength, hook = Mabhas9Hook.StraightTail(r.BarDiameter);
            bool last = i == lifts.Count - 1;
            // For a special column the lap is centred in the clear height, never starting below
            // the lift bottom. Example: clear 2600 and lap 800 start it 900 above the bottom. This
            // places the lap label only; bar lines still start at yb.
            double lapStart = options.Special ? s.Bottom + Math.Max(0, (clear - lap) / 2) : s.Bottom;
            // A middle lift's bar runs its full height plus a lap into the next lift. The last
            // lift's bar stops a cover below the top and adds a hook. Example: lift 3200 and lap
            // 800 give 4000 mm, so 400 cm.
            double length = last ? s.Top - s.Bottom - cover + hook : s.Top - s.Bottom + lap;
            // The 1e-9 keeps a hook that is an exact whole cm from rounding up one more.
            int barCm = Up5(length / 10), hookCm = last ? (int)Math.Ceiling(hook / 10 - 1e-9) : 0;
            // Every member chain carries the same bars, so one lift's bars count TotalBars times
            // the member count.
            Tally.AddLong(r.BarDiameter, barCm, hookCm, r.TotalBars * members);
            cad.Layer("FORG_BAR", 1);
            // Two bar lines at the cover on each face stand for all the bars of the lift.
            double bx1 = left + cover * K, bx2 = left + w - cover * K;
            double barTop = last ? yt - cover * K : yt + lap * K;
            cad.Line(bx1, yb, bx1, barTop);
            cad.Line(bx2, yb, bx2, barTop);
            cad.Layer("FORG_TEXT", 7);
            cad.Text(r.LongitudinalLabel + " L=" + barCm + (hookCm > 0 ? " +HOOK " + hookCm : ""), left + w + 60, (yb + yt) / 2, H);
            if (i == 0)
            {
                // A starter runs from 50 above the footing bottom, through the footing depth, then
                // a lap plus the hook. Example: footing 600, lap 800 and hook 240 give 1590 mm,
                // which Up5 makes 160 cm.
                double starter = FootingMm - 50 + lap + hook;
                Tally.AddLong(r.BarDiameter, Up5(starter / 10), (int)Math.Ceiling(hook / 10 - 1e-9), r.TotalBars * members);
                cad.Layer("FORG_BAR", 1);
                double foot = y0 + s.Bottom * K - (FootingMm - 50) * K;
                // Each starter is drawn as a hook turned outward at the footing, then up to a lap
                // above the lift bottom.
                cad.Polyline(new[] { bx1 - hook * K, foot, bx1, foot, bx1, yb + lap * K }, false);
                cad.Polyline(new[] { bx2 + hook * K, foot, bx2, foot, bx2, yb + lap * K }, false);
                cad.Layer("FORG_TEXT", 7);
                cad.Text("STARTER " + r.LongitudinalLabel + " L=" + Up5(starter / 10), left + w + 60, foot + H, H);
            }

            // The lap: drawn where it is made; a special column's lap must sit in the middle half.
            bool outside = options.Special && lap > clear / 2;
            double ly = y0 + lapStart * K;
            cad.Layer(outside ? "FORG_LAP_OUT" : "FORG_TEXT", outside ? 1 : 7);
            cad.Text((outside ? "O.L.! " : "LAP ") + N(Math.Ceiling(lap / 10), "0"), left - 80, ly + lap * K / 2, H);
            if (outside)
                LapOutside.Add(g.Chain.Label + " " + s.Story + ": " + N(Math.Round(lap), "0") + "/" + N(Math.Round(clear), "0"));

            // Passing true for the first lift adds the footing ties under it.
            Ties(cad, s, t, jd, clear, left, w, y0, members, i == 0);
        }
        cad.Layer("FORG_TEXT", 7);
        // The group name and its member labels go above the top lift.
        cad.Text(g.Name, ax - H, y0 + lifts.Last().Top * K + H * 2, H * 2);
        cad.Text("(" + string.Join(",", g.Members.Select(m => m.Label).ToArray()) + ")", ax - H, y0 + lifts.Last().Top * K + H * 0.5, H);
    }

    /// <summary>
    /// Ties of one lift: the critical zones lo at both ends at s0 (first tie s0/2 from the face),
    /// the middle at s, and the joint at s0; the starters get ties 300 into the footing.
    /// </summary>
    static void Ties(ICad cad, ElevationSegment s, ColumnSectionType t, double jd, double clear, double left, double w,
        double y0, int members, bool first)
    {
        bool critical = Mabhas9Column.HasCriticalZone(t.Class);
        double s0 = t.CriticalTieSpacing, sn = t.NormalTieSpacing, f = t.FirstTieFromJoint;
        var at = new List<double>();
        if (critical)
        {
            double lo = Mabhas9Column.CriticalLength(clear, s.Column.Width, s.Column.Depth);
            // When the two end zones meet or overlap, s0 ties fill the whole clear height from f
            // above the bottom to f below the joint.
            if (2 * lo >= clear) Fill(at, s.Bottom + f, s.Bottom + clear - f, s0);
            else
            {
                // Ties per end zone start f from the face and step s0 while they stay within lo.
                // Example: lo 500, f 50 and s0 100 give floor(4.5) + 1 = 5 ties, at 50 to 450.
                int ends = (int)Math.Floor((lo - f) / s0 + 1e-9) + 1;
                for (int k = 0; k < ends; k++) { at.Add(s.Bottom + f + k * s0); at.Add(s.Bottom + clear - f - k * s0); }
                // The middle stretch is split into mid + 1 equal gaps, none wider than sn.
                // Example: clear 2600 and lo 500 leave 1600; at sn 200 that is ceil(8) - 1 = 7
                // ties, 200 apart.
                int mid = Math.Max(0, (int)Math.Ceiling((clear - 2 * lo) / sn - 1e-9) - 1);
                for (int k = 1; k <= mid; k++) at.Add(s.Bottom + lo + k * (clear - 2 * lo) / (mid + 1));
            }
        }
        else Fill(at, s.Bottom + f, s.Bottom + clear - f, sn);
        double sj = critical ? Mabhas9Column.JointTieSpacing(s0) : sn;
        // At least one tie goes in the joint, spread evenly. Example: jd 500 and sj 150 give 3
        // ties, 125 apart.
        int joint = Math.Max(1, (int)Math.Floor(jd / sj + 1e-9));
        for (int k = 1; k <= joint; k++) at.Add(s.Bottom + clear + k * jd / (joint + 1));
        if (first)
        {
            // Footing ties start 50 below the lift bottom. A critical zone steps them at s0 over
            // FoundationConfinementLength; otherwise two ties go 150 apart.
            int foot = critical ? (int)Math.Floor(Mabhas9Column.FoundationConfinementLength / s0 + 1e-9) + 1 : 2;
            for (int k = 0; k < foot; k++) at.Add(s.Bottom - 50 - k * (critical ? s0 : 150));
        }

        cad.Layer("FORG_TIE", 4);
        // Every tie is drawn as one line between the covers.
        foreach (double z in at) cad.Line(left + t.Cover * K, y0 + z * K, left + w - t.Cover * K, y0 + z * K);
        cad.Layer("FORG_TEXT", 7);
        // %%c is the CAD diameter-sign code.
        string tie = "%%c" + N(TieDia(t), "0");
        cad.Text(critical ? tie + "@" + N(s0 / 10, "0.#") + " / @" + N(sn / 10, "0.#") : tie + "@" + N(sn / 10, "0.#"),
            left + w + 60, y0 + (s.Bottom + clear / 2) * K - H * 2, H);

        // Each tie level counts once per member chain.
        int sets = at.Count * members;
        // The hook is 6 tie diameters, never under 75.
        double dt = TieDia(t), hook = Math.Max(6 * dt, 75);
        double a = (t.Circular ? t.Diameter : t.Width) - 2 * t.Cover, b = t.Depth - 2 * t.Cover;
        // The hoop length is the perimeter of the core plus two hooks. Example: 400×400 with cover
        // 40 and hook 75 gives 4 × 320 + 150 = 1430 mm, so 145 cm.
        double hoop = t.Circular ? Math.PI * a + 2 * hook : 2 * (a + b) + 2 * hook;
        int hookCm = (int)Math.Ceiling(hook / 10 - 1e-9);
        Tally.AddTie(false, dt, Up5(hoop / 10), hookCm, sets);
        if (!t.Circular)
        {
            // Legs beyond the hoop's two become cross ties. Legs3 extras span the depth b and
            // Legs2 extras span a, each with two hooks.
            Tally.AddTie(true, dt, Up5((b + 2 * hook) / 10), hookCm, sets * Math.Max(0, t.Legs3 - 2));
            Tally.AddTie(true, dt, Up5((a + 2 * hook) / 10), hookCm, sets * Math.Max(0, t.Legs2 - 2));
        }
    }

    static void Fill(List<double> at, double from, double to, double s)
    {
        // Positions step s from 'from' with floor((to - from) / s) + 1 ties; the last may stop
        // short of 'to'. Example: 50 to 2550 at 200 gives 13 ties.
        int n = (int)Math.Floor((to - from) / s + 1e-9) + 1;
        for (int k = 0; k < n; k++) at.Add(from + k * s);
    }

    static double TieDia(ColumnSectionType t)
    {
        // With no tie diameter in the model, the minimum for the bar diameter is used.
        return t.TieDiameter > 0 ? t.TieDiameter : Mabhas9Column.MinTieDiameterFor(t.BarDiameter);
    }

    // ------------------------------------------------------------------ sections and joints

    static double Sections(ICad cad, List<ColumnSectionType> types, double top)
    {
        cad.Layer("FORG_TEXT", 7);
        cad.Text("COLUMN SECTIONS", 0, top, H * 2);
        // Sections sit on one row, bottoms lined up by the deepest section at four times the
        // elevation scale.
        double x = 50, high = types.Max(t => t.Depth) * SectionK, y = top - H * 4 - high;
        foreach (ColumnSectionType t in types)
        {
            ColumnRebarInfo r = t.Rebar;
            double w = t.Width * SectionK, h = t.Depth * SectionK, c = t.Cover * SectionK, rb = t.BarDiameter / 2 * SectionK;
            // inset is the distance from the outer face to a bar centre: cover, tie and half a
            // bar.
            double inset = c + TieDia(t) * SectionK + rb;
            if (t.Circular)
            {
                double cx = x + w / 2, cy = y + h / 2;
                cad.Layer("FORG_COLUMN", 2); cad.Circle(cx, cy, w / 2);
                cad.Layer("FORG_TIE", 4); cad.Circle(cx, cy, w / 2 - c);
                cad.Layer("FORG_BAR", 1);
                for (int k = 0; k < r.TotalBars; k++)
                {
                    // Bars are spaced evenly round a circle of radius w/2 - inset.
                    double a = 2 * Math.PI * k / r.TotalBars;
                    cad.Circle(cx + (w / 2 - inset) * Math.Cos(a), cy + (w / 2 - inset) * Math.Sin(a), rb);
                }
            }
            else
            {
                cad.Layer("FORG_COLUMN", 2); cad.Rectangle(x, y, x + w, y + h);
                cad.Layer("FORG_TIE", 4); cad.Rectangle(x + c, y + c, x + w - c, y + h - c);
                // Bars2 bars spread across the width and Bars3 along the depth, corners included.
                double[] xs = Spread(x + inset, x + w - inset, r.Bars2), ys = Spread(y + inset, y + h - inset, r.Bars3);
                cad.Layer("FORG_BAR", 1);
                foreach (double bx in xs) { cad.Circle(bx, ys[0], rb); cad.Circle(bx, ys[ys.Length - 1], rb); }
                // Side bars skip the first and last rows so corner bars are drawn once.
                for (int k = 1; k < ys.Length - 1; k++) { cad.Circle(xs[0], ys[k], rb); cad.Circle(xs[xs.Length - 1], ys[k], rb); }
                // Cross ties on the inner bars, spread over the bars of the face.
                cad.Layer("FORG_TIE", 4);
                foreach (double bx in Inner(xs, t.Legs3)) cad.Line(bx, y + c, bx, y + h - c);
                foreach (double by in Inner(ys, t.Legs2)) cad.Line(x + c, by, x + w - c, by);
            }
            cad.Layer("FORG_TEXT", 7);
            double ty = y - H * 2;
            cad.Text(t.Name + " (" + t.SizeLabel + ")", x, ty, H);
            cad.Text(r.LongitudinalLabel, x, ty - H * 2, H);
            cad.Text("%%c" + N(TieDia(t), "0") + "@" + N(t.CriticalTieSpacing / 10, "0.#") + "/" + N(t.NormalTieSpacing / 10, "0.#"), x, ty - H * 4, H);
            if (r.ToBeDesigned)
            {
                cad.Layer("FORG_LAP_OUT", 1);
                cad.Text("BAR LAYOUT NOT LOCKED", x, ty - H * 6, H);
            }
            // The next section moves by its width or 16 text heights, whichever is larger, plus
            // 80.
            x += Math.Max(w, H * 16) + 80;
        }
        return y - H * 10;
    }

    static double[] Spread(double from, double to, int n)
    {
        // Fewer than two bars give a single midpoint. Otherwise n points include both ends; 0 to
        // 30 with n 4 gives 0, 10, 20, 30.
        if (n < 2) return new[] { (from + to) / 2 };
        return Enumerable.Range(0, n).Select(k => from + (to - from) * k / (n - 1)).ToArray();
    }

    /// <summary>Positions of the legs besides the two of the hoop, picked evenly from the inner bars.</summary>
    static IEnumerable<double> Inner(double[] bars, int legs)
    {
        // The extra legs are limited to the inner bars. Each takes index round(k × (n - 1) /
        // (inner + 1)); with 5 bars and 3 legs that is bar 2, the middle one.
        int inner = Math.Min(legs - 2, bars.Length - 2);
        for (int k = 1; k <= inner; k++) yield return bars[(int)Math.Round(k * (bars.Length - 1) / (double)(inner + 1))];
    }

    static double Joints(ICad cad, List<ColumnSectionType> types, double top)
    {
        cad.Layer("FORG_TEXT", 7);
        cad.Text("JOINT DETAILS", 0, top, H * 2);
        double x = 50, y = top - H * 4;
        // Each detail is two column stubs of max(lo, 2 sn) around the joint depth, and all details
        // are aligned to the tallest.
        double tallest = types.Max(t => 2 * Math.Max(t.CriticalLength, t.NormalTieSpacing * 2) + t.JointDepth) * K;
        foreach (ColumnSectionType t in types)
        {
            double w = t.Width * K, lo = Math.Max(t.CriticalLength, t.NormalTieSpacing * 2) * K, jd = t.JointDepth * K;
            double yb = y - tallest;
            cad.Layer("FORG_COLUMN", 2);
            cad.Rectangle(x, yb, x + w, yb + lo);
            cad.Rectangle(x, yb + lo + jd, x + w, yb + 2 * lo + jd);
            cad.Layer("FORG_BEAM", 3);
            cad.Rectangle(x - 60, yb + lo, x + w + 60, yb + lo + jd);
            cad.Layer("FORG_TIE", 4);
            double s0 = t.CriticalTieSpacing * K, f = t.FirstTieFromJoint * K;
            // Ties step s0 outward from the first-tie distance up to lo, in both the lower and the
            // upper stub.
            for (double z = f; z <= lo + 1e-6; z += s0) { cad.Line(x, yb + lo - z, x + w, yb + lo - z); cad.Line(x, yb + lo + jd + z, x + w, yb + lo + jd + z); }
            // Joint ties step s0 inside the joint, with none on the beam faces.
            for (double z = s0; z < jd - 1e-6; z += s0) cad.Line(x, yb + lo + z, x + w, yb + lo + z);
            cad.Layer("FORG_TEXT", 7);
            cad.Text(t.Name + ": JOINT TIES %%c" + N(TieDia(t), "0") + "@" + N(t.CriticalTieSpacing / 10, "0.#"), x, yb - H * 2, H);
            cad.Text("FIRST TIE " + N(t.FirstTieFromJoint / 10, "0.#") + " FROM FACE", x, yb - H * 4, H);
            if (Mabhas9Column.HasCriticalZone(t.Class)) cad.Text("lo = " + N(Math.Round(t.CriticalLength / 10), "0"), x, yb - H * 6, H);
            x += Math.Max(w + 120, H * 24);
        }
        return y - tallest - H * 8;
    }

    // ------------------------------------------------------------------ tables

    static double Schedule(ICad cad, List<ColumnGroup> groups, List<ColumnSectionType> types, double top)
    {
        cad.Layer("FORG_TEXT", 7);
        cad.Text("COLUMN SECTION SCHEDULE", 0, top, H * 2);
        // One row per section type. lo shows "-" without a critical zone, and the lap is rounded
        // up to whole cm.
        var rows = types.Select(t => new[]
        {
            t.Name, t.SizeLabel, t.Rebar.LongitudinalLabel,
            "%%c" + N(TieDia(t), "0") + "@" + N(t.CriticalTieSpacing / 10, "0.#"),
            "%%c" + N(TieDia(t), "0") + "@" + N(t.NormalTieSpacing / 10, "0.#"),
            Mabhas9Column.HasCriticalZone(t.Class) ? N(Math.Round(t.CriticalLength / 10), "0") : "-",
            N(Math.Ceiling(t.LapSpliceLength / 10), "0"), t.Count.ToString(CI)
        }).ToList();
        // The table returns the y below itself, which places the group-member table under it.
        double y = SheetTable.Draw(cad, new[] { "SECTION", "SIZE (cm)", "BARS", "TIES lo", "TIES", "lo (cm)", "LAP (cm)", "NO." },
            new[] { 12.0, 8, 8, 9, 9, 6, 7, 4 }, rows, 0, top - H * 3, H);
        var members = groups.Select(g => new[] { g.Name, string.Join(", ", g.Members.Select(m => m.Label).ToArray()) }).ToList();
        return SheetTable.Draw(cad, new[] { "ELEVATION", "COLUMNS" }, new[] { 9.0, 40 }, members, 0, y - H * 3, H);
    }

    static double TallyTable(ICad cad, BarTally tally, double top)
    {
        cad.Layer("FORG_TEXT", 7);
        cad.Text("COLUMN BAR LIST (LISTOFER)", 0, top, H * 2);
        var rows = new List<string[]>();
        int n = 0;
        // Long bars are marked 1c, 2c and so on. Tie numbering restarts at 1 with a T prefix.
        foreach (BarTally.Long r in tally.Longs)
            rows.Add(new[] { ++n + "c", N(r.Dia, "0"), r.TotalCm.ToString(CI), r.HookCm > 0 ? r.HookCm.ToString(CI) : "-", r.Count.ToString(CI),
                N(BarTally.KgPerMetre(r.Dia) * r.TotalCm / 100.0 * r.Count, "0.0") });
        n = 0;
        foreach (BarTally.Tie r in tally.Ties)
            rows.Add(new[] { "T" + ++n + "c" + (r.Cross ? " CROSS" : " TIE"), N(r.Dia, "0"), r.LengthCm.ToString(CI), r.HookCm.ToString(CI),
                r.Count.ToString(CI), N(BarTally.KgPerMetre(r.Dia) * r.LengthCm / 100.0 * r.Count, "0.0") });
        // The total row repeats TotalKg, the sum of the row weights above it.
        rows.Add(new[] { "TOTAL", "", "", "", "", N(tally.TotalKg, "0.0") });
        return SheetTable.Draw(cad, new[] { "MARK", "%%c", "L (cm)", "HOOK (cm)", "NO.", "WEIGHT (kg)" }, new[] { 10.0, 4, 7, 8, 6, 10 }, rows, 0, top - H * 3, H);
    }

    static string Level(double zMm)
    {
        // Levels are shown in whole cm. Zero prints as %%p0.00, the CAD plus-minus code, and
        // positive levels get a plus sign. Example: 3200 mm prints "+320".
        double cm = Math.Round(zMm / 10);
        return Math.Abs(cm) < 0.5 ? "%%p0.00" : (cm > 0 ? "+" : "") + cm.ToString("0", CI);
    }

    /// <summary>
    /// Rounds up to the next 5 cm, and the 1e-9 keeps exact multiples unchanged. Example: 396.2
    /// gives 400, and 400 stays 400.
    /// </summary>
    static int Up5(double cm) { return (int)(Math.Ceiling(cm / 5 - 1e-9) * 5); }

    /// <summary>
    /// Invariant culture keeps a point as the decimal mark on any machine.
    /// </summary>
    static string N(double v, string format) { return v.ToString(format, CI); }
}
