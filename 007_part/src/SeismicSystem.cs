using System;
using System.Collections.Generic;
using System.Globalization;
using Etabs.Sdk;

/// <summary>
/// ردهٔ لرزه‌ایِ قاب‌ها و دیوارها. ترتیبِ اعضا معنا دارد: از Intermediate به بالا ناحیهٔ بحرانی دارند.
/// </summary>
public enum FrameClass
{
    GravityPlain,   // قابِ ثقلیِ سازهٔ کم‌شکل‌پذیر (۹-۱۱)
    Ordinary,       // معمولی (۹-۲۰-۳)
    Intermediate,   // متوسط (۹-۲۰-۵)
    Gravity10,      // جزءِ سیستمِ لرزه‌بر نیست ولی سازه شکل‌پذیر است (۹-۲۰-۱۰)
    Special         // ویژه (۹-۲۰-۶)
}

/// <summary>
/// سیستمِ لرزه‌برِ دو امتداد، از LateralSystemX/Y (فرم یا گامِ قبلیِ بسته):
/// ردهٔ قاب و دیوارِ هر امتداد، ردهٔ ستون‌ها و Cd.
/// </summary>
public class SeismicSystem
{
    public string X = "", Y = "";
    public FrameClass FrameX, FrameY, WallX, WallY;
    public double CdX, CdY;

    /// <summary>ستون‌ها: سخت‌گیرترین امتداد.</summary>
    public FrameClass Column { get { return FrameX > FrameY ? FrameX : FrameY; } }

    /// <summary>سازهٔ شکل‌پذیر: در یکی از امتدادها قاب یا دیوارِ ویژه.</summary>
    public bool Ductile
    {
        get { return FrameX == FrameClass.Special || FrameY == FrameClass.Special || WallX == FrameClass.Special || WallY == FrameClass.Special; }
    }

    // Cd ِ سیستم‌های بتنیِ استانداردِ ۲۸۰۰ (ویرایش ۴)
    static readonly Dictionary<string, double> Cds = new Dictionary<string, double>
    {
        { "قاب خمشی بتنی ویژه", 5.5 }, { "قاب خمشی بتنی متوسط", 4.5 }, { "قاب خمشی بتنی معمولی", 2.5 },
        { "دیوار برشی بتنی ویژه", 5.0 }, { "دیوار برشی بتنی متوسط", 4.0 }, { "دیوار برشی بتنی معمولی", 3.0 },
        { "دوگانه: قاب خمشی ویژه + دیوار برشی ویژه", 5.5 }, { "دوگانه: قاب خمشی متوسط + دیوار برشی ویژه", 5.0 },
        { "دوگانه: قاب خمشی متوسط + دیوار برشی متوسط", 4.5 },
        { "دیوار باربر - دیوار برشی بتنی ویژه", 5.0 }, { "دیوار باربر - دیوار برشی بتنی متوسط", 4.0 },
        { "دیوار باربر - دیوار برشی بتنی معمولی", 3.5 },
    };

    public static SeismicSystem Read(ControlContext ctx)
    {
        string x = (Setting(ctx, "LateralSystemX") ?? "").Trim();
        if (x.Length == 0) x = (Setting(ctx, "LateralSystem") ?? "").Trim();
        if (x.Length == 0) x = "قاب خمشی بتنی متوسط";
        string y = (Setting(ctx, "LateralSystemY") ?? "").Trim();
        // «همان …» یا خالی: مانندِ X
        if (y.Length == 0 || y.StartsWith("همان", StringComparison.Ordinal)) y = x;
        var s = new SeismicSystem { X = x, Y = y, WallX = Wall(x), WallY = Wall(y) };
        bool ductile = s.WallX == FrameClass.Special || s.WallY == FrameClass.Special || Moment(x) == FrameClass.Special || Moment(y) == FrameClass.Special;
        s.FrameX = Frame(x, ductile); s.FrameY = Frame(y, ductile);
        s.CdX = Cd(x, s.FrameX > s.WallX ? s.FrameX : s.WallX); s.CdY = Cd(y, s.FrameY > s.WallY ? s.FrameY : s.WallY);
        return s;
    }

    /// <summary>ردهٔ تیری که امتدادِ پلانش (dx, dy) است.</summary>
    public FrameClass Beam(double dx, double dy)
    {
        return Math.Abs(dx) >= Math.Abs(dy) ? FrameX : FrameY;
    }

    public string Describe()
    {
        return "سیستمِ لرزه‌بر — X: " + X + " (قاب " + Fa(FrameX) + ")، Y: " + Y + " (قاب " + Fa(FrameY) + ")";
    }

    public static string Fa(FrameClass c)
    {
        switch (c)
        {
            case FrameClass.Special: return "ویژه";
            case FrameClass.Intermediate: return "متوسط";
            case FrameClass.Ordinary: return "معمولی";
            case FrameClass.Gravity10: return "ثقلی در سازهٔ شکل‌پذیر (۹-۲۰-۱۰)";
            default: return "ثقلی";
        }
    }

    /// <summary>نامِ رده برای نقشه.</summary>
    public static string Code(FrameClass c)
    {
        switch (c)
        {
            case FrameClass.Special: return "SPECIAL - 9-20-6";
            case FrameClass.Intermediate: return "INTERMEDIATE - 9-20-5";
            case FrameClass.Ordinary: return "ORDINARY - 9-20-3";
            case FrameClass.Gravity10: return "NOT PART OF SFRS - 9-20-10";
            default: return "GRAVITY - 9-11";
        }
    }

    /// <summary>ضوابطِ ویژه (و قابِ ثقلیِ سازهٔ شکل‌پذیر که همان‌ها را می‌گیرد).</summary>
    public static bool SpecialDetailing(FrameClass c)
    {
        return c == FrameClass.Special || c == FrameClass.Gravity10;
    }

    // شکل‌پذیری از واژه‌های متن: معمولی / متوسط / (بقیه) ویژه
    static FrameClass Grade(string s)
    {
        return s.Contains("معمولی") ? FrameClass.Ordinary : s.Contains("متوسط") ? FrameClass.Intermediate : FrameClass.Special;
    }

    // بخشِ قابِ خمشیِ متن (در دوگانه پیش از «+»)؛ GravityPlain وقتی قابِ خمشی نیست
    static FrameClass Moment(string s)
    {
        int i = s.IndexOf("قاب خمشی", StringComparison.Ordinal);
        if (i < 0) return FrameClass.GravityPlain;
        string part = s.Substring(i);
        int plus = part.IndexOf('+');
        return Grade(plus > 0 ? part.Substring(0, plus) : part);
    }

    static FrameClass Frame(string s, bool ductile)
    {
        var m = Moment(s);
        if (m != FrameClass.GravityPlain) return m;
        return ductile ? FrameClass.Gravity10 : FrameClass.GravityPlain;
    }

    static FrameClass Wall(string s)
    {
        int i = s.IndexOf("دیوار برشی", StringComparison.Ordinal);
        if (i < 0) i = s.IndexOf("دیوار", StringComparison.Ordinal);
        return i < 0 ? FrameClass.GravityPlain : Grade(s.Substring(i));
    }

    static double Cd(string s, FrameClass c)
    {
        double v;
        if (Cds.TryGetValue(s, out v)) return v;
        return c == FrameClass.Special ? 5.5 : c == FrameClass.Intermediate ? 4.5 : 2.5;
    }

    static string Setting(ControlContext ctx, string key)
    {
        if (ctx == null) return null;
        string t = ctx.GetText(key, null);
        if (!string.IsNullOrWhiteSpace(t)) return t;
        object o = ctx.Input(key);
        return o == null ? null : Convert.ToString(o, CultureInfo.InvariantCulture);
    }
}
