using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// تنظیماتِ کنترلِ درصدِ میلگردِ تیرها و ارتقای مقطع.
/// </summary>
public class BeamRebarPercentageSettings
{
    /// <summary>
    /// حداکثر درصد مجاز میل تیر (۹-۲۰-۶-۲-۲-۱): fy ≤ ۴۲۰ → ۰٫۰۲۵ •
    /// fy > ۴۲۰ → ۰٫۰۲۰.
    /// </summary>
    public double MaxRebarPercentage { get; set; }

    /// <summary>
    /// fy میلگرد طولیِ تیرها که از مدل خوانده می‌شود.
    /// </summary>
    public double RebarFy { get; set; }

    /// <summary>حداکثر دورههای ارتقا برای رفع درصد میل</summary>
    public int MaxIterations { get; set; }

    /// <summary>True: قطرِ میلگرد خودکار انتخاب می‌شود.</summary>
    public bool AutoBarDiameter { get; set; }
    /// <summary>قطرِ دستیِ میلگرد (mm) وقتی AutoBarDiameter=false.</summary>
    public int UserBarDiameter { get; set; }
    /// <summary>پوششِ بتن (mm).</summary>
    public double Cover { get; set; }
    /// <summary>قطرِ تنگ (mm).</summary>
    public int TieDiameter { get; set; }
    /// <summary>سقف کلی ارتفاع تیر؛ ۰ یعنی نامحدود.</summary>
    public double MaxBeamHeight { get; set; }

    /// <summary>سقف ارتفاع هر تیر (کلید: نامِ یکتای تیر)؛ بر سقف کلی مقدم است.</summary>
    public Dictionary<string, double> BeamHeightCaps { get; set; }


    /// <summary>مقداردهی اولیه تنظیمات</summary>
    public BeamRebarPercentageSettings()
    {
        // Matches the limit for fy ≤ 420. CodeRebarLimit.Apply may lower it after reading the
        // model.
        MaxRebarPercentage = 0.025;
        MaxIterations = 5;
        AutoBarDiameter = true;
        UserBarDiameter = 18;
        Cover = 40.0;
        TieDiameter = 10;
        // 0 means no global cap, so MaxAllowedHeight returns double.MaxValue.
        MaxBeamHeight = 0.0;           // نامحدود
        BeamHeightCaps = new Dictionary<string, double>();
    }

    /// <summary>خواندن تنظیمات از فرم</summary>
    public static BeamRebarPercentageSettings FromForm(Etabs.Sdk.ControlContext ctx)
    {
        return new BeamRebarPercentageSettings
        {
            MaxRebarPercentage = ctx.GetNumber("MaxRebarPercentage", 0.025),
            MaxIterations = (int)ctx.GetNumber("MaxIterations", 5),
            Cover = ctx.GetNumber("Cover", 40.0),
            TieDiameter = (int)ctx.GetNumber("TieDiameter", 10),
            AutoBarDiameter = ctx.GetBool("AutoBarDiameter", true),
            UserBarDiameter = (int)ctx.GetNumber("UserBarDiameter", 18),
            MaxBeamHeight = ctx.GetNumber("MaxBeamHeight", 0.0),
            BeamHeightCaps = ParseBeamHeightCaps(ctx.GetText("BeamHeightCapsText", ""))
        };
    }

    /// <summary>
    /// متنِ «کلید=مقدار» را (سطر به سطر یا جداشده با ;) می‌خواند؛ اولین بخش کلید و آخرین بخش مقدار است.
    /// </summary>
    public static Dictionary<string, double> ParseBeamHeightCaps(string text)
    {
        var dict = new Dictionary<string, double>();
        if (string.IsNullOrWhiteSpace(text)) return dict;

        // سطرها.
        string[] lines = text.Replace("\r", "").Split(new[] { '\n', ';' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string raw in lines)
        {
            string s = raw.Trim();
            if (s.Length == 0) continue;
            // کلید و مقدار.
            string[] parts = s.Split(new[] { '=', ':', ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) continue;
            string key = parts[0].Trim();
            // Middle tokens are ignored, so "B12 600 700" yields 700.
            string valStr = parts[parts.Length - 1].Trim();
            double val;
            // Values use a dot decimal. Zero, negative or unparseable values are dropped, and a
            // repeated key keeps its last value.
            if (double.TryParse(valStr, NumberStyles.Any, CultureInfo.InvariantCulture, out val) && val > 0 && key.Length > 0)
                dict[key] = val;
        }
        return dict;
    }

}
