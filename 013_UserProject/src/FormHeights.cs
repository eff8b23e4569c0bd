using System;
using System.Globalization;

/// <summary>
/// ارتفاعِ طبقه‌ها در فرم، مثلِ «*=3.2;Story1=4»: ردیفِ «*» ارتفاعِ اصلیِ همه است و ردیفِ نام‌دار ارتفاعِ صریحِ همان تراز.
/// </summary>
public static class FormHeights
{
    /// <summary>The height given for this story by name, else null.</summary>
    public static double? Explicit(string spec, string name) { return Row(spec, k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)); }

    /// <summary>The "*" height, else null.</summary>
    public static double? Main(string spec, string name) { return Row(spec, k => k == "*"); }

    public static bool HasRows(string spec) { return Row(spec, k => true) != null; }

    static double? Row(string spec, Func<string, bool> match)
    {
        foreach (var part in (spec ?? "").Split(new[] { ';', '\n', '،' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = part.Split('=');
            double h;
            if (kv.Length == 2 && match(kv[0].Trim()) && double.TryParse(kv[1].Trim().Replace('٫', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out h) && h > 0) return h;
        }
        return null;
    }
}
