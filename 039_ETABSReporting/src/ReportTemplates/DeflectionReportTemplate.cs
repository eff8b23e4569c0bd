/*
 * Builds a Persian StructuralReport for the minimum-depth deflection check, from a
 * DeflectionCheckResponse and DeflectionSettings. Two facts steer the status, the headline, the
 * indicators, the results paragraph and the conclusion note: whether any beam was checked, and
 * whether changes were allowed. The same branch order repeats in each of those places. Section 1
 * holds a fixed table of span divisors. Section 2 lists changed beams only when the response has
 * changes, and Build runs after the conclusion is closed.
 */
using ETABS.Models;

namespace ETABS.Reporting.ReportTemplates
{
    public static class DeflectionReportTemplate
    {
        /// <summary>
        /// response and settings are dereferenced unguarded. The counts ProcessedBeams,
        /// CheckedBeams, FailedBeams and ChangedBeams are printed as given, with no cross-checking
        /// between them.
        /// </summary>
        public static StructuralReport Build(DeflectionCheckResponse response, DeflectionSettings settings,
            string projectName = null, string etabsFileName = null)
        {
            // Zero checked beams overrides every other count. The status becomes Error, and the
            // headline and the conclusion take the nothing-checked branch even if FailedBeams is
            // non-zero.
            bool noCheckable = response.CheckedBeams == 0;

            // ACI 318-19 Table 9.3.1.1 — the simplified check looks only at member depth against
            // a minimum that depends on the member's end condition (L/16 for a simple span to L/8
            // for a cantilever). It only tells whether the deflection calculation may be skipped.
            // headline depends on ApplyChanges - "upgraded" only when modifications are actually
            // allowed; if they were off, the failures are flagged but the model stays untouched
            ReportStatus status = noCheckable ? ReportStatus.Error
                : response.FailedBeams > 0 ? (settings.ApplyChanges ? ReportStatus.Warning : ReportStatus.Error)
                : ReportStatus.Success;
            // Example: CheckedBeams 40, FailedBeams 5, ApplyChanges true and ChangedBeams 5 give
            // the upgraded headline, quoting 5 of 40, with Warning status. With ApplyChanges
            // false, the same counts give the rejected headline, quoting FailedBeams, with Error
            // status.
            string headline = noCheckable
                ? $"هیچ تیری کنترل نشد. از {response.ProcessedBeams} تیر مدل، هیچ‌کدام با لیبل‌های واردشده نخواند."
                : response.FailedBeams == 0
                    ? $"هر {response.CheckedBeams} تیر کنترل‌شده قبول است: ارتفاع مقطعشان از حداقل آیین‌نامه‌ای کمتر نیست."
                    : settings.ApplyChanges
                        ? $"تعداد {response.ChangedBeams} تیر از {response.CheckedBeams} تیر کنترل‌شده، به دلیل کمتر بودن ارتفاع مقطع از حداقل آیین‌نامه‌ای ارتقاء داده شد."
                        : $"تعداد {response.FailedBeams} تیر از {response.CheckedBeams} تیر کنترل‌شده مردود شد: ارتفاع مقطعشان از حداقل آیین‌نامه‌ای کمتر است. مدل دست‌نخورده ماند.";

            // The change-permission indicator is marked Modified whenever ApplyChanges is on, even
            // if ChangedBeams is zero. With ApplyChanges off it carries no status.
            var b = ReportBuilder.Create("کنترل خیز تیرها", "DeflectionCheck")
                .SetSubtitle("کنترل غیرمستقیم خیز از راه حداقل ارتفاع مقطع — ACI 318-19 جدول 9.3.1.1")
                .SetProject(projectName).SetEtabsFile(etabsFileName)
                .SummaryHeadline(headline, status)
                .SummaryParagraph("این کنترل خیز را مستقیماً محاسبه نمی‌کند. مطابق ACI 318-19 جدول 9.3.1.1، اگر ارتفاع مقطع " +
                    "تیر بتن‌آرمهٔ غیرپیش‌تنیده از حداقلِ متناسب با شرایط تکیه‌گاهی — که ضریبی از طول دهانه است — کمتر نباشد، " +
                    "محاسبهٔ خیز الزامی نیست. تیری که ارتفاعش از این حداقل کمتر باشد مردود است؛ اصلاح مقطع فقط در صورتی انجام " +
                    "می‌شود که کاربر اجازه داده باشد.")
                .AddIndicator("تعداد کل تیرها", response.ProcessedBeams.ToString(), CellStatus.None)
                .AddIndicator("تیرهای کنترل‌شده", response.CheckedBeams.ToString(),
                    noCheckable ? CellStatus.Warning : CellStatus.None)
                .AddIndicator("تیرهای مردود", response.FailedBeams.ToString(),
                    response.FailedBeams > 0 ? CellStatus.Warning : CellStatus.Good)
                .AddIndicator("اصلاح مقطع",
                    settings.ApplyChanges ? $"مجاز — {response.ChangedBeams} تیر اصلاح شد" : "غیرمجاز — مدل دست‌نخورده",
                    settings.ApplyChanges ? CellStatus.Modified : CellStatus.None);

            // ── Section 1: Code basis ─────────────────────────────────────
            b.Section("۱. مبانی آیین‌نامه‌ای", level: 1)
                .Paragraph("بر اساس ACI 318-19 جدول 9.3.1.1 و ضوابط متناظر در مبحث نهم مقررات ملی ساختمان، حداقل ارتفاع " +
                    "تیرهای بتن‌آرمهٔ غیرپیش‌تنیده که در آن محاسبهٔ خیز الزامی نیست، به‌صورت ضریبی از طول دهانه (L) " +
                    "و بر حسب شرایط تکیه‌گاهی تعیین می‌شود:")
                .Formula("h_min = L / ضریب تکیه‌گاه", null)
                .Reference("منبع: ACI 318-19 جدول 9.3.1.1 — حداقل ارتفاع تیرهای غیرپیش‌تنیده.")
                .Table("جدول ۱: حداقل ارتفاع تیر بر حسب شرایط تکیه‌گاهی", t => t
                    .Headers("نوع تکیه‌گاه", "حداقل ارتفاع")
                    .Row("تیر ساده (دو سر مفصل)", "L / 16")
                    .Row("پیوسته از یک طرف",      "L / 18.5")
                    .Row("پیوسته از دو طرف",      "L / 21")
                    .Row("کنسول (طره)",            "L / 8")
                    .DescribeAbove("جدول ۱ ضریب طول دهانه برای تعیین حداقل ارتفاع مقطع را نمایش می‌دهد. مقدار محاسبه‌شده به بالا و سپس به مضرب ۵ سانتی‌متر گرد می‌شود."))
                .EndSection();

            // ── Section 2: Check results ───────────────────────────────────
            var s2 = b.Section("۲. نتایج کنترل حداقل ارتفاع مقطع", level: 1)
                .Paragraph($"از مجموع {response.ProcessedBeams} تیر مدل، {response.CheckedBeams} تیر مورد کنترل قرار گرفت. " +
                    (settings.ApplyChanges
                        ? "هر جا ارتفاع مقطع از حداقل لازم کمتر بوده، ارتفاع به‌صورت خودکار افزایش یافته است."
                        : "هر جا ارتفاع مقطع از حداقل لازم کمتر بوده، تیر مردود اعلام شده و مدل دست‌نخورده مانده است."));
            // This branch depends on the Changes list, not on FailedBeams or ApplyChanges. A null
            // list and an empty one both lead to the note instead of the table.
            if (response.Changes != null && response.Changes.Count > 0)
            {
                s2.Paragraph("فهرست تیرهای ارتقاءیافته در جدول ۲ ارائه شده است.")
                  .Table("جدول ۲: تیرهای ارتقاءیافته به‌دلیل کمبود ارتفاع مقطع", t =>
                  {
                      // There are ten headers, matched one-for-one by the Row call below. Length
                      // is printed with two decimals, and the heights use their type's default
                      // ToString.
                      t.Headers("ردیف", "تیر", "طبقه", "نوع تکیه‌گاه", "طول (m)", "حداقل ارتفاع لازم (cm)", "مقطع قدیم", "مقطع جدید", "h قدیم (cm)", "h جدید (cm)");
                      int n = 1;
                      foreach (var c in response.Changes)
                      {
                          // The third cell is always a dash. A missing label prints as empty, and
                          // a missing support type or section prints as a dash.
                          t.Row(n.ToString(), c.Label ?? "", "—", c.SupportType ?? "—",
                                c.BeamLength.ToString("F2"), c.AllowableDeflection.ToString("F2"),
                                c.OldSection ?? "—", c.NewSection ?? "—", c.OldHeight.ToString(), c.NewHeight.ToString());
                          n++;
                      }
                      t.DescribeBelow("جدول ۲ تمامی تیرهایی را که ارتفاع مقطعشان به‌دلیل کمتر بودن از حداقل آیین‌نامه‌ای افزایش یافته، به‌همراه مقادیر قدیم و جدید نمایش می‌دهد.");
                  });
            }
            else
            {
                s2.Note(NoteType.Success, "هیچ تیری مردود نشد — ارتفاع مقطع همهٔ تیرهای کنترل‌شده از حداقل لازم کمتر نیست.");
            }
            s2.EndSection();

            // ── Section 3: Conclusion ──────────────────────────────────────
            b.Section("۳. نتیجه‌گیری", level: 1)
                .Paragraph(headline)
                .Note(status != ReportStatus.Success ? NoteType.Warning : NoteType.Info,
                       noCheckable
                           ? "هیچ تیری کنترل نشد؛ بنابراین دربارهٔ تأمین حداقل ارتفاع مقاطع نتیجه‌ای نمی‌توان گرفت."
                       : response.FailedBeams == 0
                           ? "ارتفاع مقاطع حداقل آیین‌نامه‌ای را تأمین می‌کند و محاسبهٔ جداگانهٔ خیز الزامی نیست."
                           : settings.ApplyChanges
                               ? "پس از اعمال ارتقاءها، ارتفاع مقطع همهٔ تیرها از حداقل آیین‌نامه‌ای کمتر نیست و محاسبهٔ جداگانهٔ خیز الزامی نمی‌شود."
                               : "برای تیرهای مردود دو راه هست: بالا بردن ارتفاع مقطع تا حداقل جدول، یا محاسبهٔ مستقیم خیز و کنترل آن با حدود مجاز. این کنترل هیچ‌کدام را خودش انجام نداده است.")
                .EndSection();

            // The conclusion above follows the headline's branch order. For rejected beams when
            // changes were not permitted, its note names the two remedies left to the user.
            return b.Build();
        }
    }
}
