using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// دیوارِ یک تراز در نقشهٔ سبکِ مدلِ موجود (ترازها، خطوطِ محور، دیوارها و ستون‌ها).
/// </summary>
public class PlanWall
{
    public string Id = "";        // P1 وغیره
    public string Story = "";
    public string Pier = "";      // SW… یا RW…
    public string Bay = "";
    public double X1, Y1, X2, Y2;
    public double T;
    /// <summary>
    /// A wall counts as retaining only when its pier name starts with "RW", in any case.
    /// </summary>
    public bool Retaining => Pier.StartsWith("RW", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Straight-line distance between the end points; e.g. (0,0) to (3,4) gives 5.
    /// </summary>
    public double Length => Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1));
}

public class PlanCol
{
    public string Id = "";
    public string Label = "";
    public string Story = "";
    public string Section = "";   // نام مقطع
    public double X, Y;           // مرکز پلان
    public double B, H;           // ابعاد مؤثر (قطر برای دایره)
    public double Dia;            // ۰ برای مربع/مستطیل
    public double Angle;          // زاویهٔ مقطع
}

public class PlanStory
{
    public string Name;
    public double Bottom, Top;
}

public class PlanGrid
{
    public string Id;
    public bool AlongX;          // روی خطِ X؟ (وگرنه روی Y)
    public double Ordinate;      // مقدار x یا y
}

/// <summary>نقشهٔ به‌دست‌آمده از مدلِ موجود</summary>
public class PlanModelData
{
    public List<PlanStory> Stories = new List<PlanStory>();
    public List<PlanGrid> Grids = new List<PlanGrid>();
    public List<PlanWall> Walls = new List<PlanWall>();
    public List<PlanCol> Columns = new List<PlanCol>();
    public List<string> Skipped = new List<string>();
    /// <summary>
    /// Story names match ignoring case. The result is a new list, so adding to it does not change
    /// Walls.
    /// </summary>
    public List<PlanWall> WallsOf(string story) =>
        Walls.Where(w => w.Story.Equals(story, StringComparison.OrdinalIgnoreCase)).ToList();
    public List<PlanCol> ColumnsOf(string story) =>
        Columns.Where(c => c.Story.Equals(story, StringComparison.OrdinalIgnoreCase)).ToList();
}
