using Etabs.Sdk;
/// <summary>
/// پارامترهای ابزار بازنگری ρ که کاربر در فرم انتخاب می‌کند، به‌همراه پارامترهای عمومی ساختمان.
/// </summary>
public class RhoParameters
{
    public bool IsIrregular { get; set; }
    public string TrussFloorName { get; set; }
    public bool NeedCheck { get; set; }
    public BuildingParameters BuildingParameters { get; set; }

    public RhoParameters()
    {
        IsIrregular = false;
        // Same default as the FromForm fallback.
        TrussFloorName = "pen";
        NeedCheck = true;
        this.BuildingParameters = new BuildingParameters();
    }

    /// خواندن همهٔ پارامترهای ابزار بازنگری ρ از فرم
    public static RhoParameters FromForm(ControlContext ctx)
    {
        return new RhoParameters
        {
            IsIrregular = ctx.GetBool("IsIrregular", false),
            TrussFloorName = ctx.GetText("TrussFloorName", "pen"),
            NeedCheck = !ctx.GetBool("SkipCheck", false),
            BuildingParameters = BuildingParameters.FromForm(ctx)
        };
    }
}
