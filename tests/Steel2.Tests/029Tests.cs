using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Host.Tests
{
    public class SteelSpsw029Tests
    {
        const string Id = "eldafen.steel.spsw";

        [Fact]
        public void Model_without_web_plates_fails_and_is_still_saved()
        {
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("027/empty.EDB"), new Dictionary<string, object>());
            var r = run.Result;
            Assert.True(r != null && (bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.False((bool)r["passed"]);
            Assert.Contains("SPSW", (string)r["summary"]);
            Assert.Equal(0, (int)r["values"]["TotalPanels"]);
            Assert.True(File.Exists(Path.Combine(run.Output, "Model_SteelSPSW.EDB")));
        }
    }
}
