/*
 * Holds the settings, run state, result and report-row types for an iterative check of column PMM
 * ratios, and builds the Persian report of that check. `PMMRatioParameters.FromForm` reads the
 * form values and clamps them. A `PMMRatioState` instance lasts across iterations: it gathers
 * upgrades through `RecordUpgrade`, along with the rows that still fail and the names blocked by
 * dimension caps. `PMMRatioReport.Build` then turns a `PMMRatioResult` plus the failing, capped
 * and upgraded lists into a headline, indicators and consecutively numbered sections, using
 * `CSVRowData.ValueText` for each value cell.
 */
using System;
using System.Collections.Generic;
using Etabs.Sdk;

public class PMMRatioParameters
{
    public int MaxIterations { get; set; }
    public double PMMRatioLimit { get; set; }

    public string ColumnDimensionCaps { get; set; }

    public double RhoMax { get; set; }

    /// <summary>When true, concrete columns without a known column section may get newly created column
    /// sections, and the section catalog may be expanded with new sections during sizing.</summary>
    public bool AllowNewColumnSections { get; set; }

    /// <summary>
    /// Defaults apply to objects built directly; `FromForm` overwrites every property through its
    /// initializer, and `AllowNewColumnSections` stays false unless set.
    /// </summary>
    public PMMRatioParameters()
    {
        RhoMax = 0.04;
        MaxIterations = 3;
        PMMRatioLimit = 1.0;
        ColumnDimensionCaps = string.Empty;
    }

    /// <summary>Reads the parameters from the hosting control form.</summary>
    public static PMMRatioParameters FromForm(ControlContext ctx)
    {
        // A fractional count is truncated by the int cast below, so 2.7 gives 2 iterations.
        double iterations = ctx.GetNumber("MaxIterations", 3);
        // NaN or anything below 1 is forced to a single iteration, so 0.5 runs once, after the
        // warning is logged.
        bool bad = double.IsNaN(iterations) || iterations < 1;
        if (bad) ctx.Log("⚠ «حداکثر تکرار» کمتر از ۱ است؛ یک دور (تحلیل، طراحی و کنترل) اجرا می‌شود.");
        return new PMMRatioParameters
        {
            MaxIterations = bad ? 1 : (int)iterations,
            AllowNewColumnSections = ctx.GetBool("AllowNewColumnSections", false),
            PMMRatioLimit = ctx.GetNumber("PMMRatioLimit", 1.0),
            ColumnDimensionCaps = ctx.GetText("ColumnDimensionCaps", ""),
            RhoMax = Math.Min(Math.Max(1, Math.Min(8, ctx.GetNumber("RhoMaxPercent", 4))) / 100.0, ColumnSizing.RhoCap(ctx))
        };
    }
}

/// <summary>
/// `Build` reads `Success`, `Message`, `TotalIterations`, `TotalProblematicColumns` and
/// `TotalUpgradedColumns` from this; `UpgradedColumnsDetail` is only its fallback list.
/// </summary>
public class PMMRatioResult
{
    public bool Success { get; set; }
    public string Message { get; set; }
    public int TotalIterations { get; set; }
    public int TotalProblematicColumns { get; set; }
    public int TotalUpgradedColumns { get; set; }
    public string ReportFolderPath { get; set; }
    public DateTime CompletedAt { get; set; }
    public List<UpgradedColumnInfo> UpgradedColumnsDetail { get; set; }

    public PMMRatioResult()
    {
        // Starting with an empty list means `Build`'s fallback finds a list rather than null
        // unless the property is reassigned.
        UpgradedColumnsDetail = new List<UpgradedColumnInfo>();
    }
}

public class UpgradedColumnInfo
{
    public string UniqueName { get; set; }
    public string Label { get; set; }
    public string Story { get; set; }
    public string OldSection { get; set; }
    public string NewSection { get; set; }
    public int Iteration { get; set; }
    public string Reason { get; set; }
}

public class ColumnInfoData
{
    public string Name { get; set; }
    public string Section { get; set; }
    public string Story { get; set; }
    public int StoryNumber { get; set; }
    public string Label { get; set; }
}

public class ColumnSectionData
{
    public string Name { get; set; }
    public double Depth { get; set; }
    public double Width { get; set; }
    public int RebarSize { get; set; }
    public int RebarCount { get; set; }
    public double Area { get { return Width * Depth; } }
    /// <summary>
    /// This is the product of size and count, e.g. size 20 with 8 bars gives 160.
    /// </summary>
    public double RebarArea { get { return RebarSize * RebarCount; } }
    /// <summary>
    /// Example: Name C40, Width 40, Depth 50, 8 bars of size 20 give "C40 (40x50) - 8Φ20".
    /// </summary>
    public override string ToString() { return Name + " (" + Width + "x" + Depth + ") - " + RebarCount + "Φ" + RebarSize; }
}

public class CSVRowData
{
    public string Story { get; set; }
    public string Label { get; set; }
    public string UniqueName { get; set; }
    public string DesignSect { get; set; }
    public double PMMRatio { get; set; }

    /// <summary>The "Station" column: "PMM" for a PMM-designed column, "ρ٪" for a column sized by its steel
    /// percentage, "O/S — ρ٪" for a failed ρ-designed column, "خطای طراحی" for a failed PMM column, or the
    /// shear-error / hierarchy tags.</summary>
    public string Station { get; set; }

    /// <summary>True when a failed column has no ETABS value to show.</summary>
    public bool NoValue { get; set; }

    /// <summary>Table-ready text: "O/S" for a row without value whose Station mentions O/S, "—" for any other
    /// row without value; otherwise the three-decimal ratio.</summary>
    public string ValueText
    {
        // When a value exists it is rounded to three decimals, e.g. 1.23456 shows as 1.235; a null
        // Station with `NoValue` shows "—".
        get { return NoValue ? (Station != null && Station.Contains("O/S") ? "O/S" : "—") : PMMRatio.ToString("F3"); }
    }
}

/// <summary>
/// One instance is shared by the whole sizing run; its collections accumulate between iterations,
/// while `FinalProblematic` is replaced each iteration.
/// </summary>
public class PMMRatioState
{
    public DimensionCaps Caps { get; set; }
    public HashSet<string> UpgradedNames { get; set; }
    public List<UpgradedColumnInfo> UpgradedDetails { get; set; }
    public int CurrentIteration { get; set; }
    public List<CSVRowData> FinalProblematic { get; set; }
    public List<CSVRowData> CappedLocked { get; set; }
    public HashSet<string> CapBlocked { get; set; }
    /// <summary>
    /// Unlike the other collections, this list is created inline, so it exists even before the
    /// constructor body runs.
    /// </summary>
    public List<string> ChainFailures = new List<string>();

    public PMMRatioState(string columnDimensionCaps)
    {
        // Caps are parsed once here, so every iteration checks sections against the same limits.
        Caps = DimensionCaps.Parse(columnDimensionCaps);
        // Case-insensitive, so unique names differing only in letter case count as one column.
        UpgradedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        UpgradedDetails = new List<UpgradedColumnInfo>();
        FinalProblematic = new List<CSVRowData>();
        CappedLocked = new List<CSVRowData>();
        CapBlocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Upgrades recorded before an iteration number is set carry iteration 0; in
        // `Optimization.Run` the new sections made by `PrepareColumns` are recorded this way,
        // before the loop begins.
        CurrentIteration = 0;
    }

    /// <summary>
    /// Stamps the record with `CurrentIteration`, so the caller must update that before recording.
    /// </summary>
    public void RecordUpgrade(string uniqueName, string label, string story, string oldSection, string newSection, string reason)
    {
        // The set keeps one entry per column, while the list below gets a row per call, so a
        // column upgraded in two iterations appears twice in table 2.
        UpgradedNames.Add(uniqueName);
        UpgradedDetails.Add(new UpgradedColumnInfo
        {
            UniqueName = uniqueName, Label = label, Story = story,
            OldSection = oldSection, NewSection = newSection,
            Iteration = CurrentIteration, Reason = reason
        });
    }
}

public static class PMMRatioReport
{
    static readonly string[] PersianDigits = { "۰", "۱", "۲", "۳", "۴", "۵", "۶", "۷", "۸", "۹" };

    /// <summary>
    /// Expects a non-negative `n`: each character of its decimal text must be a digit to index the
    /// table, e.g. 12 becomes "۱۲".
    /// </summary>
    static string ToPersianNumber(int n)
    {
        string s = n.ToString();
        char[] chars = new char[s.Length];
        for (int i = 0; i < s.Length; i++) chars[i] = PersianDigits[s[i] - '0'][0];
        return new string(chars);
    }

    public static void Build(ControlResult output, PMMRatioResult result,
                             PMMRatioParameters parameters,
                             List<CSVRowData> problematicColumns,
                             List<CSVRowData> cappedLockedColumns,
                             List<UpgradedColumnInfo> upgradedColumns)
    {
        Report r = output.BeginReport();
        // With no explicit list, table 2 is filled from the result's own upgrade records.
        if (upgradedColumns == null)
            upgradedColumns = result.UpgradedColumnsDetail;

        // The pass status needs both a successful run and zero failing columns; the headline
        // checks the run error first, then the failing count, and only then reports all columns
        // within limits.
        string headlineStatus = (result.Success && result.TotalProblematicColumns == 0) ? "pass" : "fail";
        string headline;
        if (!result.Success)
            headline = "خطا در اجرای کنترل نسبت PMM — " + result.Message;
        else if (result.TotalProblematicColumns > 0)
            headline = "تعداد " + result.TotalProblematicColumns + " ستون رد است (PMM > " + parameters.PMMRatioLimit.ToString("F2") + "، درصدِ آرماتور، O/S، سلسله‌مراتب یا خطای برشِ ایتبس)؛ " + result.TotalUpgradedColumns + " ستون ارتقا یافت.";
        else
            headline = "نسبت PMM تمامی ستون‌ها در محدودهٔ مجاز قرار دارد.";

        r.SetSubtitle("کنترل ظرفیت دومحوری ستون‌ها — ACI 318 و مبحث نهم");
        r.SetHeadline(headline, headlineStatus);
        r.SummaryParagraph("نسبت PMM معیاری از نسبت ظرفیت طراحی به ظرفیت ستون تحت اثر همزمان نیروی محوری و لنگرهای دومحوری است. ستون‌هایی که نسبت PMM آنها از حد مجاز تجاوز کند، نیازمند ارتقاء مقطع یا تقویت آرماتور هستند.");
        r.Indicator("حد مجاز PMM", parameters.PMMRatioLimit.ToString("F2"));
        r.Indicator("کل تکرارها", result.TotalIterations.ToString());
        r.Indicator("حداکثر تکرار", parameters.MaxIterations.ToString());
        r.Indicator("ستون‌های متجاوز", result.TotalProblematicColumns.ToString(), result.TotalProblematicColumns > 0 ? "fail" : "pass");
        r.Indicator("ستون‌های ارتقاءیافته", result.TotalUpgradedColumns.ToString());

        // The counter advances only for sections actually written, so skipped tables leave no gap:
        // with no failing columns but some upgrades, the upgraded section is numbered ۲.
        int section = 1;
        r.Section(ToPersianNumber(section++) + ". مبانی آیین‌نامه‌ای", 1);
        r.Paragraph("نسبت PMM (P-M-M Interaction Ratio) معیار اندرکنش نیروی محوری P و لنگرهای خمشی دومحوری M_x و M_y در ستون است. مطابق ACI 318 و مبحث نهم، این نسبت نباید از مقدار مجاز تجاوز کند:");
        r.Formula("PMM Ratio = D / C ≤ " + parameters.PMMRatioLimit.ToString("F2"));
        // The percent uses format "0.#", so a `RhoMax` of 0.04 prints as 4 and 0.025 as 2.5.
        r.Paragraph("که در آن D ترکیب اندرکنش طراحی و C ظرفیت اندرکنش مقطع است. برای مقطع‌هایی که آرماتورشان را ایتبس طراحی می‌کند (حالت Design) معیار، درصدِ آرماتورِ لازم است: ρ ≤ " + (parameters.RhoMax * 100).ToString("0.#") + "٪ و بدون خطای O/S.");
        r.Paragraph("ارتقا پله‌پله است: هر ستونِ متجاوز در هر دور کوچک‌ترین مقطعِ بزرگ‌ترِ مجاز را می‌گیرد و حکم با تحلیل و طراحیِ بعدیِ ایتبس است. ستون‌های زیرین تا پایه از بالایی کمتر نمی‌مانند: ابعاد، تعداد و قطرِ میلگرد (در حالت Design فقط ابعاد).");
        r.Reference("منبع: ACI 318-19 بند 10 و مبحث نهم مقررات ملی ساختمان، بند ۹-۱۵.");
        r.EndSection();

        // Table 1 is written only when failing rows exist; rows built for hierarchy breaks carry
        // their tag in the criterion column.
        if (problematicColumns != null && problematicColumns.Count > 0)
        {
            r.Section(ToPersianNumber(section++) + ". ستون‌های دارای PMM > " + parameters.PMMRatioLimit.ToString("F2"), 1);
            r.Paragraph("فهرست ستون‌های متجاوز در جدول ۱ ارائه شده است.");

            ReportTable t1 = new ReportTable("جدول ۱: ستون‌های متجاوز از حد مجاز PMM",
                new string[] { "ردیف", "ستون", "Label", "طبقه", "مقطع طراحی", "معیار", "مقدار" });
            // Row numbers start at 1 and follow list order, which the caller sets.
            int n1 = 1;
            foreach (CSVRowData row in problematicColumns)
            {
                t1.AddRow(new object[] {
                    n1.ToString(),
                    row.UniqueName ?? "",
                    row.Label ?? "",
                    row.Story ?? "",
                    row.DesignSect ?? "",
                    row.Station ?? "",
                    row.ValueText
                });
                n1++;
            }
            t1.DescribeBelow("جدول ۱ ستون‌هایی را که نسبت PMM آن‌ها از حد مجاز تجاوز کرده نمایش می‌دهد.");
            r.Table(t1);
            r.EndSection();
        }

        // Each upgrade record becomes one row, with its iteration number in the last column.
        if (upgradedColumns != null && upgradedColumns.Count > 0)
        {
            r.Section(ToPersianNumber(section++) + ". ستون‌های اصلاح‌شده", 1);
            r.Paragraph("در جدول ۲، مقطعِ ستون‌هایی که به‌صورت خودکار ارتقاء داده شدند به‌همراه مقطعِ قبل و بعد از اصلاح آورده شده است تا امکانِ کنترلِ مجدد و ردیابیِ تغییرات فراهم باشد. علتِ «پله‌پله» یعنی خودِ ستون رد بود و یک گامِ بزرگ‌تر گرفت. ستون‌هایی با علتِ «سلسله‌مراتب — زیرِ …» به‌دلیلِ هماهنگیِ سلسله‌مراتبی (Hierarchy) با ستونِ بالایی‌ِ نام‌برده ارتقا یافته‌اند، نه به‌این‌دلیل که خودشان مستقیماً از حد مجاز تجاوز کرده باشند. علتِ «مقطعِ ستونیِ تازه» یعنی مقطعِ قبلیِ ستون ستونی نبود و با گزینهٔ «اجازهٔ ساختِ مقطعِ ستونِ تازه» مقطعِ ستونی گرفت.");

            ReportTable t2 = new ReportTable("جدول ۲: ستون‌های اصلاح‌شده (ارتقاءیافته)",
                new string[] { "ردیف", "ستون", "Label", "طبقه", "مقطع قبل", "مقطع بعد", "علت اصلاح", "تکرار" });
            int n2 = 1;
            foreach (UpgradedColumnInfo up in upgradedColumns)
            {
                t2.AddRow(new object[] {
                    n2.ToString(),
                    up.UniqueName ?? "",
                    up.Label ?? "",
                    up.Story ?? "",
                    up.OldSection ?? "",
                    up.NewSection ?? "",
                    up.Reason ?? "",
                    up.Iteration.ToString()
                });
                n2++;
            }
            t2.DescribeBelow("جدول ۲ فهرستِ کاملِ ستون‌هایی را که در طیِ فرآیندِ بهینه‌سازی اصلاح شده‌اند نشان می‌دهد؛ این فهرست برای بازبینیِ مهندسی و مستندسازیِ تغییراتِ اعمال‌شده در مدل کاربرد دارد.");
            r.Table(t2);
            r.EndSection();
        }

        // The capped section appears only for a non-empty list and shows `ValueText`, so a row
        // without an ETABS value shows "O/S" or "—" here too.
        if (cappedLockedColumns != null && cappedLockedColumns.Count > 0)
        {
            r.Section(ToPersianNumber(section++) + ". ستون‌های محدودشده با سقفِ ابعادی", 1);
            r.Paragraph("ستون‌های زیر به‌دلیلِ سقفِ ابعادیِ تعیین‌شده قابلِ ارتقای بیشتر نبودند و نسبت PMM آن‌ها همچنان از حد مجاز بیشتر است. برای این ستون‌ها باید سقفِ ابعادی بازنگری شود، یا راهکارِ دیگری (مانندِ افزودنِ دیوار برشی، تغییرِ سیستمِ باربر یا افزایشِ 'fc) در نظر گرفته شود.");

            ReportTable t3 = new ReportTable("جدول: ستون‌های محدودشده با سقفِ ابعادی (PMM همچنان بیش از حد)",
                new string[] { "ردیف", "ستون", "Label", "طبقه", "مقطع طراحی", "PMM" });
            int n3 = 1;
            foreach (CSVRowData row in cappedLockedColumns)
            {
                t3.AddRow(new object[] {
                    n3.ToString(),
                    row.UniqueName ?? "",
                    row.Label ?? "",
                    row.Story ?? "",
                    row.DesignSect ?? "",
                    row.ValueText
                });
                n3++;
            }
            t3.DescribeBelow("این ستون‌ها با قیدِ ابعادیِ واردشده قابلِ اصلاحِ خودکار نیستند و نیازمندِ تصمیمِ مهندسی‌اند.");
            r.Table(t3);
            r.EndSection();
        }

        r.Section(ToPersianNumber(section++) + ". نتیجه‌گیری", 1);
        r.Paragraph(headline);
        // The note text is chosen by failing count, then by upgrade count; its style follows the
        // headline status, success for pass and danger otherwise.
        r.Note(result.TotalProblematicColumns > 0 ? "ستون‌های جدول ۱ پس از آخرین تحلیل رد هستند؛ مقطعِ بزرگ‌تری در مدل تعریف کنید (یا گزینهٔ «اجازهٔ ساختِ مقطعِ ستونِ تازه» را روشن کنید)، سقفِ ابعادی را بازبینی کنید یا تعدادِ دورها را بیشتر کنید." : (result.TotalUpgradedColumns > 0 ? "پس از ارتقای مقطع‌ها و تحلیلِ تأیید، همهٔ ستون‌ها در حدِ مجازند." : "سازه از منظر کنترل PMM ستون‌ها مطلوب است."),
            (headlineStatus == "pass" ? "success" : "danger"));
        r.EndSection();
    }
}
