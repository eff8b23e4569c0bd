using System;
using System.IO;
using System.IO.Compression;
using ETABS.Controller;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Controller.Tests
{
    /// <summary>
    /// 074's column workers run from their job rows as the job host runs them: the row's Parameters go to the
    /// worker's static entry with the JobId, on a model of the worker's own (data/074/columnshear.EDB, pmm.EDB).
    /// </summary>
    public class JobsColumnTests
    {
        [Fact]
        public void ColumnShear_job_reports_the_columns_checked_and_those_whose_ties_fall_short()
        {
            // Provided Av/s = legs·78.54/s (mm²/mm): C4040 3 legs Ø10@100 → 2.356, C5050 4 legs Ø10@150 → 2.094.
            // Frame 11 (C4040): VMajRebar max(2.0, 2.5) = 2.5 > 2.356 → change; 12 (C4040): 1.2, 1.0 → covered;
            // 13 (C5050): 1.0 ≤ 2.094 but ETABS reports a shear error → change. 3 columns checked, 2 to change: 11, 13.
            string json = "{\"Omega0\":2.5}";
            string id = JobHost.Insert(json);
            string model = JobHost.CopyModel("columnshear.EDB");

            ColumnShearControlWorker.ProcessColumnShear(id, model, json, Path.GetDirectoryName(model), null);

            var row = JobHost.Row(id);
            Assert.Equal("Completed", row.Status);
            string text = JobHost.DocumentXml(File.OpenRead((string)JObject.Parse(row.Result)["wordPath"]));
            Assert.Contains("از مجموع 3 ستون مدل", text);
            Assert.Contains("تعداد 2 ستون با اعمال ضریب Ω₀ نیازمند بازطراحی", text);
            Assert.Contains(">11<", text);
            Assert.Contains(">13<", text);
            Assert.DoesNotContain(">12<", text);
        }

        [Fact]
        public void PMMRatio_job_writes_the_problem_and_upgrade_counts_into_the_row()
        {
            // Limit 1.0: frames 1 (1.2) and 3 (1.1) exceed it → 2 problem columns, each C4040 → C5050;
            // frame 2 (C1 on Story1, under frame 1) is enlarged to C5050 first to keep the stack → 3 upgraded.
            string json = "{\"PMMRatioLimit\":1.0,\"MaxIterations\":1,\"ColumnDimensionCaps\":\"\"}";
            string id = JobHost.Insert(json);
            string model = JobHost.CopyModel("pmm.EDB");

            PMMRatioWorker.ProcessPMMRatioStatic(id, model, json, Path.GetDirectoryName(model), null);

            var row = JobHost.Row(id);
            Assert.Equal("Completed", row.Status);
            var result = JObject.Parse(row.Result);
            Assert.Equal(2, (int)result["totalProblematicColumns"]);
            Assert.Equal(3, (int)result["totalUpgradedColumns"]);
        }
    }
}
