using System;
using ETABSv1;
using Etabs.Sdk;

/// <summary>
/// انتخابِ بارهای تحت تحلیل برای خروجی/جدول‌ها:
/// همهٔ Load Pattern / Load Case / Response Combination باید هنگامِ
/// Solve و خواندنِ جدول‌ها انتخاب باشند؛ در غیر این صورت جدول فقط برای
/// داده‌های قبلاً انتخاب‌شده مقدار می‌گیرد.
/// همچنین همهٔ مودها باید فعال باشند (Participation Ratios و جدول‌های مودی).
/// </summary>
public static class LoadCaseSelection
{
    /// <summary>به خروجی/تحلیل‌شونده: True = همه انتخاب شدند.</summary>
    public static bool SelectAllForOutput(ControlContext ctx, ETABSv1.cSapModel sap)
    {
        // Never throws. Returns false for a null model, any API exception, or fewer items selected
        // than expected.
        if (sap == null) return false;
        bool result = true;
        try
        {
            ctx.Log("انتخاب همهٔ Load Pattern / Load Case / Combo برای خروجی و جدول‌ها");
            int nP = 0, nLC = 0, nRC = 0;
            string[] pats, lcs, combos;
            pats = null; lcs = null; combos = null;
            sap.LoadPatterns.GetNameList(ref nP, ref pats);
            sap.LoadCases.GetNameList(ref nLC, ref lcs);
            sap.RespCombo.GetNameList(ref nRC, ref combos);
            // A null name list is treated as empty, so the loops and Length checks below need no
            // null test.
            pats = pats ?? new string[0];
            lcs = lcs ?? new string[0];
            combos = combos ?? new string[0];

            // همه برای خروجی انتخاب می‌شوند — سپس جدول‌ها بدونِ پاپ‌آپ پاسخ می‌گیرند.
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
            foreach (string lc in lcs) sap.Results.Setup.SetCaseSelectedForOutput(lc, true);
            foreach (string c in combos) sap.Results.Setup.SetComboSelectedForOutput(c, true);

            // The display setters are called only with non-empty arrays.
            if (pats.Length > 0) sap.DatabaseTables.SetLoadPatternsSelectedForDisplay(ref pats);
            if (lcs.Length > 0) sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref lcs);
            if (combos.Length > 0) sap.DatabaseTables.SetLoadCombinationsSelectedForDisplay(ref combos);
            AllModes(sap);

            // بازبینی: تعداد واقعیِ انتخاب‌شده‌ها
            int cp = 0, cl = 0, cc = 0;
            // chk is reset before each read; only the counts are used.
            string[] chk = null;
            sap.DatabaseTables.GetLoadPatternsSelectedForDisplay(ref cp, ref chk);
            chk = null; sap.DatabaseTables.GetLoadCasesSelectedForDisplay(ref cl, ref chk);
            chk = null; sap.DatabaseTables.GetLoadCombinationsSelectedForDisplay(ref cc, ref chk);
            // حالت‌های داخلیِ تحلیل (با پیشوندِ ~) در شمارِ مورد انتظار حساب نمی‌شوند.
            int expLC = 0;
            foreach (string lc in lcs) if (!lc.StartsWith("~")) expLC++;
            ctx.Log("   الگو " + cp + "/" + pats.Length + " · حالت " + cl + "/" + expLC
                + (expLC < lcs.Length ? " (+" + (lcs.Length - expLC) + " حالتِ داخلیِ ~)" : "")
                + " · ترکیب " + cc + "/" + combos.Length);
            // Only a shortfall fails the check. For example, 12 cases with 2 starting with "~"
            // expect 10, and 10 selected passes.
            if (cp < pats.Length || cl < expLC || cc < combos.Length)
            {
                result = false;
                ctx.Log("⚠⚠ همهٔ بارها برای جدول‌ها انتخاب نشد — خروجی ممکن است ناقص باشد.");
            }
        }
        catch (Exception ex)
        {
            result = false;
            ctx.Log("⚠ خطا در انتخاب بارها برای خروجی: " + ex.Message);
        }
        return result;
    }

    /// <summary>همهٔ مودها و مودهای کمانشی را برای نمایش فعال می‌کند (سایر گزینه‌ها تغییر نمی‌کنند).</summary>
    private static void AllModes(ETABSv1.cSapModel sap)
    {
        // Reads all display options and writes them back unchanged except the two all-modes flags.
        // If the read fails, nothing is written.
        bool userBase = false, allModes = false, allBuckling = false;
        double bx = 0, by = 0, bz = 0;
        int startMode = 0, endMode = 0, startBuckling = 0, endBuckling = 0, multistep = 0, nonlinear = 0, modalHist = 0, directHist = 0, combo = 0;
        if (sap.DatabaseTables.GetOutputOptionsForDisplay(ref userBase, ref bx, ref by, ref bz, ref allModes, ref startMode, ref endMode, ref allBuckling, ref startBuckling, ref endBuckling, ref multistep, ref nonlinear, ref modalHist, ref directHist, ref combo) != 0) return;
        if (allModes & allBuckling) return;  // همه مودها قبلاً فعال‌اند
        sap.DatabaseTables.SetOutputOptionsForDisplay(userBase, bx, by, bz, true, startMode, endMode, true, startBuckling, endBuckling, multistep, nonlinear, modalHist, directHist, combo);
    }
}
