/*
 * Gathers a summary of the connected ETABS model and returns it as a result table plus a few named
 * values. Frames are counted by design orientation and areas by wall or floor orientation. The
 * concrete and steel design codes come from their design modules, and the shear wall code is read
 * from a database table by WallCode. The rows, a one-sentence message and four keyed values are
 * then packed into the returned ControlResult.
 */
using System;
using System.Linq;
using ETABSv1;
using Etabs.Sdk;

public class CaSample : IControl {
    public ControlResult Run(ControlContext ctx) {
        var M = (cSapModel)ctx.Etabs.SapModel;
        var app = (cOAPI)ctx.Etabs.Application;

        string version = "";
        double apiNum = 0.0;
        // Both ref arguments start initialised because C# requires ref arguments to be definitely
        // assigned before the call.
        M.GetVersion(ref version, ref apiNum);

        var stories = ctx.Etabs.GetStories();
        int nCol = 0, nBeam = 0, nBrace = 0, nOther = 0;
        int frameCount = 0;
        string[] frames = null;
        M.FrameObj.GetNameList(ref frameCount, ref frames);
        // The null-coalescing keeps the loop from throwing if the name list call leaves the array
        // null.
        foreach (var n in frames ?? new string[0]) {
            // Every frame lands in exactly one of the four counters, so their sum equals the
            // number of names returned.
            eFrameDesignOrientation o = eFrameDesignOrientation.Other;
            M.FrameObj.GetDesignOrientation(n, ref o);
            if (o == eFrameDesignOrientation.Column) nCol++;
            else if (o == eFrameDesignOrientation.Beam) nBeam++;
            else if (o == eFrameDesignOrientation.Brace) nBrace++;
            else nOther++;
        }
        int nWall = 0, nFloor = 0;
        int areaCount = 0;
        string[] areas = null;
        M.AreaObj.GetNameList(ref areaCount, ref areas);
        foreach (var n in areas ?? new string[0]) {
            // Unlike frames, areas that are neither Wall nor Floor are not counted, so walls plus
            // floors can be fewer than areaCount.
            eAreaDesignOrientation o = eAreaDesignOrientation.Null;
            M.AreaObj.GetDesignOrientation(n, ref o);
            if (o == eAreaDesignOrientation.Wall) nWall++;
            else if (o == eAreaDesignOrientation.Floor) nFloor++;
        }

        // Each design module holds its own code.
        string concCode = "", steelCode = "";
        M.DesignConcrete.GetCode(ref concCode);
        M.DesignSteel.GetCode(ref steelCode);

        // The shear wall design code is read from the Shear Wall Design Preferences table.
        string wallCode = WallCode(ctx);

        var info = new ResultTable("Model information (ETABS 22)", new[] { "Item", "Value" });
        info.AddRow("ETABS version", version + " (" + apiNum + ")");
        info.AddRow("API version", app.GetOAPIVersionNumber().ToString("0.00"));
        // Story names are appended in brackets, e.g. three stories give "3  (A, B, C)"; zero
        // stories give just "0".
        info.AddRow("Stories", stories.Count + (stories.Count > 0 ? "  (" + string.Join(", ", stories) + ")" : ""));
        info.AddRow("Columns", nCol);
        info.AddRow("Beams", nBeam);
        info.AddRow("Braces", nBrace);
        info.AddRow("Other frames", nOther);
        info.AddRow("Walls (area objects)", nWall);
        info.AddRow("Floors (area objects)", nFloor);
        info.AddRow("Concrete frame design code", concCode);
        info.AddRow("Steel frame design code", steelCode);
        info.AddRow("Shear wall design code", wallCode);

        // The message leaves out braces, floors and the design codes, which appear only in the
        // table.
        var res = ControlResult.Ok(
            "Connected to ETABS " + version + ": " + stories.Count + " stories, " + nCol
            + " columns, " + nBeam + " beams, " + nWall + " walls.");
        res.AddTable(info);
        // Only these four values are published under keys; the rest exist only as table rows.
        res.Set("caStories", stories.Count);
        res.Set("caColumns", nCol);
        res.Set("caBeams", nBeam);
        res.Set("caConcreteCode", concCode);
        return res;
    }

    /// <summary>
    /// Takes the first column whose header contains "Code" in any case and returns its value in row
    /// 0. It returns "(not found)" when no such column exists or the table is empty. Any exception
    /// is logged and turned into "(not read)", so a missing or unreadable table never makes Run
    /// fail.
    /// </summary>
    static string WallCode(ControlContext ctx) {
        try {
            var t = ctx.Etabs.GetTable("Shear Wall Design Preferences");
            var col = t.Columns.FirstOrDefault(c => c.IndexOf("Code", StringComparison.OrdinalIgnoreCase) >= 0);
            return col == null || t.RowCount == 0 ? "(not found)" : t.Get(0, col);
        } catch (Exception ex) {
            ctx.Log("Shear wall preferences were not read: " + ex.Message);
            return "(not read)";
        }
    }
}
