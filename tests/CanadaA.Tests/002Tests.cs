using Host.Tests;
using Xunit;

namespace CanadaA.Tests
{
    public class Foundation002Tests
    {
        [Fact]
        public void FoundationDesignFailsWithoutSupportReactions()
        {
            var run = HostRun.Start(HostRun.Plugin("ca.foundationdesign"), HostRun.Model("empty/model.EDB"), null, null, "ETABS.PluginHost.CA.exe");
            Assert.Equal("done", (string)run.Result["stage"]);
            Assert.False((bool)run.Result["passed"]);
            Assert.Contains("No base support reactions were found in ETABS ('Joint Reactions')", (string)run.Result["summary"]);
        }
    }
}
