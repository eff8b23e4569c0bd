/*
 * Runs the analysis, reads the ACI 318-14 pier design summary table and reports the largest left
 * and right boundary zone lengths for each story and pier pair, in millimetres. Execute sets kN-m
 * units first, so the table's lengths come back in metres before the ×1000 step. It then selects
 * every case and combo for output, groups the rows by story and pier, and writes a CSV under
 * outputFolder/jobId. If the analysis or the table read fails, it returns early with only the
 * message set and Success left false.
 */
using System;
using System.IO;
using System.Linq;
using ETABS.Core.Interfaces;
using ETABS.Models;
using ETABSv1;

namespace ETABS.Core.Services
{
    /// <summary>طول ناحیهٔ مرزی هر پایه در هر طبقه (بیشینهٔ چپ و راست) از جدول طراحی دیوارها.</summary>
    public class BoundaryZoneService
    {
        const string PierTable = "Shear Wall Pier Design Summary - ACI 318-14";

        private readonly cSapModel _sapModel;
        private readonly ILogger _logger;

        public BoundaryZoneService(cSapModel sapModel, ILogger logger)
        {
            _sapModel = sapModel;
            _logger = logger;
        }

        public BoundaryZoneResponse Execute(string outputFolder, string jobId)
        {
            var response = new BoundaryZoneResponse { LengthUnit = "mm" };
            _sapModel.SetPresentUnits(eUnits.kN_m_C);
            OutputSelectionHelper.SelectAllCasesAndCombosForOutput(_sapModel, _logger);
            // A nonzero analysis return leaves rows null without reading the table, so an analysis
            // failure is reported with the same missing-table message.
            var rows = _sapModel.Analyze.RunAnalysis() == 0 ? EtabsTables.Read(_sapModel, PierTable) : null;
            if (rows == null)
            {
                response.Message = "جدول «" + PierTable + "» در نتایج مدل نیست";
                _logger.LogError(response.Message);
                return response;
            }
            // جدول به متر است؛ گزارش طول‌ها را با یک رقم اعشار می‌نویسد، پس به میلی‌متر
            foreach (var g in rows.GroupBy(r => EtabsTables.Text(r, "Story") + "|" + EtabsTables.Text(r, "Pier")))
                response.Results.Add(new BoundaryZoneResult
                {
                    Story = EtabsTables.Text(g.First(), "Story"),
                    PierLabel = EtabsTables.Text(g.First(), "Pier"),
                    MaxBoundaryZoneLeft = g.Max(r => EtabsTables.Num(r, "Boundary Zone Left")) * 1000,
                    MaxBoundaryZoneRight = g.Max(r => EtabsTables.Num(r, "Boundary Zone Right")) * 1000
                });
            // TotalPiers counts distinct pier labels, not story and pier groups: pier P1 on five
            // stories adds five rows to Results but counts once. Each group's lengths are maxima,
            // so Left values of 0.45 and 0.6 give 600.
            response.TotalPiers = response.Results.Select(r => r.PierLabel).Distinct().Count();
            // Lengths go through Fmt, so decimals always use a dot and never collide with the
            // comma separators.
            response.ReportUrl = CsvOut.Write(Path.Combine(outputFolder, jobId), "BoundaryZones.csv", "Story,Pier,Left,Right",
                response.Results.Select(r => r.Story + "," + r.PierLabel + "," + EtabsTables.Fmt(r.MaxBoundaryZoneLeft) + "," + EtabsTables.Fmt(r.MaxBoundaryZoneRight)));
            response.Success = true;
            response.Message = "ناحیهٔ مرزی " + response.TotalPiers + " پایه محاسبه شد";
            return response;
        }
    }
}
