/*
 * Runs the EBF control on the 059 model and checks its link, brace and upgrade tables against the
 * hand figures above, plus the sections saved to Model_SteelEBF.EDB. The second test removes the
 * brace connectivity table from the model file before the run, so no link can be found. Table
 * cells are read by position, so the column indices here follow the control's table layout.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class Ebf059Tests
    {
        static string Id = "eldafen.steel.ebf";

        // Link B1 IPE300, e = 1000 mm, braces at both ends (no columns): Aw = (300 − 2·10.7)·7.1 = 1978.1,
        //   Vp = 0.6·240·Aw = 284.8 kN, Mp = 240·628000 = 150.7 kN·m, e/(Mp/Vp) = 1000/529.1 = 1.89 → intermediate,
        //   γp limit 0.08 − 0.06·0.29 = 0.063; γp = 4·0.0025·(2000/1000) = 0.020; h/tw = 278.6/7.1 = 39.2 ≤ 1.49·√(E/Fy) = 43.0;
        //   EQX V2 = 200 kN → 200/(0.9·284.8) = 0.78.
        // Braces L = √(2500² + 3000²) = 3905 mm, P = 1.25·1.2·284.8/(3000/3905) = 556.2 kN.
        //   BOX100X100X5: r = 38.84, KL/r = 100.6 → φPn = 245.3 kN → 2.27 fails → BOX150X150X10 (next box by area):
        //   r = 57.30, KL/r = 68.2, Fe = 425.0, Fcr = 0.658^(240/425)·240 = 189.5 → φPn = 955.0 kN → 0.58.
        [Fact]
        public void UpgradesFailingBracesAndSavesModel()
        {
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("059/model.EDB"), new Dictionary<string, object>());
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"], (string)r["summary"] + run.Log);
            Assert.Equal(1, (int)r["values"]["TotalLinks"]);
            // Both braces of the link are upgraded, and the second round confirms that
            // BOX150X150X10 passes.
            Assert.Equal(2, (int)r["values"]["UpgradedCount"]);
            Assert.Equal(2, (int)r["values"]["CompletedIterations"]);

            var link = (JArray)r["tables"][0]["rows"][0];
            // Link row: e in mm at 4, the ratio e/(Mp/Vp) at 5, h/tw against its limit at 7, the
            // shear ratio at 8, and γp and its limit at 9 and 10.
            Assert.Equal("1000", (string)link[4]);
            Assert.Equal("1.89", (string)link[5]);
            Assert.Equal("39.2/43.0", (string)link[7]);
            Assert.Equal("0.78", (string)link[8]);
            Assert.Equal("0.020", (string)link[9]);
            Assert.Equal("0.063", (string)link[10]);

            var brace = (JArray)r["tables"][1]["rows"][0];
            // Brace row: final section at 5, demand and capacity in kN at 7 and 8, and 556.2 /
            // 955.0 = 0.582 at 9.
            Assert.Equal("BOX150X150X10", (string)brace[5]);
            Assert.Equal("556.2", (string)brace[7]);
            Assert.Equal("955.0", (string)brace[8]);
            Assert.Equal("0.58", (string)brace[9]);

            var up = (JArray)r["tables"][2]["rows"][0];
            Assert.Equal("BOX100X100X5", (string)up[4]);
            Assert.Equal("BOX150X150X10", (string)up[5]);
            // The reason gives the first-round ratio, 556.2 / 245.3 = 2.267, rounded to two
            // places.
            Assert.Equal("نسبت ظرفیتی=2.27", (string)up[6]);

            var saved = JObject.Parse(File.ReadAllText(Path.Combine(run.Output, "Model_SteelEBF.EDB")));
            var assigned = saved["Tables"]["Frame Assignments - Section Properties"];
            int col = ((JArray)assigned["Fields"]).Select(f => (string)f).ToList().IndexOf("Section Property");
            // Rows are compared in file order: the two braces first, then the link beam.
            Assert.Equal(new[] { "BOX150X150X10", "BOX150X150X10", "IPE300" }, ((JArray)assigned["Rows"]).Select(x => (string)x[col]).ToArray());
        }

        // No brace meets the beam: no link is found and the control fails.
        [Fact]
        public void ModelWithoutLinksIsReported()
        {
            string model = HostRun.Model("059/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            ((JObject)o["Tables"]).Remove("Brace Object Connectivity");
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(HostRun.Plugin(Id), model, new Dictionary<string, object>());
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.False((bool)r["passed"]);
            Assert.Equal(0, (int)r["values"]["TotalLinks"]);
            Assert.Contains("هیچ تیر پیوندی", (string)r["summary"]);
        }
    }
}
