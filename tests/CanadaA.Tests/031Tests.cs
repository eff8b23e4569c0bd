/*
 * Checks the ca.columnshear plug-in on the 031 model's design summary and column forces. Under
 * ductile rules the seismic shear is capped, C2 fails on resistance, and a second table checks
 * confinement steel. A gravity-plus-earthquake combination added to the forces must not raise the
 * seismic shear. Conventional ductility with a low upstream hazard is exempt and uses the factored
 * shear, and an empty model fails.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host.Tests;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CanadaA.Tests
{
    public class ColumnShear031Tests
    {
        /// <summary>
        /// Settings and inputs are optional and default to null.
        /// </summary>
        static HostRun.Run Run(string model, object settings = null, object inputs = null)
        {
            return HostRun.Start(HostRun.Plugin("ca.columnshear"), HostRun.Model(model), settings, inputs, "ETABS.PluginHost.CA.exe");
        }

        [Fact]
        public void ColumnShearDuctileCapsSeismicShearAndFailsShortResistance()
        {
            var run = Run("031/model.EDB");
            Assert.Equal("done", (string)run.Result["stage"]);
            Assert.False((bool)run.Result["passed"]);
            // C400x400, f'c 30 (material C30), lu 3.0 m, Ductile Rd 4.0 Ro 1.7: Rd*Ro/1.3 = 5.231.
            // dv = max(0.9*(400-40-11.3-10), 0.72*400) = 304.83; Vc = 0.65*0.10*√30*400*dv = 43.41 kN;
            // Vs = 0.85*3*100*400*dv/100 = 310.93 kN; Vr = 354.3 kN.
            // C1: Vcap = 20 + 25*5.231 = 150.8; Ve = 2*(100/0.5)*(1.25/0.85)/3.0 = 196.1 > Vcap → cap governs, V_des 150.8 → pass.
            // C2: Vcap = 40 + 90*5.231 = 510.8; Ve = 2*(360/0.9)*(1.25/0.85)/3.0 = 392.2 → V_des 392.2 > 354.3 → fail.
            var rows = run.Result["tables"][0]["rows"].Select(r => r.ToObject<string[]>()).ToList();
            Assert.Equal(new[] { "Story1", "C2", "400x400", "3000", "2.500", "40.0", "90.0", "510.8", "392.2", "354.3", "FAIL" }, rows[0]);
            // Only C1's first nine values after the storey are compared.
            Assert.Equal(new[] { "C1", "400x400", "3000", "0.800", "20.0", "25.0", "150.8", "150.8", "354.3" }, rows[1].Skip(1).Take(9).ToArray());
            // Ash (hcore 320-11.3 = 308.7, Ag/Ach 1.5625, kp 8/6): floor 0.09*(30/400)*100*308.7 = 208.4;
            // C2 Pf/(f'c Ag) = 1920e3/4.8e6 = 0.40 → 0.2*(8/6)*0.40*1.5625*0.075*100*308.7 = 385.9 > 3*100 → warning.
            var ash = run.Result["tables"][1]["rows"].Select(r => r.ToObject<string[]>()).ToList();
            Assert.Equal(new[] { "C2", "1.56", "0.400", "385.9", "300.0", "0.78" }, ash[0].Skip(1).Take(6).ToArray());
            Assert.Equal(new[] { "C1", "1.56", "0.125", "208.4", "300.0", "1.44" }, ash[1].Skip(1).Take(6).ToArray());
            var v = run.Result["values"];
            Assert.Equal(2, (int)v["caColShearChecked"]);
            Assert.Equal(1, (int)v["caColShearFailCount"]);
            Assert.Equal(1, (int)v["caColShearAshWarnCount"]);
            // Only C1's capacity cap governed its design shear.
            Assert.Equal(1, (int)v["caColShearCap13GovCount"]);
            Assert.False((bool)v["caColShearConvExempt"]);
        }

        // A gravity-plus-earthquake combination on C1 (V 45) feeds the factored shear, not V_seis: Vcap stays
        // 20 + 25*5.231 = 150.8 (taken as seismic it would be 20 + 45*5.231 = 255.4 and V_des 196.1).
        [Fact]
        public void ColumnShearLeavesGravityPlusEarthquakeCombinationsOutOfSeismicShear()
        {
            string model = HostRun.Model("031/model.EDB");
            var m = JObject.Parse(File.ReadAllText(model));
            ((JArray)m["Results"]["Element Forces - Columns"]["Rows"]).Add(new JArray("Story1", "C1", "1", "1.0D+0.5L+1.0EQX", "-650", "45", "0", "0", "100"));
            File.WriteAllText(model, m.ToString());
            // Started on the edited path as it is, not through Run.
            var run = HostRun.Start(HostRun.Plugin("ca.columnshear"), model, null, null, "ETABS.PluginHost.CA.exe");
            var c1 = run.Result["tables"][0]["rows"][1].ToObject<string[]>();
            // Columns 5 to 8 of C1 match the unedited run, so the added row changed none of them.
            Assert.Equal(new[] { "C1", "20.0", "25.0", "150.8", "150.8" }, new[] { c1[1], c1[5], c1[6], c1[7], c1[8] });
        }

        [Fact]
        public void ColumnShearConventionalExemptFromUpstreamHazardUsesFactoredShear()
        {
            // Upstream IE*S(0.2) = 1.0*0.15 < 0.20 → exempt: V_des = Vf (C1 25, C2 90 kN).
            // Vr (beta 0.18, theta 35°): Vc = 0.65*0.18*√30*400*304.83 = 78.14; Vs = 310.93*cot35 = 444.05 → 522.2 kN.
            var run = Run("031/model.EDB", new Dictionary<string, object> { { "DuctilityClass", "Conventional" } },
                new Dictionary<string, object> { { "caIE", 1.0 }, { "caSa02", 0.15 } });
            // Both columns pass against the larger resistance.
            Assert.True((bool)run.Result["passed"]);
            // Assert.Single checks that the exempt run yields only the shear table, with no Ash
            // table.
            Assert.Single(run.Result["tables"]);
            var rows = run.Result["tables"][0]["rows"].Select(r => r.ToObject<string[]>()).ToList();
            // Columns 8 and 9 are V_des and Vr; here V_des is just the factored shear.
            Assert.Equal(new[] { "C2", "90.0", "522.2" }, new[] { rows[0][1], rows[0][8], rows[0][9] });
            Assert.Equal(new[] { "C1", "25.0", "522.2" }, new[] { rows[1][1], rows[1][8], rows[1][9] });
            Assert.True((bool)run.Result["values"]["caColShearConvExempt"]);
            Assert.Equal(0, (int)run.Result["values"]["caColShearCap13GovCount"]);
        }

        [Fact]
        public void ColumnShearFailsWithoutDesignOrForceTables()
        {
            var run = Run("empty/model.EDB");
            Assert.Equal("done", (string)run.Result["stage"]);
            Assert.False((bool)run.Result["passed"]);
            // The message names both tables the check looks for.
            Assert.Contains("Neither 'Concrete Column Design Summary - CSA A23 3-19' nor 'Element Forces - Columns'", (string)run.Result["summary"]);
        }
    }
}
