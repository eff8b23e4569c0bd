/*
 * Tests the ca.gravityframes plug-in, which grades storeys by inelastic drift. With drifts from
 * the 033 model and a high hazard setting, it fails. With hazard and drift passed as upstream
 * inputs on an empty model, it is exempt. With no drift at all, it fails.
 */
using System.Collections.Generic;
using System.Linq;
using Host.Tests;
using Xunit;

namespace CanadaA.Tests
{
    public class GravityFrames021Tests
    {
        const string Host = "ETABS.PluginHost.CA.exe";

        static HostRun.Run Run(string model, object settings, object inputs)
        {
            return HostRun.Start(HostRun.Plugin("ca.gravityframes"), HostRun.Model(model), settings, inputs, Host);
        }

        [Fact]
        public void GravityFramesGradesStoriesByInelasticDrift()
        {
            // Only S02 is set; the drifts come from the 033 model's own results.
            var run = Run("033/model.EDB", new Dictionary<string, object> { { "S02", 0.6 } }, null);
            Assert.Equal("done", (string)run.Result["stage"]);
            // IE·S(0.2) = 0.6 > 0.35 and drifts ≥ 0.005 → not exempt. δi = drift·Rd·Ro/IE = drift·5.6:
            // Story1 max(0.028, 0.0196) = 0.028 → M/Mr = 0.028/0.005 = 5.6 > 5 → tier 4, redesign → FAIL.
            Assert.False((bool)run.Result["passed"]);
            var v = run.Result["values"];
            Assert.False((bool)v["caGravityExempt"]);
            Assert.Equal(0.028, (double)v["caGravityMaxDrift"], 5);
            Assert.Equal(4, (int)v["caGravityMaxTier"]);
            // c_max/h = 0.0035/(2·0.028 + 0.004) = 0.0583; RE = (0.005/0.028)^0.85 = 0.2312;
            // Story2 RE = (0.005/0.0168)^0.85 = 0.357 < 0.4 too → 2 punching stories; vs ≥ 0.3·√30 = 1.643 MPa.
            Assert.Equal(0.0583, (double)v["caGravityMinCMaxRatio"], 4);
            Assert.Equal(0.2312, (double)v["caGravityMinRE"], 4);
            Assert.Equal(2, (int)v["caGravityPunchingFailStories"]);
            Assert.Equal(1.643, (double)v["caGravityMinVsMpa"], 3);
            // Single throws unless exactly one row is named Story2.
            var story2 = run.Result["tables"][0]["rows"].Select(r => r.ToObject<string[]>()).Single(r => r[0] == "Story2");
            // The six columns after the storey name are compared as formatted text, so the
            // rounding must match.
            Assert.Equal(new[] { "0.0168", "0.0112", "0.0168", "0.093", "46.5", "3.36" }, story2.Skip(1).Take(6).ToArray());
        }

        [Fact]
        public void GravityFramesTakesHazardAndDriftFromEarlierSteps()
        {
            // As ca.automodel (caIE, caSa02) and ca.drift (caMaxDriftX) set them; the model has no drifts.
            var inputs = new Dictionary<string, object> { { "caIE", 1.0 }, { "caSa02", 0.30 }, { "caMaxDriftX", 0.0215 } };
            // With no settings, the hazard and drift here come only from the inputs.
            var run = Run("empty/model.EDB", null, inputs);
            // IE·S(0.2) = 0.30 ≤ 0.35 → exempt, though δ = 0.0215.
            Assert.True((bool)run.Result["passed"]);
            Assert.True((bool)run.Result["values"]["caGravityExempt"]);
            // The reported drift is the upstream value, since the empty model has none.
            Assert.Equal(0.0215, (double)run.Result["values"]["caGravityMaxDrift"], 5);
            Assert.Contains("IE*S(0.2) = 0.300 <= 0.35", (string)run.Result["summary"]);
        }

        [Fact]
        public void GravityFramesFailsWithoutAnyDrift()
        {
            // With no settings, no inputs and no model drifts, the run finishes but does not pass.
            var run = Run("empty/model.EDB", null, null);
            Assert.Equal("done", (string)run.Result["stage"]);
            // Missing drift data is a failure here, not a warning as with absent piers in the
            // boundary-zone check.
            Assert.False((bool)run.Result["passed"]);
            Assert.Contains("No interstorey drift data available", (string)run.Result["summary"]);
        }
    }
}
