/*
 * Each pass analyses and designs the model, reads the beam design table, computes one percentage
 * per story and label, and moves every violating beam to a deeper section of the same width. It
 * stops when nothing violates, nothing can change or the pass limit is reached. Sections are read
 * once before the loop, upgrades accumulate across passes, and the model is saved only if
 * something changed.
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
    /// کنترل درصد آرماتور تیرها: ρ = max(As بالا، As پایین)/(b·d) با d = h − 0.06 m از جدول طراحی تیرها؛
    /// تیرِ بیش از حد به کوچک‌ترین مقطعِ عمیق‌ترِ هم‌عرض می‌رود و تحلیل و طراحی تا MaxIterations تکرار می‌شود.
    /// </summary>
    public class BeamRebarPercentageService
    {
        const string BeamTable = "Concrete Beam Design Summary - ACI 318-14";
        const double CoverToCentroid = 0.06;
        const double Mm2 = 1e6;   // m² → mm²، واحدی که گزارش چاپ می‌کند

        private readonly cSapModel _sapModel;
        private readonly ILogger _logger;
        private readonly BeamRebarPercentageSettings _settings;
        private readonly string _outputFolder;

        public BeamRebarPercentageService(cSapModel sapModel, ILogger logger, BeamRebarPercentageSettings settings, string outputFolder)
        {
            _sapModel = sapModel;
            _logger = logger;
            _settings = settings ?? new BeamRebarPercentageSettings();
            _outputFolder = outputFolder;
        }

        public BeamRebarPercentageResponse Execute(string jobId)
        {
            var start = DateTime.Now;
            var response = new BeamRebarPercentageResponse();
            // kN_m_C makes section sizes metres and design areas m², which Mm2 turns into mm² for
            // reporting.
            _sapModel.SetPresentUnits(eUnits.kN_m_C);
            // Defaults are written back into the settings object. A limit of zero or below becomes
            // 0.025, and a pass count below 1 becomes 1.
            double limit = _settings.MaxRebarPercentage = _settings.MaxRebarPercentage > 0 ? _settings.MaxRebarPercentage : 0.025;
            int iterations = _settings.MaxIterations = Math.Max(1, _settings.MaxIterations);
            var sections = JobSteps.RectSections(_sapModel);

            for (int it = 1; it <= iterations; it++)
            {
                if (!JobSteps.AnalyzeAndDesign(_sapModel, _logger))
                    return Fail(response, "خطا در تحلیل یا طراحی مدل");
                var rows = EtabsTables.Read(_sapModel, BeamTable);
                if (rows == null)
                    return Fail(response, "جدول «" + BeamTable + "» در نتایج مدل نیست");

                response.BeamDetails = Details(rows, sections, limit);
                response.TotalBeams = response.BeamDetails.Count;
                response.ViolatingBeams = response.BeamDetails.Count(b => b.Violates);
                _logger.LogInfo("دور " + it + ": " + response.ViolatingBeams + " تیر از " + response.TotalBeams + " بیش از حد");
                // The final pass only measures, so the reported counts always describe the model
                // as last designed.
                if (response.ViolatingBeams == 0 || it == iterations) break;

                int changed = 0;
                foreach (var beam in response.BeamDetails.Where(b => b.Violates))
                {
                    var next = JobSteps.Larger(sections, beam.DesignSection, (cur, s) => Math.Abs(s.Width - cur.Width) < 1e-6 && s.Depth > cur.Depth);
                    // The frame's UniqueName is taken from the first table row with the same label
                    // and story.
                    string frame = rows.Where(r => EtabsTables.Text(r, "Label") == beam.Label && EtabsTables.Text(r, "Story") == beam.Story)
                        .Select(r => EtabsTables.Text(r, "UniqueName")).FirstOrDefault();
                    // A beam with no deeper same-width section, no UniqueName or a failed
                    // SetSection is skipped and stays violating.
                    if (next == null || string.IsNullOrEmpty(frame) || _sapModel.FrameObj.SetSection(frame, next.Name) != 0) continue;
                    response.Upgrades.Add(new BeamRebarUpgradeInfo
                    {
                        Label = beam.Label, Story = beam.Story, OldSection = beam.DesignSection, NewSection = next.Name,
                        OldPercentage = beam.RebarPercentage,
                        NewPercentage = beam.RebarPercentage * beam.SectionArea / Mm2 / (next.Width * (next.Depth - CoverToCentroid)),
                        Iteration = it
                    });
                    changed++;
                }
                // With no change, the next pass would find the same violations, so the loop ends
                // early.
                if (changed == 0) break;
            }
            response.UpgradedBeams = response.Upgrades.Select(u => u.Story + "|" + u.Label).Distinct().Count();
            if (response.Upgrades.Count > 0 && !string.IsNullOrEmpty(_outputFolder))
            {
                Directory.CreateDirectory(_outputFolder);
                _sapModel.File.Save(Path.Combine(_outputFolder, "BeamRebar_" + jobId + ".EDB"));
            }
            response.DurationMinutes = (DateTime.Now - start).TotalMinutes;
            response.Success = true;
            // Success is true even when violations remain, and the message reflects only the last
            // pass.
            response.Message = response.ViolatingBeams == 0 ? "درصد آرماتور همهٔ تیرها مجاز است" : response.ViolatingBeams + " تیر بیش از حد مجاز آرماتور دارد";
            return response;
        }

        /// <summary>
        /// Data gathered before the failure stays on the response.
        /// </summary>
        BeamRebarPercentageResponse Fail(BeamRebarPercentageResponse response, string message)
        {
            _logger.LogError(message);
            response.Success = false;
            response.Message = message;
            return response;
        }

        static List<BeamRebarDetail> Details(List<Dictionary<string, string>> rows, List<JobSteps.RectSection> sections, double limit)
        {
            var list = new List<BeamRebarDetail>();
            // Rows are per station, so they are grouped per story and label. The section comes
            // from the first row, and each area is the largest over all stations.
            foreach (var g in rows.GroupBy(r => EtabsTables.Text(r, "Story") + "|" + EtabsTables.Text(r, "Label")))
            {
                var first = g.First();
                string sect = EtabsTables.Text(first, "DesignSect");
                var s = sections.FirstOrDefault(x => string.Equals(x.Name, sect, StringComparison.OrdinalIgnoreCase));
                double top = g.Max(r => EtabsTables.Num(r, "FTopArea")), bot = g.Max(r => EtabsTables.Num(r, "FBotArea"));
                // An unknown section gives b·d = 0 and so ρ = 0, which never counts as violating.
                double bd = s != null ? s.Width * (s.Depth - CoverToCentroid) : 0;
                double rho = bd > 0 ? Math.Max(top, bot) / bd : 0;
                list.Add(new BeamRebarDetail
                {
                    Label = EtabsTables.Text(first, "Label"), Story = EtabsTables.Text(first, "Story"), DesignSection = sect,
                    AsTop = top * Mm2, AsBot = bot * Mm2, TotalRebar = (top + bot) * Mm2, SectionArea = bd * Mm2, RebarPercentage = rho, Violates = rho > limit
                });
            }
            return list;
        }
    }
}
