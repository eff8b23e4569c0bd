/*
 * Runs the eldafen.steel.stability plugin on the 030 models to check the stability coefficient θ =
 * Px·Δ/V per story and direction. With Cd 4, Story1 X falls between 0.10 and θmax, so with
 * ApplyDirectAnalysis on the run must pass as a warning and save Model_SteelStability.EDB. That
 * file must hold load-based iterative P-Δ, notional loads and Direct Analysis preferences. With
 * the option off the same model fails and nothing is saved, and with the default Cd it becomes
 * unstable.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class Stability030Tests
    {
        const string Id = "eldafen.steel.stability";

        // By hand (θ = Px·Δ/V; Cd, Ie and h cancel; Px = Dead + 0.5 Live, Bottom rows only):
        //   Story2: Px = 2000 + 250 = 2250; θx = 2250·0.004/300 = 0.030; θy = 2250·0.003/250 = 0.027
        //   Story1: Px = 4500 + 500 = 5000; θx = 5000·0.012/500 = 0.120; θy = 5000·0.002/450 = 0.02222
        // Cd = 4, β = 1: θmax = 0.5/4 = 0.125, so Story1 X lies in (0.10, θmax]: P-Δ required.
        static Dictionary<string, object> Form(bool apply)
        {
            // Setting Cd to 4 in both directions makes θmax = 0.5/4 = 0.125, just above Story1 X's
            // 0.120.
            return new Dictionary<string, object> { { "CdX", 4 }, { "CdY", 4 }, { "ApplyDirectAnalysis", apply } };
        }

        /// <summary>
        /// Reads a table straight from an EDB file as lists of string cells and returns its field
        /// names through fields.
        /// </summary>
        static List<List<string>> Rows(string edb, string table, out List<string> fields)
        {
            var t = JObject.Parse(File.ReadAllText(edb))["Tables"][table];
            fields = t["Fields"].Select(x => (string)x).ToList();
            return t["Rows"].Select(r => r.Select(x => (string)x).ToList()).ToList();
        }

        [Fact]
        public void Applies_direct_analysis_and_accepts_theta_between_010_and_max()
        {
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("030/model.EDB"), Form(true));
            var r = run.Result;
            Assert.True(r != null && (bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.True((bool)r["passed"], (string)r["summary"]);
            var v = r["values"];
            Assert.Equal("warning", (string)v["Status"]);
            Assert.Equal("pdelta_required", (string)v["StabilityStatus"]);
            // Story1 X: 5000 · 0.012/500 = 0.120. Story2 Y gives the larger Y value: 2250 ·
            // 0.003/250 = 0.027.
            Assert.Equal(0.12, (double)v["MaxThetaX"], 5);
            Assert.Equal(0.027, (double)v["MaxThetaY"], 5);
            // θmax = 0.5/(β·Cd) = 0.5/(1 · 4) = 0.125.
            Assert.Equal(0.125, (double)v["ThetaMaxX"], 4);
            Assert.Equal(1, (int)v["AnalysesRun"]);
            Assert.True((bool)v["DirectAnalysisApplied"]);

            string edb = Path.Combine(run.Output, "Model_SteelStability.EDB");
            Assert.True(File.Exists(edb), run.Log);
            List<string> f;
            // P-Δ: iterative on loads, Dead 1.0 and Live 0.5
            var pd = Rows(edb, "P-Delta Option Definition", out f);
            // Cells are compared as strings, so the tolerance must be written as exactly "0.001".
            Assert.Equal("Iterative Based on Loads", pd[0][f.IndexOf("Method")]);
            Assert.Equal("0.001", pd[0][f.IndexOf("Convergence Tolerance")]);
            // The P-Δ rows must list Dead at 1 first and then Live at 0.5, matching Px = Dead +
            // 0.5·Live.
            Assert.Equal(new[] { "Dead=1", "Live=0.5" }, pd.Select(x => x[f.IndexOf("Load Pattern")] + "=" + x[f.IndexOf("Scale Factor")]));
            // notional loads 0.002·Dead in X and Y
            var nl = Rows(edb, "Load Pattern Definitions - Auto Notional", out f);
            // Each row is joined with spaces as name, pattern, ratio and direction, giving one
            // notional pattern per direction.
            Assert.Equal(new[] { "NX_DAM Dead 0.002 X", "NY_DAM Dead 0.002 Y" }, nl.Select(x => string.Join(" ", x)));
            var pref = Rows(edb, "Steel Frame Design Preferences - AISC 360-16", out f);
            Assert.Equal("Direct Analysis", pref[0][f.IndexOf("Analysis Method")]);
        }

        [Fact]
        public void Theta_above_010_fails_without_load_based_pdelta()
        {
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("030/model.EDB"), Form(false));
            Assert.True((bool)run.Result["ok"], run.Log);
            Assert.False((bool)run.Result["passed"]);
            Assert.Equal("fail", (string)run.Result["values"]["Status"]);
            // With direct analysis off, no analysis runs and no model file is saved.
            Assert.Equal(0, (int)run.Result["values"]["AnalysesRun"]);
            Assert.False(File.Exists(Path.Combine(run.Output, "Model_SteelStability.EDB")));
            // default Cd = 5.5: θmax = 0.5/5.5 = 0.0909 < 0.12, so Story1 X is unstable
            var unstable = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("030/model.EDB"), new Dictionary<string, object>());
            Assert.Equal("unstable", (string)unstable.Result["values"]["StabilityStatus"]);
            Assert.Contains("Story1 (X)", (string)unstable.Result["summary"]);
        }

        [Fact]
        public void Model_without_story_forces_is_reported()
        {
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("030/noresults.EDB"), Form(false));
            Assert.True((bool)run.Result["ok"], run.Log);
            Assert.False((bool)run.Result["passed"]);
            // The noresults model lacks story force results, so the summary must name the Story
            // Forces table.
            Assert.Contains("Story Forces", (string)run.Result["summary"]);
        }
    }
}
