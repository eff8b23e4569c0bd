/*
 * Models beam bar groups and picks bar sizes and counts for continuous and added reinforcement.
 * BarRun is a count and diameter with derived area and drawing label. FaceRebar pairs a continuous
 * and an added run for one face and asks a BeamBarFit how many added bars stay in the first row.
 * BeamRebarChoice searches the standard diameters or a caller's allowed list. It picks continuous
 * bars within a count of 6 first and then without that cap, one added diameter for the worst area
 * deficit, and per-face added bars through ChooseAdded. Results report unmet limits as problem
 * text rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class BarRun
{
    public int Count { get; set; }
    public double Diameter { get; set; }
    public double Area {
        // Area of Count round bars: 4 bars of 20 give 4 × π × 400 / 4 ≈ 1256.6.
        get { return Count * Math.PI * Diameter * Diameter / 4.0; }
    }

    /// <summary>
    /// The diameter is truncated to an integer, so 4 bars of 20 read 4%%c20.
    /// </summary>
    public string Label { get { return Count.ToString() + "%%c" + ((int)Diameter).ToString(); } }

    /// <summary>
    /// A run counts as present only when both count and diameter are positive. Copy keeps just
    /// these two values.
    /// </summary>
    public bool Any { get { return Count > 0 && Diameter > 0; } }
    public BarRun Copy() { return new BarRun { Count = Count, Diameter = Diameter }; }
}

// آرایش آرماتور یک رو (فوقانی یا تحتانی) در یک مقطع
public class FaceRebar
{
    public BarRun Continuous { get; set; }   // مستمر
    public BarRun Added { get; set; }        // افزوده
    public bool AddedInSecondRow { get; set; }  // بخشی از افزوده در ردیف دوم
    public int AddedFirstRow { get; set; }   // از افزوده چند تا روی ردیف اول می‌نشیند
    public bool HookedInJoint { get; set; }
    public double HookReach { get; set; }

    // اگر افزوده در ردیف اول جا نشود، بخشی از آن به ردیف دوم می‌رود
    public void PlaceRows(BeamBarFit fit)
    {
        // When every added bar fits in the first row, AddedInSecondRow is false and AddedFirstRow
        // is reset to 0. FirstRowCount then counts the whole added run.
        int first = Added.Any ? fit.AddedFirstRowCount(Continuous.Count, Continuous.Diameter, Added.Count, Added.Diameter) : 0;
        AddedInSecondRow = Added.Any && first < Added.Count;
        AddedFirstRow = AddedInSecondRow ? first : 0;
    }

    /// <summary>
    /// With 3 continuous bars and 4 added, of which 2 fit the first row, this gives 5; if all added
    /// bars fit, it gives 7.
    /// </summary>
    public int FirstRowCount { get { return Continuous.Count + (AddedInSecondRow ? AddedFirstRow : Added.Count); } }

    /// <summary>
    /// Both runs start non-null and empty, so Area and Label work before any bars are set.
    /// </summary>
    public FaceRebar() { Continuous = new BarRun(); Added = new BarRun(); }

    public double Area { get { return Continuous.Area + Added.Area; } }

    public string Label
    {
        get
        {
            // Shows "-" when there are no continuous bars, even if added bars exist.
            if (!Continuous.Any) return "-";
            return Added.Any ? Continuous.Label + " + " + Added.Label : Continuous.Label;
        }
    }
}

public class BarChoice
{
    public BarRun Run { get; set; }
    public string Problem { get; set; }
    public bool SecondRow { get; set; }   // این دسته در ردیف دوم می‌نشیند
    public string Note { get; set; }
    public BarChoice() { Run = new BarRun(); }
}

public static class BeamRebarChoice
{
    /// <summary>
    /// The two comfortable counts cap bar numbers in the first passes of the searches; MaxRows
    /// appears here only in problem text.
    /// </summary>
    public const int MaxRows = 2;
    public const int ComfortableContinuousCount = 6;
    public const int ComfortableAddedCount = 4;

    public static BarChoice ChooseContinuous(double requiredArea, IList<BeamBarFit> fits, double minDiameter, double[] allowed)
    {
        // The capped pass returns null when no diameter stays within 6 bars. The uncapped pass
        // always returns a choice.
        var primary = Search(requiredArea, fits, minDiameter, ComfortableContinuousCount, allowed);
        if (primary == null) primary = Search(requiredArea, fits, minDiameter, int.MaxValue, allowed);
        // اگر فهرست مجاز جوابی بی‌ایراد نداد، قطرهای بالاتر از بیشینه فهرست آزموده می‌شوند
        if (primary.Problem != null && allowed != null && allowed.Length > 0)
        {
            // Only sizes more than 0.5 above the largest allowed diameter are tried. The raised
            // choice is used only if it has no problem; otherwise the flagged primary is returned.
            double top = allowed.Max();
            double[] higher = Diameters.Where(d => d > top + 0.5).ToArray();
            if (higher.Length > 0)
            {
                var search = Search(requiredArea, fits, minDiameter, int.MaxValue, higher);
                if (search.Problem == null && search.Run.Any)
                {
                    search.Note = "CONTINUOUS RAISED TO %%c" + ((int)search.Run.Diameter) + " (FORM LIST MAX %%c" + ((int)top) + " DOES NOT FIT ONE ROW)";
                    return search;
                }
            }
        }
        return primary;
    }

    private static BarChoice Search(double requiredArea, IList<BeamBarFit> fits, double minDiameter, int comfortableCount, double[] allowed)
    {
        var result = new BarChoice();
        if (fits == null || fits.Count == 0) return result;

        BarChoice widthLimited = null;   // قطری که نیاز سطح را می‌دهد ولی عرض مقطع آن را نمی‌گنجاند
        // قطرها از کوچک به بزرگ
        double[] order = (allowed != null && allowed.Length > 0) ? allowed.Where(d => d > 0).OrderBy(d => d).ToArray() : Diameters;
        for (int i = 0; i < order.Length; i++)
        {
            double diameter = order[i];
            if (!(allowed != null && allowed.Length > 0) && diameter < minDiameter) continue;
            double area = Math.PI * diameter * diameter / 4.0;
            // The wanted count is the largest of the area need, a floor of 2, and the highest
            // spacing minimum over all fits. A required 1200 with 20 bars of about 314.2 each
            // needs 4.
            int byArea = requiredArea > 0 ? (int)Math.Ceiling(requiredArea / area) : 0;
            int byFit = 2;
            int byDetail = fits.Max(f => f.MinBarsPerRow(diameter));  // حفظ فاصله میان میلگردها
            int wanted = Math.Max(byArea, Math.Max(byFit, byDetail));
            // The narrowest fit sets row capacity. The first, and so smallest, diameter whose
            // capacity covers the wanted count within the cap wins.
            int widthMax = fits.Min(f => f.MaxBarsPerRow(diameter));
            if (widthMax >= wanted && wanted <= comfortableCount)
            {
                result.Run = new BarRun { Count = wanted, Diameter = diameter };
                return result;
            }
            // The first diameter that fits at least 2 bars, but not the wanted count, is kept at
            // full capacity with a problem text as the uncapped fallback.
            if (widthLimited == null && widthMax >= 2)
            {
                widthLimited = new BarChoice
                {
                    Run = new BarRun { Count = widthMax, Diameter = diameter },
                    Problem = "CONTINUOUS " + widthMax + "%%c" + ((int)diameter) + " NEEDS " + wanted + " BARS - WIDTH LIMITS IT"
                };
            }
        }

        if (comfortableCount != int.MaxValue) return null;   // مرحله نخست بی‌نتیجه: دوباره بدون سقف تعداد

        if (widthLimited != null) return widthLimited;
        // As a last resort, 2 bars of the smallest standard size at or above minDiameter are used,
        // or 10 when minDiameter exceeds 32.
        double fallbackDia = Diameters.FirstOrDefault(d => d >= minDiameter);
        if (fallbackDia <= 0) fallbackDia = Diameters[0];
        result.Run = new BarRun { Count = 2, Diameter = fallbackDia };
        result.Problem = "SECTION TOO NARROW FOR %%c" + ((int)fallbackDia) + " CONTINUOUS - 9-21-2-1-1";
        return result;
    }

    // قطر یکسان افزوده برای بدترین کمبود سطح، متفاوت با قطر مستمر
    public static double ChooseAddedDiameter(double maxDeficit, BarRun continuous, IList<BeamBarFit> fits, double minDiameter, double[] allowed, int maxTotal)
    {
        // An empty order returns the continuous diameter, and a non-positive deficit returns the
        // first preferred size.
        var order = PreferenceOrder(continuous, minDiameter, allowed);
        if (order.Count == 0) return continuous.Diameter;
        if (maxDeficit <= 0) return order[0];

        // مرحله ۱ — تعداد افزوده حداکثر ۴ و در سقف مجموع
        foreach (var diameter in order)
        {
            int count = CountFor(maxDeficit, diameter);
            if (count > ComfortableAddedCount) continue;
            // A maxTotal of zero or less turns off the cap on continuous plus added bars.
            if (maxTotal > 0 && continuous.Count + count > maxTotal) continue;
            if (FitsEverywhere(fits, continuous, count, diameter)) return diameter;
        }
        // مرحله ۲ — بدون سقف ۴ تا، ولی در سقف مجموع
        foreach (var diameter in order)
        {
            int count = CountFor(maxDeficit, diameter);
            if (maxTotal > 0 && continuous.Count + count > maxTotal) continue;
            if (FitsEverywhere(fits, continuous, count, diameter)) return diameter;
        }
        // مرحله ۳ — نخستین قطری که همه جا جا بشود
        foreach (var diameter in order)
        {
            if (FitsEverywhere(fits, continuous, CountFor(maxDeficit, diameter), diameter)) return diameter;
        }
        // When nothing fits two rows everywhere, the last entry is returned; this is the largest
        // size above the continuous one when such sizes exist.
        return order[order.Count - 1];
    }

    private static int CountFor(double area, double diameter)
    {
        double a = Math.PI * diameter * diameter / 4.0;
        // The count needed to cover an area, rounded up: 700 with 16 bars of about 201.1 each
        // gives 4.
        return a > 0 ? (int)Math.Ceiling(area / a) : 0;
    }

    private static bool FitsEverywhere(IList<BeamBarFit> fits, BarRun continuous, int count, double diameter)
    {
        // Every fit, not just one, must hold both runs in two rows.
        return fits.All(f => f.FitsTwoRows(continuous.Count, continuous.Diameter, count, diameter));
    }

    private static List<double> PreferenceOrder(BarRun continuous, double minDiameter, double[] allowed)
    {
        double[] source = allowed != null && allowed.Length > 0
            ? allowed.Where(d => d > 0).OrderBy(d => d).ToArray()
            : Diameters.Where(d => d >= minDiameter).ToArray();
        // Sizes within 0.5 of the continuous diameter are left out so added bars differ from it.
        // For continuous 20 with minimum 12, the order is 18, 16, 14, 12, 22, 25, 28, 32.
        var order = new List<double>(source.Where(d => d < continuous.Diameter - 0.5).OrderByDescending(d => d));
        var up = source.Where(d => d > continuous.Diameter + 0.5).OrderBy(d => d).ToList();
        var order2 = new List<double>();
        order2.AddRange(order); order2.AddRange(up);
        // If every size equals the continuous one, the first source entry is returned anyway.
        if (order2.Count == 0 && source.Length > 0) order2.Add(source[0]);
        return order2;
    }

    // روش قبلی بدون فهرست قطر افزوده
    private static double ChooseAddedDiameterLegacy(double maxDeficit, BarRun continuous, IList<BeamBarFit> fits, double minDiameter)
    {
        // The continuous diameter's position splits the list; a diameter not found starts from the
        // last entry.
        int idx = Array.IndexOf(Diameters, continuous.Diameter);
        if (idx < 0) idx = Diameters.Length - 1;
        var order = new List<double>();
        for (int i = idx - 1; i >= 0; i--) if (Diameters[i] >= minDiameter) order.Add(Diameters[i]);
        for (int i = idx + 1; i < Diameters.Length; i++) order.Add(Diameters[i]);
        if (order.Count == 0) return continuous.Diameter;
        if (maxDeficit <= 0) return order[0];

        foreach (var diameter in order)
        {
            double area = Math.PI * diameter * diameter / 4.0;
            int count = (int)Math.Ceiling(maxDeficit / area);
            // A size passes when every fit holds both runs in one row, or at least holds the added
            // count alone in one row.
            bool allFit = fits.All(f => f.RowFits(continuous.Count, continuous.Diameter, count, diameter) ||
                count <= f.MaxBarsPerRow(diameter));
            if (allFit) return diameter;
        }
        return order[order.Count - 1];
    }

    // افزوده یک رو: اگر قطر نخست پر یا ناجور شد، قطرهای بالاتر آزموده می‌شوند
    public static BarChoice ChooseAddedForFace(double requiredArea, BarRun continuous, double primary, double[] allowed, BeamBarFit fit, int maxTotal)
    {
        // The primary diameter is kept when it needs at most 4 bars, sits in one row, has no
        // problem and stays within maxTotal.
        BarChoice selection = ChooseAdded(requiredArea, continuous, primary, fit);
        if (!selection.Run.Any) return selection;
        // حداکثر ۴ میلگرد، در یک ردیف، بی‌ایراد و در سقف مجموع
        if (selection.Run.Count <= ComfortableAddedCount && !selection.SecondRow && selection.Problem == null &&
            (maxTotal <= 0 || continuous.Count + selection.Run.Count <= maxTotal)) return selection;

        // Without an allowed list, larger sizes come from Diameters, which is already ascending.
        double[] higher = (allowed != null && allowed.Length > 0)
            ? allowed.Where(d => d > primary + 0.5).OrderBy(d => d).ToArray()
            : Diameters.Where(d => d > primary + 0.5).ToArray();
        foreach (double qd in higher)
        {
            BarChoice candidate = ChooseAdded(requiredArea, continuous, qd, fit);
            if (!candidate.Run.Any) continue;
            if (candidate.Run.Count <= ComfortableAddedCount && !candidate.SecondRow && candidate.Problem == null &&
                (maxTotal <= 0 || continuous.Count + candidate.Run.Count <= maxTotal)) return candidate;
        }
        // در میان همه گزینه‌ها کمترین تعداد
        BarChoice smallest = selection;
        foreach (double qd in higher)
        {
            BarChoice candidate = ChooseAdded(requiredArea, continuous, qd, fit);
            if (candidate.Run.Any && candidate.Run.Count < smallest.Run.Count) smallest = candidate;
        }
        // اگر هنوز ایراد دارد، قطرهای بالاتر از فهرست آزموده می‌شوند
        if (smallest.Problem != null)
        {
            // If that still has a problem, standard sizes above both primary and the largest size
            // tried are scanned upward, and the first problem-free one replaces it.
            double top = higher.Length > 0 ? higher.Max() : primary;
            foreach (double qd in Diameters.Where(d => d > Math.Max(top, primary) + 0.5))
            {
                BarChoice candidate = ChooseAdded(requiredArea, continuous, qd, fit);
                if (candidate.Run.Any && candidate.Problem == null) { smallest = candidate; break; }
            }
        }
        // مجموع مستمر و افزوده بیش از سقف: گزارش پرازدحامی
        int rowSum = continuous.Count + smallest.Run.Count;
        // The congestion text is set only when no other problem is already recorded.
        if (maxTotal > 0 && rowSum > maxTotal && smallest.Problem == null)
            smallest.Problem = "CONGESTED FACE: " + continuous.Count + "%%c" + ((int)continuous.Diameter) +
                " + " + smallest.Run.Count + "%%c" + ((int)smallest.Run.Diameter) + " = " + rowSum +
                " BARS > " + maxTotal + " - ALLOW A LARGER ADDED SIZE OR A DEEPER SECTION";
        return smallest;
    }

    public static BarChoice ChooseAdded(double requiredArea, BarRun continuous, double addedDiameter, BeamBarFit fit)
    {
        var result = new BarChoice();
        // The deficit is required area less continuous area. For 1500 required over 3 bars of 20
        // (about 942.5), 557.5 remains, giving 3 bars of 16.
        double deficit = requiredArea - continuous.Area;
        if (deficit <= 0 || addedDiameter <= 0) return result;

        double barArea = Math.PI * addedDiameter * addedDiameter / 4.0;
        int count = (int)Math.Ceiling(deficit / barArea);
        if (count <= 0) return result;

        result.Run = new BarRun { Count = count, Diameter = addedDiameter };

        // One row is tried first. SecondRow is set before the two-row check, so a result with a
        // problem also keeps SecondRow true.
        if (fit.RowFits(continuous.Count, continuous.Diameter, count, addedDiameter)) return result;

        result.SecondRow = true;
        if (fit.FitsTwoRows(continuous.Count, continuous.Diameter, count, addedDiameter)) return result;

        result.Problem = count + "%%c" + ((int)addedDiameter) + " ADDED DOES NOT FIT IN " + MaxRows + " ROWS - 9-21-2-1-1";
        return result;
    }

    /// <summary>
    /// Standard sizes in ascending order; several searches rely on this order.
    /// </summary>
    public static readonly double[] Diameters = { 10, 12, 14, 16, 18, 20, 22, 25, 28, 32 };
}
