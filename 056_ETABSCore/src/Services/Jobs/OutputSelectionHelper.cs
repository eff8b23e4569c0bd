/*
 * Clears the output selection, then marks every load case and every response combination for
 * output, so later result tables cover all of them. The job services call it before each analysis
 * run, and the logger may be null.
 */
using ETABS.Core.Interfaces;
using ETABSv1;

namespace ETABS.Core.Services
{
    /// <summary>انتخاب همهٔ حالت‌های بار و ترکیب‌ها برای خروجی نتایج.</summary>
    public static class OutputSelectionHelper
    {
        public static void SelectAllCasesAndCombosForOutput(cSapModel sapModel, ILogger logger = null)
        {
            sapModel.Results.Setup.DeselectAllCasesAndCombosForOutput();
            int n = 0;
            string[] names = null;
            sapModel.LoadCases.GetNameList(ref n, ref names);
            for (int i = 0; i < n; i++) sapModel.Results.Setup.SetCaseSelectedForOutput(names[i]);
            // Resets both values before the combo query so it never reuses the case name array.
            n = 0; names = null;
            sapModel.RespCombo.GetNameList(ref n, ref names);
            for (int i = 0; i < n; i++) sapModel.Results.Setup.SetComboSelectedForOutput(names[i]);
            if (logger != null) logger.LogInfo("همهٔ حالت‌های بار و ترکیب‌ها برای خروجی انتخاب شدند");
        }
    }
}
