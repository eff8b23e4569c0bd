/*
 * Selects every load case and combination for result output, and every pattern, case and
 * combination for database-table display, and turns on all modal and buckling modes. It then reads
 * the display selections back and compares the counts with what was expected. The method returns
 * false on any shortfall or exception. AllModes rewrites only the two all-modes flags and passes
 * every other display option back unchanged.
 */
using System;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// انتخاب خودکار Load Patterns / Load Cases / Load Combinations برای خروجی (Output Cases)
/// در ETABS، و برای نمایش در جدول‌های نتایج.
/// </summary>
public static class LoadCaseSelection
{
    /// <summary>
    /// همهٔ الگوها، حالت‌ها و ترکیب‌های بار را برای خروجی و جدول‌ها انتخاب می‌کند
    /// و انتخابِ جدول‌ها را بازخوانی می‌کند؛ اگر چیزی جا مانده باشد false می‌دهد.
    /// </summary>
    public static bool SelectAllForOutput(ControlContext ctx, cSapModel sap)
    {
        if (sap == null) return false;

        bool ok = true;
        try
        {
            ctx.Log("انتخاب همهٔ Load Pattern / Load Case / Combo برای خروجی و جدول‌ها");

            int nPatterns = 0, nCases = 0, nCombos = 0;
            string[] patterns = null, cases = null, combos = null;
            // The GetNameList return codes are not checked. Any array that comes back null is
            // replaced by an empty one below, so the loops and Length checks never see null.
            sap.LoadPatterns.GetNameList(ref nPatterns, ref patterns);
            sap.LoadCases.GetNameList(ref nCases, ref cases);
            sap.RespCombo.GetNameList(ref nCombos, ref combos);
            patterns = patterns ?? new string[0];
            cases = cases ?? new string[0];
            combos = combos ?? new string[0];

            // خروجیِ نتایج
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
            foreach (string name in cases)
                sap.Results.Setup.SetCaseSelectedForOutput(name, true);
            foreach (string name in combos)
                sap.Results.Setup.SetComboSelectedForOutput(name, true);

            // جدول‌های نمایشی
            if (patterns.Length != 0)
                sap.DatabaseTables.SetLoadPatternsSelectedForDisplay(ref patterns);
            if (cases.Length != 0)
                sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref cases);
            if (combos.Length != 0)
                sap.DatabaseTables.SetLoadCombinationsSelectedForDisplay(ref combos);
            AllModes(sap);

            // بازخوانیِ انتخابِ جدول‌ها
            int selPatterns = 0, selCases = 0, selCombos = 0;
            string[] selected = null;
            sap.DatabaseTables.GetLoadPatternsSelectedForDisplay(ref selPatterns, ref selected);
            // The shared buffer is reset before each readback. Only the counts are used
            // afterwards.
            selected = null;
            sap.DatabaseTables.GetLoadCasesSelectedForDisplay(ref selCases, ref selected);
            selected = null;
            sap.DatabaseTables.GetLoadCombinationsSelectedForDisplay(ref selCombos, ref selected);

            // حالت‌های داخلیِ «~» در شمارشِ انتظار نمی‌آیند
            int userCases = 0;
            // Case names starting with "~" are left out of the expected count. For example, 10
            // cases of which 2 start with "~" expect 8 selected, and the log adds "(+2 …)".
            foreach (string name in cases)
                if (!name.StartsWith("~")) userCases++;

            ctx.Log("   الگو " + selPatterns + "/" + patterns.Length +
                    " · حالت " + selCases + "/" + userCases +
                    (userCases < cases.Length ? " (+" + (cases.Length - userCases) + " حالتِ داخلیِ ~)" : "") +
                    " · ترکیب " + selCombos + "/" + combos.Length);

            // Only a shortfall fails the check. Counts above the expected number still return
            // true.
            if (selPatterns < patterns.Length || selCases < userCases || selCombos < combos.Length)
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

    // همهٔ مودهای مودال و کمانشی در جدول‌ها نمایش داده شوند.
    private static void AllModes(cSapModel sap)
    {
        bool isUserBaseReactionLocation = false;
        bool isAllModes = false;
        bool isAllBucklingModes = false;
        double userBaseReactionX = 0, userBaseReactionY = 0, userBaseReactionZ = 0;
        int startMode = 0, endMode = 0;
        int startBucklingMode = 0, endBucklingMode = 0;
        int multistepStatic = 0, nonlinearStatic = 0, modalHistory = 0, directHistory = 0, combo = 0;

        // If the current options cannot be read, nothing is written.
        if (sap.DatabaseTables.GetOutputOptionsForDisplay(
                ref isUserBaseReactionLocation, ref userBaseReactionX, ref userBaseReactionY, ref userBaseReactionZ,
                ref isAllModes, ref startMode, ref endMode,
                ref isAllBucklingModes, ref startBucklingMode, ref endBucklingMode,
                ref multistepStatic, ref nonlinearStatic, ref modalHistory, ref directHistory, ref combo) != 0)
            return;
        // If both flags are already set, the write is skipped.
        if (isAllModes && isAllBucklingModes) return;

        // Every value read above is passed back as it was. Only isAllModes and isAllBucklingModes
        // are forced to true.
        sap.DatabaseTables.SetOutputOptionsForDisplay(
            isUserBaseReactionLocation, userBaseReactionX, userBaseReactionY, userBaseReactionZ,
            true, startMode, endMode,
            true, startBucklingMode, endBucklingMode,
            multistepStatic, nonlinearStatic, modalHistory, directHistory, combo);
    }
}
