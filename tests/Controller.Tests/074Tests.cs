using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using ETABS.Controller;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Controller.Tests
{
    /// <summary>
    /// 074: the workers run from their job rows (JobHost) on the stand-in models of data/074 (model.EDB: 3 stories
    /// of 3 m, kN-m): ETABS is "started" through ETABS_EXE, the report docx is zipped next to the job folder.
    /// </summary>
    public class ControllerWorkerTests
    {
        class Steps : IProgress<ProgressInfo>
        {
            public readonly List<ProgressInfo> All = new List<ProgressInfo>();
            public void Report(ProgressInfo value) { All.Add(value); }
        }

        [Fact]
        public void Period_worker_zips_a_report_with_the_model_periods_and_writes_C_into_the_model()
        {
            // H = 9 m, steel special moment frame: T_exp = 0.08·9^0.75 = 0.416, limit 1.25·T_exp = 0.520.
            // Dominant modes: X mode 2 (UX 0.82) T = 1.200, Y mode 1 (UY 0.80) T = 1.800; both pass.
            // I and A not given: 1.0 and 0.35. T for C = min(T, 0.520) = 0.520 > Ts 0.5 (soil II): B1 = 2.5·0.5/0.520 = 2.406,
            // N = 0.7/3.5·0.020 + 1 = 1.004, C = 0.35·2.406·1.004·1/6.5 = 0.1300; K = 0.5·0.520 + 0.75 = 1.010.
            string id = JobHost.Insert("{\"BuildingParameters\":{\"SoilType\":2,\"LateralSystemX\":10,\"LateralSystemY\":10}}");
            string dir = JobHost.NewDir();
            string model = JobHost.CopyModel("model.EDB", dir);
            var steps = new Steps();

            PeriodControlWorker.ProcessPeriodControlStatic(id, model, JobHost.Row(id).Parameters, dir, steps);

            Assert.Equal("Completed", JobHost.Row(id).Status);
            string text = JobHost.ZipEntry(Path.Combine(dir, "PeriodControl_Report_" + id + ".zip"), "", ".docx");
            Assert.Contains("1.200", text);
            Assert.Contains("1.800", text);
            Assert.Contains("0.520", text);
            Assert.Contains("0.1300", text);
            Assert.Contains("1.010", text);
            // the building table shows the height, I and A the service used
            Assert.Contains(">9.00 m<", text);
            Assert.Contains(">1.00<", text);
            Assert.Contains(">0.35 g<", text);
            // the EX row of the user-coefficient table now carries C
            Assert.Contains("\"EX\",\"No\",\"Yes\",\"No\",\"No\",\"No\",\"No\",\"No\",\"0.05\",\"Story3\",\"Base\",\"0.130", File.ReadAllText(model));
        }

        [Fact]
        public void Period_job_row_takes_infill_in_X_into_the_empirical_period()
        {
            // Infill in X: T_exp,X = 0.8·0.08·9^0.75 = 0.3326, T for C = min(1.200, 1.25·0.3326 = 0.4157) = 0.4157 < Ts 0.5:
            // B1 = 2.5, N = 1, CX = 0.35·2.5/6.5 = 0.1346. Y without infill stays 0.1300 (as above).
            string id = JobHost.Insert("{\"ImportanceFactor\":1,\"DesignAcceleration\":0.35,\"SoilType\":2,\"LateralSystemX\":10,\"LateralSystemY\":10,\"HasPlanIrregularityX\":true}");
            string model = JobHost.CopyModel("model.EDB");

            PeriodControlWorker.ProcessPeriodControlJobStatic(id, model);

            var row = JobHost.Row(id);
            Assert.Equal("Completed", row.Status);
            var result = JObject.Parse(row.Result);
            Assert.Equal(0.1346, (double)result["CX"], 4);
            Assert.Equal(0.1300, (double)result["CY"], 4);
        }

        [Fact]
        public void Period_worker_still_zips_a_report_when_the_model_has_no_modal_results()
        {
            string id = JobHost.Insert("{}");
            string dir = JobHost.NewDir();
            string model = JobHost.CopyModel("model.EDB", dir);
            var o = JObject.Parse(File.ReadAllText(model));
            ((JObject)o["Results"]).Remove("Modal Participating Mass Ratios");
            File.WriteAllText(model, o.ToString());

            PeriodControlWorker.ProcessPeriodControlStatic(id, model, JobHost.Row(id).Parameters, dir, new Steps());

            Assert.Equal("Failed", JobHost.Row(id).Status);
            // no comparison for X or Y: both rows read NOT OK
            string text = JobHost.ZipEntry(Path.Combine(dir, "PeriodControl_Report_" + id + ".zip"), "", ".docx");
            Assert.Equal(2, Regex.Matches(text, "NOT OK").Count);
        }

        [Fact]
        public void Drift_job_row_of_the_period_worker_flags_the_story_over_the_limit()
        {
            // Static only, 3 stories → 0.025; EYDRIFT Story2 0.03 → ratio 1.2, the one problem story.
            string dir = JobHost.NewDir();
            string id = JobHost.Insert("{\"OutputFolder\":" + JsonConvert.ToString(dir) + ",\"AnalysisType\":2,\"IgnoreStory\":\"Pen\"}");

            PeriodControlWorker.ProcessDriftAnalysisJobStatic(id, JobHost.CopyModel("model.EDB", dir));

            var row = JobHost.Row(id);
            Assert.Equal("Completed", row.Status);
            var report = JObject.Parse(row.Result)["StaticReport"];
            Assert.Equal(new[] { "Story2" }, report["ProblematicStories"].ToObject<string[]>());
            Assert.Equal(1.2, (double)report["StoryDrifts"].Single(d => (string)d["StoryName"] == "Story2" && (string)d["LoadCase"] == "EYDRIFT")["DriftRatio"], 6);
            Assert.True(File.Exists(Path.Combine(dir, "Drift_Report.txt")));
        }

        [Fact]
        public void Drift_worker_zips_a_report_that_flags_the_story_over_the_limit()
        {
            // No FloorCount: the model's 3 stories → allowed drift 0.025; Story2 under EYDRIFT drifts 0.03 → ratio 1.2000, NOT OK.
            string id = JobHost.Insert("{\"AnalysisType\":2,\"IgnoreStory\":\"Pen\"}");
            string dir = JobHost.NewDir();
            string model = JobHost.CopyModel("model.EDB", dir);
            var steps = new Steps();

            DriftWorker.ProcessDriftStatic(id, model, JobHost.Row(id).Parameters, dir, steps);

            Assert.Equal("Completed", JobHost.Row(id).Status);
            string text = JobHost.ZipEntry(Path.Combine(dir, "Drift_Report_" + id + ".zip"), "", ".docx");
            Assert.Contains("0.030000", text);
            Assert.Contains("1.2000", text);
            Assert.Contains("0.004000", text);
            Assert.Contains("NOT OK", text);
            // the number of floors the limit was taken from, in the input table
            var cells = Regex.Matches(text, "<w:t[^>]*>([^<]*)</w:t>").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            Assert.Equal("3", cells[cells.IndexOf("تعداد طبقات") + 1]);
        }

        [Fact]
        public void Drift_worker_reports_a_missing_model_as_failed_and_rethrows()
        {
            string dir = JobHost.NewDir();
            var steps = new Steps();

            var ex = Assert.Throws<Exception>(() =>
                DriftWorker.ProcessDriftStatic("d2", Path.Combine(dir, "missing.EDB"), "{\"FloorCount\":3}", dir, steps));

            Assert.StartsWith("خطا در باز کردن فایل ETABS", ex.Message);
            Assert.Equal("Failed", steps.All.Last().Status);
            Assert.Contains(ex.Message, steps.All.Last().Message);
            Assert.False(File.Exists(Path.Combine(dir, "Drift_Report_d2.zip")));
        }

        [Fact]
        public void ShearWall50_phases_zip_the_reduced_model_and_the_pier_DC_under_their_job_folders()
        {
            // Phase 1: wall A1 (points 1-4) holds column C1 (points 2-3); C2 at x = 10 m touches it not → 1 column.
            // Wall50Percent not given: EX's C 0.1 × 0.5 = 0.05, EXDRIFT keeps 0.1.
            // Phase 2 on the saved model: P1 max(0.6, 0.8) = 0.8 ≤ 1.0 OK, P2 1.2 > 1.0 NG.
            string settings = "{\"CalculateCrack\":true}";
            string id1 = JobHost.Insert(settings), id2 = JobHost.Insert("{}");
            string dir = JobHost.NewDir();
            string model = JobHost.CopyModel("shearwall50.EDB");

            ShearWall50Worker.ExecuteShearWall50Phase1Job(id1, model, dir, null, JobHost.Row(id1).Parameters, null);

            var row1 = JobHost.Row(id1);
            Assert.Equal("Completed", row1.Status);
            Assert.Equal(1, (int)JObject.Parse(row1.Result)["wallColumnsCount"]);
            string saved = Path.Combine(dir, id1, "shearwall50_Wall50.EDB");
            Assert.Contains("[\"EX\",\"Yes\",\"No\",\"Story1\",\"Base\",\"0.05\",\"1\"", File.ReadAllText(saved));
            using (var zip = ZipFile.OpenRead((string)JObject.Parse(row1.Result)["zipPath"]))
            {
                Assert.Contains(zip.Entries, e => e.FullName == "shearwall50_Wall50.EDB");
                Assert.Contains(zip.Entries, e => e.FullName.EndsWith(".docx"));
            }

            ShearWall50Worker.ExecuteShearWall50Phase2Job(id2, saved, dir, null);

            var row2 = JObject.Parse(JobHost.Row(id2).Result);
            Assert.Equal("Completed", JobHost.Row(id2).Status);
            Assert.False((bool)row2["allWallsOK"]);
            using (var zip = ZipFile.OpenRead((string)row2["zipPath"]))
            using (var csv = new StreamReader(zip.GetEntry("Wall50_DC.csv").Open()))
            {
                Assert.Contains(zip.Entries, e => e.FullName.EndsWith(".docx"));
                Assert.Equal("Story,Pier,DC,OK|Story1,P1,0.8,OK|Story1,P2,1.2,NG", csv.ReadToEnd().Trim().Replace("\r\n", "|").Replace("\n", "|"));
            }
            Assert.Contains("≤ 1.00", JobHost.DocumentXml(File.OpenRead((string)row2["wordReport"])));
        }
    }
}
