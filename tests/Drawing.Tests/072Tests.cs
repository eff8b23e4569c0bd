using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class FloorPlan072Tests
    {
        static readonly string Plugin = HostRun.Plugin("eldafen.concrete.floorplan");

        // Story1, grids A/B/C at x 0/6000/12000 and 1/2 at y 0/6000, columns C50X50, beams B30X50 on every grid line
        // but none at y = 4000; C25 (f'c 25), fy 400 from the form. Not analysed: the run analyses and designs first.
        // F1 waffle 6×6 m (WAFFLE40: h 400, topping 80, ribs 150/120 at 800 both ways, rib origin 0,0), clearance 200:
        //   mould 800 - 150 = 650 (M65x65); a mould keeps 150 + 200 = 350 from a beam axis: i×800 + 75 ≥ 350 → i ≥ 1,
        //   (i + 1)×800 - 75 ≤ 5650 → i ≤ 6: 6 × 6 = 36 moulds.
        //   Strip CSA1 along X at y 3000, 3000 wide, one span 0..6000: round(3000/800) = 4 ribs × T12 = 452 mm²;
        //   bottom 1000 → ceil(548/113.1) = 5T12 over the span (L 600 cm); topping T10@300 over 3000 = 785 mm²;
        //   top 1200 → ceil(415/113.1) = 4T12, top 1400 → ceil(615/113.1) = 6T12, each 0.3 × 6000 = 180 cm.
        // F2 named joist floor JOIST300 6×4 m, joists along local axis 1 (X), form: depth 300, topping 50, web 100 @ 500:
        //   width across 4000 - 300/2 (beam at y 0) = 3850 → floor(3850/500) = 7 joists; clear 6000 - 300 = 5700.
        //   Start continuous (waffle across beam B6), end on B7. Dead 2 kPa + 25e-6 × (50 + 250 × 100/500) = 4.5 kPa,
        //   live 2 kPa: wu = 1.2 × 4.5 + 1.6 × 2 = 8.6 kPa, w = 4.3 N/mm a joist.
        //   M+ = 4.3 × 5700²/8 = 17.5 kN·m, d = 300 - 20 - 6 = 274, bf 500 → As 179 mm² → 2T12 (226).
        //   M- = wl²/9 = 15.5 kN·m, d = 300 - 20 - 8 - 5 = 267, b 100 → As 172 mm² → 1T16; wl²/24 = 5.8 kN·m → 62 mm² → 1T10.
        //   Shear at d: 1.15 × 4.3 × 2850 - 4.3 × 274 = 12.9 kN < 0.14025 × 5 × 100 × 274 = 19.2 kN.
        // F3 solid S150 6×2 m: clear 5700 × 1850; the load goes nearly all the short way, As is the minimum
        //   0.0018 × 150 × 1000 = 270 mm²/m → T10@250 both ways; no strip crosses it, so the bars are the plug-in's.
        // Interfaces: F1/F2 and F1/F3 on beam B6; F2/F3 (6 m at y 4000) has no beam, but the joists run along it.
        [Fact]
        public void Draws_moulds_joists_and_bars_of_the_floor()
        {
            var run = HostRun.Start(Plugin, HostRun.Model("072/model.EDB"),
                new Dictionary<string, object> { { "ProjectName", "P72" }, { "Fy", 400 }, { "JoistDepth", 300 } });
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"], run.Log);
            Assert.Equal(36, (int)r["values"]["Moulds"]);
            Assert.Equal(7, (int)r["values"]["Joists"]);

            Assert.Equal("Story1|J1|JOIST300|5.70|7|2T12|1T16|1T10|1 عدد|-", Rows(r, "تیپِ تیرچه\u200cها").Single());
            Assert.Equal("Story1|S1|F3|15|T10@25|T10@25|محاسبهٔ پلاگین", Rows(r, "دال\u200cهای توپر").Single());
            var interfaces = Rows(r, "مرزِ سیستم\u200cها");
            Assert.Equal(3, interfaces.Count);
            Assert.Contains("Story1|I3|JOIST F2|SOLID F3|6.00|خیر|continuous slab: top bars lap across the interface", interfaces);
            Assert.Contains(Rows(r, "کنترل\u200cهای مبحث نهم (۱۴۰۲) و نشریهٔ ۵۴۳"),
                s => s.StartsWith("Story1|J1|9-7 / 9-8|Positive Mu = wu ln2/8|phiMn >= Mu|17.5 kN.m -> As 180 mm2"));

            string drawing = Path.Combine(run.Output, "Drawings", "P72 - FLOOR FORMWORK PLAN Story1.dwg");
            Assert.Equal(drawing, (string)r["values"]["DrawingPath"]);
            var dxf = DrawingDxf.Read(drawing);
            Assert.Equal(36, dxf.Texts.Count(t => t.Layer == "FORG_MOULD" && t.Text == "M65x65"));
            Assert.Equal(7, dxf.Count("LINE", "FORG_JOIST"));
            var texts = dxf.Texts.Select(t => t.Text).ToList();
            Assert.Contains("5T12 BOT L=600 (CSA1)", texts);
            Assert.Contains("4T12 TOP L=180 (CSA1)", texts);
            Assert.Contains("6T12 TOP L=180 (CSA1)", texts);
            Assert.Contains("J1: B 2T12, T 1T16, END T 1T10", texts);
            Assert.Contains("PROJECT: P72", texts);
        }

        [Fact]
        public void Fails_on_a_model_without_floors()
        {
            string model = HostRun.Model("072/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            ((JObject)o["Tables"]).Remove("Floor Object Connectivity");
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(Plugin, model);
            Assert.True(run.Result != null, run.Log);
            Assert.False((bool)run.Result["passed"]);
            Assert.StartsWith("هیچ سقفِ شناخته\u200cشده\u200cای", (string)run.Result["summary"]);
        }

        static List<string> Rows(JObject r, string title)
        {
            return r["tables"].First(t => (string)t["title"] == title)["rows"].Select(x => string.Join("|", x.Select(c => (string)c))).ToList();
        }
    }
}
