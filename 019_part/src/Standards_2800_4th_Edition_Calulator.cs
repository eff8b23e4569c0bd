/*
 * Computes the 2800 seismic coefficients for both directions, sending edition 4 input to
 * Code2800Ed4 and every other edition through the fifth-edition spectral method. That path runs in
 * a fixed order: site factors interpolated from Ss and S1, then SDS, SD1 and the corner periods,
 * then each direction's capped period, spectral acceleration, minimum coefficient and R/I division
 * giving C and K. Drift coefficients are computed last from values already on the output.
 */
using System;

public class Standard2800Calculator
{
    // Long-period transition period TL (s)
    public const double TL = 6.0;

    // Section 2-10-6: the analytical T is capped at 1.40*Ta
    public const double AnalyticalPeriodCap = 1.40;

    // Edition 5 site-factor tables (section 2-3)
    static readonly double[] SsPoints = { 0.50, 0.75, 1.00, 1.25, 1.50 };
    static readonly double[][] FsTable = {
        new double[] { 1.0, 1.0, 1.0, 1.0, 1.0 },
        new double[] { 1.2, 1.2, 1.1, 1.0, 1.0 },
        new double[] { 1.3, 1.2, 1.1, 1.0, 1.0 },
        new double[] { 1.6, 1.3, 1.3, 1.1, 1.1 },
        new double[] { 1.6, 1.4, 1.4, 1.2, 1.2 }  // Type V
    };
    static readonly double[] S1Points = { 0.20, 0.30, 0.40, 0.50, 0.60 };
    /// <summary>
    /// Same site order as FsTable, with columns lining up with S1Points; S1 below 0.20 or above
    /// 0.60 takes the first or last column.
    /// </summary>
    static readonly double[][] F1Table = {
        new double[] { 1.0, 1.0, 1.0, 1.0, 1.0 },
        new double[] { 1.5, 1.3, 1.3, 1.3, 1.3 },
        new double[] { 2.2, 2.1, 2.1, 2.1, 2.1 },
        new double[] { 3.3, 3.3, 3.2, 2.8, 2.8 },
        new double[] { 2.2, 2.1, 2.1, 2.1, 2.1 }  // Type V
    };

    public Standard2800Output Calculate(Standard2800Input input)
    {
        // Edition 4 returns before ValidateInput and is checked by Code2800Ed4's own rules; any
        // other Edition value, not only 5, takes the fifth-edition path and is reported as 5.
        if (input.Edition == 4)
        {
            // Edition 4 uses the design acceleration A and its own spectrum
            return Code2800Ed4.Calculate(input);
        }

        // Calculations are based on the 5th edition of Iran's 2800 standard
        ValidateInput(input);

        var sysX = LateralSystemCatalog.Get(input.SystemX);
        var sysY = LateralSystemCatalog.Get(input.SystemY);

        Standard2800Output output = new Standard2800Output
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

        // Clauses 2-6-2 and 2-6-4 — Fs and F1
        output.Fs = SiteFactorShort(input.SiteClass, input.Ss);
        output.F1 = SiteFactorLong(input.SiteClass, input.S1);

        // Clauses 2-5-2 and 2-5-5 — Eqs. 2-4 … 2-8
        output.SMS = output.Fs * input.Ss;
        output.SM1 = output.F1 * input.S1;
        // Example: site II with Ss = 0.9 gives Fs = 1.14, SMS = 1.026 and SDS = 0.684.
        output.SDS = (2.0 / 3.0) * output.SMS;
        output.SD1 = (2.0 / 3.0) * output.SM1;
        output.T0 = 0.2 * output.SD1 / output.SDS;
        output.Ts = output.SD1 / output.SDS;
        output.TL = TL;

        // Clause 2-9-3 (Table 2-3)
        double empiricalX = EmpiricalPeriod(input.BuildingHeight, sysX.FormulaGroup, input.HasInfillX);
        double empiricalY = EmpiricalPeriod(input.BuildingHeight, sysY.FormulaGroup, input.HasInfillY);
        output.EmpiricalPeriodX = empiricalX;
        output.EmpiricalPeriodY = empiricalY;

        // Clause 2-10-6: analytical period capped at 1.40*Ta
        output.FinalPeriodX = Math.Min(input.EtabsPeriodX, AnalyticalPeriodCap * empiricalX);
        // There is no lower bound here, unlike edition 4: an ETABS period below Ta is used as is.
        // Example: Ta = 0.56 s, ETABS 0.9 s gives min(0.9, 0.784) = 0.784 s.
        output.FinalPeriodY = Math.Min(input.EtabsPeriodY, AnalyticalPeriodCap * empiricalY);

        // Clause 2-9-2 — spectrum in g
        output.SaX = SpectralAcceleration(output.FinalPeriodX, output.SDS, output.SD1, output.T0, output.Ts);
        output.SaY = SpectralAcceleration(output.FinalPeriodY, output.SDS, output.SD1, output.T0, output.Ts);

        // Clause 3-12-3 — minimum seismic coefficient
        output.Cmin = Math.Max(0.044 * output.SDS * input.ImportanceFactor, 0.01);
        output.CminX = output.Cmin;
        output.CminY = output.Cmin;
        // Clause 3-12-4 — raised minimum where S1 >= 0.6
        if (input.S1 >= 0.60)
        {
            // Dividing by Ru/I is 0.5·S1·I/Ru; with S1 = 0.6, Ru = 5 and I = 1 this is 0.06, which
            // replaces the minimum only if larger.
            output.CminX = Math.Max(output.CminX, 0.50 * input.S1 / (sysX.Ru / input.ImportanceFactor));
            output.CminY = Math.Max(output.CminY, 0.50 * input.S1 / (sysY.Ru / input.ImportanceFactor));
        }

        // Clause 3-12-5 — Eq. 3-3
        output.CX = Math.Max(output.CminX, output.SaX / (sysX.Ru / input.ImportanceFactor));
        // C is the larger of the direction's minimum and Sa·I/Ru, so a small spectral value never
        // takes C below CminX or CminY.
        output.CY = Math.Max(output.CminY, output.SaY / (sysY.Ru / input.ImportanceFactor));

        // Clause 3-12-5-2 — Eq. 3-4
        output.KX = DistributionExponent(output.FinalPeriodX);
        output.KY = DistributionExponent(output.FinalPeriodY);

        // Section 3-12-5-3 — drift analysis forces
        ComputeDriftCoefficients(input, output, sysX, sysY);

        return output;
    }

    /// <summary>
    /// Throws on the first failure in order; site type V passes while VI and anything outside 1 to
    /// 6 are rejected, which keeps the site-factor table row index in range.
    /// </summary>
    private void ValidateInput(Standard2800Input input)
    {
        if (input.BuildingHeight <= 0)
        {
            throw new ArgumentException("ارتفاع ساختمان باید مثبت باشد");
        }

        if (input.ImportanceFactor <= 0)
        {
            throw new ArgumentException("ضریب اهمیت باید مثبت باشد");
        }

        if (input.Ss <= 0)
        {
            throw new ArgumentException("Ss باید مثبت باشد — از نقشه‌های شتاب طیفی آیین‌نامه بخوانید");
        }

        if (input.S1 <= 0)
        {
            throw new ArgumentException("S1 باید مثبت باشد — از نقشه‌های شتاب طیفی آیین‌نامه بخوانید");
        }

        if (input.SiteClass < 1 || input.SiteClass > 6)
        {
            throw new ArgumentException("نوع زمین باید بین ۱ (I) تا ۶ (VI) باشد");
        }

        if (input.SiteClass == 6)
        {
            throw new ArgumentException("زمین نوع VI طیف طرح استاندارد ندارد — بند ۲-۸ مطالعهٔ ویژهٔ ساختگاه را الزامی می‌کند");
        }

        if (input.EtabsPeriodX <= 0 || input.EtabsPeriodY <= 0)
        {
            throw new ArgumentException("زمان تناوب ETABS باید مثبت باشد");
        }
    }

    // Fs/F1 are interpolated from Ss and S1 for each site class
    public static double SiteFactorShort(int siteClass, double ss)
    {
        return Interpolate(SsPoints, FsTable[siteClass - 1], ss);
    }

    public static double SiteFactorLong(int siteClass, double s1)
    {
        return Interpolate(S1Points, F1Table[siteClass - 1], s1);
    }

    /// <summary>
    /// Piecewise-linear lookup with flat ends. Example: Ss = 0.9 on row II lies between 0.75 and
    /// 1.00, ratio 0.6, giving 1.2 + 0.6·(1.1 − 1.2) = 1.14.
    /// </summary>
    private static double Interpolate(double[] points, double[] values, double x)
    {
        if (x <= points[0])
        {
            return values[0];
        }
        if (x >= points[points.Length - 1])
        {
            return values[values.Length - 1];
        }

        for (int i = 0; i < points.Length - 1; i++)
        {
            if (x <= points[i + 1])
            {
                double ratio = (x - points[i]) / (points[i + 1] - points[i]);
                return values[i] + ratio * (values[i + 1] - values[i]);
            }
        }

        return values[values.Length - 1];
    }

    // Design spectrum in g
    public static double SpectralAcceleration(double T, double sds, double sd1, double t0, double ts)
    {
        // The branches join continuously: the ramp reaches sds at t0, the plateau sds equals
        // sd1/ts because ts = sd1/sds, and both descending forms give sd1/TL at TL.
        if (T < t0)
        {
            return sds * (0.4 + 0.6 * T / t0);
        }
        if (T <= ts)
        {
            return sds;
        }
        if (T <= TL)
        {
            return sd1 / T;
        }
        return sd1 * TL / (T * T);
    }

    // Clause 2-9-3, Table 2-3
    public static double EmpiricalPeriod(double H, PeriodFormulaGroup group, bool infillBlocks)
    {
        // Infill overrides the structural group here, whereas edition 4 multiplies only the
        // moment-frame formulas by 0.8.
        if (infillBlocks)
        {
            return 0.049 * Math.Pow(H, 0.75);
        }

        switch (group)
        {
            case PeriodFormulaGroup.SteelMomentFrame:
                return 0.072 * Math.Pow(H, 0.8);
            case PeriodFormulaGroup.ConcreteMomentFrame:
                return 0.047 * Math.Pow(H, 0.9);
            case PeriodFormulaGroup.EccentricOrBuckling:
            case PeriodFormulaGroup.EccentricBraced:
                return 0.073 * Math.Pow(H, 0.75);
            default:
                return 0.049 * Math.Pow(H, 0.75);
        }
    }

    // Clause 3-12-5-2
    public static double DistributionExponent(double T)
    {
        // K rises linearly from 1.0 at 0.5 s to 2.0 at 2.5 s and is flat outside; T = 1.0 s gives
        // 1.25.
        if (T < 0.5)
        {
            return 1.0;
        }
        if (T > 2.5)
        {
            return 2.0;
        }
        return 0.5 * T + 0.75;
    }

    // Section 3-12-5-3: drift coefficients use the uncapped ETABS period with the
    // same minimum and R/I form as the static coefficients.
    private void ComputeDriftCoefficients(Standard2800Input input, Standard2800Output output, LateralSystemInfo sysX, LateralSystemInfo sysY)
    {
        // Drift period is the ETABS period, used without the cap
        double driftPeriodX = input.EtabsPeriodX;
        double driftPeriodY = input.EtabsPeriodY;
        output.DriftPeriodX = driftPeriodX;
        output.DriftPeriodY = driftPeriodY;

        // Reads SDS, SD1, T0, Ts, CminX and CminY from the output, so it must run after Calculate
        // has set them.
        double saUx = SpectralAcceleration(driftPeriodX, output.SDS, output.SD1, output.T0, output.Ts);
        double saUy = SpectralAcceleration(driftPeriodY, output.SDS, output.SD1, output.T0, output.Ts);

        // CU = Max(Cmin, Sa/(Ru/I))
        output.CDriftX = Math.Max(output.CminX, saUx / (sysX.Ru / input.ImportanceFactor));
        output.CDriftY = Math.Max(output.CminY, saUy / (sysY.Ru / input.ImportanceFactor));

        output.KDriftX = DistributionExponent(driftPeriodX);
        output.KDriftY = DistributionExponent(driftPeriodY);
    }
}

/// <summary>
/// Serves both editions: edition 4 reads DesignAcceleration and not Ss or S1, the fifth-edition
/// path the reverse; the other members are used by both.
/// </summary>
public class Standard2800Input
{
    // 5: fifth edition (spectral method), 4: fourth edition (design acceleration A)
    public int Edition { get; set; }

    // Design acceleration A (edition 4 only)
    public double DesignAcceleration { get; set; }

    public Standard2800Input()
    {
        // The fifth edition is the default
        Edition = 5;
    }

    public double BuildingHeight { get; set; }
    public double ImportanceFactor { get; set; }

    public double Ss { get; set; }
    public double S1 { get; set; }

    // 1 .. 6 maps to site types I..VI; 6 is rejected in validation (no standard spectrum)
    public int SiteClass { get; set; }
    /// <summary>
    /// Each direction's system and infill flag select its Ru, Cd, Omega0 and empirical-period
    /// formula.
    /// </summary>
    public LateralSystemType SystemX { get; set; }
    public LateralSystemType SystemY { get; set; }
    public bool HasInfillX { get; set; }
    public bool HasInfillY { get; set; }
    public double EtabsPeriodX { get; set; }
    public double EtabsPeriodY { get; set; }
}

/// <summary>
/// Only the chosen edition's fields are filled: edition 4 leaves Fs, F1, SMS, SM1, SDS, SD1, TL,
/// SaX and SaY at zero, and the fifth edition leaves A, S0, S and the B1, N and B fields at zero.
/// </summary>
public class Standard2800Output
{
    // 5: fifth edition, 4: fourth edition
    public int Edition { get; set; }

    // Clause 2-10-6 — the final analytical period cap factor on Ta: 1.25 on ed.4, 1.40 on ed.5
    public double AnalyticalPeriodCapUsed { get; set; }

    // Edition 4 — A, S0, S and the B1/N/B spectrum factors
    public double A { get; set; }
    public double S0 { get; set; }
    public double S { get; set; }

    public double NX { get; set; }
    public double B1X { get; set; }
    public double BX { get; set; }
    public double NY { get; set; }
    public double B1Y { get; set; }
    public double BY { get; set; }

    // Clauses 2-6-1, 2-6-2, 2-6-4
    public double Fs { get; set; }
    public double F1 { get; set; }
    public double SMS { get; set; }
    public double SM1 { get; set; }
    public double SDS { get; set; }
    public double SD1 { get; set; }

    // Clause 2-9-2, Eq. 2-8
    public double T0 { get; set; }
    public double Ts { get; set; }
    public double TL { get; set; }

    public double EmpiricalPeriodX { get; set; }
    public double FinalPeriodX { get; set; }
    public double DriftPeriodX { get; set; }
    public double SaX { get; set; }

    // Seismic coefficient C
    public double CX { get; set; }

    // Clause 3-12-5-2 Eq. 3-4 — vertical distribution exponent
    public double KX { get; set; }

    // Section 3-12-5-3 — coefficients for the drift load
    public double CDriftX { get; set; }
    public double KDriftX { get; set; }

    // Minimum seismic coefficient
    public double CminX { get; set; }

    // Response-reduction factor
    public double RuX { get; set; }

    public double CdX { get; set; }
    public double Omega0X { get; set; }

    public double EmpiricalPeriodY { get; set; }
    public double FinalPeriodY { get; set; }
    public double DriftPeriodY { get; set; }
    public double SaY { get; set; }
    public double CY { get; set; }
    public double KY { get; set; }
    public double CDriftY { get; set; }
    public double KDriftY { get; set; }
    public double CminY { get; set; }
    public double RuY { get; set; }
    public double CdY { get; set; }
    public double Omega0Y { get; set; }

    public double Cmin { get; set; }
}
