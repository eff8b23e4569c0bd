/*
 * Writes one DXF sheet of floor and roof framing plans, with one plan per group of stories whose
 * beam layouts match. GroupTypicalStories builds those groups from beam geometry, section names
 * and end releases. Generate places each group in a cell of a sheet-wide grid by adding an offset
 * to every coordinate. It draws the shared grid and column sections through Sheet1ColumnPlan's
 * helpers, then the group's beams, braces, deck arrows and title. The connection legend goes below
 * the last row of cells, and the title block and Save come last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// شیت ۲: پلان‌های فنی سقف و تیرریزی فولادی طبق دیتاهای مدل ایتبز
public static class Sheet2FramingPlans
{
    public static void Generate(string outputPath, SteelModelData model, SteelDrawingSettings settings)
    {
        DxfWriter dxf = new DxfWriter();
        
        // گروه‌بندی طبقات مشابه
        var stGrps = GroupTypicalStories(model);

        double spanX = Math.Max(model.MaxX - model.MinX, 6000);
        double spanY = Math.Max(model.MaxY - model.MinY, 6000);
        double maxSpan = Math.Max(spanX, spanY);

        // As on sheet 1, sizes scale with the larger span floored at 6000 mm, using slightly
        // smaller factors.
        double gridExt = Math.Max(1400, maxSpan * 0.11);
        double bubbleR = Math.Max(280, maxSpan * 0.020);
        double textH = Math.Max(150, maxSpan * 0.011);
        double brText = Math.Max(130, maxSpan * 0.010);

        // A cell holds the plan span, the grid extension on both sides, room for bubbles and the
        // plan title, and a 2500 mm margin. Plans are spaced by these pitches.
        double vsx = spanX + gridExt * 2.0 + bubbleR * 5.0 + 2500;
        double vsy = spanY + gridExt * 2.0 + bubbleR * 6.5 + 2500;
        // One or two groups sit in a single row, three or four use two columns, and five or more
        // use three. Five groups fill row 0 with three plans and row 1 with two.
        int nCols = stGrps.Count <= 2 ? stGrps.Count : (stGrps.Count <= 4 ? 2 : 3);
        if (nCols < 1) nCols = 1;

        for (int gi = 0; gi < stGrps.Count; gi++)
        {
            StoryPlanGroup grp = stGrps[gi];
            // Rows run downward. With three columns, group 4 lands at row 1, column 1, shifted by
            // vsx in X and by -vsy in Y.
            int rIdx = gi / nCols;
            int cIdx = gi % nCols;
            double ox = cIdx * vsx;
            double oy = -rIdx * vsy;

            // ترسیم سیستم شبکه‌ها
            Sheet1ColumnPlan.DrawGridSystem(dxf, model, ox, oy, gridExt, bubbleR, textH);

            // Columns are drawn with the section used in the group's first story, falling back to
            // the stack's base column when that story has no entry.
            string refStCode = grp.Stories[0].Name;

            // ترسیم سطح مقطع ستون‌ها در شبکه‌های نقشه
            foreach (ColumnStack stack in model.ColumnStacks)
            {
                SteelFrameInfo colInfo;
                if (!stack.ByStory.TryGetValue(refStCode, out colInfo))
                {
                    colInfo = stack.BaseColumn;
                }

                SteelSectionInfo sec = null;
                if (colInfo != null)
                {
                    model.Sections.TryGetValue(colInfo.SectionName, out sec);
                }

                Sheet1ColumnPlan.DrawColumnSectionPlan(dxf, stack.X + ox, stack.Y + oy, sec);
            }

            // ترسیم تیرهای فولادی و برچسب مقطع تیرهای طبقه
            foreach (SteelFrameInfo beam in grp.Beams)
            {
                double gx1 = beam.X1 + ox, gy1 = beam.Y1 + oy;
                double gx2 = beam.X2 + ox, gy2 = beam.Y2 + oy;

                double dX = gx2 - gx1, dY = gy2 - gy1;
                double L = Math.Sqrt(dX * dX + dY * dY);
                // Beams shorter than 10 mm are skipped, which also keeps the length below from
                // being zero when dividing.
                if (L < 10.0) continue;

                // (ux,uy) is the unit direction of the beam and (nx,ny) its left-hand normal, used
                // to offset labels and parallel lines.
                double ux = dX / L, uy = dY / L;
                double nx = -uy, ny = ux;
                double ang = Math.Atan2(dY, dX) * 180.0 / Math.PI;
                // The text angle is folded into (-90, 90] so labels never read upside down. A beam
                // drawn right to left gives 180, which becomes 0.
                if (ang > 90) ang -= 180;
                else if (ang <= -90) ang += 180;

                if (beam.IsSecondaryBeam)
                {
                    // A secondary beam is one dashed line with a smaller label just off one side.
                    // A main beam gets a centre line, two parallels 35 mm either side and a larger
                    // label further out.
                    dxf.AddLine("S-BEAM-SEC", gx1, gy1, gx2, gy2, "DASHED");
                    double lx = (gx1 + gx2) * 0.5 + nx * (brText * 0.7);
                    double ly = (gy1 + gy2) * 0.5 + ny * (brText * 0.7);
                    dxf.AddText("S-BEAM-SEC", lx, ly, brText * 0.78, beam.SectionName, 1, 2, ang);
                }
                else
                {
                    dxf.AddLine("S-BEAM-MAIN", gx1, gy1, gx2, gy2);
                    double lineGap = 35.0;
                    dxf.AddLine("S-BEAM-MAIN", gx1 + nx * lineGap, gy1 + ny * lineGap, gx2 + nx * lineGap, gy2 + ny * lineGap);
                    dxf.AddLine("S-BEAM-MAIN", gx1 - nx * lineGap, gy1 - ny * lineGap, gx2 - nx * lineGap, gy2 - ny * lineGap);

                    double lx = (gx1 + gx2) * 0.5 + nx * (brText * 1.15);
                    double ly = (gy1 + gy2) * 0.5 + ny * (brText * 1.15);
                    dxf.AddText("S-TEXT", lx, ly, brText, beam.SectionName, 1, 2, ang);

                    // ترسیم علائم اتصالات گیردار یا مفصلی در دوسر تیر
                    double sDist = Math.Min(L * 0.14, 340.0);
                    // End symbols sit inward from each end by 14% of the beam length, capped at
                    // 340 mm: 280 mm on a 2000 mm beam, 340 mm on a 6000 mm one.
                    double symSize = Math.Max(110.0, brText * 0.85);
                    DrawEndConnectionSymbol(dxf, gx1 + ux * sDist, gy1 + uy * sDist, ux, uy, nx, ny, beam.StartPinned, symSize);
                    // The end symbol is given the reversed direction, so the triangles at both
                    // ends point toward midspan.
                    DrawEndConnectionSymbol(dxf, gx2 - ux * sDist, gy2 - uy * sDist, -ux, -uy, nx, ny, beam.EndPinned, symSize);
                }
            }

            // ترسیم مهاربندها در پلان
            HashSet<string> drawnB = new HashSet<string>();
            foreach (SteelFrameInfo br in grp.Braces)
            {
                double gx1 = br.X1 + ox, gy1 = br.Y1 + oy;
                double gx2 = br.X2 + ox, gy2 = br.Y2 + oy;

                double dX = gx2 - gx1, dY = gy2 - gy1;
                double L = Math.Sqrt(dX * dX + dY * dY);
                if (L < 100) continue;

                // The key is the brace midpoint rounded to 100 mm in X and Y. A brace whose
                // rounded midpoint matches one already drawn in this plan is skipped, so braces
                // sharing a midpoint leave one marker.
                string bKey = Math.Round((gx1 + gx2) * 0.005) + "_" + Math.Round((gy1 + gy2) * 0.005);
                if (drawnB.Contains(bKey)) continue;
                drawnB.Add(bKey);

                double ux = dX / L, uy = dY / L;
                double nx = -uy, ny = ux;
                double hw = 160.0;

                dxf.AddLine("S-BRACE", gx1 + nx * hw, gy1 + ny * hw, gx2 + nx * hw, gy2 + ny * hw, "DASHED");
                dxf.AddLine("S-BRACE", gx1 - nx * hw, gy1 - ny * hw, gx2 - nx * hw, gy2 - ny * hw, "DASHED");

                double ang = Math.Atan2(dY, dX) * 180.0 / Math.PI;
                if (ang > 90) ang -= 180;
                else if (ang <= -90) ang += 180;

                dxf.AddText("S-BRACE", (gx1 + gx2) * 0.5 - nx * (brText * 1.4), (gy1 + gy2) * 0.5 - ny * (brText * 1.4), brText * 0.85, "BRACE: " + br.SectionName, 1, 2, ang);
            }

            DrawDeckSpanArrows(dxf, model, grp.Beams, ox, oy, brText);

            // عنوان پلان
            double ptX = (model.MinX + model.MaxX) * 0.5 + ox;
            double ptY = model.MinY + oy - gridExt - bubbleR * 3.6;
            dxf.AddText("S-TITLE", ptX, ptY, textH * 1.45, grp.Title, 1, 2, 0);
        }

        // راهنمای تیپ‌های اتصالات
        DrawFramingLegend(dxf, model.MinX, -((stGrps.Count - 1) / nCols + 1) * vsy + 1600, brText);

        dxf.AddSheetBorderAndTitleBlock("S-02", "STEEL FLOOR & ROOF FRAMING PLANS", settings.ProjectTitle, "1:100", Math.Max(1400, maxSpan * 0.08));
        dxf.Save(outputPath);
    }

    /// <summary>
    /// Holds the stories that share one beam signature. Beams and Braces come from the first story
    /// that produced the signature, and Title is filled in after grouping ends.
    /// </summary>
    private class StoryPlanGroup
    {
        public List<SteelStoryInfo> Stories = new List<SteelStoryInfo>();
        public List<SteelFrameInfo> Beams = new List<SteelFrameInfo>();
        public List<SteelFrameInfo> Braces = new List<SteelFrameInfo>();
        public string Title;
    }

    private static List<StoryPlanGroup> GroupTypicalStories(SteelModelData model)
    {
        List<StoryPlanGroup> groups = new List<StoryPlanGroup>();

        // A story counts when it is taller than 50 mm or when any beam names it, compared
        // case-insensitively. If none qualify, every story is used.
        var valid = model.Stories.Where(s => s.HeightMm > 50 || model.Beams.Any(b => string.Equals(b.Story, s.Name, StringComparison.OrdinalIgnoreCase))).ToList();
        if (valid.Count == 0) valid = model.Stories;

        Dictionary<string, StoryPlanGroup> sigMap = new Dictionary<string, StoryPlanGroup>(StringComparer.OrdinalIgnoreCase);

        foreach (SteelStoryInfo st in valid)
        {
            List<SteelFrameInfo> sBeams = model.Beams.Where(b => string.Equals(b.Story, st.Name, StringComparison.OrdinalIgnoreCase)).ToList();
            List<SteelFrameInfo> sBrs = model.Braces.Where(b => string.Equals(b.Story, st.Name, StringComparison.OrdinalIgnoreCase)).ToList();

            // Stories with neither beams nor braces get no plan.
            if (sBeams.Count == 0 && sBrs.Count == 0) continue;

            // The signature rounds coordinates to 100 mm units and sorts beams by them, so beam
            // order and sub-100 mm differences do not split groups. A beam from (0,0) to (6000,0)
            // with a moment start and a pinned end encodes as its section name followed by
            // :0,0-60,0:MP.
            List<string> bSigs = sBeams.OrderBy(b => Math.Round(b.X1 / 100.0)).ThenBy(b => Math.Round(b.Y1 / 100.0))
                                       .ThenBy(b => Math.Round(b.X2 / 100.0)).ThenBy(b => Math.Round(b.Y2 / 100.0))
                                       .Select(b => b.SectionName + ":" + Math.Round(b.X1/100.0) + "," + Math.Round(b.Y1/100.0) + "-" + Math.Round(b.X2/100.0) + "," + Math.Round(b.Y2/100.0) + ":" + (b.StartPinned ? "P" : "M") + (b.EndPinned ? "P" : "M"))
                                       .ToList();

            // Only the brace count enters the key, so stories with equal beams and the same number
            // of braces group together wherever those braces sit.
            string sigKey = string.Join(";", bSigs.ToArray()) + "|BR:" + sBrs.Count;

            StoryPlanGroup grp;
            // The first story with a new signature creates the group, which keeps groups in story
            // order; later matching stories only join it.
            if (!sigMap.TryGetValue(sigKey, out grp))
            {
                grp = new StoryPlanGroup { Beams = sBeams, Braces = sBrs };
                sigMap[sigKey] = grp;
                groups.Add(grp);
            }
            grp.Stories.Add(st);
        }

        // When no story qualifies, this returns one group holding a made-up story and every beam
        // and brace in the model, so the sheet always has a plan.
        if (groups.Count == 0)
        {
            groups.Add(new StoryPlanGroup
            {
                Stories = new List<SteelStoryInfo> { new SteelStoryInfo { Name = "FLOOR 1", ElevationMm = 3200 } },
                Beams = model.Beams, Braces = model.Braces,
                Title = "STEEL FRAMING PLAN"
            });
            return groups;
        }

        foreach (StoryPlanGroup g in groups)
        {
            if (g.Stories.Count == 1)
            {
                SteelStoryInfo s0 = g.Stories[0];
                // A single-story title shows its elevation in metres, so 3200 mm becomes EL.
                // +3.20m. A larger group is titled with its first and last members, which need not
                // be adjacent stories.
                g.Title = "FRAMING PLAN - " + s0.Name.ToUpperInvariant() + " (EL. +" + (s0.ElevationMm / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + "m)";
            }
            else
            {
                SteelStoryInfo sLo = g.Stories[0];
                SteelStoryInfo sHi = g.Stories[g.Stories.Count - 1];
                g.Title = "TYPICAL FRAMING PLAN - " + sLo.Name.ToUpperInvariant() + " TO " + sHi.Name.ToUpperInvariant() + " (" + g.Stories.Count + " STORIES)";
            }
        }
        return groups;
    }

    private static void DrawEndConnectionSymbol(DxfWriter dxf, double px, double py, double ux, double uy, double nx, double ny, bool isPinned, double size)
    {
        // A pinned end gets a circle of radius 0.42*size. A moment end gets a filled triangle
        // whose tip lies size ahead of the point along (ux,uy), with a base 0.25*size behind it
        // and 1.1*size wide.
        if (isPinned)
        {
            dxf.AddCircle("S-CONN-SYM", px, py, size * 0.42);
            return;
        }
        double tipX = px + ux * size;
        double tipY = py + uy * size;
        double p1x = px - ux * size * 0.25 + nx * size * 0.55;
        double p1y = py - uy * size * 0.25 + ny * size * 0.55;
        double p2x = px - ux * size * 0.25 - nx * size * 0.55;
        double p2y = py - uy * size * 0.25 - ny * size * 0.55;
        dxf.AddSolidTriangle("S-CONN-SYM", tipX, tipY, p1x, p1y, p2x, p2y);
    }

    private static void DrawDeckSpanArrows(DxfWriter dxf, SteelModelData model, List<SteelFrameInfo> beams, double ox, double oy, double textH)
    {
        // At least two grid lines are needed in each direction to form a bay.
        if (model.XGrids.Count < 2 || model.YGrids.Count < 2) return;
        int horBeams = 0, verBeams = 0;
        foreach (SteelFrameInfo b in beams)
        {
            if (b.IsSecondaryBeam)
            {
                // A secondary beam counts as horizontal when its X extent is at least its Y
                // extent. If horizontal ones are the majority, every bay gets a vertical arrow; a
                // nonzero tie gives horizontal arrows.
                if (Math.Abs(b.X2 - b.X1) >= Math.Abs(b.Y2 - b.Y1)) horBeams++; else verBeams++;
            }
        }
        bool deckX = (horBeams > verBeams);

        for (int xi = 0; xi < model.XGrids.Count - 1; xi++)
        {
            for (int yi = 0; yi < model.YGrids.Count - 1; yi++)
            {
                double gX1 = model.XGrids[xi].Ordinate + ox;
                double gX2 = model.XGrids[xi + 1].Ordinate + ox;
                double gY1 = model.YGrids[yi].Ordinate + oy;
                double gY2 = model.YGrids[yi + 1].Ordinate + oy;

                double dx = gX2 - gX1, dy = gY2 - gY1;
                // Bays under 1200 mm in either direction get no arrow.
                if (dx < 1200 || dy < 1200) continue;

                double cx = (gX1 + gX2) * 0.5, cy = (gY1 + gY2) * 0.5;
                // With no secondary beams, each bay decides on its own and points its arrow across
                // the shorter side.
                bool localDeckX = (horBeams == 0 && verBeams == 0) ? (dy < dx) : deckX;

                // The half-length is 26% of the bay side the arrow runs along, with that side
                // capped at 2400 mm. A 3000 mm bay gives 624 mm.
                double arrLen = Math.Min(localDeckX ? dy : dx, 2400) * 0.26;
                double halfH = textH * 0.65;

                if (localDeckX)
                {
                    dxf.AddLine("S-DECK", cx, cy - arrLen, cx, cy + arrLen);
                    dxf.AddLine("S-DECK", cx, cy + arrLen, cx - halfH * 0.5, cy + arrLen - halfH);
                    dxf.AddLine("S-DECK", cx, cy + arrLen, cx + halfH * 0.5, cy + arrLen - halfH);
                    dxf.AddLine("S-DECK", cx, cy - arrLen, cx - halfH * 0.5, cy - arrLen + halfH);
                    dxf.AddLine("S-DECK", cx, cy - arrLen, cx + halfH * 0.5, cy - arrLen + halfH);
                    // A vertical arrow gets a label rotated 90 degrees beside it; a horizontal
                    // arrow gets a label above it.
                    dxf.AddText("S-DECK", cx + textH * 0.7, cy, textH * 0.65, "DECK", 1, 2, 90);
                }
                else
                {
                    dxf.AddLine("S-DECK", cx - arrLen, cy, cx + arrLen, cy);
                    dxf.AddLine("S-DECK", cx + arrLen, cy, cx + arrLen - halfH, cy + halfH * 0.5);
                    dxf.AddLine("S-DECK", cx + arrLen, cy, cx + arrLen - halfH, cy - halfH * 0.5);
                    dxf.AddLine("S-DECK", cx - arrLen, cy, cx - arrLen + halfH, cy + halfH * 0.5);
                    dxf.AddLine("S-DECK", cx - arrLen, cy, cx - arrLen + halfH, cy - halfH * 0.5);
                    dxf.AddText("S-DECK", cx, cy + textH * 0.7, textH * 0.65, "DECK", 1, 2, 0);
                }
            }
        }
    }

    private static void DrawFramingLegend(DxfWriter dxf, double x, double y, double th)
    {
        // The box is 42 by 11 text heights. Its three rows repeat the moment triangle, the pin
        // circle and the dashed secondary line drawn on the plans.
        double hx = th * 42, hy = th * 11;
        dxf.AddRect("S-TABLE", x, y, hx, hy);
        dxf.AddText("S-TITLE", x + th * 1.2, y + hy - th * 1.8, th * 1.05, "FRAMING PLAN LEGEND:", 0, 2, 0);

        double r1 = y + hy - th * 4.2, r2 = y + hy - th * 6.5, r3 = y + hy - th * 8.8;
        dxf.AddSolidTriangle("S-CONN-SYM", x + th * 3, r1, x + th * 1.6, r1 + th * 0.65, x + th * 1.6, r1 - th * 0.65);
        dxf.AddText("S-TEXT", x + th * 4.2, r1, th * 0.85, "MOMENT CONNECTION (RIGID / SMF-IMF)", 0, 2, 0);
        dxf.AddCircle("S-CONN-SYM", x + th * 2.2, r2, th * 0.5);
        dxf.AddText("S-TEXT", x + th * 4.2, r2, th * 0.85, "SIMPLE SHEAR CONNECTION (PINNED)", 0, 2, 0);
        dxf.AddLine("S-BEAM-SEC", x + th * 1.2, r3, x + th * 3.4, r3, "DASHED");
        dxf.AddText("S-TEXT", x + th * 4.2, r3, th * 0.85, "SECONDARY BEAM (DASHED) / BRACED BAY (RED)", 0, 2, 0);
    }
}
