/*
 * Runs the eldafen.seismic.period plugin on the 019 model. It checks the period T, the base-shear
 * coefficient C and the exponent K that the plugin derives for each direction, both in the result
 * values and in the auto seismic patterns written to the saved model. The form gives X and Y
 * different lateral systems, so a single model exercises both empirical period formulas and both
 * caps. The second test switches to a refused edition and site class combination and expects
 * zeroed periods.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class PeriodControl019Tests
    {
        static Dictionary<string, object> Form() => new Dictionary<string, object>
        {
            ["Code2800Edition"] = 5, ["ImportanceGroup"] = "3", ["SiteClass"] = "III", ["Ss"] = 1.0, ["S1"] = 0.4,
            ["BuildingHeightMeters"] = 30.0,
            ["LateralSystemX"] = "قاب خمشی بتنی ویژه", ["LateralSystemY"] = "قاب خمشی فولادی ویژه",
        };

        // Hand figures (2800 ed. 5, site III, Ss 1.0, S1 0.4, I 1, Ru 6.5 both ways, H 30 m):
        // Fs 1.1, F1 2.1 -> SDS = 2/3*1.1 = 0.7333, SD1 = 2/3*0.84 = 0.56, Ts = 0.7636.
        // X concrete SMF: Texp = 0.047*30^0.9 = 1.0035, 1.4*Texp = 1.4049; T = 1.2 (mode 2) -> Sa = 0.56/1.2,
        //   C = 0.46667/6.5 = 0.07179, K = 0.5*1.2+0.75 = 1.35.
        // Y steel SMF: Texp = 0.072*30^0.8 = 1.0942, cap 1.5318 < T 1.8 (mode 1) -> Sa = 0.56/1.5318 = 0.36558,
        //   C = 0.05624, K = 1.5159; drift uses T 1.8: Cd = 0.56/1.8/6.5 = 0.04786, Kd = 1.65. Mode 3 is torsional.
        [Fact]
        public void PeriodsAndCoefficientsFollow2800AndAreWrittenToThePatterns()
        {
            var run = HostRun.Start(HostRun.Plugin("eldafen.seismic.period"), HostRun.Model("019/model.EDB"), Form());
            Assert.True(run.Result != null, run.Log);
            Assert.True((bool)run.Result["ok"], run.Log);
            Assert.Equal("done", (string)run.Result["stage"]);
            var v = run.Result["values"];
            // X keeps its modal 1.2 because that is below 1.4·Texp = 1.4049. Y reports its modal
            // 1.8, even though its strength coefficient uses the capped 1.5318.
            Assert.Equal(1.2, (double)v["Tx"], 3);
            Assert.Equal(1.8, (double)v["Ty"], 3);
            Assert.Equal(0.07179, (double)v["CX"], 4);
            Assert.Equal(0.05624, (double)v["CY"], 4);
            // K = 0.5·T + 0.75. For X: 0.5·1.2 + 0.75 = 1.35. For Y, using the capped period:
            // 0.5·1.5318 + 0.75 = 1.5159.
            Assert.Equal(1.35, (double)v["KX"], 3);
            Assert.Equal(1.5159, (double)v["KY"], 3);

            var model = JObject.Parse(File.ReadAllText((string)run.Result["modelPath"]));
            var t = model["Tables"]["Load Pattern Definitions - Auto Seismic - User Coefficient"];
            var f = t["Fields"].Select(x => (string)x).ToList();
            var rows = t["Rows"].ToDictionary(r => (string)r[f.IndexOf("Name")], r => r);
            // EX takes the strength coefficient. EYDRIFT uses the uncapped T = 1.8: C =
            // 0.56/1.8/6.5 = 0.04786 and K = 0.5·1.8 + 0.75 = 1.65.
            Assert.Equal(0.07179, double.Parse((string)rows["EX"][f.IndexOf("C")], System.Globalization.CultureInfo.InvariantCulture), 4);
            Assert.Equal(0.04786, double.Parse((string)rows["EYDRIFT"][f.IndexOf("C")], System.Globalization.CultureInfo.InvariantCulture), 4);
            Assert.Equal(1.65, double.Parse((string)rows["EYDRIFT"][f.IndexOf("K")], System.Globalization.CultureInfo.InvariantCulture), 3);
        }

        [Fact]
        public void SiteClassVIInEdition4IsRefused()
        {
            var form = Form();
            // Form returns a fresh dictionary, so overwriting both keys here leaves the other
            // test's inputs unchanged.
            form["Code2800Edition"] = 4; form["SiteClass"] = "VI";
            var run = HostRun.Start(HostRun.Plugin("eldafen.seismic.period"), HostRun.Model("019/model.EDB"), form);
            Assert.True(run.Result != null, run.Log);
            Assert.False((bool)run.Result["passed"], run.Log);
            // A refused run reports Tx as exactly 0.0, so no precision argument is needed.
            Assert.Equal(0.0, (double)run.Result["values"]["Tx"]);
        }
    }
}
