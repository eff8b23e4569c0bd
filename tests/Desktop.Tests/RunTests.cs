using System.Collections.Generic;
using System.IO;
using System.Linq;
using ETABS.Desktop.Platform;
using Host.Tests;
using Xunit;

namespace Desktop.Tests
{
    public class RunTests
    {
        static Dictionary<string, object> ScaleForm() => new Dictionary<string, object>
        {
            ["ImportanceGroup"] = "3", ["SiteClass"] = "III", ["Ss"] = 1.0, ["S1"] = 0.4,
            ["LateralSystemX"] = "قاب خمشی بتنی ویژه", ["LateralSystemY"] = "قاب خمشی بتنی ویژه",
        };

        /// <summary>seismic.scale on 012's model through the host, as the control screen runs it.</summary>
        internal static PluginRunResult Scale(List<string> log)
        {
            Desk.Init();
            return PluginRunner.RunAsync(Desk.Control("eldafen.seismic.scale"), ScaleForm(), HostRun.Model("012/model.EDB"), log.Add).Result;
        }

        // Aj = (δmax/δavg / 1.2)²: X 1.38 → 1.3225 (Seismic.Tests' hand figures); the run's outputs are kept
        // in <runs>/seismic.scale/<time>, and the model path points at the kept copy.
        [Fact]
        public void ControlRunsThroughTheHostAndItsOutputsAreKept()
        {
            var log = new List<string>();
            var r = Scale(log);
            Assert.True(PluginRunner.IsSuccess(r), r.Summary + "\n" + string.Join("\n", log));
            Assert.Equal(1.3225, (double)r.Values["AjX"], 4);
            Assert.Contains(log, l => l.StartsWith("کپی مدل"));
            Assert.StartsWith(Path.Combine(new ETABS.Desktop.Services.OutputPathService().GetBaseOutputPath(), "seismic.scale"), r.OutputFolder);
            Assert.Equal(Path.Combine(r.OutputFolder, "model.EDB"), r.ModelPath);
            Assert.True(File.Exists(r.ModelPath));
        }

        // The wallet stand-in is unpaid (balance 0): a control priced 5 is refused before the host starts.
        [Fact]
        public void PricedControlIsRefusedByTheUnpaidWallet()
        {
            Desk.Init();
            var priced = Desk.Control("eldafen.seismic.scale");
            priced.Price = 5;
            var log = new List<string>();
            var r = PluginRunner.RunAsync(priced, ScaleForm(), HostRun.Model("012/model.EDB"), log.Add).Result;
            priced.Price = 0;
            Assert.False(r.Ok);
            Assert.Contains("5", r.Summary);
            Assert.Empty(log);
        }

        // The control's ⏸PAUSE line reaches UserPause, and its answer is written to the reply file the control waits on.
        [Fact]
        public void PauseIsAnsweredThroughItsReplyFile()
        {
            Desk.Init(plugins: Desk.Plugins(new string[0], "pause"));
            PauseRequest asked = null;
            PluginRunner.UserPause = q => { asked = q; return "1.3"; };
            try
            {
                var r = PluginRunner.RunAsync(Desk.Control("test.pause"), null, "", null).Result;
                Assert.True(PluginRunner.IsSuccess(r), r.Summary + r.ErrorsAsText());
                Assert.Equal("rho", asked.Kind);
                Assert.Equal(1.2, asked.RhoX);
                Assert.Equal("1.3", (string)r.Values["Answer"]);
            }
            finally { PluginRunner.UserPause = null; }
        }
    }
}
