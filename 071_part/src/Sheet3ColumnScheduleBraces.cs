/*
 * Draws one DXF sheet with DxfWriter and saves it to outputPath. First it draws a column elevation
 * schedule: story lines, then one lane per column type group with its column stack segments, base
 * plate and splice marks. To the right of that, it draws one braced frame elevation per braced
 * axis, side by side. Both parts share the sorted story list, baseZ, roofZ and the text size
 * scaleH. Story elevations in millimetres are used directly as drawing Y coordinates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// Sheet S-03: Column stack elevation (story-by-story labels + splice levels) + Braced frame elevation for each braced axis
/// </summary>
public static class Sheet3ColumnScheduleBraces
{
    public static void Generate(string outputPath, SteelModelData model, SteelDrawingSettings settings)
    {
        DxfWriter dxf = new DxfWriter();

        // Sizes scale with building height, which is taken as at least 6000 mm; for example, a
        // height of 30000 gives scaleH 450, bubbleR 855 and lanePitch 7200, while the 6000 floor
        // gives 150, 285 and 2600.
        double h = Math.Max(model.MaxZ - model.MinZ, 6000.0);
        double scaleH = Math.Max(150.0, h * 0.015);
        double bubbleR = Math.Max(280.0, scaleH * 1.9);
        double lanePitch = Math.Max(2600.0, scaleH * 16.0);

        // At least one lane is counted, so the sheet width stays positive with no column types;
        // for example, 3 types at a pitch of 7200 give 2400 + 21600 + 800 = 24800.
        int numLanes = Math.Max(1, model.ColumnTypes.Count);
        double leftW = 2400.0;
        double sheetW = leftW + numLanes * lanePitch + 800.0;

        // Sorting ascending makes index 0 the base and the last item the roof. With no stories,
        // two default levels at 0 and 3200 keep the spans, dimensions and story loops working.
        List<SteelStoryInfo> storiesSorted = model.Stories.OrderBy(s => s.ElevationMm).ToList();
        if (storiesSorted.Count == 0)
        {
            storiesSorted.Add(new SteelStoryInfo { Name = "BASE", ElevationMm = 0.0, HeightMm = 0.0 });
            storiesSorted.Add(new SteelStoryInfo { Name = "STORY1", ElevationMm = 3200.0, HeightMm = 3200.0 });
        }

        double baseZ = storiesSorted[0].ElevationMm;
        double roofZ = storiesSorted[storiesSorted.Count - 1].ElevationMm;

        // 1. COLUMN ELEVATION SCHEDULE
        for (int s = 0; s < storiesSorted.Count; s++)
        {
            SteelStoryInfo story = storiesSorted[s];
            double z = story.ElevationMm;
            dxf.AddLine("S-GRID", 0.0, z, sheetW, z);

            double lx = 450.0;
            // The level marker is a triangle whose apex sits on the story line and whose base is
            // 260 above it.
            dxf.AddSolidTriangle("S-DIM", lx, z, lx - 180.0, z + 260.0, lx + 180.0, z + 260.0);
            // Invariant culture keeps a decimal point in the label; for example, story "l2" at
            // 3200 reads "L2 (+3.20m)".
            string storyText = story.Name.ToUpperInvariant() + " (+" + (z / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + "m)";
            dxf.AddText("S-TITLE", lx + 260.0, z + 110.0, scaleH * 0.9, storyText, 0, 1, 0.0);

            // A dimension is drawn between each pair of consecutive levels, so the first story
            // gets none.
            if (s > 0)
            {
                double dimX = 650.0;
                dxf.AddDimLinear(0.0, storiesSorted[s - 1].ElevationMm, 0.0, z, dimX, scaleH * 0.85);
            }
        }

        for (int k = 0; k < model.ColumnTypes.Count; k++)
        {
            ColumnTypeGroup group = model.ColumnTypes[k];
            // Places the lane centre; for example, k = 1 with a pitch of 2600 gives 2400 + 2600 +
            // 1300 = 6300.
            double cx = leftW + k * lanePitch + lanePitch * 0.5;

            // Shows at most six stack tags, followed by " ..." when there are more.
            string stackTags = string.Join(", ", group.Stacks.Select(s => s.Tag).Take(6).ToArray());
            if (group.Stacks.Count > 6) stackTags += " ...";

            dxf.AddText("S-TITLE", cx, roofZ + 950.0, scaleH * 1.25, "COL TYPE " + group.TypeTag, 1, 2, 0.0);
            dxf.AddText("S-COL-TAG", cx, roofZ + 550.0, scaleH * 0.85, "(" + stackTags + ")", 1, 2, 0.0);

            dxf.AddRectCentered("S-BASEPLATE", cx, baseZ - 70.0, 750.0, 140.0);
            dxf.AddHatchRect("S-HATCH", cx - 500.0, baseZ - 520.0, 1000.0, 450.0, 120.0);
            dxf.AddRect("S-DETAIL", cx - 500.0, baseZ - 520.0, 1000.0, 450.0, 0.0);

            // Holds the section of the last drawn segment. Stories missing from SectionByStory are
            // skipped and leave it unchanged.
            string prevSect = null;
            // Starts at 1 because each segment spans from the previous level up to this one and is
            // looked up by the upper story's name.
            for (int s = 1; s < storiesSorted.Count; s++)
            {
                double zBot = storiesSorted[s - 1].ElevationMm;
                double zTop = storiesSorted[s].ElevationMm;
                string story = storiesSorted[s].Name;

                string sect;
                if (group.SectionByStory.TryGetValue(story, out sect))
                {
                    SteelSectionInfo sInfo;
                    double colPlanW = 360.0;
                    if (model.Sections.TryGetValue(sect, out sInfo))
                    {
                        // Drawn width is 1.2 times the section depth, clamped to 220–600; for
                        // example, a depth of 300 gives 360. Sections not found in model.Sections
                        // keep the default of 360.
                        colPlanW = Math.Max(220.0, Math.Min(600.0, sInfo.DepthMm * 1.2));
                    }

                    dxf.AddRect("S-COL", cx - colPlanW * 0.5, zBot, colPlanW, zTop - zBot, 15.0);
                    dxf.AddLine("S-GRID", cx, zBot, cx, zTop);
                    dxf.AddText("S-COL-TAG", cx + colPlanW * 0.5 + 140.0, (zBot + zTop) * 0.5, scaleH * 0.9, sect, 0, 2, 0.0);

                    // The comparison ignores case, and the first drawn segment can never count as
                    // a change.
                    bool sectChanged = prevSect != null && !string.Equals(prevSect, sect, StringComparison.OrdinalIgnoreCase);
                    // Splices also fall at every third index from 3 up, but never on the top
                    // segment; for example, with 8 stories (indices 0–7) they fall at s = 3 and s
                    // = 6.
                    bool isSpliceLvl = s >= 3 && (s % 3 == 0) && s < storiesSorted.Count - 1;

                    if (sectChanged || isSpliceLvl)
                    {
                        // The mark is placed 1000 above the segment bottom, or 35% of the story
                        // height if that is less; for example, 2500 gives 875. The label text is
                        // fixed whatever the offset.
                        double spliceZ = zBot + Math.Min(1000.0, (zTop - zBot) * 0.35);
                        dxf.AddLine("S-PLATE", cx - colPlanW * 0.72, spliceZ, cx + colPlanW * 0.72, spliceZ);
                        dxf.AddRectCentered("S-PLATE", cx, spliceZ, colPlanW * 1.15, 220.0);
                        dxf.AddText("S-PLATE", cx - colPlanW * 0.75 - 80.0, spliceZ, scaleH * 0.75, "SPLICE +1.0m", 2, 2, 0.0);
                    }
                    prevSect = sect;
                }
            }
        }

        dxf.AddText("S-TITLE", (leftW + sheetW) * 0.5, baseZ - 1300.0, scaleH * 1.45, "COLUMN ELEVATION SCHEDULE & SPLICE LEVELS", 1, 2, 0.0);

        // 2. BRACED FRAME ELEVATION
        double gridX = sheetW + 2600.0;
        for (int a = 0; a < model.BracedAxes.Count; a++)
        {
            BracedAxisInfo axis = model.BracedAxes[a];

            // For an X axis the horizontal position is the Y coordinate, otherwise it is X. When
            // the axis has no members, min stays above max and the model extents are used instead.
            double minPos = double.MaxValue;
            double maxPos = double.MinValue;

            var frames = new List<SteelFrameInfo>();
            frames.AddRange(axis.Columns);
            frames.AddRange(axis.Beams);
            frames.AddRange(axis.Braces);

            foreach (var fr in frames)
            {
                double p1 = axis.IsXAxis ? fr.Y1 : fr.X1;
                double p2 = axis.IsXAxis ? fr.Y2 : fr.X2;
                minPos = Math.Min(minPos, Math.Min(p1, p2));
                maxPos = Math.Max(maxPos, Math.Max(p1, p2));
            }

            if (minPos > maxPos)
            {
                minPos = axis.IsXAxis ? model.MinY : model.MinX;
                maxPos = axis.IsXAxis ? model.MaxY : model.MaxX;
            }

            // The bay is drawn at least 4000 wide. The offset shifts model ordinates so that
            // minPos lands at gridX.
            double bayLen = Math.Max(maxPos - minPos, 4000.0);
            double offset = gridX - minPos;

            for (int s = 0; s < storiesSorted.Count; s++)
            {
                double z = storiesSorted[s].ElevationMm;
                dxf.AddLine("S-GRID", gridX - 900.0, z, gridX + bayLen + 900.0, z);
                dxf.AddText("S-DIM", gridX - 960.0, z, scaleH * 0.78, "+" + (z / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + "m", 2, 2, 0.0);
            }

            // Only grid lines within 500 of the drawn span are shown, each with a bubble above the
            // roof.
            var gridLines = axis.IsXAxis ? model.YGrids : model.XGrids;
            for (int gi = 0; gi < gridLines.Count; gi++)
            {
                double ord = gridLines[gi].Ordinate + offset;
                if (ord >= gridX - 500.0 && ord <= gridX + bayLen + 500.0)
                {
                    dxf.AddLine("S-GRID", ord, baseZ - 500.0, ord, roofZ + 1100.0, null);
                    dxf.AddGridBubble(ord, roofZ + 1100.0 + bubbleR, bubbleR, gridLines[gi].Id);
                }
            }

            foreach (var col in axis.Columns)
            {
                // Each column is placed at the midpoint of its ends and drawn 220 wide, with a
                // vertical label.
                double posH = axis.IsXAxis ? (col.Y1 + col.Y2) * 0.5 : (col.X1 + col.X2) * 0.5;
                posH += offset;
                double z1 = Math.Min(col.Z1, col.Z2);
                double z2 = Math.Max(col.Z1, col.Z2);
                dxf.AddRect("S-COL", posH - 110.0, z1, 220.0, z2 - z1, 10.0);
                dxf.AddText("S-COL-TAG", posH - 160.0, (z1 + z2) * 0.5, scaleH * 0.72, col.SectionName, 1, 2, 90.0);
            }

            foreach (var bm in axis.Beams)
            {
                double hX1 = (axis.IsXAxis ? bm.Y1 : bm.X1) + offset;
                double hX2 = (axis.IsXAxis ? bm.Y2 : bm.X2) + offset;
                double zB = (bm.Z1 + bm.Z2) * 0.5;

                dxf.AddLine("S-BEAM-MAIN", hX1, zB, hX2, zB);
                dxf.AddLine("S-BEAM-MAIN", hX1, zB - 120.0, hX2, zB - 120.0);
                dxf.AddText("S-TEXT", (hX1 + hX2) * 0.5, zB + 140.0, scaleH * 0.78, bm.SectionName, 1, 1, 0.0);
            }

            foreach (var br in axis.Braces)
            {
                double hP1 = (axis.IsXAxis ? br.Y1 : br.X1) + offset;
                double hZ1 = br.Z1;
                double hP2 = (axis.IsXAxis ? br.Y2 : br.X2) + offset;
                double hZ2 = br.Z2;

                double dx = hP2 - hP1;
                double dz = hZ2 - hZ1;
                double L = Math.Sqrt(dx * dx + dz * dz);
                // Skipping braces shorter than 100 also avoids dividing by a near-zero L below.
                if (L < 100.0) continue;

                // (nx, nz) is the unit normal to the brace. Offsetting 65 each side gives a
                // 130-wide outline around the centreline.
                double nx = -dz / L;
                double nz = dx / L;

                double tubeRad = 65.0;
                dxf.AddLine("S-BRACE", hP1 + nx * tubeRad, hZ1 + nz * tubeRad, hP2 + nx * tubeRad, hZ2 + nz * tubeRad);
                dxf.AddLine("S-BRACE", hP1 - nx * tubeRad, hZ1 - nz * tubeRad, hP2 - nx * tubeRad, hZ2 - nz * tubeRad);

                dxf.AddLine("S-BRACE", hP1, hZ1, hP2, hZ2, "CENTER");

                // Each gusset triangle's legs are the horizontal and vertical parts of min(360,
                // 12% of L); for example, L = 5000 caps at 360.
                double gussetLen = Math.Min(360.0, L * 0.12);
                double udX = dx / L;
                double udZ = dz / L;
                dxf.AddSolidTriangle("S-PLATE", hP1, hZ1, hP1 + udX * gussetLen, hZ1, hP1, hZ1 + udZ * gussetLen);
                dxf.AddSolidTriangle("S-PLATE", hP2, hZ2, hP2 - udX * gussetLen, hZ2, hP2, hZ2 - udZ * gussetLen);

                // The angle is folded into (-90, 90] so the label reads upright; for example, 135°
                // becomes -45°.
                double labelAngDeg = Math.Atan2(dz, dx) * 180.0 / Math.PI;
                if (labelAngDeg > 90.0) labelAngDeg -= 180.0;
                else if (labelAngDeg <= -90.0) labelAngDeg += 180.0;

                dxf.AddText("S-BRACE", (hP1 + hP2) * 0.5 + nx * 160.0, (hZ1 + hZ2) * 0.5 + nz * 160.0, scaleH * 0.76, br.SectionName, 1, 2, labelAngDeg);
            }

            dxf.AddText("S-TITLE", gridX + bayLen * 0.5, baseZ - 1300.0, scaleH * 1.35, "FRAME ELEVATION - " + axis.AxisId + " [" + axis.BraceSystemLabel + "]", 1, 2, 0.0);

            // The next axis starts after this bay plus a 3200 gap.
            gridX += bayLen + 3200.0;
        }

        // Title block text is at least 1400 high; for example, h = 20000 gives 2400. The scale
        // label is fixed at "1:100".
        dxf.AddSheetBorderAndTitleBlock("S-03", "COLUMN SCHEDULE & BRACED FRAME ELEVATIONS", settings.ProjectTitle, "1:100", Math.Max(1400.0, h * 0.12));
        dxf.Save(outputPath);
    }
}
