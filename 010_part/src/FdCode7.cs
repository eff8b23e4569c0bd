/// <summary>
/// مبحثِ هفتم: فشارِ مجازِ هر ترکیب، معیارِ فشار (حداکثر یا متوسط) و نشستِ یکنواختِ مجاز.
/// </summary>
public static class FdCode7
{
    /// <summary>
    /// جدولِ ۷-۴-۷: در ترکیبِ زلزله یا باد بی ضریبِ کاهنده ۱٫۵qa؛ ترکیب‌های با 0.7E و 0.75W افزایش نمی‌گیرند (۷-۴-۵-۳-۶).
    /// </summary>
    public static double Qa(double qa, FdLoadKey k)
    {
        return k.Lateral && k.LateralUnreduced ? 1.5 * qa : qa;
    }

    /// <summary>
    /// پیِ منفرد (صلب) روی خاکِ چسبنده با تنشِ حداکثر (۷-۴-۵-۱-۳)؛ بقیه با تنشِ متوسط (جدولِ ۷-۴-۵، ۷-۴-۵-۱-۹).
    /// </summary>
    public static bool UseMax(bool pad, bool clay)
    {
        return pad && clay;
    }

    /// <summary>
    /// جدولِ ۷-۴-۲، نشستِ یکنواختِ مجاز (mm): ماسه ۲۵ برای منفرد و نواری و ۵۰ برای گسترده؛ رس ۵۰ و ۷۵.
    /// </summary>
    public static double UniformSettlement(bool clay, string foundType)
    {
        bool mat = foundType == "mat";
        return clay ? (mat ? 75 : 50) : (mat ? 50 : 25);
    }
}
