/// <summary>
/// Members are numbered in tens by family, so 41 and 43 belong to no member. The numbers are
/// explicit, so reordering members keeps their values.
/// </summary>
public enum LateralSystemType
{
    ConcreteSpecialMomentFrame = 1,   // قاب خمشی ویژه بتنی
    ConcreteIntermediateMomentFrame = 2,  // قاب خمشی متوسط بتنی
    ConcreteOrdinaryMomentFrame = 3,  // قاب خمشی معمولی بتنی
    SteelSpecialMomentFrame = 10,  // قاب خمشی ویژه فولادی
    SteelIntermediateMomentFrame = 11,  // قاب خمشی متوسط فولادی
    SteelOrdinaryMomentFrame = 12,  // قاب خمشی معمولی فولادی
    SteelConcentricBraced = 20,  // قاب مهاربندی هم‌محور فولادی
    SteelSpecialConcentricBraced = 21,  // قاب مهاربندی همگرا ویژه فولادی
    SteelEccentricBraced = 22,  // قاب مهاربندی واگرا فولادی
    SteelBucklingRestrainedBraced = 23,  // قاب مهاربندی کمانش کنترل‌شونده
    /// <summary>
    /// Here ordinary is 31 and intermediate is 32, unlike the frame families.
    /// </summary>
    ConcreteSpecialShearWall = 30,  // دیوار برشی ویژه بتنی
    ConcreteOrdinaryShearWall = 31,  // دیوار برشی معمولی بتنی
    ConcreteIntermediateShearWall = 32,  // دیوار برشی متوسط بتنی
    DualSpecialMomentFrameSpecialShearWall = 40,  // دوگانه: قاب خمشی ویژه + دیوار برشی ویژه
    DualIntermediateMomentFrameSpecialShearWall = 42,  // دوگانه: قاب خمشی متوسط + دیوار برشی ویژه
    DualIntermediateMomentFrameIntermediateShearWall = 44,  // دوگانه: قاب خمشی متوسط + دیوار برشی متوسط
    DualSpecialMomentFrameSCBF = 50,  // دوگانه: قاب خمشی ویژه + مهاربندی همگرا ویژه
    DualSpecialMomentFrameEBF = 51,  // دوگانه: قاب خمشی ویژه + مهاربندی واگرا
    BearingWallConcreteSpecial = 60,  // دیوار باربر بتنی ویژه
    BearingWallConcreteOrdinary = 61,  // دیوار باربر بتنی معمولی
    BearingWallConcreteIntermediate = 62,  // دیوار باربر بتنی متوسط
    Other = 99   // سایر سیستم‌ها
}
