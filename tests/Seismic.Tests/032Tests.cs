using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class Rho032Tests
    {
        const string Id = "eldafen.seismic.rho";

        static Dictionary<string, object> Form() => new Dictionary<string, object>
        {
            ["Code2800Edition"] = 5, ["ImportanceGroup"] = "3", ["SiteClass"] = "III", ["Ss"] = 1.0, ["S1"] = 0.4,
        };

        static double Num(JToken t) => double.Parse((string)t, CultureInfo.InvariantCulture);

        // combo/case → factor
        static Dictionary<string, double> Terms(JObject model) =>
            model["Tables"]["Load Combination Definitions"]["Rows"].ToDictionary(r => (string)r[0] + "/" + (string)r[2], r => Num(r[3]));

        // Hand figures (2800 ed. 5, group 3, site III, Ss 1.0, S1 0.4): SD1 = 0.56 > 0.4 -> SDC 2, required rho 1.2.
        // Frame 10 x 6 m (X: 2 lines x 2 bays, Y: 3 lines x 1 bay), stories 3 m, pinned bases, CM (5, 3) m.
        // Beam 300x500, d = 450, As 800 top/bottom, fy 400, f'c 25: a = 320000/6375 = 50.2, Mn = 320000(450 - 25.1) = 135.97 kN.m.
        // Columns 600x600 (Mn ~ 650-700 kN.m) never govern, so per floor each beam gives 2Mn shared by the columns it meets:
        // X Story1 V = 4Mn/3 m = 181.29 kN (roof beams count fully: Story2 = (4Mn + 8Mn)/3 m = 543.87 kN);
        // removing one floor-1 X beam leaves 3Mn -> 25.0 % <= 35 %; bays 2 / 2; TIR 1.12 (EXP/EXN only) -> rho X = 1.0
        // after two reanalyses (one beam each side of the CM) -> AnalysesRun 3.
        // Y: only Story1 qualifies (200/600 = 33 % above); wall W1 6 m x 200: hw/lw = 0.5, ac = 0.25,
        // Vn = 1.2e6 (0.25*5 + 0.0025*400) = 2700 kN; bays 1 beam / 1 beam + floor(6/3) = 3 -> fails, rho Y = 1.2.
        // Combos: kX = 1.0/1.0, kY = 1.2/1.0 -> C1 EY 0.3 -> 0.36, C2 EY 1.0 -> 1.2, OM (EX 2.5 = Omega0) untouched.
        [Fact]
        public void RhoPerDirectionFollows2800AndIsWrittenIntoCombos()
        {
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("032/model.EDB"), Form());
            Assert.True(run.Result != null, run.Log);
            Assert.True((bool)run.Result["ok"], run.Log);
            Assert.Equal("done", (string)run.Result["stage"]);
            var v = run.Result["values"];
            Assert.Equal(2, (int)v["SeismicDesignCategory"]);
            Assert.Equal(1.2, (double)v["RequiredRho"], 3);
            Assert.Equal(1.0, (double)v["RhoX"], 3);
            Assert.Equal(1.2, (double)v["RhoY"], 3);
            Assert.Equal(1.2, (double)v["Rho"], 3);
            Assert.Equal(3, (int)v["AnalysesRun"]);
            Assert.Equal("Story1", (string)v["CriticalStory"]);

            var strength = File.ReadAllLines(Path.Combine(run.Output, "06_story_strength.csv")).Skip(1)
                .ToDictionary(l => l.Split(',')[0].Trim('\uFEFF'), l => l.Split(',').Skip(1).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray());
            Assert.Equal(181291.5, strength["Story1"][1], 1.0);
            Assert.Equal(543874.5, strength["Story2"][1], 1.0);
            Assert.Equal(2700000, strength["Story1"][6], 1.0);

            var reasons = run.Result["tables"][0]["rows"].Select(r => (string)r[1]).ToList();
            Assert.Contains(reasons, r => r.Contains("امتداد X") && r.Contains("25.0٪") && r.Contains("ρ = ۱٫۰"));
            Assert.Contains(reasons, r => r.Contains("امتداد Y") && r.Contains("(1 و 3 دهانه)"));
            Assert.Contains(run.Result["messages"], m => ((string)m).StartsWith("1 ستون از 12"));

            var model = JObject.Parse(File.ReadAllText((string)run.Result["modelPath"]));
            var terms = Terms(model);
            Assert.Equal(1.0, terms["C1/EX"], 6);
            Assert.Equal(0.36, terms["C1/EY"], 6);
            Assert.Equal(1.2, terms["C2/EY"], 6);
            Assert.Equal(0.3, terms["C2/EX"], 6);
            Assert.Equal(2.5, terms["OM/EX"], 6);
            Assert.Equal(1.2, Num(model["Tables"]["Concrete Frame Design Preferences - ACI 318-14"]["Rows"][0][1]), 6);
        }

        // Template combos at 1.1 match no code level (1.0/1.2/1.3), so the control asks; the reply 1.1 scales
        // by rho/1.1: C1 EX 1.1 -> 1.0, EY 0.33 -> 0.36; C2 EY 1.1 -> 1.2, EX 0.33 -> 0.3; Design System Rho stays 1.
        [Fact]
        public void UnknownTemplateRhoIsAskedAndTheReplyScalesTheCombos()
        {
            string path = HostRun.Model("032/model.EDB");
            var m = JObject.Parse(File.ReadAllText(path));
            foreach (var r in m["Tables"]["Load Combination Definitions"]["Rows"])
                if ((string)r[0] != "OM" && (string)r[2] != "Dead" && (string)r[2] != "Live") r[3] = Num(r[3]) * 1.1;
            File.WriteAllText(path, m.ToString());
            var form = Form();
            form["KeepTemplateSettings"] = true;

            var pauses = new List<JObject>();
            var result = HostRun.Start(HostRun.Plugin(Id), path, form, onPause: line =>
            {
                var q = JObject.Parse(line.Substring("⏸PAUSE ".Length));
                pauses.Add(q);
                File.WriteAllText((string)q["reply"], "1.1");
            }).Result;
            var pause = Assert.Single(pauses);
            Assert.Equal("rho", (string)pause["kind"]);
            Assert.Equal(1.2, (double)pause["rhoY"], 3);
            Assert.True((bool)result["ok"], result.ToString());

            var model = JObject.Parse(File.ReadAllText((string)result["modelPath"]));
            var terms = Terms(model);
            Assert.Equal(1.0, terms["C1/EX"], 6);
            Assert.Equal(0.36, terms["C1/EY"], 6);
            Assert.Equal(1.2, terms["C2/EY"], 6);
            Assert.Equal(0.3, terms["C2/EX"], 6);
            Assert.Equal(1.0, Num(model["Tables"]["Concrete Frame Design Preferences - ACI 318-14"]["Rows"][0][1]), 6);
        }

        // Edition 4, clause 3-3-2-3-a: 2 stories, H = 6 m (< 3 stories or < 10 m) -> exempt, rho 1.0 without members or removal.
        [Fact]
        public void Edition4ShortBuildingIsExempt()
        {
            var form = Form();
            form["Code2800Edition"] = 4;
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("032/model.EDB"), form);
            Assert.True(run.Result != null, run.Log);
            var v = run.Result["values"];
            Assert.Equal(1, (int)v["RhoExempt"]);
            Assert.Equal(1.0, (double)v["Rho"], 3);
            Assert.Equal(1, (int)v["AnalysesRun"]);
            Assert.False(File.Exists(Path.Combine(run.Output, "05_capacities.csv")));
        }

        [Fact]
        public void MissingStoryForcesIsReportedNotPassed()
        {
            string path = HostRun.Model("032/model.EDB");
            var m = JObject.Parse(File.ReadAllText(path));
            ((JObject)m["Results"]).Remove("Story Forces");
            File.WriteAllText(path, m.ToString());
            var run = HostRun.Start(HostRun.Plugin(Id), path, Form());
            Assert.True(run.Result != null, run.Log);
            Assert.False((bool)run.Result["passed"], run.Log);
            Assert.Contains("Story Forces", (string)run.Result["summary"]);
        }
    }
}
