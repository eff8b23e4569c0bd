using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ETABS.Desktop.Platform
{
    /// <summary>
    /// The story-heights field: entries split by ',', ';' or new lines. A bare number is the height of
    /// every story not named; "Story3=4.2" (or "3=4.2") gives one story its own height.
    /// </summary>
    public static class StoryHeightsInput
    {
        /// <summary>Story1 … Story{count}.</summary>
        public static List<string> Names(string prefix, int count)
        {
            return Enumerable.Range(1, Math.Max(0, count)).Select(i => prefix + i).ToList();
        }

        /// <summary>The entries in their order: (story name or null for the main height, height).</summary>
        public static List<KeyValuePair<string, double>> Parse(string text)
        {
            var rows = new List<KeyValuePair<string, double>>();
            foreach (var raw in PluginForm.NormalizeDigits(text ?? "").Split(new[] { ',', ';', '\n', '\r', '،', '؛' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var entry = raw.Trim();
                var eq = entry.IndexOfAny(new[] { '=', ':' });
                var name = eq < 0 ? null : entry.Substring(0, eq).Trim();
                double height;
                if (double.TryParse((eq < 0 ? entry : entry.Substring(eq + 1)).Trim().Replace('٫', '.'),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out height) && height > 0)
                    rows.Add(new KeyValuePair<string, double>(string.IsNullOrEmpty(name) ? null : name, height));
            }
            return rows;
        }

        /// <summary>The height every story not named takes, or null when the text gives none.</summary>
        public static double? Main(string text)
        {
            var main = Parse(text).Where(r => r.Key == null).Select(r => (double?)r.Value).LastOrDefault();
            return main;
        }

        /// <summary>Height per story name; with fillMain, the stories not named take the main height.</summary>
        public static Dictionary<string, double> Resolve(string text, IList<string> names, bool fillMain)
        {
            var map = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in Parse(text))
            {
                if (row.Key == null) continue;
                var name = names.FirstOrDefault(n => string.Equals(n, row.Key, StringComparison.OrdinalIgnoreCase)
                    || new string(n.Where(char.IsDigit).ToArray()) == row.Key);
                if (name != null) map[name] = row.Value;
            }
            var main = Main(text);
            if (fillMain && main.HasValue)
                foreach (var n in names) if (!map.ContainsKey(n)) map[n] = main.Value;
            return map;
        }
    }
}
