/*
 * Prepares an ETABS model so that both the results API and the database display tables cover every
 * load pattern, load case and combination, then reads the display selections back to judge whether
 * they took. SelectAllForOutput does the selection and calls AllModes, which turns on all modes
 * and all buckling modes for display while keeping the other output options as they were.
 */
using System;
using Etabs.Sdk;
using ETABSv1;

public static class LoadCaseSelection
{
    /// <summary>Selects every load pattern, every load case and every load
    /// combination for output and for the display tables. Returns
    /// whether the complete display sets were applied.</summary>
    public static bool SelectAllForOutput(ControlContext ctx, cSapModel sap)
    {
        // A null model returns false before anything is logged.
        if (sap == null) return false;
        bool complete = true;
        try
        {
            ctx.Log("انتخاب همهٔ Load Pattern / Load Case / Combo برای خروجی و جدول‌ها");
            int pn = 0, cn = 0, un = 0; string[] names = null; string[] caseNames = null; string[] comboNames = null;

            sap.LoadPatterns.GetNameList(ref pn, ref names);
            sap.LoadCases.GetNameList(ref cn, ref caseNames);
            sap.RespCombo.GetNameList(ref un, ref comboNames);
            // A name list can come back null; replacing it with an empty array keeps the loops and
            // Length checks below working.
            names = names ?? new string[0];
            caseNames = caseNames ?? new string[0];
            comboNames = comboNames ?? new string[0];

            // Clears any earlier output selection before everything is selected again.
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();

            // Results.Setup drives the results API; DatabaseTables drives the
            // display tables. Both selections are set.
            foreach (string loadCase in caseNames)
                sap.Results.Setup.SetCaseSelectedForOutput(loadCase, true);
            foreach (string combo in comboNames)
                sap.Results.Setup.SetComboSelectedForOutput(combo, true);

            // Each display setter is skipped for an empty list.
            if (names.Length > 0) sap.DatabaseTables.SetLoadPatternsSelectedForDisplay(ref names);
            if (caseNames.Length > 0) sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref caseNames);
            if (comboNames.Length > 0) sap.DatabaseTables.SetLoadCombinationsSelectedForDisplay(ref comboNames);

            AllModes(sap);

            // The read-back arrays are thrown away; only the counts p, c and u are compared.
            int p, c, u; string[] chk;
            p = 0; c = 0; u = 0;
            chk = null; sap.DatabaseTables.GetLoadPatternsSelectedForDisplay(ref p, ref chk);
            chk = null; sap.DatabaseTables.GetLoadCasesSelectedForDisplay(ref c, ref chk);
            chk = null; sap.DatabaseTables.GetLoadCombinationsSelectedForDisplay(ref u, ref chk);

            // Internal cases whose names start with "~" are not counted.
            int named = 0;
            // For example, 12 cases of which 2 start with ~ give named = 10, so a read-back case
            // count of 10 counts as complete and the log appends (+2 …).
            foreach (string cs in caseNames)
                if (!cs.StartsWith("~")) named++;
            ctx.Log("   الگو " + p + "/" + names.Length + " · حالت " + c + "/" + named
                    + (named < caseNames.Length ? " (+" + (caseNames.Length - named) + " حالتِ داخلیِ ~)" : "")
                    + " · ترکیب " + u + "/" + comboNames.Length);
            // Completeness rests only on these counts; no setter's return code is checked.
            if (p < names.Length || c < named || u < comboNames.Length)
            {
                complete = false;
                ctx.Log("⚠⚠ همهٔ بارها برای جدول‌ها انتخاب نشد — خروجی ممکن است ناقص باشد.");
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and reported through the false return rather than rethrown.
            complete = false;
            ctx.Log("⚠ خطا در انتخاب بارها برای خروجی: " + ex.Message);
        }
        return complete;
    }

    // Makes the display tables report all modes and all buckling modes.
    private static void AllModes(cSapModel sap)
    {
        bool userBaseReaction = false, allModes = false, allBucklingModes = false;
        double baseX = 0, baseY = 0, baseZ = 0;
        int startMode = 0, endMode = 0;
        int startBucklingMode = 0, endBucklingMode = 0;
        int multistepStatic = 0, nonlinearStatic = 0, modalHistory = 0, directHistory = 0, combo = 0;
        int result = sap.DatabaseTables.GetOutputOptionsForDisplay(
            ref userBaseReaction, ref baseX, ref baseY, ref baseZ,
            ref allModes, ref startMode, ref endMode, ref allBucklingModes,
            ref startBucklingMode, ref endBucklingMode,
            ref multistepStatic, ref nonlinearStatic, ref modalHistory, ref directHistory, ref combo);
        // A nonzero code means the options could not be read, so nothing is written back over them
        // with the zeroed locals.
        if (result != 0) return;
        if (allModes && allBucklingModes) return;
        // Writes back every option as read except the two all-mode flags, which are forced true;
        // the return code is ignored.
        sap.DatabaseTables.SetOutputOptionsForDisplay(
            userBaseReaction, baseX, baseY, baseZ,
            true, startMode, endMode, true,
            startBucklingMode, endBucklingMode,
            multistepStatic, nonlinearStatic, modalHistory, directHistory, combo);
    }
}
