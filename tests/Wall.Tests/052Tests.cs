using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ETABSv1;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class Wall25052Tests
    {
        const string Id = "eldafen.wall.wall25";
        const string Simplified = "راه ساده تبصره ۱: دیوار ۱۰۰٪ و قاب ۳۰٪";

        static string Cell(JToken tables, string table, string key, string field)
        {
            var fields = tables[table]["Fields"].ToObject<List<string>>();
            return (string)tables[table]["Rows"].First(x => x.Any(c => (string)c == key))[fields.IndexOf(field)];
        }

        // By hand (N, mm). 2800 ed. 4, simplified method: 1 story, H 3 m < 30 m → eligible → frame share 30 %
        // (wall 100 %). Dual base shears: X = max(EX 1,000,000, SPX 900,000) = 1,000,000, Y = EY 800,000.
        // The stand-in solves nothing, so the frame-only pass reads the same shears:
        //   EX 0.30·1,000,000 / 1,000,000 = 0.30 → C 0.12 → 0.036;  EY 240,000 / 800,000 = 0.30;
        //   SPX 300,000 / 900,000 = 0.3333 → Trans Accel SF 9810 → 3270. Wall A1 stiffness × 0.001.
        // Wall-tied frame: C1 (joint 2 on the wall), B1 (joint 3). ρmax = min(4 %, 0.08/(1+1)) = 4 %:
        //   C1 7200/(400·400) = 4.5 % → 1.125 > 1 → C50X50 (7200/250000 = 2.88 % → 0.72, passes in pass 2).
        //   B1 fails in shear → next larger beam B30X50 → B30X60; pass 2 has no larger beam → loop stops,
        //   B1 still fails → residual failure, not passed. Both sections reach the main model.
        [Fact]
        public void Frame_share_scales_seismic_and_upgrades_wall_tied_members()
        {
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("052/model.EDB"),
                new Dictionary<string, object> { { "Code2800Edition", 4 }, { "DualMethod4", Simplified } });
            var r = run.Result;
            Assert.True(r != null && (bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.False((bool)r["passed"]);
            var v = r["values"];
            Assert.Equal(0.30, (double)v["FrameShare"], 9);
            Assert.True((bool)v["DualSimplified"]);
            Assert.Equal(2, (int)v["TotalIterations"]);
            Assert.Equal(1, (int)v["WallColumnsCount"]);
            Assert.Equal(1, (int)v["ResidualFailures"]);
            Assert.Equal(new[] { "C1", "C1", "Story1", "C40X40", "C50X50", "0.045", "1" },
                r["tables"][0]["rows"].Single().ToObject<string[]>().Skip(1).ToArray());
            Assert.Equal(new[] { "B1", "B1", "Story1", "B30X50", "B30X60" },
                r["tables"][1]["rows"].Single().ToObject<string[]>().Skip(1).Take(5).ToArray());

            var scaling = File.ReadAllLines(Path.Combine(run.Output, "Frame25_Scaling.csv")).Skip(1).Select(l => l.Split(',')).ToList();
            Assert.Equal(new[] { "1000000", "1000000", "300000", "0.3000" }, scaling.Single(x => x[0] == "EX").Skip(3).ToArray());
            Assert.Equal(new[] { "800000", "800000", "240000", "0.3000" }, scaling.Single(x => x[0] == "EY").Skip(3).ToArray());
            Assert.Equal(new[] { "900000", "900000", "300000", "0.3333" }, scaling.Single(x => x[0] == "SPX").Skip(3).ToArray());

            var frame = JObject.Parse(File.ReadAllText(Path.Combine(run.Output, "Iteration_1_Backup.EDB")))["Tables"];
            Assert.Equal(0.036, double.Parse(Cell(frame, "Load Pattern Definitions - Auto Seismic - User Coefficient", "EX", "C")), 9);
            Assert.Equal(3270, double.Parse(Cell(frame, "Load Case Definitions - Response Spectrum", "SPX", "Trans Accel SF")), 6);
            Assert.Equal("0.001", Cell(frame, "Area Assignments - Stiffness Modifiers", "A1", "f11Mod"));

            var main = JObject.Parse(File.ReadAllText(Path.Combine(run.Output, "model.EDB")))["Tables"];
            Assert.Equal("C50X50", Cell(main, "Frame Assignments - Section Properties", "C1", "Section Property"));
            Assert.Equal("B30X60", Cell(main, "Frame Assignments - Section Properties", "B1", "Section Property"));
            Assert.Equal("0.12", Cell(main, "Load Pattern Definitions - Auto Seismic - User Coefficient", "EX", "C"));
            Assert.Contains("C40X40 → C50X50", File.ReadAllText(Path.Combine(run.Output, "Wall25_Report.txt")));
        }

        // Wall A1 made through the ETABS API as an upper panel, corners (4000,0,1500) (0,0,1500) (0,0,3000) (4000,0,3000):
        // C1 (joints 2, 3) touches it at its fourth corner alone, joint 3, and is still tied to the wall.
        [Fact]
        public void Column_on_the_last_corner_of_a_wall_is_tied_to_it()
        {
            string model = HostRun.Model("052/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            ((JObject)o["Tables"]).Remove("Wall Object Connectivity");
            File.WriteAllText(model, o.ToString());
            var etabs = new Helper().CreateObjectProgID(Helper.ProgId);
            etabs.ApplicationStart();
            etabs.SapModel.File.OpenFile(model);
            double[] x = { 4000, 0, 0, 4000 }, y = { 0, 0, 0, 0 }, z = { 1500, 1500, 3000, 3000 };
            string name = "";
            etabs.SapModel.AreaObj.AddByCoord(4, ref x, ref y, ref z, ref name, "W20", "A1");
            etabs.ApplicationExit(true);

            var run = HostRun.Start(HostRun.Plugin(Id), model,
                new Dictionary<string, object> { { "Code2800Edition", 4 }, { "DualMethod4", Simplified } });
            Assert.True(run.Result != null && (bool)run.Result["ok"], run.Log);
            Assert.Equal(1, (int)run.Result["values"]["WallColumnsCount"]);
        }

        // No column design results: the run fails and the untouched main model is opened again.
        [Fact]
        public void Missing_design_table_fails_and_restores_main_model()
        {
            string model = HostRun.Model("052/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            ((JObject)o["Results"]).Remove("Concrete Column PMM Envelope - ACI 318-14");
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(HostRun.Plugin(Id), model);
            Assert.True(run.Result != null, run.Log);
            Assert.False((bool)run.Result["passed"]);
            Assert.Contains("Concrete Column PMM Envelope - ACI 318-14", (string)run.Result["summary"]);
            Assert.Contains("بازگردانده شد", (string)run.Result["summary"]);
        }

        // A system that is dual in neither direction: not applicable, the model is not analysed.
        [Fact]
        public void Non_dual_system_is_not_applicable()
        {
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("052/model.EDB"),
                new Dictionary<string, object> { { "LateralSystemX", "قاب خمشی ویژه" } });
            Assert.True(run.Result != null && (bool)run.Result["passed"], run.Log);
            Assert.Equal("notapplicable", (string)run.Result["values"]["Status"]);
            Assert.False(File.Exists(Path.Combine(run.Output, "Frame25_Scaling.csv")));
        }
    }
}
