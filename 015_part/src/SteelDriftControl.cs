/*
 * Runs a drift, soft-story and irregularity check on a steel model open in ETABS and returns a
 * pass/fail result with values, tables and a report. Run reads its settings from the context,
 * derives the seismic design category and the allowable drift ratio per direction, and runs the
 * analysis if no results are loaded. It then reads story drifts through DriftAnalyzer. When
 * auto-upgrade is on, it loops: unlock, swap SteelCatalog sections in failing stories, reanalyse
 * and re-read drifts. The final rows, soft-story rows, torsional ratio and separation joint feed
 * the verdict, a UTF-8 text report and the structured report. The row classes below carry data
 * between these steps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// کنترل دریفت، طبقه نرم و نامنظمی‌های سازه فولادی — استاندارد ۲۸۰۰ ایران.
/// در صورت فعال بودن ارتقای خودکار، مقاطع فولادی طبقات مردود به‌صورت تکراری ارتقا یافته و تحلیل مجدد اجرا می‌شود.
/// </summary>
public class SteelDriftControl : IControl
{
    public ControlResult Run(ControlContext ctx)
    {
        int edition = ctx.Code2800Edition;

        // Only the static label, after trimming and ignoring case, selects static analysis; blank
        // or any other text means dynamic.
        bool isDynamic = !string.Equals(
            ctx.GetText("AnalysisType", "دینامیکی").Trim(),
            "استاتیکی",
            StringComparison.OrdinalIgnoreCase);

        string baseStory = ctx.GetText("BaseStoryName", "Story1");
        string ignoreStory = ctx.GetText("IgnoreStory", "Pen");
        bool checkSoftStory = ctx.GetBool("EnableSoftStory", true);
        bool softStoryOnly = ctx.GetBool("SoftStoryOnly", false);

        // Soft-story-only mode always turns auto-upgrade off, whatever the AutoUpgrade setting
        // says.
        bool autoUpgrade = !softStoryOnly && ctx.GetBool("AutoUpgrade", false);
        // Rounded to an integer and clamped to at least one pass. For example, 0.4 rounds to 0 and
        // becomes 1, and 2.5 rounds to 2 by the default midpoint-to-even rounding.
        int maxIters = Math.Max(1, (int)Math.Round(ctx.GetNumber("MaxUpgradeIterations", 5)));
        bool upBraces = ctx.GetBool("UpgradeBraces", true);
        bool upBeams = ctx.GetBool("UpgradeBeams", true);
        bool upColumns = ctx.GetBool("UpgradeColumns", true);
        bool allowNew = ctx.GetBool("AllowNewSections", true);

        int importanceGroup = Standard2800Steel.ParseImportanceGroup(ctx.GetText("ImportanceGroup",
            "گروه ۳"), out double importanceValue);
        double ss = ctx.GetNumber("Ss", 1.0);
        double s1 = ctx.GetNumber("S1", 0.4);
        int siteClass = Standard2800Steel.ParseSiteClass(ctx.GetText("SiteClass", "III"));

        var sysX = Standard2800Steel.ResolveSystem(ctx.GetText("LateralSystemX", "قاب خمشی فولادی ویژه"), edition);
        var sysY = Standard2800Steel.ResolveSystem(ctx.GetText("LateralSystemY", "قاب خمشی فولادی ویژه"), edition);

        double rho = ctx.GetNumber("Rho", 1.0);
        // A per-direction redundancy input takes precedence; otherwise the stored setting is used,
        // falling back to the shared Rho.
        double rhoX = ctx.HasInput("RhoX") ? ctx.InputNumber("RhoX", rho) : ctx.GetNumber("RhoX", rho);
        double rhoY = ctx.HasInput("RhoY") ? ctx.InputNumber("RhoY", rho) : ctx.GetNumber("RhoY", rho);
        // A non-positive factor is replaced by the shared Rho, but never below 1. For example, rho
        // 1.2 gives 1.2, while rho 0.8 gives 1.0.
        if (rhoX <= 0) rhoX = Math.Max(1.0, rho);
        if (rhoY <= 0) rhoY = Math.Max(1.0, rho);

        int analysesRun = 0;
        int upgradedCount = 0;
        var upgradeLog = new List<string>();

        try
        {
            cSapModel sapModel = (cSapModel)ctx.Etabs.SapModel;
            ctx.Log($"📐 شروع کنترل دریفت سازه فولادی (۲۸۰۰ ویرایش {edition})");

            // Site class 6 is rejected before any model access except under edition 4, where the
            // SDC step below is skipped entirely.
            if (edition != 4 && siteClass == 6)
            {
                return new ControlResult
                {
                    Passed = false,
                    Summary = "زمین نوع VI طیف طرح استاندارد ندارد و نیازمند مطالعه ویژه ساختگاه است (بند ۲-۸)."
                };
            }

            double sds = 0, sd1 = 0;
            // Under edition 4, ComputeSdc is never called, so sds and sd1 stay 0 and sdc is only a
            // fixed label.
            string sdc = edition == 4
                ? "ویرایش ۴"
                : Standard2800Steel.ComputeSdc(importanceGroup, importanceValue, ss, s1, siteClass, out sds, out sd1);

            var stories = DriftAnalyzer.GetStories(sapModel, baseStory, ignoreStory);
            if (stories.Count == 0)
                return new ControlResult { Passed = false, Summary = "هیچ طبقه‌ای بالاتر از تراز پایه در مدل یافت نشد." };

            // The allowable ratio depends on the number of stories above the base, so both
            // directions use the same story list.
            double allowX = Standard2800Steel.AllowableDriftRatio(edition, stories.Count, importanceGroup, sysX, rhoX);
            double allowY = Standard2800Steel.AllowableDriftRatio(edition, stories.Count, importanceGroup, sysY, rhoY);
            // The summed story heights are used only for the separation joint width below.
            double totalHeight = stories.Sum(s => s.HeightMm);
            ctx.Log(string.Format(CultureInfo.InvariantCulture,
                "📊 طبقات: {0} | SDC: {1} | Cd(X/Y)={2:F1}/{3:F1} | Ie={4:F1} | حد مجاز X={5:F4}، Y={6:F4}",
                stories.Count, sdc, sysX.Cd, sysY.Cd, importanceValue, allowX, allowY));

            // Seismic cases are detected before any analysis and reused unchanged for every later
            // drift, TIR and soft-story read.
            var cases = DriftAnalyzer.DetectSeismicCases(sapModel);
            // A locked model is taken to already hold results, so they are reused. AnalysesRun
            // counts only the runs started here.
            if (!sapModel.GetModelIsLocked())
            {
                ctx.Log("▶ اجرای تحلیل اولیه مدل...");
                sapModel.Analyze.RunAnalysis();
                analysesRun++;
            }

            // Output case selection is repeated after every analysis run so that results are read
            // for all cases.
            DriftAnalyzer.SelectAllCasesForOutput(sapModel);
            double C0;
            // C0 is overwritten on each re-evaluation; the value from the last evaluation sizes
            // the separation joint.
            var rows = DriftAnalyzer.EvaluateDrifts(ctx, stories, cases, isDynamic, sysX.Cd, sysY.Cd, importanceValue,
                edition, allowX, allowY, out C0);

            // حلقه ارتقای تکراری مقطع فولادی تا رفع دریفت
            if (autoUpgrade && rows.Any(d => !d.Passed))
            {
                string catalogFrom;
                // The catalog is loaded once. Its source, catalogFrom, is passed to EnsureSection
                // whenever a new section must be brought into the model.
                var catalog = SteelCatalog.LoadCatalog(sapModel, out catalogFrom);

                for (int it = 1; it <= maxIters; it++)
                {
                    // Failures are recomputed from the latest rows, so a story that now passes
                    // drops out of this pass.
                    var failing = rows.Where(d => !d.Passed).ToList();
                    if (failing.Count == 0) break;
                    // Story names are matched case-insensitively in all three sets.
                    var failX = new HashSet<string>(failing.Where(f => f.Direction == "X").Select(f => f.Story), StringComparer.OrdinalIgnoreCase);
                    var failY = new HashSet<string>(failing.Where(f => f.Direction == "Y").Select(f => f.Story), StringComparer.OrdinalIgnoreCase);
                    var failStories = new HashSet<string>(failing.Select(f => f.Story), StringComparer.OrdinalIgnoreCase);

                    ctx.Log($"🔄 تکرار ارتقای {it}/{maxIters}: {failing.Count} طبقه/امتداد مردود — ارتقای مقاطع فولادی...");

                    sapModel.SetModelIsLocked(false);
                    // Members are reread on every pass, so each starts from the sections assigned
                    // in the previous pass.
                    var members = SteelCatalog.ReadSteelFrames(sapModel, catalog);
                    int changedThisPass = 0;

                    foreach (var m in members.Values)
                    {
                        // Only members in a story with at least one failing row are considered.
                        if (!failStories.Contains(m.Story)) continue;
                        // مبنای سخت‌گیری: هر عضو با امتداد مردود هم‌راستا ارتقا می‌یابد
                        bool relevant = m.Role == SteelRole.Column ||
                                        (m.IsAlongX && failX.Count > 0) ||
                                        (!m.IsAlongX && failY.Count > 0);
                        if (!relevant) continue;
                        if (m.Role == SteelRole.Brace && !upBraces) continue;
                        if (m.Role == SteelRole.Beam && !upBeams) continue;
                        if (m.Role == SteelRole.Column && !upColumns) continue;
                        // Members whose current section is not in the catalog are left unchanged.
                        if (!catalog.TryGetValue(m.Section, out SteelSectionDef cur)) continue;

                        // A null result means the catalog offers no larger section for this role;
                        // the member keeps its section.
                        var next = SteelCatalog.PickNext(cur, m.Role, catalog, allowNew);
                        if (next == null) continue;
                        if (!SteelCatalog.EnsureSection(sapModel, next, catalogFrom, allowNew)) continue;

                        // ETABS API calls return 0 on success. The log, the tracked section and
                        // both counters change only then, so a rejected assignment is retried on
                        // the next pass.
                        if (sapModel.FrameObj.SetSection(m.UniqueName, next.Name, eItemType.Objects) == 0)
                        {
                            upgradeLog.Add($"دور {it} | {m.Label} ({m.Story} - {m.Role}): {m.Section} ← {next.Name}");
                            m.Section = next.Name;
                            changedThisPass++;
                            upgradedCount++;
                        }
                    }

                    // Cascading runs only when columns may be upgraded and this pass changed
                    // something. Its count raises the total but not changedThisPass, so it cannot
                    // keep the loop going by itself.
                    if (upColumns && changedThisPass > 0)
                    {
                        int extra = SteelCatalog.CascadeColumnsDown(sapModel, members, catalog, catalogFrom, allowNew);
                        if (extra > 0)
                        {
                            upgradedCount += extra;
                            ctx.Log("   ⬇ سلسله‌مراتب ستون‌ها تا پایه اعمال شد (" + extra + " ستون).");
                        }
                    }

                    // When nothing changed, the loop stops and the rows from the previous analysis
                    // remain the final result; the unlock discarded its results, so it is rerun.
                    if (changedThisPass == 0)
                    {
                        ctx.Log("⚠ مقطع بزرگ‌تری برای ارتقا یافت نشد — پایان حلقه ارتقا.");
                        sapModel.Analyze.RunAnalysis();
                        analysesRun++;
                        DriftAnalyzer.SelectAllCasesForOutput(sapModel);
                        break;
                    }

                    ctx.Log("   ✅ " + changedThisPass + " عضو ارتقا یافت؛ اجرای تحلیل مجدد...");
                    // Rerunning and re-evaluating after each successful pass means that, when
                    // maxIters is exhausted, the rows reflect the last upgrade.
                    sapModel.Analyze.RunAnalysis();
                    analysesRun++;
                    DriftAnalyzer.SelectAllCasesForOutput(sapModel);
                    rows = DriftAnalyzer.EvaluateDrifts(ctx, stories, cases, isDynamic, sysX.Cd, sysY.Cd, importanceValue,
                        edition, allowX, allowY, out C0);
                }

                // The upgraded model is saved under a separate file in the output folder, and only
                // if at least one member changed.
                if (upgradedCount > 0)
                {
                    string editFile = Path.Combine(ctx.OutputFolder, "Model_SteelDrift.EDB");
                    sapModel.File.Save(editFile);
                    ctx.Log("💾 مدل ارتقایافته ذخیره شد: " + editFile);
                }
            }

            // The torsional ratio is read only after every analysis is finished, so it reflects
            // the final sections.
            double maxTir = DriftAnalyzer.ReadMaxTir(ctx, cases);
            // The larger Cd of the two directions governs the single joint width.
            double jointMin = Standard2800Steel.SeparationJointMm(C0, Math.Max(sysX.Cd, sysY.Cd), importanceValue, totalHeight, edition);

            // Soft-story rows are computed if either flag is set. In soft-story-only mode this
            // happens even when EnableSoftStory is false.
            var soft = (checkSoftStory || softStoryOnly)
                ? DriftAnalyzer.EvaluateSoftStory(ctx, stories, rows, cases)
                : new List<SoftStoryRow>();

            // No drift rows at all counts as a drift failure, not a pass.
            bool driftPassed = rows.Count > 0 && rows.All(d => d.Passed);
            bool anySoft = soft.Any(s => s.IsSoft);
            // In normal mode, both conditions must hold: every drift row passes, and either the
            // soft-story check is off or no story is soft.
            bool overallPassed = softStoryOnly
                ? anySoft == false          // فقط نتیجه کنترل طبقه نرم مبنای قضاوت است
                : (driftPassed && (!checkSoftStory || !anySoft));

            // The largest inelastic drift per direction comes from any story and load case, and is
            // 0 when that direction has no rows.
            double maxRatioX = rows.Where(d => d.Direction == "X").Select(d => d.InelasticDrift).DefaultIfEmpty(0).Max();
            double maxRatioY = rows.Where(d => d.Direction == "Y").Select(d => d.InelasticDrift).DefaultIfEmpty(0).Max();

            string summary = softStoryOnly
                ? (anySoft == false
                    ? "کنترل طبقه نرم سازه فولادی قبول شد (طبقه نرم مشاهده نشد)."
                    : "نامنظمی طبقه نرم در سازه فولادی مشاهده شد.")
                : string.Format(CultureInfo.InvariantCulture,
                    "دریفت فولادی {0} — بیشینه X={1:F4} (مجاز {2:F4})، Y={3:F4} (مجاز {4:F4}) | درز انقطاع: {5:F0} mm | ارتقا: {6} عضو",
                    overallPassed ? "قبول" : "مردود", maxRatioX, allowX, maxRatioY, allowY, jointMin, upgradedCount);

            // These Values keys and types are the result's machine-readable output, alongside the
            // tables and report.
            var ret = new ControlResult { Passed = overallPassed, Summary = summary };
            ret.Values["AnalysesRun"] = analysesRun;
            ret.Values["MaxDriftRatioX"] = maxRatioX;
            ret.Values["MaxDriftRatioY"] = maxRatioY;
            ret.Values["AllowableDriftX"] = allowX;
            ret.Values["AllowableDriftY"] = allowY;
            ret.Values["MaxTIR"] = maxTir;
            ret.Values["HasSoftStory"] = anySoft;
            ret.Values["SeparationJointMm"] = jointMin;
            ret.Values["UpgradedMembers"] = upgradedCount;
            ret.Values["SDC"] = sdc;

            var table = new ResultTable { Title = "نتایج کنترل دریفت طبقات (سازه فولادی)" };
            table.Columns.AddRange(new[] { "طبقه", "امتداد", "حالت بار", "دریفت ارتجاعی", "دریفت غیرارتجاعی ΔM/h", "حد مجاز", "نسبت D/C", "وضعیت" });
            // Each drift row, one per story, direction and load case, becomes one table row with
            // fixed invariant-culture formatting.
            foreach (var d in rows)
                table.Rows.Add(new List<string>
                {
                    d.Story, d.Direction, d.LoadCase,
                    d.ElasticDrift.ToString("F5", CultureInfo.InvariantCulture),
                    d.InelasticDrift.ToString("F5", CultureInfo.InvariantCulture),
                    d.AllowableDrift.ToString("F5", CultureInfo.InvariantCulture),
                    d.Ratio.ToString("F2", CultureInfo.InvariantCulture),
                    d.Passed ? "قبول" : "مردود"
                });
            ret.Tables.Add(table);

            // The soft-story table is added only when rows exist, which makes it the second table
            // at index 1.
            if (soft.Count > 0)
            {
                var tSoft = new ResultTable { Title = "کنترل طبقه نرم (بند ۳-۳-۲)" };
                tSoft.Columns.AddRange(new[] { "طبقه", "امتداد", "برش (kN)", "تغییرمکان (mm)", "سختی (kN/mm)", "نسبت به طبقه بالا", "نسبت به میانگین ۳ طبقه", "وضعیت" });
                foreach (var s in soft)
                    tSoft.Rows.Add(new List<string>
                    {
                        s.Story, s.Direction,
                        s.ShearKN.ToString("F1", CultureInfo.InvariantCulture),
                        s.DeltaMm.ToString("F2", CultureInfo.InvariantCulture),
                        s.StiffnessKNPerMm.ToString("F1", CultureInfo.InvariantCulture),
                        s.RatioToAbove.ToString("F2", CultureInfo.InvariantCulture),
                        s.RatioToAvg3.ToString("F2", CultureInfo.InvariantCulture),
                        s.Status
                    });
                ret.Tables.Add(tSoft);
            }

            var sb = new StringBuilder();
            sb.AppendLine("=== گزارش کنترل دریفت سازه فولادی ===");
            sb.AppendLine(summary);
            sb.AppendLine("SDC: " + sdc + " | بیشینه TIR: " + maxTir.ToString("F3", CultureInfo.InvariantCulture));
            if (upgradeLog.Count > 0)
            {
                sb.AppendLine("\n--- تغییرات مقاطع فولادی ---");
                foreach (string line in upgradeLog) sb.AppendLine(line);
            }
            // The text report overwrites any previous file of the same name in the output folder.
            File.WriteAllText(Path.Combine(ctx.OutputFolder, "SteelDrift_Report.txt"), sb.ToString(), Encoding.UTF8);

            // TIR bands are 1.2 and below for a pass, up to 1.4 for a warning, and fail above
            // that; e.g., 1.3 shows a warning. The drift indicators compare the maxima directly,
            // without the row tolerance.
            var report = ret.BeginReport()
                .SetSubtitle($"کنترل دریفت، طبقه نرم و درز انقطاع سازه فولادی — ۲۸۰۰ ویرایش {edition}")
                .SetHeadline(summary, overallPassed ? "pass" : "fail")
                .Indicator("گروه طراحی لرزه‌ای (SDC)", sdc)
                .Indicator("بیشینه دریفت X", maxRatioX.ToString("F4", CultureInfo.InvariantCulture) + " / " + allowX.ToString("F4", CultureInfo.InvariantCulture),
                    maxRatioX <= allowX ? "pass" : "fail")
                .Indicator("بیشینه دریفت Y", maxRatioY.ToString("F4", CultureInfo.InvariantCulture) + " / " + allowY.ToString("F4", CultureInfo.InvariantCulture),
                    maxRatioY <= allowY ? "pass" : "fail")
                .Indicator("درز انقطاع (بند ۳-۱۲-۷)", jointMin.ToString("F0", CultureInfo.InvariantCulture) + " mm")
                .Indicator("نامنظمی پیچشی (TIR)", maxTir.ToString("F2", CultureInfo.InvariantCulture),
                    maxTir <= 1.2 ? "pass" : (maxTir <= 1.4 ? "warning" : "fail"))
                .Indicator("اعضای ارتقایافته", upgradedCount.ToString());
            report.Section("جدول دریفت طبقات", 1).Table(table);
            if (soft.Count > 0)
                report.Section("کنترل طبقه نرم", 1).Table(ret.Tables[1]);

            return ret;
        }
        catch (Exception ex)
        {
            // Any exception, including from ETABS calls or file writes, becomes a failed result
            // with the message. A model left unlocked or partly upgraded is not restored.
            ctx.Log("❌ خطا در کنترل دریفت فولادی: " + ex.Message);
            return new ControlResult { Passed = false, Summary = "خطا در کنترل دریفت فولادی: " + ex.Message };
        }
    }
}

/// <summary>
/// Describes one story above the base level, with elevation and height in millimetres. Heights are
/// summed for the total building height.
/// </summary>
public class StoryInfo
{
    public string Name { get; set; }
    public double ElevationMm { get; set; }
    public double HeightMm { get; set; }
}

/// <summary>
/// Holds one drift result for a story, direction and load case; the pass state and demand ratio are
/// derived from the two drift values.
/// </summary>
public class StoryDriftRow
{
    public string Story { get; set; }
    public string Direction { get; set; }
    public string LoadCase { get; set; }
    public double ElasticDrift { get; set; }
    public double InelasticDrift { get; set; }
    public double AllowableDrift { get; set; }
    /// <summary>
    /// Gives 0 instead of dividing when no positive limit is set. For example, 0.015 over 0.02
    /// gives 0.75.
    /// </summary>
    public double Ratio => AllowableDrift > 0 ? InelasticDrift / AllowableDrift : 0;
    /// <summary>
    /// A tolerance of 1e-6 absorbs rounding. For example, 0.020001 against 0.02 still passes.
    /// </summary>
    public bool Passed => InelasticDrift <= AllowableDrift + 1e-6;
}

/// <summary>
/// Holds one soft-story check for a story and direction: shear, displacement, stiffness and the two
/// stiffness ratios.
/// </summary>
public class SoftStoryRow
{
    public string Story { get; set; }
    public string Direction { get; set; }
    public double ShearKN { get; set; }
    public double DeltaMm { get; set; }
    public double StiffnessKNPerMm { get; set; }
    public double RatioToAbove { get; set; }
    public double RatioToAvg3 { get; set; }
    public string Status { get; set; }
    /// <summary>
    /// Any status other than the normal label, including null or empty, counts as soft.
    /// </summary>
    public bool IsSoft => Status != "عادی";
}

/// <summary>
/// Groups load case names into static and dynamic cases for each direction. Each list starts empty,
/// never null.
/// </summary>
public class SeismicCaseSet
{
    public List<string> StaticX = new List<string>();
    public List<string> StaticY = new List<string>();
    public List<string> DynamicX = new List<string>();
    public List<string> DynamicY = new List<string>();
}
