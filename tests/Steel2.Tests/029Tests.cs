using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class SteelSpsw029Tests
    {
        const string Id = "eldafen.steel.spsw";

        // By hand (N, mm; Ry 1.2, Fy 240, E 200000). Panel W1: L 3600, h 3000 → L/h 1.20; VBE C1/C2 box 500×500×28
        // (A 52864, I 1.97e9, Z 9.37e6, r 193), HBE B1 I 600×250×25×16 (A 21300, Z 4.8e6, r22 55); clear width 3600 − 500 = 3100.
        // Vu = max|F12| of case EX (no EX combo) · 3100 = 320·3100 = 992000.
        // Round 1, P2: A1 = 1 + 2·3600/105728 = 1.0681, A2 = 1 + 6000·(1/21300 + 2.7e10/(360·1.97e9·3600)) = 1.3451,
        //   α = atan(0.7941^¼) = 43.35°, φVn = 0.378·240·2·3100·sin 86.7° = 561530 → DCR 1.77 → next wall > 2.4 mm: P4 (not P8).
        // Round 2, P4: A1 1.1362, A2 1.6903 → α 42.16°; φVn = 0.378·240·4·3100·0.9951 = 1119404 → 0.89.
        //   VBE C1: Icmin = 0.00307·4·3000⁴/3600 = 2.763e8 → 0.14; b/t = (500−84)/28 = 14.9 ≤ 0.55√833.3 = 15.9;
        //   dT = 1.2·240·4 = 1152: P = 300000 + ½·1152·sin 84.3°·3000 = 2019515, φPn = 0.9·0.658^0.0294·240·52864 = 11279082 → 0.179;
        //   w = 1152·sin²α = 519.0: M = w·3000²/12 = 389.2e6 / (0.9·240·9.37e6) = 0.192 → 0.179 + 8/9·0.192 = 0.28; V = ½w·3000 / (0.54·240·500·28) = 0.43.
        //   HBE B1: bf/2tf = 5.0 ≤ 0.3√833.3 = 8.7; q = 1152·cos²α = 633.0: M = 50e6 + q·3100²/8 = 810.4e6 → 0.781; P = 573.2·1550 = 888416,
        //   kL/r 3600/55 → Fcr 193.0, φPn 3699523 → 0.240 → 0.240 + 8/9·0.781 = 0.93; V = q·1550 / (0.54·240·600·16) = 0.79.
        //   SCWB at point 3: 9.37e6·(240 − 2019515/52864) = 1890.8 kN·m vs 1.1·1.2·240·4.8e6 = 1520.6 → 1.24.
        [Fact]
        public void Failing_web_plate_is_thickened_to_the_next_plate_and_rechecked()
        {
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("029/model.EDB"), new Dictionary<string, object>());
            var r = run.Result;
            Assert.True(r != null && (bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"], (string)r["summary"]);
            var v = r["values"];
            Assert.Equal(1, (int)v["TotalPanels"]);
            Assert.Equal(1, (int)v["UpgradedCount"]);
            Assert.Equal(2, (int)v["CompletedIterations"]);
            var t = r["tables"];
            Assert.Equal(new[] { "1", "W1", "Story1", "P4", "4.0", "1.20", "42.2", "992.0", "1119.4", "0.89", "قبول" }, t[0]["rows"][0].ToObject<string[]>());
            Assert.Equal(new[] { "1", "C1", "Story1", "COL", "0.14", "14.9 (دیواره قوطی b/t)", "15.9", "0.28", "0.43", "قبول" }, t[1]["rows"][0].ToObject<string[]>());
            Assert.Equal(new[] { "1", "B1", "Story1", "BM", "5.0 (بال bf/2tf)", "8.7", "0.93", "0.79", "قبول" }, t[2]["rows"][0].ToObject<string[]>());
            Assert.Equal(new[] { "1", "3", "Story1", "C1", "B1", "1890.8", "1520.6", "1.24", "قبول" }, t[3]["rows"][0].ToObject<string[]>());
            Assert.Equal(new[] { "1", "W1", "Story1", "ورق جان SPSW", "P2", "P4", "برش ورق DCR=1.77>1.0", "1" }, t[4]["rows"][0].ToObject<string[]>());

            var a = JObject.Parse(File.ReadAllText(Path.Combine(run.Output, "Model_SteelSPSW.EDB")))["Tables"]["Area Assignments - Section Properties"];
            var f = a["Fields"].Select(x => (string)x).ToList();
            Assert.Equal("P4", (string)a["Rows"][0][f.IndexOf("Section Property")]);
        }

        [Fact]
        public void Model_without_web_plates_fails_and_is_still_saved()
        {
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("027/empty.EDB"), new Dictionary<string, object>());
            var r = run.Result;
            Assert.True(r != null && (bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.False((bool)r["passed"]);
            Assert.Contains("SPSW", (string)r["summary"]);
            Assert.Equal(0, (int)r["values"]["TotalPanels"]);
            Assert.True(File.Exists(Path.Combine(run.Output, "Model_SteelSPSW.EDB")));
        }
    }
}
