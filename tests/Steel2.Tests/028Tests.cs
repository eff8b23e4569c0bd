using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Host.Tests
{
    public class SteelRho028Tests
    {
        const string Id = "eldafen.steel.rho";

        // By hand. Edition 5, group 3 (Ie 1), Ss 1.0, S1 0.4, site III: Fs = 1.0, F1 = 1.4,
        // SMS = 2/3·1.0·1.0 = 0.667 ≤ 0.75, SM1 = 2/3·1.4·0.4 = 0.373 ≤ 0.40 → SDC-1, required ρ = 1.2.
        // X: four equal braces (cosX = 4000/5000 = 0.8) → loss = 1/4 = 0.25 ≤ 0.33; removing D1 gives TIR 1.25
        //    (EX row; the Dead row does not count) ≤ 1.4 → ρX = 1.0, one re-analysis.
        // Y: moment beams B1 (Z 230500) and B2 (Z 161125); B3/B4 are pinned (M3 both ends) and carry nothing.
        //    Vp = 2·Z·fy/h, so loss = 230500/391625 = 0.58857 > 0.33 → ρY = 1.2 (no removal test).
        [Fact]
        public void Strength_loss_and_removal_tir_give_rho_per_direction()
        {
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("028/model.EDB"), new Dictionary<string, object>());
            var r = run.Result;
            Assert.True(r != null && (bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            var v = r["values"];
            Assert.Equal("SDC-1", (string)v["SDC"]);
            Assert.Equal(1.0, (double)v["RhoX"], 6);
            Assert.Equal(1.2, (double)v["RhoY"], 6);
            Assert.Equal(1.2, (double)v["Rho"], 6);
            Assert.Equal(0.25, (double)v["MaxLossX"], 6);
            Assert.Equal(0.58857, (double)v["MaxLossY"], 5);
            Assert.Equal(1, (int)v["AnalysesRun"]);
            var rows = r["tables"][0]["rows"];
            Assert.Equal(new[] { "X", "25.0%", "D1 (Story1)", "1.25", "D1 (Story1)", "1.0" }, rows[0].ToObject<string[]>());
            Assert.Equal(new[] { "Y", "58.9%", "B1 (Story1)", "1.00", "-", "1.2" }, rows[1].ToObject<string[]>());
            Assert.True(File.Exists(Path.Combine(run.Output, "_SteelRho_Removal.EDB")));
            Assert.Contains("B1", File.ReadAllText(Path.Combine(run.Output, "SteelRho_Report.txt")));
        }

        [Fact]
        public void Early_exits_site_vi_and_edition4_short_building()
        {
            var vi = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("028/model.EDB"), new Dictionary<string, object> { { "SiteClass", "VI" } });
            Assert.True((bool)vi.Result["ok"], vi.Log);
            Assert.False((bool)vi.Result["passed"]);
            Assert.Contains("VI", (string)vi.Result["summary"]);
            // edition 4: one story of 3 m (< 3 stories, < 10 m) → ρ = 1.0 with no analysis
            var e4 = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("028/model.EDB"), new Dictionary<string, object> { { "Code2800Edition", 4 } });
            Assert.True((bool)e4.Result["passed"], e4.Log);
            Assert.Equal(1.0, (double)e4.Result["values"]["Rho"]);
            Assert.Equal(0, (int)e4.Result["values"]["AnalysesRun"]);
        }
    }
}
