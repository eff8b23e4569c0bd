/*
 * Draws the retaining-wall sheets from the ETABS model and reports their design. Run reads each
 * pier labelled RW… as a stack of wall areas with levels and uniform soil loads. It takes vertical
 * bars from the pier overwrites or the form, and Check then Design append clause checks to each
 * RwResult. Walls are grouped into types, drawn by RwDrawer and scheduled by RwSchedule. The
 * outcome returns as three tables and a few named values. Units are set to N and mm first, and the
 * helpers convert geometry to metres on that basis.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// نقشهٔ دیوارهای حائل (Pier های RW…): پلانِ کلید، مقطعِ هر تیپ با فشارِ خاکِ مدل و
/// میلگردها، یادداشت‌ها، جدولِ میلگرد، طراحیِ نوارِ یک‌متری و کنترل‌های مبحث ۹.
/// </summary>
public class Control : IControl
{
    public const string Version = "1.0.0";
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    public ControlResult Run(ControlContext ctx)
    {
        // TitleBlock.Drawn is shared static state, so it is emptied before this run adds its own
        // sheet name.
        TitleBlock.Drawn.Clear();
        var sap = (cSapModel)ctx.Etabs.SapModel;
        // Every coordinate, thickness and load the helpers read depends on this call: mm for
        // lengths and N/mm² for pressures, converted by factors of 1000 below.
        sap.SetPresentUnits(eUnits.N_mm_C);
        Dictionary<string, RwStack> stacks = Walls(ctx, sap, out HashSet<string> props);
        if (stacks.Count == 0)
            return ControlResult.Failed("هیچ دیوارِ حائلی در مدل نیست: دیوارِ حائل Pier ی با نامِ RW… است (Assign > Shell > Pier Label).");

        // f'c is resolved from the wall properties' materials, the form's Fc and a fallback of 25;
        // ModelMaterial decides which wins.
        double fc = ModelMaterial.Resolve(ModelMaterial.AreaFc(sap, props, ctx.Log), ctx.GetNumber("Fc", 0), 25, "f'c دیوارهای حائل", ctx.Log);
        var o = new RwSheetOptions
        {
            Project = TitleBlock.ProjectOf(ctx), Designer = TitleBlock.DesignerOf(ctx), Date = ctx.GetText("SheetDate", ""),
            CoverSoil = ctx.GetNumber("CoverSoilMm", 50), SlabT = ctx.GetNumber("SlabThicknessMm", 200),
            Fy = ctx.GetNumber("Fy", 400), FoundDepth = ctx.GetNumber("FoundationDepthMm", 1000)
        };
        Dictionary<string, RwResult.Bar> modelBars = UniformBars(ctx);
        RwResult.Bar formV = ParseBar(ctx.GetText("VerticalBar", "")), formH = ParseBar(ctx.GetText("HorizontalBar", ""));
        List<Dictionary<string, double>> combos = Combos(ctx, sap);

        var all = new List<RwResult>();
        foreach (RwStack s in stacks.Values)
        {
            // T goes back to mm; H runs from the foot to the highest level, e.g. a foot at −3.0 m
            // and a top level at 0.2 m give 3200 mm.
            var r = new RwResult
            {
                Stack = s, T = s.T * 1000, H = (s.Levels.Last() - s.Z0) * 1000, Fc = fc,
                // Inner face: table 9-P1-6, XCA1 - 25 mm from C25 up, 30 below.
                CoverIn = fc >= 25 ? 25 : 30
            };
            // A pier with a uniform overwrite uses that bar on both faces; otherwise the form's
            // bar is used, which is null when its text has no "dia@spacing".
            RwResult.Bar v = modelBars.TryGetValue(s.Name, out RwResult.Bar mb) ? mb : formV;
            r.VSoil = v; r.VIn = v;
            // Horizontal bars come from the form or, when it gives none, from the minimum for this
            // thickness and fy.
            r.HIn = formH ?? MinimumHorizontal(r.T, o.Fy);
            // Check runs before Design; both append to r.Checks, and the checks table lists them
            // in that order.
            Check(r, o);
            Design(r, o, combos);
            // With neither an overwrite nor a form bar, v and mb are both null and the note reads
            // FORM.
            r.Notes.Add("VERTICAL BARS " + (v == mb && mb != null ? "FROM THE MODEL'S PIER OVERWRITES" : "FROM THE FORM"));
            all.Add(r);
        }
        // Walls alike in thickness, height and bars share a section sheet.
        var types = new List<RwType>();
        // Walls 250.2 and 249.8 mm thick both round to 250, so with equal rounded height and equal
        // bar texts they share a type; tags T1, T2… follow the order in which keys first appear.
        foreach (var g in all.GroupBy(r => Math.Round(r.T) + "|" + Math.Round(r.H) + "|" + Text(r.VSoil) + "|" + Text(r.HIn)))
            types.Add(new RwType { Tag = "T" + (types.Count + 1), Walls = g.ToList() });

        RwDrawer.Version = Version;
        TitleBlock.Drawn.Add("RETAINING WALLS");
        int sheets = RwDrawer.Draw(ctx, types, GridData.Read(ctx), o, all);
        string path = TitleBlock.Finish(ctx, true);

        List<RwBarRow> bars = RwSchedule.Build(types, o);
        // The sheet passes only when every wall's Ok holds; otherwise the result is also marked as
        // a warning below.
        bool ok = all.All(r => r.Ok);
        var result = ControlResult.Ok("نقشهٔ دیوارِ حائل کشیده شد — " + all.Count + " دیوار در " + types.Count + " تیپ، " + sheets + " برگه. نقشه: " + path);
        var typeTable = new ResultTable("تیپ‌های دیوارِ حائل", "تیپ", "دیوارها", "t (mm)", "H (mm)", "V1 خاک", "V2 داخل", "H1 هر وجه");
        foreach (RwType t in types)
            typeTable.AddRow(t.Tag, string.Join(", ", t.Walls.Select(w => w.Stack.Name).ToArray()), Math.Round(t.Rep.T), Math.Round(t.Rep.H),
                Text(t.Rep.VSoil), Text(t.Rep.VIn), Text(t.Rep.HIn));
        result.AddTable(typeTable);
        var barTable = new ResultTable("جدول میلگرد دیوارِ حائل", "تیپ", "علامت", "وجه", "قطر", "فاصله (mm)", "تعداد", "طول (m)", "وصله", "کل (m)", "وزن (kg)");
        foreach (RwBarRow b in bars)
            barTable.AddRow(b.Type, b.Mark, b.Where, b.Dia, b.Spacing, b.Count, Math.Round(b.Length, 2), b.Laps + "x" + b.Lap, Math.Round(b.Total, 1), Math.Round(b.Weight, 1));
        result.AddTable(barTable);
        var checks = new ResultTable("کنترل‌های دیوارِ حائل", "دیوار", "بند", "کنترل", "مقدار", "وضعیت");
        foreach (RwResult r in all) foreach (RwResult.Check c in r.Checks) checks.AddRow(r.Stack.Name, c.Clause, c.Item, c.Value, c.Status);
        result.AddTable(checks);
        result.Passed = ok;
        if (!ok) result.Set("Status", "warning");
        result.Set("WallCount", all.Count);
        result.Set("SheetCount", sheets);
        result.Set("SteelWeightKg", Math.Round(bars.Sum(b => b.Weight), 1));
        result.Set("DrawingPath", path);
        return result;
    }

    /// <summary>
    /// The RW… piers: their wall objects in plan (the two farthest corners), levels, thickness and
    /// the uniform loads on each story (kN/m²); the soil lies on the side away from the model's centre.
    /// </summary>
    static Dictionary<string, RwStack> Walls(ControlContext ctx, cSapModel sap, out HashSet<string> props)
    {
        props = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stacks = new Dictionary<string, RwStack>(StringComparer.OrdinalIgnoreCase);
        var corners = new Dictionary<string, List<double[]>>(StringComparer.OrdinalIgnoreCase);
        int n = 0; string[] names = null;
        sap.AreaObj.GetNameList(ref n, ref names);
        foreach (string area in names ?? new string[0])
        {
            string pier = "";
            // Areas whose pier lookup fails, or whose label does not start with RW in any case,
            // are skipped.
            if (sap.AreaObj.GetPier(area, ref pier) != 0 || !pier.StartsWith("RW", StringComparison.OrdinalIgnoreCase)) continue;
            int np = 0; string[] pts = null;
            sap.AreaObj.GetPoints(area, ref np, ref pts);
            // Each corner is read in mm and stored in m; areas with fewer than three points are
            // dropped next.
            var xyz = (pts ?? new string[0]).Select(p => { double x = 0, y = 0, z = 0; sap.PointObj.GetCoordCartesian(p, ref x, ref y, ref z, "Global"); return new[] { x / 1000, y / 1000, z / 1000 }; }).ToList();
            if (xyz.Count < 3) continue;
            string prop = "", mat = "", note = "", guid = ""; double t = 0; int color = 0;
            eWallPropType wt = eWallPropType.Specified; eShellType st = eShellType.ShellThin;
            sap.AreaObj.GetProperty(area, ref prop);
            sap.PropArea.GetWall(prop, ref wt, ref st, ref mat, ref t, ref color, ref note, ref guid);
            // The property names are gathered so f'c can be looked up from their materials.
            props.Add(prop);
            if (!stacks.TryGetValue(pier, out RwStack s)) { stacks[pier] = s = new RwStack { Name = pier }; corners[pier] = new List<double[]>(); }
            // The thickest area of a pier sets the stack's thickness, in m.
            s.T = Math.Max(s.T, t / 1000);
            corners[pier].AddRange(xyz);
            var strip = new RwStack.Strip { Z0 = xyz.Min(p => p[2]), Z1 = xyz.Max(p => p[2]) };
            int nl = 0; string[] on = null, pats = null, cs = null; int[] dir = null; double[] val = null;
            sap.AreaObj.GetLoadUniform(area, ref nl, ref on, ref pats, ref cs, ref dir, ref val);
            // Uniform loads are summed per pattern as magnitudes and converted from N/mm² to
            // kN/m²: two H assignments of 0.010 and 0.005 give 15 kN/m².
            for (int i = 0; i < nl; i++) strip.Q[pats[i]] = (strip.Q.TryGetValue(pats[i], out double q) ? q : 0) + Math.Abs(val[i]) * 1000;
            // Areas within 10 mm of the same bottom and top share one strip and keep the larger
            // pressure per pattern, not the sum. Two side-by-side panels at one height carrying 20
            // and 25 kN/m² give 25, not 45.
            RwStack.Strip same = s.Strips.FirstOrDefault(x => Math.Abs(x.Z0 - strip.Z0) < 0.01 && Math.Abs(x.Z1 - strip.Z1) < 0.01);
            if (same == null) s.Strips.Add(strip);
            else foreach (var kv in strip.Q) same.Q[kv.Key] = Math.Max(same.Q.TryGetValue(kv.Key, out double q0) ? q0 : 0, kv.Value);
        }
        double[] centre = Centre(sap);
        int ns = 0; string[] sn = null, sim = null; double[] se = null, sh = null, sph = null; bool[] master = null, splice = null;
        sap.Story.GetStories(ref ns, ref sn, ref se, ref sh, ref master, ref sim, ref splice, ref sph);
        List<double> floors = (se ?? new double[0]).Select(e => e / 1000).ToList();
        foreach (RwStack s in stacks.Values)
        {
            List<double[]> c = corners[s.Name];
            double[] a = c[0], b = c[0];
            // Every pair of corners is compared, and the pair farthest apart in plan becomes the
            // wall's two ends.
            foreach (var p in c) foreach (var q in c)
                    if (Math.Pow(p[0] - q[0], 2) + Math.Pow(p[1] - q[1], 2) > Math.Pow(a[0] - b[0], 2) + Math.Pow(a[1] - b[1], 2)) { a = p; b = q; }
            // Ordering a before b by x, then by y, keeps the wall angle within (−90°, 90°].
            if (b[0] < a[0] || (b[0] == a[0] && b[1] < a[1])) { var x = a; a = b; b = x; }
            s.X = (a[0] + b[0]) / 2; s.Y = (a[1] + b[1]) / 2;
            s.Width = Math.Sqrt(Math.Pow(b[0] - a[0], 2) + Math.Pow(b[1] - a[1], 2));
            s.Angle = Math.Atan2(b[1] - a[1], b[0] - a[0]) * 180 / Math.PI;
            // (nx, ny) is the unit normal to the left of the direction a→b.
            double nx = -(b[1] - a[1]) / s.Width, ny = (b[0] - a[0]) / s.Width;
            bool inward = (centre[0] - s.X) * nx + (centre[1] - s.Y) * ny > 0;
            // The soil side points away from the model centre. A wall from (0,0) to (10,0) has
            // normal (0,1); with the centre at y = 5 that normal points inward, so the soil
            // direction is (0,−1).
            s.Sx = inward ? -nx : nx; s.Sy = inward ? -ny : ny;
            s.Z0 = c.Min(p => p[2]);
            // Floors only: the foot, the top and the story levels between (not the load strips' edges).
            double lo = c.Min(p => Math.Round(p[2], 3)), hi = c.Max(p => Math.Round(p[2], 3));
            // Levels keep distinct corner heights, rounded to mm, that are the foot, the top, or
            // within 10 mm of a story elevation. Strip edges at other heights are dropped, so they
            // never become supports in Design.
            s.Levels = c.Select(p => Math.Round(p[2], 3)).Distinct().Where(z => z == lo || z == hi || floors.Any(f => Math.Abs(f - z) < 0.01)).OrderBy(z => z).ToList();
            // Strips are sorted bottom up so later code meets them in elevation order.
            s.Strips = s.Strips.OrderBy(x => x.Z0).ToList();
        }
        ctx.Log("دیوارهای حائل: " + string.Join("، ", stacks.Keys.ToArray()));
        return stacks;
    }

    /// <summary>Plan centre of all the model's points (m).</summary>
    static double[] Centre(cSapModel sap)
    {
        int n = 0; string[] names = null;
        sap.PointObj.GetNameList(ref n, ref names);
        double sx = 0, sy = 0;
        foreach (string p in names ?? new string[0]) { double x = 0, y = 0, z = 0; sap.PointObj.GetCoordCartesian(p, ref x, ref y, ref z, "Global"); sx += x; sy += y; }
        // The centre is the mean x and y of all points in the model, not only the walls, in m;
        // with no points it is the origin.
        return n == 0 ? new double[2] : new[] { sx / n / 1000, sy / n / 1000 };
    }

    /// <summary>Vertical bars of each RW pier from its uniform-reinforcing overwrites (edge bar and spacing).</summary>
    static Dictionary<string, RwResult.Bar> UniformBars(ControlContext ctx)
    {
        var bars = new Dictionary<string, RwResult.Bar>(StringComparer.OrdinalIgnoreCase);
        Table t = null;
        try
        {
            // The overwrites table is found by name prefix; any failure reading it leaves t null
            // and the dictionary empty.
            string name = ctx.Etabs.GetTableNames().FirstOrDefault(x => x.StartsWith("Shear Wall Pier Design Overwrites", StringComparison.OrdinalIgnoreCase));
            if (name != null) t = ctx.Etabs.GetTable(name);
        }
        catch (Exception) { }
        for (int i = 0; t != null && i < t.RowCount; i++)
        {
            // Bar name and spacing are joined for ParseBar, e.g. "16d" and "200" become "16d@200",
            // read as 16 mm at 200 mm.
            RwResult.Bar b = ParseBar(t.Get(i, "Edge Bar Name") + "@" + t.Get(i, "Edge Bar Spacing"));
            // Only rows of a Uniform section type count, and a later row for the same pier
            // replaces an earlier one.
            if (b != null && t.Get(i, "Pier Section Type").StartsWith("Uniform", StringComparison.OrdinalIgnoreCase)) bars[t.Get(i, "Pier")] = b;
        }
        return bars;
    }

    /// <summary>"16@200" or "%%c16@200" (or a bar name such as "16d@200"): diameter and spacing in mm; null otherwise.</summary>
    static RwResult.Bar ParseBar(string text)
    {
        // The first number is followed by any run of characters other than digits and @, then @
        // and the second number. In "%%c16@200" the match starts at the 1, giving 16 and 200.
        var m = System.Text.RegularExpressions.Regex.Match(text ?? "", "([0-9.]+)[^0-9@]*@\\s*([0-9.]+)");
        if (!m.Success) return null;
        double d = double.Parse(m.Groups[1].Value, CI), s = double.Parse(m.Groups[2].Value, CI);
        // A zero diameter or spacing is treated like unreadable text and gives null.
        return d > 0 && s > 0 ? new RwResult.Bar { Dia = d, S = s } : null;
    }

    /// <summary>Φ10 on each face for ρt 0.0025 (0.0020 for fy ≥ 420), s ≤ min(3t, 350), 25 down.</summary>
    static RwResult.Bar MinimumHorizontal(double t, double fy)
    {
        double rho = fy >= 420 ? 0.0020 : 0.0025, ab = Math.PI * 100 / 4;
        // ab is the area of a Φ10 bar (78.5 mm²), doubled for one bar on each face. For t = 250
        // and fy = 400: 157.1 / (0.0025·250) = 251.3, below min(750, 350), floored to 250.
        return new RwResult.Bar { Dia = 10, S = Math.Floor(Math.Min(2 * ab / (rho * t), Math.Min(3 * t, 350)) / 25) * 25 };
    }

    /// <summary>The minimum bars of 9-13-6-2 and the spacing of 9-13-7 for the bars given.</summary>
    static void Check(RwResult r, RwSheetOptions o)
    {
        // perM gives bar area in mm² per metre of wall: 16@200 gives 201·1000/200 = 1005.
        Func<RwResult.Bar, double> perM = b => b == null ? 0 : Math.PI * b.Dia * b.Dia / 4 * 1000 / b.S;
        double dbV = Math.Max(r.VSoil == null ? 0 : r.VSoil.Dia, r.VIn == null ? 0 : r.VIn.Dia);
        // The lower minima apply only when fy ≥ 420 and the bars are at most 16 mm; the vertical
        // test uses the larger face diameter.
        double minL = dbV <= 16 && o.Fy >= 420 ? 0.0012 : 0.0015, minT = r.HIn != null && r.HIn.Dia <= 16 && o.Fy >= 420 ? 0.0020 : 0.0025;
        // Ratios are taken over the gross 1 m strip (T·1000 mm²). 16@200 on both faces of a 250
        // wall gives 2010/250000 = 0.0080; horizontal steel counts twice because HIn lies on each
        // face.
        double rhoL = (perM(r.VSoil) + perM(r.VIn)) / (r.T * 1000), rhoT = 2 * perM(r.HIn) / (r.T * 1000);
        r.Checks.Add(new RwResult.Check { Clause = "9-13-6-2-1", Item = "rho_l >= " + minL.ToString("0.0000", CI), Value = rhoL.ToString("0.0000", CI), Status = rhoL >= minL ? "OK" : "NOT OK" });
        r.Checks.Add(new RwResult.Check { Clause = "9-13-6-2-2", Item = "rho_t >= " + minT.ToString("0.0000", CI), Value = rhoT.ToString("0.0000", CI), Status = rhoT >= minT ? "OK" : "NOT OK" });
        // The governing spacing is the largest among the bars present. With no bars, s stays at
        // MaxValue, the value shows "-" and the status is NOT OK.
        double sMax = Math.Min(3 * r.T, 350), s = new[] { r.VSoil, r.VIn, r.HIn }.Where(b => b != null).Select(b => b.S).DefaultIfEmpty(double.MaxValue).Max();
        r.Checks.Add(new RwResult.Check { Clause = "9-13-7-2-1", Item = "s <= min(3t, 350) = " + sMax.ToString("0", CI), Value = s == double.MaxValue ? "-" : s.ToString("0", CI), Status = s <= sMax ? "OK" : "NOT OK" });
    }

    /// <summary>Factors by load of each strength design combination (Shear Wall Design Load Combination Data; every combination when none).</summary>
    static List<Dictionary<string, double>> Combos(ControlContext ctx, cSapModel sap)
    {
        var names = new List<string>();
        try
        {
            Table t = ctx.Etabs.GetTable("Shear Wall Design Load Combination Data");
            // Only Strength combinations are taken from the design table; a missing table leaves
            // the list empty.
            for (int i = 0; i < t.RowCount; i++)
                if (t.Get(i, "Combo Type").StartsWith("Strength", StringComparison.OrdinalIgnoreCase)) names.Add(t.Get(i, "Combo Name"));
        }
        catch (Exception) { }
        int n = 0; string[] all = null;
        // When no strength combination was found, every response combination is used.
        if (names.Count == 0 && sap.RespCombo.GetNameList(ref n, ref all) == 0) names.AddRange(all ?? new string[0]);
        var combos = new List<Dictionary<string, double>>();
        foreach (string c in names)
        {
            int m = 0; eCNameType[] types = null; string[] cases = null; double[] sf = null;
            // Combinations whose case list cannot be read are dropped.
            if (sap.RespCombo.GetCaseList(c, ref m, ref types, ref cases, ref sf) != 0) continue;
            var f = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Each entry maps a case or combination name to its factor, with repeats summed;
            // nested combination names are not expanded.
            for (int i = 0; i < m; i++) f[cases[i]] = (f.TryGetValue(cases[i], out double x) ? x : 0) + sf[i];
            combos.Add(f);
        }
        return combos;
    }

    /// <summary>
    /// The 1 m strip of the notes sheet: continuous from the foot to the top slab, pinned at every floor, base fixed
    /// and pinned (envelope), under the soil loads of each design combination (none names them: 1.6H, 9-7-3-4-2).
    /// Flexure 9-8-2 with phi from the net strain (9-7-2), shear 9-8-4 by eq. 9-8-13 at d from each support, and the
    /// crack control of 9-19-3-2 (kN, m; bars and depths in mm).
    /// </summary>
    static void Design(RwResult r, RwSheetOptions o, List<Dictionary<string, double>> combos)
    {
        RwStack s = r.Stack;
        // Only combinations naming a load pattern on this wall's strips are kept, since the others
        // would give zero pressure.
        var used = combos.Where(f => f.Keys.Any(k => s.Strips.Any(q => q.Q.ContainsKey(k)))).ToList();
        if (used.Count == 0)
        {
            // The fallback factors a pattern named H by 1.6; if the strips carry no H either, the
            // pressure is zero.
            used.Add(new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { { "H", 1.6 } });
            r.Notes.Add("NO DESIGN COMBINATION NAMES ITS SOIL LOADS - 1.6H (9-7-3-4-2)");
        }
        Func<RwResult.Bar, double> perM = b => b == null ? 0 : Math.PI * b.Dia * b.Dia / 4 * 1000 / b.S;
        // Effective depths are in mm: for a 250 wall, 50 cover and 16 mm soil bars, dSoil = 250 −
        // 50 − 8 = 192.
        double dSoil = r.T - o.CoverSoil - (r.VSoil == null ? 0 : r.VSoil.Dia / 2), dIn = r.T - r.CoverIn - (r.VIn == null ? 0 : r.VIn.Dia / 2);
        // 9-8-13 (no shear reinforcement): phiVc = 0.75·0.66·λs·ρw^(1/3)·√fc·bw·d ≤ 0.75·0.42·√fc·bw·d, λs = √(2/(1+0.004d)) ≤ 1
        Func<bool, double> phiVc = soil =>
        {
            double d = soil ? dSoil : dIn, rho = perM(soil ? r.VSoil : r.VIn) / (1000 * d);
            // With bw = 1000 mm, √fc·d in N/1000 already gives kN per metre. λs is capped at 1:
            // for d = 200, √(2/1.8) = 1.05 becomes 1.
            return 0.75 * Math.Min(0.66 * Math.Min(1, Math.Sqrt(2 / (1 + 0.004 * d))) * Math.Pow(rho, 1.0 / 3), 0.42) * Math.Sqrt(r.Fc) * d;
        };
        // 9-8-2: block 0.85fc over β1·c; phi 0.65 at εy to 0.9 at εt 0.005 (9-7-2)
        Func<RwResult.Bar, double, double> phiMn = (b, d) =>
        {
            // a comes from As·fy = 0.85·fc·a·1000, and β1 = 0.85 − 0.05(fc − 28)/7 is held within
            // 0.65..0.85. As 1005, fy 400 and fc 25 give a = 18.9 mm.
            double As = perM(b), a = As * o.Fy / (0.85 * r.Fc * 1000), c = a / Math.Max(0.65, Math.Min(0.85, 0.85 - 0.05 * (r.Fc - 28) / 7));
            double et = 0.003 * (d - c) / c, ey = o.Fy / 200000;
            // phi rises linearly from 0.65 at εy to 0.9 at εt = 0.005 and is clamped; N·mm per
            // metre divided by 1e6 gives kN·m per metre.
            return Math.Max(0.65, Math.Min(0.9, 0.65 + 0.25 * (et - ey) / (0.005 - ey))) * As * o.Fy * (d - a / 2) / 1e6;
        };
        List<double> zs = s.Levels.Select(z => z - s.Z0).ToList();
        // Stations: 20 a span, each support once.
        var st = new List<int[]>();
        // The first span has stations 0..20 and later spans 1..20, so a shared support appears
        // once; two spans give 41 stations.
        for (int i = 0; i + 1 < zs.Count; i++) for (int k = i == 0 ? 0 : 1; k <= 20; k++) st.Add(new[] { i, k });
        // x is measured in m from the span's lower support.
        Func<int[], double> x = p => (zs[p[0] + 1] - zs[p[0]]) * p[1] / 20;
        r.Z = st.Select(p => s.Z0 + zs[p[0]] + x(p)).ToArray();
        r.MEnvPos = new double[st.Count]; r.MEnvNeg = new double[st.Count];
        // dv is the smaller effective depth in m; worst starts below any ratio, so the first shear
        // check is always recorded.
        double dv = Math.Min(dSoil, dIn) / 1000, worst = -1;
        // The envelope covers each used combination with both a fixed and a pinned base.
        foreach (var f in used) foreach (bool fixedBase in new[] { true, false })
        {
            // Each strip becomes {bottom, top} above the foot with its factored pressure: H = 20
            // kN/m² under 1.6H gives 32.
            var q = s.Strips.Select(b => new[] { b.Z0 - s.Z0, b.Z1 - s.Z0, f.Sum(kv => kv.Value * (b.Q.TryGetValue(kv.Key, out double v) ? v : 0)) }).ToList();
            Func<int, double, double[]> strip = Strip(zs, q, fixedBase);
            for (int k = 0; k < st.Count; k++)
            {
                double[] mv = strip(st[k][0], x(st[k]));
                // Envelopes start at zero, and MEnvNeg stores the magnitude of negative moments.
                r.MEnvPos[k] = Math.Max(r.MEnvPos[k], mv[0]); r.MEnvNeg[k] = Math.Max(r.MEnvNeg[k], -mv[0]);
                // The span's peak where the shear changes sign between stations.
                if (st[k][1] == 0) continue;
                // x0 is the previous station in the same span, one twentieth of its length below.
                double x1 = x(st[k]), x0 = x1 - (zs[st[k][0] + 1] - zs[st[k][0]]) / 20;
                if (strip(st[k][0], x0)[1] * mv[1] >= 0) continue;
                // Fifty halvings close in on the zero shear, with x1 kept on the side whose shear
                // has the station's sign.
                for (int it = 0; it < 50; it++) { double xm = (x0 + x1) / 2; if (strip(st[k][0], xm)[1] * mv[1] >= 0) x1 = xm; else x0 = xm; }
                r.Mpos = Math.Max(r.Mpos, strip(st[k][0], x1)[0]);
            }
            for (int i = 0; i + 1 < zs.Count; i++)
            {
                double L = zs[i + 1] - zs[i];
                // Shear is taken at dv from each end, or twice at midspan when the span is shorter
                // than 2dv.
                foreach (double at in new[] { Math.Min(dv, L / 2), L - Math.Min(dv, L / 2) })
                {
                    double[] mv = strip(i, at);
                    // A negative moment puts the soil face in tension, so soil bars and depth set
                    // φVc; otherwise the inner face does.
                    double pv = phiVc(mv[0] < 0);
                    // The kept Vu and φVc are the pair with the largest Vu/φVc over all spans,
                    // combinations and base conditions.
                    if (Math.Abs(mv[1]) / pv > worst) { worst = Math.Abs(mv[1]) / pv; r.VuAtD = Math.Abs(mv[1]); r.PhiVc = pv; }
                }
            }
        }
        // Mpos takes the larger of the bisected span peaks and the station envelope.
        r.Mpos = Math.Max(r.Mpos, r.MEnvPos.Max()); r.Mneg = r.MEnvNeg.Max();
        double mIn = phiMn(r.VIn, dIn), mSoil = phiMn(r.VSoil, dSoil);
        // Positive moment is checked against the inner bars because it puts the inner face in
        // tension.
        r.Checks.Add(new RwResult.Check { Clause = "9-8-2", Item = "Mu+ <= phiMn = " + mIn.ToString("0.0", CI) + " (INNER FACE)", Value = r.Mpos.ToString("0.0", CI), Status = r.Mpos <= mIn ? "OK" : "NOT OK" });
        r.Checks.Add(new RwResult.Check { Clause = "9-8-2", Item = "Mu- <= phiMn = " + mSoil.ToString("0.0", CI) + " (SOIL FACE)", Value = r.Mneg.ToString("0.0", CI), Status = r.Mneg <= mSoil ? "OK" : "NOT OK" });
        r.Checks.Add(new RwResult.Check { Clause = "9-8-4", Item = "Vu(d) <= phiVc = " + r.PhiVc.ToString("0.0", CI) + " (EQ. 9-8-13)", Value = r.VuAtD.ToString("0.0", CI), Status = r.VuAtD <= r.PhiVc ? "OK" : "NOT OK" });
        // 9-19-3-2: s <= min(380(280/fs) - 2.5cc, 300(280/fs)), fs = 2fy/3, cc the face's clear cover
        foreach (var face in new[] { Tuple.Create(r.VSoil, o.CoverSoil, "SOIL"), Tuple.Create(r.VIn, r.CoverIn, "INNER") }.Where(t => t.Item1 != null))
        {
            // For fy = 400: fs = 266.7 and k = 1.05, so a soil cover of 50 gives min(399 − 125,
            // 315) = 274 mm.
            double k = 280 / (2 * o.Fy / 3), sMax = Math.Min(380 * k - 2.5 * face.Item2, 300 * k);
            r.Checks.Add(new RwResult.Check { Clause = "9-19-3-2", Item = "s <= " + sMax.ToString("0", CI) + " (" + face.Item3 + " FACE)", Value = face.Item1.S.ToString("0", CI), Status = face.Item1.S <= sMax ? "OK" : "NOT OK" });
        }
    }

    /// <summary>
    /// The strip as a beam on the supports zs (m, bottom up) under the pressures q {z0, z1, kN/m²}: the support moments
    /// by the three-moment equation (top pinned, base fixed or pinned), then M and V (kN·m, kN per m) at x up span i,
    /// M positive with the inner face in tension.
    /// </summary>
    static Func<int, double, double[]> Strip(List<double> zs, List<double[]> q, bool fixedBase)
    {
        int n = zs.Count - 1;
        Func<int, double> len = i => zs[i + 1] - zs[i];
        // The loads of each span in its own x: {w, x0, x1}.
        var span = Enumerable.Range(0, n).Select(i => q.Where(p => p[1] > zs[i] && p[0] < zs[i + 1])
            .Select(p => new[] { p[2], Math.Max(p[0], zs[i]) - zs[i], Math.Min(p[1], zs[i + 1]) - zs[i] }).ToList()).ToList();
        // ∫M0·x dx (right) or ∫M0·(L - x) dx of the simple span, from a load w at s: w·s(L - s)(L + s)/6 or w·s(L - s)(2L - s)/6.
        Func<int, bool, double> area = (i, right) => span[i].Sum(p =>
        {
            double L = len(i);
            // f integrates the point-load expression over the load position, so f(x1) − f(x0)
            // spreads it over the loaded reach.
            Func<double, double> f = u => right ? L * L * u * u / 2 - Math.Pow(u, 4) / 4 : L * L * u * u - L * Math.Pow(u, 3) + Math.Pow(u, 4) / 4;
            return p[0] / 6 * (f(p[2]) - f(p[1]));
        });
        // a·M(j-1) + b·M(j) + c·M(j+1) = d at each support, solved as a tridiagonal system.
        double[] a = new double[n + 1], b = new double[n + 1], c = new double[n + 1], d = new double[n + 1], M = new double[n + 1];
        // A diagonal of 1, with zero off-diagonals and right side, gives zero moment at the pinned
        // top and, unless replaced, the base.
        b[0] = b[n] = 1;
        // A fixed base is the three-moment equation with a zero-length span below: 2L0·M0 + L0·M1
        // = −6·A0/L0.
        if (fixedBase) { b[0] = 2 * len(0); c[0] = len(0); d[0] = -6 * area(0, false) / len(0); }
        for (int j = 1; j < n; j++) { a[j] = len(j - 1); b[j] = 2 * (len(j - 1) + len(j)); c[j] = len(j); d[j] = -6 * (area(j - 1, true) / len(j - 1) + area(j, false) / len(j)); }
        // Forward elimination of the tridiagonal system; back substitution follows.
        for (int j = 1; j <= n; j++) { double m = a[j] / b[j - 1]; b[j] -= m * c[j - 1]; d[j] -= m * d[j - 1]; }
        for (int j = n; j >= 0; j--) M[j] = (d[j] - (j < n ? c[j] * M[j + 1] : 0)) / b[j];
        return (i, x) =>
        {
            // ra is the simple-span reaction at the lower support from each load's resultant and
            // centroid; v adds the slope of the end moments.
            double L = len(i), ra = span[i].Sum(p => p[0] * (p[2] - p[1]) * (L - (p[1] + p[2]) / 2)) / L, m0 = ra * x, v = ra + (M[i + 1] - M[i]) / L;
            // Each load reaching below x removes its part e, acting e/2 below x, from the moment
            // and e·w from the shear.
            foreach (double[] p in span[i]) { double e = Math.Min(p[2], x) - p[1]; if (e > 0) { m0 -= p[0] * e * (x - p[1] - e / 2); v -= p[0] * e; } }
            // Support moments are added as a straight line across the span to the simple-span
            // moment.
            return new[] { m0 + M[i] * (1 - x / L) + M[i + 1] * x / L, v };
        };
    }

    /// <summary>
    /// Tables show "-" for a missing bar.
    /// </summary>
    static string Text(RwResult.Bar b) { return b == null ? "-" : b.Text; }
}
