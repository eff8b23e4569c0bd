using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class Irregularity060Tests
    {
        const string Host = "ETABS.PluginHost.CA.exe";

        static JObject Start(string id, string model, object settings, object inputs)
        {
            var run = HostRun.Start(HostRun.Plugin(id), model, settings, inputs, Host);
            Assert.True(run.Result != null, run.Log);
            Assert.True((bool)run.Result["ok"], run.Log);
            Assert.Equal("done", (string)run.Result["stage"]);
            return run.Result;
        }

        static string[] Row(JObject r, string type)
        {
            return r["tables"][0]["rows"].First(x => (string)x[0] == type).Select(c => (string)c).ToArray();
        }

        // Storeys top-down 3, 2, 1. Type 1: Story1 Kx 60 000 < 0.70·100 000. Type 2: Story1 160 t > 1.5·100 t (Story2).
        // Type 7: B = 1.80 > 1.7 (EX, Story1); the DEAD row (9.0) is not a seismic case. Type 10: C2 leans 0.2 m over 4 m,
        // atan(0.05) = 2.86° > 2°. SC3 by default, Type 7 → dynamic analysis required.
        [Fact]
        public void Derives_irregularities_from_the_model()
        {
            var r = Start("ca.irregularity", HostRun.Model("060/model.EDB"), null, null);
            Assert.Equal("Story1 (X: 60% < 70% adj)", Row(r, "Type 1")[4]);
            Assert.Equal("Story1 (160% of Story2)", Row(r, "Type 2")[4]);
            Assert.Equal("B_max = 1.80 (Story1, X)", Row(r, "Type 7")[4]);
            Assert.Equal("1 column(s), max 2.9 deg", Row(r, "Type 10")[4]);
            var v = r["values"];
            Assert.Equal(1.8, (double)v["caMaxB"], 4);
            Assert.True((bool)v["caRequiresDynamic"]);
            Assert.True((bool)v["caWallHingeIrregularity"]);
            Assert.Equal("warning", (string)v["Status"]);
        }

        // The pack hands on 068's values: SC4, hn = 11 m, Ta = 0.453 / 0.302 s. A Type 3 flag alone needs dynamic analysis
        // only at hn ≥ 20 m or Ta ≥ 0.5 s → not required. The 068 model has no stiffness or drift tables: Types 1 and 7 unread.
        [Fact]
        public void Reads_the_period_control_values_and_marks_missing_tables()
        {
            var site = new Dictionary<string, object>
            {
                { "SfrsX", "Ductile moment-resisting frames (Rd=4.0, Ro=1.7)" },
                { "Sa02", 0.8 }, { "Sa05", 0.6 }, { "Sa10", 0.35 }, { "Sa20", 0.2 }, { "Sa50", 0.07 }, { "Sa100", 0.03 },
            };
            var period = Start("ca.periodcontrol", HostRun.Model("068/model.EDB"), site, null);
            var r = Start("ca.irregularity", HostRun.Model("068/model.EDB"), new Dictionary<string, object> { { "HasType3VerticalGeo", true } }, period["values"]);
            Assert.Equal("Irregularity detected (NBC 2020 Cl. 4.1.8.6, SC4): max B = 0.00. Dynamic analysis required = NO.", (string)r["summary"]);
            Assert.Equal("Not read", Row(r, "Type 1")[3]);
            Assert.Equal("Not read", Row(r, "Type 7")[3]);
            Assert.False((bool)r["values"]["caRequiresDynamic"]);
        }
    }
}
