using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;
// =============== فهرست بَرگ آرماتور ====================================
//
// یک ردیف = یک «مدل» (طبقه + عضو + شکل + قطر + طول). جمع تعداد همان بَرگ را می دهد.
// =======================================================================
/// <summary>یک ردیف فهرست آرماتور = یک مدل (شکل + قطر + طول)</summary>
public class BarScheduleRow
{
    /// <summary>شمارهٔ بَرگ. بعد از مرتب سازی پر می شود</summary>
    public int Mark { get; set; }

    /// <summary>مرجع طرح، مثلاً <c>3b</c> یا <c>T1b</c></summary>
    public string Position { get; set; }

    /// <summary>عضو مرجع آرماتور</summary>
    public string Member { get; set; }

    /// <summary>طبقهٔ ردیف</summary>
    public string Story { get; set; }
    public BarShape Shape { get; set; }

    /// <summary>قطر اسمی، mm</summary>
    public double Diameter { get; set; }

    /// <summary>طول یک بَرگ، گرد شده به گام ۱۰۰mm به بالا، mm</summary>
    public double Length { get; set; }

    /// <summary>تعداد بَرگ</summary>
    public int Count { get; set; }

    /// <summary>توضیح کوتاه</summary>
    public string Note { get; set; }

    /// <summary>طول قطعه های همین بَرگ</summary>
    public double[] Legs { get; set; }

    /// <summary>وزن واحد kg/m</summary>
    public double UnitWeight { get { return BarSchedule.UnitWeight(Diameter); } }

    /// <summary>کل وزن بَرگ: تعداد × (طول/۱۰۰۰) × وزن واحد</summary>
    public double TotalWeight { get { return Count * (Length / 1000.0) * UnitWeight; } }

    /// <summary>کل طول، m</summary>
    public double TotalLength { get { return Count * Length / 1000.0; } }

    /// <summary>برچسب شکل برای جدول</summary>
    public string ShapeLabel
    {
        get
        {
            // Any shape not listed, including a plain straight bar, prints as STRAIGHT.
            switch (Shape)
            {
                case BarShape.LBend: return "L-BEND";
                case BarShape.UBend: return "U-BAR";
                case BarShape.ClosedTie: return "CLOSED TIE";
                case BarShape.Cranked: return "CRANKED";
                case BarShape.Tie135: return "CROSSTIE";
                default: return "STRAIGHT";
            }
        }
    }
}
/// <summary>
/// فهرست بَرگ آرماتور: جمع بَرگ های همسان، شماره گذاری و جدول چاپی.
/// </summary>
public class BarSchedule
{
    /// <summary>چگالی فولاد، kg/m³</summary>
    public const double SteelDensity = 7850.0;

    /// <summary>گام گرد کردن طول بَرگ به بالا، mm</summary>
    public const double LengthRounding = 100.0;

    /// <summary>قرارداد طول بَرگ</summary>
    public const string LengthConvention = "CUT LENGTH = SUM OF LEG LENGTHS ON BAR CENTRE-LINE, NO BEND DEDUCTION";

    public string Title { get; set; }

    /// <summary>
    /// Rows stay in insertion order here; Mark and Position are only written by Rows().
    /// </summary>
    readonly List<BarScheduleRow> _rows = new List<BarScheduleRow>();
    readonly List<string> _unknowns = new List<string>();

    public BarSchedule(string title) { Title = title; }

    /// <summary>وزن واحد یک متر میلگرد، kg/m</summary>
    public static double UnitWeight(double diameter)
    {
        if (diameter <= 0) return 0;
        double areaMm2 = Math.PI * diameter * diameter / 4.0;
        // Area in mm² times 1000 mm gives mm³ per metre; times kg/m³ and 1e-9 m³/mm³ this gives
        // kg/m. Example: d = 12 gives 113.1 mm² and about 0.888 kg/m.
        return areaMm2 * 1000.0 * SteelDensity * 1e-9;
    }

    /// <summary>بَرگ بدون طبقه و بدون قطعه ها</summary>
    public void Add(string member, BarShape shape, double diameter, double length, int count, string note)
    {
        Add(null, member, shape, diameter, length, count, note, null);
    }

    /// <summary>بَرگ بدون قطعه ها</summary>
    public void Add(string story, string member, BarShape shape, double diameter, double length, int count, string note)
    {
        Add(story, member, shape, diameter, length, count, note, null);
    }

    /// <summary>
    /// همسان سازی بَرگ: طول را به گام بالا گِرد می کند و برای طبقه، عضو، شکل، قطر، طول و
    /// یادداشتِ یکسان، تعداد را جمع می زند.
    /// </summary>
    public void Add(string story, string member, BarShape shape, double diameter, double length, int count, string note, double[] legs)
    {
        // Rows with zero or negative count, diameter or length are dropped without a trace, not
        // even in Unknowns.
        if (count <= 0 || diameter <= 0 || length <= 0) return;
        // Rounds up to the next 100 mm step: 2430 becomes 2500, while 2500 stays 2500.
        double rounded = Math.Ceiling(length / LengthRounding) * LengthRounding;
        // A null story matches an empty one. Diameter and rounded length match within 0.01 mm, and
        // text fields ignore case. Shape is compared but the legs are not.
        var existing = _rows.FirstOrDefault(r => string.Equals(r.Story ?? "", story ?? "", StringComparison.OrdinalIgnoreCase)
                                              && string.Equals(r.Member, member, StringComparison.OrdinalIgnoreCase)
                                              && r.Shape == shape
                                              && Math.Abs(r.Diameter - diameter) < 0.01
                                              && Math.Abs(r.Length - rounded) < 0.01
                                              && string.Equals(r.Note, note, StringComparison.OrdinalIgnoreCase));
        // A merged row keeps the legs of the row that was added first.
        if (existing != null) { existing.Count += count; return; }
        _rows.Add(new BarScheduleRow
        {
            Story = story ?? "",
            Member = member ?? "",
            Shape = shape,
            Legs = legs,
            Diameter = diameter,
            Length = rounded,
            Count = count,
            Note = note ?? ""
        });
    }

    /// <summary>چیز نامعلوم را ثبت می کند، هر چیز یک بار</summary>
    public void AddUnknown(string what)
    {
        if (string.IsNullOrWhiteSpace(what)) return;
        // The check is ordinal and case-sensitive, so entries that differ only in case are both
        // kept.
        if (_unknowns.Contains(what)) return;
        _unknowns.Add(what);
    }

    /// <summary>چیزهایی که در فهرست حساب نشد</summary>
    public IList<string> Unknowns { get { return _unknowns; } }

    /// <summary>ردیفها مرتب، شماره خورده و آمادهٔ چاپ</summary>
    public List<BarScheduleRow> Rows()
    {
        // Shape is not a sort key. LINQ ordering is stable, so rows equal on every key keep the
        // order they were added in. Within a member, larger diameters come first, then shorter
        // lengths.
        var ordered = _rows
            .OrderBy(r => r.Story ?? "", StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.Member, StringComparer.OrdinalIgnoreCase)
            .ThenByDescending(r => r.Diameter)
            .ThenBy(r => r.Length)
            .ToList();
        // Mark runs over the whole schedule, while Position below restarts in each story.
        for (int i = 0; i < ordered.Count; i++) ordered[i].Mark = i + 1;
        // هر طبقه مرجع های طرحِ خودش را می گیرد
        foreach (var bucket in ordered.GroupBy(r => r.Story ?? "", StringComparer.OrdinalIgnoreCase))
            Number(bucket.ToList());
        return ordered;
    }

    /// <summary>مرجع طرح در یک طبقه: میلگردها و خاموت ها جدا شماره می خورند</summary>
    static void Number(List<BarScheduleRow> ordered)
    {
        int bar = 0, tie = 0;
        // Bars and ties share one pass but keep separate counters: bar, tie, bar gives 1b, T1b,
        // 2b.
        foreach (var r in ordered)
            r.Position = IsTie(r.Shape) ? "T" + (++tie) + "b" : (++bar) + "b";
    }

    /// <summary>خاموت بسته یا سنجاقی؟</summary>
    public static bool IsTie(BarShape shape)
    {
        return shape == BarShape.ClosedTie || shape == BarShape.Tie135;
    }

    /// <summary>مرجع بَرگ خاموتی که در همین طبقه و همین عضو ثبت شده است</summary>
    public string PositionOfTie(string story, string member, double diameter, string note)
    {
        if (diameter <= 0) return "";
        // Each call re-sorts and renumbers all rows, so a position read before later Add calls can
        // change. Tie length is ignored; among same-diameter ties the shortest comes first.
        var row = Rows().FirstOrDefault(r => IsTie(r.Shape)
                                          && string.Equals(r.Story ?? "", story ?? "", StringComparison.OrdinalIgnoreCase)
                                          && string.Equals(r.Member, member, StringComparison.OrdinalIgnoreCase)
                                          && Math.Abs(r.Diameter - diameter) < 0.01
                                          && string.Equals(r.Note, note, StringComparison.OrdinalIgnoreCase));
        return row == null ? "" : row.Position;
    }

    /// <summary>
    /// مرجع همان مدلِ آرماتوری که پیش از این در همین طبقه ثبت شده است.
    /// طول مثل <see cref="Add(string, string, BarShape, double, double, int, string, double[])"/> گرد می شود.
    /// </summary>
    public string PositionOf(string story, string member, BarShape shape, double diameter, double length, string note)
    {
        if (diameter <= 0 || length <= 0) return "";
        // Same rounding as Add, so an unrounded length finds the row it was stored under.
        double rounded = Math.Ceiling(length / LengthRounding) * LengthRounding;
        var row = Rows().FirstOrDefault(r => string.Equals(r.Story ?? "", story ?? "", StringComparison.OrdinalIgnoreCase)
                                          && string.Equals(r.Member, member, StringComparison.OrdinalIgnoreCase)
                                          && r.Shape == shape
                                          && Math.Abs(r.Diameter - diameter) < 0.01
                                          && Math.Abs(r.Length - rounded) < 0.01
                                          && string.Equals(r.Note, note, StringComparison.OrdinalIgnoreCase));
        return row == null ? "" : row.Position;
    }

    public bool Any { get { return _rows.Count > 0; } }

    /// <summary>طبقاتی که در فهرست بَرگ دارند، مرتب</summary>
    public List<string> Stories()
    {
        return _rows.Select(r => r.Story ?? "")
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                    .ToList();
    }

    /// <summary>کل وزن، kg</summary>
    public double TotalWeight { get { return _rows.Sum(r => r.TotalWeight); } }

    /// <summary>وزن به تفکیک قطر، kg</summary>
    public List<KeyValuePair<double, double>> WeightByDiameter()
    {
        // Grouping is on the exact double diameter, without the 0.01 tolerance used when merging
        // rows.
        return _rows.GroupBy(r => r.Diameter)
                    .OrderBy(g => g.Key)
                    .Select(g => new KeyValuePair<double, double>(g.Key, g.Sum(r => r.TotalWeight)))
                    .ToList();
    }

    /// <summary>جدول آماده برای چاپ</summary>
    public ResultTable ToTable()
    {
        var t = new ResultTable(Title, new[]
        {
            "ردیف", "عضو", "شکل", "قطر (mm)", "طول یک شاخه (mm)", "تعداد",
            "طول کل (m)", "وزن واحد (kg/m)", "وزن (kg)", "یادداشت"
        });
        foreach (var r in Rows())
        {
            // Diameter and length are truncated to int for display. Story and Position are not
            // shown in this table.
            t.AddRow(new object[]
            {
                r.Mark, r.Member, r.ShapeLabel, (int)r.Diameter, (int)r.Length, r.Count,
                r.TotalLength.ToString("0.0"), r.UnitWeight.ToString("0.000"), r.TotalWeight.ToString("0.0"),
                r.Note
            });
        }
        return t;
    }

    /// <summary>جمع وزن به تفکیک قطر، به عنوان جدول دوم زیر فهرست</summary>
    public ResultTable ToSummaryTable()
    {
        var t = new ResultTable(Title + " — جمع وزن", new[] { "قطر (mm)", "وزن (kg)", "درصد" });
        double total = TotalWeight;
        foreach (var kv in WeightByDiameter())
        {
            // The percentage shows a dash when the total weight is zero.
            t.AddRow(new object[]
            {
                (int)kv.Key, kv.Value.ToString("0.0"),
                total > 0 ? (kv.Value / total * 100.0).ToString("0.0") : "—"
            });
        }
        // The total row always shows 100.0, even when there is no weight.
        t.AddRow(new object[] { "جمع", total.ToString("0.0"), "100.0" });
        return t;
    }
}
