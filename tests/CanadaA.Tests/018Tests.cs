using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host.Tests;
using Xunit;

namespace CanadaA.Tests
{
    public class SeismicScale018Tests
    {
        static HostRun.Run Run(string model, object inputs = null)
        {
            return HostRun.Start(HostRun.Plugin("ca.seismicscale"), HostRun.Model(model), null, inputs, "ETABS.PluginHost.CA.exe");
        }

        [Fact]
        public void SeismicScaleRaisesDynamicShearToEightyPercentOfStatic()
        {
            var run = Run("018/model.EDB");
            Assert.Equal("done", (string)run.Result["stage"]);
            var v = run.Result["values"];
            // Cases are told apart by their load-case type: QX/QY linear static on Seismic patterns, DynX/DynY spectra.
            // X: V = 3000, 0.8·V = 2400 > Vd = 2100 → factor 2400/2100 = 1.1429. Y: Vd = 2900 ≥ 0.8·3200 = 2560 → 1.0.
            var x = run.Result["tables"][0]["rows"][0].ToObject<string[]>();
            Assert.Equal(new[] { "X", "QX / DynX", "3000.0", "2100.0", "0.700", "2400.0", "1.1429", "2400.0", "Scale UP required" }, x);
            Assert.Equal(1.1429, (double)v["caScaleFactorX"], 4);
            Assert.Equal(1.0, (double)v["caScaleFactorY"], 4);
            Assert.Equal(3200.0, (double)v["caVy"], 2);
            Assert.Equal(2900.0, (double)v["caVdY"], 2);
            Assert.Equal(0.8, (double)v["caScaleTargetRatio"], 3);
            Assert.Equal("warning", (string)v["Status"]);
        }

        [Fact]
        public void SeismicScaleTakesIrregularityFromEarlierStep()
        {
            // ca.irregularity's caRequiresDynamic raises the target to 1.0·V: X 3000/2100 = 1.4286, Y 3200/2900 = 1.1034.
            var run = Run("018/model.EDB", new Dictionary<string, object> { { "caRequiresDynamic", true } });
            var v = run.Result["values"];
            Assert.Equal(1.0, (double)v["caScaleTargetRatio"], 3);
            Assert.Equal(1.4286, (double)v["caScaleFactorX"], 4);
            Assert.Equal(1.1034, (double)v["caScaleFactorY"], 4);
        }

        // DynX = 2550 kN: X 2550/3000 = 85.0 %, Y 2900/3200 = 90.6 %, both at least 0.8·V, so nothing is scaled.
        [Fact]
        public void SeismicScalePrintsTheShareOfStaticShear()
        {
            string model = HostRun.Model("018/model.EDB");
            File.WriteAllText(model, File.ReadAllText(model).Replace("[\"DynX\",\"2100\"", "[\"DynX\",\"2550\""));
            var run = HostRun.Start(HostRun.Plugin("ca.seismicscale"), model, null, null, "ETABS.PluginHost.CA.exe");
            Assert.StartsWith("Vd >= 0.8V in both directions (X: 85.0%, Y: 90.6%).", (string)run.Result["summary"]);
        }

        [Fact]
        public void SeismicScaleFailsWithoutBaseReactions()
        {
            var run = Run("empty/model.EDB");
            Assert.Equal("done", (string)run.Result["stage"]);
            Assert.False((bool)run.Result["passed"]);
            // The host refuses a table the model lacks; the control reports it as a failed run.
            Assert.StartsWith("Seismic scaling failed:", (string)run.Result["summary"]);
            Assert.Contains("Base Reactions", (string)run.Result["summary"]);
        }
    }
}
