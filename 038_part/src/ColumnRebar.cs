using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ETABSv1;
using Etabs.Sdk;

/// <summary>
/// Reinforcing of one column section as the model defines it, in mm. Bars3 and Bars2 count the
/// bars (corners included) on each face parallel to local 3 and to local 2; Legs2 and Legs3 the
/// tie legs running in those directions.
/// </summary>
public class ColumnRebarInfo
{
    public string Section = "";
    public bool Circular, ToBeDesigned;
    public double Cover, BarDiameter, TieDiameter, TieSpacing;
    public int Bars3, Bars2, CircularBars, Legs2 = 2, Legs3 = 2;

    public int TotalBars { get { return Circular ? CircularBars : Math.Max(0, 2 * Bars3 + 2 * Bars2 - 4); } }
    public string LongitudinalLabel { get { return TotalBars + "%%c" + BarDiameter.ToString("0", CultureInfo.InvariantCulture); } }
}

/// <summary>Column reinforcing from the section tables and the frame-section API.</summary>
public static class ColumnRebar
{
    public const string TableName = "Frame Section Property Definitions - Concrete Column Reinforcing";

    /// <summary>Rectangular sections of the column reinforcing table, by section name.</summary>
    public static Dictionary<string, ColumnRebarInfo> Read(ControlContext ctx)
    {
        var rebar = new Dictionary<string, ColumnRebarInfo>(StringComparer.OrdinalIgnoreCase);
        Table t = null;
        try { t = ctx.Etabs.GetTable(TableName); } catch (Exception ex) { ctx.Log("⚠ جدولِ آرماتورِ ستون خوانده نشد: " + ex.Message); }
        if (t == null) return rebar;
        for (int i = 0; i < t.RowCount; i++)
        {
            string name = t.Get(i, "Name").Trim();
            if (name.Length == 0 || (t.Has("ReinfConfig") && t.Get(i, "ReinfConfig").StartsWith("Circ", StringComparison.OrdinalIgnoreCase))) continue;
            rebar[name] = new ColumnRebarInfo
            {
                Section = name,
                Cover = t.GetNumber(i, "Cover", 0),
                Bars3 = (int)t.GetNumber(i, "NumBars3Dir", 0),
                Bars2 = (int)t.GetNumber(i, "NumBars2Dir", 0),
                BarDiameter = Diameter(t.Get(i, "BarSizeL")),
                TieDiameter = Diameter(t.Get(i, "BarSizeC")),
                TieSpacing = t.GetNumber(i, "SpacingC", 0),
                ToBeDesigned = t.Has("ToBeDesigned") && t.Get(i, "ToBeDesigned").Trim().Equals("Yes", StringComparison.OrdinalIgnoreCase)
            };
        }
        ctx.Log("آرماتورِ مقطع‌های مستطیلیِ ستون: " + rebar.Count);
        return rebar;
    }

    /// <summary>Tie legs of each section already read, from the section's column rebar.</summary>
    public static void ReadLegs(ControlContext ctx, cSapModel sap, Dictionary<string, ColumnRebarInfo> rebar)
    {
        foreach (ColumnRebarInfo info in rebar.Values.Where(r => !r.Circular))
        {
            Api api;
            if (!Get(sap, info.Section, out api)) continue;
            if (api.Legs2 >= 2) info.Legs2 = api.Legs2;
            if (api.Legs3 >= 2) info.Legs3 = api.Legs3;
        }
    }

    /// <summary>Adds the circular sections' bars (count round the section, bar, hoop and spacing).</summary>
    public static void ReadCircular(ControlContext ctx, cSapModel sap, IEnumerable<string> sections, Dictionary<string, ColumnRebarInfo> rebar)
    {
        foreach (string section in sections)
        {
            Api api;
            if (!Get(sap, section, out api) || api.Pattern != 2)
            {
                ctx.Log("⚠ آرماتورِ دایره‌ایِ مقطعِ " + section + " تعریف نشده");
                continue;
            }
            rebar[section] = new ColumnRebarInfo
            {
                Section = section, Circular = true, Cover = api.Cover, CircularBars = api.CBars,
                BarDiameter = Diameter(api.Bar), TieDiameter = Diameter(api.Tie), TieSpacing = api.Spacing,
                ToBeDesigned = api.Designed
            };
        }
    }

    class Api
    {
        public int Pattern, CBars, Legs2, Legs3;
        public double Cover, Spacing;
        public string Bar, Tie;
        public bool Designed;
    }

    static bool Get(cSapModel sap, string section, out Api a)
    {
        string longMat = "", tieMat = "", bar = "", tie = "";
        int pattern = 0, confine = 0, cBars = 0, r3 = 0, r2 = 0, legs2 = 0, legs3 = 0;
        double cover = 0, spacing = 0;
        bool designed = false;
        a = null;
        if (sap.PropFrame.GetRebarColumn(section, ref longMat, ref tieMat, ref pattern, ref confine, ref cover, ref cBars,
                ref r3, ref r2, ref bar, ref tie, ref spacing, ref legs2, ref legs3, ref designed) != 0) return false;
        a = new Api { Pattern = pattern, CBars = cBars, Legs2 = legs2, Legs3 = legs3, Cover = cover, Spacing = spacing, Bar = bar, Tie = tie, Designed = designed };
        return true;
    }

    /// <summary>The bar diameter in mm from a bar size name such as "20d", "T20" or "Φ20"; 0 when none.</summary>
    public static double Diameter(string size)
    {
        Match m = Regex.Match(size ?? "", "[0-9]+(\\.[0-9]+)?");
        return m.Success ? double.Parse(m.Value, CultureInfo.InvariantCulture) : 0;
    }
}

/// <summary>Largest factored axial compression of the columns of each section, from the analysis.</summary>
public static class ColumnAxial
{
    /// <summary>
    /// Pu in N of each section over the load combinations (only those holding a seismic case
    /// when seismicOnly); null when no such combination or no frame force was read.
    /// </summary>
    public static Dictionary<string, double> MaxPuBySection(ControlContext ctx, cSapModel sap, IList<PlanColumn> columns, bool seismicOnly)
    {
        int n = 0; string[] combos = null;
        if (sap.RespCombo.GetNameList(ref n, ref combos) != 0 || combos == null) return null;
        List<string> chosen = combos.Where(c => !seismicOnly || Seismic(sap, c)).ToList();
        if (chosen.Count == 0) { ctx.Log("⚠ ترکیبِ بارِ زلزله‌ای در مدل نیست؛ Pu خوانده نشد."); return null; }
        sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
        foreach (string c in chosen) sap.Results.Setup.SetComboSelectedForOutput(c, true);

        var pu = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (PlanColumn column in columns)
        {
            int count = 0; string[] obj = null, elm = null, cases = null, step = null;
            double[] objSta = null, elmSta = null, stepNum = null, p = null, v2 = null, v3 = null, t = null, m2 = null, m3 = null;
            if (sap.Results.FrameForce(column.UniqueName, eItemTypeElm.ObjectElm, ref count, ref obj, ref objSta, ref elm, ref elmSta,
                    ref cases, ref step, ref stepNum, ref p, ref v2, ref v3, ref t, ref m2, ref m3) != 0 || count == 0 || p == null) continue;
            // ETABS reports compression as negative.
            double max = Math.Max(0, p.Take(count).Max(v => -v));
            pu[column.Section] = pu.TryGetValue(column.Section, out double old) ? Math.Max(old, max) : max;
        }
        if (pu.Count == 0) { ctx.Log("⚠ نیروی ستون‌ها از نتیجهٔ تحلیل خوانده نشد."); return null; }
        return pu;
    }

    /// <summary>A combination holding a case whose design type is Quake.</summary>
    static bool Seismic(cSapModel sap, string combo)
    {
        int n = 0; eCNameType[] types = null; string[] names = null; double[] sf = null;
        if (sap.RespCombo.GetCaseList(combo, ref n, ref types, ref names, ref sf) != 0 || names == null) return false;
        for (int i = 0; i < n; i++)
        {
            if (types[i] == eCNameType.LoadCombo) { if (Seismic(sap, names[i])) return true; continue; }
            eLoadCaseType caseType = 0; eLoadPatternType design = 0; int sub = 0, option = 0, auto = 0;
            if (sap.LoadCases.GetTypeOAPI_1(names[i], ref caseType, ref sub, ref design, ref option, ref auto) == 0 &&
                design == eLoadPatternType.Quake) return true;
        }
        return false;
    }
}
