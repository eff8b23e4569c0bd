/*
 * Tests the ca.sample plugin, which reads a stored model and reports stories, frame and area
 * counts, plus the design codes from the preference tables. The results come back as a summary
 * line, as rows of table 0 and as values. The second test removes the wall design preferences to
 * check that the code is marked as not read while the counts still come through.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Host.Tests
{
    public class Sample075Tests
    {
        static JObject Start(string model)
        {
            var run = HostRun.Start(HostRun.Plugin("ca.sample"), model, null, null, "ETABS.PluginHost.CA.exe");
            Assert.True(run.Result != null, run.Log);
            Assert.True((bool)run.Result["ok"], run.Log);
            Assert.Equal("done", (string)run.Result["stage"]);
            return run.Result;
        }

        /// <summary>
        /// Looks up a row of table 0 by the label in its first cell and returns its second cell.
        /// </summary>
        static string Row(JObject r, string item)
        {
            return (string)r["tables"][0]["rows"].First(x => (string)x[0] == item)[1];
        }

        // The model holds 3 columns, 1 beam, 1 brace, 1 wall and 2 floors on two storeys, CSA A23.3-19 / CSA S16-19 preferences.
        [Fact]
        public void Counts_frames_and_areas_and_reads_the_design_codes()
        {
            var r = Start(HostRun.Model("075/model.EDB"));
            // The summary names only stories, columns, beams and walls; braces and floors appear
            // just in the table.
            Assert.Equal("Connected to ETABS 22.0.0: 2 stories, 3 columns, 1 beams, 1 walls.", (string)r["summary"]);
            Assert.Equal("1", Row(r, "Braces"));
            Assert.Equal("2", Row(r, "Floors (area objects)"));
            Assert.Equal("CSA S16-19", Row(r, "Steel frame design code"));
            Assert.Equal("CSA A23.3-19", Row(r, "Shear wall design code"));
            var v = r["values"];
            Assert.Equal(2, (int)v["caStories"]);
            Assert.Equal(3, (int)v["caColumns"]);
            Assert.Equal("CSA A23.3-19", (string)v["caConcreteCode"]);
        }

        [Fact]
        public void Notes_a_model_without_wall_design_preferences()
        {
            string model = HostRun.Model("075/model.EDB");
            var o = JObject.Parse(File.ReadAllText(model));
            ((JObject)o["Tables"]).Remove("Shear Wall Design Preferences");
            File.WriteAllText(model, o.ToString());
            var r = Start(model);
            // A missing preference table gives a placeholder rather than failing the run.
            Assert.Equal("(not read)", Row(r, "Shear wall design code"));
            Assert.Equal(1, (int)r["values"]["caBeams"]);
        }
    }
}
