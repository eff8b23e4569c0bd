/*
 * Exports ETABS's diaphragm centre-of-mass displacement table to a comma-separated file, then
 * reads it back for one load case. Export goes through the database-tables API, and it turns a
 * nonzero return code into an exception that is logged and rethrown. ReadCase finds the story,
 * case, UX and UY columns by header name. It keeps the UX and UY values of largest magnitude for
 * each story, with their signs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ETABSv1;
using Etabs.Sdk;

/// <summary>
/// استخراج جدول تغییرمکانِ مرکزِ جرمِ دیافراگم‌ها در CSV.
/// </summary>
public static class DiaphragmDisplacements
{
    public const string TableName = "Diaphragm Center Of Mass Displacements";

    public static void Export(ControlContext ctx, cSapModel sap, string filePath)
    {
        try
        {
            cDatabaseTables dbTables = sap.DatabaseTables;
            string[] fields = new string[0];
            int numberFields = 0;
            // The comma separator here matches the plain Split(',') that ReadCase uses on every
            // line.
            int result = dbTables.GetTableForDisplayCSVFile(TableName,
                ref fields, "", ref numberFields, filePath, ",");

            // A nonzero code becomes an exception so that the catch logs it and the caller still
            // sees the failure through the rethrow.
            if (result != 0) throw new Exception("خطا در استخراج جدول. کد خطا: " + result);
            ctx.Log("✅ جدول Diaphragm ذخیره شد: " + Path.GetFileName(filePath));
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در استخراج Diaphragm: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// تغییرمکانِ UX و UY هر طبقه را برای یک حالت بارگذاری می‌خواند.
    ///
    /// ستون‌ها از خودِ سرِ جدول پیدا می‌شوند و برای هر طبقه بزرگترین
    /// مقدارِ مطلق برمی‌گردد.
    /// </summary>
    public static Dictionary<string, double[]> ReadCase(ControlContext ctx, string csvPath, string caseName)
    {
        var result = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        // A missing file, a header-only file or a missing column all return an empty dictionary;
        // the first and last cases also log a message.
        if (!File.Exists(csvPath)) { ctx.Log("فایل یافت نشد: " + csvPath); return result; }

        var lines = File.ReadAllLines(csvPath);
        if (lines.Length < 2) return result;

        var headers = lines[0].Split(',');
        int iStory = -1, iCase = -1, iUx = -1, iUy = -1;
        for (int c = 0; c < headers.Length; c++)
        {
            var h = headers[c].Trim().ToUpper();
            if (h == "STORY") iStory = c;
            // The case column is accepted under any of three header spellings.
            if (h == "OUTPUT CASE" || h == "LOAD CASE/COMBO" || h == "LOAD CASE") iCase = c;
            if (h == "UX") iUx = c;
            if (h == "UY") iUy = c;
        }
        if (iStory < 0 || iCase < 0 || iUx < 0 || iUy < 0)
        {
            ctx.Log("ستون‌های جدولِ دیافراگم یافت نشد");
            return result;
        }

        int need = Math.Max(Math.Max(iStory, iCase), Math.Max(iUx, iUy));
        for (int r = 1; r < lines.Length; r++)
        {
            var values = lines[r].Split(',');
            if (values.Length <= need) continue;
            if (!values[iCase].Trim().Equals(caseName, StringComparison.OrdinalIgnoreCase)) continue;

            double ux;
            // An unparsable value leaves 0, so it can only win below if no other value for that
            // story is larger in magnitude.
            double.TryParse(values[iUx].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out ux);
            double uy;
            double.TryParse(values[iUy].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out uy);
            string story = values[iStory].Trim();

            double[] cur;
            if (!result.TryGetValue(story, out cur))
                result[story] = new[] { ux, uy };
            else
            {
                // Keeps the signed value of larger magnitude: with rows UX 0.012 then −0.018 for
                // one story, −0.018 is kept.
                if (Math.Abs(ux) > Math.Abs(cur[0])) cur[0] = ux;
                if (Math.Abs(uy) > Math.Abs(cur[1])) cur[1] = uy;
            }
        }
        return result;
    }
}
