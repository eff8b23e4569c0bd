using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class PanelZone064Tests
    {
        static string Id = "eldafen.steel.panelzone";

        // Joint 2: column BOX300X300X10 (Fy 240, two webs 20 mm), one X beam IPE400 (Z 1.307e6, Ry 288/240 = 1.2), L 6000.
        // Mpr = 1.1·1.2·240·1.307e6 = 4.1406e8; Lp = 6000 − 300 − 400 = 5300, Vu = 2·Mpr/Lp = 156 248 N.
        // flange force = (Mpr + Vu·200)/(400 − 13.5) = 1 152 153; column shear = (Mpr + Vu·350)/3000 = 156 248 → Vpz = 995.9 kN.
        // φRv = 0.6·240·300·20·(1 + 3·300·10²/(400·300·20)) = 896.4 kN → D/C 1.11.
        // t = 995 905/(0.6·240·300) − 0.75 = 22.30 → 2.30 mm over the 20 mm webs → PL6; t_min = (373 + 280)/90 = 7.3.
        // Column flange 10 < 0.4·√(1.8·180·13.5) = 26.5 → continuity plate 0.75·13.5 = 10.1 → PL12.
        [Fact]
        public void ReportsDoublerAndContinuityPlates()
        {
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("064/model.EDB"), new Dictionary<string, object>());
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"], run.Log);
            Assert.Equal(1, (int)r["values"]["TotalJoints"]);
            Assert.Equal(1, (int)r["values"]["JointsNeedingDoubler"]);
            Assert.Equal(1, (int)r["values"]["JointsNeedingContinuity"]);
            Assert.Equal(6.0, (double)r["values"]["MaxDoublerMm"]);

            var row = (JArray)r["tables"][0]["rows"][0];
            Assert.Equal("2", (string)row[1]);
            Assert.Equal("X", (string)row[2]);
            Assert.Equal("995.9", (string)row[4]);
            Assert.Equal("896.4", (string)row[5]);
            Assert.Equal("1.11", (string)row[6]);
            Assert.Equal("10.0 / 7.3", (string)row[7]);
            Assert.Equal("PL6", (string)row[8]);
            Assert.StartsWith("PL12", (string)row[9]);
        }

        // No steel frames: the control refuses.
        [Fact]
        public void ModelWithoutSteelFramesIsReported()
        {
            string model = HostRun.Model("064/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            ((JObject)o["Tables"]).Remove("Column Object Connectivity");
            ((JObject)o["Tables"]).Remove("Beam Object Connectivity");
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(HostRun.Plugin(Id), model, new Dictionary<string, object>());
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.False((bool)r["passed"]);
            Assert.Contains("هیچ عضو فولادی", (string)r["summary"]);
        }
    }
}
