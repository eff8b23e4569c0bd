using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ETABS.Desktop.Platform
{
    /// <summary>
    /// The story-heights field: rows split by ';' or new lines, "names=height" each. "*" (or a bare
    /// number) is the height of every story not named; "Story3,Story4=3.6" gives those stories theirs.
    /// </summary>
    public static class StoryHeightsInput
    {
        /// <summary>One row: the stories it names (All for "*"), and its height when it gives a valid one.</summary>
        public class Row
        {
            public List<string> Names = new List<string>();
            public double? Height;
            public bool All;
        }

        /// <summary>Story1 … Story{count}.</summary>
        public static List<string> Names(string prefix, int count)
        {
            return Enumerable.Range(1, Math.Max(0, count)).Select(i => prefix + i).ToList();
        }

        /// <summary>The rows in their order.</summary>
        public static List<Row> Parse(string text)
        {
            var rows = new List<Row>();
            foreach (var raw in PluginForm.NormalizeDigits(text ?? "").Split(new[] { ';', '\n', '\r', '؛' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var entry = raw.Trim();
                if (entry.Length == 0) continue;
                var eq = entry.IndexOfAny(new[] { '=', ':' });
                double height;
                var row = new Row();
                if (double.TryParse((eq < 0 ? entry : entry.Substring(eq + 1)).Trim().Replace('٫', '.'),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out height) && height > 0)
                    row.Height = height;
                foreach (var name in (eq < 0 ? "*" : entry.Substring(0, eq)).Split(new[] { ',', '،' }, StringSplitOptions.RemoveEmptyEntries))
                    if (name.Trim() == "*") row.All = true;
                    else if (name.Trim().Length > 0) row.Names.Add(name.Trim());
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>The height every story not named takes, or null when the text gives none.</summary>
        public static double? Main(string text)
        {
            return Parse(text).Where(r => r.All && r.Height.HasValue).Select(r => r.Height).LastOrDefault();
        }

        /// <summary>Height per story name; with fillMain, the stories not named take the main height.</summary>
        public static Dictionary<string, double> Resolve(string text, IList<string> names, bool fillMain)
        {
            var map = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in Parse(text).Where(r => r.Height.HasValue))
                foreach (var key in row.Names)
                {
                    var name = names.FirstOrDefault(n => string.Equals(n, key, StringComparison.OrdinalIgnoreCase)
                        || new string(n.Where(char.IsDigit).ToArray()) == key);
                    if (name != null) map[name] = row.Height.Value;
                }
            var main = Main(text);
            if (fillMain && main.HasValue)
                foreach (var n in names) if (!map.ContainsKey(n)) map[n] = main.Value;
            return map;
        }
    }
}
