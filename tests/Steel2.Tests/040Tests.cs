/*
 * Runs the BRBF control through the host on two models and checks its JSON result, its report
 * tables and the model file it saves. The first test compares every reported cell with the hand
 * calculation above, including the one-step upgrade from CORE1 to CORE2. The second test shows
 * that a model with no braces still finishes, fails the check and saves the model. Both runs pass
 * an empty option dictionary, so the control's defaults decide every setting.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class SteelBrbf040Tests
    {
        /// <summary>
        /// Plugin id handed to HostRun.Plugin by both tests.
        /// </summary>
        const string Id = "eldafen.steel.brbf";

        // By hand (N, mm; ω 1.35, β 1.1, Ry 1.15, Cd 5; Fy 240, E 200000). D1 runs 1 (0,0,0) → 4 (4000,0,3000):
        // L 5000, sin 0.6, cos 0.8. Seismic = case EX only (no EX combo): Pu 500000, drift 0.002.
        // Round 1, CORE1 (A 2000): φPysc = 0.9·240·2000 = 432000 → DCR 1.157 → next rectangle with A > 2100: CORE2 (not CORE3).
        // Round 2, CORE2 (A 3000): Pysc 720000, DCR 500000/648000 = 0.772; Tmax = 1.5525·720000 = 1117800, Cmax = 1.1·Tmax = 1229580.
        // Δbm = max(2·5·0.002·3000, 0.01·3000) = 60; strain = 60·0.8/(0.7·5000) = 1.371 %.
        // B1 (GRAV: M3 30e6, V2 30000): P = Cmax·0.8 = 983664; kL/r = 4000/50 = 80, Fe = π²E/6400 = 308.4, Fcr = 0.658^0.778·240 = 173.29,
        //   φPn = 0.9·173.29·10000 = 1559577 → 0.631; M 30e6/(0.9·240·900000) = 0.154 → 0.631 + 8/9·0.154 = 0.768; V 30000/(0.54·240·2400) = 0.096.
        // C1/C2: Cmax·0.6 = 737748 + GRAV 200000 / 150000; kL/r 30, Fcr = 0.658^0.1094·240 = 229.26, φPn = 2475962 → 0.379 / 0.359.
        [Fact]
        public void Failing_core_is_upgraded_to_the_next_section_and_rechecked()
        {
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("040/model.EDB"), new Dictionary<string, object>());
            var r = run.Result;
            // The null test runs before the cast because of short-circuiting, so a missing result
            // shows the host log instead of a null-reference error.
            Assert.True(r != null && (bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"], (string)r["summary"]);
            var v = r["values"];
            Assert.Equal(1, (int)v["TotalBrbs"]);
            Assert.Equal(1, (int)v["UpgradedCount"]);
            // Two rounds: round 1 finds CORE1 failing at DCR 1.157 and upgrades it, and round 2
            // rechecks CORE2 and passes.
            Assert.Equal(2, (int)v["CompletedIterations"]);
            var t = r["tables"];
            // Forces appear in kN with one decimal: 1229580 N becomes "1229.6". The DCR has two
            // decimals (0.772 becomes "0.77"), and the strain is a percentage (1.371 becomes
            // "1.37%").
            Assert.Equal(new[] { "1", "D1", "Story1", "CORE2", "720.0", "1117.8", "1229.6", "500.0", "0.77", "60.0", "1.37%", "قبول" }, t[0]["rows"][0].ToObject<string[]>());
            // The ratios match the hand figures rounded to two places: moment 0.154 gives 0.15,
            // axial 0.631 gives 0.63, combined 0.768 gives 0.77 and shear 0.096 gives 0.10.
            Assert.Equal(new[] { "1", "B1", "Story1", "تیر مجاور BRB", "BM", "0.0", "0.15", "0.63", "0.77", "0.10", "قبول" }, t[1]["rows"][0].ToObject<string[]>());
            // Gravity 200.0 plus brace share 737.7 gives 937.7, and 937748 / 2475962 = 0.379,
            // which rounds to "0.38".
            Assert.Equal(new[] { "1", "C1", "Story1", "COL", "200.0", "737.7", "937.7", "2476.0", "0.38", "قبول" }, t[2]["rows"][0].ToObject<string[]>());
            // C2 differs only in its gravity load: 887748 / 2475962 = 0.359, which rounds to
            // "0.36".
            Assert.Equal(new[] { "2", "C2", "Story1", "COL", "150.0", "737.7", "887.7", "2476.0", "0.36", "قبول" }, t[2]["rows"][1].ToObject<string[]>());
            // The upgrade table keeps the round-1 DCR 1.157, rounded to 1.16, as the reason for
            // replacing CORE1.
            Assert.Equal(new[] { "1", "D1", "Story1", "مهاربند BRB", "CORE1", "CORE2", "ظرفیت هسته DCR=1.16>1.0", "1" }, t[3]["rows"][0].ToObject<string[]>());

            var s = JObject.Parse(File.ReadAllText(Path.Combine(run.Output, "Model_SteelBRBF.EDB")))["Tables"]["Frame Assignments - Section Properties"];
            var f = s["Fields"].Select(x => (string)x).ToList();
            // Column positions are found by field name, so the field order in the file does not
            // matter. A repeated UniqueName would make ToDictionary throw.
            var sec = s["Rows"].ToDictionary(x => (string)x[f.IndexOf("UniqueName")], x => (string)x[f.IndexOf("Section Property")]);
            // Only the brace section changes; the beam and the column keep their original
            // sections.
            Assert.Equal("CORE2", sec["D1"]);
            Assert.Equal("BM", sec["B1"]);
            Assert.Equal("COL", sec["C1"]);
        }

        [Fact]
        public void Model_without_braces_fails_and_is_still_saved()
        {
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("027/empty.EDB"), new Dictionary<string, object>());
            var r = run.Result;
            Assert.True(r != null && (bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.False((bool)r["passed"]);
            Assert.Contains("BRB", (string)r["summary"]);
            Assert.Equal(0, (int)r["values"]["TotalBrbs"]);
            // Even with no braces, the control reports one completed round.
            Assert.Equal(1, (int)r["values"]["CompletedIterations"]);
            Assert.True(File.Exists(Path.Combine(run.Output, "Model_SteelBRBF.EDB")));
        }
    }
}
