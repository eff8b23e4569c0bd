/*
 * Checks the ca.shearwall plugin on a model with ductile walls and a coupling beam, asserting the
 * shear amplification factors, the pier and spandrel table rows and the fail counts. A second run
 * on an empty model must end in a warning rather than a failure. Every run goes through the local
 * Run helper.
 */
using System.Collections.Generic;
using System.Linq;
using Host.Tests;
using Xunit;

namespace CanadaA.Tests
{
    public class ShearWall036Tests
    {
        /// <summary>
        /// Settings and inputs default to null, so both tests run the plugin on its own defaults.
        /// </summary>
        static HostRun.Run Run(string model, object settings = null, object inputs = null)
        {
            return HostRun.Start(HostRun.Plugin("ca.shearwall"), HostRun.Model(model), settings, inputs, "ETABS.PluginHost.CA.exe");
        }

        [Fact]
        public void ShearWallAmplifiesPierShearAndFlagsThinWallAndCouplingBeamRotation()
        {
            var run = Run("036/model.EDB");
            Assert.Equal("done", (string)run.Result["stage"]);
            var v = run.Result["values"];
            // Ductile walls Rd 3.5 / Ro 1.6; hw = 9 m → Ta = 0.05·9^0.75 = 0.2598 s; S0.2/S2.0 = 10 → TL 0.2, TU 0.5;
            // ωv(TU) = 1 + 0.25·(5.6/1.3 − 1) = 1.83 → 1.5; ωv = 1 + 0.5·(0.2598 − 0.2)/0.3 = 1.0997.
            Assert.Equal(1.0997, (double)v["caShearWallOmegaV"], 4);
            // Overstrength (1.25/0.85)/0.85 = 1.7301; amp = 1.7301·1.0997 = 1.9026. hp = 0.5·4 + 0.1·9 = 2.9 m.
            Assert.Equal(1.9026, (double)v["caShearWallMaxAmp"], 4);
            Assert.Equal(2.9, (double)v["caShearWallHpM"], 3);
            // Table 1 holds one row per pier, in story order: Story1 first, then Story2.
            var piers = run.Result["tables"][1]["rows"].Select(r => r.ToObject<string[]>()).ToList();
            // Story1 (hinge): bw_min = 3/10 = 300 mm; Vf_amp = 1000·1.9026 = 1902.6 ≤ Vr = 0.1·0.65·35·0.3·3.2·1000 = 2184 kN.
            Assert.Equal(new[] { "300", "OK", "1.73", "1.10", "1.90", "1902.6", "2184.0", "PASS" }, piers[0].Skip(4).ToArray());
            // Story2 (above hp): bw_min = 3/14 = 214 mm > 200 mm → THIN.
            Assert.Equal(new[] { "214", "THIN" }, piers[1].Skip(4).Take(2).ToArray());
            // Column 11 is the pier status; the thin Story2 pier is the single pier failure
            // counted below.
            Assert.Equal("FAIL", piers[1][11]);
            // θid = 0.010·1.6·3.5/9·(1.5 + 4)/1.5 = 0.0228 > 0.02 (conventional).
            var sp = run.Result["tables"][2]["rows"][0].ToObject<string[]>();
            Assert.Equal("0.0228", sp[7]);
            // One pier failure and one coupling-beam failure together set Status to fail and clear
            // passed.
            Assert.Equal(1, (int)v["caShearWallFailCount"]);
            Assert.Equal(1, (int)v["caCouplingBeamFailCount"]);
            Assert.Equal("fail", (string)v["Status"]);
            Assert.False((bool)run.Result["passed"]);
        }

        [Fact]
        public void ShearWallWithoutDesignTablesWarns()
        {
            // With no pier or spandrel tables the run ends with a warning status, not a failure.
            var run = Run("empty/model.EDB");
            Assert.Equal("done", (string)run.Result["stage"]);
            Assert.Contains("No shear wall piers or spandrels", (string)run.Result["summary"]);
            Assert.Equal("warning", (string)run.Result["values"]["Status"]);
        }
    }
}
