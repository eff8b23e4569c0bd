/*
 * Runs the strong-column/weak-beam plug-in on a two-story column stack and checks how columns with
 * over-limit beam/column ratios are sorted into ignored and upgraded. The first test allows one
 * redesign pass, so the result, report, joint CSV, saved sections and framing overwrites all
 * reflect a single upgrade with one column still failing. The second test sets a lateral system
 * the check does not apply to and expects a pass with no saved model. The third test removes the
 * joint design table and expects the summary to name it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class SCWB070Tests
    {
        static readonly string Plugin = HostRun.Plugin("eldafen.concrete.scwb");

        // Stack C1: frame 1 (Story1) and 2 (Story2), both C40X40 (C30, f'c 30), B/C 1.25/0.95 and 1.30/1.10 > 1.0.
        // Both are top-or-low-rise (stack of two). Threshold 0.1·400·400·30 = 480000 N.
        // Frame 2: P(PUSH) 300000 < 480000 → ignored (9-20-6-4-5). Frame 1: 900000 ≥ 480000 → one step C40X40 → C50X50.
        // The stand-in designs nothing, so after the redesign frame 1 still reads 1.25: one column remains.
        // The form names the catalog's concrete special moment frame, which the check must recognise.
        [Fact]
        public void Exempts_low_axial_top_column_and_upgrades_the_other()
        {
            // With MaxIterations 1 there is no further pass after the single upgrade, so frame 1
            // is left over the limit and the run does not pass.
            var run = HostRun.Start(Plugin, HostRun.Model("070/model.EDB"), new Dictionary<string, object>
                { { "MaxIterations", 1 }, { "LateralSystemX", "قاب خمشی بتنی ویژه" }, { "LateralSystemY", "قاب خمشی بتنی متوسط" } });
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.False((bool)r["passed"]);
            Assert.Equal("1 ستون هنوز B/C بیش از حد دارد", (string)r["summary"]);
            // TotalProblematic counts both frames found over 1.0 before any exemption: one ignored
            // plus one upgraded.
            Assert.Equal(2, (int)r["values"]["TotalProblematic"]);
            Assert.Equal(1, (int)r["values"]["TotalUpgraded"]);
            Assert.Equal(1, (int)r["values"]["TotalIgnored"]);
            Assert.Equal(0, (int)r["values"]["TotalArticulated"]);
            Assert.Equal(2, (int)r["values"]["AnalysesRun"]);
            var up = ((JArray)r["tables"][0]["rows"]).Select(x => x.Select(c => (string)c).ToArray()).ToList();
            Assert.Equal(new[] { "1", "C1", "Story1", "C40X40", "C50X50", "1" }, up.Single());
            // In the ignored table row, cell 1 is the frame's UniqueName and cell 3 cites the
            // clause in Persian digits.
            var ig = ((JArray)r["tables"][1]["rows"]).Single();
            Assert.Equal("2", (string)ig[1]);
            Assert.Contains("۹-۲۰-۶-۴-۵", (string)ig[3]);

            Assert.Contains("C40X40 → C50X50", File.ReadAllText(Path.Combine(run.Output, "SCWB_Report.txt")));
            Assert.True(File.Exists(Path.Combine(run.Output, "JointDesignSummary.csv")));
            var t = JObject.Parse(File.ReadAllText(Path.Combine(run.Output, "Model_SCWB.edb")))["Tables"];
            var sec = t["Frame Assignments - Section Properties"];
            var f = sec["Fields"].Select(x => (string)x).ToList();
            Assert.Equal("C50X50", (string)sec["Rows"].Single(x => (string)x[f.IndexOf("UniqueName")] == "1")[f.IndexOf("Section Property")]);
            Assert.Equal("C40X40", (string)sec["Rows"].Single(x => (string)x[f.IndexOf("UniqueName")] == "2")[f.IndexOf("Section Property")]);
            // The saved ACI 318-14 overwrites give each of the two frames the Sway Special framing
            // type.
            var ow = t["Concrete Frame Design Overwrites - ACI 318-14"];
            var of = ow["Fields"].Select(x => (string)x).ToList();
            Assert.Equal(new[] { "Sway Special", "Sway Special" }, ow["Rows"].Select(x => (string)x[of.IndexOf("Framing Type")]).ToArray());
        }

        [Fact]
        public void Skips_a_structure_that_is_not_a_special_moment_frame()
        {
            // Only LateralSystemX is given, and it names a system other than the special frame
            // used in the first test. The summary then says the check is not required, and no
            // model is saved.
            var run = HostRun.Start(Plugin, HostRun.Model("070/model.EDB"),
                new Dictionary<string, object> { { "LateralSystemX", "قاب خمشی متوسط" } });
            Assert.True(run.Result != null, run.Log);
            Assert.True((bool)run.Result["passed"], run.Log);
            Assert.Contains("الزامی نیست", (string)run.Result["summary"]);
            Assert.False(File.Exists(Path.Combine(run.Output, "Model_SCWB.edb")));
        }

        [Fact]
        public void Reports_a_model_without_joint_design_results()
        {
            string model = HostRun.Model("070/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            ((JObject)o["Results"]).Remove("Concrete Joint Design Summary - ACI 318-14");
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(Plugin, model);
            Assert.True(run.Result != null, run.Log);
            Assert.False((bool)run.Result["passed"]);
            Assert.Contains("Concrete Joint Design Summary - ACI 318-14", (string)run.Result["summary"]);
        }
    }
}
