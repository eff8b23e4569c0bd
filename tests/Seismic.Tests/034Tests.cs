/*
 * Runs the eldafen.seismic.drift plugin on the 034 model. The test covers the whole chain from
 * periods, through spectrum scaling and drift-case scaling, to per-story drift checks against the
 * 2800 limit divided by rho. It asserts the log line, the problem counts, cells of the static
 * drift table, and the spectrum SF and drift-pattern C and K written into the saved model. The
 * second test deletes the Story Drifts results and expects a reported failure rather than a pass.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class DriftControl034Tests
    {
        static Dictionary<string, object> Form() => new Dictionary<string, object>
        {
            ["Code2800Edition"] = 5, ["ImportanceGroup"] = "3", ["SiteClass"] = "III", ["HazardZone"] = "خیلی زیاد",
            ["Ss"] = 1.0, ["S1"] = 0.4, ["BaseStoryName"] = "Story1", ["Rho"] = 1.2,
            ["LateralSystemX"] = "قاب خمشی بتنی ویژه", ["LateralSystemY"] = "قاب خمشی بتنی ویژه",
        };

        /// <summary>
        /// Parses a string cell with the invariant culture, so a decimal point stays valid under
        /// any locale.
        /// </summary>
        static double Num(JToken t) => double.Parse((string)t, CultureInfo.InvariantCulture);

        // Hand figures (2800 ed. 5, site III, Ss 1.0, S1 0.4, Ie 1, concrete SMF: Ru 6.5, Cd 5.5):
        // SD1 = 0.56; modal Tx = 1.2 (mode 2), Ty = 1.8 (mode 1; mode 3 torsional).
        // Drift patterns: CX = 0.56/1.2/6.5 = 0.0718, KX = 0.5*1.2+0.75 = 1.35; CY = 0.56/1.8/6.5 = 0.0479, KY = 1.65.
        // Spectrum base SF g*Ie/Ru = 9.80665/6.5 = 1.50872; scaling EX/SPX = 1000/700 -> SPX 2.15531, EY/SPY 1200/1000 -> SPY 1.81046.
        // Drift cases: EXDRIFT/SPXDRIFT = 300/240 = 1.25 -> SPXDRIFT 2.15531*1.25 = 2.69413; 400/500 < 1 -> SPYDRIFT stays 1.81046.
        // Limit 0.020 (group 3) / rho 1.2 = 0.01667 (moment frame); ratio = drift*5.5: Story3 EXDRIFT 0.0165 passes,
        // Story2 EXDRIFT 0.022, Story3/Story2 EYDRIFT 0.022/0.0275 and Story2 SPYDRIFT 0.02475 fail.
        [Fact]
        public void PeriodsScalingAndDriftRatiosFollow2800()
        {
            var run = HostRun.Start(HostRun.Plugin("eldafen.seismic.drift"), HostRun.Model("034/model.EDB"), Form());
            Assert.True(run.Result != null, run.Log);
            Assert.True((bool)run.Result["ok"], run.Log);
            Assert.Equal("done", (string)run.Result["stage"]);
            // The log must hold both periods formatted to three decimals, in exactly this text.
            Assert.Contains("T(X)=1.200s, T(Y)=1.800s", run.Log);
            var v = run.Result["values"];
            Assert.Equal(2, (int)v["StaticProblematicCount"]);
            Assert.Equal(1, (int)v["DynamicProblematicCount"]);
            Assert.Equal(2, (int)v["SeismicDesignCategory"]);

            // The static table is found by a substring of its title rather than by its position
            // among the result tables.
            var stat = run.Result["tables"].First(t => ((string)t["title"]).Contains("استاتیکی"))["rows"].ToList();
            // Column 4 is the drift ratio, column 5 the limit and column 6 the verdict. The first
            // row's 0.0165 is under the limit 0.020/1.2 = 0.016667, which rounds to 0.0167, so it
            // reads "OK".
            Assert.Equal(0.0165, Num(stat[0][4]), 4);
            Assert.Equal(0.0167, Num(stat[0][5]), 4);
            Assert.Equal("OK", (string)stat[0][6]);
            // The fifth row's 0.0275 is above the same limit, so its verdict is anything but "OK".
            Assert.Equal(0.0275, Num(stat[4][4]), 4);
            Assert.NotEqual("OK", (string)stat[4][6]);

            var model = JObject.Parse(File.ReadAllText((string)run.Result["modelPath"]));
            var rs = model["Tables"]["Load Case Definitions - Response Spectrum"];
            var f = rs["Fields"].Select(x => (string)x).ToList();
            // Rows are keyed by their first cell, the case name, and mapped to the parsed Trans
            // Accel SF.
            var sf = rs["Rows"].ToDictionary(r => (string)r[0], r => Num(r[f.IndexOf("Trans Accel SF")]));
            Assert.Equal(2.15531, sf["SPX"], 4);
            Assert.Equal(1.81046, sf["SPY"], 4);
            // EXDRIFT/SPXDRIFT = 300/240 = 1.25 > 1, so SPXDRIFT = 2.15531 · 1.25 = 2.69413.
            // SPYDRIFT's ratio of 400/500 is below 1, so it keeps the SPY value.
            Assert.Equal(2.69413, sf["SPXDRIFT"], 4);
            Assert.Equal(1.81046, sf["SPYDRIFT"], 4);
            var ap = model["Tables"]["Load Pattern Definitions - Auto Seismic - User Coefficient"];
            var af = ap["Fields"].Select(x => (string)x).ToList();
            var rows = ap["Rows"].ToDictionary(r => (string)r[0], r => r);
            // The drift pattern uses the modal period uncapped: CX = 0.56/1.2/6.5 = 0.0718, and KY
            // = 0.5·1.8 + 0.75 = 1.65.
            Assert.Equal(0.0718, Num(rows["EXDRIFT"][af.IndexOf("C")]), 4);
            Assert.Equal(1.65, Num(rows["EYDRIFT"][af.IndexOf("K")]), 3);
        }

        [Fact]
        public void MissingDriftTableIsReportedNotPassed()
        {
            string model = HostRun.Model("034/model.EDB");
            var m = JObject.Parse(File.ReadAllText(model));
            ((JObject)m["Results"]).Remove("Story Drifts");
            File.WriteAllText(model, m.ToString());
            var run = HostRun.Start(HostRun.Plugin("eldafen.seismic.drift"), model, Form());
            Assert.True(run.Result != null, run.Log);
            Assert.False((bool)run.Result["passed"], run.Log);
            Assert.Contains("خطا در اجرای تحلیل دریفت", (string)run.Result["summary"]);
        }
    }
}
