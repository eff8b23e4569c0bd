/*
 * Checks the ca.beamrebar plug-in against the beam design summary of the 023 model. Under the
 * default ductility, two beams fail: one on reinforcement ratio and one on face moment continuity.
 * Under moderate ductility the limits relax and the high ratio only warns. An empty model fails.
 */
using System.Collections.Generic;
using System.Linq;
using Host.Tests;
using Xunit;

namespace CanadaA.Tests
{
    public class BeamRebar023Tests
    {
        static HostRun.Run Run(string model, object settings = null)
        {
            return HostRun.Start(HostRun.Plugin("ca.beamrebar"), HostRun.Model(model), settings, null, "ETABS.PluginHost.CA.exe");
        }

        [Fact]
        public void BeamRebarFailsDuctileBeamsOnRhoAndFaceContinuity()
        {
            var run = Run("023/model.EDB");
            Assert.Equal("done", (string)run.Result["stage"]);
            var v = run.Result["values"];
            // 300x600, d = 0.88·600 = 528; As,min = max(0.2·√30·300·600/400 = 493, 1.4·300·528/400 = 554) = 554 mm2.
            // B3: ρ = 4500/(300·528) = 2.84 % > 2.5 % → fail; face 2300/4500 = 0.51, span 2300/4500 = 0.51.
            // B2: face 800/2000 = 0.40 < 1/2 → fail; span 600/2000 = 0.30 ≥ 1/4. B1: ρ 0.76 %, face 0.58, span 0.50 → pass.
            var rows = run.Result["tables"][1]["rows"].Select(r => r.ToObject<string[]>()).ToList();
            Assert.Equal(new[] { "Story1", "B3", "B300x600", "300x600", "2.84", "554", "0.51", "0.51", "FAIL: rho 2.84% > 2.50% (21.3.1.3.1)" }, rows[0]);
            // Skip(4) leaves B2's values from the ρ column onward.
            Assert.Equal(new[] { "1.26", "554", "0.40", "0.30", "FAIL: Face M+/M- 0.40 < 0.50" }, rows[1].Skip(4).ToArray());
            Assert.Equal(3, (int)v["caBeamTotal"]);
            Assert.Equal(1, (int)v["caBeamPass"]);
            Assert.Equal(2, (int)v["caBeamFail"]);
            // The maximum ρ is kept as a fraction, 0.02841, while the table shows per cent.
            Assert.Equal(0.02841, (double)v["caMaxBeamRho"], 5);
            Assert.Equal("fail", (string)v["Status"]);
            Assert.False((bool)run.Result["passed"]);
        }

        [Fact]
        public void BeamRebarModeratelyDuctileOnlyWarnsOnHighRho()
        {
            // Face ≥ 1/3 and span ≥ 1/5: B2 passes; ρ > 2.5 % is a warning; As,min = 0.2·√30·300·600/400 = 493 mm2.
            var run = Run("023/model.EDB", new Dictionary<string, object> { { "FrameDuctility", "Moderately ductile (Rd = 2.5) — Cl. 21.4" } });
            var v = run.Result["values"];
            Assert.Equal(2, (int)v["caBeamPass"]);
            Assert.Equal(1, (int)v["caBeamWarn"]);
            var top = run.Result["tables"][1]["rows"][0].ToObject<string[]>();
            // Picks the label, As,min and verdict columns of the top row, B3.
            Assert.Equal(new[] { "B3", "493", "WARNING: rho 2.84% > 2.50%" }, new[] { top[1], top[5], top[8] });
            Assert.Equal("warning", (string)v["Status"]);
        }

        [Fact]
        public void BeamRebarFailsWithoutDesignSummary()
        {
            var run = Run("empty/model.EDB");
            Assert.Equal("done", (string)run.Result["stage"]);
            Assert.False((bool)run.Result["passed"]);
            // Without the summary table, the run finishes but does not pass.
            Assert.Contains("Concrete Beam Design Summary - CSA A23 3-19' not found or empty", (string)run.Result["summary"]);
        }
    }
}
