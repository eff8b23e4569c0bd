/*
 * Tests the eldafen.concrete.deflection plugin, which compares each beam's depth with a minimum
 * depth derived from span and support condition. For beams that fail it picks a deeper section
 * and, with ApplyChanges, writes the changed model and text reports to the output folder. Support
 * conditions arrive as beam labels in settings. The second test removes the beam connectivity
 * table and expects the run to name it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class Deflection007Tests
    {
        static readonly string Plugin = HostRun.Plugin("eldafen.concrete.deflection");

        // B1 simple, 8 m: 800/16 = 50 cm > 40 (B30x40) → fails → B30x50 (same width, lowest height ≥ 50).
        // B2 continuous both ends, 6 m: 600/21 = 28.6 → 30 cm; smallest beam of the project 40 cm governs; 50 ≥ 40 passes.
        // fy unread (no beam rebar) → factor 1.
        [Fact]
        public void Deepens_the_simple_beam_by_the_table_and_saves_the_model()
        {
            // This overload takes plugin, model and settings only, with no inputs or host
            // executable.
            var run = HostRun.Start(Plugin, HostRun.Model("007/model.EDB"), new Dictionary<string, object>
            {
                { "SimpleSupports", "B1" }, { "ContinuousBothSides", "B2" }, { "ApplyChanges", true },
                { "LateralSystemX", "قاب خمشی بتنی متوسط" }
            });
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"], (string)r["summary"] + run.Log);
            Assert.Equal(2, (int)r["values"]["CheckedBeams"]);
            Assert.Equal(1, (int)r["values"]["FailedBeams"]);
            Assert.Equal(1, (int)r["values"]["ChangedBeams"]);
            var rows = (JArray)r["tables"][0]["rows"];
            // Only B1, the beam that failed and was changed, gets a row; B2 passes and is left
            // out.
            Assert.Single(rows);
            // Cells are index, beam label, support type, span in m, required depth in cm, the
            // depth table used, then the old and new sections.
            Assert.Equal(new[] { "1", "B1", "ساده", "8.00", "50", "جدولِ خیز ۹-۱۱-۱", "B30x40", "B30x50" }, rows[0].Select(c => (string)c).ToArray());
            Assert.Contains("B30x50", File.ReadAllText(Path.Combine(run.Output, "Deflection_Changes.txt")));
            Assert.Contains("کوچک‌ترین ارتفاعِ تیرِ پروژه: 40", File.ReadAllText(Path.Combine(run.Output, "Deflection_Report.txt")));
            // The saved model is JSON. Sections are mapped by UniqueName through the Fields
            // header, so the column order of the rows does not matter.
            var t = JObject.Parse(File.ReadAllText(Path.Combine(run.Output, "Model_Deflection.EDB")))["Tables"]["Frame Assignments - Section Properties"];
            var f = t["Fields"].Select(x => (string)x).ToList();
            var sec = t["Rows"].ToDictionary(x => (string)x[f.IndexOf("UniqueName")], x => (string)x[f.IndexOf("Section Property")]);
            // Both objects end on B30x50; with only one beam changed, the other must already have
            // had that section.
            Assert.Equal("B30x50", sec["1"]);
            Assert.Equal("B30x50", sec["2"]);
        }

        [Fact]
        public void Reports_a_model_without_beam_connectivity()
        {
            string model = HostRun.Model("007/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            ((JObject)o["Tables"]).Remove("Beam Object Connectivity");
            File.WriteAllText(model, o.ToString());
            // Only SimpleSupports is set. The run still returns a result, fails, and names the
            // connectivity table in its summary.
            var run = HostRun.Start(Plugin, model, new Dictionary<string, object> { { "SimpleSupports", "B1" } });
            Assert.True(run.Result != null, run.Log);
            Assert.False((bool)run.Result["passed"]);
            Assert.Contains("Beam Connectivity", (string)run.Result["summary"]);
        }
    }
}
