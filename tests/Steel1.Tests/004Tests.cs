using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class Brace25004Tests
    {
        static string Id = "eldafen.steel.brace25";

        // Base reaction EX: |FX| = 400 kN → dual shear 400, 25 % target 100 kN (EX scaled by 100/400 = 0.25).
        // Round 1: B1 IPE300 D/C 1.25 > 1.0 → next IPE by Z33: IPE300 Z = 150·10.7·289.3 + 7.1·278.6²/4 = 602 101 mm³,
        //   IPE330 Z = 160·11.5·318.5 + 7.5·307²/4 = 762 759 > 1.03·602 101 → IPE330. Round 2: IPE330 D/C 0.92 passes.
        // Analyses: braced model, softened model, round 1, round 2 = 4.
        [Fact]
        public void UpgradesFailingBeamUnderQuarterShear()
        {
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("004/model.EDB"), new Dictionary<string, object>());
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"], run.Log);
            var v = r["values"];
            Assert.Equal(400.0, (double)v["DualBaseShearX"], 3);
            Assert.Equal(1, (int)v["BracesSoftened"]);
            Assert.Equal(1, (int)v["UpgradedMembers"]);
            Assert.Equal(0, (int)v["FailedMembers"]);
            Assert.Equal(0.92, (double)v["MaxDC"], 3);
            Assert.Equal(4, (int)v["AnalysesRun"]);

            var rows = (JArray)r["tables"][0]["rows"];
            Assert.Equal(new[] { "B1", "IPE330", "0.920" }, new[] { (string)rows[0][0], (string)rows[0][3], (string)rows[0][4] });
            Assert.Equal("0.600", (string)rows[1][4]);

            var saved = JObject.Parse(File.ReadAllText(Path.Combine(run.Output, "Model_SteelBrace25.EDB")));
            var a = saved["Tables"]["Frame Assignments - Section Properties"];
            var f = ((JArray)a["Fields"]).Select(x => (string)x).ToList();
            var beam = ((JArray)a["Rows"]).First(x => (string)x[f.IndexOf("UniqueName")] == "3");
            Assert.Equal("IPE330", (string)beam[f.IndexOf("Section Property")]);
            Assert.True(File.Exists(Path.Combine(run.Output, "_BRACE25_work.EDB")));
            Assert.Contains("IPE330", File.ReadAllText(Path.Combine(run.Output, "SteelBrace25_Report.txt"), Encoding.UTF8));
        }

        // C2 has no design summary row, so it was never checked: it fails instead of passing with D/C 0.
        // No upgrade, limit 1.3: C1 0.55 and B1 1.25 pass.
        [Fact]
        public void MemberWithoutDesignResultsIsNotPassed()
        {
            string model = HostRun.Model("004/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            var rows = (JArray)o["Results"]["Steel Design 1 - Summary Data - AISC 360-16"]["Rows"];
            rows.First(x => (string)x[2] == "2").Remove();
            File.WriteAllText(model, o.ToString());
            var s = new Dictionary<string, object> { { "AutoUpgrade", false }, { "DCRatioLimit", 1.3 } };
            var run = HostRun.Start(HostRun.Plugin(Id), model, s);
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.False((bool)r["passed"]);
            Assert.Equal(1, (int)r["values"]["FailedMembers"]);
            var c2 = ((JArray)r["tables"][0]["rows"]).First(x => (string)x[0] == "C2");
            Assert.Equal("0.000", (string)c2[4]);
            Assert.NotEqual("قبول", (string)c2[5]);
        }

        // The design gives zero ratios, so the summary table is read as a fallback; it spells the column
        // «Unique Name», which that read does not know: the members fail instead of passing with D/C 0.
        [Fact]
        public void FailedFallbackReadDoesNotPassMembers()
        {
            string model = HostRun.Model("004/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            var t = o["Results"]["Steel Design 1 - Summary Data - AISC 360-16"];
            t["Fields"][2] = "Unique Name";
            foreach (var x in (JArray)t["Rows"]) x[5] = "0";
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(HostRun.Plugin(Id), model, new Dictionary<string, object> { { "AutoUpgrade", false } });
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.False((bool)r["passed"]);
            Assert.Equal(3, (int)r["values"]["FailedMembers"]);
        }

        // Neither direction is dual: the check does not apply and nothing is analysed.
        [Fact]
        public void NonDualSystemIsSkipped()
        {
            var s = new Dictionary<string, object> { { "LateralSystemX", "قاب خمشی فولادی ویژه" }, { "LateralSystemY", "قاب خمشی فولادی ویژه" } };
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("004/model.EDB"), s);
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.Contains("دوگانه نیست", (string)r["summary"]);
            Assert.Equal(0, (int)r["values"]["AnalysesRun"]);
            Assert.False(File.Exists(Path.Combine(run.Output, "Model_SteelBrace25.EDB")));
        }
    }
}
