using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Host.Tests
{
    public class SteelBrbf040Tests
    {
        const string Id = "eldafen.steel.brbf";

        [Fact]
        public void Model_without_braces_fails_and_is_still_saved()
        {
            var run = HostRun.Start(HostRun.Plugin(Id), HostRun.Model("027/empty.EDB"), new Dictionary<string, object>());
            var r = run.Result;
            Assert.True(r != null && (bool)r["ok"], run.Log);
            Assert.Equal("done", (string)r["stage"]);
            Assert.False((bool)r["passed"]);
            Assert.Contains("BRB", (string)r["summary"]);
            Assert.Equal(0, (int)r["values"]["TotalBrbs"]);
            Assert.Equal(1, (int)r["values"]["CompletedIterations"]);
            Assert.True(File.Exists(Path.Combine(run.Output, "Model_SteelBRBF.EDB")));
        }
    }
}
