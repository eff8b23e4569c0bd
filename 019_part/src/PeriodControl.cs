/*
 * Runs the period check of the Iranian 2800 seismic code on an ETABS model and writes the
 * resulting seismic coefficients back into it. PeriodControl.Run first saves the model as a
 * PERIOD.edb copy in a timestamped folder. It then adjusts stiffness and modal settings on that
 * copy, analyses it, and passes the exported modal table to DominantPeriods to get the analytical
 * X and Y periods. Those periods go into Standard2800Calculator together with the building
 * parameters. Run then reopens the original file, may lower C with the ρ note, and writes C and K
 * there. Finish turns success and failure alike into tables, messages and keyed values.
 */
using Etabs.Sdk;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ETABSv1;

/// <summary>کنترل دوره تناوب مدل در برابر تجربی (۲۸۰۰).</summary>
public class PeriodControl : IControl
{
    /// <summary>
    /// Steps depend on order: the copy must be saved before any change, and the modal export must
    /// exist before periods are read. The original must be reopened before coefficients are
    /// written. RoofStories.Reset clears the last roof-story reading so Finish only reports one
    /// taken during this run.
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        var parameters = PeriodControlParameters.FromForm(ctx);
        var building = parameters.BuildingParameters;
        RoofStories.Reset();

        // Edition 4 rejects an invalid site class before any file is touched; the same error text
        // is the failure message.
        if (building.IsEdition4 && Code2800Ed4.SiteClassError(building.SiteClass) != null)
            return Failed(Code2800Ed4.SiteClassError(building.SiteClass), parameters);
        try
        {
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string workDir = Path.Combine(ctx.OutputFolder, "Period_" + timestamp);
            Directory.CreateDirectory(workDir);
            ctx.Log("شروع کنترل دوره تناوب - پوشه کاری: " + workDir);

            cSapModel sap = (cSapModel)ctx.Etabs.SapModel;

            // A model with no filename cannot be reopened after the copy is saved. Run therefore
            // tries one save first and stops with a request to save manually if that returns
            // non-zero.
            string originalPath = sap.GetModelFilename(true);
            if (string.IsNullOrEmpty(originalPath))
            {
                if (sap.File.Save("") != 0) return Failed("لطفا ابتدا فایل را در ETABS ذخیره کنید", parameters);
                originalPath = sap.GetModelFilename(true);
            }
            ctx.Log("فایل اصلی: " + originalPath);

            string savePath = Path.Combine(workDir, "PERIOD.edb");
            int ret = sap.File.Save(savePath);
            if (ret != 0) return Failed("خطا در ذخیره فایل PERIOD - کد: " + ret, parameters);
            else ctx.Log("فایل PERIOD ذخیره شد: " + savePath);

            // Saving under a new path makes PERIOD.edb the open model, so the stiffness and modal
            // changes below land in the copy and not in the original. A failed save stops the run.
            sap.SetModelIsLocked(false);

            // Edition 4 rewrites stiffness modifiers on the copy; the other edition only inspects
            // them. Either way the returned warnings are carried into the result.
            StiffnessModifierSummary stiffness = building.IsEdition4
                ? StiffnessModifiers.ApplyEdition4(ctx, sap)
                : StiffnessModifiers.Inspect(ctx, sap);

            ctx.Log("بررسی و تنظیم مودال مودها");
            ModalAnalysis.CheckAndAdjust(ctx, sap, workDir);
            LoadCaseSelection.SelectAllForOutput(ctx, sap);

            ctx.Log("در حال اجرای Analyze...");
            // The counter is incremented even when the analysis fails, so AnalysesRun in the
            // result counts attempts.
            ret = sap.Analyze.RunAnalysis();
            AnalysisCounter.Analyses++;
            if (ret != 0) return Failed("خطا در اجرای Analyze (کد: " + ret + ")", parameters);
            ctx.Log("Analyze با موفقیت اجرا شد");

            ctx.Log("خروجی گرفتن از داده\u200Cهای مودال");
            ModalAnalysis.ExportModalData(ctx, sap, workDir);

            // Both periods stay 0 if Identify finds no file, too few valid modes or a read error.
            // The later comparison then runs on zeros.
            double analyticalT_X = 0, analyticalT_Y = 0;
            ctx.Log("شناسایی دوره\u200Cهای تناوب غالب");
            DominantPeriods.Identify(ctx, workDir, ref analyticalT_X, ref analyticalT_Y);

            var baseLevelNotes = BaseLevelCheck.Run(ctx, sap, workDir, building.IsEdition4);

            ctx.Log("دوره تناوب محاسباتی - X: " + analyticalT_X.ToString("F3") + ", Y: " + analyticalT_Y.ToString("F3"));
            ctx.Log("محاسبه پارامترهای آیین\u200Cنامه ۲۸۰۰ ویرایش " + building.Edition + "...");

            var calculator = new Standard2800Calculator();
            Standard2800Input input = building.ToInput(BuildingHeightReader.Resolve(ctx, sap, parameters), analyticalT_X, analyticalT_Y);
            Standard2800Output output = calculator.Calculate(input);

            double empiricalT_X = output.EmpiricalPeriodX;
            double empiricalT_Y = output.EmpiricalPeriodY;
            ctx.Log("دوره تناوب تجربی - X: " + empiricalT_X.ToString("F3") + ", Y: " + empiricalT_Y.ToString("F3"));
            if (building.IsEdition4)
            {
                ctx.Log("پارامترهای طیف (ویرایش ۴) — A: " + output.A.ToString("F2") +
                        ", T0: " + output.T0.ToString("F2") + ", Ts: " + output.Ts.ToString("F2") +
                        ", S0: " + output.S0.ToString("F2") + ", S: " + output.S.ToString("F2"));
                ctx.Log("B = B1·N — X: " + output.BX.ToString("F4") + " (N " + output.NX.ToString("F3") +
                        "), Y: " + output.BY.ToString("F4") + " (N " + output.NY.ToString("F3") + ")");
            }
            else
            {
                ctx.Log("پارامترهای طیف — SDS: " + output.SDS.ToString("F3") + ", SD1: " + output.SD1.ToString("F3") +
                        ", T0: " + output.T0.ToString("F3") + ", Ts: " + output.Ts.ToString("F3"));
                ctx.Log("شتاب طیفی — Sa_X: " + output.SaX.ToString("F4") + ", Sa_Y: " + output.SaY.ToString("F4"));
            }
            ctx.Log("Ru محاسبه\u200Cشده - X: " + output.RuX + ", Y: " + output.RuY);
            ctx.Log("Cd محاسبه\u200Cشده - X: " + output.CdX + ", Y: " + output.CdY);
            ctx.Log("ضرایب آیین\u200Cنامه - C_X: " + output.CX.ToString("F4") + ", C_Y: " + output.CY.ToString("F4"));
            ctx.Log("ضرایب آیین\u200Cنامه - K_X: " + output.KX.ToString("F3") + ", K_Y: " + output.KY.ToString("F3"));
            ctx.Log("ضرایب دریفت - C_DRIFT_X: " + output.CDriftX.ToString("F4") + ", C_DRIFT_Y: " + output.CDriftY.ToString("F4"));
            ctx.Log("ضرایب دریفت - K_DRIFT_X: " + output.KDriftX.ToString("F3") + ", K_DRIFT_Y: " + output.KDriftY.ToString("F3"));

            // The cap comes from the calculator's output. Example: cap 1.4, empirical T 0.5 s
            // gives limit 0.7 s. An analytical T of 0.8 s passes, meaning the cap governs, while
            // 0.6 s fails and the analytical T is used.
            double cap = output.AnalyticalPeriodCapUsed;
            double limitT_X = cap * empiricalT_X;
            double limitT_Y = cap * empiricalT_Y;

            bool passX = analyticalT_X >= limitT_X;
            bool passY = analyticalT_Y >= limitT_Y;
            bool passed = passX && passY;

            // کفِ ویرایش ۴: اگر T تحلیلی از T تجربی کوچک‌تر باشد همان T تجربی
            // مبنایِ C است (بندِ ۳-۳-۳-۳).
            bool floorX = building.IsEdition4 && analyticalT_X < empiricalT_X;
            // Example for edition 4: cap 1.25, empirical 0.5 s and analytical 0.4 s give a limit
            // of 0.625 s. Pass is false and the floor flag is true, so Verdict reports the
            // empirical T.
            bool floorY = building.IsEdition4 && analyticalT_Y < empiricalT_Y;

            ctx.Log("شرط " + cap.ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture) + "*T_exp - X: " +
                    (passX ? "برقرار" : "برقرار نیست") + ", Y: " + (passY ? "برقرار" : "برقرار نیست") +
                    (floorX || floorY ? " — کفِ T ِ تجربی (ویرایش ۴):" + (floorX ? " X" : "") + (floorY ? " Y" : "") : ""));
            ctx.Log("T ِ ملاکِ C - X: " + output.FinalPeriodX.ToString("F3") + ", Y: " + output.FinalPeriodY.ToString("F3"));

            // These start as the calculator's values; only the ρ note below may replace C before
            // they are written to the model and the report.
            double newCX = output.CX;
            double newCY = output.CY;
            double newKX = output.KX;
            double newKY = output.KY;

            // Reopening the original makes it the active model again. Selecting all load cases for
            // output is repeated because it was applied to the copy.
            int openRet = sap.File.OpenFile(originalPath);
            if (openRet == 0) LoadCaseSelection.SelectAllForOutput(ctx, sap);
            var cminRhoNotes = new List<string>();
            // The ρ note runs only on the earlier edition, only when CminRhoNote.On is set, and
            // only if the original reopened.
            if (openRet == 0 && !building.IsEdition4 && CminRhoNote.On)
            {
                try
                {
                    bool hasOmega;
                    double[] rho = CminRhoNote.ComboRho(sap, SeismicCases.Detect(null, sap), out hasOmega);
                    double I = input.ImportanceFactor;
                    // When the model has Ω0 combinations the note is skipped and C is left
                    // unchanged; a null ρ array also leaves C unchanged.
                    if (hasOmega)
                        cminRhoNotes.Add("ℹ تبصرهٔ ρ ِ بند ۳-۹-۱-۲ اعمال نشد: مدل ترکیبِ Ω0 دارد (اعضای معافِ ۳-۵-۳ باید Vmin را داشته باشند).");
                    else if (rho != null)
                    {
                        // The spectral base coefficient per direction is Sa·I/Ru. Design combines
                        // it with Cmin and that direction's ρ, and C is replaced only when the
                        // result differs by more than 1e-9.
                        double cs = output.SaX * I / output.RuX, cis = output.SaY * I / output.RuY;
                        double newX = CminRhoNote.Design(cs, output.CminX, rho[0]);
                        double newY = CminRhoNote.Design(cis, output.CminY, rho[1]);
                        if (Math.Abs(newX - newCX) > 1e-9) { cminRhoNotes.Add(CminRhoNote.Line("X", cs, output.CminX, rho[0], newX)); newCX = newX; }
                        if (Math.Abs(newY - newCY) > 1e-9) { cminRhoNotes.Add(CminRhoNote.Line("Y", cis, output.CminY, rho[1], newY)); newCY = newY; }
                    }
                }
                catch (Exception ex)
                {
                    // A failure here only adds a note; C keeps the calculator's value and the rest
                    // of the run continues.
                    cminRhoNotes.Add("⚠ تبصرهٔ ρ ِ بند ۳-۹-۱-۲ سنجیده نشد: " + ex.Message + " — C = max(Cmin، C ِ طیف) ماند (جهتِ اطمینان).");
                }
                foreach (string note in cminRhoNotes) ctx.Log(note);
            }

            int openResult = openRet;
            // Coefficients, including the drift C and K, are written only into the reopened
            // original. A failed final save is logged but does not fail the run.
            if (openResult == 0)
            {
                ctx.Log(building.IsEdition4
                    ? "بازگشت به فایل اصلی و اعمال C و K با T = max(min(T تحلیلی، 1.25 T تجربی)، T تجربی)"
                    : "بازگشت به فایل اصلی و اعمال C و K با T = min(T تحلیلی، 1.4 T تجربی)");
                SeismicCoefficients.Update(ctx, sap, workDir,
                    newCX, newCY, newKX, newKY,
                    output.CDriftX, output.CDriftY, output.KDriftX, output.KDriftY);
                if (sap.File.Save("") != 0) ctx.Log("⚠ ذخیرهٔ مدلِ اصلی ناموفق بود.");
            }
            else ctx.Log("⚠ خطا در باز کردن فایل اصلی - کد: " + openResult + " — ضرایب نوشته نشد و در پک، مرحلهٔ بعد ممکن است PERIOD.edb را بگیرد.");

            // The report receives the possibly ρ-adjusted C values. It also receives a single flag
            // that is true when the floor applied in either direction.
            TextReport.WriteFinal(ctx, workDir, empiricalT_X, empiricalT_Y,
                analyticalT_X, analyticalT_Y,
                newCX, newCY, newKX, newKY,
                output.RuX, output.RuY,
                passed, cap, floorX || floorY);

            // Success is reported even when the original could not be reopened;
            // CoefficientsUpdated carries that outcome instead.
            return Finish(new PeriodControlResult
            {
                Success = true,
                Message = "کنترل دوره تناوب با موفقیت انجام شد",
                StiffnessWarnings = stiffness.Warnings,
                BaseLevelNotes = baseLevelNotes,
                CminRhoNotes = cminRhoNotes,
                BuildingHeight = input.BuildingHeight,
                Periods = new PeriodData { Tx = analyticalT_X, Ty = analyticalT_Y },
                LimitPeriods = new PeriodData { Tx = limitT_X, Ty = limitT_Y },
                ReportFilePath = TextReport.Path_(workDir),
                WorkingDirectory = workDir,
                CoefficientsUpdated = openResult == 0,
                CX = newCX, CY = newCY, KX = newKX, KY = newKY,
                RuX = output.RuX, RuY = output.RuY,
                CdX = output.CdX, CdY = output.CdY,
                Fs = output.Fs,
                F1 = output.F1,
                SDS = output.SDS, SD1 = output.SD1,
                T0 = output.T0, Ts = output.Ts,
                SaX = output.SaX, SaY = output.SaY,
                Edition = output.Edition,
                PeriodCap = cap,
                FinalPeriods = new PeriodData { Tx = output.FinalPeriodX, Ty = output.FinalPeriodY },
                A = output.A, HazardZone = building.HazardZone, S0 = output.S0, S = output.S,
                BX = output.BX, BY = output.BY,
                ComparisonResults =
                {
                    ["X"] = new ComparisonResult { ActualValue = analyticalT_X, LimitValue = limitT_X, DifferencePercent = (analyticalT_X - limitT_X) / limitT_X * 100, IsPassed = passX, AtFloor = floorX },
                    ["Y"] = new ComparisonResult { ActualValue = analyticalT_Y, LimitValue = limitT_Y, DifferencePercent = (analyticalT_Y - limitT_Y) / limitT_Y * 100, IsPassed = passY, AtFloor = floorY }
                }
            }, parameters);
        }
        catch (Exception ex)
        {
            // Any exception from the ETABS calls or the calculator ends here. The model left open
            // may then be PERIOD.edb rather than the original.
            ctx.Log("خطا در اجرای کنترل: " + ex.Message);
            return Failed("خطا در اجرای کنترل: " + ex.Message, parameters);
        }
    }

    /// <summary>
    /// A failed result carries only the flag and the message. Finish substitutes 0 for missing
    /// periods and "—" for missing verdicts, so failures still produce the same tables.
    /// </summary>
    private static ControlResult Failed(string message, PeriodControlParameters parameters)
    {
        return Finish(new PeriodControlResult { Success = false, Message = message }, parameters);
    }

    /// <summary>
    /// Builds the control result in a fixed order: the period table, the edition 4 note, stiffness
    /// warnings, base level and ρ notes, roof stories, then the coefficient table and keyed values.
    /// PeriodReport.Build runs last on the finished result.
    /// </summary>
    private static ControlResult Finish(PeriodControlResult result, PeriodControlParameters parameters)
    {
        ControlResult r = result.Success ? ControlResult.Ok(result.Message) : ControlResult.Failed(result.Message);
        double tx = result.Periods == null ? 0 : result.Periods.Tx;
        double ty = result.Periods == null ? 0 : result.Periods.Ty;
        double limx = result.LimitPeriods == null ? 0 : result.LimitPeriods.Tx;
        double limy = result.LimitPeriods == null ? 0 : result.LimitPeriods.Ty;

        // The limit column heading follows the result's edition: 1.25 × T_exp for edition 4, 1.4 ×
        // T_exp otherwise.
        var comparison = new ResultTable("دوره تناوب", new[] { "جهت", "T تحلیلی (s)", result.IsEdition4 ? "حد ۱.۲۵ × T_exp" : "حد ۱.۴ × T_exp", "T ِ مبنای C" });
        comparison.AddRow("X", tx.ToString("F3"), limx.ToString("F3"), Verdict(result, "X"));
        comparison.AddRow("Y", ty.ToString("F3"), limy.ToString("F3"), Verdict(result, "Y"));
        r.AddTable(comparison);

        if (result.Success && result.IsEdition4)
            r.AddMessage("ℹ ۲۸۰۰ ویرایش ۴ (بند ۳-۳-۳-۳): دوره تناوب روی کپیِ PERIOD.edb با تیرِ بتنی ۰٫۵Ig و ستون و دیوارِ بتنی Ig حساب شد؛ مدلِ اصلی دست نخورد.");

        if (result.StiffnessWarnings != null)
            foreach (string warning in result.StiffnessWarnings)
                r.AddMessage("⚠ " + warning);

        if (result.BaseLevelNotes != null)
            foreach (string note in result.BaseLevelNotes) r.AddMessage(note);
        if (result.CminRhoNotes != null)
            foreach (string note in result.CminRhoNotes) r.AddMessage(note);
        // Only base level notes starting with ⚠ raise the status to warning; stiffness warnings
        // and ρ notes do not.
        if (result.BaseLevelNotes != null && result.BaseLevelNotes.Exists(w => w.StartsWith("⚠")))
            r.Set("Status", "warning");

        var roof = RoofStories.Last;
        // Roof story output appears only when a reading was stored during this run and marked as
        // read.
        if (roof != null && roof.Read)
        {
            r.AddMessage(RoofStories.Summary(roof));
            foreach (var warning in roof.Warnings) r.AddMessage(warning);
            r.AddTable(RoofStories.Table(roof));
        }

        var coefficients = new ResultTable("ضرایب نهایی", new[] { "ضریب", "X", "Y" });
        coefficients.AddRow("C", result.CX.ToString("F4"), result.CY.ToString("F4"));
        coefficients.AddRow("K", result.KX.ToString("F3"), result.KY.ToString("F3"));
        coefficients.AddRow("Ru", result.RuX.ToString("F2"), result.RuY.ToString("F2"));
        r.AddTable(coefficients);

        r.Set("Tx", tx);
        r.Set("Ty", ty);
        r.Set("CX", result.CX);
        r.Set("CY", result.CY);
        r.Set("KX", result.KX);
        r.Set("KY", result.KY);
        // AnalysesRun reads the shared counter, which Run increments on each analysis attempt.
        r.Set("AnalysesRun", AnalysisCounter.Analyses);
        r.Set("RuX", result.RuX);
        r.Set("RuY", result.RuY);
        PeriodReport.Build(r, result, parameters);

        return r;
    }

    /// <summary>
    /// The floor is checked before pass because floor cases also fail the cap test. A failed cap
    /// test means the analytical T was below the cap, so the analytical T governs; otherwise the
    /// capped value governs.
    /// </summary>
    private static string Verdict(PeriodControlResult result, string direction)
    {
        if (result.ComparisonResults == null || !result.ComparisonResults.ContainsKey(direction)) return "—";
        ComparisonResult comparison = result.ComparisonResults[direction];
        if (comparison.AtFloor) return "T ِ تجربی به کار رفت (تحلیلی کمتر بود)";
        if (!comparison.IsPassed) return "T ِ تحلیلی به کار رفت";
        return result.IsEdition4 ? "سقفِ ۱٫۲۵T ِ تجربی به کار رفت" : "سقفِ ۱٫۴T ِ تجربی به کار رفت";
    }
}

/// <summary>استخراج دوره تناوب‌های غالب از فایل مودال.</summary>
public static class DominantPeriods
{
    /// <summary>
    /// Reads the exported modal CSV and sets periodX and periodY to the periods of the modes with
    /// the largest UX and UY. On any early return the ref values keep what the caller passed in.
    /// </summary>
    public static void Identify(ControlContext ctx, string workingDirectory, ref double periodX, ref double periodY)
    {
        string modalFile = ModalAnalysis.ModalFilePath(workingDirectory);
        ctx.Log("شناسایی دوره\u200Cهای غالب از: " + modalFile);

        if (!File.Exists(modalFile)) { ctx.Log("فایل Modal وجود ندارد"); return; }

        try
        {
            string[] lines = File.ReadAllLines(modalFile);
            // The first line is a header, so fewer than two lines means no mode rows.
            if (lines.Length < 2) { ctx.Log("فایل Modal خالی است"); return; }

            ctx.Log("تعداد سطرهای فایل Modal: " + (lines.Length - 1));

            var modes = new List<ModalInfo>();
            for (int i = 1; i < lines.Length; i++)
            {
                // Each row needs at least 13 comma-separated fields. Period is read from field 2,
                // UX and UY from 3 and 4, and RX, RY, RZ from 9 to 11, all parsed with the
                // invariant culture.
                string[] p = lines[i].Split(',');
                if (p.Length < 13) { ctx.Log("سطر " + i + " داده کامل ندارد"); continue; }

                try
                {
                    double period = double.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture);
                    double ux = double.Parse(p[3], System.Globalization.CultureInfo.InvariantCulture);
                    double uy = double.Parse(p[4], System.Globalization.CultureInfo.InvariantCulture);
                    double rx = double.Parse(p[9], System.Globalization.CultureInfo.InvariantCulture);
                    double ry = double.Parse(p[10], System.Globalization.CultureInfo.InvariantCulture);
                    double rz = double.Parse(p[11], System.Globalization.CultureInfo.InvariantCulture);
                    // When UY is 0 the ratio is set to 999, which keeps the mode out of the
                    // torsion test below.
                    double ratio = uy != 0 ? ux / uy : 999;

                    bool isModal = true;
                    // A mode with nearly equal UX and UY whose RZ exceeds both RX and RY is
                    // treated as torsional and dropped. Example: UX 0.20 and UY 0.198 give a ratio
                    // of about 1.010, so with RZ 0.5 above RX and RY the mode is excluded.
                    if (ratio >= 0.98 && ratio <= 1.02 && rz > rx && rz > ry)
                    {
                        isModal = false;
                        ctx.Log("مود " + p[1] + " (T=" + period.ToString("F3") + ") پیچشی - حذف شد");
                    }

                    if (isModal && period > 0)
                    {
                        // Modes with a non-positive period, or with both UX and UY at or below
                        // 0.001, are discarded.
                        if (ux > 0.001 || uy > 0.001)
                        {
                            modes.Add(new ModalInfo { Period = period, UX = ux, UY = uy, RowNumber = i });
                            ctx.Log("مود " + p[1] + ": T=" + period.ToString("F3") + ", UX=" + ux.ToString("E3") + ", UY=" + uy.ToString("E3"));
                        }
                    }
                }
                catch (Exception ex) { ctx.Log("خطا در پارس سطر " + i + ": " + ex.Message); }
            }

            // At least two kept modes are required before any period is assigned.
            if (modes.Count < 2) { ctx.Log("تعداد مودهای معتبر کافی نیست: " + modes.Count); return; }

            ctx.Log("تعداد مودهای معتبر: " + modes.Count);

            ModalInfo dominantX = null, dominantY = null;
            // The comparison is strict, so on equal participation the earlier row wins. One mode
            // can be dominant in both directions.
            foreach (var mode in modes)
            {
                if (dominantX == null || mode.UX > dominantX.UX) dominantX = mode;
                if (dominantY == null || mode.UY > dominantY.UY) dominantY = mode;
            }

            ctx.Log("مودِ غالبِ X: T=" + dominantX.Period.ToString("F3") + "s, UX=" + dominantX.UX.ToString("E3") + ", UY=" + dominantX.UY.ToString("E3"));
            ctx.Log("مودِ غالبِ Y: T=" + dominantY.Period.ToString("F3") + "s, UX=" + dominantY.UX.ToString("E3") + ", UY=" + dominantY.UY.ToString("E3"));

            periodX = dominantX.Period;
            periodY = dominantY.Period;

            ctx.Log("نتیجه نهایی: T(X)=" + periodX.ToString("F3") + "s, T(Y)=" + periodY.ToString("F3") + "s");
        }
        catch (Exception ex) { ctx.Log("خطا در شناسایی دوره\u200Cها: " + ex.Message); }
    }

    /// <summary>
    /// One kept mode row; RowNumber is the index of the row in the CSV lines, and the header is
    /// index 0.
    /// </summary>
    private class ModalInfo { public double Period, UX, UY; public int RowNumber; }
}
