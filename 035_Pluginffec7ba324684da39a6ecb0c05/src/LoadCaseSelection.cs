/*
 * Selects every load case and combination in the active model for analysis output, and every
 * pattern, case and combination for database-table display. It also turns on the all-modes and
 * all-buckling-modes display options. Afterwards it reads the display selections back and reports
 * whether each one was taken. The return value is false when sap is null, when any count falls
 * short, or when any call throws.
 */
using System;
using ETABSv1;
using Etabs.Sdk;

public static class LoadCaseSelection
{
    /// <summary>
    /// همهٔ الگوهای بار، حالت‌های بارگذاری و ترکیب‌های موجودِ مدل را برای خروجی و جدول
    /// انتخاب می‌کند و درستیِ انتخاب را گزارش می‌دهد.
    /// </summary>
    public static bool SelectAllForOutput(ControlContext ctx, cSapModel sap)
    {
        if (sap == null) return false;
        bool allSelected = true;
        try
        {
            ctx.Log("انتخاب همهٔ Load Pattern / Load Case / Combo برای خروجی و جدول‌ها");

            string[] noPatterns = null, noCases = null, noCombos = null;
            int pCount = 0, cCount = 0, comboCount = 0;

            sap.LoadPatterns.GetNameList(ref pCount, ref noPatterns);
            sap.LoadCases.GetNameList(ref cCount, ref noCases);
            sap.RespCombo.GetNameList(ref comboCount, ref noCombos);
            // Null name arrays become empty arrays, so the loops and Length checks below work on a
            // model with no combos or patterns.
            string[] patterns = noPatterns ?? new string[0];
            string[] cases = noCases ?? new string[0];
            string[] combos = noCombos ?? new string[0];

            // Output is cleared first, so the output selection ends up exactly the model's current
            // case and combo lists.
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();

            foreach (string c in cases)
                sap.Results.Setup.SetCaseSelectedForOutput(c, true);
            foreach (string cb in combos)
                sap.Results.Setup.SetComboSelectedForOutput(cb, true);

            // Each display setter is called only with a non-empty list.
            if (patterns.Length > 0)
                sap.DatabaseTables.SetLoadPatternsSelectedForDisplay(ref patterns);
            if (cases.Length > 0)
                sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref cases);
            if (combos.Length > 0)
                sap.DatabaseTables.SetLoadCombinationsSelectedForDisplay(ref combos);

            AllModes(sap);

            // تأیید: بعد از ست‌کردن بخوان و اگر همهٔ بارها انتخاب نشدند، گزارش کن
            int liveP = 0, liveC = 0, liveCb = 0;
            // Only the counts read back are used. The names array is reset to null before each
            // read so no earlier list is passed in.
            string[] unusedNames = null;
            sap.DatabaseTables.GetLoadPatternsSelectedForDisplay(ref liveP, ref unusedNames);
            unusedNames = null;
            sap.DatabaseTables.GetLoadCasesSelectedForDisplay(ref liveC, ref unusedNames);
            unusedNames = null;
            sap.DatabaseTables.GetLoadCombinationsSelectedForDisplay(ref liveCb, ref unusedNames);
            // حالت‌های داخلیِ ایتبس با ~ شروع می‌شوند و در شمارش نمی‌آیند
            int caseVisible = 0;
            // Cases whose names start with ~ are left out of the expected case count. For example,
            // 10 cases with 2 such names expect 8 selected, so a read-back of 8 counts as
            // complete.
            foreach (string c in cases) if (!c.StartsWith("~")) caseVisible++;
            ctx.Log("   الگو " + liveP + "/" + patterns.Length + " · حالت " + liveC + "/" + caseVisible +
                    (caseVisible < cases.Length ? " (+" + (cases.Length - caseVisible) + " حالتِ داخلیِ ~)" : "") + " · ترکیب " + liveCb + "/" + combos.Length);

            // A shortfall in any of the three counts makes the method return false. The selection
            // is still left as it was set.
            if (liveP < patterns.Length || liveC < caseVisible || liveCb < combos.Length)
            {
                allSelected = false;
                ctx.Log("⚠⚠ همهٔ بارها برای جدول‌ها انتخاب نشد — خروجی ممکن است ناقص باشد.");
            }
        }
        catch (Exception ex)
        {
            allSelected = false;
            ctx.Log("⚠ خطا در انتخاب بارها برای خروجی: " + ex.Message);
        }
        return allSelected;
    }

    static void AllModes(cSapModel sap)
    {
        // خواندن-اصلاح-بازنویسیِ گزینه‌های نمایشِ خروجی؛ دو گزینهٔ خاموش روشن می‌شوند
        bool userBaseReaction = false, allModes = false, allBucklingModes = false;
        double baseX = 0, baseY = 0, baseZ = 0;
        int startMode = 0, endMode = 0, startBucklingMode = 0, endBucklingMode = 0, multistepStatic = 0, nonlinearStatic = 0, modalHistory = 0, directHistory = 0, combo = 0;
        if (sap.DatabaseTables.GetOutputOptionsForDisplay(
                ref userBaseReaction, ref baseX, ref baseY, ref baseZ, ref allModes,
                ref startMode, ref endMode, ref allBucklingModes, ref startBucklingMode, ref endBucklingMode, ref multistepStatic,
                ref nonlinearStatic, ref modalHistory, ref directHistory, ref combo) != 0) return;
        // The method returns without writing when reading the options gave a nonzero code, or when
        // both mode flags are already on. Otherwise it writes back every value it read unchanged,
        // with only those two flags forced true.
        if (allModes && allBucklingModes) return;
        sap.DatabaseTables.SetOutputOptionsForDisplay(userBaseReaction, baseX, baseY, baseZ, true,
            startMode, endMode, true, startBucklingMode, endBucklingMode, multistepStatic, nonlinearStatic, modalHistory, directHistory, combo);
    }
}
