/*
 * Builds the Open XML table pieces for a Word report: blue-header cells, data cells whose shading
 * follows an alternating stripe or a compliance status, and a one-cell framed note box. Each
 * builder creates the cell's or table's properties element first and appends the content
 * paragraphs after it. Paragraph runs come from the shared BuildPara helper, and the status colors
 * come from the class's COLOR_* constants. The returned elements are not attached to anything, so
 * the caller places them in the document.
 */
using System;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using WP = DocumentFormat.OpenXml.Wordprocessing;

namespace ETABS.Reporting
{
    public partial class WordReportGenerator
    {
        // ── Table: header cell ────────────────────────────────────────────────
        private WP.TableCell BuildHeaderCell(string text, int width)
        {
            // Width and margins are in dxa, which is twentieths of a point. Properties are
            // appended before the paragraph because a cell's properties element must be its first
            // child in the schema.
            var cell = new WP.TableCell();
            cell.AppendChild(new WP.TableCellProperties(
                new WP.TableCellWidth { Width = width.ToString(), Type = WP.TableWidthUnitValues.Dxa },
                new WP.Shading { Val = WP.ShadingPatternValues.Clear, Fill = "1F4E79" },
                new WP.TableCellMargin(
                    new WP.TopMargin    { Width = "40", Type = WP.TableWidthUnitValues.Dxa },
                    new WP.LeftMargin   { Width = "40", Type = WP.TableWidthUnitValues.Dxa },
                    new WP.BottomMargin { Width = "40", Type = WP.TableWidthUnitValues.Dxa },
                    new WP.RightMargin  { Width = "40", Type = WP.TableWidthUnitValues.Dxa }
                ),
                new WP.TableCellVerticalAlignment { Val = WP.TableVerticalAlignmentValues.Center }
            ));
            // Header text is always bold, white and centered at size 16, whatever the column
            // holds.
            var para = BuildPara(text, 16, true, false, "FFFFFF", WP.JustificationValues.Center);
            cell.AppendChild(para);
            return cell;
        }

        // ── Data cell helper ──────────────────────────────────────────────────
        private WP.TableCell BuildDataCell(RptCell cell, int width, bool alternate)
        {
            var tc = new WP.TableCell();

            // The caller decides striping: for example, passing true on every second row gives
            // F2F2F2 rows between white ones.
            string fillColor = alternate ? "F2F2F2" : "FFFFFF";
            // Stays null unless a status below sets it, and is handed to BuildPara unchanged.
            string fontColor = null;
            bool bold = cell.Bold;

            // compliance colors — override alternating
            if (cell.Status == CellStatus.Pass)
            {
                // Pass, Fail and Warning each replace the stripe fill, set a matching font color
                // and force bold. For example, a Fail cell on an alternate row gets COLOR_FAIL_BG
                // rather than F2F2F2. Any other status keeps the stripe, the cell's own Bold flag
                // and a null font color.
                fillColor = COLOR_PASS_BG;
                fontColor = COLOR_PASS_FG;
                bold = true;
            }
            else if (cell.Status == CellStatus.Fail)
            {
                fillColor = COLOR_FAIL_BG;
                fontColor = COLOR_FAIL_FG;
                bold = true;
            }
            else if (cell.Status == CellStatus.Warning)
            {
                fillColor = COLOR_WARN_BG;
                fontColor = COLOR_WARN_FG;
                bold = true;
            }

            // Data cells use 30-dxa top and bottom margins against the header's 40, so rows sit
            // tighter while side padding matches.
            tc.AppendChild(new WP.TableCellProperties(
                new WP.TableCellWidth { Width = width.ToString(), Type = WP.TableWidthUnitValues.Dxa },
                new WP.Shading { Val = WP.ShadingPatternValues.Clear, Fill = fillColor },
                new WP.TableCellMargin(
                    new WP.TopMargin    { Width = "30", Type = WP.TableWidthUnitValues.Dxa },
                    new WP.LeftMargin   { Width = "40", Type = WP.TableWidthUnitValues.Dxa },
                    new WP.BottomMargin { Width = "30", Type = WP.TableWidthUnitValues.Dxa },
                    new WP.RightMargin  { Width = "40", Type = WP.TableWidthUnitValues.Dxa }
                ),
                new WP.TableCellVerticalAlignment { Val = WP.TableVerticalAlignmentValues.Center }
            ));

            // A null cell text becomes an empty string, so BuildPara always receives a string and
            // the cell still gets a paragraph.
            var para = BuildPara(cell.Text ?? "", 16, bold, false, fontColor,
                                 WP.JustificationValues.Center);
            tc.AppendChild(para);
            return tc;
        }

        // ── Note box table (colored borders, thick right border, RTL table) ───
        private WP.Table BuildNoteBox(NoteContent note)
        {
            // colors per NoteType
            string borderColor, textColor, titleText;
            // The *_BG constant fills the cell background, even though the variable is named
            // borderColor, and the *_FG constant colors both the borders and the text. A null
            // Title falls back to a built-in title for that type. Any type outside the three cases
            // gets a fixed fill and text color.
            switch (note.Type)
            {
                case NoteType.Success:
                    borderColor = COLOR_PASS_BG; textColor = COLOR_PASS_FG;
                    titleText   = note.Title ?? "وضعیت مطلوب";
                    break;
                case NoteType.Warning:
                    borderColor = COLOR_WARN_BG; textColor = COLOR_WARN_FG;
                    titleText   = note.Title ?? "هشدار";
                    break;
                case NoteType.Danger:
                    borderColor = COLOR_FAIL_BG; textColor = COLOR_FAIL_FG;
                    titleText   = note.Title ?? "خطا";
                    break;
                default:
                    borderColor = "D9E1F2"; textColor = "1F4E79";
                    titleText   = note.Title ?? "نکته";
                    break;
            }

            // BiDiVisual lays the table out right-to-left. Border sizes are in eighths of a point,
            // so the right edge at 24 is six times the 4 used on the other sides.
            var tbl = new WP.Table();
            tbl.AppendChild(new WP.TableProperties(
                new WP.BiDiVisual(),
                new WP.TableWidth { Width = "9000", Type = WP.TableWidthUnitValues.Dxa },
                new WP.TableJustification { Val = WP.TableRowAlignmentValues.Center },
                new WP.TableBorders(
                    new WP.TopBorder    { Val = WP.BorderValues.Single, Size = 4, Color = textColor },
                    new WP.LeftBorder   { Val = WP.BorderValues.Single, Size = 4, Color = textColor },
                    new WP.BottomBorder { Val = WP.BorderValues.Single, Size = 4, Color = textColor },
                    new WP.RightBorder  { Val = WP.BorderValues.Single, Size = 24, Color = textColor }
                )
            ));
            // The single grid column, the table width and the cell width are all 9000 dxa so
            // Word's layout agrees on one full-width column.
            tbl.AppendChild(new WP.TableGrid(new WP.GridColumn { Width = "9000" }));
            var row = new WP.TableRow();
            var tc  = new WP.TableCell();
            // Padding of 120 dxa vertically and 200 dxa horizontally keeps the text away from the
            // colored frame.
            tc.AppendChild(new WP.TableCellProperties(
                new WP.TableCellWidth { Width = "9000", Type = WP.TableWidthUnitValues.Dxa },
                new WP.Shading { Val = WP.ShadingPatternValues.Clear, Fill = borderColor },
                new WP.TableCellMargin(
                    new WP.TopMargin    { Width = "120", Type = WP.TableWidthUnitValues.Dxa },
                    new WP.LeftMargin   { Width = "200", Type = WP.TableWidthUnitValues.Dxa },
                    new WP.BottomMargin { Width = "120", Type = WP.TableWidthUnitValues.Dxa },
                    new WP.RightMargin  { Width = "200", Type = WP.TableWidthUnitValues.Dxa }
                )
            ));
            // Title line (bold)
            tc.AppendChild(BuildPara(titleText, 22, true, false, textColor,
                                     null));
            // Body text (normal)
            tc.AppendChild(BuildPara(note.Text, 22, false, false, textColor,
                                     null));
            // The box is always exactly one row holding one cell with a title paragraph followed
            // by the body paragraph.
            row.AppendChild(tc);
            tbl.AppendChild(row);
            return tbl;
        }
    }
}
