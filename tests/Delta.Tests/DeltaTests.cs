using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class DeltaExportTests
    {
        static string Exe { get { return Path.Combine(HostRun.Root, "out", "delta", "deltaexport.exe"); } }

        // A fresh folder with the carried model, its _pack_values.json and the change files.
        static string Work()
        {
            string dir = Path.Combine(Path.GetTempPath(), "deltatests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (var f in new[] { "model.EDB", "_pack_values.json", "changes.csv", "seismic.csv" })
                File.Copy(HostRun.Data(f), Path.Combine(dir, f));
            return dir;
        }

        // Starts `mono deltaexport.exe args` in dir with ETABS pointed at the stand-in; returns exit code and stdout.
        static int Run(string dir, out string output, params string[] args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = dir,
            };
            psi.EnvironmentVariables["BRAROVEL_ETABS_EXE"] = Path.Combine(HostRun.Root, "out", "delta", "ETABSv1.dll");
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd() + err.Result;
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        static List<string[]> Csv(string path) { return File.ReadAllLines(path).Select(l => l.Split(',')).ToList(); }

        static string Cell(string path, string key, string field)
        {
            var rows = Csv(path);
            return rows.Skip(1).First(r => r.Contains(key))[Array.IndexOf(rows[0], field)];
        }

        // By hand (model in N, mm; the export session in kN, m). Changes: frame B1 → clone "D" + 0.35·100 + "X" + 0.6·100
        // + "_0" = D35X60_0, 600 deep × 350 wide in the model's mm; wall section W25 = W20 at 0.25 m → 250 mm, on A1;
        // BR1 → BOX200X200X10, built from its name in IPE200's S235. Seismic file: EX C 0.12 → 0.09, K 1 → 1.2.
        // B2 (point 4 → 3) lies on wall A1 over its whole 4 m → section None; B1 runs beside the wall, not on it.
        // Results: reaction −60,000 N → −60 kN, displacement 4.5 mm → 0.0045 m; the first modal case's periods.
        // Walls and a dual system in _pack_values.json → fifty/ (share 0.5) and wall25/ (wall stiffness × 0.001).
        [Fact]
        public void Exports_the_changed_model_with_results_and_wall_bundles()
        {
            string dir = Work(), output;
            int code = Run(dir, out output, "model.EDB", "bundle", "--changes", "changes.csv", "--seismic", "seismic.csv");
            Assert.True(code == 0, output);
            string b = Path.Combine(dir, "bundle"), t = Path.Combine(b, "tables");

            var m = JObject.Parse(File.ReadAllText(Path.Combine(b, "manifest.json")));
            Assert.Equal("delta-bundle", (string)m["format"]);
            Assert.Equal("concrete", (string)m["structureType"]);
            Assert.Equal("N_mm_C", (string)m["databaseUnits"]);
            Assert.Equal("Dead", (string)m["stiffnessCase"]);
            Assert.Equal(new[] { "Dead", "EX" }, m["cases"].ToObject<string[]>());
            Assert.Equal("changes.csv", (string)m["changes"]);
            Assert.Contains("changes applied: 4", File.ReadAllText(Path.Combine(b, "export.log")));

            string rect = Path.Combine(t, "Frame_Section_Property_Definitions___Concrete_Rectangular.csv");
            Assert.Equal("600", Cell(rect, "D35X60_0", "Depth"));
            Assert.Equal("350", Cell(rect, "D35X60_0", "Width"));
            Assert.Equal("10", Cell(Path.Combine(t, "Frame_Section_Property_Definitions___Steel_Box_Tube.csv"), "BOX200X200X10", "tf"));
            string assigned = Path.Combine(t, "Frame_Assignments___Section_Properties.csv");
            Assert.Equal("D35X60_0", Cell(assigned, "B1", "Section Property"));
            Assert.Equal("None", Cell(assigned, "B2", "Section Property"));
            Assert.Equal("BOX200X200X10", Cell(assigned, "BR1", "Section Property"));
            Assert.Equal("250", Cell(Path.Combine(t, "Wall_Property_Definitions___Specified.csv"), "W25", "Wall Thickness"));
            Assert.Equal("W25", Cell(Path.Combine(t, "Area_Assignments___Section_Properties.csv"), "A1", "Section Property"));
            string seismic = Path.Combine(t, "Load_Pattern_Definitions___Auto_Seismic___User_Coefficient.csv");
            Assert.Equal("0.09", Cell(seismic, "EX", "C"));
            Assert.Equal("1.2", Cell(seismic, "EX", "K"));

            string r = Path.Combine(b, "results");
            Assert.Equal(new[] { "EX", "1", "-60", "0", "0", "0", "0", "0" }, Csv(Path.Combine(r, "react.csv")).Single(x => x[0] == "EX"));
            Assert.Equal(0.0045, double.Parse(Csv(Path.Combine(r, "disp.csv"))[1][2], CultureInfo.InvariantCulture), 12);
            Assert.Equal(7, File.ReadAllLines(Path.Combine(r, "joints.csv")).Length);
            Assert.Equal(new[] { "0.42", "0.31" }, File.ReadAllLines(Path.Combine(r, "periods.csv")));

            Assert.Contains("share,0.5", File.ReadAllLines(Path.Combine(b, "fifty", "fifty.txt")));
            Assert.True(File.Exists(Path.Combine(b, "fifty", "manifest.json")));
            Assert.Contains("walls,1", File.ReadAllLines(Path.Combine(b, "wall25", "wall25.txt")));
            Assert.Equal("0.001", Cell(Path.Combine(b, "wall25", "tables", "Area_Assignments___Stiffness_Modifiers.csv"), "A1", "f11Mod"));
        }

        // A missing bundle argument is a usage error (2); a model that is not there is a failure (1).
        [Fact]
        public void Bad_arguments_give_usage_and_error_codes()
        {
            string dir = Work(), output;
            Assert.Equal(2, Run(dir, out output, "model.EDB"));
            Assert.Contains("deltaexport <model.EDB> <bundle dir>", output);
            Assert.Equal(1, Run(dir, out output, "missing.EDB", "bundle"));
            Assert.Contains("ERROR: model file does not exist", File.ReadAllText(Path.Combine(dir, "bundle", "export.log")));
            Assert.False(File.Exists(Path.Combine(dir, "bundle", "manifest.json")));
        }
    }
}
