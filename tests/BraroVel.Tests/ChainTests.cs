using System.Collections.Generic;
using System.IO;
using System.Linq;
using BraroVel.App.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BraroVel.Tests
{
    public class ChainTests
    {
        static ProjectState Project(string drawing, out SettingsModel m)
        {
            App.Init();
            m = SettingsModel.Load(false);
            return ProjectState.Create("plan", drawing, false);
        }

        static int Rows(JObject model, string table) { return ((JArray)model["Tables"][table]["Rows"]).Count; }

        // The first step of the concrete chain on the plan designer's drawing (10 × 12 m, the economic
        // option: 12 columns, a 4 m east wall, sheets STORY 1 and ROOF): the pack runs automodel through the
        // host on the program's template, which has no members. The built model holds 2 stories, 12 × 2 = 24
        // columns and the wall split 3 along × 2 up (automodel's defaults) on each story = 12 wall areas, and the
        // template's drift patterns; the step is recorded with that model and the project is saved.
        [Fact]
        public void FirstStepBuildsTheModelFromTheDesignedPlan()
        {
            var plan = new VisualPlan { Width = 10, Length = 12, StoryCount = 2, HasBasement = false, HasPenthouse = false };
            VisualPlanAutoLayout.ApplySuggestion(plan, VisualPlanAutoLayout.GenerateSuggestions(plan).Single(s => s.Title.StartsWith("۵.")));
            var dxf = Path.Combine(App.Temp(), "plan.dxf");
            VisualPlanDxfExporter.Export(plan, dxf);
            SettingsModel m;
            var p = Project(dxf, out m);
            var log = new List<string>();
            var runner = new ChainRunner(p, m);
            runner.Log += log.Add;

            var outcome = runner.RunStepAsync(ChainStep.All[0]).Result;

            Assert.True(outcome.Ok, outcome.Headline + "\n" + string.Join("\n", log));
            Assert.Empty(outcome.NotPassed);
            var record = Assert.Single(p.Done);
            Assert.Equal(0, record.Index);
            var model = JObject.Parse(File.ReadAllText(record.Model));
            Assert.Equal(2, Rows(model, "Story Definitions"));
            Assert.Equal(24, Rows(model, "Column Object Connectivity"));
            Assert.Equal(12, Rows(model, "Wall Object Connectivity"));
            Assert.Contains(model["Tables"]["Load Pattern Definitions - Auto Seismic - User Coefficient"]["Rows"], r => (string)r[0] == "EYDRIFT");
            Assert.Equal(record.Model, p.InputModelFor(1));
            Assert.True(File.Exists(Path.Combine(p.Folder, "state.json")));
        }

        // A project whose own ETABS template is gone stops before anything runs, and says so.
        [Fact]
        public void MissingUserTemplateStopsTheFirstStep()
        {
            SettingsModel m;
            var p = Project(null, out m);
            p.UserTemplate = Path.Combine(App.Temp(), "gone.EDB");
            var outcome = new ChainRunner(p, m).RunStepAsync(ChainStep.All[0]).Result;
            Assert.False(outcome.Ok);
            Assert.Equal("no_template", outcome.ErrorCode);
            Assert.Empty(p.Done);
        }
    }
}
