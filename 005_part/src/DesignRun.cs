/*
 * Runs three ETABS steps in order for the shear control: writing Omega0 into the concrete design
 * preferences, running the analysis, and starting concrete design. Each step logs the API return
 * code, and none of them throws on a non-zero code.
 */
using System;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// مراحل تحلیل و طراحی.
/// </summary>
public static class DesignRun
{
    /// <summary>
    /// شمارهٔ preference که Omega0 در آن نوشته می‌شود.
    /// </summary>
    public const int Omega0Preference = 6;

    /// <summary>
    /// تنظیم Omega0 برای طراحی بتنی
    /// </summary>
    public static void SetOmega0(ControlContext ctx, cSapModel sap,
        ColumnShearSettings settings, ColumnShearResponse response)
    {
        ctx.Log("⚙️ مرحله 4: تنظیم Omega0...");

        try
        {
            // Preference item Omega0Preference is written through the ACI318_14 interface; only a
            // return of 0 sets Omega0Applied.
            int ret = sap.DesignConcrete.ACI318_14.SetPreference(
                Omega0Preference, settings.Omega0);

            if (ret == 0)
            {
                response.Omega0Applied = true;
                ctx.Log("✅ Omega0 = " + settings.Omega0 + " تنظیم شد");
            }
            else
            {
                ctx.Log("⚠️ خطا در تنظیم Omega0 - کد: " + ret);
            }
        }
        catch (Exception ex)
        {
            ctx.Log("❌ خطا در تنظیم Omega0: " + ex.Message);
            // Exceptions are recorded in response.Errors and not rethrown, so the caller goes on
            // to the analysis.
            response.Errors.Add("Omega0: " + ex.Message);
        }
    }

    /// <summary>
    /// اجرای تحلیل سازه
    /// </summary>
    public static void RunAnalysis(ControlContext ctx, cSapModel sap)
    {
        ctx.Log("🔄 مرحله 5: اجرای تحلیل...");

        int ret = sap.Analyze.RunAnalysis();
        // The shared counter is incremented whether or not the analysis returned 0, so it counts
        // attempts.
        ColumnShearCheck.Analyses++;

        if (ret == 0)
        {
            ctx.Log("✅ تحلیل انجام شد");
        }
        else
        {
            ctx.Log("⚠️ خطا در تحلیل - کد: " + ret);
        }
    }

    /// <summary>
    /// شروع طراحی بتنی
    /// </summary>
    public static void StartDesign(ControlContext ctx, cSapModel sap)
    {
        ctx.Log("🏗️ مرحله 6: طراحی بتنی...");

        // Design is started on the analysis results, so it has to run after RunAnalysis.
        int ret = sap.DesignConcrete.StartDesign();

        if (ret == 0)
        {
            ctx.Log("✅ طراحی بتنی انجام شد");
        }
        else
        {
            ctx.Log("⚠️ خطا در طراحی - کد: " + ret);
        }
    }
}
