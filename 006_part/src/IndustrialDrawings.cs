/*
 * Writes a steel hall's drawings as ASCII DXF files and its bill of quantities as a CSV file,
 * working from 3D member geometry and connection-design results. Each sheet method builds the
 * whole file in a StringBuilder and then writes it to disk. Sheets 1 to 3 are plans and elevations
 * in metres, drawn through Line, Rect, Circle, Text and DimLine, with every entity at z=0. Sheet 4
 * draws plate details in millimetres. Sheet 5 writes tapered members and footings as 3DFACE side
 * faces through EmitTaperedBox3D and Face. WriteBomCsv returns total steel in tonnes, the unit
 * that sheet 4 prints for totalTon.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ETABSv1;

/// <summary>
/// Holds no state: every method takes all of its inputs as parameters and writes one file.
/// </summary>
public static class IndustrialDrawings
{
    // =========================================================================
    // SHEET 1: Foundation & Anchor Bolt Plan (S-01)
    // =========================================================================
    public static void WriteSheet1FoundationPlan(
        string path,
        double spanM,
        double lengthM,
        int nBays,
        IndustrialConnResults conn,
        string title)
    {
        // Plan X runs across the span, with grid A at 0 and grid B at spanM; plan Y runs along the
        // building length.
        var sb = new StringBuilder();
        Begin2D(sb);

        // Frame lines are evenly spaced, so nBays must be positive; for example, lengthM 60 and
        // nBays 10 put lines every 6 m.
        double baySpacingM = lengthM / nBays;

        // Grids X=0 (A) and X=Span (B)
        Line(sb, "IND-GRID", 0, -2, 0, lengthM + 2);
        // Grid lines run 2 m past the end frames, and the 0.55-radius grid bubbles sit 2.6 m
        // beyond the last frame.
        Line(sb, "IND-GRID", spanM, -2, spanM, lengthM + 2);
        Circle(sb, "IND-GRID", 0, lengthM + 2.6, 0.55); Text(sb, "IND-TEXT", -0.2, lengthM + 2.4, 0.45, "A");
        Circle(sb, "IND-GRID", spanM, lengthM + 2.6, 0.55); Text(sb, "IND-TEXT", spanM - 0.2, lengthM + 2.4, 0.45, "B");

        // Tie beams at X=0 and X=Span
        Line(sb, "IND-TIEBEAM", -0.2, 0, -0.2, lengthM);
        Line(sb, "IND-TIEBEAM", 0.2, 0, 0.2, lengthM);
        Line(sb, "IND-TIEBEAM", spanM - 0.2, 0, spanM - 0.2, lengthM);
        Line(sb, "IND-TIEBEAM", spanM + 0.2, 0, spanM + 0.2, lengthM);

        // Connection sizes come in millimetres and are divided by 1000 to match this sheet's metre
        // units.
        double fooB = conn.FootingBMm / 1000.0;
        double fooL = conn.FootingLMm / 1000.0;
        double pedW = conn.PedestalWMm / 1000.0;
        double pedL = conn.PedestalLMm / 1000.0;
        double bpW = conn.BpWidthMm / 1000.0;
        double bpL = conn.BpLengthMm / 1000.0;

        // Main column foundations
        for (int i = 0; i <= nBays; i++)
        {
            // The loop runs nBays+1 times, one per frame line from y=0 to y=lengthM, and the
            // bubble for line i is numbered i+1.
            double y = i * baySpacingM;
            Line(sb, "IND-GRID", -2, y, spanM + 2, y);
            Circle(sb, "IND-GRID", -2.6, y, 0.55); Text(sb, "IND-TEXT", -2.85, y - 0.2, 0.45, (i + 1).ToString(CultureInfo.InvariantCulture));

            foreach (double x in new[] { 0.0, spanM })
            {
                // Footing, pedestal and base plate are concentric rectangles centred on the column
                // point, with their L sizes along X and their B/W sizes along Y.
                Rect(sb, "IND-FOOTING", x - fooL / 2.0, y - fooB / 2.0, fooL, fooB);
                Rect(sb, "IND-PEDESTAL", x - pedL / 2.0, y - pedW / 2.0, pedL, pedW);
                Rect(sb, "IND-PLATE", x - bpL / 2.0, y - bpW / 2.0, bpL, bpW);

                // Anchor bolts
                double boltOffsetX = (bpL / 2.0 - 0.06);
                // Four corner bolts are drawn 60 mm in from the plate edges whatever AnchorCount
                // is; for example, a 0.4 m plate length puts the bolts 0.14 m either side of the
                // centre.
                double boltOffsetY = (bpW / 2.0 - 0.06);
                Circle(sb, "IND-BOLT", x - boltOffsetX, y - boltOffsetY, 0.04);
                Circle(sb, "IND-BOLT", x + boltOffsetX, y - boltOffsetY, 0.04);
                Circle(sb, "IND-BOLT", x - boltOffsetX, y + boltOffsetY, 0.04);
                Circle(sb, "IND-BOLT", x + boltOffsetX, y + boltOffsetY, 0.04);
            }

            // Only gaps between consecutive lines get a dimension, so the sheet carries nBays bay
            // dimensions.
            if (i < nBays)
            {
                DimLine(sb, spanM + 2.8, y, spanM + 2.8, y + baySpacingM, baySpacingM.ToString("0.##", CultureInfo.InvariantCulture) + "m");
            }
        }

        DimLine(sb, 0, -2.8, spanM, -2.8, "SPAN = " + spanM.ToString("0.##", CultureInfo.InvariantCulture) + "m");

        // The 13.5 x 5.2 m title block sits 6 m right of grid B, with its top edge level with the
        // last frame line.
        double rx = spanM + 6.0;
        double ry = lengthM;
        Rect(sb, "IND-FRAME", rx, ry - 5.2, 13.5, 5.2);
        Text(sb, "IND-TITLE", rx + 0.4, ry - 0.8, 0.45, "S-01: FOUNDATION & ANCHOR BOLT PLAN - " + title);
        Text(sb, "IND-TEXT", rx + 0.4, ry - 1.7, 0.35, "FOOTING (TYP): " + conn.FootingBMm + " x " + conn.FootingLMm + " x " + conn.FootingHMm + " mm");
        Text(sb, "IND-TEXT", rx + 0.4, ry - 2.4, 0.35, "PEDESTAL: " + conn.PedestalWMm + " x " + conn.PedestalLMm + " mm | TIE BEAM: 400x500 mm");
        Text(sb, "IND-TEXT", rx + 0.4, ry - 3.1, 0.35, "BASE PLATE: PL " + conn.BpWidthMm + " x " + conn.BpLengthMm + " x " + conn.BpThickMm + " mm (ST37)");
        Text(sb, "IND-TEXT", rx + 0.4, ry - 3.8, 0.35, "ANCHOR BOLTS: " + conn.AnchorCount + "xM" + conn.AnchorDiaMm + " (Gr 8.8, L=" + conn.AnchorEmbedMm + "mm)");
        Text(sb, "IND-TEXT", rx + 0.4, ry - 4.5, 0.32, "DESIGN REACTIONS: Pu=" + conn.MaxCompKn.ToString("0.0", CultureInfo.InvariantCulture) + " kN | UPLIFT Tu=" + conn.MaxUpliftKn.ToString("0.0", CultureInfo.InvariantCulture) + " kN");

        End2D(sb);
        // UTF8Encoding(false) writes no byte-order mark, and WriteAllText replaces any existing
        // file.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    // =========================================================================
    // SHEET 2: Roof Bracing & Purlin Plan (S-02)
    // =========================================================================
    public static void WriteSheet2RoofBracingPlan(
        string path,
        List<IndustrialMember3D> members,
        double spanM,
        double lengthM,
        double eaveHM,
        int nBays,
        IndustrialConnResults conn,
        string title)
    {
        // The plan uses each member's X and Y and drops Z, so sloped rafters appear at their plan
        // length.
        var sb = new StringBuilder();
        Begin2D(sb);

        // Draw plan projection of roof members
        foreach (var m in members)
        {
            // Columns are skipped because they reduce to points in plan; roles that match no case
            // fall through to IND-FRAME.
            if (m.Role == "COL") continue;
            string layer = m.Role == "BRACE" ? "IND-BRACE" : (m.Role == "PURLIN" ? "IND-PURLIN" : (m.Role == "STRUT" ? "IND-STRUT" : "IND-FRAME"));
            Line(sb, layer, m.X1, m.Y1, m.X2, m.Y2);
        }

        // Draw sag rods
        double baySpacingM = lengthM / nBays;
        // Sag rods are SagrodRows evenly spaced lines inside each bay, with offsetX used as the Y
        // coordinate; for example, a 6 m bay with 2 rows gives rods 2 m and 4 m from the bay
        // start.
        for (int b = 0; b < nBays; b++)
        {
            // A SagrodRows of zero or less draws no rods.
            for (int row = 1; row <= conn.SagrodRows; row++)
            {
                double offsetX = b * baySpacingM + baySpacingM * row / (conn.SagrodRows + 1.0);
                Line(sb, "IND-SAGROD", 0, offsetX, spanM, offsetX);
            }
        }

        // Roof title
        Text(sb, "IND-TITLE", 0, -2, 0.5, "S-02A: ROOF PURLIN & BRACING PLAN (" + conn.PurlinSection + " + " + conn.SagrodRows + "x SAGROD)");

        // Draw side elevation X-brace projection on the right side
        double sideRx = spanM + 8.0;
        // Keeps members whose two ends both lie within 0.05 m of X=0, which is the grid A wall,
        // and redraws them with Y horizontal and Z vertical, shifted right by spanM+8 m.
        var sideMembers = members.Where(m => Math.Abs(m.X1) < 0.05 && Math.Abs(m.X2) < 0.05).ToList();
        foreach (var m in sideMembers)
        {
            // Columns are kept in this view and go to IND-FRAME, because COL matches neither named
            // case.
            string layer = m.Role == "BRACE" ? "IND-BRACE" : (m.Role == "STRUT" ? "IND-STRUT" : "IND-FRAME");
            // Draw Y against Z (projection on elevation plane)
            Line(sb, layer, sideRx + m.Y1, m.Z1, sideRx + m.Y2, m.Z2);
        }

        // The eave-height dimension stands 1.5 m left of the elevation's origin.
        DimLine(sb, sideRx - 1.5, 0, sideRx - 1.5, eaveHM, "H=" + eaveHM.ToString("0.##", CultureInfo.InvariantCulture) + "m");

        Text(sb, "IND-TITLE", sideRx, -2, 0.5, "S-02B: SIDE WALL ELEVATION (WALL X-BRACING & EAVE STRUTS)");

        End2D(sb);
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    // =========================================================================
    // SHEET 3: Main Frame / Truss Elevation (S-03)
    // =========================================================================
    public static void WriteSheet3FrameElevation(
        string path,
        List<IndustrialMember3D> members,
        double spanM,
        double eaveHM,
        double riseM,
        double slopePct,
        bool isPortal,
        string hallType,
        string colTag,
        string rafTag)
    {
        // Only members with both ends within 0.05 m of Y=0 are drawn, so the sheet shows the first
        // frame in the X-Z plane.
        var sb = new StringBuilder();
        Begin2D(sb);

        // Frontal line-diagram representations (Near frame A at Y=0)
        var frontMembers = members.Where(m => Math.Abs(m.Y1) < 0.05 && Math.Abs(m.Y2) < 0.05).ToList();

        foreach (var m in frontMembers)
        {
            // The length is measured in X-Z; members shorter than 0.05 m are skipped before len is
            // used as a divisor.
            double dx = m.X2 - m.X1;
            double dz = m.Z2 - m.Z1;
            double len = Math.Sqrt(dx * dx + dz * dz);
            if (len < 0.05) continue;

            // (-dz, dx)/len is the unit normal turned 90 degrees from the member direction; a
            // vertical column with dx=0 and dz=1 gives perp=(-1,0).
            double perpX = -dz / len;
            double perpZ = dx / len;

            // Offsetting half the depth to each side makes the outline DepthStart wide at the
            // start and DepthEnd wide at the end; for example, 600 to 300 mm gives ±0.30 m
            // tapering to ±0.15 m.
            double hStart = (m.DepthStartMm / 1000.0) * 0.5;
            double hEnd = (m.DepthEndMm / 1000.0) * 0.5;

            // Rafters and chords share IND-RAFTER; every other non-column role goes to IND-WEB.
            string layer = m.Role == "COL" ? "IND-COL" : (m.Role == "RAFTER" || m.Role == "CHORD" ? "IND-RAFTER" : "IND-WEB");

            // Draw tapered member outlines
            Line(sb, layer, m.X1 + perpX * hStart, m.Z1 + perpZ * hStart, m.X2 + perpX * hEnd, m.Z2 + perpZ * hEnd);
            // Together with the previous line, this draws the two long edges; the next two lines
            // close the ends, forming a trapezoid.
            Line(sb, layer, m.X1 - perpX * hStart, m.Z1 - perpZ * hStart, m.X2 - perpX * hEnd, m.Z2 - perpZ * hEnd);
            Line(sb, layer, m.X1 + perpX * hStart, m.Z1 + perpZ * hStart, m.X1 - perpX * hStart, m.Z1 - perpZ * hStart);
            Line(sb, layer, m.X2 + perpX * hEnd, m.Z2 + perpZ * hEnd, m.X2 - perpX * hEnd, m.Z2 - perpZ * hEnd);
        }

        // Base grade / ground line
        Line(sb, "IND-GRID", -2.5, 0, spanM + 2.5, 0);

        // Dimensions
        DimLine(sb, 0, -1.6, spanM, -1.6, "SPAN = " + spanM.ToString("0.##", CultureInfo.InvariantCulture) + "m");
        DimLine(sb, -1.8, 0, -1.8, eaveHM, "EAVE = " + eaveHM.ToString("0.##", CultureInfo.InvariantCulture) + "m");
        // The ridge dimension runs from grade to eaveHM+riseM on the right-hand side.
        DimLine(sb, spanM + 1.8, 0, spanM + 1.8, eaveHM + riseM, "RIDGE = " + (eaveHM + riseM).ToString("0.##", CultureInfo.InvariantCulture) + "m");

        // Label sections
        Text(sb, "IND-TEXT", -0.2, eaveHM * 0.5, 0.35, colTag);
        // The rafter label sits at a quarter of the span, 65% of the rise plus 0.5 m above the
        // eave; the slope is printed to one decimal place.
        Text(sb, "IND-TEXT", spanM * 0.25, eaveHM + riseM * 0.65 + 0.5, 0.35, rafTag + " (SLOPE " + slopePct.ToString("0.#", CultureInfo.InvariantCulture) + "%)");

        // Main Title
        Text(sb, "IND-TITLE", 0, -3.2, 0.5, "S-03: MAIN FRAME / TRUSS ELEVATION (" + (isPortal ? "TAPERED PORTAL PEB" : "TRUSS SYSTEM") + ")");

        End2D(sb);
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    // =========================================================================
    // SHEET 4: Connection & Detail Plates (S-04)
    // =========================================================================
    public static void WriteSheet4ConnectionPlates(
        string path,
        IndustrialConnResults conn,
        double totalTon,
        double spanM,
        double lengthM,
        string title)
    {
        // This sheet is in millimetres, so text heights are 32 to 40 and the four details sit at
        // X=0, 1600, 3200 and 4600.
        var sb = new StringBuilder();
        Begin2D(sb);

        // ---- Detail A: Base Plate ----
        double baseX = 0, baseY = 0;
        Rect(sb, "IND-PLATE", baseX, baseY, conn.BpLengthMm, conn.BpWidthMm);
        // The column outline is inset 90 mm from every plate edge.
        Rect(sb, "IND-COL", baseX + 90, baseY + 90, conn.BpLengthMm - 180, conn.BpWidthMm - 180);

        // Draw anchor bolts on base plate
        double[] boltOffsXList = new[] { baseX + 55, baseX + conn.BpLengthMm - 55 };
        // Bolts sit 55 mm from the plate edges; an AnchorCount of 6 or more adds a middle row,
        // which gives 6 bolts drawn instead of 4.
        var boltOffsYList = conn.AnchorCount >= 6
            ? new[] { baseY + 55, baseY + conn.BpWidthMm / 2.0, baseY + conn.BpWidthMm - 55 }
            : new[] { baseY + 55, baseY + conn.BpWidthMm - 55 };

        foreach (double bx in boltOffsXList)
            foreach (double by in boltOffsYList)
                Circle(sb, "IND-BOLT", bx, by, conn.AnchorDiaMm * 0.6);

        Text(sb, "IND-TITLE", baseX, baseY - 120, 40, "DETAIL A: BASE PLATE");
        Text(sb, "IND-TEXT", baseX, baseY - 190, 32, "PL " + conn.BpWidthMm + "x" + conn.BpLengthMm + "x" + conn.BpThickMm + "mm");
        Text(sb, "IND-TEXT", baseX, baseY - 250, 32, conn.AnchorCount + "xM" + conn.AnchorDiaMm + " (Gr 8.8, L=" + conn.AnchorEmbedMm + "mm)");

        // ---- Detail B: Eave Haunch End-Plate ----
        double haX = 1600, haY = 0;
        Rect(sb, "IND-PLATE", haX, haY, conn.HaunchPlateWMm, conn.HaunchPlateHMm);
        // Bolt rows
        int boltRows = Math.Max(3, conn.HaunchBoltCount / 2);
        // Uses at least 3 rows, or else HaunchBoltCount/2 with integer division (9 gives 4); two
        // bolts per row are drawn, so the drawn count is 2*boltRows.
        for (int r = 0; r < boltRows; r++)
        {
            // Rows are spread evenly from 65 mm above the bottom to 65 mm below the top; for
            // example, a 600 mm plate with 4 rows gives rows at 65, 221.7, 378.3 and 535.
            double rowY = haY + 65 + r * ((conn.HaunchPlateHMm - 130.0) / Math.Max(1, boltRows - 1));
            Circle(sb, "IND-BOLT", haX + 55, rowY, conn.HaunchBoltDiaMm * 0.55);
            Circle(sb, "IND-BOLT", haX + conn.HaunchPlateWMm - 55, rowY, conn.HaunchBoltDiaMm * 0.55);
        }
        Text(sb, "IND-TITLE", haX, haY - 120, 40, "DETAIL B: EAVE HAUNCH END-PLATE");
        Text(sb, "IND-TEXT", haX, haY - 190, 32, "PL " + conn.HaunchPlateWMm + "x" + conn.HaunchPlateHMm + "x" + conn.HaunchPlateTMm + "mm | STIFF PL=" + conn.StiffenerTMm + "mm");
        Text(sb, "IND-TEXT", haX, haY - 250, 32, conn.HaunchBoltCount + "xM" + conn.HaunchBoltDiaMm + " A325 (Mu=" + conn.MaxHaunchMomentKnM.ToString("0.0", CultureInfo.InvariantCulture) + " kN.m)");

        // ---- Detail C: Ridge Splice Plate ----
        double rdX = 3200, rdY = 0;
        Rect(sb, "IND-PLATE", rdX, rdY, conn.RidgePlateWMm, conn.RidgePlateHMm);
        // Follows the same row rule as the haunch plate, but with a 60 mm end margin and a 50 mm
        // side gauge.
        int ridgeRows = Math.Max(3, conn.RidgeBoltCount / 2);
        for (int r = 0; r < ridgeRows; r++)
        {
            double rowY = rdY + 60 + r * ((conn.RidgePlateHMm - 120.0) / Math.Max(1, ridgeRows - 1));
            Circle(sb, "IND-BOLT", rdX + 50, rowY, conn.RidgeBoltDiaMm * 0.55);
            Circle(sb, "IND-BOLT", rdX + conn.RidgePlateWMm - 50, rowY, conn.RidgeBoltDiaMm * 0.55);
        }
        Text(sb, "IND-TITLE", rdX, rdY - 120, 40, "DETAIL C: RIDGE SPLICE PLATE");
        Text(sb, "IND-TEXT", rdX, rdY - 190, 32, "PL " + conn.RidgePlateWMm + "x" + conn.RidgePlateHMm + "x" + conn.RidgePlateTMm + "mm | " + conn.RidgeBoltCount + "xM" + conn.RidgeBoltDiaMm + " A325");

        // ---- Detail D: Truss Gusset & Purlin Cleat ----
        double guX = 4600, guY = 0;
        // The gusset outline is a fixed 420 x 340 mm and does not depend on conn.
        Rect(sb, "IND-PLATE", guX, guY, 420, 340);
        for (int bx = 0; bx < conn.GussetBoltsPerMember; bx++)
        {
            // Gusset bolts form one row at mid-height with a 65 mm pitch starting 70 mm in; 4
            // bolts sit at 70, 135, 200 and 265.
            Circle(sb, "IND-BOLT", guX + 70 + bx * 65, guY + 170, conn.GussetBoltDiaMm * 0.55);
        }
        Text(sb, "IND-TITLE", guX, guY - 120, 40, "DETAIL D: GUSSET & PURLIN");
        Text(sb, "IND-TEXT", guX, guY - 190, 32, "GUSSET PL t=" + conn.GussetTMm + "mm | " + conn.GussetBoltsPerMember + "xM" + conn.GussetBoltDiaMm + " (BS Ratio=" + conn.GussetBlockShearRatio.ToString("0.00", CultureInfo.InvariantCulture) + ")");
        // kg/m2 is tonnes times 1000 over the plan area; for example, 30 t over 20 x 60 m gives
        // 25.0.
        Text(sb, "IND-TEXT", guX, guY - 250, 32, "PURLIN: " + conn.PurlinSection + " (" + conn.SagrodRows + "x SAGROD) | TOTAL STEEL=" + totalTon.ToString("0.00", CultureInfo.InvariantCulture) + " TON (" + (totalTon * 1000.0 / (spanM * lengthM)).ToString("0.0", CultureInfo.InvariantCulture) + " kg/m2)");

        End2D(sb);
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    // =========================================================================
    // SHEET 5: 3D Structural Model & Weight Schedule
    // =========================================================================
    public static void WriteSheet5Model3D(
        string path,
        List<IndustrialMember3D> members,
        IndustrialConnResults conn,
        double spanM,
        double lengthM,
        int nBays)
    {
        // $INSUNITS 6 declares metres under the DXF header variable definitions; AC1009 marks an
        // R12 file.
        var sb = new StringBuilder(1024 * 128);
        sb.AppendLine("0\r\nSECTION\r\n2\r\nHEADER\r\n9\r\n$ACADVER\r\n1\r\nAC1009\r\n9\r\n$INSUNITS\r\n70\r\n6\r\n0\r\nENDSEC");
        sb.AppendLine("0\r\nSECTION\r\n2\r\nENTITIES");

        // --- Emit members as tapered solid boxes ---
        foreach (var m in members)
        {
            // Uses the full 3D length; members shorter than 0.05 m are skipped before the
            // direction is normalised.
            double dx = m.X2 - m.X1;
            double dy = m.Y2 - m.Y1;
            double dz = m.Z2 - m.Z1;
            double L = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (L < 0.05) continue;

            double ax = dx / L, ay = dy / L, az = dz / L;

            // Calculate perpendicular triad (local coordinate axes U, W, V)
            double ux = Math.Abs(az) > 0.95 ? 0.0 : -ay;
            // The width axis u is the horizontal normal (-ay, ax, 0); near-vertical members (|az|
            // > 0.95) use global Y instead. A member along X gets u=(0,1,0).
            double uy = Math.Abs(az) > 0.95 ? 1.0 : ax;
            double uz = 0.0;
            double mu = Math.Sqrt(ux * ux + uy * uy + uz * uz);
            // If u comes out near zero length, the code falls back to global X so that the
            // division below stays finite.
            if (mu < 1e-6) { ux = 1.0; uy = 0.0; mu = 1.0; }
            ux /= mu; uy /= mu; uz /= mu;

            // w is the cross product u × a; for a member along X this gives (0,0,-1), and for a
            // vertical column it gives (1,0,0).
            double wx = uy * az - uz * ay;
            double wy = uz * ax - ux * az;
            double wz = ux * ay - uy * ax;

            double hStart = m.DepthStartMm / 1000.0;
            double hEnd = m.DepthEndMm / 1000.0;
            double bWidth = m.WidthMm / 1000.0;

            // The axis a is passed as the box axis, w as the depth direction and u as the width
            // direction, so depth stays in the member's vertical plane.
            EmitTaperedBox3D(sb, "3D-" + m.Role,
                m.X1, m.Y1, m.Z1,
                ax, ay, az,
                wx, wy, wz,
                ux, uy, uz,
                0, L,
                hStart, hEnd, bWidth);
        }

        // --- Emit footings ---
        double baySpacingM = lengthM / nBays;
        // Each footing box has its axis along X starting at fx - fooL/2, its depth along Z and its
        // width along Y; with the origin at z=-fooH/2 and half-depth fooH/2, the footing spans
        // from -fooH up to 0.
        double fooB = conn.FootingBMm / 1000.0;
        double fooL = conn.FootingLMm / 1000.0;
        double fooH = conn.FootingHMm / 1000.0;

        for (int b = 0; b <= nBays; b++)
        {
            double y = b * baySpacingM;
            foreach (double fx in new[] { 0.0, spanM })
            {
                EmitTaperedBox3D(sb, "3D-FOOTING",
                    fx - fooL / 2.0, y, -fooH / 2.0,
                    1, 0, 0,
                    0, 0, 1,
                    0, 1, 0,
                    0, fooL, fooH, fooH, fooB);
            }
        }

        // Closes the ENTITIES section and ends the file.
        sb.AppendLine("0\r\nENDSEC\r\n0\r\nEOF");
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    // =========================================================================
    // Steel CSV Bill of Quantities & Total steel
    // =========================================================================
    public static double WriteBomCsv(
        string path,
        List<IndustrialMember3D> members,
        IndustrialConnResults conn)
    {
        var sb = new StringBuilder();
        // Header row of the CSV file; columns are comma-separated and no field is quoted.
        sb.AppendLine("نقش عضو,مقطع,تعداد,طول کل (m),وزن واحد (kg/m),وزن کل (kg),وزن (تن)");

        double totalSteelKg = 0.0;
        // Groups members by Role and Section; each group's unit weight is taken from its first
        // member. For example, 10 purlins of 6 m at 8.5 kg/m give 60 m, 510 kg and 0.510 t.
        var groups = members.GroupBy(m => m.Role + "|" + m.Section);
        foreach (var g in groups)
        {
            var first = g.First();
            double totalLen = g.Sum(x => x.LengthM);
            double weightKg = totalLen * first.UnitWeightKgM;
            totalSteelKg += weightKg;
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0},{1},{2},{3:0.00},{4:0.0},{5:0.0},{6:0.000}\r\n",
                first.Role, first.Section, g.Count(), totalLen, first.UnitWeightKgM, weightKg, weightKg / 1000.0);
        }

        // Plates weight (base plates, haunch end-plates, ridge plates)
        int cols = members.Count(m => m.Role == "COL");
        // Plate volume in mm³ divided by 1e9 gives m³, multiplied by 7850 kg/m³; a 400x600x25
        // plate weighs 0.006 m³ times 7850, which is 47.1 kg. The code counts one base plate per
        // COL member.
        double basePlXkg = cols * (conn.BpWidthMm * conn.BpLengthMm * conn.BpThickMm / 1e9) * 7850.0;
        // The code counts two haunch plates per column and, on the next line, two ridge plates for
        // every pair of columns.
        double cleatXkg = cols * 2 * (conn.HaunchPlateWMm * conn.HaunchPlateHMm * conn.HaunchPlateTMm / 1e9) * 7850.0;
        double ridgeXkg = (cols / 2.0) * 2 * (conn.RidgePlateWMm * conn.RidgePlateHMm * conn.RidgePlateTMm / 1e9) * 7850.0;
        // Plates weigh at least 8% of the member steel; for example, 20000 kg of members sets a
        // floor of 1600 kg.
        double totalPlXkg = Math.Max(totalSteelKg * 0.08, basePlXkg + cleatXkg + ridgeXkg);

        totalSteelKg += totalPlXkg;
        // The plate row puts dashes in the count, length and unit-weight columns.
        sb.AppendFormat(CultureInfo.InvariantCulture, "PLATES,ورق\u200Cهای بیس\u200Cپلیت ({0:0}x{1:0}x{2:0}) + پاشنه ({3:0}x{4:0}x{5:0}) + تاج,—,—,—,{6:0.0},{7:0.000}\r\n",
            conn.BpWidthMm, conn.BpLengthMm, conn.BpThickMm, conn.HaunchPlateWMm, conn.HaunchPlateHMm, conn.HaunchPlateTMm, totalPlXkg, totalPlXkg / 1000.0);

        // The total row's count is the number of members; plates are not counted in it.
        sb.AppendFormat(CultureInfo.InvariantCulture, "جمع کل,کل فولاد سوله و پلیت\u200Cها,{0},—,—,{1:0.0},{2:0.000}\r\n",
            members.Count, totalSteelKg, totalSteelKg / 1000.0);

        // UTF8Encoding(true) writes a byte-order mark so that readers which look for one detect
        // UTF-8 for the non-Latin text.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        return totalSteelKg / 1000.0; // Return total steel in TONS
    }

    // =========================================================================
    // Geometry Helpers
    // =========================================================================
    private static void EmitTaperedBox3D(
        StringBuilder sb, string layer,
        double ox, double oy, double oz,
        double ux, double uy, double uz,
        double vx, double vy, double vz,
        double wx, double wy, double wz,
        double u0, double u1,
        double hStart, double hEnd, double b)
    {
        // Maps local coordinates to global ones as the origin plus u times the first direction, v
        // times the second and w times the third; u runs along the member.
        Func<double, double, double, double[]> pt = (u, v, w) => new[]
        {
            ox + ux * u + vx * v + wx * w,
            oy + uy * u + vy * v + wy * w,
            oz + uz * u + vz * v + wz * w
        };

        // The section is hStart by b at u0 and hEnd by b at u1, so only the depth tapers.
        double aS = hStart / 2.0;
        double aE = hEnd / 2.0;
        double halfB = b / 2.0;

        // p0 to p3 are the start corners and p4 to p7 the end corners, in the same winding order
        // so that matching indices pair up.
        var p0 = pt(u0, -aS, -halfB);
        var p1 = pt(u0, -aS, halfB);
        var p2 = pt(u0, aS, halfB);
        var p3 = pt(u0, aS, -halfB);
        var p4 = pt(u1, -aE, -halfB);
        var p5 = pt(u1, -aE, halfB);
        var p6 = pt(u1, aE, halfB);
        var p7 = pt(u1, aE, -halfB);

        // Emits the four long side faces; the two end sections get no face.
        Face(sb, layer, p0, p1, p5, p4);
        Face(sb, layer, p1, p2, p6, p5);
        Face(sb, layer, p2, p3, p7, p6);
        Face(sb, layer, p3, p0, p4, p7);
    }

    private static void Face(StringBuilder sb, string layer, double[] p1, double[] p2, double[] p3, double[] p4)
    {
        // 3DFACE corners use group codes 10/20/30 through 13/23/33; three decimals keep millimetre
        // precision in metre units.
        sb.AppendFormat(CultureInfo.InvariantCulture,
            "0\r\n3DFACE\r\n8\r\n{0}\r\n" +
            "10\r\n{1:0.###}\r\n20\r\n{2:0.###}\r\n30\r\n{3:0.###}\r\n" +
            "11\r\n{4:0.###}\r\n21\r\n{5:0.###}\r\n31\r\n{6:0.###}\r\n" +
            "12\r\n{7:0.###}\r\n22\r\n{8:0.###}\r\n32\r\n{9:0.###}\r\n" +
            "13\r\n{10:0.###}\r\n23\r\n{11:0.###}\r\n33\r\n{12:0.###}\r\n",
            layer, p1[0], p1[1], p1[2], p2[0], p2[1], p2[2], p3[0], p3[1], p3[2], p4[0], p4[1], p4[2]);
    }

    private static void Begin2D(StringBuilder sb)
    {
        // The 2D header sets only $ACADVER (AC1009) and declares no units.
        sb.AppendLine("0\r\nSECTION\r\n2\r\nHEADER\r\n9\r\n$ACADVER\r\n1\r\nAC1009\r\n0\r\nENDSEC");
        sb.AppendLine("0\r\nSECTION\r\n2\r\nENTITIES");
    }
    private static void End2D(StringBuilder sb) => sb.AppendLine("0\r\nENDSEC\r\n0\r\nEOF");

    private static void Line(StringBuilder sb, string ly, double x1, double y1, double x2, double y2)
    {
        // Group code 8 sets the layer, and both end Z values are fixed at 0.
        sb.AppendFormat(CultureInfo.InvariantCulture,
            "0\r\nLINE\r\n8\r\n{0}\r\n10\r\n{1:0.###}\r\n20\r\n{2:0.###}\r\n30\r\n0\r\n11\r\n{3:0.###}\r\n21\r\n{4:0.###}\r\n31\r\n0\r\n",
            ly, x1, y1, x2, y2);
    }

    private static void Rect(StringBuilder sb, string ly, double x, double y, double w, double h)
    {
        // Traces the rectangle from its lower-left corner, with w along X and h along Y.
        Line(sb, ly, x, y, x + w, y);
        Line(sb, ly, x + w, y, x + w, y + h);
        Line(sb, ly, x + w, y + h, x, y + h);
        Line(sb, ly, x, y + h, x, y);
    }

    private static void Circle(StringBuilder sb, string ly, double cx, double cy, double r)
    {
        // Group code 40 is the radius.
        sb.AppendFormat(CultureInfo.InvariantCulture,
            "0\r\nCIRCLE\r\n8\r\n{0}\r\n10\r\n{1:0.###}\r\n20\r\n{2:0.###}\r\n30\r\n0\r\n40\r\n{3:0.###}\r\n",
            ly, cx, cy, r);
    }

    private static void Text(StringBuilder sb, string ly, double x, double y, double h, string txt)
    {
        // Group code 40 is the text height, and group code 1 carries the string exactly as passed.
        sb.AppendFormat(CultureInfo.InvariantCulture,
            "0\r\nTEXT\r\n8\r\n{0}\r\n10\r\n{1:0.###}\r\n20\r\n{2:0.###}\r\n30\r\n0\r\n40\r\n{3:0.###}\r\n1\r\n{4}\r\n",
            ly, x, y, h, txt);
    }

    private static void DimLine(StringBuilder sb, double x1, double y1, double x2, double y2, string label)
    {
        Line(sb, "IND-DIM", x1, y1, x2, y2);
        // The label is centred on the midpoint and raised 0.25 with a fixed height of 0.35, sizes
        // that suit the metre-unit sheets where it is used.
        Text(sb, "IND-DIM", (x1 + x2) / 2.0, (y1 + y2) / 2.0 + 0.25, 0.35, label);
    }
}
