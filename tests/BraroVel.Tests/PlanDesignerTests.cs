using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BraroVel.App.Services;
using Xunit;

namespace BraroVel.Tests
{
    public class PlanDesignerTests
    {
        /// <summary>A 10 × 12 m lot, two stories, no basement or penthouse, no boxes.</summary>
        static VisualPlan Lot()
        {
            return new VisualPlan { Width = 10, Length = 12, StoryCount = 2, HasBasement = false, HasPenthouse = false };
        }

        /// <summary>The closed polylines of a layer on the first sheet (x below 20), each as its vertices.</summary>
        static List<List<double[]>> Polys(string dxf, string layer)
        {
            var lines = File.ReadAllLines(dxf).Select(l => l.Trim()).ToList();
            var polys = new List<List<double[]>>();
            List<double[]> cur = null;
            for (int i = 0; i + 1 < lines.Count; i += 2)
            {
                if (lines[i] != "0") continue;
                if (lines[i + 1] == "POLYLINE") cur = lines[i + 3] == layer ? new List<double[]>() : null;
                else if (lines[i + 1] == "VERTEX" && cur != null)
                    cur.Add(new[] { double.Parse(lines[i + 5], System.Globalization.CultureInfo.InvariantCulture), double.Parse(lines[i + 7], System.Globalization.CultureInfo.InvariantCulture) });
                else if (lines[i + 1] == "SEQEND" && cur != null) { if (cur[0][0] < 20) polys.Add(cur); cur = null; }
            }
            return polys;
        }

        // The economic option (axes near 4.2 m in X, 4.4 m in Y): X spans 10 m in round(10/4.2) = 2 bays of 5,
        // Y spans 12 m in round(12/4.4) = 3 bays of 4, so axes x 0,5,10 and y 0,4,8,12 → 3 × 4 = 12 columns
        // (corners, edge crossings, then the two inner points). Its east wall joins the 2nd and 3rd column
        // on x = 10 counted from the south: (10,4)–(10,8). The DXF's first sheet carries the same 12 columns
        // (0.45 m squares around those points) and the wall on S-SHEARWALL.
        [Fact]
        public void AutoLayoutPlacesColumnsOnTheAxesAndTheDxfCarriesThem()
        {
            var plan = Lot();
            var option = VisualPlanAutoLayout.GenerateSuggestions(plan).Single(s => s.Title.StartsWith("۵."));
            VisualPlanAutoLayout.ApplySuggestion(plan, option);

            var expected = new[] { 0.0, 5, 10 }.SelectMany(x => new[] { 0.0, 4, 8, 12 }.Select(y => x + "," + y)).OrderBy(s => s).ToList();
            Assert.Equal(expected, plan.Columns.Select(c => c.X + "," + c.Y).OrderBy(s => s).ToList());
            var wall = Assert.Single(plan.Walls);
            Assert.Equal(new[] { 10.0, 4, 10, 8 }, new[] { wall.X1, wall.Y1, wall.X2, wall.Y2 });
            Assert.NotEmpty(plan.Beams);

            var dxf = Path.Combine(App.Temp(), "plan.dxf");
            VisualPlanDxfExporter.Export(plan, dxf);
            var centres = Polys(dxf, "S-COLUMN").Select(p => Math.Round(p.Average(v => v[0]), 2) + "," + Math.Round(p.Average(v => v[1]), 2)).OrderBy(s => s).ToList();
            Assert.Equal(expected, centres);
            Assert.All(Polys(dxf, "S-COLUMN"), p => Assert.Equal(0.45, p.Max(v => v[0]) - p.Min(v => v[0]), 3));
            var shearWall = Assert.Single(Polys(dxf, "S-SHEARWALL"));
            Assert.Equal(10, shearWall.Average(v => v[0]), 2);
            Assert.Equal(6, shearWall.Average(v => v[1]), 2);
            Assert.Contains(File.ReadAllLines(dxf), l => l.Trim() == "ROOF H=3.2");
        }

        // Balconies from story 3 on a plan of 4 typical stories (the ground story gets its own sheet):
        // every story sheet that reaches story 3 carries them on S-ZONE-BALKON, the sheets below do not.
        [Fact]
        public void BalconiesFromAnUpperStoryAreOnEverySheetFromThatStory()
        {
            var plan = Lot();
            plan.StoryCount = 5; plan.BalconyFromStory = 3;
            plan.Boxes.Add(new VisualBox { Kind = PlanBoxKind.Balcony, X = 2, Y = 12, W = 4, H = 1.2 });
            var dxf = Path.Combine(App.Temp(), "balcony.dxf");
            VisualPlanDxfExporter.Export(plan, dxf);

            var lines = File.ReadAllLines(dxf).Select(l => l.Trim()).ToList();
            var sheets = new List<Tuple<double, string>>();
            var balconyX = new List<double>();
            string type = null, layer = null;
            double x = 0;
            for (int i = 0; i + 1 < lines.Count; i += 2)
            {
                if (lines[i] == "0") { type = lines[i + 1]; layer = null; }
                else if (lines[i] == "8") layer = lines[i + 1];
                else if (lines[i] == "10")
                {
                    x = double.Parse(lines[i + 1], System.Globalization.CultureInfo.InvariantCulture);
                    if (type == "VERTEX" && layer == "S-ZONE-BALKON") balconyX.Add(x);
                }
                else if (lines[i] == "1" && type == "TEXT" && layer == "S-STORY" && lines[i + 1].StartsWith("STORY ")) sheets.Add(Tuple.Create(x, lines[i + 1]));
            }
            Assert.NotEmpty(sheets);
            foreach (var sheet in sheets)
            {
                // "STORY 2-4 H=3.2": the sheet stands for stories 2 to 4; sheets lie 25 m apart.
                int last = int.Parse(sheet.Item2.Split(' ')[1].Split('-').Last());
                Assert.True(last >= 3 == balconyX.Any(bx => bx >= sheet.Item1 && bx < sheet.Item1 + 25), sheet.Item2);
            }
        }
    }
}
