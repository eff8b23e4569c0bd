/*
 * Exercises the ca.scwb plugin, which reads the two B/C ratios of each joint, keeps the larger and
 * compares it with a limit. Results come back as totals in values, a per-story summary in table 1
 * and a joint list in table 2, and the tests check all three. Other tests raise the limit through
 * settings and remove the results to check the missing-table message.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class Scwb061Tests
    {
        static readonly string Plugin = HostRun.Plugin("ca.scwb");

        static JObject Start(string model, Dictionary<string, object> settings)
        {
            var run = HostRun.Start(Plugin, model, settings, null, "ETABS.PluginHost.CA.exe");
            Assert.True(run.Result != null, run.Log);
            Assert.True((bool)run.Result["ok"], run.Log);
            Assert.Equal("done", (string)run.Result["stage"]);
            return run.Result;
        }

        /// <summary>
        /// Turns table i into rows of strings; used for the per-story table (1) and the joint list
        /// (2).
        /// </summary>
        static string[][] Rows(JObject r, int i) { return ((JArray)r["tables"][i]["rows"]).Select(x => x.Select(c => (string)c).ToArray()).ToArray(); }

        // Governing B/C = max of the ratios read: Story2 C1 max(0.85, 0.92) = 0.92 ≤ 1; C2 1.15 (BCMin N/A) > 1 → fail;
        // Story1 C1 both N/A → not evaluated; C2 max(0.6, 0.5) = 0.6 (its O/S note is a joint-shear one, not B/C).
        [Fact]
        public void Checks_the_governing_bc_ratio_of_each_joint()
        {
            var r = Start(HostRun.Model("061/model.EDB"), null);
            var v = r["values"];
            Assert.Equal("fail", (string)v["Status"]);
            Assert.False((bool)r["passed"]);
            Assert.Equal(4, (int)v["caScwbTotal"]);
            // Four joints are read, but Story1 C1 has no ratio, so three are evaluated. The pass
            // and fail counts cover only those three.
            Assert.Equal(3, (int)v["caScwbEvaluated"]);
            Assert.Equal(2, (int)v["caScwbPass"]);
            Assert.Equal(1, (int)v["caScwbFail"]);
            Assert.Equal(1.15, (double)v["caScwbMaxRatio"], 4);
            var story = Rows(r, 1);
            // Story columns are story, evaluated joints, passed, failed, the largest value in each
            // of the two ratio columns and status. Story2 gives 1.15 and 0.92; Story1 counts only
            // C2, giving 0.6 and 0.5.
            Assert.Equal(new[] { "Story2", "2", "1", "1", "1.150", "0.920", "FAIL" }, story[0]);
            Assert.Equal(new[] { "Story1", "1", "1", "0", "0.600", "0.500", "PASS" }, story[1]);
            var failing = Rows(r, 2);
            // With a failure present, table 2 lists only the failing joint.
            Assert.Single(failing);
            Assert.Equal("C2", failing[0][1]);
        }

        // A limit of 1.2 passes C2's 1.15; the listed joints are then the governing ones, worst first.
        [Fact]
        public void A_higher_limit_passes_every_joint()
        {
            var r = Start(HostRun.Model("061/model.EDB"), new Dictionary<string, object> { { "MaxRatioLimit", 1.2 } });
            Assert.Equal("pass", (string)r["values"]["Status"]);
            Assert.Equal(0, (int)r["values"]["caScwbFail"]);
            // The order C2 (1.15), C1 (0.92), C2 (0.6) is by descending governing ratio across
            // both stories.
            Assert.Equal(new[] { "C2", "C1", "C2" }, Rows(r, 2).Select(x => x[1]).ToArray());
        }

        [Fact]
        public void Reports_a_model_without_the_joint_design_table()
        {
            string model = HostRun.Model("061/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            o.Remove("Results");
            File.WriteAllText(model, o.ToString());
            // Null settings keep the default limit. Without Results the run still completes and
            // names the missing joint table in the summary.
            var r = Start(model, null);
            Assert.False((bool)r["passed"]);
            Assert.Contains("Concrete Joint Design Summary - CSA A23 3-19", (string)r["summary"]);
        }
    }
}
