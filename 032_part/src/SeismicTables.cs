using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>بیشترین نسبتِ جابه‌جایی نسبی به میانگین (TIR) یک طبقه در یک امتداد.</summary>
public class TirRow
{
    public string Story, Case, Item;
    public double Tir;
}

/// <summary>
/// جدول‌های لرزه‌ای پس از تحلیل: برش طبقه‌ها و برش پایه در حالت‌های زلزلهٔ استاتیکی، مرکز جرم طبقه‌ها و TIR.
/// هر جدول در پوشهٔ خروجی به CSV برده و با CsvTable خوانده می‌شود.
/// </summary>
public class SeismicTables
{
    /// <summary>طبقهٔ مشمول: برش بیش از ۳۵٪ برش پایه.</summary>
    public const double ShareLimit = 0.35;

    public List<string> BelowBase = new List<string>();
    private readonly Dictionary<string, double>[] shear = { new Dictionary<string, double>(), new Dictionary<string, double>() };
    private readonly double[] baseShear = new double[2];

    public Dictionary<string, double> Shear(Axis axis) { return shear[(int)axis]; }

    public double BaseShear(Axis axis) { return baseShear[(int)axis]; }

    public HashSet<string> Qualifying(Axis axis)
    {
        double v = BaseShear(axis);
        return new HashSet<string>(Shear(axis).Where(kv => v > 0 && kv.Value > ShareLimit * v).Select(kv => kv.Key));
    }

    public static SeismicTables Read(ControlContext ctx, cSapModel sap, string folder, LoadCaseNames names, StructureModel model)
    {
        var t = new SeismicTables();
        var forces = Export(ctx, sap, folder, "01_story_forces.csv", "Story Forces", "Story", "Output Case", "Location");
        if (forces == null) throw new Exception("جدول «Story Forces» خوانده نشد — مدل تحلیل نشده یا حالت‌های زلزله خروجی ندارند.");
        int cS = forces.Column("Story", 0), cC = forces.Column("Output Case", 1), cL = forces.Column("Location", 3);
        int[] cV = { forces.Column("VX", 5), forces.Column("VY", 6) };
        string[] cases = { names.ExName, names.EyName };
        foreach (var s in model.Stories)
            for (int a = 0; a < 2; a++)
            {
                // برش طبقه = برش پای طبقه در حالت زلزلهٔ همان امتداد
                var v = forces.Rows.Where(r => CsvTable.Cell(r, cS) == s.Name && Same(CsvTable.Cell(r, cC), cases[a])
                                               && CsvTable.Cell(r, cL).Equals("Bottom", StringComparison.OrdinalIgnoreCase))
                                   .Select(r => Num(r, cV[a])).ToList();
                if (v.Count > 0) t.shear[a][s.Name] = v.Max(Math.Abs);
            }
        CsvTable.LogFallbacks(ctx, forces);

        var reactions = Export(ctx, sap, folder, "01_base_reactions.csv", "Base Reactions", "Output Case", "FX", "FY");
        for (int a = 0; a < 2; a++)
        {
            double b = 0;
            if (reactions != null)
            {
                int rc = reactions.Column("Output Case", 0), rf = reactions.Column(a == 0 ? "FX" : "FY", a == 0 ? 2 : 3);
                b = reactions.Rows.Where(r => Same(CsvTable.Cell(r, rc), cases[a])).Select(r => Math.Abs(Num(r, rf))).DefaultIfEmpty(0).Max();
            }
            // بی واکنش تکیه‌گاه، برش پایه همان برش پایین‌ترین طبقه است
            t.baseShear[a] = b > 0 ? b : t.shear[a].Values.DefaultIfEmpty(0).Max();
        }

        var cm = Export(ctx, sap, folder, "02_centers_of_mass.csv", "Centers Of Mass And Rigidity", "Story", "XCM", "YCM");
        if (cm != null)
        {
            int mS = cm.Column("Story", 0), mX = cm.Column("XCM", 4), mY = cm.Column("YCM", 5);
            foreach (var s in model.Stories)
            {
                var r = cm.Rows.FirstOrDefault(x => CsvTable.Cell(x, mS) == s.Name);
                double x0, y0;
                if (r != null && CsvTable.TryNumber(CsvTable.Cell(r, mX), out x0) && CsvTable.TryNumber(CsvTable.Cell(r, mY), out y0))
                {
                    s.XCM = x0; s.YCM = y0; s.HasCM = true;
                }
            }
        }
        return t;
    }

    /// <summary>طبقه‌های هم‌تراز یا زیرِ ترازِ پایه را از برش‌ها کنار می‌گذارد.</summary>
    public void ExcludeBelowBase(cSapModel sap, string baseStory)
    {
        // GetStories تراز پایه را هم (نخست) می‌دهد
        int n = 0; string[] names = null; double[] elev = null, h = null, sh = null;
        bool[] master = null, splice = null; string[] similar = null;
        sap.Story.GetStories(ref n, ref names, ref elev, ref h, ref master, ref similar, ref splice, ref sh);
        var levels = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < n; i++) levels[names[i]] = elev[i];
        double top = RoofStories.TopOfBase(levels, baseStory);
        for (int i = 1; i < n; i++)
        {
            if (elev[i] > top + 1e-6) continue;
            BelowBase.Add(names[i]);
            shear[0].Remove(names[i]);
            shear[1].Remove(names[i]);
        }
    }

    /// <summary>
    /// TIR هر طبقه در امتداد: بیشترین «Ratio» ِ جدول «Diaphragm Max Over Avg Drifts» در حالت‌های پیچش اتفاقی
    /// و ردیفِ دیافراگمِ هم‌امتداد. null اگر جدول نبود.
    /// </summary>
    public static Dictionary<string, TirRow> Tir(ControlContext ctx, cSapModel sap, string folder, string file, LoadCaseNames names, Axis axis)
    {
        var t = Export(ctx, sap, folder, file, "Diaphragm Max Over Avg Drifts", "Story", "Output Case", "Ratio");
        if (t == null) return null;
        var sc = names.Detected;
        var cases = new HashSet<string>(sc == null ? new List<string>() : axis == Axis.X ? sc.EccPatternsX : sc.EccPatternsY, StringComparer.OrdinalIgnoreCase);
        // مدلِ بی الگوی خروج از مرکز: حالتِ اصلی
        if (cases.Count == 0) cases.Add(axis == Axis.X ? names.ExName : names.EyName);
        int cS = t.Column("Story", 0), cC = t.Column("Output Case", 1), cI = t.Column("Item", 3), cR = t.Column("Ratio", 6);
        var map = new Dictionary<string, TirRow>();
        foreach (var r in t.Rows)
        {
            string item = CsvTable.Cell(r, cI);
            if (!cases.Contains(CsvTable.Cell(r, cC)) || !item.EndsWith(" " + axis.Name(), StringComparison.OrdinalIgnoreCase)) continue;
            var row = new TirRow { Story = CsvTable.Cell(r, cS), Case = CsvTable.Cell(r, cC), Item = item, Tir = Num(r, cR) };
            TirRow old;
            if (!map.TryGetValue(row.Story, out old) || row.Tir > old.Tir) map[row.Story] = row;
        }
        CsvTable.LogFallbacks(ctx, t);
        return map;
    }

    /// <summary>جدولِ نمایشی را در پوشهٔ خروجی به CSV می‌برد و می‌خواند؛ null اگر جدول نبود.</summary>
    internal static CsvTable Export(ControlContext ctx, cSapModel sap, string folder, string file, string table, params string[] required)
    {
        string path = Path.Combine(folder, file);
        string[] fields = new string[0];
        int version = 0;
        if (sap.DatabaseTables.GetTableForDisplayCSVFile(table, ref fields, "", ref version, path, ",") != 0 || !File.Exists(path))
        {
            ctx.Log("⚠️ جدول «" + table + "» خوانده نشد.");
            return null;
        }
        return CsvTable.Load(path, 0, 1, required);
    }

    internal static double Num(List<string> row, int i)
    {
        double v;
        return CsvTable.TryNumber(CsvTable.Cell(row, i), out v) ? v : 0;
    }

    private static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
}
