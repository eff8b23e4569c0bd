/*
 * Runs the ca.automodel plug-in through HostRun on the 016 model and checks the site class, loads
 * and factors it reports. It then checks the material and combination rows the plug-in saved into
 * the model file. A third test chains two steps: values from one automodel run are passed
 * unchanged as inputs to ca.shearwall on the 036 model.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host.Tests;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CanadaA.Tests
{
    public class AutoModel016Tests
    {
        const string Host = "ETABS.PluginHost.CA.exe";

        /// <summary>
        /// Settings go in with no upstream inputs; every test here uses the 016 model and the CA
        /// host.
        /// </summary>
        static HostRun.Run AutoModel(Dictionary<string, object> settings)
        {
            return HostRun.Start(HostRun.Plugin("ca.automodel"), HostRun.Model("016/model.EDB"), settings, null, Host);
        }

        [Fact]
        public void AutoModelClassifiesSiteAndWritesMaterialsAndCombosIntoTheModel()
        {
            var run = AutoModel(new Dictionary<string, object> { { "Province", "ON" }, { "ImportanceCategory", "High" }, { "Sa10", 0.25 } });
            Assert.Equal("done", (string)run.Result["stage"]);
            var v = run.Result["values"];
            // High: IE = 1.3; IE·S(0.2) = 0.585 (SC3 band), IE·S(1.0) = 1.3·0.25 = 0.325 > 0.3 → SC4.
            Assert.Equal("SC4", (string)v["caSC"]);
            Assert.Equal(1.3, (double)v["caIE"]);
            Assert.Equal("ON", (string)v["caProvince"]);
            // hn = 4·3 = 12 m; Ta = 0.05·12^0.75 = 0.05·6.447 = 0.322 s (ductile walls).
            Assert.Equal(12.0, (double)v["caHeightM"]);
            // Row 5, column 1 of the first table holds the period line, compared as text with
            // two-decimal factors.
            Assert.Equal("Ta = 0.322 s, Mv = 1.00, J = 1.00", (string)run.Result["tables"][0]["rows"][5][1]);
            // Snow ULS = Is·(Ss·Cb·Cw·Cs·Ca + Sr) = 1.15·(2.0·0.8 + 0.4) = 2.30; wind = 1.15·0.45·1·1·2·0.8 = 0.828 kPa.
            Assert.Equal(2.3, (double)v["caSnowKpa"], 3);
            Assert.Equal(0.828, (double)v["caWindKpa"], 3);
            // αc = 0.5 + 0.6·0.25 = 0.65; αw = 1 − 0.35·(3.5 − 1) = 0.125 → 0.5.
            Assert.Equal(0.65, (double)v["caAlphaC"], 3);
            Assert.Equal(0.5, (double)v["caAlphaW"], 3);
            Assert.True((bool)v["caAutoModelOk"]);
            Assert.Equal(4, (int)v["caAutoModelStories"]);

            // modelPath names the saved model, read here as JSON whose Tables hold Fields and Rows
            // arrays.
            var saved = JObject.Parse(File.ReadAllText((string)run.Result["modelPath"]));
            var conc = saved["Tables"]["Material Properties - Concrete Data"];
            var cf = conc["Fields"].ToObject<List<string>>();
            // Columns are found by field name, not by position; Single throws if C35 appears in no
            // row or in more than one.
            var c35 = conc["Rows"].Select(r => r.ToObject<string[]>()).Single(r => r[cf.IndexOf("Material")] == "C35");
            // Parsed with the invariant culture, so the decimal point does not depend on the
            // machine.
            Assert.Equal(35000, double.Parse(c35[cf.IndexOf("Fc")], System.Globalization.CultureInfo.InvariantCulture), 3);
            var combos = saved["Tables"]["Load Combination Definitions"];
            var kf = combos["Fields"].ToObject<List<string>>();
            var uls2a = combos["Rows"].Select(r => r.ToObject<string[]>()).Where(r => r[kf.IndexOf("Name")] == "ULS-2a")
                .ToDictionary(r => r[kf.IndexOf("Load Name")], r => r[kf.IndexOf("SF")]);
            Assert.Equal("1.25", uls2a["DEAD"]);
            Assert.Equal("1.5", uls2a["LIVE"]);
        }

        [Fact]
        public void AutoModelWarnsWhenTheSfrsExceedsItsHeightLimit()
        {
            var run = AutoModel(new Dictionary<string, object> { { "Sfrs", "Conventional shear walls" }, { "BuildingHeightM", 40 }, { "ImportanceCategory", "High" }, { "Sa10", 0.25 } });
            Assert.Equal("done", (string)run.Result["stage"]);
            // Conventional shear walls in SC4: limit 30 m < hn = 40 m.
            Assert.Equal(new[] { "40.00 m / 30 m", "FAIL" }, run.Result["tables"][0]["rows"][4].ToObject<string[]>().Skip(1).ToArray());
            Assert.Equal("warning", (string)run.Result["values"]["Status"]);
            Assert.False((bool)run.Result["values"]["caAutoModelOk"]);
        }

        [Fact]
        public void AutoModelSpectrumReachesTheShearWallCheck()
        {
            var first = AutoModel(new Dictionary<string, object>());
            // Flattens the first run's values into plain objects keyed by name. The JValue cast
            // requires every value to be a scalar, not an object or an array.
            var inputs = ((JObject)first.Result["values"]).Properties().ToDictionary(p => p.Name, p => ((JValue)p.Value).Value);
            // Settings are null, so these upstream values are the only data handed to the
            // shear-wall run besides its model.
            var run = HostRun.Start(HostRun.Plugin("ca.shearwall"), HostRun.Model("036/model.EDB"), null, inputs, Host);
            Assert.Equal("done", (string)run.Result["stage"]);
            // caSa02/caSa20 = 0.45/0.10 = 4.5 < 10 → TL = 0.5 s; Ta = 0.26 s ≤ TL → ωv = 1.00 (1.0997 with no upstream),
            // so amp = overstrength 1.7301 alone.
            Assert.Equal(1.0, (double)run.Result["values"]["caShearWallOmegaV"], 4);
            Assert.Equal(1.7301, (double)run.Result["values"]["caShearWallMaxAmp"], 4);
        }
    }
}
