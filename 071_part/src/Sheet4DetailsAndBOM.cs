/*
 * Builds a steel bill of materials and a DXF sheet of typical connection details. ComputeBOM
 * groups the model's frames by section name, sums their lengths and weights, then adds plate
 * weight and floor-area intensity into a BomResult. WriteBomFiles turns that result into a CSV and
 * a fixed-width text report in the output folder. Generate draws up to five parametric detail
 * views and the BOM table onto one DxfWriter, then adds the border and title block and saves. Each
 * detail clamps its spec's sizes to fixed drawing ranges so the views keep their layout, while the
 * leader text shows the spec's own rounded values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

public static class Sheet4DetailsAndBOM
{
    /// <summary>
    /// Returns one summary row per section, ordered by family rank and then by section name. Frame
    /// weights come from each frame's own WeightKg. The section table supplies only the kg/m shown
    /// on the row.
    /// </summary>
    public static BomResult ComputeBOM(SteelModelData model, ConnectionDesignBundle conns)
    {
        BomResult bom = new BomResult();
        // Grouping ignores case, so "IPE300" and "ipe300" share a row. The family used for
        // ordering and display is the first frame's family in the group.
        foreach (var grp in model.AllFrames.GroupBy(f => f.SectionName, StringComparer.OrdinalIgnoreCase).OrderBy(g => FamilySortOrder(g.First().Family)).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            SteelFrameInfo first = grp.First();
            SteelSectionInfo sec;
            // A section missing from the table shows 0 kg/m, but its frames' weights still count
            // toward the totals.
            double kgm = model.Sections.TryGetValue(first.SectionName, out sec) ? sec.WeightPerMeterKg : 0.0;
            // Frame lengths are in millimetres. For example, frames of 6000 and 4500 mm give 10.5
            // m.
            double totalLenM = grp.Sum(f => f.LengthMm) / 1000.0;
            double totalW = grp.Sum(f => f.WeightKg);

            bom.Rows.Add(new BomSummaryRow
            {
                Family = first.Family,
                SectionName = first.SectionName,
                Count = grp.Count(),
                UnitWeightKgPerM = kgm,
                TotalLengthM = totalLenM,
                TotalWeightKg = totalW
            });
            bom.FrameWeightKg += totalW;
        }
        // With no connection bundle, plate weight is estimated as 12% of frame weight. For
        // example, 10,000 kg of frames gives 1,200 kg of plates and a grand total of 11,200 kg.
        bom.PlatesWeightKg = conns != null ? conns.TotalConnectionPlateWeightKg : (bom.FrameWeightKg * 0.12);
        bom.GrandTotalKg = bom.FrameWeightKg + bom.PlatesWeightKg;
        // Floor areas of 1 m2 or less give an intensity of 0 rather than a huge ratio. For
        // example, 11,200 kg over 800 m2 gives 14.0 kg/m2.
        bom.SteelIntensityKgPerM2 = (model.TotalFloorAreaM2 > 1.0) ? (bom.GrandTotalKg / model.TotalFloorAreaM2) : 0.0;
        return bom;
    }

    /// <summary>
    /// Writes Steel_BOM.csv and Steel_BOM.txt into outputFolder, replacing any files with those
    /// names. Both files take every figure from bom, so ComputeBOM must run first.
    /// </summary>
    public static void WriteBomFiles(string outputFolder, BomResult bom, SteelModelData model, SteelDrawingSettings settings)
    {
        StringBuilder csv = new StringBuilder();
        csv.AppendLine("Family,Section,Count,UnitWeight_kg_m,TotalLength_m,TotalWeight_kg,TotalWeight_ton");
        foreach (BomSummaryRow r in bom.Rows)
        {
            // Numbers use the invariant culture, so the decimal separator is always a dot and
            // never clashes with the comma delimiter.
            csv.Append(r.Family).Append(',').Append(r.SectionName).Append(',').Append(r.Count).Append(',')
               .Append(r.UnitWeightKgPerM.ToString("0.00", CultureInfo.InvariantCulture)).Append(',')
               .Append(r.TotalLengthM.ToString("0.00", CultureInfo.InvariantCulture)).Append(',')
               .Append(r.TotalWeightKg.ToString("0.0", CultureInfo.InvariantCulture)).Append(',')
               .Append((r.TotalWeightKg / 1000.0).ToString("0.000", CultureInfo.InvariantCulture)).AppendLine();
        }
        // The plates row has no count or length, so those columns hold '-' and zero placeholders.
        csv.Append("PLATES,BasePlates & Connection Plates,-,0.00,0.00,")
           .Append(bom.PlatesWeightKg.ToString("0.0", CultureInfo.InvariantCulture)).Append(',')
           .Append((bom.PlatesWeightKg / 1000.0).ToString("0.000", CultureInfo.InvariantCulture)).AppendLine();
        // The total count is every frame in the model. Total length sums only the section rows,
        // because plates carry no length.
        csv.Append("TOTAL,GRAND TOTAL,").Append(model.AllFrames.Count).Append(",0.00,")
           .Append(bom.Rows.Sum(x => x.TotalLengthM).ToString("0.00", CultureInfo.InvariantCulture)).Append(',')
           .Append(bom.GrandTotalKg.ToString("0.0", CultureInfo.InvariantCulture)).Append(',')
           .Append(bom.GrandTotalTon.ToString("0.000", CultureInfo.InvariantCulture)).AppendLine();

        // UTF8Encoding(true) writes a byte-order mark, which lets spreadsheet tools detect UTF-8.
        File.WriteAllText(Path.Combine(outputFolder, "Steel_BOM.csv"), csv.ToString(), new UTF8Encoding(true));

        StringBuilder txt = new StringBuilder();
        txt.AppendLine("========================================================================");
        // These header lines contain non-Latin text, which is one reason the report is written as
        // UTF-8 with a byte-order mark.
        txt.AppendLine("  لیستوفر و برآورد وزن فولاد سازه (STEEL BILL OF MATERIALS - BOM)");
        txt.AppendLine("  پروژه: " + settings.ProjectTitle);
        txt.AppendLine("  وزن مخصوص فولاد: " + settings.SteelDensityKgPerM3.ToString("0", CultureInfo.InvariantCulture) + " kg/m3");
        // Stamps the report with the local time at the moment of writing, so two runs produce
        // different text.
        txt.AppendLine("  تاریخ: " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        txt.AppendLine("========================================================================");
        txt.AppendLine();
        // The fixed-width format fields here are reused by the row, plates and total lines so
        // their columns stay aligned.
        txt.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0,-10} {1,-22} {2,6} {3,10} {4,11} {5,12} {6,10}", "Family", "Section", "Qty", "kg/m", "Length(m)", "Weight(kg)", "Weight(t)"));
        txt.AppendLine(new string('-', 86));
        foreach (BomSummaryRow r in bom.Rows)
        {
            txt.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0,-10} {1,-22} {2,6} {3,10:F2} {4,11:F2} {5,12:F1} {6,10:F3}",
                r.Family, r.SectionName, r.Count, r.UnitWeightKgPerM, r.TotalLengthM, r.TotalWeightKg, r.TotalWeightKg / 1000.0));
        }
        txt.AppendLine(new string('-', 86));
        txt.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0,-10} {1,-22} {2,6} {3,10} {4,11} {5,12:F1} {6,10:F3}",
            "PLATES", "Base & Conn. Plates", "-", "-", "-", bom.PlatesWeightKg, bom.PlatesWeightKg / 1000.0));
        txt.AppendLine(new string('=', 86));
        txt.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0,-10} {1,-22} {2,6} {3,10} {4,11:F2} {5,12:F1} {6,10:F3}",
            "TOTAL", "ALL STRUCTURAL STEEL", model.AllFrames.Count, "-", bom.Rows.Sum(x => x.TotalLengthM), bom.GrandTotalKg, bom.GrandTotalTon));
        txt.AppendLine();
        txt.AppendLine(string.Format(CultureInfo.InvariantCulture, "Estimated Floor Area: {0:F1} m2  |  Steel Consumption Intensity: {1:F1} kg/m2",
            model.TotalFloorAreaM2, bom.SteelIntensityKgPerM2));

        File.WriteAllText(Path.Combine(outputFolder, "Steel_BOM.txt"), txt.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// Generate dereferences conns when connection details are on, so a bundle is needed in that
    /// case. The BOM table is drawn only when it is enabled and bom is not null.
    /// </summary>
    public static void Generate(string outputPath, SteelModelData model, ConnectionDesignBundle conns, BomResult bom, SteelDrawingSettings settings)
    {
        DxfWriter dxf = new DxfWriter();
        // Base text height in drawing units. Every label size below is a multiple of it.
        double th = 32.0;

        if (settings.GenerateConnectionDetails)
        {
            // The details sit on a two-row grid: D1 to D3 on the upper row at y 2600, and D4 and
            // D5 on the lower row at y 0.
            DrawDetail1MomentConnection(dxf, 0.0, 2600.0, conns.RepresentativeMoment, th);
            DrawDetail2SimpleShearTab(dxf, 2600.0, 2600.0, conns.RepresentativeSimple, th);
            DrawDetail3BraceGusset(dxf, 5000.0, 2600.0, conns.RepresentativeGusset, th);
            DrawDetail4ColumnSplice(dxf, 0.0, 0.0, conns.RepresentativeSplice, th);
            // When the bundle lists no base plates, detail D5 still draws, using a fixed base
            // plate spec instead.
            BasePlateSpec bp = conns.AllBasePlates.FirstOrDefault();
            if (bp == null)
            {
                bp = new BasePlateSpec { ColumnTag = "C1", ColumnSection = "BOX300x300x15", BMm = 450, NMm = 450, TpMm = 25, BoltCount = 4, BoltDiaMm = 24, EmbedmentMm = 500, StiffenerCount = 4, StiffenerThkMm = 12 };
            }
            DrawDetail5BasePlate(dxf, 2600.0, 0.0, bp, th);
        }

        if (settings.GenerateBOM && bom != null)
        {
            // The table sits right of the detail grid when details are drawn, and at the origin
            // otherwise.
            double bomX = settings.GenerateConnectionDetails ? 7800.0 : 0.0;
            double bomY = 4000.0;
            DrawBomTable(dxf, bomX, bomY, bom, model, th);
        }

        // The border and title block go in after all content, and Save runs last so the file holds
        // everything added.
        dxf.AddSheetBorderAndTitleBlock("S-04", "STEEL CONNECTION DETAILS & BILL OF MATERIALS", settings.ProjectTitle, "1:10 / NTS", 600.0);
        dxf.Save(outputPath);
    }

    /// <summary>
    /// Draws an elevation of a beam framing into a column with flange plates, continuity plates, a
    /// hatched panel zone and a bolted web tab. Geometry is fixed in size, and only the plates and
    /// bolts scale with the spec.
    /// </summary>
    private static void DrawDetail1MomentConnection(DxfWriter dxf, double ox, double oy, MomentConnSpec mc, double th)
    {
        double colW = 300.0;
        double colH = 1200.0;
        double beamD = 300.0;
        double beamL = 750.0;
        // The beam's underside sits 450 units above the column base. The plates and welds below
        // are all placed relative to this level.
        double by = oy + 450.0;

        dxf.AddRect("S-COL", ox, oy, colW, colH, 6.0, null);
        dxf.AddLine("S-COL", ox + 18.0, oy, ox + 18.0, oy + colH, null);
        dxf.AddLine("S-COL", ox + colW - 18.0, oy, ox + colW - 18.0, oy + colH, null);
        // These two continuity plates line up with the beam's top and bottom flange levels, and
        // the hatched panel zone fills the space between them.
        dxf.AddRect("S-PLATE", ox, by + beamD - 8.0, colW, 18.0, 4.0, null);
        dxf.AddRect("S-PLATE", ox, by - 10.0, colW, 18.0, 4.0, null);
        dxf.AddHatchRect("S-HATCH", ox + 22.0, by + 10.0, colW - 44.0, beamD - 20.0, 35.0);

        double bX = ox + colW + 10.0;
        dxf.AddRect("S-BEAM-MAIN", bX, by, beamL, beamD, 5.0, null);
        dxf.AddLine("S-BEAM-MAIN", bX, by + 16.0, bX + beamL, by + 16.0, null);
        dxf.AddLine("S-BEAM-MAIN", bX, by + beamD - 16.0, bX + beamL, by + beamD - 16.0, null);

        // The drawn top plate width is clamped to 220–420. For example, TopPlateL 180 draws at 220
        // and 500 draws at 420, but the dimension and leader still print the spec's value.
        double topWidth = Math.Min(420.0, Math.Max(220.0, mc.TopPlateL));
        double thk = Math.Max(14.0, mc.TopPlateT);
        dxf.AddRect("S-PLATE", ox + colW, by + beamD, topWidth, thk, 4.0, null);
        // The bottom plate hangs below the beam and is drawn 30 units longer than the top plate.
        dxf.AddRect("S-PLATE", ox + colW, by - thk, topWidth + 30.0, thk, 4.0, null);
        dxf.AddSolidTriangle("S-WELD", ox + colW, by + beamD, ox + colW + 22.0, by + beamD + thk, ox + colW, by + beamD + thk);
        dxf.AddSolidTriangle("S-WELD", ox + colW, by, ox + colW + 22.0, by - thk, ox + colW, by - thk);

        double whtW = 110.0;
        double whtH = beamD - 60.0;
        dxf.AddRect("S-PLATE", ox + colW, by + 30.0, whtW, whtH, 0.0, null);
        // The bolt count is clamped to 2–6, so bolts - 1 is at least 1 and the spacing never
        // divides by zero.
        int bolts = Math.Max(2, Math.Min(6, mc.WebBoltCount));
        for (int i = 0; i < bolts; i++)
        {
            // Bolts run from 55 above the beam underside, with a spacing of (whtH - 50)/(bolts -
            // 1). For example, whtH 240 and 3 bolts give a spacing of 95, so bolts sit at by+55,
            // by+150 and by+245.
            double yy = by + 55.0 + i * ((whtH - 50.0) / Math.Max(1, bolts - 1));
            dxf.AddCircle("S-BOLT", ox + colW + 65.0, yy, 11.0, null);
        }

        dxf.AddDimLinear(ox + colW, by + beamD + thk, ox + colW + topWidth, by + beamD + thk, 90.0, th * 0.8, Math.Round(mc.TopPlateL).ToString("0", CultureInfo.InvariantCulture));
        dxf.AddLeader(ox + colW + topWidth * 0.6, by + beamD + thk, ox + colW + topWidth + 80.0, by + beamD + 220.0, ox + colW + topWidth + 220.0,
            "TOP PL " + Math.Round(mc.TopPlateW) + "x" + Math.Round(mc.TopPlateL) + "x" + Math.Round(mc.TopPlateT), th * 0.8);
        dxf.AddLeader(ox + colW + topWidth * 0.6, by - thk, ox + colW + topWidth + 80.0, by - 190.0, ox + colW + topWidth + 220.0,
            "BOT PL " + Math.Round(mc.BotPlateW) + "x" + Math.Round(mc.BotPlateL) + "x" + Math.Round(mc.BotPlateT) + " (WELD a=" + Math.Round(mc.WeldSizeMm) + "mm)", th * 0.8);
        dxf.AddLeader(ox + colW * 0.5, by + beamD * 0.5, ox - 80.0, by + beamD * 0.5, ox - 200.0,
            "CONT. PL" + Math.Round(mc.ContinuityMm) + " / DOUBLER PL" + Math.Round(mc.DoublerMm), th * 0.78);
        dxf.AddLeader(ox + colW + 65.0, by + beamD * 0.5, ox + colW + 320.0, by + beamD * 0.5, ox + colW + 460.0,
            bolts + "-M" + mc.WebBoltDiaMm + " Gr.10.9 WEB TAB", th * 0.78);

        dxf.AddText("S-TITLE", ox + 500.0, oy - 160.0, th * 1.1, "DETAIL D1 - MOMENT CONNECTION (" + mc.Type + ")", TextHorizontalJustification.Center, TextVerticalJustification.Middle, 0.0);
        dxf.AddText("S-TEXT", ox + 500.0, oy - 225.0, th * 0.82, "BEAM: " + mc.BeamSection + " TO COL: " + mc.ColumnSection, TextHorizontalJustification.Center, TextVerticalJustification.Middle, 0.0);
    }

    /// <summary>
    /// Draws a beam pinned to a column face through a welded shear tab, with a vertical bolt line.
    /// </summary>
    private static void DrawDetail2SimpleShearTab(DxfWriter dxf, double ox, double oy, SimpleConnSpec sc, double th)
    {
        double colW = 240.0;
        double colH = 1000.0;
        double beamD = 260.0;
        double bL = 650.0;
        double by = oy + 370.0;

        dxf.AddRect("S-COL", ox, oy, colW, colH, 5.0, null);

        double bX = ox + colW + 12.0;
        dxf.AddRect("S-BEAM-MAIN", bX, by, bL, beamD, 5.0, null);
        dxf.AddLine("S-BEAM-MAIN", bX, by + 14.0, bX + bL, by + 14.0, null);
        dxf.AddLine("S-BEAM-MAIN", bX, by + beamD - 14.0, bX + bL, by + beamD - 14.0, null);

        double plateW = Math.Max(90.0, Math.Min(150.0, sc.PlateW));
        // Tab height is clamped between 140 and the beam depth minus 40, which is 220. The next
        // line centres the tab on the beam; for example, a height of 200 puts py at by+30.
        double plateH = Math.Max(140.0, Math.Min(beamD - 40.0, sc.PlateH));
        double py = by + 0.5 * (beamD - plateH);

        dxf.AddRect("S-PLATE", ox + colW, py, plateW, plateH, 4.0, null);
        // The weld triangles mark the tab's top and bottom corners at the column face.
        dxf.AddSolidTriangle("S-WELD", ox + colW, py + plateH, ox + colW + 16.0, py + plateH, ox + colW, py + plateH - 16.0);
        dxf.AddSolidTriangle("S-WELD", ox + colW, py, ox + colW + 16.0, py, ox + colW, py + 16.0);

        int bolts = Math.Max(2, Math.Min(6, sc.BoltCount));
        for (int i = 0; i < bolts; i++)
        {
            // Bolts keep a 30-unit edge distance at both ends. For example, plateH 200 with 3
            // bolts gives spacing 70, so bolts sit at py+30, py+100 and py+170.
            double yy = py + 30.0 + i * ((plateH - 60.0) / Math.Max(1, bolts - 1));
            dxf.AddCircle("S-BOLT", ox + colW + plateW * 0.62, yy, 10.0, null);
        }

        dxf.AddLeader(ox + colW + plateW * 0.62, py + plateH * 0.5, ox + colW + 250.0, by + beamD + 130.0, ox + colW + 400.0,
            bolts + "-M" + sc.BoltDiaMm + " Gr.10.9 BOLTS", th * 0.8);
        dxf.AddLeader(ox + colW + plateW * 0.5, py, ox + colW + 220.0, by - 120.0, ox + colW + 380.0,
            "SHEAR TAB PL " + Math.Round(sc.PlateH) + "x" + Math.Round(sc.PlateW) + "x" + Math.Round(sc.PlateT) + " (a=" + Math.Round(sc.WeldSizeMm) + "mm)", th * 0.8);

        dxf.AddText("S-TITLE", ox + 420.0, oy - 160.0, th * 1.1, "DETAIL D2 - SIMPLE SHEAR TAB CONNECTION", TextHorizontalJustification.Center, TextVerticalJustification.Middle, 0.0);
        dxf.AddText("S-TEXT", ox + 420.0, oy - 225.0, th * 0.82, "BEAM: " + sc.BeamSection + " (PINNED / MABHAS 10)", TextHorizontalJustification.Center, TextVerticalJustification.Middle, 0.0);
    }

    /// <summary>
    /// Draws a gusset plate in the corner between the beam top and the column face, with a 45°
    /// brace landing on it and a dashed clearance line.
    /// </summary>
    private static void DrawDetail3BraceGusset(DxfWriter dxf, double ox, double oy, GussetSpec gp, double th)
    {
        double colW = 260.0;
        double colH = 1100.0;
        double beamD = 260.0;
        double bL = 900.0;
        double by = oy + 120.0;
        double jx = ox + colW;
        // The joint point (jx, jy) is where the column face meets the beam top; the gusset outline
        // starts there.
        double jy = by + beamD;

        dxf.AddRect("S-COL", ox, oy, colW, colH, 5.0, null);
        dxf.AddRect("S-BEAM-MAIN", ox + colW, by, bL, beamD, 5.0, null);

        double gw = Math.Max(360.0, Math.Min(560.0, gp.WidthMm));
        // Width is clamped to 360–560 and height to 340–520. The five points below form a
        // rectangle with its far upper corner clipped.
        double gh = Math.Max(340.0, Math.Min(520.0, gp.HeightMm));

        List<double[]> gussetPts = new List<double[]>();
        gussetPts.Add(new double[] { jx, jy });
        gussetPts.Add(new double[] { jx + gw, jy });
        gussetPts.Add(new double[] { jx + gw, jy + gh * 0.35 });
        gussetPts.Add(new double[] { jx + gw * 0.35, jy + gh });
        gussetPts.Add(new double[] { jx, jy + gh });
        dxf.AddPolyline("S-PLATE", gussetPts, true, 5.0, null);

        // The clearance value, with a minimum of 32, appears only in the leader text. The dashed
        // line runs at fixed fractions of the gusset size.
        double clear2t = Math.Max(32.0, gp.Clearance2tMm);
        double zx1 = jx + gw * 0.22;
        double zy1 = jy + gh * 0.82;
        double zx2 = jx + gw * 0.82;
        double zy2 = jy + gh * 0.22;
        dxf.AddLine("S-WELD", zx1, zy1, zx2, zy2, "DASHED");

        double bkX = jx + gw * 0.55;
        double bkY = jy + gh * 0.55;
        double bkX2 = bkX + 460.0;
        double bkY2 = bkY + 460.0;
        double halfWidth = 75.0;
        // (-0.7071, 0.7071) is the unit normal to the brace's 45° axis. Offsetting by ±75 along it
        // moves each edge line about 53 units in x and y, giving a 150-wide brace.
        double normalX = -0.7071;
        double normalY = 0.7071;
        dxf.AddLine("S-BRACE", bkX + normalX * halfWidth, bkY + normalY * halfWidth, bkX2 + normalX * halfWidth, bkY2 + normalY * halfWidth, null);
        dxf.AddLine("S-BRACE", bkX - normalX * halfWidth, bkY - normalY * halfWidth, bkX2 - normalX * halfWidth, bkY2 - normalY * halfWidth, null);
        // This line closes the brace end at its start point on the gusset.
        dxf.AddLine("S-BRACE", bkX + normalX * halfWidth, bkY + normalY * halfWidth, bkX - normalX * halfWidth, bkY - normalY * halfWidth, null);
        // The centre line starts 180 units behind the brace end, so it extends past the drawn
        // member.
        dxf.AddLine("S-BRACE", bkX - 180.0, bkY - 180.0, bkX2, bkY2, "CENTER");

        dxf.AddLeader((zx1 + zx2) * 0.5, (zy1 + zy2) * 0.5, jx + gw + 80.0, jy + gh * 0.55, jx + gw + 220.0,
            "2t CLEARANCE ZONE (" + Math.Round(clear2t) + "mm) - SCBF", th * 0.8);
        dxf.AddLeader(jx + gw * 0.7, jy + 60.0, jx + gw + 80.0, jy + 110.0, jx + gw + 220.0,
            "GUSSET PL " + Math.Round(gp.ThicknessMm) + "mm (Lw=" + Math.Round(gp.WeldLenMm) + ", a=" + Math.Round(gp.WeldSizeMm) + "mm)", th * 0.8);

        dxf.AddText("S-TITLE", ox + 550.0, oy - 160.0, th * 1.1, "DETAIL D3 - BRACE GUSSET PLATE (2t CLEARANCE)", TextHorizontalJustification.Center, TextVerticalJustification.Middle, 0.0);
        dxf.AddText("S-TEXT", ox + 550.0, oy - 225.0, th * 0.82, "BRACE: " + gp.BraceSection + " | PL t=" + Math.Round(gp.ThicknessMm) + "mm", TextHorizontalJustification.Center, TextVerticalJustification.Middle, 0.0);
    }

    /// <summary>
    /// Draws a column splice: a lower column 300 wide and an upper column 260 wide, joined by
    /// flange and web plates.
    /// </summary>
    private static void DrawDetail4ColumnSplice(DxfWriter dxf, double ox, double oy, SpliceSpec sp, double th)
    {
        double columnW = 300.0;
        double lowerH = 515.0;
        double upperH = 515.0;
        double colX = ox + 450.0;
        // The splice line is 5 units above the lower column top, and the upper column starts 5
        // units above that, leaving a 10-unit gap.
        double spliceY = oy + lowerH + 5.0;

        dxf.AddRect("S-COL", colX - columnW * 0.5, oy, columnW, lowerH, 5.0, null);
        dxf.AddRect("S-COL", colX - 260.0 * 0.5, spliceY + 5.0, 260.0, upperH, 5.0, null);

        // Half the width difference is the filler thickness: (300 - 260)/2 = 20. Since that
        // exceeds 5, filler strips are drawn on both sides.
        double offset = (columnW - 260.0) * 0.5;
        if (offset > 5.0)
        {
            dxf.AddRect("S-HATCH", colX - columnW * 0.5, spliceY + 5.0, offset, 220.0, 0.0, null);
            dxf.AddRect("S-HATCH", colX + 260.0 * 0.5, spliceY + 5.0, offset, 220.0, 0.0, null);
        }

        // The flange plates are centred on the splice line, outside both column faces. Their
        // length is clamped to 340–500, with thickness at least 14.
        double plL = Math.Max(340.0, Math.Min(500.0, sp.FlangePlateL));
        double plT = Math.Max(14.0, sp.FlangePlateT);
        dxf.AddRect("S-PLATE", colX - columnW * 0.5 - plT, spliceY - plL * 0.5, plT, plL, 4.0, null);
        dxf.AddRect("S-PLATE", colX + columnW * 0.5, spliceY - plL * 0.5, plT, plL, 4.0, null);

        // The web plate is 78% as tall as the flange plates and is centred on the splice line.
        double webPlH = plL * 0.78;
        dxf.AddRect("S-PLATE", colX - 75.0, spliceY - webPlH * 0.5, 150.0, webPlH, 0.0, null);

        // Skipping i = 0 leaves rows at ±60 and ±120 from the splice line. With two bolts per row,
        // that makes eight circles, four on each side of the joint.
        for (int i = -2; i <= 2; i++)
        {
            if (i == 0) continue;
            dxf.AddCircle("S-BOLT", colX - 38.0, spliceY + i * 60.0, 9.0, null);
            dxf.AddCircle("S-BOLT", colX + 38.0, spliceY + i * 60.0, 9.0, null);
        }

        dxf.AddLeader(colX + columnW * 0.5 + plT, spliceY + 100.0, colX + columnW * 0.5 + 150.0, spliceY + 180.0, colX + columnW * 0.5 + 310.0,
            "FLANGE SPLICE PL " + Math.Round(sp.FlangePlateW) + "x" + Math.Round(sp.FlangePlateL) + "x" + Math.Round(sp.FlangePlateT), th * 0.8);
        dxf.AddLeader(colX + 75.0, spliceY - 60.0, colX + columnW * 0.5 + 150.0, spliceY - 120.0, colX + columnW * 0.5 + 310.0,
            "WEB SPLICE PL + " + sp.BoltCountPerSide + "-M" + sp.BoltDiaMm + "/SIDE (WELD a=" + Math.Round(sp.WeldSizeMm) + "mm)", th * 0.8);

        dxf.AddText("S-TITLE", colX, oy - 160.0, th * 1.1, "DETAIL D4 - COLUMN SPLICE (+1.00m ABOVE FLOOR)", TextHorizontalJustification.Center, TextVerticalJustification.Middle, 0.0);
        dxf.AddText("S-TEXT", colX, oy - 225.0, th * 0.82, "LOWER: " + sp.LowerCol + " -> UPPER: " + sp.UpperCol, TextHorizontalJustification.Center, TextVerticalJustification.Middle, 0.0);
    }

    /// <summary>
    /// Draws a base plate in plan on the left and in elevation on the right. Plate sizes are
    /// clamped to 400–650 and thickness to at least 20.
    /// </summary>
    private static void DrawDetail5BasePlate(DxfWriter dxf, double ox, double oy, BasePlateSpec bp, double th)
    {
        double bW = Math.Max(400.0, Math.Min(650.0, bp.BMm));
        double nL = Math.Max(400.0, Math.Min(650.0, bp.NMm));
        double plT = Math.Max(20.0, bp.TpMm);

        double cx = ox + 380.0;
        double cy = oy + 550.0;

        dxf.AddRectCentered("S-BASEPLATE", cx, cy, bW, nL, 5.0, null);
        // The column outline is drawn at 56% of the plate size, and a second rectangle at 48%
        // shows the wall thickness.
        dxf.AddRectCentered("S-COL", cx, cy, bW * 0.56, nL * 0.56, 5.0, null);
        dxf.AddRectCentered("S-COL", cx, cy, bW * 0.48, nL * 0.48, 0.0, null);

        // The stiffener lines run from the column face, at 0.28 of the size (half of 0.56), out to
        // the plate edge at 0.5.
        dxf.AddLine("S-PLATE", cx, cy + nL * 0.28, cx, cy + nL * 0.5, null);
        dxf.AddLine("S-PLATE", cx, cy - nL * 0.28, cx, cy - nL * 0.5, null);
        dxf.AddLine("S-PLATE", cx + bW * 0.28, cy, cx + bW * 0.5, cy, null);
        dxf.AddLine("S-PLATE", cx - bW * 0.28, cy, cx - bW * 0.5, cy, null);

        // Anchors sit at 38% of the plate size from the centre. For example, bW 450 gives 171.
        // Four circles are drawn, and the leader text carries BoltCount.
        double bltOff = bW * 0.38;
        double bltOffY = nL * 0.38;
        dxf.AddCircle("S-ANCHOR", cx - bltOff, cy - bltOffY, 14.0, null);
        dxf.AddCircle("S-ANCHOR", cx + bltOff, cy - bltOffY, 14.0, null);
        dxf.AddCircle("S-ANCHOR", cx + bltOff, cy + bltOffY, 14.0, null);
        dxf.AddCircle("S-ANCHOR", cx - bltOff, cy + bltOffY, 14.0, null);

        dxf.AddDimLinear(cx - bW * 0.5, cy + nL * 0.5, cx + bW * 0.5, cy + nL * 0.5, 75.0, th * 0.8, Math.Round(bp.BMm).ToString("0", CultureInfo.InvariantCulture));
        dxf.AddDimLinear(cx - bW * 0.5, cy - nL * 0.5, cx - bW * 0.5, cy + nL * 0.5, 75.0, th * 0.8, Math.Round(bp.NMm).ToString("0", CultureInfo.InvariantCulture));
        dxf.AddText("S-TEXT", cx, cy - nL * 0.5 - 90.0, th * 0.85, "PLAN VIEW", TextHorizontalJustification.Center, TextVerticalJustification.Middle, 0.0);

        double eX = ox + 1250.0;
        double eY = oy + 480.0;
        // The elevation shows a hatched concrete block under a 30-high grout strip, with the plate
        // resting on the grout top at eY.
        dxf.AddRect("S-DETAIL", eX - bW * 0.68, eY - 420.0, bW * 1.36, 390.0, 0.0, null);
        dxf.AddHatchRect("S-HATCH", eX - bW * 0.68, eY - 420.0, bW * 1.36, 390.0, 55.0);
        dxf.AddRect("S-HATCH", eX - bW * 0.52, eY - 30.0, bW * 1.04, 30.0, 0.0, null);
        dxf.AddRect("S-BASEPLATE", eX - bW * 0.5, eY, bW, plT, 5.0, null);
        double cWidth = bW * 0.56;
        dxf.AddRect("S-COL", eX - cWidth * 0.5, eY + plT, cWidth, 420.0, 5.0, null);

        double ribH = 160.0;
        // Each rib is a triangle from the column face out to 0.48 of the plate width, 160 high
        // above the plate top.
        List<double[]> rib1 = new List<double[]>();
        rib1.Add(new double[] { eX - cWidth * 0.5, eY + plT });
        rib1.Add(new double[] { eX - bW * 0.48, eY + plT });
        rib1.Add(new double[] { eX - cWidth * 0.5, eY + plT + ribH });
        List<double[]> rib2 = new List<double[]>();
        rib2.Add(new double[] { eX + cWidth * 0.5, eY + plT });
        rib2.Add(new double[] { eX + bW * 0.48, eY + plT });
        rib2.Add(new double[] { eX + cWidth * 0.5, eY + plT + ribH });
        dxf.AddPolyline("S-PLATE", rib1, true, 4.0, null);
        dxf.AddPolyline("S-PLATE", rib2, true, 4.0, null);

        // The anchors run from 60 above the plate top down to 340 below the plate underside, then
        // hook 55 units outward.
        double gdy = 340.0;
        dxf.AddLine("S-ANCHOR", eX - bltOff, eY + plT + 60.0, eX - bltOff, eY - gdy, null);
        dxf.AddLine("S-ANCHOR", eX - bltOff, eY - gdy, eX - bltOff - 55.0, eY - gdy, null);
        dxf.AddLine("S-ANCHOR", eX + bltOff, eY + plT + 60.0, eX + bltOff, eY - gdy, null);
        dxf.AddLine("S-ANCHOR", eX + bltOff, eY - gdy, eX + bltOff + 55.0, eY - gdy, null);

        dxf.AddLeader(eX + bW * 0.5, eY + plT * 0.5, eX + bW * 0.5 + 120.0, eY + 120.0, eX + bW * 0.5 + 260.0,
            "BP " + Math.Round(bp.BMm) + "x" + Math.Round(bp.NMm) + "x" + Math.Round(bp.TpMm) + " + " + bp.StiffenerCount + "-PL" + Math.Round(bp.StiffenerThkMm), th * 0.8);
        // %%c is the DXF text control code for the diameter symbol.
        dxf.AddLeader(eX + bltOff, eY - 180.0, eX + bW * 0.5 + 120.0, eY - 180.0, eX + bW * 0.5 + 260.0,
            bp.BoltCount + "-%%c" + bp.BoltDiaMm + " ANCHOR BOLTS (Le=" + Math.Round(bp.EmbedmentMm) + "mm)", th * 0.8);

        dxf.AddText("S-TEXT", eX, eY - 490.0, th * 0.85, "ELEVATION VIEW (30mm GROUT)", TextHorizontalJustification.Center, TextVerticalJustification.Middle, 0.0);
        dxf.AddText("S-TITLE", ox + 820.0, oy - 160.0, th * 1.1, "DETAIL D5 - COLUMN BASE PLATE & ANCHOR BOLTS", TextHorizontalJustification.Center, TextVerticalJustification.Middle, 0.0);
        dxf.AddText("S-TEXT", ox + 820.0, oy - 225.0, th * 0.82, "TYPICAL BASE PLATE: " + bp.Callout(), TextHorizontalJustification.Center, TextVerticalJustification.Middle, 0.0);
    }

    /// <summary>
    /// Builds the table rows in the same seven-column order as headers and cols: one row per
    /// section, then plates, then the grand total. The table is anchored at its top-left corner.
    /// </summary>
    private static void DrawBomTable(DxfWriter dxf, double xLeft, double yTop, BomResult bom, SteelModelData model, double th)
    {
        double[] cols = { 340.0, 620.0, 220.0, 320.0, 360.0, 420.0, 340.0 };
        string[] headers = { "FAMILY", "SECTION PROFILE", "QTY", "KG/M", "LENGTH (m)", "WEIGHT (kg)", "WEIGHT (ton)" };
        List<string[]> cells = new List<string[]>();

        foreach (BomSummaryRow r in bom.Rows)
        {
            cells.Add(new string[] {
                r.Family,
                r.SectionName,
                r.Count.ToString(CultureInfo.InvariantCulture),
                r.UnitWeightKgPerM.ToString("0.0", CultureInfo.InvariantCulture),
                r.TotalLengthM.ToString("0.00", CultureInfo.InvariantCulture),
                r.TotalWeightKg.ToString("0.0", CultureInfo.InvariantCulture),
                (r.TotalWeightKg / 1000.0).ToString("0.000", CultureInfo.InvariantCulture) });
        }

        cells.Add(new string[] {
            "PLATES",
            "BASE & CONN. PLATES",
            "-",
            "-",
            "-",
            bom.PlatesWeightKg.ToString("0.0", CultureInfo.InvariantCulture),
            (bom.PlatesWeightKg / 1000.0).ToString("0.000", CultureInfo.InvariantCulture) });

        cells.Add(new string[] {
            "TOTAL",
            "GRAND TOTAL STEEL",
            model.AllFrames.Count.ToString(CultureInfo.InvariantCulture),
            "-",
            bom.Rows.Sum(x => x.TotalLengthM).ToString("0.00", CultureInfo.InvariantCulture),
            bom.GrandTotalKg.ToString("0.0", CultureInfo.InvariantCulture),
            bom.GrandTotalTon.ToString("0.000", CultureInfo.InvariantCulture) });

        // With th 32, the row height is 80.
        double rowH = th * 2.5;
        dxf.AddTable(xLeft, yTop, cols, headers, cells, th * 0.82, rowH, "BILL OF MATERIALS & STEEL TONNAGE SCHEDULE (BOM)");

        // The summary line goes below the table, leaving the data rows plus three extra row
        // heights and a 120-unit gap. For example, 7 rows at height 80 put it 920 units below
        // yTop.
        double summaryY = yTop - (cells.Count + 3) * rowH - 120.0;
        string txt = "TOTAL STEEL WEIGHT: " + bom.GrandTotalTon.ToString("0.00", CultureInfo.InvariantCulture)
            + " TON (" + bom.GrandTotalKg.ToString("0", CultureInfo.InvariantCulture) + " kg)  |  INTENSITY: "
            + bom.SteelIntensityKgPerM2.ToString("0.0", CultureInfo.InvariantCulture) + " kg/m2";
        dxf.AddText("S-TITLE", xLeft, summaryY, th * 0.95, txt, TextHorizontalJustification.Left, TextVerticalJustification.Middle, 0.0);
    }

    /// <summary>
    /// Ranks families for BOM ordering. The match is exact and case-sensitive, and any unlisted
    /// family gets rank 9, so it sorts after PIPE.
    /// </summary>
    private static int FamilySortOrder(string fam)
    {
        if (fam == "BOX") return 1;
        if (fam == "IPB") return 2;
        if (fam == "IPE") return 3;
        if (fam == "PG") return 4;
        if (fam == "2UNP") return 5;
        if (fam == "UNP") return 6;
        if (fam == "PIPE") return 7;
        return 9;
    }
}
