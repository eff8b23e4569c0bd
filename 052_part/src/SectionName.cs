using System;
using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>پهنا و ارتفاعِ مقطع (سانتی‌متر) که از نامِ آن خوانده شده؛ صفر یعنی نام اندازه نداشت.</summary>
public class SectionNameInfo
{
    public double Width;
    public double Height;
}

/// <summary>خواندنِ اندازهٔ مقطع از نامش، مانندِ B30X50 (پهنا × ارتفاع به سانتی‌متر).</summary>
public static class SectionName
{
    private static readonly Regex Dims = new Regex(@"(\d+(?:\.\d+)?)\s*[xX×*]\s*(\d+(?:\.\d+)?)");

    public static SectionNameInfo Parse(string name)
    {
        var info = new SectionNameInfo();
        Match m = Dims.Match(name ?? "");
        if (m.Success)
        {
            info.Width = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            info.Height = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        }
        return info;
    }

    /// <summary>مقطعِ تیر نامی دارد که با B آغاز می‌شود (B30X50، Beam40x60).</summary>
    public static bool IsBeam(string name)
    {
        return (name ?? "").Trim().StartsWith("B", StringComparison.OrdinalIgnoreCase);
    }
}
