/*
 * Writes a framing type overwrite onto every vertical frame object in the model, taking the type
 * from the form's lateral system. Apply maps the X system, and the Y system when one is given,
 * through FramingOf and keeps the stricter of the two. It then picks the ACI 318-19 or 318-14
 * design interface from the current code name and sets item ColumnFramingType on each column.
 * Failures are logged, not thrown.
 */
using System;
using System.Globalization;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// برگرداندن نوعِ قابِ ستون‌ها به سیستمِ لرزه‌برِ فرم.
///
/// Column Design Overwrite، item 1 = Framing Type:
///   1 = Sway Special ، 2 = Sway Intermediate ، 3 = Sway Ordinary
/// </summary>
public static class FramingRestore
{
    /// <summary>ردیفِ «نوعِ قاب» در Column Design Overwrite.</summary>
    public const int ColumnFramingType = 1;

    /// <summary>سیستم ← نوعِ قاب: 1 ویژه، 2 متوسط، 3 معمولی.</summary>
    public static int FramingOf(LateralSystemType s)
    {
        // Any system not listed, including every wall, brace and Other type, maps to 3.
        switch (s)
        {
            case LateralSystemType.ConcreteSpecialMomentFrame:
            case LateralSystemType.SteelSpecialMomentFrame:
            case LateralSystemType.DualSpecialMomentFrameSpecialShearWall:
            case LateralSystemType.DualSpecialMomentFrameSCBF:
            case LateralSystemType.DualSpecialMomentFrameEBF:
                return 1;
            case LateralSystemType.ConcreteIntermediateMomentFrame:
            case LateralSystemType.SteelIntermediateMomentFrame:
            case LateralSystemType.DualIntermediateMomentFrameSpecialShearWall:
            case LateralSystemType.DualIntermediateMomentFrameIntermediateShearWall:
                return 2;
            default:
                return 3;
        }
    }

    private static string NameOf(int f)
    {
        if (f == 1) { return "Sway Special"; }
        if (f == 2) { return "Sway Intermediate"; }
        return "Sway Ordinary";
    }

    public static void Apply(ControlContext ctx, cSapModel sap, ColumnShearSettings settings)
    {
        try
        {
            int framing = FramingOf(settings.LateralSystem);

            // اگر جهتِ Y سیستمِ دیگری دارد، سخت‌گیرانه‌ترین نوعِ قاب برداشته می‌شود.
            string yText = ctx.GetText("LateralSystemY", "");
            if (string.IsNullOrWhiteSpace(yText)) { yText = ctx.InputText("LateralSystemY", ""); }
            if (!string.IsNullOrWhiteSpace(yText))
            {
                int fy = FramingOf(LateralSystemCatalog.ByName(yText, settings.LateralSystem));
                // Lower numbers are stricter, so an intermediate X system (2) with a special Y
                // system (1) yields 1.
                if (fy < framing) { framing = fy; }   // ویژه < متوسط < معمولی
            }

            // آیین‌نامهٔ فعلی: ACI 318-19 یا ACI 318-14.
            string code2 = "";
            // If reading the code throws, the name stays empty and the 318-14 interface is used.
            try { sap.DesignConcrete.GetCode(ref code2); } catch { }
            string c = code2 ?? "";
            bool bv318_19 = c.Contains("318-19");

            // فهرستِ همهٔ قاب‌ها.
            int nFrames = 0;
            string[] frames = null;
            sap.FrameObj.GetNameList(ref nFrames, ref frames);

            int set = 0;
            // A null name list from the API is treated as no frames.
            foreach (string frame in frames ?? new string[0])
            {
                string pi = "", pj = "";
                if (sap.FrameObj.GetPoints(frame, ref pi, ref pj) != 0)
                {
                    continue;
                }
                double x1 = 0, y1 = 0, z1 = 0, x2 = 0, y2 = 0, z2 = 0;
                sap.PointObj.GetCoordCartesian(pi, ref x1, ref y1, ref z1);
                sap.PointObj.GetCoordCartesian(pj, ref x2, ref y2, ref z2);
                // Frames with equal end elevations are skipped as beams.
                if (Math.Abs(z2 - z1) < 1e-6)
                {
                    continue;   // تیر
                }
                // A frame counts as a column only if its horizontal offset in each of x and y is
                // at most 0.001 of its height. For example, an offset of 2 over a height of 3000
                // passes, and 4 is skipped as inclined.
                if (Math.Abs(x1 - x2) > 1e-3 * Math.Abs(z2 - z1)
                    || Math.Abs(y1 - y2) > 1e-3 * Math.Abs(z2 - z1))
                {
                    continue;   // میل‌دار
                }
                int o;
                if (bv318_19)
                {
                    o = sap.DesignConcrete.ACI318_19.SetOverwrite(
                        frame, ColumnFramingType, (double)framing, eItemType.Objects);
                }
                else
                {
                    o = sap.DesignConcrete.ACI318_14.SetOverwrite(
                        frame, ColumnFramingType, (double)framing, eItemType.Objects);
                }
                // Only overwrites that return 0 are counted in the logged column total.
                if (o == 0) { set++; }
            }

            ctx.Log("↩ نوعِ قابِ ستون‌ها از سیستمِ لرزه‌برِ فرم ("
                    + settings.LateralSystemName + "): " + NameOf(framing)
                    + " (" + set.ToString(CultureInfo.InvariantCulture) + " ستون)");
        }
        catch (Exception ex)
        {
            // Any exception ends the loop where it occurred, and overwrites already written stay
            // in the model.
            ctx.Log("⚠ نشاندنِ نوعِ قاب از فرم ناموفق: " + ex.Message);
        }
    }
}
