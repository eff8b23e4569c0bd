/*
 * Runs the drift control on an open ETABS model and always returns a ControlResult. Run builds the
 * settings and a shared DriftState, then works through a fixed sequence: analysis, soft story,
 * spectrum scaling with Aj, torsional irregularity, static and/or dynamic drift, and the optional
 * upgrade ladder. Each step reads state left by the earlier ones. FillBeamRoles and
 * RebuildAfterLadder rewrite the settings and the drift reports in place, and Theta4 fills the
 * stability index into the P-Delta outcome. Finish, AddSoftStory and AddDriftTable turn every
 * gathered outcome into messages, tables and parameters, including outcomes kept in static members
 * of other classes. Run then applies the final pass or fail verdict.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// Holds no fields. Everything carried between steps lives in DriftState, in the settings object,
/// or in static members such as RoofStories.Last and SoftStoryAnalysis.LastOutcome.
/// </summary>
public class DriftControl : IControl
{
    public ControlResult Run(ControlContext ctx)
    {
        // Settings are read from the form before the state is built, because DriftState takes them
        // in its constructor.
        DriftSettings settings = DriftSettings.FromForm(ctx);
        DriftState state = new DriftState(ctx, settings);
        // The analysis counter is static, so it is zeroed at the start of every run. Each
        // RunAnalysis below adds one, and the total is reported as the AnalysesRun parameter.
        DriftCounter.Analyses = 0;

        // Every outcome starts null because Finish runs even after an exception and receives
        // whatever was filled before the failure.
        DriftReport staticReport = null;
        DriftReport dynamicReport = null;
        PDeltaOutcome pdelta = null;
        CrackedOutcome cracked = null;
        SdcOutcome sdc = null;
        SeparationOutcome joint = null;
        bool success = false;
        string message;
        BeamRoles roles = null;
        List<string> rolesLog = new List<string>();
        // Roof detection keeps its result in static state. Resetting it here keeps Finish and the
        // report from showing a roof found by an earlier run.
        RoofStories.Reset();
        // هشدارهای تناوب باید در هر اجرا از نو جمع شوند
        ModalPeriods.LastWarnings = new List<string>();

        try
        {
            cSapModel SapModel = (cSapModel)ctx.Etabs.SapModel;
            state.Sections = new SectionInfoExtractor(ctx, SapModel, state.WorkingDirectory);
            ctx.Log("✅ سیستم استخراج اطلاعات سکشن آماده شد");

            LoadCaseSelection.SelectAllForOutput(ctx, SapModel);

            int analysisType = settings.AnalysisType;
            string ignoreStory = settings.IgnoreStory;
            ctx.Log("📊 شروع تحلیل دریفت با تنظیمات:");
            ctx.Log("   - نوع تحلیل: " + (analysisType == 2 ? "استاتیکی" : "دینامیکی"));
            ctx.Log("   - طبقه ایگنور: " + ignoreStory);
            ctx.Log("   - طبقه تراز پایه: " + settings.BaseStoryName);
            ctx.Log("   - تحلیل سافت استوری: " + (settings.EnableSoftStory ? "فعال" : "غیرفعال"));
            ctx.Log("   - ارتقای خودکار: " + (settings.AutoUpgrade ? "فعال" : "غیرفعال"));

            int ret = SapModel.SetModelIsLocked(false);
            StoryList.Load(ctx, SapModel, settings.BaseStoryName);

            // تعداد طبقات واقعی از مدل (نه حدس نام طبقه)
            settings.FloorCount = StoryList.AllSorted(ctx, SapModel, "").Count;

            // ── تیرهای پیرامونی و کنارگذاشتنیِ نردبان را از خودِ مدل بخوان ──
            if (settings.AutoUpgrade)
                rolesLog = FillBeamRoles(ctx, SapModel, settings, out roles);

            // ── یک‌دست‌سازی تیرهای همراستا ──
            if (settings.AutoUpgrade)
                BeamLines.Unify(ctx, SapModel, null, null);

            // به‌روز‌رسانی الگوهای دریفت 2800
            bool softOnly = ctx.GetBool("SoftStoryOnly", false);
            // P-Delta is checked before the drift patterns and cracked sections are touched. The
            // same outcome object later receives θ values from Theta4 and is reported by Finish.
            pdelta = PDeltaCheck.Run(ctx, SapModel, ctx.OutputFolder);

            // In soft-story-only mode the 2800 drift patterns are never updated, even when the
            // form asks for it.
            if (settings.UpdateDriftPatterns2800 && !softOnly)
                DriftPatterns.UpdateFrom2800(ctx, SapModel, state, analyze: true);
            else
                ctx.Log("ℹ️ به‌روزرسانی Pattern های دریفت طبق ۲۸۰۰ در فرم خاموش است — رد می‌شود");

            // The cracked-section outcome only feeds Finish (summary line, table and the CrackedOk
            // parameter). Nothing in Run acts on it.
            cracked = CrackedSections.Run(ctx, SapModel);

            // Cleared before the first analysis because LastOutcome and LastProblem are read later
            // in Run and in Finish, and must not carry over from an earlier run.
            SoftStoryAnalysis.Reset();

            // A non-zero return code aborts the run through the outer catch, which still produces
            // a failed result with whatever outcomes were already filled.
            ret = SapModel.Analyze.RunAnalysis(); DriftCounter.Analyses++;
            if (ret != 0)
                throw new Exception("خطا در اجرای تحلیل، کد خطا: " + ret);

            // بام و خرپشته‌ها از مدلِ تحلیل‌شده خوانده می‌شوند
            RoofStories.Get(ctx, SapModel, settings.BaseStoryName);
            // Edition 4 recounts floors only after RoofStories.Get has read the analysed model.
            // Otherwise the count from StoryList.AllSorted stays.
            if (ctx.Is2800Edition4)
                settings.FloorCount = DriftLimit.Edition4StoryCount(settings);
            ctx.Log("   - تعداد طبقات (از مدل، بالای ترازِ پایه"
                + (ctx.Is2800Edition4 ? "، خرپشتهٔ سبک نه" : "، خرپشته هم") + "): " + settings.FloorCount);

            // Captured only after the edition 4 recount, so every later drift step and the ladder
            // use the final floor count.
            int samples = settings.FloorCount;
            // When FixTopStory reports a change, the model is analysed again so every later step
            // works on results of the corrected model. Soft-story-only runs skip the fix and its
            // extra analysis.
            if (!softOnly && RoofStories.FixTopStory(ctx, SapModel, state.WorkingDirectory))
            {
                // Top Story اصلاح شد ⇒ تحلیلِ دوباره روی مدلِ اصلاح‌شده
                ret = SapModel.Analyze.RunAnalysis(); DriftCounter.Analyses++;
                if (ret != 0)
                    throw new Exception("خطا در اجرای تحلیل بعد از اصلاحِ Top Story، کد خطا: " + ret);
            }

            // ۱) سافت استوری
            ctx.Log("🔹 مرحله 1: تحلیل نرمی (Soft Story)...");
            bool edition4 = ctx.Is2800Edition4;
            // Soft story runs when the form enables it or soft-story-only mode forces it. The rest
            // of Run reads SoftStoryAnalysis.LastOutcome rather than the returned value.
            if (settings.EnableSoftStory || softOnly)
            {
                SoftStoryOutcome swept = SoftStoryAnalysis.RunStaged(ctx, SapModel, state, ignoreStory,
                    settings.LoadCases.Detected);
                // Soft-story-only mode returns from inside the try. Scaling, torsion, drift, the
                // ladder, the saved model and Finish never run, so only soft-story output and the
                // analysis count are returned.
                if (softOnly)
                {
                    ControlResult solo = ControlResult.Ok("نرمیِ طبقه روی مدلِ نهایی — " + swept.LevelText
                        + (swept.Level > 0 ? ": " + string.Join("، ", swept.SoftStories) : ""));
                    // A recorded problem marks the result as not passed with warning status.
                    // Without a problem, a detected soft level above zero only sets warning status
                    // and the result still passes.
                    if (SoftStoryAnalysis.LastProblem != null)
                    {
                        // «ok + پیامِ خطا» در پنل به‌صورت موفق دیده می‌شد
                        solo.AddMessage("⚠ " + SoftStoryAnalysis.LastProblem);
                        solo.Passed = false;
                        solo.Set("Status", "warning");
                    }
                    else if (swept.Level > 0) solo.Set("Status", "warning");
                    AddSoftStory(solo, swept);
                    solo.Set("AnalysesRun", DriftCounter.Analyses);
                    return solo;
                }
            }
            else
                ctx.Log("🔹 نرمیِ طبقه در این اجرا سنجیده نمی‌شود");

            ctx.Log(edition4
                ? "ℹ️ نامنظمی — ویرایش ۴ (بند ۳-۴-۱-۴): ضریبِ همپایه‌سازیِ ۸۵/۹۰/۱۰۰ ٪ از نرمی، پیچش و «ساختمان نامنظم است»"
                : "ℹ️ نامنظمی — گزارشی است و در همپایه‌سازی ضرب نمی‌شود");
            ctx.Log("   - نرمیِ طبقه: " + (SoftStoryAnalysis.LastOutcome == null ? "سنجیده نشد"
                : SoftStoryAnalysis.LastOutcome.LevelText));
            ctx.Log("   - پیچشی: بعد از همپایه‌سازی (PlanIrregularity)");
            SoftStoryOutcome soft = SoftStoryAnalysis.LastOutcome;
            // A value of -1 marks soft story as not measured: either there was no outcome or it
            // could not be read. Otherwise the outcome's level is handed to scaling.
            int softLevel = soft != null && soft.Read ? soft.Level : -1;
            // ویرایش ۴ خرپشتهٔ سبک را بخشی از بام می‌داند (گزارشش در مرحلهٔ خرپشته)
            RoofStoriesOutcome roof4 = RoofStories.Last;
            Func<string, bool> countedStories = null;
            // A filter is built only in edition 4 when light penthouses were found. It drops those
            // stories by name, ignoring case. A null filter means every story counts.
            if (edition4 && roof4 != null && roof4.Read && roof4.LightPenthouses.Count > 0)
                countedStories = s => !roof4.LightPenthouses.Contains(s, StringComparer.OrdinalIgnoreCase);

            // ۲) همپایه‌سازی طیف با Aj
            ctx.Log("🔹 مرحله 3: Aj و همپایه‌سازیِ طیف...");
            // Both values are stored on the state as well as passed to scaling, so later steps
            // that receive only the state see the same soft level and story filter.
            state.SoftLevel = softLevel;
            state.CountedStories = countedStories;

            // Without detected seismic load cases, scaling is skipped entirely. ScalingNote then
            // stays empty and the scale coefficient is left unchanged.
            if (settings.LoadCases.Detected != null)
            {
                SeismicScalingResult scaling = SeismicScaling.Run(
                    ctx, SapModel, settings.LoadCases.Detected, state.WorkingDirectory,
                    SeismicScaling.ParamsFrom(ctx), softLevel, countedStories);

                // The scaling step is counted as two analyses in the run total.
                DriftCounter.Analyses += 2;
                ctx.Log("✅ " + scaling.Message);
                foreach (string n in scaling.Notes) ctx.Log("   " + n);

                // In edition 4 the coefficient reason is appended in parentheses when it is
                // non-empty. This note later becomes the first message of the result.
                state.ScalingNote = scaling.Message + (edition4 && scaling.CoefficientWhy.Length > 0
                    ? " (" + scaling.CoefficientWhy + ")" : "");
                state.ScaleCoefficient = scaling.Coefficient;
            }
            else
                ctx.Log("⚠️ حالت‌های زلزله از مدل خوانده نشد — Aj و همپایه‌سازی انجام نشد.");

            // ۳) نامنظمی پیچشی — بعد از همپایه‌سازی
            state.PlanIrregularity = PlanIrregularity.Run(ctx, SapModel, ctx.OutputFolder, settings.LoadCases);
            // A null or unread torsion outcome is only logged as not measured here. Finish and the
            // seismic category check still receive it as is.
            ctx.Log("✅ TIR = " + (state.PlanIrregularity != null && state.PlanIrregularity.Read
                ? state.PlanIrregularity.MaxTIR.ToString("0.000") + " ← " + state.PlanIrregularity.LevelText
                : "سنجیده نشد"));

            // A value of 2 runs static only and 1 runs static then dynamic. Any other value leaves
            // both reports null, so no drift table, failing story or ladder follows.
            if (analysisType == 2)
            {
                ctx.Log("🔹 مرحله 4: اجرای تحلیل استاتیکی...");
                staticReport = StaticDriftAnalysis.Run(ctx, SapModel, state, samples, ignoreStory);
                // In edition 4, θ is computed right after the static drift, so it is present even
                // when the ladder is off or never runs.
                if (edition4) Theta4(ctx, SapModel, settings, pdelta);
            }
            else if (analysisType == 1)
            {
                ctx.Log("🔹 مرحله 4: اجرای تحلیل استاتیکی...");
                staticReport = StaticDriftAnalysis.Run(ctx, SapModel, state, samples, ignoreStory);
                if (edition4) Theta4(ctx, SapModel, settings, pdelta);

                ctx.Log(edition4
                    ? "🔹 مرحله 5: اجرای تحلیل دینامیکی با همپایه‌سازی (ویرایش ۴، بند ۳-۴-۱-۴)..."
                    : "🔹 مرحله 5: اجرای تحلیل دینامیکی با همپایه‌سازی کامل...");
                dynamicReport = DynamicDriftAnalysis.RunWithScaling(ctx, SapModel, state, samples, ignoreStory);
            }

            if (settings.AutoUpgrade)
            {
                // The ladder needs a drift report to start from, and the dynamic report is
                // preferred when both exist.
                if (staticReport != null || dynamicReport != null)
                {
                    // نردبانِ واحد (تیر از پایین، بعد ستون): فقط روی طبقهٔ رد، سهمِ دریفت
                    // را می‌شناسد و در هر پله همهٔ تحلیل‌ها با همپایه‌سازیِ دوبارهٔ Aj تازه
                    // می‌شوند تا هر طبقه بر مبنای تحلیلِ همان پله رد/قبول شود.
                    int before = DriftCounter.Analyses;
                    ctx.Log("🔹 مرحله 6: نردبانِ ارتقای دریفت (اول تیر، بعد ستون)...");
                    BeamLadder.Run(ctx, SapModel, state, samples,
                        dynamicReport ?? staticReport);
                    ctx.Log("   تحلیل‌های نردبان (با همپایه‌سازیِ دوباره): " + (DriftCounter.Analyses - before));
                    // Both reports are replaced by versions rebuilt from the post-ladder analysis.
                    // If the rebuild fails they are flagged NoData, which triggers the
                    // not-controlled override at the end of Run.
                    RebuildAfterLadder(ctx, SapModel, state, samples, ref staticReport, ref dynamicReport);
                    // پس از ارتقا θ دوباره حساب می‌شود
                    if (edition4 && pdelta != null) { pdelta.Theta.Clear(); Theta4(ctx, SapModel, settings, pdelta); }
                }
            }
            else
                ctx.Log("🔸 ارتقای خودکار غیرفعال است");

            // گزارش نهایی و ذخیره مدل
            ctx.Log("📄 تولید گزارش نهایی...");
            // The text report is written from the state and the final drift reports before the
            // seismic category and separation checks run.
            TextReport.WriteFinal(ctx, state, staticReport, dynamicReport);

            // دسته‌بندی لرزه‌ای و درز انقطاع
            sdc = SeismicCategoryChecks.Sdc(ctx, settings.BuildingParameters ?? new BuildingParameters(),
                SoftStoryAnalysis.LastOutcome, state.PlanIrregularity);
            joint = SeismicCategoryChecks.Separation(ctx, SapModel, settings, state.WorkingDirectory);

            // ذخیرهٔ مدل در پوشهٔ کاری با همان نامِ فایلِ مدل
            try
            {
                // With no model path, the model is saved as Model_Drift.edb. Otherwise the model's
                // own file name is reused inside the working directory. A failed save is swallowed
                // below and does not clear success.
                string modelFile = string.IsNullOrEmpty(ctx.ModelPath) ? "Model_Drift.edb"
                    : System.IO.Path.GetFileName(ctx.ModelPath);
                string modelSavePath = System.IO.Path.Combine(state.WorkingDirectory, modelFile);
                SapModel.File.Save(modelSavePath);
                ctx.Log("💾 مدل ذخیره شد: " + modelSavePath);
            }
            catch
            {
                // ذخیره نکردنِ فایلِ مدل مانع از تکمیل موفقِ کنترل دریفت نمی‌شود.
            }

            ctx.Log("✅ تحلیل دریفت کامل شد");
            // Success is set only after every step above has finished. The drift, category and θ
            // verdicts are applied to the result later.
            success = true;
            message = "تحلیل دریفت با موفقیت کامل شد";
        }
        catch (Exception ex)
        {
            // Any exception lands here, including a failed analysis run. Outcomes filled before
            // the failure stay and are still reported by Finish.
            ctx.Log("❌ خطا در اجرای تحلیل دریفت: " + ex.Message);
            success = false;
            message = "خطا در اجرای تحلیل دریفت: " + ex.Message;
        }

        // نتیجه + فایل‌های خروجی: همیشه تولید می‌شوند، حتی اگر محاسبه خراب شود.
        ControlResult output = Finish(settings, staticReport, dynamicReport,
            success, message, pdelta, cracked, state.PlanIrregularity, sdc, joint);
        // Inserted at index 0 so the scaling note leads the messages, ahead of everything Finish
        // added.
        if (!string.IsNullOrEmpty(state.ScalingNote))
            output.Messages.Insert(0, state.ScalingNote);
        foreach (string entry in rolesLog) output.AddMessage(entry);
        foreach (string w in ModalPeriods.LastWarnings) output.AddMessage(w);
        // The beam role table exists only when roles were actually detected from the model.
        if (roles != null) output.AddTable(roles.Table());

        // These verdicts apply only to a completed run. Each failing check sets Passed to false
        // and status to fail, and the category and θ checks append to the summary after a dash.
        // Failing stories are merged with Distinct, so a story failing in both static and dynamic
        // is listed once.
        if (success)
        {
            // طبقاتِ از حد گذشته ⇒ وضعیتِ نتیجه و پارامتر به‌روز می‌شود
            List<string> failing = new List<string>();
            if (staticReport != null) failing.AddRange(staticReport.ProblematicStories);
            if (dynamicReport != null) failing.AddRange(dynamicReport.ProblematicStories);
            failing = failing.Distinct().ToList();
            if (failing.Count > 0)
            {
                output.Passed = false;
                output.Summary = "دریفت در " + failing.Count + " طبقه از حدِ مجاز بیشتر است: "
                    + string.Join("، ", failing);
                output.Set("Status", "fail");
            }
            else
                output.Summary = "دریفتِ همهٔ طبقه‌ها در حدِ مجاز است";
            // مؤلفهٔ ممنوع در ردهٔ لرزه‌ای ⇒ تحلیل از تأیید می‌افتد
            if (sdc != null && sdc.Forbidden.Count > 0)
            {
                output.Passed = false;
                output.Summary += " — " + string.Join(" و ", sdc.Forbidden) + " در " + sdc.Label
                    + (sdc.Edition == 4 ? " روی زمینِ نوعِ IV" : "") + " مجاز نیست (" + sdc.Clause + ")";
                output.Set("Status", "fail");
            }
            // شاخصِ پایداری θ (ویرایش ۴ بند ۳-۶)
            if (pdelta != null && pdelta.Edition == 4 && pdelta.ThetaRead && pdelta.Unstable.Count > 0)
            {
                output.Passed = false;
                output.Summary += " — شاخصِ پایداری θ از θmax بیشتر است در "
                    + string.Join("، ", pdelta.Unstable) + " (ویرایش ۴ بند ۳-۶)";
                output.Set("Status", "fail");
            }
        }
        // ── دریفتی سنجیده نشده ⇒ «موفق» نیست ──
        if ((staticReport != null && staticReport.NoData) ||
            (dynamicReport != null && dynamicReport.NoData))
        {
            output.Passed = false;
            output.Summary = "دریفت کنترل نشد: هیچ ردیفی از حالت‌های دریفت در نتیجهٔ تحلیل پیدا نشد";
            output.Messages.Insert(0, "⚠ " + output.Summary + " — حالت‌های خوانده‌شده: "
                + (settings.LoadCases.Detected != null ? settings.LoadCases.Detected.Describe() : "—"));
        }
        return output;
    }

    /// <summary>
    /// تیرهای پیرامونی و کنارگذاشتنیِ نردبان را، اگر در فرم خودکار مانده باشند، از مدل
    /// می‌خواند (<see cref="BeamRoles"/>) و در تنظیمات می‌نشاند.
    /// </summary>
    static List<string> FillBeamRoles(ControlContext ctx, cSapModel sap, DriftSettings settings,
                                      out BeamRoles roles)
    {
        // The notes are returned to Run, which adds them to the result. roles stays null unless
        // detection runs, and Run adds the role table only then.
        List<string> notes = new List<string>();
        roles = null;
        ctx.Log("🔎 تیرهای نردبانِ ارتقا:");
        // مقدارِ پیش‌فرضِ قدیمیِ فرم پاک می‌شود
        if (BeamRoles.IsLegacyExcluded(settings.ExcludedBeamLabels))
        {
            settings.ExcludedBeamLabels = "";
            notes.Add("ℹ «لیبل‌های کنارگذاشتنی» همان پیش‌فرضِ قدیمیِ «L*, B1» بود"
                + " (در مدلِ تازه B1 ممکن است تیرِ واقعیِ قاب باشد) ← با تیرهای داخلِ دیوارِ همین مدل جایگزین شد.");
        }

        // When both label lists were given on the form, nothing is detected and roles stays null.
        if (!BeamRoles.IsAuto(settings.PerimeterBeamLabels)
            && !BeamRoles.IsAuto(settings.ExcludedBeamLabels))
        {
            ctx.Log("   هر دو فهرست از فرم.");
            return notes;
        }

        BeamRoles found = BeamRoles.Detect(sap, ctx.Log);
        roles = found;
        // Both flags are read before Fill replaces the labels, so the notes below describe only
        // the lists that were left automatic.
        bool wasAuto = BeamRoles.IsAuto(settings.PerimeterBeamLabels);
        bool excludedAuto = BeamRoles.IsAuto(settings.ExcludedBeamLabels);
        settings.PerimeterBeamLabels = BeamRoles.Fill(ctx, "تیرهای پیرامونی",
            settings.PerimeterBeamLabels, () => found.PerimeterLabels());
        settings.ExcludedBeamLabels = BeamRoles.Fill(ctx, "کنارگذاشتنی‌ها (داخلِ دیوار)",
            settings.ExcludedBeamLabels, () => found.IgnoredLabels());
        // An empty filled list is reported with the word for none rather than left blank.
        if (wasAuto) notes.Add("تیرهای پیرامونیِ نردبان (خودکار، قابِ بیرونی): "
            + (settings.PerimeterBeamLabels.Length == 0 ? "هیچ" : settings.PerimeterBeamLabels));
        if (excludedAuto) notes.Add("تیرهای کنارگذاشته از ارتقا (خودکار، داخلِ دیوار): "
            + (settings.ExcludedBeamLabels.Length == 0 ? "هیچ" : settings.ExcludedBeamLabels));
        notes.AddRange(found.Notes);
        return notes;
    }

    /// <summary>
    /// گزارش‌های دریفت را از تحلیلِ نهایی (پس از نردبان) دوباره می‌سازد تا گزارش و کنترل
    /// یک عدد بگویند. اگر جدولِ نهایی داده نداشته باشد یا ساختِ آن خطا بدهد، گزارشِ
    /// پیش از ارتقا «بی‌داده» علامت می‌خورد.
    /// </summary>
    static void RebuildAfterLadder(ControlContext ctx, cSapModel sap, DriftState state,
                                   int floorCount, ref DriftReport staticReport, ref DriftReport dynamicReport)
    {
        try
        {
            ctx.Log("📄 گزارش‌های دریفت از تحلیلِ نهایی (پس از نردبان)...");
            // Captured before the refs are overwritten, because its upgrade log and column count
            // are copied onto the rebuilt report.
            DriftReport driftedOn = dynamicReport ?? staticReport;
            DriftSnapshot final = DriftVerdict.Take(ctx, sap, state, floorCount, "FinalStoryDrifts.csv");

            // An empty final table means the ladder's effect cannot be verified, so both existing
            // reports are flagged NoData instead of being kept as valid.
            if (final.NoData)
            {
                ctx.Log("⚠️ جدولِ دریفتِ پس از ارتقا ردیفی نداشت — گزارشِ پیش از ارتقا می‌ماند و «بی‌داده» علامت خورد.");
                foreach (DriftReport r in new[] { staticReport, dynamicReport })
                    if (r != null) r.NoData = true;
                return;
            }

            // This set holds the stories still failing after the ladder, compared without regard
            // to case.
            HashSet<string> failing = new HashSet<string>(final.FailingStories(), StringComparer.OrdinalIgnoreCase);
            DriftReport final2 = final.Dynamic ?? final.Static;

            // گزارشِ ارتقا حفظ شود
            final2.UpgradeLog.AddRange(driftedOn.UpgradeLog);
            final2.UpgradedColumnsCount = driftedOn.UpgradedColumnsCount;
            // Only stories that still fail keep their suggestion. For example, suggestions Story2
            // and Story3 with only Story3 failing now keep just Story3.
            final2.StoriesNeedingSuggestions.AddRange(
                driftedOn.StoriesNeedingSuggestions.Where(s => failing.Contains(s)));

            // A report is replaced only if it existed before, so a static-only run stays
            // static-only. The dynamic report also needs a rebuilt dynamic snapshot; without one,
            // the pre-ladder dynamic report stays.
            if (staticReport != null) { staticReport = final.Static; StoryDrifts.Save(ctx, state, staticReport, "استاتیکی"); }
            if (dynamicReport != null && final.Dynamic != null)
            {
                dynamicReport = final.Dynamic;
                StoryDrifts.Save(ctx, state, dynamicReport, "دینامیکی");
            }
            ctx.Log("   طبقه‌های رد پس از ارتقا: " + (failing.Count == 0 ? "هیچ" : string.Join("، ", failing)));
        }
        catch (Exception ex)
        {
            // گزارشِ پیش از ارتقا دیگر معتبر نیست ⇒ NoData می‌خورد
            ctx.Log("⚠️ ساختِ گزارشِ پس از ارتقا ناموفق بود: " + ex.Message
                + " — گزارشِ پیش از ارتقا «بی‌داده» علامت خورد.");
            // Any exception flags both existing reports NoData, the same handling as an empty
            // final table.
            foreach (DriftReport r in new[] { staticReport, dynamicReport })
                if (r != null) r.NoData = true;
        }
    }

    /// <summary>
    /// ویرایش ۴ بند ۳-۶: شاخصِ پایداری θ را در دو جهت (ExDrift/EyDrift) با Cdِ هر جهت
    /// حساب می‌کند (<see cref="PDeltaCheck.Theta"/>).
    /// </summary>
    static void Theta4(ControlContext ctx, cSapModel sap, DriftSettings settings, PDeltaOutcome pdelta)
    {
        // With no P-Delta outcome there is nothing to fill. Otherwise each direction gets the Cd
        // of its own drift limit.
        if (pdelta == null) return;
        DriftLimit infoX = DriftLimit.ForX(settings);
        DriftLimit infoY = DriftLimit.ForY(settings);
        // Stories are skipped using StoryDrifts.Skipped with a null first argument, evaluated once
        // per story name.
        PDeltaCheck.Theta(ctx, sap, ctx.OutputFolder, pdelta,
            settings.LoadCases.ExDriftName, settings.LoadCases.EyDriftName, infoX.Cd, infoY.Cd,
            s => StoryDrifts.Skipped(null, s));
    }

    /// <summary>
    /// Used by the soft-story-only return and by Finish. The summary line is added only when
    /// non-empty, while the table and the three soft-story parameters are always set.
    /// </summary>
    static void AddSoftStory(ControlResult output, SoftStoryOutcome soft)
    {
        string line = SoftStoryAnalysis.Summary(soft);
        if (line.Length > 0) output.AddMessage(line);

        // طبقه‌ای که دیافراگم ندارد در نرمیِ طبقه تحلیل نشد — کاربر باید بداند.
        if (soft.SkippedNoDiaphragm.Count > 0)
            output.AddMessage("ℹ خرپشتهٔ " + string.Join("، ", soft.SkippedNoDiaphragm)
                + " دیافراگم ندارد و سختی‌اش از مرکزِ جرمِ دیافراگم حساب‌پذیر نیست —"
                + " در نرمیِ طبقه تحلیل نشد؛ بالاترین طبقهٔ سنجیده «طبقهٔ بالا» ندارد.");

        output.AddTable(SoftStoryAnalysis.Table(soft));
        output.Set("SoftStoryLevel", soft.LevelText);
        output.Set("SoftStories", string.Join("، ", soft.SoftStories));
        output.Set("SoftStoryExempt", soft.Exempt);
    }

    /// <summary>
    /// Builds the result from scratch, so it must run after all steps. Any outcome argument may be
    /// null; the summary and table helpers receive it unchecked, and null is tested only where
    /// shown.
    /// </summary>
    static ControlResult Finish(DriftSettings settings, DriftReport staticReport,
        DriftReport dynamicReport, bool success, string message, PDeltaOutcome pdelta,
        CrackedOutcome cracked, PlanIrregularityOutcome plan, SdcOutcome sdc, SeparationOutcome joint)
    {
        // Choosing Ok or Failed depends only on success. The drift verdict is applied afterwards
        // by Run.
        ControlResult output = success ? ControlResult.Ok(message) : ControlResult.Failed(message);
        // These counts are taken per report and are also emitted as the StaticProblematicCount and
        // DynamicProblematicCount parameters.
        int sp = staticReport == null ? 0 : staticReport.ProblematicStories.Count;
        int dp = dynamicReport == null ? 0 : dynamicReport.ProblematicStories.Count;
        output.AddMessage("طبقات مشکل‌دار (استاتیکی): " + sp);
        output.AddMessage("طبقات مشکل‌دار (دینامیکی): " + dp);

        // خرپشته و آنچه از آن کسر شده ⇒ پیام و پارامتر (شفافیتِ حسابِ دریفت)
        RoofStoriesOutcome roof = RoofStories.Last;
        string roofLine = RoofStories.Summary(roof);
        if (roofLine.Length > 0) output.AddMessage(roofLine);

        if (roof != null)
        {
            foreach (string c in roof.Changes) output.AddMessage(c);
            foreach (string w in roof.Warnings) output.AddMessage(w);

            // ویرایش ۴ (۳-۳-۶): سبک ⇒ بخشیِ بام؛ سنگین ⇒ طبقهٔ مستقل
            if (roof.Read && roof.IsEdition4 && roof.Penthouses.Count > 0)
            {
                // Penthouses not listed as light are standalone stories, matched by name ignoring
                // case.
                List<string> standalone = roof.Penthouses
                    .Where(p => !roof.LightPenthouses.Contains(p, StringComparer.OrdinalIgnoreCase)).ToList();
                if (roof.LightPenthouses.Count > 0)
                    output.AddMessage("ℹ ۲۸۰۰ ویرایش ۴ (تبصرهٔ ۳-۳-۶): خرپشتهٔ سبکِ "
                        + string.Join("، ", roof.LightPenthouses)
                        + " (≤ ۲۵٪ وزنِ بام) بخشی از بام است و طبقه نیست — دریفت، نرمی و پیچشش کنترل نشد.");
                if (standalone.Count > 0)
                    output.AddMessage("ℹ خرپشتهٔ " + string.Join("، ", standalone)
                        + " (> ۲۵٪ وزنِ بام) طبقهٔ مستقل است — دریفتش کنترل شد.");
            }
            else if (roof.Read && roof.Penthouses.Count > 0)
            {
                // Outside edition 4, every detected penthouse is reported as drift-checked. A
                // non-blank IgnoreStory from the form is reported as unused.
                output.AddMessage("ℹ ۲۸۰۰ ویرایش ۵ برای دریفتِ خرپشته معافیتی ندارد؛ دریفتِ "
                    + string.Join("، ", roof.Penthouses) + " هم کنترل شد"
                    + (string.IsNullOrWhiteSpace(settings.IgnoreStory) ? "."
                        : " و «طبقه ایگنور» ِ فرم («" + settings.IgnoreStory + "») در کنترلِ دریفت به کار نرفت."));
            }

            if (roof.Problem != null) output.AddMessage("⚠ " + roof.Problem);
        }
        // Roof parameters are set only for a readable roof, with the height rounded to two
        // decimals.
        if (roof != null && roof.Read)
        {
            output.Set("DetectedRoofStory", roof.Roof);
            output.Set("DetectedPenthouses", string.Join(",", roof.Penthouses));
            output.Set("DetectedHeightMeters", System.Math.Round(roof.Height, 2));
        }

        // نتیجهٔ سنجه‌های موجود
        string pline = PDeltaCheck.Summary(pdelta);
        if (pline.Length > 0) output.AddMessage(pline);

        string cline = CrackedSections.Summary(cracked);
        if (cline.Length > 0) output.AddMessage(cline);

        string pi = PlanIrregularity.Summary(plan);
        if (pi.Length > 0) output.AddMessage(pi);

        // دسته‌بندی لرزه‌ای و درز انقطاع
        string sdcLine = SeismicCategoryChecks.Summary(sdc);
        if (sdcLine.Length > 0) output.AddMessage(sdcLine);
        string jointLine = SeismicCategoryChecks.Summary(joint);
        if (jointLine.Length > 0) output.AddMessage(jointLine);

        // A soft-story problem message replaces the soft-story table and parameters. Only an
        // outcome without a problem adds them.
        if (SoftStoryAnalysis.LastProblem != null)
            output.AddMessage("⚠ " + SoftStoryAnalysis.LastProblem);
        else if (SoftStoryAnalysis.LastOutcome != null)
            AddSoftStory(output, SoftStoryAnalysis.LastOutcome);
        AddDriftTable(output, staticReport, "استاتیکی");
        AddDriftTable(output, dynamicReport, "دینامیکی");
        output.AddTable(PDeltaCheck.Table(pdelta));

        // جدول θ (ویرایش ۴ بند ۳-۶) فقط وقتی هست که پر شده باشد
        ResultTable thetaTable = PDeltaCheck.ThetaTable(pdelta);
        // The θ, category and separation tables are added only when their builders return one. The
        // other tables are added regardless.
        if (thetaTable != null) output.AddTable(thetaTable);
        output.AddTable(CrackedSections.Table(cracked));
        output.AddTable(PlanIrregularity.Table(plan));
        ResultTable sdcTable = SeismicCategoryChecks.Table(sdc);
        if (sdcTable != null) output.AddTable(sdcTable);
        ResultTable jointTable = SeismicCategoryChecks.Table(joint);
        if (jointTable != null) output.AddTable(jointTable);
        if (roof != null) output.AddTable(RoofStories.Table(roof));

        // مقادیر سنجه‌ها برای جدول پارامتر
        output.Set("PDeltaDefined", pdelta != null && pdelta.Defined);
        output.Set("PDeltaOk", pdelta != null && pdelta.Ok);
        output.Set("CrackedOk", cracked != null && cracked.Ok);
        output.Set("TorsionLevel", plan == null ? "ندارد" : plan.LevelText);
        output.Set("MaxTIR", plan == null ? 0 : plan.MaxTIR);
        if (sdc != null && sdc.Known) output.Set("SeismicDesignCategory", (int)sdc.Category);
        output.Set("SeparationJointRequired", joint != null && joint.Required);
        // Maximum separation values are multiplied by 100 and rounded to one decimal for these
        // keys; 0.04372 gives 4.4, and a null outcome gives 0.
        output.Set("SeparationDeltaMaxXcm", joint == null ? 0 : System.Math.Round(joint.MaxDmX * 100, 1));
        output.Set("SeparationDeltaMaxYcm", joint == null ? 0 : System.Math.Round(joint.MaxDmY * 100, 1));
        output.Set("AnalysesRun", DriftCounter.Analyses);
        // کارِ مجازی بعضی موارد را رد کرده ⇒ نتیجه تقریبی است
        if (VirtualWork.SkippedTotal > 0) output.Set("FastApprox", true);
        output.Set("StaticProblematicCount", sp);
        output.Set("DynamicProblematicCount", dp);
        // The structured report is built last, from the same reports the drift tables above used.
        DriftReportBuilder.Build(output, settings, staticReport, dynamicReport);
        return output;
    }

    static void AddDriftTable(ControlResult output, DriftReport report, string typeName)
    {
        // Missing or empty drift lists add no table. Null text cells show a dash, drift ratios use
        // six decimals and the limit uses four.
        if (report == null || report.StoryDrifts == null || report.StoryDrifts.Count == 0)
            return;
        ResultTable table = new ResultTable("دریفت طبقات — تحلیل " + typeName,
            new[] { "طبقه", "ترکیب بار", "جهت", "دریفت ارتجاعی Δeu/h", "تغییرمکان طرح ΔM/h", "حد مجاز Δa/h", "وضعیت" });
        foreach (StoryDriftData d in report.StoryDrifts)
            table.AddRow(d.StoryName ?? "—", d.LoadCase ?? "—", d.Direction ?? "—",
                d.MaxDrift.ToString("F6"), d.DriftRatio.ToString("F6"), d.AllowableRatio.ToString("F4"), d.Status ?? "—");
        output.AddTable(table);
    }
}
