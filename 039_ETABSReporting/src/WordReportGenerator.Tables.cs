/*
 * Builds the OpenXML tables for the Word report. One kind is a two-column key/value table whose
 * value cells can be shaded by pass, fail or warning status. The other is a general data table
 * with an optional repeating header row and striped rows. Each builder first appends the table
 * properties, then a TableGrid of fixed column widths in twentieths of a point (dxa), then the
 * rows. Cell widths are taken from that same grid, so the columns and cells agree. The data table
 * gets its column widths from ComputeColumnWidths, and each key/value cell is built by
 * BuildKvCell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using WP = DocumentFormat.OpenXml.Wordprocessing;

namespace ETABS.Reporting
{
    /// <summary>
    /// Word report generator using OpenXML.
    /// </summary>
    public partial class WordReportGenerator
    {
        // ─── Key-Value Table ───────────────────────────────────────────────────────

        private Table BuildKeyValueTable(List<KeyValueItem> items,
                                         bool centered = false,
                                         int widthDxa = 8000)
        {
            var table = new Table();

            // The properties set right-to-left visual order and a fixed layout, so Word uses the
            // grid widths instead of fitting columns to content. Border Size is in eighths of a
            // point: 6 is a 3/4 pt outer border and 4 is a 1/2 pt inner grid.
            var props = new TableProperties(
                new BiDiVisual(),
                new TableWidth { Width = widthDxa.ToString(), Type = TableWidthUnitValues.Dxa },
                new TableBorders(
                    new TopBorder           { Val = BorderValues.Single, Size = 6, Color = COLOR_SECONDARY },
                    new LeftBorder          { Val = BorderValues.Single, Size = 6, Color = COLOR_SECONDARY },
                    new BottomBorder        { Val = BorderValues.Single, Size = 6, Color = COLOR_SECONDARY },
                    new RightBorder         { Val = BorderValues.Single, Size = 6, Color = COLOR_SECONDARY },
                    new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = "BFBFBF" },
                    new InsideVerticalBorder   { Val = BorderValues.Single, Size = 4, Color = "BFBFBF" }
                ),
                new TableLayout { Type = TableLayoutValues.Fixed }
            );

            // Justification is added only on request. Otherwise the table keeps its default
            // alignment.
            if (centered)
                props.TableJustification = new TableJustification { Val = TableRowAlignmentValues.Center };

            table.AppendChild(props);

            // Use 35/65 split: keys are narrower, values get most space
            int keyWidth   = widthDxa * 35 / 100;
            // The value column takes the remainder, so the two widths always add up to widthDxa.
            // With the default 8000, the key gets 8000*35/100 = 2800 and the value gets 5200.
            int valueWidth = widthDxa - keyWidth;

            table.AppendChild(new TableGrid(
                new GridColumn { Width = keyWidth.ToString() },
                new GridColumn { Width = valueWidth.ToString() }
            ));

            // Each item becomes one row with exactly two cells. An empty list gives a table with
            // properties and grid but no rows.
            foreach (var item in items)
            {
                var row = new TableRow();

                // Key cell: bold run + light blue fill
                row.AppendChild(BuildKvCell(item.Key, keyWidth, isKey: true, status: CellStatus.None));

                // Value cell: optional status highlight
                row.AppendChild(BuildKvCell(item.Value, valueWidth, isKey: false, status: item.Status));

                table.AppendChild(row);
            }

            return table;
        }

        /// <summary>
        /// Builds one cell whose shading and text colour follow status, with right-aligned 11 pt
        /// text that is bold only for keys.
        /// </summary>
        private WP.TableCell BuildKvCell(string text, int width, bool isKey, CellStatus status)
        {
            var cell = new WP.TableCell();

            var cellProps = new TableCellProperties(
                new TableCellWidth { Width = width.ToString(), Type = TableWidthUnitValues.Dxa },
                new TableCellMargin(
                    new TopMargin    { Width = "80",  Type = TableWidthUnitValues.Dxa },
                    new LeftMargin   { Width = "120", Type = TableWidthUnitValues.Dxa },
                    new BottomMargin { Width = "80",  Type = TableWidthUnitValues.Dxa },
                    new RightMargin  { Width = "120", Type = TableWidthUnitValues.Dxa }
                ),
                new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center }
            );

            // ── Background ──────────────────────────────────────────────────────
            // Keys: light blue; status cells: pass/fail/warn; values: plain white
            string fill = isKey ? "D9E1F2" : "FFFFFF";
            // A null colour is passed on to BuildPara for cells without a status.
            string textColor = null;

            // A status overrides the default fill and also sets a text colour. Any other status
            // value, including None, keeps the key-blue or white fill.
            if (status == CellStatus.Pass)    { fill = COLOR_PASS_BG; textColor = COLOR_PASS_FG; }
            else if (status == CellStatus.Fail)    { fill = COLOR_FAIL_BG; textColor = COLOR_FAIL_FG; }
            else if (status == CellStatus.Warning) { fill = COLOR_WARN_BG; textColor = COLOR_WARN_FG; }

            // The Clear pattern with a Fill value paints the whole cell in that solid background
            // colour.
            cellProps.Shading = new Shading { Val = ShadingPatternValues.Clear, Fill = fill };

            // Cell properties are appended before the paragraph, the order OpenXML expects inside
            // a cell.
            cell.AppendChild(cellProps);

            // ── Paragraph ───────────────────────────────────────────────────────
            var para = BuildPara(text,
                                 fontSize: 22,             // 11 pt
                                 bold: isKey,
                                 italic: false,
                                 color: textColor,
                                 alignment: JustificationValues.Right);

            cell.AppendChild(para);
            return cell;
        }

        // Overload without status
        private WP.TableCell BuildKvCell(string text, int width, bool isKey)
            => BuildKvCell(text, width, isKey, CellStatus.None);

        // ─── Data Table ────────────────────────────────────────────────────────────

        private Table BuildDataTable(TableContent t)
        {
            const int TABLE_WIDTH_DXA = 9000; // just under A4 text width
            // Support empty headers (e.g. calibration tables have per-row headers)
            int colCount = t.Headers != null && t.Headers.Count > 0 ? t.Headers.Count
                         : (t.Rows != null && t.Rows.Count > 0 ? t.Rows[0].Count : 1);
            // colCount falls back to the first row's cell count when there are no headers, and to
            // 1 when there are no rows either. This keeps the width computation from dividing by
            // zero.
            var colWidths = ComputeColumnWidths(t.ColumnWidths, colCount, TABLE_WIDTH_DXA);

            var table = new Table();

            // Table properties: borders, RTL visual, centered, fixed layout
            var props = new TableProperties(
                new BiDiVisual(),
                new TableWidth { Width = TABLE_WIDTH_DXA.ToString(), Type = TableWidthUnitValues.Dxa },
                new TableJustification { Val = TableRowAlignmentValues.Center },
                new TableBorders(
                    new TopBorder           { Val = BorderValues.Single, Size = 8, Color = "1F4E79" },
                    new LeftBorder          { Val = BorderValues.Single, Size = 4, Color = COLOR_SECONDARY },
                    new BottomBorder        { Val = BorderValues.Single, Size = 8, Color = "1F4E79" },
                    new RightBorder         { Val = BorderValues.Single, Size = 4, Color = COLOR_SECONDARY },
                    new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = "BFBFBF" },
                    new InsideVerticalBorder   { Val = BorderValues.Single, Size = 4, Color = "BFBFBF" }
                ),
                new TableLayout { Type = TableLayoutValues.Fixed }
            );

            table.AppendChild(props);

            // Table grid (column widths for fixed layout)
            var grid = new TableGrid();
            foreach (int w in colWidths)
                grid.AppendChild(new GridColumn { Width = w.ToString() });
            table.AppendChild(grid);

            // Header row
            if (t.Headers != null && t.Headers.Count > 0)
            {
                var headerRow = new TableRow();
                // The TableHeader row property makes Word repeat this row at the top of each page
                // the table spans.
                headerRow.AppendChild(new TableRowProperties(new TableHeader()));

                for (int c = 0; c < t.Headers.Count; c++)
                    headerRow.AppendChild(BuildHeaderCell(t.Headers[c], colWidths[c]));

                table.AppendChild(headerRow);
            }

            // Data rows (zebra striped)
            if (t.Rows != null)
            {
                for (int r = 0; r < t.Rows.Count; r++)
                {
                    var row = new TableRow();
                    // Odd-indexed rows (the 2nd, 4th and so on) are flagged so BuildDataCell can
                    // give them the alternate stripe.
                    bool isAlt = r % 2 == 1;

                    var rowCells = t.Rows[r];
                    // Cells past the grid's column count are dropped. A row shorter than the grid
                    // simply gets fewer cells.
                    for (int c = 0; c < colWidths.Length && c < rowCells.Count; c++)
                    {
                        row.AppendChild(BuildDataCell(rowCells[c], colWidths[c], isAlt));
                    }

                    table.AppendChild(row);
                }
            }

            return table;
        }

        /// <summary>
        /// Returns colCount widths that always sum exactly to total, by giving any rounding
        /// remainder to the last column.
        /// </summary>
        private int[] ComputeColumnWidths(int[] ratios, int colCount, int total)
        {
            // When ratios are missing or their count doesn't match colCount, every column gets the
            // same width. For 7 columns over 9000, each gets 1285 and the last gets 9000 - 1285*6
            // = 1290.
            if (ratios == null || ratios.Length != colCount)
            {
                // Equal widths
                int equal = total / colCount;
                var arr = new int[colCount];
                for (int i = 0; i < colCount; i++) arr[i] = equal;
                arr[colCount - 1] = total - equal * (colCount - 1);
                return arr;
            }

            int ratioSum = ratios.Sum();
            var result   = new int[colCount];
            int assigned = 0;

            for (int i = 0; i < colCount - 1; i++)
            {
                // Multiplying before dividing keeps integer precision. For ratios {1,2,1} over
                // 9000, the sum is 4, so the widths are 2250 and 4500.
                result[i] = total * ratios[i] / ratioSum;
                assigned += result[i];
            }
            // The last column takes what is left, here 9000 - 6750 = 2250, which absorbs any
            // truncation from the earlier divisions.
            result[colCount - 1] = total - assigned;

            return result;
        }
    }
}
