/*
 * Writes one DXF sheet that shows the model grid and, for each column stack, its base plate,
 * anchor bolts and steel section in plan, plus a base plate schedule and a block of general notes.
 * Generate scales text, bubbles and grid extensions from the larger plan span. It then looks up
 * each stack's section and base plate spec and calls the drawing helpers, and adds the title block
 * before saving. DrawGridSystem and DrawColumnSectionPlan take an explicit DxfWriter and origin
 * offset, so the framing sheet reuses them for every plan it lays out. A missing section or plate
 * spec falls back to fixed default sizes, and the column is still drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

/// شیت ۱: پلان فنی ستون‌های فولادی به همراه صفحه‌ستون‌ها و پیچ‌های مهاری
public static class Sheet1ColumnPlan
{
    /// <summary>
    /// Makes one pass over model.ColumnStacks to draw and a second pass to build the schedule rows,
    /// so both list the stacks in the same order. The file at outputPath is written only by the
    /// final Save call.
    /// </summary>
    public static void Generate(string outputPath, SteelModelData model, ConnectionDesignBundle conns, SteelDrawingSettings settings)
    {
        DxfWriter dxf = new DxfWriter();
        // Each span is floored at 6000 mm so a tiny or single-point model still gets readable
        // sizes. For a 20000 mm span the lines below give gridExt 2400, bubbleR 440, textH 240 and
        // dimTextH 220.
        double spanX = Math.Max(model.MaxX - model.MinX, 6000);
        double spanY = Math.Max(model.MaxY - model.MinY, 6000);
        double maxSpan = Math.Max(spanX, spanY);

        double gridExt = Math.Max(1500, maxSpan * 0.12);
        double bubbleR = Math.Max(300, maxSpan * 0.022);
        double textH = Math.Max(160, maxSpan * 0.012);
        double dimTextH = Math.Max(150, maxSpan * 0.011);

        // 1) ترسیم سیستم شبکه‌بندی در پلان تحتانی
        DrawGridSystem(dxf, model, 0, 0, gridExt, bubbleR, textH);

        // 2) ترسیم وضعیت پلان ستون‌های فولادی و پایه‌های ستون‌ها با جزئیات کامل
        foreach (ColumnStack stack in model.ColumnStacks)
        {
            // The fallback name is only a lookup key. If it, or a real name, is missing from
            // Sections, sec stays null and DrawColumnSectionPlan draws its default 280 mm box.
            string secName = stack.BaseColumn != null ? stack.BaseColumn.SectionName : "BOX300x300x15";
            SteelSectionInfo sec;
            model.Sections.TryGetValue(secName, out sec);

            // پایه ستون و پیچ‌های مهاری
            BasePlateSpec bp;
            conns.BasePlatesByCol.TryGetValue(stack.Tag, out bp);

            // Each plate side is floored at 400 mm, and a tag with no spec gets 450 mm, which
            // matches the 450x450 default text in the schedule.
            double pBW = bp != null ? Math.Max(bp.BMm, 400) : 450;
            double pBL = bp != null ? Math.Max(bp.NMm, 400) : 450;
            dxf.AddRectCentered("S-BASEPLATE", stack.X, stack.Y, pBW, pBL, 15, null);

            // ترسیم پیچ‌های لنگر (Anchor Bolts) در چهار گوشه و میانی طبق تعداد طراحی شده
            int boltCount = bp != null ? bp.BoltCount : 4;
            // Bolt circle radius is 1.1 times the bolt diameter with a 22 mm floor; a 24 mm bolt
            // gives 26.4.
            double boltR = Math.Max(22, (bp != null ? bp.BoltDiaMm : 24) * 1.1);
            // Bolt offsets from the plate centre are half the plate side minus an edge distance of
            // 14% of that side, at least 55 mm. A 450 mm plate gives 225 - 63 = 162.
            double ex = (pBW * 0.5) - Math.Max(55, pBW * 0.14);
            double ey = (pBL * 0.5) - Math.Max(55, pBL * 0.14);

            // Each returned point is drawn as a circle plus a cross that reaches 1.4 radii out in
            // each direction.
            List<double[]> bPos = GetAnchorBoltPositions(stack.X, stack.Y, ex, ey, boltCount);
            foreach (double[] p in bPos)
            {
                dxf.AddCircle("S-ANCHOR", p[0], p[1], boltR, null);
                dxf.AddLine("S-ANCHOR", p[0] - boltR * 1.4, p[1], p[0] + boltR * 1.4, p[1], null);
                dxf.AddLine("S-ANCHOR", p[0], p[1] - boltR * 1.4, p[0], p[1] + boltR * 1.4, null);
            }

            // ترسیم سطح مقطع خارجی ستون فولادی در پلان
            DrawColumnSectionPlan(dxf, stack.X, stack.Y, sec);

            // متن‌های توضیحی و راهنمای پلان در کنار هر ستون
            double labX = stack.X + (pBW * 0.5) + dimTextH * 0.6;
            // Labels sit just beyond the plate's upper right corner. The tag line is lifted 1.25
            // text heights above the plate callout so the two lines do not overlap.
            double labY = stack.Y + (pBL * 0.5) + dimTextH * 0.5;
            dxf.AddText("S-COL-TAG", labX, labY + dimTextH * 1.25, dimTextH * 1.1, stack.Tag + " (" + stack.TypeTag + ") - " + secName, 0, 1, 0);
            if (bp != null)
            {
                dxf.AddText("S-BASEPLATE", labX, labY, dimTextH * 0.88, bp.Callout(), 0, 1, 0);
            }
        }

        // The sheet title is centred under the model, below the lower grid bubbles.
        dxf.AddText("S-TITLE", (model.MinX + model.MaxX) * 0.5, model.MinY - gridExt - bubbleR * 3.8, textH * 1.6,
                    "COLUMN, GRID & BASE PLATE PLAN (EL. +0.00)", 1, 2, 0);

        // 3) ترسیم جدول پایه ستون‌ها در سمت راست شیت ۱
        double tabX = model.MaxX + gridExt + bubbleR * 3.2;
        // The schedule starts to the right of the right-hand bubbles, level with part of the top
        // grid extension.
        double tabY = model.MaxY + gridExt * 0.6;
        // The seven widths pair one-to-one with the seven headers and with the seven strings each
        // row adds.
        double[] colW = new[] { 900.0, 900.0, 1100.0, 1800.0, 1900.0, 1600.0, 1200.0 };
        string[] hdr = new[] { "COL TAG", "TYPE", "GRID", "BASE SECTION", "BASE PLATE (mm)", "ANCHOR BOLTS", "STIFFENERS" };
        List<string[]> dat = new List<string[]>();

        foreach (ColumnStack stack in model.ColumnStacks)
        {
            string sec = stack.BaseColumn != null ? stack.BaseColumn.SectionName : "-";
            BasePlateSpec bp;
            conns.BasePlatesByCol.TryGetValue(stack.Tag, out bp);

            // Sizes are rounded to whole millimetres with invariant culture so the text does not
            // depend on machine locale. A missing spec shows the same 450 mm plate that is drawn
            // on the plan.
            string bpStr = bp != null ?
                Math.Round(bp.BMm).ToString("0", CultureInfo.InvariantCulture) + "x" + Math.Round(bp.NMm).ToString("0", CultureInfo.InvariantCulture) + "x" + Math.Round(bp.TpMm).ToString("0", CultureInfo.InvariantCulture) :
                "450x450x25";
            // %%c is the DXF text code for the diameter symbol, so the default row reads 4-%%c24
            // L=500.
            string bolts = bp != null ?
                bp.BoltCount + "-%%c" + bp.BoltDiaMm + " L=" + Math.Round(bp.EmbedmentMm).ToString("0", CultureInfo.InvariantCulture) :
                "4-%%c24 L=500";
            string stiffs = bp != null ?
                bp.StiffenerCount + "-PL" + Math.Round(bp.StiffenerThkMm).ToString("0", CultureInfo.InvariantCulture) :
                "4-PL12";

            dat.Add(new[] { stack.Tag, stack.TypeTag, stack.GridLabel, sec, bpStr, bolts, stiffs });
        }

        double rowHT = Math.Max(340, dimTextH * 2.1);
        dxf.AddTable(tabX, tabY, colW, hdr, dat, dimTextH * 0.85, rowHT, "BASE PLATE & ANCHOR BOLT SCHEDULE");

        // 4) یادداشت‌های زیر جدول طبق مبحث فولاد ایران
        double ny = tabY - (dat.Count + 3) * rowHT - 500;
        // Notes start below the table by one row height per data row plus three more rows and a
        // 500 mm gap. They then step down by 1.7 text heights, and the first note sits 1.3 steps
        // under the heading.
        double nStep = dimTextH * 1.7;
        dxf.AddText("S-TITLE", tabX, ny, dimTextH * 1.15, "GENERAL STRUCTURAL STEEL NOTES (MABHAS 10):", 0, 2, 0);
        string[] notes = new[]
        {
            "1. ALL DIMENSIONS IN MILLIMETERS (mm) UNLESS NOTED OTHERWISE.",
            "2. STRUCTURAL STEEL: ST37 (Fy=240 MPa) / ST52 (Fy=355 MPa) PER ETABS MODEL.",
            "3. WELDING ELECTRODES: E70XX (Fu=480 MPa), FULL PENETRATION / FILLET PER AWS D1.1.",
            "4. HIGH-STRENGTH BOLTS: GRADE 10.9 (A490) / 8.8 (A325), SNUG-TIGHT OR SLIP-CRITICAL.",
            "5. BASE PLATE GROUT: 30mm NON-SHRINK HIGH-STRENGTH CEMENTITIOUS GROUT (f'c >= 40 MPa).",
            "6. ANCHOR BOLTS: GRADE A307 / ST37 WITH HOOK OR HEADED PLATE, MIN EMBEDMENT PER TABLE."
        };
        for (int i = 0; i < notes.Length; i++)
        {
            dxf.AddText("S-TEXT", tabX, ny - (i + 1.3) * nStep, dimTextH * 0.85, notes[i], 0, 2, 0);
        }

        dxf.AddSheetBorderAndTitleBlock("S-01", "STEEL COLUMN, GRID & BASE PLATE PLAN", settings.ProjectTitle, "1:100", Math.Max(1400, maxSpan * 0.08));
        dxf.Save(outputPath);
    }

    /// <summary>سیستم شبکه‌بندی دوگانه مدل ایتبز در پلان.</summary>
    public static void DrawGridSystem(DxfWriter dxf, SteelModelData model, double ox, double oy, double gridExt, double bubR, double dimTextH)
    {
        // ox and oy shift the whole grid so several plans can share one sheet. Line extents come
        // from the model bounds, not from the outermost grid lines.
        double minX = model.MinX + ox, maxX = model.MaxX + ox;
        double minY = model.MinY + oy, maxY = model.MaxY + oy;

        for (int i = 0; i < model.XGrids.Count; i++)
        {
            // X grids become vertical lines at their ordinate, running gridExt past the model
            // bounds with a bubble one radius beyond each end. Y grids below do the same
            // horizontally.
            SteelGridLine ldr = model.XGrids[i];
            double gx = ldr.Ordinate + ox;
            dxf.AddLine("S-GRID", gx, minY - gridExt, gx, maxY + gridExt);
            dxf.AddGridBubble(gx, maxY + gridExt + bubR, bubR, ldr.Id);
            dxf.AddGridBubble(gx, minY - gridExt - bubR, bubR, ldr.Id);
        }
        for (int j = 0; j < model.YGrids.Count; j++)
        {
            SteelGridLine ldr = model.YGrids[j];
            double gy = ldr.Ordinate + oy;
            dxf.AddLine("S-GRID", minX - gridExt, gy, maxX + gridExt, gy);
            dxf.AddGridBubble(minX - gridExt - bubR, gy, bubR, ldr.Id);
            dxf.AddGridBubble(maxX + gridExt + bubR, gy, bubR, ldr.Id);
        }

        // ابعاد زنجیره‌ای روی محور شبکه
        if (model.XGrids.Count >= 2)
        {
            // With at least two grids, bay dimensions are chained inside the grid extension, 42%
            // of the way out. One overall dimension from the first grid to the last follows at a
            // larger offset (3.4 versus 1.4 text heights) so it clears the chain.
            double dy = maxY + gridExt * 0.42;
            for (int i = 0; i < model.XGrids.Count - 1; i++)
            {
                dxf.AddDimLinear(model.XGrids[i].Ordinate + ox, dy, model.XGrids[i + 1].Ordinate + ox, dy, dimTextH * 1.4, dimTextH);
            }
            dxf.AddDimLinear(model.XGrids[0].Ordinate + ox, dy, model.XGrids[model.XGrids.Count - 1].Ordinate + ox, dy, dimTextH * 3.4, dimTextH);
        }
        if (model.YGrids.Count >= 2)
        {
            double dx = minX - gridExt * 0.42;
            for (int j = 0; j < model.YGrids.Count - 1; j++)
            {
                dxf.AddDimLinear(dx, model.YGrids[j].Ordinate + oy, dx, model.YGrids[j + 1].Ordinate + oy, dimTextH * 1.4, dimTextH);
            }
            dxf.AddDimLinear(dx, model.YGrids[0].Ordinate + oy, dx, model.YGrids[model.YGrids.Count - 1].Ordinate + oy, dimTextH * 3.4, dimTextH);
        }
    }

    /// <summary>ترسیم سطح مقطع فولادی در پلان ترسیمی طبق خانواده مدل.</summary>
    public static void DrawColumnSectionPlan(DxfWriter dxf, double cx, double cy, SteelSectionInfo sec)
    {
        // Each value is floored (180 mm outer size, 12 mm flange, 10 mm web) so small or zero data
        // still draws visibly. With no section the defaults give a 280 mm box.
        double depth = sec != null ? Math.Max(sec.DepthMm, 180) : 280;
        double w = sec != null ? Math.Max(sec.WidthMm, 180) : 280;
        double tf = sec != null ? Math.Max(sec.TfMm, 12) : 15;
        double tw = sec != null ? Math.Max(sec.TwMm, 10) : 12;
        string fam = sec != null ? sec.Family : "BOX";

        if (fam == "BOX")
        {
            dxf.AddRectCentered("S-COL", cx, cy, w, depth, 12);
            // The inner outline subtracts two walls: web thickness from the width and flange
            // thickness from the depth. The 280 mm default gives 256 by 250, and neither side goes
            // below 20 mm.
            double iw = Math.Max(20, w - 2 * tw);
            double id = Math.Max(20, depth - 2 * tf);
            dxf.AddRectCentered("S-COL", cx, cy, iw, id, 0, null);
        }
        else if (fam == "PIPE")
        {
            // The outer diameter is the depth, and the inner circle sits one web thickness inside
            // it with at least a 15 mm radius.
            dxf.AddCircle("S-COL", cx, cy, depth * 0.5);
            dxf.AddCircle("S-COL", cx, cy, Math.Max(15, depth * 0.5 - tw), null);
        }
        else // I/WIDE/H
        {
            double hw = w * 0.5, hd = depth * 0.5;
            // The web is drawn 2*cwMm wide, so at least 16 mm, and spans the clear depth between
            // the flanges.
            double cwMm = Math.Max(tw * 0.5, 8), ft = Math.Max(tf, 12);
            dxf.AddSolidRect("S-COL", cx - hw, cy + hd - ft, w, ft); // Top flange
            dxf.AddSolidRect("S-COL", cx - hw, cy - hd, w, ft);      // Bottom flange
            dxf.AddSolidRect("S-COL", cx - cwMm, cy - hd + ft, cwMm * 2, Math.Max(10, depth - 2 * ft)); // Web
        }
    }

    /// <summary>
    /// Returns the four plate-corner bolts first, adds top and bottom mid-side bolts at a count of
    /// 6 or more, and left and right ones at 8 or more. A count of 5 or 7 gives 4 or 6 points, any
    /// count below 4 gives 4, and any count above 8 gives 8.
    /// </summary>
    private static List<double[]> GetAnchorBoltPositions(double cx, double cy, double ex, double ey, int count)
    {
        List<double[]> pos = new List<double[]>();
        // نواحی چهارگوشه
        pos.Add(new[] { cx - ex, cy - ey });
        pos.Add(new[] { cx + ex, cy - ey });
        pos.Add(new[] { cx + ex, cy + ey });
        pos.Add(new[] { cx - ex, cy + ey });
        if (count >= 6)
        {
            pos.Add(new[] { cx, cy - ey });
            pos.Add(new[] { cx, cy + ey });
        }
        if (count >= 8)
        {
            pos.Add(new[] { cx - ex, cy });
            pos.Add(new[] { cx + ex, cy });
        }
        return pos;
    }
}
