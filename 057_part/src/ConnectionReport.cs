/*
 * Presents a ConnectionDesignSummary in two forms: an interactive report inside ETABS and a
 * Persian Markdown calculation booklet. BuildUiReport drives the report object from
 * ControlResult.BeginReport. It sets a headline and indicators, adds a static section of code
 * formulas, and adds tables for moment connections and base plates only. WriteCalculationBooklets
 * builds one Markdown string in a StringBuilder, with a section for each non-empty result list,
 * and writes it to disk. Both methods use FormatMomentDetail for the type-specific flange detail
 * of a moment connection, and neither changes the settings or summary it reads.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Etabs.Sdk;

public static class ConnectionReport
{
    /// <summary>
    /// Builds the Persian connection design report inside ETABS (ControlResult.BeginReport).
    /// </summary>
    public static void BuildUiReport(ControlResult output, ConnectionSettings settings, ConnectionDesignSummary summary, string designJsonPath)
    {
        var report = output.BeginReport();

        // The total adds up all five result lists, so the headline count covers connection types
        // that get no table in this report.
        int totalCount = summary.MomentConnections.Count + summary.SimpleConnections.Count + summary.GussetPlates.Count + summary.BasePlates.Count + summary.ColumnSplices.Count;
        // The failure count comes from summary.FailedCount rather than being recounted here, while
        // the booklet counts failures from each list's Passed flag.
        int failCount = summary.FailedCount;
        // A non-zero failure count turns the headline "warning" rather than "fail"; only the
        // failure indicator below uses "fail".
        string headlineStatus = failCount == 0 ? "pass" : "warning";
        string headline = failCount == 0
            ? "تمامی " + totalCount + " اتصال فولادی با موفقیت مطابق مبحث دهم (۱۴۰۲) طراحی شدند."
            : totalCount + " اتصال طراحی شد (" + failCount + " اتصال نیازمند بازبینی مقطع یا جزئیات است).";

        report.SetSubtitle("مطابق مبحث دهم مقررات ملی ساختمان (ویرایش ۱۴۰۲ — بندهای ۱۰-۲-۹، ۱۰-۳-۲-۵، ۱۰-۳-۴ و ۱۰-۳-۷)");
        report.SetHeadline(headline, headlineStatus);
        // Only the file name of designJsonPath is shown, so the folder part of the path never
        // reaches the report.
        report.SummaryParagraph("طراحی کامل اتصالات سازه فولادی شامل اتصالات گیردار (" + settings.MomentConnType + ")، اتصالات مفصلی برشی (" + settings.SimpleConnType + ")، ورق‌های اتصال مهاربند (Gusset Plate)، کف‌ستون و انکربولت‌ها (f'c=" + settings.ConcreteFcMPa.ToString("F0") + " MPa) و وصله ستون‌ها انجام و در فایل " + Path.GetFileName(designJsonPath) + " ذخیره شد.");
        // Passing null as the status leaves the count indicators unrated; only the
        // failed-connection indicator gets a pass/fail status.
        report.Indicator("اتصالات گیردار", summary.MomentConnections.Count.ToString(), null);
        report.Indicator("اتصالات مفصلی", summary.SimpleConnections.Count.ToString(), null);
        report.Indicator("ورق‌های گاست مهاربند", summary.GussetPlates.Count.ToString(), null);
        report.Indicator("کف‌ستون‌ها", summary.BasePlates.Count.ToString(), null);
        report.Indicator("وصله ستون‌ها", summary.ColumnSplices.Count.ToString(), null);
        report.Indicator("اتصالات ناموفق", failCount.ToString(), failCount == 0 ? "pass" : "fail");

        // The section opened here must be closed with EndSection before the next Section call, and
        // each table block below follows the same pairing.
        report.Section("مبانی آیین‌نامه‌ای طراحی اتصالات", 1);
        // Formula takes the expression and then a caption; the expressions in this section are
        // fixed text, and only the A2/A1 value and the anchor bolt type come from settings.
        report.Formula("Mpr = Cpr · Ry · Fy · Ze   |   Cpr = min((Fy + Fu) / (2·Fy), 1.2)", "لنگر پلاستیک محتمل تیر در محل مفصل پلاستیک برای اتصالات گیردار (مبحث ۱۰ بند ۱۰-۳-۷-۲)");
        report.Formula("φRn,slip = φ · μ · Du · hf · Tb · ns   |   F'nt = 1.3·Fnt - (Fnt / (φ·Fnv))·frv ≤ Fnt", "مقاومت لغزش پیچ‌های اصطکاکی پیش‌تنیده و اندرکنش کشش-برش پیچ‌های اتکایی (بند ۱۰-۲-۹-۳)");
        report.Formula("bw = b_brace + 2 · Lw · tan(30°)   |   Clearance = 2·tg (SCBF)", "عرض مؤثر ویتمور، کنترل کمانش تورنتون، ناحیه آزاد 2t، اتصال ۷ و ۸، وصله ضربدری و EBF (بندهای ۱۰-۳-۴ و ۱۰-۳-۵)");
        report.Formula("φc·Pp = φc · 0.85 · f'c · A1 · √(A2/A1)   |   tp ≥ l · √(2·fp / (φb·Fy))", "کنترل لهیدگی بتن زیر کف‌ستون (A2/A1=" + settings.BasePlateA2OverA1.ToString("F1") + ") و انکربولت " + settings.AnchorBoltType + " (بند ۱۰-۲-۹)");
        report.Reference("منابع: مبحث دهم مقررات ملی ساختمان (۱۴۰۲)، آیین‌نامه AISC 360-16 / 341-16 / 358-16 و نشریه AISC Design Guides 1 & 4.");
        report.EndSection();

        // Only moment connections and base plates get UI tables; simple connections, gussets and
        // splices appear in the UI only as indicator counts and are tabulated in the booklet.
        if (summary.MomentConnections.Count > 0)
        {
            report.Section("خلاصه طراحی اتصالات گیردار (Moment Connections)", 1);
            var t1 = new ReportTable("اتصالات گیردار", new[] { "شناسه", "طبقه", "تیر", "ستون", "نوع", "Mpr (kN.m)", "Vu (kN)", "جزئیات اصلی", "پیوستگی/مضاعف", "D/C" });
            // Ten relative widths for the ten columns above; the detail column gets 4 because
            // FormatMomentDetail strings are the longest.
            t1.SetWidths(new[] { 1, 2, 2, 2, 2, 2, 1, 4, 2, 1 });
            // Take(60) caps the UI table at the first 60 results in list order, and the rest
            // appear only in the booklet, which iterates the full list.
            foreach (MomentConnectionResult m in summary.MomentConnections.Take(60))
            {
                string detailStr = FormatMomentDetail(m);
                // A thickness of zero or less shows as a dash, so "CP20 / —" means a continuity
                // plate with no doubler plate.
                string cpDp = (m.ContinuityPlateMm > 0 ? "CP" + m.ContinuityPlateMm.ToString("F0") : "—") + " / " + (m.DoublerPlateMm > 0 ? "DP" + m.DoublerPlateMm.ToString("F0") : "—");
                t1.AddRow(m.Id, m.Story, m.BeamSection, m.ColumnSection, m.ConnectionType, m.MprKnM.ToString("F1"), m.VuKn.ToString("F1"), detailStr, cpDp, m.DCR.ToString("F2"));
            }
            report.Table(t1);
            report.EndSection();
        }

        if (summary.BasePlates.Count > 0)
        {
            report.Section("خلاصه طراحی کف‌ستون و انکربولت‌ها (Base Plates)", 1);
            var t3 = new ReportTable("جدول تیپ‌بندی کف‌ستون‌ها", new[] { "تیپ", "گره", "ستون", "Pu (kN)", "Mu (kN.m)", "ابعاد ورق (mm)", "انکربولت", "لچکی", "کلید برشی", "D/C" });
            t3.SetWidths(new[] { 1, 1, 2, 2, 2, 3, 2, 2, 2, 1 });
            foreach (BasePlateResult bp in summary.BasePlates.Take(60))
            {
                // The two moment components are combined as a vector resultant, e.g. Mu3=30 and
                // Mu2=40 kN·m give 50.0; the booklet lists the two components separately instead.
                double mu = Math.Sqrt(bp.Mu3KnM * bp.Mu3KnM + bp.Mu2KnM * bp.Mu2KnM);
                // The (int) casts truncate rather than round, so a 350.7 mm plate width shows as
                // 350, and 4 anchors of 24 mm with 500 mm embedment read "4Φ24 (L=500)".
                t3.AddRow(bp.Tag, bp.JointId, bp.ColumnSection, bp.PuCompKn.ToString("F0"), mu.ToString("F1"), ((int)bp.PlateWidthBMm) + "×" + ((int)bp.PlateLengthNMm) + "×" + ((int)bp.PlateThicknessMm), bp.AnchorCount + "Φ" + ((int)bp.AnchorDiaMm) + " (L=" + ((int)bp.AnchorEmbedMm) + ")", bp.StiffenerCount > 0 ? bp.StiffenerCount + "×PL" + ((int)bp.StiffenerThicknessMm) : "ندارد", bp.NeedsShearKey ? "بله (d=" + ((int)bp.ShearKeyDepthMm) + ")" : "ندارد", bp.DCR.ToString("F2"));
            }
            report.Table(t3);
            report.EndSection();
        }
    }

    /// <summary>
    /// Writes the Persian calculation booklet covering all connection types as Markdown and text files.
    /// </summary>
    public static void WriteCalculationBooklets(string outputFolder, ConnectionSettings settings, ConnectionDesignSummary summary)
    {
        // A null or empty folder returns without writing anything and without any error.
        if (string.IsNullOrEmpty(outputFolder)) return;
        // The initial capacity only preallocates the buffer; longer booklets still grow normally.
        var sb = new StringBuilder(32768);
        sb.AppendLine("# دفترچه محاسبات طراحی اتصالات سازه فولادی");
        sb.AppendLine();
        sb.AppendLine("**آیین‌نامه مرجع:** مبحث دهم مقررات ملی ساختمان (ویرایش ۱۴۰۲ — بندهای ۱۰-۲-۹، ۱۰-۳-۲-۵، ۱۰-۳-۴ و ۱۰-۳-۷)");
        // The stamp uses local time, so two runs on the same results produce different file
        // contents.
        sb.AppendLine("**تاریخ تولید:** " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        // The model-file line is skipped when summary.ModelFile is null or empty, and only its
        // file name is printed.
        if (!string.IsNullOrEmpty(summary.ModelFile)) sb.AppendLine("**فایل مدل:** `" + Path.GetFileName(summary.ModelFile) + "`");
        sb.AppendLine();

        sb.AppendLine("## ۱. مشخصات مصالح و تنظیمات طراحی");
        sb.AppendLine("- نوع اتصال گیردار: " + settings.MomentConnType);
        sb.AppendLine("- نوع اتصال مفصلی: " + settings.SimpleConnType);
        // The friction coefficient is appended only when IsSlipCritical is true; bearing-type
        // bolts show the design mode alone.
        sb.AppendLine("- رده پیچ پرمقاومت: " + settings.BoltGrade + " (Fu=" + settings.BoltFuMPa.ToString("F0") + " MPa) | عملکرد: " + settings.BoltDesignMode + (settings.IsSlipCritical ? " (μ=" + settings.FrictionCoeffMu.ToString("F2") + ")" : ""));
        sb.AppendLine("- رده الکترود جوش: " + settings.ElectrodeGrade + " (Fexx=" + settings.WeldFexxMPa.ToString("F0") + " MPa)");
        sb.AppendLine("- مصالح ورق‌های اتصال: " + settings.PlateSteelGrade);
        sb.AppendLine("- بتن فونداسیون: f'c = " + settings.ConcreteFcMPa.ToString("F0") + " MPa | A2/A1 = " + settings.BasePlateA2OverA1.ToString("F2") + " | انکربولت: " + settings.AnchorSteelGrade + " (" + settings.AnchorBoltType + ")");
        sb.AppendLine("- وصله ستون جعبه‌ای (BOX): " + settings.BoxSpliceType);
        sb.AppendLine("- سیستم لرزه‌ای: " + settings.SeismicSystem + " | Ω0 = " + settings.Omega0.ToString("F2") + " | Ry پیش‌فرض = " + settings.RyFactor.ToString("F2"));
        sb.AppendLine();

        sb.AppendLine("## ۲. خلاصه آماری نتایج");
        sb.AppendLine("| نوع اتصال | تعداد طراحی‌شده | تعداد ناموفق |");
        sb.AppendLine("|---|---:|---:|");
        // The failed column counts entries whose Passed is false in each list, so it can differ
        // from summary.FailedCount used in the UI headline.
        sb.AppendLine("| اتصالات گیردار (Moment) | " + summary.MomentConnections.Count + " | " + summary.MomentConnections.Count(x => !x.Passed) + " |");
        sb.AppendLine("| اتصالات مفصلی برشی (Simple) | " + summary.SimpleConnections.Count + " | " + summary.SimpleConnections.Count(x => !x.Passed) + " |");
        sb.AppendLine("| ورق‌های اتصال مهاربند (Gusset) | " + summary.GussetPlates.Count + " | " + summary.GussetPlates.Count(x => !x.Passed) + " |");
        sb.AppendLine("| کف‌ستون و انکربولت (Base Plate) | " + summary.BasePlates.Count + " | " + summary.BasePlates.Count(x => !x.Passed) + " |");
        sb.AppendLine("| وصله ستون‌ها (Column Splice) | " + summary.ColumnSplices.Count + " | " + summary.ColumnSplices.Count(x => !x.Passed) + " |");
        sb.AppendLine();

        if (summary.MomentConnections.Count > 0)
        {
            sb.AppendLine("## ۳. اتصالات گیردار (مبحث ۱۰ بند ۱۰-۳-۷)");
            sb.AppendLine("| شناسه | طبقه | گره | جهت | تیر | ستون | نوع | Mpr (kN·m) | Mf (kN·m) | Vu (kN) | جزئیات بال | ورق جان | پیوستگی/مضاعف | D/C | وضعیت |");
            sb.AppendLine("|---|---|---|---|---|---|---|---:|---:|---:|---|---|---|---:|---|");
            foreach (MomentConnectionResult m in summary.MomentConnections)
            {
                // The web-plate cell reads e.g. "PL300×100×10 (4M20, aw=8)", with every dimension
                // truncated to whole millimetres.
                string webStr = "PL" + ((int)m.WebPlateHeightMm) + "×" + ((int)m.WebPlateWidthMm) + "×" + ((int)m.WebPlateThicknessMm) + " (" + m.WebBoltCount + "M" + ((int)m.WebBoltDiaMm) + ", aw=" + ((int)m.WebWeldSizeMm) + ")";
                string cpDp = (m.ContinuityPlateMm > 0 ? "CP" + ((int)m.ContinuityPlateMm) : "—") + " / " + (m.DoublerPlateMm > 0 ? "DP" + ((int)m.DoublerPlateMm) : "—");
                // The " | " separator inside the top/bottom flange-plate detail is replaced with "
                // / ", because a raw pipe would open an extra Markdown table column and shift
                // every cell after it.
                sb.AppendLine("| " + m.Id + " | " + m.Story + " | " + m.JointId + " | " + m.Direction + " | " + m.BeamSection + " | " + m.ColumnSection + " | " + m.ConnectionType + " | " + m.MprKnM.ToString("F1") + " | " + m.MfKnM.ToString("F1") + " | " + m.VuKn.ToString("F1") + " | " + FormatMomentDetail(m).Replace(" | ", " / ") + " | " + webStr + " | " + cpDp + " | " + m.DCR.ToString("F2") + " | " + (m.Passed ? "تأیید" : "بازبینی") + " |");
            }
            sb.AppendLine();
        }

        if (summary.SimpleConnections.Count > 0)
        {
            sb.AppendLine("## ۴. اتصالات مفصلی برشی (مبحث ۱۰ بند ۱۰-۲-۹)");
            sb.AppendLine("| شناسه | طبقه | گره | تیر | تکیه‌گاه | نوع | Vu (kN) | ورق/نبشی | پیچ | جوش (mm) | حالت حاکم | D/C | وضعیت |");
            sb.AppendLine("|---|---|---|---|---|---|---:|---|---|---:|---|---:|---|");
            foreach (SimpleConnectionResult s in summary.SimpleConnections)
            {
                // The cell depends on the exact type string: "StiffenedSeated" shows seat and
                // stiffener plates, "DoubleAngle" shows the angle section and height, and any
                // other type, including an unknown one, falls back to a single plate
                // height×width×thickness.
                string connStr = s.ConnectionType == "StiffenedSeated" ? "Seat PL" + ((int)s.SeatPlateThicknessMm) + " (N=" + ((int)s.SeatBearingLengthMm) + ") + Stiff PL" + ((int)s.StiffenerThicknessMm) + "×" + ((int)s.StiffenerHeightMm) : (s.ConnectionType == "DoubleAngle" ? s.AngleSection + " (H=" + ((int)s.PlateHeightMm) + ")" : "PL" + ((int)s.PlateHeightMm) + "×" + ((int)s.PlateWidthMm) + "×" + ((int)s.PlateThicknessMm));
                sb.AppendLine("| " + s.Id + " | " + s.Story + " | " + s.JointId + " | " + s.BeamSection + " | " + s.SupportType + " (" + s.SupportSection + ") | " + s.ConnectionType + " | " + s.VuKn.ToString("F1") + " | " + connStr + " | " + s.BoltCount + "M" + ((int)s.BoltDiaMm) + " (" + s.BoltGrade + ") | " + ((int)s.WeldSizeMm) + " | " + s.GoverningMode + " | " + s.DCR.ToString("F2") + " | " + (s.Passed ? "تأیید" : "بازبینی") + " |");
            }
            sb.AppendLine();
        }

        if (summary.GussetPlates.Count > 0)
        {
            sb.AppendLine("## ۵. اتصالات و ورق‌های مهاربند (مبحث ۱۰ بندهای ۱۰-۳-۴ و ۱۰-۳-۵)");
            sb.AppendLine("| شناسه | طبقه | گره | نوع اتصال | مهاربند | زاویه (°) | Pu (kN) | Pcr,exp (kN) | ضخامت (mm) | ابعاد/وصله | عرض ویتمور (mm) | ناحیه 2t (mm) | جوش مهاربند | جوش محیطی | D/C |");
            sb.AppendLine("|---|---|---|---|---|---:|---:|---:|---:|---|---:|---:|---|---|---:|");
            foreach (GussetPlateResult g in summary.GussetPlates)
            {
                // A non-empty SplicePlateSummary replaces the width×height description completely;
                // otherwise an EBF stiffener suffix is added only when its thickness is positive.
                string geomStr = !string.IsNullOrEmpty(g.SplicePlateSummary) ? g.SplicePlateSummary : ((int)g.GussetWidthMm) + "×" + ((int)g.GussetHeightMm) + (g.EbfStiffenerThicknessMm > 0 ? " + Stiff PL" + ((int)g.EbfStiffenerThicknessMm) : "");
                // The Persian category name is used when it is non-null, else the raw
                // ConnectionCategory; an empty Persian name is still used and leaves the cell
                // blank.
                sb.AppendLine("| " + g.Id + " | " + g.Story + " | " + g.JointId + " | " + (g.ConnectionCategoryFa ?? g.ConnectionCategory) + " | " + g.BraceSection + " | " + g.BraceAngleDeg.ToString("F1") + " | " + g.PuDemandKn.ToString("F1") + " | " + g.PcrExpKn.ToString("F1") + " | " + ((int)g.GussetThicknessMm) + " | " + geomStr + " | " + g.WhitmoreWidthMm.ToString("F0") + " | " + ((int)g.Clearance2tMm) + " | L=" + ((int)g.BraceWeldLengthMm) + " aw=" + ((int)g.BraceWeldSizeMm) + " | aw=" + ((int)g.InterfaceWeldSizeMm) + " | " + g.DCR.ToString("F2") + " |");
            }
            sb.AppendLine();
        }

        if (summary.BasePlates.Count > 0)
        {
            sb.AppendLine("## ۶. کف‌ستون و انکربولت‌ها (مبحث ۱۰ بند ۱۰-۲-۹)");
            // This table lists the tensile load, both moment components and the allowed bearing
            // stress, which the UI base-plate table leaves out.
            sb.AppendLine("| تیپ | گره | ستون | Pu فشاری (kN) | Pu کششی (kN) | Mu3 (kN·m) | Mu2 (kN·m) | Vu (kN) | ابعاد ورق (mm) | تنش لهیدگی/مجاز (MPa) | انکربولت | لچکی | کلید برشی | D/C |");
            sb.AppendLine("|---|---|---|---:|---:|---:|---:|---:|---|---|---|---|---|---:|");
            foreach (BasePlateResult bp in summary.BasePlates)
            {
                // The bearing cell puts the computed stress next to its limit as "actual /
                // allowed" (e.g. "6.2 / 14.5"), so a reader can check the base-plate bearing ratio
                // directly.
                sb.AppendLine("| " + bp.Tag + " | " + bp.JointId + " | " + bp.ColumnSection + " | " + bp.PuCompKn.ToString("F1") + " | " + bp.PuTensKn.ToString("F1") + " | " + bp.Mu3KnM.ToString("F1") + " | " + bp.Mu2KnM.ToString("F1") + " | " + bp.VuKn.ToString("F1") + " | " + ((int)bp.PlateWidthBMm) + "×" + ((int)bp.PlateLengthNMm) + "×" + ((int)bp.PlateThicknessMm) + " | " + bp.BearingStressMPa.ToString("F1") + " / " + bp.PhiFpMaxMPa.ToString("F1") + " | " + bp.AnchorCount + "Φ" + ((int)bp.AnchorDiaMm) + " " + bp.AnchorGrade + " (hef=" + ((int)bp.AnchorEmbedMm) + ") | " + (bp.StiffenerCount > 0 ? bp.StiffenerCount + "×PL" + ((int)bp.StiffenerThicknessMm) + " h=" + ((int)bp.StiffenerHeightMm) : "ندارد") + " | " + (bp.NeedsShearKey ? bp.ShearKeySection + " d=" + ((int)bp.ShearKeyDepthMm) : "ندارد") + " | " + bp.DCR.ToString("F2") + " |");
            }
            sb.AppendLine();
        }

        if (summary.ColumnSplices.Count > 0)
        {
            sb.AppendLine("## ۷. وصله ستون‌ها (مبحث ۱۰ بند ۱۰-۳-۲-۵)");
            sb.AppendLine("| شناسه | طبقه | گره | ستون پایین → بالا | نوع وصله / ورق پشت‌بند | Tu·Ω0 (kN) | Vu (kN) | Mu (kN·m) | ورق بال (mm) | ورق پرکننده/واسط | جوش (mm) | D/C |");
            sb.AppendLine("|---|---|---|---|---|---:|---:|---:|---|---|---:|---:|");
            foreach (ColumnSpliceResult cs in summary.ColumnSplices)
            {
                // The backing bar spec is appended after a slash only when it is non-empty, so
                // butt-welded splices can show their backing bar in the same cell.
                string typeStr = cs.SpliceType + (!string.IsNullOrEmpty(cs.BackingBarSpec) ? " / " + cs.BackingBarSpec : "");
                // A filler plate thickness of zero or less prints the Persian word for none
                // instead of a plate size.
                sb.AppendLine("| " + cs.Id + " | " + cs.Story + " | " + cs.JointId + " | " + cs.LowerSection + " → " + cs.UpperSection + " | " + typeStr + " | " + cs.TuOmegaKn.ToString("F1") + " | " + cs.VuKn.ToString("F1") + " | " + cs.MuKnM.ToString("F1") + " | PL" + ((int)cs.FlangePlateWidthMm) + "×" + ((int)cs.FlangePlateLengthMm) + "×" + ((int)cs.FlangePlateThicknessMm) + " | " + (cs.FillerPlateThicknessMm > 0 ? "PL" + ((int)cs.FillerPlateThicknessMm) : "ندارد") + " | " + ((int)cs.WeldSizeMm) + " | " + cs.DCR.ToString("F2") + " |");
            }
            sb.AppendLine();
        }

        string reportContent = sb.ToString();
        // Identical content goes to both files; File.WriteAllText overwrites existing files, and
        // Encoding.UTF8 writes a byte-order mark, which helps editors detect the Persian text.
        File.WriteAllText(Path.Combine(outputFolder, "SteelConnections_Report.md"), reportContent, Encoding.UTF8);
        File.WriteAllText(Path.Combine(outputFolder, "SteelConnections_Report.txt"), reportContent, Encoding.UTF8);
    }

    /// <summary>
    /// Picks the flange detail by an exact, case-sensitive match on ConnectionType. Any unmatched
    /// value, including null, falls through to the separate top/bottom flange plate format, and
    /// that is the only format that contains " | ". Dimensions are truncated to whole millimetres,
    /// so an RBS with a=125.9 prints "a=125".
    /// </summary>
    public static string FormatMomentDetail(MomentConnectionResult m)
    {
        // For WUF-W only the access-hole size is shown, tagged "OK" or "Check" from
        // WeldAccessHoleOk; the CJP flange and web welds are fixed text.
        if (m.ConnectionType == "WUFW") return "WUF-W (CJP Flange+Web | AccessHole " + ((int)m.WeldAccessHoleHeightMm) + "×" + ((int)m.WeldAccessHoleLengthMm) + (m.WeldAccessHoleOk ? " OK)" : " Check)");
        // BFP reports only the top plate dimensions, and the bolt count is per flange, e.g.
        // "(8M24/Flange)".
        if (m.ConnectionType == "BFP") return "BFP PL" + ((int)m.TopPlateWidthMm) + "×" + ((int)m.TopPlateLengthMm) + "×" + ((int)m.TopPlateThicknessMm) + " (" + m.BfpBoltCountPerFlange + "M" + ((int)m.BfpBoltDiaMm) + "/Flange)";
        if (m.ConnectionType == "RBS") return "RBS a=" + ((int)m.RbsAMm) + " b=" + ((int)m.RbsBMm) + " c=" + ((int)m.RbsCMm) + " (CJP)";
        // The end plate configuration string is printed as it is in front of the plate size and
        // total bolt count.
        if (m.ConnectionType == "EndPlate") return m.EndPlateConfig + " PL" + ((int)m.EndPlateWidthMm) + "×" + ((int)m.EndPlateHeightMm) + "×" + ((int)m.EndPlateThicknessMm) + " (" + m.EndPlateBoltCount + "M" + ((int)m.EndPlateBoltDiaMm) + ")";
        if (m.ConnectionType == "ThroughDiaphragm") return "Diaph PL" + ((int)m.DiaphragmThicknessMm) + " (ext=" + ((int)m.DiaphragmExtensionMm) + ", CJP)";
        return "Top PL" + ((int)m.TopPlateWidthMm) + "×" + ((int)m.TopPlateLengthMm) + "×" + ((int)m.TopPlateThicknessMm) + " | Bot PL" + ((int)m.BotPlateWidthMm) + "×" + ((int)m.BotPlateLengthMm) + "×" + ((int)m.BotPlateThicknessMm) + " (aw=" + ((int)m.FlangeWeldSizeMm) + ")";
    }
}
