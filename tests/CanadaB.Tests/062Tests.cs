/*
 * Tests the ca.report plugin, which assembles a calculation package from the model, its own
 * settings and values handed in from earlier plugin runs. Results appear as titled tables, found
 * through Row by title and first cell, and as Markdown and HTML files in the run's output folder.
 * The second test chains automodel, foundation design and retaining wall runs, merging each values
 * object into one bag that becomes the report's inputs. The third feeds in a hand-made failed
 * foundation result.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class Report062Tests
    {
        const string Host = "ETABS.PluginHost.CA.exe";

        /// <summary>
        /// Every run uses the same 062 model; only the plugin id, settings and upstream inputs
        /// change.
        /// </summary>
        static HostRun.Run Start(string id, object settings, object inputs)
        {
            var run = HostRun.Start(HostRun.Plugin(id), HostRun.Model("062/model.EDB"), settings, inputs, Host);
            Assert.True(run.Result != null, run.Log);
            Assert.True((bool)run.Result["ok"], run.Log);
            Assert.Equal("done", (string)run.Result["stage"]);
            return run;
        }

        /// <summary>
        /// Finds a table by title rather than index, then the first row whose first cell matches.
        /// First throws, failing the test, if either is missing.
        /// </summary>
        static string[] Row(JObject r, string table, string first)
        {
            return r["tables"].First(t => (string)t["title"] == table)["rows"].First(x => (string)x[0] == first).Select(c => (string)c).ToArray();
        }

        /// <summary>
        /// Rows of this table start with a plugin id. The tests read from column 3 on, which holds
        /// the result text and then the verdict.
        /// </summary>
        const string Matrix = "Consolidated Code Compliance Matrix";

        // hn = 3.5 + 3.5 + 4 = 11 m, 11^0.75 = 6.0401. X frame: Ta = 0.4530, cap 1.5 Ta = 0.6795 < T(max UX) 0.9.
        // S(0.6795) = 0.6 − 0.25·0.1795/0.5 = 0.5103; Mv = 1 (frames), W = DEAD 5000 kN → Vx = 0.5103·5000/(4·1.7) = 375.2 kN.
        // Y walls: Ta = 0.3020, cap 0.6040 ≥ T(max UY) 0.5 → S = 0.6, Vy = 0.6·5000/(3.5·1.6) = 535.7 kN. IE·S(1.0) = 0.35 > 0.3 → SC4.
        [Fact]
        public void Writes_the_calculation_package_with_hand_checks()
        {
            // Inputs are null, so nothing has run upstream; the six spectral values drive the hand
            // base shear.
            var run = Start("ca.report", new Dictionary<string, object>
            {
                { "ProjectName", "Tower A" }, { "SfrsX", "Ductile moment frame" },
                { "Sa02", 0.8 }, { "Sa05", 0.6 }, { "Sa10", 0.35 }, { "Sa20", 0.2 }, { "Sa50", 0.07 }, { "Sa100", 0.03 },
            }, null);
            var r = run.Result;
            const string Sanity = "Hand Sanity Checks — Weight & Static Base Shear";
            // Skip(1) drops the item label. In the shear rows the last cell is the ratio to W:
            // 375.2/5000 = 0.075 and 535.7/5000 = 0.107.
            Assert.Equal(new[] { "11.00 m", "3 stories", "Ta,X=0.453s / Ta,Y=0.302s" }, Row(r, Sanity, "Total Building Height hn").Skip(1));
            Assert.Equal(new[] { "375.2 kN", "300.0 kN", "Vx/W = 0.075" }, Row(r, Sanity, "Static Base Shear Vx (Cl. 4.1.8.11)").Skip(1));
            Assert.Equal(new[] { "535.7 kN", "350.0 kN", "Vy/W = 0.107" }, Row(r, Sanity, "Static Base Shear Vy (Cl. 4.1.8.11)").Skip(1));
            Assert.Equal("SC4 / Normal (IE = 1.0)", Row(r, "Calculation Package Deliverables", "Seismic Category / Importance")[1]);
            // Nothing ran upstream: every module but the live storey count is pending.
            Assert.Equal(18, (int)r["values"]["caReportPendingCount"]);
            // The pending modules turn the status into a warning.
            Assert.Equal("warning", (string)r["values"]["Status"]);

            // run.Output is the run's output folder. The Markdown prints values as inline code;
            // T_design 0.680 is 1.5·0.4530 = 0.6795 rounded.
            string md = File.ReadAllText(Path.Combine(run.Output, "CA-Calculation-Package.md"));
            Assert.Contains("**Project:** Tower A", md);
            Assert.Contains("`Ta=0.453s`, `T_design=0.680s`", md);
            Assert.Contains("`phi_c=0.65`, `phi_s=0.85`", md);
            Assert.Contains("`W_D=5000.0 kN`, `Vx_hand=375.2 kN`", md);
            // The HTML title begins with the ProjectName from settings.
            string html = File.ReadAllText(Path.Combine(run.Output, "CA-Calculation-Package.html"));
            Assert.Contains("<title>Tower A", html);
            Assert.Contains("Beams: Ie=0.40Ig", html);
            Assert.Contains("<td>75.0%</td>", html);
            Assert.Contains("SumUX = 92.0%, SumUY = 92.0%", html);
        }

        // As a pack does: automodel (016), foundation design (002) and the retaining wall (053) run first and their values
        // become the report's inputs. BC with IE·S(1.0) = 0.35 > 0.3 → SC4. A mat on qr = 30 kPa fails at both supports;
        // the default 4 m wall in SC2 slides (1.70, see 053's test).
        [Fact]
        public void Takes_province_and_foundation_results_from_earlier_steps()
        {
            var run = Start("ca.automodel", new Dictionary<string, object> { { "Province", "BC" }, { "Sa10", 0.35 } }, null);
            var bag = (JObject)run.Result["values"];
            // Foundation design receives the bag built so far as its inputs. Its own values are
            // kept in fnd to build the expected bearing text.
            var fnd = Start("ca.foundationdesign", new Dictionary<string, object> { { "FoundationType", "Mat / Raft" }, { "QrUlsKpa", 30 } }, bag).Result["values"];
            // JObject.Merge adds new keys and replaces the values of keys already present, so a
            // later step's value wins.
            bag.Merge(fnd);
            bag.Merge(Start("ca.retainingwall", new Dictionary<string, object> { { "SeismicCategory", "SC2" } }, bag).Result["values"]);

            // Null settings make the report take the province, category and foundation values from
            // the merged bag alone.
            run = Start("ca.report", null, bag);
            var r = run.Result;
            Assert.Equal("BCBC 2024", Row(r, "Calculation Package Deliverables", "Governing Code")[1]);
            Assert.Equal("SC4 / Normal (IE = 1.0)", Row(r, "Calculation Package Deliverables", "Seismic Category / Importance")[1]);
            Assert.Equal(new[] { "3 stories", "PASS" }, Row(r, Matrix, "ca.automodel").Skip(3));
            // The invariant culture keeps the decimal point the same as in the report, whatever
            // the machine culture.
            string bearing = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Bearing D/C={0:0.00} (2 fail)", (double)fnd["caFndMaxUlsRatio"]);
            Assert.Equal(new[] { bearing, "FAIL" }, Row(r, Matrix, "ca.foundationdesign").Skip(3));
            Assert.Equal(new[] { "Sliding FoS=1.70 (1 fail)", "FAIL" }, Row(r, Matrix, "ca.retainingwall").Skip(3));
            Assert.Contains("**Factored Bearing (ULS):** 30.0 kPa", File.ReadAllText(Path.Combine(run.Output, "CA-Calculation-Package.md")));
        }

        // A failed upstream step fails the package.
        [Fact]
        public void Fails_when_an_upstream_check_failed()
        {
            // Only two upstream keys are given: caFndPass false drives the failure and
            // caFndMaxUlsRatio feeds the D/C text. No fail count is supplied, and the text shows
            // 0.
            var r = Start("ca.report", null, new Dictionary<string, object> { { "caFndPass", false }, { "caFndMaxUlsRatio", 1.31 } }).Result;
            Assert.False((bool)r["passed"]);
            Assert.Equal("fail", (string)r["values"]["Status"]);
            Assert.Equal(new[] { "Bearing D/C=1.31 (0 fail)", "FAIL" }, Row(r, Matrix, "ca.foundationdesign").Skip(3));
        }
    }
}
