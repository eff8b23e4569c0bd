using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class FoundationPlan066Tests
    {
        static readonly string Plugin = HostRun.Plugin("eldafen.foundationplan");

        // ETABS model: FTG500 (Footing, h 500) pads under C1 (0, 0), 2000 × 2000, and C2 (6000, 0), 2000 × 3000; one column
        // each and two-way (3000 ≤ 2·2000) → ISOLATED: F1 2000 × 2000, F2 3000 × 2000. Tie beam GB1 GB30X50 C1–C2, 6.00 m.
        // As,min = 0.0018·1000·500 = 900 mm²/m; Φ16 (201.1 mm²) → 223 → 220; cap two-way min(2·500, 350) = 350; form 150 → s 150.
        // Across 2000: floor((2000 − 2·75)/150) + 1 = 13 bars, across 3000: floor(2850/150) + 1 = 20; a bar 2000 long is cut
        // 2000 − 150 + 2·12·16 = 2234 → 2300, 3000 long 3234 → 3300. Top and bottom: F1 4·13·2.3 = 119.6 m,
        // F2 2·(13·3.3 + 20·2.3) = 177.8 m; 297.4 m · 1.578 kg/m = 469.4 kg.
        // F2: β = 1.5, γs = 2/2.5 = 0.800 → ceil(0.8·20) = 16 of its 20 short-direction bars in the central 2000 band.
        // A special moment frame makes the structure ductile: dowel hoops 300 mm into the footing (9-20-9-2-3).
        [Fact]
        public void Draws_the_footings_of_an_ETABS_model_with_their_minimum_mesh()
        {
            var run = HostRun.Start(Plugin, HostRun.Model("066/model.EDB"),
                new Dictionary<string, object> { { "ProjectName", "P66" }, { "LateralSystemX", "قاب خمشی بتنی ویژه" } });
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"], (string)r["summary"]);
            var v = r["values"];
            Assert.Equal(2, (int)v["FoundationPanelCount"]);
            Assert.Equal(2, (int)v["FoundationTypeCount"]);
            Assert.Equal(469.4, (double)v["SteelWeightKg"]);
            Assert.Equal(new[] { "F1", "FTG500", "ISOLATED FOOTING", "2000", "2000", "500", "1", "900", "350", "—", "—" }, Row(r, "تیپ‌های شالوده", 0));
            Assert.Equal(new[] { "F2", "FTG500", "ISOLATED FOOTING", "3000", "2000", "500", "1", "900", "350", "0.800", "—" }, Row(r, "تیپ‌های شالوده", 1));
            Assert.Equal(new[] { "GB1", "GB30X50", "300", "500", "6.00" }, Row(r, "شناژهای ترازِ پایه", 0));
            var schedule = r["tables"].Single(t => (string)t["title"] == "FOUNDATION BAR SCHEDULE")["rows"]
                .Select(x => string.Join("|", new[] { 1, 2, 3, 4, 5, 9 }.Select(i => (string)x[i]))).ToList();
            Assert.Equal(8, schedule.Count);
            Assert.Contains("F1|U-BAR|16|2300|13|BOTTOM MIN MESH ALONG LONG SIDE", schedule);
            Assert.Contains("F2|U-BAR|16|3300|13|TOP MIN MESH ALONG LONG SIDE", schedule);
            Assert.Contains("F2|U-BAR|16|2300|20|BOTTOM MIN MESH ALONG SHORT SIDE", schedule);

            string drawing = Path.Combine(run.Output, "Drawings", "P66 - FOUNDATION DRAWINGS.dwg");
            Assert.Equal(drawing, (string)v["DrawingPath"]);
            var texts = File.ReadAllLines(drawing);
            Assert.Contains("200x300 H=50", texts);
            Assert.Contains("F2 - ISOLATED FOOTING (1 No.)", texts);
            Assert.Contains("BOT %%c16@15 (MIN) BOTH WAYS", texts);
            Assert.Contains("GB1 30x50", texts);
            Assert.Contains("gamma_s = 2/(beta+1) = 0.800: 16 OF 20 BARS IN THE CENTRAL BAND 200 cm", texts);
            Assert.Contains("COLUMN HOOPS CONTINUED 300 mm INTO THE FOOTING (9-20-9-2-3)", texts);
        }

        // 010 designs the pad of pad.EDB's one column (its own model, see 010Tests): P1 2.50 × 2.50 × 0.45 m on the column at
        // (0, 0), strips P1-X and P1-Y 2.50 wide, saved as pad-FND.FDB in kN and m beside pad-FND-punching.csv (0.84 from
        // equilibrium); its SafeModelPath is handed on as a pack does, and 066 reads the FDB in N and mm: F1 2500 × 2500 × 450,
        // drawn B=250 h=45 (cm). Strip design under R002: q = 1522.7/6.25 = 243.6, net up (243.6 − 1.2·11.025)·2.5·1.25 = 720 kN
        // at 0.625 → Mu = 450 kN·m on b 2.5, d 0.45 − 0.075 − 0.01 = 0.365: bottom As 3555 mm² at mid-span.
        // As,min = 0.0018·1000·450 = 810, cap 350: Φ16 → 248 → mesh @200. The isolated pad takes the strip demand in its
        // mesh: 3555/2.5 m = 1422 mm²/m > 810; Φ16 → 141 → 100, Φ18 (254.5) → 179 → 150: bottom 16Φ18@150 each way
        // (floor(2350/150) + 1), L = 2350 + 2·12·18 = 2782 → 278 cm. Top keeps 810: 13Φ16@200 (floor(2400/200) + 1), L 278.
        [Fact]
        public void Draws_the_SAFE_foundation_handed_on_by_the_foundation_design()
        {
            string model = HostRun.Model("066/pad.EDB");
            string safe = Path.Combine(HostRun.HostDir, "SAFEv1.dll");
            var design = HostRun.Start(HostRun.Plugin("eldafen.foundationdesign"), model, new Dictionary<string, object>
                { { "AllowableBearing", 200 }, { "SubgradeModulus", 20000 }, { "safePath", safe } });
            Assert.True(design.Result != null && (bool)design.Result["ok"], design.Log);
            string fdb = (string)design.Result["values"]["SafeModelPath"];
            Environment.SetEnvironmentVariable("SAFE_EXE", safe);
            var run = HostRun.Start(Plugin, model, new Dictionary<string, object> { { "ProjectName", "P66" } },
                new Dictionary<string, object> { { "SafeModelPath", fdb } });
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"], (string)r["summary"]);
            var v = r["values"];
            Assert.Equal(fdb, (string)v["SafeModelPath"]);
            Assert.Equal(1, (int)v["FoundationPanelCount"]);
            Assert.Equal(2, (int)v["SafeStripsDrawn"]);
            Assert.Equal(0, (int)v["ColumnsOutsideFooting"]);
            Assert.Equal(new[] { "2500", "2500", "450", "1", "810", "350" }, Row(r, "تیپ‌های شالوده", 0).Skip(3).Take(6).ToArray());
            var bars = r["tables"].Single(t => ((string)t["title"]).StartsWith("میلگردِ شالوده"))["rows"].Select(x => (string)x[1] + (string)x[2] + " " + (string)x[3]).ToList();
            Assert.Equal(new[] { "پایینX CONT 16T18@15 L=278 HOOK", "پایینY CONT 16T18@15 L=278 HOOK",
                                 "بالاX CONT 13T16@20 L=278 HOOK", "بالاY CONT 13T16@20 L=278 HOOK" }, bars);
            Assert.Equal(new[] { "1", "0", "0", "Interior", "0.84", "OK", "0.84", "—" }, Row(r, "برشِ پانچ — کنترلِ «طراحیِ فونداسیون»", 0));
            Assert.Equal("فقط CONT", Row(r, "نوارهای طراحیِ SAFE", 0)[3]);

            var texts = File.ReadAllLines((string)v["DrawingPath"]);
            Assert.Contains("F1 - FOOTING  B=250  h=45  (1 No.)  1:20", texts);
            Assert.Equal(2, texts.Count(l => l == "16%%c18@15"));
            Assert.Equal(2, texts.Count(l => l == "13%%c16@20"));
            Assert.Contains("P1-X - ISOLATED FOOTING - IN MESH", texts);
        }

        // A strip footing chosen in the form (strip-FND.FDB): S1 8000 × 2000 × 600 on two columns; 4 > 2 → one-way, short side
        // 2000 < 3000 → no mat. As,min 1080, cap min(3·600, 350) = 350: Φ16 → 186 → mesh @150 = 1340 mm²/m, 2681 over strip
        // SA (2000 wide); ADD only above 1.02·2681 = 2734. SA span 0–6000: bottom 3000 over 0–1800 and 4200–6000: need 319 →
        // 2Φ16, band 1850/2 = 925 → 2·150 = 300 → floor(1850/300) + 1 = 7: ADD 7T16@30 L=180 twice; top 4000 over 1200–4800:
        // need 1319 → 7Φ16, 264 → 150 → 13: ADD 13T16@15 L=360. SB runs across the strip footing: transverse, CONT only.
        // SAFE did not calculate the punching at point 6; the file's name is not the model's.
        [Fact]
        public void Adds_strip_design_steel_beyond_the_mesh_of_a_strip_footing()
        {
            string fdb = HostRun.Model("066/strip-FND.FDB");
            Environment.SetEnvironmentVariable("SAFE_EXE", Path.Combine(HostRun.HostDir, "SAFEv1.dll"));
            var run = HostRun.Start(Plugin, HostRun.Model("066/model.EDB"), new Dictionary<string, object> { { "SafeModelPath", fdb } });
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["passed"], (string)r["summary"]);
            Assert.Equal("warning", (string)r["values"]["Status"]);
            Assert.Equal(1, (int)r["values"]["SafeStripsWithAdd"]);
            Assert.Equal("STRIP FOOTING", Row(r, "تیپ‌های شالوده", 0)[2]);
            var add = r["tables"].Single(t => ((string)t["title"]).StartsWith("میلگردِ شالوده"))["rows"]
                .Where(x => (string)x[4] == "SA").Select(x => (string)x[1] + " " + (string)x[3]).ToList();
            Assert.Equal(new[] { "پایین ADD 7T16@30 L=180", "پایین ADD 7T16@30 L=180", "بالا ADD 13T16@15 L=360" }, add);
            Assert.Equal(new[] { "SB", "B", "1", "فقط CONT" }, Row(r, "نوارهای طراحیِ SAFE", 1).Take(4).ToArray());
            var messages = r["messages"].Select(m => (string)m).ToList();
            Assert.Contains(messages, m => m.StartsWith("⚠ **SAFE برشِ پانچ را در 1 ستون حساب نکرد**"));
            Assert.Contains(messages, m => m.StartsWith("⚠ **نامِ فایلِ SAFE (strip-FND.FDB) با مدلِ ایتبس (model.EDB) یکی نیست.**"));
            Assert.Equal(2, File.ReadAllLines((string)r["values"]["DrawingPath"]).Count(l => l == "7%%c16@30"));
        }

        // Outside a project's steps the FDB is found by the model's name among earlier runs (APP_RUNS_ROOT); one written an
        // hour before the model was saved is no longer the model's foundation: the run warns and does not pass.
        [Fact]
        public void Warns_when_the_SAFE_model_is_found_by_name_and_older_than_the_model()
        {
            string model = HostRun.Model("066/model.EDB");
            string runs = Path.Combine(Path.GetDirectoryName(model), "runs");
            string fdb = Path.Combine(runs, "earlier", "model-FND.FDB");
            Directory.CreateDirectory(Path.GetDirectoryName(fdb));
            File.Copy(HostRun.Data("066/strip-FND.FDB"), fdb);
            File.SetLastWriteTimeUtc(fdb, File.GetLastWriteTimeUtc(model).AddHours(-1));
            Environment.SetEnvironmentVariable("SAFE_EXE", Path.Combine(HostRun.HostDir, "SAFEv1.dll"));
            Environment.SetEnvironmentVariable("APP_RUNS_ROOT", runs);
            HostRun.Run run;
            try { run = HostRun.Start(Plugin, model); }
            finally { Environment.SetEnvironmentVariable("APP_RUNS_ROOT", null); }
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.False((bool)r["passed"]);
            Assert.Equal(fdb, (string)r["values"]["SafeModelPath"]);
            Assert.Equal("warning", (string)r["values"]["Status"]);
            var messages = r["messages"].Select(m => (string)m).ToList();
            Assert.Contains(messages, m => m.StartsWith("⚠ **مدلِ SAFE ِ پی فقط با نامِ فایلِ مدل پیدا شد**"));
            Assert.Contains(messages, m => m.StartsWith("⚠ **مدلِ ایتبس بعد از طراحیِ پی ذخیره شده است**"));
        }

        [Fact]
        public void Fails_on_a_model_without_footings_columns_or_tie_beams()
        {
            string model = HostRun.Model("066/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            foreach (string t in new[] { "Floor Object Connectivity", "Column Object Connectivity", "Beam Object Connectivity" })
                ((JObject)o["Tables"]).Remove(t);
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(Plugin, model);
            Assert.True(run.Result != null, run.Log);
            Assert.False((bool)run.Result["passed"]);
            Assert.StartsWith("نه شالوده‌ای در مدل پیدا شد", (string)run.Result["summary"]);
            Assert.False(Directory.Exists(Path.Combine(run.Output, "Drawings")));
        }

        /// <summary>A row of the result table whose title starts so.</summary>
        static string[] Row(JObject r, string title, int row)
        {
            return r["tables"].First(t => ((string)t["title"]).StartsWith(title))["rows"][row].Select(c => (string)c).ToArray();
        }
    }
}
