/*
 * Scales the response-spectrum drift cases in ETABS so their base shear matches the static drift
 * cases, reanalyzes the model, then exports story drifts and builds and saves a dynamic drift
 * report. ScaleDriftSpectra makes sure results exist, exports the Story Forces table to a CSV, and
 * reads the base-story BOTTOM shears to get an X and a Y factor. The factors are written into the
 * Response Spectrum load-case table by exporting it for editing, changing the CSV and importing it
 * back. The model is then unlocked and reanalyzed, and each reanalysis increments
 * DriftCounter.Analyses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Etabs.Sdk;
 
using ETABSv1;
 
public static class DynamicDriftAnalysis
{
    // Table key names for Etabs 
    public const string StoryForcesTable = "Story Forces";
    /// <summary>
    /// Key of the ETABS database table. It is used both to fetch the table for editing and to write
    /// it back, so it must match exactly in both places.
    /// </summary>
    public const string ResponseSpectrumTable = "Load Case Definitions - Response Spectrum";
     
    /// <summary>
    /// Order matters: the spectra are scaled and the model is reanalyzed before drifts are
    /// exported, so the report reflects the scaled spectral cases. Any exception is logged and
    /// rethrown to the caller.
    /// </summary>
    public static DriftReport RunWithScaling(ControlContext ctx, cSapModel sap, DriftState state, int floorCount, string ignoreStory)
    {
        try
        {
            ctx.Log("📈 شروع تحلیل دینامیکی با همپایه‌سازی...");
            // This call ends with a fresh analysis, so the drift export below reads results for
            // the new factors.
            ScaleDriftSpectra(ctx, sap, state);
             
            string stories = state.FilePath("StoryDrifts_Dynamic.csv");
             
            ctx.Log("🔹 دریافت نتایج دریفت دینامیکی...");
            StoryDrifts.Export(ctx, sap, stories);
             
            ctx.Log("🔹 تولید گزارش دریفت...");
            var report = StoryDrifts.BuildReport(ctx, state, stories, floorCount, "دینامیکی", false);
            StoryDrifts.Save(ctx, state, report, "دینامیکی");
            ctx.Log("✅ تحلیل دینامیکی کامل شد");
               
            return report;
        }
        catch (Exception ex)
        {
            ctx.Log("❌ خطا در تحلیل دینامیکی: " + ex.Message);
            throw;
        }
    }
 
 
    /// <summary>
    /// اسکیل فکتورهای طیف پاسخ را تنظیم می‌کند
    /// </summary>
    public static void ScaleDriftSpectra(ControlContext ctx, cSapModel sap, DriftState state)
    {
        // Both start at 0, but CalculateScaleFactors always assigns them, using 1 on every
        // fallback path.
        double scaleFactorX = 0, scaleFactorY = 0;
         
        string staticForcesFile = state.FilePath("StoryForces.csv");
         
        ctx.Log("🔹 دریافت Story Forces (طبقه پایه: " + state.Settings.BaseStoryName + ")...");
        // The Story Forces table only has rows once analysis results exist, so the model is
        // analyzed first if needed.
        StoryDrifts.EnsureAnalyzed(ctx, sap);
        ExportStoryForces(ctx, sap, staticForcesFile);
         
        // محاسبه فکتورهای مقیاس (X و Y)
        ctx.Log("🔹 محاسبه فاکتورهای مقیاس...");
        CalculateScaleFactors(ctx, state, staticForcesFile, ref scaleFactorX, ref scaleFactorY);
         
        ctx.Log($"🔹 به‌روزرسانی فاکتورهای طیف پاسخ (ScaleX={scaleFactorX:F3}, ScaleY={scaleFactorY:F3}" +
            (ctx.Is2800Edition4 ? $") — بند 3-4-1-4 ویرایش 4، c = {state.ScaleCoefficient.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}" : ") — همپایه‌سازی کامل، بند 3-10-1-4-1 ویرایش 5"));
        UpdateResponseSpectrumScaleFactors(ctx, sap, state, scaleFactorX, scaleFactorY);

        ctx.Log("🔹 اجرای تحلیل مجدد با فاکتورهای جدید...");
        // The table import changed the model, so it must be unlocked and rerun before the new
        // factors show in results. The counter is incremented before the return code is checked,
        // so a failed run is counted too.
        int ret = sap.SetModelIsLocked(false);
        ret = sap.Analyze.RunAnalysis();
        DriftCounter.Analyses++;
        if (ret != 0) throw new Exception($"خطا در اجرای مجدد تحلیل، کد خطا: {ret}");
    }
     
    /// <summary>
    /// دریافت نتایج برش طبقات از تحلیل استاتیک
    /// </summary>
    private static void ExportStoryForces(ControlContext ctx, cSapModel sap, string csvFilePath)
    {
        try
        {
            cDatabaseTables DBTables = sap.DatabaseTables;
             
            string[] GroupName = new string[0];
            int NumFields = 0;
             
            // Writes the table as comma-separated text to csvFilePath for CalculateScaleFactors to
            // parse. A nonzero return becomes an exception, which the catch logs and rethrows.
            int retVal = DBTables.GetTableForDisplayCSVFile(
                StoryForcesTable,
                ref GroupName,
                "",
                ref NumFields,
                csvFilePath,
                ","
            );
 
            if (retVal != 0) throw new Exception($"خطا در دریافت جدول Story Forces، کد خطا: {retVal}");
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در دریافت استوری فورس: " + ex.Message);
            throw;
        }
    }
     
    /// <summary>
    /// محاسبه فکتورهای مقیاس: از تقسیم برش پایه استاتیک بر برش پایه دینامیکی
    /// Static Base Shear / Dynamic Base Shear
    /// </summary>
    private static void CalculateScaleFactors(ControlContext ctx, DriftState state, string csvFilePath, ref double scaleFactorX, ref double scaleFactorY)
    {
        // Shears stay 0 for any case with no matching row. A zero dynamic shear later gives a
        // factor of 1.
        double staticVx = 0, staticVy = 0;
        double dynamicVx = 0, dynamicVy = 0;
        LoadCaseNames lc = state.Settings.LoadCases;
         
        try
        {
            if (!File.Exists(csvFilePath))
            {
                ctx.Log($"فایل CSV یافت نشد: {csvFilePath}");
                scaleFactorX = 1; scaleFactorY = 1;
                return;
            }
             
            string[] lines = File.ReadAllLines(csvFilePath);
            if (lines.Length < 2) { scaleFactorX = 1; scaleFactorY = 1; return; }
             
            // ابتدا هدرها را پیدا می‌کنیم
            string[] headers = lines[0].Split(',');
            // Headers are matched by case-insensitive substring, and a later matching column
            // overwrites an earlier index, so the last matching header wins. An index left at -1
            // makes the indexing below throw, and the catch then falls back to factors of 1.
            int storyIdx = -1, loadIdx = -1, locationIdx = -1, forceIdx = -1, forceYIdx = -1;
             
            for (int i = 0; i < headers.Length; i++)
            {
                string header = headers[i].Trim().ToUpper();
                 
                if (header.Contains("STORY")) storyIdx = i;
                if (header.Contains("LOADCASE") || header.Contains("LOAD CASE") || header.Contains("OUTPUT CASE")) loadIdx = i;
                if (header.Contains("LOCATION")) locationIdx = i;
                if (header.IndexOf("FX", StringComparison.OrdinalIgnoreCase) >= 0 || header.IndexOf("VX", StringComparison.OrdinalIgnoreCase) >= 0) forceIdx = i;
                if (header.IndexOf("FY", StringComparison.OrdinalIgnoreCase) >= 0 || header.IndexOf("VY", StringComparison.OrdinalIgnoreCase) >= 0) forceYIdx = i;
            }
             
            // استخراج برش‌های پایه برای هر حالت بار
            for (int i = 1; i < lines.Length; i++)
            {
                string[] values = lines[i].Split(',');
                 
                // Rows with too few fields to reach the largest column index are skipped.
                if (values.Length > Math.Max(Math.Max(storyIdx, loadIdx), Math.Max(locationIdx, Math.Max(forceIdx, forceYIdx))))
                {
                    string storyName = values[storyIdx].Trim();
                    string loadCase = values[loadIdx].Trim();
                     
                    // فقط نیروهای BOTTOM از طبقهٔ پایه را می‌خواهیم
                    if (values[locationIdx].Trim().ToUpper() == "BOTTOM" && storyName.Equals(state.Settings.BaseStoryName, StringComparison.OrdinalIgnoreCase))
                    {
                        double value = 0;
                         
                        // Static X pairs with spectral X and static Y with spectral Y. X cases
                        // read the X column and Y cases the Y column. If several rows match one
                        // case, the last parsed value wins. Math.Abs removes the sign, so only the
                        // magnitude matters.
                        if (Same(loadCase, lc.ExDriftName))
                        {
                            if (double.TryParse(values[forceIdx].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                                staticVx = Math.Abs(value);
                        }
                        else if (Same(loadCase, lc.SpxDriftName))
                        {
                            if (double.TryParse(values[forceIdx].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                                dynamicVx = Math.Abs(value);
                        }
                        else if (Same(loadCase, lc.EyDriftName))
                        {
                            if (double.TryParse(values[forceYIdx].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                                staticVy = Math.Abs(value);
                        }
                        else if (Same(loadCase, lc.SpyDriftName))
                        {
                            if (double.TryParse(values[forceYIdx].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                                dynamicVy = Math.Abs(value);
                        }
                    }
                }
            }
             
            // در ویرایش ۴ ضریب c (بند ۳-۴-۱-۴) در نسبت برش‌ها ضرب می‌شود
            double c = ctx.Is2800Edition4 ? state.ScaleCoefficient : 1;
            // Example: staticVx 1200 and dynamicVx 900 give 1.333 with c = 1. With edition 4 and c
            // = 0.85 they give 0.85 × 1200 / 900 = 1.133.
            scaleFactorX = (dynamicVx != 0) ? (c * staticVx / dynamicVx) : 1;
            scaleFactorY = (dynamicVy != 0) ? (c * staticVy / dynamicVy) : 1;
             
            // فکتور مقیاس کمتر از ۱ قرار داده نمی‌شود
            if (scaleFactorX < 1) scaleFactorX = 1;
            if (scaleFactorY < 1) scaleFactorY = 1;
             
            ctx.Log($"ضریب اسکیل فکتور X: {scaleFactorX:F3}, Y: {scaleFactorY:F3}");
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در محاسبه فکتورهای مقیاس: " + ex.Message);
            // Any parsing or indexing failure leaves the spectra unscaled rather than stopping the
            // run.
            scaleFactorX = 1; scaleFactorY = 1;
        }
    }

    // حالت بارهای دریفت: EX↔SPX، EY↔SPY
    private static bool Same(string a, string b)
    {
        // An empty or null configured name never matches, so an unset load-case name can't select
        // a row. A null a is compared as an empty string, and both sides are trimmed and compared
        // without case.
        return !string.IsNullOrEmpty(b) && string.Equals((a ?? "").Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    }
     
    /// <summary>
    /// به‌روزرسانی فاکتورهای مقیاس در تابع طیف پاسخ
    /// </summary>
    private static void UpdateResponseSpectrumScaleFactors(ControlContext ctx, cSapModel sap, DriftState state, double scaleFactorX, double scaleFactorY)
    {
        try
        {
            cDatabaseTables DBTables = sap.DatabaseTables;
             
            string csvFilePath = state.FilePath("ResponseSpectrum.csv");
            int tableVersion = 0;
            // tableVersion is filled here and must be passed back to SetTableForEditingCSVFile
            // with the edited file.
            int retVal = DBTables.GetTableForEditingCSVFile(ResponseSpectrumTable, "", ref tableVersion, csvFilePath, ",");
 
            if (retVal != 0) throw new Exception($"خطا در دریافت جدول برای ویرایش، کد خطا: {retVal}");
             
            // اصلاح فکتورهای طیف پاسخ
            UpdateCsvScaleFactors(ctx, state, csvFilePath, scaleFactorX, scaleFactorY, SeismicScaling.LengthToM(sap));
             
            // Unlocks the model before the edited table is submitted. The return value is
            // overwritten without being checked.
            retVal = sap.SetModelIsLocked(false);
            retVal = DBTables.SetTableForEditingCSVFile(ResponseSpectrumTable, ref tableVersion, csvFilePath, ",");

            if (retVal != 0) throw new Exception($"خطا در ایمپورت جدول، کد خطا: {retVal}");
             
            bool fillImportLog = true;
            int numFatalErrors = 0, numErrorMsgs = 0, numWarnMsgs = 0, numInfoMsgs = 0;
            string importLog = "";

            // Only this call commits the imported table to the model. Warnings and non-fatal
            // messages are counted but do not stop the update.
            retVal = DBTables.ApplyEditedTables(fillImportLog, ref numFatalErrors, ref numErrorMsgs, ref numWarnMsgs, ref numInfoMsgs, ref importLog);
            
            if (retVal != 0 || numFatalErrors > 0) throw new Exception($"خطا در اعمال تغییرات: {importLog}");
            // Leaves the model unlocked for the reanalysis that ScaleDriftSpectra runs next.
            retVal = sap.SetModelIsLocked(false);
             
            ctx.Log($"مقادیر Response Spectrum با موفقیت به‌روزرسانی شدند");
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در به‌روزرسانی فکتورهای طیف پاسخ: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// به‌روزرسانی فایل CSV با فکتورهای مقیاس جدید
    /// </summary>
    private static void UpdateCsvScaleFactors(ControlContext ctx, DriftState state, string csvFilePath, double scaleFactorX, double scaleFactorY, double lengthToM)
    {
        try
        {
            // A missing file throws here, while a header-only file returns below without rewriting
            // anything.
            if (!File.Exists(csvFilePath)) throw new Exception($"فایل CSV یافت نشد: {csvFilePath}");

            LoadCaseNames lc = state.Settings.LoadCases;
            string[] lines = File.ReadAllLines(csvFilePath);
            if (lines.Length < 2) return;

            // ستون‌ها را به نام پیدا می‌کنیم
            var header = SeismicScaling.Split(lines[0]);
            int nameIdx = SeismicScaling.Idx(header, "Name");
            int sfIdx = SeismicScaling.Idx(header, "Trans Accel SF");
            int noteIdx = SeismicScaling.Idx(header, "Notes");
            // Notes is optional; when it is missing the factors are still scaled, just not
            // annotated.
            if (nameIdx < 0 || sfIdx < 0) throw new Exception("ستونِ Name یا Trans Accel SF در جدولِ طیف نیست");

            // سطرهای بدون نام ادامهٔ حالت بارِ سطر قبلی‌اند
            var rows = lines.Skip(1).Select(SeismicScaling.Split).ToList();
            // tlAt collects each case's scaled values for the Notes text. lastLine keeps the
            // case's last named row, holding the same list objects as rows, so edits made through
            // it reach the written output.
            var tlAt = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);
            var lastLine = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Rows that come before the first named row have no case and are left unchanged.
            string cur = null;
            foreach (var c in rows)
            {
                while (c.Count < header.Count) c.Add("");
                // Continuation rows keep the current case name, so every point of a spectrum
                // function is scaled, not only its first row.
                if (c[nameIdx].Trim().Length > 0) { cur = c[nameIdx].Trim(); lastLine[cur] = c; }
                if (cur == null) continue;
                // Only the two spectral drift cases get a factor; other cases get 0 and are copied
                // unchanged. Example: SF 9.81 with factor 1.2 becomes 11.772. The factor
                // multiplies the current SF, matching the shear ratio that was measured with this
                // SF already applied.
                double sf = Same(cur, lc.SpxDriftName) ? scaleFactorX : Same(cur, lc.SpyDriftName) ? scaleFactorY : 0;
                if (sf <= 0) continue;
                // Non-numeric SF cells are left as they are and do not go into the Notes values.
                if (!double.TryParse(c[sfIdx].Trim(), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                    continue;
                double scaled = v * sf;
                // The "R" format writes a value that parses back to the same double.
                c[sfIdx] = scaled.ToString("R", CultureInfo.InvariantCulture);
                List<double> l;
                if (!tlAt.TryGetValue(cur, out l)) tlAt[cur] = l = new List<double>();
                l.Add(scaled);
            }
            // فاکتورهای جدید در ستون Notes سطرِ هر حالت بار ثبت می‌شوند
            if (noteIdx >= 0)
                foreach (var kv in tlAt)
                    lastLine[kv.Key][noteIdx] = SeismicScaling.WithLast(lastLine[kv.Key][noteIdx], kv.Value, lengthToM);

            // Overwrites the same CSV. Every field goes through SeismicScaling.Q before the file
            // is imported back into ETABS.
            File.WriteAllLines(csvFilePath, new[] { string.Join(",", header.Select(SeismicScaling.Q)) }
                .Concat(rows.Select(x => string.Join(",", x.Select(SeismicScaling.Q)))));
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در به‌روزرسانی فایل CSV: " + ex.Message);
            throw;
        }
    }
}
