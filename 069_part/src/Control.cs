using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// نقشهٔ دیوارهای حائل (Pier های RW…): پلانِ کلید، مقطعِ هر تیپ با فشارِ خاکِ مدل و
/// میلگردها، یادداشت‌ها، جدولِ میلگرد و کنترل‌های حداقلیِ مبحث ۹.
/// </summary>
public class Control : IControl
{
    public const string Version = "1.0.0";
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    public ControlResult Run(ControlContext ctx)
    {
        TitleBlock.Drawn.Clear();
        var sap = (cSapModel)ctx.Etabs.SapModel;
        sap.SetPresentUnits(eUnits.N_mm_C);
        Dictionary<string, RwStack> stacks = Walls(ctx, sap, out HashSet<string> props);
        if (stacks.Count == 0)
            return ControlResult.Failed("هیچ دیوارِ حائلی در مدل نیست: دیوارِ حائل Pier ی با نامِ RW… است (Assign > Shell > Pier Label).");

        double fc = ModelMaterial.Resolve(ModelMaterial.AreaFc(sap, props, ctx.Log), ctx.GetNumber("Fc", 0), 25, "f'c دیوارهای حائل", ctx.Log);
        var o = new RwSheetOptions
        {
            Project = TitleBlock.ProjectOf(ctx), Designer = TitleBlock.DesignerOf(ctx), Date = ctx.GetText("SheetDate", ""),
            CoverSoil = ctx.GetNumber("CoverSoilMm", 50), SlabT = ctx.GetNumber("SlabThicknessMm", 200),
            Fy = ctx.GetNumber("Fy", 400), FoundDepth = ctx.GetNumber("FoundationDepthMm", 1000)
        };
        Dictionary<string, RwResult.Bar> modelBars = UniformBars(ctx);
        RwResult.Bar formV = ParseBar(ctx.GetText("VerticalBar", "")), formH = ParseBar(ctx.GetText("HorizontalBar", ""));

        var all = new List<RwResult>();
        foreach (RwStack s in stacks.Values)
        {
            var r = new RwResult
            {
                Stack = s, T = s.T * 1000, H = (s.Levels.Last() - s.Z0) * 1000, Fc = fc,
                // Inner face: table 9-P1-6, XCA1 - 25 mm from C25 up, 30 below.
                CoverIn = fc >= 25 ? 25 : 30
            };
            RwResult.Bar v = modelBars.TryGetValue(s.Name, out RwResult.Bar mb) ? mb : formV;
            r.VSoil = v; r.VIn = v;
            r.HIn = formH ?? MinimumHorizontal(r.T, o.Fy);
            Check(r, o);
            r.Notes.Add("Mu, Vu AND phiVc OF THE STRIP ARE NOT WORKED OUT HERE - BARS " +
                (v == mb && mb != null ? "FROM THE MODEL'S PIER OVERWRITES" : "FROM THE FORM") + ", TO BE CHECKED BY THE WALL DESIGN");
            all.Add(r);
        }
        // Walls alike in thickness, height and bars share a section sheet.
        var types = new List<RwType>();
        foreach (var g in all.GroupBy(r => Math.Round(r.T) + "|" + Math.Round(r.H) + "|" + Text(r.VSoil) + "|" + Text(r.HIn)))
            types.Add(new RwType { Tag = "T" + (types.Count + 1), Walls = g.ToList() });

        RwDrawer.Version = Version;
        TitleBlock.Drawn.Add("RETAINING WALLS");
        int sheets = RwDrawer.Draw(ctx, types, GridData.Read(ctx), o, all);
        string path = TitleBlock.Finish(ctx, true);

        List<RwBarRow> bars = RwSchedule.Build(types, o);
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
        result.AddMessage("⚠ لنگر و برشِ نوارِ یک‌متریِ دیوار (پایهٔ گیردار و مفصلی، پوش) در این برنامه حساب نمی‌شود: پوشِ لنگر و کنترلِ برش روی برگه نیامده و میلگردها همان‌اند که مدل (Pier Overwrites) یا فرم می‌دهد؛ فقط حداقل‌های مبحث ۹ کنترل شد.");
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
            if (sap.AreaObj.GetPier(area, ref pier) != 0 || !pier.StartsWith("RW", StringComparison.OrdinalIgnoreCase)) continue;
            int np = 0; string[] pts = null;
            sap.AreaObj.GetPoints(area, ref np, ref pts);
            var xyz = (pts ?? new string[0]).Select(p => { double x = 0, y = 0, z = 0; sap.PointObj.GetCoordCartesian(p, ref x, ref y, ref z, "Global"); return new[] { x / 1000, y / 1000, z / 1000 }; }).ToList();
            if (xyz.Count < 3) continue;
            string prop = "", mat = "", note = "", guid = ""; double t = 0; int color = 0;
            eWallPropType wt = eWallPropType.Specified; eShellType st = eShellType.ShellThin;
            sap.AreaObj.GetProperty(area, ref prop);
            sap.PropArea.GetWall(prop, ref wt, ref st, ref mat, ref t, ref color, ref note, ref guid);
            props.Add(prop);
            if (!stacks.TryGetValue(pier, out RwStack s)) { stacks[pier] = s = new RwStack { Name = pier }; corners[pier] = new List<double[]>(); }
            s.T = Math.Max(s.T, t / 1000);
            corners[pier].AddRange(xyz);
            var strip = new RwStack.Strip { Z0 = xyz.Min(p => p[2]), Z1 = xyz.Max(p => p[2]) };
            int nl = 0; string[] on = null, pats = null, cs = null; int[] dir = null; double[] val = null;
            sap.AreaObj.GetLoadUniform(area, ref nl, ref on, ref pats, ref cs, ref dir, ref val);
            for (int i = 0; i < nl; i++) strip.Q[pats[i]] = (strip.Q.TryGetValue(pats[i], out double q) ? q : 0) + Math.Abs(val[i]) * 1000;
            RwStack.Strip same = s.Strips.FirstOrDefault(x => Math.Abs(x.Z0 - strip.Z0) < 0.01 && Math.Abs(x.Z1 - strip.Z1) < 0.01);
            if (same == null) s.Strips.Add(strip);
            else foreach (var kv in strip.Q) same.Q[kv.Key] = Math.Max(same.Q.TryGetValue(kv.Key, out double q0) ? q0 : 0, kv.Value);
        }
        double[] centre = Centre(sap);
        foreach (RwStack s in stacks.Values)
        {
            List<double[]> c = corners[s.Name];
            double[] a = c[0], b = c[0];
            foreach (var p in c) foreach (var q in c)
                    if (Math.Pow(p[0] - q[0], 2) + Math.Pow(p[1] - q[1], 2) > Math.Pow(a[0] - b[0], 2) + Math.Pow(a[1] - b[1], 2)) { a = p; b = q; }
            if (b[0] < a[0] || (b[0] == a[0] && b[1] < a[1])) { var x = a; a = b; b = x; }
            s.X = (a[0] + b[0]) / 2; s.Y = (a[1] + b[1]) / 2;
            s.Width = Math.Sqrt(Math.Pow(b[0] - a[0], 2) + Math.Pow(b[1] - a[1], 2));
            s.Angle = Math.Atan2(b[1] - a[1], b[0] - a[0]) * 180 / Math.PI;
            double nx = -(b[1] - a[1]) / s.Width, ny = (b[0] - a[0]) / s.Width;
            bool inward = (centre[0] - s.X) * nx + (centre[1] - s.Y) * ny > 0;
            s.Sx = inward ? -nx : nx; s.Sy = inward ? -ny : ny;
            s.Z0 = c.Min(p => p[2]);
            s.Levels = c.Select(p => Math.Round(p[2], 3)).Distinct().OrderBy(z => z).ToList();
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
        return n == 0 ? new double[2] : new[] { sx / n / 1000, sy / n / 1000 };
    }

    /// <summary>Vertical bars of each RW pier from its uniform-reinforcing overwrites (edge bar and spacing).</summary>
    static Dictionary<string, RwResult.Bar> UniformBars(ControlContext ctx)
    {
        var bars = new Dictionary<string, RwResult.Bar>(StringComparer.OrdinalIgnoreCase);
        Table t = null;
        try
        {
            string name = ctx.Etabs.GetTableNames().FirstOrDefault(x => x.StartsWith("Shear Wall Pier Design Overwrites", StringComparison.OrdinalIgnoreCase));
            if (name != null) t = ctx.Etabs.GetTable(name);
        }
        catch (Exception) { }
        for (int i = 0; t != null && i < t.RowCount; i++)
        {
            RwResult.Bar b = ParseBar(t.Get(i, "Edge Bar Name") + "@" + t.Get(i, "Edge Bar Spacing"));
            if (b != null && t.Get(i, "Pier Section Type").StartsWith("Uniform", StringComparison.OrdinalIgnoreCase)) bars[t.Get(i, "Pier")] = b;
        }
        return bars;
    }

    /// <summary>"16@200" or "%%c16@200" (or a bar name such as "16d@200"): diameter and spacing in mm; null otherwise.</summary>
    static RwResult.Bar ParseBar(string text)
    {
        var m = System.Text.RegularExpressions.Regex.Match(text ?? "", "([0-9.]+)[^0-9@]*@\\s*([0-9.]+)");
        if (!m.Success) return null;
        double d = double.Parse(m.Groups[1].Value, CI), s = double.Parse(m.Groups[2].Value, CI);
        return d > 0 && s > 0 ? new RwResult.Bar { Dia = d, S = s } : null;
    }

    /// <summary>Φ10 on each face for ρt 0.0025 (0.0020 for fy ≥ 420), s ≤ min(3t, 350), 25 down.</summary>
    static RwResult.Bar MinimumHorizontal(double t, double fy)
    {
        double rho = fy >= 420 ? 0.0020 : 0.0025, ab = Math.PI * 100 / 4;
        return new RwResult.Bar { Dia = 10, S = Math.Floor(Math.Min(2 * ab / (rho * t), Math.Min(3 * t, 350)) / 25) * 25 };
    }

    /// <summary>The minimum bars of 9-13-6-2 and the spacing of 9-13-7 for the bars given.</summary>
    static void Check(RwResult r, RwSheetOptions o)
    {
        Func<RwResult.Bar, double> perM = b => b == null ? 0 : Math.PI * b.Dia * b.Dia / 4 * 1000 / b.S;
        double dbV = Math.Max(r.VSoil == null ? 0 : r.VSoil.Dia, r.VIn == null ? 0 : r.VIn.Dia);
        double minL = dbV <= 16 && o.Fy >= 420 ? 0.0012 : 0.0015, minT = r.HIn != null && r.HIn.Dia <= 16 && o.Fy >= 420 ? 0.0020 : 0.0025;
        double rhoL = (perM(r.VSoil) + perM(r.VIn)) / (r.T * 1000), rhoT = 2 * perM(r.HIn) / (r.T * 1000);
        r.Checks.Add(new RwResult.Check { Clause = "9-13-6-2-1", Item = "rho_l >= " + minL.ToString("0.0000", CI), Value = rhoL.ToString("0.0000", CI), Status = rhoL >= minL ? "OK" : "NOT OK" });
        r.Checks.Add(new RwResult.Check { Clause = "9-13-6-2-2", Item = "rho_t >= " + minT.ToString("0.0000", CI), Value = rhoT.ToString("0.0000", CI), Status = rhoT >= minT ? "OK" : "NOT OK" });
        double sMax = Math.Min(3 * r.T, 350), s = new[] { r.VSoil, r.VIn, r.HIn }.Where(b => b != null).Select(b => b.S).DefaultIfEmpty(double.MaxValue).Max();
        r.Checks.Add(new RwResult.Check { Clause = "9-13-7-2-1", Item = "s <= min(3t, 350) = " + sMax.ToString("0", CI), Value = s == double.MaxValue ? "-" : s.ToString("0", CI), Status = s <= sMax ? "OK" : "NOT OK" });
    }

    static string Text(RwResult.Bar b) { return b == null ? "-" : b.Text; }
}
