/*
 * Runs a check-and-upsize loop for the steel members of an ETABS model through its API. Each round
 * selects every load pattern, case and combo for output, then runs analysis and steel design and
 * reads the design results. It then builds failure rows and, when automatic upgrading is on, moves
 * failing members to a next section before the following round. DimensionCaps turns user text into
 * per-column width/depth ceilings, which act as a filter when a next column section is picked.
 * UpgradeFailingMembers consumes the rows from EvaluateFailures and changes frame.Section in the
 * shared frames dictionary, recording each change in the state object. After the loop, optional
 * K-factor and castellated-beam checks run once on the frames and catalog from the final round.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Etabs.Sdk;
using ETABSv1;

/// <summary>سقف ابعادی مقاطع ستون (عرض و عمق).</summary>
public class DimensionCaps
{
    /// <summary>
    /// Slack added to each cap in Within, in the same units as the candidate sizes. Example: a cap
    /// of 40 accepts 40.05 but rejects 40.06.
    /// </summary>
    public const double Tolerance = 0.05;
    /// <summary>
    /// Stored for a side written as "-" or left blank, so that side is effectively unconstrained.
    /// </summary>
    public const double Unlimited = 1_000_000;

    /// <summary>
    /// Keyed by column unique name, ignoring case; each value is a two-element array holding width
    /// then depth.
    /// </summary>
    readonly Dictionary<string, double[]> _caps;
    public int Count => _caps.Count;

    /// <summary>
    /// Private, so instances only come from Parse and the case-insensitive comparer is always in
    /// place.
    /// </summary>
    DimensionCaps() { _caps = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase); }

    /// <summary>متن نگاشت‌ها (UniqueName:عرض×عمق؛…). - = بدون سقف.</summary>
    public static DimensionCaps Parse(string text)
    {
        // Null, empty or whitespace text gives an empty set, so Has is false and Within is true
        // for every column.
        var d = new DimensionCaps();
        if (string.IsNullOrWhiteSpace(text)) return d;
        // Entries may be separated by an ASCII comma, an Arabic comma, a semicolon or a line
        // break. Example: "C12:40x50;C13:-x60" yields two entries.
        foreach (var token in text.Split(new[] { ',', '،', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Name and size may be joined by ':' or '='; any token that does not split into
            // exactly two non-empty parts is skipped silently.
            var kv = token.Split(new[] { ':', '=' }, StringSplitOptions.RemoveEmptyEntries);
            if (kv.Length != 2) continue;
            var name = kv[0].Trim();
            if (name.Length == 0) continue;
            // No RemoveEmptyEntries here, so in "x50" the empty first part survives and is turned
            // into Unlimited below. Example: "-x60" trims "-" to empty, giving Unlimited by 60.
            var p = kv[1].Split(new[] { 'x', 'X', '×', '*' });
            if (p.Length != 2) continue;
            if (p[0].Trim().Trim('-').Length == 0) p[0] = Unlimited.ToString(CultureInfo.InvariantCulture);
            if (p[1].Trim().Trim('-').Length == 0) p[1] = Unlimited.ToString(CultureInfo.InvariantCulture);
            // Parsing uses the invariant culture, so '.' is the decimal point. An unparsable or
            // non-positive size drops the entry, and a later entry with the same name overwrites
            // an earlier one.
            if (double.TryParse(p[0].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var w)
                && double.TryParse(p[1].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var dp)
                && w > 0 && dp > 0)
            {
                d._caps[name] = new[] { w, dp };
            }
        }
        return d;
    }

    /// <summary>آیا برای این ستون محدودیت ابعادی تعریف شده است؟</summary>
    public bool Has(string columnUniqueName)
        => !string.IsNullOrEmpty(columnUniqueName) && _caps.ContainsKey(columnUniqueName);

    /// <summary>
    /// Null or empty names and names without a cap always pass, so only capped columns are
    /// constrained. Example: with cap [40,50], 40×50.04 passes and 45×30 fails.
    /// </summary>
    public bool Within(string columnUniqueName, double candidateWidthCm, double candidateDepthCm)
    {
        if (string.IsNullOrEmpty(columnUniqueName)) return true;
        if (!_caps.TryGetValue(columnUniqueName, out var c)) return true;
        return candidateWidthCm <= c[0] + Tolerance && candidateDepthCm <= c[1] + Tolerance;
    }
}

/// <summary>انتخاب همهٔ Load Pattern / Load Case / Combo / Mode در خروجی و جدول‌ها.</summary>
public static class LoadCaseSelection
{
    /// <summary>
    /// Returns false when sap is null, when any call throws, or when fewer patterns, real cases or
    /// combos read back as selected than exist. Exceptions are logged, not rethrown, so the caller
    /// goes on to run the analysis either way.
    /// </summary>
    public static bool SelectAllForOutput(ControlContext ctx, cSapModel sap)
    {
        if (sap == null) return false;
        var ok = true;
        try
        {
            ctx.Log("انتخاب همهٔ Load Pattern / Load Case / Combo برای خروجی و جدول‌ها");
            int pc = 0, cc = 0, rc = 0;
            string[] pn = null, cn = null, rn = null;
            sap.LoadPatterns.GetNameList(ref pc, ref pn);
            sap.LoadCases.GetNameList(ref cc, ref cn);
            sap.RespCombo.GetNameList(ref rc, ref rn);
            // Null arrays become empty ones, so the loops and Length checks below need no null
            // guards.
            pn = pn ?? new string[0]; cn = cn ?? new string[0]; rn = rn ?? new string[0];

            // The old output selection is cleared first, so afterwards exactly the current cases
            // and combos are selected.
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
            foreach (var c in cn) sap.Results.Setup.SetCaseSelectedForOutput(c, true);
            foreach (var c in rn) sap.Results.Setup.SetComboSelectedForOutput(c, true);

            // Each display setter is skipped for an empty list; the arrays are passed by ref as
            // the API signature requires.
            if (pn.Length > 0) sap.DatabaseTables.SetLoadPatternsSelectedForDisplay(ref pn);
            if (cn.Length > 0) sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref cn);
            if (rn.Length > 0) sap.DatabaseTables.SetLoadCombinationsSelectedForDisplay(ref rn);

            // همهٔ مودها و مودهای کمانش
            AllModes(sap);

            // Reads back what the tables actually hold. sel is reset before each call so one
            // list's array is not fed into the next call. Only the counts are used.
            int pSel = 0, cSel = 0, rSel = 0;
            string[] sel = null;
            sap.DatabaseTables.GetLoadPatternsSelectedForDisplay(ref pSel, ref sel);
            sel = null;
            sap.DatabaseTables.GetLoadCasesSelectedForDisplay(ref cSel, ref sel);
            sel = null;
            sap.DatabaseTables.GetLoadCombinationsSelectedForDisplay(ref rSel, ref sel);
            // حالت‌های داخلیِ ایتبس (نام با ~) از تعداد واقعی کم می‌شوند
            int realCases = 0;
            // Case names starting with '~' are left out of the expected count. Example: 12 cases,
            // 2 of them '~', give an expected 10, so 10 selected counts as complete.
            foreach (var cn0 in cn) if (!cn0.StartsWith("~")) realCases++;
            ctx.Log("   الگو " + pSel + "/" + pn.Length
                + " · حالت " + cSel + "/" + realCases + (realCases < cn.Length ? " (+" + (cn.Length - realCases) + " حالتِ داخلیِ ~)" : "")
                + " · ترکیب " + rSel + "/" + rn.Length);
            // Any shortfall only logs a warning and makes the return value false; the run is not
            // stopped.
            if (pSel < pn.Length || cSel < realCases || rSel < rn.Length)
            {
                ok = false;
                ctx.Log("⚠⚠ همهٔ بارها برای جدول‌ها انتخاب نشد — خروجی ممکن است ناقص باشد.");
            }
        }
        catch (Exception ex)
        {
            ok = false;
            ctx.Log("⚠ خطا در انتخاب بارها برای خروجی: " + ex.Message);
        }
        return ok;
    }

    /// <summary>
    /// Reads the current display output options and returns without change if the read returns
    /// non-zero or if both all-modes and all-buckling are already on. Otherwise it writes every
    /// value back unchanged except those two flags, which are set true.
    /// </summary>
    static void AllModes(cSapModel sap)
    {
        bool userBase = false, allModes = false, allBuckling = false; double bx = 0, by = 0, bz = 0;
        int startMode = 0, endMode = 0, startBuckling = 0, endBuckling = 0, multistep = 0, nonlinear = 0, modalHistory = 0, directHistory = 0, combo = 0;
        if (sap.DatabaseTables.GetOutputOptionsForDisplay(ref userBase, ref bx, ref by, ref bz, ref allModes, ref startMode, ref endMode, ref allBuckling, ref startBuckling, ref endBuckling, ref multistep, ref nonlinear, ref modalHistory, ref directHistory, ref combo) != 0) return;
        if (allModes && allBuckling) return;
        sap.DatabaseTables.SetOutputOptionsForDisplay(userBase, bx, by, bz, true, startMode, endMode, true, startBuckling, endBuckling, multistep, nonlinear, modalHistory, directHistory, combo);
    }
}

/// <summary>بهینه‌سازی فولادی مبتنی بر PMM: تحلیل باری + طراحیِ
/// فولادیِ ایتبس (AutoSelect P-M-M با ضوابط AISC 360) + کنترلِ D/C + ارتقای مقطع تا
/// حذف اعضای با نسبت بحرانی خارج از حد مجاز.</summary>
public static class Optimization
{
    /// <summary>
    /// Criterion labels written into result rows. HierarchyTag is also matched as a prefix in
    /// UpgradeFailingMembers, which keeps hierarchy-only rows out of the direct column upgrade.
    /// </summary>
    public const string HierarchyTag = "سلسله‌مراتب ستون";
    public const string Omega0Tag = "محوری اضافه مقاومت Ω0";
    public const string ShearTag = "برش";
    public const string DesignErrorTag = "خطای طراحی ایتبس";

    /// <summary>
    /// Counts successful analyses; it is reset at the start of Run and incremented in
    /// RunAnalysisAndSteelDesign.
    /// </summary>
    public static int Analyses;

    public static void Run(ControlContext ctx, cSapModel sap, string workingDirectory,
        SteelPMMParameters parameters, SteelPMMState state, out int completedIterations)
    {
        Analyses = 0;
        completedIterations = 0;
        // With auto-upgrade off, exactly one round runs (check and report only). With it on, at
        // least one round runs. Example: MaxIterations 0 gives 1.
        int maxIter = parameters.AutoUpgrade ? Math.Max(1, parameters.MaxIterations) : 1;

        // ضوابطِ طراحیِ فولادیِ فعال را تعیین کن (ترجیحاً AISC 360-16)
        state.ActiveDesignCode = SteelDesignReader.EnsureAisc360Code(ctx, sap);

        // Declared outside the loop so the post-loop checks use the frames and catalog read in the
        // final round.
        Dictionary<string, SteelFrameInfo> lastFrames = null;
        Dictionary<string, SteelSection> lastCatalog = null;

        for (int iter = 1; iter <= maxIter; iter++)
        {
            completedIterations = iter;
            state.CurrentIteration = iter;
            ctx.Log("دورِ " + iter + " از " + maxIter + ": تحلیل و طراحی فولادی (" + state.ActiveDesignCode + ")…");

            RunAnalysisAndSteelDesign(ctx, sap);
            // Units switch to N/mm/°C after design, so the catalog and frame reads that follow use
            // those units.
            sap.SetPresentUnits(eUnits.N_mm_C);

            // The catalog is rebuilt every round because an upgrade may have added sections;
            // defaultSteelMat is later passed to EnsureSection.
            var catalog = SteelSizing.BuildCatalog(sap, parameters.AllowNewSections, out var defaultSteelMat);
            var frames = SteelSizing.GetSteelFrames(sap, catalog);
            lastCatalog = catalog;
            lastFrames = frames;
            state.TotalSteelMembers = frames.Count;

            // With no steel frames, empty result lists are stored and the loop stops; the
            // post-loop checks are then skipped.
            if (frames.Count == 0)
            {
                ctx.Log("⚠ هیچ عضو فولادی در مدل یافت نشد.");
                state.FinalFailed = new List<SteelMemberCheckRow>();
                state.FinalOmega0Rows = new List<Omega0ColumnRow>();
                break;
            }

            // نتایج طراحی فولادی + Ω0
            var demands = SteelDesignReader.ReadDesignResults(ctx, sap, state.ActiveDesignCode, frames);
            // With no design results the whole run aborts with an exception instead of reporting
            // every member as passing.
            if (demands.Count == 0)
            {
                // بدون نتایج طراحی ایتبس کنترل معتبر نیست
                throw new System.Exception("نتایج طراحی فولادی ایتبس خوانده نشد — کنترل اعضای فولادی انجام نشد.");
            }
            // With the Ω0 check off, an empty map is used, so no member fails on Ω0 and
            // FinalOmega0Rows stays empty.
            var omega0Map = parameters.CheckOmega0Columns
                ? SteelDesignReader.EvaluateOmega0Columns(ctx, sap, frames, catalog, parameters.Omega0, parameters.DCRatioLimit)
                : new Dictionary<string, Omega0ColumnRow>(StringComparer.OrdinalIgnoreCase);
            state.FinalOmega0Rows = omega0Map.Values.OrderByDescending(r => r.Ratio).ToList();

            // سلسله‌مراتب ستون (تطبیقِ دقیقِ مختصات)
            var lowerMap = SteelSizing.BuildLowerColumnMapExact(frames);
            // Filled by EvaluateFailures; the hierarchy pass uses it to avoid a second row for a
            // lower column that already failed.
            var failedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var failed = EvaluateFailures(frames, catalog, demands, omega0Map, lowerMap, parameters, failedIds);
            state.FinalFailed = failed;

            int failedColumns = failed.Count(r => r.Role == SteelMemberRole.Column);
            int failedBeams = failed.Count(r => r.Role == SteelMemberRole.Beam);
            int failedBraces = failed.Count(r => r.Role == SteelMemberRole.Brace);
            int failedOmega = omega0Map.Values.Count(r => !r.Passed);

            // On success ChainFailures is cleared, so messages from an earlier round are not left
            // in state.
            if (failed.Count == 0)
            {
                ctx.Log("✅ همهٔ " + frames.Count + " عضو فولادی در حد مجازند (D/C ≤ "
                    + parameters.DCRatioLimit.ToString("F2") + ").");
                state.ChainFailures.Clear();
                break;
            }

            ctx.Log("   " + failed.Count + " عضو از " + frames.Count + " رد شد "
                + "(ستون: " + failedColumns + " · تیر: " + failedBeams + " · مهاربند: " + failedBraces
                + (parameters.CheckOmega0Columns ? " · رد Ω0: " + failedOmega : "")
                + "): " + string.Join("، ", failed.Take(10).Select(r => r.Label + "/" + r.Story))
                + (failed.Count > 10 ? " …" : ""));

            if (!parameters.AutoUpgrade)
            {
                ctx.Log("ℹ ارتقای خودکار خاموش است (فاز ۱: فقط کنترل و گزارش).");
                break;
            }

            // No upgrade happens in the last round, because no further analysis would run to check
            // it.
            if (iter == maxIter)
            {
                ctx.Log("⚠ به سقفِ " + maxIter + " دور رسید؛ " + failed.Count + " عضو هنوز رد است.");
                break;
            }

            // Unlocks the model before the section assignments below, since analysis leaves it
            // locked.
            sap.SetModelIsLocked(false);

            // ارتقا: بحرانیِ هر عضو رد شده، یک gauge بزرگ‌تر می‌شود (تدریجی — فقط «بعدی»)
            var sb = new StringBuilder();
            // Cleared before upgrading, so only this round's chain failures are logged and kept.
            state.ChainFailures.Clear();
            int upgraded = UpgradeFailingMembers(sap, frames, catalog, lowerMap, failed,
                defaultSteelMat, parameters, state, sb);
            // Writes one log file per round, named with the round number.
            TextFiles.Save(ctx, workingDirectory, "SteelSizing_Iteration_" + iter + ".txt", sb.ToString());
            foreach (var cf in state.ChainFailures)
                ctx.Log("   ✖ " + cf);

            // If nothing changed, the next round would give the same results, so the loop stops.
            if (upgraded == 0)
            {
                ctx.Log("⚠ هیچ عضوی قابل ارتقا نبود — مقطع بزرگ‌تری موجود نیست یا سقف ابعادی مانع است"
                    + (parameters.AllowNewSections ? "." : " (گزینهٔ «اجازهٔ ساخت مقطع فولادی تازه» خاموش است)."));
                break;
            }

            ctx.Log("   " + upgraded + " عضو فولادی ارتقا یافت (با حفظ سلسله‌مراتب ستون‌ها)؛ دور بعدی برای تأیید اجرا می‌شود.");
        }

        // نمودار هم‌خطی K و تیرهای لانه‌زنبوری (پس از پایان طراحیِ فولادی؛
        // فقط هنگام فعال بودن گزینهٔ کاربر.)
        if (lastFrames != null && lastFrames.Count > 0 && lastCatalog != null)
        {
            // These checks run once, whether or not members passed, and only when their options
            // are on.
            if (parameters.UseAlignmentChartK)
            {
                ctx.Log("محاسبهٔ مستقل ضریب طول مؤثر K از نمودار هم‌خطی "
                    + "(پیوست ۲ مبحث دهم — " + (parameters.IsSwayFrame ? "مهارنشده" : "مهارشده")
                    + "، تکیه‌گاه پایه G=" + parameters.BaseSupportG.ToString("0.0", CultureInfo.InvariantCulture) + ")…");
                state.FinalAlignmentKRows = AlignmentChartK.Evaluate(ctx, sap, lastFrames, lastCatalog,
                    parameters.IsSwayFrame, parameters.BaseSupportG, parameters.DCRatioLimit);
                int kF = state.FinalAlignmentKRows.Count(r => !r.Passed);
                // Max throws on an empty sequence, hence the guard that returns 0.
                double kMax = state.FinalAlignmentKRows.Count > 0 ? state.FinalAlignmentKRows.Max(r => r.MaxK) : 0;
                ctx.Log("   نمودار هم‌خطی: " + state.FinalAlignmentKRows.Count + " ستون بررسی شد · بیشینه K = "
                    + kMax.ToString("F2", CultureInfo.InvariantCulture) + " · ردشده: " + kF);
            }
            if (parameters.CheckCastellatedBeams)
            {
                ctx.Log("کنترل تیرهای لانه‌زنبوری با سوراخ شش‌ضلعی (پیوست ۵ مبحث دهم — پیشوند: "
                    + parameters.CastellatedPrefix + ")…");
                state.FinalCastellatedRows = CastellatedBeamCheck.Evaluate(ctx, sap, lastFrames, lastCatalog,
                    parameters.CastellatedPrefix, parameters.DCRatioLimit);
                int cF = state.FinalCastellatedRows.Count(r => !r.Passed);
                ctx.Log("   تیرهای لانه‌زنبوری: " + state.FinalCastellatedRows.Count + " تیر شناسایی و کنترل شد · ردشده: " + cF);
            }
        }
    }

    /// <summary>
    /// Unlocks the model, selects all cases for output, runs analysis and then steel design; a
    /// non-zero return code from either throws. Analyses is counted only after an analysis
    /// succeeds.
    /// </summary>
    public static void RunAnalysisAndSteelDesign(ControlContext ctx, cSapModel sap)
    {
        sap.SetModelIsLocked(false);
        LoadCaseSelection.SelectAllForOutput(ctx, sap);

        int ret = sap.Analyze.RunAnalysis();
        if (ret != 0) throw new Exception("خطا در اجرای تحلیل ایتبس. کد خطا: " + ret);
        Analyses++;

        ret = sap.DesignSteel.StartDesign();
        if (ret != 0) throw new Exception("خطا در اجرای طراحی فولادی ایتبس. کد خطا: " + ret);
    }

    /// <summary>اعضای ردشده: نسبت بحرانی > حد مجاز، خطای طراحیِ ایتبس، Ω0<1.0، یا
    /// شکستِ سلسله‌مراتب ستون بین طبقات متوالی.</summary>
    static List<SteelMemberCheckRow> EvaluateFailures(Dictionary<string, SteelFrameInfo> frames,
        Dictionary<string, SteelSection> catalog, Dictionary<string, SteelDesignDemand> demands,
        Dictionary<string, Omega0ColumnRow> omega0Map, Dictionary<string, string> lowerMap,
        SteelPMMParameters parameters, HashSet<string> failedIds)
    {
        // A first pass over frames adds rows for PMM, design-error, shear and Ω0 failures; a
        // second pass over lowerMap adds hierarchy rows for lower columns.
        var rows = new List<SteelMemberCheckRow>();
        double limit = parameters.DCRatioLimit;

        foreach (var frame in frames.Values)
        {
            // A missing demand or Ω0 entry leaves d or om null, so such a frame can only fail
            // through the other check or through hierarchy.
            demands.TryGetValue(frame.UniqueName, out var d);
            omega0Map.TryGetValue(frame.UniqueName, out var om);

            double pmm = d?.GoverningRatio ?? 0;
            double omg = om?.Ratio ?? 0;

            // The 1e-6 slack keeps a ratio equal to the limit from failing. Example: with a limit
            // of 1.0, 1.0000005 passes and 1.00001 fails. A design error fails whatever the ratio.
            bool pmmFail = d != null && (d.HasDesignError || pmm > limit + 1e-6);
            bool omgFail = om != null && !om.Passed;
            if (!pmmFail && !omgFail) continue;

            failedIds.Add(frame.UniqueName);
            string criterion;
            double ratio;
            bool noValue = false;
            // Criterion priority: Ω0 when it is the only failure or its ratio is at least the PMM
            // ratio, then a design error within the limit, then shear above the limit and at least
            // the PMM ratio, else PMM. Example: pmm 1.10 and omg 1.20 both failing give Ω0 with
            // ratio 1.20.
            if (omgFail && (!pmmFail || omg >= pmm))
            {
                criterion = Omega0Tag; ratio = omg;
            }
            else if (d != null && d.HasDesignError && pmm <= limit + 1e-6)
            {
                // NoValue marks a design-error row whose ratio is zero or less, so the upgrade
                // reason omits ValueText.
                criterion = DesignErrorTag; ratio = pmm; noValue = pmm <= 0;
            }
            else if (d != null && d.MaxShearRatio > limit + 1e-6 && d.MaxShearRatio >= d.PMMRatio)
            {
                criterion = ShearTag; ratio = d.MaxShearRatio;
            }
            else
            {
                criterion = "اندرکنش PMM (H1-1)"; ratio = pmm;
            }

            rows.Add(new SteelMemberCheckRow
            {
                UniqueName = frame.UniqueName, Label = frame.Label, Story = frame.Story, Role = frame.Role,
                DesignSection = d != null && !string.IsNullOrEmpty(d.DesignSection) ? d.DesignSection : frame.Section,
                Criterion = criterion, Ratio = ratio, PMMRatio = d?.PMMRatio ?? 0,
                AxialRatio = d?.AxialRatio ?? 0, FlexureRatio = d?.MaxFlexureRatio ?? 0,
                ShearRatio = d?.MaxShearRatio ?? 0, Omega0Ratio = omg,
                GoverningCombo = d?.GoverningCombo ?? "",
                ErrorSummary = d != null ? (string.IsNullOrEmpty(d.ErrorSummary) ? d.Status : d.ErrorSummary) : "",
                NoValue = noValue
            });
        }

        // سلسله‌مراتب ستون: ستونِ زیرین باید ستونِ بالایی را پشتیبانی کند
        foreach (var kv in lowerMap)
        {
            // A pair is skipped if either frame is missing or either section is absent from the
            // catalog.
            if (!frames.TryGetValue(kv.Key, out var upper) || !frames.TryGetValue(kv.Value, out var lower)) continue;
            if (failedIds.Contains(lower.UniqueName)) continue;
            if (!catalog.TryGetValue(upper.Section, out var su) || !catalog.TryGetValue(lower.Section, out var sl)) continue;
            // When SupportsColumn says the lower section cannot carry the upper one, the lower
            // column gets a row with ratio 0 and NoValue set.
            if (SteelSizing.SupportsColumn(sl, su)) continue;

            failedIds.Add(lower.UniqueName);
            rows.Add(new SteelMemberCheckRow
            {
                UniqueName = lower.UniqueName, Label = lower.Label, Story = lower.Story, Role = SteelMemberRole.Column,
                DesignSection = lower.Section,
                Criterion = HierarchyTag + " (زیر " + upper.Label + "/" + upper.Story + ")",
                Ratio = 0, NoValue = true
            });
        }

        // Sorted by ratio descending, so hierarchy rows with ratio 0 fall below every rated row;
        // ties are ordered by story, then label.
        return rows.OrderByDescending(r => r.Ratio).ThenBy(r => r.Story).ThenBy(r => r.Label).ToList();
    }

    /// <summary>ارتقای تدریجی: بحرانیِ هر عضو رد شده، یک gauge بزرگ‌تر؛ ستون‌های
    /// پشتیبِ عضوِ ارتقایافته تا ریشه بازنگری می‌شوند.</summary>
    static int UpgradeFailingMembers(cSapModel sap, Dictionary<string, SteelFrameInfo> frames,
        Dictionary<string, SteelSection> catalog, Dictionary<string, string> lowerMap,
        List<SteelMemberCheckRow> failedRows, string defaultSteelMat,
        SteelPMMParameters parameters, SteelPMMState state, StringBuilder log)
    {
        int upgraded = 0;
        var family = parameters.PreferredFamily;

        // Only columns that failed their own checks are taken, ordered top-down by ZTop, so upper
        // columns rise before the cascade revisits those below. Hierarchy-only rows are left to
        // the cascade.
        var failingColumns = failedRows
            .Where(r => r.Role == SteelMemberRole.Column && !r.Criterion.StartsWith(HierarchyTag))
            .Select(r => new { Row = r, Frame = frames.ContainsKey(r.UniqueName) ? frames[r.UniqueName] : null })
            .Where(x => x.Frame != null)
            .OrderByDescending(x => x.Frame.ZTop)
            .ToList();

        // هر ستون در یک دور فقط یک‌بار ارتقا می‌یابد.
        var upgradedThisIter = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in failingColumns)
        {
            var frame = item.Frame;
            if (upgradedThisIter.Contains(frame.UniqueName)) continue;
            if (!catalog.TryGetValue(frame.Section, out var current)) continue;

            // The predicate keeps only candidates within this column's dimension cap.
            var next = SteelSizing.PickNextSection(current, SteelMemberRole.Column, catalog, family,
                parameters.AllowNewSections,
                s => state.Caps.Within(frame.UniqueName, s.WidthCm, s.DepthCm));
            // When no candidate is found, any column with a cap is added to CapBlocked, whether or
            // not the cap caused the miss.
            if (next == null)
            {
                if (state.Caps.Has(frame.UniqueName)) state.CapBlocked.Add(frame.UniqueName);
                log.AppendLine("✖ ستون " + frame.Label + "/" + frame.Story + " (" + frame.Section + "): مقطع بزرگ‌تر مجاز یافت نشد.");
                continue;
            }
            if (!SteelSizing.EnsureSection(sap, next, defaultSteelMat, parameters.AllowNewSections))
            {
                log.AppendLine("✖ ستون " + frame.Label + "/" + frame.Story + ": خطا در ساخت مقطع " + next.Name);
                continue;
            }
            string oldName = frame.Section;
            // A non-zero return from SetSection skips the column silently. frame.Section changes
            // only after success, so frames stays in step with the model.
            if (sap.FrameObj.SetSection(frame.UniqueName, next.Name, eItemType.Objects, 0, 0) != 0) continue;

            // Updating frame.Section in the shared dictionary lets the cascade and the later
            // hierarchy pass compare against the new section.
            frame.Section = next.Name; upgraded++;
            upgradedThisIter.Add(frame.UniqueName);
            string reason = "پله‌پله — " + item.Row.Criterion + (item.Row.NoValue ? "" : " (" + item.Row.ValueText + ")");
            state.RecordUpgrade(frame, oldName, next.Name, reason);
            log.AppendLine("↑ ستون " + frame.Label + "/" + frame.Story + ": " + oldName + " → " + next.Name + " | " + reason);

            // ستون‌های پشتیبِ این ستون (همهٔ طبقات پایین) هم بازنگری می‌شوند
            upgraded += SteelSizing.CascadeDown(sap, frame.UniqueName, frames, lowerMap, catalog, defaultSteelMat,
                family, parameters.AllowNewSections,
                (uName, sec) => state.Caps.Within(uName, sec.WidthCm, sec.DepthCm),
                (lo, from, to, r) => { upgradedThisIter.Add(lo.UniqueName); state.RecordUpgrade(lo, from, to, r); },
                state.CapBlocked, state.ChainFailures, log);
        }

        // سلسله‌مراتب همهٔ ستون‌ها از بالا به پایین بازبینی می‌شود.
        foreach (var kv in frames.Values
            .Where(f => f.Role == SteelMemberRole.Column)
            .OrderByDescending(f => f.ZTop).ToList())
        {
            upgraded += SteelSizing.CascadeDown(sap, kv.UniqueName, frames, lowerMap, catalog, defaultSteelMat,
                family, parameters.AllowNewSections,
                (uName, sec) => state.Caps.Within(uName, sec.WidthCm, sec.DepthCm),
                (lo, from, to, r) => state.RecordUpgrade(lo, from, to, r),
                state.CapBlocked, state.ChainFailures, log);
        }

        // تیرها/مهاربندهای ردشده: ارتقای مقطع بحرانی‌شان
        foreach (var item in failedRows.Where(r => r.Role != SteelMemberRole.Column).ToList())
        {
            if (!frames.TryGetValue(item.UniqueName, out var frame)) continue;
            if (!catalog.TryGetValue(frame.Section, out var current)) continue;
            var next = SteelSizing.PickNextSection(current, frame.Role, catalog, family, parameters.AllowNewSections, null);
            if (next == null) { log.AppendLine("✖ " + item.RolePersian + " " + frame.Label + "/" + frame.Story + " (" + frame.Section + "): مقطع بزرگ‌تر مجاز یافت نشد."); continue; }
            if (!SteelSizing.EnsureSection(sap, next, defaultSteelMat, parameters.AllowNewSections))
            { log.AppendLine("✖ " + item.RolePersian + " " + frame.Label + "/" + frame.Story + ": خطا در ساخت مقطع " + next.Name); continue; }
            string oldName = frame.Section;
            if (sap.FrameObj.SetSection(frame.UniqueName, next.Name, eItemType.Objects, 0, 0) != 0) continue;

            frame.Section = next.Name; upgraded++;
            string reason = "پله‌پله — " + item.Criterion + (item.NoValue ? "" : " (" + item.ValueText + ")");
            state.RecordUpgrade(frame, oldName, next.Name, reason);
            log.AppendLine("↑ " + item.RolePersian + " " + frame.Label + "/" + frame.Story + ": " + oldName + " → " + next.Name + " | " + reason);
        }

        // Counts all sections changed this round, cascaded ones included; a return of 0 makes Run
        // stop.
        return upgraded;
    }
}
