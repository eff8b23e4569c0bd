/*
 * Runs the ca.retainingwall calculator with settings only and checks its stability table, where
 * row 0 is sliding and row 1 overturning. The Wall settings describe one cantilever wall whose
 * numbers are traced in the comments. The seismic test copies that wall and changes the category.
 * The failing test sends only a category, so the calculator falls back to its default wall.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class RetainingWall053Tests
    {
        /// <summary>
        /// Resolved once per class; every test runs the same plugin.
        /// </summary>
        static readonly string Plugin = HostRun.Plugin("ca.retainingwall");

        static JObject Start(Dictionary<string, object> settings)
        {
            // The calculator needs no model.
            var run = HostRun.Start(Plugin, null, settings, null, "ETABS.PluginHost.CA.exe");
            // The host log is passed as the assertion message, so a run that returned nothing or
            // reported ok false shows why in the test output.
            Assert.True(run.Result != null, run.Log);
            Assert.True((bool)run.Result["ok"], run.Log);
            Assert.Equal("done", (string)run.Result["stage"]);
            return run.Result;
        }

        /// <summary>
        /// Reads one row of table 0 as strings. Take(4) in the tests keeps the check name followed
        /// by the static, seismic and governing ratios.
        /// </summary>
        static string[] Row(JObject r, int table, int row) { return r["tables"][table]["rows"][row].Select(c => (string)c).ToArray(); }

        // φ 32°, δ 16°, β 0: Coulomb Ka = cos²32 / (cos16·(1 + √(sin48·sin32/cos16))²) = 0.278. H = 3 + 0.4 = 3.4 m, heel 3 − 0.6 − 0.3 = 2.1.
        // Soil 0.5·19·3.4²·0.278 = 30.55, surcharge 0.278·5·3.4 = 4.73 kN/m. W: stem 24·0.3·3 = 21.6, footing 24·3·0.4 = 28.8, heel soil 19·2.1·3 = 119.7 → 170.1.
        // Sliding 1.5·(30.55 + 4.73)/(0.8·0.9·170.1·0.6) = 0.72. Overturning: Mo = 1.5·(30.55·3.4/3 + 4.73·1.7) = 63.99,
        // Mr = 21.6·0.75 + 28.8·1.5 + 119.7·1.95 = 292.8 → 63.99/(0.9·292.8) = 0.24. SC2 → no Mononobe-Okabe.
        static readonly Dictionary<string, object> Wall = new Dictionary<string, object>
        {
            { "RetainedHeightM", 3.0 }, { "StemThicknessMm", 300 }, { "FootingWidthM", 3.0 }, { "ToeLengthM", 0.6 }, { "FootingThicknessMm", 400 },
            { "BaseFrictionCoeff", 0.6 }, { "SurchargeKpa", 5.0 }, { "SeismicCategory", "SC2" },
        };

        [Fact]
        public void Checks_stability_of_a_cantilever_wall()
        {
            var r = Start(Wall);
            Assert.Equal(new[] { "Sliding", "0.72", "N/A", "0.72" }, Row(r, 0, 0).Take(4).ToArray());
            Assert.Equal(new[] { "Overturning", "0.24", "N/A", "0.24" }, Row(r, 0, 1).Take(4).ToArray());
            Assert.Contains("Ka = 0.278", string.Join("\n", r["messages"].Select(m => (string)m)));
            Assert.True((bool)r["passed"], (string)r["summary"]);
            Assert.True((bool)r["values"]["caRetWallPass"]);
        }

        // The same wall in SC3, PGA 0.30 → kh 0.15, θ 8.53°: Mononobe-Okabe Kae = 0.379, ΔKae = 0.379 − 0.278 = 0.101.
        // Seismic sliding: 30.55 + 0.5·4.73 + 0.5·19·3.4²·0.101 (11.10) + 0.15·(21.6 + 28.8) (7.56) = 51.57
        //   over 0.8·1.0·170.1·0.6 = 81.65 → 0.63; the static 0.72 still governs.
        [Fact]
        public void Seismic_sliding_takes_the_sliding_resistance_factor()
        {
            // The copy constructor leaves the shared Wall dictionary untouched for the other
            // tests; only the category and PGA change.
            var settings = new Dictionary<string, object>(Wall) { ["SeismicCategory"] = "SC3", ["PgaG"] = 0.30 };
            // The governing column takes the larger of the static and seismic ratios, 0.72 over
            // 0.63.
            Assert.Equal(new[] { "Sliding", "0.72", "0.63", "0.72" }, Row(Start(settings), 0, 0).Take(4).ToArray());
        }

        // The default 4 m wall on μ 0.45: sliding 1.5·(52.33 + 14.85)/(0.8·0.9·183.28·0.45) = 1.70 > 1 → fails.
        [Fact]
        public void Fails_a_wall_that_slides()
        {
            // Only SeismicCategory is set, so geometry, soil and base friction all come from the
            // plugin's defaults.
            var r = Start(new Dictionary<string, object> { { "SeismicCategory", "SC2" } });
            Assert.False((bool)r["passed"]);
            Assert.False((bool)r["values"]["caRetWallPass"]);
            Assert.Equal("fail", (string)r["values"]["Status"]);
            // Column 3 is the governing sliding ratio; being above 1 is what fails the wall.
            Assert.Equal("1.70", Row(r, 0, 0)[3]);
        }
    }
}
