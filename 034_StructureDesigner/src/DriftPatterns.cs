/*
 * Recomputes the drift seismic coefficients C and K for X and Y under the 2800 standard and writes
 * them into the drift load patterns. The steps run in a fixed order. It selects load cases for
 * output, then either runs a new analysis or makes sure one exists. It then extracts the modal
 * periods and finds the building height from the roof story or the highest level. The calculator
 * runs, the model is unlocked and DriftPatternWriter updates the patterns. Each failed step logs a
 * message and returns false before the patterns are touched.
 */
using System;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// به‌روزرسانی Pattern های دریفت مطابق آیین‌نامه ۲۸۰۰
/// </summary>
public static class DriftPatterns
{
    public static bool UpdateFrom2800(ControlContext ctx, cSapModel sap, DriftState state, bool analyze = true)
    {
        try
        {
            DriftSettings settings = state.Settings;
            ctx.Log("─────────────────────────────────────────────");
            ctx.Log("به‌روزرسانی Pattern های دریفت طبق آیین‌نامه ۲۸۰۰");
            ctx.Log("─────────────────────────────────────────────");

            LoadCaseSelection.SelectAllForOutput(ctx, sap);

            // بدونِ تحلیلِ تازه، دوره و نیروها از تحلیلِ موجود گرفته می‌شوند.
            int analyzeResult = 0;
            // A fresh analysis is counted in DriftCounter.Analyses. When analyze is false,
            // analyzeResult stays 0, so only a nonzero RunAnalysis code stops the update below.
            if (analyze)
            {
                ctx.Log("اجرای تحلیل برای گرفتن دوره تناوب از مودال...");
                analyzeResult = sap.Analyze.RunAnalysis();
                DriftCounter.Analyses++;
            }
            else
            {
                StoryDrifts.EnsureAnalyzed(ctx, sap);
            }
            if (analyzeResult != 0)
            {
                ctx.Log("⚠️ خطا در تحلیل برای استخراج Modal — کد: " + analyzeResult);
                ctx.Log("⚠️ به‌روزرسانی Pattern های دریفت رد شد");
                return false;
            }

            // Periods come from the modal results in the working directory; a failure aborts
            // before any model change.
            ModalPeriodResult modal = ModalPeriods.AnalyzeFromModel(ctx, sap, state.WorkingDirectory);

            if (!modal.Success)
            {
                ctx.Log("⚠️ خطا در استخراج Modal: " + modal.ErrorMessage);
                ctx.Log("⚠️ به‌روزرسانی Pattern های دریفت رد شد");
                return false;
            }

            ctx.Log($"دوره تناوب از مودال: T(X)={modal.PeriodX:F3}s, T(Y)={modal.PeriodY:F3}s");

            // ارتفاعِ ساختمان از ترازِ پایه تا بام؛ اگر بام شناخته نشد، تا بالاترین تراز.
            RoofStoriesOutcome roof = RoofStories.Get(ctx, sap, settings.BaseStoryName);
            // The height is taken from the roof check when its Read flag is set; otherwise
            // BuildingHeightFromModel measures to the highest story level.
            RoofStories.FixTopStory(ctx, sap, state.WorkingDirectory);
            double buildingHeight = roof.Read ? roof.Height : BuildingHeightFromModel(ctx, sap);
            ctx.Log("ارتفاع ساختمان: " + buildingHeight.ToString("F2") + " متر"
                + (roof.Read ? " (ترازِ پایه تا " + roof.HeightTop + ")"
                             : " (بام شناخته نشد — تا بالاترین تراز)"));
            // The fallback returns 0 when it fails, so this check also catches an unreadable story
            // list.
            if (buildingHeight <= 0)
            {
                ctx.Log("⚠️ ارتفاع نامعتبر — به‌روزرسانی Pattern های دریفت رد شد");
                return false;
            }

            BuildingParameters bp = settings.BuildingParameters;
            var calculator = new Standard2800Calculator();
            // Both directions' modal periods and the same height feed one calculation, which
            // yields the separate C and K values for X and Y.
            Standard2800Input drift2800Input = bp.ToInput(buildingHeight, modal.PeriodX, modal.PeriodY);
            Standard2800Output drift2800Output = calculator.Calculate(drift2800Input);

            if (bp.IsEdition4)
            {
                ctx.Log("ویرایش ۴ (بند ۳-۵-۳): T ِ دریفت X = " + drift2800Output.DriftPeriodX.ToString("F3")
                    + "s، Y = " + drift2800Output.DriftPeriodY.ToString("F3") + "s"
                    + (bp.ImportanceGroup == 1 ? " — گروهِ ۱: سقفِ ۱٫۲۵ ِ دوره برقرار (همان C ِ طراحی)" : " — بی سقفِ ۱٫۲۵")
                    + "؛ Cmin = 0.12·A·I = " + drift2800Output.Cmin.ToString("F4"));
            }

            ctx.Log("C_DRIFT_X = " + drift2800Output.CDriftX.ToString("F4")
                + ", K_DRIFT_X = " + drift2800Output.KDriftX.ToString("F3"));
            ctx.Log("C_DRIFT_Y = " + drift2800Output.CDriftY.ToString("F4")
                + ", K_DRIFT_Y = " + drift2800Output.KDriftY.ToString("F3"));

            // The drift pattern names fall back to EXDRIFT and EYDRIFT when no load-case settings
            // exist.
            string exDriftName = settings.LoadCases != null ? settings.LoadCases.ExDriftName : "EXDRIFT";
            string eyDriftName = settings.LoadCases != null ? settings.LoadCases.EyDriftName : "EYDRIFT";

            // Unlocking comes after every read step, so a run that fails earlier leaves the lock
            // state as it was.
            sap.SetModelIsLocked(false);

            DriftPatternUpdateResult updateResult = DriftPatternWriter.Update(ctx, sap, exDriftName, eyDriftName,
                drift2800Output.CDriftX, drift2800Output.CDriftY, drift2800Output.KDriftX, drift2800Output.KDriftY, state.WorkingDirectory);

            if (updateResult.Success)
            {
                ctx.Log("✅ Pattern های دریفت با مقادیر آیین‌نامه ۲۸۰۰ به‌روزرسانی شدند");
            }
            else
            {
                ctx.Log("⚠️ " + updateResult.Message);
            }

            // The result of the whole update is the writer's success flag; the log line above
            // already reports the outcome either way.
            return updateResult.Success;
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در UpdateDriftPatternsFrom2800: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// بلندترین ترازِ طبقه‌ها را از Story API می‌خواند و ارتفاع از ترازِ پایه
    /// را به متر برمی‌گرداند؛ واحدِ فعلیِ مدل در پایان برگردانده می‌شود.
    /// </summary>
    public static double BuildingHeightFromModel(ControlContext ctx, cSapModel sap)
    {
        // The caller's units are saved here and restored in finally, so they come back even when
        // an exception is thrown.
        eUnits saved = sap.GetPresentUnits();
        try
        {
            // Units are switched to N, m, C so that the elevations, and so the returned height,
            // are in metres.
            sap.SetPresentUnits(eUnits.N_m_C);
            double baseElev = 0;
            int n = 0;
            string[] names = null;
            double[] elevs = null, heights = null;
            bool[] isMaster = null;
            string[] similarTo = null;
            bool[] spliceAbove = null;
            double[] spliceH = null;
            int[] color = null;
            // A failed call or a model with no stories returns 0, which UpdateFrom2800 rejects as
            // an invalid height.
            if (sap.Story.GetStories_2(ref baseElev, ref n, ref names, ref elevs, ref heights,
                    ref isMaster, ref similarTo, ref spliceAbove, ref spliceH, ref color) != 0
                || n <= 0 || elevs == null) return 0;
            // Takes the largest elevation without assuming the array order: with base 0 and
            // elevations 9.6, 3.2 and 6.4, top is 9.6 and the height is 9.6 m.
            double top = elevs[0];
            for (int i = 1; i < n; i++) if (elevs[i] > top) top = elevs[i];
            return top - baseElev;
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در خواندن ارتفاع: " + ex.Message);
            return 0;
        }
        finally
        {
            sap.SetPresentUnits(saved);
        }
    }
}
