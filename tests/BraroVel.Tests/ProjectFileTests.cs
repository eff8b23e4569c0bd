using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using BraroVel.App.Services;
using ETABS.Desktop.Platform;
using Xunit;

namespace BraroVel.Tests
{
    public class ProjectFileTests
    {
        // The project's site and a control's remembered answer go into the .epp; opening it makes a new
        // project folder and puts them back, after both were changed in between.
        [Fact]
        public void ProjectSavesAsEppAndReopensWithItsSettings()
        {
            App.Init();
            var m = SettingsModel.Load(false);
            Assert.Empty(m.Missing);
            var p = ProjectState.Create("برج آزمون", null, false);
            p.City = "یزد";
            ControlSettingsStore.Merge("eldafen.automodel", new Dictionary<string, object> { { "StoryCount", 4.0 } }, null);
            var file = Path.Combine(App.Temp(), "tower.epp");
            ProjectFile.Save(file, m, p, null, false, false, "مهندس آزمون");

            m.Values["_City"] = "تهران";
            ControlSettingsStore.Merge("eldafen.automodel", new Dictionary<string, object> { { "StoryCount", 9.0 } }, null);
            var opened = ProjectFile.Open(file, m);

            Assert.Equal("برج آزمون", opened.Project.Name);
            Assert.Equal("یزد", opened.Project.City);
            Assert.True(Directory.Exists(opened.Project.Folder));
            Assert.Equal(4.0, Convert.ToDouble(ControlSettingsStore.Load("eldafen.automodel")["StoryCount"]));
            Assert.Empty(opened.Rejected);
        }

        static string Epp(string json)
        {
            var file = Path.Combine(App.Temp(), "bad.epp");
            using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("project.json").Open(), new UTF8Encoding(false)))
                w.Write(json);
            return file;
        }

        // A file from a newer version, of another code, or not a project at all is refused with its own message before anything is made.
        [Fact]
        public void FilesItCannotUseAreRefusedWithTheirReason()
        {
            App.Init();
            var m = SettingsModel.Load(false);
            var newer = Assert.Throws<ProjectFile.Problem>(() => ProjectFile.Check(Epp("{\"format\":\"brarovel-project\",\"formatVersion\":2}")));
            Assert.Contains("جدیدتر", newer.Message);
            var other = Assert.Throws<ProjectFile.Problem>(() => ProjectFile.Open(Epp("{\"format\":\"brarovel-project\",\"formatVersion\":1,\"code\":\"CA\",\"project\":{\"name\":\"x\"}}"), m));
            Assert.DoesNotContain("جدیدتر", other.Message);
            var notZip = Path.Combine(App.Temp(), "plain.epp");
            File.WriteAllText(notZip, "not a zip");
            Assert.Throws<ProjectFile.Problem>(() => ProjectFile.Check(notZip));
        }

        // A project saved before the analysis step existed (schema 1), set to run only its design step,
        // which was step 1 then: once loaded it still runs the design step, now step 2.
        [Fact]
        public void OldProjectStillRunsTheStepItWasSetTo()
        {
            var file = Path.Combine(App.Temp(), "state.json");
            File.WriteAllText(file, "{\"Schema\":1,\"Mode\":\"single\",\"OnlyStep\":1}");
            var p = ProjectState.Load(file);
            Assert.Equal(ChainStep.Design, p.OnlyStep);
        }
    }
}
