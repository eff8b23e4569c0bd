using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class Boundary035Tests
    {
        const string Id = "eldafen.wall.boundary";

        // By hand (N, mm). Design table: Story1/P1 twice (600,0) and (300,1200) → merged (600,1200); RW1 left out.
        // P1/Story1: lw 4000, hu 4000, hw 8000 (two stories); half = 1200 ≥ 0.1·lw = 400 → c = 1200 + 400 = 1600,
        //   c/lw = 0.40 ≥ 0.375 and hw/lw = 2.0 ≥ 2 → t_min = max(4000/16, 300) = 300; t 200 fails → new W30 on
        //   Story1 only (Story2 sits above), Story2 keeps W20.
        // P2/Story1: lw 2000, half 300 ≥ 200 → c = 500, c/lw 0.25 → t_min = 250 = t → passes.
        [Fact]
        public void Design_table_rows_merge_and_thin_boundary_wall_is_upgraded()
        {
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("035/model.EDB"), new Dictionary<string, object>());
            var r = run.Result;
            Assert.True(r != null && (bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"]);
            Assert.Equal(3, (int)r["values"]["TotalPiers"]);
            Assert.Equal(1, (int)r["values"]["WidthFails"]);
            Assert.Equal(1, (int)r["values"]["WidthUpgraded"]);
            var zones = r["tables"][0]["rows"].ToObject<string[][]>();
            Assert.Equal(new[] { "Story1", "P1", "600.0", "1200.0" }, zones[0]);
            Assert.Equal(new[] { "Story1", "P2", "300.0", "0.0" }, zones[1]);
            var width = r["tables"][1]["rows"].ToObject<string[][]>();
            Assert.Equal(new[] { "Story1", "P1", "200", "250", "0.40", "2.0", "300 (۳۰۰)", "ارتقا W20 ← W30" }, width[0]);
            Assert.Equal(new[] { "Story1", "P2", "250", "250", "0.25", "2.0", "250", "قبول" }, width[1]);

            var saved = JObject.Parse(File.ReadAllText(Path.Combine(run.Output, "Model_BoundaryZone.edb")))["Tables"];
            var secs = saved["Area Assignments - Section Properties"]["Rows"].ToObject<string[][]>();
            Assert.Equal("W30", secs.First(x => x[2] == "A1")[3]);
            Assert.Equal("W20", secs.First(x => x[2] == "A2")[3]);
            Assert.Contains(saved["Wall Property Definitions - Specified"]["Rows"], w => (string)w[0] == "W30" && (double)w[3] == 300);
        }

        // No design table and no pier forces: the stress method has nothing to read → reported failure.
        [Fact]
        public void Missing_design_table_and_pier_forces_is_reported()
        {
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("035/nodesign.EDB"));
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.False((bool)r["passed"]);
            Assert.Contains("ناحیهٔ مرزی حساب نشد", (string)r["summary"]);
        }
    }
}
