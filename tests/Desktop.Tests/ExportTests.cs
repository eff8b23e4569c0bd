/*
 * Checks the desktop export paths: the Word report written for a seismic.scale run, and the two
 * ways of producing a file for ETABS 2016 from e2k texts. Given both the original and final texts,
 * the service builds an EP16 package beside the final file. Given a null original and false as the
 * last argument, it writes a downgraded e2k at the requested path with the .e2k extension.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using ETABS.Desktop.Platform;
using ETABS.Desktop.Services;
using Host.Tests;
using Xunit;

namespace Desktop.Tests
{
    public class ExportTests
    {
        // The control screen's Report button: the Word report of a seismic.scale run, with its verdict and table.
        [Fact]
        public void ReportOfARunIsWrittenToWord()
        {
            // RunTests.Scale runs the seismic.scale control; its ModelPath names the model, whose
            // file name the report must show.
            var r = RunTests.Scale(new List<string>());
            Assert.True(PluginRunner.IsSuccess(r), r.Summary);
            var paths = PluginReport.Generate(Desk.Control("eldafen.seismic.scale"), r, r.ModelPath, null);
            Assert.True(File.Exists(paths.WordPath), paths.WordError);
            using (var doc = WordprocessingDocument.Open(paths.WordPath, false))
            {
                var text = doc.MainDocumentPart.Document.Body.InnerText;
                // The document must contain the report headline when there is one, and otherwise
                // the run summary.
                Assert.Contains(r.Report != null ? r.Report.Headline ?? r.Summary : r.Summary, text);
                Assert.Contains("model.EDB", text);
            }
        }

        /// <summary>
        /// Copies a carried e2k file into the test folder, so the export writes its outputs there.
        /// </summary>
        static string Copy(string name, string dir)
        {
            var to = Path.Combine(dir, name);
            File.Copy(HostRun.Data("e2k/" + name), to);
            return to;
        }

        // Two e2k texts that differ give one encrypted .ep16 package beside the final model.
        [Fact]
        public void Ep16IsWrittenFromTwoE2kTexts()
        {
            var dir = Desk.Temp();
            var res = Etabs16ExportService.ExportForEtabs16(Copy("original.e2k", dir), Copy("final.e2k", dir));
            Assert.True(res.UsedBridgeDiff);
            Assert.Equal(Path.Combine(dir, "final_v16.ep16"), res.OutputArtifactPath);
            // The package is recognised by its first four bytes reading EP16 in ASCII.
            Assert.Equal("EP16", Encoding.ASCII.GetString(File.ReadAllBytes(res.OutputArtifactPath).Take(4).ToArray()));
            Assert.Equal(Path.Combine(dir, "final_v16.EDB"), res.TargetV16EdbPath);
        }

        // Without the bridge, the final text is downgraded: ACI 318-19 (which 2016 lacks) becomes 318-14.
        [Fact]
        public void E2kFallbackDowngradesTheFinalText()
        {
            var dir = Desk.Temp();
            var final = Copy("final.e2k", dir);
            var res = Etabs16ExportService.ExportForEtabs16(null, final, Path.Combine(dir, "out", "Tower.EDB"), false);
            Assert.False(res.UsedBridgeDiff);
            Assert.Equal(Path.Combine(dir, "out", "Tower.e2k"), res.OutputArtifactPath);
            var text = File.ReadAllText(res.OutputArtifactPath);
            Assert.Contains("CODE \"ACI 318-14\"", text);
            // Equal line counts show the downgrade rewrites lines in place, adding or dropping
            // none.
            Assert.Equal(File.ReadAllLines(final).Length, File.ReadAllLines(res.OutputArtifactPath).Length);
        }
    }
}
