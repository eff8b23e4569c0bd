using System;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ETABS.Reporting
{
    /// <summary>
    /// Professional Word Report Generator for Structural Controls
    /// Uses Open XML SDK (DocumentFormat.OpenXml) to generate native DOCX reports
    /// Fully RTL (Bidi) with Persian/Farsi support
    /// </summary>
    public partial class WordReportGenerator
    {
        #region Helper Methods

        /// <summary>
        /// Builds the visually prominent "Status Banner" — a single row, single cell table
        /// with a colored background, the Persian status text, and an optional headline
        /// (e.g. "X از Y چک قبول شدند — Z هشدار").
        /// </summary>
        private Table BuildStatusBanner(ReportStatus status, string headline)
        {
            string bannerBg, bannerFg, bannerText;
            switch (status)
            {
                case ReportStatus.Pass:
                    bannerBg = COLOR_PASS_BG; bannerFg = COLOR_PASS_FG;
                    bannerText = "✓ وضعیت: مطلوب — تمامی کنترل\u200Cها قبول";
                    break;
                case ReportStatus.Warning:
                    bannerBg = COLOR_WARN_BG; bannerFg = COLOR_WARN_FG;
                    bannerText = "⚠ وضعیت: مشروط — نیاز به بررسی بیشتر";
                    break;
                // Any status other than Pass or Warning, including undefined enum values, renders
                // as a failure.
                default:
                    bannerBg = COLOR_FAIL_BG; bannerFg = COLOR_FAIL_FG;
                    bannerText = "✗ وضعیت: نامطلوب — اصلاحات لازم است";
                    break;
            }

            // Children go in schema order: tblPr, then tblGrid, then rows.
            var table = new Table();

            // Single column table with explicit border + shading via cell properties
            var props = new TableProperties(
                new BiDiVisual(),
                new TableWidth { Width = "9000", Type = TableWidthUnitValues.Dxa },
                new TableJustification { Val = TableRowAlignmentValues.Center },
                new TableBorders(
                    new TopBorder { Val = BorderValues.Single, Size = 12, Color = bannerFg },
                    new LeftBorder { Val = BorderValues.Single, Size = 12, Color = bannerFg },
                    new BottomBorder { Val = BorderValues.Single, Size = 12, Color = bannerFg },
                    new RightBorder { Val = BorderValues.Single, Size = 12, Color = bannerFg }
                )
            );
            table.AppendChild(props);

            // The grid column matches the cell width, so Word lays the table out at the same 9000
            // dxa.
            var grid = new TableGrid(new GridColumn { Width = "9000" });
            table.AppendChild(grid);

            var row = new TableRow();
            var cell = new DocumentFormat.OpenXml.Wordprocessing.TableCell();
            var cellProps = new TableCellProperties(
                new TableCellWidth { Width = "9000", Type = TableWidthUnitValues.Dxa },
                new Shading { Val = ShadingPatternValues.Clear, Fill = bannerBg },
                new TableCellMargin(
                    new TopMargin { Width = "200", Type = TableWidthUnitValues.Dxa },
                    new LeftMargin { Width = "200", Type = TableWidthUnitValues.Dxa },
                    new BottomMargin { Width = "200", Type = TableWidthUnitValues.Dxa },
                    new RightMargin { Width = "200", Type = TableWidthUnitValues.Dxa })
            );
            // tcPr must be the cell's first child, ahead of its paragraphs.
            cell.AppendChild(cellProps);

            // Status line — large bold
            cell.AppendChild(BuildPara(bannerText, 26, true, false, bannerFg, JustificationValues.Center));

            // Headline — only if provided
            if (!string.IsNullOrWhiteSpace(headline))
            {
                cell.AppendChild(BuildPara(headline, 22, false, false, bannerFg, JustificationValues.Center));
            }

            row.AppendChild(cell);
            table.AppendChild(row);
            return table;
        }

        private void AddSectionProperties(Body body)
        {
            SectionProperties sectionProps = new SectionProperties(
                new PageSize { Width = 11906, Height = 16838 }, // A4
                new PageMargin { Top = 1134, Right = 1134, Bottom = 1134, Left = 1134, Header = 720, Footer = 720, Gutter = 0 },
                new BiDi(),
                new DocGrid { LinePitch = 360 }
            );

            // Word expects the body-level SectionProperties to be the last child of the body, so
            // this must run after all content is appended.
            body.AppendChild(sectionProps);
        }

        /// <summary>
        /// Adds a header part to the document
        /// </summary>
        private void AddHeader(MainDocumentPart mainPart, StructuralReport report)
        {
            HeaderPart headerPart = mainPart.AddNewPart<HeaderPart>();

            // Only a null ControlName falls back to the default title; an empty name is kept as it
            // is.
            string headerText = report.ControlName ?? "گزارش کنترل";
            if (!string.IsNullOrWhiteSpace(report.ProjectName))
                headerText += " — " + report.ProjectName;
            // Don't append Brand here — it's already in the footer

            Header hdr = new Header();
            Paragraph paragraph = new Paragraph();
            ParagraphProperties paraProps = new ParagraphProperties(
                new ParagraphBorders(
                    new BottomBorder { Val = BorderValues.Single, Size = 6, Color = COLOR_SECONDARY, Space = 1 }
                ),
                new BiDi(),
                new Justification { Val = JustificationValues.Center }
            );
            // pPr must precede the runs in the paragraph.
            paragraph.AppendChild(paraProps);

            paragraph.AppendChild(BuildRun(headerText, 20, true, false, "1F4E79"));

            hdr.AppendChild(paragraph);
            headerPart.Header = hdr;

            // Add header reference to section
            string relationshipId = mainPart.GetIdOfPart(headerPart);
            // First() throws if the body has no SectionProperties, so AddSectionProperties must
            // run before this method.
            SectionProperties sectProps = mainPart.Document.Body.Elements<SectionProperties>().First();
            HeaderReference headerReference = new HeaderReference { Id = relationshipId, Type = HeaderFooterValues.Default };
            // The schema requires header and footer references ahead of pgSz and the other section
            // settings, so they are prepended rather than appended.
            sectProps.PrependChild(headerReference);
        }

        /// <summary>
        /// Adds a footer part with "صفحه X از Y" and Brand to the document
        /// </summary>
        private void AddFooter(MainDocumentPart mainPart, StructuralReport report)
        {
            FooterPart footerPart = mainPart.AddNewPart<FooterPart>();

            Footer ftr = new Footer();
            Paragraph paragraph = new Paragraph();
            ParagraphProperties paraProps = new ParagraphProperties(
                new ParagraphBorders(
                    new TopBorder { Val = BorderValues.Single, Size = 6, Color = COLOR_SECONDARY, Space = 1 }
                ),
                new BiDi(),
                new Justification { Val = JustificationValues.Center }
            );
            paragraph.AppendChild(paraProps);

            // Static prefix — single Run (not a hyperlink)
            paragraph.AppendChild(BuildRun("صفحه ", 18, false, false, COLOR_NOTRUN_FG));

            // PAGE field
            paragraph.AppendChild(FooterField("PAGE"));

            // Static middle — single Run
            paragraph.AppendChild(BuildRun(" از ", 18, false, false, COLOR_NOTRUN_FG));

            // NUMPAGES field
            paragraph.AppendChild(FooterField("NUMPAGES"));

            // Brand and report date — one concatenated Run
            paragraph.AppendChild(BuildRun($"  |  {Brand}  |  {ToPersianDigits(FormatPersianDate(report.ReportDate))}", 18, false, false, COLOR_NOTRUN_FG));

            ftr.AppendChild(paragraph);
            footerPart.Footer = ftr;

            // Add footer reference to section
            string relationshipId = mainPart.GetIdOfPart(footerPart);
            // This also depends on AddSectionProperties having run first, because First() throws
            // on a body without SectionProperties.
            SectionProperties sectProps = mainPart.Document.Body.Elements<SectionProperties>().First();
            FooterReference footerReference = new FooterReference { Id = relationshipId, Type = HeaderFooterValues.Default };
            sectProps.PrependChild(footerReference);
        }

        /// <summary>
        /// Builds a simple field (e.g. PAGE, NUMPAGES) whose run uses the primary font,
        /// the muted footer color and a small size.
        /// </summary>
        private SimpleField FooterField(string instruction)
        {
            return new SimpleField(new Run(
                new RunProperties(
                    new RunFonts
                    {
                        Ascii = PrimaryFont,
                        HighAnsi = PrimaryFont,
                        ComplexScript = PrimaryFont
                    },
                    new Color { Val = COLOR_NOTRUN_FG },
                    new FontSize { Val = "18" },
                    new FontSizeComplexScript { Val = "18" },
                    new RightToLeftText()
                ),
                new Text("1") // placeholder for fldChar population
            ))
            {
                // MERGEFORMAT keeps this run's formatting on the field result after updates.
                Instruction = instruction + " \\* MERGEFORMAT"
            };
        }
        #endregion
    }
}
