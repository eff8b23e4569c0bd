/*
 * Runs the beam rebar plug-in on the 044 model with a fixed Ø20 bar. The first test checks that
 * the one beam over the reinforcement limit moves to a deeper section of the same width, and that
 * the text report lists both beams with their final ratios. The second test removes the model's
 * results and expects the summary to name the missing beam design table.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class BeamRebar044Tests
    {
        static readonly string Plugin = HostRun.Plugin("eldafen.concrete.beamrebar");

        // Bars Ø20 (manual), b = 300, cover 40, tie 10: 4 bars a row, d = 500 − 40 − 10 − 10 = 440.
        // B1 top As 3300 → 11 bars (two rows, d − 22.5 = 417.5): ρ = 3300/(300·417.5) = 2.635% > 2.5%.
        // Up one step, same width: B30x60 (B35x60 larger; C50X50 a column): ρ = 3300/(300·517.5) = 2.126%.
        // Estimate kept for the report: 2.635% · 440²/540² = 1.749%. B2: 1200/(300·440) = 0.909%.
        [Fact]
        public void Upgrades_the_overreinforced_beam_to_the_next_same_width_section()
        {
            // AutoBarDiameter false makes UserBarDiameter 20 govern the bar count, which the
            // 11-bar and 4-bar figures above depend on.
            var run = HostRun.Start(Plugin, HostRun.Model("044/model.EDB"), new Dictionary<string, object>
            {
                { "AutoBarDiameter", false }, { "UserBarDiameter", 20 }, { "LateralSystemX", "قاب خمشی بتنی متوسط" }
            });
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"], (string)r["summary"] + run.Log);
            Assert.Equal(2, (int)r["values"]["TotalBeams"]);
            Assert.Equal(1, (int)r["values"]["ViolatingBeams"]);
            Assert.Equal(1, (int)r["values"]["UpgradedBeams"]);
            Assert.Equal(0, (int)r["values"]["RemainingBeams"]);
            var up = (JArray)r["tables"].First(t => (string)t["title"] == "تیرهای ارتقاءیافته")["rows"];
            // The row keeps the pre-upgrade ratio 2.635 and the depth-scaled estimate 1.749, not
            // the 2.126 recomputed for the report.
            Assert.Equal(new[] { "1", "B1", "Story1", "B30x50", "B30x60", "2.635", "1.749", "1" }, up.Single().Select(c => (string)c).ToArray());
            string report = File.ReadAllText(Path.Combine(run.Output, "BeamRebar_Report.txt"));
            // B1's report line shows the new section, 11Ø20 top bars and the ratio recomputed at
            // the 517.5 depth.
            Assert.Contains("1 | B1 | Story1 | B30x60 | X | 11Ø20 | 4Ø20 | 2.126 | قبول", report);
            Assert.Contains("2 | B2 | Story1 | B30x50 | Y | 4Ø20 | 3Ø20 | 0.909 | قبول", report);
        }

        [Fact]
        public void Reports_missing_beam_design_table()
        {
            string model = HostRun.Model("044/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            // Without Results the ACI 318-19 beam summary cannot be read, so the run fails and the
            // summary names that table.
            o.Remove("Results");
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(Plugin, model);
            Assert.True(run.Result != null, run.Log);
            Assert.False((bool)run.Result["passed"]);
            Assert.Contains("Concrete Beam Design Summary - ACI 318-19", (string)run.Result["summary"]);
        }
    }
}
