/*
 * Runs the eldafen.seismic.scale plugin on the 012 fixture models. Each test checks the values the
 * plugin reports and the numbers it writes back into the saved model's JSON tables. Every run uses
 * the same Form, and the table checks find the written model through the result's modelPath, then
 * index rows by their Name column. The second test first removes the response-spectrum table and
 * rebuilds SPX and SPY through the ETABS API, so scaling must also work on cases the plugin did
 * not define itself.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ETABSv1;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class SeismicScale012Tests
    {
        /// <summary>
        /// All three tests share this form. The edition is an int and Ss and S1 are doubles, all
        /// passed to the host through an object dictionary.
        /// </summary>
        static Dictionary<string, object> Form() => new Dictionary<string, object>
        {
            ["Code2800Edition"] = 5, ["ImportanceGroup"] = "3", ["SiteClass"] = "III", ["Ss"] = 1.0, ["S1"] = 0.4,
            ["LateralSystemX"] = "قاب خمشی بتنی ویژه", ["LateralSystemY"] = "قاب خمشی بتنی ویژه",
        };

        /// <summary>
        /// Indexes a table's rows by their Name cell and returns the field list through f, so
        /// callers can find a column with f.IndexOf. A duplicate name makes ToDictionary throw, and
        /// a table with no Name field gives index -1, so the lookup fails.
        /// </summary>
        static Dictionary<string, JToken> Rows(JObject model, string table, out List<string> f)
        {
            var t = model["Tables"][table];
            var fields = t["Fields"].Select(x => (string)x).ToList();
            f = fields;
            return t["Rows"].ToDictionary(r => (string)r[fields.IndexOf("Name")], r => r);
        }

        /// <summary>
        /// Cells are stored as strings. Parsing with the invariant culture keeps "2.15531" readable
        /// as 2.15531 even on machines whose culture writes a decimal comma.
        /// </summary>
        static double Num(JToken row, List<string> f, string field) => double.Parse((string)row[f.IndexOf(field)], CultureInfo.InvariantCulture);

        // Hand figures: Aj = (max/avg / 1.2)², 1 to 3: X 1.38 -> 1.3225, Y 1.26 -> 1.1025; ecc = 0.05·Aj.
        // Ed. 5 scaling on SF0 = g·I/Ru = 9.80665/6.5 = 1.50872: X max(1, 1000/700) = 1.42857 -> SF 2.15531;
        // Y max(1, 1200/1000) = 1.2 -> SF 1.81046.
        [Fact]
        public void AjAndSpectrumScaleAreWorkedOutAndWritten()
        {
            var run = HostRun.Start(HostRun.Plugin("eldafen.seismic.scale"), HostRun.Model("012/model.EDB"), Form());
            // Passing run.Log as the message shows the host's log when no result object came back.
            Assert.True(run.Result != null, run.Log);
            Assert.True((bool)run.Result["ok"], run.Log);
            Assert.Equal("done", (string)run.Result["stage"]);
            var v = run.Result["values"];
            // A precision of 4 rounds both sides to four decimals. (1.38/1.2)² = 1.15² = 1.3225,
            // so the value matches exactly.
            Assert.Equal(1.3225, (double)v["AjX"], 4);
            Assert.Equal(1.1025, (double)v["AjY"], 4);
            Assert.Equal(1.42857, (double)v["SpectrumScaleX"], 4);
            Assert.Equal(1.2, (double)v["SpectrumScaleY"], 4);
            Assert.True("pass" == (string)v["Status"], string.Join("\n", run.Result["messages"]));

            var model = JObject.Parse(File.ReadAllText((string)run.Result["modelPath"]));
            List<string> f;
            var rs = Rows(model, "Load Case Definitions - Response Spectrum", out f);
            // The written SF is the base 1.50872 times the spectrum scale: 1.50872 · 1.42857 =
            // 2.15531 for SPX, and 1.50872 · 1.2 = 1.81046 for SPY.
            Assert.Equal(2.15531, Num(rs["SPX"], f, "Trans Accel SF"), 4);
            Assert.Equal(1.81046, Num(rs["SPY"], f, "Trans Accel SF"), 4);
            var pat = Rows(model, "Load Pattern Definitions - Auto Seismic - User Coefficient", out f);
            // EXN's ratio is 0.05 · AjX = 0.05 · 1.3225 = 0.066125. EYP uses AjY instead: 0.05 ·
            // 1.1025 = 0.055125.
            Assert.Equal(0.066125, Num(pat["EXN"], f, "Ecc Ratio"), 4);
            Assert.Equal(0.055125, Num(pat["EYP"], f, "Ecc Ratio"), 4);
        }

        // SPX and SPY made through the ETABS API, as an automodel makes them (SF g·I/Ru = 1.50872): scaled as above.
        [Fact]
        public void SpectrumCasesMadeThroughTheApiAreScaled()
        {
            string path = HostRun.Model("012/model.EDB");
            var m = JObject.Parse(File.ReadAllText(path));
            ((JObject)m["Tables"]).Remove("Load Case Definitions - Response Spectrum");
            File.WriteAllText(path, m.ToString());
            var etabs = new Helper().CreateObjectProgID(Helper.ProgId);
            etabs.ApplicationStart();
            var sap = etabs.SapModel;
            sap.File.OpenFile(path);
            foreach (var c in new[] { "SPX", "SPY" })
            {
                // Each case gets one load: SPX acts along U1 and SPY along U2, both using the same
                // function and Global axes. The arrays go by ref because SetLoads takes them that
                // way.
                string[] dir = { c == "SPX" ? "U1" : "U2" }, fn = { "2800v5-Site" }, cs = { "Global" };
                // The starting SF is g·I/Ru = 9.80665/6.5 ≈ 1.50872, the same base the plugin
                // multiplies. This lets the expected values match the first test.
                double[] sf = { 9.80665 / 6.5 }, ang = { 0 };
                sap.LoadCases.ResponseSpectrum.SetCase(c);
                sap.LoadCases.ResponseSpectrum.SetLoads(c, 1, ref dir, ref fn, ref sf, ref cs, ref ang);
            }
            // The true argument saves the model on exit, so the host run below reads the API-made
            // cases from the same path.
            etabs.ApplicationExit(true);

            var run = HostRun.Start(HostRun.Plugin("eldafen.seismic.scale"), path, Form());
            Assert.True(run.Result != null, run.Log);
            var model = JObject.Parse(File.ReadAllText((string)run.Result["modelPath"]));
            List<string> f;
            var rs = Rows(model, "Load Case Definitions - Response Spectrum", out f);
            Assert.Equal(2.15531, Num(rs["SPX"], f, "Trans Accel SF"), 4);
            Assert.Equal(1.81046, Num(rs["SPY"], f, "Trans Accel SF"), 4);
        }

        [Fact]
        public void AModelWithoutSeismicCasesIsReported()
        {
            var run = HostRun.Start(HostRun.Plugin("eldafen.seismic.scale"), HostRun.Model("012/noquake.EDB"), Form());
            Assert.True(run.Result != null, run.Log);
            // A model with no seismic cases gives a warning status rather than an error, and at
            // least one message must name EX.
            Assert.Equal("warning", (string)run.Result["values"]["Status"]);
            Assert.Contains(run.Result["messages"], m => ((string)m).Contains("EX"));
        }
    }
}
