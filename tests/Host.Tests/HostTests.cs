/*
 * Runs plugins through HostRun against test models and checks the JSON result each run returns.
 * The cases cover a lateral-brace check, a built-up section that must reach the saved model, and
 * four error paths: a profile missing from the catalog, a compile error, a banned call refused by
 * the code guard, and a missing model file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class HostTests
    {
        [Fact]
        public void LatBraceFlagsBeamsLongerThanTheAllowedUnbracedLength()
        {
            // The frame type and the slab top-brace flag given here are the inputs to the bracing
            // numbers worked out in the comments below.
            var run = HostRun.Start(HostRun.Plugin("eldafen.steel.latbrace"), HostRun.Model("011/model.EDB"),
                new Dictionary<string, object> { { "FrameType", "ویژه (SMF)" }, { "SlabProvidesTopBrace", true } });

            Assert.Equal("done", (string)run.Result["stage"]);
            Assert.True((bool)run.Result["ok"]);
            // IPE300 without fillets: A = 5188.06 mm², I22 = 6.0271e6 mm⁴ → ry = 34.084 mm;
            // Lb,max = 0.086·34.084·200000/240 = 2442.7 mm. B1 and B2 (6 m) are braced at mid-span by the
            // pinned B3 → Lb = 3.00 m > 2.44 m; B4 (2 m) passes; B3 is pinned and not checked.
            Assert.Equal(3, (int)run.Result["values"]["TotalBeams"]);
            // B1 and B2 are flagged. B4 passes and the pinned B3 is not checked, so only 2 of the
            // 3 beams are flagged.
            Assert.Equal(2, (int)run.Result["values"]["BeamsNeedingBraces"]);
            // Mr = Ry·Fy·Zx = 1.2·240·602098.4 = 1.7340e8 N·mm, ho = 300 − 10.7 = 289.3 mm → Pbr = 0.06·Mr/ho = 35.96 kN.
            Assert.Equal(35.96, (double)run.Result["values"]["MaxPbrKn"], 2);
            // The first result table's rows become string arrays, and column 1 holds the beam
            // label.
            var rows = run.Result["tables"][0]["rows"].Select(r => r.ToObject<string[]>()).ToList();
            var b1 = rows.Single(r => r[1] == "B1");
            // ceil(6000/2442.7) − 1 = 2 braces needed, one stands → 1 more; βbr = 10·Mr/(0.75·2442.7·289.3) = 3.27 kN/mm.
            Assert.Equal(new[] { "6.00", "3.00", "2.44", "1", "36.0", "3.27", "450" }, b1.Skip(3).Take(7).ToArray());
            // Column 6 is the count of braces still to add. It is "1" for B1 (2 needed, 1
            // standing) and "0" for B4, which passes.
            Assert.Equal("0", rows.Single(r => r[1] == "B4")[6]);
            // Flagged beams are expected to leave the report at "warning" rather than stopping the
            // run.
            Assert.Equal("warning", (string)run.Result["report"]["Status"]);
        }

        [Fact]
        public void LatBraceReportsAModelWithoutSteelBeams()
        {
            // Model 014 has no steel beams, so the run still reaches "done". It does not pass, and
            // its summary names steel beams.
            var run = HostRun.Start(HostRun.Plugin("eldafen.steel.latbrace"), HostRun.Model("014/model.EDB"));
            Assert.Equal("done", (string)run.Result["stage"]);
            Assert.False((bool)run.Result["passed"]);
            Assert.Contains("تیر فولادی", (string)run.Result["summary"]);
        }

        [Fact]
        public void SectionBuilderDefinesABoxAndTheSavedModelHoldsIt()
        {
            var run = HostRun.Start(HostRun.Plugin("eldafen.steel.sectionbuilder"), HostRun.Model("014/model.EDB"),
                new Dictionary<string, object> { { "ConfigType", "قوطی مرکب (BOX)" }, { "BoxDepthMm", 300 }, { "BoxWidthMm", 300 }, { "BoxThickMm", 10 } });

            Assert.True((bool)run.Result["passed"]);
            // The table is turned into a label-to-value map keyed on its Persian row labels, so
            // row order does not matter.
            var rows = run.Result["tables"][0]["rows"].Select(r => r.ToObject<string[]>()).ToDictionary(r => r[0], r => r[1]);
            // A = 300·300 − 280·280 = 11600 mm² = 116.00 cm²; 0.0116 m²·7850 = 91.06 kg/m;
            // I33 = (300·300³ − 280·280³)/12 = 1.62787e8 mm⁴ = 16278.7 cm⁴.
            Assert.Equal("BOX300x300x10", rows["نام مقطع"]);
            Assert.Equal("116.00", rows["مساحت مقطع (A)"]);
            Assert.Equal("91.06", rows["وزن واحد طول"]);
            Assert.Equal("16278.7", rows["ممان اینرسی قوی (I33)"]);

            // Reopening the saved model at the result's modelPath shows the box section was
            // written into its tables, not only reported.
            var saved = JObject.Parse(File.ReadAllText((string)run.Result["modelPath"]));
            var tube = (JObject)saved["Tables"]["Frame Section Property Definitions - Steel Box/Tube"];
            var fields = tube["Fields"].ToObject<List<string>>();
            // Field positions are looked up by name, so the test does not depend on column order.
            var row = tube["Rows"].Select(r => r.ToObject<string[]>()).Single(r => r[fields.IndexOf("Name")] == "BOX300x300x10");
            Assert.Equal("ST37", row[fields.IndexOf("Material")]);
            // The invariant culture makes the parse of t3 independent of the machine's decimal
            // separator.
            Assert.Equal(300, double.Parse(row[fields.IndexOf("t3")], System.Globalization.CultureInfo.InvariantCulture), 3);
        }

        // A base profile missing from the catalog is refused rather than built with IPE240's sizes.
        [Fact]
        public void SectionBuilderRefusesAProfileNotInTheCatalog()
        {
            var run = HostRun.Start(HostRun.Plugin("eldafen.steel.sectionbuilder"), HostRun.Model("014/model.EDB"),
                new Dictionary<string, object> { { "BaseProfile", "IPE400" } });
            Assert.False((bool)run.Result["passed"]);
            Assert.Contains("IPE400", (string)run.Result["summary"]);
        }

        [Fact]
        public void ACompileErrorGivesStageCompileWithTheError()
        {
            var run = HostRun.Start(HostRun.Data("broken"), HostRun.Model("014/model.EDB"));
            Assert.False((bool)run.Result["ok"]);
            Assert.Equal("compile", (string)run.Result["stage"]);
            var err = run.Result["errors"].Single();
            Assert.Equal("CS0103", (string)err["Code"]);
            Assert.Equal("Broken.cs", (string)err["File"]);
            Assert.Equal(4, (int)err["Line"]);
        }

        // guarded-info deletes through a FileInfo instance, whose text never names File.
        [Theory]
        [InlineData("guarded")]
        [InlineData("guarded-info")]
        public void CodeGuardRefusesABannedCall(string folder)
        {
            string model = HostRun.Model("014/model.EDB");
            var run = HostRun.Start(HostRun.Data(folder), model);
            Assert.Equal("compile", (string)run.Result["stage"]);
            // The guard's refusal shows up as one error with code "SEC" at the compile stage.
            Assert.Equal("SEC", (string)run.Result["errors"].Single()["Code"]);
            // The model file must still exist, so the refused delete never ran.
            Assert.True(File.Exists(model));
        }

        [Fact]
        public void AMissingModelGivesAnErrorResult()
        {
            // Even for a missing model, result.json is expected in the parent folder of
            // run.Output.
            var run = HostRun.Start(HostRun.Plugin("eldafen.steel.sectionbuilder"), "/nonexistent/Model.EDB");
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(run.Output), "result.json")));
            Assert.False((bool)run.Result["passed"]);
            Assert.Contains("فایلِ مدل برای اجرا آماده نشد", (string)run.Result["summary"]);
        }
    }
}
