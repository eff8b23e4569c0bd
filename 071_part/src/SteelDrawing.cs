/*
 * Builds a 3D DXF model of a steel frame as 3DFACE boxes and writes a CSV schedule of its braces.
 * Generate writes the header and layer table first, then members, then foundations, then closes
 * the file. Columns, beams and braces become oriented prisms through Emit3DFrame, and plates,
 * studs and footings become axis-aligned boxes through EmitAxisBox. Both paths end in
 * EmitOrientedPrism, which writes six faces per box. Beam end copes come from ComputeEndTrim,
 * which searches every column and beam near each beam end, so a run costs roughly beams times all
 * members.
 */
using ETABSv1;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

public static class Sheet5Model3D
{
    /// <summary>
    /// Appends all entities to one StringBuilder and writes the file once at the end. If any step
    /// throws, nothing is written. The return value counts beams with a flange trim over 1 mm at
    /// either end, so a beam trimmed only at its web is not counted.
    /// </summary>
    public static int Generate(string dxfPath, SteelModelData model, ConnectionDesignBundle conns, SteelDrawingSettings settings)
    {
        // Starts with a large buffer because every box adds six 3DFACE records.
        StringBuilder sb = new StringBuilder(262144);
        // The header and layer table must come before any entity, and End3DDxf must close the
        // ENTITIES section last.
        Begin3DDxf(sb);
        int copeCount = 0;

        // 1. Columns
        foreach (var col in model.Columns)
        {
            var sec = GetSec(model, col.SectionName);
            // Columns get no trims, so their flanges and web run the full member length.
            Emit3DFrame(sb, "3D-COLUMNS", col, sec, 0, 0, 0, 0);
        }

        // 2. Beams with end copes (flange cut and web cut)
        foreach (var bm in model.Beams)
        {
            var sec = GetSec(model, bm.SectionName);
            double trimStart = 0, trimEnd = 0, webTrimStart = 0, webTrimEnd = 0;

            // When AutoCopeBeams is off, all four trims stay 0 and the beam is drawn uncut.
            if (settings.AutoCopeBeams)
            {
                ComputeEndTrim(model, bm, bm.X1, bm.Y1, bm.Z1, out trimStart, out webTrimStart);
                ComputeEndTrim(model, bm, bm.X2, bm.Y2, bm.Z2, out trimEnd, out webTrimEnd);

                // A 1 mm threshold keeps zero or rounding-level trims out of the count.
                if (trimStart > 1 || trimEnd > 1)
                {
                    copeCount++;
                }
            }

            string layer = bm.IsSecondaryBeam ? "3D-SEC-BEAMS" : "3D-BEAMS";
            Emit3DFrame(sb, layer, bm, sec, trimStart, trimEnd, webTrimStart, webTrimEnd);

            // Shear Studs & Panel Decking on Beam Top Flange
            if (settings.IncludeStudsAndUnp && bm.LengthMm > 800)
            {
                // EmitStudsOrUnp has its own 900 mm minimum, so beams between 800 and 900 mm pass
                // this check but still get no studs.
                EmitStudsOrUnp(sb, bm, sec, settings.Floor3DType);
            }
        }

        // 3. Braces with Large Gusset Plates
        foreach (var br in model.Braces)
        {
            var sec = GetSec(model, br.SectionName);
            // Trims each brace end by 12% of its length, capped at 220 mm; for example, L = 5000
            // gives 600, which is capped to 220. Emit3DFrame then limits this to 30% of L.
            double trim = Math.Min(br.LengthMm * 0.12, 220.0);
            // Brace flanges and web are cut back by the same amount so the gusset boxes show at
            // the ends.
            Emit3DFrame(sb, "3D-BRACES", br, sec, trim, trim, trim, trim);

            // Large 3D Solid Gusset Plates at Start/End Joints
            EmitGussetBox(sb, "3D-GUSSETS", br.X1, br.Y1, br.Z1, br.X2, br.Y2, br.Z2, 180, 14);
            // The mirror call of the line above, placing the plate at the X2 end.
            EmitGussetBox(sb, "3D-GUSSETS", br.X2, br.Y2, br.Z2, br.X1, br.Y1, br.Z1, 180, 14);
        }

        // 4. Foundations (Single Pilecap / Matt / Strip)
        if (settings.Foundation3DType != "بدون فونداسیون")
        {
            // Uses the elevation of the first story in the list as the base level, and falls back
            // to MinZ when there are no stories.
            double zBase = model.Stories.Count > 0 ? model.Stories[0].ElevationMm : model.MinZ;

            foreach (var st in model.ColumnStacks)
            {
                // A 550 by 550 mm plate, 30 mm thick, is the default when a stack has no base
                // column.
                double pW = 550.0;
                double pD = 550.0;
                double pT = 30.0;

                // The plate extends 110 mm past the section on each side, with a 450 mm minimum;
                // for a 200 by 200 column, 420 becomes 450.
                if (st.BaseColumn != null)
                {
                    var sec = GetSec(model, st.BaseColumn.SectionName);
                    pW = Math.Max(450, sec.WidthMm + 220);
                    pD = Math.Max(450, sec.DepthMm + 220);
                }

                // Base Steel Baseplate (3D)
                EmitAxisBox(sb, "3D-BASEPLATES", st.X - pW / 2, st.Y - pD / 2, zBase - pT, pW, pD, pT);
                // 4 Anchor Rod Studs
                double off = pW / 2 - 55;
                // Rods sit 55 mm in from the plate edges; with pW = 450 the offset is 170 mm from
                // the center.
                double offY = pD / 2 - 55;
                // Each 24 mm square rod runs from 400 mm below the base level to 60 mm above it,
                // so it pokes through the 30 mm plate.
                EmitAxisBox(sb, "3D-BASEPLATES", st.X - off - 12, st.Y - offY - 12, zBase - 400, 24, 24, 460);
                EmitAxisBox(sb, "3D-BASEPLATES", st.X + off - 12, st.Y - offY - 12, zBase - 400, 24, 24, 460);
                EmitAxisBox(sb, "3D-BASEPLATES", st.X - off - 12, st.Y + offY - 12, zBase - 400, 24, 24, 460);
                EmitAxisBox(sb, "3D-BASEPLATES", st.X + off - 12, st.Y + offY - 12, zBase - 400, 24, 24, 460);

                // Pile Cap / Footing Layer
                if (settings.Foundation3DType.Contains("تکی"))
                {
                    // A pedestal 100 mm wider than the plate on each side and 400 mm deep sits
                    // directly under the plate.
                    EmitAxisBox(sb, "3D-FOUNDATION", st.X - (pW + 200) / 2, st.Y - (pD + 200) / 2, zBase - pT - 400, pW + 200, pD + 200, 400);
                    // Footing block below the pedestal
                    EmitAxisBox(sb, "3D-FOUNDATION", st.X - 1100, st.Y - 1100, zBase - pT - 1000, 2200, 2200, 600);
                }
                else
                {
                    // Any option that lacks the isolated-footing marker gets a shallower pedestal,
                    // 300 mm deep and 80 mm wider on each side.
                    EmitAxisBox(sb, "3D-FOUNDATION", st.X - (pW + 160) / 2, st.Y - (pD + 160) / 2, zBase - pT - 300, pW + 160, pD + 160, 300);
                }
            }

            // Global Slab / Matt Foundation (3D)
            if (settings.Foundation3DType.Contains("گسترده") || settings.Foundation3DType.Contains("نواری"))
            {
                // The mat extends 800 mm past the model extents, with at least 2000 mm in each
                // plan direction.
                double ov = 800;
                double mW = Math.Max(2000, model.MaxX - model.MinX + 2 * ov);
                double mD = Math.Max(2000, model.MaxY - model.MinY + 2 * ov);
                // The top of the mat is at zBase - 330, which matches the bottom of the 300 mm
                // pedestal under a 30 mm plate. The mat is 700 mm thick.
                EmitAxisBox(sb, "3D-FOUNDATION", model.MinX - ov, model.MinY - ov, zBase - 30 - 300 - 700, mW, mD, 700);
            }
        }

        End3DDxf(sb);
        // Writes UTF-8 without a byte order mark.
        File.WriteAllText(dxfPath, sb.ToString(), new UTF8Encoding(false));
        // The count covers all beams, whether or not foundations were emitted.
        return copeCount;
    }

    /// <summary>
    /// Rows are sorted by story and then section name. Coordinates and length are converted from mm
    /// to m, and the invariant culture keeps the decimal point a period inside comma-separated
    /// fields.
    /// </summary>
    public static void WriteBraceScheduleCsv(string csvPath, SteelModelData model)
    {
        StringBuilder sb = new StringBuilder();
        // Header text is written as is, with 15 columns that match the 15 format slots below.
        sb.AppendLine("ردیف,نام عضو,طبقه,مقطع,خانواده,طول (m),زاویه با افق (درجه),وزن واحد (kg/m),وزن کل (kg),شروع X(m),شروع Y(m),شروع Z(m),پایان X(m),پایان Y(m),پایان Z(m)");

        int row = 1;
        foreach (var br in model.Braces.OrderBy(b => b.Story).ThenBy(b => b.SectionName))
        {
            var sec = GetSec(model, br.SectionName);
            double dx = br.X2 - br.X1;
            double dy = br.Y2 - br.Y1;
            double dz = br.Z2 - br.Z1;
            double hor = Math.Sqrt(dx * dx + dy * dy);
            // The angle comes from the vertical rise over the plan length. Plan length is floored
            // at 1 mm, so a plumb member gives about 90 degrees and not a division issue; dx =
            // 4000 and dz = 3000 gives 36.9 degrees.
            double angle = Math.Atan2(Math.Abs(dz), Math.Max(1.0, hor)) * 180.0 / Math.PI;

            sb.AppendFormat(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},{5:0.000},{6:0.0},{7:0.00},{8:0.0},{9:0.00},{10:0.00},{11:0.00},{12:0.00},{13:0.00},{14:0.00}\r\n",
                row++, br.UniqueName, br.Story, br.SectionName, br.Family, br.LengthMm / 1000.0, angle, sec.WeightPerMeterKg, br.WeightKg,
                br.X1 / 1000.0, br.Y1 / 1000.0, br.Z1 / 1000.0, br.X2 / 1000.0, br.Y2 / 1000.0, br.Z2 / 1000.0);
        }
        // Unlike the DXF, this file is written with a UTF-8 byte order mark.
        File.WriteAllText(csvPath, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// Never returns null. A missing, empty or null-mapped name yields a default I-section 240 deep
    /// and 120 wide, so the geometry code can always read dimensions.
    /// </summary>
    private static SteelSectionInfo GetSec(SteelModelData model, string name)
    {
        SteelSectionInfo s;
        if (!string.IsNullOrEmpty(name) && model.Sections.TryGetValue(name, out s) && s != null) return s;
        // The fallback object is new on each call and is not added to model.Sections.
        return new SteelSectionInfo { Name = name ?? "SEC", Family = "IPE", DepthMm = 240, WidthMm = 120, TfMm = 10, TwMm = 6.5 };
    }

    // Cope calculation for 3D beams meeting other beams or vertical columns
    private static void ComputeEndTrim(SteelModelData model, SteelFrameInfo bm, double ex, double ey, double ez, out double flangeTrim, out double webTrim)
    {
        // Both outputs start at 0, so an end touching nothing stays uncut.
        flangeTrim = 0; webTrim = 0;

        // 1. Column Intersection
        foreach (var col in model.Columns)
        {
            // The column's height range is widened by 250 mm each way, so beam ends slightly above
            // or below the column still match.
            double zMin = Math.Min(col.Z1, col.Z2) - 250;
            double zMax = Math.Max(col.Z1, col.Z2) + 250;
            if (ez < zMin || ez > zMax) continue;

            double dx = col.X1 - ex;
            double dy = col.Y1 - ey;
            // Uses only the column's X1/Y1 point, with a 250 mm plan radius.
            if (dx * dx + dy * dy <= 250.0 * 250.0)
            {
                var secC = GetSec(model, col.SectionName);
                // Cuts both flange and web back by half the larger column dimension; a 300 by 300
                // column gives 150 mm.
                double cutLen = Math.Max(secC.DepthMm, secC.WidthMm) * 0.5;
                flangeTrim = Math.Max(flangeTrim, cutLen);
                webTrim = Math.Max(webTrim, cutLen);
                // Returning here means a column match skips the beam search entirely.
                return;
            }
        }

        // 2. Secondary Beam / Grid Beam Intersection
        foreach (var bo in model.Beams)
        {
            // Reference equality keeps a beam from coping against itself.
            if (bo == bm) continue;
            // Compares the beam end with the other beam's mid-height, which suits level beams; a
            // sloped supporting beam may be missed.
            double bz = (bo.Z1 + bo.Z2) * 0.5;
            if (Math.Abs(bz - ez) > 250) continue;

            // The plan distance to the whole supporting segment, not just its ends, so a beam
            // framing into mid-span is found.
            double dist = DistPointToSegXY(ex, ey, bo.X1, bo.Y1, bo.X2, bo.Y2);
            if (dist <= 250.0)
            {
                var secO = GetSec(model, bo.SectionName);
                var secM = GetSec(model, bm.SectionName);
                // Copes only a secondary beam, or one framing into a beam at least as deep.
                if (bm.IsSecondaryBeam || secO.DepthMm >= secM.DepthMm)
                {
                    // Flange cope from half the supporting flange width, web cut from half its web thickness
                    flangeTrim = Math.Max(flangeTrim, secO.WidthMm * 0.5 + 15.0);
                    // Trims keep the largest value over all matching beams. A support 150 wide
                    // with a 7.1 web gives 90 mm flange and 13.55 mm web trims.
                    webTrim = Math.Max(webTrim, secO.TwMm * 0.5 + 10.0);
                }
            }
        }
    }

    /// <summary>
    /// Projects the point onto the segment in plan and clamps the projection to the ends. For the
    /// segment (0,0)-(10,0), the point (5,3) gives t = 0.5 and distance 3, and (-4,3) clamps to t =
    /// 0 and gives 5.
    /// </summary>
    private static double DistPointToSegXY(double px, double py, double x1, double y1, double x2, double y2)
    {
        double dx = x2 - x1;
        double dy = y2 - y1;
        double len2 = dx * dx + dy * dy;
        // A near-zero-length segment is treated as a point, which avoids division by zero.
        if (len2 < 1e-6) return Math.Sqrt((px - x1) * (px - x1) + (py - y1) * (py - y1));
        double t = ((px - x1) * dx + (py - y1) * dy) / len2;
        if (t < 0) t = 0; else if (t > 1) t = 1;
        double projX = x1 + t * dx;
        double projY = y1 + t * dy;
        return Math.Sqrt((px - projX) * (px - projX) + (py - projY) * (py - projY));
    }

    // Emit full 3D profile along real orientation with colored layers
    private static void Emit3DFrame(StringBuilder sb, string layer, SteelFrameInfo f, SteelSectionInfo sec, double trimStartFlange, double trimEndFlange, double trimStartWeb, double trimEndWeb)
    {
        double dx = f.X2 - f.X1;
        double dy = f.Y2 - f.Y1;
        double dz = f.Z2 - f.Z1;
        double L = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        // Members under 50 mm long are skipped, which also guards the division by L.
        if (L < 50) return;

        double ux = dx / L;
        double uy = dy / L;
        double uz = dz / L;

        double vx, vy, vz, wx, wy, wz;
        // For near-vertical members, depth runs along global X and width along Y.
        if (Math.Abs(uz) > 0.95)
        {
            vx = 1; vy = 0; vz = 0;
            wx = 0; wy = 1; wz = 0;
        }
        else
        {
            // Otherwise w is the horizontal perpendicular and v = w × u. For a beam along +X, this
            // gives v = (0,0,-1), which is then flipped so depth points up.
            wx = -uy; wy = ux; wz = 0;
            double len = Math.Sqrt(wx * wx + wy * wy);
            if (len < 1e-6) { wx = 1; wy = 0; len = 1; }
            wx /= len; wy /= len;

            vx = wy * uz - wz * uy;
            vy = wz * ux - wx * uz;
            vz = wx * uy - wy * ux;
            // Flipping both v and w together keeps the frame right-handed and makes the section's
            // depth axis point upward.
            if (vz < 0)
            {
                vx = -vx; vy = -vy; vz = -vz;
                wx = -wx; wy = -wy; wz = -wz;
            }
        }

        // Sizes are clamped so tiny or zero section data still gives a visible solid. Missing
        // thicknesses default to 6% of depth or width, and tf is capped at a quarter of the depth.
        double d = Math.Max(60, sec.DepthMm);
        double w = Math.Max(40, sec.WidthMm);
        double tf = Math.Max(5, Math.Min(sec.TfMm > 0 ? sec.TfMm : d * 0.06, d * 0.25));
        double tw = Math.Max(4, Math.Min(sec.TwMm > 0 ? sec.TwMm : w * 0.06, w * 0.30));

        // Each trim is capped at 30% of the length, so two trimmed ends always leave at least 40%
        // of the member.
        double a0f = Math.Min(trimStartFlange, L * 0.3);
        double a1f = Math.Min(trimEndFlange, L * 0.3);
        double a0w = Math.Min(trimStartWeb, L * 0.3);
        double a1w = Math.Min(trimEndWeb, L * 0.3);

        string famU = (sec.Family ?? "").ToUpperInvariant();
        // Hollow shapes are drawn as one solid block using the web trims, not as a tube.
        if (famU == "BOX" || famU == "PIPE")
        {
            // Hollow Section (Column tube / brace)
            EmitOrientedPrism(sb, layer, f.X1, f.Y1, f.Z1, ux, uy, uz, vx, vy, vz, wx, wy, wz,
                a0w, L - a1w, -d / 2, d / 2, -w / 2, w / 2);
            return;
        }

        // I-Shape 3D Beam (Top Flange, Bottom Flange, Web)
        // Top Flange
        EmitOrientedPrism(sb, layer, f.X1, f.Y1, f.Z1, ux, uy, uz, vx, vy, vz, wx, wy, wz,
            a0f, L - a1f, (d / 2 - tf), d / 2, -w / 2, w / 2);
        // Bottom Flange
        EmitOrientedPrism(sb, layer, f.X1, f.Y1, f.Z1, ux, uy, uz, vx, vy, vz, wx, wy, wz,
            a0f, L - a1f, -d / 2, (-d / 2 + tf), -w / 2, w / 2);
        // Web (with its own end cut)
        EmitOrientedPrism(sb, layer, f.X1, f.Y1, f.Z1, ux, uy, uz, vx, vy, vz, wx, wy, wz,
            a0w, L - a1w, (-d / 2 + tf), (d / 2 - tf), -tw / 2, tw / 2);
    }

    // Emit Shear Studs or Decking blocks on top of beams
    private static void EmitStudsOrUnp(StringBuilder sb, SteelFrameInfo bm, SteelSectionInfo sec, string floorType)
    {
        double dx = bm.X2 - bm.X1;
        double dy = bm.Y2 - bm.Y1;
        double dz = bm.Z2 - bm.Z1;
        double L = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        if (L < 900) return;

        double ux = dx / L;
        double uy = dy / L;
        double uz = dz / L;

        // Studs start at the top-of-section height, measured from the beam's centerline end
        // points.
        double h = Math.Max(60, sec.DepthMm) * 0.5;
        bool isComp = floorType != null && floorType.Contains("کامپوزیت");
        // Options containing the composite marker get wider spacing and squat 60 mm blocks; others
        // get 20 mm studs at 350 mm.
        double spacing = isComp ? 600 : 350;
        double studH = isComp ? 80 : 100;
        double studD = isComp ? 60 : 20;

        // Leaves 350 mm clear at each end. For L = 3000, non-composite gives 7 studs (350 to 2450)
        // and composite gives 4 (350 to 2150).
        for (double s = 350; s < L - 350; s += spacing)
        {
            double sx = bm.X1 + ux * s;
            double sy = bm.Y1 + uy * s;
            double sz = bm.Z1 + uz * s + h;

            EmitAxisBox(sb, "3D-STUDS-UNP", sx - studD / 2, sy - studD / 2, sz, studD, studD, studH);
        }
    }

    // Emit 3D gusset plate box joining Brace and Beam/Column nodes
    private static void EmitGussetBox(StringBuilder sb, string layer, double x1, double y1, double z1, double x2, double y2, double z2, double size, double thick)
    {
        // The direction from this end toward the other end places the plate 0.6 × size inside the
        // brace.
        double dx = x2 - x1;
        double dy = y2 - y1;
        double dz = z2 - z1;
        double L = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        // Returns early when the two ends are under 100 mm apart.
        if (L < 100) return;

        double gx = x1 + (dx / L) * (size * 0.6);
        double gy = y1 + (dy / L) * (size * 0.6);
        double gz = z1 + (dz / L) * (size * 0.6);

        // The plate stays axis-aligned and is thin across the dominant plan direction, so it lies
        // in the plane that contains the brace.
        if (Math.Abs(dy) > Math.Abs(dx))
            EmitAxisBox(sb, layer, gx - thick * 0.5, gy - size * 0.5, gz - size * 0.5, thick, size, size);
        else
            EmitAxisBox(sb, layer, gx - size * 0.5, gy - thick * 0.5, gz - size * 0.5, size, thick, size);
    }

    private static void EmitOrientedPrism(StringBuilder sb, string layer, 
        double ox, double oy, double oz,
        double ux, double uy, double uz,
        double vx, double vy, double vz,
        double wx, double wy, double wz,
        double u0, double u1,
        double v0, double v1,
        double w0, double w1)
    {
        // Skips boxes 5 mm or shorter along u, which removes fully trimmed flanges or webs.
        if (u1 <= u0 + 5) return;

        // p0 to p3 form the u0 end section and q0 to q3 the u1 end, with matching corner order.
        double[] p0 = Pt(ox, oy, oz, ux, uy, uz, vx, vy, vz, wx, wy, wz, u0, v0, w0);
        double[] p1 = Pt(ox, oy, oz, ux, uy, uz, vx, vy, vz, wx, wy, wz, u0, v0, w1);
        double[] p2 = Pt(ox, oy, oz, ux, uy, uz, vx, vy, vz, wx, wy, wz, u0, v1, w1);
        double[] p3 = Pt(ox, oy, oz, ux, uy, uz, vx, vy, vz, wx, wy, wz, u0, v1, w0);

        double[] q0 = Pt(ox, oy, oz, ux, uy, uz, vx, vy, vz, wx, wy, wz, u1, v0, w0);
        double[] q1 = Pt(ox, oy, oz, ux, uy, uz, vx, vy, vz, wx, wy, wz, u1, v0, w1);
        double[] q2 = Pt(ox, oy, oz, ux, uy, uz, vx, vy, vz, wx, wy, wz, u1, v1, w1);
        double[] q3 = Pt(ox, oy, oz, ux, uy, uz, vx, vy, vz, wx, wy, wz, u1, v1, w0);

        // Faces
        Write3DFace(sb, layer, p0, p1, q1, q0);
        // The four side faces join matching corners of the two end sections.
        Write3DFace(sb, layer, p1, p2, q2, q1);
        Write3DFace(sb, layer, p2, p3, q3, q2);
        Write3DFace(sb, layer, p3, p0, q0, q3);
        // The last two faces cap the start and end sections.
        Write3DFace(sb, layer, p0, p1, p2, p3);
        Write3DFace(sb, layer, q0, q1, q2, q3);
    }

    /// <summary>
    /// Maps local (u, v, w) offsets into global coordinates through the three axis vectors.
    /// </summary>
    private static double[] Pt(double ox, double oy, double oz, double ux, double uy, double uz, double vx, double vy, double vz, double wx, double wy, double wz, double u, double v, double w)
    {
        return new double[]
        {
            ox + ux * u + vx * v + wx * w,
            oy + uy * u + vy * v + wy * w,
            oz + uz * u + vz * v + wz * w
        };
    }

    private static void EmitAxisBox(StringBuilder sb, string layer, double x, double y, double z, double dx, double dy, double dz)
    {
        // Passes the global axes as the frame, so dx, dy and dz are box extents from the corner
        // (x, y, z); a zero or negative dx makes the prism check skip the box.
        EmitOrientedPrism(sb, layer, x, y, z, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, dx, 0, dy, 0, dz);
    }

    /// <summary>
    /// Writes the four corners under group codes 10 to 13, 20 to 23 and 30 to 33, rounded to 0.1
    /// mm, with the invariant decimal point.
    /// </summary>
    private static void Write3DFace(StringBuilder sb, string layer, double[] a, double[] b, double[] c, double[] d)
    {
        sb.AppendFormat(CultureInfo.InvariantCulture,
            "0\r\n3DFACE\r\n8\r\n{0}\r\n10\r\n{1:0.#}\r\n20\r\n{2:0.#}\r\n30\r\n{3:0.#}\r\n11\r\n{4:0.#}\r\n21\r\n{5:0.#}\r\n31\r\n{6:0.#}\r\n12\r\n{7:0.#}\r\n22\r\n{8:0.#}\r\n32\r\n{9:0.#}\r\n13\r\n{10:0.#}\r\n23\r\n{11:0.#}\r\n33\r\n{12:0.#}\r\n",
            layer, a[0], a[1], a[2], b[0], b[1], b[2], c[0], c[1], c[2], d[0], d[1], d[2]);
    }

    private static void Begin3DDxf(StringBuilder sb)
    {
        sb.AppendLine("0\r\nSECTION\r\n2\r\nHEADER");
        // AC1009 is the R12 DXF version. INSUNITS 4 means millimetres, which matches the mm
        // coordinates.
        sb.AppendLine("9\r\n$ACADVER\r\n1\r\nAC1009");
        sb.AppendLine("9\r\n$INSUNITS\r\n70\r\n4");
        sb.AppendLine("0\r\nENDSEC");

        // Every layer name used by the emitters must appear here, paired with its color index.
        var layers = new Tuple<string, int>[]
        {
            Tuple.Create("3D-COLUMNS", 4),
            Tuple.Create("3D-BEAMS", 5),
            Tuple.Create("3D-SEC-BEAMS", 3),
            Tuple.Create("3D-BRACES", 1),
            Tuple.Create("3D-GUSSETS", 2),
            Tuple.Create("3D-BASEPLATES", 6),
            Tuple.Create("3D-FOUNDATION", 8),
            Tuple.Create("3D-STUDS-UNP", 30)
        };

        sb.AppendLine("0\r\nSECTION\r\n2\r\nTABLES");
        // The table's entry count is taken from the array, so adding a layer here keeps the count
        // correct.
        sb.AppendFormat(CultureInfo.InvariantCulture, "0\r\nTABLE\r\n2\r\nLAYER\r\n70\r\n{0}\r\n", layers.Length);
        foreach (var L in layers)
        {
            sb.AppendFormat(CultureInfo.InvariantCulture, "0\r\nLAYER\r\n2\r\n{0}\r\n70\r\n0\r\n62\r\n{1}\r\n6\r\nCONTINUOUS\r\n", L.Item1, L.Item2);
        }
        sb.AppendLine("0\r\nENDTAB\r\n0\r\nENDSEC");
        // Leaves the ENTITIES section open for the emitters.
        sb.AppendLine("0\r\nSECTION\r\n2\r\nENTITIES");
    }

    private static void End3DDxf(StringBuilder sb)
    {
        sb.AppendLine("0\r\nENDSEC\r\n0\r\nEOF");
    }
}

// Dedicated professional structural layers
public static class SteelLayers
{
    /// <summary>
    /// Layer names with an S- prefix. They are separate from the 3D- names that Sheet5Model3D
    /// declares and writes.
    /// </summary>
    public const string Grid = "S-GRID";
    public const string GridBub = "S-GRID-BUB";
    public const string Column = "S-COL";
    public const string ColumnTag = "S-COL-TAG";
    public const string BasePlate = "S-BASEPLATE";
    public const string Anchor = "S-ANCHOR";
    public const string BeamMain = "S-BEAM-MAIN";
    public const string BeamSec = "S-BEAM-SEC";
    public const string Brace = "S-BRACE";
    public const string ConnSym = "S-CONN-SYM";
    public const string Deck = "S-DECK";
    public const string Slab = "S-SLAB";
    public const string Detail = "S-DETAIL";
    public const string Plate = "S-PLATE";
    public const string Weld = "S-WELD";
    public const string Bolt = "S-BOLT";
    public const string Dim = "S-DIM";
    public const string Text = "S-TEXT";
    public const string Hatch = "S-HATCH";
    public const string Title = "S-TITLE";
    public const string Border = "S-BORDER";
    public const string Table = "S-TABLE";
}
