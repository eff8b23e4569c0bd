/*
 * Selects every load pattern, load case and response combination in the ETABS model, both for
 * analysis-result output and for database-table display, then reads the display selection back to
 * confirm it. AllModes additionally switches table output to all modes and all buckling modes.
 * Progress goes to the context log, and a partial selection or any exception is reported as a
 * false return rather than thrown, so the caller can carry on.
 */
using System;

using ETABSv1;
using Etabs.Sdk;

// انتخاب همهٔ Load Patterns، Load Cases و Combinations برای خروجی (All Modes).
public static class LoadCaseSelection {

    // false اگر همهٔ بارها برای جدول‌ها انتخاب نشد
    public static bool SelectAllForOutput(ControlContext ctx, cSapModel sap) {
        if (sap == null) return false;
        bool allOk = true;
        try {
            ctx.Log("انتخاب همهٔ Load Pattern / Load Case / Combo برای خروجی و جدول\u200Cها");
            int nPat = 0, nCase = 0, nCombo = 0;
            string[] patNames = null, caseNames = null, comboNames = null;
            sap.LoadPatterns.GetNameList(ref nPat, ref patNames);
            sap.LoadCases.GetNameList(ref nCase, ref caseNames);
            sap.RespCombo.GetNameList(ref nCombo, ref comboNames);

            // Null arrays are replaced with empty ones so the loops and Length checks below also
            // run on a model with no names of a kind.
            patNames = patNames ?? new string[0];
            caseNames = caseNames ?? new string[0];
            comboNames = comboNames ?? new string[0];

            // Clearing first means only the names listed next stay selected for output.
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
            foreach (string s in caseNames) sap.Results.Setup.SetCaseSelectedForOutput(s, true);
            foreach (string s in comboNames) sap.Results.Setup.SetComboSelectedForOutput(s, true);
            // The table display setters are called only with non-empty lists.
            if (patNames.Length > 0) sap.DatabaseTables.SetLoadPatternsSelectedForDisplay(ref patNames);
            if (caseNames.Length > 0) sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref caseNames);
            if (comboNames.Length > 0) sap.DatabaseTables.SetLoadCombinationsSelectedForDisplay(ref comboNames);
            AllModes(sap);

            // بازخوانی تأییدِ انتخاب
            int selP = 0, selC = 0, selR = 0;
            string[] tmp = null;
            sap.DatabaseTables.GetLoadPatternsSelectedForDisplay(ref selP, ref tmp);
            // tmp is reset before each read so each call fills a fresh array.
            tmp = null; sap.DatabaseTables.GetLoadCasesSelectedForDisplay(ref selC, ref tmp);
            tmp = null; sap.DatabaseTables.GetLoadCombinationsSelectedForDisplay(ref selR, ref tmp);

            // حالت‌هایی که با «~» شروع می‌شوند داخلی‌اند و شمرده نمی‌شوند
            int publicCases = 0;
            // Cases whose names start with "~" are left out of the expected count, so a selection
            // that omits them still passes. Example: 5 cases, 2 of them "~" names, need selC ≥ 3.
            foreach (string s in caseNames) if (!s.StartsWith("~")) publicCases++;
            ctx.Log("   الگو " + selP + "/" + patNames.Length + " · حالت " + selC + "/" + publicCases
                + (publicCases < caseNames.Length ? " (+" + (caseNames.Length - publicCases) + " حالتِ داخلیِ ~)" : "")
                + " · ترکیب " + selR + "/" + comboNames.Length);
            // A shortfall in any of the three counts makes the result false; the method still
            // returns normally.
            if (selP < patNames.Length || selC < publicCases ||
                selR < comboNames.Length) {
                allOk = false;
                ctx.Log("⚠⚠ همهٔ بارها برای جدول\u200Cها انتخاب نشد — خروجی ممکن است ناقص باشد.");
            }
        } catch (Exception ex) {
            // An exception from any API call also yields false, after logging its message.
            allOk = false;
            ctx.Log("⚠ خطا در انتخاب بارها برای خروجی: " + ex.Message);
        }
        return allOk;
    }

    // همهٔ مدها و همهٔ مدهای کمانش برای نمایشِ جدول‌ها
    static void AllModes(cSapModel sap) {
        // Each local receives the current display option by ref, so writing them back changes only
        // the two all-mode flags.
        bool userBaseReaction = false, allModes = false, allBuckling = false;
        double baseX = 0, baseY = 0, baseZ = 0;
        int startMode = 0, endMode = 0, startBuckling = 0, endBuckling = 0;
        int multistepStatic = 0, nonlinearStatic = 0, modalHistory = 0, directHistory = 0, combo = 0;
        int o = sap.DatabaseTables.GetOutputOptionsForDisplay(ref userBaseReaction, ref baseX, ref baseY, ref baseZ,
            ref allModes, ref startMode, ref endMode, ref allBuckling, ref startBuckling, ref endBuckling,
            ref multistepStatic, ref nonlinearStatic, ref modalHistory, ref directHistory, ref combo);
        // A nonzero return from the getter leaves the options untouched.
        if (o != 0) return;
        // Skips the write when both flags are already on.
        if (allModes && allBuckling) return;
        sap.DatabaseTables.SetOutputOptionsForDisplay(userBaseReaction, baseX, baseY, baseZ, true,
            startMode, endMode, true, startBuckling, endBuckling,
            multistepStatic, nonlinearStatic, modalHistory, directHistory, combo);
    }
}
