using System;
using Etabs.Sdk;

/// <summary>
/// پارامترهای کنترل پایداری (مبحث دهم ویرایش ششم، بند ۱۰-۲-۷ و پیوست ج)
/// </summary>
public class StabilityParameters
{
    /// <summary>ضریب اهمیت I ساختمان</summary>
    public double ImportanceFactor { get; set; }

    /// <summary>ضریب تغییر مکان Cd در راستای X</summary>
    public double CdX { get; set; }

    /// <summary>ضریب تغییر مکان Cd در راستای Y</summary>
    public double CdY { get; set; }

    /// <summary>ضریب β در رابطه θmax = 0.5 / (β·Cd)</summary>
    public double BetaRatio { get; set; }

    /// <summary>در صورت فعال بودن: اعمال الزامات روش تحلیل مستقیم (سختی کاهش‌یافته 0.8τbEI، 0.8EA و بارهای فرضی Ni = 0.002 Yi)</summary>
    public bool ApplyDirectAnalysis { get; set; }

    /// <summary>بررسی اثرات پی-دلتا</summary>
    public bool CheckPDelta { get; set; }

    /// <summary>محاسبه ضریب θ مجاز در راستای X بر اساس β و Cd (حداکثر ۰.۲۵)</summary>
    public double ThetaMaxX
    {
        get
        {
            double den = BetaRatio * CdX;
            // The limit is θmax = 0.5/(β·Cd), capped at 0.25. For example, β=1 with Cd=5.5 gives
            // 0.0909, and Cd=1.5 gives 0.333, which is capped to 0.25. A non-positive denominator
            // returns the cap.
            return den > 0 ? Math.Min(0.5 / den, 0.25) : 0.25;
        }
    }

    /// <summary>محاسبه ضریب θ مجاز در راستای Y</summary>
    public double ThetaMaxY
    {
        get
        {
            double den = BetaRatio * CdY;
            return den > 0 ? Math.Min(0.5 / den, 0.25) : 0.25;
        }
    }

    /// <summary>
    /// استخراج و نرمال‌سازی مقادیر ورودی از فرم ویرایشگر
    /// </summary>
    public static StabilityParameters FromForm(ControlContext ctx)
    {
        double i = ctx.GetNumber("ImportanceFactor", 1.0);
        // Zero or negative inputs fall back to the defaults.
        if (i <= 0) i = 1.0;

        double cdX = ctx.GetNumber("CdX", 5.5);
        if (cdX <= 0) cdX = 5.5;

        double cdY = ctx.GetNumber("CdY", 5.5);
        if (cdY <= 0) cdY = 5.5;

        double beta = ctx.GetNumber("BetaRatio", 1.0);
        // β outside (0, 1] is reset to 1.0.
        if (beta <= 0 || beta > 1) beta = 1.0;

        bool arm = ctx.GetBool("ApplyDirectAnalysis", false);
        bool pDelta = ctx.GetBool("CheckPDelta", true);

        return new StabilityParameters
        {
            ImportanceFactor = i,
            CdX = cdX,
            CdY = cdY,
            BetaRatio = beta,
            ApplyDirectAnalysis = arm,
            CheckPDelta = pDelta
        };
    }
}
