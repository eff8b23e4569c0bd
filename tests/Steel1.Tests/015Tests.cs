using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class Drift015Tests
    {
        static string Id = "eldafen.steel.drift";

        // Edition 5, group 3 (Ie 1), special moment frame Cd 5.5, ρ 1 → allowable 0.02; static EX.
        // Story1: 0.0045·5.5 = 0.02475 > 0.02 fails; Story2: 0.003·5.5 = 0.0165 passes.
        // Soft story X: k1 = 300 kN/(0.0045·3500 mm) = 19.05, k2 = 180/(0.003·3200) = 18.75 → 1.02, normal.
        // Separation: roof Δ = 15.75 + 9.6 = 25.35 mm → 25.35·5.5 = 139.4 mm > 0.005·6700 = 33.5. TIR 1.15.
        [Fact]
        public void ChecksDriftSoftStoryTirAndSeparation()
        {
            var s = new Dictionary<string, object> { { "AnalysisType", "استاتیکی" } };
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("015/model.EDB"), s);
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.False((bool)r["passed"]);
            var v = r["values"];
            Assert.Equal(0.02475, (double)v["MaxDriftRatioX"], 6);
            Assert.Equal(0.02, (double)v["AllowableDriftX"], 6);
            Assert.Equal(1.15, (double)v["MaxTIR"], 6);
            Assert.Equal(139.425, (double)v["SeparationJointMm"], 3);
            Assert.False((bool)v["HasSoftStory"]);
            Assert.Equal(1, (int)v["AnalysesRun"]);

            var rows = (JArray)r["tables"][0]["rows"];
            Assert.Equal(new[] { "Story1", "X", "EX", "0.00450", "0.02475", "0.02000", "1.24", "مردود" }, rows[0].ToObject<string[]>());
            Assert.Equal(new[] { "Story2", "X", "EX", "0.00300", "0.01650", "0.02000", "0.83", "قبول" }, rows[1].ToObject<string[]>());
            var soft = (JArray)r["tables"][1]["rows"];
            Assert.Equal(new[] { "Story1", "X", "300.0", "15.75", "19.0", "1.02", "1.02", "عادی" }, soft[0].ToObject<string[]>());
            Assert.Contains("TIR: 1.150", File.ReadAllText(Path.Combine(run.Output, "SteelDrift_Report.txt"), Encoding.UTF8));
        }

        // Story shears given in newtons, 300 000 below and 80 000 above: both are taken as N, so
        // k1 = 300/15.75 = 19.05, k2 = 80/9.6 = 8.33 → 2.29, normal (not 80 000 kN above).
        [Fact]
        public void StoryShearsInNewtonsKeepOneUnitForAllStories()
        {
            string model = HostRun.Model("015/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            var rows = (JArray)o["Results"]["Story Forces"]["Rows"];
            rows[0][5] = "-80000";
            rows[1][5] = "-300000";
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(HostRun.Plugin(Id), model, new Dictionary<string, object> { { "AnalysisType", "استاتیکی" } });
            Assert.True(run.Result != null, run.Log);
            Assert.False((bool)run.Result["values"]["HasSoftStory"]);
            var soft = (JArray)run.Result["tables"][1]["rows"];
            Assert.Equal(new[] { "Story1", "X", "300.0", "15.75", "19.0", "2.29", "2.29", "عادی" }, soft[0].ToObject<string[]>());
        }

        // Auto-upgrade on a model with no steel frames: the pass unlocks the model and finds nothing
        // to upgrade, so it reanalyses before TIR and soft story are read (1.15, soft table kept).
        [Fact]
        public void UpgradePassWithNothingToUpgradeStillReadsResults()
        {
            var s = new Dictionary<string, object> { { "AnalysisType", "استاتیکی" }, { "AutoUpgrade", true } };
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("015/model.EDB"), s);
            Assert.True(run.Result != null, run.Log);
            var v = run.Result["values"];
            Assert.Equal(1.15, (double)v["MaxTIR"], 6);
            Assert.Equal(2, ((JArray)run.Result["tables"]).Count);
            Assert.Equal(0, (int)v["UpgradedMembers"]);
        }

        // Site class VI has no design spectrum in edition 5: the control stops before touching the model.
        [Fact]
        public void SiteClassSixIsRejected()
        {
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("015/model.EDB"), new Dictionary<string, object> { { "SiteClass", "VI" } });
            Assert.True(run.Result != null, run.Log);
            Assert.Equal("done", (string)run.Result["stage"]);
            Assert.False((bool)run.Result["passed"]);
            Assert.Contains("VI", (string)run.Result["summary"]);
        }
    }
}
