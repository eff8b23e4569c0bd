using Host.Tests;
using Xunit;

namespace CanadaA.Tests
{
    public class ColumnShear031Tests
    {
        [Fact]
        public void ColumnShearFailsWithoutDesignOrForceTables()
        {
            var run = HostRun.Start(HostRun.Plugin("ca.columnshear"), HostRun.Model("empty/model.EDB"), null, null, "ETABS.PluginHost.CA.exe");
            Assert.Equal("done", (string)run.Result["stage"]);
            Assert.False((bool)run.Result["passed"]);
            Assert.Contains("Neither 'Concrete Column Design Summary - CSA A23 3-19' nor 'Element Forces - Columns'", (string)run.Result["summary"]);
        }
    }
}
