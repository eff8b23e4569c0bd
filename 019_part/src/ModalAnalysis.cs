/*
 * Runs the ETABS analysis repeatedly until the modal participating mass reaches 0.9 in both X and
 * Y, raising the eigen case's maximum mode count between runs. CheckAndAdjust drives the loop.
 * Each attempt runs the analysis, then ExportModalData writes the mass table to a CSV and
 * IsSufficient reads that CSV back. On failure, IncreaseMaxModes round-trips the eigen case table
 * through a second CSV with each row's mode count raised by ModeStep. The two fixed-name CSV files
 * in the working directory are the only state the steps share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Etabs.Sdk;
using ETABSv1;

public static class ModalAnalysis
{
    /// <summary>
    /// Table names passed to the database tables API, matched against the model's table names.
    /// </summary>
    public const string ModalTable = "Modal Participating Mass Ratios";
    public const string ModalCaseTable = "Modal Case Definitions - Eigen";

    /// <summary>
    /// Compared with &gt;=, so exactly 0.9 passes.
    /// </summary>
    public const double MassThreshold = 0.9;
    /// <summary>
    /// With 5 attempts and a step of 5, one CheckAndAdjust call can raise the mode count by up to
    /// 25.
    /// </summary>
    public const int MaxAttempts = 5;
    public const int ModeStep = 5;

    public static string ModalFilePath(string workingDirectory)
    {
        return Path.Combine(workingDirectory, "Modal_Participating_Mass_Ratio.csv");
    }

    public static void ExportModalData(ControlContext ctx, cSapModel sap, string workingDirectory)
    {
        string modalFilePath = ModalFilePath(workingDirectory);
        string[] fieldsToPass = null;
        int tableVersion = 0;

        try
        {
            // Truncating first means a failed export leaves an empty file instead of the previous
            // attempt's data, so IsSufficient reports it empty and returns false rather than
            // passing on stale ratios.
            File.WriteAllText(modalFilePath, "");
            int result = sap.DatabaseTables.GetTableForDisplayCSVFile(
                ModalTable, ref fieldsToPass, "", ref tableVersion, modalFilePath, ",");

            if (result == 0)
                ctx.Log("خروجی Modal ذخیره شد: " + modalFilePath);
            else
                ctx.Log("خطا در خروجی Modal - کد: " + result);
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در ExportModalData: " + ex.Message);
        }
    }

    public static void CheckAndAdjust(ControlContext ctx, cSapModel sap, string workingDirectory)
    {
        for (int attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            ctx.Log("تلاش " + attempt + " از " + MaxAttempts + " برای تحلیل مودال");

            int runResult = sap.Analyze.RunAnalysis();
            // Counted before the result is checked, so failed runs are counted too.
            AnalysisCounter.Analyses++;

            if (runResult != 0)
            {
                ctx.Log("خطا در اجرای تحلیل - تلاش " + attempt);
                // A failed run ends the whole check at once, and the caller receives no return
                // value to signal it.
                return;
            }

            ExportModalData(ctx, sap, workingDirectory);
            ctx.Log("خروجی مودال برای تلاش " + attempt + " گرفته شد");

            if (IsSufficient(ctx, workingDirectory))
            {
                ctx.Log("کفایت مودال در تلاش " + attempt + " تأیید شد");
                return;
            }

            ctx.Log("کفایت مودال تأیید نشد - افزایش مودها");
            // This also runs after the last failed attempt. Starting from 12 modes, the runs use
            // 12, 17, 22, 27 and 32, and the model is left at 37.
            IncreaseMaxModes(ctx, sap, workingDirectory);
        }

        ctx.Log("حداکثر تعداد تلاش‌ها برای کفایت مودال رسید");
    }

    public static bool IsSufficient(ControlContext ctx, string workingDirectory)
    {
        string modalFilePath = ModalFilePath(workingDirectory);
        ctx.Log("بررسی کفایت مودال از: " + modalFilePath);

        if (!File.Exists(modalFilePath))
        {
            ctx.Log("فایل Modal وجود ندارد");
            return false;
        }

        try
        {
            string[] lines = File.ReadAllLines(modalFilePath);
            if (lines.Length < 2)
            {
                ctx.Log("فایل Modal خالی است");
                return false;
            }

            bool passedUX = false;
            bool passedUY = false;

            // lines[0] is the header. Zero-based fields 6 and 7 are read as the X and Y ratios,
            // and each direction passes at the first row that reaches the threshold. For example,
            // a row with 0.92 and 0.85 passes X only; a later row with 0.91 in field 7 passes Y
            // and ends the scan.
            for (int i = 1; i < lines.Length; i++)
            {
                string[] parts = lines[i].Split(',');
                // Rows with fewer than 9 fields are skipped, as are rows whose fields 6 or 7 fail
                // to parse.
                if (parts.Length < 9)
                    continue;

                try
                {
                    double massCoeffX = double.Parse(parts[6], CultureInfo.InvariantCulture);
                    double massCoeffY = double.Parse(parts[7], CultureInfo.InvariantCulture);

                    if (massCoeffX >= MassThreshold && !passedUX)
                    {
                        passedUX = true;
                        ctx.Log("کفایت UX در سطر " + i + ": " + massCoeffX.ToString("P0"));
                    }

                    if (massCoeffY >= MassThreshold && !passedUY)
                    {
                        passedUY = true;
                        ctx.Log("کفایت UY در سطر " + i + ": " + massCoeffY.ToString("P0"));
                    }

                    if (passedUX && passedUY)
                        break;
                }
                catch
                {
                    continue;
                }
            }

            bool sufficient = passedUX && passedUY;
            ctx.Log("نتیجه کفایت مودال: " + (sufficient ? "موفق" : "ناموفق"));
            return sufficient;
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در بررسی کفایت مودال: " + ex.Message);
            return false;
        }
    }

    public static void IncreaseMaxModes(ControlContext ctx, cSapModel sap, string workingDirectory)
    {
        string modalCaseFilePath = Path.Combine(workingDirectory, "Modal_Case_Definitions.csv");
        int tableVersion = 0;

        ctx.Log("افزایش تعداد مودها");

        try
        {
            int result = sap.DatabaseTables.GetTableForEditingCSVFile(ModalCaseTable, "", ref tableVersion,
                modalCaseFilePath, ",");

            if (result != 0)
            {
                ctx.Log("خطا در خروجی Modal Case - کد: " + result);
                return;
            }

            string[] lines = File.ReadAllLines(modalCaseFilePath);
            if (lines.Length < 2)
            {
                ctx.Log("فایل CSV خالی است");
                return;
            }

            string[] header = lines[0].Split(',');
            int maxModesColumn = -1;

            for (int i = 0; i < header.Length; i++)
            {
                string headerItem = header[i].Trim().ToUpper();
                // Takes the first header whose trimmed upper-case text contains both MAX and MODE.
                if (headerItem.Contains("MAX") && headerItem.Contains("MODE"))
                {
                    maxModesColumn = i;
                    break;
                }
            }

            if (maxModesColumn == -1)
            {
                ctx.Log("ستون Max Modes یافت نشد");
                return;
            }

            List<string> modifiedLines = new List<string>();
            modifiedLines.Add(lines[0]);

            for (int i = 1; i < lines.Length; i++)
            {
                string[] parts = lines[i].Split(',');

                // A row whose value is not an integer is kept unchanged; a row too short to reach
                // the column is dropped from the rewritten file.
                if (parts.Length > maxModesColumn)
                {
                    int currentMaxModes;
                    if (int.TryParse(parts[maxModesColumn].Trim(), out currentMaxModes))
                    {
                        int newMaxModes = currentMaxModes + ModeStep;
                        parts[maxModesColumn] = newMaxModes.ToString();
                        ctx.Log("افزایش مودها از " + currentMaxModes + " به " + newMaxModes);
                    }

                    modifiedLines.Add(string.Join(",", parts));
                }
            }

            File.WriteAllLines(modalCaseFilePath, modifiedLines.ToArray());
            ctx.Log("فایل CSV با مقادیر جدید ذخیره شد");

            // An analysed ETABS model is locked, so it is unlocked before the edited table is
            // applied.
            sap.SetModelIsLocked(false);

            result = sap.DatabaseTables.SetTableForEditingCSVFile(ModalCaseTable, ref tableVersion,
                modalCaseFilePath, ",");

            if (result == 0)
            {
                int numFatalErrors = 0;
                int numErrorMsgs = 0;
                int numWarnMsgs = 0;
                int numInfoMsgs = 0;
                string importLog = "";
                // Success is judged by the return code alone; the error and warning counts and the
                // import log are not inspected.
                result = sap.DatabaseTables.ApplyEditedTables(true, ref numFatalErrors, ref numErrorMsgs,
                    ref numWarnMsgs, ref numInfoMsgs, ref importLog);

                if (result == 0)
                    ctx.Log("تغییرات Max Modes اعمال شد");
                else
                    ctx.Log("خطا در اعمال Max Modes - کد: " + result);
            }
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در افزایش Max Modes: " + ex.Message);
        }
    }
}
