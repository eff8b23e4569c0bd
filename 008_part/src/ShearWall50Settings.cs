using Etabs.Sdk;

/// <summary>تنظیماتِ کنترلِ ۵۰٪ ِ دیوار، خوانده‌شده از فرم (کنترل و deltaexport).</summary>
public class ShearWall50Settings
{
    public bool Edition4;
    /// <summary>قاعدهٔ دوگانهٔ ویرایش ۴؛ پس از DualSystem4.Resolve پر می‌شود.</summary>
    public DualRule Rule;
    /// <summary>سهمِ دیوار به‌صورتِ کسر (۰٫۵ = ۵۰٪).</summary>
    public double Wall50Percent;
    public string CrackModeText;
    public bool CalculateCrack;
    public bool IsCracked;
    /// <summary>حدِ تنشِ S22 برای ترک (MPa).</summary>
    public double WallShearCapacity;
    public bool IsPhase2;
    public bool WaitForWallDesign;

    public static ShearWall50Settings FromForm(ControlContext ctx)
    {
        // CrackMode: «ترک‌خورده»، «سالم» یا «خودکار» (همان مقادیری که deltaexport می‌گذارد)
        string mode = (ctx.GetText("CrackMode", "خودکار") ?? "").Trim();
        return new ShearWall50Settings
        {
            Edition4 = ctx.Is2800Edition4,
            Wall50Percent = ctx.GetNumber("Wall50Percent", 0.5),
            CrackModeText = mode,
            IsCracked = mode == "ترک‌خورده",
            CalculateCrack = mode != "ترک‌خورده" && mode != "سالم",
            WallShearCapacity = ctx.GetNumber("WallShearCapacity", 3.0),
            IsPhase2 = ctx.GetBool("Phase2", false),
            WaitForWallDesign = ctx.GetBool("WaitForWallDesign", false),
        };
    }
}
