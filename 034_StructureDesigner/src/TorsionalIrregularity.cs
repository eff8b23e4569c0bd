/*
 * Pulls the ETABS table of maximum-over-average diaphragm drifts into a CSV file, then reads that
 * file back to find the largest torsional ratio and decide whether the building is torsionally
 * regular. ExportDiaphragmDrifts must run first with the same path that Calculate later reads.
 * Calculate finds the diaphragm, load case and "H" columns by their header text, and keeps only
 * rows for the X or Y earthquake cases on the matching "D1 X" or "D1 Y" diaphragm. A missing file,
 * a file of fewer than two lines, missing columns or any exception all give 1.0 and "regular".
 */
using Etabs.Sdk;
using ETABSv1;
using System;
using System.Globalization;
using System.IO;
using System.Linq;

/// <summary>
/// نامنظمیِ پیچشی از جدولِ دریفت‌های دیافراگم.
/// </summary>
public static class TorsionalIrregularity
{
    // ─── نامنظمیِ پیچشی (بند ۳-۳-۱-ب) از «دیافراگم دریفت‌های ماکسیمم به متوسط» ───
    public const string DiaphragmDriftsTable = "Diaphragm Max Over Avg Drifts";

    /// <summary>ضریبِ پیچشیِ ویرایش ۴ (بند ۱-۷-۱-ب) برای TIR داده‌شده.</summary>
    public static double Edition4Coefficient(double tir)
    {
        // Only delegates to the edition-4 scaling; no range check on tir is made here.
        return Ed4Scaling.OfTorsion(tir);
    }

    /// <summary>
    /// جدولِ دریفت‌های دیافراگم را با SDK در فایلِ CSV می‌نویسد.
    /// </summary>
    public static void ExportDiaphragmDrifts(
        Etabs.Sdk.ControlContext ctx, ETABSv1.cSapModel sap, string csvFilePath)
    {
        try
        {
            cDatabaseTables databaseTables = sap.DatabaseTables;
            string[] fieldKeysIncluded = new string[0];
            int numberRecords = 0;
            int result = databaseTables.GetTableForDisplayCSVFile(
                DiaphragmDriftsTable, ref fieldKeysIncluded, "", ref numberRecords, csvFilePath, ",");
            // A nonzero return from the SDK call means the table was not written, so it is turned
            // into an exception.
            if (result != 0)
            {
                throw new Exception("خطا در دریافت جدول دیافراگم. کد خطا: " + result);
            }
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در دریافت دیافراگم دریفت: " + ex.Message);
            // After logging, the exception is rethrown so the caller sees the export failure,
            // unlike Calculate, which swallows its errors.
            throw;
        }
    }

    /// <summary>
    /// بزرگترین نسبتِ دریفتِ بیشینه به دریفتِ میانگین را می‌دهد (۱ اگر فایل یا ستون‌ها ناموجود باشد).
    /// شمارهٔ ستون‌های دیافراگم، حالتِ بار و ستونِ «H» از سرستون‌های خودِ فایل خوانده می‌شود.
    /// </summary>
    public static double Calculate(
        Etabs.Sdk.ControlContext ctx, string csvFilePath, LoadCaseNames loadCases, out bool isRegular)
    {
        // Starts at 0, so a file whose rows all get filtered out returns 0.0 rather than 1.0,
        // while still reporting regular.
        double maxTir = 0.0;
        bool isVerySevere = false, isSevere = false;
        try
        {
            if (!File.Exists(csvFilePath))
            {
                ctx.Log("فایل CSV یافت نشد: " + csvFilePath);
                isRegular = true;
                return 1.0;
            }

            string[] lines = File.ReadAllLines(csvFilePath);
            if (lines.Length < 2)
            {
                isRegular = true;
                return 1.0;
            }

            string[] headers = lines[0].Split(',');
            int diaphragmIdx = -1, loadCaseIdx = -1, tirIdx = -1;
            for (int i = 0; i < headers.Length; i++)
            {
                // Headers are matched with ToUpper and substring tests, so if two headers both
                // contain "DIAPHRAGM", the later one wins.
                string h = headers[i].Trim().ToUpper();
                if (h.Contains("DIAPHRAGM")) diaphragmIdx = i;
                if (h.Contains("LOADCASE") || h.Contains("LOAD CASE")) loadCaseIdx = i;
                if (h == "H") tirIdx = i;
            }
            if (diaphragmIdx == -1 || loadCaseIdx == -1 || tirIdx == -1)
            {
                isRegular = true;
                return 1.0;
            }

            for (int i = 1; i < lines.Length; i++)
            {
                string[] values = lines[i].Split(',');
                // Rows with too few fields for the highest column index are skipped rather than
                // failing.
                if (values.Length <= Math.Max(diaphragmIdx, Math.Max(loadCaseIdx, tirIdx))) continue;

                string diaphragm = values[diaphragmIdx].Trim();
                string loadCase = values[loadCaseIdx].Trim();
                // Both tests are substring matches, so a load case name that contains ExName as
                // part of a longer name also counts.
                bool isXDirection = loadCase.Contains(loadCases.ExName) && diaphragm.Contains("D1 X");
                bool isYDirection = loadCase.Contains(loadCases.EyName) && diaphragm.Contains("D1 Y");
                if (!isXDirection && !isYDirection) continue;

                double tir;
                if (!double.TryParse(values[tirIdx].Trim(), NumberStyles.Any,
                        CultureInfo.InvariantCulture, out tir))
                    continue;
                if (tir > maxTir) maxTir = tir;
                // For example, 1.3 sets only "severe" and 1.5 sets "very severe", while exactly
                // 1.2 leaves the row regular.
                if (tir > 1.4) isVerySevere = true;
                else if (tir > 1.2) isSevere = true;
            }

            // A single row above 1.2 is enough to make the result irregular.
            isRegular = !(isVerySevere || isSevere);
            ctx.Log((ctx.Is2800Edition4 ? "نامنظمیِ پیچشی (ویرایش ۴ بند ۱-۷-۱-ب): TIR = " : "نامنظمیِ پیچشی (بند ۳-۳-۱-ب): TIR = ")
                    + maxTir.ToString("0.000", CultureInfo.InvariantCulture)
                    + (isVerySevere ? " > ۱٫۴ ← شدید" : isSevere ? " > ۱٫۲ ← زیاد" : " ≤ ۱٫۲ ← منظم")
                    + (ctx.Is2800Edition4 ? " — ضریبِ پیچشیِ همپایه‌سازی " + Edition4Coefficient(maxTir).ToString("0.00", CultureInfo.InvariantCulture) : ""));
            // Returns the raw maximum, which can be below 1 when every ratio is below 1.
            return maxTir;
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در بررسی نامنظمی پیچشی: " + ex.Message);
            isRegular = true;
            return 1.0;
        }
    }
}
