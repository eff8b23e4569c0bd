/*
 * Runs the ETABS analysis and then checks story drifts against the X and Y limits. The
 * torsional-irregularity result already stored in the shared DriftState picks the regular or
 * irregular path. Both paths export the story-drift table to their own CSV, match rows to the X or
 * Y drift load case, and log how many rows exceed the limit. Run then exports the drift table once
 * more and builds, saves and returns the static drift report. The analysis has to run first,
 * because every table export reads its results.
 */
using System;
using System.Globalization;

using Etabs.Sdk;
using ETABSv1;

namespace StructureDesigner
{
    /// <summary>
    /// تحلیل استاتیکی و محاسبه جابه‌جایی طبقات
    /// </summary>
    public static class StaticDriftAnalysis
    {
        /// <summary>
        /// A non-zero analysis return code is the only failure thrown from here; export and check
        /// failures inside the two paths are logged and do not stop the report.
        /// </summary>
        public static DriftReport Run(ControlContext ctx, cSapModel sap, DriftState state, int floorCount, string ignoreStory)
        {
            // تحلیل سازه با بار زلزله استاتیکی
            int ret = sap.Analyze.RunAnalysis();
            // The counter goes up before the return code is checked, so failed analyses are
            // counted too.
            DriftCounter.Analyses++;

            if (ret != 0)
            {
                throw new Exception("خطا در اجرای تحلیل، کد خطا: " + ret);
            }

            // نامنظمیِ پیچشی از نتیجهٔ سنجشِ PlanIrregularity خوانده می‌شود.
            var planIrr = state.PlanIrregularity;
            // Counts as regular when no irregularity result exists, when it was never read, or
            // when its level is None, so a structure that was never measured takes the regular
            // path.
            bool regular = planIrr == null || !planIrr.Read
                                           || planIrr.Level == TorsionLevel.None;
            // Both paths get 1.0, so CheckDrift's floor of 1 leaves drifts unscaled on any call
            // from Run.
            double scaleFactor = 1.0;

            ctx.Log(
                "نامنظمیِ پیچشی (همان داوریِ PlanIrregularity): " +
                (planIrr == null || !planIrr.Read
                     ? "سنجیده نشد"
                     : "TIR = " + planIrr.MaxTIR.ToString("0.000",
                           CultureInfo.InvariantCulture) +
                       " ← " + planIrr.LevelText));

            if (regular)
            {
                RegularStructure(ctx, sap, state, floorCount, scaleFactor);
            }
            else
            {
                IrregularStructure(ctx, sap, state, floorCount, scaleFactor);
            }
            // Separate from the per-path CSVs; this export is the one passed to BuildReport and
            // Save as the static report.
            string driftPath = state.FilePath("StoryDrifts_Static.csv");
            StoryDrifts.Export(ctx, sap, driftPath);
            var report = StoryDrifts.BuildReport(ctx, state,
                driftPath, floorCount, "استاتیکی", false);
            StoryDrifts.Save(ctx, state, report, "استاتیکی");
            return report;
        }

        private static void RegularStructure(ControlContext ctx, cSapModel sap,
                                DriftState state, int floorCount, double scaleFactor)
        {
            // خروجیِ جابه‌جاییِ مرکزِ جرمِ دیافراگم‌ها
            try
            {
                // Writes the diaphragm centre-of-mass displacement table to a CSV next to the
                // other state files.
                cDatabaseTables db = sap.DatabaseTables;
                string resultsFilePath =
                    state.FilePath("DiaphragmDisplacements.csv");
                string[] fieldsKeysIncluded = new string[0];
                int numberRecords = 0;
                int tableExportResult =
                    db.GetTableForDisplayCSVFile(
                        "Diaphragm Center Of Mass Displacements",
                        ref fieldsKeysIncluded, "", ref numberRecords,
                        resultsFilePath, ",");

                // A non-zero export code is thrown only to reach the catch below, which logs it;
                // the drift check after it still runs.
                if (tableExportResult != 0)
                {
                    throw new Exception(
                        "خطا در دریافت جدول Diaphragm Center Of Mass Displacements" +
                        "، کد خطا: " + tableExportResult);
                }
            }
            catch (Exception ex)
            {
                ctx.Log("خطا در تحلیل سازه منظم: " + ex.Message);
            }

            CheckDrift(ctx, sap, state, "StoryDrifts_Regular.csv", scaleFactor,
                       true);
        }

        /// <summary>
        /// کنترلِ دریفتِ سازهٔ نامنظم با فایلِ جداگانه.
        /// </summary>
        private static void IrregularStructure(ControlContext ctx, cSapModel sap,
                                DriftState state, int floorCount, double scaleFactor)
        {
            CheckDrift(ctx, sap, state, "StoryDrifts_Irregular.csv", scaleFactor,
                       false);
        }

        /// <summary>
        /// The amplification multiplies each drift before the limit test and is floored at 1, so
        /// values of 1 or below leave drifts unchanged.
        /// </summary>
        private static void CheckDrift(ControlContext ctx, cSapModel sap,
                                DriftState state, string fileName,
                                double amplification, bool regular)
        {
            string kind = regular ? "منظم" : "نامنظم";

            try
            {
                string driftCsv = state.FilePath(fileName);
                StoryDrifts.Export(ctx, sap, driftCsv);
                // The export can finish without writing a file, so the file is checked before it
                // is read.
                if (!System.IO.File.Exists(driftCsv))
                {
                    ctx.Log("⚠ جدول دریفت گرفته نشد — کنترلِ سازهٔ " + kind +
                            " انجام نشد.");
                    return;
                }

                double amp = amplification > 1.0 ? amplification : 1.0;
                if (amp > 1.0)
                {
                    ctx.Log("ضریب نامنظمی روی دریفت اعمال شد: " + amp.ToString("0.###"));
                }

                DriftLimit limitX = DriftLimit.ForX(state.Settings);
                DriftLimit limitY = DriftLimit.ForY(state.Settings);
                LoadCaseNames cases = state.Settings.LoadCases;

                string[] lines = System.IO.File.ReadAllLines(driftCsv);
                // A file holding only a header, or nothing, returns without logging anything.
                if (lines.Length < 2) return;

                string[] header = lines[0].Split(',');
                int lcIndex = -1, driftIndex = -1, storyIndex = -1, dirIndex = -1;
                for (int i = 0; i < header.Length; i++)
                {
                    // Headers are trimmed and upper-cased. The load-case column matches "LOADCASE"
                    // or "LOAD CASE" anywhere, or "OUTPUT CASE" exactly; if several columns match,
                    // the last one wins.
                    string h = header[i].Trim().ToUpperInvariant();
                    if (h.Contains("LOADCASE") || h.Contains("LOAD CASE") || h == "OUTPUT CASE") lcIndex = i;
                    if (h == "DRIFT") driftIndex = i;
                    if (h == "STORY") storyIndex = i;
                    if (h == "DIRECTION") dirIndex = i;
                }

                // Story and direction columns are optional filters, but a row cannot be checked
                // without a load case and a drift.
                if (lcIndex < 0 || driftIndex < 0)
                {
                    ctx.Log("⚠ ستون\u200Cهای لازم در جدول دریفت نبودند — کنترلِ سازهٔ " + kind +
                            " انجام نشد.");
                    return;
                }

                int checkedRows = 0;
                int badRows = 0;
                for (int r = 1; r < lines.Length; r++)
                {
                    string[] cells = lines[r].Split(',');
                    if (cells.Length <= Math.Max(lcIndex, driftIndex)) continue;

                    string lc = cells[lcIndex].Trim();
                    // Only rows whose load case equals the configured X or Y drift case, ignoring
                    // case, are checked.
                    bool forX = lc.Equals(cases.ExDriftName, StringComparison.OrdinalIgnoreCase);
                    bool forY = lc.Equals(cases.EyDriftName, StringComparison.OrdinalIgnoreCase);
                    if (!forX && !forY) continue;

                    // طبقه‌های کنارگذاشته‌شده کنترل نمی‌شوند
                    if (storyIndex >= 0 && storyIndex < cells.Length &&
                        StoryDrifts.Skipped(state, cells[storyIndex].Trim()))
                        continue;

                    // The direction comes from the load-case name; if a direction column exists,
                    // rows that OwnDirection rejects for that direction are skipped.
                    string rowDir = StoryDrifts.DirectionOf(lc, state.Settings.LoadCases);
                    if (dirIndex >= 0 && dirIndex < cells.Length &&
                        !StoryDrifts.OwnDirection(cells[dirIndex], rowDir)) continue;

                    double drift;
                    // Drifts are parsed with the invariant culture; a cell that does not parse is
                    // skipped and not counted as checked.
                    if (!double.TryParse(cells[driftIndex].Trim(), NumberStyles.Any,
                                          CultureInfo.InvariantCulture, out drift)) continue;

                    checkedRows++;
                    // Only "Y" selects the Y limit; any other direction is tested against X.
                    DriftLimit limit = (rowDir == "Y") ? limitY : limitX;
                    if (limit.Exceeds(drift * amp)) badRows++;
                }

                // Zero checked rows is reported as not checked, never as passing.
                if (checkedRows == 0)
                {
                    ctx.Log("⚠⚠ هیچ ردیفِ دریفتی خوانده نشد — این «قبول» نیست، «بررسی\u200Cنشده» است.");
                    ctx.Log("   حالت\u200Cهای دریفتِ استاتیکی («" + cases.ExDriftName + "»، «" + cases.EyDriftName +
                            "») در نتیجهٔ تحلیل نبودند.");
                }
                else if (badRows == 0)
                {
                    ctx.Log("دریفت هر " + checkedRows + " ردیفِ سازهٔ " + kind + " در محدودهٔ مجاز است.");
                }
                else
                {
                    ctx.Log(badRows + " ردیف از " + checkedRows + " ردیفِ سازهٔ " + kind +
                            " خارج از محدودهٔ مجاز است و نیاز به اصلاح دارد.");
                }
            }
            catch (Exception ex)
            {
                // Any error is logged and not rethrown, so Run goes on to the final report.
                ctx.Log("خطا در بررسی دریفت سازه " + kind + ": " + ex.Message);
            }
        }

    }
}
