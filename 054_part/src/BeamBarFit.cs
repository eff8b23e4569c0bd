using System;

/// <summary>
/// بررسی جا گرفتن میلگردهای طولی در پهنای یک مقطع تیر
/// </summary>
public class BeamBarFit
{
    /// <summary>پهنای مقطع، mm</summary>
    public double Width { get; set; }

    /// <summary>پوشش بتن تا خاموت، mm</summary>
    public double Cover { get; set; }

    /// <summary>قطر خاموت، mm</summary>
    public double StirrupDiameter { get; set; }

    /// <summary>بزرگترین سنگدانه، mm</summary>
    public double AggregateSize { get; set; }

    /// <summary>تنش تسلیم فولاد، MPa. برای محاسبهٔ گام حداکثر</summary>
    public double Fy { get; set; }

    /// <summary>پهنای قابل استفاده: پهنای مقطع منهای دو پوشش و دو خاموت</summary>
    public double Usable
    {
        // Clamped at zero when cover and stirrups take the whole width. Example: 300 wide, cover
        // 40 and stirrup 10 leave 200.
        get { double w = Width - 2.0 * (Cover + StirrupDiameter); return w > 0 ? w : 0.0; }
    }

    /// <summary>فاصلهٔ لبهٔ مقطع تا رویِ بیرونیِ میلگردها، mm</summary>
    public double CoverToBarSurface { get { return Cover + StirrupDiameter; } }

    /// <summary>گام حداکثر میلگردها، mm</summary>
    public double MaxSpacing { get { return Mabhas9Beam.MaxBarSpacing(Fy, CoverToBarSurface); } }

    /// <summary>فاصلهٔ آزاد لازم در یک ردیف، mm</summary>
    public double MinClear(double largestBarDiameter)
    {
        return Mabhas9Beam.MinClearSpacing(largestBarDiameter, AggregateSize);
    }

    /// <summary>بیشترین تعداد میلگرد با قطر داده شده در یک ردیف</summary>
    public int MaxBarsPerRow(double barDiameter)
    {
        if (barDiameter <= 0) return 0;
        double usable = Usable;
        // Not even one bar fits.
        if (usable < barDiameter) return 0;
        double clear = MinClear(barDiameter);
        // n bars need n·d + (n−1)·clear ≤ usable. Example: usable 200, d 20 and clear 25 give
        // floor(225 / 45) = 5.
        int n = (int)Math.Floor((usable + clear) / (barDiameter + clear));
        return n > 0 ? n : 0;
    }

    /// <summary>کمترین تعدادی که گام حداکثر را رعایت می کند؛ دست کم دو</summary>
    public int MinBarsPerRow(double barDiameter)
    {
        if (barDiameter <= 0) return 2;
        double maxSpacing = MaxSpacing;
        if (maxSpacing <= 0) return 2;
        // Span between the centres of the two outer bars. Example: usable 200 and d 20 give 180;
        // with max spacing 150, ceil(1.2) + 1 = 3 bars.
        double span = Usable - barDiameter;
        if (span <= maxSpacing) return 2;
        // فاصلهٔ مرکز به مرکز دو میلگرد کناری: ceil(span / gap) + 1
        return Math.Max((int)Math.Ceiling(span / maxSpacing) + 1, 2);
    }

    /// <summary>
    /// آیا دو گروه میلگرد کنار هم در یک ردیف جا می گیرند؟
    /// </summary>
    public bool RowFits(int n1, double d1, int n2, double d2)
    {
        int total = n1 + n2;
        if (total <= 0) return true;
        // Clear spacing follows the largest diameter actually present; a group with zero bars does
        // not count.
        double dMax = Math.Max(n1 > 0 ? d1 : 0.0, n2 > 0 ? d2 : 0.0);
        if (dMax <= 0) return true;
        double clear = MinClear(dMax);
        double needed = n1 * d1 + n2 * d2 + (total - 1) * clear;
        // The 0.5 mm allowance absorbs rounding in the inputs.
        return needed <= Usable + 0.5;
    }

    /// <summary>
    /// چند میلگرد اضافی کنار میلگردهای پیوسته در ردیف اول جا می گیرد.
    /// </summary>
    public int AddedFirstRowCount(int nc, double dc, int na, double da)
    {
        if (RowFits(nc, dc, na, da)) return na;
        // Adds one bar at a time and stops at the first one that does not fit.
        int added = 0;
        while (added < na && RowFits(nc, dc, added + 1, da)) added++;
        return added;
    }

    /// <summary>
    /// آیا میلگردهای پیوسته و اضافی در دو ردیف جا می گیرند؟
    ///
    /// <paramref name="nc"/> تعداد پیوسته، <paramref name="dc"/> قطر پیوسته، <paramref name="na"/> تعداد اضافی، <paramref name="da"/> قطر اضافی
    /// </summary>
    public bool FitsTwoRows(int nc, double dc, int na, double da)
    {
        if (RowFits(nc, dc, na, da)) return true;
        if (!RowFits(nc, dc, 0, da)) return false;
        int added = AddedFirstRowCount(nc, dc, na, da);
        int rest = na - added;
        // The second row holds whatever stays out of the first and must itself fit in one row of
        // the added diameter.
        if (rest > MaxBarsPerRow(da)) return false;
        // It may also hold no more bars than the first row does.
        return rest <= nc + added;
    }

    /// <summary>
    /// فاصلهٔ مرکز به مرکز میلگردها وقتی در پهنای قابل استفاده پخش شوند، mm
    /// </summary>
    public double ActualSpacing(int count, double barDiameter)
    {
        // Zero or one bar has no spacing, and zero is returned.
        if (count <= 1) return 0;
        double span = Usable - barDiameter;
        if (span <= 0) return 0;
        return span / (count - 1);
    }
}
