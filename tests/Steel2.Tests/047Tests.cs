/*
 * Runs the story-loader plugin on the 047 model and checks which floor area loads it writes to the
 * model saved at the result's modelPath. The first test uses the defaults. The others choose
 * stories and an apply mode through option keys whose values are the Persian labels the plugin
 * expects. LoadsOf reads the stored loads back from that saved model, so every assertion compares
 * the exact text written to the file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class StoryLoader047Tests
    {
        const string Id = "eldafen.steel.storyloader";

        /// <summary>
        /// Returns one column (Load by default) for each row whose area and load pattern both
        /// match, as a JArray of strings, and it is empty when nothing matches. If the table is
        /// missing, the chained lookups throw instead of returning empty.
        /// </summary>
        static JArray LoadsOf(string edb, string area, string pattern, string field = "Load")
        {
            var t = JObject.Parse(File.ReadAllText(edb))["Tables"]["Area Load Assignments - Uniform"];
            var f = t["Fields"].Select(x => (string)x).ToList();
            return new JArray(t["Rows"].Where(r => (string)r[f.IndexOf("UniqueName")] == area && (string)r[f.IndexOf("Load Pattern")] == pattern)
                .Select(r => (string)r[f.IndexOf(field)]));
        }

        [Fact]
        public void Loads_horizontal_floors_below_the_roof()
        {
            // Story1..Story3; Story3 (last of GetStories) is the roof, so only F1 and F2 are loaded.
            // W1 is vertical (z 0..3 > 0.5 m) and is skipped. Model units kgf/m²: values stand as given.
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("047/model.EDB"), new Dictionary<string, object>());
            var r = run.Result;
            // r is checked for null on its own first, so a missing result fails with the log
            // before the casts below run.
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"]);
            var rows = r["tables"][0]["rows"];
            // Only the two stories below the roof produce rows; Story3 is left out.
            Assert.Equal(2, rows.Count());
            // Default loads for each story, in the result's column order: dead 250, live 200,
            // partition 100, snow 0.
            Assert.Equal(new[] { "Story1", "1", "250", "200", "100", "0" }, rows[0].Select(x => (string)x).ToArray());
            Assert.Equal("Story2", (string)rows[1][0]);

            // The assertions below read the model path given in the result, which is the file the
            // plugin edited.
            string edb = (string)r["modelPath"];
            // Replace: the existing 100 on F1/Dead becomes 250; LIVE and PARTITION are created, SNOW (0) is not.
            Assert.Equal(new[] { "250" }, LoadsOf(edb, "F1", "Dead").Select(x => (string)x));
            Assert.Equal(new[] { "200" }, LoadsOf(edb, "F2", "LIVE").Select(x => (string)x));
            Assert.Equal(new[] { "100" }, LoadsOf(edb, "F2", "PARTITION").Select(x => (string)x));
            // Floor loads act downward, as the model's own rows: gravity direction.
            Assert.Equal(new[] { "Gravity" }, LoadsOf(edb, "F2", "LIVE", "Direction").Select(x => (string)x));
            // F3 sits on the roof story, so it gets no Dead row at all.
            Assert.Empty(LoadsOf(edb, "F3", "Dead"));
            Assert.Empty(LoadsOf(edb, "W1", "Dead"));
            // The first field of each pattern row is its name, and the order shown is the order
            // expected in the file.
            var pats = JObject.Parse(File.ReadAllText(edb))["Tables"]["Load Pattern Definitions"]["Rows"].Select(x => (string)x[0]).ToList();
            Assert.Equal(new[] { "Dead", "LIVE", "PARTITION" }, pats);
        }

        [Fact]
        public void Add_mode_on_a_selected_story_sums_with_the_existing_load()
        {
            // Story1 only, Add: F1 Dead (Gravity) = 100 + 300 = 400; F2 untouched.
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("047/model.EDB"), new Dictionary<string, object>
            { { "TargetScope", "طبقات انتخابی" }, { "StoryList", "Story1" }, { "ApplyMode", "اضافه به بار موجود (Add)" },
              { "DeadKgM2", 300 }, { "LiveKgM2", 0 }, { "PartitionKgM2", 0 } });
            Assert.True((bool)run.Result["ok"], run.Log);
            string edb = (string)run.Result["modelPath"];
            Assert.Equal(new[] { "400" }, LoadsOf(edb, "F1", "Dead").Select(x => (string)x));
            // F2 is on Story2, outside the selected scope, so no Dead row is created for it.
            Assert.Empty(LoadsOf(edb, "F2", "Dead"));
        }

        [Fact]
        public void Selected_stories_that_hold_no_floor_are_reported()
        {
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("047/model.EDB"), new Dictionary<string, object>
            { { "TargetScope", "طبقات انتخابی" }, { "StoryList", "Mezz" } });
            Assert.False((bool)run.Result["passed"], run.Log);
            Assert.Contains("هیچ دال", (string)run.Result["summary"]);
        }
    }
}
