/*
 * Runs the rebar layout plug-in on the 020 model and checks that each column's required steel
 * becomes a named layout of real bars, working from the top story down. A column whose steel
 * exceeds the limit is first grown one section step and then laid out on a later pass. That is why
 * two frames give three rows and three analyses. The second test drops the bar size table and
 * expects the summary to say no layout was made.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class RebarLayout067Tests
    {
        static readonly string Plugin = HostRun.Plugin("eldafen.concrete.rebarlayout");

        // Same model as 020 (bars 16/20/25, cover 40, tie 10, ρ ≤ 4%).
        // C1/Story2 As 3200 in 400×400: least steel ≥ 3200 is 16Ø16 = 3216 (5×5; 12Ø20 = 3768, 8Ø25 = 3928).
        // C1/Story1 As 7200 > 4%·160000 = 6400: one step of dimensions → C50X50; next pass As 7200 in
        // 500×500 covering 16Ø16 above: 24Ø20 = 7536 (16Ø25 = 7856; Ø16 holds at most 24 bars = 4824).
        [Fact]
        public void Converts_required_steel_into_real_layouts_top_down()
        {
            // Empty settings run the plug-in on its defaults; bar sizes come from the model's own
            // table, which the second test removes.
            var run = HostRun.Start(Plugin, HostRun.Model("020/model.EDB"), new Dictionary<string, object>());
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"], run.Log);
            Assert.Equal(2, (int)r["values"]["ConvertedColumns"]);
            Assert.Equal(1, (int)r["values"]["GrownColumns"]);
            Assert.Equal(0, (int)r["values"]["FailedColumns"]);
            Assert.Equal(3, (int)r["values"]["AnalysesRun"]);
            // Rows appear in the order they were made: Story2 first, then Story1 before and after
            // growing. Only the first seven cells are compared.
            var rows = ((JArray)r["tables"][0]["rows"]).Select(x => x.Select(c => (string)c).ToArray()).ToList();
            Assert.Equal(3, rows.Count);
            Assert.Equal(new[] { "C1", "Story2", "C40X40", "3200", "3200", "C40X40-16T16", "3216" }, rows[0].Take(7).ToArray());
            // The growth row carries the new section and a dash in place of bar steel, since no
            // layout fits 7200 in 400×400.
            Assert.Equal(new[] { "C1", "Story1", "C40X40", "7200", "7200", "C50X50", "—" }, rows[1].Take(7).ToArray());
            Assert.Equal(new[] { "C1", "Story1", "C50X50", "7200", "7200", "C50X50-24T20", "7536" }, rows[2].Take(7).ToArray());
            var t = JObject.Parse(File.ReadAllText(Path.Combine(run.Output, "Model_RebarLayout.EDB")))["Tables"];
            var reb = t["Frame Section Property Definitions - Concrete Column Reinforcing"];
            var f = reb["Fields"].Select(x => (string)x).ToList();
            // Layout sections are named section-countTdiameter, so 24 Ø20 bars in C50X50 give
            // C50X50-24T20.
            var row = reb["Rows"].Single(x => (string)x[f.IndexOf("Name")] == "C50X50-24T20");
            // Seven bars per face: 4·7 − 4 shared corners = 24 bars.
            Assert.Equal("7", (string)row[f.IndexOf("NumBars3Dir")]);
            Assert.Equal("20", (string)row[f.IndexOf("BarSizeL")]);
            Assert.Equal("No", (string)row[f.IndexOf("ToBeDesigned")]);
        }

        [Fact]
        public void Reports_a_model_without_rebar_sizes()
        {
            string model = HostRun.Model("020/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            ((JObject)o["Tables"]).Remove("Reinforcing Bar Sizes");
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(Plugin, model);
            Assert.True(run.Result != null, run.Log);
            Assert.False((bool)run.Result["passed"]);
            Assert.Contains("چیدمانِ میلگرد انجام نشد", (string)run.Result["summary"]);
        }
    }
}
