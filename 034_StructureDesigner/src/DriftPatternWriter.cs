/*
 * Updates the C and K coefficients of drift load patterns in ETABS by round-tripping a database
 * table through a CSV file. Update exports the auto-seismic user-coefficient table to the working
 * directory and finds its columns by header name. It then rewrites each eligible row with the X or
 * Y coefficients, chosen by the pattern's name or by its direction flags. The edited file is
 * written back, imported with SetTableForEditingCSVFile, applied with ApplyEditedTables, and the
 * model is saved, in that order, because each step uses the table version and file from the one
 * before. Every outcome, including an exception, is reported through a DriftPatternUpdateResult
 * rather than thrown.
 */
using System;
using System.Linq;
using System.IO;
using System.Globalization;
using System.Text.RegularExpressions;
using ETABSv1;
using Etabs.Sdk;

/// <summary>
/// ضرایبِ C و K الگوهای بارِ لرزه‌ایِ خودکار (User Coefficient) مربوط به ExDrift/EyDrift را
/// در جدولِ ETABS به‌روزرسانی می‌کند.
/// </summary>
public static class DriftPatternWriter
{
    /// <summary>
    /// Table key passed both to the export and to the re-import, so both calls address the same
    /// table.
    /// </summary>
    public const string AutoSeismicTable = "Load Pattern Definitions - Auto Seismic - User Coefficient";

    /// <summary>
    /// Fallback zero-based column positions, used only when the header has no column named C or K.
    /// </summary>
    public const int ColumnC = 14;
    public const int ColumnK = 15;

    /// <summary>
    /// Returns at the first failing step with Success false and Message set. C is written with four
    /// decimals and K with three, in invariant culture, so the CSV keeps '.' as the decimal
    /// separator whatever the machine locale is.
    /// </summary>
    public static DriftPatternUpdateResult Update(ControlContext ctx, cSapModel sap,
        string exDriftName, string eyDriftName,
        double cDriftX, double cDriftY, double kDriftX, double kDriftY, string workingDirectory)
    {
        DriftPatternUpdateResult result = new DriftPatternUpdateResult();

        try
        {
            ctx.Log("─────────────────────────────────────");
            ctx.Log("به‌روزرسانی ضرایب Pattern های دریفت");
            ctx.Log("ExDrift: " + exDriftName + ", EyDrift: " + eyDriftName);
            ctx.Log("C_DRIFT_X: " + cDriftX.ToString("F4") + ", K_DRIFT_X: " + kDriftX.ToString("F3"));
            ctx.Log("C_DRIFT_Y: " + cDriftY.ToString("F4") + ", K_DRIFT_Y: " + kDriftY.ToString("F3"));
            ctx.Log("─────────────────────────────────────");

            // The CSV is overwritten on each call, and the same path is read back after editing
            // and handed to the import.
            string filePath = Path.Combine(workingDirectory, "Drift_Patterns_AutoSeismic.csv");
            // Passed by reference to the export and again to the import, which links the two calls
            // to one table version.
            int tableVersion = 0;

            int patternCount = 0;
            string[] modelPatterns = null;
            // Every model pattern is selected for display before the export, so the exported table
            // covers all of them. If the name list cannot be read, the display selection is left
            // as it was.
            if (sap.LoadPatterns.GetNameList(ref patternCount, ref modelPatterns) == 0
                && modelPatterns != null && modelPatterns.Length > 0)
            {
                sap.DatabaseTables.SetLoadPatternsSelectedForDisplay(ref modelPatterns);
            }

            int ret = sap.DatabaseTables.GetTableForEditingCSVFile(AutoSeismicTable, "", ref tableVersion, filePath, ",");
            // A non-zero return or a missing file both end the run; the message says the model may
            // define no pattern of this type.
            if (ret != 0 || !File.Exists(filePath))
            {
                result.Success = false;
                result.Message = "خطا در گرفتن جدول Load Pattern Definitions - Auto Seismic - User Coefficient - کد: " + ret
                    + ". ممکن است هیچ Pattern ی از نوع Auto Seismic User Coefficient در مدل تعریف نشده باشد.";
                ctx.Log(result.Message);
                return result;
            }

            string[] lines = File.ReadAllLines(filePath);
            // Fewer than two lines means there is at most a header and no data rows, so there is
            // nothing to edit.
            if (lines.Length < 2)
            {
                result.Success = false;
                result.Message = "جدول Auto Seismic خالی است";
                ctx.Log(result.Message);
                return result;
            }

            // ستون‌ها از روی هدرِ جدول پیدا می‌شوند.
            string[] hdr = lines[0].Split(',');
            // Name falls back to the first column. The direction and Is Auto Load columns have no
            // fallback and stay -1, which IsYes reads as No.
            int iName = FindCol(hdr, "Name");
            if (iName < 0) iName = 0;
            int iAuto = FindCol(hdr, "Is Auto Load");
            int iC = FindCol(hdr, "C");
            if (iC < 0) iC = ColumnC;
            int iK = FindCol(hdr, "K");
            if (iK < 0) iK = ColumnK;
            int iXDir = FindCol(hdr, "X Dir?");
            int iXDirPlus = FindCol(hdr, "X Dir Plus Ecc?");
            int iXDirMinus = FindCol(hdr, "X Dir Minus Ecc?");
            int iYDir = FindCol(hdr, "Y Dir?");
            int iYDirPlus = FindCol(hdr, "Y Dir Plus Ecc?");
            int iYDirMinus = FindCol(hdr, "Y Dir Minus Ecc?");

            System.Collections.Generic.List<string> newLines = new System.Collections.Generic.List<string>();
            // The header is copied unchanged, so the rewritten file keeps the column layout the
            // import expects.
            newLines.Add(lines[0]);

            for (int i = 1; i < lines.Length; i++)
            {
                // Blank lines are dropped from the rewritten file rather than copied.
                if (string.IsNullOrWhiteSpace(lines[i])) continue;

                string[] cols = lines[i].Split(',');
                // A row too short to reach the name column gets an empty name.
                string patternName = cols.Length > iName ? cols[iName].Trim().Trim('"') : "";
                // ردیف بارِ خودکارِ چندگامه = Is Auto Load "Yes"، یا الگوی رسمیِ آرگومانِ
                // Auto Load در نام ((1/2), (2/2) …)
                if (IsYes(cols, iAuto) || Regex.IsMatch(patternName, @"\(\d+/\d+\)$")
                    || cols.Length <= Math.Max(iC, iK))
                {
                    // Skipped rows are copied verbatim. This includes rows too short to hold both
                    // C and K, so cols[iC] and cols[iK] below are always in range.
                    newLines.Add(lines[i]);
                    continue;
                }

                // isAuto is true only when ETABS reports the type as QuakeDrift; a failed
                // GetLoadType call leaves it false.
                eLoadPatternType lt = eLoadPatternType.Other;
                bool isAuto = sap.LoadPatterns.GetLoadType(patternName, ref lt) == 0
                              && lt == eLoadPatternType.QuakeDrift;
                // A direction counts when any of its three flags (plain, plus or minus
                // eccentricity) reads Yes.
                bool isX = IsYes(cols, iXDir) || IsYes(cols, iXDirPlus) || IsYes(cols, iXDirMinus);
                bool isY = IsYes(cols, iYDir) || IsYes(cols, iYDirPlus) || IsYes(cols, iYDirMinus);
                // When both directions are flagged, the name decides. For example, 'EYDrift' has a
                // Y but no X, so isX is cleared. A name with both letters or with neither keeps
                // both flags.
                if (isX && isY)
                {
                    bool nameY = patternName.IndexOf("Y", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool nameX = patternName.IndexOf("X", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (nameY && !nameX) isX = false;
                    else if (nameX && !nameY) isY = false;
                }
                // Matching the configured names ignores case, so 'exdrift' matches 'ExDrift'.
                bool nameIsExDrift = string.Equals(patternName, exDriftName, StringComparison.OrdinalIgnoreCase);
                bool nameIsEyDrift = string.Equals(patternName, eyDriftName, StringComparison.OrdinalIgnoreCase);

                // The X branch is tested first, so a QuakeDrift row still flagged for both
                // directions, or one named exDriftName, gets the X coefficients.
                if (nameIsExDrift || (isAuto && isX))
                {
                    result.ExDriftFound = true;

                    // The old values are kept only for the log line.
                    string oldC = cols[iC];
                    string oldK = cols[iK];
                    // For example, cDriftX 0.01234 becomes "0.0123" and kDriftX 1.25 becomes
                    // "1.250".
                    cols[iC] = cDriftX.ToString("F4", CultureInfo.InvariantCulture);
                    cols[iK] = kDriftX.ToString("F3", CultureInfo.InvariantCulture);
                    ctx.Log("📝 " + patternName + ": C: " + oldC + " → " + cDriftX.ToString("F4") + ", K: " + oldK + " → " + kDriftX.ToString("F3"));
                    result.ExDriftUpdated = true;
                    newLines.Add(string.Join(",", cols));
                }
                else if (nameIsEyDrift || (isAuto && isY))
                {
                    result.EyDriftFound = true;

                    string oldC = cols[iC];
                    string oldK = cols[iK];
                    cols[iC] = cDriftY.ToString("F4", CultureInfo.InvariantCulture);
                    cols[iK] = kDriftY.ToString("F3", CultureInfo.InvariantCulture);
                    ctx.Log("📝 " + patternName + ": C: " + oldC + " → " + cDriftY.ToString("F4") + ", K: " + oldK + " → " + kDriftY.ToString("F3"));
                    result.EyDriftUpdated = true;
                    newLines.Add(string.Join(",", cols));
                }
                else
                {
                    // Other rows are re-joined from the split columns; because the split and the
                    // join both use a plain comma, the line comes out as it was read.
                    newLines.Add(string.Join(",", cols));
                }
            }

            // When neither direction matched, nothing is written or imported, so the table in
            // ETABS stays as it was.
            if (!result.ExDriftFound && !result.EyDriftFound)
            {
                result.Success = false;
                result.Message = "هیچ Pattern ی با نام " + exDriftName + " یا " + eyDriftName + " از نوع Auto Seismic User Coefficient در مدل پیدا نشد. لطفاً ابتدا این Pattern ها را در ETABS تعریف کنید.";
                ctx.Log(result.Message);
                return result;
            }

            // Finding only one direction is just a warning; the run goes on and imports the
            // partial update.
            if (!result.ExDriftFound)
            {
                ctx.Log("⚠️ Pattern " + exDriftName + " پیدا نشد - فقط جهت Y به‌روزرسانی شد");
            }
            if (!result.EyDriftFound)
            {
                ctx.Log("⚠️ Pattern " + eyDriftName + " پیدا نشد - فقط جهت X به‌روزرسانی شد");
            }

            // The edited rows replace the exported file at the same path that the import then
            // reads.
            File.WriteAllLines(filePath, newLines.ToArray());

            // Loads the CSV as the pending edit of the table; the model does not change until
            // ApplyEditedTables runs.
            ret = sap.DatabaseTables.SetTableForEditingCSVFile(AutoSeismicTable, ref tableVersion, filePath, ",");
            if (ret != 0)
            {
                result.Success = false;
                result.Message = "خطا در SetTableForEditingCSVFile - کد: " + ret;
                ctx.Log(result.Message);
                return result;
            }

            int fillImport = 0;
            int filterImport = 0;
            int sortImport = 0;
            int recordsError = 0;
            string importLog = "";
            // The counters and importLog are outputs; the log text is printed only when the apply
            // fails.
            ret = sap.DatabaseTables.ApplyEditedTables(true, ref fillImport, ref filterImport, ref sortImport, ref recordsError, ref importLog);
            if (ret != 0)
            {
                result.Success = false;
                result.Message = "خطا در ApplyEditedTables - کد: " + ret;
                ctx.Log(result.Message);
                if (!string.IsNullOrEmpty(importLog))
                {
                    ctx.Log("Import Log: " + importLog);
                }
                return result;
            }

            ctx.Log("✅ تغییرات در ETABS اعمال شد");

            // Saves to the current file. A non-zero return only skips the log line, and Success is
            // still set to true below.
            ret = sap.File.Save("");
            if (ret == 0)
            {
                ctx.Log("✅ فایل ذخیره شد");
            }

            result.Success = true;
            result.Message = "Pattern های دریفت با موفقیت به‌روزرسانی شدند";
        }
        catch (Exception ex)
        {
            // Any exception, including a file I/O error, becomes a failed result with the
            // exception message appended.
            result.Success = false;
            result.Message = "خطا در DriftPatternHelper: " + ex.Message;
            ctx.Log(result.Message);
        }

        return result;
    }

    /// <summary>
    /// Returns the index of the first header cell that equals name after trimming spaces and
    /// quotes, ignoring case, or -1 if there is none. Matching is exact, so "C" does not match a
    /// header such as "Cd".
    /// </summary>
    private static int FindCol(string[] hdr, string name)
    {
        for (int i = 0; i < hdr.Length; i++)
        {
            if (string.Equals(hdr[i].Trim().Trim('"'), name, StringComparison.OrdinalIgnoreCase)) return i;
        }
        return -1;
    }

    /// <summary>
    /// A negative or out-of-range index counts as No, so missing columns and short rows need no
    /// separate check.
    /// </summary>
    private static bool IsYes(string[] cols, int idx)
    {
        if (idx < 0 || idx >= cols.Length) return false;
        return string.Equals(cols[idx].Trim().Trim('"'), "Yes", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Success and Message describe the whole outcome. Found and Updated for a direction are set
/// together whenever a row is matched to that direction.
/// </summary>
public class DriftPatternUpdateResult
{
    public bool Success { get; set; }
    public string Message { get; set; }
    public bool ExDriftFound { get; set; }
    public bool EyDriftFound { get; set; }
    public bool ExDriftUpdated { get; set; }
    public bool EyDriftUpdated { get; set; }

    public DriftPatternUpdateResult()
    {
    }
}
