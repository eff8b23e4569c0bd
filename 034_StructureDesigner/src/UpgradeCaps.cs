using Etabs.Sdk;
using ETABSv1;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// سقف‌ها و قیدهای مقطع در طول ارتقا.
/// </summary>
public static class UpgradeCaps
{
    private static readonly char[] EntrySeparators = { ',', '،', ';', '\n', '\r' };
    private static readonly char[] KeyValueSeparators = { ':', '=' };

    /// <summary>سقف‌های ارتفاعیِ تیر و قیدهای ابعاد ستون را از تنظیمات در وضعیتِ ارتقا می‌نشاند.</summary>
    public static void Load(Etabs.Sdk.ControlContext ctx, DriftState state)
    {
        DriftSettings settings = state.Settings;
        // A general cap of zero or less means no limit and is stored as double.MaxValue. Otherwise
        // centimetres become millimetres, so 45 cm gives 450 mm.
        state.BeamMaxHeightGeneralMm = settings.BeamMaxHeightGeneralCm > 0 ? settings.BeamMaxHeightGeneralCm * 10.0 : double.MaxValue;
        // These per-beam caps take precedence over the general cap in BeamMaxHeightMm.
        state.BeamMaxHeightSpecificMm = ParseBeamHeightCaps(settings.BeamMaxHeightSpecific);
        if (state.BeamMaxHeightGeneralMm < double.MaxValue) ctx.Log("   سقفِ عمومیِ ارتفاعِ تیر: " + settings.BeamMaxHeightGeneralCm + " سانتی‌متر");
        if (state.BeamMaxHeightSpecificMm.Count > 0) ctx.Log("   سقفِ اختصاصیِ ارتفاع برای " + state.BeamMaxHeightSpecificMm.Count + " تیر تعریف شد.");

        state.ColumnDimCapsMm = ParseColumnDimCaps(settings.ColumnDimensionCaps);
        if (state.ColumnDimCapsMm.Count > 0) ctx.Log("   قیدِ ابعادیِ ستون برای " + state.ColumnDimCapsMm.Count + " ستون تعریف شد.");
    }

    /// <summary>
    /// «TB5:30, B2:25» → {"TB5":300,"B2":250} با یکای میلی‌متر. ورودی‌ها با (,) (،) (;) یا سطرِ نو، و نام
    /// و مقدار با (:) یا (=) جدا می‌شوند؛ مقدارِ نامعتبر یا غیرمثبت نادیده می‌ماند.
    /// </summary>
    public static Dictionary<string, double> ParseBeamHeightCaps(string text)
    {
        Dictionary<string, double> caps = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(text)) return caps;
        // An entry with no separator or more than one, such as "B1:30:2", is dropped. A repeated
        // name keeps its last value, and lookups ignore case.
        foreach (string entry in text.Split(EntrySeparators, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = entry.Split(KeyValueSeparators, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) continue;
            string name = parts[0].Trim();
            double cm;
            if (name.Length > 0 &&
                double.TryParse(parts[1].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out cm)
                && cm > 0)
                caps[name] = cm * 10.0;
        }
        return caps;
    }

    /// <summary>
    /// «SC6:90x-, ESC:-x90» → {"SC6":{900,∞},"ESC":{∞,900}}: سقفِ b و سقفِ h به سانتی‌متر، جدا با x. «-» یعنی
    /// باز.
    /// </summary>
    public static Dictionary<string, double[]> ParseColumnDimCaps(string text)
    {
        Dictionary<string, double[]> caps = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(text)) return caps;
        foreach (string entry in text.Split(EntrySeparators, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = entry.Split(KeyValueSeparators, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) continue;
            string name = parts[0].Trim();
            if (name.Length == 0) continue;
            // Sizes split on x, X, × or *. Anything other than exactly two parts is dropped.
            string[] dims = parts[1].Split('x', 'X', '×', '*');
            if (dims.Length != 2) continue;
            // Trimming '-' turns a lone dash into an empty, open side. It also strips a sign, so
            // "-90" is read as 90.
            string wText = dims[0].Trim().Trim('-');
            string hText = dims[1].Trim().Trim('-');
            // At least one side must be capped, or the entry is dropped.
            if (wText.Length == 0 && hText.Length == 0) continue;
            double wCm = 0, hCm = 0;
            bool wOk = wText.Length == 0 || (double.TryParse(wText, NumberStyles.Any, CultureInfo.InvariantCulture, out wCm) && wCm > 0);
            bool hOk = hText.Length == 0 || (double.TryParse(hText, NumberStyles.Any, CultureInfo.InvariantCulture, out hCm) && hCm > 0);
            if (!wOk || !hOk) continue;
            // Open sides get double.MaxValue, so the comparison in WithinColumnCap never fails on
            // them.
            double wMm = wText.Length == 0 ? double.MaxValue : wCm * 10.0;
            double hMm = hText.Length == 0 ? double.MaxValue : hCm * 10.0;
            caps[name] = new[] { wMm, hMm };
        }
        return caps;
    }

    /// <summary>آیا b×h نامزد در حدِ سقفِ همین اسمِ ستون می‌ماند؟ (اگر قیدی نباشد بله).</summary>
    public static bool WithinColumnCap(DriftState state, string columnUniqueName,
        double candidateWidthMm, double candidateHeightMm)
    {
        if (state.ColumnDimCapsMm == null || columnUniqueName == null) return true;
        double[] dims;
        if (!state.ColumnDimCapsMm.TryGetValue(columnUniqueName, out dims)) return true;
        // The 0.5 mm tolerance absorbs rounding: with a 900 mm cap, 900.4 passes and 900.6 fails.
        // dims[0] limits width and dims[1] limits height.
        return candidateWidthMm <= dims[0] + 0.5 && candidateHeightMm <= dims[1] + 0.5;
    }

    /// <summary>
    /// سقفِ ارتفاعِ مؤثرِ تیر: اگر برای نامِ این تیر سقفِ اختصاصی باشد، آن؛ وگرنه سقفِ عمومی.
    /// </summary>
    public static double BeamMaxHeightMm(DriftState state, BeamMember beam)
    {
        double specific;
        if (state.BeamMaxHeightSpecificMm != null
            && beam.Name != null
            && state.BeamMaxHeightSpecificMm.TryGetValue(beam.Name, out specific))
            return specific;
        return state.BeamMaxHeightGeneralMm;
    }

    /// <summary>فهرستِ برچسب‌ها: نام‌ها با (,) یا (،) یا (;) یا فاصله یا سطرِ نو جدا.</summary>
    public static HashSet<string> ParseLabelList(string text)
    {
        HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(text)) return set;
        // Unlike cap entries, labels also split on spaces and tabs, so a label cannot contain a
        // space.
        foreach (string token in text.Split(new[] { ',', '،', ';', ' ', '\t', '\n', '\r' },
                     StringSplitOptions.RemoveEmptyEntries))
        {
            string label = token.Trim();
            if (label.Length > 0) set.Add(label);
        }
        return set;
    }

    /// <summary>
    /// آیا برچسب در فهرستِ پیرامون است؟
    /// </summary>
    public static bool InPerimeter(string label, HashSet<string> perimeterSet)
    {
        return label != null && perimeterSet.Contains(label);
    }

    /// <summary>
    /// برچسبِ خالی مستثناست؛ برچسبی که در فهرستِ پیرامون باشد هرگز. الگوهای منتهی به ستاره
    /// («Exterior*») پیشوند می‌پوشانند؛ بقیه برابری می‌سنجند.
    /// </summary>
    public static bool IsExcluded(string label, HashSet<string> perimeterSet, List<string> excludedPatterns)
    {
        if (string.IsNullOrEmpty(label)) return true;
        // Perimeter membership is checked before the patterns, so it always overrides an
        // exclusion.
        if (perimeterSet.Contains(label)) return false;
        foreach (string raw in excludedPatterns)
        {
            string pattern = raw.Trim();
            if (pattern.Length == 0) continue;
            if (pattern.EndsWith("*"))
            {
                // A lone "*" leaves an empty prefix, which excludes every non-empty label.
                string prefix = pattern.Substring(0, pattern.Length - 1);
                if (label.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            }
            else if (string.Equals(label, pattern, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>شماره طبقه: اولین عدد در نام طبقه، وگرنه 0.</summary>
    public static int StoryNumberForUpgrade(string storyName)
    {
        if (string.IsNullOrEmpty(storyName)) return 0;
        // Only the first run of digits counts: "Story12A" gives 12 and "B2-3" gives 2. A name with
        // no digits gives 0.
        Match match = Regex.Match(storyName, @"\d+");
        return match.Success ? int.Parse(match.Value) : 0;
    }
}
