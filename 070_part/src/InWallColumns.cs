using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// ستون‌های داخلِ دیوارِ برشیِ بتنی — ACI 18.10.6: این ستون‌ها عضوِ مرزیِ دیوار هستند.
///
/// <para>تعریفِ هندسی: المانِ ستون (طراحی به‌عنوان Column) که هر دو سرش روی خطِ طولیِ
/// یک دیوار می‌افتد و ترازِ میانه‌اش در محدودهٔ ارتفاعِ دیوار است.</para>
///
/// <para>این ستون‌ها از قانونِ B/C و برشِ چشمه معاف‌اند؛ کنترلِ PMM بر جایش می‌ماند.</para>
/// </summary>
public static class InWallColumns
{
    /// <summary>کلیدِ تنظیمِ روشن/خاموش بودنِ معافیت</summary>
    public const string Key = "InWallExempt";

    // فاصلهٔ مجازِ ستون از خطِ دیوار (متر)
    const double TolLine = 0.1;

    // تلورانسِ دو سرِ خطِ دیوار (متر)
    const double TolEnd = 0.01;

    // تلورانسِ محدودهٔ ارتفاعِ دیوار (متر)
    const double TolZ = 0.01;

    /// <summary>
    /// گزینهٔ «معافیت» روشن است؟ با متغیرِ محیطیِ PACK_INWALL=0 خاموش می‌شود
    /// </summary>
    public static bool On(ControlContext ctx)
    {
        // The environment variable wins over the setting. Only the exact value "0" turns the
        // exemption off.
        if (Environment.GetEnvironmentVariable("PACK_INWALL") == "0")
        {
            return false;
        }

        // The exemption is on when the setting is absent.
        return ctx.GetBool(Key, true);
    }

    /// <summary>Function: Note. جملهٔ حکمِ خروجی برای ستون‌های داخلِ دیوار</summary>
    public static string Note(string wall)
    {
        return "ستونِ داخلِ دیوارِ " + wall + " — المانِ مرزیِ دیوار (ACI 18.10.6)؛ B/C و برشِ چشمه ندارد، PMM کنترل می‌شود";
    }

    /// <summary>
    /// ستون‌هایی که داخلِ دیوار هستند: نامِ ستون → نامِ دیوار. مختصات در دستگاهِ Global
    /// و با واحدِ kN, m خوانده می‌شوند.
    /// </summary>
    public static Dictionary<string, string> Find(ControlContext ctx, cSapModel sap)
    {
        // Frame-name lookups in the result ignore case.
        Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        eUnits previous = sap.GetPresentUnits();
        try
        {
            // Units are switched to kN, m so that the metre tolerances above apply. The finally
            // block restores the previous units on every exit, including early returns.
            sap.SetPresentUnits(eUnits.kN_m_C);

            List<Tuple<string, double[], double[], double, double>> walls = new List<Tuple<string, double[], double[], double, double>>();
            int nArea = 0;
            string[] areaNames = null;
            // Without area names, an empty result is returned and no column is exempted.
            if (sap.AreaObj.GetNameList(ref nArea, ref areaNames) != 0 || areaNames == null)
            {
                return result;
            }

            foreach (string name in areaNames)
            {
                eAreaDesignOrientation orientation = eAreaDesignOrientation.Other;
                if (sap.AreaObj.GetDesignOrientation(name, ref orientation) != 0 || orientation != eAreaDesignOrientation.Wall)
                {
                    continue;
                }

                // دیوارهایی با مقطعِ None کنار گذاشته می‌شوند
                string property = "";
                // If the property cannot be read, the wall is kept.
                if (sap.AreaObj.GetProperty(name, ref property) == 0 && string.Equals(property, "None", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // دیوارهایی که نامِ Pierشان با RW شروع می‌شود کنار گذاشته می‌شوند
                string groupName = "";
                // If the pier cannot be read, the wall is kept.
                if (sap.AreaObj.GetPier(name, ref groupName) == 0 && groupName != null && groupName.Trim().StartsWith("RW", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                int nPoints = 0;
                string[] pointNames = null;
                // An area needs at least three points to form a panel.
                if (sap.AreaObj.GetPoints(name, ref nPoints, ref pointNames) != 0 || pointNames == null || nPoints < 3)
                {
                    continue;
                }

                List<double[]> corners = new List<double[]>();
                foreach (string pointName in pointNames)
                {
                    double px = 0, py = 0, pz = 0;
                    // Points whose coordinates cannot be read are dropped, so the count is checked
                    // again below.
                    if (sap.PointObj.GetCoordCartesian(pointName, ref px, ref py, ref pz, "Global") == 0)
                    {
                        corners.Add(new double[] { px, py, pz });
                    }
                }

                if (corners.Count < 3)
                {
                    continue;
                }

                // دو رأسِ دورترین در پلان، خطِ دیوار را می‌سازند
                double[] a = null, b = null;
                // best starts at −1, so the first pair (a point with itself, distance 0) always
                // sets a and b.
                double best = -1;
                foreach (double[] p in corners)
                {
                    foreach (double[] q in corners)
                    {
                        double distSq = (p[0] - q[0]) * (p[0] - q[0]) + (p[1] - q[1]) * (p[1] - q[1]);
                        if (distSq > best)
                        {
                            best = distSq;
                            a = p;
                            b = q;
                        }
                    }
                }

                // best is a squared plan distance. Under 0.01 means the plan extent is under 0.1
                // m, and len below would be near zero in the divisions.
                if (best < 0.01)
                {
                    continue;
                }

                // نامِ دیوار: Label آن، و در نبودش نامِ Area
                string wallLabel = "", wallStory = "";
                sap.AreaObj.GetLabelFromName(name, ref wallLabel, ref wallStory);
                // Tuple layout: Item1 = name, Item2 and Item3 = line ends, Item4 and Item5 = min
                // and max Z of the corners.
                walls.Add(Tuple.Create(
                    string.IsNullOrEmpty(wallLabel) ? name : wallLabel,
                    a,
                    b,
                    corners.Min(p => p[2]),
                    corners.Max(p => p[2])));
            }

            if (walls.Count == 0)
            {
                return result;
            }

            // Returns the first wall whose widened Z range and line band contain the point, or
            // null.
            Func<double, double, double, string> inside = (x, y, z) =>
            {
                foreach (var w in walls)
                {
                    if (z < w.Item4 - TolZ || z > w.Item5 + TolZ)
                    {
                        continue;
                    }

                    double dx = w.Item3[0] - w.Item2[0];
                    double dy = w.Item3[1] - w.Item2[1];
                    double len = Math.Sqrt(dx * dx + dy * dy);
                    // t is the distance along the line from Item2; dist is the perpendicular
                    // offset. Example: a wall from (0,0) to (6,0) and point (3,0.05) give t = 3
                    // and dist = 0.05, so the point is inside.
                    double t = ((x - w.Item2[0]) * dx + (y - w.Item2[1]) * dy) / len;
                    double dist = Math.Abs((x - w.Item2[0]) * dy - (y - w.Item2[1]) * dx) / len;
                    if (dist <= TolLine && t >= -TolEnd && t <= len + TolEnd)
                    {
                        return w.Item1;
                    }
                }

                return null;
            };

            int nFrame = 0;
            string[] frameNames = null;
            if (sap.FrameObj.GetNameList(ref nFrame, ref frameNames) != 0 || frameNames == null)
            {
                return result;
            }

            foreach (string name in frameNames)
            {
                eFrameDesignOrientation orientation = eFrameDesignOrientation.Null;
                if (sap.FrameObj.GetDesignOrientation(name, ref orientation) != 0 || orientation != eFrameDesignOrientation.Column)
                {
                    continue;
                }

                string p1 = "", p2 = "";
                if (sap.FrameObj.GetPoints(name, ref p1, ref p2) != 0)
                {
                    continue;
                }

                double x1 = 0, y1 = 0, z1 = 0, x2 = 0, y2 = 0, z2 = 0;
                if (sap.PointObj.GetCoordCartesian(p1, ref x1, ref y1, ref z1, "Global") != 0
                    || sap.PointObj.GetCoordCartesian(p2, ref x2, ref y2, ref z2, "Global") != 0)
                {
                    continue;
                }

                // Both ends are tested at the column's mid-height, so columns ending at a wall's
                // top or bottom still fall inside its Z range.
                double zm = (z1 + z2) / 2.0;
                string wall = inside(x1, y1, zm);
                // Both ends must lie on a wall. The recorded name comes from the first end; the
                // second end may match another wall.
                if (wall != null && inside(x2, y2, zm) != null)
                {
                    result[name] = wall;
                }
            }
        }
        catch (Exception ex)
        {
            ctx.Log("⚠ ستون‌های داخلِ دیوار خوانده نشد (" + ex.Message + ") — معافیت اعمال نمی‌شود");
            // Any error clears partial results, so either all found columns are exempted or none
            // are.
            result.Clear();
        }
        finally
        {
            sap.SetPresentUnits(previous);
        }

        ctx.Log("🧱 ستون‌های داخلِ دیوارِ برشی: " + result.Count + " (معاف از B/C و برشِ چشمه؛ PMM کنترل می‌شود)");
        // فهرستِ ستون‌های معاف با Label و طبقه و نامِ دیوار
        foreach (var kv in result.OrderBy(k => k.Value).ThenBy(k => k.Key))
        {
            string columnLabel = "", columnStory = "";
            try
            {
                // If the label lookup fails, label and story stay empty and the line is still
                // logged.
                sap.FrameObj.GetLabelFromName(kv.Key, ref columnLabel, ref columnStory);
            }
            catch
            {
            }

            // Comma-separated so the "inwall" lines can be searched or filtered.
            ctx.Log("   inwall," + kv.Key + "," + columnLabel + "," + columnStory + "," + kv.Value);
        }

        return result;
    }
}
