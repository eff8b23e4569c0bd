/*
 * Collects horizontal, rectangular beams from an ETABS model as PlanBeam records for plan drawing.
 * Read walks every frame name and drops members whose end elevations differ by more than 50, whose
 * plan span is under 100, or whose section is not rectangular. For each kept member it shifts both
 * ends by their plan insertion offsets, then sets direction and drawn plan width. Section sizes
 * are looked up once per name through a case-insensitive cache that lasts for one Read call.
 * ByStory and DirectionOf work on the resulting list afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;
using csiapi = ETABSv1;

public static class BeamLayout
{
    /// <summary>
    /// These values share the units of the coordinates read. A 50 difference between end elevations
    /// still counts as horizontal, 100 is the shortest plan span kept, and a line within 5 degrees
    /// of an axis counts as X or Y.
    /// </summary>
    private const double VerticalTolerance = 50.0;
    private const double MinimumSpan = 100.0;
    private const double DirectionToleranceDegrees = 5.0;

    public static List<PlanBeam> Read(ControlContext ctx, csiapi.cSapModel sap)
    {
        var list = new List<PlanBeam>();

        int n = 0;
        string[] names = null;
        // GetNameList fills n and names together. A nonzero return code or a missing array aborts
        // the whole read with the code in the message, rather than yielding an empty list.
        int ret = sap.FrameObj.GetNameList(ref n, ref names);
        if (ret != 0 || names == null)
        {
            throw new Exception(
                "فهرست عضوهای مدل خوانده نشد. کد ایتبس: " + ret.ToString());
        }
        ctx.Log("عضوهای مدل: " + n.ToString());

        // A stored null marks a section already found non-rectangular, so GetRectangle is asked at
        // most once per section name in each Read call.
        var sectionDims = new Dictionary<string, double[]>(
            StringComparer.OrdinalIgnoreCase);
        var unknownSections = new List<string>();

        for (int i = 0; i < n; i++)
        {
            string name = names[i];
            if (string.IsNullOrWhiteSpace(name)) continue;

            double xi = 0, yi = 0, zi = 0, xj = 0, yj = 0, zj = 0;
            // Members whose end points can't be read are skipped without a log entry.
            if (!EndPoints(sap, name, out xi, out yi, out zi, out xj, out yj, out zj))
                continue;

            // فقط عضوهای افقی
            if (Math.Abs(zj - zi) > VerticalTolerance) continue;

            double dx = xj - xi;
            double dy = yj - yi;
            // The span is measured before insertion shifts. Ends (0,0) and (60,80) give 100 and
            // are kept; ends (0,0) and (60,79) give about 99.4 and are dropped.
            if (Math.Sqrt(dx * dx + dy * dy) < MinimumSpan) continue;

            // مقطع و ابعاد آن
            string sectName = "";
            string autoSect = "";
            if (sap.FrameObj.GetSection(name, ref sectName, ref autoSect) != 0)
                continue;
            double[] dims = Dimensions(ctx, sap, sectName, sectionDims);
            if (dims == null)
            {
                // بدون ابعاد یعنی مقطع غیرمستطیلی — کشیده نمی‌شود
                if (!unknownSections.Contains(sectName)) unknownSections.Add(sectName);
                continue;
            }

            string label = "";
            string story = "";
            // The return code is not checked here. An empty label falls back to the unique name,
            // and a null story becomes an empty string.
            ret = sap.FrameObj.GetLabelFromName(name, ref label, ref story);

            // Z takes the I-end elevation only; the J end may differ by up to the vertical
            // tolerance.
            var beam = new PlanBeam
            {
                UniqueName = name,
                Label = string.IsNullOrWhiteSpace(label) ? name : label,
                Story = story ?? "",
                Section = sectName,
                X1 = xi, Y1 = yi,
                X2 = xj, Y2 = yj,
                Z = zi,
                // T2 عرض مقطع، T3 عمق آن
                T2 = dims[0], T3 = dims[1]
            };
            // جابجایی پلانی دو انتها
            var shiftI = Insertion.PlanShift(sap, name, false);
            var shiftJ = Insertion.PlanShift(sap, name, true);
            beam.X1 += shiftI[0]; beam.Y1 += shiftI[1];
            beam.X2 += shiftJ[0]; beam.Y2 += shiftJ[1];
            // Direction and plan width are derived only after the shifts, so both use the shifted
            // end points.
            beam.Direction = DirectionOf(beam.AngleDeg);
            beam.PlanWidth = PlanWidthOf(sap, name, beam);
            list.Add(beam);
        }

        if (unknownSections.Count > 0)
        {
            ctx.Log("مقطع\u200cهایی که ابعادشان خوانده نشد و کشیده نشدند (غیرمستطیلی؟): " +
                    string.Join("، ", unknownSections.ToArray()));
        }
        ctx.Log("تیرهای یافت\u200cشده: " + list.Count.ToString());
        return list;
    }

    // گروه‌بندی تیرها بر پایه طبقه
    public static Dictionary<string, List<PlanBeam>> ByStory(IEnumerable<PlanBeam> beams)
    {
        // Story names that differ only in letter case share one group, keyed by the first spelling
        // seen.
        var groups = new Dictionary<string, List<PlanBeam>>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var b in beams)
        {
            if (!groups.ContainsKey(b.Story)) groups[b.Story] = new List<PlanBeam>();
            groups[b.Story].Add(b);
        }
        return groups;
    }

    // جهت پلانی از زاویه خط
    public static string DirectionOf(double angleDegrees)
    {
        // The angle is folded into 0 to 90 so reversed and mirrored lines match. For example, -170
        // becomes 170 and then 10, which is D because it lies more than 5 from both axes; 93
        // becomes 87, which is Y.
        double a = Math.Abs(angleDegrees) % 180.0;
        if (a > 90.0) a = 180.0 - a;
        if (a <= DirectionToleranceDegrees) return "X";
        if (a >= 90.0 - DirectionToleranceDegrees) return "Y";
        return "D";
    }

    // مختصات دو انتها
    private static bool EndPoints(csiapi.cSapModel sap, string frameName,
                                  out double xi, out double yi, out double zi,
                                  out double xj, out double yj, out double zj)
    {
        // All outputs are zeroed first because out parameters must be assigned before any early
        // return.
        xi = yi = zi = xj = yj = zj = 0.0;
        try
        {
            string pi = "", pj = "";
            // Both points are read in the Global system. A nonzero return from any step, or a
            // thrown exception, yields false.
            if (sap.FrameObj.GetPoints(frameName, ref pi, ref pj) != 0) return false;
            if (sap.PointObj.GetCoordCartesian(pi, ref xi, ref yi, ref zi, "Global") != 0) return false;
            if (sap.PointObj.GetCoordCartesian(pj, ref xj, ref yj, ref zj, "Global") != 0) return false;
            return true;
        }
        catch { return false; }
    }

    // ابعاد مقطع تیر: [عرض T2, عمق T3]. null یعنی مقطع مستطیلی نیست.
    private static double[] Dimensions(ControlContext ctx, csiapi.cSapModel sap,
                                       string sectionName, Dictionary<string, double[]> cache)
    {
        if (string.IsNullOrWhiteSpace(sectionName)) return null;
        double[] cached;
        // A cached null returns at once, so a failed section is neither retried nor logged again.
        if (cache.TryGetValue(sectionName, out cached)) return cached;

        double[] dims = null;
        try
        {
            string file = "", mat = "", shape = "";
            double t3 = 0, t2 = 0;
            int tcol = 0;
            string scol = "";
            // GetRectangle returns depth t3 before width t2, but the result is stored width first.
            int ret = sap.PropFrame.GetRectangle(sectionName, ref file, ref mat,
                                                 ref t3, ref t2, ref tcol, ref shape, ref scol);
            // Only a zero return with both sides positive gives dimensions. Any other outcome,
            // including an exception, leaves dims null, and that null is cached.
            if (ret == 0 && t2 > 0 && t3 > 0) dims = new double[] { t2, t3 };
        }
        catch (Exception e)
        {
            ctx.Log("ابعاد مقطع «" + sectionName + "» خوانده نشد: " + e.Message);
        }
        cache[sectionName] = dims;
        return dims;
    }

    // عرض ترسیمی در پلان: تصویر مقطع روی نرمال پلانی خط تیر
    private static double PlanWidthOf(csiapi.cSapModel sap, string frameName, PlanBeam beam)
    {
        try
        {
            double[] m = null;
            // A failed call, a matrix shorter than 9, a non-positive Length or an exception all
            // fall back to the section width T2.
            if (sap.FrameObj.GetTransformationMatrix(frameName, ref m, true) != 0)
                return beam.T2;
            if (m == null || m.Length < 9) return beam.T2;

            double len = beam.Length;
            if (len <= 0) return beam.T2;
            // نرمال پلانی عمود بر محور عضو
            double nx = -(beam.Y2 - beam.Y1) / len;
            double ny = (beam.X2 - beam.X1) / len;
            double hw = beam.T2 / 2.0;
            double hh = beam.T3 / 2.0;
            // The matrix is read by rows (global = M × local), so m[2], m[5] are the plan
            // components of the width axis 3 and m[1], m[4] those of the depth axis 2. Each half
            // side is scaled by how far its axis points along the plan normal. For example, with a
            // 300 by 500 section, factors 0.866 and 0.5 give 2 × (150 × 0.866 + 250 × 0.5) ≈ 510.
            double projectedHalf = Math.Abs(m[2] * nx + m[5] * ny) * hw
                                 + Math.Abs(m[1] * nx + m[4] * ny) * hh;
            double width = 2.0 * projectedHalf;
            // عرض ناچیز: همان عرض مقطع
            return width > 1.0 ? width : beam.T2;
        }
        catch { return beam.T2; }
    }
}
