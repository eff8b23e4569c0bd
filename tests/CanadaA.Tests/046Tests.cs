using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host.Tests;
using Xunit;

namespace CanadaA.Tests
{
    public class Drawings046Tests
    {
        static HostRun.Run Run(string model, object inputs = null)
        {
            return HostRun.Start(HostRun.Plugin("ca.drawings"), HostRun.Model(model), null, inputs, "ETABS.PluginHost.CA.exe");
        }

        /// <summary>An ASCII DXF as (group code, value) pairs.</summary>
        static List<KeyValuePair<string, string>> Dxf(string path)
        {
            var lines = File.ReadAllLines(path);
            Assert.Equal(0, lines.Length % 2);
            return Enumerable.Range(0, lines.Length / 2).Select(i => new KeyValuePair<string, string>(lines[2 * i].Trim(), lines[2 * i + 1])).ToList();
        }

        /// <summary>The text of every TEXT entity (group 1), and how many circles lie on a layer.</summary>
        static List<string> Texts(List<KeyValuePair<string, string>> dxf) { return dxf.Where(p => p.Key == "1").Select(p => p.Value).ToList(); }
        static int Circles(List<KeyValuePair<string, string>> dxf, string layer)
        {
            return Enumerable.Range(0, dxf.Count - 1).Count(i => dxf[i].Key == "0" && dxf[i].Value == "CIRCLE" && dxf[i + 1].Value == layer);
        }

        [Fact]
        public void DrawingsWriteScheduleSheetsFromDesignResults()
        {
            var run = Run("046/model.EDB", new Dictionary<string, object> { { "caProvince", "QC" }, { "caSC", "SC4" } });
            Assert.Equal("done", (string)run.Result["stage"]);
            var v = run.Result["values"];
            Assert.Equal(5, (int)v["caDrawingsSheetCount"]);
            Assert.True(File.Exists(Path.Combine(run.Output, "CA-Structural-Schedules.html")));
            Assert.Contains("Quebec Construction Code (NBC 2020) + CSA A23.3-19 + CSA A23.1 + CSA G30.18 | Seismic Category: SC4", (string)run.Result["messages"][0]);

            // C1 500x500, As = 3600 mm2: 4-35M scores (4000 − 3600)/3600 + 0.08 = 0.19 < 20M 0.24, 25M 0.27, 30M 0.29;
            // hoops s_o = min(500/4, 6·35.7, 100) = 100, s_mid = min(16·35.7, 250, 250) = 250.
            var s101 = Dxf(Path.Combine(run.Output, "S101-Column-Schedule.dxf"));
            Assert.Equal(new[] { "SECTION", "HEADER" }, new[] { s101[0].Value, s101[1].Value });
            Assert.Equal("EOF", s101.Last().Value);
            Assert.Contains("500x500 | 35MPa | 4-35M | 10M@100/250", Texts(s101));
            Assert.Equal(4, Circles(s101, "S-REBAR"));
            // B1 400x600, 7.2 m (from its points): top L/M/R 1500/400/1300 → 25M: 3 / max(400, 0.2·√35·400·600/400 = 710) → 2 / 3;
            // bottom 1100 → 4-20M; d = 540, s_o = min(200/0.9, 540/4, 150) = 135 → 125, s_mid = 250.
            Assert.Equal(new[] { "3-25M", "2-25M", "3-25M", "4-20M CONT.", "10M @ 125 / 250 c/c" },
                Texts(Dxf(Path.Combine(run.Output, "S102-Beam-Schedule.dxf"))).SkipWhile(t => t != "400x600").Skip(1).Take(5).ToArray());
            // P1: ρ 0.6 % > 0.55 % → 20M, s = 2·300·1000/(0.006·300·1000) = 333 → 300; l_bz = 0.15·4500 = 675 → 700 mm.
            // S1: ADiag 2600 mm2 → ceil(2600/500) = 6-25M diagonal bundles.
            var s103 = Texts(Dxf(Path.Combine(run.Output, "S103-ShearWall-Schedule.dxf")));
            Assert.Contains("20M @ 300 c/c E.W. E.F.", s103);
            Assert.Contains("6-20M + 10M @ 100 c/c hoops over 700 mm (Cl. 21.5.7)", s103);
            Assert.Contains("DIAG: 6-25M / bundle (Cl. 21.5.8.2)", s103);
            // F1: FZ 8000/4 marks = 2000 kN, Pf = 1.15·2000 = 2300, √(2300/300) = 2.77 m → 2800, t = 560 → 600.
            // F2: 0.7·2000 = 1400, √(1400/300) = 2.16 m → 2200, t 450. WF1: 4500 + 1600 → 6200, V 900 > 100 → 2800 wide, 800 thick.
            var s104 = Texts(Dxf(Path.Combine(run.Output, "S104-Foundation-Schedule.dxf")));
            Assert.Contains("2800x2800x600", s104);
            Assert.Contains("2200x2200x450", s104);
            Assert.Contains("6200x2800x800", s104);
            // Bar mass: columns 4·4.6·7.85 + 25·1.98·0.785 = 183.3; beams 3·8.28·3.925 + 4·7.92·2.355 + 44·1.97·0.785 = 240.1;
            // walls (15·4.6 + 13.33·4.95)·2·2.355 + 12·4.8·2.355 = 771.5; footings F1 398.8 + F2 164.1 + WF1 1177.4 = 1740.4.
            Assert.Equal(2935.3, (double)v["caEstRebarKg"], 1);
        }

        [Fact]
        public void DrawingsWithoutDesignTablesReportNoLiveRowsAndDrawTemplates()
        {
            var run = Run("empty/model.EDB");
            Assert.Equal("done", (string)run.Result["stage"]);
            Assert.Contains("ETABS 22 live data read: 1 stories, 0 column rows, 0 beam rows, 0 pier rows, 0 spandrel rows.", run.Result["messages"].Select(m => (string)m));
            Assert.Contains("C1 (TYP)", Texts(Dxf(Path.Combine(run.Output, "S101-Column-Schedule.dxf"))));
        }
    }
}
