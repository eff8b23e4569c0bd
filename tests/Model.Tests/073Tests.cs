using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class SteelAutoModel073Tests
    {
        static readonly string Plugin = HostRun.Plugin("eldafen.steel.automodel");

        // steel.dxf: sheets «STORY 1-2» and «ROOF», each four 30×30 S-COL at (0,0) (6,0) (6,5) (0,5), four S-BEAM-EXT,
        // one S-BRACE bay on y = 0 and one S-SLAB. StoryCount 3: Story1–2 from the typical sheet, Story3 the roof;
        // heights 3.2 → H = 9.6 m. Objects: 3 × 4 columns, 3 × 2 X-braces, 3 slabs.
        // Floor SDEAD = 1.5 + 1.0 partition = 2.5, LIVE 2.0 (residential); roof SDEAD 2.5, LROOF 1.5, SNOW 0.7·1.0 = 0.7.
        // X is a special concentric braced frame: ρ = 1.3 (SDC 3 of Ss 1.0, S1 0.4, group 3).
        [Fact]
        public void Builds_the_steel_model_of_a_layered_drawing()
        {
            var run = HostRun.Start(Plugin, HostRun.Model("073/blank.EDB"), new Dictionary<string, object>
            {
                { "ArchDrawing", HostRun.Data("073/steel.dxf") }, { "ProjectName", "Steel1" }, { "StoryCount", 3 },
                { "LateralSystemX", "مهاربند همگرای ویژه" },
            });
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"], string.Join("\n", r["messages"]));
            Assert.Equal(9.6, (double)r["values"]["BuildingHeightMeters"]);
            Assert.Equal(1.3, (double)r["values"]["RhoX"]);

            var t = JObject.Parse(File.ReadAllText(Path.Combine(run.Output, "Steel1.EDB")))["Tables"];
            Assert.Equal(3, t["Story Definitions"]["Rows"].Count());
            Assert.Equal(12, t["Column Object Connectivity"]["Rows"].Count());
            Assert.Equal(6, t["Brace Object Connectivity"]["Rows"].Count());
            Assert.Equal(3, t["Floor Object Connectivity"]["Rows"].Count());
            var loads = t["Area Load Assignments - Uniform"]["Rows"].Select(x => (string)x[0] + " " + (string)x[3] + " " + (string)x[5]).ToList();
            Assert.Equal(new[] { "Story1 SDEAD 2.5", "Story1 LIVE 2", "Story2 SDEAD 2.5", "Story2 LIVE 2", "Story3 SDEAD 2.5", "Story3 LROOF 1.5", "Story3 SNOW 0.7" }, loads);
            Assert.Contains(t["Load Combination Definitions"]["Rows"], x => (string)x[0] == "LRFD_1_1.4D" && (string)x[3] == "DEAD" && (double)x[4] == 1.4);
            // Direct analysis (on by default): the notional load joins the gravity combos at the dead factor.
            Assert.Contains(t["Load Combination Definitions"]["Rows"], x => (string)x[0] == "LRFD_1_1.4D-NOTIONAL_Y" && (string)x[3] == "NOTIONAL_Y" && (double)x[4] == -1.4);
            // EX: X Dir, C = SDS·Ie/Ru = 0.6667 / 6 (SCBF) = 0.1111; SPEC2800 (SPX, SPY) at T = 1.0 s: SD1/T = 0.4.
            var us = t["Load Pattern Definitions - Auto Seismic - User Coefficient"];
            var uf = us["Fields"].Select(x => (string)x).ToList();
            var ex = us["Rows"].Single(x => (string)x[0] == "EX");
            Assert.Equal("Yes", (string)ex[uf.IndexOf("X Dir?")]);
            Assert.Equal(0.1111, (double)ex[uf.IndexOf("C")], 4);
            Assert.Contains(t["Functions - Response Spectrum - User Defined"]["Rows"], x => (string)x[0] == "SPEC2800" && (double)x[1] == 1.0 && (double)x[2] == 0.4);
        }

        // The same drawing with its sheet label in Persian digits, «STORY ۱-۲», as such drawings often have: the same
        // three stories and twelve columns.
        [Fact]
        public void Reads_a_story_label_written_in_Persian_digits()
        {
            string model = HostRun.Model("073/blank.EDB");
            string dxf = Path.Combine(Path.GetDirectoryName(model), "steel.dxf");
            File.WriteAllText(dxf, File.ReadAllText(HostRun.Data("073/steel.dxf")).Replace("STORY 1-2", "STORY ۱-۲"));
            var run = HostRun.Start(Plugin, model, new Dictionary<string, object>
            {
                { "ArchDrawing", dxf }, { "ProjectName", "Steel1" }, { "StoryCount", 3 },
            });
            Assert.True(run.Result != null, run.Log);
            Assert.True((bool)run.Result["passed"], string.Join("\n", run.Result["messages"]));
            var t = JObject.Parse(File.ReadAllText(Path.Combine(run.Output, "Steel1.EDB")))["Tables"];
            Assert.Equal(3, t["Story Definitions"]["Rows"].Count());
            Assert.Equal(12, t["Column Object Connectivity"]["Rows"].Count());
        }

        [Fact]
        public void Refuses_a_drawing_without_structural_layers()
        {
            var run = HostRun.Start(Plugin, HostRun.Model("073/blank.EDB"), new Dictionary<string, object> { { "ArchDrawing", HostRun.Data("013/arch.dxf") } });
            Assert.True(run.Result != null, run.Log);
            Assert.False((bool)run.Result["passed"]);
            Assert.Contains("S-COL", (string)run.Result["summary"]);
        }
    }
}
