using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class Fifty008Tests
    {
        const string Id = "eldafen.wall.fifty";

        static Dictionary<string, object> Ed4(params object[] kv)
        {
            var d = new Dictionary<string, object> { { "Code2800Edition", 4 } };
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        // By hand (N, mm). Crack: max S22 of wall A1 = 3.5 > 3.0 MPa → cracked → column C1 (shares joints 2, 3 with
        // the wall) I22 = I33 = 0.35, column C2 0.001, wall f11 = f22 = 0.35. Beam B1 lies in the wall line → kept;
        // B2 → released (1). EX/EY C = 0.12 × 0.50 = 0.06 (2 loads).
        // Wall P1: Vmax = 0.75·0.83·√25·0.8·4000·200 = 1,992,000 N; V2 = 2,490,000 → V/Vmax = 1.25 → W20 → W30,
        // and the stand-in's results do not change, so P1 still fails and no bigger section is left.
        [Fact]
        public void Phase1_cracks_reduces_loads_and_upgrades_failing_wall()
        {
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("008/model.EDB"), Ed4("Fix50EtabsVerdict", false));
            var r = run.Result;
            Assert.True(r != null && (bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            var v = r["values"];
            Assert.True((bool)v["IsWallCracked"]);
            Assert.Equal(1, (int)v["WallColumnsCount"]);
            Assert.Equal(1, (int)v["ReleasedMembers"]);
            Assert.Equal(2, (int)v["ReducedSeismicLoads"]);
            Assert.Equal(0.5, (double)v["WallShare"]);
            Assert.Equal(1, (int)v["WallsUpgraded"]);
            Assert.Equal(1, (int)v["WallsFailingAfterUpgrade"]);
            var up = r["tables"][2]["rows"][0].ToObject<string[]>();
            Assert.Equal(new[] { "Story1", "P1", "W20" }, up.Skip(1).Take(3).ToArray());
            Assert.StartsWith("W30", up[4]);
            Assert.Equal("1.25", (string)r["tables"][3]["rows"][0][5]);

            var m = JObject.Parse(File.ReadAllText(Path.Combine(run.Output, "model_50Percent.EDB")))["Tables"];
            Func<string, string, string, string> cell = (t, key, f) =>
            {
                var fields = m[t]["Fields"].ToObject<List<string>>();
                var row = m[t]["Rows"].First(x => x.Any(c => (string)c == key));
                return (string)row[fields.IndexOf(f)];
            };
            Assert.Equal(0.06, double.Parse(cell("Load Pattern Definitions - Auto Seismic - User Coefficient", "EX", "C")), 9);
            Assert.Equal("0.35", cell("Frame Assignments - Property Modifiers", "C1", "I3Mod"));
            Assert.Equal("0.001", cell("Frame Assignments - Property Modifiers", "C2", "I3Mod"));
            Assert.Equal("0.35", cell("Area Assignments - Stiffness Modifiers", "A1", "f11Mod"));
            Assert.Equal("W30", cell("Area Assignments - Section Properties", "A1", "Section Property"));
            Assert.True(File.Exists(Path.Combine(run.Output, "ShearWall50_Phase1.txt")));
        }

        // The ETABS verdict (default) pauses for the wall design; the test answers the ⏸PAUSE line with its reply
        // file. Phase 2 then runs in the same run: required reinforcement 1.0 % ÷ 4 % = 0.25 ≤ 1 → all walls pass.
        [Fact]
        public void Wall_design_pause_is_answered_by_reply_file()
        {
            string pause = null;
            var r = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("008/model.EDB"), Ed4(), onPause: line =>
            {
                pause = line;
                var ask = JObject.Parse(line.Substring("⏸PAUSE ".Length));
                Assert.Equal("walldesign", (string)ask["kind"]);
                File.WriteAllText((string)ask["reply"], "done");
            }).Result;
            Assert.NotNull(pause);
            Assert.True(r != null && (bool)r["ok"] && (bool)r["passed"], pause);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["values"]["AllWallsOK"]);
            Assert.Equal(1, (int)r["values"]["WallsChecked"]);
            var ratios = r["tables"].First(t => ((string)t["title"]).Contains("نسبت ظرفیت"))["rows"][0].ToObject<string[]>();
            Assert.Equal(new[] { "1", "Story1", "P1", "0.250", "قبول" }, ratios);
        }

        // Phase 2 on its own on a model without design results: reported as not read, not as a pass.
        [Fact]
        public void Phase2_without_wall_design_is_reported()
        {
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("035/nodesign.EDB"), Ed4("Phase2", true));
            var r = run.Result;
            Assert.True(r != null && (bool)r["ok"], run.Log);
            Assert.False((bool)r["passed"]);
            Assert.Equal(0, (int)r["values"]["WallsChecked"]);
            Assert.Contains("خوانده نشد", (string)r["summary"]);
        }
    }
}
