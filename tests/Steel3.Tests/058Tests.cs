using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class Deflection058Tests
    {
        static string Id = "eldafen.steel.deflection";

        // Beam B1, L = 6000 mm, E = 200000; Dead and Live each M3 = 0 / 40e6 / 0 N·mm at 0 / 3000 / 6000.
        // Trapezoid twice with k = M/EI at mid: δ = 2.25e6·k (relative to the chord).
        //   B1 (I33 2.0e7): k = 1e-5 → δD = δL = 22.5 mm > L/360 = 16.67 → upgrade.
        //   IPE220 (catalog I33 = (110·220³ − 104.1·201.6³)/12 = 2.6528e7, first with I > 1.12·I): δ = 16.96 > 16.67 → upgrade.
        //   IPE240 (I33 = 3.6710e7): δ = 12.26; total 24.52 ≤ 25 → passes.
        // fn = 18/√(12.26·1.25) = 4.60 Hz ≥ 4; spacing 0.4·L = 2.4 m, q = 8·44/(2.4·6²) = 4.07, W = 14.4·4.07 = 58.67,
        //   ap = 0.29·e^(−0.35·4.60)/(0.03·58.67) = 3.30 % ≤ 5 % (open-air floor).
        [Fact]
        public void UpgradesBeamUntilDeflectionPassesAndSavesModel()
        {
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("058/model.EDB"),
                new Dictionary<string, object> { { "AutoUpgrade", true }, { "FloorOccupancyVib", "فضای باز (5.0% g)" } });
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"], (string)r["summary"] + run.Log);
            Assert.Equal(2, (int)r["values"]["UpgradedMembers"]);
            Assert.Equal(3, (int)r["values"]["AnalysesRun"]);
            Assert.Equal(5.0, (double)r["values"]["AllowPeakAccelPercent"], 6);
            Assert.Equal(3.30, (double)r["values"]["MaxPeakAccelPercent"], 2);

            var row = (JArray)r["tables"][0]["rows"][0];
            Assert.Equal("IPE240", (string)row[2]);
            Assert.Equal("6.00", (string)row[3]);
            Assert.Equal("12.26", (string)row[4]);
            Assert.Equal("16.67", (string)row[5]);
            Assert.Equal("24.52", (string)row[6]);
            Assert.Equal("25.00", (string)row[7]);
            Assert.Equal("4.60", (string)row[8]);

            var saved = JObject.Parse(File.ReadAllText(Path.Combine(run.Output, "Model_SteelDeflection.EDB")));
            var assigned = saved["Tables"]["Frame Assignments - Section Properties"];
            int col = ((JArray)assigned["Fields"]).Select(f => (string)f).ToList().IndexOf("Section Property");
            Assert.Equal("IPE240", (string)assigned["Rows"][0][col]);
            string report = File.ReadAllText(Path.Combine(run.Output, "SteelDeflection_Report.txt"));
            Assert.Contains("B1 ← IPE220", report);
            Assert.Contains("IPE220 ← IPE240", report);
        }

        // No beams in the model: the control says so and fails.
        [Fact]
        public void ModelWithoutBeamsIsReported()
        {
            string model = HostRun.Model("058/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            ((JObject)o["Tables"]).Remove("Beam Object Connectivity");
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(HostRun.Plugin(Id), model, new Dictionary<string, object>());
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.False((bool)r["passed"]);
            Assert.Contains("هیچ تیر فولادی", (string)r["summary"]);
        }
    }
}
