/*
 * Selects every load pattern, load case and combination that the model reports, both for analysis
 * result output and for database table display, and then reads the table selections back to check
 * them. SelectAllForOutput clears the output selection, marks each case and combo, and pushes the
 * three name lists to table display. It then calls AllModes so that all modes and all buckling
 * modes are shown. It returns false and logs a warning when the read-back counts fall short or an
 * exception is thrown; otherwise it returns true.
 */
using System;

/// <summary>
/// همهٔ Load Pattern، Load Case و ترکیب‌ها را برای خروجی و جدول‌ها انتخاب می‌کند
/// (همانندِ پنجرهٔ Set Output Load Cases).
/// </summary>
public static class LoadCaseSelection
{
    public static bool SelectAllForOutput(Etabs.Sdk.ControlContext ctx, ETABSv1.cSapModel sap)
    {
        // A null model returns false before anything is logged.
        if (sap == null) return false;
        bool ok = true;
        try
        {
            ctx.Log("انتخاب همهٔ Load Pattern / Load Case / Combo برای خروجی و جدول\u200Cها");

            int nPat = 0, nCase = 0, nCombo = 0;
            string[] patNames = null, caseNames = null, comboNames = null;
            // The return codes of these name queries are not checked; null arrays are replaced
            // with empty ones just below, so the loops and Length checks that follow work on an
            // empty model.
            sap.LoadPatterns.GetNameList(ref nPat, ref patNames);
            sap.LoadCases.GetNameList(ref nCase, ref caseNames);
            sap.RespCombo.GetNameList(ref nCombo, ref comboNames);
            patNames = patNames ?? new string[0];
            caseNames = caseNames ?? new string[0];
            comboNames = comboNames ?? new string[0];

            // Clearing first makes the output selection exactly the listed cases and combos,
            // rather than adding them to whatever was selected before.
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
            foreach (string c in caseNames) sap.Results.Setup.SetCaseSelectedForOutput(c, true);
            foreach (string c in comboNames) sap.Results.Setup.SetComboSelectedForOutput(c, true);

            // An empty list skips its setter call entirely.
            if (patNames.Length > 0) sap.DatabaseTables.SetLoadPatternsSelectedForDisplay(ref patNames);
            if (caseNames.Length > 0) sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref caseNames);
            if (comboNames.Length > 0) sap.DatabaseTables.SetLoadCombinationsSelectedForDisplay(ref comboNames);
            AllModes(sap);
            int nP = 0, nC = 0, nO = 0;
            string[] sp = null, sc = null, so = null;
            sap.DatabaseTables.GetLoadPatternsSelectedForDisplay(ref nP, ref sp);
            sap.DatabaseTables.GetLoadCasesSelectedForDisplay(ref nC, ref sc);
            sap.DatabaseTables.GetLoadCombinationsSelectedForDisplay(ref nO, ref so);
            // حالت‌های داخلیِ «~» در شمارش حساب نمی‌شوند
            int nMode0 = 0;
            // With 12 cases of which 2 start with "~", nMode0 is 10, so 10 selected cases pass the
            // check and the log adds "(+2 …)".
            foreach (var cn in caseNames) if (!cn.StartsWith("~")) nMode0++;
            ctx.Log("   الگو " + nP + "/" + patNames.Length + " · حالت " + nC + "/" + nMode0
                + (nMode0 < caseNames.Length ? " (+" + (caseNames.Length - nMode0) + " حالتِ داخلیِ ~)" : "")
                + " · ترکیب " + nO + "/" + comboNames.Length);
            // Any read-back count below its expected total marks the result incomplete; counts
            // above the total are not treated as a failure.
            if (nP < patNames.Length || nC < nMode0 || nO < comboNames.Length)
            {
                ok = false;
                ctx.Log("⚠⚠ همهٔ بارها برای جدول\u200Cها انتخاب نشد — خروجی ممکن است ناقص باشد.");
            }
        }
        catch (Exception ex)
        {
            // Any exception thrown while selecting also yields false, after its message is logged.
            ok = false;
            ctx.Log("⚠ خطا در انتخاب بارها برای خروجی: " + ex.Message);
        }
        return ok;
    }

    // نمایشِ همهٔ مودها و همهٔ مودهای کمانشی در جدول‌ها، اگر از پیش روشن نباشند.
    private static void AllModes(ETABSv1.cSapModel sap)
    {
        bool userBaseReaction = false, allModes = false, allBucklingModes = false;
        double baseX = 0, baseY = 0, baseZ = 0;
        int startMode = 0, endMode = 0, startBucklingMode = 0, endBucklingMode = 0, multistepStatic = 0;
        int nonlinearStatic = 0, modalHistory = 0, directHistory = 0, combo = 0;
        // If the current options cannot be read, nothing is changed.
        if (sap.DatabaseTables.GetOutputOptionsForDisplay(ref userBaseReaction, ref baseX, ref baseY, ref baseZ,
                ref allModes, ref startMode, ref endMode, ref allBucklingModes, ref startBucklingMode,
                ref endBucklingMode, ref multistepStatic, ref nonlinearStatic, ref modalHistory, ref directHistory, ref combo) != 0)
            return;
        if (allModes && allBucklingModes) return;                 // همه از پیش روشن‌اند ← دست نزن
        // Only the two all-modes flags are forced to true; every other option is written back with
        // the value just read, so it stays as it was.
        sap.DatabaseTables.SetOutputOptionsForDisplay(userBaseReaction, baseX, baseY, baseZ,
            true, startMode, endMode, true, startBucklingMode,
            endBucklingMode, multistepStatic, nonlinearStatic, modalHistory, directHistory, combo);
    }
}
