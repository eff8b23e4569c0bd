using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class ColPlan038Tests
    {
        static readonly string Plugin = HostRun.Plugin("eldafen.concrete.colplan");

        // Columns C1 and C2 (5 m apart), two stories of 3200, C40X40 (C25, fy 400): 8Φ20 (3 a face), Φ10@200, cover 40,
        // 2 legs; beams B30X50 at both levels, so the joint is 500 deep and the clear height 2700. Intermediate frame.
        //   lo = max(2700/6, 400, 450) = 450; s0 = min(8×20 160, 200, 400/2) = 160 → 150 (25 down), first tie 75.
        //   ld: cb = min(40+10+10, 140/2) = 60, Ktr = 40×157/(150×3) = 14, (60+14)/20 capped 2.5:
        //       0.4 × 0.9×400/√25 × 20 = 576; class B lap 749.
        //   Bars: lift 1 = 3200 + 749 → 395 cm; last lift 3200 - 40 + 12×20 → 340 (hook 24); starters 1000 - 50 + 749 + 240
        //     → 195; 8 bars × 2 columns = 16 each.
        //   Ties a lift: 3 + 3 in lo ((450-75)/150 + 1), 8 between (1800/200 - 1), 3 in the joint (500/150);
        //     + 3 in the footing (300/150 + 1) → 20 + 17 = 37 × 2 = 74; hoop 4×320 + 2×75 → 145 cm.
        //   Weight 16×(3.95 + 1.95 + 3.40)×2.466 + 74×1.45×0.617 = 433.1 kg.
        [Fact]
        public void Draws_the_column_sheet_with_its_bar_list()
        {
            var run = HostRun.Start(Plugin, HostRun.Model("038/model.EDB"),
                new Dictionary<string, object> { { "ProjectName", "P38" }, { "FoundationDepthMm", 1000 } });
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"], run.Log);
            Assert.Equal(4, (int)r["values"]["ColumnCount"]);
            Assert.Equal(0, (int)r["values"]["MismatchMembers"]);
            Assert.Equal(433.1, (double)r["values"]["SteelWeightKg"]);

            var type = Rows(r, "تیپ‌های مقطع ستون")[0];
            Assert.Equal(new[] { "C40X40", "40x40", "4", "8Φ20" }, type.Take(4));
            Assert.Equal(new[] { "450", "150", "8db" }, type.Skip(9).Take(3));
            Assert.Equal(new[] { "576", "B (1.3ld)", "749" }, type.Skip(16).Take(3));
            Assert.Equal(new[] { "1c|Φ20|395|—|16", "2c|Φ20|195|24|16", "3c|Φ20|340|24|16", "T1c خاموت|Φ10|145|8|74" },
                Rows(r, "لیستوفر ستون‌ها (همان جدولِ روی نقشه)").Select(x => string.Join("|", x.Take(5))));

            string drawing = Path.Combine(run.Output, "Drawings", "P38 - COLUMN DRAWINGS.dwg");
            Assert.Equal(drawing, (string)r["values"]["DrawingPath"]);
            var dxf = DrawingDxf.Read(drawing);
            Assert.Superset(new HashSet<string> { "FORG_COLUMN", "FORG_BAR", "FORG_TIE", "FORG_BEAM", "FORG_TABLE" }, new HashSet<string>(dxf.Layers));
            var texts = dxf.Texts.Select(t => t.Text).ToList();
            Assert.Contains("8%%c20 L=395", texts);
            Assert.Contains("STARTER 8%%c20 L=195", texts);
            Assert.Contains("(C1,C2)", texts);
            Assert.Contains("1c|20|395|-|16|155.9", dxf.Lines("FORG_TEXT"));
            Assert.Contains("T1c TIE|10|145|8|74|66.2", dxf.Lines("FORG_TEXT"));
            // 20 + 17 ties on the elevation of the one group that stands for both columns.
            Assert.True(dxf.Count("LINE", "FORG_TIE") >= 37);
        }

        // Special frame: hx 280 and Ash with 2 legs (2×78.5/(0.0105×320) = 47 < b/4 100) call for 3 legs a side
        // (hx 140, Ash spacing 70 → 50); outside lo min(6×20, 150) = 120 → 100. Ash = 0.3(160000/102400 - 1)·25/400.
        // Ties: 9 + 9 in lo ((450-25)/50 + 1), 17 between, 10 in the joint, 7 in the footing → 52 + 45 = 97 × 2 = 194
        // hoops and as many cross ties each way (320 + 2×75 → 50 cm). No combination gives no Pu: a warning.
        [Fact]
        public void Special_columns_get_more_legs_and_warn_without_pu()
        {
            var run = HostRun.Start(Plugin, HostRun.Model("038/model.EDB"),
                new Dictionary<string, object> { { "LateralSystemX", "قاب خمشی بتنی ویژه" } });
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.False((bool)r["passed"], run.Log);
            Assert.Equal("warning", (string)r["values"]["Status"]);
            var type = Rows(r, "تیپ‌های مقطع ستون")[0];
            Assert.Equal(new[] { "Φ10@100", "ویژه", "450", "50", "Ash", "140 / 350", "0.0105" }, type.Skip(7).Take(7));
            var tally = Rows(r, "لیستوفر ستون‌ها (همان جدولِ روی نقشه)").Select(x => string.Join("|", x.Take(5))).ToList();
            Assert.Contains("T1c خاموت|Φ10|145|8|194", tally);
            Assert.Contains("T2c سنجاقی|Φ10|50|8|388", tally);
            var messages = r["messages"].Select(m => (string)m).ToList();
            Assert.Contains(messages, m => m.Contains("C40X40 (legs 2x2->3x3, s 200->100)"));
            Assert.Contains(messages, m => m.Contains("Pu ِ ستون‌ها خوانده نشد"));
        }

        [Fact]
        public void Warns_without_a_column_design_table()
        {
            string model = HostRun.Model("038/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            ((JObject)o["Results"]).Remove("Concrete Column Design Summary - ACI 318-14");
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(Plugin, model);
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.False((bool)r["passed"]);
            Assert.Equal(4, (int)r["values"]["MismatchMembers"]);
            Assert.Contains("نتیجهٔ طراحیِ ستونِ ایتبس نیست", Rows(r, "مغایرتِ نقشه با مدل")[0][5]);
        }

        static List<string[]> Rows(JObject r, string title)
        {
            return r["tables"].First(t => (string)t["title"] == title)["rows"].Select(x => x.Select(c => (string)c).ToArray()).ToList();
        }
    }

    /// <summary>Layers, entities and texts of a DXF file that the AutoCAD stand-in saved.</summary>
    class DrawingDxf
    {
        public List<string> Layers = new List<string>();
        public List<(string Kind, string Layer)> Entities = new List<(string, string)>();
        public List<(string Layer, double X, double Y, double Height, string Text)> Texts = new List<(string, double, double, double, string)>();

        public static DrawingDxf Read(string path)
        {
            var d = new DrawingDxf();
            string[] l = File.ReadAllLines(path);
            bool entities = false;
            for (int i = 0; i + 1 < l.Length; i += 2)
            {
                if (l[i].Trim() != "0") continue;
                var f = new Dictionary<string, string>();
                for (int j = i + 2; j + 1 < l.Length && l[j].Trim() != "0"; j += 2) f[l[j].Trim()] = l[j + 1];
                if (l[i + 1] == "SECTION") entities = f.TryGetValue("2", out string s) && s == "ENTITIES";
                else if (l[i + 1] == "LAYER") d.Layers.Add(f["2"]);
                else if (entities && f.ContainsKey("8")) d.Entities.Add((l[i + 1], f["8"]));
                if (entities && l[i + 1] == "TEXT")
                    d.Texts.Add((f["8"], Num(f["10"]), Num(f["20"]), Num(f["40"]), f["1"]));
            }
            return d;
        }

        static double Num(string v) { return double.Parse(v, CultureInfo.InvariantCulture); }

        public int Count(string kind, string layer) { return Entities.Count(e => e.Kind == kind && e.Layer == layer); }

        /// <summary>The texts of a layer that stand on one line, joined left to right by "|".</summary>
        public List<string> Lines(string layer)
        {
            return Texts.Where(t => t.Layer == layer).GroupBy(t => System.Math.Round(t.Y, 3))
                .Select(g => string.Join("|", g.OrderBy(t => t.X).Select(t => t.Text))).ToList();
        }
    }
}
