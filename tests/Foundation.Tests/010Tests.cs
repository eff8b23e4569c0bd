using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class FoundationDesign010Tests
    {
        static readonly string Plugin = HostRun.Plugin("eldafen.foundationdesign");

        // One column C50X50 (C25) at the origin: A1 = D + L gives 1100 kN, U1 = 1.2D + 1.6L gives 1440 kN.
        // qa = 200, ks = 20000. Pad √(1100/200) = 2.345 → 2.35 m. Thickness from punching: b0·t ≥ 1440e3/(0.2475·5)
        // = 1.164e6 mm² → t = 0.35 (3400·350), + 0.095 → 0.45 m.
        // Round 1: q = 1100/2.35² + 24.5·0.45 = 199.2 + 11.0 = 210.2 > 200 (1.05) → side 2.35·√1.051·1.02 → 2.50 m.
        // Round 2: q = 1100/6.25 + 11.025 = 187.0 (0.935). Punching under U1, d = 0.45 − 0.075 − 0.02 = 0.355:
        // b0 = 4·0.855 = 3.42, qu = 1440/6.25 + 1.2·11.025 = 243.6, Vu = 1440 − 243.6·0.855² = 1262 kN,
        // vu = 1262/(3.42·0.355) = 1039, φvc = 0.75·0.33·√25·1000 = 1238 → 0.84. Settlement 187.0/20000 = 9.4 mm.
        [Fact]
        public void Designs_a_pad_in_SAFE_from_the_reactions()
        {
            var run = HostRun.Start(Plugin, HostRun.Model("010/model.EDB"), new Dictionary<string, object>
            {
                { "AllowableBearing", 200 }, { "SubgradeModulus", 20000 }, { "safePath", Path.Combine(HostRun.HostDir, "SAFEv1.dll") }
            });
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"], (string)r["summary"]);
            var v = r["values"];
            Assert.Equal("isolated", (string)v["FoundationType"]);
            Assert.Equal(450, (double)v["FoundationThicknessMm"]);
            Assert.Equal(187.0, (double)v["SoilPressureMax"]);
            Assert.Equal(0.935, (double)v["SoilRatioMax"]);
            Assert.Equal(0.84, (double)v["PunchingRatioMax"]);
            Assert.Equal(9.4, (double)v["SettlementMaxMm"]);
            Assert.Equal(2, (int)v["AnalysesRun"]);
            Assert.True((bool)v["TransferOk"]);
            var loop = r["tables"].Single(t => (string)t["title"] == "حلقهٔ همگرایی")["rows"];
            Assert.Equal("1.05", (string)loop[0][3]);
            Assert.Equal("0.94", (string)loop[1][3]);
            var geometry = r["tables"].Single(t => ((string)t["title"]).StartsWith("هندسهٔ شالوده"))["rows"].Single();
            Assert.Equal("2.50 × 2.50", (string)geometry[4]);

            string fdb = Path.Combine(run.Output, "model-FND.FDB");
            Assert.Equal(fdb, (string)v["SafeModelPath"]);
            var slab = JObject.Parse(File.ReadAllText(fdb))["Tables"]["Slab Property Definitions"]["Rows"].Single();
            Assert.Equal(new[] { "FOOTING", "Footing", "0.45", "CONC" }, slab.Select(c => (string)c).ToArray());
            var punch = File.ReadAllLines(Path.Combine(run.Output, "model-FND-punching.csv"));
            Assert.StartsWith("1,0.000,0.000,Interior,Interior,0.840,OK,U1,", punch[1]);
            Assert.True(File.Exists(Path.Combine(run.Output, "model-FND-shear.csv")));
        }

        // The user's pad (base.FDB: 2.50 × 2.50 × 0.45 = 2.8 m³) bears 187 kN/m² in service (R001) and 243.6 under the
        // design case R002. Dominance caps the thickness at 0.45 and keeps the soil limit at qa, since 187 < 200:
        // the pad still grows to 2.50 m in round 2 as above.
        [Fact]
        public void Dominance_takes_the_soil_limit_from_the_baselines_service_pressure()
        {
            var run = HostRun.Start(Plugin, HostRun.Model("010/model.EDB"), new Dictionary<string, object>
            {
                { "AllowableBearing", 200 }, { "SubgradeModulus", 20000 }, { "safePath", Path.Combine(HostRun.HostDir, "SAFEv1.dll") },
                { "OptimizationMode", "dominance" }, { "UserBaselineFdb", HostRun.Data("010/base.FDB") }
            });
            Assert.True(run.Result != null, run.Log);
            var v = run.Result["values"];
            Assert.Equal("max", (string)v["ThicknessMode"]);
            Assert.Equal(0.935, (double)v["SoilRatioMax"]);
            Assert.Contains("ضخامت 450 → 450 mm، بتن 2.8 → 2.8 m³", (string)run.Result["summary"]);
        }

        // The same pad on tables that spell "UniqueName" (the ETABS stand-in's own schema): reactions and column sizes are read.
        [Fact]
        public void Reads_tables_that_spell_UniqueName()
        {
            string model = HostRun.Model("010/model.EDB");
            File.WriteAllText(model, File.ReadAllText(model).Replace("\"Unique Name\"", "\"UniqueName\""));
            var run = HostRun.Start(Plugin, model, new Dictionary<string, object>
            {
                { "AllowableBearing", 200 }, { "SubgradeModulus", 20000 }, { "safePath", Path.Combine(HostRun.HostDir, "SAFEv1.dll") }
            });
            Assert.True(run.Result != null, run.Log);
            Assert.True((bool)run.Result["passed"], run.Log);
            Assert.Equal(0.84, (double)run.Result["values"]["PunchingRatioMax"]);
        }

        // Two columns 5 m apart on one strip footing 0.70 m wide, h fixed at 400 (d = 305): Vu = 526 kN needs
        // Vs = 526/0.75 − 0.17·√25·700·305 = 520 kN > 0.33·√25·700·305 = 352 kN, so s ≤ d/4 = 76 < 100 mm:
        // no stirrup fits, and the strip keeps its plain-concrete ratio 2.61, not OK.
        [Fact]
        public void Fails_a_strip_footing_where_no_stirrup_fits()
        {
            var run = HostRun.Start(Plugin, HostRun.Model("010/strip.EDB"), new Dictionary<string, object>
            {
                { "AllowableBearing", 500 }, { "SubgradeModulus", 20000 }, { "safePath", Path.Combine(HostRun.HostDir, "SAFEv1.dll") },
                { "ThicknessMode", "ثابت" }, { "ThicknessMm", 400 }
            });
            Assert.True(run.Result != null, run.Log);
            Assert.False((bool)run.Result["passed"]);
            var row = run.Result["tables"].Single(t => ((string)t["title"]).StartsWith("برشِ یک‌طرفه"))["rows"].Single();
            Assert.Equal(new[] { "526", "⚠ با Φ20@100 هم کافی نیست", "2.61", "NG" }, new[] { (string)row[1], (string)row[6], (string)row[8], (string)row[9] });
        }

        [Fact]
        public void Stops_when_SAFE_is_not_found()
        {
            var run = HostRun.Start(Plugin, HostRun.Model("010/model.EDB"), new Dictionary<string, object>
            {
                { "AllowableBearing", 200 }, { "SubgradeModulus", 20000 }, { "safePath", Path.Combine(HostRun.HostDir, "SAFE.exe") }
            });
            Assert.True(run.Result != null, run.Log);
            Assert.False((bool)run.Result["ok"]);
            Assert.Contains("SAFE.exe", (string)run.Result["summary"]);
            Assert.False(File.Exists(Path.Combine(run.Output, "model-FND.FDB")));
        }
    }
}
