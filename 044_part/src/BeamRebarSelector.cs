using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// تعیینِ قطرِ مشترک و تعدادِ میلگردهای بالا و پایینِ تیرها بر اساس عرضِ مقطع.
///   • تیرهای یک طبقه و یک خطِ گرید (X یا Y) یک قطرِ مشترک می‌گیرند.
///   • تعدادِ میلگرد از As لازم و سقفِ فاصلهٔ آزادِ ۲۰۰ میلی‌متر به دست می‌آید؛ دست‌کم دو میلگرد.
///   • فاصلهٔ آزادِ حداقل، بزرگ‌ترِ قطرِ میلگرد و ۲۶٫۶ میلی‌متر است.
///   • حداکثر دو ردیف؛ قطرها از ۱۴، ۱۶، ۱۸، ۲۰، ۲۲ و ۲۵ انتخاب می‌شوند.
/// </summary>
public static class BeamRebarSelector
{
    private const double AGG = 20.0;        // حداکثردانهٔ درشت (mm)
    private const double MAX_SPACING = 200.0; // حداکثر فاصلهٔ آزاد (۹-۲۰-۶-۲-۲-۹)
    private const int MAX_ROWS = 2;         // حداکثر ۲ ردیف (۹-۲۰-۶-۲-۲-۶)
    private const double GRID_TOL = 100.0;  // رواداری تراز (mm) برای نگاشتن به یک ستون/ردیف گرید
    /// <summary>
    /// Width in mm used whenever the width lookup is missing, throws, or returns zero or less.
    /// </summary>
    private const double DefaultWidth = 300.0;

    /// <summary>
    /// Kept in ascending order. The fit loops return the first diameter that works, so the smallest
    /// fitting bar wins, and EnsureFitsAll only moves upward from a given index.
    /// </summary>
    private static readonly int[] CANDIDATES = { 14, 16, 18, 20, 22, 25 };

    /// <summary>هر تیرِ گروه یک قطر مشترک و تعدادِ خودِ خودش را می‌گیرد؛ چیدمان و توجیه تولید می‌شود.</summary>
    public static void SelectAndCount(
        IEnumerable<BeamRebarInfo> beams,
        BeamRebarPercentageSettings settings,
        Func<string, double> widthOf)
    {
        if (beams == null) return;
        var list = beams.Where(b => b != null).ToList();
        if (list.Count == 0) return;

        // گروه‌بندی: تیرهای در یک گرید (یک طبقه و یک ردیف ایکس/ایگرگ در پلان) — قطر را یکی و
        // چیدمان را عمودی می‌گذاریم. تیرهای بدون مختصات در گروهِ جدا (هر تیر تنها).
        var groups = new Dictionary<string, List<BeamRebarInfo>>();
        foreach (var b in list)
        {
            // Beams on one story, in one direction, whose grid coordinates round to the same 100
            // mm band share one key and so one bar diameter.
            var k = FrameKey(b);
            List<BeamRebarInfo> g;
            if (!groups.TryGetValue(k, out g)) { g = new List<BeamRebarInfo>(); groups[k] = g; }
            g.Add(b);
        }

        foreach (var kv in groups)
        {
            var grp = kv.Value;

            int d;
            // A user diameter of zero or less falls back to automatic selection. A manual diameter
            // gets no row-fit check, and the note records it.
            bool manual = !settings.AutoBarDiameter && settings.UserBarDiameter > 0;
            if (manual)
            {
                d = settings.UserBarDiameter;
            }
            else
            {
                d = ChooseCommonDiameter(grp, settings, widthOf);
                // The majority diameter may not fit every beam of the group in two rows, so it is
                // raised through CANDIDATES until all fit.
                d = EnsureFitsAll(grp, d, settings, widthOf);
            }

            foreach (var b in grp)
            {
                double width = WidthOf(b, widthOf);
                b.BarSize = d;
                int nT = RequiredCount(SafeAs(b.AsTop), width, d, settings);
                int nB = RequiredCount(SafeAs(b.AsBot), width, d, settings);
                b.NumTop = nT;
                b.NumBot = nB;
                b.RebarTop = nT + "Ø" + d;
                b.RebarBot = nB + "Ø" + d;
                b.RebarNote = BuildNote(b, d, Math.Max(nT, nB), width, settings, manual);
            }
        }
    }

    /// <summary>کلیدِ گروه تیرهای گریدِ یکسان: طبقه + ردیفِ ایکس/ایگرگ (X یا Y)؛ وگرنه تیرِ مستقل.</summary>
    private static string FrameKey(BeamRebarInfo b)
    {
        string st = b.Story ?? "";
        if (b.Direction == "X" || b.Direction == "Y")
        {
            // Example: GridCoord 4960 gives 49.6, so band 50. 5040 gives 50.4, also band 50, so
            // both beams share a group. Math.Round rounds halves to even, so 4950 also gives 50.
            long band = (long)Math.Round(b.GridCoord / GRID_TOL);
            return st + "|" + b.Direction + "|" + band;
        }
        // Beams without an X or Y direction are never grouped. A missing UniqueName gets a fresh
        // GUID, so each such beam stays alone.
        return "SOLO|" + (b.UniqueName ?? Guid.NewGuid().ToString());
    }

    /// <summary>قطرِ مشترکِ گروه: پرتکرارترین قطرِ ترجیحیِ تیرها.</summary>
    private static int ChooseCommonDiameter(List<BeamRebarInfo> grp, BeamRebarPercentageSettings s, Func<string, double> widthOf)
    {
        var counts = new Dictionary<int, int>();
        foreach (var b in grp)
        {
            int d = PreferredDiameter(b, s, widthOf);
            int old;
            counts[d] = counts.TryGetValue(d, out old) ? old + 1 : 1;
        }
        int best = -1, bestCount = -1;
        foreach (var kv in counts)
        {
            int d = kv.Key, c = kv.Value;
            // در تساوی، قطر کوچک‌تر برنده است.
            if (c > bestCount || (c == bestCount && (best < 0 || d < best)))
            {
                best = d;
                bestCount = c;
            }
        }
        if (best <= 0) best = 16;
        return best;
    }

    /// <summary>کوچک‌ترین قطری که میلگردهای تیر را در یک ردیف، وگرنه در حداکثر دو ردیف، جا می‌دهد.</summary>
    private static int PreferredDiameter(BeamRebarInfo b, BeamRebarPercentageSettings s, Func<string, double> widthOf)
    {
        // One diameter serves both faces, so the larger of top and bottom As governs.
        double asGoverning = Math.Max(SafeAs(b.AsTop), SafeAs(b.AsBot));
        double width = WidthOf(b, widthOf);
        foreach (int d in CANDIDATES)
        {
            // هر جا قطر کوچک‌تر در یک ردیف جا می‌شود، همان قطر کوچک‌تر انتخاب می‌شود.
            if (RequiredCount(asGoverning, width, d, s) <= RowCapacity(width, d, s)) return d;
        }
        // Reached only when no candidate fits in a single row. It takes the smallest bar that fits
        // within MAX_ROWS.
        foreach (int d in CANDIDATES)
        {
            int rows = (int)Math.Ceiling((double)RequiredCount(asGoverning, width, d, s) / Math.Max(1, RowCapacity(width, d, s)));
            if (rows <= MAX_ROWS) return d;
        }
        // When nothing fits in two rows, the largest bar is returned and BuildNote flags more than
        // two rows.
        return CANDIDATES[CANDIDATES.Length - 1];
    }

    /// <summary>قطر مشترکِ پیشنهادی را برای همهٔ تیرهای گروه کنترل می‌کند؛ در صورت نیاز قطر بزرگ‌تر را انتخاب می‌کند.</summary>
    private static int EnsureFitsAll(List<BeamRebarInfo> grp, int dia, BeamRebarPercentageSettings s, Func<string, double> widthOf)
    {
        int start = Array.IndexOf(CANDIDATES, dia);
        if (start < 0) start = 0;
        for (int i = start; i < CANDIDATES.Length; i++)
        {
            int d = CANDIDATES[i];
            bool ok = true;
            foreach (var b in grp)
            {
                double width = WidthOf(b, widthOf);
                int n = RequiredCount(Math.Max(SafeAs(b.AsTop), SafeAs(b.AsBot)), width, d, s);
                int cap = RowCapacity(width, d, s);
                int rows = (int)Math.Ceiling((double)n / Math.Max(1, cap));
                if (rows > MAX_ROWS) { ok = false; break; }
            }
            if (ok) return d;
        }
        return CANDIDATES[CANDIDATES.Length - 1];
    }

    // ---------------- توابعِ فاصله و ظرفیتِ هم‌جا ----------------
    // عرضِ در دسترس = عرضِ مقطع − ۲×پوشش − ۲×قطرِ تنگ.

    private static double MinClearSpacing(int d) { return Math.Max((double)d, Math.Max(25.0, 26.6)); }


    /// <summary>
    /// Example: width 300, cover 40, tie 10 gives 300 − 80 − 20 = 200 mm.
    /// </summary>
    private static double AvailWidth(double width, BeamRebarPercentageSettings s) { return width - 2.0 * s.Cover - 2.0 * s.TieDiameter; }

    private static int RowCapacity(double width, int d, BeamRebarPercentageSettings s)
    {
        double avail = AvailWidth(width, s);
        // A width at or below one bar diameter still reports one bar per row, so later divisions
        // never see zero.
        if (avail <= d) return 1;
        // MinClearSpacing gives max(d, 26.6), which is 26.6 mm for every candidate up to 25.
        double g = MinClearSpacing(d);
        // n bars fit when n·d + (n−1)·g ≤ avail. Example: avail 200, d 16 gives floor(226.6 /
        // 42.6) = 5.
        int cap = (int)Math.Floor((avail + g) / (d + g));
        return Math.Max(1, cap);
    }
    private static int MinBarsForMaxSpacing(double width, int d, BeamRebarPercentageSettings s)
    {
        double avail = AvailWidth(width, s);
        if (avail <= d) return 2;
        // This is the smallest n whose clear gaps stay at or below 200 mm. Example: avail 200, d
        // 16 gives ceil(400 / 216) = 2.
        int n = (int)Math.Ceiling((avail + MAX_SPACING) / (d + MAX_SPACING));
        return Math.Max(2, n);
    }


    /// <summary>تعدادِ میلگردِ مورد نیاز: حداقلِ As و سقفِ فاصله‌ای در عرضِ واقعیِ همان تیر.</summary>
    private static int RequiredCount(double As, double width, int d, BeamRebarPercentageSettings s)
    {
        // Example: As 800 mm² with d 16 (201.1 mm²) gives ceil(3.98) = 4 bars.
        int nAs = (As > 0) ? (int)Math.Ceiling(As / BarArea(d)) : 0;
        int nSp = MinBarsForMaxSpacing(width, d, s);
        return Math.Max(2, Math.Max(nAs, nSp));
    }

    private static string BuildNote(BeamRebarInfo b, int d, int nMax, double width, BeamRebarPercentageSettings s, bool manual)
    {
        int cap = RowCapacity(width, d, s);
        int rows = (int)Math.Ceiling((double)nMax / (double)Math.Max(1, cap));
        var notes = new List<string>();
        if (rows > MAX_ROWS) notes.Add("بیش از ۲ ردیف");
        else if (rows == MAX_ROWS) notes.Add("۲ ردیف");

        // Bars are spread evenly over the rows, and the gap check uses the fullest row.
        int per = (int)Math.Ceiling((double)nMax / (double)Math.Max(1, rows));
        if (per > 1)
        {
            double gap = ((AvailWidth(width, s)) - (double)per * d) / (double)(per - 1);
            // The 0.5 mm margin keeps rounding from raising a note. Example: avail 200 with 4Ø16
            // in one row gives (200 − 64) / 3 ≈ 45.3 mm.
            if (gap < MinClearSpacing(d) - 0.5) notes.Add("فاصله < حداقل");
            else if (gap > MAX_SPACING + 0.5) notes.Add("فاصله > حداکثر");
        }
        if (manual) notes.Add("قطرِ دستی");
        return (notes.Count > 0) ? string.Join("، ", notes.ToArray()) : "";
    }

    private static double WidthOf(BeamRebarInfo b, Func<string, double> widthOf)
    {
        double w = 0;
        try { if (widthOf != null) w = widthOf(b.DesignSection); }
        catch { w = 0; }
        return (w > 0) ? w : DefaultWidth;
    }

    private static double BarArea(int d) { return Math.PI * d * d / 4.0; }
    /// <summary>
    /// Zero, negative and NaN areas count as no requirement, which still yields two bars.
    /// </summary>
    private static double SafeAs(double v) { return (v > 0 && !double.IsNaN(v)) ? v : 0; }
}
