using System;
using Etabs.Sdk;

namespace StructureDesigner
{
    /// <summary>
    /// آیین‌نامه طراحی ساختمان در برابر زلزله ایران — استاندارد شماره ۲۸۰۰
    /// ویرایش ۴ — طیف طرح استاندارد، زمان تناوب و ضریب زلزله.
    /// </summary>
    public static class Code2800Ed4
    {
        // ---------------------------------------------------------------
        // سقفِ زمان تناوبِ تحلیلی و حدّاقلِ ضریبِ زلزله
        // ---------------------------------------------------------------

        /// <summary>
        /// سقفِ زمان تناوبِ تحلیلی به صورتِ ضریبی از زمان تناوبِ تجربی (۱٫۲۵ Ta).
        /// </summary>
        public const double AnalyticalPeriodCap = 1.25;

        /// <summary>حدّاقل ضریبِ زلزله: 0.12 × A × I.</summary>
        public const double MinShearFactor = 0.12;

        // ---------------------------------------------------------------
        // شتابِ مبنای طرح
        // ---------------------------------------------------------------

        /// <summary>
        /// شتابِ مبنای طرح به واحدِ ثقل، بر حسبِ پهنهٔ خطرِ نسبی.
        /// </summary>
        public static double DesignAccelerationOfZone(int zone)
        {
            // Any zone outside 1–4 falls back to the highest acceleration, 0.35, instead of
            // throwing.
            switch (zone)
            {
                case 1: return 0.35; // خیلی زیاد
                case 2: return 0.30; // زیاد
                case 3: return 0.25; // متوسط
                case 4: return 0.20; // کم
                default: return 0.35;
            }
        }

        /// <summary>شمارهٔ پهنهٔ خطر از برچسبِ متنیِ آن.</summary>
        public static int ZoneFromLabel(string label)
        {
            string s = (label ?? "").Trim();
            // Order matters: the very-high label also contains the word for high, so zone 1 must
            // be tested before zone 2. A null, empty or unrecognised label gives zone 1.
            if (s.Contains("خیلی")) return 1;
            if (s.Contains("زیاد")) return 2;
            if (s.Contains("متوسط")) return 3;
            if (s.Contains("کم")) return 4;
            return 1;
        }

        // ---------------------------------------------------------------
        // نوع زمین
        // ---------------------------------------------------------------

        /// <summary>
        /// پارامترهای طیفِ طرح (T₀، Ts، S₀، S) بر حسبِ نوعِ زمین و شتابِ مبنا.
        /// </summary>
        public static void SpectrumParameters(int siteClass, double A,
                                              out double T0, out double Ts,
                                              out double S0, out double S)
        {
            // Classes other than 1–4 throw here, so the default branch below only ever handles
            // class IV.
            string siteError = SiteClassError(siteClass);
            if (siteError != null) throw new ArgumentException(siteError);

            switch (siteClass)
            {
                case 1: // نوعِ I
                    T0 = 0.10; Ts = 0.40; S0 = 1.0; S = 1.5; break;
                case 2: // نوعِ II
                    T0 = 0.10; Ts = 0.50; S0 = 1.0; S = 1.5; break;
                case 3: // نوعِ III
                    T0 = 0.15; Ts = 0.70; S0 = 1.1; S = 1.75; break;
                default: // نوعِ IV
                    T0 = 0.15; Ts = 1.00;
                    // Class IV is the only class whose S0 and S depend on A. For example, A = 0.25
                    // gives 1.3 and 2.25, while A = 0.35 gives 1.1 and 1.75.
                    if (A < 0.3) { S0 = 1.3; S = 2.25; }
                    else { S0 = 1.1; S = 1.75; }
                    break;
            }
        }

        // ---------------------------------------------------------------
        // طیفِ پاسخِ شتاب
        // ---------------------------------------------------------------

        /// <summary>ضریبِ بازتابِ پایهٔ B₁ بر حسبِ زمان تناوب.</summary>
        public static double B1(double T, double T0, double Ts, double S0, double S)
        {
            // B1 rises linearly from S0 at T = 0 to S + 1 at T0, stays flat at S + 1 up to Ts,
            // then decays as Ts/T, and it is continuous at both corners. Example for class II at T
            // = 1.0: 2.5 × 0.5 / 1.0 = 1.25.
            if (T < T0)
                return S0 + (S - S0 + 1.0) * (T / T0);
            if (T > Ts)
                return (S + 1.0) * (Ts / T);
            return 1.0 + S;
        }

        /// <summary>
        /// N = 1 در T &lt; Ts. پس از Ts افزایشِ خطی تا ۱٫۴ در
        /// T = ۴ برای A ≤ ۰٫۲۵ و تا ۱٫۷ برای A &gt; ۰٫۲۵؛
        /// بعد از ۴ ثانیه ثابت می‌ماند.
        /// </summary>
        public static double N(double T, double Ts, double A)
        {
            // Example with A = 0.35, Ts = 0.5 and T = 2.25: 0.7 / 3.5 × 1.75 + 1 = 1.35. Ts never
            // exceeds 1.0, so 4 − Ts is never zero.
            double add = A > 0.25 ? 0.7 : 0.4;
            if (T < Ts) return 1.0;
            if (T > 4.0) return 1.0 + add;
            return add / (4.0 - Ts) * (T - Ts) + 1.0;
        }

        /// <summary>B = B₁ × N.</summary>
        public static double B(double T, int siteClass, double A)
        {
            // Throws ArgumentException for an invalid site class, as SpectrumParameters does.
            SpectrumParameters(siteClass, A, out double T0, out double Ts,
                               out double S0, out double S);
            return B1(T, T0, Ts, S0, S) * N(T, Ts, A);
        }

        /// <summary>Sa = A × B (شتابِ طیفی به واحدِ ثقل).</summary>
        public static double SpectralAcceleration(double T, int siteClass, double A)
        {
            return A * B(T, siteClass, A);
        }

        // ---------------------------------------------------------------
        // زمان تناوب و ضریبِ زلزله
        // ---------------------------------------------------------------

        /// <summary>
        /// زمان تناوبِ تجربی بر حسبِ ارتفاع و گروهِ سیستمِ باربرِ جانبی.
        /// در قاب‌های خمشی با میانقاب، ضریبِ ۰٫۸ اعمال می‌شود.
        /// </summary>
        public static double EmpiricalPeriod(double H, PeriodFormulaGroup group, bool infillBlocks)
        {
            switch (group)
            {
                case PeriodFormulaGroup.ConcreteMomentFrame:
                    // Example for H = 20 m: 0.05 × 20^0.9 ≈ 0.74 s, or about 0.59 s with infill.
                    return 0.05 * Math.Pow(H, 0.9) * (infillBlocks ? 0.8 : 1.0);
                case PeriodFormulaGroup.SteelMomentFrame:
                    return 0.08 * Math.Pow(H, 0.75) * (infillBlocks ? 0.8 : 1.0);
                // مهاربندی‌ها: بدون ضریبِ کاهشِ میانقاب
                case PeriodFormulaGroup.EccentricOrBuckling:
                case PeriodFormulaGroup.EccentricBraced:
                    return 0.08 * Math.Pow(H, 0.75);
                default: // سایر سیستم‌ها
                    return 0.05 * Math.Pow(H, 0.75);
            }
        }

        /// <summary>
        /// T₁ = min(T، 1.25 × Ta) ≥ Ta.
        /// </summary>
        public static double FinalPeriod(double analyticalPeriod, double empiricalPeriod)
        {
            // The analytical period is clamped to the range [Ta, 1.25 Ta]. With Ta = 0.6, T = 0.9
            // gives 0.75 and T = 0.5 gives 0.6.
            return Math.Max(Math.Min(analyticalPeriod, AnalyticalPeriodCap * empiricalPeriod),
                            empiricalPeriod);
        }

        /// <summary>
        /// Cs = max(0.12 I A ، A B I / Ru).
        /// </summary>
        public static double SeismicCoefficient(double A, double B, double I, double Ru)
        {
            // The floor governs whenever B / Ru < 0.12. Ru must be positive, because zero makes
            // the second term infinite.
            return Math.Max(MinShearFactor * A * I, A * B * I / Ru);
        }

        // ---------------------------------------------------------------

        private static void Validate(Standard2800Input input)
        {
            // Throws on the first failing check, with a Persian message meant for the form user.
            if (input.BuildingHeight <= 0) throw new ArgumentException("ارتفاع ساختمان باید مثبت باشد");
            if (input.ImportanceFactor <= 0) throw new ArgumentException("ضریب اهمیت باید مثبت باشد");
            if (input.DesignAcceleration <= 0)
                throw new ArgumentException(
                    "شتاب مبنای طرح A باید مثبت باشد — پهنهٔ خطر نسبی را در فرم بزنید " +
                    "(۲۸۰۰ ویرایش ۴، جدول ۲-۱)");
            string siteError = SiteClassError(input.SiteClass);
            if (siteError != null) throw new ArgumentException(siteError);
            if (input.EtabsPeriodX <= 0 || input.EtabsPeriodY <= 0)
                throw new ArgumentException("زمان تناوب ETABS باید مثبت باشد");
        }

        /// <summary>
        /// بررسیِ نوعِ زمین بر حسبِ ویرایشِ ۴. نوعِ V و VI یک خطای گویاست
        /// و خودکار به IV گرد نمی‌شود.
        /// </summary>
        public static string SiteClassError(int siteClass)
        {
            // Null means valid; any other value is the message that callers throw.
            if (siteClass >= 1 && siteClass <= 4) return null;
            if (siteClass == 5)
                return
                    "۲۸۰۰ ویرایش ۴ فقط نوعِ زمینِ I تا IV دارد (بند ۲-۴، جدول ۲-۳)؛ " +
                    "نوعِ V مالِ ویرایش ۵ است. برای لایهٔ آبرفتیِ ۵ تا ۲۰ متر روی " +
                    "سنگ، ویرایش ۴ طیفِ نوعِ IV را می\u200Cخواهد (بند ۲-۴-۵-پ) → «IV» را انتخاب کنید.";
            if (siteClass == 6)
                return
                    "۲۸۰۰ ویرایش ۴ فقط نوعِ زمینِ I تا IV دارد (بند ۲-۴، جدول ۲-۳)؛ " +
                    "نوعِ VI مالِ ویرایش ۵ است. برای رسِ نرم، طیفِ ویژهٔ ساختگاه از " +
                    "مطالعهٔ ژئوتکنیک لازم است.";
            return "نوع زمین باید بین I تا IV باشد (۲۸۰۰ ویرایش ۴، جدول ۲-۳)";
        }

        /// <summary>
        /// محاسبهٔ طیف، زمان تناوبِ نهایی، ضریبِ زلزله و ضریبِ کنترلِ دریفت
        /// برای هر دو جهت.
        /// </summary>
        public static Standard2800Output Calculate(Standard2800Input input)
        {
            Validate(input);

            double A = input.DesignAcceleration;
            double I = input.ImportanceFactor;
            // The edition number selects the edition 4 values for Ru, Cd, Omega0 and the period
            // formula group.
            LateralSystemInfo sx = LateralSystemCatalog.Get(input.SystemX, 4);
            LateralSystemInfo sy = LateralSystemCatalog.Get(input.SystemY, 4);

            var output = new Standard2800Output
            {
                Edition = 4,
                AnalyticalPeriodCapUsed = AnalyticalPeriodCap,
                A = A,
                RuX = sx.Ru, RuY = sy.Ru,
                CdX = sx.Cd, CdY = sy.Cd,
                Omega0X = sx.Omega0, Omega0Y = sy.Omega0
            };

            SpectrumParameters(input.SiteClass, A,
                               out double T0, out double Ts, out double S0, out double S);
            output.T0 = T0; output.Ts = Ts; output.S0 = S0; output.S = S;

            output.EmpiricalPeriodX = EmpiricalPeriod(input.BuildingHeight, sx.FormulaGroup, input.HasInfillX);
            output.EmpiricalPeriodY = EmpiricalPeriod(input.BuildingHeight, sy.FormulaGroup, input.HasInfillY);

            output.FinalPeriodX = FinalPeriod(input.EtabsPeriodX, output.EmpiricalPeriodX);
            output.FinalPeriodY = FinalPeriod(input.EtabsPeriodY, output.EmpiricalPeriodY);

            // حدّاقلِ مشترکِ ضریبِ زلزله
            output.Cmin = MinShearFactor * A * I;
            output.CminX = output.Cmin;
            output.CminY = output.Cmin;

            // N و B برای هر جهت با زمان تناوبِ آن جهت
            // X
            output.NX = N(output.FinalPeriodX, Ts, A);
            output.B1X = B1(output.FinalPeriodX, T0, Ts, S0, S);
            output.BX = output.B1X * output.NX;
            output.CX = SeismicCoefficient(A, output.BX, I, sx.Ru);
            output.KX = Standard2800Calculator.DistributionExponent(output.FinalPeriodX);

            // Y
            output.NY = N(output.FinalPeriodY, Ts, A);
            output.B1Y = B1(output.FinalPeriodY, T0, Ts, S0, S);
            output.BY = output.B1Y * output.NY;
            output.CY = SeismicCoefficient(A, output.BY, I, sy.Ru);
            output.KY = Standard2800Calculator.DistributionExponent(output.FinalPeriodY);

            // ضریبِ زلزلهٔ کنترلِ دریفت: برای I < ۱٫۴ با زمان تناوبِ بزرگ‌ترِ
            // تحلیلی یا نهایی، و B کوچکتر از B همان جهت.
            if (input.ImportanceFactor < 1.4)
            {
                // FinalPeriod never exceeds 1.25 Ta, so the raw ETABS period takes over only when
                // it is above that cap. For example, Ta = 0.6 and T = 0.9 give 0.9 here, not 0.75.
                double effX = Math.Max(input.EtabsPeriodX, output.FinalPeriodX);
                double effY = Math.Max(input.EtabsPeriodY, output.FinalPeriodY);
                double driftNX = N(effX, Ts, A);
                double driftNY = N(effY, Ts, A);
                double driftB1X = B1(effX, T0, Ts, S0, S);
                double driftB1Y = B1(effY, T0, Ts, S0, S);
                output.DriftPeriodX = effX;
                output.DriftPeriodY = effY;
                // A longer period could otherwise never raise B, but the clamp guarantees the
                // drift B stays at or below the strength B of the same direction.
                double driftBX = Math.Min(driftB1X * driftNX, output.BX);
                double driftBY = Math.Min(driftB1Y * driftNY, output.BY);
                output.CDriftX = SeismicCoefficient(A, driftBX, I, sx.Ru);
                output.CDriftY = SeismicCoefficient(A, driftBY, I, sy.Ru);
                output.KDriftX = Standard2800Calculator.DistributionExponent(effX);
                output.KDriftY = Standard2800Calculator.DistributionExponent(effY);
            }
            else
            {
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
}
