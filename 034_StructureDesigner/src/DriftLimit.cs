using ETABSv1;
using Etabs.Sdk;

/// <summary>
/// حدهای مجازِ دریفت — طبق ویرایش ۵ وگرنه ویرایش ۴ بند ۳-۵-۲.
///
/// ویرایش ۵: حدِ پایه بر اساس گروه اهمیت است و برای قاب خمشی متوسط یا
/// معمولی و برای قاب خمشیِ خالص با ρ > 1 کاهش می‌یابد.
/// ویرایش ۴: حد بر اساس تعداد طبقه است (تا ۵ طبقه یا بیشتر).
/// </summary>
public class DriftLimit
{
    public int ImportanceGroup { get; set; }
    public double ImportanceFactor { get; set; }    // Ie
    public double Cd { get; set; }
    public double Rho { get; set; }
    public bool IsMomentFrameOnly { get; set; }

    /// <summary>سیستم قاب خمشی متوسط یا معمولی دارد.</summary>
    public bool HasIntermediateOrOrdinaryFrame { get; set; }

    /// <summary>ویرایش آیین‌نامه: ۴ یا ۵.</summary>
    public int Edition { get; set; }
    public int StoryCount { get; set; }

    public bool IsEdition4 { get { return Edition == 4; } }

    public DriftLimit()
    {
        ImportanceGroup = 3;
        ImportanceFactor = 1.0;
        Cd = 1.0;
        Rho = 1.0;
        IsMomentFrameOnly = false;
        HasIntermediateOrOrdinaryFrame = false;
        Edition = 5;
        StoryCount = 0;
    }

    /// <summary>حدِ پایهٔ ویرایش ۴ بر اساس تعداد طبقه.</summary>
    public static double Edition4Ratio(int storyCount)
    {
        // Six or more stories use 0.02; five or fewer use 0.025.
        return storyCount > 5 ? 0.02 : 0.025;
    }

    /// <summary>حدِ پایهٔ ویرایش ۵.</summary>
    public static double BaseRatio(int importanceGroup)
    {
        switch (importanceGroup)
        {
            case 1: return 0.010;
            case 2: return 0.015;
            case 4: return 0.025;
            // Group 3 and any unlisted group number get 0.020.
            default: return 0.020;
        }
    }

    public double AllowableRatio()
    {
        // Edition 4 ignores importance group, frame type and ρ.
        if (IsEdition4) return Edition4Ratio(StoryCount);

        double limit = BaseRatio(ImportanceGroup);

        // قاب خمشی متوسط یا معمولی: حدِ کمتر برای گروه‌های ۲ تا ۴.
        if (HasIntermediateOrOrdinaryFrame)
        {
            // Group 1 keeps 0.010 even with an intermediate or ordinary frame.
            if (ImportanceGroup == 2) limit = 0.0125;
            else if (ImportanceGroup == 3 || ImportanceGroup == 4) limit = 0.015;
        }

        // قاب خمشیِ خالص با ρ > 1: حد بر ρ تقسیم می‌شود.
        if (IsMomentFrameOnly && Rho > 1.0) limit /= Rho;

        // The ρ division comes after the frame override. Example: group 3, intermediate pure
        // moment frame, ρ = 1.3 gives 0.015 / 1.3 ≈ 0.0115.
        return limit;
    }

    public double InelasticRatio(double elasticDriftRatio)
    {
        // Edition 4 applies Cd only, and a zero or negative Ie also skips the division. Example
        // for edition 5: 0.004 × 5.5 / 1.2 ≈ 0.0183.
        if (IsEdition4 || ImportanceFactor <= 0) return elasticDriftRatio * Cd;
        return elasticDriftRatio * Cd / ImportanceFactor;
    }

    public bool Exceeds(double elasticDriftRatio)
    {
        // The comparison is strictly greater, so a ratio equal to the limit passes.
        return InelasticRatio(elasticDriftRatio) > AllowableRatio();
    }

    /// <summary>
    /// ساختن حد مجاز برای یک جهت.
    /// rho به‌صورت جداگانه برای X و Y داده می‌شود و ForX / ForY
    /// همین تمایز را اعمال می‌کنند.
    /// </summary>
    public static DriftLimit For(DriftSettings settings, LateralSystemType system, double rho)
    {
        var bp = settings.BuildingParameters;
        double cd = 1.0;
        bool hasIntermediate = false;
        bool pureMoment = false;
        // Without building parameters the defaults apply: edition 5, group 3, Ie 1 and Cd 1.
        int edition = bp != null ? bp.Edition : 5;
        if (bp != null)
        {
            cd = LateralSystemCatalog.Get(system, edition).Cd;
            hasIntermediate = IsIntermediateOrOrdinaryFrame(system);
            pureMoment = IsPureMomentFrame(system);
        }
        return new DriftLimit
        {
            ImportanceGroup = bp != null ? bp.ImportanceGroup : 3,
            ImportanceFactor = bp != null ? bp.ImportanceFactor : 1.0,
            Cd = cd,
            Rho = rho,
            IsMomentFrameOnly = pureMoment,
            HasIntermediateOrOrdinaryFrame = hasIntermediate,
            Edition = edition,
            StoryCount = edition == 4 ? Edition4StoryCount(settings) : 0
        };
    }

    /// <summary>
    /// تعدادِ طبقاتِ مبنای حدِ ویرایش ۴: شمارشِ طبقه‌ها از بررسیِ بام اگر
    /// خوانده شده باشد، وگرنه FloorCount.
    /// </summary>
    public static int Edition4StoryCount(DriftSettings settings)
    {
        var roof = RoofStories.Last;
        // A positive story count from the roof check takes precedence over FloorCount.
        if (roof != null && roof.Read && roof.CountedStoryCount > 0) return roof.CountedStoryCount;
        return settings.FloorCount;
    }

    public static bool IsPureMomentFrame(LateralSystemType system)
    {
        switch (system)
        {
            case LateralSystemType.ConcreteSpecialMomentFrame:
            case LateralSystemType.ConcreteIntermediateMomentFrame:
            case LateralSystemType.ConcreteOrdinaryMomentFrame:
            case LateralSystemType.SteelSpecialMomentFrame:
            case LateralSystemType.SteelIntermediateMomentFrame:
            case LateralSystemType.SteelOrdinaryMomentFrame:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// آیا سیستم قاب خمشی متوسط یا معمولی دارد.
    /// </summary>
    public static bool IsIntermediateOrOrdinaryFrame(LateralSystemType system)
    {
        switch (system)
        {
            case LateralSystemType.ConcreteIntermediateMomentFrame:
            case LateralSystemType.ConcreteOrdinaryMomentFrame:
            case LateralSystemType.SteelIntermediateMomentFrame:
            case LateralSystemType.SteelOrdinaryMomentFrame:
            // Dual systems with an intermediate frame get the reduced limit. IsPureMomentFrame
            // excludes them, so ρ never divides their limit.
            case LateralSystemType.DualIntermediateMomentFrameSpecialShearWall:
            case LateralSystemType.DualIntermediateMomentFrameIntermediateShearWall:
                return true;
            default:
                return false;
        }
    }

    public static DriftLimit ForX(DriftSettings settings)
    {
        var bp = settings.BuildingParameters;
        if (bp != null) return For(settings, bp.LateralSystemX, settings.RhoX);
        // Only ρ is set here, and it has no effect because IsMomentFrameOnly stays false.
        return new DriftLimit { Rho = settings.RhoX };
    }

    public static DriftLimit ForY(DriftSettings settings)
    {
        var bp = settings.BuildingParameters;
        if (bp != null) return For(settings, bp.LateralSystemY, settings.RhoY);
        return new DriftLimit { Rho = settings.RhoY };
    }

    /// <summary>X یا Y را از روی نام می‌گیرد. هر چیز غیر از Y، X حساب می‌شود.</summary>
    public static DriftLimit ForDirection(DriftSettings settings, string direction)
    {
        // The comparison is exact and case-sensitive, so "y" gives the X limit.
        return direction == "Y" ? ForY(settings) : ForX(settings);
    }

    public string Describe()
    {
        if (IsEdition4)
            return StoryCount + " طبقه (ویرایش ۴، بند ۳-۵-۲: "
                + (StoryCount <= 5 ? "تا ۵ طبقه" : "بیش از ۵ طبقه")
                + ") — حد مجاز " + AllowableRatio().ToString("F4")
                + " برابر ارتفاع طبقه (ΔM = Cd·Δeu، Cd = " + Cd.ToString("F2") + "، رابطهٔ ۳-۱۱)";
        // ρ is shown only when it actually reduced the limit.
        return "گروه اهمیت " + ImportanceGroup
            + " — حد مجاز " + AllowableRatio().ToString("F4") + " برابر ارتفاع طبقه"
            + " (Cd = " + Cd.ToString("F2") + ", Ie = " + ImportanceFactor.ToString("F2")
            + (IsMomentFrameOnly && Rho > 1.0 ? ", ρ = " + Rho.ToString("F2") : "") + ")";
    }
}
