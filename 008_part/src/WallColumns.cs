/*
 * Finds the column frames that touch a shear wall. It first collects every point name used by a
 * wall area, then keeps each frame that Fix50.IsColumn accepts and whose i or j point is in that
 * set. The match is by point name, so a column meeting a wall at a different but coincident point
 * is not found.
 */
using System;
using System.Collections.Generic;
using Etabs.Sdk;
using ETABSv1;

/// <summary>ستون‌هایی که دست‌کم یک گره با سطحِ دیوار مشترک دارند.</summary>
public static class WallColumns
{
    public static List<string> Find(ControlContext ctx, cSapModel sap, string workFolder)
    {
        // Point names are compared without regard to case.
        var wallPoints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int n = 0; string[] names = null;
        if (sap.AreaObj.GetNameList(ref n, ref names) == 0 && names != null)
            foreach (string a in names)
            {
                var o = eAreaDesignOrientation.Null;
                if (sap.AreaObj.GetDesignOrientation(a, ref o) != 0 || o != eAreaDesignOrientation.Wall) continue;
                int np = 0; string[] pts = null;
                if (sap.AreaObj.GetPoints(a, ref np, ref pts) == 0 && pts != null) wallPoints.UnionWith(pts);
            }
        var list = new List<string>();
        n = 0; names = null;
        // With no wall points, the frames are never read and the result is an empty list.
        if (wallPoints.Count > 0 && sap.FrameObj.GetNameList(ref n, ref names) == 0 && names != null)
            foreach (string f in names)
            {
                string i = "", j = "";
                // A frame is skipped when it is not a column or when its points cannot be read.
                if (!Fix50.IsColumn(sap, f) || sap.FrameObj.GetPoints(f, ref i, ref j) != 0) continue;
                if (wallPoints.Contains(i) || wallPoints.Contains(j)) list.Add(f);
            }
        ctx.Log("ستون‌های متصل به دیوار: " + list.Count);
        return list;
    }
}
