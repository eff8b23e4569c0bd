/*
 * Checks the steel drawings control: the DXF sheets it writes, its bill of materials and its total
 * steel weight. In the first test the connections control runs first with only base-plate design
 * on, and its connections_design.json is passed to the drawings run through ConnectionsJsonPath.
 * The second run omits that path, so plate weights are estimated, and it turns off the 3-D sheet.
 * The third removes every column and beam and expects nothing to be written. Entities parses a DXF
 * into one dictionary per entity, so the tests can search by entity type, layer and group code.
 * BomRow picks one bill-of-materials row by section name.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class SteelDrawings071Tests
    {
        static string Id = "eldafen.steel.drawings";

        // Entities of a DXF file: type under "0", and the first value of each group code.
        static List<Dictionary<string, string>> Entities(string path)
        {
            var lines = File.ReadAllLines(path).Select(l => l.Trim()).ToArray();
            var list = new List<Dictionary<string, string>>();
            Dictionary<string, string> cur = null;
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                if (lines[i] == "0") list.Add(cur = new Dictionary<string, string> { { "0", lines[i + 1] } });
                else if (cur != null && !cur.ContainsKey(lines[i])) cur[lines[i]] = lines[i + 1];
            }
            return list;
        }

        static JToken BomRow(JObject r, string section)
        {
            // Table 1 is the bill of materials, keyed by the section in column 1. First throws if
            // that section is absent.
            return ((JArray)r["tables"][1]["rows"]).First(x => (string)x[1] == section);
        }

        // Model: columns 1 and 2 BOX200X200X10 at x = 0 and 6000, 3 m high; beam 3 IPE300 (300×150×10×7) between their tops.
        // Box A = 200² − 180² = 7600 mm² → 7600e-6·7850 = 59.66 kg/m, 2 × 3.0 m → 357.96 kg.
        // IPE A = 2·150·10 + 280·7 = 4960 mm² → 38.936 kg/m, 6.0 m → 233.616 kg. Frames 591.576 kg.
        // 057 designs both base plates 400×400×15: 2 × 0.4·0.4·0.015·7850·1.18 = 44.4624 kg, plus 10 % of the frames
        // 59.1576 → plates 103.62 kg, total 695.196 kg.
        [Fact]
        public void DrawsModelAndWeighsItWithPlatesFromConnectionsControl()
        {
            var conn = HostRun.Start(HostRun.Plugin("eldafen.steel.connections"), HostRun.Model("071/model.EDB"), new Dictionary<string, object>
            {
                { "DesignMomentConnections", false }, { "DesignSimpleConnections", false }, { "DesignGussetPlates", false },
                { "DesignColumnSplices", false }, { "DesignBasePlates", true },
            });
            Assert.True((bool)conn.Result["passed"], conn.Log);
            // The file the connections run writes to its own output folder is the input of the
            // next run.
            string json = Path.Combine(conn.Output, "connections_design.json");

            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("071/model.EDB"), new Dictionary<string, object> { { "ConnectionsJsonPath", json } });
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"], (string)r["summary"] + run.Log);
            var v = r["values"];
            Assert.True((bool)v["ConnectionsJsonUsed"]);
            Assert.Equal(5, (int)v["SheetsGenerated"]);
            Assert.Equal(2, (int)v["ColumnCount"]);
            Assert.Equal(1, (int)v["BeamCount"]);
            // 695.196 kg rounds to 695.2.
            Assert.Equal(695.2, (double)v["TotalSteelWeightKg"]);

            var box = BomRow((JObject)r, "BOX200X200X10");
            // BOM columns: count at 2, kg/m at 3, total length in m at 4 (3.0 × 2 = 6.00), weight
            // in kg at 5.
            Assert.Equal("2", (string)box[2]); Assert.Equal("59.66", (string)box[3]); Assert.Equal("6.00", (string)box[4]); Assert.Equal("358.0", (string)box[5]);
            var ipe = BomRow((JObject)r, "IPE300");
            Assert.Equal("38.94", (string)ipe[3]); Assert.Equal("233.6", (string)ipe[5]);
            // The plates row is found by its Persian label; 103.62 kg rounds to 103.6.
            Assert.Equal("103.6", (string)BomRow((JObject)r, "ورق‌های کف‌ستون و اتصالات")[5]);

            string csv = File.ReadAllText(Path.Combine(run.Output, "Steel_BOM.csv"));
            // Each CSV line holds type, section, count, kg/m, length, kg, then tonnes (358.0 kg
            // gives 0.358). The total row has 12.00 m, the sum of 6.00 + 6.00.
            Assert.Contains("BOX,BOX200X200X10,2,59.66,6.00,358.0,0.358", csv);
            Assert.Contains("IPE,IPE300,1,38.94,6.00,233.6,0.234", csv);
            Assert.Contains("TOTAL,GRAND TOTAL,3,0.00,12.00,695.2,0.695", csv);
            Assert.True(File.Exists(Path.Combine(run.Output, "Steel_BOM.txt")));

            // Sheet 1: a tag per column, and 057's 400 mm plate drawn around column 1 (x = ±200)
            var s1 = Entities(Path.Combine(run.Output, "01_Steel_Column_BasePlate_Plan.dxf"));
            var tags = s1.Where(e => e["0"] == "TEXT" && e["8"] == "S-COL-TAG").Select(e => e["1"]).ToList();
            Assert.Equal(2, tags.Count);
            Assert.All(tags, t => Assert.EndsWith("BOX200X200X10", t));
            // Keeping x below 3000 leaves the vertices around column 1 at x = 0, since column 2
            // stands at 6000. A 400 mm plate then spans -200 to 200.
            var plateX = s1.Where(e => e["0"] == "VERTEX" && e["8"] == "S-BASEPLATE").Select(e => double.Parse(e["10"])).Where(x => x < 3000).ToList();
            Assert.Equal(-200, plateX.Min()); Assert.Equal(200, plateX.Max());

            // Sheet 2: the beam on its axis from (0,0) to (6000,0), labelled centred at mid-span
            var s2 = Entities(Path.Combine(run.Output, "02_Steel_Framing_Plans.dxf"));
            // DXF codes 10/20 hold the start point and 11/21 the end point. They are compared as
            // text, so the values must be written exactly as "0" and "6000".
            Assert.Contains(s2, e => e["0"] == "LINE" && e["8"] == "S-BEAM-MAIN" && e["10"] == "0" && e["20"] == "0" && e["11"] == "6000" && e["21"] == "0");
            // Alignment codes 72 = 1 (horizontal centre) and 73 = 2 (middle) make code 11 the
            // text's anchor point, here x = 3000 at mid-span.
            Assert.Contains(s2, e => e["0"] == "TEXT" && e["1"] == "IPE300" && e["11"] == "3000" && e["72"] == "1" && e["73"] == "2");

            // 3-D model: a box of 6 faces per column, three plates of 6 faces for the I beam
            var s5 = Entities(Path.Combine(run.Output, "05_Steel_3D_Model.dxf"));
            Assert.Equal(12, s5.Count(e => e["0"] == "3DFACE" && e["8"] == "3D-COLUMNS"));
            Assert.Equal(18, s5.Count(e => e["0"] == "3DFACE" && e["8"] == "3D-BEAMS"));
            Assert.True(File.Exists(Path.Combine(run.Output, "03_Steel_Column_Schedule_Braces.dxf")));
            Assert.True(File.Exists(Path.Combine(run.Output, "04_Steel_Connection_Details_BOM.dxf")));
        }

        // Without connections_design.json the plates are sized here: 200 + 160 → 400×400, tp 20 (depth < 260):
        // 2 × 0.4·0.4·0.020·7850·1.18 = 59.2832 + 59.1576 = 118.44 kg; total 591.576 + 118.4408 = 710.0 kg.
        [Fact]
        public void EstimatesPlatesWithoutConnectionsJson()
        {
            // With no ConnectionsJsonPath, plates are sized by the control itself, and the 3-D
            // sheet is turned off.
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("071/model.EDB"), new Dictionary<string, object> { { "Generate3DModel", false } });
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.True((bool)r["passed"], (string)r["summary"] + run.Log);
            Assert.False((bool)r["values"]["ConnectionsJsonUsed"]);
            Assert.Equal(710.0, (double)r["values"]["TotalSteelWeightKg"]);
            // Four sheets, because sheet 5 is not generated.
            Assert.Equal(4, (int)r["values"]["SheetsGenerated"]);
            Assert.False(File.Exists(Path.Combine(run.Output, "05_Steel_3D_Model.dxf")));
        }

        // No steel members: the control fails before writing any drawing.
        [Fact]
        public void ModelWithoutSteelMembersIsReported()
        {
            string model = HostRun.Model("071/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            ((JObject)o["Tables"]).Remove("Column Object Connectivity");
            ((JObject)o["Tables"]).Remove("Beam Object Connectivity");
            // Without column or beam connectivity, the model has no steel members left.
            File.WriteAllText(model, o.ToString());
            var run = HostRun.Start(HostRun.Plugin(Id), model);
            var r = run.Result;
            Assert.True(r != null, run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.False((bool)r["passed"]);
            Assert.Contains("هیچ عضو فولادی", (string)r["summary"]);
            // No DXF and no BOM file may be written when the check fails early.
            Assert.Empty(Directory.GetFiles(run.Output, "*.dxf"));
            Assert.False(File.Exists(Path.Combine(run.Output, "Steel_BOM.csv")));
        }
    }
}
