/*
 * Switches the WPF colour theme by replacing the theme resource dictionary merged into the
 * application's resources. Load applies the saved theme, or a default chosen by
 * AppBrand.Standalone. Set changes the theme only for a known, different code, saves it and raises
 * Changed. Display names come from Lang under "theme.<code>".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ETABS.Desktop.Services
{
    /// <summary>The colour themes (Themes/&lt;Name&gt;.xaml), swapped in the application's resources.</summary>
    public static class Theme
    {
        static readonly string[] _codes = { "dark", "light" };

        public static event Action Changed;
        public static IList<string> Codes { get { return _codes; } }
        public static string Current { get; private set; } = "dark";
        public static string CurrentName { get { return NameOf(Current); } }

        public static string NameOf(string code) { return Lang.T("theme." + code); }

        /// <summary>The saved theme, or the light one for the standalone program.</summary>
        public static void Load()
        {
            var saved = AppSettings.Read("Theme");
            // An unknown or missing saved code falls back to "light" in standalone mode and "dark"
            // otherwise. Load does not save the choice or raise Changed.
            Apply(Array.IndexOf(_codes, saved) >= 0 ? saved : ETABS.Core.Services.AppBrand.Standalone ? "light" : "dark");
        }

        public static void Set(string code)
        {
            // Unlike Lang.Set, choosing the theme already in use does nothing and raises no event.
            if (Array.IndexOf(_codes, code) < 0 || code == Current) return;
            Apply(code);
            AppSettings.Write("Theme", code);
            var h = Changed;
            if (h != null) h();
        }

        static void Apply(string code)
        {
            // Current is set even when no application exists yet, so a later Load or Set still has
            // the right code.
            Current = code;
            var app = Application.Current;
            if (app == null) return;
            var dictionaries = app.Resources.MergedDictionaries;
            // Every merged dictionary whose source path contains "Themes/" is removed first, so
            // two themes never stay merged at once. The list is copied before removal because the
            // collection is changed in the loop.
            foreach (var old in dictionaries.Where(d => d.Source != null && d.Source.OriginalString.Contains("Themes/")).ToList())
                dictionaries.Remove(old);
            // Apply only receives codes from the code list, so the first character exists. For
            // example, "dark" becomes "Dark" and loads Themes/Dark.xaml.
            var name = char.ToUpperInvariant(code[0]) + code.Substring(1);
            dictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/ETABS.Desktop;component/Themes/" + name + ".xaml") });
        }
    }
}
