using System.IO;
using BraroVel.App.Services;
using Host.Tests;
using Xunit;

namespace BraroVel.Tests
{
    public class CodeTablesTests
    {
        // The city tables ship inside the program: Tehran's row in 2800's appendix 1 (4th edition) is
        // province Tehran, A = 0.35; "بندرعباس" written without its space still finds Bandar Abbas's snow zone 1.
        [Fact]
        public void CityLookupGivesItsRow()
        {
            var hazard = CodeTables.FindHazard("تهران", "");
            Assert.NotNull(hazard.Row);
            Assert.Equal("تهران", hazard.Row.Province);
            Assert.Equal(35, hazard.Row.Value);
            var snow = CodeTables.FindSnow("بندرعباس");
            Assert.NotNull(snow.Row);
            Assert.Equal(1, snow.Row.Value);
        }
    }

    public class SampleFilesTests
    {
        // The shipped sample drawing (the plan designer's 14 × 18 m default, economic option) goes through
        // the drawing check as DrawingPage runs it: Control.dll of the automodel plug-in beside the program.
        // It reads as a whole building with no warning: 4 stories, roof and basement, 20 columns on each of 3 sheets.
        [Fact]
        public void SampleDrawingPassesTheDrawingCheck()
        {
            App.Init();
            var dll = Path.Combine(AppPaths.Plugins, "eldafen.automodel", "Control.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(dll));
            File.Copy(Path.Combine(HostRun.HostDir, "Plugins", "eldafen.automodel", "Control.dll"), dll, true);

            var lines = DrawingCheckRunner.RunAsync(AppPaths.SampleDrawing).Result;

            Assert.NotNull(lines);
            Assert.Equal("4 طبقه + بام + 1 زیرزمین، 60 ستون، 90 تیر، 3 دیوارِ برشی", Assert.Single(lines));
        }
    }
}
