using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class Scbf003Tests
    {
        static string Id = "eldafen.steel.scbf";

        // X brace D1/D2, L = √(6000²+3500²) = 6946.2 mm, K = 0.5, Fy 240, E 200000 → √(E/Fy) = 28.87.
        // BOX100X100X5: A = 100² − 90² = 1900, I = (100⁴ − 90⁴)/12 = 2 865 833 → r = 38.84, KL/r = 3473.1/38.84 = 89.4;
        //   b/t = (100 − 3·5)/5 = 17.0 > 0.55·28.87 = 15.9 → fails, next box by area is BOX150X150X10:
        //   A = 5600, I = (150⁴ − 130⁴)/12 = 18 386 667 → r = 57.30, KL/r = 60.6; b/t = (150 − 30)/10 = 12.0 → passes in round 2.
        // EX: D1 +150 kN, D2 −100 kN, cosθ = 6000/6946.2 = 0.8638 → T 129.6 kN, C 86.4 kN, 60 % tension → passes.
        [Fact]
        public void UpgradesNonCompactXBracesAndSavesModel()
        {
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("003/model.EDB"), new Dictionary<string, object>());
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"], run.Log);
            Assert.Equal(2, (int)r["values"]["TotalBraces"]);
            Assert.Equal(2, (int)r["values"]["UpgradedCount"]);
            Assert.Equal(2, (int)r["values"]["CompletedIterations"]);

            var braces = (JArray)r["tables"][0]["rows"];
            Assert.Equal("BOX150X150X10", (string)braces[0][4]);
            Assert.Equal("60.6", (string)braces[0][5]);
            Assert.Equal("200.0", (string)braces[0][6]);
            Assert.StartsWith("12.0", (string)braces[0][7]);
            Assert.Equal("15.9", (string)braces[0][8]);

            var balance = (JArray)r["tables"][1]["rows"];
            Assert.Equal("EX", (string)balance[0][3]);
            Assert.Equal("129.6", (string)balance[0][5]);
            Assert.Equal("86.4", (string)balance[0][6]);
            Assert.Equal("60.0%", (string)balance[0][7]);

            var upgrades = (JArray)r["tables"].Last()["rows"];
            Assert.Equal("BOX100X100X5", (string)upgrades[0][4]);
            Assert.Equal("BOX150X150X10", (string)upgrades[0][5]);

            var saved = JObject.Parse(File.ReadAllText(Path.Combine(run.Output, "Model_SteelSCBF.EDB")));
            var assigned = saved["Tables"]["Frame Assignments - Section Properties"];
            int col = ((JArray)assigned["Fields"]).Select(f => (string)f).ToList().IndexOf("Section Property");
            Assert.All((JArray)assigned["Rows"], row => Assert.Equal("BOX150X150X10", (string)row[col]));
        }

        // A spectrum case (SPECX) carries unsigned forces, both braces +120 kN: it cannot split tension from
        // compression and stays out of the 30-70 % check, so only EX is checked and the line passes.
        [Fact]
        public void SpectrumCaseIsLeftOutOfTheBalanceCheck()
        {
            string model = HostRun.Model("003/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            ((JArray)o["Tables"]["Load Case Definitions - Summary"]["Rows"]).Add(new JArray("SPECX", "Response Spectrum"));
            var rows = (JArray)o["Results"]["Element Forces - Frames"]["Rows"];
            foreach (var b in new[] { new[] { "D1", "1" }, new[] { "D2", "2" } })
                rows.Add(new JArray("Story1", b[0], b[1], "SPECX", "0", "120000", "0", "0", "0", "0", "0"));
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(HostRun.Plugin(Id), model, new Dictionary<string, object>());
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["passed"], run.Log);
            Assert.Equal(0, (int)r["values"]["FailedBalanceLines"]);
            var balance = (JArray)r["tables"][1]["rows"];
            Assert.DoesNotContain(balance, row => (string)row[3] == "SPECX");
        }

        // No braces in the model: the control reports it and fails.
        [Fact]
        public void ModelWithoutBracesIsReported()
        {
            string model = HostRun.Model("003/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            ((JObject)o["Tables"]).Remove("Brace Object Connectivity");
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(HostRun.Plugin(Id), model, new Dictionary<string, object>());
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.False((bool)r["passed"]);
            Assert.Equal(0, (int)r["values"]["TotalBraces"]);
            Assert.Contains("مهاربند", (string)r["summary"]);
        }
    }
}
