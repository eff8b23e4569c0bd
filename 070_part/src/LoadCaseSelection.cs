using System;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// انتخاب همهٔ Loadها/Combo برای خروجی
/// </summary>
public static class LoadCaseSelection
{
    /// <summary>
    /// همهٔ Load Pattern, Load Case و Response Combo را برای خروجیِ نتایج و نمایشِ جدول‌ها انتخاب می‌کند.
    /// ترتیب مهم است: ابتدا خودِ نتایج را آزاد می‌کنیم؛ سپس فهرستِ صریحِ خروجی/نمایش را پر می‌کنیم.
    /// </summary>
    public static bool SelectAllForOutput(ControlContext ctx, cSapModel sap)
    {
        if (sap == null) return false;

        bool ok = true;

        try
        {
            ctx.Log("انتخاب همهٔ Load Pattern / Load Case / Combo برای خروجی و جدول‌ها");

            int nPatterns = 0, nCases = 0, nCombos = 0;
            string[] patternNames = null;
            string[] caseNames = null;
            string[] comboNames = null;

            // Return codes are not checked. Null arrays are replaced with empty ones below.
            sap.LoadPatterns.GetNameList(ref nPatterns, ref patternNames);
            sap.LoadCases.GetNameList(ref nCases, ref caseNames);
            sap.RespCombo.GetNameList(ref nCombos, ref comboNames);

            patternNames = patternNames ?? new string[0];
            caseNames = caseNames ?? new string[0];
            comboNames = comboNames ?? new string[0];

            // 1) انتخاب برای خروجی نتایج
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();

            // همهٔ حالت‌ها و ترکیب‌ها برای خروجیِ نتایج
            foreach (var item in caseNames) sap.Results.Setup.SetCaseSelectedForOutput(item, true);
            // Cases are selected before combos, because results for a combo come from its cases.
            foreach (var item in comboNames) sap.Results.Setup.SetComboSelectedForOutput(item, true);

            // 2) فهرست صریح برای نمایشِ جدول‌ها
            if (patternNames.Length > 0) sap.DatabaseTables.SetLoadPatternsSelectedForDisplay(ref patternNames);
            // Empty lists are skipped, so an empty array is never passed to the display setters.
            if (caseNames.Length > 0) sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref caseNames);
            if (comboNames.Length > 0) sap.DatabaseTables.SetLoadCombinationsSelectedForDisplay(ref comboNames);

            // همهٔ مودها و مودهای کمانش در گزینه‌های خروجیِ جدول‌ها
            AllModes(sap);

            // تأييدِ خروجي/خوانش
            int sP = 0, sC = 0, sK = 0; string[] ignored = null;
            // Selection counts are read back to confirm the setters took effect; the returned
            // names are not used.
            sap.DatabaseTables.GetLoadPatternsSelectedForDisplay(ref sP, ref ignored);
            // ignored is reset before each call so no earlier array is passed back in.
            ignored = null; sap.DatabaseTables.GetLoadCasesSelectedForDisplay(ref sC, ref ignored);
            ignored = null; sap.DatabaseTables.GetLoadCombinationsSelectedForDisplay(ref sK, ref ignored);
            // حالت‌های موقت ~ خودکار انتخاب می‌شوند؛ نام‌گذاری‌شدهٔ مدل باید همگی کامل بمانند.
            int wantedCases = 0;
            // Example: 12 cases, 2 starting with "~" → 10 expected, and "(+2 …)" appears in the
            // log.
            foreach (string c in caseNames) if (c.StartsWith("~") == false) wantedCases++;
            ctx.Log("   الگو " + sP + "/" + patternNames.Length + " · حالت " + sC + "/" + wantedCases + (wantedCases < caseNames.Length ? " (+" + (caseNames.Length - wantedCases) + " حالتِ داخلیِ ~)" : "") + " · ترکیب " + sK + "/" + comboNames.Length);
            // A shortfall sets the result to false but does not throw; the caller decides what to
            // do.
            if (sP < patternNames.Length || sC < wantedCases || sK < comboNames.Length)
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

    /// <summary>
    /// Output Options → SetOutputOptionsForDisplay: روشن کردنِ همهٔ مودها و همهٔ مودهای کمانش
    /// </summary>
    private static void AllModes(cSapModel sap)
    {
        bool userBaseReaction = false,
             allModes = false,
             allBucklingModes = false;
        double baseX = 0, baseY = 0, baseZ = 0;
        int startMode = 0, endMode = 0;
        int startBucklingMode = 0, endBucklingMode = 0;
        int multistepStatic = 0, nonlinearStatic = 0, modalHistory = 0, directHistory = 0, combo = 0;
        if (sap.DatabaseTables.GetOutputOptionsForDisplay(ref userBaseReaction, ref baseX, ref baseY, ref baseZ,
            ref allModes, ref startMode, ref endMode, ref allBucklingModes, ref startBucklingMode, ref endBucklingMode,
            ref multistepStatic, ref nonlinearStatic, ref modalHistory, ref directHistory, ref combo) != 0)
        {
            // If the current options cannot be read, nothing is changed.
            return;
        }

        // اگر هر دو از قبل روشن‌اند، کاری لازم نیست
        if (allModes && allBucklingModes) return;

        // Every other option is written back exactly as read; only the two all-modes flags are
        // forced on.
        sap.DatabaseTables.SetOutputOptionsForDisplay(userBaseReaction, baseX, baseY, baseZ,
            true, startMode, endMode, true, startBucklingMode, endBucklingMode,
            multistepStatic, nonlinearStatic, modalHistory, directHistory, combo);
    }
}
