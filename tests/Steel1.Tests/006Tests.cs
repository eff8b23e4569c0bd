using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class Industrial006Tests
    {
        static string Id = "eldafen.steel.industrial";

        static Dictionary<string, object> Hall(double span)
        {
            return new Dictionary<string, object> { { "ProjectName", "Hall6" }, { "SpanM", span }, { "LengthM", 6 }, { "BaySpacingM", 6 }, { "EaveHeightM", 6.5 }, { "RoofSlopePct", 15 } };
        }

        // Portal, span 6, one 6 m bay → 2 frames: 4 columns, 4 rafters, 2 eave struts, nLat = max(6, 3) = 6 → 5 purlins, 8 end-bay braces = 23 frames.
        // Column: base max(0.32, 6·0.016) = 0.32 m, eave max(0.50, 6·0.028) = 0.50 m, flanges 0.20 × 0.014, web 0.008
        //   → ((0.32 + 0.50)/2·0.008 + 2·0.20·0.014)·7850 = 69.7 kg/m; 4 × 6.5 m = 26 m → 1812.4 kg.
        // Rafter: eave 0.50, ridge max(0.30, 0.102) = 0.30 → ((0.5 + 0.3)/2·0.008 + 0.0056)·7850 = 69.1 kg/m;
        //   rise 3·0.15 = 0.45 m → length √(3² + 0.45²) = 3.0336 m, 4 of them 12.13 m → 838.2 kg.
        // The new model has no results: nothing designed, Max D/C 0 after the first round.
        [Fact]
        public void BuildsPortalHallModelDrawingsAndBom()
        {
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("006/model.EDB"), Hall(6));
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"], run.Log);
            Assert.Equal(0.0, (double)r["values"]["MaxDC"]);

            var bom = File.ReadAllLines(Path.Combine(run.Output, "Industrial_BOM_Schedule.csv"), Encoding.UTF8);
            Assert.Contains("COL,PG-COL-TAP,4,26.00,69.7,1812.4,1.812", bom);
            Assert.Contains("RAFTER,PG-RAF-TAP,4,12.13,69.1,838.2,0.838", bom);
            Assert.Contains(bom, l => l.StartsWith("PURLIN,PURLIN-Z180,5,30.00,"));
            Assert.Contains(bom, l => l.StartsWith("BRACE,BRACE-2L,8,"));
            foreach (var f in new[] { "01_Industrial_Foundation_Anchor_Plan.dxf", "02_Industrial_Roof_Bracing_Plan.dxf", "03_Industrial_Main_Frame_Elevation.dxf",
                "04_Industrial_Connection_Plates_Details.dxf", "05_Industrial_3D_Model.dxf" })
            {
                string text = File.ReadAllText(Path.Combine(run.Output, f));
                Assert.StartsWith("0", text.TrimStart());
                Assert.Contains("EOF", text);
            }

            var model = JObject.Parse(File.ReadAllText(Path.Combine(run.Output, "Hall6.EDB")));
            var t = model["Tables"];
            int frames = new[] { "Column Object Connectivity", "Beam Object Connectivity", "Brace Object Connectivity" }
                .Sum(n => t[n] == null ? 0 : ((JArray)t[n]["Rows"]).Count);
            Assert.Equal(23, frames);
            Assert.Equal(4, ((JArray)t["Joint Assignments - Restraints"]["Rows"]).Count);
            Assert.Equal((string)r["values"]["ModelPath"], Path.Combine(run.Output, "Hall6.EDB"));
        }
        // Gable truss, span 6, analysis off. Columns are the prismatic PG-COL at the eave depth 0.50 m:
        //   (0.50·0.008 + 2·0.20·0.014)·7850 = 75.4 kg/m; 4 × 6.5 m plus 4 extensions up to the top chord (1.2 m) = 30.8 m → 2321.1 kg.
        // Nothing was analysed, so drift and deflection are not passed.
        [Fact]
        public void TrussHallWithoutAnalysisWeighsPrismaticColumnsAndLeavesDriftUnchecked()
        {
            var s = Hall(6);
            s["HallType"] = "خرپای دوطرفه (Gable Truss)";
            s["RunAnalysisAndDesign"] = false;
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("006/model.EDB"), s);
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.Equal("done", (string)r["stage"]);
            var bom = File.ReadAllLines(Path.Combine(run.Output, "Industrial_BOM_Schedule.csv"), Encoding.UTF8);
            Assert.Contains("COL,PG-COL,8,30.80,75.4,2321.1,2.321", bom);
            Assert.Equal("بررسی شود", (string)r["tables"][0]["rows"][1][2]);
        }
        // Out-of-range input is clamped: span 2 m → 6 m, and a blank project name falls back to Industrial_Hall.
        [Fact]
        public void ClampsSpanAndBlankProjectName()
        {
            var s = Hall(2);
            s["ProjectName"] = "  ";
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("006/model.EDB"), s);
            Assert.True(run.Result != null, run.Log);
            Assert.Equal("done", (string)run.Result["stage"]);
            Assert.True(File.Exists(Path.Combine(run.Output, "Industrial_Hall.EDB")));
            var bom = File.ReadAllLines(Path.Combine(run.Output, "Industrial_BOM_Schedule.csv"), Encoding.UTF8);
            Assert.Contains("COL,PG-COL-TAP,4,26.00,69.7,1812.4,1.812", bom);
        }
    }
}
