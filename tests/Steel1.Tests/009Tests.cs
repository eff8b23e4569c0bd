/*
 * Runs the eldafen.steel.compactness plugin on the 009 model with an empty form. The first test
 * expects one box column that fails the width-to-thickness limit to be replaced by the thinnest
 * heavier library box that passes. It checks the result tables and the section saved in
 * Model_SteelCompactness.EDB under the run's output folder. The second test marks the only
 * material as concrete and expects the no-steel-section summary instead of a pass.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class Compactness009Tests
    {
        /// <summary>
        /// Plugin id shared by both tests.
        /// </summary>
        static string Id = "eldafen.steel.compactness";

        // High ductility, built-up box column C1 (Ry 1.15, Fy 240, E 200000): √(E/(Ry·Fy)) = √724.64 = 26.92.
        // BOX200X200X8: b/t = (200 − 16)/8 = 23.0 > 0.55·26.92 = 14.8 → fails.
        //   Candidates by area: BOX…X10 (b/t 18.0 > 14.8, skipped), BOX…X16: b/t = 168/16 = 10.5 passes.
        // After the upgrade: A = 200² − 168² = 11 776, Pu = 400 kN → Ca = 400 000/(0.9·1.15·240·11 776) = 0.137;
        //   web limit 2.26·(1 − 0.38·0.137)·26.92 = 57.7; I = (200⁴ − 168⁴)/12 = 66 950 485 → r = 75.40, KL/r = 3500/75.40 = 46.4.
        [Fact]
        public void UpgradesNonCompactBoxColumn()
        {
            // The empty form leaves every setting at the plugin's defaults, which must include the
            // high-ductility level the hand figures assume.
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("009/model.EDB"), new Dictionary<string, object>());
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"], run.Log);
            Assert.Equal(1, (int)r["values"]["UpgradedCount"]);
            Assert.Equal(1, (int)r["values"]["AnalysesRun"]);

            // In the first table, column 4 is the final section, 5 is Ca, 6 holds the flange and
            // web b/t checks, and 7 is KL/r against 200.
            var row = (JArray)r["tables"][0]["rows"][0];
            Assert.Equal("BOX200X200X16", (string)row[4]);
            // Ca = 400 000/(0.9·1.15·240·11 776) ≈ 0.137, computed on the upgraded BOX200X200X16
            // area.
            Assert.Equal("0.137", (string)row[5]);
            // The flange b/t = (200 − 32)/16 = 10.5 is shown against 0.55·26.92 = 14.8.
            Assert.Contains("10.5/14.8", (string)row[6]);
            Assert.Contains("10.5/57.7", (string)row[6]);
            Assert.Equal("46.4/200", (string)row[7]);

            // The second table lists each upgrade as old section, new section and the reason,
            // where the reason cites the failing 23.0 > 14.8.
            var up = (JArray)r["tables"][1]["rows"][0];
            Assert.Equal("BOX200X200X8", (string)up[4]);
            Assert.Equal("BOX200X200X16", (string)up[5]);
            Assert.Contains("23.0 > 14.8", (string)up[6]);

            var saved = JObject.Parse(File.ReadAllText(Path.Combine(run.Output, "Model_SteelCompactness.EDB")));
            var a = saved["Tables"]["Frame Assignments - Section Properties"];
            int col = ((JArray)a["Fields"]).Select(x => (string)x).ToList().IndexOf("Section Property");
            // Only one frame row is expected, so the first row of the section assignments must
            // carry the new box.
            Assert.Equal("BOX200X200X16", (string)a["Rows"][0][col]);
        }

        // A model whose material is not steel has no steel sections: the control reports it.
        [Fact]
        public void ModelWithoutSteelSectionsIsReported()
        {
            string model = HostRun.Model("009/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            // Column 1 of the first material row is set to Concrete, leaving the model with no
            // steel material.
            o["Tables"]["Material Properties - General"]["Rows"][0][1] = "Concrete";
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(HostRun.Plugin(Id), model, new Dictionary<string, object>());
            Assert.True(run.Result != null, run.Log);
            Assert.Equal("done", (string)run.Result["stage"]);
            Assert.False((bool)run.Result["passed"]);
            Assert.Contains("هیچ مقطع فولادی", (string)run.Result["summary"]);
        }
    }
}
