using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host.Tests;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CanadaA.Tests
{
    public class Foundation002Tests
    {
        static HostRun.Run Run(string model, object settings = null, object inputs = null)
        {
            return HostRun.Start(HostRun.Plugin("ca.foundationdesign"), HostRun.Model(model), settings, inputs, "ETABS.PluginHost.CA.exe");
        }

        [Fact]
        public void FoundationDesignSizesIsolatedFootingWithTieBeamInSc4()
        {
            // Joint 1: ULS2 1350 kN (Mx 20), SLS1 1000 kN (Mx 15), ULS5-EQX 1100 kN (Mx 600, seismic).
            // qr 250, q_sls 150, 1.5qr = 375 kPa; column 500x500 (default); M_cap = 600*1.4 = 840 kN·m.
            // Side: √max(1350/232, 1000/135.6, 1350/360.6) = √7.37 → 2.8 m; cap edge pressure
            // 1350/B² + 6*840/B³ + 14.4 = 416 (2.8), 382 (2.9), 351 ≤ 375 (3.0) → B = 3.0 m.
            // h: 350 (d 255): vf = (1350 - 150*0.755²)/(3020*255) = 1.642 > vc = 0.38*0.65*√30 = 1.353 MPa;
            // 400 (d 305): vf = (1350 - 150*0.805²)*1000/(3220*305) = 1.276 → ratio 0.943.
            // q_ULS = 150 + 6*20/27 + 30*0.4 = 166.4 → 0.666; q_SLS = 111.1 + 3.3 + 9.6 = 124.0 → 0.83;
            // q_cap = 150 + 186.7 + 9.6 = 346.3 → 0.92. Flexure: 0.5*150*1.25² = 117.2 kN·m/m → As 1179 mm²/m → 15M @ 150.
            // SC4 on site class XE → ties: T = 0.1*1.3*0.6*1350 = 105.3 kN.
            var run = Run("002/model.EDB", null, new Dictionary<string, object>
                { { "caSeismicCategory", "SC4" }, { "caSiteClass", "XE" }, { "caIE", 1.3 } });
            Assert.Equal("done", (string)run.Result["stage"]);
            Assert.True((bool)run.Result["passed"]);
            var row = run.Result["tables"][1]["rows"][0].ToObject<string[]>();
            Assert.Equal(new[] { "1", "1350.0", "1000.0", "3.00x3.00m / 400mm", "0.67", "0.83", "0.92", "0.94", "15M @ 150 c/c E.W." }, row.Take(9).ToArray());
            var v = run.Result["values"];
            Assert.True((bool)v["caFndPass"]);
            Assert.Equal(0.666, (double)v["caFndMaxUlsRatio"], 3);
            Assert.Equal(0.943, (double)v["caFndMaxPunchRatio"], 3);
            Assert.Equal(105.3, (double)v["caFndTieForceKn"], 1);
            Assert.Equal("pass", (string)v["Status"]);
            var handoff = JObject.Parse(File.ReadAllText(Path.Combine(run.Output, "safe20-ca-handoff.json")));
            Assert.True((bool)handoff["seismicNbc4_1_8_16"]["tieBeamRequired"]);
        }

        [Fact]
        public void FoundationDesignMatAppliesSizeEffectAndUniformPressure()
        {
            // One joint: mat side max(4, 0 + 1.5) = 4 m, 16 m²; h 900, d 805. q_ULS = 1350/16 + 27 = 111.4 kPa (0.45).
            // Punching: vc = 1.353*1300/1805 = 0.974 MPa; vf = (1350 - 84.375*1.305²)*1000/(5220*805) = 0.287 → 0.295.
            // SC3 (no upstream category): no ties, T = 0.
            var run = Run("002/model.EDB", new Dictionary<string, object> { { "FoundationType", "Mat / Raft" } });
            Assert.Equal("Mat h=900 mm", (string)run.Result["tables"][1]["rows"][0][3]);
            var v = run.Result["values"];
            Assert.Equal(0.295, (double)v["caFndMaxPunchRatio"], 3);
            Assert.InRange((double)v["caFndMaxUlsRatio"], 0.445, 0.446);
            Assert.Equal(0.0, (double)v["caFndTieForceKn"]);
        }

        [Fact]
        public void FoundationDesignFailsWithoutSupportReactions()
        {
            var run = Run("empty/model.EDB");
            Assert.Equal("done", (string)run.Result["stage"]);
            Assert.False((bool)run.Result["passed"]);
            Assert.Contains("No base support reactions were found in ETABS ('Joint Reactions')", (string)run.Result["summary"]);
        }
    }
}
