/*
 * Turns a list of per-joint panel zone results into a report. It first counts the joints that need
 * doubler plates and continuity plates and finds the largest required doubler thickness, then
 * derives one overall status from those counts. It then writes the headline, the indicator cards,
 * a code-basis section with the capacity and minimum-thickness formulas, and a results table. The
 * results must already be computed by the caller, and upgradedCount is only displayed, never
 * checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// Builds the "Panel Zone Check + Continuity/Doubler Plate" report.
/// </summary>
public static class PanelZoneReport
{
    public static void Build(ControlResult output, PanelZoneSettings settings, List<PanelZoneJointResult> results, int upgradedCount)
    {
        Report report = output.BeginReport();

        int doublerCount = results.Count(r => r.NeedsDoubler);
        int continuityCount = results.Count(r => r.NeedsContinuity);
        // DefaultIfEmpty(0) keeps Max from throwing when results is empty, so maxDoubler becomes 0
        // and the indicator below shows a dash instead of a thickness.
        double maxDoubler = results.Select(r => r.RequiredDoublerMm).DefaultIfEmpty(0).Max();

        // The status is pass only when no joint needs either plate, and fail only when
        // auto-upgrade is enabled and doublers are still needed. For example, 0 doublers with 2
        // continuity plates gives warning, and 3 doublers with auto-upgrade off also gives
        // warning.
        string status = doublerCount == 0 && continuityCount == 0 ? "pass" : (settings.AutoUpgradeColumnIfNoDoubler && doublerCount > 0 ? "fail" : "warning");
        // The headline depends on doublerCount alone, so the all-clear sentence is chosen whenever
        // no doubler is needed, even if continuity plates are.
        string headline = doublerCount == 0 ? "تمامی چشمه‌های اتصال بدون نیاز به ورق مضاعف جوابگو هستند."
            : $"{doublerCount} اتصال نیازمند ورق مضاعف (حداکثر ضخامت {maxDoubler:F0} میلی‌متر) و {continuityCount} اتصال نیازمند ورق پیوستگی است.";

        report.SetSubtitle("مطابق بندهای ۱۰-۳-۳-۲-۶ و ۱۰-۲-۹ مبحث دهم مقررات ملی ساختمان");
        report.SetHeadline(headline, status);
        report.SummaryParagraph("برش طراحی چشمه اتصال (Vpz)، ظرفیت برشی چشمه اتصال (φRv)، حداقل ضخامت جان چشمه اتصال، ضخامت ورق مضاعف (Doubler Plate) و نیاز به ورق پیوستگی (Continuity Plate) برای تمامی اتصالات خمشی بررسی شد.");
        report.Indicator("نوع قاب", settings.FrameType, null);
        report.Indicator("اتصالات بررسی‌شده", results.Count.ToString(), null);
        report.Indicator("نیازمند ورق مضاعف", doublerCount.ToString(), doublerCount == 0 ? "pass" : "warning");
        report.Indicator("حداکثر ضخامت ورق مضاعف", maxDoubler > 0 ? maxDoubler.ToString("F0") + " mm" : "—", null);
        report.Indicator("نیازمند ورق پیوستگی", continuityCount.ToString(), continuityCount == 0 ? "pass" : "warning");
        report.Indicator("ستون‌های ارتقایافته", upgradedCount.ToString(), null);

        report.Section("مبانی آیین‌نامه‌ای", 1);
        report.Formula("φRv = φv × 0.60 × Fyc × dc × tw × (1 + 3·bcf·tcf² / (db·dc·tw))", "ظرفیت برشی چشمه اتصال برای Pr ≤ 0.75 Py (برای Pr > 0.75 Py در ضریب 1.9 - 1.2 Pr/Py ضرب می‌شود)");
        report.Formula("t ≥ (dz + wz) / 90", "حداقل ضخامت جان چشمه اتصال جهت جلوگیری از کمانش موضعی (مبحث ۱۰ بند ۱۰-۳-۳-۲-۶-۲)");
        report.Reference("منبع: مبحث دهم مقررات ملی ساختمان (ویرایش ۱۴۰۲)، بند ۱۰-۳-۳-۲-۶ و بند ۱۰-۲-۹ (ورق پیوستگی و ورق مضاعف).");
        report.EndSection();

        // With no results the whole table section is left out, while the indicators above still
        // show zero counts.
        if (results.Count > 0)
        {
            report.Section("جدول نتایج چشمه اتصال، ورق مضاعف و ورق پیوستگی", 1);
            var table = new ReportTable("خلاصه اتصالات چشمه اتصال فولادی", new[] { "طبقه", "گره", "جهت", "مقطع ستون", "Vpz (kN)", "φRv (kN)", "D/C", "ورق مضاعف", "ورق پیوستگی", "علت پیوستگی" });
            // The ten widths match the ten header columns in order.
            table.SetWidths(new[] { 2, 2, 1, 3, 2, 2, 1, 2, 2, 3 });
            // Only the first 80 results, in list order, become rows; any beyond that still count
            // in the indicators but do not appear in the table.
            foreach (var r in results.Take(80))
                table.AddRow(new object[] { r.Story ?? "—", r.JointId ?? "—", r.Direction, r.ColumnSection ?? "—", r.VpzKn.ToString("F1"), r.PhiRvKn.ToString("F1"), r.ShearDCR.ToString("F2"), r.NeedsDoubler ? $"PL{r.RequiredDoublerMm:F0}" : "ندارد", r.NeedsContinuity ? $"PL{r.RequiredContinuityMm:F0}" : "ندارد", r.ContinuityReason ?? "—" });
            report.Table(table);
            report.EndSection();
        }
    }
}
