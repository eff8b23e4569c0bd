using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using ETABS.Desktop.Platform;
using ETABS.Desktop.Services;
using Host.Tests;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Desktop.Tests
{
    public class PackTests
    {
        static PackRunResult _run;
        static readonly List<string> Log = new List<string>();

        /// <summary>A Canadian pack, ca.automodel then ca.drift, on 033's model with its seismic cases named as automodel names them (EX, EY); run once for the pack and booklet tests.</summary>
        static PackRunResult Run()
        {
            if (_run != null) return _run;
            Desk.Init("ca", Desk.Plugins(new[] { "ca.automodel", "ca.drift" }, "capack"));
            ProjectSession.SetOriginalModel(HostRun.Model("capack/model.EDB"));
            return _run = PackRunner.RunAsync(Desk.Control("ca.test.pack"), Log.Add).Result;
        }

        // The automodel step (Importance "High") sets caIE = 1.3, which reaches the drift step as an input:
        // Rd·Ro/IE = 3.5·1.6/1.3 = 4.3077, Story1 X 0.005·4.3077 = 0.02154 over the 0.02·hs limit (033's hand figures).
        // With the drift form's own IE = 1 the drift would be 0.028 against 0.025 (the step clears that field).
        [Fact]
        public void PackHandsValuesFromStepToStepAndKeepsItsResults()
        {
            var r = Run();
            Assert.True(r.Ok, r.Summary + "\n" + string.Join("\n", Log));
            Assert.Equal(new[] { "ca.automodel", "ca.drift" }, r.Steps.Select(s => s.ControlId));
            Assert.Equal(1.3, (double)r.Steps[0].Result.Values["caIE"]);
            Assert.Equal(0.02154, (double)r.Steps[1].Result.Values["caMaxDriftX"], 5);
            Assert.False(r.Steps[1].Passed);

            var pack = JObject.Parse(File.ReadAllText(Path.Combine(r.OutputFolder, "_results", "pack.json")));
            Assert.True((bool)pack["Ok"]);
            Assert.Equal("AutoModel then drift", (string)pack["PackTitle"]);
            Assert.Equal(2, ((JArray)pack["Steps"]).Count);
            var step = JObject.Parse(File.ReadAllText(Path.Combine(r.OutputFolder, "_results", "02-ca.drift.json")));
            Assert.Equal("ca.drift", (string)step["ControlId"]);
            Assert.Equal(0.02, (double)step["Result"]["Values"]["caDriftLimit"]);
            var values = JObject.Parse(File.ReadAllText(Path.Combine(r.OutputFolder, PackRunner.PackValuesFile)));
            Assert.Equal(1.3, (double)values["caIE"]);
            Assert.Equal(Path.Combine(r.OutputFolder, "model.EDB"), ProjectSession.CurrentModelPath);
        }

        // The booklet of the kept pack folder: one Word file under <run>/Booklet with the pack's title and the drift table.
        [Fact]
        public void BookletIsWrittenForThePackRun()
        {
            var r = Run();
            Assert.True(r.Ok, r.Summary);
            var output = BookletAction.RunAsync(r.OutputFolder, null).Result;
            Assert.True(File.Exists(output.WordPath), output.PdfError);
            Assert.StartsWith(Path.Combine(r.OutputFolder, "Booklet"), output.WordPath);
            using (var doc = WordprocessingDocument.Open(output.WordPath, false))
            {
                var text = doc.MainDocumentPart.Document.Body.InnerText;
                Assert.Contains("AutoModel then drift", text);
                Assert.Contains("FAIL (drift)", text);
            }
        }

        // A pack card's Run (the view calls PluginRunner.RunAsync with its form and the picked model) runs the pack's steps, each shown in the log.
        [Fact]
        public void PackCardRunsItsStepsThroughTheRunPath()
        {
            Desk.Init("ca", Desk.Plugins(new[] { "ca.automodel", "ca.drift" }, "capack"));
            ProjectSession.SetOriginalModel(HostRun.Model("capack/model.EDB"));
            var log = new List<string>();
            var r = PluginRunner.RunAsync(Desk.Control("ca.test.pack"), new Dictionary<string, object>(), ProjectSession.CurrentModelPath, log.Add).Result;
            Assert.True(r.Ok, r.Summary + "\n" + string.Join("\n", log));
            Assert.False(r.Passed);
            Assert.Contains(log, l => l.StartsWith("✅ Canadian AutoModel complete"));
            Assert.Contains(log, l => l.StartsWith("✖ Interstorey drift"));
            Assert.True(File.Exists(Path.Combine(r.OutputFolder, "_results", "02-ca.drift.json")));
        }

        // The drawings pack on 043's model: the wall plan step, its form's SaveDrawing off, saves its sheets under
        // the kept pack folder's Drawings/ and does not ask for Save in AutoCAD.
        [Fact]
        public void DrawingsPackSavesTheWallDrawing()
        {
            Desk.Init();
            ProjectSession.SetOriginalModel(HostRun.Model("043/model.EDB"));
            var r = PackRunner.RunAsync(Desk.Control("eldafen.pack.drawings"), new List<string>().Add).Result;
            var wall = r.Steps.Single(s => s.ControlId == "eldafen.concrete.wallplan");
            Assert.True(wall.Passed, wall.Summary);
            Assert.DoesNotContain("ذخیره نشده", wall.Summary);
            Assert.True(File.Exists(Path.Combine(r.OutputFolder, "Drawings", "model - SHEAR WALL DRAWINGS.dwg")), wall.Summary);
        }

        // A pack naming a control that is not installed is refused before any step runs.
        [Fact]
        public void PackWithAMissingStepIsRefusedBeforeItRuns()
        {
            Desk.Init("ca", Desk.Plugins(new[] { "ca.drift" }, "capack"));
            var log = new List<string>();
            var r = PackRunner.RunAsync(Desk.Control("ca.test.pack"), log.Add).Result;
            Assert.False(r.Ok);
            Assert.Contains("ca.automodel", r.Summary);
            Assert.Empty(r.Steps);
        }
    }
}
