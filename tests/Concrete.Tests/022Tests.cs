using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class JointShear022Tests
    {
        static readonly string Plugin = HostRun.Plugin("eldafen.concrete.jointshear");

        static JToken SavedTables(string output)
        {
            return JObject.Parse(File.ReadAllText(Directory.GetFiles(output, "Boroshe_*.EDB").Single()))["Tables"];
        }

        // Special frame (form default): φ joint shear 0.85 in ACI 318-19, whose preferences held 0.75 before the run.
        // JS ratios: C1/Story2 (frame 2) 1.30/0.90 > 1.0; C1/Story1 0.80/0.70 passes; C2/Story1 (frame 3) 1.50/1.20, but its
        // axis stands at x = 4 m, the end of wall W1 (4→6 m, y 0): exempt. Frame 2 C40X40 → next larger C50X50
        // (JS ≈ 1.30·160000/250000 = 0.83) and frame 1 below follows to C50X50. The stand-in's results do not change, so
        // the re-check (analysis 2) still reads 1.30 and round 2 finds no larger section: 1 upgraded, 1 failed, 1 remaining.
        [Fact]
        public void Upgrades_the_overstressed_joint_column_and_exempts_the_wall_column()
        {
            var run = HostRun.Start(Plugin, HostRun.Model("022/model.EDB"));
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.False((bool)r["passed"]);
            Assert.Equal("1 ستون هنوز برشِ چشمهٔ بیش از حد دارد", (string)r["summary"]);
            var v = r["values"];
            Assert.Equal(new[] { 1, 1, 1, 2, 2 }, new[] { "TotalColumns", "UpgradedColumns", "FailedColumns", "TotalIterations", "AnalysesRun" }.Select(k => (int)v[k]).ToArray());
            Assert.Equal(0.75, (double)v["OriginalPhiJointShear"]);
            Assert.Equal("ACI 318-19", (string)v["OriginalPhiJointShearCode"]);
            Assert.Contains("مقطعِ بزرگ‌تری", (string)r["tables"][0]["rows"].Single()[1]);
            Assert.Contains(r["report"]["Blocks"], b => ((string)b["Text"] ?? "").StartsWith("• C2/Story1: ستونِ داخلِ دیوارِ W1"));

            var t = SavedTables(run.Output);
            Assert.Equal(new[] { "C50X50", "C50X50", "C40X40" }, ColumnShear005Tests.Rows(t["Frame Assignments - Section Properties"], "UniqueName", "Section Property").Values.ToArray());
            Assert.All(ColumnShear005Tests.Rows(t["Concrete Frame Design Overwrites - ACI 318-19"], "UniqueName", "Framing Type").Values, x => Assert.Equal("Sway Special", x));
            Assert.Equal("0.85", ColumnShear005Tests.Rows(t["Concrete Frame Design Preferences - ACI 318-19"], "Item", "Value")["Phi (Joint Shear)"]);
            Assert.Contains("C1/Story2 C40X40 → C50X50 (JS 1.30 ← ≈ 0.83)", File.ReadAllText(Directory.GetFiles(run.Output, "OptimizationReport_*.txt").Single()));
        }

        // Without column reinforcing no section is in the sizing catalog: the sections are read from their names
        // (C40X40 → C50X50) and the same-label column below is brought up with it. An intermediate frame takes φ 0.75
        // and its columns go back to Sway Intermediate after the check.
        [Fact]
        public void Upgrades_by_section_name_when_the_model_has_no_column_reinforcing()
        {
            string model = HostRun.Model("022/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            ((JObject)o["Tables"]).Remove("Frame Section Property Definitions - Concrete Column Reinforcing");
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(Plugin, model, new Dictionary<string, object> { { "FramingType", "متوسط" } });
            Assert.True(run.Result != null, run.Log);
            Assert.Equal(1, (int)run.Result["values"]["UpgradedColumns"]);
            var t = SavedTables(run.Output);
            Assert.Equal(new[] { "C50X50", "C50X50", "C40X40" }, ColumnShear005Tests.Rows(t["Frame Assignments - Section Properties"], "UniqueName", "Section Property").Values.ToArray());
            Assert.All(ColumnShear005Tests.Rows(t["Concrete Frame Design Overwrites - ACI 318-19"], "UniqueName", "Framing Type").Values, x => Assert.Equal("Sway Intermediate", x));
            Assert.Equal("0.75", ColumnShear005Tests.Rows(t["Concrete Frame Design Preferences - ACI 318-19"], "Item", "Value")["Phi (Joint Shear)"]);
        }

        // A kgf-mm model (lengths still mm): the section table is read in those units, 400 mm → 40 cm. Without bar sizes
        // the sizing catalog is empty, so C1 goes up by the section table: C40X40 (40×40) → C50X50 (50×50).
        [Fact]
        public void Reads_section_sizes_of_a_kgf_mm_model_in_cm()
        {
            string model = HostRun.Model("022/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            o["Units"] = "kgf_mm_C";
            ((JObject)o["Tables"]).Remove("Reinforcing Bar Sizes");
            o["Tables"]["Material Properties - Concrete Data"]["Rows"][0][1] = 3.059;
            o["Tables"]["Material Properties - Rebar Data"]["Rows"][0] = new JArray("A3", 40.79, 61.18);
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(Plugin, model);
            Assert.True(run.Result != null, run.Log);
            Assert.Equal(1, (int)run.Result["values"]["UpgradedColumns"]);
            Assert.Contains("از C40X40 (40×40) - 8#20 به C50X50 (50×50) - 8#20", run.Log);
        }

        // Without the joint envelope the JS ratios cannot be read: the run fails rather than report a pass.
        [Fact]
        public void Reports_a_model_without_joint_results()
        {
            string model = HostRun.Model("022/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            o.Remove("Results");
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(Plugin, model);
            Assert.True(run.Result != null, run.Log);
            Assert.False((bool)run.Result["passed"]);
            Assert.StartsWith("برش چشمه کامل کنترل نشد", (string)run.Result["summary"]);
        }
    }
}
