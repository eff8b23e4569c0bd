/*
 * Tests the ca.periodcontrol plugin, which takes the building height from the storey table and
 * works out each direction's approximate period. It caps the modal period, then computes the
 * static base shear and seismic category from the spectrum in settings. The full run uses the Site
 * settings. The other runs edit the stored model, dropping its results or its storey table, and
 * pass no settings, so they show the fallbacks.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class PeriodControl068Tests
    {
        static readonly string Plugin = HostRun.Plugin("ca.periodcontrol");

        static JObject Start(string model, Dictionary<string, object> settings)
        {
            var run = HostRun.Start(Plugin, model, settings, null, "ETABS.PluginHost.CA.exe");
            Assert.True(run.Result != null, run.Log);
            Assert.True((bool)run.Result["ok"], run.Log);
            Assert.Equal("done", (string)run.Result["stage"]);
            return run.Result;
        }

        /// <summary>
        /// Only X names an SFRS, with Rd 4.0 and Ro 1.7. Y keeps the wall factors Rd 3.5 and Ro 1.6
        /// that caRoY confirms.
        /// </summary>
        static readonly Dictionary<string, object> Site = new Dictionary<string, object>
        {
            { "SfrsX", "Ductile moment-resisting frames (Rd=4.0, Ro=1.7)" },
            { "Sa02", 0.8 }, { "Sa05", 0.6 }, { "Sa10", 0.35 }, { "Sa20", 0.2 }, { "Sa50", 0.07 }, { "Sa100", 0.03 },
        };

        // hn = 4 + 3.5 + 3.5 = 11 m, 11^0.75 = 6.0401. X frame: Ta = 0.075·6.0401 = 0.4530, cap 1.5 Ta = 0.6795 < T1 0.9 → T = 0.6795.
        // Y walls: Ta = 0.05·6.0401 = 0.3020, cap 2 Ta = 0.6040 ≥ T2 0.5 → T = 0.5.
        // W = 280 t · 9.80665 = 2745.86 kN. S(0.6795) = 0.6 − 0.25·0.1795/0.5 = 0.5102; Vx = 0.5102·2745.86/(4·1.7) = 206.04 kN
        // (floor S(2) and cap 0.6 lie outside). Vy = 0.6·2745.86/(3.5·1.6) = 294.20 kN. IE·S(0.2) = 0.8 > 0.75 → SC4.
        [Fact]
        public void Caps_the_modal_period_and_works_out_the_static_base_shear()
        {
            // All six spectral values are given, so both shears and the category can be computed.
            var r = Start(HostRun.Model("068/model.EDB"), Site);
            var v = r["values"];
            Assert.Equal("pass", (string)v["Status"]);
            Assert.Equal(11.0, (double)v["caHeightM"], 3);
            Assert.Equal(0.453, (double)v["caTaX"], 4);
            Assert.Equal(0.302, (double)v["caTaY"], 4);
            Assert.Equal(0.6795, (double)v["caTDesignX"], 4);
            Assert.Equal(0.5, (double)v["caTDesignY"], 4);
            Assert.Equal(0.9, (double)v["caTModalX"], 4);
            Assert.Equal(4.0, (double)v["caRdX"]);
            Assert.Equal(1.6, (double)v["caRoY"]);
            Assert.Equal(206.04, (double)v["caVxStatic"], 2);
            Assert.Equal(294.2, (double)v["caVyStatic"], 2);
            Assert.Equal("SC4", (string)v["caSeismicCategory"]);
            // Column 8 of the X row says whether the modal period or the cap was used; the modal
            // 0.9 exceeds the 0.6795 cap.
            Assert.Equal("Capped at T_cap", (string)r["tables"][0]["rows"][0][8]);
        }

        // Without modal results T_design falls back to Ta and the run warns; no spectrum → no V and no category.
        [Fact]
        public void Falls_back_to_Ta_without_modal_results()
        {
            string model = HostRun.Model("068/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            o.Remove("Results");
            File.WriteAllText(model, o.ToString());
            // Null settings leave X without a named SFRS, and caTDesignX becomes 0.302, which is
            // 0.05·6.0401, the same coefficient as the Y walls.
            var v = Start(model, null)["values"];
            Assert.Equal("warning", (string)v["Status"]);
            Assert.Equal(0.302, (double)v["caTDesignX"], 4);
            // Without spectral values the plugin produces neither a shear nor a category.
            Assert.Null(v["caVxStatic"]);
            Assert.Null(v["caSeismicCategory"]);
        }

        [Fact]
        public void Reports_a_model_without_storeys()
        {
            string model = HostRun.Model("068/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            ((JObject)o["Tables"]).Remove("Story Definitions");
            File.WriteAllText(model, o.ToString());
            var r = Start(model, null);
            Assert.False((bool)r["passed"]);
            // With the storey table gone no height is read, and the summary mentions
            // BuildingHeightM.
            Assert.Contains("BuildingHeightM", (string)r["summary"]);
        }
    }
}
