/*
 * Runs the analysis, reads the max-over-average ratio table, turns each ratio into Aj and keeps
 * the largest per direction. It then unlocks the model, writes eccentricity ratios into the
 * seismic coefficient table and, for dynamic runs, into the spectrum table, optionally writes a
 * CSV and saves. Any failure returns an unsuccessful result with a message, and nothing is saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ETABS.Core.Interfaces;
using ETABS.Models;
using ETABSv1;

namespace ETABS.Core.Services
{
    /// <summary>
    /// ضریب تشدید پیچش تصادفی: Aj = (Δmax / 1.2·Δavg)² میان ۱ و ۳ برای هر طبقه از «Story Max Over Avg
    /// Displacements» در حالت‌های برون‌محور؛ برون‌محوری 0.05·Aj (بیشینهٔ طبقات هر امتداد) در الگوهای
    /// EXP/EXN و EYP/EYN، و در حالت دینامیکی در طیف‌های SPX/SPY نوشته می‌شود.
    /// </summary>
    public class AjControlService
    {
        const string RatioTable = "Story Max Over Avg Displacements";
        const string CoefficientTable = "Load Pattern Definitions - Auto Seismic - User Coefficient";
        const string SpectrumTable = "Load Case Definitions - Response Spectrum";

        private readonly cSapModel _sapModel;
        private readonly ILogger _logger;

        public AjControlService(cSapModel sapModel, ILogger logger)
        {
            _sapModel = sapModel;
            _logger = logger;
        }

        public AjAnalysisResult Execute(AjAnalysisParameters parameters)
        {
            // A null LoadCaseSettings falls back to a default instance, so the case names below
            // then come from its defaults.
            var names = parameters.LoadCaseSettings ?? new LoadCaseSettings();
            OutputSelectionHelper.SelectAllCasesAndCombosForOutput(_sapModel, _logger);
            // The table is read only when RunAnalysis returns 0. Any other return leaves rows null
            // and ends the run.
            var rows = _sapModel.Analyze.RunAnalysis() == 0 ? EtabsTables.Read(_sapModel, RatioTable) : null;
            if (rows == null) return new AjAnalysisResult { Message = "جدول «" + RatioTable + "» در نتایج مدل نیست" };

            var xCases = new[] { names.EXPName, names.EXNName };
            var yCases = new[] { names.EYPName, names.EYNName };
            // The roof story is skipped only when HasRoofTruss is set, and its name is compared
            // case-insensitively. Case names are matched exactly.
            var stories = rows.Where(r => !(parameters.HasRoofTruss && string.Equals(EtabsTables.Text(r, "Story"), parameters.RoofStoryName, StringComparison.OrdinalIgnoreCase)))
                .Select(r => new { Story = EtabsTables.Text(r, "Story"), Case = EtabsTables.Text(r, "Output Case"), Aj = Aj(EtabsTables.Num(r, "Ratio")) })
                .Where(s => xCases.Contains(s.Case) || yCases.Contains(s.Case)).ToList();
            // DefaultIfEmpty(1) gives Aj = 1 when no row matches a direction. Example: ratios 1.1
            // and 1.5 give Aj values of 1 and 1.5625, so ajX = 1.5625 and its eccentricity becomes
            // 0.078125.
            double ajX = stories.Where(s => xCases.Contains(s.Case)).Select(s => s.Aj).DefaultIfEmpty(1).Max();
            double ajY = stories.Where(s => yCases.Contains(s.Case)).Select(s => s.Aj).DefaultIfEmpty(1).Max();
            _logger.LogInfo("Aj: X = " + ajX.ToString("F3") + "، Y = " + ajY.ToString("F3"));

            _sapModel.SetModelIsLocked(false);
            bool ok = SetEccentricity(CoefficientTable, "Name", "Ecc Ratio", xCases, yCases, ajX, ajY);
            // The &= operator does not short-circuit, so the spectrum table is still written even
            // when the coefficient table failed.
            if (parameters.IsDynamic)
                ok &= SetEccentricity(SpectrumTable, "Name", "Eccentricity Ratio", new[] { names.SPXName }, new[] { names.SPYName }, ajX, ajY);
            // On failure the model stays unlocked and may already hold one table's edit, but it is
            // not saved.
            if (!ok) return new AjAnalysisResult { Message = "برون‌محوری در مدل نوشته نشد" };

            if (!string.IsNullOrEmpty(parameters.OutputFolder))
                CsvOut.Write(parameters.OutputFolder, "AJ_Stories.csv", "Story,Case,Aj", stories.Select(s => s.Story + "," + s.Case + "," + EtabsTables.Fmt(s.Aj)));
            // کارگر همان فایلِ بازشده را زیپ می‌کند: مدل در جای خود ذخیره می‌شود
            _sapModel.File.Save("");
            return new AjAnalysisResult { Success = true, Message = "Aj اعمال شد: X = " + ajX.ToString("F3") + "، Y = " + ajY.ToString("F3") };
        }

        /// <summary>Aj = (ratio/1.2)² میان ۱ و ۳؛ نسبت تا 1.2 یعنی ۱.</summary>
        public static double Aj(double ratio)
        {
            // Example: 1.5 gives (1.25)² = 1.5625, 2.4 gives 4 and is capped to 3, and exactly 1.2
            // gives 1.
            return ratio <= 1.2 ? 1.0 : Math.Min(3.0, Math.Pow(ratio / 1.2, 2));
        }

        bool SetEccentricity(string table, string nameField, string eccField, string[] xNames, string[] yNames, double ajX, double ajY)
        {
            string[] fields;
            // Rows whose name is in neither list pass through unchanged, and the whole table is
            // written back. Success means Write returned 0.
            var rows = EtabsTables.ReadForEditing(_sapModel, table, out fields);
            if (rows == null) { _logger.LogWarning("جدول «" + table + "» در مدل نیست"); return false; }
            foreach (var row in rows)
            {
                string name = EtabsTables.Text(row, nameField);
                if (xNames.Contains(name)) row[eccField] = EtabsTables.Fmt(0.05 * ajX);
                else if (yNames.Contains(name)) row[eccField] = EtabsTables.Fmt(0.05 * ajY);
            }
            return EtabsTables.Write(_sapModel, table, fields, rows) == 0;
        }
    }
}
