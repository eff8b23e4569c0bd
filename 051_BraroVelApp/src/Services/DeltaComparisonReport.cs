/*
 * Builds a side-by-side comparison of structural optimization designs in three output formats. The
 * first is a self-contained HTML page. The second is a PDF, printed from that page by a headless
 * browser. The third is a minimal DOCX package. The first design in the list is the reference for
 * every saving figure, and both writers choose between a steel layout and a concrete layout using
 * the same rule. WriteHtml embeds inline SVG charts, a summary table, lists of changed sections
 * parsed from per-design CSV files, and the body of each existing detail HTML report, shown in
 * tabs. WriteWord builds WordprocessingML from the same figures plus tables lifted from one detail
 * report, and WritePdfFromHtml needs a page WriteHtml has already written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Diagnostics;

namespace BraroVel.App.Services
{
    /// <summary>
    /// گزارش جامع و مقایسه‌ای Delta: نمای کنار‌هم تمام طرح‌ها + عین گزارش HTML طرح طلایی + فهرست مقاطع تغییریافته هر گام.
    /// </summary>
    public static class DeltaComparisonReport
    {
        /// <summary>
        /// Invariant culture keeps the decimal separator a dot and the group separator a comma in
        /// every number this class prints. SVG coordinate attributes need the dot, and the LTR
        /// number cells stay the same on any machine locale.
        /// </summary>
        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        /// <summary>
        /// Builds the whole page in one StringBuilder and saves it only at the end. Nothing is
        /// written to htmlPath until every section, chart and embedded report has been appended.
        /// </summary>
        public static void WriteHtml(string htmlPath, string modelName, string modeTitle,
            double concPriceM3, double steelPriceKg, List<DeltaComparedDesign> designs,
            string originalGoldReportPath = null, bool isSteel = false)
        {
            // A null or empty list returns without creating or touching the file, so callers
            // cannot assume the page exists after this call.
            if (designs == null || designs.Count == 0) { return; }

            // Index 0 is the reference for every saving percentage in the table and cost chart,
            // whatever its Key is. Callers must put the reference design first.
            var baseD = designs[0];
            // Steel layout is chosen either by the flag or by inference. The inference needs a
            // concrete price of zero or less and no design with more than 1e-6 concrete. Example:
            // price 0 and every Conc 0 gives steel; one design with Conc 0.5 keeps the concrete
            // layout.
            bool current_isSteel = isSteel || (concPriceM3 <= 0.0 && designs.All(d => d.Conc <= 1e-6));
            // The kg/m² header, column and chart labels appear only in the steel layout, and only
            // when at least one design carries a positive per-area weight.
            bool hasKgM2 = current_isSteel && designs.Any(d => d.KgPerM2 > 1e-4);
            // A single design with a foundation cost is enough to add the superstructure and
            // foundation columns to every row and stack the bars in the cost chart.
            bool hasFndCost = designs.Any(d => d.FndCostM > 1e-4);

            // متن گزارش‌های تفصیلی طرح‌ها از HTML اصلی (فقط تمیز و دانشگاهی)
            var goldBodies = new List<Tuple<DeltaComparedDesign, string>>();
            // Holds the style block of the first embedded report that has one, already stripped of
            // its html and body rules. Later reports' styles are not read once this is filled.
            string goldCss = "";
            // Holds design Keys, not file paths: a Key is added once its detail body is embedded,
            // and the changed-sections loop below skips those designs.
            var goldPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var gd in designs)
            {
                // The reference design never gets an embedded detail report.
                if (gd.Key == "baseline") { continue; }
                string p = gd.DetailReportPath;
                // Only the design keyed "gold" falls back to originalGoldReportPath when its own
                // DetailReportPath is empty. Other designs without a path are skipped.
                if (string.IsNullOrWhiteSpace(p) && gd.Key == "gold") { p = originalGoldReportPath; }
                if (string.IsNullOrWhiteSpace(p) || !File.Exists(p)) { continue; }
                // Any read or regex failure drops just that design's detail section. The rest of
                // the report still builds.
                try
                {
                    string rh = File.ReadAllText(p, Encoding.UTF8);
                    if (string.IsNullOrWhiteSpace(goldCss))
                    {
                        // The lazy match takes only the first style element's content.
                        var cssM = Regex.Match(rh, "<style[^>]*>([\\s\\S]*?)</style>", RegexOptions.IgnoreCase);
                        if (cssM.Success) { goldCss = ScopeOrigCss(cssM.Groups[1].Value); }
                    }
                    var body = Regex.Match(rh, "<body[^>]*>([\\s\\S]*?)</body>", RegexOptions.IgnoreCase);
                    // A report with no body element is embedded whole.
                    string inner = body.Success ? body.Groups[1].Value : rh;
                    string polished = PolishAcademicPersian(inner);
                    // A body that is empty after cleaning is not added, so that design gets no tab
                    // or pane.
                    if (!string.IsNullOrWhiteSpace(polished))
                    {
                        goldBodies.Add(Tuple.Create(gd, polished));
                        goldPaths.Add(gd.Key);
                    }
                }
                catch { }
            }

            var sb = new StringBuilder();
            sb.AppendLine("<!doctype html>");
            sb.AppendLine("<html lang='fa' dir='rtl'><head><meta charset='utf-8'>");
            sb.AppendLine("<title>گزارش جامع بهینه‌سازی سازه — " + Esc(modelName) + "</title>");
            sb.AppendLine("<style>");
            // The A4 page size and margin apply when the page is printed or turned into a PDF by
            // WritePdfFromHtml.
            sb.AppendLine("@page { size: A4; margin: 11mm; }");
            sb.AppendLine("*{box-sizing:border-box}");
            sb.AppendLine("body{font-family:Tahoma,'Segoe UI',Arial,sans-serif;background:#f8fafc;color:#0f172a;margin:0;padding:22px;line-height:1.65;font-size:12.5px}");
            sb.AppendLine(".wrap{max-width:1040px;margin:0 auto}");
            sb.AppendLine(".hdr{background:linear-gradient(135deg,#0f172a,#1e293b);color:#fff;border-radius:14px;padding:20px 24px;margin-bottom:16px;display:flex;justify-content:space-between;align-items:center;flex-wrap:wrap;gap:12px}");
            sb.AppendLine(".hdr h1{margin:0;font-size:18px;font-weight:700} .hdr p{margin:4px 0 0;color:#cbd5e1;font-size:12px}");
            // Isolates Latin text and numbers inside the right-to-left page, so a model name or
            // date keeps its own left-to-right order.
            sb.AppendLine(".ltr{direction:ltr;unicode-bidi:isolate;display:inline-block}");
            sb.AppendLine(".btn-print{background:#f59e0b;color:#0f172a;border:none;border-radius:8px;padding:8px 16px;font-family:inherit;font-weight:700;cursor:pointer;font-size:12px}");
            sb.AppendLine(".card{background:#fff;border:1px solid #e2e8f0;border-radius:12px;padding:16px 18px;margin-bottom:15px;box-shadow:0 1px 3px rgba(15,23,42,.05);page-break-inside:avoid}");
            sb.AppendLine(".card h2{margin:0 0 8px;font-size:14.5px;color:#0f172a;border-right:4px solid #0284c7;padding-right:10px}");
            sb.AppendLine(".sub{color:#64748b;font-size:11.5px;margin:-2px 0 12px}");
            sb.AppendLine("table.cmp{width:100%;border-collapse:collapse;font-size:11.5px;table-layout:auto}");
            sb.AppendLine("table.cmp th,table.cmp td{padding:8px 7px;border-bottom:1px solid #e2e8f0;text-align:center;vertical-align:middle}");
            sb.AppendLine("table.cmp th{background:#f1f5f9;color:#334155;font-weight:700;white-space:nowrap}");
            sb.AppendLine("table.cmp td.r{text-align:right;font-weight:600}");
            // Number cells are set left-to-right and unwrapped so values such as "1,234" and
            // "-3.5%" read correctly inside RTL rows.
            sb.AppendLine("table.cmp td.num{font-family:Consolas,monospace;direction:ltr;unicode-bidi:embed;white-space:nowrap}");
            sb.AppendLine(".badge{display:inline-block;padding:2px 8px;border-radius:99px;font-size:10.5px;font-weight:700;white-space:nowrap}");
            sb.AppendLine(".b-ok{background:#dcfce7;color:#166534} .b-err{background:#fee2e2;color:#991b1b} .b-base{background:#e2e8f0;color:#334155}");
            sb.AppendLine(".charts2{display:grid;grid-template-columns:1fr 1fr;gap:14px} @media(max-width:780px){.charts2{grid-template-columns:1fr}}");
            // The divider starts the detail section on a new printed page.
            sb.AppendLine(".divider{margin:24px 0 14px;padding:12px 18px;background:#e0f2fe;border-right:5px solid #0284c7;border-radius:10px;font-weight:700;font-size:14px;color:#0c4a6e;page-break-before:always}");
            sb.AppendLine(".orig-wrap{background:#fff;border:1px solid #e2e8f0;border-radius:12px;padding:18px 20px;margin-bottom:16px}");
            sb.AppendLine(".orig-wrap table{width:100%;border-collapse:collapse;font-size:11.5px;margin:10px 0}");
            sb.AppendLine(".orig-wrap th,.orig-wrap td{padding:6px 8px;border-bottom:1px solid #e2e8f0;text-align:center}");
            sb.AppendLine(".orig-wrap th{background:#f1f5f9;color:#334155}");
            sb.AppendLine(".tab-bar{display:flex;flex-wrap:wrap;gap:8px;margin:0 0 12px}");
            sb.AppendLine(".tab-btn{display:inline-flex;align-items:center;gap:7px;padding:8px 14px;border:1px solid #cbd5e1;border-radius:10px;background:#fff;color:#334155;font-family:inherit;font-size:12px;font-weight:700;cursor:pointer;transition:all .15s}");
            sb.AppendLine(".tab-btn:hover{border-color:#0284c7;color:#0f172a}");
            sb.AppendLine(".tab-btn.active{background:#0f172a;color:#fff;border-color:#0f172a;box-shadow:0 2px 6px rgba(15,23,42,.18)}");
            // Only the pane carrying the active class is visible on screen; showDetailTab moves
            // that class.
            sb.AppendLine(".tab-pane{display:none} .tab-pane.active{display:block}");
            sb.AppendLine(".tab-print-hdr{display:none;margin:14px 0 10px;padding:8px 14px;background:#f1f5f9;border-right:4px solid #0f172a;border-radius:8px;font-weight:700;font-size:13px;color:#0f172a}");
            sb.AppendLine(".foot{text-align:center;color:#94a3b8;font-size:11px;margin-top:16px}");
            // In print, the button and tab bar are hidden and every pane is forced visible on its
            // own page with its title header. A printed or PDF copy therefore contains all
            // embedded reports, not only the tab open on screen.
            sb.AppendLine("@media print{body{background:#fff;padding:0;font-size:11px} .btn-print,.tab-bar{display:none !important} .tab-pane{display:block !important;page-break-before:always} .tab-pane:first-of-type{page-break-before:auto} .tab-print-hdr{display:block !important} .card,.orig-wrap{box-shadow:none;border-color:#cbd5e1}}");
            // The scoped report styles come after this page's own rules. Where selectors have
            // equal specificity, the report's rules win by cascade order.
            if (!string.IsNullOrWhiteSpace(goldCss)) { sb.AppendLine(goldCss); }
            sb.AppendLine("</style></head><body><div class='wrap'>");

            // هدر
            sb.AppendLine("<div class='hdr'><div>");
            sb.AppendLine("<h1>" + (current_isSteel ? "گزارش جامع و مقایسه‌ای بهینه‌سازی هوشمند سازه فولادی" : "گزارش جامع و مقایسه‌ای بهینه‌سازی هوشمند سازه") + "</h1>");
            // The timestamp comes from the local clock at the moment of writing, formatted with
            // invariant digits.
            sb.AppendLine("<p>مدل: <b class='ltr'>" + Esc(modelName) + "</b> &nbsp;|&nbsp; روش: " + Esc(modeTitle) + " &nbsp;|&nbsp; تعداد طرح‌های مقایسه‌شده: " + designs.Count + " &nbsp;|&nbsp; تاریخ: <span class='ltr'>" + DateTime.Now.ToString("yyyy/MM/dd HH:mm", CI) + "</span></p>");
            // Prices are rounded to whole units before grouping; the steel layout shows only the
            // steel price.
            if (current_isSteel) { sb.AppendLine("<p>نرخ مبنا: فولاد ساختمانی <span class='ltr'>" + Math.Round(steelPriceKg).ToString("#,0", CI) + "</span> تومان/کیلوگرم</p>"); }
            else { sb.AppendLine("<p>نرخ مبنا: بتن <span class='ltr'>" + Math.Round(concPriceM3).ToString("#,0", CI) + "</span> تومان/مترمکعب · فولاد <span class='ltr'>" + Math.Round(steelPriceKg).ToString("#,0", CI) + "</span> تومان/کیلوگرم</p>"); }
            // The print button calls the browser's print dialog; the print stylesheet hides it on
            // paper.
            sb.AppendLine("</div><button class='btn-print' onclick='window.print()'>چاپ / ذخیره PDF</button></div>");

            // نمودار هزینه
            sb.AppendLine("<div class='charts2'>");
            sb.AppendLine("<div class='card'><h2>" + (current_isSteel ? "۱. مقایسهٔ هزینه کل اسکلت فولادی (میلیون تومان)" : "۱. مقایسهٔ هزینه کل مصالح (میلیون تومان)") + "</h2><div class='sub'>مقایسهٔ مستقیم فایل اولیه، طرح طلایی و طرح‌های جایگزین‌شده</div>");
            // Chart 1 opens a two-column grid. Each branch below adds the second card and closes
            // both that card and the grid, so the two markup strings must stay paired.
            sb.AppendLine(BuildCostSvg(designs, baseD));
            sb.AppendLine("</div>");

            if (current_isSteel)
            {
                // نمودار وزن اسکلت فولادی (تن)
                sb.AppendLine("<div class='card'><h2>۲. مقایسهٔ وزن اسکلت فولادی (تن فولاد" + (hasKgM2 ? " و kg/m²" : "") + ")</h2><div class='sub'>تغییرات وزن اسکلت فولادی در هر طرح</div>");
                sb.AppendLine(BuildSteelWeightSvg(designs, hasKgM2));
                sb.AppendLine("</div></div>");
            }
            else
            {
                // نمودار مصرف فولاد و بتن
                sb.AppendLine("<div class='card'><h2>۲. مقایسهٔ مصرف فولاد (تن) و بتن (m³)</h2><div class='sub'>تغییرات تناژ آرماتور و حجم بتن در هر طرح</div>");
                sb.AppendLine(BuildMaterialSvg(designs));
                sb.AppendLine("</div></div>");
            }

            if (current_isSteel)
            {
                // نمودار کنترل‌های فولادی
                sb.AppendLine("<div class='card'><h2>۳. مقایسهٔ شاخص‌های کنترل مبحث ۱۰ و ۲۸۰۰</h2><div class='sub'>خط چین قرمز = حد مجاز آیین‌نامه (۱.۰۰) · مقایسهٔ هم‌زمان همهٔ طرح‌ها در کنترل‌های کلیدی سازه فولادی</div>");
                // The steel flag here switches the six metrics plotted, not just the heading.
                sb.AppendLine(BuildControlsSvg(designs, isSteel: true));
                sb.AppendLine("</div>");
            }
            else
            {
                // نمودار کنترل‌ها
                sb.AppendLine("<div class='card'><h2>۳. مقایسهٔ شاخص‌های کنترل آیین‌نامه‌ای</h2><div class='sub'>خط چین قرمز = حد مجاز آیین‌نامه (۱.۰۰) · مقایسهٔ هم‌زمان همهٔ طرح‌ها در ۶ کنترل کلیدی</div>");
                sb.AppendLine(BuildControlsSvg(designs));
                sb.AppendLine("</div>");
            }

            // جدول جامع
            sb.AppendLine("<div class='card'><h2>۴. جدول جامع مقایسهٔ همهٔ طرح‌ها</h2><table class='cmp'><thead><tr>");
            // Header and row cells for the two cost-split columns are both gated on hasFndCost, so
            // they stay aligned with each other.
            string extraColHeaders = hasFndCost ? "<th>روسازه (م.ت)</th><th>پی (م.ت)</th>" : "";
            if (current_isSteel)
            {
                sb.AppendLine("<th>طرح</th>" + extraColHeaders + "<th>هزینه کل (م.ت)</th><th>صرفه‌جویی</th><th>وزن فولاد (تن)</th>" + (hasKgM2 ? "<th>مصرف (kg/m²)</th>" : "") + "<th>PMM</th><th>دریفت</th><th>SCWB</th><th>چشمه اتصال</th><th>فشردگی</th><th>خیز</th><th>وضعیت</th>");
            }
            else
            {
                sb.AppendLine("<th>طرح</th>" + extraColHeaders + "<th>هزینه کل (م.ت)</th><th>صرفه‌جویی</th><th>فولاد (تن)</th><th>بتن (m³)</th><th>PMM</th><th>دریفت</th><th>SCWB</th><th>برش چشمه</th><th>آرماتور تیر</th><th>TIR</th><th>وضعیت</th>");
            }
            sb.AppendLine("</tr></thead><tbody>");
            foreach (var d in designs)
            {
                // Positive saveM means cheaper than the reference. Example: reference 1000, design
                // 850 gives saveM 150 and pct 15.0.
                double saveM = baseD.CostM - d.CostM;
                // A reference cost at or below 1e-6 would divide by near zero, so the percentage
                // is forced to 0.
                double pct = baseD.CostM > 1e-6 ? (saveM / baseD.CostM * 100.0) : 0.0;
                // A saving is printed in green with a minus sign, because cost went down. An
                // increase is printed in red with a plus sign. The absolute amount in millions
                // follows in parentheses; the reference row shows a plain label instead.
                string saveCell = d.Key == "baseline" ? "<span style='color:#64748b'>مبنا</span>" : "<span class='ltr' style='font-weight:700;color:" + (saveM >= 0 ? "#059669" : "#dc2626") + "'>" + (saveM >= 0 ? "-" : "+") + Math.Abs(pct).ToString("0.0", CI) + "%</span> <span style='color:#64748b;font-size:10.5px'>(" + Math.Round(Math.Abs(saveM)).ToString("#,0", CI) + " م.ت)</span>";
                // The badge uses Key "baseline", not list position, to mark the reference; other
                // rows show pass or review by Feasible.
                string badge = d.Key == "baseline" ? "<span class='badge b-base'>فایل اولیه</span>" : (d.Feasible ? "<span class='badge b-ok'>تأیید ✓</span>" : "<span class='badge b-err'>نیازمند بررسی</span>");
                // A drift ratio of 1e-4 or less prints as a dash rather than 0.00.
                string driftCell = d.Drift > 1e-4 ? d.Drift.ToString("0.00", CI) : "—";
                // SuperCostM is used when present; otherwise the superstructure is total minus
                // foundation, clamped at zero. Example: CostM 1200, FndCostM 200, SuperCostM 0
                // gives 1000.
                double columnCost = d.SuperCostM > 1e-6 ? d.SuperCostM : Math.Max(0.0, d.CostM - d.FndCostM);
                string fndCostRowCells = hasFndCost ? "<td class='num'>" + Math.Round(columnCost).ToString("#,0", CI) + "</td><td class='num'>" + (d.FndCostM > 1e-4 ? Math.Round(d.FndCostM).ToString("#,0", CI) : "—") + "</td>" : "";
                
                if (current_isSteel)
                {
                    // When Compact is absent the steel layout falls back to Rho for the
                    // compactness column, matching the same fallback in the steel controls chart.
                    double compactVal = d.Compact > 1e-4 ? d.Compact : d.Rho;
                    string compactCell = compactVal > 1e-4 ? compactVal.ToString("0.00", CI) : "—";
                    string deflCell = d.Defl > 1e-4 ? d.Defl.ToString("0.00", CI) : "—";
                    string jsCell = d.Js > 1e-4 ? d.Js.ToString("0.00", CI) : "—";
                    string scwbCell = d.Scwb > 1e-4 ? d.Scwb.ToString("0.00", CI) : "—";
                    // The steel row prints dashes for near-zero SCWB, panel zone, compactness and
                    // deflection values. Its cell order must match the steel header above,
                    // including the optional kg/m² cell.
                    sb.AppendLine("<tr><td class='r'><span style='display:inline-block;width:9px;height:9px;border-radius:50%;background:" + d.ColorHex + ";margin-left:6px'></span>" + Esc(d.Title) + "</td>" + fndCostRowCells + "<td class='num'><b>" + Math.Round(d.CostM).ToString("#,0", CI) + "</b></td><td>" + saveCell + "</td><td class='num'>" + d.Steel.ToString("0.00", CI) + "</td>" + (hasKgM2 ? "<td class='num'>" + (d.KgPerM2 > 1e-4 ? d.KgPerM2.ToString("0.0", CI) : "—") + "</td>" : "") + "<td class='num'>" + d.Pmm.ToString("0.00", CI) + "</td><td class='num'>" + driftCell + "</td><td class='num'>" + scwbCell + "</td><td class='num'>" + jsCell + "</td><td class='num'>" + compactCell + "</td><td class='num'>" + deflCell + "</td><td>" + badge + "</td></tr>");
                }
                else
                {
                    // The concrete row prints every control value as a number, zeros included, in
                    // the order of the concrete header.
                    sb.AppendLine("<tr><td class='r'><span style='display:inline-block;width:9px;height:9px;border-radius:50%;background:" + d.ColorHex + ";margin-left:6px'></span>" + Esc(d.Title) + "</td>" + fndCostRowCells + "<td class='num'><b>" + Math.Round(d.CostM).ToString("#,0", CI) + "</b></td><td>" + saveCell + "</td><td class='num'>" + d.Steel.ToString("0.00", CI) + "</td><td class='num'>" + d.Conc.ToString("0.0", CI) + "</td><td class='num'>" + d.Pmm.ToString("0.00", CI) + "</td><td class='num'>" + driftCell + "</td><td class='num'>" + d.Scwb.ToString("0.00", CI) + "</td><td class='num'>" + d.Js.ToString("0.00", CI) + "</td><td class='num'>" + d.Rho.ToString("0.00", CI) + "</td><td class='num'>" + d.Tir.ToString("0.00", CI) + "</td><td>" + badge + "</td></tr>");
                }
            }
            sb.AppendLine("</tbody></table></div>");

            // فهرست مقاطع تغییریافته هر گام دلتا
            foreach (var d in designs.Where(x => x.Key != "baseline" && !string.IsNullOrWhiteSpace(x.ChangesCsvPath) && File.Exists(x.ChangesCsvPath)))
            {
                // Designs whose detail report is embedded below are skipped here; only steps
                // without a report get a changed-sections card.
                if (goldPaths.Contains(d.Key)) { continue; }
                // Returns rows of three strings: member kind, member id, and new size or value.
                var rows = ParseChanges(d.ChangesCsvPath);
                sb.AppendLine("<div class='card'><h2>مقاطع تغییریافته در «" + Esc(d.Title) + "» (" + rows.Count + " مورد)</h2>");
                if (rows.Count == 0)
                {
                    sb.AppendLine("<p class='sub'>هیچ مقطعی نسبت به فایل اولیه تغییر نکرده است.</p>");
                }
                else
                {
                    sb.AppendLine("<table class='cmp'><thead><tr><th>ردیف</th><th>نوع تغییر</th><th>شناسه عضو</th><th>مقطع / مقدار جدید</th></tr></thead><tbody>");
                    int row_num = 1;
                    // At most 200 rows are listed; the rest are summarized as a count in one
                    // spanning row.
                    foreach (var r in rows.Take(200))
                    {
                        sb.AppendLine("<tr><td class='num'>" + row_num + "</td><td>" + Esc(r[0]) + "</td><td class='num'><b>" + Esc(r[1]) + "</b></td><td class='num'>" + Esc(r[2]) + "</td></tr>");
                        row_num++;
                    }
                    // Example: 230 changes lists 200 rows and then a row reporting the other 30.
                    if (rows.Count > 200) { sb.AppendLine("<tr><td colspan='4' style='color:#64748b'>… و " + (rows.Count - 200) + " تغییر دیگر</td></tr>"); }
                    sb.AppendLine("</tbody></table>");
                }
                sb.AppendLine("</div>");
            }

            // عین گزارش HTML طرح طلایی (کاهش و گسترش داده نشده)
            if (goldBodies.Count > 0)
            {
                // The divider wording depends on whether one or several reports are embedded, and
                // on the steel or concrete layout.
                sb.AppendLine("<div class='divider'>" + (goldBodies.Count > 1 
                    ? (current_isSteel ? "بخش دوم — گزارش تفصیلی کاملِ طرح‌ها (تفکیک طبقه، پروفیل‌ها، فونداسیون و ریز کنترل‌های مبحث ۱۰ و ۲۸۰۰)" : "بخش دوم — گزارش تفصیلی کاملِ طرح‌ها (تفکیک قطر میلگرد، تفکیک طبقه، ۱۰ عضو برتر، فونداسیون و ریز کنترل‌ها)")
                    : (current_isSteel ? "بخش دوم — گزارش تفصیلی کاملِ طرح طلایی سازه فولادی (تفکیک طبقه، پروفیل‌ها و ریز کنترل‌های مبحث ۱۰ و ۲۸۰۰)" : "بخش دوم — گزارش تفصیلی کاملِ طرح طلایی (تفکیک قطر میلگرد، تفکیک طبقه، ۱۰ عضو برتر و ریز کنترل‌ها)")) + "</div>");

                // نوار زبانه‌ها برای نمایش همهٔ طرح‌های جایگزین
                if (goldBodies.Count > 1)
                {
                    // With a single embedded report no tab bar or panes are emitted, and the
                    // report sits directly under the divider.
                    sb.AppendLine("<div class='tab-bar' id='detail-tabs'>");
                    for (int i = 0; i < goldBodies.Count; i++)
                    {
                        var d = goldBodies[i].Item1;
                        // Button i calls showDetailTab(i). Panes are emitted from the same
                        // goldBodies order below, so index i refers to the same design in both.
                        sb.AppendLine("<button type='button' class='tab-btn" + (i == 0 ? " active" : "") + "' onclick='showDetailTab(" + i + ")'><span style='display:inline-block;width:9px;height:9px;border-radius:50%;background:" + d.ColorHex + "'></span>" + Esc(d.Title) + "</button>");
                    }
                    sb.AppendLine("</div>");
                }

                for (int bi = 0; bi < goldBodies.Count; bi++)
                {
                    var gb = goldBodies[bi].Item1;
                    string cnt = goldBodies[bi].Item2;
                    if (goldBodies.Count > 1)
                    {
                        // Only the first pane starts active, matching the first tab button.
                        sb.AppendLine("<div class='tab-pane" + (bi == 0 ? " active" : "") + "' id='detail-pane-" + bi + "'>");
                        // This header is hidden on screen and shown in print, labelling each pane
                        // once tabs are gone.
                        sb.AppendLine("<div class='tab-print-hdr'>" + Esc(gb.Title) + "</div>");
                        // The cleaned report body is inserted as raw HTML, without escaping, so
                        // its tables and formatting survive.
                        sb.AppendLine("<div class='orig-wrap'>" + cnt + "</div></div>");
                    }
                    else
                    {
                        sb.AppendLine("<div class='orig-wrap'>" + cnt + "</div>");
                    }
                }

                if (goldBodies.Count > 1)
                {
                    // The script toggles the active class by position on every tab button and
                    // every element with the tab-pane class. It relies on these being the only
                    // panes on the page.
                    sb.AppendLine("<script>function showDetailTab(idx){var btns=document.querySelectorAll('#detail-tabs .tab-btn');var panes=document.querySelectorAll('.tab-pane');for(var i=0;i<btns.length;i++){btns[i].classList.toggle('active',i===idx);}for(var j=0;j<panes.length;j++){panes[j].classList.toggle('active',j===idx);}}</script>");
                }
            }

            sb.AppendLine("<div class='foot'>تولیدشده توسط سامانهٔ بهینه‌سازی هوشمند brarovel</div>");
            sb.AppendLine("</div></body></html>");

            // Creates the output folder if needed before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(htmlPath));
            // The page is saved as UTF-8 with a byte order mark.
            File.WriteAllText(htmlPath, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>اصلاح متن تحقیقاتی و حذف اشباع اصطلاحات</summary>
        private static string PolishAcademicPersian(string html)
        {
            // Swaps a few fixed informal sentences for formal wording; any text not matching
            // exactly passes through unchanged.
            if (string.IsNullOrEmpty(html)) return html;
            // The full sentence is replaced before its closing fragment below. Reversing the two
            // calls would alter the fragment first, and the full sentence would then never match.
            html = html.Replace("در این حالت معیار، عدم بدتر شدن از فایلِ اولیهٔ کاربر در هر کنترل است؛ قرار نیست عضوهای تخطی‌دارِ فایلِ شما به زور زیر ۱ بروند.", 
                                "در این حالت، معیار بهینه‌سازی عدم تضعیف عملکرد سازه نسبت به مدل اولیهٔ کاربر در هر یک از ضوابط کنترلی است؛ بنابراین، اعضای دارای تخطی در مدل اولیه الزاماً به زیر نسبت ۱٫۰۰ تقلیل داده نمی‌شوند.");
            // Catches the fragment anywhere it still appears outside that full sentence.
            html = html.Replace("به زور زیر ۱ بروند", "الزاماً به زیر نسبت ۱٫۰۰ تقلیل داده نمی‌شوند");
            html = html.Replace("سازه ایراد داشت؛ اول اصلاح و بعد بهینه شد.", "مدل اولیه دارای عدم انطباق آیین‌نامه‌ای بود؛ ابتدا اصلاحات الزامی اعمال و سپس بهینه‌سازی اقتصادی انجام شد.");
            html = html.Replace("دلتا فقط مقطع‌ها را عوض می‌کند؛ عضوِ تازه نمی‌گذارد و چیدمان را عوض نمی‌کند.", "موتور بهینه‌سازی دلتا صرفاً ابعاد و آرماتور مقاطع موجود را اصلاح می‌کند و هیچ تغییری در چیدمان هندسی یا افزودن اعضای جدید اعمال نمی‌نماید.");
            return html;
        }

        /// <summary>
        /// Removes the report's html and body rules so that embedding its stylesheet does not
        /// restyle this page's own body and background.
        /// </summary>
        private static string ScopeOrigCss(string css)
        {
            if (string.IsNullOrWhiteSpace(css)) { return ""; }
            // Only a rule whose whole selector is html or body, at the start or right after a
            // closing brace, is dropped. The capture keeps that brace. Example: "body{margin:0}
            // .x{a:b}" becomes " .x{a:b}".
            return Regex.Replace(css, @"(?i)(^|\})\s*(html|body)\s*\{[^}]*\}", "$1");
        }

        /// <summary>
        /// Draws one bar per design in list order, scaled to the highest cost. With foundation
        /// costs present it draws two stacked segments.
        /// </summary>
        private static string BuildCostSvg(List<DeltaComparedDesign> designs, DeltaComparedDesign baseD)
        {
            bool hasFnd = designs.Any(d => d.FndCostM > 1e-4);
            // The top margin grows from 28 to 34 when the foundation legend is drawn. This gives a
            // plot height of 156 or 150 units in a 460 by 230 viewBox.
            double w = 460, h = 230, L = 48, R = 16, T = hasFnd ? 34 : 28, B = 46;
            double pw = w - L - R, ph = h - T - B;
            // An 18% headroom leaves space for the value and percentage labels above the tallest
            // bar. A maximum cost below 1 falls back to a scale of 100.
            double vmax = designs.Max(d => d.CostM) * 1.18;
            if (vmax < 1.0) { vmax = 100.0; }
            var sb = new StringBuilder();
            sb.Append("<svg viewBox='0 0 " + w + " " + h + "' style='width:100%;height:auto;direction:ltr'>");
            if (hasFnd)
            {
                sb.Append("<rect x='255' y='5' width='10' height='10' rx='2' fill='#475569'/><text x='270' y='13' font-size='9' fill='#334155' font-family='Tahoma'>روسازه</text>");
                sb.Append("<rect x='330' y='5' width='10' height='10' rx='2' fill='#0f766e'/><text x='345' y='13' font-size='9' fill='#334155' font-family='Tahoma'>فونداسیون (پی)</text>");
            }
            // Five gridlines, at 0, 25, 50, 75 and 100% of the scale, each labelled with its
            // rounded value.
            for (int gi = 0; gi <= 4; gi++)
            {
                double gv = vmax * gi / 4.0;
                double gy = T + ph - ph * (gi / 4.0);
                sb.Append("<line x1='" + F(L) + "' y1='" + F(gy) + "' x2='" + F(w - R) + "' y2='" + F(gy) + "' stroke='#e2e8f0' stroke-width='1'/>");
                sb.Append("<text x='" + F(L - 5) + "' y='" + F(gy + 3) + "' text-anchor='end' font-size='9.5' fill='#64748b' font-family='Consolas'>" + Math.Round(gv).ToString("0", CI) + "</text>");
            }
            // Each design gets an equal slot of the plot width. Example: plot width 460-48-16 =
            // 396; with 4 designs the slot is 99 and the bar is min(48, 55.44) = 48.
            double slot = pw / Math.Max(1, designs.Count);
            double barW = Math.Min(48.0, slot * 0.56);
            for (int i = 0; i < designs.Count; i++)
            {
                var d = designs[i];
                double cx = L + slot * (i + 0.5);
                // Bars are at least 2 units tall so a zero or tiny cost still shows a visible
                // stub.
                double bh = Math.Max(2.0, d.CostM / vmax * ph);
                double by = T + ph - bh;
                // The superstructure segment is drawn from the axis in the design's colour, and
                // the foundation segment sits on top of it. Example: scale 1416, plot height 150,
                // CostM 1200, superstructure 1000: total 127.1, superstructure 105.9, foundation
                // 21.2.
                if (hasFnd && d.FndCostM > 1e-4 && d.CostM > 1e-4)
                {
                    double superCost = d.SuperCostM > 1e-6 ? d.SuperCostM : Math.Max(0.0, d.CostM - d.FndCostM);
                    double superH = Math.Max(1.0, superCost / vmax * ph);
                    double fndH = Math.Max(1.0, bh - superH);
                    double superY = T + ph - superH;
                    sb.Append("<rect x='" + F(cx - barW / 2) + "' y='" + F(superY) + "' width='" + F(barW) + "' height='" + F(superH) + "' rx='3' fill='" + d.ColorHex + "'/>");
                    sb.Append("<rect x='" + F(cx - barW / 2) + "' y='" + F(by) + "' width='" + F(barW) + "' height='" + F(fndH) + "' rx='3' fill='#0f766e'/>");
                }
                else
                {
                    sb.Append("<rect x='" + F(cx - barW / 2) + "' y='" + F(by) + "' width='" + F(barW) + "' height='" + F(bh) + "' rx='5' fill='" + d.ColorHex + "'/>");
                }
                // The cost label sits 5 units above the bar top; the percentage below goes 11
                // units higher again.
                sb.Append("<text x='" + F(cx) + "' y='" + F(by - 5) + "' text-anchor='middle' font-size='10' font-weight='bold' fill='#0f172a' font-family='Consolas'>" + Math.Round(d.CostM).ToString("#,0", CI) + "</text>");
                // Every design after the first gets a percentage against the reference, with the
                // same minus-for-saving sign convention as the table.
                if (i > 0 && baseD.CostM > 1e-6)
                {
                    double p = (baseD.CostM - d.CostM) / baseD.CostM * 100.0;
                    sb.Append("<text x='" + F(cx) + "' y='" + F(by - 16) + "' text-anchor='middle' font-size='9' font-weight='bold' fill='" + (p >= 0 ? "#059669" : "#dc2626") + "' font-family='Consolas'>" + ((p >= 0 ? "-" : "+") + Math.Abs(p).ToString("0.0", CI) + "%") + "</text>");
                }
                sb.Append("<text x='" + F(cx) + "' y='" + F(T + ph + 16) + "' text-anchor='middle' font-size='9.5' fill='#334155' font-family='Tahoma'>" + Esc(ShortLabel(d)) + "</text>");
            }
            sb.Append("</svg>");
            return sb.ToString();
        }

        /// <summary>
        /// Draws paired bars per design, steel left of centre and concrete right, each scaled to
        /// its own maximum with 18% headroom.
        /// </summary>
        private static string BuildMaterialSvg(List<DeltaComparedDesign> designs)
        {
            double w = 460, h = 230, L = 42, R = 16, T = 26, B = 46;
            double pw = w - L - R, ph = h - T - B;
            double smax = Math.Max(1.0, designs.Max(d => d.Steel) * 1.18);
            double cmax = Math.Max(1.0, designs.Max(d => d.Conc) * 1.18);
            var sb = new StringBuilder();
            sb.Append("<svg viewBox='0 0 " + w + " " + h + "' style='width:100%;height:auto;direction:ltr'>");
            sb.Append("<rect x='250' y='5' width='10' height='10' rx='2' fill='#0284c7'/><text x='265' y='13' font-size='9.5' fill='#334155' font-family='Tahoma'>فولاد (تن)</text>");
            sb.Append("<rect x='340' y='5' width='10' height='10' rx='2' fill='#10b981'/><text x='355' y='13' font-size='9.5' fill='#334155' font-family='Tahoma'>بتن (m³)</text>");
            // Gridlines carry no value labels here, since the two series use different scales.
            for (int gi = 0; gi <= 4; gi++)
            {
                double gy = T + ph - ph * (gi / 4.0);
                sb.Append("<line x1='" + F(L) + "' y1='" + F(gy) + "' x2='" + F(w - R) + "' y2='" + F(gy) + "' stroke='#e2e8f0' stroke-width='1'/>");
            }
            double slot = pw / Math.Max(1, designs.Count);
            // Bars are narrower than in the cost chart so two fit per slot, each 2 units from the
            // slot centre.
            double barW = Math.Min(22.0, slot * 0.28);
            for (int i = 0; i < designs.Count; i++)
            {
                var d = designs[i];
                double cx = L + slot * (i + 0.5);
                double shh = Math.Max(2.0, d.Steel / smax * ph);
                // Both heights keep the 2-unit minimum, so a design with no concrete still shows a
                // stub.
                double chh = Math.Max(2.0, d.Conc / cmax * ph);
                sb.Append("<rect x='" + F(cx - barW - 2) + "' y='" + F(T + ph - shh) + "' width='" + F(barW) + "' height='" + F(shh) + "' rx='3' fill='#0284c7'/>");
                sb.Append("<text x='" + F(cx - barW / 2 - 2) + "' y='" + F(T + ph - shh - 4) + "' text-anchor='middle' font-size='8.5' fill='#0369a1' font-family='Consolas'>" + d.Steel.ToString("0.0", CI) + "</text>");
                sb.Append("<rect x='" + F(cx + 2) + "' y='" + F(T + ph - chh) + "' width='" + F(barW) + "' height='" + F(chh) + "' rx='3' fill='#10b981'/>");
                sb.Append("<text x='" + F(cx + barW / 2 + 2) + "' y='" + F(T + ph - chh - 4) + "' text-anchor='middle' font-size='8.5' fill='#047857' font-family='Consolas'>" + Math.Round(d.Conc).ToString("0", CI) + "</text>");
                sb.Append("<text x='" + F(cx) + "' y='" + F(T + ph + 16) + "' text-anchor='middle' font-size='9.5' fill='#334155' font-family='Tahoma'>" + Esc(ShortLabel(d)) + "</text>");
            }
            sb.Append("</svg>");
            return sb.ToString();
        }

        /// <summary>
        /// Draws one bar per design for steel weight, with gridline values in tonnes and an
        /// optional kg/m² label above each bar.
        /// </summary>
        private static string BuildSteelWeightSvg(List<DeltaComparedDesign> designs, bool hasKgM2)
        {
            double w = 460, h = 230, L = 46, R = 16, T = 28, B = 46;
            double pw = w - L - R, ph = h - T - B;
            // The scale floor of 1 keeps division safe when every design has zero steel.
            double smax = Math.Max(1.0, designs.Max(d => d.Steel) * 1.18);
            var sb = new StringBuilder();
            sb.Append("<svg viewBox='0 0 " + w + " " + h + "' style='width:100%;height:auto;direction:ltr'>");
            sb.Append("<rect x='300' y='5' width='10' height='10' rx='2' fill='#0284c7'/><text x='315' y='13' font-size='9.5' fill='#334155' font-family='Tahoma'>وزن فولاد (تن)</text>");
            for (int gi = 0; gi <= 4; gi++)
            {
                double gv = smax * gi / 4.0;
                double gy = T + ph - ph * (gi / 4.0);
                sb.Append("<line x1='" + F(L) + "' y1='" + F(gy) + "' x2='" + F(w - R) + "' y2='" + F(gy) + "' stroke='#e2e8f0' stroke-width='1'/>");
                sb.Append("<text x='" + F(L - 5) + "' y='" + F(gy + 3) + "' text-anchor='end' font-size='9' fill='#64748b' font-family='Consolas'>" + gv.ToString("0.0", CI) + "</text>");
            }
            double slot = pw / Math.Max(1, designs.Count);
            double barW = Math.Min(44.0, slot * 0.52);
            for (int i = 0; i < designs.Count; i++)
            {
                var d = designs[i];
                double cx = L + slot * (i + 0.5);
                double bh = Math.Max(2.0, d.Steel / smax * ph);
                double by = T + ph - bh;
                sb.Append("<rect x='" + F(cx - barW / 2) + "' y='" + F(by) + "' width='" + F(barW) + "' height='" + F(bh) + "' rx='5' fill='" + d.ColorHex + "'/>");
                sb.Append("<text x='" + F(cx) + "' y='" + F(by - 5) + "' text-anchor='middle' font-size='9.5' font-weight='bold' fill='#0f172a' font-family='Consolas'>" + d.Steel.ToString("0.00", CI) + " t</text>");
                // The per-area label is drawn only for designs with a positive value, even when
                // others have one.
                if (hasKgM2 && d.KgPerM2 > 1e-4)
                {
                    sb.Append("<text x='" + F(cx) + "' y='" + F(by - 16) + "' text-anchor='middle' font-size='8.5' fill='#0369a1' font-family='Consolas'>" + d.KgPerM2.ToString("0.0", CI) + " kg/m²</text>");
                }
                sb.Append("<text x='" + F(cx) + "' y='" + F(T + ph + 16) + "' text-anchor='middle' font-size='9.5' fill='#334155' font-family='Tahoma'>" + Esc(ShortLabel(d)) + "</text>");
            }
            sb.Append("</svg>");
            return sb.ToString();
        }

        /// <summary>
        /// Draws six metric groups with one bar per design in each, on a fixed 0 to 1.65 scale with
        /// a dashed limit line at 1.00.
        /// </summary>
        private static string BuildControlsSvg(List<DeltaComparedDesign> designs, bool isSteel = false)
        {
            double w = 920, h = 250, L = 46, R = 18, T = 32, B = 40;
            double pw = w - L - R, ph = h - T - B;
            // The scale is fixed rather than data-driven, so ratios from different reports share
            // one visual scale.
            double vmax = 1.65;
            // Each entry pairs an axis label with a selector. The steel set swaps in compactness,
            // which falls back to Rho, and deflection in place of the concrete set's reinforcement
            // and torsion checks.
            Tuple<string, Func<DeltaComparedDesign, double>>[] metrics = isSteel
                ? new[] {
                    Tuple.Create<string, Func<DeltaComparedDesign, double>>("PMM اعضا", d => d.Pmm),
                    Tuple.Create<string, Func<DeltaComparedDesign, double>>("دریفت ۲۸۰۰", d => d.Drift),
                    Tuple.Create<string, Func<DeltaComparedDesign, double>>("SCWB", d => d.Scwb),
                    Tuple.Create<string, Func<DeltaComparedDesign, double>>("چشمه اتصال", d => d.Js),
                    Tuple.Create<string, Func<DeltaComparedDesign, double>>("فشردگی", d => d.Compact > 1e-4 ? d.Compact : d.Rho),
                    Tuple.Create<string, Func<DeltaComparedDesign, double>>("خیز تیر", d => d.Defl)
                }
                : new[] {
                    Tuple.Create<string, Func<DeltaComparedDesign, double>>("PMM ستون", d => d.Pmm),
                    Tuple.Create<string, Func<DeltaComparedDesign, double>>("دریفت", d => d.Drift),
                    Tuple.Create<string, Func<DeltaComparedDesign, double>>("SCWB", d => d.Scwb),
                    Tuple.Create<string, Func<DeltaComparedDesign, double>>("برش چشمه", d => d.Js),
                    Tuple.Create<string, Func<DeltaComparedDesign, double>>("آرماتور تیر", d => d.Rho),
                    Tuple.Create<string, Func<DeltaComparedDesign, double>>("پیچش TIR", d => d.Tir)
                };
            var sb = new StringBuilder();
            sb.Append("<svg viewBox='0 0 " + w + " " + h + "' style='width:100%;height:auto;direction:ltr'>");
            // The legend advances 118 units per design along one line starting at the left margin.
            double legX = L;
            foreach (var d in designs)
            {
                sb.Append("<rect x='" + F(legX) + "' y='6' width='12' height='10' rx='3' fill='" + d.ColorHex + "'/>");
                sb.Append("<text x='" + F(legX + 16) + "' y='14' font-size='10' fill='#1e293b' font-family='Tahoma'>" + Esc(ShortLabel(d)) + "</text>");
                legX += 118;
            }
            for (int gi = 0; gi <= 4; gi++)
            {
                double gv = vmax * gi / 4.0;
                double gy = T + ph - ph * (gv / vmax);
                sb.Append("<line x1='" + F(L) + "' y1='" + F(gy) + "' x2='" + F(w - R) + "' y2='" + F(gy) + "' stroke='#e2e8f0' stroke-width='1'/>");
                sb.Append("<text x='" + F(L - 6) + "' y='" + F(gy + 3) + "' text-anchor='end' font-size='9.5' fill='#64748b' font-family='Consolas'>" + gv.ToString("0.00", CI) + "</text>");
            }
            // The limit line's height is 1/1.65 of the plot. Example: plot height 250-32-40 = 178,
            // so the line sits 107.9 above the axis, at y 102.1.
            double limY = T + ph - ph * (1.0 / vmax);
            sb.Append("<line x1='" + F(L) + "' y1='" + F(limY) + "' x2='" + F(w - R) + "' y2='" + F(limY) + "' stroke='#ef4444' stroke-width='1.6' stroke-dasharray='5,4'/>");
            sb.Append("<text x='" + F(w - R) + "' y='" + F(limY - 4) + "' text-anchor='end' font-size='9.5' font-weight='bold' fill='#dc2626' font-family='Consolas'>Limit 1.00</text>");
            // Example: plot width 920-46-18 = 856, six groups of 142.67 each; with 3 designs the
            // bar is min(24, 142.67*0.72/3 = 34.24) = 24.
            double groupW = pw / metrics.Length;
            double barW = Math.Min(24.0, groupW * 0.72 / Math.Max(1, designs.Count));
            for (int mi = 0; mi < metrics.Length; mi++)
            {
                // Offsets the group's bars so their combined width is centred in the group.
                double start = L + groupW * mi + (groupW - barW * designs.Count) * 0.5;
                for (int di = 0; di < designs.Count; di++)
                {
                    // Values are clamped to 0 to 1.65. A ratio of 2.10 draws at full height and
                    // its label also reads 1.65, since the label uses the clamped value.
                    double v = Math.Min(vmax, Math.Max(0.0, metrics[mi].Item2(designs[di])));
                    double bh = v / vmax * ph;
                    double x = start + di * barW;
                    double y = T + ph - bh;
                    // Each bar is 2 units narrower than its slot, with a 4-unit minimum width and
                    // 1-unit minimum height, leaving a gap between neighbouring designs.
                    sb.Append("<rect x='" + F(x + 1) + "' y='" + F(y) + "' width='" + F(Math.Max(4.0, barW - 2.0)) + "' height='" + F(Math.Max(1.0, bh)) + "' rx='3' fill='" + designs[di].ColorHex + "'/>");
                    // Values of 0.01 or less get no label, keeping empty controls free of "0.00"
                    // text.
                    if (v > 0.01)
                    {
                        sb.Append("<text x='" + F(x + barW * 0.5) + "' y='" + F(y - 3) + "' text-anchor='middle' font-size='8' fill='#334155' font-family='Consolas'>" + v.ToString("0.00", CI) + "</text>");
                    }
                }
                sb.Append("<text x='" + F(L + groupW * (mi + 0.5)) + "' y='" + F(T + ph + 18) + "' text-anchor='middle' font-size='10.5' font-weight='bold' fill='#0f172a' font-family='Tahoma'>" + Esc(metrics[mi].Item1) + "</text>");
            }
            sb.Append("</svg>");
            return sb.ToString();
        }

        /// <summary>
        /// Prints an existing HTML page to PDF through a headless browser. Returns true only when a
        /// PDF larger than 1 KB exists afterwards.
        /// </summary>
        public static bool WritePdfFromHtml(string htmlPath, string pdfPath)
        {
            // There is no fallback renderer: a missing page or missing browser returns false at
            // once.
            if (string.IsNullOrWhiteSpace(htmlPath) || !File.Exists(htmlPath)) { return false; }
            string browser = FindBrowserExe();
            if (string.IsNullOrWhiteSpace(browser)) { return false; }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(pdfPath));
                // An old PDF is deleted first, so the existence check at the end cannot pass on a
                // file from an earlier run.
                if (File.Exists(pdfPath)) { File.Delete(pdfPath); }
                // The browser is given an absolute file URI, so a relative htmlPath still
                // resolves.
                string uri = new Uri(Path.GetFullPath(htmlPath)).AbsoluteUri;
                // The disabled header and footer keep the browser's own URL and page-number lines
                // off the output, leaving the page's @page margins.
                var psi = new ProcessStartInfo(browser,
                    "--headless --disable-gpu --no-pdf-header-footer --print-to-pdf=\"" + Path.GetFullPath(pdfPath) + "\" \"" + uri + "\"");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                // Waits up to 30 seconds; if the browser is still running, the method goes on to
                // check for the file anyway.
                using (var p = Process.Start(psi)) { p.WaitForExit(30000); }
                // The 1024-byte threshold treats a tiny or empty output as failure.
                return File.Exists(pdfPath) && new FileInfo(pdfPath).Length > 1024;
            }
            catch { return false; }
        }
        /// <summary>
        /// Checks four fixed install paths in order and returns the first that exists. Null means
        /// no PDF can be made on this machine.
        /// </summary>
        private static string FindBrowserExe()
        {
            string[] candidates = {
                @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
                @"C:\Program Files\Microsoft\Edge\Application\msedge.exe",
                @"C:\Program Files\Google\Chrome\Application\chrome.exe",
                @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe"
            };
            foreach (var c in candidates) { if (File.Exists(c)) { return c; } }
            return null;
        }

        // ========================= ورد =========================
        public static void WriteWord(string docxPath, string modelName, string modeTitle,
            double concPriceM3, double steelPriceKg, List<DeltaComparedDesign> designs,
            string originalGoldReportPath = null, bool isSteel = false)
        {
            // Like WriteHtml, a null or empty list writes nothing and leaves any existing file
            // alone.
            if (designs == null || designs.Count == 0) { return; }

            var baseD = designs[0];
            bool current_isSteel = isSteel || (concPriceM3 <= 0.0 && designs.All(d => d.Conc <= 1e-6));
            // The same steel inference and kg/m² rule as WriteHtml keep the two formats' layouts
            // consistent.
            bool hasKgM2 = current_isSteel && designs.Any(d => d.KgPerM2 > 1e-4);

            Directory.CreateDirectory(Path.GetDirectoryName(docxPath));
            // ZipFile.Open in Create mode will not overwrite an existing file, so the old document
            // is removed first.
            if (File.Exists(docxPath)) { File.Delete(docxPath); }

            // Collects body XML only: paragraphs and tables appended by the helpers below, later
            // wrapped in the document element.
            var sb = new StringBuilder();
            // بنر اصلی گزارش (BiDi باز، فونت فارسی یکنواخت)
            AddBanner(sb,
                current_isSteel ? "گزارش جامع و مقایسه‌ای بهینه‌سازی هوشمند سازه فولادی" : "گزارش جامع و مقایسه‌ای بهینه‌سازی هوشمند سازه",
                "مدل: " + modelName + "   |   روش: " + modeTitle + "   |   تاریخ: " + DateTime.Now.ToString("yyyy/MM/dd HH:mm", CI),
                current_isSteel ? ("نرخ مبنا: فولاد ساختمانی " + Math.Round(steelPriceKg).ToString("#,0", CI) + " تومان/کیلوگرم") : ("نرخ مبنا: بتن " + Math.Round(concPriceM3).ToString("#,0", CI) + " تومان/مترمکعب  ·  فولاد " + Math.Round(steelPriceKg).ToString("#,0", CI) + " تومان/کیلوگرم")
            );

            AddHeading(sb, "۱. جدول جامع مقایسهٔ همهٔ طرح‌ها (مدل اولیه، طرح طلایی و طرح‌های جایگزین‌شده)");
            var table = new List<string[]>();
            // Each header variant has exactly ten columns. The steel layout with kg/m² drops the
            // panel-zone column to stay at ten, and each row below must follow its header's order.
            if (current_isSteel)
            {
                if (hasKgM2)
                {
                    table.Add(new[] { "طرح", "هزینه (م.ت)", "صرفه‌جویی", "وزن فولاد (تن)", "kg/m²", "PMM", "دریفت", "SCWB", "فشردگی", "وضعیت" });
                }
                else
                {
                    table.Add(new[] { "طرح", "هزینه (م.ت)", "صرفه‌جویی", "وزن فولاد (تن)", "PMM", "دریفت", "SCWB", "چشمه اتصال", "فشردگی", "وضعیت" });
                }
            }
            else
            {
                table.Add(new[] { "طرح", "هزینه (م.ت)", "صرفه‌جویی", "فولاد (تن)", "بتن (m³)", "PMM", "دریفت", "SCWB", "برش چشمه", "وضعیت" });
            }
            foreach (var d in designs)
            {
                double saveM = baseD.CostM - d.CostM;
                double pct = baseD.CostM > 1e-6 ? (saveM / baseD.CostM * 100.0) : 0.0;
                // A saving shows its percentage and amount; an increase shows only the percentage.
                // Example: reference 1000, design 1100 gives "10.0%" with the increase wording.
                string saveCell = d.Key == "baseline" ? "مبنا" : (saveM >= 0 ? (Math.Abs(pct).ToString("0.0", CI) + "% کاهش (" + Math.Round(saveM).ToString("#,0", CI) + " م.ت)") : (Math.Abs(pct).ToString("0.0", CI) + "% افزایش"));
                if (current_isSteel)
                {
                    double compactVal = d.Compact > 1e-4 ? d.Compact : d.Rho;
                    string compactCell = compactVal > 1e-4 ? compactVal.ToString("0.00", CI) : "—";
                    string scwbCell = d.Scwb > 1e-4 ? d.Scwb.ToString("0.00", CI) : "—";
                    string jsCell = d.Js > 1e-4 ? d.Js.ToString("0.00", CI) : "—";
                    if (hasKgM2)
                    {
                        // The status cell mirrors the HTML badge: a reference label for Key
                        // "baseline", otherwise pass or review by Feasible.
                        table.Add(new[] { d.Title, Math.Round(d.CostM).ToString("#,0", CI), saveCell, d.Steel.ToString("0.00", CI), d.KgPerM2 > 1e-4 ? d.KgPerM2.ToString("0.0", CI) : "—", d.Pmm.ToString("0.00", CI), (d.Drift > 1e-4 ? d.Drift.ToString("0.00", CI) : "—"), scwbCell, compactCell, (d.Key == "baseline" ? "مبنا" : (d.Feasible ? "تأیید ✓" : "بررسی")) });
                    }
                    else
                    {
                        table.Add(new[] { d.Title, Math.Round(d.CostM).ToString("#,0", CI), saveCell, d.Steel.ToString("0.00", CI), d.Pmm.ToString("0.00", CI), (d.Drift > 1e-4 ? d.Drift.ToString("0.00", CI) : "—"), scwbCell, jsCell, compactCell, (d.Key == "baseline" ? "مبنا" : (d.Feasible ? "تأیید ✓" : "بررسی")) });
                    }
                }
                else
                {
                    // The concrete row prints all control values numerically, as in the HTML
                    // concrete table.
                    table.Add(new[] { d.Title, Math.Round(d.CostM).ToString("#,0", CI), saveCell, d.Steel.ToString("0.00", CI), d.Conc.ToString("0.0", CI), d.Pmm.ToString("0.00", CI), (d.Drift > 1e-4 ? d.Drift.ToString("0.00", CI) : "—"), d.Scwb.ToString("0.00", CI), d.Js.ToString("0.00", CI), (d.Key == "baseline" ? "مبنا" : (d.Feasible ? "تأیید ✓" : "بررسی")) });
                }
            }
            AddTable(sb, table);

            // عین جدول‌های گزارش HTML طرح طلایی
            if (!string.IsNullOrWhiteSpace(originalGoldReportPath) && File.Exists(originalGoldReportPath))
            {
                try
                {
                    string origHtml = File.ReadAllText(originalGoldReportPath, Encoding.UTF8);
                    // Each extracted table is placed under the last h2 or h3 heading found before
                    // it in the report.
                    var tables = ExtractOriginalHtmlTables(origHtml);
                    foreach (var t in tables)
                    {
                        AddHeading(sb, t.Item1);
                        AddTable(sb, t.Item2);
                    }
                }
                catch { }
            }

            // فهرست تغییرات هر گام
            foreach (var d in designs.Where(x => x.Key != "baseline" && !string.IsNullOrWhiteSpace(x.ChangesCsvPath) && File.Exists(x.ChangesCsvPath)))
            {
                // Unlike the HTML writer, designs with an embedded report are not skipped here,
                // and the list stops at 180 rows with no remainder line.
                var rows = ParseChanges(d.ChangesCsvPath);
                AddHeading(sb, "مقاطع تغییریافته در «" + d.Title + "» (" + rows.Count + " مورد)");
                if (rows.Count > 0)
                {
                    // The last header depends on the layout; the columns are running number, kind,
                    // member id and new size.
                    var rows2 = new List<string[]> { new[] { "ردیف", "نوع عضو", "شناسه عضو", (current_isSteel ? "مقطع / پروفیل جدید" : "مقطع و آرماتور جدید") } };
                    int row_num = 1;
                    foreach (var r in rows.Take(180))
                    {
                        rows2.Add(new[] { row_num.ToString(CI), r[0], r[1], r[2] });
                        row_num++;
                    }
                    AddTable(sb, rows2);
                }
            }

            // Wraps the body in a document element and closes it with one section: A4 page size in
            // twips (11906 by 16838), narrow margins, and right-to-left section direction.
            string docXml =
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" +
                sb.ToString() +
                "<w:sectPr><w:pgSz w:w=\"11906\" w:h=\"16838\"/><w:pgMar w:top=\"780\" w:right=\"720\" w:bottom=\"780\" w:left=\"720\"/><w:bidi/></w:sectPr>" +
                "</w:body></w:document>";

            // The content types map .rels and .xml parts and override document.xml as the main
            // document. The package holds only these three parts, so all formatting is inline in
            // paragraphs and runs.
            string contentTypes =
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>" +
                "</Types>";
            // The root relationship points the package at word/document.xml as the office
            // document.
            string rootRels =
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/>" +
                "</Relationships>";
            // The archive is disposed at the end of this block, which writes the central directory
            // and makes the file a valid zip.
            using (var zip = System.IO.Compression.ZipFile.Open(docxPath, System.IO.Compression.ZipArchiveMode.Create))
            {
                WriteZipEntry(zip, "[Content_Types].xml", contentTypes);
                WriteZipEntry(zip, "_rels/.rels", rootRels);
                WriteZipEntry(zip, "word/document.xml", docXml);
            }
        }

        /// <summary>استخراج عنوان‌ها (h2/h3) و جدول‌های HTML گزارش طرح طلایی برای بازتاب در ورد</summary>
        private static List<Tuple<string, List<string[]>>> ExtractOriginalHtmlTables(string html)
        {
            var result = new List<Tuple<string, List<string[]>>>();
            // The alternation walks headings and tables in document order: group 1 is a heading's
            // content, group 2 a table's content.
            var blocks = Regex.Matches(html, @"<h[23][^>]*>([\s\S]*?)</h[23]>|<table[^>]*>([\s\S]*?)</table>", RegexOptions.IgnoreCase);
            // A table that appears before any h2 or h3 uses this default heading.
            string lastHeading = "جزئیات گزارش طرح طلایی";
            foreach (Match b in blocks)
            {
                if (b.Groups[1].Success)
                {
                    // A heading replaces the running title used for every later table until the
                    // next heading.
                    lastHeading = CleanHtmlText(b.Groups[1].Value);
                }
                else if (b.Groups[2].Success)
                {
                    var rows = new List<string[]>();
                    var trs = Regex.Matches(b.Groups[2].Value, @"<tr[^>]*>([\s\S]*?)</tr>", RegexOptions.IgnoreCase);
                    foreach (Match tr in trs)
                    {
                        var cells = new List<string>();
                        // Header and data cells are read alike, so a header row becomes an
                        // ordinary first row, which AddTable then styles as the header.
                        var tds = Regex.Matches(tr.Groups[1].Value, @"<t[hd][^>]*>([\s\S]*?)</t[hd]>", RegexOptions.IgnoreCase);
                        foreach (Match td in tds)
                        {
                            cells.Add(CleanHtmlText(td.Groups[1].Value));
                        }
                        // Rows with no cells are dropped, so colspan-only spacer rows without td
                        // or th content do not add empty rows.
                        if (cells.Count > 0) { rows.Add(cells.ToArray()); }
                    }
                    // A table needs at least two rows and at most ten cells in its first row.
                    // Single-row and very wide tables are left out.
                    if (rows.Count >= 2 && rows[0].Length <= 10)
                    {
                        result.Add(Tuple.Create(lastHeading, rows));
                    }
                }
            }
            return result;
        }

        private static string CleanHtmlText(string s)
        {
            if (string.IsNullOrEmpty(s)) { return ""; }
            // Tags become spaces so the words of adjacent elements do not run together. Entities
            // are decoded only after the tags are gone, so an encoded "&lt;b&gt;" stays as visible
            // text.
            string t = Regex.Replace(s, "<[^>]+>", " ");
            t = WebUtility.HtmlDecode(t);
            // Runs of whitespace, including the spaces left by removed tags, collapse to single
            // spaces and the ends are trimmed.
            return Regex.Replace(t, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Writes each part as UTF-8 without a byte order mark.
        /// </summary>
        private static void WriteZipEntry(System.IO.Compression.ZipArchive zip, string name, string content)
        {
            var entry = zip.CreateEntry(name, System.IO.Compression.CompressionLevel.Optimal);
            using (var st = entry.Open())
            using (var sw = new StreamWriter(st, new UTF8Encoding(false))) { sw.Write(content); }
        }

        // بنر ابتدایی گزارش ورد
        private static void AddBanner(StringBuilder sb, string title, string sub1, string sub2)
        {
            // The banner is a one-cell, full-width table (5000 in fiftieths of a percent means
            // 100%) with a dark fill. Its three lines shrink in size and lighten in colour.
            sb.Append("<w:tbl><w:tblPr><w:bidiVisual/><w:tblW w:w=\"5000\" w:type=\"pct\"/>");
            sb.Append("<w:tblCellMar><w:top w:w=\"140\" w:type=\"dxa\"/><w:bottom w:w=\"140\" w:type=\"dxa\"/><w:left w:w=\"180\" w:type=\"dxa\"/><w:right w:w=\"180\" w:type=\"dxa\"/></w:tblCellMar></w:tblPr>");
            sb.Append("<w:tr><w:tc><w:tcPr><w:shd w:val=\"clear\" w:color=\"auto\" w:fill=\"0F172A\"/></w:tcPr>");
            AddMixedPara(sb, title, true, 28, "FFFFFF", "right");
            AddMixedPara(sb, sub1, false, 18, "CBD5E1", "right");
            AddMixedPara(sb, sub2, false, 17, "94A3B8", "right");
            sb.Append("</w:tc></w:tr></w:tbl>");
            // An empty paragraph spaces the banner from the first heading. AppendMixedRuns adds no
            // run for empty text, so the paragraph has only its properties.
            AddMixedPara(sb, "", false, 10, "0F172A", "right");
        }

        /// <summary>
        /// Headings are right-aligned, right-to-left paragraphs at 11 pt bold, with a thin blue
        /// bottom border.
        /// </summary>
        private static void AddHeading(StringBuilder sb, string text)
        {
            sb.Append("<w:p><w:pPr><w:bidi/><w:jc w:val=\"right\"/><w:spacing w:before=\"180\" w:after=\"90\"/>");
            sb.Append("<w:pBdr><w:bottom w:val=\"single\" w:sz=\"6\" w:space=\"4\" w:color=\"0284C7\"/></w:pBdr></w:pPr>");
            AppendMixedRuns(sb, text, true, 22, "0F172A");
            sb.Append("</w:p>");
        }

        /// <summary>
        /// Sizes are in half-points, so 28 gives 14 pt; jc is placed unescaped as the alignment
        /// value.
        /// </summary>
        private static void AddMixedPara(StringBuilder sb, string text, bool bold, int halfPt, string hexColor, string jc)
        {
            sb.Append("<w:p><w:pPr><w:bidi/><w:jc w:val=\"" + jc + "\"/><w:spacing w:before=\"30\" w:after=\"50\"/></w:pPr>");
            AppendMixedRuns(sb, text, bold, halfPt, hexColor);
            sb.Append("</w:p>");
        }

        private static void AppendMixedRuns(StringBuilder sb, string text, bool bold, int halfPt, string hexColor)
        {
            if (string.IsNullOrEmpty(text)) { return; }
            // Text with no Arabic-block characters goes out as a single left-to-right run.
            if (!HasRtl(text))
            {
                AppendRun(sb, text, false, bold, halfPt, hexColor);
                return;
            }
            // Splits mixed text into Latin-and-digit spans and other spans. Example: "PMM 0.95
            // ستون" yields "PMM 0.95" and " ستون": the first span ends on its last letter or
            // digit, so the space joins the RTL span.
            var matches = Regex.Matches(text, @"([A-Za-z0-9][A-Za-z0-9\.,:%×x/\-\+\(\)\s]*[A-Za-z0-9%\)]|[A-Za-z0-9%]+)|([^A-Za-z0-9]+)");
            foreach (Match m in matches)
            {
                string seg = m.Value;
                if (string.IsNullOrEmpty(seg)) { continue; }
                bool rtl = HasRtl(seg);
                // Each span is checked on its own, so a span of only spaces or punctuation becomes
                // a left-to-right run.
                AppendRun(sb, seg, rtl, bold, halfPt, hexColor);
            }
        }

        /// <summary>
        /// RTL runs use one font for every script slot; LTR runs use a monospace font for Latin and
        /// keep the same complex-script font.
        /// </summary>
        private static void AppendRun(StringBuilder sb, string seg, bool rtl, bool bold, int halfPt, string hexColor)
        {
            sb.Append("<w:r><w:rPr>");
            sb.Append("<w:rFonts w:ascii=\"" + (rtl ? "Tahoma" : "Consolas") + "\" w:hAnsi=\"" + (rtl ? "Tahoma" : "Consolas") + "\" w:cs=\"Tahoma\"/>");
            if (bold) { sb.Append("<w:b/><w:bCs/>"); }
            sb.Append("<w:color w:val=\"" + hexColor + "\"/>");
            sb.Append("<w:sz w:val=\"" + halfPt + "\"/><w:szCs w:val=\"" + halfPt + "\"/>");
            if (rtl) { sb.Append("<w:rtl/>"); }
            // Preserve keeps the leading and trailing spaces that the splitter leaves on segments.
            sb.Append("</w:rPr><w:t xml:space=\"preserve\">" + XmlEsc(seg) + "</w:t></w:r>");
        }

        /// <summary>
        /// Returns true on the first character in U+0600 to U+06FF, the Arabic block, which covers
        /// Persian letters and Persian digits. Text in Persian digits alone therefore counts as
        /// RTL.
        /// </summary>
        private static bool HasRtl(string s)
        {
            if (string.IsNullOrEmpty(s)) { return false; }
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch >= 0x0600 && ch <= 0x06FF) { return true; }
            }
            return false;
        }

        /// <summary>
        /// The first row is treated as the header and every later row as data. Rows may have
        /// different lengths; each row emits only its own cells.
        /// </summary>
        private static void AddTable(StringBuilder sb, List<string[]> rows)
        {
            sb.Append("<w:tbl><w:tblPr><w:bidiVisual/><w:tblW w:w=\"5000\" w:type=\"pct\"/>");
            sb.Append("<w:tblCellMar><w:top w:w=\"75\" w:type=\"dxa\"/><w:bottom w:w=\"75\" w:type=\"dxa\"/><w:left w:w=\"85\" w:type=\"dxa\"/><w:right w:w=\"85\" w:type=\"dxa\"/></w:tblCellMar>");
            sb.Append("<w:tblBorders><w:top w:val=\"single\" w:sz=\"6\" w:color=\"94A3B8\"/><w:bottom w:val=\"single\" w:sz=\"6\" w:color=\"94A3B8\"/><w:insideH w:val=\"single\" w:sz=\"4\" w:color=\"E2E8F0\"/><w:insideV w:val=\"single\" w:sz=\"4\" w:color=\"E2E8F0\"/><w:left w:val=\"single\" w:sz=\"4\" w:color=\"CBD5E1\"/><w:right w:val=\"single\" w:sz=\"4\" w:color=\"CBD5E1\"/></w:tblBorders></w:tblPr>");
            for (int r = 0; r < rows.Count; r++)
            {
                bool head = (r == 0);
                // The header is dark with white text, and data rows alternate shading starting
                // from row 2.
                string fill = head ? "1E293B" : ((r % 2 == 0) ? "F8FAFC" : "FFFFFF");
                string color = head ? "FFFFFF" : "0F172A";
                sb.Append("<w:tr>");
                // Marks the first row to repeat at the top of each page when a table spans pages.
                if (head) { sb.Append("<w:trPr><w:tblHeader/></w:trPr>"); }
                for (int c = 0; c < rows[r].Length; c++)
                {
                    string cell = rows[r][c] ?? "";
                    bool rtl = HasRtl(cell);
                    sb.Append("<w:tc><w:tcPr><w:shd w:val=\"clear\" w:color=\"auto\" w:fill=\"" + fill + "\"/>");
                    sb.Append("<w:vAlign w:val=\"center\"/></w:tcPr><w:p><w:pPr>");
                    // ستون اول ردیف‌های غیرعنوان با متن فارسی راست‌چین نمایش داده می‌شود
                    if (rtl) { sb.Append("<w:bidi/>"); }
                    sb.Append("<w:jc w:val=\"" + (!head && c == 0 && rtl ? "right" : "center") + "\"/><w:spacing w:before=\"20\" w:after=\"20\"/></w:pPr>");
                    // Header cells are bold at 8.5 pt; data cells are regular at 8 pt.
                    AppendMixedRuns(sb, cell, head, head ? 17 : 16, color);
                    sb.Append("</w:p></w:tc>");
                }
                sb.Append("</w:tr>");
            }
            sb.Append("</w:tbl>");
        }

        /// <summary>
        /// Reads a change list whose first field names the record kind. Unknown kinds, comment
        /// lines and rows with fewer than three fields are ignored. Any failure returns the rows
        /// gathered so far, which is an empty list if the file cannot be read.
        /// </summary>
        private static List<string[]> ParseChanges(string csvPath)
        {
            var rows = new List<string[]>();
            try
            {
                foreach (var raw in File.ReadAllLines(csvPath))
                {
                    string line = (raw ?? "").Trim();
                    if (line.Length == 0 || line.StartsWith("#")) { continue; }
                    // A plain comma split with trimmed fields, so a quoted field containing a
                    // comma would be divided.
                    string[] p = line.Split(',').Select(x => x.Trim()).ToArray();
                    if (p.Length < 3) { continue; }
                    // A frame record with four or more fields is a concrete member. The fifth
                    // field "col" marks a column; otherwise it is labelled a beam.
                    if (p[0] == "frame" && p.Length >= 4)
                    {
                        double a, b;
                        // Two numeric dimensions are scaled by 100 and rounded. Example: 0.4 and
                        // 0.6 give "40×60 cm". If either field does not parse, the raw text is
                        // joined instead.
                        string size = double.TryParse(p[2], System.Globalization.NumberStyles.Float, CI, out a) && double.TryParse(p[3], System.Globalization.NumberStyles.Float, CI, out b)
                            ? (Math.Round(a * 100).ToString() + "×" + Math.Round(b * 100).ToString() + " cm")
                            : (p[2] + "×" + p[3]);
                        // Columns with nine or more fields get the extra three fields appended in
                        // parentheses after the size.
                        if (p.Length >= 9 && p[4] == "col") { size += " (" + p[5] + "×" + p[6] + " " + p[7] + ")"; }
                        rows.Add(new[] { p.Length >= 5 && p[4] == "col" ? "ستون" : "تیر", p[1], size });
                    }
                    else if ((p[0] == "frame" || p[0] == "steel" || p[0] == "section") && p.Length == 3)
                    {
                        rows.Add(new[] { "عضو فولادی", p[1], p[2] });
                    }
                    else if (p[0] == "area")
                    {
                        // Area records are listed as shear walls, with the id and new value passed
                        // through unchanged.
                        rows.Add(new[] { "دیوار برشی", p[1], p[2] });
                    }
                    else if (p[0] == "jmod")
                    {
                        // jmod records are listed as the torsion J modifier change.
                        rows.Add(new[] { "ضریب پیچش J", p[1], p[2] });
                    }
                }
            }
            catch { }
            return rows;
        }

        /// <summary>
        /// Chart labels use "baseline" and "gold" Keys; every other design is labelled by its step
        /// number.
        /// </summary>
        private static string ShortLabel(DeltaComparedDesign d)
        {
            if (d.Key == "baseline") { return "فایل اولیه"; }
            if (d.Key == "gold") { return "طرح طلایی"; }
            return "گام " + d.StepNumber;
        }

        /// <summary>
        /// Prints at most one decimal with a dot: 97.5 gives "97.5", 48.0 gives "48".
        /// </summary>
        private static string F(double v) { return v.ToString("0.#", CI); }
        /// <summary>
        /// HTML-encodes text for element content and single-quoted attributes; null becomes an
        /// empty string.
        /// </summary>
        private static string Esc(string s) { return WebUtility.HtmlEncode(s ?? ""); }
        /// <summary>
        /// The ampersand is replaced first so the entities added by the later replacements are not
        /// escaped again.
        /// </summary>
        private static string XmlEsc(string s) { return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;"); }
    }
}
