/*
 * Builds a StructuralReport for the shear wall boundary zone calculation from a
 * BoundaryZoneResponse, and passes the optional project and model file names straight to the
 * builder. A status and a claim sentence are derived first from response.Success. A single
 * ReportBuilder chain then adds the header, two count indicators, a standards section with the
 * governing formula, an optional results table and a conclusion that repeats the claim.
 */
using ETABS.Models;

namespace ETABS.Reporting.ReportTemplates
{
    /// <summary>
    /// تمپلیت گزارش محاسبه ناحیه مرزی دیوار برشی (Boundary Zone).
    /// </summary>
    public static class BoundaryZoneReportTemplate
    {
        /// <summary>
        /// گزارش محاسبه ناحیه مرزی.
        /// </summary>
        public static StructuralReport Build(
            BoundaryZoneResponse response,
            string projectName = null,
            string etabsFileName = null)
        {
            // The status reflects only whether the calculation ran: a successful run is Pass even
            // when Results is null or empty, because no length value is judged here.
            var status = response.Success ? ReportStatus.Pass : ReportStatus.Fail;
            // The claim is used twice, in the summary headline and again as the conclusion
            // paragraph, so changing its wording changes both places; on success it quotes
            // TotalPiers, which need not equal the number of result rows.
            string claim = !response.Success
                ? ETABS.Models.Loc.T("خطا در اجرای محاسبه ناحیه مرزی — ") + response.Message
                : ETABS.Models.Loc.T("ناحیه مرزی برای تعداد ")
                  + response.TotalPiers
                  + ETABS.Models.Loc.T(" دیوار (Pier) محاسبه شد.");

            // The second indicator uses Results?.Count ?? 0, so a null list shows "0" instead of
            // throwing, while TotalPiers is read directly.
            var b = ReportBuilder.Create(
                    controlName: ETABS.Models.Loc.T("محاسبه ناحیه مرزی دیوار برشی"),
                    controlNameEnglish: "BoundaryZone"
                )
                .SetSubtitle(ETABS.Models.Loc.T("محاسبه طول ناحیه مرزی Piers — ACI 318"))
                .SetProject(projectName)
                .SetEtabsFile(etabsFileName)
                .SummaryHeadline(claim, status)
                .SummaryParagraph(
                    ETABS.Models.Loc.T("ناحیه مرزی دیوار برشی (Boundary Zone) ناحیه‌ای از انتهای دیوار است که در آن برای جلوگیری از کمانش جانبی و افزایش شکل‌پذیری، آرماتورگذاری ویژه و قید جانبی نیاز است. طول این ناحیه طبق ACI 318 محاسبه و در محل‌های مشخص‌شده اعمال می‌گردد."))
                .AddIndicator(ETABS.Models.Loc.T("کل Pierها"), response.TotalPiers.ToString())
                .AddIndicator(ETABS.Models.Loc.T("نتایج محاسبه‌شده"), (response.Results?.Count ?? 0).ToString());

            // This standards section is added on every call, failed runs included, and reads no
            // response data.
            b.Section(ETABS.Models.Loc.T("۱. مبانی آیین‌نامه‌ای"), level: 1)
             .Paragraph(
                ETABS.Models.Loc.T("بر اساس ACI 318-19 بند 18.10.6، نیاز به اجزای مرزی ویژه (Special Boundary Elements) برای دیوارهای برشی بر اساس دو روش تعیین می‌شود:"))
             .Paragraph(
                ETABS.Models.Loc.T("روش اول (مبتنی بر تنش فشاری): اگر حداکثر تنش فشاری در لبهٔ دیوار از مقدار مجاز تجاوز کند، اجزای مرزی ویژه لازم است."))
             .Paragraph(
                ETABS.Models.Loc.T("روش دوم (مبتنی بر تغییر مکان): اگر مقدار c (عمق محور خنثی) از حد محاسباتی تجاوز کند، اجزای مرزی لازم است:"))
             .Formula("c ≥ l_w / (600 × (δ_u / h_w))", description: null)
             .Paragraph(
                ETABS.Models.Loc.T("که در آن l_w طول دیوار، δ_u تغییر مکان طراحی، و h_w ارتفاع کل دیوار است. طول ناحیه مرزی، حداقل برابر با c - 0.1×l_w یا c/2 است."))
             .Reference(ETABS.Models.Loc.T("منبع: ACI 318-19 بند 18.10.6 و مبحث نهم مقررات ملی ساختمان."))
             .EndSection();

            // جدول نتایج
            if (response.Results != null && response.Results.Count > 0)
            {
                // Headings carry fixed numbers, so when Results is null or empty this section is
                // skipped and the report jumps from section 1 straight to section 3.
                b.Section(ETABS.Models.Loc.T("۲. نتایج محاسبه ناحیه مرزی"), level: 1)
                 .Paragraph(ETABS.Models.Loc.T("طول ناحیه مرزی برای دو لبهٔ هر Pier در جدول ۱ ارائه شده است."))
                 .Table(ETABS.Models.Loc.T("جدول ۱: طول ناحیه مرزی Piers"), t =>
                 {
                     // Unit suffix taken from response.LengthUnit; falls back to
                     // a neutral placeholder when the field is missing.
                     string lenSuffix = string.IsNullOrEmpty(response.LengthUnit)
                         ? "؟" : response.LengthUnit;
                     // The same unit text, or the "؟" placeholder when LengthUnit is null or
                     // empty, goes into both length headers; the values themselves are printed
                     // unconverted.
                     t.Headers(ETABS.Models.Loc.T("ردیف"), ETABS.Models.Loc.T("طبقه"), "Pier Label",
                               ETABS.Models.Loc.T("ناحیه مرزی چپ ({0})", lenSuffix), ETABS.Models.Loc.T("ناحیه مرزی راست ({0})", lenSuffix));
                     // Row numbers are 1-based and follow the order of response.Results.
                     int i = 1;
                     foreach (var r in response.Results)
                     {
                         // A null Story or PierLabel becomes an empty cell, and lengths are
                         // rounded to one decimal, so 312.46 shows as "312.5" and 0.04 as "0.0".
                         t.Row(
                             i.ToString(),
                             r.Story ?? "",
                             r.PierLabel ?? "",
                             r.MaxBoundaryZoneLeft.ToString("F1"),
                             r.MaxBoundaryZoneRight.ToString("F1"));
                         i++;
                     }
                     t.DescribeBelow(
                          ETABS.Models.Loc.T("جدول ۱ حداکثر طول مورد نیاز ناحیه مرزی در دو لبهٔ چپ و راست هر دیوار را در تمام طبقات نمایش می‌دهد. این مقادیر باید در طراحی آرماتور جانبی و قیدبندی این ناحیه استفاده شوند."));
                 })
                 .EndSection();
            }

            // نتیجه‌گیری
            b.Section(ETABS.Models.Loc.T("۳. نتیجه‌گیری"), level: 1)
             .Paragraph(claim, false)
             .Note(NoteType.Info,
                ETABS.Models.Loc.T("مقادیر محاسبه‌شده باید در اجرای دیوار، در طول ناحیه مرزی هر لبه، با خاموت‌های بسته و فواصل مجاز آیین‌نامه‌ای پیاده‌سازی شوند."))
             .EndSection();

            // The builder b is local to this call and is built once, after every section has been
            // closed.
            return b.Build();
        }
    }
}
