using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;
// ================== نتیجهٔ طراحی تیر =============================
//
// آرماتور بالا، پایین و خاموت هر ایستگاه از جدول خلاصهٔ طراحی تیر خوانده می شود.
// =======================================================================
/// <summary>آرماتور یک ایستگاه طراحی روی تیر</summary>
public class BeamStation
{
    /// <summary>مسافت ایستگاه از ابتدای تیر</summary>
    public double Position { get; set; }
    public double AsTop { get; set; }
    public double AsBot { get; set; }
    public double AvOverS { get; set; }
}
/// <summary>
/// نتيجهٔ طراحی يک تیر
/// </summary>
public class BeamDesign
{
    /// <summary>نام یکتای تیر</summary>
    public string UniqueName { get; set; }

    /// <summary>ایستگاه های طراحی، مرتب بر حسب مسافت</summary>
    public List<BeamStation> Stations { get; set; }

    public BeamDesign()
    {
        Stations = new List<BeamStation>();
    }

    /// <summary>بزرگترین آرماتور بالا در همهٔ ایستگاه ها</summary>
    public double MaxAsTop { get { return Stations.Count == 0 ? 0.0 : Stations.Max(s => s.AsTop); } }

    /// <summary>بزرگترین آرماتور پایین در همهٔ ایستگاه ها</summary>
    public double MaxAsBot { get { return Stations.Count == 0 ? 0.0 : Stations.Max(s => s.AsBot); } }

    /// <summary>
    /// نتيجهٔ نزدیک ترین ایستگاه به نسبت داده شده
    ///
    /// <para><paramref name="ratio"/> 0 (ابتدا) تا 1 (انتها)</para>
    /// </summary>
    public BeamStation At(double ratio, double length)
    {
        // Without stations, a new all-zero station is returned and is not stored.
        if (Stations.Count == 0) return new BeamStation();
        double target = ratio * length;
        // Length must be in the same units as Position. When two stations are equally near, the
        // earlier one in the list wins because OrderBy is stable.
        return Stations.OrderBy(s => Math.Abs(s.Position - target)).First();
    }
}
/// <summary>
/// اجرای تحلیل و طراحی بتنی و خواندن نتیجهٔ طراحی تیرها از جدول های مدل
/// </summary>
public static class BeamDesignData
{
    /// <summary>
    /// مدل را ذخیره می کند، تحلیل و سپس طراحی بتنی را اجرا می کند.
    /// </summary>
    public static void RunDesign(ControlContext ctx, cSapModel sap)
    {
        ctx.Log("در حال ذخیرهٔ مدل پیش از تحلیل...");
        // Order matters: the model is saved, then analysed, and concrete design runs only after
        // analysis because it uses the analysis results.
        sap.File.Save("");
        ctx.Log("در حال اجرای تحلیل... (این مرحله وقت می\u200Cبرد)");
        int ret = sap.Analyze.RunAnalysis();
        // The API returns zero on success; any other code aborts before design starts.
        if (ret != 0) throw new Exception("تحلیل انجام نشد. کد ایتبس: " + ret);
        ctx.Log("تحلیل تمام شد. در حال طراحی بتنی...");
        ret = sap.DesignConcrete.StartDesign();
        if (ret != 0) throw new Exception("طراحی بتنی انجام نشد. کد ایتبس: " + ret);
        ctx.Log("طراحی بتنی تمام شد.");
    }

    /// <summary>
    /// نتیجهٔ طراحی همهٔ تیرها را، با کلید نام یکتا و ایستگاه های مرتب، برمی گرداند.
    /// اگر جدول طراحی پیدا نشود یا ستون های لازم را نداشته باشد، فهرست خالی برمی گردد.
    /// </summary>
    public static Dictionary<string, BeamDesign> Read(ControlContext ctx)
    {
        // Beam names are matched without regard to case.
        var result = new Dictionary<string, BeamDesign>(StringComparer.OrdinalIgnoreCase);
        var names = PickTable(ctx);
        if (names == null)
        {
            ctx.Log("جدول خلاصهٔ طراحی تیر در این مدل نبود — نمای تیر کشیده نمی\u200Cشود.");
            return result;
        }
        ctx.Log("جدول طراحی تیر: " + names);
        Table table;
        // Read failures are logged and give an empty result instead of throwing.
        try { table = ctx.Etabs.GetTable(names); }
        catch (Exception e) { ctx.Log("جدول طراحی تیر خوانده نشد: " + e.Message); return result; }
        if (table == null || table.RowCount == 0)
        {
            ctx.Log("جدول طراحی تیر خالی بود. آیا طراحی اجرا شده است؟");
            return result;
        }
        string cName = First(table, NameColumns);
        string cStation = First(table, StationColumns);
        // ستون های Total (خمش و پیچش با هم) بر ستون های ساده اولویت دارند
        string cTopFlex = First(table, AsTopColumns);
        string cBotFlex = First(table, AsBotColumns);
        string cAv = First(table, AvColumns);
        // Station and stirrup columns are optional; without a station column every station sits at
        // position 0.
        if (cName == null || cTopFlex == null || cBotFlex == null)
        {
            ctx.Log("ستون\u200Cهای نام/AsTop/AsBot در جدول طراحی پیدا نشد. ستون\u200Cهای موجود: "
                    + string.Join("، ", table.Columns.ToArray()));
            return result;
        }
        ctx.Log("ستون\u200Cهای طراحی: بالا «" + cTopFlex + "»، پایین «" + cBotFlex + "»، خاموت «" + (cAv ?? "-") + "»"
                + (cTopFlex.EndsWith("Total") ? "" : " — ⚠ ستونِ Total نبود؛ سهمِ پیچش در میلگرد نیامده"));

        for (int r = 0; r < table.RowCount; r++)
        {
            // Names are trimmed, and rows with a blank name are skipped.
            string name = table.Get(r, cName).Trim();
            if (name.Length == 0) continue;
            BeamDesign beam;
            if (!result.TryGetValue(name, out beam))
            {
                beam = new BeamDesign { UniqueName = name };
                result[name] = beam;
            }
            // Each table row becomes one station; values that are missing or cannot be read get
            // 0.0 as the fallback passed in.
            beam.Stations.Add(new BeamStation
            {
                Position = cStation == null ? 0.0 : table.GetNumber(r, cStation, 0.0),
                AsTop = table.GetNumber(r, cTopFlex, 0.0),
                AsBot = table.GetNumber(r, cBotFlex, 0.0),
                AvOverS = cAv == null ? 0.0 : table.GetNumber(r, cAv, 0.0)
            });
        }
        // Table rows can come in any order. Stations are sorted by distance so that At and the
        // list order agree, and equal positions keep table order.
        foreach (var beam in result.Values)
            beam.Stations = beam.Stations.OrderBy(s => s.Position).ToList();
        int stations = result.Values.Sum(d => d.Stations.Count);
        ctx.Log("تیرهای دارای نتیجهٔ طراحی: " + result.Count + " — مجموع ایستگاه\u200Cها: " + stations);
        // Warns when stations per beam average under two. Example: 10 beams with 15 stations give
        // 1.5.
        if (result.Count > 0 && (double)stations / result.Count < 2)
            ctx.Log("هشدار: به\u200Cطور میانگین کمتر از دو ایستگاه برای هر تیر خوانده شد. محل قطع میلگرد از داده درنمی\u200Cآید و آرماتورِ تکیه\u200Cگاه سراسری فرض می\u200Cشود.");
        return result;
    }

    /// <summary>نخستین جدول طراحی از فهرست نامزدها که در مدل هست؛ وگرنه null</summary>
    private static string PickTable(ControlContext ctx)
    {
        IList<string> available;
        try { available = ctx.Etabs.GetTableNames(); }
        catch (Exception e)
        {
            ctx.Log("فهرست جدول\u200Cهای مدل خوانده نشد: " + e.Message);
            return null;
        }
        if (available == null) return null;
        // Candidates are the outer loop, so their priority decides, not the order of the model's
        // tables. The name is returned as the model spells it.
        foreach (string candidate in TableCandidates)
            foreach (string name in available)
                if (string.Equals(name, candidate, StringComparison.OrdinalIgnoreCase))
                    return name;
        return null;
    }

    /// <summary>نخستین ستون از نامزدها که در جدول هست؛ وگرنه null</summary>
    private static string First(Table table, string[] candidates)
    {
        // The first match in array order wins, so earlier names take priority.
        foreach (string column in candidates)
            if (table.Has(column))
                return column;
        return null;
    }

    /// <summary>نام جدول های خلاصهٔ طراحی تیر، به ترتیب اولویت</summary>
    private static readonly string[] TableCandidates = new[]
    {
        "Concrete Beam Design Summary - ACI 318-19",
        "Concrete Beam Design Summary - ACI 318-14",
        "Concrete Beam Design Summary - ACI 318-11",
        "Concrete Beam Design Summary - ACI 318-08",
        "Concrete Beam Design Summary - CSA A23 3-14",
        "Concrete Beam Summary - ACI 318-14",
        "Concrete Beam Summary - ACI 318-11",
        "Concrete Beam Summary - ACI 318-08"
    };

    /// <summary>
    /// Each array lists column names in priority order; Total columns come first for top, bottom
    /// and stirrup steel.
    /// </summary>
    private static readonly string[] NameColumns = new[] { "UniqueName", "Unique Name", "UniqueLabel" };
    private static readonly string[] StationColumns = new[] { "Station", "Location", "Loc" };
    private static readonly string[] AsTopColumns = new[] { "AsTopTotal", "AsTop", "As Top" };
    private static readonly string[] AsBotColumns = new[] { "AsBotTotal", "AsBot", "As Bot" };
    private static readonly string[] AvColumns = new[] { "AtTrnTotal", "AvOverS", "Av/s", "AvS", "VRebar" };
}
/// <summary>
/// گزینه های نقشهٔ تیر بتنی
/// </summary>
public class BeamDetailOptions
{
    /// <summary>ضریب مقیاس نقشه</summary>
    public double Scale { get; set; }

    /// <summary>ارتفاع متن روی کاغذ، mm. ارتفاع در مدل از ضرب آن در <see cref="Scale"/> می آید</summary>
    public double TextHeightPaperMm { get; set; }

    /// <summary>فاصلهٔ خالی روی کاغذ، mm</summary>
    public double GapMm { get; set; }

    /// <summary>پوشش بتن، mm</summary>
    public double Cover { get; set; }

    /// <summary>قطر خاموت، mm</summary>
    public double StirrupDiameter { get; set; }

    /// <summary>مقاومت فشاری بتن، MPa</summary>
    public double Fc { get; set; }

    /// <summary>تنش تسلیم فولاد، MPa</summary>
    public double Fy { get; set; }

    /// <summary>عمق مقطع نمونه</summary>
    public double SampleDepth { get; set; }

    /// <summary>پهنای ستون</summary>
    public double ColumnWidth { get; set; }

    /// <summary>ارتفاع متن در مدل</summary>
    public double TextHeight { get { return TextHeightPaperMm * Scale; } }
}
