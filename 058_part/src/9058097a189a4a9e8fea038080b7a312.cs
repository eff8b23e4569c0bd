/*
 * Runs a serviceability check on the ETABS model's steel beams: deflection under dead and live
 * load, an estimated floor natural frequency and an estimated peak walking acceleration. Run reads
 * its settings, loads the section catalog and steel beams, picks the linear static dead and live
 * cases, and analyses the model unless it is locked. It then passes everything to
 * DeflectionEngine.EvaluateAll, which gets each beam's deflection by double-integrating M/EI from
 * the analysis moments. If auto-upgrade is on, failing beams are moved to deeper catalog sections
 * and the model is re-analysed and re-evaluated. The final results become a summary, numeric
 * values, a table, a text file and a report.
 */
using ETABSv1;
using Etabs.Sdk;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// کنترل خیز و ارتعاش تیرهای فولادی طبق مبحث ۱۰ مقررات ملی ساختمان (بند ۱۰-۲-۱۰):
/// خیز ناشی از بار زنده ≤ L/360 و خیز کل ناشی از بار زنده و مرده ≤ L/240.
/// در صورت تخطی و فعال بودن ارتقای خودکار، تیر به مقطع عمیق‌تر ارتقا می‌یابد و تحلیل تکرار می‌شود.
/// </summary>
public class SteelDeflectionControl : IControl
{
    public ControlResult Run(ControlContext ctx)
    {
        // A setting of zero or less falls back to the default. This also keeps the later
        // L/denominator division meaningful.
        double liveDenom   = ctx.GetNumber("LiveDeflectionDenominator", 360);
        double totalDenom  = ctx.GetNumber("TotalDeflectionDenominator", 240);
        if (liveDenom <= 0) liveDenom = 360;
        if (totalDenom <= 0) totalDenom = 240;
        bool checkVib        = ctx.GetBool("CheckVibration", true);
        double minFreq       = ctx.GetNumber("MinVibrationFreqHz", 4);
        if (minFreq <= 0) minFreq = 4;
        bool checkPeakAccel  = ctx.GetBool("CheckPeakAcceleration", true);
        // The allowed acceleration ratio comes from matching the occupancy text. Text containing
        // "1.5" gives 0.015. Text containing "5.0" or the second phrase gives 0.05. Anything else,
        // including the default text, gives 0.005.
        string floorOccVib   = ctx.GetText("FloorOccupancyVib", "مسکونی / اداری (0.5% g)");
        double allowAccelRatio = 0.005;
        if (floorOccVib.Contains("1.5")) allowAccelRatio = 0.015;
        else if (floorOccVib.Contains("5.0") || floorOccVib.Contains("فضای باز")) allowAccelRatio = 0.05;
        double dampingBeta   = ctx.GetNumber("DampingRatioBeta", 0.03);
        // Damping outside the range (0.001, 0.25] is reset to 0.03.
        if (dampingBeta <= 0.001 || dampingBeta > 0.25) dampingBeta = 0.03;
        bool autoUpgrade     = ctx.GetBool("AutoUpgrade", false);
        // The iteration count is rounded and forced to at least 1. A setting of 0 or 2.4 gives 1
        // and 2 iterations.
        int maxIter          = Math.Max(1, (int)Math.Round(ctx.GetNumber("MaxIterations", 4)));
        bool allowNewSections = ctx.GetBool("AllowNewSections", true);

        int analyses = 0;
        int upgraded = 0;
        List<string> upgradeLog = new List<string>();

        try
        {
            cSapModel sap = (cSapModel)ctx.Etabs.SapModel;
            ctx.Log("↘ شروع کنترل خیز و ارتعاش تیرهای فولادی (مبحث ۱۰ بند ۱۰-۲-۱۰)");

            string catalogWarning;
            // The catalog is keyed by section name. The warning text it returns is passed to
            // EnsureSection later, when a deeper section has to be added.
            Dictionary<string, BeamSectionDef> catalog = BeamCatalog.Load(sap, out catalogWarning);
            List<SteelBeamInfo> beams = BeamCatalog.ReadSteelBeams(sap, catalog);
            // An empty model ends the control as failed without running any analysis.
            if (beams.Count == 0)
                return new ControlResult { Passed = false, Summary = "هیچ تیر فولادی در مدل شناسایی نشد." };

            List<string> deadCases, liveCases;
            DeflectionEngine.DetectGravityCases(sap, out deadCases, out liveCases);
            ctx.Log("📋 تیرهای فولادی: " + beams.Count + " | بارهای مرده: " + string.Join(", ", deadCases) + " | بارهای زنده: " + string.Join(", ", liveCases));

            // A locked model is taken as already analysed and its results are reused, so the
            // analysis counter stays at zero.
            if (!sap.GetModelIsLocked())
            {
                sap.Analyze.RunAnalysis();
                analyses++;
            }

            // EvaluateAll skips beams whose section is missing from the catalog or has I33 ≤ 0. As
            // a result, the results list can be shorter than the beams list.
            List<BeamServiceResult> results = DeflectionEngine.EvaluateAll(sap, beams, catalog, deadCases, liveCases, liveDenom, totalDenom, checkVib, minFreq, checkPeakAccel, dampingBeta, allowAccelRatio);

            // ----- حلقهٔ ارتقای مقطع -----
            if (autoUpgrade && results.Any(r => !r.Passed))
            {
                // Each pass upgrades every failing beam by at most one step. The loop stops early
                // when nothing fails or nothing can be upgraded.
                for (int iter = 1; iter <= maxIter; iter++)
                {
                    List<BeamServiceResult> bad = results.Where(r => !r.Passed).ToList();
                    if (bad.Count == 0) break;
                    ctx.Log("🔄 تکرار ارتقای " + iter + "/" + maxIter + ": " + bad.Count + " تیر مردود — ارتقا به مقطع عمیق‌تر...");
                    // Section assignment needs an unlocked model, and a completed analysis leaves
                    // the model locked.
                    sap.SetModelIsLocked(false);

                    int upgradedThisIter = 0;
                    // The map is rebuilt each pass. Its values are the same SteelBeamInfo objects
                    // held in beams, so a changed Section is seen by the next EvaluateAll.
                    Dictionary<string, SteelBeamInfo> byName = beams.ToDictionary(b => b.UniqueName, b => b, StringComparer.OrdinalIgnoreCase);
                    foreach (BeamServiceResult r in bad)
                    {
                        SteelBeamInfo info;
                        BeamSectionDef def;
                        // Any beam that cannot be matched, has no deeper section, or cannot have
                        // its section defined is skipped silently and stays failing.
                        if (!byName.TryGetValue(r.UniqueName, out info)) continue;
                        if (!catalog.TryGetValue(info.Section, out def)) continue;
                        BeamSectionDef deeper = BeamCatalog.PickDeeper(def, catalog, allowNewSections);
                        if (deeper == null) continue;
                        if (!BeamCatalog.EnsureSection(sap, deeper, catalogWarning, allowNewSections)) continue;
                        // A return code of 0 means the assignment succeeded. Only then is the
                        // change logged and counted.
                        if (sap.FrameObj.SetSection(info.UniqueName, deeper.Name, eItemType.Objects, 0, 0) == 0)
                        {
                            upgradeLog.Add(string.Format(CultureInfo.InvariantCulture,
                                "دور {0} | {1} ({2}): {3} ← {4} (ΔL={5:F1}mm، fn={6:F1}Hz، ap/g={7:F2}%)",
                                iter, info.Label, info.Story, info.Section, deeper.Name, r.DeltaLiveMm, r.FreqHz, r.PeakAccelPercent));
                            // Updating the in-memory section makes the re-evaluation use the new
                            // EI. Without this, the same old section would be checked again.
                            info.Section = deeper.Name;
                            upgradedThisIter++;
                            upgraded++;
                        }
                    }
                    // If a whole pass upgraded nothing, re-analysing would give identical results,
                    // so the loop ends.
                    if (upgradedThisIter == 0)
                    {
                        ctx.Log("⚠ مقطع عمیق‌تری در کاتالوگ یافت نشد — پایان ارتقا.");
                        break;
                    }
                    // The analysis and evaluation happen inside the loop, so the results always
                    // reflect the last successful set of upgrades.
                    sap.Analyze.RunAnalysis();
                    analyses++;
                    results = DeflectionEngine.EvaluateAll(sap, beams, catalog, deadCases, liveCases, liveDenom, totalDenom, checkVib, minFreq, checkPeakAccel, dampingBeta, allowAccelRatio);
                }
                // ذخیرهٔ مدل ارتقایافته
                if (upgraded > 0)
                {
                    // The upgraded model is saved under a new name in the output folder, and only
                    // when at least one beam changed.
                    string savePath = Path.Combine(ctx.OutputFolder, "Model_SteelDeflection.EDB");
                    sap.File.Save(savePath);
                    ctx.Log("💾 مدل ارتقایافته ذخیره شد: " + savePath);
                }
            }

            // ----- جداول و خلاصه -----
            int failedLive = results.Count(r => !r.LiveOk || !r.TotalOk);
            int failedVib  = results.Count(r => !r.VibrationOk);
            int failedAcc  = results.Count(r => !r.AccelOk);
            // With no results, both extremes are reported as 0. In that case the frequency
            // indicator below shows "fail" whenever minFreq is positive.
            double minFreqFound = results.Count > 0 ? results.Min(r => r.FreqHz) : 0;
            double maxAccelFound = results.Count > 0 ? results.Max(r => r.PeakAccelPercent) : 0;
            double allowPercent = allowAccelRatio * 100.0;
            // failedVib counts beams with VibrationOk false, which includes the acceleration
            // check. failedAcc is reported separately in Values.
            bool overall = (failedLive == 0 && failedVib == 0);
            string summary = string.Format(CultureInfo.InvariantCulture,
                "کنترل خیز و ارتعاش تیرهای فولادی {0} — {1} تیر کنترل شد | مردود خیز: {2} | مردود ارتعاش: {3} | کمترین fn={4:F1}Hz | بیشترین ap/g={5:F2}% (مجاز {6:F1}%) | ارتقا: {7}",
                overall ? "قبول" : "مردود", results.Count, failedLive, failedVib, minFreqFound, maxAccelFound, allowPercent, upgraded);

            ControlResult cr = new ControlResult { Passed = overall, Summary = summary };
            cr.Values["AnalysesRun"] = analyses;
            cr.Values["CheckedBeams"] = results.Count;
            cr.Values["FailedDeflectionBeams"] = failedLive;
            cr.Values["FailedVibrationBeams"] = failedVib;
            cr.Values["FailedPeakAccelBeams"] = failedAcc;
            cr.Values["UpgradedMembers"] = upgraded;
            cr.Values["MinFrequencyHz"] = minFreqFound;
            cr.Values["MaxPeakAccelPercent"] = maxAccelFound;
            cr.Values["AllowPeakAccelPercent"] = allowPercent;

            ResultTable table = new ResultTable { Title = "نتایج کنترل خیز و ارتعاش تیرهای فولادی (مبحث ۱۰ بند ۱۰-۲-۱۰ و AISC DG11)" };
            table.Columns.AddRange(new[] { "تیر", "طبقه", "مقطع", "دهانه (m)", "خیز زنده (mm)", "مجاز زنده (mm)", "خیز کل (mm)", "مجاز کل (mm)", "فرکانس fn (Hz)", "شتاب ap/g (%)", "مجاز a0/g (%)", "وضعیت" });
            // Passed false sorts before true, so failing beams come first. Within each group,
            // beams are ordered by their total-deflection ratio, highest first. Only the first 120
            // rows are listed.
            foreach (BeamServiceResult r in results.OrderBy(x => x.Passed).ThenByDescending(x => x.DeltaTotalMm / Math.Max(x.AllowTotalMm, 0.001)).Take(120))
            {
                table.Rows.Add(new List<string>
                {
                    r.Label, r.Story, r.Section,
                    (r.LengthMm / 1000.0).ToString("F2", CultureInfo.InvariantCulture),
                    r.DeltaLiveMm.ToString("F2", CultureInfo.InvariantCulture),
                    r.AllowLiveMm.ToString("F2", CultureInfo.InvariantCulture),
                    r.DeltaTotalMm.ToString("F2", CultureInfo.InvariantCulture),
                    r.AllowTotalMm.ToString("F2", CultureInfo.InvariantCulture),
                    r.FreqHz.ToString("F2", CultureInfo.InvariantCulture),
                    r.PeakAccelPercent.ToString("F2", CultureInfo.InvariantCulture),
                    r.AllowAccelPercent.ToString("F2", CultureInfo.InvariantCulture),
                    r.Passed ? "قبول" : "مردود"
                });
            }
            cr.Tables.Add(table);

            StringBuilder report = new StringBuilder();
            report.AppendLine("=== گزارش کنترل خیز و ارتعاش تیرهای فولادی ===");
            report.AppendLine(summary);
            if (upgradeLog.Count > 0)
            {
                report.AppendLine("\n--- تغییرات مقاطع تیرها ---");
                foreach (string line in upgradeLog) report.AppendLine(line);
            }
            // The text report is written even when no beams were upgraded. In that case it holds
            // just the title and the summary.
            File.WriteAllText(Path.Combine(ctx.OutputFolder, "SteelDeflection_Report.txt"), report.ToString(), Encoding.UTF8);

            cr.BeginReport()
              .SetSubtitle("کنترل خیز (L/360 و L/240)، فرکانس طبیعی و حداکثر شتاب ارتعاش کف (ap/g) — مبحث ۱۰ بند ۱۰-۲-۱۰ و AISC DG11")
              .SetHeadline(summary, overall ? "pass" : "fail")
              .Indicator("تیرهای کنترل‌شده", results.Count.ToString())
              .Indicator("تیرهای مردود خیز", failedLive.ToString(), failedLive == 0 ? "pass" : "fail")
              .Indicator("تیرهای مردود ارتعاش", failedVib.ToString(), failedVib == 0 ? "pass" : "fail")
              .Indicator("کمترین فرکانس طبیعی کف", minFreqFound.ToString("F2", CultureInfo.InvariantCulture) + " Hz", minFreqFound >= minFreq ? "pass" : "fail")
              .Indicator("بیشترین شتاب ارتعاش کف", maxAccelFound.ToString("F2", CultureInfo.InvariantCulture) + "% g", (!checkPeakAccel || maxAccelFound <= allowPercent) ? "pass" : "fail")
              .Indicator("تیرهای ارتقایافته", upgraded.ToString())
              .Section("جدول نتایج خیز و ارتعاش تیرهای فولادی", collapsed: true)
              .Table(table);
            return cr;
        }
        catch (Exception ex)
        {
            // Any exception turns the whole control into a failed result. Analyses, section
            // changes or saves done before the exception remain in the model.
            ctx.Log("❌ خطا در کنترل خیز تیرهای فولادی: " + ex.Message);
            return new ControlResult { Passed = false, Summary = "خطا در کنترل خیز تیرهای فولادی: " + ex.Message };
        }
    }
}

/// <summary>نتایج خدمت‌پذیری یک تیر فولادی</summary>
public class BeamServiceResult
{
    public string UniqueName { get; set; }
    public string Label { get; set; }
    public string Story { get; set; }
    public string Section { get; set; }
    public double LengthMm { get; set; }
    public double DeltaDeadMm { get; set; }   // حداکثر خیز بار مرده (mm)
    public double DeltaLiveMm { get; set; }   // حداکثر خیز بار زنده (mm)
    /// <summary>
    /// Total deflection is dead plus live. This is the value compared against the L/240 limit.
    /// </summary>
    public double DeltaTotalMm { get { return DeltaDeadMm + DeltaLiveMm; } }
    public double AllowLiveMm { get; set; }   // مجاز خیز زنده = L/360
    public double AllowTotalMm { get; set; }  // مجاز خیز کل = L/240
    public double FreqHz { get; set; }        // فرکانس طبیعی کف
    public double PanelWeightKn { get; set; } // وزن دال سهیم (kN)
    public double PeakAccelPercent { get; set; } // شتاب حداکثر ارتعاش (% g)
    public double AllowAccelPercent { get; set; }  // حد مجاز شتاب (% g)
    /// <summary>
    /// The 1e-4 mm tolerance stops a value exactly at the limit from failing because of rounding.
    /// </summary>
    public bool LiveOk { get { return DeltaLiveMm <= AllowLiveMm + 1e-4; } }
    public bool TotalOk { get { return DeltaTotalMm <= AllowTotalMm + 1e-4; } }
    public bool FreqOk { get; set; }          // fn ≥ حد مجاز
    public bool AccelOk { get; set; }         // ap/g ≤ حد مجاز
    public bool VibrationOk { get { return FreqOk && AccelOk; } }
    /// <summary>
    /// A beam passes only when both deflection limits hold and, if vibration checks are enabled,
    /// both frequency and acceleration hold.
    /// </summary>
    public bool Passed { get { return LiveOk && TotalOk && VibrationOk; } }
}

/// <summary>
/// موتور کنترل خیز و ارتعاش تیرهای فولادی.
/// خیز نسبی تیر از انتگرال‌گیری دوگانهٔ نمودار M/EI نسبت به خط واصل دو انتهای تیر
/// محاسبه می‌شود و با مجازهای مبحث ۱۰ مقایسه می‌گردد.
/// </summary>
public static class DeflectionEngine
{
    /// <summary>
    /// Sorts the model's linear static load cases into dead and live lists. It uses the type of the
    /// load pattern with the same name as the case, or else the case name. A case that matches both
    /// is treated as dead, and a case matching neither is ignored.
    /// </summary>
    public static void DetectGravityCases(cSapModel sap, out List<string> deadCases, out List<string> liveCases)
    {
        deadCases = new List<string>();
        liveCases = new List<string>();
        // Pattern types are looked up by case name later. This only helps when a case shares its
        // pattern's name. If the pattern list cannot be read, the map stays empty and only the
        // name rules apply.
        Dictionary<string, eLoadPatternType> patType = new Dictionary<string, eLoadPatternType>(StringComparer.OrdinalIgnoreCase);
        int n0 = 0;
        string[] pats = null;
        if (sap.LoadPatterns.GetNameList(ref n0, ref pats) == 0 && pats != null)
        {
            foreach (string p in pats)
            {
                eLoadPatternType t = eLoadPatternType.Other;
                if (sap.LoadPatterns.GetLoadType(p, ref t) == 0) patType[p] = t;
            }
        }
        int n = 0;
        string[] cases = null;
        // If the case list cannot be read, both lists stay empty and every beam is evaluated with
        // zero deflection.
        if (sap.LoadCases.GetNameList(ref n, ref cases) != 0 || cases == null) return;
        foreach (string c in cases)
        {
            eLoadCaseType ct = eLoadCaseType.LinearStatic;
            int subCount = 0, mod = 0, elastic = 0;
            eLoadPatternType basePat = eLoadPatternType.Other;
            // A failing call is ignored, and ct keeps its LinearStatic default. That case is then
            // still classified by its name.
            try { sap.LoadCases.GetTypeOAPI_1(c, ref ct, ref subCount, ref basePat, ref mod, ref elastic); }
            catch { }
            if (ct != eLoadCaseType.LinearStatic) continue; // فقط استاتیکی خطی
            string lu = c.Trim().ToUpperInvariant();
            eLoadPatternType pt;
            bool byPat = patType.TryGetValue(c, out pt);
            // Name tests use the trimmed upper-case name. For example, "SDL-Floor" and "Wall Load"
            // count as dead, and "LL" and "LROOF1" count as live.
            if ((byPat && (pt == eLoadPatternType.Dead || pt == eLoadPatternType.SuperDead))
                || lu.Contains("DEAD") || lu == "DL" || lu == "D" || lu.StartsWith("SDL")
                || lu.Contains("WALL") || lu.Contains("PARTITION"))
                deadCases.Add(c);
            else if ((byPat && (pt == eLoadPatternType.Live || pt == eLoadPatternType.ReduceLive))
                || lu.Contains("LIVE") || lu == "LL" || lu == "L" || lu.StartsWith("LROOF"))
                liveCases.Add(c);
        }
    }

    /// <summary>ارزیابی خیز، فرکانس طبیعی و شتاب ارتعاش کف برای همهٔ تیرها</summary>
    public static List<BeamServiceResult> EvaluateAll(
        cSapModel sap, List<SteelBeamInfo> beams, Dictionary<string, BeamSectionDef> catalog,
        List<string> deadCases, List<string> liveCases, double liveDenom, double totalDenom,
        bool checkVibration, double minFreqHz, bool checkPeakAccel = true, double dampingBeta = 0.03, double allowAccelRatio = 0.005)
    {
        sap.SetPresentUnits(eUnits.N_mm_C);
        List<BeamServiceResult> results = new List<BeamServiceResult>();
        // This repeats the damping and acceleration-limit guards, because callers may pass values
        // that Run has not filtered.
        double b = (dampingBeta > 0.001) ? dampingBeta : 0.03;
        double aMax = (allowAccelRatio > 0.0001) ? allowAccelRatio : 0.005;
        foreach (SteelBeamInfo bm in beams)
        {
            BeamSectionDef sec;
            if (!catalog.TryGetValue(bm.Section, out sec)) continue;
            if (sec.I33 <= 0) continue;
            double ei = sec.EMod * sec.I33; // N.mm2

            double defDead, momDead;
            // Each group gives a summed deflection in mm and a summed maximum moment in N·mm. The
            // moment sum feeds the floor-weight estimate below.
            SumDeflectionAndMomentForCases(sap, bm.UniqueName, deadCases, ei, out defDead, out momDead);
            double defLive, momLive;
            SumDeflectionAndMomentForCases(sap, bm.UniqueName, liveCases, ei, out defLive, out momLive);

            double totalDeltaDead = defDead;
            double totalDeltaLive = defLive;

            // ---------- محاسبات شتاب (دینامیکی) ----------
            double dTotal = totalDeltaDead + 0.25 * totalDeltaLive;
            // The frequency formula uses dead plus a quarter of live deflection, in mm. For
            // example, dead 10 mm and live 8 mm give 12 mm and fn = 18/√12 ≈ 5.20 Hz. A deflection
            // near zero gives 99 Hz, which passes any frequency limit.
            double fn = (dTotal > 1e-4) ? (18.0 / Math.Sqrt(dTotal)) : 99.0;

            double Lm = bm.LengthMm / 1000.0;
            // Tributary width uses the stored spacing when it is above 300 mm. Otherwise it is
            // 0.4·L clamped to 1.5–2.5 m. For example, L = 6000 mm gives 2.4 m, and L = 8000 mm
            // gives 3.2 m, capped to 2.5 m.
            double spacingM = (bm.SpacingMm > 300.0) ? (bm.SpacingMm / 1000.0) : Math.Min(Math.Max(bm.LengthMm * 0.4, 1500.0) / 1000.0, 2.5);
            double panelAreaM2 = Math.Max(spacingM * Lm, 1.0);

            // تخمین بار مؤثر واحد سطح دال بر اساس لنگر حداکثر بارهای ثقلی
            double pedestrianLoad = (momDead + 0.1 * momLive) / 1.0e6;
            // Leff is an area load in kN/m². It starts at 4.7 and is replaced only by a
            // back-calculated value that falls within 2–20.
            double Leff = 4.7;
            if (pedestrianLoad > 0.1 && Lm > 0.5 && spacingM > 0.3)
            {
                // Back-calculates the area load from M = wL²/8. For example, M = 90 kN·m, s = 2.4
                // m and L = 6 m give 8·90/(2.4·36) ≈ 8.33 kN/m².
                double calc = 8.0 * pedestrianLoad / (spacingM * Lm * Lm);
                if (calc >= 2.0 && calc <= 20.0) Leff = calc;
            }
            
            // The effective weight W is panel area times area load, in kN, with a minimum of 5 kN.
            // Continuing the example, 14.4 m² × 8.33 gives about 120 kN.
            double wtN = Math.Max(panelAreaM2 * Leff, 5.0);
            // The peak acceleration ratio is 0.29·e^(−0.35·fn)/(β·W), with 0.29 in kN to match W.
            // With fn = 5.2, β = 0.03 and W = 120, this gives 0.0470/3.6 ≈ 0.0131, or 1.31 % g.
            double ap = (0.29 * Math.Exp(-0.35 * fn)) / (b * wtN);

            // When vibration checking is off, both flags are forced true. Only deflection then
            // decides whether the beam passes.
            bool freqOk = (!checkVibration || fn >= minFreqHz - 1e-4);
            bool accelOk = (!checkVibration || !checkPeakAccel || ap <= aMax + 1e-6);

            results.Add(new BeamServiceResult
            {
                UniqueName = bm.UniqueName, Label = bm.Label, Story = bm.Story, Section = bm.Section,
                LengthMm = bm.LengthMm, DeltaDeadMm = totalDeltaDead, DeltaLiveMm = totalDeltaLive,
                AllowLiveMm = bm.LengthMm / Math.Max(liveDenom, 1),
                AllowTotalMm = bm.LengthMm / Math.Max(totalDenom, 1),
                FreqHz = fn, PanelWeightKn = wtN, PeakAccelPercent = ap * 100.0, AllowAccelPercent = aMax * 100.0,
                FreqOk = freqOk, AccelOk = accelOk
            });
        }
        return results;
    }

    /// <summary>
    /// مجموع خیز و لنگر حداکثر تیر در یک دسته از حالات بار.
    /// هر حالت بار به‌تنهایی انتخاب می‌شود و نتایج در پایان به‌صورت جمع‌بستهٔ
    /// خطی (برای هر حالت با علامت مثبت) گزارش می‌گردد.
    /// </summary>
    private static void SumDeflectionAndMomentForCases(cSapModel sap, string frameName, List<string> cases, double ei, out double totalDeflMm, out double totalMaxMomentNmm)
    {
        // Each case adds its own absolute peak relative deflection and its peak moment. Cases are
        // therefore combined by adding magnitudes, not by superposing signed diagrams.
        totalDeflMm = 0;
        totalMaxMomentNmm = 0;
        foreach (string lc in cases)
        {
            // Only one case is selected at a time, so FrameForce returns stations for that case
            // alone. This leaves the output selection changed after the call.
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
            sap.Results.Setup.SetCaseSelectedForOutput(lc, true);
            double d, m;
            ComputeRelativeDeflectionAndMoment(sap, frameName, ei, out d, out m);
            totalDeflMm += d;
            totalMaxMomentNmm += m;
        }
    }

    /// <summary>
    /// خیز نسبی تیر نسبت به خط واصل دو انتها و حداکثر لنگر خمشی.
    /// روش: انتگرال‌گیری دوگانهٔ عددی نمودار M/EI در طول ایستگاه‌های تیر.
    /// </summary>
    private static void ComputeRelativeDeflectionAndMoment(cSapModel sap, string frameName, double ei, out double maxDefl, out double maxMomentNmm)
    {
        maxDefl = 0;
        maxMomentNmm = 0;
        int n = 0;
        string[] names = null;
        string[] elm = null;
        string[] loadCase = null;
        string[] stepType = null;
        double[] loc = null;
        double[] elmSta = null;
        double[] stepNum = null;
        double[] p = null, v2 = null, v3 = null, t = null, m2 = null, m3 = null;

        // A failed results call or too few stations leaves both outputs at zero. The beam then
        // contributes nothing for this case.
        if (sap.Results.FrameForce(frameName, eItemTypeElm.ObjectElm, ref n, ref names, ref loc, ref elm, ref elmSta, ref loadCase, ref stepType, ref stepNum, ref p, ref v2, ref v3, ref t, ref m2, ref m3) != 0)
        {
            return;
        }
        if (n < 2 || loc == null || m3 == null)
        {
            return;
        }

        // جمع‌آوری نقاط (مختصات، لنگر)
        List<KeyValuePair<double, double>> pts = new List<KeyValuePair<double, double>>();
        double minCoordX = 0;
        double maxCoordX = 0;
        for (int i = 0; i < n; i++)
        {
            double CoordX = loc[i];
            double mmStation = m3[i];
            pts.Add(new KeyValuePair<double, double>(CoordX, mmStation));
        }

        // مرتب‌سازی نقاط بر اساس مختصات
        pts.Sort(delegate(KeyValuePair<double, double> a, KeyValuePair<double, double> b) { return a.Key.CompareTo(b.Key); });
        // Stations are sorted by location so the integration runs from one end to the other. Span
        // is measured between the first and last stations.
        minCoordX = pts[0].Key;
        maxCoordX = pts[pts.Count - 1].Key;
        double length = maxCoordX - minCoordX;
        // A span of 1 mm or less is treated as having no usable length. This also prevents
        // dividing by zero below.
        if (length <= 1.0) return;

        // محاسبه انحنا و لنگر حداکثر
        int np = pts.Count;
        double[] x = new double[np];
        double[] ySize = new double[np];
        double mAbs = 0;
        double mMaxMid = 0;
        for (int i = 0; i < np; i++)
        {
            // Locations are shifted so the first station sits at x = 0.
            x[i] = pts[i].Key - pts[0].Key;
            double mmStation = pts[i].Value;
            ySize[i] = mmStation / ei; // انحنا cur = M / EI
            // mAbs tracks only the largest positive moment. mMaxMid tracks the largest absolute
            // moment between 20 % and 80 % of the span.
            if (mmStation > mAbs) mAbs = mmStation;
            double xc = x[i] / length;
            if (xc >= 0.2 && xc <= 0.8)
            {
                if (Math.Abs(mmStation) > mMaxMid) mMaxMid = Math.Abs(mmStation);
            }
        }
        // The positive peak is used when it exceeds 1e-3 N·mm. Otherwise the mid-span absolute
        // peak is used, for example on a beam bent only in negative moment.
        maxMomentNmm = mAbs > 1e-3 ? mAbs : mMaxMid;

        // انتگرال‌گیری دو گانه عددی به روش ذوزنقه‌ای
        double[] slopes = new double[np];
        double[] defls = new double[np];
        // The trapezoidal rule integrates curvature into slope, then slope into deflection. Both
        // start at zero at the first station, so the starting slope is arbitrary.
        for (int i = 1; i < np; i++)
        {
            double dx = x[i] - x[i - 1];
            slopes[i] = slopes[i - 1] + 0.5 * (ySize[i - 1] + ySize[i]) * dx;
            defls[i] = defls[i - 1] + 0.5 * (slopes[i - 1] + slopes[i]) * dx;
        }

        // beamTotal is the end displacement produced by the zero starting slope.
        double beamTotal = defls[np - 1];
        for (int i = 0; i < np; i++)
        {
            // Subtracting the straight line from 0 to beamTotal removes the arbitrary slope and
            // any support movement. What remains is the sag relative to the chord between the two
            // ends, and its largest magnitude is kept.
            double proposedDef = Math.Abs(defls[i] - (x[i] / length) * beamTotal);
            if (proposedDef > maxDefl) maxDefl = proposedDef;
        }
    }
}
