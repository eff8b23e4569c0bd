using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class Composite024Tests
    {
        static string Id = "eldafen.steel.composite";

        // Beam B1, L = 5000 mm, no parallel beam → spacing min(max(0.4·5000, 1500), 2500) = 2000, b_eff = min(5000/4, 2000) = 1250.
        // Deck: hr = 50, tc = 70, mid 95. Wet load w = 0.000024·95·2000 + 0.00015·2000 + 0.0000785·A.
        // IPE160 (A 1939.6, I 8 346 265, Z 118 952): w = 5.012 N/mm, Mu = (1.2·5.012 + 1.6·2.0)·5000²/8 = 28.80 kN·m,
        //   φMn = 0.9·240·118 952 = 25.69 kN·m → 1.12 fails; wet Δ = 5·5.012·5000⁴/(384·200000·8 346 265) = 24.4 > 20.8.
        // Next deeper with I > 1.1·I: IPE180 (A 2325.2, I 12 724 508, Z 160 853): w = 5.043, Mu = 28.91, φMn = 34.74 → 0.83;
        //   Δ = 16.1 ≤ 5000/240 = 20.8. Stud Qn = min(0.5·283.5·√(25·23 500), 1.0·0.6·283.5·450) = 76.6 kN; live limit 5000/360 = 13.9.
        [Fact]
        public void UpgradesBeamFailingConstructionStage()
        {
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("024/model.EDB"), new Dictionary<string, object>());
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"], run.Log);
            Assert.Equal(1, (int)r["values"]["UpgradedMembers"]);
            Assert.Equal(2, (int)r["values"]["AnalysesRun"]);

            var row = r["tables"][0]["rows"][0].ToObject<string[]>();
            Assert.Equal(new[] { "B1", "Story1", "IPE180", "5.00", "1250", "0.83", "16.1/20.8" }, row.Take(7).ToArray());
            Assert.EndsWith("/13.9", row[11]);
            Assert.Equal((2500 / int.Parse(row[9])).ToString(), row[10]);

            string report = File.ReadAllText(Path.Combine(run.Output, "SteelComposite_Report.txt"), Encoding.UTF8);
            Assert.Contains("Qn = 76.6 kN", report);
            Assert.Contains("IPE160 ← IPE180", report);
            Assert.Contains("اجرا=1.12", report);

            var saved = JObject.Parse(File.ReadAllText(Path.Combine(run.Output, "Model_SteelComposite.EDB")));
            var a = saved["Tables"]["Frame Assignments - Section Properties"];
            int col = ((JArray)a["Fields"]).Select(x => (string)x).ToList().IndexOf("Section Property");
            Assert.Equal("IPE180", (string)a["Rows"][0][col]);
        }

        // No floor beam in the model: the control reports it before any analysis.
        [Fact]
        public void ModelWithoutFloorBeamsIsReported()
        {
            string model = HostRun.Model("024/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            ((JObject)o["Tables"]).Remove("Beam Object Connectivity");
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(HostRun.Plugin(Id), model, new Dictionary<string, object>());
            Assert.True(run.Result != null, run.Log);
            Assert.Equal("done", (string)run.Result["stage"]);
            Assert.False((bool)run.Result["passed"]);
            Assert.Contains("هیچ تیر فولادی", (string)run.Result["summary"]);
        }
    }
}
