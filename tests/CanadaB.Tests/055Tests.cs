/*
 * Tests the ca.torsion plugin on one two-beam model. Each beam's factored torsion is classed
 * against fractions of its cracking torsion: negligible, compatibility torsion capped at 0.67 Tcr,
 * or equilibrium design. Settings switch the mode and filter load cases. The models are stored as
 * JSON, so the last test edits one with JObject before starting the host to check the
 * missing-table report.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class Torsion055Tests
    {
        static readonly string Plugin = HostRun.Plugin("ca.torsion");

        static HostRun.Run Start(string model, Dictionary<string, object> settings)
        {
            var run = HostRun.Start(Plugin, model, settings, null, "ETABS.PluginHost.CA.exe");
            Assert.True(run.Result != null, run.Log);
            Assert.True((bool)run.Result["ok"], run.Log);
            Assert.Equal("done", (string)run.Result["stage"]);
            return run;
        }

        // Tcr = Acp²/pcp · 0.38 · 0.65 · √30 (= 1.35287):
        // B1 300x600: 180000²/1800 = 1.8e7 → 24.35 kN·m; 0.25 Tcr = 6.09, 0.67 Tcr = 16.32; Tf = |−18| → 0.739, above the cap,
        //   both ends framed → compatibility (redistribute).
        // B2 300x400 cantilever (point 5 free): 120000²/1400 = 1.0286e7 → 13.92; 0.25 = 3.48, 0.67 = 9.32; Tf = 8 → 0.57 → equilibrium ≤ cap.
        [Fact]
        public void Classifies_beams_against_Tcr_and_warns_for_the_compatibility_cap()
        {
            // An empty settings dictionary keeps the default mode, under which B1 is a
            // compatibility beam. The cap produces the warning Status while passed stays true.
            var r = Start(HostRun.Model("055/model.EDB"), new Dictionary<string, object>()).Result;
            Assert.True((bool)r["passed"], (string)r["summary"]);
            var v = r["values"];
            Assert.Equal("warning", (string)v["Status"]);
            Assert.Equal(2, (int)v["caTorsionBeamsChecked"]);
            Assert.Equal(1, (int)v["caTorsionCompatCapCount"]);
            Assert.Equal(0, (int)v["caTorsionEquilExceedCount"]);
            Assert.Equal(0.739, (double)v["caTorsionMaxRatio"], 3);
            var rows = ((JArray)r["tables"][0]["rows"]).Select(x => x.Select(c => (string)c).ToArray()).ToArray();
            // Columns run story, beam, section, 30.0, the absolute torsion (|−18| = 18.00),
            // combination, 0.25 Tcr, 0.67 Tcr and ratio. Next comes a value shown only for the
            // capped beam (a dash for B2), then the classification.
            Assert.Equal(new[] { "Story1", "B1", "300x600", "30.0", "18.00", "COMB1", "6.09", "16.32", "0.74", "0.250", "COMPATIBILITY CAP 0.67 Tcr (REDISTRIBUTE)" }, rows[0]);
            Assert.Equal(new[] { "Story1", "B2", "300x400", "30.0", "8.00", "COMB1", "3.48", "9.32", "0.57", "-", "EQUILIBRIUM DESIGN (<= 0.67 Tcr)" }, rows[1]);
        }

        // Forced equilibrium: B1's 18 > 16.32 must be designed for the full Tf → the check fails.
        [Fact]
        public void Fails_an_equilibrium_beam_above_the_cap()
        {
            var r = Start(HostRun.Model("055/model.EDB"), new Dictionary<string, object> { { "TorsionMode", "Equilibrium" } }).Result;
            Assert.False((bool)r["passed"]);
            Assert.Equal(1, (int)r["values"]["caTorsionEquilExceedCount"]);
            // The summary carries an ALERT marker for the equilibrium exceedance.
            Assert.Contains("ALERT", (string)r["summary"]);
        }

        // Only DEAD rows: B1 5 ≤ 6.09 and B2 2 ≤ 3.48 → all negligible, a plain pass.
        [Fact]
        public void Case_filter_keeps_only_the_named_case()
        {
            var r = Start(HostRun.Model("055/model.EDB"), new Dictionary<string, object> { { "LoadCaseFilter", "DEAD" } }).Result;
            Assert.True((bool)r["passed"]);
            Assert.Equal("pass", (string)r["values"]["Status"]);
            // Both beams are negligible and none reaches the cap, so the result is a plain pass
            // rather than the first test's warning.
            Assert.Equal(2, (int)r["values"]["caTorsionNegligibleCount"]);
        }

        [Fact]
        public void Reports_a_model_without_results()
        {
            // The model path is rewritten with the whole Results object dropped, so no beam force
            // table can be found.
            string model = HostRun.Model("055/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            o.Remove("Results");
            File.WriteAllText(model, o.ToString());
            var r = Start(model, new Dictionary<string, object>()).Result;
            Assert.False((bool)r["passed"]);
            // The summary names the missing beam-forces table.
            Assert.Contains("Element Forces - Beams", (string)r["summary"]);
        }
    }
}
