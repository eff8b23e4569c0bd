/*
 * Parses user-supplied per-column size limits in centimetres and answers whether a proposed
 * section fits them. Parse builds a case-insensitive map from column name to width and depth,
 * silently skipping malformed entries. Within then compares a candidate against the stored pair
 * with a small tolerance, treating columns without a cap as unlimited.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// سقفِ ابعادیِ کاربر برای هر ستون — «ستونی:سانتی‌متر × سانتی‌متر» جدا با کاما.
/// نمونه:  COL1:60×60 , C2:50x50
/// </summary>
public class DimensionCaps
{
    public const double Tolerance = 0.05;      // سانتی‌متر — برای خطایِ تبدیلِ واحد
    public const double Unlimited = 1e6;

    private readonly Dictionary<string, double[]> _caps;   // (w,h) سانتی‌متر

    public int Count { get { return _caps.Count; } }

    private DimensionCaps()
    {
        // Keys ignore case, so "col1" and "COL1" refer to the same cap.
        _caps = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
    }

    public static DimensionCaps Parse(string text)
    {
        var caps = new DimensionCaps();
        if (string.IsNullOrWhiteSpace(text))
        {
            return caps;
        }
        // Entries may be separated by a Latin or Arabic comma, a semicolon or a line break, and
        // empty pieces are dropped.
        foreach (string entry in text.Split(new char[] { ',', '،', ';', '\n', '\r' },
            StringSplitOptions.RemoveEmptyEntries))
        {
            string[] kv = entry.Split(new char[] { ':', '=' }, StringSplitOptions.RemoveEmptyEntries);
            if (kv.Length != 2)
            {
                continue;
            }
            string name = kv[0].Trim();
            if (name.Length == 0)
            {
                continue;
            }
            // Empty pieces are kept here, so "C2:-x50" splits into "-" and "50" and the dash
            // becomes Unlimited, giving C2 a cap of (1e6, 50).
            string[] dims = kv[1].Split(new char[] { 'x', 'X', '×', '*' });
            if (dims.Length != 2)
            {
                continue;
            }
            // «-» یا خالی به‌جایِ عدد = بی‌کرانه.
            if (dims[0].Trim().Trim('-').Length == 0)
            {
                dims[0] = Unlimited.ToString(CultureInfo.InvariantCulture);
            }
            if (dims[1].Trim().Trim('-').Length == 0)
            {
                dims[1] = Unlimited.ToString(CultureInfo.InvariantCulture);
            }
            double w;
            double h;
            // A negative value such as "-5" is not blank after trimming dashes, parses as -5, and
            // is then rejected by the positive check.
            if (!double.TryParse(dims[0].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out w)
                || !double.TryParse(dims[1].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out h)
                || w <= 0.0 || h <= 0.0)
            {
                continue;
            }
            // The indexer overwrites, so a later entry for the same name replaces an earlier one.
            Set(caps, name, w, h);
        }
        return caps;
    }

    private static void Set(DimensionCaps target, string key, double w, double h)
    {
        target._caps[key] = new double[] { w, h };
    }

    public bool Has(string columnUniqueName)
    {
        return !string.IsNullOrEmpty(columnUniqueName) && _caps.ContainsKey(columnUniqueName);
    }

    /// <summary>آیا مقطعِ پیشنهاد همین سقف یا کوچک‌تر است (رویِ هر دو بعد)؟</summary>
    public bool Within(string columnUniqueName, double candidateWidthCm, double candidateDepthCm)
    {
        // A column without a name or without a cap is treated as unconstrained.
        if (string.IsNullOrEmpty(columnUniqueName))
        {
            return true;
        }
        double[] cap;
        if (!_caps.TryGetValue(columnUniqueName, out cap))
        {
            return true;
        }
        // With a 60×60 cap, a 60.04 by 60 candidate passes through the tolerance, and 60.1 by 60
        // fails.
        return candidateWidthCm <= cap[0] + Tolerance && candidateDepthCm <= cap[1] + Tolerance;
    }
}
