/*
 * Prepares the ETABS model so that both results output and database tables cover every load
 * pattern, load case and combination, and then checks the display selection counts. Output
 * selection is cleared and then set case by case and combo by combo. Table display selection is
 * set from the same name lists, and AllModes switches on all modes and buckling modes in the table
 * output options. The method returns false when sap is null, when any count falls short, or when
 * any call throws.
 */
using System;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// پیش از خروجیِ تحلیل، همهٔ بارها و حالت‌های مودال را انتخاب می‌کند تا
/// در هر جدولِ فورسی، تمامی الگوهای بار، حالت‌ها و ترکیب‌ها در دسترس باشند.
/// </summary>
public static class LoadCaseSelection
{
    public static bool SelectAllForOutput(ControlContext ctx, cSapModel sap)
    {
        if (sap == null) return false;
        // Stays true unless a count falls short or an exception is caught.
        bool complete = true;
        try
        {
            ctx.Log("انتخاب همهٔ Load Pattern / Load Case / Combo برای خروجی و جدول‌ها");
            int patternCount = 0;
            int caseCount = 0;
            int comboCount = 0;
            string[] patterns = null;
            string[] cases = null;
            string[] combos = null;
            // Only the arrays are used later; their lengths serve as the expected counts.
            sap.LoadPatterns.GetNameList(ref patternCount, ref patterns);
            sap.LoadCases.GetNameList(ref caseCount, ref cases);
            sap.RespCombo.GetNameList(ref comboCount, ref combos);

            // Null lists become empty so that the loops and Length checks below run on empty
            // arrays.
            patterns = patterns ?? new string[0];
            cases = cases ?? new string[0];
            combos = combos ?? new string[0];

            // ابتدا همه را از خروجی برمی‌داریم و سپس همهٔ حالت‌ها و ترکیب‌ها را یکی‌یکی انتخاب می‌کنیم.
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
            foreach (string name in cases) sap.Results.Setup.SetCaseSelectedForOutput(name, true);
            foreach (string name in combos) sap.Results.Setup.SetComboSelectedForOutput(name, true);

            // برای جدول‌ها هم الگوها، حالت‌ها و ترکیب‌ها انتخاب می‌شوند.
            if (patterns.Length > 0) sap.DatabaseTables.SetLoadPatternsSelectedForDisplay(ref patterns);
            // A Set call is made only for a non-empty list.
            if (cases.Length > 0) sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref cases);
            if (combos.Length > 0) sap.DatabaseTables.SetLoadCombinationsSelectedForDisplay(ref combos);

            AllModes(sap);

            int nPatterns = 0;
            int nCases = 0;
            int nCombos = 0;
            // chk is reset before each Get so that each call fills a fresh array; only the counts
            // are compared.
            string[] chk = null;
            sap.DatabaseTables.GetLoadPatternsSelectedForDisplay(ref nPatterns, ref chk);
            chk = null;
            sap.DatabaseTables.GetLoadCasesSelectedForDisplay(ref nCases, ref chk);
            chk = null;
            sap.DatabaseTables.GetLoadCombinationsSelectedForDisplay(ref nCombos, ref chk);
            int modalCases = 0;
            // Cases whose names start with "~" are left out of the expected case count; for
            // example, 12 cases with 2 such names give a target of 10, and the log adds "(+2 …)".
            foreach (string c in cases) if (!c.StartsWith("~")) modalCases++;
            ctx.Log("   الگو " + nPatterns + "/" + patterns.Length +
                    " · حالت " + nCases + "/" + modalCases +
                    (modalCases < cases.Length ? " (+" + (cases.Length - modalCases) + " حالتِ داخلیِ ~)" : "") +
                    " · ترکیب " + nCombos + "/" + combos.Length);
            // A shortfall in any of the three counts marks the selection incomplete.
            if (nPatterns < patterns.Length || nCases < modalCases || nCombos < combos.Length)
            {
                complete = false;
                ctx.Log("⚠⚠ همهٔ بارها برای جدول‌ها انتخاب نشد — خروجی ممکن است ناقص باشد.");
            }
        }
        catch (Exception ex)
        {
            complete = false;
            ctx.Log("⚠ خطا در انتخاب بارها برای خروجی: " + ex.Message);
        }
        return complete;
    }

    /// <summary>در گزینه‌های نمایشِ جدول‌ها همهٔ مودها و همهٔ مودهای کمانش را روشن می‌کند.</summary>
    private static void AllModes(cSapModel sap)
    {
        // Reads the current table output options and writes them back unchanged, except that
        // all-modes and all-buckling are switched on. Nothing is written if the read fails or if
        // both flags are already on.
        bool userBase = false;
        bool allModes = false;
        bool allBuckling = false;
        double baseX = 0, baseY = 0, baseZ = 0;
        int startMode = 0, endMode = 0;
        int startBuckling = 0, endBuckling = 0;
        int multiStep = 0, nonlinear = 0, modalHistory = 0, directHistory = 0, combo = 0;
        if (sap.DatabaseTables.GetOutputOptionsForDisplay(ref userBase, ref baseX, ref baseY, ref baseZ,
            ref allModes, ref startMode, ref endMode, ref allBuckling, ref startBuckling,
            ref endBuckling, ref multiStep, ref nonlinear, ref modalHistory, ref directHistory, ref combo) != 0)
            return;
        if (allModes && allBuckling) return;
        sap.DatabaseTables.SetOutputOptionsForDisplay(userBase, baseX, baseY, baseZ,
            true, startMode, endMode, true, startBuckling,
            endBuckling, multiStep, nonlinear, modalHistory, directHistory, combo);
    }
}
