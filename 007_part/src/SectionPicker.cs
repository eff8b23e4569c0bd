using System;

/// <summary>
/// انتخابِ مقطعِ بلندترِ تیر از کتابخانهٔ مقاطعِ پروژه بر پایهٔ نامِ مقطع.
/// </summary>
public static class SectionPicker
{
    /// <summary>ابعادِ مقطعِ تیر از نامی به شکلِ 'b' + عرض x ارتفاع؛ هر دو بُعد باید مثبت باشند.</summary>
    public static bool TryDims(string sectionName, out int width, out int height)
    {
        // For example, "B30x50" or "b30X50" gives 30 and 50. "Bx50", "B30x" and "B30x50x2" are
        // rejected.
        width = 0;
        height = 0;
        if (string.IsNullOrEmpty(sectionName)) return false;

        string name = sectionName.Trim();
        if (!name.StartsWith("b", StringComparison.OrdinalIgnoreCase)) return false;

        int xIdx = name.IndexOf('x');
        // Uppercase X is used only when there is no lowercase x.
        if (xIdx < 0) xIdx = name.IndexOf('X');
        if (xIdx <= 1 || xIdx >= name.Length - 1) return false;

        return int.TryParse(name.Substring(1, xIdx - 1), out width)
            && int.TryParse(name.Substring(xIdx + 1), out height)
            && width > 0 && height > 0;
    }

    public static bool TryHeight(string sectionName, out int height)
    {
        int width;
        return TryDims(sectionName, out width, out height);
    }

    /// <summary>مقطعی با همان عرض و کم‌ترین ارتفاعی که از حداقلِ لازم کمتر و از ارتفاعِ فعلی
    /// بیشتر باشد؛ اگر نبود، مقطعِ عریض‌تر با کم‌ترین حاصل‌ضربِ ابعاد؛ وگرنه رشتهٔ خالی.</summary>
    public static string FindReplacement(string[] sectionNames, string current, double minHeightCm)
    {
        int width, height;
        // If the current name doesn't parse, the result is an empty string.
        if (!TryDims(current, out width, out height))
            return "";

        string pefBest = "";
        int pefH = int.MaxValue;
        string widerBest = "";
        int widerProduct = int.MaxValue;

        foreach (string candidate in sectionNames ?? new string[0])
        {
            int w, h;
            if (!TryDims(candidate, out w, out h)) continue;
            // A candidate must reach the minimum, be strictly taller than the current section, and
            // be no narrower.
            if (h < minHeightCm || h <= height || w < width) continue;
            // For example, with current B30x50 and a 58 cm minimum, B30x60 beats B35x60. Without a
            // fitting B30, B35x60 (2100) beats B40x60 (2400). Ties keep the first one found.
            if (w == width)
            {
                if (h < pefH) { pefH = h; pefBest = candidate; }
            }
            else if (w * h < widerProduct)
            {
                widerProduct = w * h;
                widerBest = candidate;
            }
        }

        return pefBest.Length > 0 ? pefBest : widerBest;
    }
}
