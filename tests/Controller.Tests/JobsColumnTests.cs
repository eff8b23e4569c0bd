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

        [Fact]
        public void PMMRatio_job_fails_when_the_design_summary_cannot_be_exported()
        {
            string json = "{\"PMMRatioLimit\":1.0,\"MaxIterations\":1,\"ColumnDimensionCaps\":\"\"}";
            string id = JobHost.Insert(json);
            string model = PmmModel(o => ((JObject)o["Results"]).Remove("Concrete Column Design Summary - ACI 318-14"));

            PMMRatioWorker.ProcessPMMRatioStatic(id, model, json, Path.GetDirectoryName(model), null);

            Assert.Equal("Failed", JobHost.Row(id).Status);
        }

        [Fact]
        public void PMMRatio_job_takes_a_column_failing_at_two_stations_once_and_one_section_up()
        {
            // Frame 3 fails at stations 0 and 3: still 2 problem columns, and frame 3 steps C4040 → C5050, not on to C6060.
            string json = "{\"PMMRatioLimit\":1.0,\"MaxIterations\":1,\"ColumnDimensionCaps\":\"\"}";
            string id = JobHost.Insert(json);
            string model = PmmModel(o =>
            {
                Rows(o["Results"], "Concrete Column Design Summary - ACI 318-14").Add(new JArray("Story1", "C2", "3", "C4040", "3", "1.1"));
                Rows(o["Tables"], "Frame Section Property Definitions - Concrete Rectangular").Add(new JArray("C6060", "C25", "0.6", "0.6"));
            });

            PMMRatioWorker.ProcessPMMRatioStatic(id, model, json, Path.GetDirectoryName(model), null);

            var row = JobHost.Row(id);
            Assert.Equal("Completed", row.Status);
            Assert.Equal(2, (int)JObject.Parse(row.Result)["totalProblematicColumns"]);
            Assert.Equal("C5050", SavedSection(model, id, "3"));
        }

        [Fact]
        public void PMMRatio_job_keeps_the_lower_column_as_wide_as_the_upper_one()
        {
            // Frame 1's cap (depth 30 cm) skips C3060 and takes C6030 (60 wide); frame 2 below it needs width 60 and depth 30:
            // C3060 has the same area but is 30 wide, so frame 2 goes to C6030.
            string json = "{\"PMMRatioLimit\":1.0,\"MaxIterations\":1,\"ColumnDimensionCaps\":\"1: 100x30\"}";
            string id = JobHost.Insert(json);
            string model = PmmModel(o =>
            {
                var sections = Rows(o["Tables"], "Frame Section Property Definitions - Concrete Rectangular");
                sections.Add(new JArray("C3060", "C25", "0.6", "0.3"));
                sections.Add(new JArray("C6030", "C25", "0.3", "0.6"));
            });

            PMMRatioWorker.ProcessPMMRatioStatic(id, model, json, Path.GetDirectoryName(model), null);

            Assert.Equal("Completed", JobHost.Row(id).Status);
            Assert.Equal("C6030", SavedSection(model, id, "1"));
            Assert.Equal("C6030", SavedSection(model, id, "2"));
        }

        static string PmmModel(Action<JObject> edit)
        {
            string model = JobHost.CopyModel("pmm.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            edit(o);
            File.WriteAllText(model, o.ToString());
            return model;
        }

        static JArray Rows(JToken tables, string name)
        {
            return (JArray)tables[name]["Rows"];
        }

        /// <summary>The section of a frame in the model the job saved into its folder.</summary>
        static string SavedSection(string model, string jobId, string frame)
        {
            var saved = JObject.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(model), jobId, Path.GetFileName(model))));
            return (string)Rows(saved["Tables"], "Frame Assignments - Section Properties").First(r => (string)r[0] == frame)[1];
        }
    }
}
