using System.Globalization;
using Etabs.Sdk;

/// <summary>
/// تنظیمات طراحی برش لایه چشمی
/// </summary>
public class BorosheCheshmeSettings
{
    /// <summary>کد Framing Type برای ویژه.</summary>
    public const string SpecialCode = "2";
    /// <summary>کد Framing Type برای متوسط.</summary>
    public const string IntermediateCode = "1";
    public const string SpecialOption = "ویژه (Special)";

    public string FramingType { get; set; }   // "2" = ویژه | "1" = متوسط
    public double PhiJointShear { get; set; }
    public int MaxIterations { get; set; }
    public double MajorRatioLimit { get; set; }
    public double MinorRatioLimit { get; set; }

    public BorosheCheshmeSettings()
    {
        FramingType = SpecialCode;
        FramingSource = "";
        PhiJointShear = 0.85;
        MaxIterations = 5;
        MajorRatioLimit = 1.0;
        MinorRatioLimit = 1.0;
    }

    public bool IsSpecial => FramingType == SpecialCode;
    /// <summary>نامِ استاندارد نوع قاب.</summary>
    public string FramingTypeText => IsSpecial ? "Special" : "Intermediate";
    /// <summary>عنوان فارسی (نمایش پیام).</summary>
    public string FramingTypeTitle => IsSpecial ? "ویژه" : "متوسط";
    /// <summary>منشأِ تصمیم‌گیری (فرم/سیستم لرزه‌بر).</summary>
    public string FramingSource { get; set; }

    /// <summary>
    /// خواندن تنظیمات از فرم. اگر سیستم لرزه‌بر جهت‌ها داده شده باشد:
    /// هر دو جهت قاب خمشی ویژه → «ویژه»؛ وگرنه → «متوسط».
    /// </summary>
    public static BorosheCheshmeSettings FromForm(ControlContext ctx)
    {
        // Only an exact match with SpecialOption selects special, and a missing form key defaults
        // to special.
        string code = ctx.GetText("FramingType", SpecialOption) == SpecialOption ? SpecialCode : IntermediateCode;
        string source = "فرم (کادرِ «نوع قاب»)";
        string lsX = (LateralSystem(ctx, "LateralSystemX") ?? "").Trim();
        string lsY = (LateralSystem(ctx, "LateralSystemY") ?? "").Trim();
        // A lateral-system text in either direction overrides the form choice entirely.
        if (lsX.Length > 0 || lsY.Length > 0)
        {
            // If X is empty and Y is filled, X is treated as a dual special-moment-frame system,
            // which gives grade 4.
            if (lsX.Length == 0) lsX = "دوگانه: قاب خمشی ویژه + دیوار برشی ویژه";
            // An empty Y, or one starting with "همان", copies X, so a single direction decides
            // both.
            if (lsY.Length == 0 || lsY.StartsWith("همان", System.StringComparison.Ordinal)) lsY = lsX;
            int cx = FrameOf(lsX), cy = FrameOf(lsY);
            string system = "سیستمِ لرزه‌بر X: «" + lsX + "»، Y: «" + lsY + "»";
            // Special only when both directions grade 4. For example, X=4 and Y=2 gives
            // IntermediateCode, as do ordinary or non-moment-frame systems.
            if (cx == 4 && cy == 4)
                code = SpecialCode;                      // قاب خمشی ویژه در هر دو جهت
            else
                code = IntermediateCode;                 // سایر حالات (شامل ترکیبی)
            source = system;
        }

        return new BorosheCheshmeSettings
        {
            FramingType         = code,
            FramingSource       = source,
            PhiJointShear       = ctx.GetNumber("PhiJointShear", 0.85),
            MaxIterations       = (int)ctx.GetNumber("MaxIterations", 5),
            MajorRatioLimit     = ctx.GetNumber("MajorRatioLimit", 1.0),
            MinorRatioLimit     = ctx.GetNumber("MinorRatioLimit", 1.0)
        };
    }

    /// <summary>درجهٔ قاب خمشی در متن سیستم لرزه‌بر:
    /// 4 = ویژه، 2 = متوسط، 1 = معمولی، -1 = قاب خمشی نیست.</summary>
    private static int FrameOf(string s)
    {
        // Order matters. "دوگانه" is tested before "قاب خمشی", so a dual text counts as a moment
        // frame without that phrase. "معمولی" is tested before "متوسط".
        if (s.Contains("دوگانه")) return s.Contains("متوسط") ? 2 : 4;     // دوگانه: با قاب خمشی متوسط، وگرنه ویژه
        if (!s.Contains("قاب خمشی")) return -1;
        if (s.Contains("معمولی")) return 1;
        return s.Contains("متوسط") ? 2 : 4;
    }

    // متنِ انتخابی کادر، وگرنه مقدار ورودی
    private static string LateralSystem(ControlContext ctx, string key)
    {
        // Whitespace-only text falls back to the raw input value, which is converted with
        // invariant culture.
        string t = ctx.GetText(key, null);
        if (!string.IsNullOrWhiteSpace(t)) return t;
        var v = ctx.Input(key);
        return v == null ? null : System.Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
    }
}
