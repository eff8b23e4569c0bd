/*
 * Checks the ca.boundaryzone plug-in in three cases. On the full 017 model, one pier needs
 * confinement and the pier above fails on neutral-axis depth. On the same model edited so the roof
 * displacement comes from a response-spectrum case, the displacement is unchanged. An empty model
 * yields a warning.
 */
using System.IO;
using System.Linq;
using Host.Tests;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CanadaA.Tests
{
    public class BoundaryZone017Tests
    {
        /// <summary>
        /// Settings and inputs default to null, so a plain call runs with only the model.
        /// </summary>
        static HostRun.Run Run(string model, object settings = null, object inputs = null)
        {
            return HostRun.Start(HostRun.Plugin("ca.boundaryzone"), HostRun.Model(model), settings, inputs, "ETABS.PluginHost.CA.exe");
        }

        [Fact]
        public void BoundaryZoneConfinesHingePierAndFailsDeepNeutralAxisAbove()
        {
            var run = Run("017/model.EDB");
            Assert.Equal("done", (string)run.Result["stage"]);
            var v = run.Result["values"];
            // Ductile walls Rd 3.5 / Ro 1.6; hw = 9 m, lw = 4 m → hinge up to 0.5·4 + 0.1·9 = 2.9 m (Story1 only).
            // γwd = (1.3/0.9)/0.8 = 1.806; Δf = 30 mm (EQX roof);
            // θid = (0.030·1.6·3.5 − 0.030·1.806)/(9 − 2) = 0.01626; θic = 0.0035·4/(2·1.2) − 0.002 = 0.00383 < θid.
            // εcu = (0.01626 + 0.002)·2·1.2/4 = 0.01096 ≤ 0.014 → confinement; kp = 0.1 + 30·0.01096 = 0.43;
            // l_bz = max(1.2·(1 − 0.0035/0.01096), 0.6, 0.6) = 0.82 m; s = min(6·19.5, 24·11.3, 150, 150) = 117 → 115 mm.
            var rows = run.Result["tables"][1]["rows"].Select(r => r.ToObject<string[]>()).ToList();
            Assert.Equal(new[] { "Story1", "P1", "Hinge", "4.00 / 1.20", "1.81", "-", "0.0163", "0.0038", "0.0110 / kp=0.43", "l_bz=0.82 m, s<=115 mm", "CONFINEMENT REQ'D" }, rows[0]);
            // Story2 (base 3 m > 2.9 m): c = 1.8 m > 0.4·lw = 1.6 m → fail.
            Assert.Equal("c <= 0.40*lw (1.60 m)", rows[1][9]);
            Assert.Equal("FAIL (c > c_lim)", rows[1][10]);
            // The summary values keep more digits than the table text, so they are compared to
            // five places.
            Assert.Equal(0.01626, (double)v["caBoundaryZoneMaxThetaId"], 5);
            Assert.Equal(0.00383, (double)v["caBoundaryZoneMinThetaIc"], 5);
            Assert.Equal(0.01096, (double)v["caBoundaryZoneMaxEpsCu"], 5);
            Assert.Equal(1, (int)v["caBoundaryZoneConfinedCount"]);
            Assert.Equal(1, (int)v["caBoundaryZoneFailCount"]);
            Assert.False((bool)v["caBoundaryZoneOk"]);
            Assert.Equal("fail", (string)v["Status"]);
            Assert.False((bool)run.Result["passed"]);
        }

        // The seismic results are a response spectrum (RSX) beside a linear static DEAD case: Δf = 30 mm still comes from RSX.
        [Fact]
        public void BoundaryZoneTakesRoofDisplacementFromResponseSpectrumCase()
        {
            string model = HostRun.Model("017/model.EDB");
            // Edits the model file in place, replacing the load case summary with two cases, DEAD
            // and RSX.
            var o = JObject.Parse(File.ReadAllText(model));
            // Json.NET's parser accepts this single-quoted JSON.
            o["Tables"]["Load Case Definitions - Summary"] = JObject.Parse("{'Fields':['Name','Type'],'Rows':[['DEAD','Linear Static'],['RSX','Response Spectrum']]}");
            // Relabels the case column of the first displacement row so that its value belongs to
            // RSX.
            o["Results"]["Story Displacements"]["Rows"][0][1] = "RSX";
            File.WriteAllText(model, o.ToString());
            // Started with the edited path as it is, since Run would pass it through HostRun.Model
            // again.
            var run = HostRun.Start(HostRun.Plugin("ca.boundaryzone"), model, null, null, "ETABS.PluginHost.CA.exe");
            // Delta_f staying at 30.0 mm shows the spectrum case supplied the roof displacement.
            Assert.Equal("hw = 9.00 m, Delta_f = 30.0 mm", (string)run.Result["tables"][0]["rows"][1][1]);
            Assert.Equal(0.01626, (double)run.Result["values"]["caBoundaryZoneMaxThetaId"], 5);
        }

        [Fact]
        public void BoundaryZoneWithoutPierTableWarns()
        {
            var run = Run("empty/model.EDB");
            Assert.Equal("done", (string)run.Result["stage"]);
            // A model with no pier table still reaches the done stage, with a warning.
            Assert.Contains("No shear wall piers found", (string)run.Result["summary"]);
            Assert.Equal("warning", (string)run.Result["values"]["Status"]);
        }
    }
}
