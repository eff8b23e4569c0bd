using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ETABS.Controller;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Controller.Tests
{
    /// <summary>
    /// 074's beam-rebar, Wall25 and SCWB workers run from their job rows (settings {}) on one-story stand-in models in
    /// kN-m (data/074/beamrebar.EDB, wall25.EDB, scwb.EDB); the report and files are read from the zip the row names.
    /// </summary>
    public class JobsBeamWallTests
    {
        /// <summary>Entry names of the zip, and the text of word/document.xml of its docx.</summary>
        static string[] Zip(string zipPath, out string docx)
        {
            docx = JobHost.ZipEntry(zipPath, "", ".docx");
            using (var zip = ZipFile.OpenRead(zipPath)) return zip.Entries.Select(e => e.Name).ToArray();
        }

        [Fact]
        public void Beam_rebar_worker_reports_the_areas_in_mm2_against_the_limit_it_used()
        {
            // B30X50: b·d = 0.3·(0.5 − 0.06) = 0.132 m² = 132000 mm². B1: As top max(0.0036, 0.003) m² = 3600 mm²,
            // bottom 1200 mm², total 4800; ρ = 0.0036/0.132 = 2.727 % > 2.50 % (settings {}). B2: 1200/132000 = 0.909 %.
            string json = "{}";
            string id = JobHost.Insert(json);

            BeamRebarPercentageWorker.ProcessBeamRebarStatic(id, JobHost.CopyModel("beamrebar.EDB"), json, JobHost.NewDir(), null);

            var row = JobHost.Row(id);
            Assert.Equal("Completed", row.Status);
            string docx;
            Zip((string)JObject.Parse(row.Result)["zipReportPath"], out docx);
            foreach (var figure in new[] { "3600.00", "1200.00", "4800.00", "132000", "2.727", "0.909", "2.50 ٪" })
                Assert.Contains(figure, docx);
        }

        [Fact]
        public void Wall25_worker_zips_the_report_and_csv_of_the_members_it_enlarged()
        {
            // W1 spans x 0..3 and holds both ends of C1. Settings {}: ρ limit 2.50 %, one pass.
            // C1 PMM max(0.9, 1.2) = 1.200 > 1: C40X40 goes to the smallest section no narrower or shallower, C50X50.
            // B1 ρ = 0.0036/(0.3·0.44) = 2.727 % > 2.50 %: same width, deeper, B30X60.
            string json = "{}";
            string id = JobHost.Insert(json);

            string output = JobHost.NewDir();
            Wall25Worker.ExecuteWall25CheckJob(id, JobHost.CopyModel("wall25.EDB"), output, "", json);

            var row = JobHost.Row(id);
            Assert.Equal("Completed", row.Status);
            var result = JObject.Parse(row.Result);
            Assert.Equal(Path.Combine(output, id, "Wall25_Upgrades.csv"), (string)result["ReportUrl"]);
            string docx;
            var names = Zip((string)result["ZipUrl"], out docx);
            Assert.Contains("Wall25_Upgrades.csv", names);
            foreach (var figure in new[] { "1.200", "C50X50", "2.727", "B30X60", "2.50 ٪" })
                Assert.Contains(figure, docx);
        }

        [Fact]
        public void SCWB_worker_zips_the_report_and_csv_of_the_column_it_enlarged()
        {
            // Settings {}: B/C limit 1.00, one pass. C1 B/C major 1.25 > 1: C40X40 goes to C50X50; C2 (0.8, 0.7) passes.
            string json = "{}";
            string id = JobHost.Insert(json);

            string output = JobHost.NewDir();
            SCWBWorker.ExecuteSCWBCheckJob(id, JobHost.CopyModel("scwb.EDB"), output, "", json);

            var row = JobHost.Row(id);
            Assert.Equal("Completed", row.Status);
            var result = JObject.Parse(row.Result);
            Assert.Equal(1, (int)result["totalProblematic"]);
            Assert.Equal(1, (int)result["totalUpgraded"]);
            Assert.Equal(Path.Combine(output, id, "SCWB_Columns.csv"), (string)result["reportFilePath"]);
            string docx;
            var names = Zip((string)result["zipFilePath"], out docx);
            Assert.Contains("SCWB_Columns.csv", names);
            foreach (var figure in new[] { "1.250", "C50X50", "≤ 1.00" })
                Assert.Contains(figure, docx);
        }
    }
}
