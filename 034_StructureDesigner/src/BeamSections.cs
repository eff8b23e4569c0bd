using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// دسترسی به مقاطعِ موجودِ تیرِ مدل برای «تغییرِ بُعدِ تیر».
///
/// پایه‌ی بُعدِ تیر، «عرضِ جان» است (کد ۲۸۰۰: b_w ≤ b_c + 1.5·h_c). این فهرست
/// عرض را از خودِ فایل می‌خواند؛ نام را هرگز نمی‌فهمد.
/// </summary>
public static class BeamSections
{
    /// <summary>
    /// Tolerance in mm on section widths, so that widths read back with rounding error still count
    /// as equal.
    /// </summary>
    public const double WidthTolerance = 1.0;

    /// <summary>همهٔ مقاطعِ تیرِ مدل، مرتب به مساحت.</summary>
    public static List<DetailedSectionInfo> All(Etabs.Sdk.ControlContext ctx, ETABSv1.cSapModel sap, DriftState state)
    {
        // The list is built once per DriftState and then reused. Sections added to or changed in
        // the model after the first call are not seen.
        if (state.BeamSectionCache != null)
            return state.BeamSectionCache;

        var list = new List<DetailedSectionInfo>();
        int count = 0;
        string[] names = null;
        sap.PropFrame.GetNameList(ref count, ref names);
        if (names != null)
        {
            foreach (var name in names)
            {
                var s = state.Sections.GetSectionInfo(name);
                // Columns, braces and unreadable sections are dropped. Only beam candidates
                // remain.
                if (s == null || s.IsColumn || s.DesignType == FrameDesignType.Brace) continue;
                // A zero or negative dimension would give a zero area and make the area order
                // meaningless.
                if (s.Width <= 0 || s.Height <= 0) continue;
                list.Add(s);
            }
        }
        // Sorted by ascending area, so the first match in a later filter is the smallest upgrade.
        state.BeamSectionCache = list.OrderBy(s => s.Width * s.Height).ToList();
        ctx.Log("      🔎 مقاطعِ تیرِ موجود: " + state.BeamSectionCache.Count);
        return state.BeamSectionCache;
    }

    /// <summary>
    /// مقطعی به همان عرضِ تیر، پُرظرفیت‌تر، که از ارتفاعِ بیشینه نگذرد.
    /// </summary>
    public static DetailedSectionInfo NextSameWidthDeeper(Etabs.Sdk.ControlContext ctx, ETABSv1.cSapModel sap,
        DriftState state, DetailedSectionInfo cur, double maxHeightMm)
    {
        double curArea = cur.Width * cur.Height;
        return All(ctx, sap, state)
            .Where(s => Math.Abs(s.Width - cur.Width) <= WidthTolerance
                     && s.Height > cur.Height + 0.5 && s.Height <= maxHeightMm
                     && s.Width * s.Height > curArea)
            .OrderBy(s => s.Width * s.Height)
            .FirstOrDefault();
    }

    /// <summary>
    /// هر مقطعِ پُرظرفیت‌تر که از ارتفاع و عرضِ بیشینه نگذرد — عرض و عمق هر دو می‌توانند
    /// رشد کنند.
    /// </summary>
    public static DetailedSectionInfo NextLargerByArea(Etabs.Sdk.ControlContext ctx, ETABSv1.cSapModel sap,
        DriftState state, DetailedSectionInfo cur, double maxHeightMm, double maxWidthMm = double.MaxValue)
    {
        double curArea = cur.Width * cur.Height;
        // A beam already wider than the cap may keep its width but may not grow wider. Example:
        // cur 300 wide, maxWidthMm 250 gives a cap of 300.
        double widthCap = Math.Max(maxWidthMm, cur.Width);
        return All(ctx, sap, state)
            .Where(s => s.Width * s.Height > curArea + 0.5
                     && s.Width >= cur.Width - WidthTolerance
                     && s.Width <= widthCap + WidthTolerance
                     && s.Height >= cur.Height - 0.5 && s.Height <= maxHeightMm)
            .OrderBy(s => s.Width * s.Height)
            .FirstOrDefault();
    }

    /// <summary>
    /// عرضِ حداقلِ ستون‌های پیوسته به این تیر (mm). بی‌پایان وقتی پایه‌ای نیست.
    ///
    /// اندازهٔ ستون از خودِ مدل می‌آید، نه از هیچ ثابتی: مستطیل برحسب امتدادِ
    /// محور محلیِ ستون، دایره قطر. در هر انتها ستونِ زیر و در نبودش ستونِ روی
    /// حساب می‌شود — ابعادِ ستون از طبقه‌ای به طبقهٔ دیگر عوض می‌شود.
    /// </summary>
    public static double SupportColumnWidthMm(ETABSv1.cSapModel sap, string beamName)
    {
        var units = sap.GetPresentUnits();
        try
        {
            // Coordinates and column dimensions are read in mm here. The caller's units are put
            // back in finally, even after an early return or an exception.
            sap.SetPresentUnits(ETABSv1.eUnits.N_mm_C);
            string ptI = "", ptJ = "";
            if (sap.FrameObj.GetPoints(beamName, ref ptI, ref ptJ) != 0) return double.MaxValue;

            double bx = 0, by = 0, bz = 0, ex = 0, ey = 0, ez = 0;
            sap.PointObj.GetCoordCartesian(ptI, ref bx, ref by, ref bz, "Global");
            sap.PointObj.GetCoordCartesian(ptJ, ref ex, ref ey, ref ez, "Global");
            double len = Math.Sqrt((ex - bx) * (ex - bx) + (ey - by) * (ey - by));
            // A member with under 1 mm of horizontal length has no horizontal direction. Such a
            // member, like any failure, gets double.MaxValue, meaning no width limit.
            if (len < 1.0) return double.MaxValue;
            // بردارِ یکهٔ افقیِ عمود بر تیر
            double nx = -(ey - by) / len, ny = (ex - bx) / len;

            double narrowest = double.MaxValue;
            foreach (var pt in new[] { ptI, ptJ })
            {
                double w = ColumnWidthAt(sap, pt, beamName, nx, ny);
                // An end with no column gives 0 and does not lower the result. With no columns at
                // either end, the result stays double.MaxValue.
                if (w > 0) narrowest = Math.Min(narrowest, w);
            }
            return narrowest;
        }
        catch { return double.MaxValue; }
        finally { try { sap.SetPresentUnits(units); } catch { } }
    }

    // بُعدِ ستون در تکیه‌گاه: تنگ‌ترینِ ستون‌های زیر، وگرنه تنگ‌ترینِ ستون‌های روی.
    private static double ColumnWidthAt(ETABSv1.cSapModel sap, string point, string beamName, double nx, double ny)
    {
        int numberItems = 0;
        int[] itemTypes = null;
        int[] connectivity = null;
        string[] names = null;
        if (sap.PointObj.GetConnectivity(point, ref numberItems, ref itemTypes, ref names, ref connectivity) != 0 || names == null)
            return 0;

        double px = 0, py = 0, pz = 0, below = 0, above = 0;
        sap.PointObj.GetCoordCartesian(point, ref px, ref py, ref pz, "Global");

        for (int i = 0; i < numberItems; i++)
        {
            // Only items of type 2 (frame objects) are considered, and the beam itself is skipped.
            if (itemTypes[i] != 2 || string.Equals(names[i], beamName, StringComparison.OrdinalIgnoreCase)) continue;

            ETABSv1.eFrameDesignOrientation orient = ETABSv1.eFrameDesignOrientation.Other;
            if (sap.FrameObj.GetDesignOrientation(names[i], ref orient) != 0) continue;
            if (orient != ETABSv1.eFrameDesignOrientation.Column) continue;

            string pI = "", pJ = "";
            if (sap.FrameObj.GetPoints(names[i], ref pI, ref pJ) != 0) continue;
            string other = string.Equals(pI, point, StringComparison.OrdinalIgnoreCase) ? pJ : pI;
            double ox = 0, oy = 0, oz = 0;
            sap.PointObj.GetCoordCartesian(other, ref ox, ref oy, ref oz, "Global");

            double extent = ColumnExtent(sap, names[i], nx, ny);
            if (extent <= 0) continue;
            // ستون پایین‌تر از تیر یعنی زیر، بقیه روی
            if (oz < pz) below = below > 0 ? Math.Min(below, extent) : extent;
            else         above = above > 0 ? Math.Min(above, extent) : extent;
        }
        // Columns below win even when a column above is narrower. The result is 0 when neither
        // side has a column.
        return below > 0 ? below : above;
    }

    // عرضِ یک ستون دربارهٔ تیر: مستطیل به تصویرِ محور، گرد به قطر.
    private static double ColumnExtent(ETABSv1.cSapModel sap, string column, double nx, double ny)
    {
        string section = "", matProp = "";
        // A failed lookup or an empty section name gives 0, and the caller skips that column.
        if (sap.FrameObj.GetSection(column, ref section, ref matProp) != 0 || string.IsNullOrEmpty(section)) return 0;

        string mat = "", shape = "";
        double t3 = 0, t2 = 0;
        int color = 0;
        string notes = "", guid = "";
        // A section that is neither rectangular nor circular returns 0 and is skipped. A circular
        // section returns the value GetCircle gives.
        if (sap.PropFrame.GetRectangle(section, ref mat, ref shape, ref t3, ref t2, ref color, ref notes, ref guid) != 0)
        {
            double r = 0;
            if (sap.PropFrame.GetCircle(section, ref mat, ref shape, ref r, ref color, ref notes, ref guid) != 0) return 0;
            return r;
        }
        // چرخشِ محورهای محلیِ ستون
        double ang = 0; bool paralel = false;
        sap.FrameObj.GetLocalAxes(column, ref ang, ref paralel);
        double a = ang * Math.PI / 180.0;
        // بُعدی که امتدادش به عمودِ بر تیر نزدیک‌تر است
        double projT3 = Math.Abs(nx * Math.Cos(a) + ny * Math.Sin(a));
        double projT2 = Math.Abs(-nx * Math.Sin(a) + ny * Math.Cos(a));
        return projT3 >= projT2 ? t3 : t2;
    }

    /// <summary>تیرهای یک طبقه با مقطعِ دیده‌شده در مدل (به‌ازای هر طبقه یک بار).</summary>
    public static List<BeamMember> ForStory(Etabs.Sdk.ControlContext ctx, ETABSv1.cSapModel sap,
        DriftState state, string story)
    {
        var list = new List<BeamMember>();
        int count = 0;
        string[] names = null;
        // Every frame in the model is read on each call, and the story is matched
        // case-insensitively by name.
        sap.FrameObj.GetNameList(ref count, ref names);
        if (names == null) return list;

        foreach (var name in names)
        {
            try
            {
                string section = "", matProp = "";
                if (sap.FrameObj.GetSection(name, ref section, ref matProp) != 0) continue;
                var detail = state.Sections.GetSectionInfo(section);
                if (detail == null) continue;
                if (detail.IsColumn) continue;
                if (detail.DesignType == FrameDesignType.Brace) continue;

                string label = "";
                string storyName = "";
                sap.FrameObj.GetLabelFromName(name, ref label, ref storyName);
                if (!string.Equals(storyName, story, StringComparison.OrdinalIgnoreCase)) continue;

                list.Add(new BeamMember
                {
                    Name = name,
                    Label = label,
                    Story = storyName,
                    Direction = DirectionOf(sap, name),
                    Section = detail
                });
            }
            catch (Exception ex)
            {
                // One unreadable frame is logged and skipped, so the rest of the story is still
                // returned.
                ctx.Log("      ⚠\uFE0F خطا در خواندنِ تیر " + name + ": " + ex.Message);
            }
        }
        return list;
    }

    /// <summary>جهتِ تیر: X یا Y از مختصاتِ دو نوک.</summary>
    public static string DirectionOf(ETABSv1.cSapModel sap, string frameName)
    {
        try
        {
            string ptI = "", ptJ = "";
            sap.FrameObj.GetPoints(frameName, ref ptI, ref ptJ);
            double x1 = 0, y1 = 0, z1 = 0, x2 = 0, y2 = 0, z2 = 0;
            sap.PointObj.GetCoordCartesian(ptI, ref x1, ref y1, ref z1, "Global");
            sap.PointObj.GetCoordCartesian(ptJ, ref x2, ref y2, ref z2, "Global");
            double dx = Math.Abs(x2 - x1);
            double dy = Math.Abs(y2 - y1);
            // Equal spans, including vertical members, report "X". Any failure also reports "X".
            return dx >= dy ? "X" : "Y";
        }
        catch { return "X"; }
    }
}
