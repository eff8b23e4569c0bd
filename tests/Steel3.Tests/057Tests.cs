using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class Connections057Tests
    {
        static string Id = "eldafen.steel.connections";

        static Dictionary<string, object> BasePlatesOnly()
        {
            return new Dictionary<string, object>
            {
                { "DesignMomentConnections", false }, { "DesignSimpleConnections", false }, { "DesignGussetPlates", false },
                { "DesignColumnSplices", false }, { "DesignBasePlates", true },
            };
        }

        // Column C1 BOX200X200X10 on joint 1, Dead P = −300 kN at the base, no moment or shear.
        // N = B = ⌈(200 + 160)/50⌉·50 = 400; fp = 0.65·0.85·25·√2 = 19.53 MPa; fc = 300000/400² = 1.875 → D/C 0.10.
        // Cantilever c = (400 − 0.95·200)/2 = 105 → t = 105·√(2·1.875/(0.9·240)) = 13.8 → 15 mm (floor 15).
        // connections_design.json (read by the steel drawings control) carries the same plate.
        [Fact]
        public void DesignsBasePlateAndWritesDesignJson()
        {
            string model = HostRun.Model("057/model.EDB");
            var run = HostRun.Start(HostRun.Plugin(Id), model, BasePlatesOnly());
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"], (string)r["summary"] + run.Log);
            Assert.Equal(1, (int)r["values"]["BasePlates"]);

            var row = (JArray)r["tables"][0]["rows"][0];
            Assert.Equal("BP1", (string)row[0]);
            Assert.Equal("1", (string)row[1]);
            Assert.Equal("BOX200X200X10", (string)row[2]);
            Assert.Equal("300", (string)row[3]);
            Assert.Equal("400×400×15", (string)row[5]);
            Assert.Equal("0.10", (string)row[9]);

            var json = JObject.Parse(File.ReadAllText(Path.Combine(run.Output, "connections_design.json")));
            Assert.Equal("eldafen.steel.connections", (string)json["pluginId"]);
            var bp = json["basePlates"][0];
            Assert.Equal("1", (string)bp["columnUniqueName"]);
            Assert.Equal(400, (double)bp["plateWidthBMm"]);
            Assert.Equal(400, (double)bp["plateLengthNMm"]);
            Assert.Equal(15, (double)bp["plateThicknessMm"]);
            // the host works on a copy of the model in the output folder: the file stands beside it
            Assert.Equal(run.Output, Path.GetDirectoryName((string)r["modelPath"]));
            Assert.True(File.Exists(Path.Combine(run.Output, "SteelConnections_Report.md")));
        }

        // No steel members: the control fails before writing anything.
        [Fact]
        public void ModelWithoutSteelMembersIsReported()
        {
            string model = HostRun.Model("057/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            ((JObject)o["Tables"]).Remove("Column Object Connectivity");
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(HostRun.Plugin(Id), model, BasePlatesOnly());
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.False((bool)r["passed"]);
            Assert.Contains("هیچ عضو فولادی", (string)r["summary"]);
            Assert.False(File.Exists(Path.Combine(run.Output, "connections_design.json")));
        }
    }
}
