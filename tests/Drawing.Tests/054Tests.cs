using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class BeamPlan054Tests
    {
        static readonly string Plugin = HostRun.Plugin("eldafen.concrete.beamplan");

        // One frame line on Story1: B1 and B2, 5 m each along X, B30X50 (C25, fy 400), columns C40X40 at both ends
        // and between. Design stations 0 / 2500 / 5000: AsTop 900/300/900, AsBot 350/700/350, Av/s 0.5/0.3/0.5.
        // Default system: intermediate moment frame; cover 40, stirrup 10, continuous at least 16.
        //   Continuous 2Φ16 (402 mm²); frame 10000 + two hook tails 12×16 → 10384 → 10400 (100 mm step).
        //   d = 500 - 40 - 10 - 16/2 = 442. Stirrup 2(210 + 410) + 2×12×10 = 1480 → 1500.
        //   End zone 2h = 1000: s = min(d/4 110, 8×16 128, 24×10 240, 300, 2×78.5/0.5 314) → 100 (25 down);
        //     floor(950/100) + 1 = 10 a zone, 2 zones × 2 spans = 40.
        //   Middle 3000: s = min(d/2 221, 600, 2×78.5/0.3 524) → 200; ceil(3000/200) - 1 = 14 a span → 28.
        //   Top added 900 - 402 = 498 → 2Φ18; the support need lasts to the 2500 station (300 ≤ 402), cut there
        //     + max(d 442, 12×18 216, 5000/16 312) = 2942 → 2950 a side; over the middle support 5900.
        [Fact]
        public void Draws_the_frame_with_its_bar_schedule()
        {
            var run = HostRun.Start(Plugin, HostRun.Model("054/model.EDB"), new Dictionary<string, object> { { "ProjectName", "P54" } });
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"], run.Log);
            Assert.Equal(2, (int)r["values"]["BeamCount"]);
            Assert.Equal(1, (int)r["values"]["FrameCount"]);

            var schedule = Rows(r, "BEAM BAR SCHEDULE");
            Assert.Contains("B30X50|CLOSED TIE|10|1500|40|STIRRUP IN SPECIAL ZONE, BOTH ENDS", schedule);
            Assert.Contains("B30X50|CLOSED TIE|10|1500|28|STIRRUP IN MIDDLE ZONE", schedule);
            Assert.Contains("B30X50|STRAIGHT|18|5900|2|TOP ADDED AT SUPPORT", schedule);
            Assert.Contains("FRAME T1|STRAIGHT|16|10400|2|TOP CONTINUOUS", schedule);
            Assert.Contains("FRAME T1|STRAIGHT|16|10400|2|BOTTOM CONTINUOUS", schedule);

            string drawing = Path.Combine(run.Output, "Drawings", "P54 - BEAM DRAWINGS.dwg");
            Assert.Equal(drawing, (string)r["values"]["DrawingPath"]);
            var dxf = DrawingDxf.Read(drawing);
            Assert.Superset(new HashSet<string> { "FORG_BEAM", "FORG_TIE", "FORG_BAR_TOP_LINE", "FORG_BAR_BOT_LINE", "FORG_SHEET" }, new HashSet<string>(dxf.Layers));
            var texts = dxf.Texts.Select(t => t.Text).ToList();
            Assert.Contains("B1 30x50", texts);
            Assert.Contains("B2 30x50", texts);
            Assert.Contains("TOP CONTINUOUS 2%%c16  -  FULL LENGTH OF FRAME", texts);
            Assert.Contains("PROJECT: P54", texts);
            // The listofer on the sheet: its cells in one line, lengths in cm.
            var lines = dxf.Lines("FORG_TEXT");
            Assert.Contains("3|3b|Story1|B30X50|STRAIGHT|18|590|2|11.8|23.6|TOP ADDED AT SUPPORT", lines);
            Assert.Contains("8|5b|Story1|FRAME T1|STRAIGHT|16|1040|2|20.8|32.8|BOTTOM CONTINUOUS", lines);
        }

        // Special frame: end-zone hoops at min(d/4 110, 6×16 96, 150) → 75, floor(950/75) + 1 = 13; the bottom at each
        // face must carry half the top there, 450 - 402 → 1Φ18. Without the factored gravity shear Ve is not found,
        // and an A3 sheet asked for does not hold the drawing at 1:50: both turn the run into a warning.
        [Fact]
        public void Special_frame_on_a_small_sheet_warns()
        {
            var run = HostRun.Start(Plugin, HostRun.Model("054/model.EDB"),
                new Dictionary<string, object> { { "LateralSystemX", "قاب خمشی بتنی ویژه" }, { "PaperSize", "A3" } });
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.False((bool)r["passed"], run.Log);
            Assert.Equal("warning", (string)r["values"]["Status"]);
            Assert.Equal("A3", (string)r["values"]["PaperSize"]);
            var frame = r["tables"].First(t => ((string)t["title"]).StartsWith("قاب"))["rows"][0].Select(c => (string)c).ToArray();
            Assert.Equal("1Φ18 / 1Φ18", frame[12]);
            Assert.Equal("13×2 Φ10@75", frame[14]);
            var messages = r["messages"].Select(m => (string)m).ToList();
            Assert.Contains(messages, m => m.Contains("محتوا در A3 جا نشد"));
            Assert.Contains(messages, m => m.Contains("Ve (۹-۲۰-۶-۲-۴-۱) حساب نشد"));
        }

        [Fact]
        public void Fails_without_a_beam_design_table()
        {
            string model = HostRun.Model("054/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            ((JObject)o["Results"]).Remove("Concrete Beam Design Summary - ACI 318-14");
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(Plugin, model);
            Assert.True(run.Result != null, run.Log);
            Assert.True((bool)run.Result["ok"], run.Log);
            Assert.False((bool)run.Result["passed"]);
            Assert.StartsWith("نتیجهٔ طراحی تیر خوانده نشد", (string)run.Result["summary"]);
        }

        /// <summary>Rows of a result table without its number and weight columns, cells joined by "|".</summary>
        static List<string> Rows(JObject r, string title)
        {
            var rows = r["tables"].First(t => (string)t["title"] == title)["rows"];
            return rows.Select(x => string.Join("|", new[] { 1, 2, 3, 4, 5, 9 }.Select(i => (string)x[i]))).ToList();
        }
    }
}
