using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class Deflection049Tests
    {
        static readonly string Plugin = HostRun.Plugin("ca.deflection");

        static JObject Start(Dictionary<string, object> settings)
        {
            var run = HostRun.Start(Plugin, HostRun.Model("049/model.EDB"), settings, null, "ETABS.PluginHost.CA.exe");
            Assert.True(run.Result != null, run.Log);
            Assert.True((bool)run.Result["ok"], run.Log);
            Assert.Equal("done", (string)run.Result["stage"]);
            return run.Result;
        }

        // Columns 400×400 at x = 0 and 6 m; B1 (600 deep) spans 0→6, B2 (tee, 200 deep) runs on to a free end at 8 m.
        // B1: column at both ends, B2 collinear at one → one end continuous, ln = 6000 − 200 − 200 = 5600, h_min = 5600/18.
        // B2: free far end → cantilever, ln = 2000 − 200 = 1800, h_min = 1800/8. fy 500 → ×(0.4 + 500/670) = 1.14627.
        // B1: 311.11·1.14627 = 356.6, 600/356.6 = 1.68 → PASS. B2: 225·1.14627 = 257.9, 200/257.9 = 0.775 → deflection calc.
        [Fact]
        public void Detects_supports_and_checks_minimum_thickness()
        {
            var r = Start(new Dictionary<string, object> { { "FyMpa", 500 } });
            var rows = r["tables"][1]["rows"].Select(x => x.Select(c => (string)c).ToArray()).ToArray();
            Assert.Equal(new[] { "B2", "T200", "200", "1800", "Cantilever", "257.9", "0.78", "3.8", "CALC. DEFLECTION" }, rows[0].Skip(1).ToArray());
            Assert.Equal(new[] { "B1", "B300x600", "600", "5600", "One end continuous", "356.6", "1.68", "11.7", "PASS" }, rows[1].Skip(1).ToArray());
            var v = r["values"];
            Assert.Equal(1.1463, (double)v["caDeflectionFyModifier"], 4);
            Assert.Equal(0.775, (double)v["caDeflectionMinRatio"], 3);
            Assert.Equal(1, (int)v["caDeflectionCalcRequiredCount"]);
            Assert.False((bool)r["passed"]);
        }

        [Fact]
        public void Reports_when_no_span_passes_the_filter()
        {
            var r = Start(new Dictionary<string, object> { { "MinSpanMm", 7000 } });
            Assert.False((bool)r["passed"]);
            Assert.Contains("No concrete beams meeting the minimum span filter", (string)r["summary"]);
        }
    }
}
