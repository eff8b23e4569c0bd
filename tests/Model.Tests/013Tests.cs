using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class AutoModel013Tests
    {
        static readonly string Plugin = HostRun.Plugin("eldafen.automodel");
        static readonly string Template = Path.Combine(Plugin, "template", "automodel-template.EDB");

        static Dictionary<string, object> Form(string drawing, params object[] more)
        {
            var f = new Dictionary<string, object> { { "ArchDrawing", HostRun.Data("013/" + drawing) }, { "ProjectName", "Test1" },
                { "LateralSystemX", "قاب خمشی بتنی ویژه" }, { "LateralSystemY", "قاب خمشی بتنی ویژه" } };
            for (int i = 0; i + 1 < more.Length; i += 2) f[(string)more[i]] = more[i + 1];
            return f;
        }

        static JToken Rows(JToken tables, string name) { return tables[name]["Rows"]; }
        static int Col(JToken tables, string name, string field) { return tables[name]["Fields"].Select(x => (string)x).ToList().IndexOf(field); }

        // plan.dxf: sheets «STORY 1» and «ROOF», each four 40×40 columns at (0,0) (5,0) (5,4) (0,4), four S-BEAM-EXT
        // between them, a 2 m × 25 cm wall on y = 4 and one S-SLAB-TIRCHE to the columns' outer faces.
        // Stories: Story1 3.2 m, Story2 (roof) 6.4 m. Objects: 2 × 4 columns, 2 × 4 beams, 2 × (3 × 2) wall shells, 2 slabs.
        // Floor SD = (2·21 + 3·21 + 5·6 + 2.5·13)·0.0980665 = 1.6426 plus JOIST30 blocks 0.8·0.25·600·9.80665/1000 = 1.1768
        // → 2.8194 kN/m² on SDEAD; live 2.0 + partition 1.0 → LIVE 3.0 (the template's half-live pattern, 0.5 in UDCON5).
        // Combos: template's 4 deleted; U5 with ρ = 1.2 (SDC 2 of Ss 1.0, S1 0.4, site III): SPX 1.2, SPY 0.36.
        [Fact]
        public void Builds_the_model_of_a_layered_drawing()
        {
            var run = HostRun.Start(Plugin, Template, Form("plan.dxf"));
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"], string.Join("\n", r["messages"]));
            Assert.Equal(6.4, (double)r["values"]["BuildingHeightMeters"]);
            Assert.Equal(1.2, (double)r["values"]["Rho"]);
            Assert.Equal(2, (int)r["values"]["SDC"]);
            Assert.Equal("Story1", (string)r["values"]["BaseStoryName"]);

            var t = JObject.Parse(File.ReadAllText(Path.Combine(run.Output, "Test1.EDB")))["Tables"];
            Assert.Equal(new[] { "Story2", "Story1" }, Rows(t, "Story Definitions").Select(x => (string)x[1]).ToArray());
            Assert.Equal(8, Rows(t, "Column Object Connectivity").Count());
            Assert.Equal(8, Rows(t, "Beam Object Connectivity").Count());
            Assert.Equal(12, Rows(t, "Wall Object Connectivity").Count());
            Assert.Equal(2, Rows(t, "Floor Object Connectivity").Count());
            var loads = Rows(t, "Area Load Assignments - Uniform").Where(x => (string)x[0] == "Story1")
                .ToDictionary(x => (string)x[Col(t, "Area Load Assignments - Uniform", "Load Pattern")], x => (double)x[Col(t, "Area Load Assignments - Uniform", "Load")]);
            Assert.Equal(2.8194, loads["SDEAD"], 3);
            Assert.Equal(3.0, loads["LIVE"], 6);
            var combos = Rows(t, "Load Combination Definitions");
            Assert.DoesNotContain(combos, x => (string)x[0] == "UDCON1");
            var u5 = combos.Where(x => (string)x[0] == "U5-SPX+0.3SPY").ToDictionary(x => (string)x[3], x => (double)x[4]);
            Assert.Equal(1.2, u5["SPX"], 6);
            Assert.Equal(0.36, u5["SPY"], 6);
            Assert.Equal(1.2, u5["DEAD"], 6);
        }

        [Fact]
        public void Warns_of_columns_on_a_misnamed_layer()
        {
            var run = HostRun.Start(Plugin, Template, Form("broken.dxf"));
            Assert.True(run.Result != null, run.Log);
            Assert.Equal("done", (string)run.Result["stage"]);
            Assert.False((bool)run.Result["passed"]);
            Assert.Contains(run.Result["messages"], m => ((string)m).Contains("S_COLUMN") && ((string)m).Contains("به S-COLUMN ببرید"));
        }

        // arch.dxf: a 6 × 5 m outline of 20 cm double lines, a 2 m window on the south wall; columns traced at the corners.
        // Facade on the south edge: 5.18 kN/m² × 2.8 m × (1 − 2·1.5 / (5.8·2.8)) ≈ 11.95 kN/m, the other edges 14.50.
        [Fact]
        public void Builds_a_traced_plan_with_the_window_taken_off_the_facade()
        {
            var run = HostRun.Start(Plugin, Template, Form("arch.dxf", "StoryCount", 2, "GroundParking", false,
                "Layout", "S=1;C=0.1,0.1,0.4,0.4,0|5.9,0.1,0.4,0.4,0|5.9,4.9,0.4,0.4,0|0.1,4.9,0.4,0.4,0"));
            var r = run.Result;
            Assert.True(r != null && (bool)r["ok"], run.Log);
            var lines = r["tables"].Single(x => (string)x["title"] == "بار خطی")["rows"].Where(x => (string)x[0] == "Story1" && (string)x[2] == "D")
                .Select(x => (double)x[3]).OrderBy(v => v).ToArray();
            Assert.Equal(new[] { 11.95, 14.50, 14.50, 14.50 }, lines);
            var t = JObject.Parse(File.ReadAllText(Path.Combine(run.Output, "Test1.EDB")))["Tables"];
            Assert.Equal(8, Rows(t, "Column Object Connectivity").Count());
        }

        // brarovel's drawing page loads Control.dll and calls DrawingCheck.Run by reflection.
        [Fact]
        public void Drawing_check_summarises_the_layered_drawing()
        {
            var run = System.Reflection.Assembly.Load(File.ReadAllBytes(Path.Combine(Plugin, "Control.dll"))).GetType("DrawingCheck").GetMethod("Run");
            var lines = (string[])run.Invoke(null, new object[] { HostRun.Data("013/plan.dxf") });
            Assert.Equal("1 طبقه + بام، 8 ستون، 8 تیر، 2 دیوارِ برشی", lines[0]);
        }
    }
}
