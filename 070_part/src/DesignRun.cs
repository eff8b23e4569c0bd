using System;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// اجرای تحلیل و طراحی بتنی در ایتبس
/// </summary>
public static class DesignRun
{
    /// <summary>
    /// تعداد «Run Analysis» اجراشده
    /// </summary>
    public static int Analyses = 0;

    /// <summary>
    /// تنظیم واحدها و اجرای تحلیل و طراحی بتنی
    /// </summary>
    public static void Run(ControlContext ctx, cSapModel sap)
    {
        try
        {
            // تنظیم واحدها به mm, N
            sap.SetPresentUnits(eUnits.N_mm_C);
            ctx.Log("✅ واحدها به mm, N تنظیم شد");
            
            // ذخیره فایل
            int ret = sap.File.Save("");
            // A failed save is not treated as an error; only success is logged.
            if (ret == 0)
                ctx.Log("✅ فایل ذخیره شد");
            
            // اجرای تحلیل
            ctx.Log("🔄 در حال اجرای تحلیل...");
            int analysisResult = sap.Analyze.RunAnalysis();
            // The counter is incremented before the result check, so failed analyses are counted
            // too.
            Analyses++;
            if (analysisResult != 0)
                throw new Exception("خطا در تحلیل - کد: " + analysisResult);
            ctx.Log("✅ تحلیل انجام شد");
            
            // اجرای طراحی بتنی
            ctx.Log("🔄 در حال طراحی بتنی...");
            // Design uses the analysis results, so it runs only after the analysis returned 0.
            int designResult = sap.DesignConcrete.StartDesign();
            if (designResult != 0)
                throw new Exception("خطا در طراحی - کد: " + designResult);
            ctx.Log("✅ طراحی بتنی انجام شد");
            
            // تنظیم دوباره واحدها به mm, N
            sap.SetPresentUnits(eUnits.N_mm_C);
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در Run/Design: " + ex.Message);
            // The error is rethrown after logging, so the caller stops and a failed step never
            // leads into the next one.
            throw;
        }
    }
}
