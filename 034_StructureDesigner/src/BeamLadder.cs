using System; 
using System.Collections.Generic; 
using System.Linq; 
using ETABSv1; 
using Etabs.Sdk; 
 
/// <summary>
/// نردبان ارتقای دریفت: اول تیر، بعد (در صورت تیکِ کاربر) ستون.
/// 1) تیرهای پیرامونی + راستای ردّشده — فقط ارتفاع
/// 2) تیرهای پیرامونی + راستای ردّشده — عرض+ارتفاع
/// 3) همهٔ تیرهای پیرامونی — فقط ارتفاع
/// 4) همهٔ تیرهای پیرامونی — عرض+ارتفاع
/// 5) همهٔ تیرهای طبقه به‌جز کنارگذاشته‌ها — عرض+ارتفاع
/// 5.5) (تیکِ کاربر «ارتقای ستون») ستون‌های همان طبقه، هر گام یک پله بزرگ‌تر
/// هر گام: اعمال → تحلیل → بازرسی. طبقه‌هایی که نردبان رفعشان نکرد برای پیشنهادِ متنی ثبت می‌شوند.
/// </summary>
public static class BeamLadder
{
    /// <summary>
    /// سقف دورهای نردبان.
    /// </summary>
    public const int MaxPasses = 3;

    /// <summary>کارِ مجازیِ فعال در طولِ نردبان (در صورت وجود).</summary>
    private static VirtualWork _vw;

    public static void Run(ControlContext ctx, cSapModel sap, DriftState state, int floorCount, DriftReport log)
    {
        ctx.Log("🪜 شروع نردبانِ ارتقای دریفت (اول تیر، بعد ستون)...");
        var s = state.Settings;
        // At least one step per stage, even when the setting is zero or negative.
        int maxSteps = Math.Max(1, s.MaxUpgradeIterations);
        var perimeterSet = UpgradeCaps.ParseLabelList(s.PerimeterBeamLabels);
        var excludedPatterns = UpgradeCaps.ParseLabelList(s.ExcludedBeamLabels).ToList();

        // پیکربندی قفل‌های ضخامت و ارتفاعِ تیر
        UpgradeCaps.Load(ctx, state);
        ctx.Log("   تیرهای پیرامونی (لیبل): " + (perimeterSet.Count > 0 ? string.Join(", ", perimeterSet.ToArray()) : "—"));
        ctx.Log("   لیبل‌های کنارگذاشتنی: " + (excludedPatterns.Count > 0 ? string.Join(", ", excludedPatterns) : "—"));
        ctx.Log("   سقفِ گام‌های هر مرحله (تیر و ستون، «حداکثر تکرار ارتقا»): " + maxSteps + " — هر گام یک پله");
        if (perimeterSet.Count == 0)
            ctx.Log("   ⚠️ لیستِ تیرهای پیرامونی خالی است؛ مراحل ۱..۴ کاری نمی‌کنند. مرحله ۵ (همه‌ی تیرها) همچنان اجرا می‌شود.");

        // طبقاتِ مشکل‌دار از آخرین نتایجِ دریفت
        var ws0 = DriftVerdict.Take(ctx, sap, state, floorCount, "FinalStoryDrifts.csv");
        var failingStories = ws0.FailingStories();
        if (failingStories.Count == 0) { ctx.Log("✅ هیچ طبقه‌ی مشکل‌داری برای ارتقا نیست."); return; }
        ctx.Log("   طبقاتِ مشکل‌دار: " + string.Join(", ", failingStories));
        // پایهِ کالیبراسیون یک‌بار ثبت می‌شود و ضریب‌ها/طیف در پایانِ مراحل و پایانِ نردبان بازسنجی می‌شوند.
        LadderCalibration.Baseline(ctx, sap, state);
        // `_vw` is a static field for the whole ladder. Only one Run may be active at a time, and
        // it is cleared at the end.
        _vw = VirtualWork.Start(ctx, sap, state, failingStories);
        // A tracker that exists is given one analysis first, so its data matches the current
        // model.
        if (_vw != null) { Reanalyze(ctx, sap); _vw.Refresh(); }
        // Story names are compared ignoring case, both here and in the suggestion list.
        var exhausted = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // طبقه‌هایی که نردبان جواب نداد (دوباره امتحان نمی‌شوند)

        // دورهای نردبان (حداکثر سه): دورِ دیگر طبقه‌هایی که هنوز/دوباره ردّ می‌شوند
        for (int pass = 1; pass <= MaxPasses; pass++)
        {
            // Pass 1 reuses the stories found above. Later passes re-read the drifts, because
            // upgrading one storey can push another over the limit. Stories already given up on
            // are left out.
            var todo = pass == 1 ? failingStories
                : DriftVerdict.Take(ctx, sap, state, floorCount, "FinalStoryDrifts.csv").FailingStories().Where(s2 => !exhausted.Contains(s2)).ToList();
            if (todo.Count == 0) break;
            if (pass > 1) ctx.Log("   ↻ دورِ " + pass + " ِ نردبان — طبقه‌های تازه‌رد یا دوباره‌رد: " + string.Join(", ", todo.ToArray()));

            foreach (var story in todo)
            {
                if (!RunForStory(ctx, sap, state, story, floorCount, perimeterSet, excludedPatterns, log, maxSteps))
                {
                    ctx.Log("   ⚠️ طبقه " + story + ": نردبان جواب نداد → پیشنهادِ متنی.");
                    exhausted.Add(story);
                    // A story is added to the suggestion list only once, even if several passes
                    // give up on it.
                    if (!log.StoriesNeedingSuggestions.Contains(story)) log.StoriesNeedingSuggestions.Add(story);
                }
            }
        }
        ctx.Log("🪜 نردبانِ ارتقای دریفت پایان یافت.");

        // پس از پایانِ همهٔ نردبان‌ها کارِ مجازی برداشته و مدل دوباره تحلیل می‌شود.
        if (_vw != null) { _vw.Remove(); _vw = null; Reanalyze(ctx, sap); }

        // ضرایب و طیفِ مصالح مربوط به آخرین کانفیگِ مدل است
        LadderCalibration.MaybeRun(ctx, sap, state, "پایانِ نردبان", force: true);
        if (state.Recalibrations > 0)
            log.UpgradeLog.Add("C و K ِ الگوهای دریفت و همپایه‌سازیِ طیف " + state.Recalibrations + " بار با سختیِ تازه از نو حساب شد.");
    }

    // ================================================================
    // حلقه‌ی هر طبقه
    // ================================================================
    private static bool RunForStory(ControlContext ctx, cSapModel sap, DriftState state, string story,
        int floorCount, HashSet<string> perimeterSet, List<string> excludedPatterns, DriftReport log, int maxSteps)
    {
        ctx.Log("   ── طبقه " + story + " ──");
        // تیرهای همین طبقه یک‌بار خوانده می‌شوند
        var storyBeams = BeamSections.ForStory(ctx, sap, state, story);
        ctx.Log("      تعداد تیرهای طبقه: " + storyBeams.Count);

        // ---- مراحل ۱..۵ : تیر ----
        for (int stage = 1; stage <= 5; stage++)
        {
            // بازرسیِ آغازِ مرحله
            var wsStage = DriftVerdict.Take(ctx, sap, state, floorCount, "FinalStoryDrifts.csv");
            // At stage 1 a passing story was fixed by upgrades made to other storeys.
            if (!wsStage.IsFailing(story, null)) return Fixed(ctx, log, story, stage == 1 ? "پیش از ارتقا (با ارتقای طبقه‌های دیگر)" : "تا مرحله " + (stage - 1) + " (تیر)", 0);

            var problemDirs = wsStage.FailingDirs(story); // راستاهای ردّشده

            UpgradeKind kind;
            List<BeamMember> scope = ScopeForStage(stage, storyBeams, problemDirs, perimeterSet, excludedPatterns, out kind);
            // An empty scope skips the stage. With no perimeter labels, stages 1 to 4 always skip.
            if (scope.Count == 0) { ctx.Log("      مرحله " + stage + ": دامنه خالی — رد شد."); continue; }

            ctx.Log("      ▶️ مرحله " + stage + " (" + (kind == UpgradeKind.HeightOnly ? "فقط ارتفاع" : "عرض+ارتفاع") + ") — " + scope.Count + " تیر | راستاهای رد: " + string.Join("،", problemDirs.ToArray()));
            // هر گام یک پله بزرگ‌تر به همهٔ تیرهای این دامنه
            int step = 0;
            bool stageFixed = false;
            while (step < maxSteps)
            {
                int changed = UpgradeScopeOneStep(ctx, sap, state, scope, kind);
                if (changed == 0) { ctx.Log("      مرحله " + stage + ": سکشنِ بزرگ‌تری نماند — مرحله‌ی بعد."); break; }
                step++;
                state.ChangedSinceCalibration = true;

                // When the virtual-work tracker allows skipping analysis, the step changes
                // sections without reanalysing or rechecking. The loop then keeps stepping until
                // the step cap or until no larger section exists. EndStage makes up the deferred
                // analysis through `_vw.Blind`.
                if (_vw == null || !_vw.SkipAnalysis(story, problemDirs))
                {
                    ctx.Log("      مرحله " + stage + "، گام " + step + "/" + maxSteps + ": " + changed + " تیر یک پله بزرگ شد → تحلیلِ مجدد...");
                    Reanalyze(ctx, sap);
                    if (_vw != null) _vw.Refresh();
                    if (!StoryDirectionDrift.StillProblematic(ctx, sap, state, story, null, floorCount)) { stageFixed = true; break; }
                }
            }
            // This is logged only when the cap is reached without a fix. A break for "no larger
            // section" leaves step below the cap.
            if (!stageFixed && step >= maxSteps) ctx.Log("      مرحله " + stage + ": سقفِ " + maxSteps + " گام پر شد — مرحله‌ی بعد.");
            // پایانِ مرحله: اگر چیزی تغییر کرده بود دوباره بازرسی می‌شود
            if (EndStage(ctx, sap, state, stage.ToString(), step))
            { if (!StoryDirectionDrift.StillProblematic(ctx, sap, state, story, null, floorCount)) return Fixed(ctx, log, story, "مرحله " + stage + " (تیر)", step); }
        }

        // ---- مرحله ۵.۵ : ستون‌ها (فقط با تیکِ کاربر) ----
        if (state.Settings.UpgradeColumns)
        {
            // This check runs before columns are touched, because EndStage rechecks nothing when
            // stage 5 took no steps.
            if (!StoryDirectionDrift.StillProblematic(ctx, sap, state, story, null, floorCount)) return Fixed(ctx, log, story, "تا مرحله ۵ (تیر)", 0);
            ctx.Log("      ▶️ مرحله ۵.۵ — ارتقای ستون‌ها (تیکِ کاربر فعال)");

            // هر گام: ستون‌های طبقه برای راستاهای ردّشده یک پله بزرگ‌تر، سپس تحلیل و بازرسی
            int step = 0;
            bool stageFixed = false;
            while (step < maxSteps)
            {
                // The failing directions are re-read every step, since one direction may clear
                // before the other.
                var probDirs = DriftVerdict.Take(ctx, sap, state, floorCount, "FinalStoryDrifts.csv").FailingDirs(story);
                int n = ColumnUpgrade.UpgradeAll(ctx, sap, state, story, log.UpgradeLog, probDirs);
                if (n == 0) { ctx.Log("      مرحله ۵.۵: ستونی برای ارتقا نماند."); break; }
                step++;
                state.ChangedSinceCalibration = true;
                log.UpgradedColumnsCount += n;
                ctx.Log("      مرحله ۵.۵، گام " + step + "/" + maxSteps + ": " + n + " ستون → تحلیلِ مجدد...");
                Reanalyze(ctx, sap);
                if (_vw != null) _vw.Refresh();
                if (!StoryDirectionDrift.StillProblematic(ctx, sap, state, story, null, floorCount)) { stageFixed = true; break; }
            }
            if (!stageFixed && step >= maxSteps) ctx.Log("      مرحله ۵.۵: سقفِ " + maxSteps + " گام پر شد.");
            if (EndStage(ctx, sap, state, "۵.۵", step))
            { if (!StoryDirectionDrift.StillProblematic(ctx, sap, state, story, null, floorCount)) return Fixed(ctx, log, story, "ارتقای ستون (مرحله ۵.۵)", step); }
        }

        return false;
    }

    /// <summary>
    /// پایانِ یک مرحلهٔ نردبان: اگر مرحله گامی برداشته باشد، تحلیلِ معوقِ کارِ مجازی
    /// انجام و کالیبراسیون بررسی می‌شود؛ true یعنی مرحله تغییری داده است.
    /// </summary>
    private static bool EndStage(ControlContext ctx, cSapModel sap, DriftState state, string stage, int steps)
    {
        // A stage with no steps changed nothing, so there is no analysis, calibration or recheck.
        if (steps == 0) return false;
        // Any steps whose analysis was skipped are analysed here. Without this, the end-of-stage
        // check would read drifts from before those section changes.
        if (_vw != null && _vw.Blind > 0) { Reanalyze(ctx, sap); _vw.Refresh(); }
        // A recalibration changes the stiffness basis, so the tracker is refreshed to match.
        if (LadderCalibration.MaybeRun(ctx, sap, state, "پایانِ مرحله " + stage, false) && _vw != null) _vw.Refresh();
        return true;
    }

    /// <summary>
    /// This always returns true, so callers can return it directly as "fixed".
    /// </summary>
    private static bool Fixed(ControlContext ctx, DriftReport log, string story, string how, int steps)
    {
        ctx.Log("      ✅ طبقه " + story + " رفع شد — " + how + (steps > 0 ? "، " + steps + " گام" : "") + ".");
        log.UpgradeLog.Add("طبقه " + story + ": " + how + " رفع شد" + (steps > 0 ? " (" + steps + " گام در مرحلهٔ آخر)" : "") + ".");
        return true;
    }

    /// <summary>دامنه هر مرحله:
    /// مرحله 1: فقط ارتفاع — تیرهای پیرامونی + راستای ردّشده
    /// مرحله 2: ارتفاع+عرض — تیرهای پیرامونی + راستای ردّشده
    /// مرحله 3: فقط ارتفاع — همهٔ تیرهای پیرامونی
    /// مرحله 4: ارتفاع+عرض — همهٔ تیرهای پیرامونی
    /// مرحله 5: ارتفاع+عرض — همهٔ تیرهای طبقه به‌جز کنارگذاشته‌ها</summary>
    private static List<BeamMember> ScopeForStage(int stage, List<BeamMember> storyBeams, HashSet<string> problemDirs,
        HashSet<string> perimeterSet, List<string> excludedPatterns, out UpgradeKind kind)
    {
        // Odd stages 1 and 3 deepen only. Stages 2, 4 and 5 grow width as well.
        kind = (stage == 1 || stage == 3) ? UpgradeKind.HeightOnly : UpgradeKind.WidthAndHeight;
        switch (stage)
        {
            case 1: case 2:
                return storyBeams.Where(b => UpgradeCaps.InPerimeter(b.Label, perimeterSet) && problemDirs.Contains(b.Direction)).ToList();
            case 3: case 4:
                return storyBeams.Where(b => UpgradeCaps.InPerimeter(b.Label, perimeterSet)).ToList();
            case 5:
                return storyBeams.Where(b => !UpgradeCaps.IsExcluded(b.Label, perimeterSet, excludedPatterns)).ToList();
            default: return new List<BeamMember>();
        }
    }

    /// <summary>یک گام نردبان: هر تیر دامنه یک سکشن بزرگ‌تر می‌گیرد (پهنا/ارتفاع بسته به kind).</summary>
    private static int UpgradeScopeOneStep(ControlContext ctx, cSapModel sap, DriftState state, List<BeamMember> scope, UpgradeKind kind)
    {
        var pending = new List<KeyValuePair<BeamMember, DetailedSectionInfo>>();
        // با هموسان‌سازیِ خط، سکشنِ هر تیر ممکن است در مدل عوض شده باشد؛ از مدل تازه خوانده می‌شود.
        if (BeamLines.On)
            foreach (var b in scope)
            {
                string native = ""; string junk = "";
                // Line unification may have changed this member's section in the model since the
                // beams were read. The cached section is refreshed from the model, but only when
                // the name differs and the model knows the section.
                if (sap.FrameObj.GetSection(b.Name, ref native, ref junk) == 0
                    && b.Section != null && !string.Equals(native, b.Section.Name, StringComparison.OrdinalIgnoreCase))
                {
                    var fresh = state.Sections.GetSectionInfo(native);
                    if (fresh != null) b.Section = fresh;
                }
            }
        foreach (var b in scope)
        {
            // A member without section info is never upgraded.
            if (b.Section == null) continue;
            double maxWidth = UpgradeCaps.BeamMaxHeightMm(state, b);   // قفل‌های ضخامت و ارتفاع این تیر
            DetailedSectionInfo ns;
            if (kind == UpgradeKind.HeightOnly)
                ns = BeamSections.NextSameWidthDeeper(ctx, sap, state, b.Section, maxWidth);
            else
            {
                // پهنا: نه بزرگ‌تر از پهنای ستونِ تکیه‌گاه
                double colW = BeamSections.SupportColumnWidthMm(sap, b.Name);
                ns = BeamSections.NextLargerByArea(ctx, sap, state, b.Section, maxWidth, colW);
                // سکشنِ بدونِ محدودیتِ پهنا، فقط برای گزارشِ اثرِ محدودیت
                var noCap = colW < double.MaxValue ? BeamSections.NextLargerByArea(ctx, sap, state, b.Section, maxWidth, double.MaxValue) : ns;
                if (noCap != null && (ns == null || noCap.Name != ns.Name))
                    ctx.Log("         ↔ تیر " + b.Label + " (" + b.Name + "): عرض به عرضِ ستونِ تکیه‌گاه (" + colW.ToString("0") + " mm) محدود شد — " + noCap.Name + " نه" + (ns == null ? "؛ مقطعِ مجازی نماند" : "، " + ns.Name));
            }
            // A null next section means this member has no larger section within its caps, so it
            // drops out of this step. When every member drops out, the method returns 0 and the
            // stage ends.
            if (ns != null) pending.Add(new KeyValuePair<BeamMember, DetailedSectionInfo>(b, ns));
        }
        if (pending.Count == 0) return 0;

        // ETABS locks the model after an analysis run, and SetSection needs it unlocked. All new
        // sections are picked first so the model is unlocked once per step.
        sap.SetModelIsLocked(false);
        int changed = 0;
        foreach (var kv in pending)
        {
            int ret = sap.FrameObj.SetSection(kv.Key.Name, MaterialGuard.Frame(sap, kv.Key.Name, kv.Value.Name));
            if (ret == 0)
            {
                ctx.Log("         ✅ تیر " + kv.Key.Label + " (" + kv.Key.Name + "): " + kv.Key.Section.Name + " → " + kv.Value.Name);
                // The cached section is replaced only when SetSection succeeds. A member that
                // failed keeps its old section and is tried again on the next step.
                kv.Key.Section = kv.Value;
                if (_vw != null) _vw.Changed(kv.Key.Name, kv.Value.Name);
                changed++;
            }
            else ctx.Log("         ❌ SetSection تیر " + kv.Key.Name + " ناموفق - کد: " + ret);
        }
        // هموسان‌سازیِ خط: سکشنِ تازه را تیرهایِ دیگرِ همان خط هم می‌پذیرند
        if (changed > 0)
        {
            var touched = new List<string>();
            // Every pending member is passed, including any whose SetSection failed. Members on
            // the same line that were re-sectioned are collected in `touched`.
            BeamLines.Unify(ctx, sap, pending.Select(kv => kv.Key.Name), touched);
            // سکشنِ تیرهایی که هموسان‌سازی عوض کرد به کارِ مجازی اعلام می‌شود
            if (_vw != null) foreach (var tname in touched)
                { string s2 = ""; string junk2 = ""; if (sap.FrameObj.GetSection(tname, ref s2, ref junk2) == 0) _vw.Changed(tname, s2); }
        }
        return changed;
    }

    // ================================================================
    // تحلیل مجدد
    // ================================================================
    private static void Reanalyze(ControlContext ctx, cSapModel sap)
    {
        sap.SetModelIsLocked(false);
        int ret = sap.Analyze.RunAnalysis();
        // The count includes runs that returned an error code.
        DriftCounter.Analyses++;
        if (ret != 0) ctx.Log("      ⚠️ تحلیلِ مجدد کد " + ret + " برگرداند.");
    }

    public enum UpgradeKind { HeightOnly, WidthAndHeight }
}
