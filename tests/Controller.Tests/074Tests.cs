using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ETABS.Controller;
using Xunit;

namespace Controller.Tests
{
    /// <summary>
    /// 074: the workers run on the stand-in model data/074/model.EDB (3 stories of 3 m, kN-m): ETABS is
    /// "started" through ETABS_EXE, the report docx is zipped next to the job folder. No database is
    /// configured here, so each Jobs update is skipped as the workers' own code does.
    /// </summary>
    public class ControllerWorkerTests
    {
        static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "074", "model.EDB");

        public ControllerWorkerTests()
        {
            Environment.SetEnvironmentVariable("ETABS_EXE", typeof(ETABSv1.cOAPI).Assembly.Location);
        }

        static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "c074_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static string CopyModel(string dir)
        {
            string model = Path.Combine(dir, "model.EDB");
            File.Copy(Data, model);
            return model;
        }

        /// <summary>Text of word/document.xml of the (only) docx inside the report zip.</summary>
        static string DocxText(string zipPath)
        {
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                var entry = zip.Entries.Single(e => e.FullName.EndsWith(".docx", StringComparison.OrdinalIgnoreCase));
                var buffer = new MemoryStream();
                using (var s = entry.Open()) s.CopyTo(buffer);
                using (var docx = new ZipArchive(buffer))
                using (var reader = new StreamReader(docx.GetEntry("word/document.xml").Open()))
                    return reader.ReadToEnd();
            }
        }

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
            // T for C = min(T, 0.520) = 0.520 > Ts 0.5 (soil II): B1 = 2.5·0.5/0.520 = 2.406,
            // N = 0.7/3.5·0.020 + 1 = 1.004, C = 0.35·2.406·1.004·1/6.5 = 0.1300; K = 0.5·0.520 + 0.75 = 1.010.
            string dir = NewDir();
            string model = CopyModel(dir);
            var steps = new Steps();
            string json = "{\"BuildingParameters\":{\"ImportanceFactor\":1,\"DesignAcceleration\":0.35,\"SoilType\":2,\"LateralSystemX\":10,\"LateralSystemY\":10}}";

            PeriodControlWorker.ProcessPeriodControlStatic("p1", model, json, dir, steps);

            Assert.Equal("Completed", steps.All.Last().Status);
            string zip = Path.Combine(dir, "PeriodControl_Report_p1.zip");
            string text = DocxText(zip);
            Assert.Contains("1.200", text);
            Assert.Contains("1.800", text);
            Assert.Contains("0.520", text);
            Assert.Contains("0.1300", text);
            Assert.Contains("1.010", text);
            // the EX row of the user-coefficient table now carries C
            Assert.Contains("\"EX\",\"No\",\"Yes\",\"No\",\"No\",\"No\",\"No\",\"No\",\"0.05\",\"Story3\",\"Base\",\"0.130", File.ReadAllText(model));
        }

        [Fact]
        public void Drift_worker_zips_a_report_that_flags_the_story_over_the_limit()
        {
            // 3 stories → allowed drift 0.025; Story2 under EYDRIFT drifts 0.03 → ratio 1.2000, NOT OK.
            string dir = NewDir();
            string model = CopyModel(dir);
            var steps = new Steps();

            DriftWorker.ProcessDriftStatic("d1", model, "{\"FloorCount\":3,\"AnalysisType\":2,\"IgnoreStory\":\"Pen\"}", dir, steps);

            Assert.Equal("Completed", steps.All.Last().Status);
            string text = DocxText(Path.Combine(dir, "Drift_Report_d1.zip"));
            Assert.Contains("0.030000", text);
            Assert.Contains("1.2000", text);
            Assert.Contains("0.004000", text);
            Assert.Contains("NOT OK", text);
        }

        [Fact]
        public void Drift_worker_reports_a_missing_model_as_failed_and_rethrows()
        {
            string dir = NewDir();
            var steps = new Steps();

            var ex = Assert.Throws<Exception>(() =>
                DriftWorker.ProcessDriftStatic("d2", Path.Combine(dir, "missing.EDB"), "{\"FloorCount\":3}", dir, steps));

            Assert.StartsWith("خطا در باز کردن فایل ETABS", ex.Message);
            Assert.Equal("Failed", steps.All.Last().Status);
            Assert.Contains(ex.Message, steps.All.Last().Message);
            Assert.False(File.Exists(Path.Combine(dir, "Drift_Report_d2.zip")));
        }
    }
}
