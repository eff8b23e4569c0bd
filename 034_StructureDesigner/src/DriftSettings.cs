/*
 * Holds the drift-control and semi-smart algorithm parameters. FromForm reads each value from the
 * context, with a fallback default. The parameterless constructor sets the same defaults, so both
 * ways start from identical values. The exceptions are BuildingParameters and LoadCases, which the
 * form path fills from their own FromForm and FromModel. IsIgnored interprets IgnoreStory as a
 * list of story names.
 */
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// پارامترهای تنظیماتِ «کنترل دریفت و الگوریتم نیمه هوشمند» که از فرمِ ربات خوانده می‌شوند.
/// </summary>
public class DriftSettings
{
    /// <summary>
    /// The analysis type arrives as form text; only this exact string maps to DynamicCode, and any
    /// other text maps to StaticCode.
    /// </summary>
    public const string DynamicOption = "دینامیکی";
    public const int DynamicCode = 1;
    public const int StaticCode = 2;

    /// <summary>
    /// Passed as floorCount when drift verdicts are taken, for example by DriftPredict.Ratios.
    /// </summary>
    public int FloorCount { get; set; }
    
/// <summary>
/// Holds DynamicCode or StaticCode; DriftVerdict.Take builds the dynamic report only when the value
/// equals DynamicCode.
/// </summary>
public int AnalysisType { get; set; }
    /// <summary>
    /// A list of story names separated by commas, Arabic commas or semicolons. Each entry is
    /// trimmed and compared ignoring case, so "Pen, Roof" ignores "roof".
    /// </summary>
    public string IgnoreStory { get; set; }

    /// <summary>آیا ترازی در فهرستِ Drift Ignore Story است.</summary>
    public bool IsIgnored(string story)
    {
        // An empty list or an empty story name is never treated as ignored.
        if (string.IsNullOrWhiteSpace(IgnoreStory) || string.IsNullOrWhiteSpace(story)) return false;
        return IgnoreStory.Split(new[] { ',', '،', ';' }, System.StringSplitOptions.RemoveEmptyEntries)
            .Any(x => string.Equals(x.Trim(), story.Trim(), System.StringComparison.OrdinalIgnoreCase));
    }
    public string BaseStoryName { get; set; }
    public bool EnableSoftStory { get; set; }
    public bool AutoUpgrade { get; set; }
    public int MaxUpgradeIterations { get; set; }
    public string PerimeterBeamLabels { get; set; }
    public string ExcludedBeamLabels { get; set; }
    public bool UpgradeColumns { get; set; }
    public double BeamMaxHeightGeneralCm { get; set; }
    public string BeamMaxHeightSpecific { get; set; }
    public string ColumnDimensionCaps { get; set; }
    public bool UpdateDriftPatterns2800 { get; set; }
    public BuildingParameters BuildingParameters { get; set; }
    /// <summary>
    /// In FromForm, RhoX and RhoY default to Rho, so a form that sets only Rho gives the same value
    /// in both directions.
    /// </summary>
    public double Rho { get; set; }
    public double RhoX { get; set; }
    public double RhoY { get; set; }
    /// <summary>
    /// نام‌های case های مدل.
    /// </summary>
    public LoadCaseNames LoadCases { get; set; }

    public DriftSettings()
    {
        FloorCount        = 0;
        // 1 is DynamicCode, which matches the DynamicOption default used by FromForm.
        AnalysisType      = 1; // پیش‌فرض دینامیکی
        IgnoreStory       = "Pen";
        BaseStoryName = "Story1";
        EnableSoftStory = true; // پیش‌فرض فعال
        AutoUpgrade = false;
        MaxUpgradeIterations = 10;
        PerimeterBeamLabels = "";
        ExcludedBeamLabels = "";
        UpgradeColumns = false;
        BeamMaxHeightGeneralCm = 0;
        BeamMaxHeightSpecific = "";
        ColumnDimensionCaps = "";
        UpdateDriftPatterns2800 = true;
        Rho = 1.0;
        RhoX = 1.0;
        RhoY = 1.0;
        BuildingParameters = new BuildingParameters();
        LoadCases = new LoadCaseNames();
    }

    /// <summary>
    /// Each field is read with the same default the constructor uses. MaxUpgradeIterations is cast
    /// to int, which truncates, so 10.7 gives 10.
    /// </summary>
    public static DriftSettings FromForm(ControlContext ctx)
    {
        string analysisRaw = ctx.GetText("AnalysisType", DynamicOption);
        bool updateDrift = ctx.GetBool("UpdateDriftPatterns2800", true);
        // rho is read once up front because it also serves as the default for RhoX and RhoY.
        double rho = ctx.GetNumber("Rho", 1.0);
        return new DriftSettings
        {
            AnalysisType      = (analysisRaw == DynamicOption) ? DynamicCode : StaticCode,
            IgnoreStory       = ctx.GetText("IgnoreStory", "Pen"),
            BaseStoryName = ctx.GetText("BaseStoryName", "Story1"),
            EnableSoftStory = ctx.GetBool("EnableSoftStory", true),
            AutoUpgrade = ctx.GetBool("AutoUpgrade", false),
            MaxUpgradeIterations = (int)ctx.GetNumber("MaxUpgradeIterations", 10),
            PerimeterBeamLabels = ctx.GetText("PerimeterBeamLabels", ""),
            ExcludedBeamLabels = ctx.GetText("ExcludedBeamLabels", ""),
            UpgradeColumns = ctx.GetBool("UpgradeColumns", false),
            BeamMaxHeightGeneralCm = ctx.GetNumber("BeamMaxHeightGeneralCm", 0),
            BeamMaxHeightSpecific = ctx.GetText("BeamMaxHeightSpecific", ""),
            ColumnDimensionCaps = ctx.GetText("ColumnDimensionCaps", ""),
            UpdateDriftPatterns2800 = updateDrift,
            BuildingParameters = global::BuildingParameters.FromForm(ctx),
            Rho = rho,
            RhoX = ctx.GetNumber("RhoX", rho),
            RhoY = ctx.GetNumber("RhoY", rho),
            LoadCases = LoadCaseNames.FromModel(ctx)
        };
    }
}
