using System;

public static class Code2800Ed4
{
    // Final period ≤ 1.25·Ta
    public const double AnalyticalPeriodCap = 1.25;

    // Cs must also satisfy the floor 0.12·A·I
    public const double MinShearFactor = 0.12;

    // Table 2-1: design acceleration by zone (1 very high 0.35 … 4 low 0.20);
    // any other zone is treated as zone 1.
    public static double DesignAccelerationOfZone(int zone)
    {
        switch (zone)
        {
            case 2: return 0.30;
            case 3: return 0.25;
            case 4: return 0.20;
            default: return 0.35;
        }
    }

    // Hazard-zone labels ("خیلی زیاد"/very high … "کم"/low) are mapped by their contents.
    // Unknown labels fall back to zone 1.
    public static int ZoneFromLabel(string label)
    {
        string s = (label ?? "").Trim();
        // Checks run from most to least specific: the very-high label also contains the high
        // label's word, so testing "زیاد" first would send zone 1 to zone 2.
        if (s.Contains("خیلی")) return 1;
        if (s.Contains("زیاد")) return 2;
        if (s.Contains("متوسط")) return 3;
        if (s.Contains("کم")) return 4;
        return 1;
    }

    // Returns null for site types I–IV, otherwise the error message
    public static string SiteClassError(int siteClass)
    {
        if (siteClass >= 1 && siteClass <= 4) return null;
        if (siteClass == 5)
        {
            return "۲۸۰۰ ویرایش ۴ فقط نوعِ زمینِ I تا IV دارد (بند ۲-۴، جدول ۲-۳)؛ نوعِ V مالِ ویرایش ۵ است. برای لایهٔ آبرفتیِ ۵ تا ۲۰ متر روی سنگ، ویرایش ۴ طیفِ نوعِ IV را می‌خواهد (بند ۲-۴-۵-پ) → «IV» را انتخاب کنید.";
        }
        if (siteClass == 6) return "۲۸۰۰ ویرایش ۴ فقط نوعِ زمینِ I تا IV دارد (بند ۲-۴، جدول ۲-۳)؛ نوعِ VI مالِ ویرایش ۵ است. برای رسِ نرم، طیفِ ویژهٔ ساختگاه از مطالعهٔ ژئوتکنیک لازم است.";
        return "نوع زمین باید بین I تا IV باشد (۲۸۰۰ ویرایش ۴، جدول ۲-۳)";
    }

    // Spectrum parameters T0, Ts, S0, S for each site type
    public static void SpectrumParameters(int siteClass, double A, out double T0, out double Ts, out double S0, out double S)
    {
        // Any non-null message from SiteClassError becomes an ArgumentException, so the switch
        // below only sees 1 to 4 and its default is reached by site type IV alone.
        string error = SiteClassError(siteClass);
        if (error != null)
        {
            throw new ArgumentException(error);
        }

        switch (siteClass)
        {
            case 1:
                T0 = 0.1; Ts = 0.4; S0 = 1.0; S = 1.5;
                return;
            case 2:
                T0 = 0.1; Ts = 0.5; S0 = 1.0; S = 1.5;
                return;
            case 3:
                T0 = 0.15; Ts = 0.7; S0 = 1.1; S = 1.75;
                return;
            default: // case 4
                T0 = 0.15; Ts = 1.0;
                // Site type IV has two parameter sets: A below 0.30 (zones 3 and 4) gets S0 = 1.3
                // and S = 2.25, while A of 0.30 or 0.35 gets 1.1 and 1.75.
                if (A < 0.30)
                {
                    S0 = 1.3; S = 2.25;
                }
                else
                {
                    S0 = 1.1; S = 1.75;
                }
                return;
        }
    }

    // B1 depends on T and is piecewise-defined
    public static double B1(double T, double T0, double Ts, double S0, double S)
    {
        // The branches meet at both corners, since at T = T0 the ramp gives S0 + (S − S0 + 1) = 1
        // + S and at T = Ts the falling branch gives 1 + S as well. Example, site II, T = 1.0 s:
        // (1.5 + 1)·0.5/1.0 = 1.25.
        if (T < T0) return S0 + (S - S0 + 1.0) * (T / T0);
        if (T > Ts) return (S + 1.0) * (Ts / T);
        return 1.0 + S;
    }

    // The N factor coupled with B1
    public static double N(double T, double Ts, double A)
    {
        // n0 switches on A strictly above 0.25: zones 1 and 2 (0.35, 0.30) use 0.7, zones 3 and 4
        // (0.25, 0.20) use 0.4.
        double n0 = A > 0.25 ? 0.7 : 0.4;
        if (T < Ts) return 1.0;
        if (T > 4.0) return 1.0 + n0;
        // Linear ramp from 1 at T = Ts to 1 + n0 at T = 4 s. Example, Ts = 0.5, A = 0.35, T = 1.0:
        // 0.7/3.5·0.5 + 1 = 1.1.
        return (n0 / (4.0 - Ts)) * (T - Ts) + 1.0;
    }

    // B = B1·N
    public static double B(double T, int siteClass, double A)
    {
        double t0;
        double ts;
        double s0;
        double s;
        SpectrumParameters(siteClass, A, out t0, out ts, out s0, out s);
        return B1(T, t0, ts, s0, s) * N(T, ts, A);
    }

    // SA = A·B
    public static double SpectralAcceleration(double T, int siteClass, double A)
    {
        return A * B(T, siteClass, A);
    }

    // Empirical period
    public static double EmpiricalPeriod(double H, PeriodFormulaGroup group, bool infillBlocks)
    {
        switch (group)
        {
            case PeriodFormulaGroup.ConcreteMomentFrame:
                return 0.05 * Math.Pow(H, 0.9) * (infillBlocks ? 0.8 : 1.0);

            case PeriodFormulaGroup.SteelMomentFrame:
                return 0.08 * Math.Pow(H, 0.75) * (infillBlocks ? 0.8 : 1.0);

            case PeriodFormulaGroup.EccentricOrBuckling:
            case PeriodFormulaGroup.EccentricBraced:
                return 0.08 * Math.Pow(H, 0.75);

            default: // cantilever, mixed, braced frame
                return 0.05 * Math.Pow(H, 0.75);
        }
    }

    // The analytical period is capped at 1.25·Ta and never drops below the
    // empirical period — e.g. T_ETABS = 0.2 s with Ta = 0.56 s still uses T = 0.56 s.
    public static double FinalPeriod(double analyticalPeriod, double empiricalPeriod)
    {
        // Clamps into [Ta, 1.25·Ta]: with Ta = 0.56 s an analysed 0.9 s becomes min(0.9, 0.70) =
        // 0.70 s, and anything from 0.56 to 0.70 passes unchanged.
        return Math.Max(
            Math.Min(analyticalPeriod, AnalyticalPeriodCap * empiricalPeriod),
            empiricalPeriod
        );
    }

    // C = A·B·I/R, with the 0.12·A·I floor
    public static double SeismicCoefficient(double A, double B, double I, double Ru)
    {
        // Example with A = 0.35, B = 1.375 (1.25·1.1 from above), I = 1, Ru = 5: 0.35·1.375/5 =
        // 0.09625 beats the floor 0.042, so C = 0.09625.
        return Math.Max(MinShearFactor * A * I, A * B * I / Ru);
    }

    /// <summary>
    /// Throws on the first failing check, in the order height, importance factor, A, site type,
    /// ETABS periods; Ss and S1 are not checked because this edition never reads them.
    /// </summary>
    private static void Validate(Standard2800Input input)
    {
        if (input.BuildingHeight <= 0)
        {
            throw new ArgumentException("ارتفاع ساختمان باید مثبت باشد");
        }
        if (input.ImportanceFactor <= 0)
        {
            throw new ArgumentException("ضریب اهمیت باید مثبت باشد");
        }
        if (input.DesignAcceleration <= 0)
        {
            throw new ArgumentException("شتاب مبنای طرح A باید مثبت باشد — پهنهٔ خطر نسبی را در فرم بزنید (۲۸۰۰ ویرایش ۴، جدول ۲-۱)");
        }

        string error = SiteClassError(input.SiteClass);
        if (error != null)
        {
            throw new ArgumentException(error);
        }

        if (input.EtabsPeriodX <= 0 || input.EtabsPeriodY <= 0)
        {
            throw new ArgumentException("زمان تناوب ETABS باید مثبت باشد");
        }
    }

    public static Standard2800Output Calculate(Standard2800Input input)
    {
        Validate(input);

        double A = input.DesignAcceleration;
        double I = input.ImportanceFactor;

        // Each direction gets its own lateral system, so Ru, Cd, Omega0 and the period formula
        // group may differ between X and Y.
        var sysX = LateralSystemCatalog.Get(input.SystemX, 4);
        var sysY = LateralSystemCatalog.Get(input.SystemY, 4);

        Standard2800Output output = new Standard2800Output
        {
            Edition = 4,
            AnalyticalPeriodCapUsed = AnalyticalPeriodCap,
            A = A,
            RuX = sysX.Ru,
            RuY = sysY.Ru,
            CdX = sysX.Cd,
            CdY = sysY.Cd,
            Omega0X = sysX.Omega0,
            Omega0Y = sysY.Omega0
        };

        double t0;
        double ts;
        double s0;
        double s;
        // These parameters depend only on site type and A, so they are fetched once and shared by
        // both directions and the drift branch.
        SpectrumParameters(input.SiteClass, A, out t0, out ts, out s0, out s);
        output.T0 = t0;
        output.Ts = ts;
        output.S0 = s0;
        output.S = s;

        output.EmpiricalPeriodX = EmpiricalPeriod(input.BuildingHeight, sysX.FormulaGroup, input.HasInfillX);
        output.EmpiricalPeriodY = EmpiricalPeriod(input.BuildingHeight, sysY.FormulaGroup, input.HasInfillY);

        output.FinalPeriodX = FinalPeriod(input.EtabsPeriodX, output.EmpiricalPeriodX);
        output.FinalPeriodY = FinalPeriod(input.EtabsPeriodY, output.EmpiricalPeriodY);

        // Floor 0.12·A·I, I as the raw importance factor
        output.Cmin = MinShearFactor * A * I;
        output.CminX = output.Cmin;
        output.CminY = output.Cmin;

        output.NX = N(output.FinalPeriodX, ts, A);
        output.B1X = B1(output.FinalPeriodX, t0, ts, s0, s);
        output.BX = output.B1X * output.NX;
        output.CX = SeismicCoefficient(A, output.BX, I, sysX.Ru);
        output.KX = Standard2800Calculator.DistributionExponent(output.FinalPeriodX);

        output.NY = N(output.FinalPeriodY, ts, A);
        output.B1Y = B1(output.FinalPeriodY, t0, ts, s0, s);
        output.BY = output.B1Y * output.NY;
        output.CY = SeismicCoefficient(A, output.BY, I, sysY.Ru);
        output.KY = Standard2800Calculator.DistributionExponent(output.FinalPeriodY);

        // Below I = 1.4 the drift coefficients are recomputed from a possibly longer period; at
        // 1.4 or above they copy the static values.
        if (I < 1.4)
        {
            // TU = maximum(ETABS period, final period), without the 1.25·Ta cap
            double driftPeriodX = Math.Max(input.EtabsPeriodX, output.FinalPeriodX);
            double driftPeriodY = Math.Max(input.EtabsPeriodY, output.FinalPeriodY);

            // FinalPeriod is at most the larger of the ETABS period and Ta, so the drift period
            // equals max(ETABS, Ta). Example: ETABS 0.9 s, Ta 0.56 s gives final 0.70 s but drift
            // 0.9 s.
            double bDriftX = B1(driftPeriodX, t0, ts, s0, s) * N(driftPeriodX, ts, A);
            double bDriftY = B1(driftPeriodY, t0, ts, s0, s) * N(driftPeriodY, ts, A);

            output.DriftPeriodX = driftPeriodX;
            output.DriftPeriodY = driftPeriodY;
            // Capping the drift B at the static B before the floor keeps CDrift at or below C for
            // the same direction, even where N grows with period.
            output.CDriftX = SeismicCoefficient(A, Math.Min(bDriftX, output.BX), I, sysX.Ru);
            output.CDriftY = SeismicCoefficient(A, Math.Min(bDriftY, output.BY), I, sysY.Ru);
            output.KDriftX = Standard2800Calculator.DistributionExponent(driftPeriodX);
            output.KDriftY = Standard2800Calculator.DistributionExponent(driftPeriodY);
        }
        else
        {
            // I ≥ 1.4 → drift uses the same coefficients as the main load
            output.DriftPeriodX = output.FinalPeriodX;
            output.DriftPeriodY = output.FinalPeriodY;
            output.CDriftX = output.CX;
            output.CDriftY = output.CY;
            output.KDriftX = output.KX;
            output.KDriftY = output.KY;
        }

        return output;
    }
}
