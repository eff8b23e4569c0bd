/// <summary>
/// Values are implicit, 0 to 4 in declaration order.
/// </summary>
public enum PeriodFormulaGroup
{
    ConcreteMomentFrame,   // قاب خمشی بتنی
    SteelMomentFrame,      // قاب خمشی فولادی
    EccentricOrBuckling,   // مهاربندی با خروج از مرکزیت یا کمانش کنترل‌شده
    Other,                 // سایر سیستم‌ها
    EccentricBraced        // مهاربندی واگرا
}
