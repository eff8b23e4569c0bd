using System;
using System.IO;

namespace ETABS.Reporting
{
    /// <summary>
    /// تولید همزمان Word و PDF از یک گزارش.
    /// اولویت: Word. سپس در صورت نصب Microsoft Word همان فایل را به PDF تبدیل می‌کند
    /// تا فرمت جدول، فونت و راست‌چین حفظ شود.
    /// </summary>
    public class ReportRouter
    {
        /// <summary>تولید هر دو خروجی کنار هم با یک نام پایه.</summary>
        public ReportPaths GenerateAll(StructuralReport report, string outputFolder, string fileNameWithoutExt = null, bool generatePdf = true, Action<string> log = null, bool embedAttachments = false)
        {
            // The generation steps never throw out of this method. Each failure is recorded in the
            // error fields and sent to the logger instead.
            var paths = new ReportPaths();

            // 1) Word — همیشه اول تولید می‌شود.
            try
            {
                var word = new WordReportGenerator();
                paths.WordPath = word.Generate(report, outputFolder, fileNameWithoutExt);
                log?.Invoke($"فایل Word تولید شد: {paths.WordPath}");
            }
            catch (Exception ex)
            {
                paths.WordError = ex.Message;
                log?.Invoke($"خطا در تولید Word: {ex.Message}");
                // Without a .docx there is nothing to convert, so the PDF step is skipped and
                // PdfPath stays null.
                return paths;
            }

            // پیوست‌ها کنار گزارش کپی می‌شوند تا فهرستِ پیوستِ گزارش در پوشهٔ خروجی درست باشد.
            if (embedAttachments && report.Attachments != null)
                foreach (var a in report.Attachments)
                {
                    var dest = Path.Combine(outputFolder, a.FileName ?? Path.GetFileName(a.FilePath ?? ""));
                    try
                    {
                        if (File.Exists(a.FilePath) && !string.Equals(Path.GetFullPath(a.FilePath), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
                            File.Copy(a.FilePath, dest, true);
                    }
                    catch (Exception ex) { log?.Invoke($"پیوست کپی نشد: {a.FileName}: {ex.Message}"); }
                }

            // 2) PDF — از همان فایل Word با کمک Microsoft Word (اگر نصب باشد).
            if (generatePdf && !string.IsNullOrEmpty(paths.WordPath))
            {
                // TryConvertDocxToPdf catches its own errors, so this catch covers only failures
                // outside it.
                try
                {
                    var pdfGen = new PdfReportGenerator();
                    string pdfError;
                    // This is a plain conversion that leaves tables of contents and fields as
                    // generated. The refresh is done only by TryUpdateAndExportBooklet.
                    paths.PdfPath = pdfGen.TryConvertDocxToPdf(paths.WordPath, out pdfError);
                    if (paths.PdfPath != null)
                    {
                        log?.Invoke($"فایل PDF تولید شد: {paths.PdfPath}");
                    }
                    else
                    {
                        paths.PdfError = pdfError;
                        log?.Invoke($"تولید PDF ناموفق: {pdfError}");
                    }
                }
                catch (Exception ex) { paths.PdfError = ex.Message; log?.Invoke($"خطا در تولید PDF: {ex.Message}"); }
            }

            return paths;
        }

        /// <summary>فقط Word (پیش‌فرض).</summary>
        public string GenerateWordOnly(StructuralReport report, string outputFolder, string fileNameWithoutExt = null)
        {
            // Unlike GenerateAll, exceptions from Generate reach the caller here.
            var word = new WordReportGenerator();
            return word.Generate(report, outputFolder, fileNameWithoutExt);
        }
    }

    /// <summary>مسیر خروجی‌های تولید شده.</summary>
    public class ReportPaths
    {
        public string WordPath { get; set; }
        public string PdfPath { get; set; }
        public string WordError { get; set; }
        public string PdfError { get; set; }

        /// <summary>آیا حداقل فایل Word موفق بوده؟</summary>
        public bool HasWord => !string.IsNullOrEmpty(WordPath) && File.Exists(WordPath);
        /// <summary>
        /// Both flags check the disk on every read, so a file deleted after generation reports
        /// false.
        /// </summary>
        public bool HasPdf  => !string.IsNullOrEmpty(PdfPath)  && File.Exists(PdfPath);
    }
}
