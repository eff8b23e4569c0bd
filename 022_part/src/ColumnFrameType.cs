/*
 * Finds the column frames and gives each one a framing-type design overwrite. IdentifyAndSet
 * exports the end-length-offsets assignment table to a timestamped CSV in the output folder.
 * FromFrameAssignments reads its Label, UniqueName and Story fields and classifies each row with
 * IsColumnBySection, which tries the assigned section first and the label last. SetForColumns then
 * writes the overwrite for each unique name. Export and overwrite failures are rethrown wrapped,
 * while CSV-reading failures are only logged and return the names gathered so far.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// شناسایی ستون‌ها و تنظیم Frame Type
/// </summary>
public static class ColumnFrameType
{
    /// <summary>
    /// The CSV is read by header names, not fixed positions, so column order in this table does not
    /// matter.
    /// </summary>
    public const string FrameAssignmentsTable = "Frame Assignments - End Length Offsets";
    /// <summary>
    /// These are the overwrite item and value passed to SetOverwrite. SetForColumns always passes
    /// SwaySpecialValue, whatever framing type the settings hold.
    /// </summary>
    public const int FramingTypeOverwriteIndex = 1;
    public const int SwaySpecialValue = 1;

    /// <summary>
    /// شناسایی ستون‌ها از Frame Assignments و تنظیم Frame Type
    /// </summary>
    public static void IdentifyAndSet(ControlContext ctx, cSapModel sap, BorosheCheshmeState state, BorosheCheshmeSettings settings)
    {
        try
        {
            ctx.Log("شناسایی ستون‌ها و تنظیم Frame Type...");

            // استخراج Frame Assignments به CSV
            string csvFilePath = state.FilePath("FrameAssignments_" + BorosheCheshmeState.TimeStamp() + ".csv");
            string[] fieldKeys = null;
            int ret = 0;
            int tableVersion = 0;
            ret = sap.DatabaseTables.GetTableForDisplayCSVFile(FrameAssignmentsTable, ref fieldKeys, "", ref tableVersion, csvFilePath, ",");

            // A nonzero return aborts the whole step through the outer catch, which adds its own
            // prefix to the message.
            if (ret != 0)
                throw new Exception("خطا در استخراج Frame Assignments - کد: " + ret);

            var columnUniqueNames = FromFrameAssignments(ctx, sap, state, csvFilePath);

            // With no columns the method returns after logging, so no overwrite is set and nothing
            // is written to the report.
            if (columnUniqueNames.Count == 0)
            {
                ctx.Log("هیچ ستونی شناسایی نشد!");
                return;
            }

            // تنظیم Frame Type
            SetForColumns(ctx, sap, state, columnUniqueNames, settings);

            state.Report.Line("تعداد ستون‌های تنظیم شده: " + columnUniqueNames.Count);
            ctx.Log($"{columnUniqueNames.Count} ستون تنظیم شد");
        }
        catch (Exception ex)
        {
            throw new Exception("خطا در شناسایی ستون‌ها: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// استخراج نام‌های یکتای ستون‌ها از CSV
    /// </summary>
    private static List<string> FromFrameAssignments(ControlContext ctx, cSapModel sap, BorosheCheshmeState state, string csvFilePath)
    {
        var columnUniqueNames = new List<string>();

        try
        {
            // A missing file is logged and treated as no columns rather than as an error.
            if (!File.Exists(csvFilePath))
            {
                ctx.Log($"فایل CSV یافت نشد: {csvFilePath}");
                return columnUniqueNames;
            }

            string[] lines = File.ReadAllLines(csvFilePath);
            // A file with only a header line, or empty, has nothing to parse.
            if (lines.Length < 2)
                return columnUniqueNames;

            string[] headers = lines[0].Split(',');
            int labelIndex = -1;
            int uniqueNameIndex = -1;
            int storyIndex = -1;

            // Headers are compared after CsvField.Clean. A required header that is absent leaves
            // its index at -1.
            for (int i = 0; i < headers.Length; i++)
            {
                string header = CsvField.Clean(headers[i]);
                if (header == "Label")       labelIndex = i;
                else if (header == "UniqueName") uniqueNameIndex = i;
                else if (header == "Story")     storyIndex = i;
            }

            for (int r = 1; r < lines.Length; r++)
            {
                if (string.IsNullOrWhiteSpace(lines[r])) continue;
                string[] columns = lines[r].Split(',');
                // Short rows are skipped. For example, with Label at index 0 and UniqueName at 2,
                // a row of only two fields is dropped.
                if (columns.Length <= Math.Max(labelIndex, uniqueNameIndex)) continue;

                string label = CsvField.Clean(columns[labelIndex]);
                string uniqueName = CsvField.Clean(columns[uniqueNameIndex]);
                string story = CsvField.Clean(columns[storyIndex]);

                // The Contains check keeps one entry per unique name, so a frame that appears on
                // several rows is added once.
                if (IsColumnBySection(ctx, sap, state, uniqueName, label, story) && !columnUniqueNames.Contains(uniqueName))
                    columnUniqueNames.Add(uniqueName);
            }
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در شناسایی ستون‌ها از CSV: " + ex.Message);
        }

        return columnUniqueNames;
    }

    /// <summary>
    /// ستون را شناسایی می‌کند — اولویت با مقطعِ تخصیص‌یافته (Frame Section):
    /// • Design Type مقطع در RectGeometry (Column/Beam/Brace)
    /// • سپس مقطع ستون، آرماتور ستون یا نام مقطع تیر
    /// • در نهایت fallbackِ نام/طبقه
    /// </summary>
    public static bool IsColumnBySection(ControlContext ctx, cSapModel sap, BorosheCheshmeState state,
        string uniqueName, string fallbackLabel, string fallbackStory)
    {
        try
        {
            // Section-based detection needs a unique name, a model and a loaded section reader.
            // Otherwise the label rule decides directly.
            if (!string.IsNullOrEmpty(uniqueName) && sap != null && state.Sections != null)
            {
                string sec = "", auto = "";
                if (sap.FrameObj.GetSection(uniqueName, ref sec, ref auto) == 0 && !string.IsNullOrEmpty(sec))
                {
                    string secTrim = sec.Trim();
                    // A Design Type recorded in RectGeometry decides first. An unrecognized type
                    // falls through to the remaining checks instead of deciding.
                    if (state.Sections.RectGeometry.TryGetValue(secTrim, out var geom) && !string.IsNullOrEmpty(geom.DesignType))
                    {
                        string dt = geom.DesignType.Trim();
                        if (dt.Equals("Column", StringComparison.OrdinalIgnoreCase)) return true;
                        if (dt.Equals("Beam",   StringComparison.OrdinalIgnoreCase)) return false;
                        if (dt.Equals("Brace",  StringComparison.OrdinalIgnoreCase)) return false;
                    }
                    // fallbackها اگر Design Type دردسترس نبود
                    if (state.Sections.GetColumnSection(secTrim) != null) return true;
                    // Column data is checked before beam names, so a section name found in both
                    // counts as a column.
                    if (state.Sections.ColumnReinforcement.ContainsKey(secTrim)) return true;
                    if (state.Sections.BeamSectionNames.Contains(secTrim)) return false;
                }
            }
        }
        catch (Exception ex)
        {
            // Failures from the model or reader are logged, not thrown, and classification falls
            // back to the label rule.
            ctx.Log($"تشخیص نوع مقطع از روی سکشن ناموفق بود ({uniqueName}): {ex.Message} — fallback به نام.");
        }
        // Reached whenever every section check is inconclusive or skipped.
        return IsColumnLabel(fallbackLabel, fallbackStory);
    }

    /// <summary>
    /// تشخیص ستون از Label/Story (fallback)
    /// </summary>
    public static bool IsColumnLabel(string label, string story)
    {
        if (string.IsNullOrEmpty(label)) return false;
        // For example, label " c12 " becomes "C12" after ToUpper and Trim and counts as a column.
        // Failing that, a story containing COL in upper case counts. An empty label never counts.
        if (label.ToUpper().Trim().StartsWith("C")) return true;
        if (!string.IsNullOrEmpty(story) && story.ToUpper().Contains("COL")) return true;
        return false;
    }

    /// <summary>
    /// تنظیم Framing Type ستون‌ها (با گزارش). در طراحی همواره Sway Special به کار می‌رود.
    /// </summary>
    private static void SetForColumns(ControlContext ctx, cSapModel sap, BorosheCheshmeState state,
        List<string> columnUniqueNames, BorosheCheshmeSettings settings)
    {
        try
        {
            int success = 0, error = 0;
            ctx.Log($"تنظیم Design Settings برای {columnUniqueNames.Count} ستون...");

            // The value is fixed: the framing type from the settings is only logged and reported,
            // never passed to the overwrite.
            int frameType = SwaySpecialValue;

            // حتی اگر نوع قاب مدل «متوسط» باشد، طراحی با Sway Special انجام می‌شود.
            string currText = settings.FramingTypeText;   // «Special» | «Intermediate» (نام استاندارد)
            ctx.Log($"نوع قاب: {currText} (در طراحی: Sway Special)");

            foreach (var uniqueName in columnUniqueNames)
            {
                try
                {
                    // The ACI 318-19 interface is used only when the active code text equals
                    // exactly that string. Any other code goes to the ACI 318-14 interface.
                    int r = (DesignPreferences.ActiveCode == "ACI 318-19"
                        ? sap.DesignConcrete.ACI318_19.SetOverwrite(uniqueName, FramingTypeOverwriteIndex, frameType, eItemType.Objects)
                        : sap.DesignConcrete.ACI318_14.SetOverwrite(uniqueName, FramingTypeOverwriteIndex, frameType, eItemType.Objects));
                    // A nonzero return or an exception counts as an error for that column and does
                    // not stop the loop. Only the totals reach the report.
                    if (r == 0) success++; else error++;
                }
                catch (Exception) { error++; }
            }

            state.Report.Line($"تنظیمات قاب: نمایش={currText}, طراحی=Sway Special");
            state.Report.Line($"موفق={success}, خطا={error}");
            ctx.Log($"تنظیم ستون‌ها: موفق={success}, خطا={error}");
        }
        catch (Exception ex)
        {
            throw new Exception("خطا در تنظیم نوع قاب: " + ex.Message, ex);
        }
    }
}
