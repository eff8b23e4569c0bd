/*
 * Builds a Persian-language report for the moment-frame share check of a dual frame and wall
 * system, using a check response and the user settings. Build first works out the status, the
 * share text and the headline. It then writes the subtitle, the indicators, a code-basis section
 * (Basis4 handles edition 4), the scaled-model table, optional column, beam and ignored-beam
 * sections, and a conclusion that repeats the headline. Each Section call is matched by an
 * EndSection call. The required frame share is 30% only in edition 4 with a simplified rule; in
 * every other case it is 25%.
 */
using System;
using System.Linq;

/// <summary>
/// گزارش نتیجهٔ کنترل ٪۲۵.
/// </summary>
public static class Wall25Report
{
    /// <summary>
    /// Writes every part of the report in a fixed order into the report object from
    /// output.BeginReport. The headline and status are settled before any report call, because the
    /// subtitle, the headline block and the conclusion all use them.
    /// </summary>
    public static void Build(Etabs.Sdk.ControlResult output, Wall25CheckResponse response, Wall25Settings settings)
    {
        var report = output.BeginReport();

        // A null ColumnUpgrades list counts as zero upgrades. The beam count comes from the
        // response's counter, not from the BeamUpgrades list.
        var adjustmentsCount = (response.ColumnUpgrades?.Count ?? 0);
        var beamAdjustmentsCount = response.UpgradedBeamCount;
        var totalAdjustments = adjustmentsCount + beamAdjustmentsCount;

        var status = response.Success ? (totalAdjustments > 0 ? "warning" : "pass") : "fail";

        var ed4 = settings.Edition4;
        var rule = response.Rule;
        // Edition 5 always uses 25%, whatever the rule says. In edition 4, a null rule also means
        // 25%.
        var simplified = ed4 && rule != null && rule.Simplified;
        var share = simplified ? "۳۰٪" : "۲۵٪";
        // An unverified frame is reported only for edition 4 and only when the run succeeded.
        var unVerified = ed4 && response.Success && response.FrameUnverified;

        string headline;
        // This sum is computed before the success check, so LastBadColumns and LastBadBeams must
        // be non-null even for a failed run.
        var residualFail = response.LastBadColumns.Count + response.LastBadBeams.Count;
        // The branches run in priority order: run failure with its message, members still failing,
        // unverified result at the iteration cap, upgrades made, then a clean pass. A residual
        // failure wins over an unverified result.
        if (!response.Success)
            headline = "خطا در اجرای کنترل ۲۵٪ قاب — " + response.Message;
        else if (response.ResidualFail)
            headline = ed4
                ? $"{residualFail} عضوِ قاب الزامِ {share} را برآورده نمی‌کند — طبقِ تبصرهٔ ۲ ِ بند ۱-۸-۴ سیستم جزءِ قاب ساختمانی است."
                : $"{residualFail} عضوِ قاب زیرِ ۲۵٪ ِ بار جانبی جواب نمی‌دهد — طبقِ بند ۳-۴-۱-۴-۳ سیستم دوگانه محسوب نمی‌شود (ترکیبِ سیستم‌ها، ۳-۱۱-۱-۲).";
        else if (unVerified)
            headline = "اقناعِ الزامِ " + share + " ِ قاب خمشی ثابت نشد (سقفِ تکرار) — طبقِ تبصرهٔ ۲ ِ بند ۱-۸-۴ تا اقناع، سیستم جزءِ قاب ساختمانی است.";
        else if (totalAdjustments > 0)
            headline = $"تعداد {totalAdjustments} عضو (ستون و تیر) قاب جهت برآورده‌سازی الزام {share} بار جانبی ارتقاء یافت.";
        else
            headline = "قاب خمشی به‌تنهایی قادر به تحمل " + share + " بار جانبی است — سیستم دوگانه برقرار.";

        // This runs after the headline is chosen and replaces "pass" or "warning" with "danger". A
        // failed run keeps "fail" because both conditions need Success.
        if (unVerified || (response.Success && response.ResidualFail)) status = "danger";

        // The subtitle cites the clause for the active edition. Only the edition-4 text includes
        // the share value.
        report.SetSubtitle(ed4
            ? "مطابق بند ۱-۸-۴-پ و ۳-۴-۱-۶ آیین‌نامه ۲۸۰۰ ویرایش ۴ — قاب خمشی مستقلاً قادر به تحمل حداقل " + share + " نیروی جانبی در تراز پایه"
            : "مطابق بند ۳-۴-۱-۴ آیین‌نامه ۲۸۰۰ ویرایش ۵ — قاب خمشی قادر به تحمل حداقل ۲۵٪ بار جانبی");
        report.SetHeadline(headline, status);
        report.SummaryParagraph("در سیستم‌های دوگانه (قاب خمشی + دیوار برشی)، قاب خمشی باید مستقل از دیوارها، قادر به تحمل حداقل ۲۵٪ بار جانبی زلزله باشد. این کنترل با تحلیل مدل بدون حضور دیوارها انجام می‌شود و در صورت ناکفایت بودن مقاطع، اعضاء قاب به‌صورت خودکار ارتقاء می‌یابند.");

        report.Indicator("کل تکرارها", response.TotalIterations.ToString());
        report.Indicator("ستون‌های قاب", response.WallColumnsCount.ToString());
        report.Indicator("تیرهای قاب", response.WallBeamsCount.ToString());
        report.Indicator("تیرهای نادیده‌گرفته‌شده", response.IgnoredBeamsCount.ToString());
        // The warning style is applied only when the count is positive. A null style leaves the
        // indicator in its default look.
        report.Indicator("ستون‌های ارتقاءیافته", adjustmentsCount.ToString(), adjustmentsCount > 0 ? "warning" : null);
        report.Indicator("تیرهای ارتقاءیافته", beamAdjustmentsCount.ToString(), beamAdjustmentsCount > 0 ? "warning" : null);

        // ------------------------------------------------------------------ ۱. مبانی
        report.Section("۱. مبانی آیین‌نامه‌ای", 1);
        // Edition 4 text comes from Basis4. Edition 5 text is written inline, and its formula is
        // always 0.25.
        if (ed4) Basis4(report, rule, simplified);
        else
        {
            report.Paragraph("بر اساس بند ۳-۴-۱-۴ آیین‌نامه ۲۸۰۰ ویرایش ۵، در سیستم دوگانه، قاب‌های خمشی باید قادر به تحمل حداقل ۲۵ درصد نیروهای جانبی زلزله باشند. این الزام تضمین می‌کند که در صورت تخریب جزئی دیوارها، قاب به‌عنوان خط دفاعی دوم عمل کند.");
            report.Formula("V_frame ≥ 0.25 × V_total");
            report.Paragraph("بند ۳-۴-۱-۴-۱: در مواردی که نیروی جانبی سیستم دوگانه از روش تحلیل دینامیکی طیفی به دست می‌آید، برای اقناع شرط ۲۵٪ باید ۲۵ درصد برش پایهٔ به‌دست‌آمده از تحلیل طیفی (برش پایهٔ اصلاح‌شده) به قاب‌های خمشی اثر داده شده و این قاب‌ها به روش استاتیکی معادل تحلیل شوند. توزیع این برش در ارتفاع را می‌توان بر اساس الگوی توزیع بار در تحلیل طیفی یا تحلیل استاتیکی معادلِ سیستم دوگانه تعیین کرد.");
            report.Paragraph("بند ۳-۴-۱-۴-۲: در کنترل قاب‌های خمشی برای شرط ۲۵٪، کنترل تغییرمکان جانبی نسبی طبقات، در نظر گرفتن آثار مرتبهٔ دوم (P-Δ) و آثار پیچش اتفاقی لازم نیست؛ ولی چنانچه سیستم دوگانه مشمول اعمال ضریب نامعینی (ρ) باشد، آثار آن نیز باید در این محاسبات لحاظ شود.");
            report.Paragraph("بند ۳-۴-۱-۴-۳: در مواردی که قاب‌های خمشی شرط ۲۵٪ را اقناع نکنند، سیستم ترکیبی به عنوان سیستم دوگانه محسوب نمی‌شود و باید ضوابط ترکیب سیستم‌ها در یک امتداد پلان (بند ۳-۱۱-۱-۲) رعایت شود.");
        }
        report.Paragraph("معیارهای پذیرش در این کنترل عبارتند از:");
        // The acceptance table mixes fixed criteria with values from the settings, such as the
        // iteration cap and the L-beam flag.
        var gT = new Etabs.Sdk.ReportTable("جدول ۱: معیارهای پذیرش مقاطع قاب", new[] { "معیار", "حد مجاز" });
        gT.AddRow("ستون", "نسبت PMM ≤ ۱ (حالت Check) یا درصد آرماتور لازم ≤ حد (حالت Design)");
        gT.AddRow("تیر", "بدون پیام خطای طراحی ایتبس");
        gT.AddRow("حداکثر تکرار", settings.MaxIterations.ToString());
        gT.AddRow("نادیده‌گیری خودکار L-Beam", settings.AutoIgnoreLBeams ? "بله" : "خیر");
        // در حالتِ خودکار، جدول به‌جای لیبل‌های دستی تعداد تیرهای مستثنای خودکار را نشان می‌دهد.
        if (settings.IgnoredAuto)
            gT.AddRow("تیرهای مستثنا (خودکار: داخلِ دیوار یا NONE/B1، تیر‌به‌تیر)", response.AutoIgnoredBeams == null || response.AutoIgnoredBeams.Count == 0 ? "هیچ" : response.AutoIgnoredBeams.Count + " تیر — بخش ۴، طبقه‌به‌طبقه");
        else
            gT.AddRow("تیرهای مستثنا", string.IsNullOrWhiteSpace(settings.IgnoredBeamLabels) ? "هیچ" : settings.IgnoredBeamLabels);
        // This table's description goes above it; the upgrade tables put theirs below.
        gT.DescribeAbove("جدول ۱ معیار پذیرش اعضای قاب در مدل ۲۵٪ را نشان می‌دهد.");
        report.Table(gT);

        // مدل ۲۵٪
        var f25 = response.Frame25;
        // The scaled-model paragraph, its table and its notes appear only when the response
        // carries Frame25. Section 1 is written either way.
        if (f25 != null)
        {
            // Uses the invariant culture so the shears and factors are formatted the same on every
            // machine.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Placeholders: {0} is the softened wall count; {1} and {2} are the target frame
            // shears, each dual shear times the numeric f25.Share, so DualX 1000 with Share 0.25
            // prints "250"; {3} is the share text; {4} adds the clause reference only in edition
            // 5.
            report.Paragraph(string.Format(inv,
                "مدل ۲۵٪ روی نسخهٔ کاری ساخته شد: سختی {0} دیوار حذف شد (ضریب ۰٫۰۰۱، جرم و وزن دست‌نخورده) و هر حالت زلزله طوری مقیاس گرفت که برش پایهٔ قاب به‌تنهایی {3} برش پایهٔ سیستم دوگانه شود — X: {1:0} ، Y: {2:0} (برش دوگانه = بیشینهٔ استاتیکی و طیفی، یعنی برش اصلاح‌شده). ρ در ترکیب‌های بار مدل ماند{4}.",
                f25.WallsSoftened, f25.DualX * f25.Share, f25.DualY * f25.Share, share, ed4 ? "" : " (۳-۴-۱-۴-۲)"), false);

            var bT = new Etabs.Sdk.ReportTable("جدول ۲: ساخت مدل " + share, new[] { "حالت", "امتداد", "نوع", "V دوگانه", "V قاب پیش از مقیاس", "V هدف", "ضریب" });
            // Adds one row per scaled load case. The shears are rounded to whole numbers and the
            // scale factor is shown to four decimals.
            foreach (var s in f25.Rows)
                bT.AddRow(s.Case, s.Direction, s.Kind, s.DualShear.ToString("0", inv), s.FrameShearBefore.ToString("0", inv), s.Target.ToString("0", inv), s.Factor.ToString("0.0000", inv));
            report.Table(bT);

            // Each note from building the model is shown as a warning.
            foreach (var note in f25.Notes) report.Note(note, "warning");
        }
        // Always warns that the saved model is the scaled one, so the upgraded sections must be
        // copied to the main model.
        report.Note("مدل ذخیره‌شده (_25PERCENT_) مدلِ ۲۵٪ است، نه مدلِ طراحی. مقطع‌های ارتقایافتهٔ جدول‌های زیر را به مدل اصلی منتقل کنید.", "info", "مدل خروجی");
        report.Reference(ed4
            ? "منبع: آیین‌نامه ۲۸۰۰ ویرایش ۴، بند ۱-۸-۴ (بند پ و تبصره‌های ۱ و ۲) و بند ۳-۴-۱-۶."
            : "منبع: آیین‌نامه ۲۸۰۰ ویرایش ۵، بند ۳-۴-۱-۴ و زیربندهای ۳-۴-۱-۴-۱ تا ۳-۴-۱-۴-۳.");
        // Closes section 1, which was opened together with the basis text.
        report.EndSection();

        // ------------------------------------------------------------------ ۲. ستون‌ها
        if (adjustmentsCount > 0)
        {
            // Section 2 is written only when there are column upgrades, so a non-null
            // ColumnUpgrades list is guaranteed inside it.
            report.Section("۲. ستون‌های ارتقاءیافته قاب", 1);
            report.Paragraph("جزئیات ستون‌هایی که به‌دلیل ناکفایت بودن نسبت PMM ارتقاء یافتند در جدول ۲ ارائه شده است.");

            var cT = new Etabs.Sdk.ReportTable("جدول ۲: ستون‌های قاب — ارتقاء مقاطع", new[] { "ردیف", "ستون", "Label", "طبقه", "مقطع قدیم", "مقطع جدید", "PMM", "تکرار" });
            // Row numbers start at 1 and follow the order of the upgrade list.
            var rank = 1;
            foreach (var c in response.ColumnUpgrades)
            {
                // Null strings print as empty cells. PMM and the iteration number use the current
                // culture, unlike table 2.
                cT.AddRow(rank.ToString(), c.UniqueName ?? "", c.Label ?? "", c.Story ?? "", c.OldSection ?? "", c.NewSection ?? "", c.PMMRatio.ToString("F3"), c.Iteration.ToString());
                rank++;
            }
            cT.DescribeBelow("جدول ۲ ارتقاء مقاطع ستون‌ها برای حصول الزام ۲۵٪ را نمایش می‌دهد.");
            report.Table(cT);
            report.EndSection();
        }

        // ------------------------------------------------------------------ ۳. تیرها
        if (beamAdjustmentsCount > 0)
        {
            // Section 3 depends on UpgradedBeamCount but loops over BeamUpgrades, so that list
            // must be non-null whenever the counter is positive.
            report.Section("۳. تیرهای ارتقاءیافته قاب", 1);
            report.Paragraph("جزئیات تیرهایی که به‌دلیل تجاوز از حدود درصد آرماتور یا نسبت پیچشی ارتقاء یافتند در جدول ۳ ارائه شده است.");

            var bT = new Etabs.Sdk.ReportTable("جدول ۳: تیرهای قاب — ارتقاء مقاطع", new[] { "ردیف", "تیر", "Label", "طبقه", "مقطع قدیم", "مقطع جدید", "ρ (٪)", "نسبت پیچش", "نادیده‌گرفته", "تکرار" });
            var rank = 1;
            foreach (var b in response.BeamUpgrades)
            {
                // RebarPercentage is treated as a fraction and multiplied by 100, so 0.0125 prints
                // as "1.250".
                bT.AddRow(rank.ToString(), b.UniqueName ?? "", b.Label ?? "", b.Story ?? "",
                    b.OldSection ?? "", b.NewSection ?? "",
                    (b.RebarPercentage * 100.0).ToString("F3"), b.TorsionReinforcing.ToString("F3"),
                    b.WasIgnored ? "بله" : "خیر", b.Iteration.ToString());
                rank++;
            }
            bT.DescribeBelow("جدول ۳ ارتقاء مقاطع تیرها برای حصول الزام ۲۵٪ را نمایش می‌دهد.");
            report.Table(bT);
            report.EndSection();
        }

        // ------------------------------------------------------------------ ۴. نادیده‌گرفته‌شده
        var hasIgnored = (response.IgnoredBeamLabels != null && response.IgnoredBeamLabels.Count > 0);
        var hasAutoIgnored = (response.AutoIgnoredBeams != null && response.AutoIgnoredBeams.Count > 0);

        // Section 4 is written only when at least one of the two lists has entries.
        if (hasIgnored || hasAutoIgnored)
        {
            report.Section("۴. تیرهای نادیده‌گرفته‌شده", 1);

            if (hasIgnored)
            {
                report.Paragraph("Labelهای زیر طبق تنظیمات کاربر یا به‌علت بودن L-Beam، از کنترل خارج شدند:");
                var iT = new Etabs.Sdk.ReportTable("جدول ۴: تیرهای نادیده‌گرفته‌شده", new[] { "ردیف", "Label" });
                var ir = 1;
                foreach (var lbl in response.IgnoredBeamLabels) { iT.AddRow(ir.ToString(), lbl ?? ""); ir++; }
                report.Table(iT);
            }

            if (hasAutoIgnored)
            {
                report.Paragraph("تیرهای زیر خودکار از هندسهٔ مدل کنار رفتند — هر تیر فقط در همان طبقه‌ای که خودش داخلِ دیوار است یا مقطعِ NONE/B1 دارد؛ تیرِ هم‌لیبل در طبقهٔ دیگر کنترل و در صورت نیاز ارتقا می‌شود:");
                // The automatic table is labelled "4-b" when the manual label table comes before
                // it, otherwise "4".
                var aT = new Etabs.Sdk.ReportTable("جدول " + (hasIgnored ? "۴-ب" : "۴") + ": تیرهای مستثنای خودکار، طبقه‌به‌طبقه", new[] { "طبقه", "داخلِ دیوار", "مقطعِ NONE/B1" });
                // Makes one row per story. LINQ GroupBy keeps the order in which each story first
                // appears, and a null story prints as an empty cell.
                foreach (var g in response.AutoIgnoredBeams.GroupBy(b => b.Story))
                {
                    // Selects the beams in the story group that match the predicate, formats each
                    // as "Label (Name)" and joins them with commas. A dash is returned when none
                    // match.
                    Func<Func<BeamRoles.Beam, bool>, string> names = f =>
                    {
                        var xs = g.Where(f).Select(b => b.Label + " (" + b.Name + ")").ToList();
                        return xs.Count == 0 ? "—" : string.Join(", ", xs.ToArray());
                    };
                    // The second column leaves out in-wall beams, so each beam appears at most
                    // once in the row. A beam that is neither in a wall nor marked appears in
                    // neither column.
                    aT.AddRow(g.Key ?? "", names(b => b.InWall), names(b => !b.InWall && b.Marked));
                }
                report.Table(aT);
            }
            report.EndSection();
        }

        // ------------------------------------------------------------------ ۵. نتیجه
        report.Section("۵. نتیجه‌گیری", 1);
        // The conclusion repeats the headline chosen at the start.
        report.Paragraph(headline);
        // For an unverified frame, a danger note states the iteration cap; a cap of zero or less
        // is described as zero. Otherwise the note is styled "success" only when the status is
        // still "pass".
        if (unVerified)
            report.Note("در دورِ آخر هنوز عضوی ارتقا لازم داشت" + (settings.MaxIterations > 0 ? " (سقفِ " + settings.MaxIterations + " تکرار)" : " (سقفِ تکرار صفر است)") + ". تا وقتی قاب‌های خمشی الزامِ " + share + " را اقناع نکنند، طبقِ تبصرهٔ ۲ ِ بند ۱-۸-۴ سیستمِ دوگانه جزءِ «سیستمِ قاب ساختمانی» محسوب می‌شود و ضریبِ رفتار و ضوابطِ آن سیستم (جدول ۳-۴) باید به کار رود. سقفِ تکرار را بیشتر کنید و دوباره اجرا کنید.", "danger", "تبصرهٔ ۲ ِ بند ۱-۸-۴");
        else report.Note(totalAdjustments > 0
            ? "پس از ارتقاء اعضاء قاب، الزام تحمل " + share + " بار جانبی توسط قاب خمشی مستقل از دیوارها برقرار است."
            : "سازه از منظر سیستم دوگانه (قاب + دیوار) مطلوب است.", status == "pass" ? "success" : "info");
        // Edition 4 only: the wall requirement is 100% under the simplified rule and 50%
        // otherwise. It is checked in a separate wall control.
        if (ed4)
            report.Note("شرطِ دیوار (مستقلاً ≥ " + (simplified ? "۱۰۰٪" : "۵۰٪") + " ِ نیروی جانبی) جزءِ همین الزام است و در کنترلِ «دیوار برشی ۵۰٪» سنجیده می‌شود. اگر دیوار آن را اقناع نکند، طبقِ تبصرهٔ ۲ ضریبِ رفتار باید برابرِ R ِ سیستمِ قاب خمشی با شکل‌پذیریِ متناظر گرفته شود.", "info", "دیوار ۵۰٪");
        report.EndSection();
    }

    // ----------------------------------------------------------------------
    static void Basis4(Etabs.Sdk.Report report, DualRule rule, bool simplified)
    {
        // Writes the edition-4 basis. The 25%/50% text stays fixed, while the formula, the
        // eligibility note and the rule notes depend on rule and simplified. A null rule removes
        // both rule-based notes.
        report.Paragraph("بر اساس بند ۱-۸-۴-پ آیین‌نامه ۲۸۰۰ ویرایش ۴، در سیستم دوگانه یا ترکیبی، قاب‌های خمشی باید مستقلاً قادر به تحمل حداقل ۲۵ درصد نیروهای جانبی در تراز پایه و دیوارهای برشی یا قاب‌های مهاربندی‌شده باید مستقلاً قادر به تحمل حداقل ۵۰ درصد نیروهای جانبی در تراز پایه باشند. این دو، الزامِ آیین‌نامه‌اند.");
        // The frame and wall shares change together: 0.30 with 1.00 for the simplified rule, 0.25
        // with 0.50 otherwise.
        report.Formula(simplified
            ? "V_frame ≥ 0.30 × V_total   ,   V_wall ≥ 1.00 × V_total"
            : "V_frame ≥ 0.25 × V_total   ,   V_wall ≥ 0.50 × V_total");
        report.Paragraph("تبصرهٔ ۱: در ساختمان‌های کوتاه‌تر از هشت طبقه یا با ارتفاع کمتر از ۳۰ متر، به‌جای توزیع بار به نسبت سختی عناصر باربر جانبی، می‌توان دیوارهای برشی یا قاب‌های مهاربندی‌شده را برای ۱۰۰ درصد بار جانبی و مجموعهٔ قاب‌های خمشی را برای ۳۰ درصد بار جانبی طراحی کرد.");
        // Adds the rule's eligibility text plus one of three outcomes. The note is styled
        // "warning" only when the simplified route was asked for but not used; otherwise it is
        // "info".
        if (rule != null)
            report.Note(rule.EligibilityText + "؛ " + (simplified ? "راهِ سادهٔ تبصرهٔ ۱ به انتخابِ کاربر به کار رفت: قاب برای ۳۰٪." : (rule.SimplifiedAsked ? "راهِ ساده خواسته شد ولی به کار نرفت؛ قاب برای ۲۵٪." : "روشِ توزیع با سختی: قاب برای ۲۵٪.")), simplified ? "info" : (rule.SimplifiedAsked ? "warning" : "info"), "تبصرهٔ ۱");
        if (rule != null)
            foreach (var n in rule.Notes) report.Note(n, "warning");
        report.Paragraph("تبصرهٔ ۲: در مواردی که قاب‌های خمشی الزام بند پ را اقناع نکنند، سیستم دوگانه جزء سیستم قاب ساختمانی محسوب می‌شود، و در مواردی که دیوارهای برشی یا قاب‌های مهاربندی‌شده الزام بند فوق را اقناع نکنند، ضریب رفتار R در آن باید برابر ضریب رفتار در سیستم قاب خمشی با شکل‌پذیری متناظر در نظر گرفته شود.");
        report.Paragraph("بند ۳-۴-۱-۶: در روش تحلیل طیفی، برای اقناع ضابطهٔ بند ۱-۸-۴-پ باید ۲۵ درصد و ۵۰ درصد برش پایهٔ به‌دست‌آمده از تحلیل طیفی را به قاب‌های خمشی و دیوارهای برشی اثر داد و اطمینان حاصل کرد که هر یک قادر به تحمل این بار هستند. توزیع این برش در ارتفاع می‌تواند از توزیع تحلیل طیفی یا از توزیع روش استاتیکی معادل (بند ۳-۳-۶) باشد.");
        // States what the program assumes for edition 4: the modified base shear (larger of static
        // and spectral) is used, drift and P-Δ are not checked, and accidental torsion is kept.
        report.Note("ویرایش ۴ دربارهٔ برشِ طیفیِ خام یا اصلاح‌شده، دریفت، P-Δ و پیچشِ اتفاقی در این کنترل ساکت است. در این برنامه: برشِ پایهٔ اصلاح‌شده (بیشینهٔ استاتیکی و طیفی) ملاک است؛ دریفت و P-Δ در این کنترل سنجیده نمی‌شوند و پیچشِ اتفاقی برداشته نمی‌شود (جهتِ اطمینان).", "info", "آنچه آیین‌نامه نگفته");
    }
}
