using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// نامنظمیِ پیچشیِ پلان — بند ۱-۷ استاندارد ۲۸۰۰.
///
/// جدولِ «Diaphragm Max Over Avg Drifts» نسبتِ بیشینهٔ جابجایی به متوسط در دیافراگم را می‌دهد.
/// هرگاه برای یک تراز و در امتدادِ زلزله این نسبت از آستانه درآمده باشد، سازه دارای نامنظمیِ
/// پیچشی است و دریفت باید از بیشینهٔ محورهای کناری گرفته شود.
/// </summary>
public class PlanIrregularityOutcome
{
    /// <summary>جدول خوانده شد.</summary>
    public bool Read { get; set; }

    /// <summary>بدترین دستهٔ نامنظمی در پلان.</summary>
    public TorsionLevel Level { get; set; }

    /// <summary>بیشینهٔ TIR دیده‌شده.</summary>
    public double MaxTIR { get; set; }

    /// <summary>
    /// بیشینهٔ دریفت در محورهای کناری — کلید: «تراز|حالت بار|امتداد».
    /// </summary>
    public Dictionary<string, double> EdgeDrift { get; set; }

    /// <summary>کلید یکتای تراز/حالت بار/امتداد برای جستجو در EdgeDrift.</summary>
    public static string Key(string story, string loadCase, string direction)
    {
        // "|" separates the parts, so a story or case name containing "|" could produce the same
        // key as a different triple.
        return story + "|" + loadCase + "|" + direction;
    }

    /// <summary>
    /// آیا ترکیبِ ۱۰۰٪ + ۳۰٪ ِ زلزلهٔ دو امتداد در دریفت لازم است؟ تبصرهٔ بند ۳-۱۲-۲؛
    /// در ویرایش ۴ این ترکیب در دریفت نیست.
    /// </summary>
    public bool NeedsCombination
    {
        // In edition 4 this is false even for an irregular building. NeedsDesign100_30 covers that
        // edition instead.
        get { return Level != TorsionLevel.None && Edition != 4; }
    }

    /// <summary>
    /// آیا دریفت باید از محورهای کناری گرفته شود؟ بند ۳-۱۲-۱ و بند ۳-۵-۴.
    /// </summary>
    public bool NeedsEdgeDrift
    {
        get { return Level != TorsionLevel.None; }
    }

    /// <summary>ویرایش آییننامه (۴ یا ۵).</summary>
    public int Edition { get; set; }

    /// <summary>آیا ساختمان در تنظیمات به‌عنوان نامنظمِ پلان علامت خورده؟</summary>
    public bool IrregularFlag { get; set; }

    /// <summary>
    /// آیا ترکیبِ ۱۰۰٪ + ۳۰٪ ِ دو زلزله در طراحی لازم است؟
    /// بند ۳-۱-۴ ویرایش ۴: برای ساختمانِ نامنظمِ پیچشی.
    /// </summary>
    public bool NeedsDesign100_30
    {
        get { return Edition == 4 && Level != TorsionLevel.None; }
    }

    /// <summary>دسته به متن فارسی.</summary>
    public string LevelText
    {
        get
        {
            if (Level == TorsionLevel.Severe) return "شدید";
            if (Level == TorsionLevel.Moderate) return "زیاد";
            return "ندارد";
        }
    }

    public PlanIrregularityOutcome()
    {
        // Keys compare case-insensitively, so story, case and direction lookups ignore letter
        // case.
        EdgeDrift = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    }
}

public static class PlanIrregularity
{
    /// <summary>نام جدول در ایتبس.</summary>
    public const string TableName = "Diaphragm Max Over Avg Drifts";

    /// <summary>آستانهٔ «زیاد». بند ۱-۷ استاندارد ۲۸۰۰.</summary>
    public const double ModerateTIR = 1.2;

    /// <summary>آستانهٔ «شدید». بند ۱-۷ استاندارد ۲۸۰۰.</summary>
    public const double SevereTIR = 1.4;

    /// <summary>
    /// سهمِ امتدادِ عمود در ترکیبِ ۱۰۰٪ + ۳۰٪.
    /// </summary>
    public const double CrossShare = 0.30;

    /// <summary>
    /// جدول نامنظمی پیچشی را از مدل می‌گیرد، آن را می‌خواند و گزارش بند ۱-۷ را می‌نویسد.
    /// </summary>
    public static PlanIrregularityOutcome Run(ControlContext ctx, cSapModel sap,
        string workFolder, LoadCaseNames loadCases, bool quiet = false)
    {
        PlanIrregularityOutcome outcome = new PlanIrregularityOutcome();
        // Every edition other than 4 is handled as 5.
        outcome.Edition = ctx.Is2800Edition4 ? 4 : 5;
        // When the setting is absent, the building is treated as flagged irregular.
        outcome.IrregularFlag = ctx.GetBool("IrregularBuilding", true); // بند ۱-۷-۲-الف

        string csv = Path.Combine(workFolder, "PlanIrregularity.csv");
        try
        {
            string[] _ = new string[0];
            int count = 0;
            int ret = sap.DatabaseTables.GetTableForDisplayCSVFile(
                TableName, ref _, "", ref count, csv, ",");
            // A nonzero return or a missing file returns an unread outcome, and nothing is logged
            // beyond this warning.
            if (ret != 0 || !File.Exists(csv))
            {
                ctx.Log("⚠ جدول «" + TableName + "» گرفته نشد — نامنظمی پیچشی بررسی نشد.");
                return outcome;
            }
        }
        catch (Exception ex)
        {
            ctx.Log("⚠ خواندن جدول نامنظمی پیچشی نشد: " + ex.Message);
            return outcome;
        }

        Parse(ctx, outcome, csv, loadCases);
        // With quiet set, the table is still parsed and the outcome is filled; only the log report
        // is skipped.
        if (!quiet) Report(ctx, outcome);
        return outcome;
    }

    /// <summary>
    /// ستون‌ها نام‌های انگلیسی دارند (Story، Output Case، Ratio، Max Drift، Item). امتداد را از
    /// نامِ حالت بار و ستونِ Item می‌خوانیم؛ TIR فقط از حالت‌های زلزله و دریفتِ کناری فقط از
    /// حالت‌های دریفت گرفته می‌شود.
    /// </summary>
    private static void Parse(ControlContext ctx, PlanIrregularityOutcome outcome,
        string path, LoadCaseNames loadCases)
    {
        string[] lines = File.ReadAllLines(path);
        // An empty file or one with only a header leaves Read false.
        if (lines.Length < 2) return;

        string[] header = lines[0].Split(',');
        int colStory = -1, colLoadCase = -1, colRatio = -1, colMax = -1, colDir = -1;
        for (int c = 0; c < header.Length; c++)
        {
            // Headers are matched in upper case. A lone "H" is taken as the ratio column.
            string name = header[c].Trim().ToUpperInvariant();
            if (name == "STORY") colStory = c;
            else if (name.Contains("LOADCASE") || name.Contains("LOAD CASE") || name.Contains("OUTPUT")) colLoadCase = c;
            else if (name == "H" || name.Contains("RATIO")) colRatio = c;
            else if (name.Contains("MAX") && name.Contains("DRIFT")) colMax = c;
            else if (name == "ITEM" || name.Contains("DIRECTION") || name.Contains("DIAPHRAGM")) colDir = c;
        }

        // نامنظمی پیچشی فقط از حالت‌های زلزله سنجیده می‌شود؛ وقتی هنوز نامی شناخته نشده، همهٔ ردیف‌ها.
        SeismicCases detected = loadCases == null ? null : loadCases.Detected;
        // A null set means no cases were detected, and then every row takes part in grading.
        HashSet<string> seismic = detected == null ? null : new HashSet<string>(
            new[] { detected.EXP, detected.EXN, detected.EYP, detected.EYN, detected.EXD, detected.EYD },
            StringComparer.OrdinalIgnoreCase);
        // دریفتِ محورهای کناری فقط از حالت‌های دریفت خوانده می‌شود.
        HashSet<string> driftSaw = detected == null ? null : new HashSet<string>(new[] { detected.EXD, detected.EYD, detected.SPXD, detected.SPYD }, StringComparer.OrdinalIgnoreCase);
        // Read becomes true only once the ratio and load case columns are found. Without them the
        // outcome stays unread and the table reports "not checked".
        if (colRatio < 0 || colLoadCase < 0)
        {
            ctx.Log("⚠ ستون‌های لازم در جدول نامنظمی پیچشی نبودند. ستون‌ها: " + string.Join(" · ", header));
            return;
        }
        outcome.Read = true;

        for (int r = 1; r < lines.Length; r++)
        {
            string[] f = lines[r].Split(',');
            // Rows too short to reach both required columns are skipped rather than failing.
            if (f.Length <= Math.Max(colRatio, colLoadCase)) continue;

            string loadCase = f[colLoadCase].Trim();
            string dirText = colDir >= 0 && f.Length > colDir ? f[colDir].Trim() : "";
            string dir = DirectionOf(loadCase, dirText, loadCases);
            if (dir == null) continue;                                   // نه X نه Y
            // If the Item text has no trailing X or Y, the row takes the load case's direction, so
            // the EdgeDrift key always has a direction.
            string itemDir = ItemDirection(dirText) ?? dir;

            // در ویرایش ۴ خرپشته‌های سبک در نامنظمی پیچشی سنجیده نمی‌شوند.
            RoofStoriesOutcome last = RoofStories.Last;
            // Light penthouses are excluded only in edition 4, and only when the last RoofStories
            // outcome exists and was read. Otherwise no story is excluded.
            bool lightPenthouse = outcome.Edition == 4 && last != null && last.Read
                && colStory >= 0 && f.Length > colStory
                && last.LightPenthouses.Contains(f[colStory].Trim(), StringComparer.OrdinalIgnoreCase);

            double tir;
            // TIR counts only when the Item direction matches the load case's direction. For
            // example, an X case row whose Item ends in " Y" is left out of grading, but its drift
            // is still stored under the Y key below.
            if (!lightPenthouse && (seismic == null || seismic.Contains(loadCase))
                && itemDir == dir
                && double.TryParse(f[colRatio].Trim(), NumberStyles.Any,
                    CultureInfo.InvariantCulture, out tir))
            {
                if (tir > outcome.MaxTIR) outcome.MaxTIR = tir;
                // A ratio above SevereTIR always sets Severe, and Moderate is set only while the
                // level is still None, so a later, smaller ratio never lowers the grade. Both
                // tests are strict: a TIR of exactly 1.2 stays None, and exactly 1.4 counts as
                // Moderate.
                if (tir > SevereTIR) outcome.Level = TorsionLevel.Severe;
                else if (tir > ModerateTIR && outcome.Level == TorsionLevel.None)
                    outcome.Level = TorsionLevel.Moderate;
            }

            // بیشینهٔ دریفتِ محورهای کناری برای هر تراز/حالت بار/امتداد.
            if (driftSaw != null && !driftSaw.Contains(loadCase)) continue;
            // Edge drift also needs the Story and Max Drift columns. Without them only the TIR
            // grading is done.
            if (colMax < 0 || colStory < 0 || f.Length <= Math.Max(colMax, colStory)) continue;
            string story = f[colStory].Trim();
            double driftValue;
            if (story.Length == 0 || !double.TryParse(f[colMax].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out driftValue)) continue;
            string key = PlanIrregularityOutcome.Key(story, loadCase, itemDir);
            double previous;
            // Repeated rows for the same story, case and direction keep only the largest drift.
            if (!outcome.EdgeDrift.TryGetValue(key, out previous) || driftValue > previous)
                outcome.EdgeDrift[key] = driftValue;
        }
    }

    /// <summary>حالت بار را به X یا Y تبدیل می‌کند.</summary>
    private static string DirectionOf(string loadCase, string dirText, LoadCaseNames loadCases)
    {
        string lc = (loadCase ?? "").ToLowerInvariant();
        if (loadCases != null)
        {
            // Y names are tested before X names, so a case name that contains both resolves to Y.
            // Names are matched as substrings, not whole names.
            if (HasName(lc, loadCases.EyName ?? "EY")
                || HasName(lc, loadCases.SpyDriftName)
                || HasName(lc, loadCases.EyDriftName)) return "Y";
            if (HasName(lc, loadCases.ExName ?? "EX")
                || HasName(lc, loadCases.SpxDriftName)
                || HasName(lc, loadCases.ExDriftName)) return "X";
        }
        string dir = (dirText ?? "").ToUpperInvariant();
        // The Item text is used only when no configured case name matched, or when no names were
        // given.
        if (dir.Contains(" Y") || dir.EndsWith("Y")) return "Y";
        if (dir.Contains(" X") || dir.EndsWith("X")) return "X";
        return null;
    }

    private static bool HasName(string lc, string name)
    {
        return !string.IsNullOrEmpty(name) && lc.Contains(name.ToLowerInvariant());
    }

    /// <summary>مقدارِ Item را به X یا Y تبدیل می‌کند (مثل SPXD 0 X).</summary>
    private static string ItemDirection(string item)
    {
        string it = (item ?? "").Trim().ToUpperInvariant();
        // A direction is recognised only as a bare letter or after a space, as in "SPXD 0 X".
        if (it.EndsWith(" Y") || it == "Y") return "Y";
        if (it.EndsWith(" X") || it == "X") return "X";
        return null;
    }

    private static void Report(ControlContext ctx, PlanIrregularityOutcome outcome)
    {
        if (!outcome.Read) return;
        ctx.Log("بیشینهٔ نسبت نامنظمی پیچشی (TIR): " + outcome.MaxTIR.ToString("0.###")
            + "  ·  نامنظمی پیچشی: " + outcome.LevelText);
        if (outcome.Level == TorsionLevel.None)
        {
            ctx.Log("✅ نامنظمی پیچشی زیاد یا شدید ندارد — دریفت از مرکز جرم ملاک است.");
            return;
        }
        ctx.Log(outcome.Edition == 4
            ? "⚠ ویرایش ۴ بند ۳-۵-۴: با نامنظمی پیچشی " + outcome.LevelText + "، دریفت باید از بیشینهٔ محورهای کناری گرفته شود، نه مرکز جرم."
            : "⚠ بند ۳-۱۲-۱: با نامنظمی پیچشی " + outcome.LevelText + "، دریفت باید از بیشینهٔ محورهای کناری گرفته شود، نه مرکز جرم.");
        ctx.Log("   " + outcome.EdgeDrift.Count + " ردیفِ دریفتِ محورِ کناری خوانده شد.");
        if (outcome.Edition == 4)
        {
            ctx.Log("ℹ ویرایش ۴: ترکیبِ ۳۰٪ در دریفت نیست؛ بند ۳-۱-۴ ترکیبِ ۱۰۰٪ + ۳۰٪ را در طراحی می‌خواهد.");
        }
        else
        {
            ctx.Log("⚠ تبصرهٔ بند ۳-۱۲-۲: ترکیب ۱۰۰٪ + ۳۰٪ بین دو امتداد اعمال می‌شود (ضابطهٔ الف بند ۳-۶-۲).");
        }
    }

    /// <summary>جدول نامنظمی پیچشی برای کارنامهٔ HTML.</summary>
    public static ResultTable Table(PlanIrregularityOutcome outcome)
    {
        // A null outcome is accepted and reported the same way as an unread one.
        bool ed4 = outcome != null && outcome.Edition == 4;
        ResultTable table = new ResultTable(
            ed4 ? "نامنظمی پیچشی پلان — ۲۸۰۰ ویرایش ۴ بند ۱-۷-۱-ب و ۳-۵-۴" : "نامنظمی پیچشی پلان — بند ۱-۷ و ۳-۱۲-۱",
            new[] { "مورد", "مقدار" });
        if (outcome == null || !outcome.Read)
        {
            table.AddRow("وضعیت", "بررسی نشد — جدول گرفته نشد");
            return table;
        }
        table.AddRow("بیشینهٔ TIR", outcome.MaxTIR.ToString("0.###"));
        table.AddRow("آستانهٔ «زیاد»", ModerateTIR.ToString("0.0"));
        table.AddRow("آستانهٔ «شدید»", SevereTIR.ToString("0.0"));
        table.AddRow("نامنظمی پیچشی", outcome.LevelText);
        table.AddRow(ed4 ? "منبع دریفت (بند ۳-۵-۴)" : "منبع دریفت (بند ۳-۱۲-۱)",
            outcome.NeedsEdgeDrift ? "بیشینهٔ محورهای کناری" : "مرکز جرم");
        if (ed4)
        {
            table.AddRow("ترکیب ۱۰۰٪+۳۰٪ در دریفت", "در ویرایش ۴ نیست");
            table.AddRow("ترکیب ۱۰۰٪+۳۰٪ در طراحی (بند ۳-۱-۴)",
                outcome.NeedsDesign100_30 ? "لازم — نامنظمِ پیچشی در پلان"
                : outcome.IrregularFlag ? "لازم اگر نامنظمیِ پلانِ دیگری (هندسی، دیافراگم، خارج از صفحه، غیرموازی) دارد"
                : "لازم نیست (منظم در پلان)");
        }
        else
        {
            table.AddRow("ترکیب ۱۰۰٪+۳۰٪ (تبصرهٔ ۳-۱۲-۲)",
                outcome.NeedsCombination ? "اعمال شد" : "لازم نیست");
        }
        return table;
    }

    /// <summary>توضیحِ یک سطری برای هشدارها و کارپوشه.</summary>
    public static string Summary(PlanIrregularityOutcome outcome)
    {
        // Edition 4 returns an empty string when the table was unread, or when there is no
        // torsional irregularity and the building is not flagged.
        if (outcome != null && outcome.Edition == 4)
        {
            if (!outcome.Read) return "";
            if (outcome.Level == TorsionLevel.None)
            {
                if (!outcome.IrregularFlag) return "";
                return "ℹ ۲۸۰۰ ویرایش ۴ بند ۳-۱-۴: اگر ساختمان نامنظمیِ پلان (هندسی، دیافراگم، خارج از صفحه، غیرموازی) دارد، ترکیبِ ۱۰۰٪ + ۳۰٪ ِ زلزلهٔ دو امتداد در طراحی لازم است.";
            }
            return "ℹ این سازه نامنظمیِ پیچشیِ «" + outcome.LevelText + "» دارد (بیشینهٔ TIR = " + outcome.MaxTIR.ToString("0.###") + "، ۲۸۰۰ ویرایش ۴ بند ۱-۷-۱-ب). پس: دریفت از بیشینهٔ محورهای کناری گرفته شد (بند ۳-۵-۴)؛ و ترکیبِ ۱۰۰٪ + ۳۰٪ ِ زلزلهٔ دو امتداد در **طراحی** لازم است (بند ۳-۱-۴) — در دریفتِ ویرایش ۴ چنین ترکیبی نیست."
                + (outcome.Level == TorsionLevel.Severe ? " نامنظمیِ پیچشیِ شدید در پهنهٔ خطرِ متوسط و بالاتر فقط روی زمینِ نوعِ I تا III مجاز است (بند ۱-۷-۳-ب)." : "");
        }


        // Edition 5 produces text only for a read outcome with Moderate or Severe irregularity.
        if (outcome == null || !outcome.Read || outcome.Level == TorsionLevel.None) return "";
        StringBuilder sb = new StringBuilder();
        sb.Append("ℹ این سازه نامنظمی پیچشی «").Append(outcome.LevelText);
        sb.Append("» دارد (بیشینهٔ TIR = ").Append(outcome.MaxTIR.ToString("0.###"));
        sb.Append("، آستانهٔ زیاد ").Append(ModerateTIR.ToString("0.0"));
        sb.Append(" و شدید ").Append(SevereTIR.ToString("0.0")).Append(").\n");
        sb.Append("پس دو ضابطهٔ سخت‌گیرانه‌تر **اعمال شد**:\n");
        sb.Append("   • بند ۳-۱۲-۱ — دریفت به‌جای مرکز جرم، از بیشینهٔ ");
        sb.Append("محورهای کناری گرفته شد\n");
        sb.Append("   • تبصرهٔ بند ۳-۱۲-۲ — ترکیب ۱۰۰٪ امتدادِ خود با ");
        // This prints 30 on its own, separate from CrossShare, so a change to the share must be
        // made in both places.
        sb.Append(30.0.ToString("0")).Append("٪ امتدادِ عمود\n");
        sb.Append("یعنی جدولِ زیر از حالتِ عادی سخت‌گیرانه‌تر است و این درست است.\n");
        sb.Append("⚠ یک چیز را خودتان بررسی کنید: ضابطهٔ الف بند ۳-۶-۲ ");
        sb.Append("«سیستم‌های غیرموازی» را هم شامل می‌شود، و آن از مدل قابل ");
        sb.Append("تشخیص خودکار نیست. اگر سیستم لرزه‌برتان غیرموازی است، ");
        sb.Append("همین ترکیب از آن راه هم الزامی بوده.");
        return sb.ToString();
    }
}
