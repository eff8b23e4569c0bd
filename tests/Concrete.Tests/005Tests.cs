using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class ColumnShear005Tests
    {
        static readonly string Plugin = HostRun.Plugin("eldafen.concrete.columnshear");

        /// <summary>key → field of a saved model table (also used by 022's tests).</summary>
        internal static Dictionary<string, string> Rows(JToken table, string key, string field)
        {
            var f = table["Fields"].Select(x => (string)x).ToList();
            return table["Rows"].ToDictionary(r => (string)r[f.IndexOf(key)], r => (string)r[f.IndexOf(field)]);
        }

        // Intermediate concrete frame (Ω₀ 3.0 from table 3-1), C40X40 3×3Ø20 ties Ø10@100 with 3×3 legs, not special:
        // s0 = min(8·20, 200, 400/2) = 160. Frame 1 Av/s needed max(2.5, 3.0) = 3.0 major, 1.0 minor; has 3·79/100 = 2.37.
        // Cheapest ties (L = (l3·400 + l2·400)·a/s): Ø10 3 legs@75 → 2094; Ø12 3@100 → 2262; Ø14 3@150 (3·153.9/150 = 3.08,
        // minor 2 legs 2.05) → 2053: Ø14@150, 3×2 legs. Frame 2 needs 1.0/0.5 ≤ 2.37: no action.
        // φ joint shear goes back to the 0.85 the earlier step handed on; the beam table's four areas become 1.
        [Fact]
        public void Strengthens_ties_of_the_short_column_and_restores_the_model_settings()
        {
            var run = HostRun.Start(Plugin, HostRun.Model("005/model.EDB"),
                new Dictionary<string, object> { { "ModifyBeamReinforcing", true } },
                new Dictionary<string, object> { { "OriginalPhiJointShear", 0.85 }, { "OriginalPhiJointShearCode", "ACI 318-14" } });
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"], run.Log);
            Assert.Equal("برشِ همهٔ 2 ستون پوشیده است (خاموتِ تازه 1، ابعادِ تازه 0)", (string)r["summary"]);
            Assert.Equal(1, (int)r["values"]["ShearTiesChanged"]);
            Assert.Equal(0, (int)r["values"]["ShearRemaining"]);
            Assert.Equal(1, (int)r["values"]["ModifiedBeams"]);
            Assert.Equal(new[] { "1", "B30X50" }, r["tables"][0]["rows"].Single().Select(c => (string)c).ToArray());
            Assert.Equal(new[] { "C1", "Story1", "C40X40", "3.00", "3.08", "1.00", "2.05", "خاموت: Ø14@150 ساق 3×2" },
                r["tables"][1]["rows"].Single().Select(c => (string)c).ToArray());
            Assert.Equal("warning", (string)r["report"]["Status"]);

            string saved = Path.Combine(run.Output, "Model_ColumnShear.EDB");
            Assert.Equal(saved, (string)r["values"]["WorkingModelPath"]);
            var t = JObject.Parse(File.ReadAllText(saved))["Tables"];
            var sec = Rows(t["Frame Assignments - Section Properties"], "UniqueName", "Section Property");
            Assert.Equal("C40X40-8T20-S14@150-3x2", sec["1"]);
            Assert.Equal("C40X40", sec["2"]);
            Assert.Equal("150", Rows(t["Frame Section Property Definitions - Concrete Column Reinforcing"], "Name", "SpacingC")[sec["1"]]);
            Assert.All(Rows(t["Concrete Frame Design Overwrites - ACI 318-14"], "UniqueName", "Framing Type").Values, v => Assert.Equal("Sway Intermediate", v));
            var pref = Rows(t["Concrete Frame Design Preferences - ACI 318-14"], "Item", "Value");
            Assert.Equal("3", pref["Design System Omega0"]);
            Assert.Equal("0.85", pref["Phi (Joint Shear)"]);
            Assert.Equal("1", Rows(t["Frame Section Property Definitions - Concrete Beam Reinforcing"], "Name", "Top I-End Area")["B30X50"]);
            Assert.Contains("C1 | Story1 | C40X40 | 3.00 | 3.08", File.ReadAllText(Path.Combine(run.Output, "ColumnShear_Report.txt")));
        }

        // A Y system chosen in the form (concrete special moment frame) makes the columns Sway Special.
        [Fact]
        public void Reads_the_Y_lateral_system_of_the_form()
        {
            var run = HostRun.Start(Plugin, HostRun.Model("005/model.EDB"), new Dictionary<string, object> { { "LateralSystemY", "قاب خمشی بتنی ویژه" } });
            Assert.True(run.Result != null, run.Log);
            var t = JObject.Parse(File.ReadAllText(Path.Combine(run.Output, "Model_ColumnShear.EDB")))["Tables"];
            Assert.All(Rows(t["Concrete Frame Design Overwrites - ACI 318-14"], "UniqueName", "Framing Type").Values, v => Assert.Equal("Sway Special", v));
        }

        // C1 needs Av/s 30 that no ties give, and no larger section stands: the run fails, and so does its report.
        [Fact]
        public void Reports_a_column_that_stays_short_in_shear_as_failed()
        {
            string model = HostRun.Model("005/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            o["Results"]["Concrete Column Design Summary - ACI 318-14"]["Rows"][1][6] = 30.0;
            File.WriteAllText(model, o.ToString());
            var r = HostRun.Start(Plugin, model).Result;
            Assert.False((bool)r["passed"]);
            Assert.Equal(1, (int)r["values"]["ShearRemaining"]);
            Assert.Equal("fail", (string)r["report"]["Status"]);
            Assert.Equal((string)r["summary"], (string)r["report"]["Headline"]);
        }

        // Without the design summary no shear demand is read: the run fails rather than report a pass.
        [Fact]
        public void Reports_a_model_without_column_design_results()
        {
            string model = HostRun.Model("005/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            o.Remove("Results");
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(Plugin, model);
            Assert.True(run.Result != null, run.Log);
            Assert.False((bool)run.Result["passed"]);
            Assert.Contains("Concrete Column Design Summary", (string)run.Result["summary"]);
            Assert.Equal("fail", (string)run.Result["report"]["Status"]);
        }
    }
}
