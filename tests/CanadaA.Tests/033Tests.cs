/*
 * Runs the ca.drift plugin through the CA plugin host on two stored models. It checks the JSON
 * result the host returns: the stage, the pass flag, the values bag, the first table's rows and
 * the messages. Each test starts its own host run, so the tests share nothing beyond the Host
 * constant.
 */
using System.Collections.Generic;
using System.Linq;
using Host.Tests;
using Xunit;

namespace CanadaA.Tests
{
    public class Drift033Tests
    {
        const string Host = "ETABS.PluginHost.CA.exe";

        [Fact]
        public void DriftAmplifiesElasticDriftAndFlagsTheStoryOverTheHighImportanceLimit()
        {
            // These go in the inputs slot of HostRun.Start, with settings null. Other tests use
            // the same slot for values handed on from earlier plugin runs, so this mimics an
            // upstream step that chose BC, IE 1.3 and SC3.
            var inputs = new Dictionary<string, object> { { "caProvince", "BC" }, { "caIE", 1.3 }, { "caSeismicCategory", "SC3" } };
            var run = HostRun.Start(HostRun.Plugin("ca.drift"), HostRun.Model("033/model.EDB"), null, inputs, Host);
            Assert.Equal("done", (string)run.Result["stage"]);
            Assert.False((bool)run.Result["passed"]);
            var v = run.Result["values"];
            // IE = 1.3 → limit 0.02 hs; Rd·Ro/IE = 3.5·1.6/1.3 = 4.3077. Story1 X: 0.005·4.3077 = 0.02154 > 0.02.
            Assert.Equal(0.02, (double)v["caDriftLimit"]);
            Assert.Equal(0.02154, (double)v["caMaxDriftX"], 5);
            Assert.Equal(0.01508, (double)v["caMaxDriftY"], 5);
            // θ = P·(Δ/hs)/(V·Rd·Ro): X Story1 6000·0.021538/(500·5.6) = 0.0462; Y Story1 6000·0.015077/(450·5.6) = 0.0359.
            Assert.Equal(0.0462, (double)v["caMaxThetaX"], 4);
            Assert.Equal(0.0359, (double)v["caMaxThetaY"], 4);
            // Separation X = √2·(0.012923 + 0.021538)·3500 mm = 170.6 mm.
            Assert.Equal(170.6, (double)v["caSeparationMmX"], 1);
            // Each row becomes a string array, and column 7 holds the story verdict. Single fails
            // the test if a story is missing or listed twice.
            var x = run.Result["tables"][0]["rows"].Select(r => r.ToObject<string[]>()).ToList();
            Assert.Equal("FAIL (drift)", x.Single(r => r[0] == "Story1")[7]);
            Assert.Equal("PASS", x.Single(r => r[0] == "Story2")[7]);
            // High importance in SC3 needs 4.1.8.23; the upstream province BC adds the BCBC note.
            Assert.True((bool)v["caEnhancedDriftRequired"]);
            Assert.Contains(run.Result["messages"], m => ((string)m).StartsWith("BCBC 2024 NOTE"));
        }

        [Fact]
        public void DriftFailsWithoutAnalysedDrifts()
        {
            // The empty model has no analysed drift rows. The run still reaches the done stage and
            // reports the problem through passed and the summary.
            var run = HostRun.Start(HostRun.Plugin("ca.drift"), HostRun.Model("empty/model.EDB"), null, null, Host);
            Assert.Equal("done", (string)run.Result["stage"]);
            Assert.False((bool)run.Result["passed"]);
            Assert.Contains("'Story Drifts' table is empty", (string)run.Result["summary"]);
        }
    }
}
