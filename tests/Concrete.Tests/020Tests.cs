/*
 * Runs the PMM ratio plug-in through the host on the 020 model and checks both its result JSON and
 * the model file it saves. The first test allows up to three sizing passes and expects the run to
 * stop after two. The second test strips the model's Results block and expects a failed verdict.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class PMMRatio020Tests
    {
        /// <summary>
        /// Passed to HostRun.Start as the script folder for every run in this class.
        /// </summary>
        static readonly string Plugin = HostRun.Plugin("eldafen.concrete.pmmratio");

        // C40X40 (ToBeDesigned) columns; ρmax = min(4%, RhoCap = 0.08/(1+1)) = 4%.
        // Pass 1: C1/Story1 As 7200/(400·400) = 4.5% → level 1.125 > 1 → next larger designed section C50X50.
        //         C1/Story2 3200/160000 = 2% → level 0.5.
        // Pass 2: C1/Story1 7200/(500·500) = 2.88% → level 0.72: all pass after 2 iterations, 1 column upgraded.
        [Fact]
        public void Upgrades_the_overreinforced_column_and_passes_on_the_second_pass()
        {
            // MaxIterations 3 allows one more pass than the scenario needs, so TotalIterations 2
            // shows the run stopped once every column passed rather than at the limit.
            var run = HostRun.Start(Plugin, HostRun.Model("020/model.EDB"), new Dictionary<string, object> { { "MaxIterations", 3 } });
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"], run.Log);
            Assert.Equal(2, (int)r["values"]["TotalIterations"]);
            Assert.Equal(1, (int)r["values"]["TotalUpgradedColumns"]);
            Assert.Equal(0, (int)r["values"]["TotalProblematicColumns"]);
            // The upgrade table is found by a word in its title rather than by its position; its
            // only row is C1/Story1 going from C40X40 to C50X50.
            var up = (JArray)r["tables"].First(t => ((string)t["title"]).Contains("اصلاح"))["rows"];
            Assert.Single(up);
            Assert.Equal(new[] { "1", "1", "Story1", "C40X40", "C50X50", "پله‌پله", "1" }, up[0].Select(c => (string)c).ToArray());
            Assert.True(File.Exists(Path.Combine(run.Output, "Sizing_Iteration_1.txt")));
            // The saved model is JSON. Frame assignments are rows of positional cells, so the
            // Fields list gives each column's index.
            var saved = JObject.Parse(File.ReadAllText(Path.Combine(run.Output, "Model_PMMRatio.EDB")));
            var rows = (JArray)saved["Tables"]["Frame Assignments - Section Properties"]["Rows"];
            var fields = ((JArray)saved["Tables"]["Frame Assignments - Section Properties"]["Fields"]).Select(f => (string)f).ToList();
            // Maps frame UniqueName to its section: frame 1 (Story1) grew and frame 2 (Story2)
            // kept C40X40.
            var sec = rows.ToDictionary(x => (string)x[fields.IndexOf("UniqueName")], x => (string)x[fields.IndexOf("Section Property")]);
            Assert.Equal("C50X50", sec["1"]);
            Assert.Equal("C40X40", sec["2"]);
        }

        // Without design result tables no demand is read: the run stops rather than report a false pass.
        [Fact]
        public void Reports_missing_design_tables()
        {
            string model = HostRun.Model("020/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            // Removing the whole Results object removes every design table. HostRun.Model handed
            // over a fresh copy, so the carried data is not changed.
            o.Remove("Results");
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(Plugin, model);
            Assert.True(run.Result != null, run.Log);
            Assert.False((bool)run.Result["passed"]);
            Assert.Contains("جدول‌های طراحیِ ستونِ ایتبس خوانده نشد", (string)run.Result["summary"]);
        }
    }
}
