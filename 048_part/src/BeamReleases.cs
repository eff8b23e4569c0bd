using System;
using System.Collections.Generic;
using System.Linq;

// Moment releases for the frame members: M2 and M3 at the start,
// torsion, M2 and M3 at the end. NOUN sections, beams inside walls and
// the members Fix50's switches exclude are left untouched.
public static class BeamReleases
{
    /// <summary>
    /// Set only when a run finishes; after a caught exception it keeps the previous count.
    /// </summary>
    public static int Ignored;

    // Frames whose section name holds NOUN are never touched by this loop;
    // beams detected as inside a wall (or marked) are counted as ignored.
    public static int ReleaseNonNoun(Etabs.Sdk.ControlContext ctx, ETABSv1.cSapModel sap)
    {
        try
        {
            int n = 0;
            string[] names = null;
            if (sap.FrameObj.GetNameList(ref n, ref names) != 0 || n <= 0 || names == null)
            {
                ctx.Log("⚠ فهرست قاب‌ها گرفته نشد — هیچ عضوی مفصلی نشد.");
                return 0;
            }
            var inWall = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // If detection fails, the failure is logged and no beam is treated as in-wall, so
                // every member may be released.
                foreach (var b in BeamRoles.Detect(sap, ctx.Log).Beams.Where(b => b.InWall || b.Marked))
                    inWall.Add(b.Name);
            }
            catch (Exception e)
            {
                ctx.Log("ℹ تیرهای داخلِ دیوار خودکار شناخته نشد: " + e.Message);
            }
            int done = 0, ignored = 0, skippedn = 0;
            bool fix50Cols = Fix50.Columns(ctx);
            bool[] dual = Fix50.DualOnly(ctx) ? Fix50.Dual(ctx) : null;
            int exCol = 0, exFlow = 0;
            for (int i = 0; i < n; i++)
            {
                string name = names[i]; string prop = ""; string sa = "";
                sap.FrameObj.GetSection(name, ref prop, ref sa);
                // The match ignores case, so a section named "w-noun1" is also left untouched.
                if (prop != null && prop.ToUpper().Contains("NOUN")) { skippedn++; continue; }
                if (inWall.Contains(name)) { ignored++; continue; }
                if (fix50Cols || dual != null)
                {
                    // Fix50 leaves the columns alone, and with its DualOnly
                    // sub-switch the beams along a non-dual direction.
                    bool isCol = Fix50.IsColumn(sap, name);
                    if (fix50Cols && isCol) { exCol++; continue; }
                    if (!isCol && dual != null)
                    {
                        int dd = Fix50.BeamDir(sap, name);
                        // A negative direction means it is unknown, and such a beam is released.
                        if (dd >= 0 && !dual[dd]) { exFlow++; continue; }
                    }
                }
                // Flags are ordered P, V2, V3, T, M2, M3. Torsion is released at the end only,
                // because releasing it at both ends would leave the member free to twist.
                var rel = new bool[] { false, false, false, false, true, true };
                var rel2 = new bool[] { false, false, false, true, true, true };
                // Zero spring values make the releases full.
                var s = new double[6];
                var s2 = new double[6];
                if (sap.FrameObj.SetReleases(name, ref rel, ref rel2, ref s, ref s2, ETABSv1.eItemType.Objects) == 0) done++;
            }
            ctx.Log("اعضای مفصلی‌شده: " + done + "  ·  دست‌نخورده (NOUN): " + skippedn + "  ·  " + "تیرِ نادیده (داخلِ دیوار / NONE / B1): " + ignored);
            Ignored = ignored;
            if (fix50Cols || dual != null) ctx.Log("Fix50: ستونِ مفصل‌نشده " + exCol + "  ·  تیرِ امتدادِ غیرِدوگانه (مفصل نشد) " + exFlow);
            return done;
        }
        catch (Exception e) { ctx.Log("⚠ خطا در مفصلی کردن اعضا: " + e.Message); return 0; }
    }
}
