using System.IO;
using System.Linq;
using ETABS.Desktop.Platform;
using Host.Tests;
using Xunit;

namespace Desktop.Tests
{
    public class RegistryTests
    {
        // The built plug-in folders and the shipped packs are listed; Canadian controls stay out of the Iranian list.
        [Fact]
        public void RegistryListsBuiltPluginsAndShippedPacks()
        {
            Desk.Init();
            var scale = Desk.Control("eldafen.seismic.scale");
            Assert.False(scale.IsBuiltIn);
            Assert.Equal(HostRun.Plugin("eldafen.seismic.scale"), scale.SourceFolder);
            var pack = Desk.Control("eldafen.pack.analysischeck");
            Assert.True(pack.IsPack && pack.IsBuiltIn);
            Assert.Equal("eldafen.seismic.scale", pack.Pack.Steps[2].ControlId);
            Assert.Equal(9, ControlRegistry.All.Count(m => m.IsPack));
            Assert.Contains("ca.drift", ControlRegistry.OtherCountry);
            Assert.False(ControlRegistry.Has("ca.drift"));
        }

        // Every built Canadian control (21) is listed under Canada and none under Iran.
        [Fact]
        public void CanadianControlsListUnderCanadaOnly()
        {
            Desk.Init("ca");
            Assert.Equal(21, ControlRegistry.All.Count(m => m.Id.StartsWith("ca.")));
            Desk.Init();
            Assert.DoesNotContain(ControlRegistry.All, m => m.Id.StartsWith("ca."));
        }

        // A plug-in with a built-in's key hides it, a hidden one and a broken one are left out (the broken one reported).
        [Fact]
        public void PluginRulesHideReplaceAndReport()
        {
            var root = Desk.Temp();
            Write(root, "mine", "{ \"Id\": \"my.analysis\", \"Key\": \"pack.analysischeck\", \"Pack\": { \"Steps\": [ { \"ControlId\": \"x\" } ] } }");
            Write(root, "hidden", "{ \"Id\": \"my.hidden\", \"Hidden\": true }");
            Write(root, "broken", "{ \"Id\": ");
            Write(root, "nosteps", "{ \"Id\": \"my.empty\", \"Pack\": { } }");
            Desk.Init(plugins: root);
            Assert.True(ControlRegistry.Has("my.analysis"));
            Assert.False(ControlRegistry.Has("eldafen.pack.analysischeck"));
            Assert.Equal("my.analysis", Desk.Control("pack.analysischeck").Id);
            Assert.False(ControlRegistry.Has("my.hidden"));
            Assert.False(ControlRegistry.Has("my.empty"));
            Assert.Equal(2, ControlRegistry.Errors.Count);
            Assert.Contains("x", Desk.Control("my.analysis").PackReadiness());
        }

        static void Write(string root, string folder, string json)
        {
            Directory.CreateDirectory(Path.Combine(root, folder));
            File.WriteAllText(Path.Combine(root, folder, "manifest.json"), json);
        }
    }
}
