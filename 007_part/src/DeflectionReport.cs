/*
 * Builds the Persian report for the minimum-beam-depth check from a DeflectionCheckResponse and
 * DeflectionSettings, writing into the report that output.BeginReport() opens. A status and a
 * headline are worked out first from the beam counts and ApplyChanges, then reused by the
 * headline, the indicators and the conclusion, so the three parts always agree. After a summary
 * paragraph and four indicators come three sections: the code basis with two descriptive tables,
 * the per-beam results, and the conclusion. Each Section call is closed by EndSection before the
 * next one opens.
 */
using Etabs.Sdk;

/// <summary>گزارش کنترل حداقل ارتفاع تیر، به‌همان معماری طراحیِ مجدد.</summary>
public static class DeflectionReport
{
    public static void Build(
        ControlResult output,
        DeflectionCheckResponse response,
        DeflectionSettings settings)
    {
        var report = output.BeginReport();

        // Zero checked beams means no label matched. This case wins over every other, so the
        // status is "fail" even when FailedBeams is zero.
        bool nothingChecked = response.CheckedBeams == 0;
        // Failures become "warning" when ApplyChanges is set, because the model was upgraded, and
        // "fail" when it is not. Example: 10 checked, 3 failed, ApplyChanges false gives "fail";
        // with ApplyChanges true it gives "warning"; 10 checked and 0 failed gives "pass".
        string status = nothingChecked
            ? "fail"
            : response.FailedBeams > 0
                ? (settings.ApplyChanges ? "warning" : "fail")
                : "pass";

        // The upgraded wording reports ChangedBeams, while the report-only wording reports
        // FailedBeams, so the two texts rest on different counters of the response.
        string headline = nothingChecked
            ? "هیچ تیری کنترل نشد. از " + response.ProcessedBeams +
              " تیر مدل، هیچ‌کدام با لیبل‌های واردشده نخواند."
            : response.FailedBeams == 0
                ? $"هر {response.CheckedBeams} تیر کنترل‌شده قبول است: ارتفاع مقطعشان از حداقل آیین‌نامه‌ای کمتر نیست."
                : settings.ApplyChanges
                ? $"تعداد {response.ChangedBeams} تیر از {response.CheckedBeams} تیر کنترل‌شده، به دلیل کمتر بودن ارتفاع مقطع از حداقل آیین‌نامه‌ای ارتقاء داده شد."
                : $"تعداد {response.FailedBeams} تیر از {response.CheckedBeams} تیر کنترل‌شده مردود شد: ارتفاع مقطعشان از حداقل آیین‌نامه‌ای کمتر است. مدل دست‌نخورده ماند.";

        report.SetSubtitle("کنترل غیرمستقیم خیز از راه حداقل ارتفاع مقطع — مبحث نهم جدول ۹-۱۱-۱");
        report.SetHeadline(headline, status);

        // The warning appears only when nothing was checked. SampleLabels is appended only when it
        // is non-empty, which helps the user compare their typed labels with the ones in the
        // model.
        if (nothingChecked)
        {
            report.Note(
                "کنترل فقط روی تیرهایی اجرا می‌شود که لیبلشان در یکی از چهار کادر فرم وارد شده باشد. " +
                "این بار هیچ تطبیقی پیدا نشد، پس هیچ نتیجه‌ای در این گزارش قابل استناد نیست." +
                (string.IsNullOrEmpty(response.SampleLabels) ? "" :
                    " نمونهٔ لیبل‌های موجود در مدل: " + response.SampleLabels),
                "warning");
        }

        // The fy clause is added only when RebarFy is positive. FyFactor is printed as it is
        // supplied and is not recomputed here. Example under the quoted formula: fy 400 gives 0.4
        // + 400/700 ≈ 0.971.
        report.SummaryParagraph(
            "این کنترل خیز را مستقیماً محاسبه نمی‌کند. مطابق بند ۹-۱۱-۲-۶ و جدول ۹-۱۱-۱ مبحث نهم (برابر ACI 318-19 جدول 9.3.1.1)، " +
            "اگر ارتفاع مقطع تیر از حداقلِ متناسب با شرایط تکیه‌گاهی — که ضریبی از طول دهانه است — کمتر نباشد، محاسبهٔ خیز الزامی نیست؛ " +
            "به شرطِ آنکه تیر به تیغه یا قطعهٔ غیرسازه‌ایِ آسیب‌پذیر متصل نباشد، وگرنه خیز باید محاسبه شود. " +
            "جدول برای fy = 420 است و برای فولادِ دیگر در (0.4 + fy/700) ضرب می‌شود (۹-۱۱-۲-۶-۲)" +
            (settings.RebarFy > 0 ? $"؛ fy ِ مدل {settings.RebarFy:F0} MPa و ضریب {settings.FyFactor:F3} اعمال شد" : "") +
            ". هر تیری که ارتفاعش از این حداقل کمتر باشد، مقطعش بلندتر می‌شود.");

        report.Indicator("تعداد کل تیرها", response.ProcessedBeams.ToString());
        // The third Indicator argument is a status tag, and null leaves the indicator untagged.
        report.Indicator("تیرهای کنترل‌شده", response.CheckedBeams.ToString(), nothingChecked ? "fail" : null);
        report.Indicator("تیرهای مردود", response.FailedBeams.ToString(), response.FailedBeams > 0 ? "fail" : "pass");
        report.Indicator("اصلاح مقطع",
            settings.ApplyChanges ? $"مجاز — {response.ChangedBeams} تیر اصلاح شد" : "غیرمجاز — مدل دست‌نخورده",
            settings.ApplyChanges ? "warning" : null);

        // ---------------------------------------------------- مبانی آیین‌نامه‌ای

        report.Section("۱. مبانی آیین‌نامه‌ای", 1);

        report.Paragraph(
            "بر اساس جدول ۹-۱۱-۱ مبحث نهم مقررات ملی ساختمان (برابر ACI 318-19 جدول 9.3.1.1)، " +
            "حداقل ارتفاع تیرهای بتن‌آرمهٔ غیرپیش‌تنیده که در آن محاسبهٔ خیز الزامی نیست، " +
            "به‌صورت ضریبی از طول دهانه (L) و بر حسب شرایط تکیه‌گاهی تعیین می‌شود:");

        report.Formula("h_min = (L / ضریب تکیه‌گاه) × (0.4 + fy/700)");
        report.Reference("منبع: مبحث نهم ۱۴۰۲ بند ۹-۱۱-۲-۶ و جدول ۹-۱۱-۱؛ ACI 318-19 جدول 9.3.1.1.");

        // The table holds only the support divisors as text and does no computation here.
        var supportTable = new ReportTable(
            "جدول ۱: حداقل ارتفاع تیر بر حسب شرایط تکیه‌گاهی",
            new[] { "نوع تکیه‌گاه", "حداقل ارتفاع" });
        // Concatenating a double uses the current culture, so 18.5 may appear with a comma decimal
        // separator, while 16.0 prints as "16".
        supportTable.AddRow("تیر ساده (دو سر مفصل)", "L / " + 16.0);
        supportTable.AddRow("پیوسته از یک طرف", "L / " + 18.5);
        supportTable.AddRow("پیوسته از دو طرف", "L / " + 21.0);
        supportTable.AddRow("کنسول (طره)", "L / " + 8.0);
        supportTable.DescribeAbove(
            "جدول ۱ ضریب طول دهانه برای تعیین حداقل ارتفاع مقطع را نمایش می‌دهد. مقدار محاسبه‌شده به بالا و سپس به مضرب ۵ سانتی‌متر گرد می‌شود.");
        report.Table(supportTable);

        report.Paragraph(
            "تکیه‌گاهِ هر سر از هندسهٔ مدل تشخیص داده می‌شود: ستونی که سرِ بالایش آنجاست یا از آنجا رد می‌شود، دیوار، " +
            "گرهٔ مقید، یا تیری که خودش دو سرِ تکیه‌گاه‌دار دارد — حتی اگر آن تیر در محلِ اتصال تقسیم نشده باشد. " +
            "طولِ جدول طولِ دهانه است و برای طره تا بَرِ تکیه‌گاه.");

        // These limits are only described in text; nothing in this method computes them.
        var limitsTable = new ReportTable(
            "جدول ۱-ب: قیدهای دیگرِ حداقل ارتفاع",
            new[] { "قید", "حداقل ارتفاع", "دامنه" });
        limitsTable.AddRow("مهارِ میلگردِ ستون در اتصال (ACI 18.8.2.2 / 18.8.5.1)",
            "ℓdh + پوشش؛ ℓdh = max(fy·db/(5.4λ√f'c)، 8db، 150 mm)",
            "قابِ خمشیِ ویژه، ستونی که در اتصال تمام می‌شود — فقط عمیق‌ترین تیرِ آن گره");
        limitsTable.AddRow("کوچک‌ترین مقطعِ تیرِ پروژه", "کم‌ارتفاع‌ترین مقطعِ تیرهای مدل", "همهٔ تیرها");
        limitsTable.AddRow("ارتفاعِ فعلی", "ارتفاعِ فعلی", "کنترل هرگز ارتفاعِ تیر را کم نمی‌کند");
        limitsTable.DescribeAbove(
            "حداقل ارتفاع لازم بیشینهٔ جدولِ ۱ و این قیدهاست و هر قید به مضرب ۵ سانتی‌متر گرد می‌شود. " +
            "نسبتِ ابعادِ اتصال (مبحثِ ۹، ۹-۲۰-۶-۵-۲-۳ پ: بُعدِ ستون ≥ ½ ارتفاعِ تیر) حدِ بالای ارتفاعِ تیر است، نه کف؛ " +
            "تیری که آن را رعایت نکند در گزارشِ متنی با ⚠ می‌آید.");
        report.Table(limitsTable);

        report.EndSection();

        // ---------------------------------------------------- نتایج کنترل

        report.Section("۲. نتایج کنترل حداقل ارتفاع مقطع", 1);

        report.Paragraph(
            $"از مجموع {response.ProcessedBeams} تیر مدل، {response.CheckedBeams} تیر مورد کنترل قرار گرفت. " +
            "هر جا ارتفاع مقطع از حداقل لازم کمتر بوده، ارتفاع به‌صورت خودکار افزایش یافته است.");

        // The table is built only when Changes is non-null and has entries; otherwise the success
        // note is shown.
        if (response.Changes != null && response.Changes.Count > 0)
        {
            report.Paragraph(settings.ApplyChanges
                ? "فهرست تیرهای ارتقاءیافته در جدول ۲ ارائه شده است."
                : "فهرست تیرهایی که ارتفاع مقطعشان از حداقل لازم کمتر است در جدول ۲ آمده. هیچ‌کدام اصلاح نشده‌اند؛ ستون «مقطع پیشنهادی» فقط نشان می‌دهد چه چیزی لازم است.");

            // The table title and the last header columns switch between "new" and "proposed"
            // wording depending on ApplyChanges. The ten headers line up with the ten values of
            // each AddRow.
            var failTable = new ReportTable(
                settings.ApplyChanges ? "جدول ۲: تیرهای ارتقاءیافته به‌دلیل کمبود ارتفاع مقطع" : "جدول ۲: تیرهای مردود — ارتفاع مقطع کمتر از حداقل لازم",
                new[] { "ردیف", "تیر", "قید حاکم", "نوع تکیه‌گاه", "طول (m)", "حداقل ارتفاع لازم (cm)", "مقطع فعلی", settings.ApplyChanges ? "مقطع جدید" : "مقطع پیشنهادی", "h فعلی (cm)", settings.ApplyChanges ? "h جدید (cm)" : "h لازم (cm)" });

            int i = 1;
            foreach (var c in response.Changes)
            {
                // AllowableDeflection carries the required minimum height in cm and is shown with
                // F0. When NewHeight is 0 or less, the last column falls back to that minimum.
                // Example: NewHeight 0 and AllowableDeflection 52.3 show "52". A null Label
                // becomes an empty cell, and other null texts become "—".
                failTable.AddRow(
                    i.ToString(),
                    c.Label ?? "",
                    c.Governing ?? "—",
                    c.SupportType ?? "—",
                    c.BeamLength.ToString("F2"),
                    c.AllowableDeflection.ToString("F0"),
                    c.OldSection ?? "—",
                    string.IsNullOrEmpty(c.NewSection) ? "—" : c.NewSection,
                    c.OldHeight.ToString(),
                    c.NewHeight > 0 ? c.NewHeight.ToString() : c.AllowableDeflection.ToString("F0"));
                i++;
            }

            failTable.DescribeBelow(settings.ApplyChanges
                ? "جدول ۲ تمامی تیرهایی را که ارتفاع مقطعشان به‌دلیل کمتر بودن از حداقل آیین‌نامه‌ای افزایش یافته، به‌همراه مقادیر قدیم و جدید نمایش می‌دهد."
                : "جدول ۲ تیرهایی را نشان می‌دهد که ارتفاع مقطعشان از حداقل آیین‌نامه‌ای کمتر است. مدل تغییر نکرده است.");
            report.Table(failTable);
        }
        else
        {
            report.Note(
                "هیچ تیری مردود نشد — ارتفاع مقطع همهٔ تیرهای کنترل‌شده از حداقل لازم کمتر نیست.",
                "success");
        }

        report.EndSection();

        // ---------------------------------------------------- نتیجه‌گیری

        report.Section("۳. نتیجه‌گیری", 1);

        report.Paragraph(headline);
        // The note is tagged "success" only when the status is "pass"; the fail and warning cases
        // are both tagged "info".
        report.Note(
            nothingChecked
                ? "هیچ تیری کنترل نشد، پس این گزارش دربارهٔ تأمین حداقل ارتفاع مقاطع یا لزوم محاسبهٔ خیز نتیجه‌ای ندارد."
                : response.FailedBeams == 0
                ? "ارتفاع مقاطع حداقل آیین‌نامه‌ای را تأمین می‌کند و محاسبهٔ جداگانهٔ خیز الزامی نیست."
                : settings.ApplyChanges
                ? "پس از اعمال ارتقاءها، ارتفاع مقطع همهٔ تیرها از حداقل آیین‌نامه‌ای کمتر نیست و محاسبهٔ جداگانهٔ خیز الزامی نمی‌شود."
                : "برای تیرهای مردود دو راه هست: بالا بردن ارتفاع مقطع تا حداقل جدول، یا محاسبهٔ مستقیم خیز و کنترل آن با حدود مجاز. این کنترل هیچ‌کدام را خودش انجام نداده است.",
            status == "pass" ? "success" : "info");
        report.EndSection();
    }
}
