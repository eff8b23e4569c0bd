/*
 * Tests the ca.jointshear plugin on the joint design table of the B/C tests' model. It takes the
 * larger joint-shear ratio per joint, also fails joints the table flags as overstressed in joint
 * shear, and reports totals and a summary. A second test renames the ratio columns to check the
 * message when they cannot be found.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class JointShear063Tests
    {
        static readonly string Plugin = HostRun.Plugin("ca.jointshear");

        /// <summary>
        /// No settings or inputs: the plugin runs on its defaults against whatever model path it is
        /// given.
        /// </summary>
        static JObject Start(string model)
        {
            var run = HostRun.Start(Plugin, model, null, null, "ETABS.PluginHost.CA.exe");
            Assert.True(run.Result != null, run.Log);
            Assert.True((bool)run.Result["ok"], run.Log);
            Assert.Equal("done", (string)run.Result["stage"]);
            return run.Result;
        }

        // The joint table of 061's model: Story2 C1 max(0.70, 0.55) = 0.70 passes; C2 max(1.08, 0.90) = 1.08 > 1 fails;
        // Story1 C1 has no ratio; C2 has no ratio but ETABS flags "O/S … Joint shear" → counted evaluated and failed.
        // Evaluated 3, failed 2, passed 1, max 1.08.
        [Fact]
        public void Fails_overstressed_joints_and_etabs_joint_shear_errors()
        {
            var r = Start(HostRun.Model("061/model.EDB"));
            var v = r["values"];
            Assert.Equal("fail", (string)v["Status"]);
            Assert.False((bool)r["passed"]);
            Assert.Equal(4, (int)v["caJsTotal"]);
            Assert.Equal(3, (int)v["caJsEvaluated"]);
            Assert.Equal(1, (int)v["caJsPass"]);
            Assert.Equal(2, (int)v["caJsFail"]);
            Assert.Equal(1.08, (double)v["caJsMaxRatio"], 4);
            // The summary counts passes over evaluated joints: 1 of 3, with 2 failed.
            Assert.Contains("1/3 evaluated joints passed, 2 failed", (string)r["summary"]);
        }

        [Fact]
        public void Reports_a_joint_table_without_joint_shear_ratios()
        {
            string model = HostRun.Model("061/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            var t = (JObject)o["Results"]["Concrete Joint Design Summary - CSA A23 3-19"];
            // Replacing JS with XX in every field name hides both ratio columns but leaves the
            // rows intact, so only the column lookup fails.
            t["Fields"] = new JArray(t["Fields"].Select(f => ((string)f).Replace("JS", "XX")));
            File.WriteAllText(model, o.ToString());
            var r = Start(model);
            Assert.False((bool)r["passed"]);
            // The run still completes and names both missing columns in its summary.
            Assert.Contains("JSMajRatio / JSMinRatio columns not found", (string)r["summary"]);
        }
    }
}
