/*
 * Columns whose joint beam/column capacity ratio is too high are enlarged, and the model is
 * re-analyzed until none remain or the iteration cap is hit. Each pass runs analysis and design,
 * then reads the ACI 318-14 joint design table. It flags rows whose major or minor ratio exceeds
 * the limit, and moves each flagged column to a larger rectangular section from a list gathered
 * once at the start. Columns that cannot be enlarged go into a shared ignored set and are excluded
 * from later passes. Afterwards the model and a CSV of every change are saved under
 * outputFolder/jobId.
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
    /// ستون قوی - تیر ضعیف: ستونی که BCMajRatio یا BCMinRatio آن در جدول طراحی اتصالات از BCRatioLimit
    /// بیشتر است به کوچک‌ترین مقطع بزرگ‌تر (هیچ بعدی کوچک‌تر نشود) می‌رود و تحلیل و طراحی تا MaxIterations
    /// تکرار می‌شود. ستونی که مقطع بزرگ‌تری ندارد کنار گذاشته می‌شود.
    /// </summary>
    public class SCWBService
    {
        const string JointTable = "Concrete Joint Design Summary - ACI 318-14";

        private readonly cSapModel _sapModel;
        private readonly ILogger _logger;
        private readonly SCWBSettings _settings;
        private readonly string _outputFolder;

        public SCWBService(cSapModel sapModel, ILogger logger, SCWBSettings settings, string outputFolder)
        {
            _sapModel = sapModel;
            _logger = logger;
            _settings = settings ?? new SCWBSettings();
            _outputFolder = outputFolder;
        }

        public SCWBCheckResponse Execute(string jobId)
        {
            var start = DateTime.Now;
            var response = new SCWBCheckResponse();
            _sapModel.SetPresentUnits(eUnits.kN_m_C);
            // A non-positive limit becomes 1.0 and is written back to the settings, so the caller
            // sees the value that was actually used.
            double limit = _settings.BCRatioLimit = _settings.BCRatioLimit > 0 ? _settings.BCRatioLimit : 1.0;
            _settings.MaxIterations = Math.Max(1, _settings.MaxIterations);
            var sections = JobSteps.RectSections(_sapModel);
            // Holds unique names that had no larger section, so later passes stop flagging them
            // and the loop can end.
            var ignored = new HashSet<string>();

            for (int it = 1; it <= Math.Max(1, _settings.MaxIterations); it++)
            {
                // Analysis and design run again on every pass, so the ratios reflect the sections
                // changed in the previous pass.
                if (!JobSteps.AnalyzeAndDesign(_sapModel, _logger)) return Fail(response, "خطا در تحلیل یا طراحی مدل");
                var rows = EtabsTables.Read(_sapModel, JointTable);
                if (rows == null) return Fail(response, "جدول «" + JointTable + "» در نتایج مدل نیست");
                var bad = rows.Where(r => !ignored.Contains(EtabsTables.Text(r, "UniqueName"))
                    && (EtabsTables.Num(r, "BCMajRatio") > limit || EtabsTables.Num(r, "BCMinRatio") > limit)).ToList();
                // TotalProblematic counts only the first pass, before any column was changed.
                if (it == 1) response.TotalProblematic = bad.Count;
                if (bad.Count == 0) break;

                foreach (var r in bad)
                {
                    // The section is read before SetSection, so OldSection holds the section the
                    // column had in this pass.
                    string name = EtabsTables.Text(r, "UniqueName"), section = JobSteps.SectionOf(_sapModel, name);
                    var info = new SCWBColumnUpgradeInfo
                    {
                        UniqueName = name, Label = EtabsTables.Text(r, "Label"), Story = EtabsTables.Text(r, "Story"), OldSection = section,
                        BCMajorRatio = EtabsTables.Num(r, "BCMajRatio"), BCMinorRatio = EtabsTables.Num(r, "BCMinRatio"), Iteration = it
                    };
                    // Candidates must be at least as wide and as deep as the current section; a
                    // 400x400 column can move to 400x500 but never to 350x600.
                    var next = JobSteps.Larger(sections, section, (cur, s) => s.Width >= cur.Width && s.Depth >= cur.Depth);
                    // ETABS API calls return 0 on success, so a missing candidate and a failed
                    // assignment both end in the ignored list.
                    if (next != null && _sapModel.FrameObj.SetSection(name, next.Name) == 0)
                    {
                        info.NewSection = next.Name;
                        response.UpgradedColumns.Add(info);
                    }
                    else
                    {
                        info.Reason = "مقطع بزرگ‌تری در مدل نیست";
                        response.IgnoredColumns.Add(info);
                        ignored.Add(name);
                    }
                }
            }
            // A column can be enlarged in several passes and listed once per pass, so unique names
            // are counted to get the number of columns.
            response.TotalUpgraded = response.UpgradedColumns.Select(c => c.UniqueName).Distinct().Count();
            response.TotalIgnored = response.IgnoredColumns.Count;
            // The model copy and the CSV are written only when an output folder was given;
            // upgraded rows come first, then ignored ones.
            if (!string.IsNullOrEmpty(_outputFolder))
            {
                string folder = Path.Combine(_outputFolder, jobId);
                Directory.CreateDirectory(folder);
                _sapModel.File.Save(Path.Combine(folder, "SCWB_" + jobId + ".EDB"));
                response.ReportFilePath = CsvOut.Write(folder, "SCWB_Columns.csv", "Story,Label,Old,New,BCMaj,BCMin,Iteration",
                    response.UpgradedColumns.Concat(response.IgnoredColumns).Select(c => c.Story + "," + c.Label + "," + c.OldSection + "," + c.NewSection
                        + "," + EtabsTables.Fmt(c.BCMajorRatio) + "," + EtabsTables.Fmt(c.BCMinorRatio) + "," + c.Iteration));
            }
            response.DurationMinutes = (DateTime.Now - start).TotalMinutes;
            response.Success = true;
            response.Message = response.TotalProblematic + " ستون مشکل‌دار، " + response.TotalUpgraded + " ستون بزرگ شد، " + response.TotalIgnored + " ستون کنار گذاشته شد";
            return response;
        }

        /// <summary>
        /// Logs the message and marks the shared response as failed; counts already filled in stay
        /// on it.
        /// </summary>
        SCWBCheckResponse Fail(SCWBCheckResponse response, string message)
        {
            _logger.LogError(message);
            response.Success = false;
            response.Message = message;
            return response;
        }
    }
}
