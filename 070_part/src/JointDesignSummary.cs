using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// کار با جدول طراحی اتصال (Joint Design Summary) ایتبس
/// </summary>
public static class JointDesignSummary
{
    /// <summary>نامِ پیش‌فرضِ جدولِ طراحیِ اتصال (ACI 318-14)</summary>
    public const string TableName = "Concrete Joint Design Summary - ACI 318-14";

    /// <summary>
    /// نامِ جدولِ طراحیِ اتصالِ مربوط به آیین‌نامهٔ فعالِ طراحیِ بتن؛ در صورتِ نبودِ کُد، ACI 318-14
    /// </summary>
    public static string ActiveTableName(cSapModel sap)
    {
        string code = "";
        // Any exception or empty code falls back to the ACI 318-14 table name.
        try { sap.DesignConcrete.GetCode(ref code); } catch { }
        string sfx = string.IsNullOrEmpty(code) ? "ACI 318-14" : code;
        // The active code string is appended as returned, e.g. "ACI 318-14" gives the default
        // table name.
        return "Concrete Joint Design Summary - " + sfx;
    }

    /// <summary>
    /// Function: GetProblematicColumns. خواندنِ CSV و استخراج ستون‌های خراب بر اساس BCRatio > limit
    /// </summary>
    /// <param name="ctx">کُنتکست افزونه — برای لاگ</param>
    /// <param name="sap">مدلِ ایتبس</param>
    /// <param name="workingDirectory">مسیر پروژه — برای JointDesignSummary.csv</param>
    /// <param name="settings">تنظیماتِ اجرا — حدِ خرابی (BCRatioLimit)</param>
    /// <returns>لیستِ ستون‌های خرابِ پیدا شده</returns>
    public static List<ProblematicColumn> GetProblematicColumns(ControlContext ctx, cSapModel sap, string workingDirectory, SCWBSettings settings)
    {
        List<ProblematicColumn> columns = new List<ProblematicColumn>();

        try
        {
            string csvPath = Path.Combine(workingDirectory, "JointDesignSummary.csv");
            cDatabaseTables db = sap.DatabaseTables;

            // آرایهٔ خالیِ فیلدها یعنی همهٔ فیلدهای جدول
            string[] fieldKeys = new string[0];
            int tableVersion = 0;
            string tableName = ActiveTableName(sap);
            int ret = db.GetTableForDisplayCSVFile(tableName, ref fieldKeys, "", ref tableVersion, csvPath, ",");

            // جدول خوانده نشد = B/C کنترل نشده
            if (ret != 0 || !File.Exists(csvPath))
            {
                throw new TableMissingException("جدولِ «" + tableName + "» از ایتبس خوانده نشد (کد " + ret + ") — B/C کنترل نشد.");
            }

            string[] lines = File.ReadAllLines(csvPath);
            // At least a header row and one data row are required.
            if (lines.Length < 2)
            {
                throw new TableMissingException("جدولِ «" + tableName + "» خالی است — B/C کنترل نشد.");
            }

            // يافتن ستون‌هاي ضروري
            // هويتِ ستون با UniqueName تعیین می‌شود
            string[] headers = lines[0].Split(',');
            int storyCol = -1, labelCol = -1, uniqueNameCol = -1, sectionCol = -1;
            int bcMajorCol = -1, bcMinorCol = -1, bcMajorComboCol = -1, bcMinorComboCol = -1;

            for (int i = 0; i < headers.Length; i++)
            {
                // Headers are matched after trimming, removing quotes and upper-casing.
                string h = headers[i].Trim().Trim('"').ToUpper();
                if (h == "STORY") storyCol = i;
                else if (h == "LABEL") labelCol = i;
                else if (h == "UNIQUENAME") uniqueNameCol = i;
                else if (h == "DESIGNSECT") sectionCol = i;
                else if (h == "BCMAJRATIO") bcMajorCol = i;
                else if (h == "BCMINRATIO") bcMinorCol = i;
                else if (h == "BCMAJCOMBO") bcMajorComboCol = i;
                else if (h == "BCMINCOMBO") bcMinorComboCol = i;
            }

            // Only these three fields are required. Story, label, section and combo fall back to
            // empty strings.
            if (uniqueNameCol == -1 || bcMajorCol == -1 || bcMinorCol == -1)
            {
                throw new Exception("ستون‌های ضروری در جدول یافت نشد");
            }

            for (int i = 1; i < lines.Length; i++)
            {
                string[] parts = lines[i].Split(',');
                // Rows too short for the ratio fields are skipped. A row too short for the name
                // field throws and is skipped by the catch.
                if (parts.Length <= Math.Max(bcMajorCol, bcMinorCol))
                {
                    continue;
                }

                try
                {
                    string uniqueName = parts[uniqueNameCol].Trim().Trim('"');

                    // Empty or unparsable ratios read as 0, so such rows are treated as passing.
                    double bcMajor = ParseDouble(parts[bcMajorCol].Trim().Trim('"'));
                    double bcMinor = ParseDouble(parts[bcMinorCol].Trim().Trim('"'));

                    // فیلتر فقط بر اساس حدِ خرابی
                    if (bcMajor <= settings.BCRatioLimit && bcMinor <= settings.BCRatioLimit)
                    {
                        continue;
                    }

                    ProblematicColumn col = new ProblematicColumn();
                    col.UniqueName = uniqueName;
                    col.Story = storyCol >= 0 ? parts[storyCol].Trim().Trim('"') : "";
                    col.Label = labelCol >= 0 ? parts[labelCol].Trim().Trim('"') : "";
                    col.Section = sectionCol >= 0 ? parts[sectionCol].Trim().Trim('"') : "";
                    col.BCMajorRatio = bcMajor;
                    col.BCMinorRatio = bcMinor;
                    col.BCMajorCombo = bcMajorComboCol >= 0 ? parts[bcMajorComboCol].Trim().Trim('"') : "";
                    col.BCMinorCombo = bcMinorComboCol >= 0 ? parts[bcMinorComboCol].Trim().Trim('"') : "";

                    columns.Add(col);
                    ctx.Log("  🔴 " + col.UniqueName + ": BCMaj=" + bcMajor.ToString("F3") + ", BCMin=" + bcMinor.ToString("F3"));
                }
                catch
                {
                    continue;
                }
            }

            return columns;
        }
        catch (TableMissingException)
        {
            // TableMissingException passes through unchanged. Every other exception is wrapped
            // below, so callers handle one type.
            throw;
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در GetProblematicColumns: " + ex.Message);
            // هر خطای دیگر به خطای خواندنِ جدول تبدیل می‌شود
            throw new TableMissingException("جدولِ طراحیِ اتصال خوانده نشد: " + ex.Message);
        }
    }

    /// <summary>
    /// جدولِ «Joint Design Summary» از ایتبس خوانده نشد — کار متوقف می‌شود
    /// </summary>
    public class TableMissingException : Exception
    {
        public TableMissingException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// تبدیلِ رشته به عدد با فرهنگِ Invariant
    /// </summary>
    /// <param name="value">رشتهٔ عددی</param>
    /// <returns>عدد یا صفر</returns>
    public static double ParseDouble(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return 0;
        }

        double result;
        // InvariantCulture means a '.' decimal point is expected whatever the machine culture is.
        if (double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out result))
        {
            return result;
        }
        return 0;
    }
}
