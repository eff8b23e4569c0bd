/*
 * Checks the longitudinal rebar ratios of concrete beams in a running ETABS model and reports the
 * outcome as a ControlResult. BeamRebarControl.Run drives a fixed pipeline. It switches the
 * concrete design code, selects every load for output, analyzes and designs, and fills one shared
 * dictionary of BeamRebarInfo from model tables. It then computes ratios and, when beams violate,
 * hands them to an upgrade step. In finally it restores the model's original design code. Finish
 * converts the shared response into tables and status values, DesignRun wraps analysis and design,
 * LoadCaseSelection wraps output selection, and MaterialGuard picks section names that keep a
 * member's current materials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

public class BeamRebarControl : IControl
{
    /// <summary>نقش: نقطهٔ ورودیِ کنترلِ میلگردِ تیرها. این فایل فقط هماهنگ‌کننده است؛ مرحله‌ها در فایل‌های جداگانه هستند (فقط cSapModel مستقیمِ ایتبس).</summary>
    public ControlResult Run(ControlContext ctx)
    {
        // Settings are read once and passed to every later step, so MaxRebarPercentage and
        // MaxIterations stay fixed for the whole run.
        BeamRebarPercentageSettings settings = BeamRebarPercentageSettings.FromForm(ctx);
        // Success starts false and is set true only after the report is saved, so any exception
        // leaves a failed response for Finish.
        BeamRebarPercentageResponse response = new BeamRebarPercentageResponse { Success = false };
        DateTime startTime = DateTime.Now;
        string outputFolder = ctx.OutputFolder;
        // Shared state: every later stage reads and writes this one dictionary, so the stages must
        // run in the order below.
        Dictionary<string, BeamRebarInfo> allBeams = new Dictionary<string, BeamRebarInfo>();
        cSapModel sap = null;
        string originalCode = null; // کدِ طراحیِ بتنِ پروژه پیش از بازنشانی؛ در finally برمی‌گردد
        // Initialised to 19 so that, if the code is never switched, the finally block compares the
        // saved code against this default.
        string appliedCode = "ACI 318-19"; // همان متنِ SetCode

        try
        {
            ctx.Log("کنترل درصد میلگرد در تیرها");
            ctx.Log("📊 حد مجاز درصد: " + settings.MaxRebarPercentage.ToString("P"));
            ctx.Log("🔁 حداکثر تکرار: " + settings.MaxIterations);

            // 1) اتصال به ایتبس (تنها API مجازِ پلاگین)
            sap = (cSapModel)ctx.Etabs.SapModel;

            // کد فعال را می‌خوانیم تا در پایان به حالت قبل بازگردد.
            string existingCode = "";
            try
            {
                // A return value of 0 means the call succeeded; an empty code is not stored, which
                // skips the restore in finally.
                if (sap.DesignConcrete.GetCode(ref existingCode) == 0 && !string.IsNullOrEmpty(existingCode))
                    originalCode = existingCode;
            }
            catch { } // اگر خواندن کد ممکن نبود، بازگردانی انجام نمی‌شود (نباید مانعِ اجرا شود).

            // کدِ طراحیِ بتن: ACI 318-19؛ اگر این نسخهٔ ایتبس آن را نداشته باشد ACI 318-14.
            if (Environment.GetEnvironmentVariable("PACK_BEAMREBAR_ACI14") == "1")
            {
                // When the environment variable is exactly "1", ACI 318-14 is used without first
                // trying 318-19, and the SetCode result is not checked.
                appliedCode = "ACI 318-14";
                sap.DesignConcrete.SetCode(appliedCode);
                ctx.Log("کد طراحی بتن: " + appliedCode + " (PACK_BEAMREBAR_ACI14=1)");
            }
            else
            {
                // A non-zero return from SetCode is taken as meaning that this ETABS build lacks
                // ACI 318-19, which triggers the 318-14 fallback.
                int codeCheck = sap.DesignConcrete.SetCode("ACI 318-19");
                if (codeCheck == 0)
                {
                    appliedCode = "ACI 318-19";
                    ctx.Log("کد طراحی بتن: " + appliedCode);
                }
                else
                {
                    appliedCode = "ACI 318-14";
                    sap.DesignConcrete.SetCode(appliedCode);
                    ctx.Log("⚠️ این نسخهٔ ایتبس ACI 318-19 را ندارد — " + appliedCode + " به کار رفت.");
                }
            }
            // Published before BeamDesignSummary.Load runs, so the summary reader knows which code
            // produced the design tables.
            BeamDesignSummary.ActiveCode = appliedCode;

            // تمام بارها (الگو/حالت/ترکیب) را برای جداول خروجی انتخاب کن.
            LoadCaseSelection.SelectAllForOutput(ctx, sap);

            // 2) نقطهٔ واحدِ خواندنِ مشخصاتِ میلگردِ هر مقطع (هندسه + آرایشِ ایتبس).
            ctx.Log("📦 مرحله 1: مقداردهی خوانندهٔ مقطع‌ها...");
            // Created before analysis because both ComputeAll and the upgrade batch reuse this one
            // extractor.
            SectionInfoExtractor sectionExtractor = new SectionInfoExtractor(ctx, sap, outputFolder);
            ctx.Log("✅ سیستم استخراج سکشن آماده شد");

            // 3) یکسان‌سازیِ خطوطِ تیر پیش از طراحی (فقط وقتی ارتقا مجاز است).
            if (settings.MaxIterations > 0)
                BeamLines.Unify(ctx, sap, null, null);

            // 4) تحلیل و طراحی
            ctx.Log("🔄 مرحله 2: اجرای تحلیل و طراحی...");
            // Must follow the code switch and the output selection: the tables read below only
            // reflect the design produced here, and a failure throws into the catch.
            DesignRun.Run(ctx, sap); // همان Analyze.RunAnalysis + DesignConcrete.StartDesign

            // 5) حدِ میلگردِ آیین‌نامه
            CodeRebarLimit.Apply(ctx, sap, settings);

            // 6) مختصاتِ نقاط
            ctx.Log("📍 مرحله 3: بارگذاری مختصات نقاط...");
            // Coordinates are loaded before BeamDirections.Determine, which uses them together
            // with the beam end points.
            Dictionary<string, PointCoordinate> points = ModelTables.LoadPointCoordinates(ctx, sap, outputFolder);

            // 7) جدولِ BEAM DESIGN SUMMARY
            ctx.Log("📊 مرحله 4: دریافت Beam Design Summary...");
            BeamDesignSummary.Load(ctx, sap, outputFolder, allBeams);

            // 8) ارتباطِ UniqueName به Design Section
            ctx.Log("🔗 مرحله 5: ارتباط UniqueName و Design Section...");
            ModelTables.LoadDesignSections(ctx, sap, outputFolder, allBeams);

            // 9) اتصالات تیر-ستون
            ctx.Log("🔗 مرحله 6: شناسایی اتصالات تیر-ستون...");
            // Beam and column connectivity are read separately and then joined against allBeams;
            // the joined map is used only by the upgrade batch.
            Dictionary<string, EndPoints> beamConnections = ModelTables.LoadBeamConnectivity(ctx, sap, outputFolder);
            Dictionary<string, EndPoints> columnConnections = ModelTables.LoadColumnConnectivity(ctx, sap, outputFolder);
            BeamColumnConnections connections = BeamColumnConnections.Build(ctx, beamConnections, columnConnections, allBeams);

            // 10) جهتِ تیرها
            ctx.Log("➡️ مرحله 7: تشخیص جهت تیرها...");
            BeamDirections.Determine(ctx, beamConnections, points, allBeams);

            // 11) درصد میلگرد و نامِ قطر/تعداد
            ctx.Log("🧮 مرحله 8: محاسبه‌ی قطر/تعداد میلگرد و درصد...");
            // Sets each beam's ratio, bar descriptions and Violates flag; the violating list below
            // depends entirely on this pass.
            RebarPercentage.ComputeAll(ctx, allBeams, settings, sectionExtractor);

            // 12) تیرهای مشکل‌دار
            ctx.Log("🔨 مرحله 9: پردازش تیرهای مشکل‌دار...");
            List<BeamRebarInfo> violatingBeams = new List<BeamRebarInfo>();
            foreach (BeamRebarInfo b in allBeams.Values)
                if (b.Violates) violatingBeams.Add(b);
            response.ViolatingBeams = violatingBeams.Count;
            ctx.Log("⚠️ تعداد تیرهای مشکل‌دار: " + violatingBeams.Count);

            // The upgrade batch runs only when at least one beam violates. It receives the same
            // allBeams and response, so its changes appear in the final details.
            if (violatingBeams.Count > 0)
                BeamUpgrade.Batch(ctx, sap, outputFolder, settings, sectionExtractor, connections, allBeams, response);

            // 13) خروجی نهایی: کل تیرها + مشکل‌دارها
            ctx.Log("💾 مرحله 10: ذخیره گزارش نهایی...");
            // Details are snapshotted after the upgrades, so Violates reflects each beam's state
            // after them and Finish counts the remaining failures from it.
            response.BeamDetails = new List<BeamRebarInfo>(allBeams.Values);
            response.TotalBeams = allBeams.Count;
            response.ReportFilePath = TextReport.Save(ctx, outputFolder, response, settings, startTime);

            response.Success = true;
            response.Message = "کنترل با موفقیت انجام شد";
            // Duration covers everything since startTime, including analyses rerun during
            // upgrades.
            response.DurationMinutes = (DateTime.Now - startTime).TotalMinutes;
            ctx.Log("✅ کنترل با موفقیت انجام شد");
            ctx.Log("⏱️ مدت زمان: " + response.DurationMinutes.ToString("F2") + " دقیقه");
            ctx.Log("📊 کل تیرها: " + response.TotalBeams);
            ctx.Log("⚠️ مشکل‌دار: " + response.ViolatingBeams);
            ctx.Log("✅ ارتقا یافته: " + response.UpgradedBeams);
        }
        catch (Exception ex)
        {
            ctx.Log("❌ خطای کلی: " + ex.Message);
            response.Success = false;
            response.Message = ex.Message;
            response.DurationMinutes = (DateTime.Now - startTime).TotalMinutes;
            // Details are filled from the partial dictionary only when none were recorded, so a
            // report saved before the failure is not overwritten.
            if (response.BeamDetails.Count == 0)
            {
                response.BeamDetails = new List<BeamRebarInfo>(allBeams.Values);
                response.TotalBeams = allBeams.Count;
            }
        }
        finally
        {
            // کدِ طراحیِ بتنِ پروژه را پس از خروجی بازگردان؛ بازطراحی نمی‌شود و فقط کدِ ذخیره‌شده در مدل بازنشانی می‌شود.
            if (sap != null && !string.IsNullOrEmpty(originalCode)
                && !string.Equals(originalCode, appliedCode, StringComparison.OrdinalIgnoreCase))
            {
                // Errors while restoring are swallowed so that a failed restore cannot replace the
                // control's own result or exception.
                try
                {
                    // The model is saved only if the code switch back succeeded; no redesign runs,
                    // so the stored results still come from appliedCode.
                    if (sap.DesignConcrete.SetCode(originalCode) == 0)
                    {
                        sap.File.Save("");
                        ctx.Log("کد طراحی بتن به حالت قبل برگشت: " + originalCode);
                    }
                }
                catch { }
            }
        }

        // Finish runs on both the success and the failure path, after the code has been restored.
        return Finish(response, settings);
    }

    /// <summary>نقش: تبدیلِ نتیجه به ControlResult + جدول‌های خروجی.</summary>
    private static ControlResult Finish(BeamRebarPercentageResponse response, BeamRebarPercentageSettings settings)
    {
        // A failed run yields a Failed result, but Passed can still be turned false below for a
        // successful run that leaves failing beams.
        ControlResult result = response.Success
            ? ControlResult.Ok(response.Message)
            : ControlResult.Failed(response.Message);

        // فقط تیرهای رد در این جدول می‌آیند.
        ResultTable violations = new ResultTable("تیرهای متجاوز",
            new[] { "ردیف", "تیر", "طبقه", "مقطع", "جهت", "میلگرد بالا", "میلگرد پایین", "ρ (٪)", "علت" });
        // Row numbers count only the rows written, so they stay consecutive while non-violating
        // beams are skipped.
        int row = 1;
        foreach (BeamRebarInfo b in response.BeamDetails)
        {
            if (!b.Violates) continue;
            // An ETABS design error takes precedence as the reason, even if the ratio also exceeds
            // the limit.
            string reason = b.DesignError != null ? "طراحیِ ایتبس رد: " + b.DesignError : "ρ > حد";
            violations.AddRow(row.ToString(), b.Label ?? "", b.Story ?? "", b.DesignSection ?? "", b.Direction ?? "",
                string.IsNullOrEmpty(b.RebarTop) ? "-" : b.RebarTop,
                string.IsNullOrEmpty(b.RebarBot) ? "-" : b.RebarBot,
                (b.RebarPercentage * 100).ToString("F3"), reason);
            row++;
        }
        result.AddTable(violations);

        // The upgrades table is added only when at least one upgrade was recorded, so its absence
        // means no section was replaced.
        if (response.Upgrades.Count > 0)
        {
            ResultTable upgraded = new ResultTable("تیرهای ارتقاءیافته",
                new[] { "ردیف", "تیر", "طبقه", "مقطع قدیم", "مقطع جدید", "ρ قدیم (٪)", "ρ جدید (٪)", "تکرار" });
            row = 1;
            foreach (BeamRebarUpgradeInfo u in response.Upgrades)
            {
                upgraded.AddRow(row.ToString(), u.Label ?? "", u.Story ?? "", u.OldSection ?? "", u.NewSection ?? "",
                    (u.OldPercentage * 100).ToString("F3"), (u.NewPercentage * 100).ToString("F3"), u.Iteration.ToString());
                row++;
            }
            result.AddTable(upgraded);
        }

        result.Set("TotalBeams", response.TotalBeams);
        result.Set("ViolatingBeams", response.ViolatingBeams);
        result.Set("UpgradedBeams", response.UpgradedBeams);
        // A static counter on DesignRun, so it includes every RunAnalysis call made through
        // DesignRun by the time Finish runs.
        result.Set("AnalysesRun", DesignRun.Analyses);
        // Counted after upgrades, so this is the number still violating, not the initial count in
        // ViolatingBeams.
        int remaining = response.BeamDetails == null ? 0 : response.BeamDetails.Count(b => b.Violates);
        result.Set("RemainingBeams", remaining);
        int designFailed = response.BeamDetails == null ? 0 : response.BeamDetails.Count(b => b.DesignError != null);
        int notChecked = response.BeamDetails == null ? 0 : response.BeamDetails.Count(b => b.NotChecked);
        result.Set("DesignFailedBeams", designFailed);
        result.Set("NotCheckedBeams", notChecked);
        // تیرِ ردِ باقی‌مانده → نتیجه «pass» نیست.
        if (response.Success && remaining > 0)
        {
            result.Passed = false;
            result.Summary = remaining + " تیر هنوز رد است"
                + (designFailed > 0
                    ? " (" + designFailed + " تیر را طراحیِ خودِ ایتبس رد کرده: برش و پیچش یا O/S)"
                    : " (درصدِ میلگردِ بیش از حد)");
            result.Set("Status", "fail");
        }
        // تیرهای کنترل‌نشده → هشدار
        else if (response.Success && notChecked > 0)
        {
            result.Passed = false;
            result.Summary = notChecked + " تیر کنترل نشد (مقطعِ طراحی یا ابعاد خوانده نشد) — فهرست در لاگ";
            result.Set("Status", "warning");
        }

        // The report builder runs last so that it sees the tables and values already placed on
        // result.
        BeamRebarReport.Build(result, response, settings);
        return result;
    }
}

/// <summary>نقش: اجرای تحلیل و طراحیِ بتنِ ایتبس.</summary>
public static class DesignRun
{
    // تعدادِ اجرای تحلیلِ ایتبس در این سشن
    public static int Analyses;

    /// <summary>
    /// Throws on a non-zero analysis or design code; the caller relies on this to stop the pipeline
    /// before it reads stale tables.
    /// </summary>
    public static void Run(ControlContext ctx, cSapModel sap)
    {
        try
        {
            // واحدها: N, mm
            sap.SetPresentUnits(eUnits.N_mm_C);
            ctx.Log("✅ واحدها به mm, N تنظیم شد");

            // Saves before analysis; a non-zero result is not treated as an error, it only
            // suppresses the log line.
            int saveResult = sap.File.Save("");
            if (saveResult == 0) ctx.Log("✅ فایل ذخیره شد");

            ctx.Log("🔄 در حال اجرای تحلیل...");
            int analysis = sap.Analyze.RunAnalysis();
            // Incremented before the result is checked, so failed analyses are counted too.
            Analyses++;
            if (analysis != 0) throw new Exception("خطا در تحلیل - کد: " + analysis);
            ctx.Log("✅ تحلیل انجام شد");

            ctx.Log("🔄 در حال طراحی بتنی...");
            // Design runs only after a successful analysis, because the throw above skips it.
            int design = sap.DesignConcrete.StartDesign();
            if (design != 0) throw new Exception("خطا در طراحی - کد: " + design);
            ctx.Log("✅ طراحی بتنی انجام شد");

            // واحدها پس از طراحی دوباره N, mm می‌شوند.
            sap.SetPresentUnits(eUnits.N_mm_C);
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در Run/Design: " + ex.Message);
            // خطا بالا فرستاده می‌شود تا اجرا با نتایجِ نامعتبر ادامه نیابد.
            throw;
        }
    }
}

/// <summary>نقش: انتخابِ همهٔ بارها برای جدول‌های خروجی.</summary>
public static class LoadCaseSelection
{
    /// <summary>
    /// Returns false when any load was left unselected or a call threw; the caller in Run ignores
    /// the result and relies on the log.
    /// </summary>
    public static bool SelectAllForOutput(ControlContext ctx, cSapModel sap)
    {
        if (sap == null) return false;
        bool complete = true;
        try
        {
            ctx.Log("انتخاب همهٔ Load Pattern / Load Case / Combo برای خروجی و جدول‌ها");
            int pCount = 0, cCount = 0, kCount = 0;
            string[] pNames = null, cNames = null, kNames = null;
            sap.LoadPatterns.GetNameList(ref pCount, ref pNames);
            sap.LoadCases.GetNameList(ref cCount, ref cNames);
            sap.RespCombo.GetNameList(ref kCount, ref kNames);
            // Null name arrays are replaced by empty ones so that the loops and Length checks
            // below need no null tests.
            pNames = pNames ?? new string[0];
            cNames = cNames ?? new string[0];
            kNames = kNames ?? new string[0];
            // پاک‌سازیِ انتخابِ قبلیِ حالت‌ها و ترکیب‌ها برای خروجی
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
            foreach (string name in cNames)
                sap.Results.Setup.SetCaseSelectedForOutput(name, true);
            foreach (string name in kNames)
                sap.Results.Setup.SetComboSelectedForOutput(name, true);
            // Display selection for database tables is separate from results output, so both are
            // set; empty lists are not passed.
            if (pNames.Length > 0) sap.DatabaseTables.SetLoadPatternsSelectedForDisplay(ref pNames);
            if (cNames.Length > 0) sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref cNames);
            if (kNames.Length > 0) sap.DatabaseTables.SetLoadCombinationsSelectedForDisplay(ref kNames);
            // Mode and buckling selection comes after the load lists and does not change them.
            AllModes(sap);

            int pn = 0, cn = 0, kn = 0;
            string[] tmp = null;
            // tmp is reset between calls so that each read-back starts from a null array; only the
            // counts are used.
            sap.DatabaseTables.GetLoadPatternsSelectedForDisplay(ref pn, ref tmp); tmp = null;
            sap.DatabaseTables.GetLoadCasesSelectedForDisplay(ref cn, ref tmp); tmp = null;
            sap.DatabaseTables.GetLoadCombinationsSelectedForDisplay(ref kn, ref tmp);
            int wantCount = 0;
            // Case names starting with "~" are left out of the expected count. For example, with
            // 12 cases of which 2 start with "~", 10 must be selected.
            foreach (string n in cNames) if (!n.StartsWith("~")) wantCount++; // حالت‌های داخلیِ ~XX~ را ایتبس نگه می‌دارد
            ctx.Log("   الگو " + pn + "/" + pNames.Length + " · حالت " + cn + "/" + wantCount
                + (wantCount < cNames.Length ? " (+" + (cNames.Length - wantCount) + " حالتِ داخلیِ ~)" : "")
                + " · ترکیب " + kn + "/" + kNames.Length);
            // بازخوردِ صریح: جدول‌ها فقط با بارِ انتخاب‌شده کامل می‌شوند
            if (pn < pNames.Length || cn < wantCount || kn < kNames.Length)
            {
                complete = false;
                ctx.Log("⚠⚠ همهٔ بارها برای جدول‌ها انتخاب نشد — خروجی ممکن است ناقص باشد.");
            }
        }
        catch (Exception ex)
        {
            complete = false;
            ctx.Log("⚠ خطا در انتخاب بارها برای خروجی: " + ex.Message);
        }
        return complete;
    }

    // همهٔ مودها و همهٔ مودهای کمانش را برای نمایشِ جدول‌ها انتخاب کن.
    private static void AllModes(cSapModel sap)
    {
        bool userBase = false, allModes = false, allBuckling = false;
        double baseX = 0, baseY = 0, baseZ = 0;
        int startMode = 0, endMode = 0, startBuckling = 0, endBuckling = 0, multistep = 0;
        int nonlinear = 0, modalHistory = 0, directHistory = 0, combo = 0;
        // All current options are read first so that they can be written back unchanged; if the
        // read fails, nothing is changed.
        if (sap.DatabaseTables.GetOutputOptionsForDisplay(ref userBase, ref baseX, ref baseY, ref baseZ,
            ref allModes, ref startMode, ref endMode, ref allBuckling, ref startBuckling, ref endBuckling, ref multistep,
            ref nonlinear, ref modalHistory, ref directHistory, ref combo) != 0) return;
        // اگر هر دو از قبل انتخاب شده‌اند، تغییری لازم نیست.
        if (allModes && allBuckling) return;
        // Only the all-modes and all-buckling flags are forced to true; every other option is
        // passed back as it was read.
        sap.DatabaseTables.SetOutputOptionsForDisplay(userBase, baseX, baseY, baseZ,
            true, startMode, endMode, true, startBuckling, endBuckling, multistep, nonlinear, modalHistory, directHistory, combo);
    }
}

/// <summary>
/// نقش: پیش از اختصاصِ مقطعِ جدید به قاب یا دیوار، اگر مصالحِ بتن یا میلگردِ طولی/عرضیِ مقطعِ مقصد
/// با مقطعِ فعلی تفاوت داشته باشد، مقطعی با هندسهٔ مقصد و مصالحِ فعلی ساخته یا دوباره به کار گرفته می‌شود.
/// هر خطای ایتبس به مقطعِ مقصد بازمی‌گردد.
/// </summary>
public static class MaterialGuard
{
    /// <summary>نامِ مقطعِ معتبر در مدل (همان newSection یا مقطعِ محافظت‌شده).</summary>
    public static string Frame(cSapModel sap, string frame, string newSection)
    {
        try
        {
            string oldProp = ""; string gu = "";
            // Every early return gives newSection unchanged: for a missing model or name, a failed
            // read, a frame with no section, or a frame already on that section.
            if (sap == null || string.IsNullOrEmpty(newSection)) return newSection;
            if (sap.FrameObj.GetSection(frame, ref oldProp, ref gu) != 0
                || string.IsNullOrEmpty(oldProp)
                || string.Equals(oldProp, newSection, StringComparison.OrdinalIgnoreCase))
                return newSection;

            FrameDef cur = ReadFrame(sap, oldProp);
            FrameDef src = ReadFrame(sap, newSection);
            // ReadFrame yields null for anything other than a rectangular or circular section with
            // column or beam rebar, and such sections pass through unguarded.
            if (cur == null || src == null) return newSection; // مقطع‌هایی غیر از ستون/تیرِ بتنی محافظت نمی‌شوند.
            // A column section is never swapped for a beam section or the reverse; in that case
            // the target is returned as is.
            if (cur.Column != src.Column || cur.Beam != src.Beam) return newSection;
            // When the concrete, longitudinal and tie materials all match, the target can be
            // assigned directly.
            if (Same(cur.Mat, src.Mat) && Same(cur.Long, src.Long) && Same(cur.Tie, src.Tie))
                return newSection;

            // For example, target "B30x50" on a frame whose current material is "C 30" gives
            // "B30x50-C_30", and later tries append "-2" up to "-49".
            string baseName = newSection + "-" + Clean(cur.Mat);
            for (int i = 1; i < 50; i++)
            {
                string name = i == 1 ? baseName : baseName + "-" + i;
                // A readable existing section is reused only if it matches on materials and on
                // shape; otherwise the next suffix is tried.
                FrameDef existing = ReadFrame(sap, name);
                if (existing != null)
                {
                    if (Same(existing.Mat, cur.Mat) && Same(existing.Long, cur.Long)
                        && Same(existing.Tie, cur.Tie) && SameShape(existing, src))
                        return name; // مقطعِ ساخته‌شدهٔ قبلی
                    continue;
                }

                // A name that exists but cannot be read as a concrete frame is skipped. A free
                // name is built, and the target is returned if building fails.
                if (!Exists(sap, name))
                    return Build(sap, name, cur, src, newSection) ? name : newSection;
            }

            // Reached when all 49 candidate names are taken by sections that do not match.
            return newSection;
        }
        catch
        {
            return newSection; // مقطعِ مقصدِ محافظت‌نشده برمی‌گردد.
        }
    }

    /// <summary>نامِ مقطعِ دیوارِ معتبر در مدل؛ مصالحِ فعلیِ دیوار حفظ می‌شود.</summary>
    public static string Area(cSapModel sap, string area, string newProp)
    {
        try
        {
            string oldProp = "";
            if (sap == null || string.IsNullOrEmpty(newProp)) return newProp;
            // Same pass-through rules as Frame: a failed read, an unassigned area, or an area
            // already on newProp returns newProp.
            if (sap.AreaObj.GetProperty(area, ref oldProp) != 0
                || string.IsNullOrEmpty(oldProp)
                || string.Equals(oldProp, newProp, StringComparison.OrdinalIgnoreCase))
                return newProp;
            eWallPropType curType = eWallPropType.Specified;
            eWallPropType srcType = eWallPropType.Specified;
            eShellType curShell = default(eShellType);
            eShellType srcShell = default(eShellType);
            string curMat = "";
            string srcMat = "";
            string notes = "";
            string guid = "";
            double curThick = 0;
            double srcThick = 0;
            int color = 0;
            if (sap.PropArea.GetWall(oldProp, ref curType, ref curShell, ref curMat, ref curThick,
                ref color, ref notes, ref guid) != 0) return newProp;
            if (sap.PropArea.GetWall(newProp, ref srcType, ref srcShell, ref srcMat, ref srcThick,
                ref color, ref notes, ref guid) != 0) return newProp;
            // Only the material is compared; when it matches, the target wall property is used as
            // is.
            if (Same(curMat, srcMat)) return newProp;

            string baseName = newProp + "-" + Clean(curMat);
            for (int i = 1; i < 50; i++)
            {
                string name = i == 1 ? baseName : baseName + "-" + i;
                eWallPropType curWallType = eWallPropType.Specified;
                eShellType curShellType = default(eShellType);
                string curWallMat = "";
                double curWallThickness = 0;
                // A successful read means the name is taken. It is reused only if its material,
                // thickness (within 1e-9) and shell type match; otherwise the next suffix is
                // tried.
                if (sap.PropArea.GetWall(name, ref curWallType, ref curShellType, ref curWallMat,
                    ref curWallThickness, ref color, ref notes, ref guid) == 0)
                {
                    if (!Same(curWallMat, curMat)
                        || Math.Abs(curWallThickness - srcThick) >= 1e-9
                        || curShellType != srcShell) continue;
                    return name; // مقطعِ دیوارِ ساخته‌شدهٔ قبلی
                }
                // The new wall takes the target's type, shell and thickness but the current
                // material. Color -1 is passed, and a failure falls back to newProp.
                if (sap.PropArea.SetWall(name, srcType, srcShell, curMat, srcThick, -1,
                    "brarovel — مصالحِ " + curMat, "") != 0) return newProp;
                double[] modifiers = null;
                // Modifiers are copied from the target when readable; a failed read or copy does
                // not undo the new property.
                if (sap.PropArea.GetModifiers(newProp, ref modifiers) == 0 && modifiers != null)
                    sap.PropArea.SetModifiers(name, ref modifiers);
                return name;
            }
            return newProp;
        }
        catch
        {
            return newProp;
        }
    }

    // مشخصاتِ خوانده‌شدهٔ یک مقطعِ قابِ بتنی
    private class FrameDef
    {
        public bool Round, Column, Beam;
        public double T3, T2;
        public int Pattern, Confine, NC, N3, N2, Legs2, Legs3;
        public double Cover, TieSp;
        public bool Design;
        public double CTop, CBot, ATL, ATR, ABL, ABR;
        public string Mat = "", Long = "", Tie = "", Bar = "", TieBar = "";
    }

    private static FrameDef ReadFrame(cSapModel sap, string name)
    {
        eFramePropType type = eFramePropType.Rectangular;
        // A failed type read means the name is not a frame property; Exists relies on the same
        // call.
        if (sap.PropFrame.GetTypeOAPI(name, ref type) != 0) return null;
        FrameDef d = new FrameDef();
        string fileName = "", notes = "", guid = ""; int color = 0;

        if (type == eFramePropType.Circle)
        {
            d.Round = true;
            if (sap.PropFrame.GetCircle(name, ref fileName, ref d.Mat, ref d.T3, ref color, ref notes, ref guid) != 0) return null;
            // A circle has only a diameter, so T2 copies T3 and SameShape can compare both
            // dimensions uniformly.
            d.T2 = d.T3;
        }
        else if (type == eFramePropType.Rectangular)
        {
            if (sap.PropFrame.GetRectangle(name, ref fileName, ref d.Mat, ref d.T3, ref d.T2, ref color, ref notes, ref guid) != 0) return null;
        }
        else return null;

        int rebarType = 0;
        if (sap.PropFrame.GetTypeRebar(name, ref rebarType) != 0) return null;
        // Only rebar types 1 and 2 are accepted, and the flag is set only if the matching rebar
        // getter also succeeds.
        if (rebarType == 1 && sap.PropFrame.GetRebarColumn(name, ref d.Long, ref d.Tie, ref d.Pattern,
            ref d.Confine, ref d.Cover, ref d.NC, ref d.N3, ref d.N2, ref d.Bar,
            ref d.TieBar, ref d.TieSp, ref d.Legs2, ref d.Legs3, ref d.Design) == 0) d.Column = true;
        else if (rebarType == 2 && sap.PropFrame.GetRebarBeam(name, ref d.Long, ref d.Tie, ref d.CTop, ref d.CBot,
            ref d.ATL, ref d.ATR, ref d.ABL, ref d.ABR) == 0) d.Beam = true;
        else return null; // مقطعِ بدونِ میلگردِ معتبر محافظت نمی‌شود.
        return d;
    }

    private static bool Build(cSapModel sap, string name, FrameDef cur, FrameDef src, string srcName)
    {
        string notes = "brarovel — " + srcName + " با مصالحِ " + cur.Mat;
        // Geometry comes from the target section and the concrete from the current one; a non-zero
        // return aborts before any rebar is set.
        if ((src.Round ? sap.PropFrame.SetCircle(name, cur.Mat, src.T3, -1, notes, "")
             : sap.PropFrame.SetRectangle(name, cur.Mat, src.T3, src.T2, -1, notes, "")) != 0) return false;

        // Current rebar materials are kept when present, and the target's are used only when the
        // current ones are empty.
        string longBar = string.IsNullOrEmpty(cur.Long) ? src.Long : cur.Long;
        string tie = string.IsNullOrEmpty(cur.Tie) ? src.Tie : cur.Tie;
        // A missing tie bar size falls back to a 10 mm bar found in the model.
        string tieBar = string.IsNullOrEmpty(src.TieBar) ? Bar10(sap) : src.TieBar;
        // A confinement value of 0 or less is replaced by 1.
        int confine = src.Confine > 0 ? src.Confine : 1;
        if ((src.Column
            ? sap.PropFrame.SetRebarColumn(name, longBar, tie, src.Pattern, confine, src.Cover,
                src.NC, src.N3, src.N2, src.Bar, tieBar, src.TieSp, src.Legs2, src.Legs3, src.Design)
            : sap.PropFrame.SetRebarBeam(name, longBar, tie, src.CTop, src.CBot, src.ATL, src.ATR,
                src.ABL, src.ABR)) != 0) return false;

        double[] modifiers = null;
        // Copying modifiers is best effort: the section counts as built even if the copy fails.
        if (sap.PropFrame.GetModifiers(srcName, ref modifiers) == 0 && modifiers != null)
            sap.PropFrame.SetModifiers(name, ref modifiers);
        return true;
    }

    // مقطعِ ساخته‌شدهٔ قبلی فقط وقتی دوباره به کار می‌رود که هندسه، نوعِ میلگرد و آرایشِ آن یکسان باشد.
    private static bool SameShape(FrameDef x, FrameDef y)
    {
        // Relative tolerance with a floor of 1. For example, 500 and 500.0004 give a limit of 1e-6
        // × 500 = 0.0005, so they count as equal; values below 1 use an absolute 1e-6.
        System.Func<double, double, bool> same = (p, q) =>
            Math.Abs(p - q) <= 1e-6 * Math.Max(1.0, Math.Max(Math.Abs(p), Math.Abs(q)));
        if (x.Round != y.Round || x.Column != y.Column || !same(x.T3, y.T3) || !same(x.T2, y.T2)) return false;
        // Columns must match the full bar arrangement; beams are compared only on top and bottom
        // cover, and rebar materials are checked by the caller.
        if (x.Column)
            return x.Pattern == y.Pattern && x.NC == y.NC && x.N3 == y.N3 && x.N2 == y.N2
                && Same(x.Bar, y.Bar)
                && Same(x.TieBar, y.TieBar)
                && same(x.Cover, y.Cover) && same(x.TieSp, y.TieSp) && x.Legs2 == y.Legs2
                && x.Legs3 == y.Legs3 && x.Design == y.Design;
        return same(x.CTop, y.CTop) && same(x.CBot, y.CBot);
    }

    // میلگردِ ۱۰ میلی‌متری از فهرستِ میلگردهای مدل؛ فقط برای تنگِ جایگزین.
    private static string Bar10(cSapModel sap)
    {
        int n = 0; string[] bars = null;
        double area = 0, dia = 0;
        sap.PropRebar.GetNameList(ref n, ref bars);
        // Ranks start at 9, above any rank assigned, so the first 10 mm bar found always takes the
        // slot.
        string best = null; int bestRank = 9;
        foreach (string bar in bars ?? new string[0])
        {
            if (sap.PropRebar.GetRebarProps(bar, ref area, ref dia) != 0 || area <= 0) continue;
            // A diameter of 1 or less is read as metres, for example 0.01 becomes 10 mm; larger
            // values are read as millimetres.
            double mm = dia > 1 ? dia : dia * 1000.0; // قطرِ کمتر از ۱ به متر فرض می‌شود.
            // The second test also accepts a diameter in inches, for example 0.394 × 25.4 ≈ 10.01.
            bool is10 = Math.Abs(mm - 10) <= 0.5 || Math.Abs(dia * 25.4 - 10) <= 0.5;
            if (!is10) continue;
            string name = bar.Trim();
            // A name of exactly "10" ranks above "10d", which ranks above any other name. Among
            // equal ranks, the first bar in the list is kept.
            int rank = name == "10" ? 0 : string.Equals(name, "10d", StringComparison.OrdinalIgnoreCase) ? 1 : 2;
            if (rank >= bestRank) continue;
            bestRank = rank; best = bar;
        }
        // Returns "10" when no bar near 10 mm is found, even if no bar of that name exists.
        return best ?? "10";
    }

    private static bool Exists(cSapModel sap, string name)
    {
        eFramePropType type = eFramePropType.Rectangular;
        return sap.PropFrame.GetTypeOAPI(name, ref type) == 0;
    }

    private static bool Same(string a, string b)
    {
        // Null and whitespace-only names compare equal to an empty name, and case is ignored.
        return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }

    // نامِ مصالح را برای به کار رفتن در نامِ مقطع پاک‌سازی می‌کند.
    private static string Clean(string s)
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        string raw = (s ?? "").Trim();
        for (int i = 0; i < raw.Length; i++)
        {
            char c = raw[i];
            // Every character other than a letter, a digit, "-" or "_" becomes "_"; for example "C
            // 30" becomes "C_30".
            sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        }
        // An empty or null material name yields "MAT", so the generated section name never ends in
        // a bare hyphen.
        return sb.Length == 0 ? "MAT" : sb.ToString();
    }
}
