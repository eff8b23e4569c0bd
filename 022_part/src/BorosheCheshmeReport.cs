/*
 * Turns a finished joint-shear optimization result into two outputs. Build fills a structured
 * report from the control output with a status headline, indicators, code-basis formulas, exempt
 * columns and a conclusion. TextReport gathers plain text lines in memory and writes them to a
 * UTF-8 file whose name carries a timestamp. Both read the same OptimizationResult counts (total,
 * upgraded, failed, iterations, duration) and its failure reasons. TextReport lines stay in memory
 * until Save or SaveFinal runs, so callers add lines first and save last.
 */
using System;
using Etabs.Sdk;
using ETABSv1;

public static class BorosheCheshmeReport
{
    /// <summary>
    /// Writes sections in a fixed order, each opened with Section and closed by its own EndSection
    /// before the next one opens. Settings supply the framing title and the phi factor and ratio
    /// limits shown in the parameter note.
    /// </summary>
    public static void Build(ControlResult output, OptimizationResult result, BorosheCheshmeSettings settings)
    {
        Report report = output.BeginReport();
        int failed = result.FailedColumns;
        // Status is pass when nothing failed. Otherwise it is warning if at least one column was
        // upgraded, else fail. Example: 3 failed with 2 upgraded gives warning, and 3 failed with
        // 0 upgraded gives fail.
        string status = failed == 0
            ? "pass"
            : (result.UpgradedColumns > 0 ? "warning" : "fail");
        string headline = failed == 0
            ? "تمامی اتصالات از نظر برش چشمه در محدوده مجاز قرار دارند."
            : "تعداد " + failed + " اتصال نیاز به بازبینی دستی دارد.";

        var framingType = settings.FramingTypeTitle;
        report.SetSubtitle("قاب خمشی " + framingType + " — مطابق ACI 318 و مبحث نهم");
        report.SetHeadline(headline, status);
        report.SummaryParagraph("کنترل برش در ناحیه چشمه اتصال تیر-ستون یکی از کنترل‌های حیاتی در طراحی قاب‌های خمشی است. مقاومت برشی چشمه باید قادر به انتقال نیروهای ناشی از تشکیل مفصل پلاستیک در تیرها باشد.");
        
        report.Indicator("کل ستون‌های بررسی‌شده", result.TotalColumns.ToString());
        // A null style leaves this indicator unstyled when no column was upgraded, whereas the
        // failed-count indicator below is always styled pass or fail.
        report.Indicator("ستون‌های ارتقا یافته", result.UpgradedColumns.ToString(), result.UpgradedColumns > 0 ? "warning" : null);
        report.Indicator("ستون‌های ناموفق", result.FailedColumns.ToString(), result.FailedColumns > 0 ? "fail" : "pass");
        report.Indicator("تعداد تکرارها", result.TotalIterations.ToString());
        // Duration is shown in minutes with two decimals, so 90 seconds prints as 1.50.
        report.Indicator("مدت زمان", result.Duration.TotalMinutes.ToString("F2") + " دقیقه");
        report.Indicator("نوع قاب", "خمشی " + framingType);

        // === CODE SPEC SECTION ===
        report.Section("مبانی آیین‌نامه‌ای", 1);
        
        report.Paragraph("مطابق بند ۹-۲۰-۶-۵-۴ و جدول ۹-۲۰-۲ مبحث نهم (برابر جدول 18.8.4.3 آیین‌نامه ACI 318-19)، مقاومت برشی چشمه اتصال تیر-ستون باید با ضریب اطمینان مناسب طراحی شود. نیروی برشی طراحی Vu از تحلیل لرزه‌ای استخراج می‌شود و مقاومت برشی φVn از فرمول‌های آیین‌نامه محاسبه می‌گردد.");
        
        report.Formula("φVn = φ × γ × λ × √f'c × Aj", "γ = ۱٫۷ / ۱٫۲ / ۱٫۰ / ۰٫۷ بسته به پیوستگیِ ستون، پیوستگیِ تیر و محصور بودن (جدول ۹-۲۰-۲)؛ φ = ۰٫۸۵ قاب ویژه (۹-۷-۴-۵-ت)، ۰٫۷۵ قاب متوسط");
        report.Formula("Vu / φVn ≤ 1.0", "نسبت JS باید کمتر یا مساوی ۱ باشد (یا کمتر از حد تعیین‌شده توسط کاربر)");
        report.Reference("منبع: مبحث نهم ۱۴۰۲ بند ۹-۲۰-۶-۵-۴ و جدول ۹-۲۰-۲؛ ACI 318-19 بند 18.8.4");
        
        // Newline characters separate the phi factor and the major and minor ratio limits inside
        // one note, each formatted to two decimals.
        report.Note("ضریب φ برای برش چشمه: " + settings.PhiJointShear.ToString("F2") + "\nحد مجاز JS Major: " + settings.MajorRatioLimit.ToString("F2") + "\nحد مجاز JS Minor: " + settings.MinorRatioLimit.ToString("F2"), "info", "پارامترهای کنترل");
        
        report.EndSection();

        // === EXEMPT COLUMNS SECTION ===
        if (result.ExemptColumns.Count > 0)
        {
            // This section is written only when some columns were exempted, and each exempt entry
            // becomes its own bullet paragraph.
            report.Section("ستون‌های معاف — داخلِ دیوارِ برشی", 1);
            report.Paragraph("این ستون‌ها المانِ مرزیِ دیوارند (ACI 318-19 بند 18.10.6)، نه ستونِ قابِ خمشی؛ برشِ چشمه برایشان کنترل نمی‌شود و ارتقا نمی‌گیرند. PMM ِ آن‌ها در کنترلِ نسبتِ PMM می‌آید.");
            foreach (var col in result.ExemptColumns)
            {
                report.Paragraph("• " + col);
            }
            report.EndSection();
        }

        // === RESULTS SUMMARY ===
        report.Section("نتیجه‌گیری", 1);
        
        // The success note distinguishes a model that passed without changes from one that passed
        // only after upgrades.
        if (failed == 0)
        {
            if (result.UpgradedColumns == 0)
            {
                report.Note("تمامی اتصالات از نظر برش چشمه در محدوده مجاز قرار دارند و نیازی به ارتقای سکشن نبود.", "success");
            }
            else
            {
                report.Note("پس از ارتقای " + result.UpgradedColumns + " ستون، تمامی اتصالات از نظر برش چشمه قبول هستند.", "success");
            }
        }
        else
        {
            report.Paragraph("تعداد " + failed + " اتصال همچنان نیاز به بازبینی دستی توسط مهندس محاسب دارد.");
            
            // FailedReasons is checked for null before its count is read. The reasons are then
            // listed as bullets under a lead-in paragraph.
            if (result.FailedReasons != null && result.FailedReasons.Count > 0)
            {
                report.Paragraph("دلایل اصلی ناموفق بودن:", true);
                foreach (var reason in result.FailedReasons)
                {
                    report.Paragraph("• " + reason);
                }
            }
            
            report.Note("توصیه: افزایش ابعاد ستون، استفاده از بتن با مقاومت بالاتر، یا کاهش نیروی برشی طراحی از طریق کاهش لنگر تیرها.", "warning", "اقدامات توصیه‌شده");
        }
        
        report.EndSection();
    }
}


/// <summary>
/// Collects report text in a StringBuilder and writes the whole buffer at once, so nothing reaches
/// disk until Save runs.
/// </summary>
public class TextReport
{
    private readonly System.Text.StringBuilder _lines;
    private readonly string _filePath;
    private readonly string _folderPath;

    public TextReport(string outputFolder)
    {
        _lines = new System.Text.StringBuilder();
        _folderPath = outputFolder;
        // The file name is fixed at construction from the local time to the second, so every Save
        // on one instance writes to the same path.
        _filePath = System.IO.Path.Combine(outputFolder, $"OptimizationReport_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
    }

    public string FilePath => _filePath;

    public void Line(string text)
    {
        _lines.AppendLine(text);
    }

    public void Blank()
    {
        _lines.AppendLine();
    }

    public void Divider()
    {
        _lines.AppendLine(new string('=', 60));
    }

    /// <summary>
    /// Rewrites the file with the full buffer each time, so a later call replaces the earlier
    /// contents. Write errors are logged through the context rather than thrown.
    /// </summary>
    public void Save(ControlContext ctx)
    {
        try
        {
            System.IO.File.WriteAllText(_filePath, _lines.ToString(), System.Text.Encoding.UTF8);
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در ذخیره فایل گزارش: " + ex.Message);
        }
    }

    /// <summary>
    /// Appends a closing summary to the buffer and then saves. At most 20 failure reasons are
    /// printed, followed by a count of the rest: 25 reasons print 20 lines plus one line for the
    /// other 5.
    /// </summary>
    public void SaveFinal(ControlContext ctx, OptimizationResult result)
    {
        try
        {
            Blank();
            Divider();
            Line("خلاصه نهایی");
            Divider();
            Line("تاریخ پایان: " + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
            Line("مدت زمان: " + result.Duration.TotalMinutes.ToString("F2") + " دقیقه");
            Line("تعداد کل ستون‌ها: " + result.TotalColumns);
            Line("ستون‌های ارتقا یافته: " + result.UpgradedColumns);
            Line("ستون‌های ناموفق: " + result.FailedColumns);
            Line("تعداد مراحل: " + result.TotalIterations);
            
            if (result.FailedReasons.Count > 0)
            {
                Blank();
                Line("دلایل عدم ارتقا:");
                int count = 0;
                foreach (var reason in result.FailedReasons)
                {
                    if (count >= 20) break;
                    Line("  - " + reason);
                    count++;
                }
                if (result.FailedReasons.Count > 20)
                    Line("  - و " + (result.FailedReasons.Count - 20) + " دلیل دیگر...");
            }
            
            Blank();
            Line("فایل‌های خروجی:");
            // Lists the output folder before this report is written, so the report file itself
            // appears only if an earlier Save created it. Sizes use integer division, so a
            // 1500-byte file shows as 1 KB and anything under 1024 bytes shows as 0 KB.
            foreach (var file in System.IO.Directory.GetFiles(_folderPath, "*.*", System.IO.SearchOption.TopDirectoryOnly))
            {
                var fi = new System.IO.FileInfo(file);
                Line("  - " + fi.Name + " (" + (fi.Length / 1024) + " KB)");
            }
            
            Save(ctx);
            ctx.Log("گزارش ذخیره شد: " + _filePath);
        }
        catch (Exception ex)
        {
            // Any failure while building the summary, including listing the folder, is logged
            // instead of propagating.
            ctx.Log("خطا در ذخیره گزارش: " + ex.Message);
        }
    }
}
