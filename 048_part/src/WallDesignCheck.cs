/*
 * Reads the ETABS wall pier design summary table and turns each non-RW row into a capacity ratio
 * plus any design error. Run finds the table name, exports it to a CSV in the work folder, maps
 * header columns and fills WallDesignOutcome. The ratio comes from the D/C column when one exists.
 * Otherwise it is required over current reinforcement percent, or required over a fixed 4 when
 * Fix50.EtabsVerdict returns true. AllOk passes only a read table with at least one row, no ratio
 * above 1 and no error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ETABSv1;
using Etabs.Sdk;

/// <summary>ردیفِ جدولِ خلاصهٔ طراحیِ یک دیوار.</summary>
public class WallRatio
{
    public string Story { get; set; }
    public string Pier { get; set; }
    /// <summary>نسبتِ ظرفیت: ستونِ D/C، یا اگر آن ستون نباشد «درصدِ آرماتورِ لازم ÷ درصدِ موجود»:
    /// ۱ یعنی آرماتورِ لازم رسیده؛ بالاتر یعنی لازم از موجود بیشتر شده.</summary>
    public double Ratio { get; set; }
    /// <summary>ظرفیتِ دیوار قبول است اگر این نسبت از ۱ بیشتر نباشد.</summary>
    public bool Ok { get { return Ratio <= 1.0; } }
}

public class WallDesignError
{
    public string Story { get; set; }
    public string Pier { get; set; }
    public string Message { get; set; }
}

public class WallDesignOutcome
{
    public List<WallRatio> Ratios { get; set; }
    public List<WallDesignError> Errors { get; set; }
    /// <summary>
    /// Read is set once the needed columns are found, even if no row later parses.
    /// </summary>
    public bool Read { get; set; }

    public WallDesignOutcome()
    {
        Ratios = new List<WallRatio>();
        Errors = new List<WallDesignError>();
    }

    public int Failed
    {
        get
        {
            int n = 0;
            foreach (WallRatio w in Ratios) if (!w.Ok) n++;
            return n;
        }
    }
    /// <summary>
    /// An unread or empty table is never AllOk, even though Failed is 0 for it.
    /// </summary>
    public bool AllOk { get { return Read && Ratios.Count > 0 && Failed == 0 && Errors.Count == 0; } }
}

/// <summary>
/// خوانشِ نتیجهٔ طراحیِ دیوارِ ایتبس از جدولِ
/// «Shear Wall Pier Design Summary» (نامِ قطعی: SummaryTable، ستونِ «D/C Ratio»).
/// </summary>
public static class WallDesignCheck
{
    /// <summary>نامِ جدولِ خلاصهٔ طراحیِ دیوار در ایتبس.</summary>
    public const string SummaryTable = "Shear Wall Pier Design Summary - ACI 318-14";

    public static WallDesignOutcome Run(ControlContext ctx, cSapModel sap, string workFolder)
    {
        var outcome = new WallDesignOutcome();

        // The CSV always goes to the same file name in workFolder. An empty return from
        // ExportTable is treated as a failed export; otherwise the returned path is the file read.
        string csv = Path.Combine(workFolder, "Wall_Design_Summary.csv");
        string usedTable = FindSummaryTable(ctx);
        string got = CsvReader.ExportTable(sap, usedTable, csv);
        if (string.IsNullOrEmpty(got))
        {
            ctx.Log("⚠⚠ جدول خلاصهٔ طراحی دیوار گرفته نشد: «" + usedTable + "»");
            ctx.Log("   محتمل‌ترین دلیل: طراحی دیوار در ایتبس انجام نشده است —");
            ctx.Log("   Design ← Shear Wall Design ← Start Design، بعد ذخیره و بستنِ ایتبس.");
            ctx.Log("   اگر طراحی را انجام داده‌اید، آیین‌نامهٔ طراحی دیوارِ مدل را ببینید:");
            ctx.Log("   Design ← Shear Wall Design ← View/Revise Preferences");
            return outcome;
        }

        string[] lines = File.ReadAllLines(got);
        if (lines.Length <= 1)
        {
            ctx.Log("⚠⚠ جدول طراحی دیوار خالی بود — هیچ دیواری طراحی نشده.");
            return outcome;
        }

        // اگر ستونِ «D/C Ratio» نباشد، ظرفیتِ هر دیوار از نسبتِ
        // آرماتورِ لازم به موجود به دست می‌آید:
        // «Required/% Reinf Steel ÷ Current/% Reinf Steel» (۱ یعنی رسیده).
        string[] header = lines[0].Split(',');
        // Header cells are trimmed, upper-cased and tested in an else-if chain, so a cell
        // containing both D/C and RATIO is taken as the ratio column before any other test. A
        // later matching cell overwrites an earlier index.
        int iRatio = -1, iStory = -1, iPier = -1, iErr = -1, iReq = -1, iCur = -1;
        for (int c = 0; c < header.Length; c++)
        {
            string h = header[c].Trim().ToUpper();
            if (h.Contains("D/C") && h.Contains("RATIO")) iRatio = c;
            else if (h == "STORY") iStory = c;
            else if (h == "PIER LABEL" || h == "LABEL") iPier = c;
            else if (h.Contains("ERROR") || h.Contains("WARNING")) iErr = c;
            else if (h.StartsWith("REQUIRED REINF")) iReq = c;
            else if (h.StartsWith("CURRENT REINF")) iCur = c;
        }
        // Fallback needs both reinforcement columns and no D/C column. Fix50.EtabsVerdict is
        // consulted only in that case, and when true the divisor becomes 4 instead of the current
        // percent.
        bool fallback = iRatio < 0 && iReq >= 0 && iCur >= 0;
        bool ratio = fallback && Fix50.EtabsVerdict(ctx);
        if (ratio) ctx.Log("Fix50EtabsVerdict: نسبت = درصدِ آرماتورِ لازم ÷ ۴٪؛ حکم = پیام‌های خطای طراحیِ ایتبس.");
        else if (fallback) ctx.Log("نسبتِ ظرفیت از «درصدِ آرماتورِ لازم ÷ موجود» ِ جدولِ طراحی (این نسخهٔ ایتبس ستونِ D/C ندارد).");
        // Without a ratio source, or without Story and Pier columns, nothing is read and Read
        // stays false.
        if ((iRatio < 0 && !fallback) || iStory < 0 || iPier < 0)
        {
            ctx.Log("⚠⚠ ستون‌های لازم در جدول طراحی نبودند (D/C Ratio، Story، Pier Label).");
            ctx.Log("   جدولِ خوانده‌شده: «" + usedTable + "»");
            ctx.Log("   ستون‌های موجود: " + string.Join(" · ", header));
            return outcome;
        }
        outcome.Read = true;

        // need is the highest column index any branch may touch; columns left at -1 drop out of
        // the max. Shorter rows are skipped rather than indexed out of range.
        int need = Math.Max(Math.Max(iRatio, Math.Max(iReq, iCur)), Math.Max(iStory, iPier));
        for (int r = 1; r < lines.Length; r++)
        {
            string[] f = lines[r].Split(',');
            if (f.Length <= need) continue;
            if (f[iPier].Trim().StartsWith("RW", StringComparison.OrdinalIgnoreCase)) continue;

            double v;
            bool okRead;
            // Example: in ratio mode, required 2.0 gives 2.0/4 = 0.5, which passes; in fallback,
            // required 1.2 over current 0.8 gives 1.5, which fails. A row whose numbers do not
            // parse adds no ratio but can still add an error.
            if (ratio) okRead = ReinfRatio(f[iReq], "4", out v);
            else if (fallback) okRead = ReinfRatio(f[iReq], f[iCur], out v);
            else okRead = double.TryParse(f[iRatio].Trim(), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out v);
            if (okRead)
                outcome.Ratios.Add(new WallRatio { Story = f[iStory].Trim(),
                                                   Pier = f[iPier].Trim(), Ratio = v });

            // Only messages containing these two phrases count as design errors; other text in the
            // column is ignored.
            if (iErr >= 0 && f.Length > iErr)
            {
                string e = f[iErr].Trim();
                if (e.Length > 0 && (e.Contains("Design Inadequate")
                                  || e.Contains("exceeds maximum allowed")))
                    outcome.Errors.Add(new WallDesignError { Story = f[iStory].Trim(),
                                                            Pier = f[iPier].Trim(), Message = e });
            }
        }

        ctx.Log("دیوارهای خوانده‌شده: " + outcome.Ratios.Count
                + "  ·  مردود از نظر D/C: " + outcome.Failed
                + "  ·  خطای طراحی: " + outcome.Errors.Count);
        if (outcome.Ratios.Count == 0)
            ctx.Log("⚠⚠ هیچ ردیفی با D/C خوانده نشد — این «قبول» نیست، «بررسی‌نشده» است.");
        return outcome;
    }

    /// <summary>نسبتِ ظرفیتِ دیوار از جدولِ خلاصهٔ طراحی: درصدِ آرماتورِ لازم ÷ موجود (۱ = رسیده).</summary>
    private static bool ReinfRatio(string req, string cur, out double value)
    {
        // Both values are parsed with the invariant culture, so a comma decimal separator fails.
        // With current 0 the result is 99 when anything is required and 0 otherwise, so a wall
        // with no steel that needs steel always fails.
        value = 0;
        double r, c;
        var ci = CultureInfo.InvariantCulture;
        if (!double.TryParse(req.Trim(), NumberStyles.Float, ci, out r)) return false;
        if (!double.TryParse(cur.Trim(), NumberStyles.Float, ci, out c)) return false;
        value = c > 0 ? r / c : (r > 0 ? 99 : 0);
        return true;
    }

    /// <summary>
    /// نامِ جدولِ خلاصهٔ طراحیِ دیوار را از فهرستِ جدول‌های خودِ ایتبس پیدا می‌کند
    /// (ترجمهٔ ایتبس هر چه باشد). اگر پیدا نشود، نامِ قطعیِ SummaryTable.
    /// </summary>
    private static string FindSummaryTable(ControlContext ctx)
    {
        try
        {
            // The first table whose upper-cased name holds both PIER and DESIGN SUMMARY is used.
            // With no match, an empty or null list, or an exception, the fixed SummaryTable name
            // is returned.
            IList<string> names = ctx.Etabs.GetTableNames();
            if (names != null && names.Count > 0)
            {
                foreach (string n in names)
                {
                    if (string.IsNullOrEmpty(n)) continue;
                    string u = n.ToUpperInvariant();
                    if (u.Contains("PIER") && u.Contains("DESIGN SUMMARY"))
                    {
                        ctx.Log("جدول طراحی دیوار در این مدل: " + n);
                        return n;
                    }
                }
                ctx.Log("⚠ در فهرستِ " + names.Count
                        + " جدولِ این مدل، جدولِ خلاصهٔ طراحی دیوار نبود.");
                ctx.Log("   یعنی طراحی دیوار هنوز اجرا نشده — جدولِ نتیجه‌ای وجود ندارد.");
            }
        }
        catch (Exception ex) { ctx.Log("⚠ فهرست جدول‌های مدل خوانده نشد: " + ex.Message); }
        ctx.Log("⚠ نامِ جدول حدس زده می‌شود: " + SummaryTable);
        return SummaryTable;
    }
}
