/*
 * Runs the steel PMM plugin through HostRun on the 065 model and checks the returned result
 * object, the rows of its first table and the saved Model_SteelPMM.EDB. Most tests first edit the
 * model file at the path HostRun.Model returns: they parse it as JSON, change rows in Tables or
 * Results, and write it back before HostRun.Start reads it. CheckOnly supplies the options for
 * report-only runs, while the upgrade test passes its own. General replaces the general-section
 * definitions table so a double IPE can be defined as one section holding the pair's properties.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class Pmm065Tests
    {
        static string Id = "eldafen.steel.pmm";

        static Dictionary<string, object> CheckOnly()
        {
            // AutoUpgrade false keeps every section as modelled, so the failure counts and table
            // rows come straight from the design summary. CheckOmega0Columns is switched off as
            // well, so only the summary ratios decide pass or fail.
            return new Dictionary<string, object> { { "AutoUpgrade", false }, { "CheckOmega0Columns", false } };
        }

        // Design summary: C1 ratios 0.62/0.40/0.22/0.05 → governs 0.62 ≤ 1 (passes);
        // B1 PMM 0.95, V major 1.12 → governs max = 1.12 > 1, and shear ≥ PMM → criterion shear, "1.120".
        [Fact]
        public void ReportsMemberFailingInShear()
        {
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("065/model.EDB"), CheckOnly());
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            // The run fails because B1 governs at 1.12 > 1, even though C1 passes.
            Assert.False((bool)r["passed"], run.Log);
            Assert.Equal(2, (int)r["values"]["TotalSteelMembers"]);
            Assert.Equal(1, (int)r["values"]["FailedMembers"]);
            Assert.Equal(1, (int)r["values"]["FailedBeams"]);
            Assert.Equal(0, (int)r["values"]["FailedColumns"]);

            var rows = (JArray)r["tables"][0]["rows"];
            // Only one row is expected: B1 is listed, and C1 at 0.62 is not.
            Assert.Single(rows);
            Assert.Equal("B1", (string)rows[0][2]);
            Assert.Equal("IPE200", (string)rows[0][5]);
            // The criterion is shear because the shear ratio 1.12 is at least the PMM ratio 0.95.
            Assert.Equal("برش", (string)rows[0][6]);
            Assert.Equal("1.120", (string)rows[0][7]);
            // The output model is written even when nothing is upgraded.
            Assert.True(File.Exists(Path.Combine(run.Output, "Model_SteelPMM.EDB")));
        }

        // C1 listed twice: first with a design error (O/S, ratio 0.30), then clean at 0.62 ≤ 1. The error stays,
        // so C1 fails beside B1.
        [Fact]
        public void KeepsTheDesignErrorOfAMemberListedTwice()
        {
            string model = HostRun.Model("065/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            var rows = (JArray)o["Results"]["Steel Design 1 - Summary Data - AISC 360-16"]["Rows"];
            // The fields are story, label, unique name, section, message, combo, then the ratios.
            // Inserting the row at index 0 puts the error row ahead of C1's clean row, so the test
            // shows a later clean row does not clear the error.
            rows.Insert(0, new JArray("Story1", "C1", "1", "BOX200X200X10", "O/S #3", "DStlS1", "0.30", "0.30", "0", "0", "0", "0"));
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(HostRun.Plugin(Id), model, CheckOnly());
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            // The two failures are B1 in shear and C1 with its kept error.
            Assert.Equal(2, (int)r["values"]["FailedMembers"]);
            Assert.Equal(1, (int)r["values"]["FailedColumns"]);
        }

        // A double IPE as a general section holding the pair's properties.
        static void General(JObject o, string row)
        {
            // Indexer assignment replaces any existing table of this name. JObject.Parse accepts
            // the single-quoted JSON.
            o["Tables"]["Frame Section Property Definitions - General"] = JObject.Parse("{'Fields':['Name','Material','t3','t2','Area','As2','As3','J','I22','I33','S22','S33','Z22','Z33','R22','R33'],'Rows':[" + row + "]}");
        }

        // C1 is a double IPE160 (a general section holding the pair's properties) at PMM 1.20: it goes up to 2IPE180,
        // which is made as a general section with the pair's area 2·2325.2 = 4650.4 mm², not as one I 182 mm wide.
        [Fact]
        public void MakesTheNextDoubleIpeAsAPair()
        {
            string model = HostRun.Model("065/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            General(o, "['2IPE160','ST37',160,164,3879.2,1600,2022.7,56404,5452264,16692530,66491,208657,103145,237903,37.49,65.6]");
            // Row 0 is C1's assignment; it now points to the general section 2IPE160.
            o["Tables"]["Frame Assignments - Section Properties"]["Rows"][0] = new JArray("Story1", "C1", "1", "General", "2IPE160");
            // A governing ratio of 1.20 > 1 makes C1 a candidate for upgrade.
            o["Results"]["Steel Design 1 - Summary Data - AISC 360-16"]["Rows"][0] = new JArray("Story1", "C1", "1", "2IPE160", "No Messages", "DStlS1", "1.20", "0.80", "0.40", "0", "0.05", "0");
            File.WriteAllText(model, o.ToString());
            // AutoUpgrade is not passed here, so the plugin's default applies. MaxIterations 2
            // bounds the upgrade loop.
            var run = HostRun.Start(HostRun.Plugin(Id), model, new Dictionary<string, object> { { "MaxIterations", 2 }, { "CheckOmega0Columns", false } });
            Assert.True(run.Result != null && (bool)run.Result["ok"], run.Log);
            var t = JObject.Parse(File.ReadAllText(Path.Combine(run.Output, "Model_SteelPMM.EDB")))["Tables"];
            Assert.Equal("2IPE180", (string)t["Frame Assignments - Section Properties"]["Rows"][0][4]);
            var g = (JArray)t["Frame Section Property Definitions - General"]["Fields"];
            var row = ((JArray)t["Frame Section Property Definitions - General"]["Rows"]).Single(r => (string)r[0] == "2IPE180");
            // t2 of 182 is the width of the pair: two IPE180 flanges at 91 mm each.
            Assert.Equal(182.0, (double)row[g.IndexOf(g.First(f => (string)f == "t2"))]);
            Assert.Equal(4650.4, (double)row[g.IndexOf(g.First(f => (string)f == "Area"))], 1);
        }

        // C1 on Story1 is 2IPE200 (general section, 200 deep, 200 wide) under IPE200 on Story2 (200 × 100): it carries the
        // column above, so only B1 fails.
        [Fact]
        public void AcceptsADoubleIpeColumnUnderASmallerOne()
        {
            string model = HostRun.Model("065/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            var tb = o["Tables"];
            General(o, "['2IPE200','ST37',200,200,5449.6,2240,2833.3,103308,11354758,36911805,113548,369118,175739,419319,45.65,82.3]");
            ((JArray)tb["Story Definitions"]["Rows"]).Insert(0, new JArray("T1", "Story2", "3000"));
            ((JArray)tb["Point Object Connectivity"]["Rows"]).Add(new JArray("4", "Story2", "1", "0", "0", "6000"));
            ((JArray)tb["Column Object Connectivity"]["Rows"]).Add(new JArray("3", "Story2", "C1", "2", "4"));
            // The Story1 object of C1 becomes 2IPE200. The added rows give C1 a second object,
            // unique name 3, on Story2 between joints 2 and 4.
            tb["Frame Assignments - Section Properties"]["Rows"][0] = new JArray("Story1", "C1", "1", "General", "2IPE200");
            ((JArray)tb["Frame Assignments - Section Properties"]["Rows"]).Add(new JArray("Story2", "C1", "3", "Steel I/Wide Flange", "IPE200"));
            var res = (JArray)o["Results"]["Steel Design 1 - Summary Data - AISC 360-16"]["Rows"];
            // Field 3 is the section; it is kept in step with the new assignment.
            res[0][3] = "2IPE200";
            // The Story2 C1 ratio of 0.50 passes by itself, so a C1 failure could only come from
            // the smaller column sitting above the pair.
            res.Add(new JArray("Story2", "C1", "3", "IPE200", "No Messages", "DStlS1", "0.50", "0.30", "0.20", "0", "0.05", "0"));
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(HostRun.Plugin(Id), model, CheckOnly());
            Assert.True(run.Result != null && (bool)run.Result["ok"], run.Log);
            // The one failure is B1, as in the shear test.
            Assert.Equal(1, (int)run.Result["values"]["FailedMembers"]);
            Assert.Equal(0, (int)run.Result["values"]["FailedColumns"]);
        }

        // No steel design results in the model: the control refuses to report.
        [Fact]
        public void MissingDesignResultsAreReported()
        {
            string model = HostRun.Model("065/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            // Removing the whole Results object also removes the design summary table the control
            // reads.
            o.Remove("Results");
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(HostRun.Plugin(Id), model, CheckOnly());
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.False((bool)r["passed"]);
            Assert.Contains("نتایج طراحی فولادی ایتبس خوانده نشد", (string)r["summary"]);
        }
    }
}
