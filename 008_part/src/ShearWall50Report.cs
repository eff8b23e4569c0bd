/*
 * Fills the two report stages of the 50% shear-wall check into a ControlResult. BuildPhase1
 * reports the model changes: counts of released members, wall columns and reduced loads, the
 * stiffness factors picked by the cracked flag, and an optional wall-upgrade section. It then adds
 * either a design paragraph or manual next steps, and a code-basis note that depends on Edition4.
 * BuildPhase2 reads a WallDesignOutcome and stops early with a danger headline when the design
 * table was not read or held no ratios; otherwise it lists D/C ratios and design errors. Each
 * builder opens with BeginReport and closes with EndSection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// گزارش کنترل ۵۰٪ دیوار برشی.
/// مرحلهٔ ۱: مدل‌ای که ضرایب سختی داده شده و همهٔ ستون‌های متصل مشخص شده.
/// مرحلهٔ ۲: نسبت ظرفیت دیوارها از طراحی ایتبس و قضاوت روی آن.
/// </summary>
public static class ShearWall50Report
{
    /// <summary>
    /// The cracked flag picks the displayed stiffness factors, and savedPath is shown by file name
    /// only. designedHere switches between a design paragraph and manual steps. A null upgrade, or
    /// one with no checks, leaves out the upgrade section.
    /// </summary>
    public static void BuildPhase1(ControlResult result, ShearWall50Settings settings,
        bool cracked, int released, List<string> wallColumns, int reducedLoads, string savedPath,
        bool designedHere = false, WallUpgradeOutcome upgrade = null)
    {
        Report r = result.BeginReport();
        // The label is 100% only when Edition4 is set, a Rule exists and it is Simplified; in
        // every other case it is 50%. The subtitle and headline both use it.
        string capLabel = settings.Edition4 && settings.Rule != null && settings.Rule.Simplified ? "۱۰۰٪" : "۵۰٪";
        r.SetSubtitle("کنترل ۵۰٪ دیوار برشی — مرحلهٔ ۱: اصلاح مدل"
            + (settings.Edition4 ? " (۲۸۰۰ ویرایش ۴، بند ۱-۸-۴ — دیوار برای " + capLabel + ")" : ""));
        r.SetHeadline("مدل برای کنترل " + capLabel + " آماده شد", "info");
        r.SummaryParagraph("در این مرحله مدل طوری اصلاح می\u200Cشود که سختی خمشی قاب\u200Cهای خمشی عملاً برداشته شود و بار جانبی به دیوار برشی و ستون\u200Cهای متصل به آن منتقل گردد. هیچ قضاوتی دربارهٔ قبول یا رد در این مرحله انجام نشده است.");

        r.Section("چه چیزی روی مدل انجام شد", 1);
        var tbl = new ReportTable("مراحل انجام\u200Cشده", new[] { "مرحله", "نتیجه" });
        tbl.AddRow("مفصلی کردن اعضای غیر-Noun", released.ToString("#,0") + " عضو");
        tbl.AddRow("وضعیت ترک\u200Cخوردگی دیوار", cracked ? "ترک\u200Cخورده" : "سالم");
        tbl.AddRow("روش تعیین ترک\u200Cخوردگی", settings.CrackModeText);
        tbl.AddRow("ستون\u200Cهای متصل به دیوار", wallColumns.Count.ToString("#,0") + " ستون");
        tbl.AddRow("بارهای زلزلهٔ کاهش\u200Cیافته", reducedLoads.ToString("#,0") + " بار");
        // Wall50Percent is a fraction shown as a whole percent, for example 0.5 × 100 with F0
        // gives "50".
        tbl.AddRow("ضریب کاهش بار زلزله", (settings.Wall50Percent * 100).ToString("F0") + "٪");
        r.Table(tbl);

        if (settings.CalculateCrack)
            r.Note("ترک\u200Cخوردگی از تنش S22 دیوارها حساب شد: اگر قدرمطلق تنش هر عضوی از " + settings.WallShearCapacity.ToString("F2") + " بگذرد، دیوار ترک\u200Cخورده حساب می\u200Cشود.", "info", "روش محاسبهٔ ترک");
        else
            r.Note("ترک\u200Cخوردگی محاسبه نشد و فرضِ کاربر به کار رفت: " + (settings.IsCracked ? "ترک\u200Cخورده" : "سالم") + ".", "warning", "فرض دستی");

        r.Section("ضرایب کاهش سختی اعمال\u200Cشده", 1);
        var factors = new ReportTable("ضرایب سختی", new[] { "عضو", "ضریب", "مقدار" });
        // Column and wall-coupling factors are both 0.35 when cracked and 0.7 otherwise. They are
        // only displayed here. The wall F11/F22 value comes from StiffnessFactors.WallF11F22.
        double colM = cracked ? 0.35 : 0.7;
        double wallCoupling = cracked ? 0.35 : 0.7;
        factors.AddRow("ستون متصل به دیوار", "M2 = M3", colM.ToString("0.###"));
        factors.AddRow("ستون متصل به دیوار", "Area", 1.0.ToString("0.###"));
        // With format "0.###", 0.001 prints as "0.001" and 0.35 as "0.35"; trailing zeros are
        // dropped.
        factors.AddRow("ستون عادی", "M2 = M3", 0.001.ToString("0.###"));
        factors.AddRow("ستون عادی", "Area", "1");
        factors.AddRow("دیوار", "F11 = F22", StiffnessFactors.WallF11F22(cracked).ToString("0.###"));
        factors.AddRow("دیوار", "F12", "1");
        factors.AddRow("دیوار", "M11 = M22 = M12", wallCoupling.ToString("0.###"));
        factors.DescribeBelow("ضرایب دیوار و ستونِ متصل از جدول ۹-۶-۲-الف مبحث نهم (0.35Ig ترک\u200Cخورده، 0.7Ig سالم، 1.0Ag). ضریب ستون فقط روی ستون\u200Cها و ضریب دیوار فقط روی سطح\u200Cهای با جهتِ طراحیِ Wall نشست.");
        r.Table(factors);
        r.Paragraph("ضریب ۰٫۰۰۱ روی ستون\u200Cهای عادی عمدی است: سختی خمشی آنها عملاً حذف می\u200Cشود تا بار جانبی به دیوار برود. صفر گذاشتنش مدل را ناپایدار می\u200Cکند.");

        if (wallColumns.Count > 0)
        {
            r.Section("ستون\u200Cهای متصل به دیوار", 1);
            var cols = new ReportTable("فهرست ستون\u200Cها", new[] { "ردیف", "Unique Name" });
            int i = 1;
            // The counter is incremented before the check, so the loop stops right after adding
            // row 200. For example, 250 columns give rows 1 to 200, and the text below says only
            // the first 200 are shown.
            foreach (string name in wallColumns) { cols.AddRow(i.ToString(), name); i++; if (i > 200) break; }
            cols.DescribeBelow(wallColumns.Count > 200
                ? "فقط ۲۰۰ ردیف اول آمده است. فهرست کامل در جدول نتیجهٔ برنامه هست."
                : "ستونی که حتی یک گره با دیوار مشترک داشته باشد «متصل» حساب می\u200Cشود.");
            r.Table(cols);
        }
        else
        {
            // An empty column list produces a danger note instead of a table.
            r.Note("هیچ ستونی متصل به دیوار شناخته نشد. اگر مدل دیوار برشی دارد، جدول\u200Cهای اتصال (Column/Wall Object Connectivity) خوانده نشده\u200Cاند و ضرایب ستون\u200Cها درست اعمال نشده است.", "danger", "هشدار مهم");
        }

        // The section needs a non-null upgrade with at least one check. Rows can still be empty,
        // in which case a success note replaces the upgrade table.
        if (upgrade != null && upgrade.Checks.Count > 0)
        {
            r.Section("دیوارهای ارتقایافته", 1);
            // The reinforcement limits are formatted, 0.25 as "0.25" and 4.0 as "4", into
            // descriptive text only; no computation uses them here.
            r.Paragraph("روی مدلِ ۵۰٪، پیش از طراحیِ دیوار، هر Pier در هر طبقه سنجیده شد: آرماتورِ یکنواختِ لازم با PMM ِ مقطعِ L×t (حدِ " + 0.25.ToString("0.##") + "٪ تا " + 4.0.ToString("0.#") + "٪) و برش V ≤ 0.75·0.83·√f'c·Acv (Acv = 0.8·L·t). دیوارِ ردشده یک پله به مقطعِ دیوارِ ضخیم\u200Cترِ تعریف\u200Cشده در خودِ مدل (همان مصالح) رفت و تحلیل تکرار شد. برنامه ضخامتی از خودش تعیین نمی\u200Cکند.");
            if (upgrade.Rows.Count > 0)
            {
                var rows = new ReportTable("دیوارهای ارتقایافته", new[] { "طبقه", "Pier", "مقطع قدیم", "مقطع جدید", "دلیل" });
                foreach (WallUpgradeRow rw in upgrade.Rows)
                    rows.AddRow(rw.Story, rw.Pier, rw.OldSection, rw.NewText, rw.Reason + (rw.NoBigger ? " — مقطعِ بزرگ\u200Cتری در مدل نیست" : ""));
                r.Table(rows);
            }
            else
            {
                r.Note("هیچ دیواری ارتقا لازم نداشت.", "success", "ارتقا");
            }
            // Final check table with one row per upgrade check. VRatio is shown to two decimals
            // and Ok decides pass or fail.
            var checks = new ReportTable("سنجشِ نهایی روی مدلِ ۵۰٪", new[] { "طبقه", "Pier", "مقطع", "ρ لازم", "V/Vmax", "وضعیت" });
            foreach (WallCheck c in upgrade.Checks)
                checks.AddRow(c.Story, c.Pier, c.Section, c.RhoText, c.VRatio.ToString("0.00"), c.Ok ? "قبول" : "رد");
            checks.DescribeBelow("این سنجشِ برنامه فقط برای انتخابِ ضخامت است؛ حکمِ نهایی از طراحیِ دیوارِ خودِ ETABS است.");
            r.Table(checks);
            // When any wall was upgraded, it warns that checks run earlier used the previous wall
            // stiffness.
            if (upgrade.Upgraded > 0)
                r.Note("ضخامتِ دیوارهایی که جواب گرفتند عوض شد و روی مدلِ اصلی هم نشست؛ دیوارِ ردشده با همان مقطعِ قبلی ماند. کنترل\u200Cهایی که پیش\u200Cتر با ضخامتِ قبلی اجرا شده\u200Cاند (مثلِ دریفت، ۲۵٪ و دورهٔ تناوب) با سختیِ قبلیِ دیوار سنجیده شده\u200Cاند.", "warning", "سختیِ دیوار عوض شد");
            // Reports how many pier/story pairs still fail. HitLimit adds the five-iteration cap
            // to the text.
            if (upgrade.Failing > 0)
                r.Note(upgrade.Failing + " Pier/طبقه بعد از ارتقا هنوز رد است" + (upgrade.HitLimit ? " (سقفِ " + 5 + " تکرار)" : "") + ".", "danger", "هنوز رد");
            if (!string.IsNullOrEmpty(upgrade.Note)) r.Note(upgrade.Note, "warning", "ارتقای دیوار");
        }

        // If the design ran in this run, only the saved file name is reported. Otherwise the five
        // manual steps tell the user to design in ETABS, save, close it and rerun with phase 2.
        if (designedHere)
        {
            r.Section("طراحیِ دیوار", 1);
            r.Paragraph("دیوارهای برشی روی همین مدلِ ۵۰٪ در ETABS طراحی و مدل ذخیره شد: "
                + (string.IsNullOrEmpty(savedPath) ? "—" : Path.GetFileName(savedPath))
                + ". نسبتِ ظرفیتِ دیوارها در بخشِ بعد آمده است.");
        }
        else
        {
            r.Section("قدم بعدی", 1);
            r.Paragraph("۱. فایل ساخته\u200Cشده را در ایتبس باز کنید:", true);
            r.Paragraph(string.IsNullOrEmpty(savedPath) ? "—" : Path.GetFileName(savedPath));
            r.Paragraph("۲. از منوی Design گزینهٔ Shear Wall Design ← Start Design را اجرا کنید.");
            r.Paragraph("۳. منتظر اتمام طراحی بمانید و فایل را ذخیره کنید (Ctrl+S).");
            r.Paragraph("۴. ایتبس را ببندید.");
            r.Paragraph("۵. همین کنترل را با گزینهٔ «مرحله ۲» و روی همان فایل اجرا کنید.");
        }

        // مرجعِ کنترل بسته به سال فرق دارد: ویرایش ۴ صریح است، ویرایش ۵ و مبحث نهم نیستند
        if (settings.Edition4)
        {
            DualRule dr = settings.Rule;
            // Simplified is treated as false when Rule is null.
            bool simp = dr != null && dr.Simplified;
            r.Note("این کنترل الزامِ آیین\u200Cنامه است: طبقِ بند ۱-۸-۴-پ ِ ۲۸۰۰ ویرایش ۴، در سیستم دوگانه یا ترکیبی «دیوارهای برشی یا قاب\u200Cهای مهاربندی\u200Cشده باید مستقلاً قادر به تحمل حداقل ۵۰ درصد نیروهای جانبی در تراز پایه باشند» (و قاب خمشی ۲۵ درصد). طبقِ بند ۳-۴-۱-۶ در تحلیل طیفی ۵۰ درصد برش پایهٔ طیفی به دیوارها اثر داده می\u200Cشود.", "info", "مبنای کنترل");
            r.Paragraph("تبصرهٔ ۱: در ساختمان\u200Cهای کوتاه\u200Cتر از هشت طبقه یا با ارتفاع کمتر از ۳۰ متر، به\u200Cجای توزیع بار به نسبت سختی، می\u200Cتوان دیوارها را برای ۱۰۰ درصد و قاب\u200Cهای خمشی را برای ۳۰ درصد بار جانبی طراحی کرد.");
            if (dr != null)
            {
                // Uses warning severity only when the simplified route was asked for but not
                // applied; every other case is info.
                r.Note(dr.EligibilityText + "؛ " + (simp
                    ? "راهِ سادهٔ تبصرهٔ ۱ به انتخابِ کاربر به کار رفت: دیوار برای ۱۰۰٪ بار جانبی (ضریبِ بارِ زلزله ۱٫۰)."
                    : (dr.SimplifiedAsked ? "راهِ ساده خواسته شد ولی به کار نرفت؛ دیوار برای ۵۰٪." : "روشِ توزیع با سختی: دیوار برای ۵۰٪.")),
                    dr.SimplifiedAsked && !simp ? "warning" : "info", "تبصرهٔ ۱");
                // Each rule note is added as its own warning.
                foreach (string n in dr.Notes) r.Note(n, "warning");
            }
            // Adds the still-failing count when an upgrade has failures, and the severity rises
            // from warning to danger in that case.
            r.Note("تبصرهٔ ۲: اگر دیوارهای برشی این الزام را اقناع نکنند، ضریب رفتار R باید برابر ضریب رفتار سیستم قاب خمشی با شکل\u200Cپذیری متناظر در نظر گرفته شود؛ و اگر قاب\u200Cهای خمشی ۲۵٪ را اقناع نکنند (کنترل «۲۵٪ قاب خمشی»)، سیستم جزء قاب ساختمانی است." + (upgrade != null && upgrade.Failing > 0 ? " ⚠ " + upgrade.Failing + " Pier/طبقه بعد از ارتقا هنوز رد است." : ""), (upgrade != null && upgrade.Failing > 0) ? "danger" : "warning", "پیامدِ اقناع\u200Cنشدن");
            r.Reference("منبع: آیین\u200Cنامه ۲۸۰۰ ویرایش ۴، بند ۱-۸-۴ (بند پ و تبصره\u200Cهای ۱ و ۲) و بند ۳-۴-۱-۶. طراحی دیوار طبق ACI 318-14 در خود ایتبس انجام می\u200Cشود.");
        }
        else
        {
            // Without Edition4, the note marks the check as supplementary and cites no mandatory
            // clause.
            r.Note("⚠ این کنترل الزامِ صریحِ آیین\u200Cنامه نیست: در ۲۸۰۰ ویرایش ۵ (بند ۳-۴-۱-۴) فقط شرطِ «قاب خمشی ≥ ۲۵٪ نیروی جانبی» در سیستم دوگانه آمده و در ۲۸۰۰ ویرایش ۵ و مبحث نهم ۱۴۰۲ حکمی دربارهٔ «دیوار به\u200Cتنهایی برای ۵۰٪» پیدا نشد. این یک کنترلِ مهندسیِ تکمیلی است؛ اگر مرجعِ الزامش دستورالعملِ نظام مهندسیِ استان است، آن را در دفترچه ذکر کنید.", "warning", "مبنای کنترل");
            r.Reference("روش ۵۰٪ — کنترل تکمیلیِ سهم دیوار برشی (نه بند آیین\u200Cنامه). طراحی دیوار طبق ACI 318-14 در خود ایتبس انجام می\u200Cشود.");
        }
        r.EndSection();
    }

    /// <summary>
    /// The ed4 flag and rule affect only the subtitle and the closing notes and reference. The
    /// outcome drives everything else.
    /// </summary>
    public static void BuildPhase2(ControlResult result, WallDesignOutcome outcome, bool ed4 = false, DualRule rule = null)
    {
        Report r = result.BeginReport();
        r.SetSubtitle("کنترل ۵۰٪ دیوار برشی — مرحلهٔ ۲: نسبت ظرفیت دیوارها" + (ed4 ? " (۲۸۰۰ ویرایش ۴، بند ۱-۸-۴" + ((rule != null && rule.Simplified) ? " — دیوار برای ۱۰۰٪" : "") + ")" : ""));

        // An unread design table gives a danger headline and instructions, then closes the section
        // and returns.
        if (!outcome.Read)
        {
            r.SetHeadline("نتیجهٔ طراحی خوانده نشد", "danger");
            r.SummaryParagraph("جدول خلاصهٔ طراحی دیوار از مدل گرفته نشد یا ستون\u200Cهای لازم را نداشت. یعنی طراحی دیوار برشی در ایتبس انجام نشده است.");
            r.Note("در ایتبس: Design ← Shear Wall Design ← Start Design را اجرا کنید، فایل را ذخیره کنید، ایتبس را ببندید و دوباره مرحلهٔ ۲ را بزنید.", "warning", "چه باید کرد");
            r.EndSection(); return;
        }
        // Zero ratios are reported as danger rather than a pass, because nothing was measured.
        if (outcome.Ratios.Count == 0)
        {
            r.SetHeadline("هیچ دیواری بررسی نشد", "danger");
            r.SummaryParagraph("جدول طراحی خوانده شد ولی هیچ ردیفی با نسبت ظرفیت در آن نبود. این نتیجه «قبول» نیست؛ یعنی چیزی سنجیده نشده است.");
            r.EndSection(); return;
        }

        // The headline depends on AllOk; when it is false, the Failed count is shown.
        r.SetHeadline(outcome.AllOk ? "همهٔ " + outcome.Ratios.Count + " دیوار قبول" : outcome.Failed + " دیوار مردود",
                      outcome.AllOk ? "success" : "danger");
        r.SummaryParagraph("نسبت ظرفیت (D/C Ratio) هر دیوار از جدول خلاصهٔ طراحی ایتبس خوانده شده است. حد مجاز ۱٫۰ است و هیچ رواداری\u200Cای روی آن گذاشته نشده.");
        r.Indicator("دیوارهای بررسی\u200Cشده", outcome.Ratios.Count);
        // The indicator is green only when the count is zero.
        r.Indicator("مردود از نظر D/C", outcome.Failed, outcome.Failed == 0 ? "success" : "danger");
        r.Indicator("خطای طراحی", outcome.Errors.Count, outcome.Errors.Count == 0 ? "success" : "danger");

        r.Section("نسبت ظرفیت دیوارها", 1);
        var tbl = new ReportTable("D/C Ratio", new[] { "ردیف", "طبقه", "Pier", "D/C", "وضعیت" });
        int i = 1;
        // Lists at most 300 walls, using the same increment-then-check counter as the phase 1
        // column list.
        foreach (WallRatio w in outcome.Ratios)
        {
            tbl.AddRow(i.ToString(), w.Story ?? "", w.Pier ?? "", w.Ratio.ToString("F3"), w.Ok ? "قبول" : "مردود");
            i++; if (i > 300) break;
        }
        tbl.DescribeAbove("حد مجاز: D/C ≤ ۱٫۰");
        r.Table(tbl);

        if (outcome.Errors.Count > 0)
        {
            r.Section("خطاهای طراحی", 1);
            var et = new ReportTable("پیام\u200Cهای ایتبس", new[] { "ردیف", "طبقه", "Pier", "پیام" });
            i = 1;
            foreach (WallDesignError e in outcome.Errors)
            { et.AddRow(i.ToString(), e.Story ?? "", e.Pier ?? "", e.Message ?? ""); i++; }
            et.DescribeBelow("فقط دو پیام مردود حساب می\u200Cشوند: «Design Inadequate» و «exceeds maximum allowed». بقیهٔ هشدارهای ایتبس اینجا نیامده\u200Cاند.");
            r.Table(et);
        }

        // Remediation advice is added only when at least one wall failed.
        if (!outcome.AllOk)
            r.Note("برای دیوارهای مردود یا ضخامت دیوار را بیشتر کنید، یا آرماتور آن را افزایش دهید، یا سیستم سازه را بازنگری کنید. بعد از هر تغییر، طراحی دیوار را در ایتبس تکرار و مرحلهٔ ۲ را دوباره اجرا کنید.", "warning", "قدم بعدی");
        if (ed4)
        {
            // Under edition 4, the success text names 100% or ≥ 50% according to rule.Simplified.
            if (outcome.AllOk)
                r.Note("دیوارها الزامِ بند ۱-۸-۴-پ ِ ۲۸۰۰ ویرایش ۴ (مستقلاً " + ((rule != null && rule.Simplified) ? "۱۰۰٪" : "≥ ۵۰٪") + " ِ نیروی جانبی) را اقناع می\u200Cکنند.", "success", "بند ۱-۸-۴");
            else
                r.Note("دیوارها الزامِ بند ۱-۸-۴-پ ِ ۲۸۰۰ ویرایش ۴ را اقناع نمی\u200Cکنند. طبقِ تبصرهٔ ۲، تا اقناع، ضریب رفتار R باید برابر ضریب رفتار سیستم قاب خمشی با شکل\u200Cپذیری متناظر گرفته شود (جدول ۳-۴).", "danger", "تبصرهٔ ۲ ِ بند ۱-۸-۴");
            r.Reference("آیین\u200Cنامه ۲۸۰۰ ویرایش ۴، بند ۱-۸-۴ و ۳-۴-۱-۶. طراحی دیوار برشی طبق ACI 318-14، جدول «Shear Wall Pier Design Summary».");
        }
        else
        {
            r.Reference("طراحی دیوار برشی طبق ACI 318-14، جدول «Shear Wall Pier Design Summary».");
        }
        r.EndSection();
    }
}
