/*
 * Runs the eldafen.steel.scwb plugin on the 027 models to check strong-column weak-beam joint
 * ratios. With the default form, the failing joint's two columns must be upgraded to BOX250,
 * reaching a ratio of about 1.32, and the new sections saved in Model_SteelSCWB.EDB. With
 * AutoUpgrade off, a special frame fails and writes no model, while an intermediate frame only
 * reports its failed joint. An empty model must produce the no-steel-member summary.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class SteelScwb027Tests
    {
        /// <summary>
        /// Plugin id used by every test in the class.
        /// </summary>
        const string Id = "eldafen.steel.scwb";

        // By hand (N, mm). Fy 240, Fye/Fy = 288/240 → Ry 1.2. Joint at point 2: C1 below, C2 above, beam B1 (6000 long, d 300).
        // Column P from COMB1 only (the Dead case row is not selected): C1 1216000, C2 760000. L/(L−d) = 3000/2700 = 1.1111.
        // COL200 (A 7600, Z 542000): Mpc = 542000·(240−160)·1.1111 + 542000·(240−100)·1.1111 = 132,488,889
        // Mpb = 1.1·1.2·240·572200 = 181,272,960; V = 2·Mpb/(6000−200−300); + V·(100+150) → 197,752,320
        // ratio 0.66997 < 1.0 → target 1/0.67 = 1.49 → clamped 1.35 → Z ≥ 731,700: BOX250 (Z 864500) for C1 and C2.
        // BOX250 (A 9600): Mpc = 864500·(240−126.667)·1.1111 + 864500·(240−79.167)·1.1111 = 263,352,315;
        // Mpb with d_col 250: 181,272,960·(1 + 2·275/5450) = 199,566,563 → ratio 1.3196 ≥ 1.0.
        [Fact]
        public void Failing_joint_upgrades_both_columns_to_the_next_library_box()
        {
            // An empty form must leave automatic upgrading on, since the second test has to turn
            // it off explicitly.
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("027/model.EDB"), new Dictionary<string, object>());
            var r = run.Result;
            Assert.True(r != null && (bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"], (string)r["summary"]);
            var v = r["values"];
            Assert.Equal(1, (int)v["TotalJoints"]);
            Assert.Equal(0, (int)v["FailedJoints"]);
            // Both C1 below and C2 above the joint are upgraded, because each needs Z ≥ 731,700.
            Assert.Equal(2, (int)v["UpgradedColumns"]);
            Assert.Equal(1, (int)v["AnalysesRun"]);
            // After the upgrade the ratio is 263,352,315/199,566,563 ≈ 1.3196, which rounds to
            // 1.32 at three decimals.
            Assert.Equal(1.32, (double)v["MinRatioX"], 3);
            Assert.Equal(99, (double)v["MinRatioY"]);
            // The row holds the story, joint point, lower and upper column sections, X ratio, a
            // dash for Y, and the verdict.
            Assert.Equal(new[] { "Story1", "2", "BOX250", "BOX250", "1.32", "—", "قبول" }, r["tables"][0]["rows"][0].ToObject<string[]>());

            var t = JObject.Parse(File.ReadAllText(Path.Combine(run.Output, "Model_SteelSCWB.EDB")))["Tables"]["Frame Assignments - Section Properties"];
            var f = t["Fields"].Select(x => (string)x).ToList();
            // Sections are keyed by frame UniqueName, so each column and the beam can be checked
            // by name.
            var sec = t["Rows"].ToDictionary(x => (string)x[f.IndexOf("UniqueName")], x => (string)x[f.IndexOf("Section Property")]);
            Assert.Equal("BOX250", sec["C1"]);
            Assert.Equal("BOX250", sec["C2"]);
            // The beam keeps BM300, because only columns are upgraded.
            Assert.Equal("BM300", sec["B1"]);
        }

        [Fact]
        public void Without_upgrade_smf_fails_and_imf_only_reports()
        {
            var smf = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("027/model.EDB"), new Dictionary<string, object> { { "AutoUpgrade", false } });
            Assert.True((bool)smf.Result["ok"], smf.Log);
            Assert.False((bool)smf.Result["passed"]);
            // Without the upgrade the ratio stays at 132,488,889/197,752,320 ≈ 0.66997.
            Assert.Equal(0.67, (double)smf.Result["values"]["MinRatioX"], 3);
            Assert.Equal(1, (int)smf.Result["values"]["FailedJoints"]);
            // A run that changes nothing must not save a model file.
            Assert.False(File.Exists(Path.Combine(smf.Output, "Model_SteelSCWB.EDB")));
            var imf = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("027/model.EDB"), new Dictionary<string, object> { { "AutoUpgrade", false }, { "FrameType", "متوسط (IMF)" } });
            // The intermediate frame passes even though one joint still fails, since that frame
            // type only reports the failure.
            Assert.True((bool)imf.Result["passed"]);
            Assert.Equal(1, (int)imf.Result["values"]["FailedJoints"]);
        }

        [Fact]
        public void Model_without_steel_frames_is_reported()
        {
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("027/empty.EDB"), new Dictionary<string, object>());
            Assert.True((bool)run.Result["ok"], run.Log);
            Assert.False((bool)run.Result["passed"]);
            // The summary must contain the no-steel-member text.
            Assert.Contains("هیچ عضو فولادی", (string)run.Result["summary"]);
        }
    }
}
