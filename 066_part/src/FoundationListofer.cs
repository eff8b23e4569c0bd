using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Bar schedule of the footings drawn from an ETABS model: each type's minimum mesh, top and
/// bottom, both ways, with 90 deg hooks at both ends. ETABS does not design footings, so the list
/// holds the code minimum only.
/// </summary>
public static class FoundationListofer
{
    /// <summary>Hook tail of a 90 deg hook: 12 bar diameters.</summary>
    public const double HookTail = 12;

    /// <summary>
    /// Mesh spacing of a type: the form's spacing, closer where 0.0018bh needs it (down to 10 mm
    /// steps), never above the code cap.
    /// </summary>
    public static double MeshSpacing(FoundationType t, FoundationOptions o)
    {
        double h = t.Thickness > 0 ? t.Thickness : Mabhas9Foundation.MinThickness;
        double need = Math.Floor(Area(o.BarDiameter) * 1000 / Mabhas9Foundation.MinFlexuralAreaPerMetre(h) / 10) * 10;
        return Math.Min(o.BarSpacing, Math.Min(need, Mabhas9Foundation.MaxFlexuralSpacing(h, t.TwoWay, true)));
    }

    /// <summary>Bars spread over a side less the cover at both edges.</summary>
    public static int Count(double side, double cover, double spacing)
    {
        return (int)Math.Floor((side - 2 * cover) / spacing) + 1;
    }

    /// <summary>Cut length of a bar across a side: side less the covers plus both hook tails.</summary>
    public static double BarLength(double side, FoundationOptions o)
    {
        return side - 2 * o.CoverBottom + 2 * HookTail * o.BarDiameter;
    }

    public static BarSchedule Build(FoundationModel m, IList<FoundationType> types, FoundationOptions o)
    {
        var schedule = new BarSchedule("FOUNDATION BAR SCHEDULE");
        foreach (FoundationType t in types)
        {
            double s = MeshSpacing(t, o);
            foreach (string face in new[] { "BOTTOM", "TOP" })
            {
                schedule.Add(t.Tag, BarShape.UBend, o.BarDiameter, BarLength(t.LongSide, o),
                    Count(t.ShortSide, o.CoverBottom, s) * t.PanelCount, face + " MIN MESH ALONG LONG SIDE");
                schedule.Add(t.Tag, BarShape.UBend, o.BarDiameter, BarLength(t.ShortSide, o),
                    Count(t.LongSide, o.CoverBottom, s) * t.PanelCount, face + " MIN MESH ALONG SHORT SIDE");
            }
        }
        if (schedule.Rows().Any(r => r.Length > 12000))
            schedule.AddUnknown("BARS LONGER THAN 12 m ARE LISTED WHOLE - LAP THEM PER THE OVERLAP LENGTHS (9-21-4)");
        if (m.Columns.Count > 0)
            schedule.AddUnknown("COLUMN DOWELS = COLUMN BARS - NOT COUNTED HERE");
        if (m.GradeBeams.Count > 0)
            schedule.AddUnknown("GRADE BEAM BARS COME FROM THE BEAM DESIGN - NOT COUNTED HERE");
        return schedule;
    }

    public static double Area(double d) { return Math.PI * d * d / 4; }
}
