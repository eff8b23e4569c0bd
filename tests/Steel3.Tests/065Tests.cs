/*
 * Runs the PMM control in check-only mode on the 065 model. It counts failing steel members from
 * the ETABS design summary stored in the model's Results. Two tests edit that summary before the
 * run: one adds a second, erroneous row for C1, and the other removes Results entirely. They check
 * the failure counts, the listed failing row and the summary text.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class Pmm065Tests
    {
        static string Id = "eldafen.steel.pmm";

        static Dictionary<string, object> CheckOnly()
        {
            // Turning off automatic upgrade and the Ω0 column check limits the run to reporting
            // the stored design ratios.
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
            Assert.False((bool)r["passed"], run.Log);
            Assert.Equal(2, (int)r["values"]["TotalSteelMembers"]);
            Assert.Equal(1, (int)r["values"]["FailedMembers"]);
            Assert.Equal(1, (int)r["values"]["FailedBeams"]);
            Assert.Equal(0, (int)r["values"]["FailedColumns"]);

            var rows = (JArray)r["tables"][0]["rows"];
            // Only failing members are listed, so B1 is the single row while C1, governed at 0.62,
            // is left out.
            Assert.Single(rows);
            Assert.Equal("B1", (string)rows[0][2]);
            Assert.Equal("IPE200", (string)rows[0][5]);
            // Column 6 holds the governing criterion (here the shear label), and column 7 holds
            // the governing ratio to three decimals.
            Assert.Equal("برش", (string)rows[0][6]);
            Assert.Equal("1.120", (string)rows[0][7]);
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
            // Inserting at index 0 places the erroneous C1 row before the clean one already in the
            // table. The new row follows the existing column order: story, frame, a number,
            // section, status, combo, then the ratios.
            rows.Insert(0, new JArray("Story1", "C1", "1", "BOX200X200X10", "O/S #3", "DStlS1", "0.30", "0.30", "0", "0", "0", "0"));
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(HostRun.Plugin(Id), model, CheckOnly());
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal(2, (int)r["values"]["FailedMembers"]);
            // C1 counts as a failed column, so FailedMembers rises from 1 to 2.
            Assert.Equal(1, (int)r["values"]["FailedColumns"]);
        }

        // No steel design results in the model: the control refuses to report.
        [Fact]
        public void MissingDesignResultsAreReported()
        {
            string model = HostRun.Model("065/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            // Removing the whole Results object leaves no design summary to read.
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
