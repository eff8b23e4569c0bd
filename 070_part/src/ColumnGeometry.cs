/*
 * Lists every frame and keeps those whose two ends are vertically aligned within 1 mm in plan and
 * at least 1 mm apart in height. Each kept frame is recorded with its end-i plan position, its
 * lower Z and its story. Units are held at N-mm during the reads and restored afterwards.
 */
using System;
using System.Collections.Generic;
using Etabs.Sdk;
using ETABSv1;

/// <summary>مختصاتِ ستون‌ها (فریم‌های قائم) بر حسب mm</summary>
public static class ColumnGeometry
{
    public static Dictionary<string, ColumnCoordinate> Load(ControlContext ctx, cSapModel sap, string workingDirectory)
    {
        var map = new Dictionary<string, ColumnCoordinate>(StringComparer.OrdinalIgnoreCase);
        eUnits prev = sap.GetPresentUnits();
        try
        {
            sap.SetPresentUnits(eUnits.N_mm_C);
            int n = 0; string[] names = null;
            sap.FrameObj.GetNameList(ref n, ref names);
            // A null name list is treated as empty.
            foreach (string name in names ?? new string[0])
            {
                string pi = "", pj = "";
                // Frames whose end points cannot be read are skipped.
                if (sap.FrameObj.GetPoints(name, ref pi, ref pj) != 0) continue;
                double xi = 0, yi = 0, zi = 0, xj = 0, yj = 0, zj = 0;
                sap.PointObj.GetCoordCartesian(pi, ref xi, ref yi, ref zi, "Global");
                sap.PointObj.GetCoordCartesian(pj, ref xj, ref yj, ref zj, "Global");
                // ستون: دو سرِ هم‌محور در پلان
                if (Math.Abs(xi - xj) > 1 || Math.Abs(yi - yj) > 1 || Math.Abs(zi - zj) < 1) continue;
                string label = "", story = "";
                sap.FrameObj.GetLabelFromName(name, ref label, ref story);
                // X and Y come from end i. Z takes the lower end whichever way the frame was
                // drawn.
                map[name] = new ColumnCoordinate { UniqueName = name, Story = story, X = xi, Y = yi, Z = Math.Min(zi, zj) };
            }
        }
        finally { sap.SetPresentUnits(prev); }
        ctx.Log($"📍 مختصاتِ {map.Count} ستون خوانده شد");
        return map;
    }
}
