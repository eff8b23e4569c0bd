using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class RetainingWall069Tests
    {
        static readonly string Plugin = HostRun.Plugin("eldafen.retainingwall");

        // RW1: 14 m along X, t 300 (C30), two basement stories of 3000; pier overwrites Uniform 16d@200; soil pressure H
        // 40 and 20 kN/m²; covers: soil 50, inner 25 (C30); slab 200, foundation 1000, fy 400.
        //   H1 (minimum): ρt 0.0025 with Φ10 on each face: 2×78.5/(0.0025×300) = 209 → 200 (≤ min(3t, 350)).
        //   V1: 12×16 + (1000 - 105) + (6000 - 40) + (300 - 50 - 25 + 600) = 7872; (14000 - 50)/200 + 1 = 70 bars
        //       → 551.0 m, ×1.578 kg/m = 869.7 kg.
        //   V2: 192 + 895 + (6000 - 200 + 60) + 550 = 7497 → 524.8 m, 828.3 kg.
        //   H1: 14000 - 2×25 = 13950 > 12 m: one lap, 1.3ld with ld = 1.3·0.8/2.5 × 0.9×400/√30 × 10 = 273 → 300
        //       (minimum) → 390; 2 × ((6000 - 80)/200 + 1) = 60 bars → 60 × 14.34 = 860.4 m, 530.5 kg.
        // The strip: spans 0-3 and 3-6 m (the upper wall's two panels meet at 4.5 m, no floor there), soil loads H and,
        // above 3 m, HEYP 10; design combinations U1+1.6H, U5+1.6H (+HEYP), U5+0.9H (+HEYP): w = 64/32, 64/42, 36/28 kN/m.
        //   Pinned base, middle floor: 2·M1·(3 + 3) = -(w1 + w2)·3³/4 → U1 -54.0, U5+1.6H -59.625 (fixed base: 6M0 + 3M1 =
        //   -432, 3M0 + 12M1 = -715.5 → -48.2, -47.6) → Mu- 59.6. Mu+: U1 pinned, foot reaction 96 - 54/3 = 78, 78²/(2·64) = 47.5.
        //   Vu at d = 300 - 50 - 8 = 242 below the middle floor, U5+1.6H pinned: 96 - 59.625/3 - 64 × 2.758 = -100.4 (soil face
        //   in tension); 9-8-13: ρw = 1005.3/242000 = 0.004154, λs = 1, φVc = 0.75·0.66·0.004154^(1/3)·√30·242 = 105.5.
        [Fact]
        public void Draws_the_retaining_wall_sheets_with_their_bar_schedule()
        {
            var run = HostRun.Start(Plugin, HostRun.Model("069/model.EDB"), new Dictionary<string, object> { { "ProjectName", "P69" } });
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"], run.Log);
            Assert.Equal(3, (int)r["values"]["SheetCount"]);
            Assert.Equal(2228.5, (double)r["values"]["SteelWeightKg"]);
            Assert.Equal(new[] { "T1|V1|SOIL|16|200|70|7.87|0x0|551|869.7", "T1|V2|INNER|16|200|70|7.5|0x0|524.8|828.3", "T1|H1|EACH FACE|10|200|60|13.95|1x390|860.4|530.5" },
                r["tables"].First(t => (string)t["title"] == "جدول میلگرد دیوارِ حائل")["rows"].Select(x => string.Join("|", x.Select(c => (string)c))));

            string drawing = Path.Combine(run.Output, "Drawings", "P69 - RETAINING WALLS.dwg");
            Assert.Equal(drawing, (string)r["values"]["DrawingPath"]);
            var dxf = DrawingDxf.Read(drawing);
            Assert.Superset(new HashSet<string> { "FORG_WALL", "FORG_SOIL", "FORG_LOAD", "FORG_BAR_VER", "FORG_BAR_HOR", "FORG_NOTE" }, new HashSet<string>(dxf.Layers));
            var texts = dxf.Texts.Select(t => t.Text).ToList();
            Assert.Contains("T1 (RW1)", texts);
            Assert.Contains("SHEET R-03", texts);
            Assert.Contains("40.0 kN/m2", texts);
            Assert.Contains("V1  %%c16@20  (SOIL FACE, VERT.)", texts);
            Assert.Contains("Mu+ 47.5  Mu- 59.6 kN.m/m;  Vu(d) 100.4 <= phiVc 105.5 kN/m", texts);
            Assert.Contains("-59.6 (SOIL FACE)", texts);
            Assert.Contains("T1|H1|EACH FACE|10|20|60|13.95|1 x 390|860|530", dxf.Lines("FORG_NOTE"));
            // 30 horizontal bars on each face of the section.
            Assert.Equal(60, dxf.Count("POLYLINE", "FORG_BAR_HOR"));
        }

        [Fact]
        public void Fails_without_retaining_walls()
        {
            string model = HostRun.Model("069/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            ((JObject)o["Tables"]).Remove("Area Assignments - Pier Labels");
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(Plugin, model);
            Assert.True(run.Result != null, run.Log);
            Assert.False((bool)run.Result["passed"]);
            Assert.StartsWith("هیچ دیوارِ حائلی در مدل نیست", (string)run.Result["summary"]);
        }
    }
}
