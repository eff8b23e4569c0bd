using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using ETABS.Desktop.Platform;
using ETABS.Desktop.Services;
using Xunit;

namespace Desktop.Tests
{
    public class AppTests
    {
        // Theme.Load asks for pack://application:,,,/ETABS.Desktop;component/Themes/<Name>.xaml, which WPF looks up
        // in the built g.resources as themes/<name>.baml.
        [Fact]
        public void ThemesAreBuiltWhereTheirUrisPoint()
        {
            var names = new List<string>();
            using (var stream = typeof(Theme).Assembly.GetManifestResourceStream("ETABS.Desktop.g.resources"))
            using (var reader = new ResourceReader(stream))
                foreach (DictionaryEntry entry in reader) names.Add((string)entry.Key);
            foreach (var code in Theme.Codes) Assert.Contains("themes/" + code + ".baml", names);
        }

        // automodel's form with 8 stories of 3.2 m (25.6 m) and an intermediate RC frame: over the 18 m of Table 3-1
        // (SD1 = 0.56 puts it in category 2). Under edition 4 a site class V is refused.
        [Fact]
        public void Check2800FiresOnTheSiteAndSystemFields()
        {
            Desk.Init();
            FormChecks2800.Install();
            var form = Desk.Control("eldafen.automodel").Form;
            var values = form.ToDictionary(f => f.Key, f => Convert.ToString(f.Default, CultureInfo.InvariantCulture));
            values["StoryCount"] = "8";
            values["LateralSystemX"] = "قاب خمشی بتنی متوسط";
            Func<string, string> value = k => values.TryGetValue(k, out var v) ? v : null;
            var system = form.First(f => f.Key == "LateralSystemX");
            Assert.Contains("25.6", PluginForm.FieldCheck(system.Type, value, system.Key));

            values["_Code2800Edition"] = Code2800.Label4;
            values["SiteClass"] = "V";
            var site = form.First(f => f.Key == "SiteClass");
            Assert.NotNull(PluginForm.FieldCheck(site.Type, value, site.Key));
        }

        // Choosing English shows English texts, not the keys.
        [Fact]
        public void EnglishShowsItsTexts()
        {
            Desk.Init();
            try
            {
                Lang.Set("en");
                Assert.Equal("Start", Lang.T("run.start"));
            }
            finally { Lang.Set("fa"); }
        }
    }
}
