/*
 * Sets up and checks the 25% frame model of a dual system. Walls are all but removed by a 0.01
 * stiffness factor and the seismic patterns are scaled to 0.25. Then, in each pass, the model is
 * analyzed and designed and the column PMM and beam design tables are read. Overloaded columns
 * move to a section no smaller in either dimension. Beams with too much flexural or torsional
 * steel move to a deeper section of the same width. Passes stop when nothing changed or
 * MaxIterations is reached, and the model and a CSV of all changes are saved under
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
    /// کنترل ۲۵٪ قاب در سیستم دوگانه: دیوارها تقریباً حذف (ضریب سختی 0.01)، بار زلزله × 0.25، تحلیل و طراحی؛
    /// ستونی با PMMRatio > 1 و تیری با درصد آرماتور یا آرماتور پیچشی بیش از حد به مقطع بزرگ‌تر می‌روند، تا
    /// MaxIterations دور. مدل ۲۵٪ جداگانه در پوشهٔ خروجی ذخیره می‌شود.
    /// </summary>
    public class Wall25Service
    {
        const string ColumnTable = "Concrete Column PMM Envelope - ACI 318-14";
        const string BeamTable = "Concrete Beam Design Summary - ACI 318-14";

        private readonly cSapModel _sapModel;
        private readonly ILogger _logger;
        private readonly Wall25Settings _settings;
        private readonly string _outputFolder;

        public Wall25Service(cSapModel sapModel, ILogger logger, Wall25Settings settings, string outputFolder)
        {
            _sapModel = sapModel;
            _logger = logger;
            _settings = settings ?? new Wall25Settings();
            _outputFolder = outputFolder;
        }

        public Wall25CheckResponse Execute(string jobId)
        {
            var response = new Wall25CheckResponse();
            // kN-m units are set first, so the section sizes and rebar areas used below are in
            // meters and square meters.
            _sapModel.SetPresentUnits(eUnits.kN_m_C);
            _sapModel.SetModelIsLocked(false);
            var walls = WallModel.Walls(_sapModel);
            response.WallColumnsCount = WallModel.WallColumns(_sapModel, walls).Count;
            WallModel.SetWallStiffness(_sapModel, walls, 0.01);
            WallModel.ScaleSeismic(_sapModel, 0.25);
            var sections = JobSteps.RectSections(_sapModel);
            // A non-positive limit becomes 0.025 (2.5%) and is written back, as is a MaxIterations
            // of at least 1.
            double rhoLimit = _settings.RebarPercentageLimit = _settings.RebarPercentageLimit > 0 ? _settings.RebarPercentageLimit : 0.025;
            _settings.MaxIterations = Math.Max(1, _settings.MaxIterations);

            for (int it = 1; it <= _settings.MaxIterations; it++)
            {
                // TotalIterations is set at the start of each pass, so it counts the pass that
                // broke the loop.
                response.TotalIterations = it;
                if (!JobSteps.AnalyzeAndDesign(_sapModel, _logger))
                {
                    response.Message = "خطا در تحلیل یا طراحی مدل ۲۵٪";
                    return response;
                }
                // A missing table reads as empty, so it produces no changes and the loop ends.
                var columns = EtabsTables.Read(_sapModel, ColumnTable) ?? new List<Dictionary<string, string>>();
                var beams = EtabsTables.Read(_sapModel, BeamTable) ?? new List<Dictionary<string, string>>();
                int changed = 0;
                // A column is flagged when its largest PMMRatio over all rows exceeds 1.
                foreach (var g in columns.GroupBy(r => EtabsTables.Text(r, "UniqueName")).Where(g => g.Max(r => EtabsTables.Num(r, "PMMRatio")) > 1))
                {
                    string section = JobSteps.SectionOf(_sapModel, g.Key);
                    var next = JobSteps.Larger(sections, section, (cur, s) => s.Width >= cur.Width && s.Depth >= cur.Depth);
                    // Columns with no larger section, or a failed assignment, are not recorded and
                    // are flagged again on the next pass.
                    if (next == null || _sapModel.FrameObj.SetSection(g.Key, next.Name) != 0) continue;
                    response.ColumnUpgrades.Add(new ColumnUpgradeInfo { UniqueName = g.Key, Label = EtabsTables.Text(g.First(), "Label"), Story = EtabsTables.Text(g.First(), "Story"),
                        OldSection = section, NewSection = next.Name, PMMRatio = g.Max(r => EtabsTables.Num(r, "PMMRatio")), Iteration = it });
                    changed++;
                }
                foreach (var g in beams.GroupBy(r => EtabsTables.Text(r, "UniqueName")))
                {
                    string section = JobSteps.SectionOf(_sapModel, g.Key);
                    // Only sections in the rectangular list can be checked; other beam sections
                    // are skipped.
                    var rect = sections.FirstOrDefault(s => s.Name == section);
                    if (rect == null) continue;
                    // The ratio uses the larger of top and bottom steel over width times (depth -
                    // 0.06 m); for 0.3 x 0.5 m and 0.0033 m² it is 0.0033/0.132 = 0.025, exactly
                    // at the default limit, so no upgrade.
                    double rho = Math.Max(g.Max(r => EtabsTables.Num(r, "FTopArea")), g.Max(r => EtabsTables.Num(r, "FBotArea"))) / (rect.Width * (rect.Depth - 0.06));
                    double torsion = g.Max(r => EtabsTables.Num(r, "TLngArea"));
                    // A TorsionReinforcingLimit of zero or below turns the torsion test off,
                    // leaving only the rebar ratio.
                    if (rho <= rhoLimit && (_settings.TorsionReinforcingLimit <= 0 || torsion <= _settings.TorsionReinforcingLimit)) continue;
                    var info = new BeamUpgradeInfo { UniqueName = g.Key, Label = EtabsTables.Text(g.First(), "Label"), Story = EtabsTables.Text(g.First(), "Story"),
                        OldSection = section, RebarPercentage = rho, TorsionReinforcing = torsion, Iteration = it };
                    // Beams keep their width and must get strictly deeper; the width match allows
                    // a 1e-6 m tolerance.
                    var next = JobSteps.Larger(sections, section, (cur, s) => Math.Abs(s.Width - cur.Width) < 1e-6 && s.Depth > cur.Depth);
                    if (next != null && _sapModel.FrameObj.SetSection(g.Key, next.Name) == 0) { info.NewSection = next.Name; changed++; }
                    else if (!response.IgnoredBeamLabels.Contains(info.Label)) { info.WasIgnored = true; response.IgnoredBeamLabels.Add(info.Label); }
                    // Every flagged beam is added, upgraded or not, so one beam can appear once
                    // per pass.
                    response.BeamUpgrades.Add(info);
                }
                // A pass with no successful upgrade ends the loop, because re-analysis would give
                // the same tables.
                if (changed == 0) break;
            }
            // WallBeamsCount is the number of distinct beams that were ever flagged.
            response.WallBeamsCount = response.BeamUpgrades.Select(b => b.UniqueName).Distinct().Count();
            response.IgnoredBeamsCount = response.IgnoredBeamLabels.Count;
            string folder = Path.Combine(_outputFolder, jobId);
            Directory.CreateDirectory(folder);
            _sapModel.File.Save(Path.Combine(folder, "Wall25_" + jobId + ".EDB"));
            response.ReportUrl = CsvOut.Write(folder, "Wall25_Upgrades.csv", "Kind,Story,Label,Old,New,Iteration",
                response.ColumnUpgrades.Select(c => "Column," + c.Story + "," + c.Label + "," + c.OldSection + "," + c.NewSection + "," + c.Iteration)
                .Concat(response.BeamUpgrades.Select(b => "Beam," + b.Story + "," + b.Label + "," + b.OldSection + "," + b.NewSection + "," + b.Iteration)));
            response.Success = true;
            response.Message = response.ColumnUpgrades.Count + " ستون و " + response.BeamUpgrades.Count(b => !b.WasIgnored) + " تیر در مدل ۲۵٪ بزرگ شدند";
            return response;
        }
    }
}
