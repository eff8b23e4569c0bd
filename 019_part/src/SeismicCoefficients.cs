using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ETABSv1;
using Etabs.Sdk;

/// <summary>
/// Writes C and K into the auto-seismic user-coefficient table by exporting it to CSV, editing the
/// rows and re-importing it, then saves the model only when the import reports no errors.
/// </summary>
public static class SeismicCoefficients
{
    public const string TableName = "Load Pattern Definitions - Auto Seismic - User Coefficient";

    // Fallback column indices of C and K in the exported CSV (0-based)
    public const int ColumnC = 14;
    public const int ColumnK = 15;

    /// <summary>
    /// For callers without separate drift values: drift patterns receive the same static C and K.
    /// </summary>
    public static void Update(ControlContext ctx, cSapModel sap, string workingDirectory,
        double CX, double CY, double KX, double KY)
    {
        // Same pair for both load sets (static + drift)
        Update(ctx, sap, workingDirectory, CX, CY, KX, KY, CX, CY, KX, KY);
    }

    public static void Update(ControlContext ctx, cSapModel sap, string workingDirectory,
        double CX, double CY, double KX, double KY,
        double CDX, double CDY, double KDX, double KDY)
    {
        int ret;
        string directory = Path.Combine(workingDirectory, "Load_Pattern_Auto_Seismic.csv");
        int nRecords = 0;

        ctx.Log($"به‌روزرسانی ضرایب زلزله در فایل: {directory}");

        // Unlocked first because the re-import below changes model data.
        sap.SetModelIsLocked(false);

        // Select all load patterns for display before exporting the table
        int npat = 0;
        string[] patNames = null;
        // If the name list call fails or returns nothing, the display selection is left as it is
        // and the export still runs.
        if (sap.LoadPatterns.GetNameList(ref npat, ref patNames) == 0 && patNames != null && patNames.Length > 0)
        {
            sap.DatabaseTables.SetLoadPatternsSelectedForDisplay(ref patNames);
        }

        // The export overwrites the CSV in the working directory, and nRecords is passed back on
        // import.
        ret = sap.DatabaseTables.GetTableForEditingCSVFile(
            TableName, "", ref nRecords, directory, ",");
        if (ret != 0)
        {
            ctx.Log($"خطا در خروجی CSV - کد خطا: {ret}");
            return;
        }

        ctx.Log("خروجی Load Pattern با موفقیت گرفته شد");

        // Read the CSV and edit the values of C and K
        string[] lines = File.ReadAllLines(directory);
        // A header-only or empty file has no load rows, so nothing is written, imported or saved.
        if (lines.Length < 2)
        {
            ctx.Log("جدول Auto Seismic خالی است — تغییری اعمال نشد");
            return;
        }

        // Column indices from the header, with fixed fallbacks for C and K
        string[] hdr = lines[0].Split(',');
        int iName = FindCol(hdr, "Name"); if (iName < 0) iName = 0;
        int iAuto = FindCol(hdr, "Is Auto Load");
        // Headers match only whole text after trimming quotes, ignoring case, so "C" does not
        // match "Cx". A missing header uses the fixed index.
        int iC = FindCol(hdr, "C"); if (iC < 0) iC = ColumnC;
        int iK = FindCol(hdr, "K"); if (iK < 0) iK = ColumnK;
        int iXDir = FindCol(hdr, "X Dir?");
        int iXDirPlus = FindCol(hdr, "X Dir Plus Ecc?");
        int iXDirMinus = FindCol(hdr, "X Dir Minus Ecc?");
        int iYDir = FindCol(hdr, "Y Dir?");
        int iYDirPlus = FindCol(hdr, "Y Dir Plus Ecc?");
        int iYDirMinus = FindCol(hdr, "Y Dir Minus Ecc?");
        // With no direction column at all, direction comes only from the pattern name.
        bool hasDirInfo = iXDir >= 0 || iXDirPlus >= 0 || iXDirMinus >= 0 || iYDir >= 0 || iYDirPlus >= 0 || iYDirMinus >= 0;

        List<string> newLines = new List<string>();
        newLines.Add(lines[0]); // header

        ctx.Log($"تعداد خطوط فایل CSV: {lines.Length}");

        int skippedAuto = 0;
        int changedCount = 0;
        for (int i = 1; i < lines.Length; i++)
        {
            // Blank lines are dropped from the rewritten file, not copied.
            if (string.IsNullOrWhiteSpace(lines[i])) continue;

            string[] cols = lines[i].Split(',');
            string pat = cols.Length > iName ? cols[iName].Trim().Trim('"') : "";

            // Auto-generated rows (Is Auto Load = Yes or a "(k/n)" suffix) and rows
            // too short to hold C and K are copied unchanged.
            if (IsAutoSubRow(cols, iAuto, pat) || cols.Length <= Math.Max(iC, iK))
            {
                newLines.Add(lines[i]);
                continue;
            }

            bool xDir = false;
            bool yDir = false;
            if (hasDirInfo)
            {
                xDir = IsYes(cols, iXDir) || IsYes(cols, iXDirPlus) || IsYes(cols, iXDirMinus);
                yDir = IsYes(cols, iYDir) || IsYes(cols, iYDirPlus) || IsYes(cols, iYDirMinus);
            }
            // Name fallback: X wins when the name holds both letters, so "EXY" is treated as X.
            // "EY" is treated as Y. A name with neither letter is left unchanged.
            if (!xDir && !yDir)
            {
                string up = pat.ToUpperInvariant();
                xDir = up.Contains("X");
                yDir = !xDir && up.Contains("Y");
            }

            // Section 3-12-5-3: drift load patterns get the separate drift C and K;
            // other patterns get the static values.
            bool drift = IsDrift(sap, pat);
            // Diaphragm-force load patterns (e.g. FP...) that are not drift patterns are left untouched.
            bool isSpecialForceCase = !drift && IsDiaphragmPattern(pat);

            // Eccentric-direction flags (XDir Plus/Minus Ecc = Yes) count as X/Y as well;
            // the pattern name is only the fallback.
            if (!isSpecialForceCase && (xDir || yDir))
            {
                // For example, a drift row flagged X takes CDX and KDX, and a static row flagged Y
                // takes CY and KY.
                double cVal = drift ? (xDir ? CDX : CDY) : (xDir ? CX : CY);
                double kVal = drift ? (xDir ? KDX : KDY) : (xDir ? KX : KY);
                // Invariant culture keeps "." as the decimal mark. A comma here would split the
                // field when the row is re-joined.
                string cText = cVal.ToString("F5", System.Globalization.CultureInfo.InvariantCulture);
                string kText = kVal.ToString("F5", System.Globalization.CultureInfo.InvariantCulture);

                string oldC = cols[iC].Trim();
                string oldK = cols[iK].Trim();

                // This compares text, so a stored "0.12" against "0.12000" counts as a change and
                // is rewritten.
                if (!string.Equals(oldC, cText, StringComparison.Ordinal) ||
                    !string.Equals(oldK, kText, StringComparison.Ordinal))
                {
                    cols[iC] = cText;
                    cols[iK] = kText;
                    changedCount++;
                    ctx.Log((drift ? "بار دریفت " : "بار ") + pat + (drift ? " (بند ۳-۱۲-۵)" : "")
                        + " - C: " + oldC + " → " + cText + ", K: " + oldK + " → " + kText);
                }
            }

            // A row with no changes re-joins to its original text.
            newLines.Add(String.Join(",", cols));
        }

        if (skippedAuto > 0)
        {
            ctx.Log($"ردیف‌های خودکارِ چندگامه (Is Auto Load = Yes) فیلتر شدند: {skippedAuto} ردیف");
        }

        // If nothing changed, skip writing and re-importing the table.
        if (changedCount == 0)
        {
            ctx.Log("ضرایب زلزله از قبل به‌روز بودند — نیازی به ApplyEditedTables نبود");
            // Returning here also skips saving the model file.
            return;
        }

        File.WriteAllLines(directory, newLines.ToArray());
        ctx.Log($"فایل CSV با ضرایب جدید ذخیره شد ({changedCount} الگو)");

        // Apply the edited table
        ret = sap.DatabaseTables.SetTableForEditingCSVFile(TableName, ref nRecords, directory, ",");
        if (ret == 0)
        {
            int NumFatalErrors = 0;
            int NumErrorMsgs = 0;
            int NumWarnMsgs = 0;
            int NumInfoMsgs = 0;
            string ImportLog = "";

            ret = sap.DatabaseTables.ApplyEditedTables(
                true, ref NumFatalErrors,
                ref NumErrorMsgs, ref NumWarnMsgs, ref NumInfoMsgs, ref ImportLog);

            // Only fatal errors and errors block the save; warnings and info messages do not.
            if (ret == 0 && NumFatalErrors == 0 && NumErrorMsgs == 0)
            {
                ctx.Log("ضرایب زلزله با موفقیت در ETABS اعمال شدند");

                // Save the main file only after the coefficients are confirmed in the model
                ctx.Log("در حال ذخیره فایل اصلی...");
                // An empty file name saves under the model's current file name.
                int ret2 = sap.File.Save("");
                if (ret2 == 0)
                    ctx.Log("✓ فایل اصلی با ضرایب جدید ذخیره شد");
                else
                    ctx.Log($"✗ خطا در ذخیره فایل اصلی - کد خطا: {ret2}");
            }
            else
            {
                ctx.Log("⚠ ضرایب زلزله در مدل ننشست — کد " + ret + "، خطا " + NumFatalErrors + "+" + NumErrorMsgs);
                if (!string.IsNullOrEmpty(ImportLog)) ctx.Log("Import Log: " + ImportLog);
            }
        }
        else
        {
            ctx.Log($"خطا در تنظیم جدول - کد خطا: {ret}");
        }
    }

    static bool IsDrift(cSapModel sap, string pattern)
    {
        eLoadPatternType t = eLoadPatternType.Other;
        // Quotes are stripped again so a raw CSV field can be passed in.
        return sap.LoadPatterns.GetLoadType(pattern.Trim().Trim('"'), ref t) == 0
            && t == eLoadPatternType.QuakeDrift;
    }

    static int FindCol(string[] hdr, string name)
    {
        for (int k = 0; k < hdr.Length; k++)
        {
            // Returns the first matching index, or -1 when no header matches.
            if (string.Equals(hdr[k].Trim().Trim('"'), name, StringComparison.OrdinalIgnoreCase)) return k;
        }
        return -1;
    }

    static bool IsYes(string[] cols, int idx)
    {
        // A negative or out-of-range index reads as not "Yes".
        return idx >= 0 && idx < cols.Length
            && string.Equals(cols[idx].Trim().Trim('"'), "Yes", StringComparison.OrdinalIgnoreCase);
    }

    static bool IsAutoSubRow(string[] cols, int iAuto, string name)
    {
        // "EX (2/3)" matches; the suffix must end the name, and callers pass a trimmed name.
        if (IsYes(cols, iAuto)) return true;
        // step naming "(k/n)" at the end of the pattern name
        return Regex.IsMatch(name ?? "", @"\(\d+/\d+\)$");
    }

    // Diaphragm-force load patterns (names starting with FP or containing DIAPH)
    static bool IsDiaphragmPattern(string name)
    {
        // "FPX" and "DIAPH_X" match; an empty name never does.
        if (string.IsNullOrEmpty(name)) return false;
        string n = name.ToUpperInvariant();
        return n.StartsWith("FP") || n.Contains("DIAPH");
    }
}
