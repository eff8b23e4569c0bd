/*
 * Compares the model's columns with the column drawings, resolves a foundation depth, shifts frame
 * ends in plan by their insertion point, and supplies column detailing limits.
 * DrawingCheck.Columns goes through the frame names ETABS returns and pairs each column on a
 * chosen story with its drawn elevation segment by unique name. It then checks the section, the
 * presence of rebar, and the steel that the design table ReadDesign can load calls for. Report
 * turns those rows into a CSV file, result values and a table. Safe wraps the building and
 * reporting so that any exception becomes a failure message rather than a pass.
 * FootingDepth.Resolve tries inputs, a values file next to the model and earlier run folders in
 * turn, then falls back to a default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Etabs.Sdk;
using ETABSv1;

public static class DrawingCheck
{
    /// <summary>
    /// Holds one model column per row. Problem drives the table and count in Report, and Status is
    /// either the not-in-drawing text, the mismatch text or the match text.
    /// </summary>
    public class Row
    {
        public string UniqueName, Label, Story, ModelSection, DrawnSection, Status, Note;
        public bool Problem;
    }

    public static List<Row> Columns(ControlContext ctx, cSapModel sap, IList<string> stories,
        IList<PlanColumn> read, IList<ColumnGroup> groups)
    {
        var rows = new List<Row>();
        var storySet = new HashSet<string>(stories, StringComparer.OrdinalIgnoreCase);

        // Unique name maps to drawn segment across every group and chain. If a name repeats, the
        // last segment seen replaces the earlier one, and segments without a name are skipped.
        var segByName = new Dictionary<string, ElevationSegment>(StringComparer.OrdinalIgnoreCase);
        foreach (ColumnGroup gr in groups)
            foreach (ColumnChain ch in gr.Members)
                foreach (ElevationSegment s in ch.Segments)
                    if (s.UniqueName != null) segByName[s.UniqueName] = s;

        // ToDictionary throws if two entries in read share a UniqueName that differs only by case,
        // or if a name is null.
        var reads = read.ToDictionary(c => c.UniqueName, c => c, StringComparer.OrdinalIgnoreCase);

        // Null here means no design table could be read. Every matched column then gets a note
        // instead of a steel check.
        var design = ReadDesign(ctx);

        int cnt = 0;
        string[] names = null;
        // A failed or empty name list throws. When called through Safe, this becomes the failure
        // message.
        if (sap.FrameObj.GetNameList(ref cnt, ref names) != 0 || names == null)
            throw new InvalidOperationException("FrameObj.GetNameList returned no frame names");
        foreach (string un in names)
        {
            string pI = "", pJ = "";
            if (sap.FrameObj.GetPoints(un, ref pI, ref pJ) != 0) continue;
            double xI = 0, yI = 0, zI = 0, xJ = 0, yJ = 0, zJ = 0;
            sap.PointObj.GetCoordCartesian(pI, ref xI, ref yI, ref zI, "Global");
            sap.PointObj.GetCoordCartesian(pJ, ref xJ, ref yJ, ref zJ, "Global");
            // planLen is the horizontal length between the two ends. It is used only to tell an
            // inclined column apart when the column is missing from the drawing.
            double planLen = Math.Sqrt((xJ - xI) * (xJ - xI) + (yJ - yI) * (yJ - yI));
            // Frames whose ends differ by less than 50 in Z are treated as non-columns and
            // skipped.
            if (Math.Abs(zJ - zI) < 50) continue;
            string lbl = "", story = "";
            sap.FrameObj.GetLabelFromName(un, ref lbl, ref story);
            if (!storySet.Contains(story ?? "")) continue;
            string modelSec = "", autoSec = "";
            sap.FrameObj.GetSection(un, ref modelSec, ref autoSec);
            // Frames without a section, or with the section "None", get no row.
            if (string.IsNullOrEmpty(modelSec) || modelSec.Equals("None", StringComparison.OrdinalIgnoreCase)) continue;

            var row = new Row { UniqueName = un, Label = lbl, Story = story, ModelSection = modelSec };
            rows.Add(row);
            // A column with no drawn segment is a problem row. The note explains why: an inclined
            // column (plan length over 10), a column found by the plan reader whose chain was
            // dropped, or a section that could not be read as rectangle or circle.
            if (!segByName.TryGetValue(un, out ElevationSegment seg))
            {
                row.Problem = true; row.Status = "در نقشه نیست";
                row.Note = planLen > 10
                    ? "ستونِ مایل — خوانندهٔ نقشهٔ ستون فقط ستونِ قائم می\u200Cخواند"
                    : (reads.TryGetValue(un, out PlanColumn pc)
                        ? "یکی از طبقه\u200Cهای این ستون مقطعِ بی\u200Cآرماتورِ تعریف\u200Cشده دارد — کلِ ستون از نماها افتاد"
                        : "مقطعِ " + modelSec + " خوانده نشد (نه مستطیل نه دایره)");
                continue;
            }
            row.DrawnSection = seg.Section;
            var notes = new List<string>();
            if (!string.Equals(seg.Section, modelSec, StringComparison.OrdinalIgnoreCase))
                notes.Add("مقطعِ نقشه " + seg.Section + " ≠ مدل " + modelSec);
            ColumnRebarInfo ri = seg.Type == null ? null : seg.Type.Rebar;
            if (ri == null) notes.Add("میلگرد ندارد");
            Need dn = null;
            if (design == null) notes.Add("نتیجهٔ طراحیِ ستونِ ایتبس نیست — میلگرد با طراحی سنجیده نشد");
            else if (!design.TryGetValue(un, out dn)) notes.Add("ستون در جدولِ طراحیِ ایتبس نیست");
            else
            {
                if (dn.Err != null) notes.Add("طراحیِ ایتبس: " + dn.Err);
                if (dn.Check && dn.Pmm > 1.0) notes.Add("PMM ِ ایتبس " + dn.Pmm.ToString("0.000", CultureInfo.InvariantCulture) + " > ۱");
                // The steel comparison runs only for design rows that are not in Check mode. In
                // Check mode, the PMM ratio above 1 is reported instead.
                if (!dn.Check && ri != null)
                {
                    // The drawn steel area is the bar count times one bar's area. Example: 12 bars
                    // of 20 give 12 × 314.16 ≈ 3770, and a required As above 1% more than that,
                    // about 3808, is flagged.
                    double asDrawn = ri.TotalBars * Math.PI * ri.BarDiameter * ri.BarDiameter / 4.0;
                    if (dn.As > asDrawn * 1.01)
                        notes.Add("As ِ لازمِ ایتبس " + dn.As.ToString("0") + " > نقشه " + asDrawn.ToString("0")
                            + " mm² (" + ri.LongitudinalLabel.Replace("%%c", "Ø") + ")");
                }
            }
            // Any note at all, including a missing design result, marks the row as a problem.
            row.Problem = notes.Count > 0;
            row.Status = row.Problem ? "مغایر" : "برابر";
            row.Note = string.Join("؛ ", notes);
        }
        return rows;
    }

    /// <summary>
    /// Holds the design result for one column. Across all its table rows, As and Pmm keep the
    /// largest value found, Check comes from the last row read, and Err keeps the first message
    /// found.
    /// </summary>
    class Need { public double As, Pmm; public bool Check; public string Err; }

    static Dictionary<string, Need> ReadDesign(ControlContext ctx)
    {
        string[] tables = new string[] {
            "Concrete Column Design Summary - ACI 318-14",
            "Concrete Column Design Summary - ACI 318-19",
            "Concrete Column Design Summary - ACI 318-11"
        };
        // Tables are tried in the listed order. The first one that loads, has rows and has a
        // UniqueName column is used alone, even if later tables exist. A load exception only skips
        // that table.
        foreach (string t in tables)
        {
            Table tbl;
            try { tbl = ctx.Etabs.GetTable(t); }
            catch { continue; }
            if (tbl == null || tbl.RowCount == 0 || !tbl.Columns.Contains("UniqueName")) continue;

            var d = new Dictionary<string, Need>(StringComparer.OrdinalIgnoreCase);
            // Each optional column is checked once. A missing column leaves its field at 0, false
            // or null for every entry.
            bool hasOpt = tbl.Columns.Contains("DesignOpt"), hasRatio = tbl.Columns.Contains("PMMRatio");
            bool hasAs = tbl.Columns.Contains("As"), hasErr = tbl.Columns.Contains("ErrMsg"), hasStatus = tbl.Columns.Contains("Status");
            for (int i = 0; i < tbl.RowCount; i++)
            {
                string un = tbl.Get(i, "UniqueName").Trim();
                if (un.Length == 0) continue;
                if (!d.TryGetValue(un, out Need nd)) d[un] = nd = new Need();
                if (hasOpt) nd.Check = tbl.Get(i, "DesignOpt").Trim().Equals("Check", StringComparison.OrdinalIgnoreCase);
                if (hasRatio) nd.Pmm = Math.Max(nd.Pmm, tbl.GetNumber(i, "PMMRatio", 0));
                if (hasAs) nd.As = Math.Max(nd.As, tbl.GetNumber(i, "As", 0));
                string err = hasErr ? tbl.Get(i, "ErrMsg").Trim() : "";
                string stt = hasStatus ? tbl.Get(i, "Status").Trim() : "";
                // A message other than "No Message" is kept first. If there is none, a Status
                // containing O/S is used. Once Err is set, later rows do not change it.
                if (nd.Err == null && err.Length > 0 && !err.Equals("No Message", StringComparison.OrdinalIgnoreCase)) nd.Err = err;
                if (nd.Err == null && stt.IndexOf("O/S", StringComparison.OrdinalIgnoreCase) >= 0) nd.Err = stt;
            }
            ctx.Log("کنترلِ نقشه = مدل: جدولِ طراحیِ ستون «" + t + "»، " + d.Count + " ستون");
            return d;
        }
        // Returned when none of the tables could be used.
        return null;
    }

    /// <summary>
    /// Returns true when there is a problem. An exception while building rows or reporting also
    /// returns true and adds a message saying the check did not run, so a crash is never counted as
    /// a pass.
    /// </summary>
    public static bool Safe(ControlContext ctx, ControlResult result,
        Func<List<Row>> rows, string what)
    {
        try { return Report(ctx, result, rows(), what); }
        catch (Exception ex)
        {
            ctx.Log("⚠ کنترلِ نقشه = مدل انجام نشد: " + ex.Message);
            result.AddMessage("⚠ **کنترلِ «نقشه = مدل» انجام نشد** (" + ex.Message
                + ") — این «قبول» نیست؛ دوباره اجرا کنید.");
            return true;
        }
    }

    /// <summary>
    /// The CSV is written first. A failure to write it is only logged and does not stop the result
    /// values or messages.
    /// </summary>
    public static bool Report(ControlContext ctx, ControlResult result, List<Row> rows, string what)
    {
        try
        {
            // Every field is wrapped in double quotes, with inner double quotes replaced by single
            // quotes. The file is UTF-8 with a byte-order mark.
            var csv = new System.Text.StringBuilder("UniqueName,Label,Story,ModelSection,DrawnSection,Status,Note\n");
            foreach (Row r in rows)
                csv.Append(string.Join(",", new string[]
                {
                    r.UniqueName, r.Label, r.Story, r.ModelSection, r.DrawnSection ?? "", r.Status, r.Note ?? ""
                }.Select(v => "\"" + (v ?? "").Replace("\"", "'") + "\""))).Append('\n');
            System.IO.File.WriteAllText(System.IO.Path.Combine(ctx.OutputFolder,
                "DrawingCheck_" + what + ".csv"), csv.ToString(), new UTF8Encoding(true));
        }
        catch (Exception ex) { ctx.Log("⚠ DrawingCheck_" + what + ".csv نوشته نشد: " + ex.Message); }

        var bad = rows.Where(r => r.Problem).ToList();
        // Counts rows whose status is either match or mismatch, which means rows found in the
        // drawing. Rows that are not in the drawing carry the third status and are left out.
        int same = rows.Count(r => r.Status == "برابر" || r.Status == "مغایر");

        result.Set("ModelMembers", rows.Count);
        result.Set("DrawnMembers", same);
        result.Set("MismatchMembers", bad.Count);
        ctx.Log("کنترلِ نقشه = مدل (" + what + "): مدل " + rows.Count + "، در نقشه " + same + "، مغایر/جامانده " + bad.Count);

        // With no problem rows, a pass message is added and false is returned. This includes an
        // empty row list, where the count in the message is 0.
        if (bad.Count == 0)
        {
            result.AddMessage("✅ **نقشه = مدل:** هر " + rows.Count
                + " ستونِ مدل در نقشه آمده، با همان مقطع، و میلگردش با طراحیِ ایتبس می\u200Cخواند.");
            return false;
        }
        var table = new ResultTable("مغایرتِ نقشه با مدل", "عضو", "طبقه", "مقطعِ مدل", "مقطعِ نقشه", "وضع", "شرح");
        foreach (var r in bad) table.AddRow(r.Label + " (" + r.UniqueName + ")", r.Story, r.ModelSection, r.DrawnSection ?? "-", r.Status, r.Note ?? "");
        result.AddTable(table);
        result.AddMessage("⚠ **نقشه = مدل برقرار نیست:** از " + rows.Count + " ستونِ مدل، " + bad.Count
            + " ستون در نقشه نیامده یا با مدل/طراحیِ ایتبس فرق دارد — جدولِ «مغایرتِ نقشه با مدل» و DrawingCheck_" + what + ".csv.");
        // True tells the caller the drawing and model disagree. The problem rows have been added
        // to the result table.
        return true;
    }
}

public static class FootingDepth
{
    public const double DefaultMm = 700.0;
    /// <summary>
    /// Shared static flag. Each Resolve call resets it, and it is true only when the depth came
    /// from a run folder found by the model's file name, so read it after Resolve.
    /// </summary>
    public static bool ByName;

    /// <summary>
    /// Sources are tried in this order: each key as a number in the context, then as input text;
    /// the _pack_values.json beside the model; matching run folders; and finally 700 with found set
    /// to false. The first positive value wins.
    /// </summary>
    public static double Resolve(ControlContext ctx, out string source, out bool found)
    {
        found = true;
        ByName = false;
        // FoundationDepthMm is checked before FoundationThicknessMm, both as a number and as input
        // text.
        foreach (string k in new string[] { "FoundationDepthMm", "FoundationThicknessMm" })
        {
            double v = ctx.GetNumber(k, 0);
            if (v <= 0)
            {
                // Errors while parsing the input text are swallowed, so the next key or source is
                // tried.
                try { if (ctx.HasInput(k)) v = ParseNum(ctx.InputText(k, "")); } catch { }
            }
            if (v > 0) { source = "مقدارِ " + k + " ِ پک/فرم"; return v; }
        }
        // With no ETABS link or no model path, the model path is empty. Both the file next to the
        // model and the name search are then skipped.
        string model = ctx.Etabs != null ? ctx.Etabs.ModelPath ?? "" : "";
        double v2 = FromValues(model.Length > 0
            ? System.IO.Path.Combine(System.IO.Path.GetDirectoryName(model) ?? "", "_pack_values.json") : "");
        if (v2 > 0) { source = "_pack_values.json ِ کنارِ مدل"; return v2; }
        string stem = System.IO.Path.GetFileNameWithoutExtension(model);
        if (stem.Length > 0)
        {
            var roots = new List<string>();
            string env = System.Environment.GetEnvironmentVariable("APP_RUNS_ROOT");
            if (!string.IsNullOrWhiteSpace(env)) roots.Add(env);
            string docs = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            roots.Add(System.IO.Path.Combine(docs, "brarovel", "Runs"));
            roots.Add(System.IO.Path.Combine(docs, "ETABS-Tools"));
            // Roots are an optional environment variable and two folders under the user's
            // documents, with case-insensitive duplicates removed. Any error inside a root skips
            // only that root.
            foreach (string root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    if (!System.IO.Directory.Exists(root)) continue;
                    // Finds files named after the model stem with -FND.FDB anywhere below the
                    // root. Paths passing through a _safe folder are skipped, and the newest is
                    // tried first. The values file in the same folder supplies the depth.
                    foreach (string f in System.IO.Directory.GetFiles(root, stem + "-FND.FDB",
                        System.IO.SearchOption.AllDirectories)
                        .Where(p => p.IndexOf(System.IO.Path.DirectorySeparatorChar + "_safe" + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) < 0)
                        .OrderByDescending(System.IO.File.GetLastWriteTime))
                    {
                        double v3 = FromValues(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(f) ?? "", "_pack_values.json"));
                        if (v3 > 0) { ByName = true; source = "خروجیِ «طراحیِ فونداسیون» با نامِ فایلِ مدل (" + System.IO.Path.GetDirectoryName(f) + ")"; return v3; }
                    }
                }
                catch { }
            }
        }
        found = false;
        source = "پیش\u200Cفرضِ شیتِ نمونه";
        return DefaultMm;
    }

    /// <summary>
    /// Returns 0 for a missing path, an unreadable file, no match or a nonpositive value. The keys
    /// are tried in the same order as in Resolve.
    /// </summary>
    static double FromValues(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return 0;
            string raw = System.IO.File.ReadAllText(path);
            foreach (string k in new string[] { "FoundationDepthMm", "FoundationThicknessMm" })
            {
                // A regular expression takes the first key followed by a colon and an unsigned run
                // of digits and dots. Negative numbers and exponents are not matched.
                var m = System.Text.RegularExpressions.Regex.Match(raw, "\"" + k + "\"\\s*:\\s*([0-9.]+)");
                if (m.Success) { double d = ParseNum(m.Groups[1].Value); if (d > 0) return d; }
            }
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Parses with invariant culture, so a dot is the decimal separator. Anything unparseable gives
    /// 0.
    /// </summary>
    static double ParseNum(string s)
    {
        double d;
        return double.TryParse(s, System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out d) ? d : 0;
    }
}

public static class Insertion
{
    /// <summary>
    /// Shorthand for the I-end offset.
    /// </summary>
    public static double[] PlanShift(cSapModel sap, string frame)
    {
        return PlanShift(sap, frame, false);
    }

    // endJ=false gives the I-end offset, true the J-end offset.
    public static double[] PlanShift(cSapModel sap, string frame, bool endJ)
    {
        // Returns {dx, dy} in global plan coordinates. Any failing API call, missing matrix or
        // exception gives {0, 0}.
        try
        {
            int pos = 0; bool al = false, si = false; double[] cs = null, os = null;
            string cosys = "";
            if (sap.FrameObj.GetInsertionPoint(frame, ref pos, ref al, ref si, ref cs, ref os, ref cosys) != 0)
                return new double[2];
            double[] m = new double[9];
            if (sap.FrameObj.GetTransformationMatrix(frame, ref m, true) != 0 || m == null || m.Length < 9)
                return new double[2];
            double dx = 0, dy = 0;
            double[] v = endJ ? os : cs;
            if (v != null && v.Length >= 3)
            {
                // Local offsets are rotated to global X and Y using the first two rows of the
                // transformation matrix. Any other coordinate system is used as X and Y directly.
                if (string.Equals(cosys, "Local", StringComparison.OrdinalIgnoreCase))
                {
                    dx = m[0] * v[0] + m[1] * v[1] + m[2] * v[2];
                    dy = m[3] * v[0] + m[4] * v[1] + m[5] * v[2];
                }
                else { dx = v[0]; dy = v[1]; }
            }
            // Only cardinal points 1 to 9 add a shift, and only for rectangular or circular
            // sections. A circle uses its diameter as both depths.
            if (pos >= 1 && pos <= 9)
            {
                string sec = "", ar = "";
                sap.FrameObj.GetSection(frame, ref sec, ref ar);
                string shp = "", mat = "", col = "", note = "";
                double t2 = 0, t3 = 0; int c = 0;
                bool ok = sap.PropFrame.GetRectangle(sec, ref shp, ref mat, ref t2, ref t3, ref c, ref col, ref note) == 0;
                if (!ok)
                {
                    double dD = 0;
                    if (sap.PropFrame.GetCircle(sec, ref shp, ref mat, ref dD, ref c, ref col, ref note) == 0)
                    { t3 = dD; t2 = dD; ok = true; }
                }
                if (ok)
                {
                    // Maps the cardinal point to a 3×3 grid, each axis from −1 to 1. Example: pos
                    // 1 gives gx = −1 and gy = −1, pos 5 gives 0 and 0 (no shift), and pos 9 gives
                    // 1 and 1.
                    int gx = (pos - 1) / 3 - 1, gy = (pos - 1) % 3 - 1;
                    // Moves by half of t2 along the local-2 direction (m[1], m[4]) and half of t3
                    // along the local-3 direction (m[2], m[5]). Example: pos 1 with t2 400 and t3
                    // 600 adds 200·m[1] + 300·m[2] to dx.
                    dx -= gx * t2 / 2.0 * m[1] + gy * t3 / 2.0 * m[2];
                    dy -= gx * t2 / 2.0 * m[4] + gy * t3 / 2.0 * m[5];
                }
            }
            return new double[] { dx, dy };
        }
        catch { return new double[2]; }
    }
}

/// <summary>
/// Detailing limits and warnings for columns, keyed on FrameClass. Each member stands alone and
/// shares no state.
/// </summary>
public static class Mabhas9Column
{
    public const double MinRho = 0.01;
    public const double MinTieDiameter = 10;
    public const double MaxUnsupportedBarClearDistance = 150;
    public const double MaxBendSlopeRun = 6;
    public const double MaxBendOffset = 75;
    public const double MaxTieDistanceFromBend = 150;
    public const double FoundationConfinementLength = 300;

    public static bool IsSpecial(FrameClass c) { return SeismicSystem.SpecialDetailing(c); }
    /// <summary>
    /// Relies on the enum's order: Intermediate and every class after it have a critical zone.
    /// </summary>
    public static bool HasCriticalZone(FrameClass c) { return c >= FrameClass.Intermediate; }

    public static string RhoClause(FrameClass c)
    {
        switch (c)
        {
            case FrameClass.Special: return "9-20-6-3-2-1";
            case FrameClass.Gravity10: return "9-20-10-3-3 / 9-20-6-3-2-1";
            case FrameClass.Intermediate: return "9-20-5-3-2-1";
            default: return "9-12-5-1";
        }
    }

    public static double MaxRhoAtSection(FrameClass c)
    {
        return IsSpecial(c) ? 0.06 : 0.08;
    }

    /// <summary>
    /// Fraction is clamped to 0 to 1. Example: a nominal ratio of 0.03 with every bar spliced
    /// becomes 0.06 at the splice.
    /// </summary>
    public static double RhoAtSplice(double nominalRho, double splicedFraction)
    {
        double f = Math.Max(0, Math.Min(1, splicedFraction));
        return nominalRho * (1 + f);
    }

    /// <summary>
    /// Example: special with a spliced fraction of 1 gives 0.06/2 = 0.03, and non-special with 0.5
    /// gives 0.08/1.5 ≈ 0.0533.
    /// </summary>
    public static double MaxNominalRho(FrameClass c, double splicedFraction)
    {
        double f = Math.Max(0, Math.Min(1, splicedFraction));
        return MaxRhoAtSection(c) / (1 + f);
    }

    /// <summary>
    /// The length is the largest of a sixth of the clear height, the larger section dimension, and
    /// 450. Example: 3000 clear with a 400×600 section gives max(500, 600, 450) = 600.
    /// </summary>
    public static double CriticalLength(double clearHeight, double dimension2, double dimension3)
    {
        double byHeight = clearHeight / 6.0;
        double byContact = Math.Max(dimension2, dimension3);
        return Math.Max(Math.Max(byHeight, byContact), 450);
    }

    /// <summary>
    /// Special example: bar 20, fy 400 and hx 200 give 120 from the bar, 100 + 150/3 = 150 for the
    /// hx term (held between 100 and 150), and 100 from a quarter of a 400 dimension, so 100.
    /// Intermediate: min(8·20, 200, 400/2) = 160. Other classes use TieSpacing92161.
    /// </summary>
    public static double CriticalTieSpacing(double smallestLongitudinalBar,
        double dimension2, double dimension3, double fy, FrameClass c, double hx, double dt)
    {
        double smallestDimension = Math.Min(dimension2, dimension3);
        if (IsSpecial(c))
        {
            double barRatio = (fy <= 420 ? 6.0 : 5.0) * smallestLongitudinalBar;
            double hxTerm = hx > 0 ? 100 + (350 - hx) / 3.0 : 100;
            hxTerm = Math.Max(100.0, Math.Min(150.0, hxTerm));
            return Math.Min(Math.Min(smallestDimension / 4.0, barRatio), hxTerm);
        }
        if (!HasCriticalZone(c))
            return TieSpacing92161(smallestLongitudinalBar, dt, smallestDimension);

        double half = smallestDimension / 2.0;
        double barFactor = fy <= 420 ? 8.0 : 6.0;
        double barLimit = fy <= 420 ? 200.0 : 150.0;
        return Math.Min(barFactor * smallestLongitudinalBar, Math.Min(barLimit, half));
    }

    /// <summary>
    /// Inputs of zero or less are ignored, and if all three are, the result is 0. Example: 16·20 =
    /// 320, 48·10 = 480 and a 400 section give 320.
    /// </summary>
    public static double TieSpacing92161(double longitudinalBar, double tieBar, double smallestDimension)
    {
        double a = longitudinalBar > 0 ? 16 * longitudinalBar : double.MaxValue;
        double b = tieBar > 0 ? 48 * tieBar : double.MaxValue;
        double c = smallestDimension > 0 ? smallestDimension : double.MaxValue;
        double spacing = Math.Min(a, Math.Min(b, c));
        return spacing == double.MaxValue ? 0 : spacing;
    }

    public static double SpecialOutsideSpacing(double smallestLongitudinalBar, double fy, FrameClass c)
    {
        if (!IsSpecial(c)) return 0;
        return Math.Min((fy <= 420 ? 6.0 : 5.0) * smallestLongitudinalBar, 150);
    }

    /// <summary>
    /// Non-special classes get no limit, shown as double.MaxValue.
    /// </summary>
    public static double MaxHx(FrameClass c, bool highAxial, double fc)
    {
        if (!IsSpecial(c)) return double.MaxValue;
        return highAxial || fc >= 70.0 ? 200 : 350;
    }

    /// <summary>
    /// The result is the larger of the two shape terms. Example: ag 250000, ach 176400, fc 30 and
    /// fyt 400 give 0.3·0.417·0.075 ≈ 0.0094 against 0.0068, so 0.0094. High fc or high axial load
    /// adds a third term that depends on axial load.
    /// </summary>
    public static double AshRatio(double ag, double ach, double fc, double fyt,
        double pu, int nl)
    {
        if (ach <= 0 || fyt <= 0) return 0;
        double shape = Math.Max(0.30 * (ag / ach - 1) * fc / fyt, 0.09 * fc / fyt);
        if (fc > 70 || pu > 0.3 * ag * fc)
        {
            double fcFactor = Math.Max(1, fc / 175.0 + 0.6);
            // Uses nl/(nl−2) only above two bars, which avoids dividing by zero at nl = 2.
            // Example: 8 bars give 8/6 ≈ 1.33.
            double splice = nl > 2 ? (double)nl / (nl - 2) : 1.0;
            shape = Math.Max(shape, 0.20 * fcFactor * splice * pu / (fyt * ach));
        }
        return shape;
    }

    /// <summary>
    /// Only Special and Intermediate produce warnings, and a section with a zero or negative
    /// dimension gives none. For Special, the 300 minimum reuses FoundationConfinementLength.
    /// </summary>
    public static string[] GeometryWarnings(double t2, double t3, double clearHeight,
        FrameClass c)
    {
        var w = new List<string>();
        double smallest = Math.Min(t2, t3), largest = Math.Max(t2, t3);
        if (smallest <= 0) return w.ToArray();
        if (c == FrameClass.Special)
        {
            if (smallest < FoundationConfinementLength)
                w.Add("MIN DIM " + (int)smallest + " < 300 - 9-20-6-3-1-1-A");
            if (smallest / largest < 0.4)
                w.Add("b/h " + (smallest / largest).ToString("0.00", CultureInfo.InvariantCulture) + " < 0.4 - 9-20-6-3-1-1-B");
        }
        else if (c == FrameClass.Intermediate)
        {
            if (smallest < 250 || smallest < 0.30 * largest)
                w.Add("WIDTH " + (int)smallest + " < max(250, 0.3h) - 9-20-5-3-1-1-A");
            if (clearHeight > 0 && smallest / clearHeight < 1.0 / 25)
                w.Add("b/lu < 1/25 - 9-20-5-3-1-1-B");
        }
        return w.ToArray();
    }

    /// <summary>
    /// True when either input is zero or less, or when 1.25·ld fits in half the clear height.
    /// Example: ld 576 needs 720, which fits a clear height of 3000.
    /// </summary>
    public static bool DevelopmentFitsClearHeight(double ld, double clearHeight)
    {
        return ld <= 0 || clearHeight <= 0 || 1.25 * ld <= clearHeight / 2.0 + 1e-6;
    }

    /// <summary>
    /// Example: depth 500 gives 125 under high shear and 250 otherwise. A depth of zero or less
    /// falls back to 300 or 600.
    /// </summary>
    public static double MaxTieSpacingOutsideCritical(double effectiveDepth, bool highShear)
    {
        if (effectiveDepth <= 0) return highShear ? FoundationConfinementLength : 600;
        return highShear
            ? Math.Min(effectiveDepth / 4.0, FoundationConfinementLength)
            : Math.Min(effectiveDepth / 2.0, 600);
    }

    public static double MinTieDiameterFor(double longitudinalDiameter)
    {
        return longitudinalDiameter >= 34 ? 12 : MinTieDiameter;
    }

    public static double FirstTieFromJoint(double criticalTieSpacing)
    {
        return criticalTieSpacing / 2.0;
    }

    /// <summary>
    /// The small tolerance above 75 keeps an offset of exactly 75 that carries floating-point noise
    /// from counting as over the limit.
    /// </summary>
    public static bool NeedsSeparateDowels(double faceOffsetMm)
    {
        return Math.Abs(faceOffsetMm) > 75.000001;
    }

    public static double JointTieSpacing(double criticalTieSpacing)
    {
        return criticalTieSpacing;
    }

    /// <summary>
    /// False when either depth is zero or less. Otherwise true only when the beam is more than
    /// twice the column depth.
    /// </summary>
    public static bool NeedsStrutAndTieJoint(double deepestBeamDepth, double columnDepth)
    {
        return deepestBeamDepth > 0 && columnDepth > 0 && deepestBeamDepth > 2.0 * columnDepth;
    }

    public static string SpliceRule(FrameClass c)
    {
        return IsSpecial(c) ? "LAP SPLICE IN MIDDLE HALF OF COLUMN ONLY - 9-20-6-3-2-4"
            : c == FrameClass.Intermediate ? "SPLICE OUTSIDE JOINT - 9-20-5-3-2-2"
            : "LAP SPLICES PER 9-12-6-4 AND 9-21-4";
    }

    public static string FoundationConfinementClause(FrameClass c)
    {
        if (IsSpecial(c))
            return "9-20-6-3-3-9";
        if (c == FrameClass.Intermediate)
            return "9-20-5-3-3-6";
        return null;
    }

    public static double Rho(int barCount, double barDiameter, double dimension2, double dimension3)
    {
        if (dimension2 <= 0 || dimension3 <= 0) return 0;
        double barArea = Math.PI * barDiameter * barDiameter / 4.0;
        return barCount * barArea / (dimension2 * dimension3);
    }

    /// <summary>
    /// A ratio of 0 skips the minimum check, and a tie diameter of 0 skips the tie check. The
    /// maximum check compares the nominal ratio with the splice-reduced limit but reports the ratio
    /// at the splice against the section maximum.
    /// </summary>
    public static string[] Warnings(double rho, double tieDiameter,
        FrameClass ductility, double splicedFraction, double barDiameter)
    {
        var w = new List<string>();
        string rhoClause = RhoClause(ductility);
        if (rho > 0 && rho < MinRho)
            w.Add("RHO " + Percent(rho) + " < 1% MIN - " + rhoClause);
        double maxNominalRho = MaxNominalRho(ductility, splicedFraction);
        if (rho > maxNominalRho)
        {
            double atSplice = RhoAtSplice(rho, splicedFraction);
            w.Add("RHO " + Percent(rho) + " -> " + Percent(atSplice)
                + " AT SPLICE > " + Percent(MaxRhoAtSection(ductility)) + " MAX - " + rhoClause);
        }
        double requiredTieDiameter = MinTieDiameterFor(barDiameter);
        if (tieDiameter > 0 && tieDiameter < requiredTieDiameter)
            w.Add("TIE D" + (int)tieDiameter + " < D" + (int)requiredTieDiameter
                + " MIN - 9-21-6-2-2");
        return w.ToArray();
    }

    private static string Percent(double ratio)
    {
        return (ratio * 100).ToString("0.00", CultureInfo.InvariantCulture) + "%";
    }
}
