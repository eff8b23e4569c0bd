/*
 * Decides whether the shear walls are treated as cracked, either from the user's flag or from
 * analysis stresses. On the automatic path, Calculate switches to N-mm units and collects
 * Wall-oriented areas that are not on an RW pier. It then selects non-modal cases and all combos
 * for output, runs the analysis if the first wall has no stress results, and compares each wall's
 * peak S22 with the capacity. Every failure path logs a message and returns uncracked.
 */
using System;
using System.Collections.Generic;
using ETABSv1;

/// <summary>ترک‌خوردگیِ دیوار را یا از خودِ مدل حساب می‌کند یا از انتخابِ کاربر می‌گیرد.</summary>
public static class WallCrack
{
    public static bool Decide(Etabs.Sdk.ControlContext ctx, cSapModel sap,
                              ShearWall50Settings settings, string workFolder)
    {
        // With calculation off, the stored flag is returned as is and WallShearCapacity is never
        // read.
        if (!settings.CalculateCrack)
        {
            ctx.Log("انتخاب دستی: دیوار " + (settings.IsCracked ? "ترک‌خورده" : "ترک‌نخورده"));
            return settings.IsCracked;
        }
        bool cracked = Calculate(ctx, sap, settings.WallShearCapacity);
        ctx.Log("محاسبهٔ خودکار: دیوار " + (cracked ? "ترک‌خورده" : "ترک‌نخورده"));
        return cracked;
    }

    /// <summary>
    /// تشخیصِ ترک از تنشِ دیوار.
    ///
    /// منبعِ تنش: خروجیِ AreaStressShell به‌ازای هر دیوار.
    /// </summary>
    private static bool Calculate(Etabs.Sdk.ControlContext ctx, cSapModel sap, double shearCapacity)
    {
        // Units are saved before the try so that finally can restore them on every exit. In
        // N_mm_C, stresses come back in N/mm², the same as MPa, so shearCapacity must be in MPa
        // for the comparison to hold.
        eUnits saved = sap.GetPresentUnits();
        try
        {
            sap.SetPresentUnits(eUnits.N_mm_C);

            List<string> walls = ShearWalls(sap);
            if (walls.Count == 0)
            {
                ctx.Log("⚠ هیچ دیوارِ برشی (سطح با جهتِ طراحیِ Wall) پیدا نشد — «ترک‌نخورده» فرض می‌شود.");
                return false;
            }

            SelectNonModal(sap);
            double probe;
            // Only the first wall is probed; no readable result there is taken to mean the model
            // has not been analysed.
            if (!MaxS22(sap, walls[0], out probe))
            {
                ctx.Log("نتیجهٔ تحلیل نیست — تحلیل برای محاسبهٔ ترک اجرا می‌شود...");
                // The model is unlocked before RunAnalysis. The counter goes up for every run,
                // successful or not, and a nonzero code ends with uncracked.
                sap.SetModelIsLocked(false);
                int ret = sap.Analyze.RunAnalysis();
                AnalysisCounter.Analyses++;
                if (ret != 0)
                {
                    ctx.Log("⚠ تحلیل ناموفق بود (کد " + ret + ") — «ترک‌نخورده» فرض می‌شود.");
                    return false;
                }
                // Output selection is set again after the run, before any stress is read.
                SelectNonModal(sap);
            }

            int read = 0;
            double worst = 0;
            string worstWall = "";
            foreach (string name in walls)
            {
                double v;
                if (!MaxS22(sap, name, out v)) continue;
                read++;
                if (v > worst) { worst = v; worstWall = name; }
                // The first wall above capacity returns at once, so later walls are not read.
                // Example: capacity 2.5 with peaks 1.8 then 3.1 returns true on the second wall; a
                // peak of exactly 2.5 does not count.
                if (v > shearCapacity)
                {
                    ctx.Log("دیوار ترک‌خورده — |S22| = " + v.ToString("F2")
                            + " MPa در دیوارِ «" + name + "» از ظرفیت "
                            + shearCapacity.ToString("F2") + " MPa گذشت.");
                    return true;
                }
            }

            if (read == 0)
            {
                ctx.Log("⚠ تنشِ هیچ دیواری خوانده نشد — «ترک‌نخورده» فرض می‌شود.");
                return false;
            }
            ctx.Log("در " + read + " دیوار بیشترین |S22| = " + worst.ToString("F2")
                    + " MPa («" + worstWall + "») — از ظرفیت "
                    + shearCapacity.ToString("F2") + " MPa نگذشت.");
            return false;
        }
        catch (Exception ex)
        {
            ctx.Log("⚠ خطا در محاسبهٔ ترک: " + ex.Message + " — «ترک‌نخورده» فرض می‌شود.");
            return false;
        }
        finally
        {
            // بعدِ خروجی‌گیریِ تحلیل، همهٔ حالت‌ها و ترکیب‌ها دوباره برای خروجی انتخاب می‌شوند
            // تا انتخابِ این مسیر برای خوانش‌های بعدی باقی نمانَد.
            try { LoadCaseSelection.SelectAllForOutput(ctx, sap); } catch { }
            // Each restore has its own empty catch, so a failure while resetting the selection
            // cannot stop the units from being restored.
            try { sap.SetPresentUnits(saved); } catch { }
        }
    }

    /// <summary>حداکثرِ S22 (رویه‌های بالا و پایین) روی نقاطِ یک دیوار، از خروجیِ AreaStressShell — بدونِ جدول و اکسل.</summary>
    private static bool MaxS22(cSapModel sap, string area, out double max)
    {
        // The peak is the signed maximum of S22 over both faces at every returned row, starting
        // from 0, so a wall whose S22 is negative everywhere reports 0. A nonzero return code or
        // zero rows gives false.
        max = 0;
        int n = 0;
        string[] obj=null,elm=null,pointElm=null,loadCase=null,stepType=null;
        double[] stepNum=null,s11Top=null,s22Top=null,s12Top=null,sMaxTop=null,sMinTop=null,sAngleTop=null,svmTop=null;
        double[] s11Bot=null,s22Bot=null,s12Bot=null,sMaxBot=null,sMinBot=null,sAngleBot=null,svmBot=null;
        double[] s13Avg=null,s23Avg=null,sMaxAvg=null,sAngleAvg=null;
        if (sap.Results.AreaStressShell(area, eItemTypeElm.ObjectElm,
            ref n, ref obj, ref elm, ref pointElm, ref loadCase, ref stepType,
            ref stepNum, ref s11Top, ref s22Top, ref s12Top, ref sMaxTop, ref sMinTop, ref sAngleTop, ref svmTop,
            ref s11Bot, ref s22Bot, ref s12Bot, ref sMaxBot, ref sMinBot, ref sAngleBot, ref svmBot,
            ref s13Avg, ref s23Avg, ref sMaxAvg, ref sAngleAvg)
            != 0 || n == 0) return false;
        for (int i = 0; i < n; i++)
            max = Math.Max(max, Math.Max(s22Top[i], s22Bot[i]));
        return true;
    }

    /// <summary>همهٔ حالت‌های بارِ غیرِمودال و همهٔ ترکیب‌ها را برای خروجی انتخاب می‌کند.</summary>
    private static void SelectNonModal(cSapModel sap)
    {
        sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
        int n = 0; string[] names = null;
        if (sap.LoadCases.GetNameList(ref n, ref names) == 0 && names != null)
            foreach (string c in names)
            {
                eLoadCaseType t = eLoadCaseType.LinearStatic; int sub = 0;
                // A case is skipped only when its type is read as Modal; a failed type lookup
                // still selects it.
                if (sap.LoadCases.GetTypeOAPI(c, ref t, ref sub) != 0 || t != eLoadCaseType.Modal)
                    sap.Results.Setup.SetCaseSelectedForOutput(c, true);
            }
        n = 0; names = null;
        if (sap.RespCombo.GetNameList(ref n, ref names) == 0 && names != null)
            foreach (string co in names)
                sap.Results.Setup.SetComboSelectedForOutput(co, true);
    }

    /// <summary>نام دیوارهای برشیِ مدل: جهتِ طراحیِ Wall و Pier‌ای که با RW شروع نشود.</summary>
    private static List<string> ShearWalls(cSapModel sap)
    {
        var list = new List<string>();
        int n = 0; string[] names = null;
        if (sap.AreaObj.GetNameList(ref n, ref names) != 0 || names == null) return list;
        foreach (string a in names)
        {
            eAreaDesignOrientation ori = eAreaDesignOrientation.Null;
            if (sap.AreaObj.GetDesignOrientation(a, ref ori) != 0 || ori != eAreaDesignOrientation.Wall)
                continue;
            string pier = "";
            // A Wall-oriented area is kept when its trimmed pier label does not start with RW in
            // any letter case, and also when the pier lookup fails or returns null.
            if (sap.AreaObj.GetPier(a, ref pier) != 0 || pier == null || !pier.Trim().StartsWith("RW", StringComparison.OrdinalIgnoreCase))
                list.Add(a);
        }
        return list;
    }
}
