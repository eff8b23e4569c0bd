using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class WallPlan043Tests
    {
        static readonly string Plugin = HostRun.Plugin("eldafen.concrete.wallplan");

        static Dictionary<string, object> Settings(string mode)
        {
            return new Dictionary<string, object> { { "ProjectName", "P43" }, { "LateralSystemX", "دیوار برشی بتنی ویژه" },
                { "SaveDrawing", true }, { "SpecialBoundary", mode } };
        }

        // Pier P1: 3000×250 along X on three stories of 3000 (C30, fy 400); SW1 (Story1-2) is a 2000 web with Φ12 at
        // most 200 a face and 500 boundary shapes of 8Φ20 at each end; SW2 (Story3) a plain web. Bottom forces Pu/Mu:
        // 3000 kN/6000 kN·m, 2000/3000, 1000/1000.
        //   σ = Pu/(lw·tw) + Mu(lw/2)/(tw·lw³/12): 4 + 16 = 20, 2.67 + 8 = 10.7, 1.33 + 2.67 = 4.0 MPa against
        //   0.2f'c = 6 (0.15f'c = 4.5 to go on): Story1-2 special. Mu/4Vu = 6000/(4×800) = 1.88 m < lw → 3.00 m (lw).
        //   Web bars: 1938 between the corner bars → 9 a face at 194 → "@195"; ρl = (16×314 + 18×113)/750000 = 0.0094.
        //   c under 3000 kN: 0.85·30·0.836c·250 + bar forces = Pu → 717; boundary max(717 - 300, 358) = 417 ≤ 500.
        //   Hoops: min(250/3, 6×20, 150) → 75; horizontal: max(0.0025×250, Av/s 0.5) = 0.625 → 2×78.5/0.625 → 250.
        [Fact]
        public void Draws_the_wall_sheets_with_the_stress_method()
        {
            var run = HostRun.Start(Plugin, HostRun.Model("043/model.EDB"), Settings(""));
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"], run.Log);
            Assert.Equal(1, (int)r["values"]["PierCount"]);
            Assert.Equal(new[] { "P1|Story1 - Story2|SW1|8%%c20 + 8%%c20|%%c12@195|Tie45x20 %%c10@75 / 2x%%c10@250", "P1|Story3|SW2|-|%%c12@195|- / 2x%%c10@250" },
                Rows(r, "مقطعِ هر گروهِ طبقه"));
            Assert.Contains("SW1|9-20-7-3-1|RHO L = 0.0094 >= 0.0025|OK", Rows(r, "کنترل‌های مبحث ۹"));
            Assert.Contains("SW1|9-20-7-4-4-A|BOUNDARY 417 (c = 717) <= MODEL 500|OK", Rows(r, "کنترل‌های مبحث ۹"));
            Assert.StartsWith("P1|3.00 m (lw)|Story1 تا Story2|0.67|-|", Rows(r, "جزءِ مرزی و ناحیهٔ بحرانی")[0]);

            string drawing = Path.Combine(run.Output, "Drawings", "P43 - SHEAR WALL DRAWINGS.dwg");
            Assert.Equal(drawing, (string)r["values"]["DrawingPath"]);
            var dxf = DrawingDxf.Read(drawing);
            Assert.Superset(new HashSet<string> { "FORG_WALL", "FORG_BAR", "FORG_TIE", "FORG_BOUNDARY_SPECIAL", "FORG_GRID" }, new HashSet<string>(dxf.Layers));
            var texts = dxf.Texts.Select(t => t.Text).ToList();
            Assert.Contains("W-04  SHEAR WALL SCHEDULE AND CHECKS", texts);
            Assert.Contains("Story1  SW1  SPECIAL B.E.", texts);
            Assert.Contains("Story3  SW2", texts);
            Assert.Contains("WALL.P1", texts);
            // 34 bars of SW1 and 32 of SW2 (4 corners and 14 a face); the drawing is in cm.
            Assert.Equal(66, dxf.Count("CIRCLE", "FORG_BAR"));
            Assert.Contains(dxf.Texts, t => t.Text == "PIER P1" && System.Math.Abs(t.Height - 35) < 1e-6);
        }

        // Displacement method: δu = Cd·δe/Ie = 5.0 × 20/1.0 = 100 mm (group 3); hwcs/lw = 9000/3000 = 3 ≥ 2;
        // c limit lw/(600·1.5δu/hwcs) = 3000/(600×0.0167) = 300 ≤ c 717: special up to the critical height 3 m, Story1 only.
        [Fact]
        public void Displacement_method_bounds_the_special_zone_by_the_critical_height()
        {
            var run = HostRun.Start(Plugin, HostRun.Model("043/model.EDB"), Settings("disp"));
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["passed"], run.Log);
            var zone = Rows(r, "جزءِ مرزی و ناحیهٔ بحرانی")[0].Split('|');
            Assert.Equal("Story1", zone[2]);
            Assert.Equal("716 / 300 mm (δu = 100 mm)", zone[4]);   // c = 716.95, cut to whole mm
            Assert.Equal(new[] { "P1|Story1|SW1", "P1|Story2|SW1", "P1|Story3|SW2" }, Rows(r, "مقطعِ هر گروهِ طبقه").Select(x => string.Join("|", x.Split('|').Take(3))));
            Assert.Contains("SW1|9-20-7-4-4-A|BOUNDARY 417 (c = 717) <= MODEL 500|OK", Rows(r, "کنترل‌های مبحث ۹"));
        }

        // Story3 left to ETABS's simplified design (no Section Designer section): P1 still has SW1 on Story1-2, so
        // its sheets are drawn for those stories and Story3 is reported as missing its bars.
        [Fact]
        public void Draws_the_sheets_of_a_pier_that_lacks_a_section_on_one_story()
        {
            string model = HostRun.Model("043/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            var row = (JArray)o["Tables"]["Shear Wall Pier Design Overwrites - ACI 318-14"]["Rows"][2];
            row[3] = "Simplified T and C"; row[4] = "";
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(Plugin, model, Settings(""));
            var r = run.Result;
            Assert.True(r != null && (bool)r["ok"], run.Log);
            Assert.False((bool)r["passed"]);
            Assert.StartsWith("نقشهٔ دیوار برشی کشیده شد", (string)r["summary"]);
            Assert.Equal("P1|Story1 - Story2|SW1", string.Join("|", Rows(r, "مقطعِ هر گروهِ طبقه")[0].Split('|').Take(3)));
            Assert.Contains(r["messages"], m => ((string)m).Contains("Pier P1") && ((string)m).Contains("(Story3)"));
        }

        [Fact]
        public void Fails_without_walls()
        {
            string model = HostRun.Model("043/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            ((JObject)o["Tables"]).Remove("Area Assignments - Pier Labels");
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(Plugin, model, Settings(""));
            Assert.True(run.Result != null, run.Log);
            Assert.False((bool)run.Result["passed"]);
            Assert.StartsWith("هیچ دیوارِ برشی‌ای در مدل پیدا نشد", (string)run.Result["summary"]);
        }

        static List<string> Rows(JObject r, string title)
        {
            return r["tables"].First(t => (string)t["title"] == title)["rows"].Select(x => string.Join("|", x.Select(c => (string)c))).ToList();
        }
    }
}
