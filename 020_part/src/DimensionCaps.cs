using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// سقفِ ابعادی به ازای هر ستون: بیشینهٔ عرض و عمقِ مجاز (به سانتی\u200Cمتر).
/// در ابزارِ بهینه\u200Cسازی تعریف می\u200Cشود؛ هر ارتقایِ ستون از این سقف عبور نمی\u200Cکند.
/// قالبِ ورودی — فهرستِ جداشده با ویرگول، هر مورد: <c>UniqueName:عرض×عمق</c> (cm).
/// ستونِ فاقدِ سقف نامحدود است.
/// </summary>
public class DimensionCaps
{
    /// <summary>رواداریِ عددی (cm).</summary>
    public const double Tolerance = 0.05;

    /// <summary>می\u200Cتوان در قالب، عرض یا عمق را خالی گذاشت یا خط تیره (-) نوشت، اگر قرار باشد فقط یک بعد محدود بماند.</summary>
    public const double Unlimited = 1e6;

    // uniqueName -> {maxWidth(cm), maxDepth(cm)}
    private readonly Dictionary<string, double[]> _caps;

    public int Count { get { return _caps.Count; } }

    /// <summary>
    /// Names are matched case-insensitively, so "C12" and "c12" refer to the same cap.
    /// </summary>
    private DimensionCaps() { _caps = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase); }

    public static DimensionCaps Parse(string text)
    {
        DimensionCaps c = new DimensionCaps();
        if (string.IsNullOrWhiteSpace(text)) return c;
        // Items may be separated by a Latin or Arabic comma, a semicolon or a line break. Empty
        // items are dropped.
        string[] items = text.Split(new char[] { ',', '،', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string item in items)
        {
            // Accepts ':' or '=' as the separator. "C1:" or "a:b:c" does not give exactly two
            // parts and is skipped silently.
            string[] kv = item.Split(new char[] { ':', '=' }, StringSplitOptions.RemoveEmptyEntries);
            if (kv.Length != 2) continue;
            string name = kv[0].Trim();
            if (name.Length == 0) continue;
            // Split without removing empty parts, so "x60" yields an empty width that becomes
            // Unlimited below. For example, "C12:50x-" caps width at 50 and leaves depth at 1e6.
            string[] dims = kv[1].Split(new char[] { 'x', 'X', '×', '*' });
            if (dims.Length != 2) continue;
            if (dims[0].Trim().Trim('-').Length == 0) dims[0] = Unlimited.ToString(CultureInfo.InvariantCulture);  // خالی یا «-» یعنی بی\u200Cکران برای همان بُعد
            if (dims[1].Trim().Trim('-').Length == 0) dims[1] = Unlimited.ToString(CultureInfo.InvariantCulture);
            double w, d;
            // InvariantCulture means the decimal separator must be '.'.
            if (!double.TryParse(dims[0].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out w)) continue;
            if (!double.TryParse(dims[1].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out d)) continue;
            // A zero or negative size drops the whole entry, leaving that column uncapped. For a
            // duplicate name, the last entry wins.
            if (w > 0 && d > 0) _Set(c, name, w, d);
        }
        return c;
    }

    private static void _Set(DimensionCaps target, string key, double wCm, double hCm)
    {
        target._caps[key] = new double[] { wCm, hCm };
    }

    /// <summary>ستون سقف دارد؟</summary>
    public bool Has(string columnUniqueName)
    {
        return !string.IsNullOrEmpty(columnUniqueName) && _caps.ContainsKey(columnUniqueName);
    }

    /// <summary>ابعادِ کاندید (عرض و عمق به سانتی\u200Cمتر) از سقف عبور نمی\u200Cکند؟ ستونِ فاقدِ سقف همواره می\u200Cگذرد.</summary>
    public bool Within(string columnUniqueName, double candidateWidthCm, double candidateDepthCm)
    {
        if (string.IsNullOrEmpty(columnUniqueName)) return true;
        double[] cap;
        if (!_caps.TryGetValue(columnUniqueName, out cap)) return true;
        // For example, a 50 cm cap accepts 50.05 but rejects 50.1.
        return candidateWidthCm <= cap[0] + Tolerance && candidateDepthCm <= cap[1] + Tolerance;
    }

    /// <summary>کُلِ مقطعِ کاندید (با نامِ مشخص در فهرستِ مقاطع) در سقف جا می\u200Cگیرد؟</summary>
    public bool SectionWithin(string columnUniqueName, string sectionName, List<ColumnSectionData> availableSections)
    {
        if (!Has(columnUniqueName)) return true;
        // The section name is matched exactly (case-sensitive), and the first match is used.
        ColumnSectionData s = availableSections.Find(delegate(ColumnSectionData x) { return x.Name == sectionName; });
        if (s == null) return true;  // مقطعی که مشخصاتش خوانده نشده — سقف قابلِ ارزیابی نیست، رد نمی\u200Cشود
        return Within(columnUniqueName, s.Width, s.Depth);
    }
}
