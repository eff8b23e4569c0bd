/*
 * Temporarily changes point restraints in the ETABS model and puts them back. SaveAll and
 * RestoreAll snapshot and rewrite every point's six restraint flags. FixBasesForStory fully fixes
 * the I-end point of each column on one story, while FixFloorOfStory closes only UX and UY at a
 * story's floor level; both return records whose OriginalRestraints feed Restore. PointElevations
 * builds the point-to-elevation map that FixFloorOfStory takes, and it also refreshes the static
 * _storyZ that FixFloorOfStory reads for story levels, so it should run first. SizingSection,
 * SizingColumn and SizingDemand are plain data holders for column sizing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class ColumnRestraintInfo
{
    public string ColumnName { get; set; }
    public string PointName { get; set; }
    public string StoryName { get; set; }
    public bool[] OriginalRestraints { get; set; }
}

public static class ColumnRestraints
{
    public static Dictionary<string, bool[]> SaveAll(Etabs.Sdk.ControlContext ctx, ETABSv1.cSapModel sap)
    {
        var savedRestraints = new Dictionary<string, bool[]>();
        try
        {
            sap.SetModelIsLocked(false);
            int pointCount = 0;
            string[] pointNames = null;
            sap.PointObj.GetNameList(ref pointCount, ref pointNames);
            foreach (string point in pointNames)
            {
                bool[] restraints = new bool[6];
                // Only points whose read succeeds are stored. Each array is cloned, so the
                // snapshot is separate from the buffer passed by ref.
                if (sap.PointObj.GetRestraint(point, ref restraints) == 0) savedRestraints[point] = (bool[])restraints.Clone();
            }
            return savedRestraints;
        }
        catch (Exception ex) { ctx.Log("خطا در ذخیره تکیه\u200Cگاه\u200Cهای اولیه: " + ex.Message); return savedRestraints; }
    }

    public static void RestoreAll(Etabs.Sdk.ControlContext ctx, ETABSv1.cSapModel sap, Dictionary<string, bool[]> originalRestraints)
    {
        try
        {
            sap.SetModelIsLocked(false);
            foreach (var kvp in originalRestraints)
            {
                string point = kvp.Key;
                bool[] restraints = kvp.Value;
                // Writes each saved array back without checking the return, so the logged count is
                // the number of points attempted. Points missing from the snapshot are not
                // touched.
                sap.PointObj.SetRestraint(point, ref restraints);
            }
            ctx.Log("✅ " + originalRestraints.Count + " نقطه به حالت اولیه برگشت");
        }
        catch (Exception ex) { ctx.Log("خطا در بازگرداندن کلی تکیه\u200Cگاه\u200Cها: " + ex.Message); }
    }

    public static List<ColumnRestraintInfo> FixBasesForStory(Etabs.Sdk.ControlContext ctx, ETABSv1.cSapModel sap, DriftState state, string storyName)
    {
        var modifiedColumns = new List<ColumnRestraintInfo>();
        try
        {
            sap.SetModelIsLocked(false);
            int frameCount = 0;
            string[] frameNames = null;
            sap.FrameObj.GetNameList(ref frameCount, ref frameNames);
            foreach (string frame in frameNames)
            {
                if (!ColumnInventory.IsColumn(ctx, sap, state, frame)) continue;

                string ptI = "", ptJ = "";
                // The I-end point is treated as the column's base and is the only point changed.
                sap.FrameObj.GetPoints(frame, ref ptI, ref ptJ);

                // طبقهٔ ستون از مدل، با مختصاتِ گرهٔ پایین: پیشوندِ نامِ ستون
                // در مدلِ واقعی هیچ معنایی حمل نمی‌کند
                string label = "", frameStory = "";
                // When the model gives no story, the I-end elevation is matched to a story through
                // StoryList.NameFromElevation.
                if (sap.FrameObj.GetLabelFromName(frame, ref label, ref frameStory) != 0 || string.IsNullOrEmpty(frameStory))
                {
                    double fx = 0, fy = 0, fz = 0;
                    sap.PointObj.GetCoordCartesian(ptI, ref fx, ref fy, ref fz, "Global");
                    frameStory = StoryList.NameFromElevation(sap, fz);
                }
                if (!frameStory.Equals(storyName, StringComparison.OrdinalIgnoreCase)) continue;

                bool[] restraints = new bool[6];
                sap.PointObj.GetRestraint(ptI, ref restraints);
                var info = new ColumnRestraintInfo { ColumnName = frame, PointName = ptI, StoryName = storyName, OriginalRestraints = (bool[])restraints.Clone() };

                // All six degrees of freedom are fixed. Only points whose set succeeded are
                // recorded, so Restore reverts just what was changed.
                bool[] fixedRestraint = new bool[] { true, true, true, true, true, true };
                int ret = sap.PointObj.SetRestraint(ptI, ref fixedRestraint);
                if (ret == 0) modifiedColumns.Add(info);
                else ctx.Log("⚠\uFE0F خطا در گیردار کردن ستون " + frame);
            }
            return modifiedColumns;
        }
        catch (Exception ex) { ctx.Log("خطا در گیردار کردن ستون\u200Cها: " + ex.Message); return modifiedColumns; }
    }

    /// <summary>
    /// بستنِ جابه‌جاییِ افقیِ (UX، UY) همهٔ گره‌های کفِ یک طبقه، یعنی ترازِ طبقهٔ
    /// زیرین؛ با andBelow همهٔ گره‌های هم‌تراز و پایین‌تر. گره‌ای که از پیش در هر دو
    /// جهت بسته است دست نمی‌خورد.
    ///
    /// اگر ترازِ کف در فهرستِ طبقات نباشد، از گرهِ پایینِ ستون‌های همین طبقه
    /// برداشته می‌شود؛ وگرنه فهرستِ خالی برمی‌گردد.
    /// </summary>
    public static List<ColumnRestraintInfo> FixFloorOfStory(
        Etabs.Sdk.ControlContext ctx, ETABSv1.cSapModel sap, DriftState state,
        string storyName, Dictionary<string, double> z, bool andBelow = false)
    {
        double floorZ;
        string below = StoryList.Below(storyName);
        // The floor of a story is the elevation of the story below it, taken from _storyZ first
        // and otherwise from StoryList.Elevation. For example, if "Story3" sits on "Story2" at
        // 3000, floorZ is 3000.
        if (below == null || !_storyZ.TryGetValue(below, out floorZ)) floorZ = StoryList.Elevation(below);
        if (double.IsNaN(floorZ))
        {
            // ترازِ کف از گرهِ پایینِ ستون‌های همین طبقه
            var probe = FixBasesForStory(ctx, sap, state, storyName);
            Restore(ctx, sap, probe);
            foreach (var p in probe)
            {
                double pz;
                // The first probe point found in z sets the level. The rest are assumed to share
                // it.
                if (z.TryGetValue(p.PointName, out pz)) { floorZ = pz; break; }
            }
            if (double.IsNaN(floorZ)) return new List<ColumnRestraintInfo>();
        }

        var result = new List<ColumnRestraintInfo>();
        sap.SetModelIsLocked(false);
        foreach (var kv in z)
        {
            // With floorZ 3000, a point at 3000.005 matches and one at 3000.02 does not. With
            // andBelow, every point at or below 3000.01 matches, including those at 0.
            if (andBelow ? kv.Value > floorZ + 0.01 : Math.Abs(kv.Value - floorZ) > 0.01) continue;
            // فقط جابه‌جاییِ افقی بسته می‌شود
            bool[] restraints = new bool[6];
            sap.PointObj.GetRestraint(kv.Key, ref restraints);
            // A point already closed in both horizontal directions is skipped. It is not recorded,
            // so Restore leaves it alone.
            if (restraints[0] && restraints[1]) continue;
            var info = new ColumnRestraintInfo
            {
                ColumnName = kv.Key, PointName = kv.Key, StoryName = storyName,
                OriginalRestraints = (bool[])restraints.Clone()
            };
            var fixedR = (bool[])restraints.Clone();
            // Indices 0 and 1 are UX and UY. UZ and the rotations keep their original values.
            fixedR[0] = true; fixedR[1] = true;
            if (sap.PointObj.SetRestraint(kv.Key, ref fixedR) == 0) result.Add(info);
        }
        return result;
    }

    // ترازِ طبقات به نام، که PointElevations پر می‌کند.
    private static Dictionary<string, double> _storyZ =
        new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

    public static Dictionary<string, double> PointElevations(ETABSv1.cSapModel sap)
    {
        // نخست ترازِ طبقات، سپس ترازِ همهٔ گره‌ها
        _storyZ = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        try
        {
            int ns = 0; string[] sn = null; double[] sz = null, sh = null, st = null;
            bool[] sm = null, smt = null; string[] sd = null;
            // GetStories fills names and elevations in parallel arrays. Any failure is swallowed,
            // which leaves _storyZ empty.
            sap.Story.GetStories(ref ns, ref sn, ref sz, ref sh, ref sm, ref sd, ref smt, ref st);
            for (int i = 0, n = Math.Min(sn == null ? 0 : sn.Length, sz == null ? 0 : sz.Length); i < n; i++)
                _storyZ[sn[i]] = sz[i];
        }
        catch { }

        var p = new Dictionary<string, double>();
        int count = 0;
        string[] names = null;
        sap.PointObj.GetNameList(ref count, ref names);
        if (names == null) return p;
        foreach (var name in names)
        {
            double x = 0, y = 0, z = 0;
            // Points whose coordinate read fails are left out, so a missing key means the
            // elevation is unknown.
            if (sap.PointObj.GetCoordCartesian(name, ref x, ref y, ref z, "Global") == 0) p[name] = z;
        }
        return p;
    }

    public static void Restore(Etabs.Sdk.ControlContext ctx, ETABSv1.cSapModel sap, List<ColumnRestraintInfo> columnsToRestore)
    {
        try
        {
            sap.SetModelIsLocked(false);
            foreach (var colInfo in columnsToRestore)
            {
                bool[] originalRestraint = colInfo.OriginalRestraints;
                int ret = sap.PointObj.SetRestraint(colInfo.PointName, ref originalRestraint);
                // A failed write is logged and the loop continues. The final count still includes
                // every record.
                if (ret != 0) ctx.Log("⚠\uFE0F خطا در بازگرداندن تکیه\u200Cگاه ستون " + colInfo.ColumnName);
            }
            ctx.Log("🔓 تکیه\u200Cگاه " + columnsToRestore.Count + " ستون بازگردانده شد");
        }
        catch (Exception ex) { ctx.Log("خطا در بازگرداندن تکیه\u200Cگاه\u200Cها: " + ex.Message); }
    }
}


public class SizingSection
{
    public string Name;
    public double B, H;          // mm
    public bool Round;           // true = دایره به قطر B
    public double Cover;         // روکش
    public double Edge;          // فاصله از لبه
    public int N3, N2, NBars;    // تعدادِ میلگرد در دو راستا و کل
    public string BarName;
    public double BarDia, BarArea;
    // میلگردِ چهار گوشه؛ اگر سطحش ۰ باشد، همهٔ میلگردها یکسان‌اند
    public string CornerBarName;
    public double CornerDia, CornerArea;
    public bool Designed;        // فولاد را طراحی کرده‌ایم، یا برگرفته از نمونه
    public double Fc;

    public double Fy;
    public string Mat;
    public string MatLong;
    public string MatTie;
    public string TieName;
    public double TieDia, TieArea, TieSpacing;
    public int ConfineType = 1;
    public int Legs2, Legs3;
    public bool Virtual;
    /// <summary>
    /// Round uses B as the diameter: B = 400 gives π·400²/4 ≈ 125,664 mm².
    /// </summary>
    public double Ag { get { return Round ? Math.PI * B * B / 4.0 : B * H; } }
    /// <summary>
    /// NBars = 12, BarArea = 201 and CornerArea = 314 give 8·201 + 4·314 = 2,864. With CornerArea
    /// 0, all 12 bars use BarArea.
    /// </summary>
    public double As
    {
        // با میلگردِ گوشه: چهار گوشه جدا حساب می‌شوند
        get { return Round || CornerArea <= 0 || NBars < 4 ? NBars * BarArea : (NBars - 4) * BarArea + 4 * CornerArea; }
    }
    public double MaxDia { get { return Math.Max(BarDia, CornerDia); } }
    /// <summary>
    /// B = 300 and H = 500 give min(300·500³, 500·300³)/12 = 1.35e10/12 = 1.125e9 mm⁴, the
    /// weak-axis value.
    /// </summary>
    public double Imin { get
    {
        if (!Round) return Math.Min(B * Math.Pow(H, 3), H * Math.Pow(B, 3)) / 12.0;
        return Math.PI * Math.Pow(B, 4) / 64.0;
    } }
    public string Dims
    {
        get
        {
            // ابعاد به cm
            if (Round) return "Ø" + (B / 10.0).ToString("0");
            // B = 400 and H = 600 mm print as "40×60".
            return (B / 10.0).ToString("0") + "×" + (H / 10.0).ToString("0");
        }
    }
    /// <summary>
    /// Every field is a value type or a string, so the memberwise copy can be changed without
    /// affecting the source.
    /// </summary>
    public SizingSection Clone() { return (SizingSection)MemberwiseClone(); }
    public override string ToString() { return Name + " (" + Dims + (Designed ? "، طراحی" : "، " + NBars + "Φ" + BarDia.ToString("0")) + ")"; }
}

public class SizingColumn
{
    public string Name, Section, Label, Story;
    public double Z;   // تراز
}

public class SizingDemand
{
    public bool Failed, ShearError;
    public List<double[]> Rows = new List<double[]>();
    /// <summary>
    /// Both start as NaN, so a value never filled in can be told apart from a real zero.
    /// </summary>
    public double EtabsRatio = double.NaN, EtabsRho = double.NaN;
}
