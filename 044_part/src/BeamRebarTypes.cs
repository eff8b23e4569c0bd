/*
 * Reads the ETABS concrete beam design summary into per-beam records keyed by unique name. It also
 * finds the columns at each beam's end joints, classifies beams as X, Y or skewed from their end
 * coordinates, and writes a plain-text report. The beams dictionary is the shared state. Load adds
 * or refreshes its entries, while BeamColumnConnections.Build and BeamDirections.Determine only
 * consider beams already in it, so Load must run first. The response object collects the totals,
 * per-beam details and section upgrades that TextReport.Save prints.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ETABSv1;
using Etabs.Sdk;

/// <summary>یک تیر: جدولِ طراحیِ بتنِ ایتبس، مقطع، جهت، میلگردِ انتخابی و درصدِ میلگرد.</summary>
public class BeamRebarInfo
{
    public string UniqueName { get; set; }
    public string Label { get; set; }
    public string Story { get; set; }
    public string DesignSection { get; set; }
    /// <summary>بیشینهٔ As ِ بالا و پایین در ایستگاه‌ها (mm²)</summary>
    public double AsTop { get; set; }
    public double AsBot { get; set; }
    /// <summary>کلِ آرماتورِ لازم: بالا + پایین (mm²)</summary>
    public double TotalRebar { get { return AsTop + AsBot; } }
    /// <summary>خطا یا O/S ِ طراحیِ ایتبس؛ null وقتی طراحی رد نشده</summary>
    public string DesignError { get; set; }
    /// <summary>"X"، "Y" یا خالی (مورب)</summary>
    public string Direction { get; set; }
    /// <summary>مختصِ خطِ گرید: Y برای تیرِ X، X برای تیرِ Y (mm)</summary>
    public double GridCoord { get; set; }
    public int BarSize { get; set; }
    public int NumTop { get; set; }
    public int NumBot { get; set; }
    public string RebarTop { get; set; }
    public string RebarBot { get; set; }
    public string RebarNote { get; set; }
    public double SectionArea { get; set; }
    /// <summary>
    /// Stored as a fraction: the report multiplies it by 100 and prints three decimals, so 0.025
    /// appears as "2.500".
    /// </summary>
    public double RebarPercentage { get; set; }
    /// <summary>
    /// When NotChecked is also set, the report shows the beam as not checked and ignores this flag.
    /// </summary>
    public bool Violates { get; set; }
    public bool NotChecked { get; set; }
}

/// <summary>
/// One section change for one beam; Iteration is printed as the round number in the report's
/// upgrade block.
/// </summary>
public class BeamRebarUpgradeInfo
{
    public string UniqueName { get; set; }
    public string Label { get; set; }
    public string Story { get; set; }
    public string OldSection { get; set; }
    public string NewSection { get; set; }
    public double OldPercentage { get; set; }
    public double NewPercentage { get; set; }
    public int Iteration { get; set; }
}

public class BeamRebarPercentageResponse
{
    public bool Success { get; set; }
    public string Message { get; set; }
    public int TotalBeams { get; set; }
    public int ViolatingBeams { get; set; }
    public int UpgradedBeams { get; set; }
    public double DurationMinutes { get; set; }
    public string ReportFilePath { get; set; }
    public List<BeamRebarInfo> BeamDetails { get; set; }
    public List<BeamRebarUpgradeInfo> Upgrades { get; set; }

    /// <summary>
    /// Both lists start empty, so TextReport.Save can iterate them without null checks.
    /// </summary>
    public BeamRebarPercentageResponse()
    {
        BeamDetails = new List<BeamRebarInfo>();
        Upgrades = new List<BeamRebarUpgradeInfo>();
    }
}

/// <summary>جدولِ «Concrete Beam Design Summary - &lt;کد&gt;»: As ِ لازم و خطای طراحیِ هر تیر.</summary>
public static class BeamDesignSummary
{
    /// <summary>
    /// Appended to the table name in Load, so it must match the code suffix of the summary table
    /// exactly as ETABS names it.
    /// </summary>
    public static string ActiveCode = "ACI 318-19";

    /// <summary>تیرها را می‌افزاید یا به‌روز می‌کند (As و خطا از نو خوانده می‌شوند).</summary>
    public static void Load(ControlContext ctx, cSapModel sap, string workingDirectory, Dictionary<string, BeamRebarInfo> beams)
    {
        string table = "Concrete Beam Design Summary - " + ActiveCode;
        string csv = Path.Combine(workingDirectory, "BeamDesignSummary.csv");
        string[] keys = new string[0];
        int version = 0;
        // Exports the table to a fixed CSV in the working directory, overwriting any earlier
        // export. A nonzero return or a missing file throws.
        if (sap.DatabaseTables.GetTableForDisplayCSVFile(table, ref keys, "", ref version, csv, ",") != 0 || !File.Exists(csv))
            throw new Exception("جدول " + table + " یافت نشد");
        var lines = File.ReadAllLines(csv);
        if (lines.Length < 2) throw new Exception("جدول " + table + " خالی است");
        var h = lines[0].Split(',');
        // Each column is looked up under several header spellings. Label, story, error and status
        // may be absent (-1) and are then skipped, but the name and both As columns are required.
        int name = ModelTables.FindColumnExact(h, "UniqueName", "Unique Name"), label = ModelTables.FindColumnExact(h, "Label", "Beam"),
            story = ModelTables.FindColumnExact(h, "Story"), top = ModelTables.FindColumnExact(h, "FTopArea", "AsTop", "As Top"),
            bot = ModelTables.FindColumnExact(h, "FBotArea", "AsBot", "As Bot"), err = ModelTables.FindColumnExact(h, "ErrMsg", "ErrorMessage"),
            status = ModelTables.FindColumnExact(h, "Status");
        if (name < 0 || top < 0 || bot < 0) throw new Exception("ستون‌های UniqueName/As در جدول " + table + " نیست");
        var seen = new HashSet<string>();
        // Returns "" for a negative index or a short row, and strips surrounding quotes, so later
        // checks compare against "" instead of handling nulls.
        Func<string[], int, string> cell = (p, i) => i >= 0 && i < p.Length ? p[i].Trim().Trim('"') : "";
        for (int i = 1; i < lines.Length; i++)
        {
            var p = lines[i].Split(',');
            string u = cell(p, name);
            if (u == "") continue;
            BeamRebarInfo b;
            // Unknown beams are added. Existing entries keep every field this table does not
            // supply, such as section, direction and bar choice.
            if (!beams.TryGetValue(u, out b)) beams[u] = b = new BeamRebarInfo { UniqueName = u };
            // نخستین ردیفِ هر تیر در این بار، مقادیرِ بارِ پیش را پاک می‌کند
            if (seen.Add(u)) { b.AsTop = 0; b.AsBot = 0; b.DesignError = null; }
            if (label >= 0) b.Label = cell(p, label);
            if (story >= 0) b.Story = cell(p, story);
            // A beam has one row per station, so the running maximum keeps the largest demand:
            // rows with 320, 450 and 280 give AsTop 450.
            b.AsTop = Math.Max(b.AsTop, ModelTables.ParseDouble(cell(p, top)));
            b.AsBot = Math.Max(b.AsBot, ModelTables.ParseDouble(cell(p, bot)));
            string e = cell(p, err), s = cell(p, status);
            // The error message takes priority over the status, and any text starting with "No
            // Message" counts as no error. A row with neither leaves an earlier row's error in
            // place.
            if (e != "" && !e.StartsWith("No Message", StringComparison.OrdinalIgnoreCase)) b.DesignError = e;
            else if (s.IndexOf("O/S", StringComparison.OrdinalIgnoreCase) >= 0) b.DesignError = "O/S";
        }
        // Counts the distinct beams found in this table, not the size of the dictionary.
        ctx.Log("✅ " + seen.Count + " تیر از " + table + " خوانده شد");
    }
}

/// <summary>ستون‌هایی که در دو سرِ هر تیر به آن می‌رسند؛ عرضِ تیر از بزرگ‌ترین بُعدِ کوچک‌ترین ستونِ دو سر بیشتر نمی‌شود.</summary>
public class BeamColumnConnections
{
    /// <summary>
    /// Maps a beam's unique name to the names of all columns that share a joint with either end of
    /// that beam.
    /// </summary>
    readonly Dictionary<string, List<string>> _columns = new Dictionary<string, List<string>>();

    public static BeamColumnConnections Build(ControlContext ctx, Dictionary<string, EndPoints> beamConnections,
        Dictionary<string, EndPoints> columnConnections, Dictionary<string, BeamRebarInfo> beams)
    {
        var c = new BeamColumnConnections();
        foreach (var kv in beamConnections)
        {
            // Beams missing from the beams dictionary get no entry, so MaxAllowedWidth later
            // returns no limit for them.
            if (!beams.ContainsKey(kv.Key)) continue;
            var pts = new[] { kv.Value.PtI, kv.Value.PtJ };
            // A column matches when either of its ends equals either end of the beam. Every beam
            // is checked against every column.
            c._columns[kv.Key] = columnConnections.Where(col => pts.Contains(col.Value.PtI) || pts.Contains(col.Value.PtJ)).Select(col => col.Key).ToList();
        }
        ctx.Log("✅ اتصالِ " + c._columns.Count(x => x.Value.Count > 0) + " تیر به ستون شناسایی شد");
        return c;
    }

    /// <summary>بیشینهٔ عرضِ تیر (mm)؛ بی‌نهایت وقتی ستونی شناخته نشد.</summary>
    public double MaxAllowedWidth(BeamRebarInfo beam, SectionInfoExtractor sections, string workingDirectory)
    {
        // double.MaxValue stands for no limit and is returned unchanged when no column is known.
        double max = double.MaxValue;
        List<string> cols;
        if (beam == null || beam.UniqueName == null || !_columns.TryGetValue(beam.UniqueName, out cols)) return max;
        foreach (var col in cols)
        {
            var info = sections.GetSectionInfo(ModelTables.GetColumnDesignSection(workingDirectory, col));
            // Takes each column's larger dimension, then the smallest of these. Columns 400×600
            // and 500×500 give 600 and 500, so the limit is 500. Columns whose section info is
            // null are ignored.
            if (info != null) max = Math.Min(max, Math.Max(info.Width, info.Height));
        }
        return max;
    }
}

/// <summary>جهتِ تیرها در پلان و مختصِ خطِ گریدشان.</summary>
public static class BeamDirections
{
    public static void Determine(ControlContext ctx, Dictionary<string, EndPoints> beamConnections,
        Dictionary<string, PointCoordinate> points, Dictionary<string, BeamRebarInfo> beams)
    {
        foreach (var b in beams.Values)
        {
            EndPoints e; PointCoordinate a, c;
            // Reset on every run. GridCoord is not reset, so a beam that turns skewed keeps its
            // old coordinate.
            b.Direction = "";
            // A beam without a known connection or known end points stays skewed ("").
            if (!beamConnections.TryGetValue(b.UniqueName, out e) || !points.TryGetValue(e.PtI ?? "", out a) || !points.TryGetValue(e.PtJ ?? "", out c)) continue;
            // Worked case: ends (0,0) and (6000,400) give dy 400 ≤ 6000·tan(π/36) ≈ 525, so the
            // beam is X with GridCoord 200. A zero-length beam (dx = dy = 0) also passes the first
            // test and becomes X.
            double dx = Math.Abs(c.X - a.X), dy = Math.Abs(c.Y - a.Y);
            // بیش از ۵ درجه انحراف → مورب
            if (dy <= dx * Math.Tan(Math.PI / 36)) { b.Direction = "X"; b.GridCoord = (a.Y + c.Y) / 2; }
            else if (dx <= dy * Math.Tan(Math.PI / 36)) { b.Direction = "Y"; b.GridCoord = (a.X + c.X) / 2; }
        }
        ctx.Log("✅ جهتِ تیرها: X=" + beams.Values.Count(b => b.Direction == "X") + "، Y=" + beams.Values.Count(b => b.Direction == "Y"));
    }
}

/// <summary>گزارشِ متنیِ کنترلِ درصدِ میلگردِ تیرها: BeamRebar_Report.txt</summary>
public static class TextReport
{
    /// <summary>
    /// The end time is taken when the report is written. The file is overwritten and written as
    /// UTF-8 with a byte-order mark, and its path is returned.
    /// </summary>
    public static string Save(ControlContext ctx, string folder, BeamRebarPercentageResponse r, BeamRebarPercentageSettings s, DateTime start)
    {
        var sb = new StringBuilder();
        sb.AppendLine("گزارش کنترل درصد میلگرد تیرها");
        sb.AppendLine("شروع: " + start.ToString("yyyy-MM-dd HH:mm:ss") + "  پایان: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        sb.AppendLine("حد مجاز ρ: " + s.MaxRebarPercentage.ToString("P2", CultureInfo.InvariantCulture) + "  حداکثر تکرار: " + s.MaxIterations);
        sb.AppendLine("کل تیرها: " + r.TotalBeams + "  مشکل‌دار: " + r.ViolatingBeams + "  ارتقایافته: " + r.UpgradedBeams);
        sb.AppendLine();
        // One pipe-separated line per beam, in the order of BeamDetails.
        foreach (var b in r.BeamDetails)
            sb.AppendLine(string.Join(" | ", b.UniqueName, b.Label, b.Story, b.DesignSection, b.Direction,
                b.RebarTop, b.RebarBot, (b.RebarPercentage * 100).ToString("F3", CultureInfo.InvariantCulture),
                b.NotChecked ? "کنترل نشد" : b.Violates ? "رد" : "قبول"));
        // The upgrade block, with its blank separator line, is written only when at least one
        // upgrade exists.
        if (r.Upgrades.Count > 0)
        {
            sb.AppendLine();
            foreach (var u in r.Upgrades)
                sb.AppendLine("ارتقا (دور " + u.Iteration + "): " + u.Label + "/" + u.Story + " " + u.OldSection + " → " + u.NewSection);
        }
        string path = Path.Combine(folder, "BeamRebar_Report.txt");
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        ctx.Log("💾 گزارش: " + path);
        return path;
    }
}
