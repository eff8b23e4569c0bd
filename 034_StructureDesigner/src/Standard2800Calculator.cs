using System;

/// <summary>
/// استاندارد ۲۸۰۰ — محاسبۀ پارامترهای طراحی لرزه‌ای.
/// این کلاس Ru, Cd, Sa, Cmin, C, زمان‌های تناوب و ضریب K توزیع نیرو را حساب می‌کند.
/// </summary>
public class Standard2800Calculator
{
    /// <summary>زمان تناوبِ گذارِ بلند TL (ثانیه)</summary>
    public const double TL = 6.0;

    /// <summary>سقف تناوب تحلیلی = ضریبِ ۱٫۴ × تناوب تجربی (بند ۳-۸-۱-پ).</summary>
    public const double AnalyticalPeriodCap = 1.4;

    // ========== انتخاب الگوریتم طبق ویرایش ==========

    /// <summary>محاسبۀ همهٔ پارامترها طبق ویرایشِ استاندارد (۴ یا ۵).</summary>
    public Standard2800Output Calculate(Standard2800Input input)
    {
        // Edition 4 is delegated before validation, so the checks below apply only to the edition
        // 5 path.
        if (input.Edition == 4) return Code2800Ed4.Calculate(input);

        // This must run before the table lookups: SiteClass indexes five-row tables as siteClass −
        // 1, so class 6 or an out-of-range value would overrun them.
        ValidateInput(input);

        LateralSystemInfo sysX = LateralSystemCatalog.Get(input.SystemX);
        LateralSystemInfo sysY = LateralSystemCatalog.Get(input.SystemY);

        var output = new Standard2800Output
        {
            RuX = sysX.Ru,
            RuY = sysY.Ru,
            CdX = sysX.Cd,
            CdY = sysY.Cd,
            Omega0X = sysX.Omega0,
            Omega0Y = sysY.Omega0,
            Edition = 5,
            AnalyticalPeriodCapUsed = AnalyticalPeriodCap
        };

        // ضرایب بازتاب پایه: FS و F1
        output.Fs = SiteFactorShort(input.SiteClass, input.Ss);
        // Every table factor is at least 1.0, and Ss and S1 are validated as positive, so SDS and
        // SD1 are positive and the divisions below are defined.
        output.F1 = SiteFactorLong(input.SiteClass, input.S1);

        // SMS و SM1
        output.SMS = output.Fs * input.Ss;
        output.SM1 = output.F1 * input.S1;

        // SDS و SD1
        output.SDS = (2.0 / 3.0) * output.SMS;
        output.SD1 = (2.0 / 3.0) * output.SM1;

        // T0 و Ts
        output.T0 = 0.2 * output.SD1 / output.SDS;
        output.Ts = output.SD1 / output.SDS;
        output.TL = TL;

        // زمان‌های تناوب تجربی
        double empiricalPeriodX = EmpiricalPeriod(input.BuildingHeight, sysX.FormulaGroup, input.HasInfillX);
        double empiricalPeriodY = EmpiricalPeriod(input.BuildingHeight, sysY.FormulaGroup, input.HasInfillY);
        output.EmpiricalPeriodX = empiricalPeriodX;
        output.EmpiricalPeriodY = empiricalPeriodY;

        // زمان تناوب طراحی (نهایی) — طبق استاندارد: min(T_ETABS, AnalyticalPeriodCap × T_تجربی)
        output.FinalPeriodX = Math.Min(input.EtabsPeriodX, AnalyticalPeriodCap * empiricalPeriodX);
        output.FinalPeriodY = Math.Min(input.EtabsPeriodY, AnalyticalPeriodCap * empiricalPeriodY);

        // طیف طراحی Sa با زمان تناوب طراحی نهایی
        output.SaX = SpectralAcceleration(output.FinalPeriodX, output.SDS, output.SD1, output.T0, output.Ts);
        output.SaY = SpectralAcceleration(output.FinalPeriodY, output.SDS, output.SD1, output.T0, output.Ts);

        // حداقل برش پایه
        output.Cmin = Math.Max(0.044 * output.SDS * input.ImportanceFactor, 0.01);
        output.CminX = output.Cmin;
        output.CminY = output.Cmin;
        // شرط حدی آیین‌نامه: اگر S1 ≥ 0.6 باشد، C_min = max(..., 0.5 S1 / (R/I))
        if (input.S1 >= 0.6)
        {
            // The S1 limit depends on each direction's Ru, so CminX and CminY may differ while
            // Cmin keeps the common value.
            double limitX = 0.5 * input.S1 / (sysX.Ru / input.ImportanceFactor);
            double limitY = 0.5 * input.S1 / (sysY.Ru / input.ImportanceFactor);
            output.CminX = Math.Max(output.CminX, limitX);
            output.CminY = Math.Max(output.CminY, limitY);
        }

        // ضرایب طراحی برش پایه C
        output.CX = Math.Max(output.CminX, output.SaX / (sysX.Ru / input.ImportanceFactor));
        output.CY = Math.Max(output.CminY, output.SaY / (sysY.Ru / input.ImportanceFactor));

        // ضرایب توزیع طراحی نیرو K
        output.KX = DistributionExponent(output.FinalPeriodX);
        output.KY = DistributionExponent(output.FinalPeriodY);

        // ضرایب دریفت با زمان تناوب ETABS محاسبه می‌شوند
        ComputeDriftCoefficients(input, output, sysX, sysY);

        return output;
    }

    // ========== اعتبارسنجی ورودی ==========

    private void ValidateInput(Standard2800Input input)
    {
        if (input.BuildingHeight <= 0)
            throw new ArgumentException("ارتفاع ساختمان باید مثبت باشد");
        if (input.ImportanceFactor <= 0)
            throw new ArgumentException("ضریب اهمیت باید مثبت باشد");
        if (input.Ss <= 0)
            throw new ArgumentException("Ss باید مثبت باشد — از نقشه‌های شتاب طیفی آیین‌نامه بخوانید");
        if (input.S1 <= 0)
            throw new ArgumentException("S1 باید مثبت باشد — از نقشه‌های شتاب طیفی آیین‌نامه بخوانید");
        if (input.SiteClass < 1 || input.SiteClass > 6)
            throw new ArgumentException("نوع زمین باید بین ۱ (I) تا ۶ (VI) باشد");
        if (input.SiteClass == 6)
            throw new ArgumentException("زمین نوع VI طیف طرح استاندارد ندارد — بند ۲-۸ مطالعهٔ ویژهٔ ساختگاه را الزامی می‌کند");
        if (input.EtabsPeriodX <= 0 || input.EtabsPeriodY <= 0)
            throw new ArgumentException("زمان تناوب ETABS باید مثبت باشد");
    }

    // ========== ضرایب بازتاب پایه ==========

    private static readonly double[] SsPoints = { 0.5, 0.75, 1.0, 1.25, 1.5 };
    private static readonly double[][] FsTable = {
        new double[] { 1.0, 1.0, 1.0, 1.0, 1.0 },
        new double[] { 1.2, 1.2, 1.1, 1.0, 1.0 },
        new double[] { 1.3, 1.2, 1.1, 1.0, 1.0 },
        new double[] { 1.6, 1.3, 1.3, 1.1, 1.1 },
        new double[] { 1.6, 1.4, 1.4, 1.2, 1.2 }
    };

    /// <summary>ضریب بازتاب پایه در پریود کوتاه — درون‌یابی خطی</summary>
    public static double SiteFactorShort(int siteClass, double ss)
    {
        // Values outside the Ss range are clamped to the end columns.
        return Interpolate(SsPoints, FsTable[siteClass - 1], ss);
    }

    private static readonly double[] S1Points = { 0.2, 0.3, 0.4, 0.5, 0.6 };
    private static readonly double[][] F1Table = {
        new double[] { 1.0, 1.0, 1.0, 1.0, 1.0 },
        new double[] { 1.5, 1.3, 1.3, 1.3, 1.3 },
        new double[] { 2.2, 2.1, 2.1, 2.1, 2.1 },
        new double[] { 3.3, 3.3, 3.2, 2.8, 2.8 },
        new double[] { 2.2, 2.1, 2.1, 2.1, 2.1 }
    };

    /// <summary>ضریب بازتاب پایه در پریود بلند — درون‌یابی خطی</summary>
    public static double SiteFactorLong(int siteClass, double s1)
    {
        return Interpolate(S1Points, F1Table[siteClass - 1], s1);
    }

    private static double Interpolate(double[] points, double[] values, double x)
    {
        // Example: class 4 with Ss = 0.6 gives t = 0.4 and 1.6 + 0.4 × (1.3 − 1.6) = 1.48.
        if (x <= points[0]) return values[0];
        if (x >= points[points.Length - 1]) return values[values.Length - 1];

        for (int i = 0; i < points.Length - 1; i++)
        {
            if (x <= points[i + 1])
            {
                double t = (x - points[i]) / (points[i + 1] - points[i]);
                return values[i] + t * (values[i + 1] - values[i]);
            }
        }

        return values[values.Length - 1];
    }

    // ========== طیف طراحی Sa ==========

    /// <summary>شتاب طیفی طرح Sa برای زمان تناوب T</summary>
    public static double SpectralAcceleration(double T, double sds, double sd1, double t0, double ts)
    {
        // The curve rises linearly from 0.4 × SDS at T = 0; it is continuous at Ts because SD1 /
        // Ts = SDS.
        if (T < t0)
            return sds * (0.4 + 0.6 * T / t0);
        if (T <= ts)
            return sds;
        // Past TL, Sa decays with 1/T².
        if (T <= TL)
            return sd1 / T;
        return sd1 * TL / (T * T);
    }

    // ========== زمان تناوب تجربی ==========

    public static double EmpiricalPeriod(double H, PeriodFormulaGroup group, bool infillBlocks)
    {
        // Infill takes precedence over the system group.
        if (infillBlocks)
            return 0.049 * Math.Pow(H, 0.75);

        switch (group)
        {
            case PeriodFormulaGroup.SteelMomentFrame:
                return 0.072 * Math.Pow(H, 0.8);
            case PeriodFormulaGroup.ConcreteMomentFrame:
                return 0.047 * Math.Pow(H, 0.9);
            case PeriodFormulaGroup.EccentricOrBuckling:
                return 0.073 * Math.Pow(H, 0.75);
            case PeriodFormulaGroup.EccentricBraced:
                return 0.073 * Math.Pow(H, 0.75);
            default:
                return 0.049 * Math.Pow(H, 0.75);
        }
    }

    // ========== ضریب توزیع نیرو K ==========

    /// <summary>T بر حسب ثانیه بگیرید</summary>
    public static double DistributionExponent(double T)
    {
        // The three pieces meet: 0.5 × 0.5 + 0.75 = 1.0 and 0.5 × 2.5 + 0.75 = 2.0; T = 1.0 gives
        // 1.25.
        if (T < 0.5)
            return 1.0;
        if (T > 2.5)
            return 2.0;
        return 0.5 * T + 0.75;
    }

    private void ComputeDriftCoefficients(
        Standard2800Input input, Standard2800Output output,
        LateralSystemInfo sysX, LateralSystemInfo sysY)
    {
        // Drift uses the uncapped ETABS period but the same strength Cmin floors.
        double T_dx = input.EtabsPeriodX;
        double T_dy = input.EtabsPeriodY;
        output.DriftPeriodX = T_dx;
        output.DriftPeriodY = T_dy;

        double saDX = SpectralAcceleration(T_dx, output.SDS, output.SD1, output.T0, output.Ts);
        double saDY = SpectralAcceleration(T_dy, output.SDS, output.SD1, output.T0, output.Ts);

        output.CDriftX = Math.Max(output.CminX, saDX / (sysX.Ru / input.ImportanceFactor));
        output.CDriftY = Math.Max(output.CminY, saDY / (sysY.Ru / input.ImportanceFactor));
        output.KDriftX = DistributionExponent(T_dx);
        output.KDriftY = DistributionExponent(T_dy);
    }
}
