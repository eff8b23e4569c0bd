/*
 * Maps the beam labels typed into the form to a support type and the divisor for the L/divisor
 * limit. From registers four label lists in a fixed order, and DivisorFor scans them in that order
 * and returns the first list that contains the label. A label written in two lists therefore takes
 * the earlier type: simple, then one-side continuous, then both-side continuous, then cantilever.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// نوعِ تکیه‌گاهِ تیرها از لیبل‌هایی که کاربر در فرم داده و مخرجِ L/… جدولِ ۹-۱۱-۱.
/// </summary>
public class SupportTypes
{
    /// <summary>
    /// Each entry holds a case-insensitive label set, a type name and a divisor.
    /// </summary>
    readonly List<Tuple<HashSet<string>, string, double>> _kinds = new List<Tuple<HashSet<string>, string, double>>();

    public static SupportTypes From(DeflectionSettings s)
    {
        var t = new SupportTypes();
        t.Add(s.SimpleSupports, "ساده", 16);
        t.Add(s.ContinuousOneSide, "پیوسته یکطرفه", 18.5);
        t.Add(s.ContinuousBothSides, "پیوسته دوطرفه", 21);
        t.Add(s.Cantilevers, "طره", 8);
        return t;
    }

    void Add(string labels, string type, double divisor)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Latin and Arabic commas and semicolons, as well as whitespace, all separate labels, and
        // a null list gives an empty set; for example "B1، B2; b3" matches B1, B2 and B3 in any
        // case.
        foreach (var l in (labels ?? "").Split(new[] { ',', '،', ';', '؛', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            set.Add(l.Trim());
        _kinds.Add(Tuple.Create(set, type, divisor));
    }

    /// <summary>مخرجِ لیبل؛ 0 وقتی لیبل در هیچ فهرستی نیست.</summary>
    public double DivisorFor(string label, out string type, out string note)
    {
        foreach (var k in _kinds)
            if (k.Item1.Contains((label ?? "").Trim()))
            {
                type = k.Item2;
                note = "  نوع تکیه\u200Cگاه: " + type + " (ضریب " + k.Item3 + ")";
                return k.Item3;
            }
        type = "";
        note = "";
        // Zero is the not-found result, so it must not be used as a divisor.
        return 0;
    }
}
