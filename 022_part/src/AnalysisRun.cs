/*
 * Runs the structural analysis and then concrete design, in that order. Every load case is first
 * marked for output, then RunAnalysis is called and counted on JointSizing.Analyses. Design starts
 * only if that call returned zero. Any nonzero code or exception is rethrown wrapped, with the
 * original as the inner exception.
 */
using System;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// اجرای تحلیل و طراحی ساختاری
/// </summary>
public static class AnalysisRun
{
    /// <summary>
    /// انتخاب بارهای Output + اجرای تحلیل + شروع طراحی
    /// خطا → Exception
    /// </summary>
    public static void Run(ControlContext ctx, cSapModel sap, BorosheCheshmeState state)
    {
        try
        {
            ctx.Log("در حال اجرای تحلیل...");
            LoadCaseSelection.SelectAllForOutput(ctx, sap);

            var ret = sap.Analyze.RunAnalysis();
            // The counter rises even when the analysis fails, because it is incremented before the
            // return code is checked.
            JointSizing.Analyses++;
            if (ret != 0)
                throw new Exception("خطا در اجرای تحلیل - کد: " + ret);

            ctx.Log("تحلیل تکمیل شد - شروع طراحی...");
            ret = sap.DesignConcrete.StartDesign();
            if (ret != 0)
                throw new Exception("خطا در اجرای طراحی - کد: " + ret);

            state.Report.Line("تحلیل و طراحی انجام شد");
            ctx.Log("طراحی تکمیل شد");
        }
        catch (Exception ex)
        {
            throw new Exception("خطا در تحلیل/طراحی: " + ex.Message, ex);
        }
    }
}
