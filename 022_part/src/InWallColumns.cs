using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// ستون‌های داخلِ دیوارهای برشی: ستونی که محورش روی امتدادِ یک دیوارِ قائم
/// و در محدودهٔ ارتفاعِ همان دیوار قرار گرفته است.
///
/// چرا معاف می‌شوند: چنین ستونی نقشِ المانِ مرزیِ دیوار را دارد
/// (ACI 318-19 §18.10.6)؛ کنترلِ B/C و برشِ چشمه برایش معنی ندارد و فقط
/// PMM کنترل می‌شود.
///
/// تشخیصِ هندسی: هر دو سرِ محورِ ستون (در ترازِ میانیِ ستون) باید روی خطِ
/// دیوار (با تلرانسِ TolLine) و در طولِ آن (با تلرانسِ TolEnd) باشند.
///
/// خاموش‌سازی: ورودیِ InWallExempt (پیش‌فرض روشن) و متغیرِ محیطیِ
/// PACK_INWALL=0.
/// </summary>
public static class InWallColumns
{
    public const string Key = "InWallExempt";

    // تلرانسِ فاصلهٔ عمود از خطِ دیوار و تلرانسِ دو انتهای دیوار (متر).
    private const double TolLine = 0.1;
    private const double TolEnd = 0.01;
    // تلرانسِ مقایسهٔ ترازِ ستون با محدودهٔ ارتفاعِ دیوار (متر).
    private const double TolZ = 0.01;

    /// <summary>روشن است؟ پیش‌فرض بله.</summary>
    public static bool On(ControlContext ctx)
    {
        // Checked before the input, so PACK_INWALL=0 turns the exemption off even when
        // InWallExempt is on. Any other value leaves the decision to the input.
        if (Environment.GetEnvironmentVariable("PACK_INWALL") == "0")
            return false;
        return ctx.GetBool(Key, true);
    }

    /// <summary>متنِ یکسانِ توجیه (گزارش و خلاصهٔ بهینه‌سازی).</summary>
    public static string Note(string wall)
    {
        return "ستونِ داخلِ دیوارِ " + wall +
               " — المانِ مرزیِ دیوار (ACI 18.10.6)؛ B/C و برشِ چشمه ندارد، PMM کنترل می‌شود";
    }

    /// <summary>
    /// همهٔ ستون‌های داخلِ دیوار (همهٔ طبقات): نامِ فریمِ ستون → برچسبِ
    /// دیوارِ میزبان. معاف‌ها در لاگ ثبت می‌شوند.
    /// </summary>
    public static Dictionary<string, string> Find(ControlContext ctx, cSapModel sap)
    {
        // Keys ignore case, so frame names that differ only in case share one entry.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Units are read before the try so the finally block restores them on every path,
        // including the early returns and an exception.
        eUnits prevUnits = sap.GetPresentUnits();
        try
        {
            // مقایسهٔ عددیِ مختصات با تلرانس‌ها در واحدِ ثابت (kN، m).
            sap.SetPresentUnits(eUnits.kN_m_C);

            // 1) همهٔ دیوارهای قائم (جهتِ طراحیِ Wall، دارای مقطع، غیر از
            //    پیرهای RW…): امتداد و محدودهٔ ارتفاعِ هر دیوار.
            var walls = new List<Tuple<string, double[], double[], double, double>>();
            int nArea = 0; string[] areaNames = null;
            if (sap.AreaObj.GetNameList(ref nArea, ref areaNames) == 0 && areaNames != null)
            {
                foreach (string a in areaNames)
                {
                    eAreaDesignOrientation dor = eAreaDesignOrientation.Null;
                    if (sap.AreaObj.GetDesignOrientation(a, ref dor) != 0 ||
                        dor != eAreaDesignOrientation.Wall) continue;

                    string propName = "";
                    // Only an explicit "None" section drops the wall. If the property cannot be
                    // read, the wall is kept.
                    if (sap.AreaObj.GetProperty(a, ref propName) == 0 &&
                        string.Equals(propName, "None", StringComparison.OrdinalIgnoreCase))
                        continue; // بدون مقطع

                    // پیرهای RW… کنار گذاشته می‌شوند
                    string pier = "";
                    // An unreadable pier counts as no pier, so the wall is kept.
                    if (sap.AreaObj.GetPier(a, ref pier) != 0) pier = "";
                    if (pier != null && pier.Trim().StartsWith("RW", StringComparison.OrdinalIgnoreCase))
                        continue;

                    int nPts = 0; string[] pts = null;
                    if (sap.AreaObj.GetPoints(a, ref nPts, ref pts) != 0 || pts == null || nPts < 3)
                        continue;

                    var pts2 = new List<double[]>();
                    foreach (string pn in pts)
                    {
                        double px = 0, py = 0, pz = 0;
                        if (sap.PointObj.GetCoordCartesian(pn, ref px, ref py, ref pz, "Global") == 0)
                            pts2.Add(new[] { px, py, pz });
                    }
                    // Points whose coordinates fail to read are dropped, and the wall still needs
                    // at least three.
                    if (pts2.Count < 3) continue;

                    // امتداد: دورترین دو نقطه در پلان.
                    double[] best = null; double[] bestQ = null; double bestD = -1;
                    // Every pair is compared, each point with itself included, by squared plan
                    // distance. The farthest pair fixes the wall line, and a vertical edge
                    // contributes zero.
                    foreach (var p in pts2)
                        foreach (var q in pts2)
                        {
                            double d = (p[0] - q[0]) * (p[0] - q[0]) +
                                       (p[1] - q[1]) * (p[1] - q[1]);
                            if (d > bestD) { bestD = d; best = p; bestQ = q; }
                        }
                    // bestD is a squared length in m², so this drops walls shorter than about 0.1
                    // m in plan (0.1² = 0.01). It also guarantees len > 0 in hostOf.
                    if (bestD < TolEnd) continue;

                    string wName = "", wStory = "";
                    sap.AreaObj.GetLabelFromName(a, ref wName, ref wStory);
                    walls.Add(Tuple.Create(
                        string.IsNullOrEmpty(wName) ? a : wName,
                        best, bestQ,
                        pts2.Min(p => p[2]), // کف
                        pts2.Max(p => p[2])  // سقف
                    ));
                }
            }
            if (walls.Count == 0) return result;

            // Returns the first wall in area order that hosts the point, and later walls are not
            // tried.
            Func<double, double, double, string> hostOf = (x, y, z) =>
            {
                foreach (var w in walls)
                {
                    if (z < w.Item4 - TolZ || z > w.Item5 + TolZ) continue;
                    double ux = w.Item3[0] - w.Item2[0];
                    double uy = w.Item3[1] - w.Item2[1];
                    double len = Math.Sqrt(ux * ux + uy * uy);
                    // t is the distance along the wall from its first end, and off is the
                    // perpendicular distance (cross product over length). Example: for wall
                    // (0,0)→(4,0) and point (2,0.05), t = 2 and off = 0.05 ≤ TolLine, so the point
                    // is hosted.
                    double t = ((x - w.Item2[0]) * ux + (y - w.Item2[1]) * uy) / len;
                    double off = Math.Abs((x - w.Item2[0]) * uy - (y - w.Item2[1]) * ux) / len;
                    if (off <= TolLine && t >= -TolEnd && t <= len + TolEnd)
                        return w.Item1;
                }
                return null;
            };

            // 2) همهٔ ستون‌ها
            int nFr = 0; string[] frNames = null;
            if (sap.FrameObj.GetNameList(ref nFr, ref frNames) != 0 || frNames == null)
                return result;

            foreach (string f in frNames)
            {
                eFrameDesignOrientation dor = eFrameDesignOrientation.Null;
                if (sap.FrameObj.GetDesignOrientation(f, ref dor) != 0 ||
                    dor != eFrameDesignOrientation.Column)
                    continue;

                string i = "", j = "";
                if (sap.FrameObj.GetPoints(f, ref i, ref j) != 0) continue;

                double ix = 0, iy = 0, iz = 0, jx = 0, jy = 0, jz = 0;
                if (sap.PointObj.GetCoordCartesian(i, ref ix, ref iy, ref iz, "Global") != 0) continue;
                if (sap.PointObj.GetCoordCartesian(j, ref jx, ref jy, ref jz, "Global") != 0) continue;

                double midZ = (iz + jz) * 0.5; // ترازِ میانیِ ستون
                // Both ends are tested at mid-height, so a column is matched against the wall's
                // height range at its middle. Only the i-end's wall is recorded, and the j-end may
                // match a different wall.
                string hit = hostOf(ix, iy, midZ);
                if (hit == null || hostOf(jx, jy, midZ) == null) continue;

                result[f] = hit;
            }
        }
        catch (Exception ex)
        {
            // Any failure clears the whole map, so no column is exempted rather than a partial
            // set.
            ctx.Log("⚠ ستون‌های داخلِ دیوار خوانده نشد (" + ex.Message + ") — معافیت اعمال نمی‌شود");
            result.Clear();
        }
        finally
        {
            sap.SetPresentUnits(prevUnits);
        }

        ctx.Log("🧱 ستون‌های داخلِ دیوارِ برشی: " + result.Count +
                " (معاف از B/C و برشِ چشمه؛ PMM کنترل می‌شود)");
        // ردیابیِ نامِ مدل ↔ برچسب در لاگ.
        foreach (var k in result
            .OrderBy(k => k.Value).ThenBy(k => k.Key))
        {
            string lab = "", story = "";
            // A failed label lookup is ignored, and the line is still logged with an empty label
            // and story.
            try { sap.FrameObj.GetLabelFromName(k.Key, ref lab, ref story); } catch { }
            ctx.Log("   inwall," + k.Key + "," + lab + "," + story + "," + k.Value);
        }
        return result;
    }
}
