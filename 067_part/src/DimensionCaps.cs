/*
 * Turns a text list of per-column width-by-depth limits in centimetres into a case-insensitive
 * lookup, and answers whether a candidate's dimensions fit the limit for a named column. Parse is
 * the only way to build an instance, so the dictionary is filled once and only read afterwards.
 * Columns with no entry are never limited.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

// سقف ابعاد برای هر ستون واقعی (شماره تمیز ایتبس، مثلاً C37):
//   ColumnDimensionCaps = "C42:100x80, C37:60x70"   (cm: عرض x عمق)
public class DimensionCaps {

    /// <summary>
    /// Slack added to each cap before comparing, so a candidate that differs from the cap only by
    /// rounding still passes.
    /// </summary>
    public const double Tolerance = 0.05; // cm
    /// <summary>
    /// Value given to a side left empty, large enough that no real column dimension reaches it.
    /// </summary>
    public const double Unlimited = 1e+6; // cm — بُعدِ خالی

    // cm:cm per name
    readonly Dictionary<string, double[]> _caps;

    public int Count {
        get { return _caps.Count; }
    }

    DimensionCaps() {
        _caps = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Malformed entries are skipped without error. Example: "C42:100x80" stores C42 → {100, 80},
    /// "C37:x60" stores C37 → {1e6, 60}, and "C9:0x50" is dropped because both sides must be
    /// positive. A repeated name keeps its last entry.
    /// </summary>
    public static DimensionCaps Parse(string text) {
        DimensionCaps result = new DimensionCaps();
        if (string.IsNullOrWhiteSpace(text)) return result;
        string[] items = text.Split(new char[] { ',', '،', ';', '\n', '\r' },
            StringSplitOptions.RemoveEmptyEntries);
        foreach (string item in items) {
            string[] kv = item.Split(new char[] { ':', '=' }, StringSplitOptions.RemoveEmptyEntries);
            // An entry with two separators, such as "C1:50:60x70", gives three parts and is
            // ignored.
            if (kv.Length != 2) continue;
            string name = kv[0].Trim();
            if (name.Length == 0) continue;
            string[] dims = kv[1].Split(new char[] { 'x', 'X', '×', '*' });
            if (dims.Length != 2) continue;
            // «x60» یا «60x» — بُعدِ خالی = نامحدود
            if (dims[0].Trim().Trim('-').Length == 0) dims[0] = Unlimited.ToString(CultureInfo.InvariantCulture);
            if (dims[1].Trim().Trim('-').Length == 0) dims[1] = Unlimited.ToString(CultureInfo.InvariantCulture);
            double w, h;
            if (double.TryParse(dims[0].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out w) &&
                double.TryParse(dims[1].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out h) &&
                w > 0.0 && h > 0.0)
                _Set(result, name, w, h);
        }
        return result;
    }

    static void _Set(DimensionCaps target, string key, double wCm, double hCm) {
        target._caps[key] = new double[] { wCm, hCm };
    }

    public bool Has(string columnUniqueName) {
        return !string.IsNullOrEmpty(columnUniqueName) && _caps.ContainsKey(columnUniqueName);
    }

    // آیا ابعادِ نامزد (cm) در سقفِ این ستون است
    public bool Within(string columnUniqueName, double candidateWidthCm, double candidateDepthCm) {
        // Empty names and names without a cap count as within limits. Example: with cap 60x70, a
        // candidate 60.04 x 70 passes and 60.1 x 70 fails.
        if (string.IsNullOrEmpty(columnUniqueName)) return true;
        double[] cap;
        if (!_caps.TryGetValue(columnUniqueName, out cap)) return true;
        return candidateWidthCm <= cap[0] + Tolerance && candidateDepthCm <= cap[1] + Tolerance;
    }
}
