/*
 * Reports whether a base level set above a basement meets the tenfold lateral stiffness condition,
 * returning at most one message line. It exports ETABS tables to CSV files in the given folder and
 * reads them back as case-insensitive column→value rows. The auto-seismic user-coefficient table
 * supplies the bottom story, taken as the base level, and the first X and Y pattern names. The
 * story list, sorted by elevation, supplies the story directly above the base level. The Story
 * Stiffness table then gives the stiffness of both stories for each direction. Any exception is
 * logged through the context, and the lines gathered so far are returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// وارسیِ ترازِ پایه در حضورِ زیرزمین — بند ۳-۹-۱ استاندارد ۲۸۰۰ ویرایش ۵.
///
/// در ویرایش ۵ شرطِ ۴ ِ بندِ ۳-۹-۱-۳ ب وارسی می‌شود:
/// سختیِ جانبیِ زیرِ تراز باید دست‌کم ۱۰ برابرِ طبقهٔ بالا باشد.
/// در ویرایش ۴ فقط یادآوریِ وارسیِ دستیِ شرط‌ها برگردانده می‌شود.
/// </summary>
public static class BaseLevelCheck
{
    /// <summary>
    /// Invariant culture makes parsing and the ratio text use '.' as the decimal separator on any
    /// machine locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// An empty result means nothing to report, which includes unreadable tables, a missing base
    /// story and a base level of "Base".
    /// </summary>
    public static List<string> Run(ControlContext ctx, cSapModel sap, string folder, bool edition4)
    {
        var lines = new List<string>();

        try
        {
            // No user-coefficient seismic patterns means there is nothing to check, so the method
            // returns the empty list.
            var defs = Table(sap, folder, "Load Pattern Definitions - Auto Seismic - User Coefficient");
            if (defs.Count == 0) return lines;

            string baseStory = null, xPat = null, yPat = null;
            foreach (var r in defs)
            {
                string bs = Get(r, "BottomStory", "Bottom Story");
                // The first row with a non-empty bottom story sets the base level, and later rows
                // never overwrite it.
                if (!string.IsNullOrEmpty(bs)) baseStory = baseStory ?? bs;
                // Each direction keeps the name of the first pattern flagged for it; Yes accepts
                // "Yes" in any case or exactly "True".
                if (xPat == null && Yes(Get(r, "X Dir?", "XDir", "X Dir"))) xPat = Get(r, "Name");
                if (yPat == null && Yes(Get(r, "Y Dir?", "YDir", "Y Dir"))) yPat = Get(r, "Name");
            }

            int nn = 0; string[] names = null; double[] elevs = null; double[] heights = null;
            bool[] masters = null, splice = null; string[] similar = null; double[] spliceHeights = null;
            // The return code is not checked here; a null names array is caught just below.
            sap.Story.GetStories(ref nn, ref names, ref elevs, ref heights,
                ref masters, ref similar, ref splice, ref spliceHeights);

            if (string.IsNullOrEmpty(baseStory) || names == null) return lines;
            // A base level named "Base" means no basement sits under it, so the condition does not
            // apply.
            if (string.Equals(baseStory, "Base", StringComparison.OrdinalIgnoreCase)) return lines;

            if (edition4)
            {
                lines.Add("ℹ ترازِ پایه بالای زیرزمین («" + baseStory + "»): ۲۸۰۰ ویرایش ۴ بند ۳-۳-۱-۲-۲ شرطِ سختیِ ۱۰ برابر ندارد. شرط\u200Cهای این بند را دستی وارسی کنید: دیوارِ حائلِ زیرزمین به سازه متصل و بتن\u200Cآرمه باشد، فضای بینِ خاکبرداری و دیوار با خاکِ متراکم پر شده باشد، خاکِ طبیعیِ اطراف متراکم باشد، و آخرین سقفِ زیرزمین صلبیتِ کافی داشته باشد؛ ترازِ پایه نزدیک\u200Cترین سقفِ زیرزمین به زمینِ طبیعیِ اطراف است.");
                return lines;
            }

            // Stories are ordered by ascending elevation, with "Base" dropped, so each index sits
            // one story above the one before. Example: B1 at -3, GF at 0 and 1F at 3.2 give [B1,
            // GF, 1F], so base GF has under = GF and above = 1F.
            var order = Enumerable.Range(0, Math.Min(names.Length, elevs.Length)).OrderBy(i => elevs[i]).Select(i => names[i]).Where(s => !string.Equals(s, "Base", StringComparison.OrdinalIgnoreCase)).ToList();
            int bi = order.FindIndex(s => string.Equals(s, baseStory, StringComparison.OrdinalIgnoreCase));
            // A base story that is missing from the list, or is the top story, leaves no story
            // above it to compare against.
            if (bi < 0 || bi + 1 >= order.Count) return lines;
            string under = order[bi];
            string above = order[bi + 1]; // طبقهٔ بالایِ تراز

            // بخشِ ب — شرطِ سختی: سختیِ زیرِ تراز ≥ ۱۰ برابرِ بالا
            var stiff = Table(sap, folder, "Story Stiffness");
            if (stiff.Count == 0)
            {
                lines.Add("⚠ ترازِ پایه «" + baseStory + "» است ولی جدولِ Story Stiffness ِ ایتبس خوانده نشد — شرطِ ۴ ِ بند ۳-۹-۱-۳ ب (سختیِ زیرِ تراز ≥ ۱۰ برابر) را دستی وارسی کنید.");
                return lines;
            }

            var parts = new List<string>();
            bool allOk = true;
            foreach (var dir in new[] { Tuple.Create("X", xPat), Tuple.Create("Y", yPat) })
            {
                if (dir.Item2 == null) continue;
                // val keeps the rows of the given story whose output case starts with this
                // direction's pattern name, parses the StiffX or StiffY column and takes the
                // largest value. It yields NaN when no row parses.
                Func<string, double> val = story => stiff
                    .Where(r => string.Equals(Get(r, "Story"), story, StringComparison.OrdinalIgnoreCase)
                                && Get(r, "Output Case", "OutputCase", "Load Case/Combo")
                                      .StartsWith(dir.Item2, StringComparison.OrdinalIgnoreCase))
                    .Select(r => Num(Get(r, "Stiff" + dir.Item1, "Stiff " + dir.Item1)))
                    .Where(v => !double.IsNaN(v))
                    .DefaultIfEmpty(double.NaN).Max();
                double sU = val(under), sA = val(above);
                // A direction with either stiffness missing, or a non-positive stiffness above, is
                // skipped, which avoids dividing by zero.
                if (double.IsNaN(sU) || double.IsNaN(sA) || sA <= 0) continue;
                // Example: 5.2e6 ÷ 4.0e5 = 13.0 passes; 3.0e6 ÷ 4.0e5 = 7.5 fails and turns the
                // whole result into a warning.
                double ratio = sU / sA;
                if (ratio < 10) allOk = false;
                parts.Add(string.Format(Inv, "{0}: {1} ÷ {2} = {3:0.0}", dir.Item1, under, above, ratio));
            }

            // If neither direction could be measured, no message is produced.
            if (parts.Count == 0) return lines;

            if (allOk)
                lines.Add("ℹ ترازِ پایه بالای زیرزمین («" + baseStory + "»): شرطِ ۴ ِ بند ۳-۹-۱-۳ ب برقرار است — سختیِ جانبیِ زیرِ تراز ≥ ۱۰ برابرِ بالا (" + string.Join("، ", parts) + ").");
            else
                lines.Add("⚠ ترازِ پایه بالای زیرزمین («" + baseStory + "») مجاز نیست: شرطِ ۴ ِ بند ۳-۹-۱-۳ ب برقرار نیست — سختیِ زیرِ تراز باید دست\u200Cکم ۱۰ برابرِ بالا باشد (" + string.Join("، ", parts) + "). ترازِ پایه باید رویِ شالوده باشد (بندِ الف): در فرم تیکِ «ترازِ پایه بالای زیرزمین» را بردارید و دوباره اجرا کنید؛ آن\u200Cوقت فشارِ لرزه\u200Cایِ خاک روی دیوارِ حائل هم خودکار اضافه می\u200Cشود (بند ۶-۶-۴-۲).");
        }
        catch (Exception ex) { ctx.Log("وارسیِ ترازِ پایه نشد: " + ex.Message); }

        return lines;
    }

    private static bool Yes(string v) { return v != null && (v.Equals("Yes", StringComparison.OrdinalIgnoreCase) || v == "True"); }

    /// <summary>
    /// Tries alternative header spellings in order. It returns "" rather than null when none is
    /// present, so callers can call string methods on the result directly.
    /// </summary>
    private static string Get(Dictionary<string, string> r, params string[] keys)
    {
        foreach (var k in keys) { string v; if (r.TryGetValue(k, out v)) return v; }
        return "";
    }

    private static double Num(string s)
    {
        double d;
        return double.TryParse(s, System.Globalization.NumberStyles.Float, Inv, out d) ? d : double.NaN;
    }

    /// <summary>خروجیِ CSVِ یک جدولِ ایتبس را به فهرستِ ستون←مقدار برمی‌گرداند.</summary>
    private static List<Dictionary<string, string>> Table(cSapModel sap, string folder, string key)
    {
        var rows = new List<Dictionary<string, string>>();
        // The file name is built from the table key with spaces and slashes turned into
        // underscores, so each table has a fixed file that is rewritten on every run.
        string path = Path.Combine(folder, "_base_" + key.Replace(" ", "_").Replace("/", "_") + ".csv");
        string[] fields = new string[0]; int ct = 0;
        // A non-zero return from the database-table export, or a file that was not written, yields
        // an empty row list.
        if (sap.DatabaseTables.GetTableForDisplayCSVFile(key, ref fields, "", ref ct, path, ",") != 0 || !File.Exists(path))
            return rows;

        string[] lines = File.ReadAllLines(path);
        if (lines.Length < 2) return rows;

        // Headers and values are split on plain commas and trimmed of quotes and spaces.
        string[] cols = lines[0].Split(',').Select(x => x.Trim('"', ' ')).ToArray();
        for (int r = 1; r < lines.Length; r++)
        {
            var vals = lines[r].Split(',');
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A row shorter than the header leaves the missing columns absent, extra fields are
            // ignored, and a repeated header keeps the later value.
            for (int k = 0; k < cols.Length && k < vals.Length; k++) dict[cols[k]] = vals[k].Trim('"', ' ');
            rows.Add(dict);
        }
        return rows;
    }
}
