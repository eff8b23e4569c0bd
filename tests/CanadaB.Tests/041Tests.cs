/*
 * These tests run the CSA rebar layout plugin through the Canadian plugin host on a saved model
 * and check the bars, spacing and verdict it reports for each beam face and column. Start runs the
 * host and asserts that the run finished cleanly, so a failing check means the plugin judged the
 * design, not that it crashed. Row reads one row of a result table as strings. Two tests first
 * rewrite the model's JSON: one relabels the column steel field as a percentage, the other strips
 * the design results.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class RebarLayout041Tests
    {
        static readonly string Plugin = HostRun.Plugin("ca.rebarlayout");

        static JObject Start(string model, Dictionary<string, object> settings)
        {
            var run = HostRun.Start(Plugin, model, settings, null, "ETABS.PluginHost.CA.exe");
            // The host log is the assertion message, so a run with no result shows why.
            Assert.True(run.Result != null, run.Log);
            Assert.True((bool)run.Result["ok"], run.Log);
            // Only the "done" stage counts; a run stopped at an earlier stage fails here.
            Assert.Equal("done", (string)run.Result["stage"]);
            return run.Result;
        }

        /// <summary>
        /// Table 1 holds beam faces and table 2 holds columns, as the tests below index them; every
        /// cell is read as a string.
        /// </summary>
        static string[] Row(JObject r, int table, int row) { return r["tables"][table]["rows"][row].Select(c => (string)c).ToArray(); }

        // Class N, 20 mm aggregate, 10M ties: cover 30, s_min = max(30, 1.4 db, 28) (25M: 35.3). Beam 300 wide: 300 − 60 − 22.6 = 217.4 mm.
        // Top As 1200: 15M needs 6 > 5 per layer (two layers); 20M 4 bars, gap (217.4 − 78)/3 = 46.5, score 0 + 4·0.015 = 0.06 wins
        //   over 25M (3 bars, 0.25 + 0.045) and 30M (2 bars, 0.167 + 0.03).
        // Bot As 700: 15M 4 bars = 800, 0.143 + 0.06 = 0.203 best; gap (217.4 − 64)/3 = 51.1.
        // Column 400x400, As 4000, inner 317.4: 25M 8 bars (0 + 0.12) beats 30M 6 bars (0.05 + 0.09); 3 per face, gap (317.4 − 75.6)/2 = 120.9;
        //   rho 4000/160000 = 2.50 %.
        [Fact]
        public void Picks_the_leanest_bars_that_fit_each_face()
        {
            var r = Start(HostRun.Model("041/model.EDB"), null);
            Assert.True((bool)r["passed"], (string)r["summary"]);
            var v = r["values"];
            Assert.Equal(1, (int)v["caRebarBeamsChecked"]);
            Assert.Equal(1, (int)v["caRebarColsChecked"]);
            Assert.Equal(0, (int)v["caRebarFailCount"]);
            // Cell 8 reads clear gap / minimum spacing, both in mm.
            Assert.Equal(new[] { "Story1", "B1", "300x500", "Top", "1200", "4-20M", "1200", "1", "46.5 / 30.0", "PASS" }, Row(r, 1, 0));
            Assert.Equal(new[] { "Story1", "B1", "300x500", "Bot", "700", "4-15M", "800", "1", "51.1 / 30.0", "PASS" }, Row(r, 1, 1));
            // For columns, cell 6 is the steel ratio in percent, and the spacing cell carries the
            // 25M minimum of 35.3.
            Assert.Equal(new[] { "Story1", "C1", "400x400", "4000", "8-25M", "4000", "2.50", "120.9 / 35.3", "PASS" }, Row(r, 2, 0));
        }

        // Only 15M, one layer: top 6 bars, gap (217.4 − 96)/5 = 24.3 < 30 → congested; with two layers allowed, 3 + 3 fit.
        [Fact]
        public void Fails_a_congested_face_when_two_layers_are_not_allowed()
        {
            var one = Start(HostRun.Model("041/model.EDB"), new Dictionary<string, object> { { "MaxBarSize", "15M" }, { "AllowTwoLayersBeams", false } });
            Assert.False((bool)one["passed"]);
            Assert.Equal(1, (int)one["values"]["caRebarFailCount"]);
            Assert.Equal("24.3 / 30.0", Row(one, 1, 0)[8]);
            // This run sets only MaxBarSize, so the same six 15M top bars may split 3 + 3 and the
            // face passes.
            var two = Start(HostRun.Model("041/model.EDB"), new Dictionary<string, object> { { "MaxBarSize", "15M" } });
            Assert.True((bool)two["passed"]);
            Assert.Equal(1, (int)two["values"]["caRebarTwoLayerBeams"]);
        }

        // Only "Rebar %" given: 1.00 is 1 % of Ag 160000 = 1600 mm², not the whole section.
        [Fact]
        public void Reads_a_Rebar_percent_column_of_1_as_one_percent()
        {
            string model = HostRun.Model("041/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            var cols = o["Results"]["Concrete Column Design Summary - CSA A23 3-19"];
            // Field 4 is renamed so that the column's steel is given only as "Rebar %".
            cols["Fields"][4] = "Rebar %";
            cols["Rows"][0][4] = 1.0;
            // The edited JSON is written back to the same path that Start then loads.
            File.WriteAllText(model, o.ToString());
            var r = Start(model, null);
            Assert.True((bool)r["passed"], (string)r["summary"]);
            Assert.Equal("1600", Row(r, 2, 0)[3]);
        }

        [Fact]
        public void Reports_a_model_without_design_results()
        {
            string model = HostRun.Model("041/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            // With Results removed, no beam or column summary rows remain, so the run reports a
            // failure rather than a pass.
            o.Remove("Results");
            File.WriteAllText(model, o.ToString());
            var r = Start(model, null);
            Assert.False((bool)r["passed"]);
            Assert.Contains("No CSA A23.3-19 concrete beam or column design summary rows", (string)r["summary"]);
        }
    }
}
