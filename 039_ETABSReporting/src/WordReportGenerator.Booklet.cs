/*
 * Builds a Persian, right-to-left calculation booklet as a .docx file with the OpenXML SDK.
 * GenerateBooklet creates the package and installs default styles. It then appends the cover, a
 * TOC field, a results summary table and each chapter, followed by section properties, footer and
 * header, and saves. The table counter, figure counter and table prefix are instance fields reset
 * at the start of each booklet, so numbering runs continuously through one document. The helpers
 * format Persian dates and digits, clean file names, map image extensions and build inline picture
 * elements sized in EMU.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ETABS.Reporting.Booklet;
using Drawing = DocumentFormat.OpenXml.Drawing;
using Pictures = DocumentFormat.OpenXml.Drawing.Pictures;
using PicturesWP = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;

namespace ETABS.Reporting
{
    /// <summary>
    /// OpenXML SDK (2.x) Word Report Generator — tables, images, RTL Persian.
    /// </summary>
    public partial class WordReportGenerator
    {

        #region Styles

        /// <summary>
        /// Sets only document defaults, so every paragraph and run without its own formatting
        /// inherits them; it must run before content is added so the styles part exists when the
        /// document is saved.
        /// </summary>
        private void AddStylesPart(MainDocumentPart mainPart)
        {
            var stylePart = mainPart.AddNewPart<StyleDefinitionsPart>();
            var styles    = new Styles();

            styles.AppendChild(new DocDefaults(
                new RunPropertiesDefault(
                    new RunPropertiesBaseStyle(
                        new RunFonts
                        {
                            Ascii        = PrimaryFont,
                            HighAnsi     = PrimaryFont,
                            ComplexScript= PrimaryFont
                        },
                        new FontSize     { Val = "24" },   // 12pt
                        new FontSizeComplexScript { Val = "24" }
                    )
                ),
                new ParagraphPropertiesDefault(
                    new ParagraphPropertiesBaseStyle(
                        new BiDi(),
                        new SpacingBetweenLines
                        {
                            Before   = "60",
                            After    = "120",
                            Line     = "330",
                            LineRule = LineSpacingRuleValues.Auto
                        }
                    )
                )
            ));

            stylePart.Styles = styles;
        }

        #endregion

        #region Numbering

        private void AddNumberingPart(MainDocumentPart mainPart)
        {
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Null, empty or whitespace-only names become "Report". Otherwise each character that the
        /// platform rejects in file names is replaced with an underscore, then spaces too, so on
        /// Windows "Frame: A 1" becomes "Frame__A_1".
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "Report";
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name.Replace(' ', '_');
        }

        /// <summary>
        /// Only a name ending in ".fdb", compared case-insensitively, gets the SAFE label; any
        /// other name, including null, is labelled as an ETABS file.
        /// </summary>
        private static string ModelFileLabel(string fileName)
        {
            if (fileName != null && fileName.EndsWith(".fdb", StringComparison.OrdinalIgnoreCase))
                return "فایل SAFE";
            return "فایل ETABS";
        }

        /// <summary>Persian calendar date string (YYYY/MM/DD), falls back to Gregorian.</summary>
        private static string FormatPersianDate(DateTime dt)
        {
            // Month and day are zero-padded to two digits, while the year is not padded. A date
            // outside the PersianCalendar's supported range throws, and the catch then formats it
            // as a Gregorian date instead.
            try
            {
                var pc = new PersianCalendar();
                return $"{pc.GetYear(dt)}/{pc.GetMonth(dt):00}/{pc.GetDayOfMonth(dt):00}";
            }
            catch { return dt.ToString("yyyy/MM/dd"); }
        }

        /// <summary>Converts ASCII digits to Persian digits.</summary>
        private static string ToPersianDigits(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Only the ten ASCII digits are mapped; every other character passes through
            // unchanged, so "3.25" becomes "۳.۲۵". Null or empty input is returned as is.
            var persian = new Dictionary<char, char>
            {
                ['0']='۰', ['1']='۱', ['2']='۲', ['3']='۳', ['4']='۴',
                ['5']='۵', ['6']='۶', ['7']='۷', ['8']='۸', ['9']='۹'
            };
            var sb = new StringBuilder();
            foreach (char c in s)
                sb.Append(persian.TryGetValue(c, out char p) ? p : c);
            return sb.ToString();
        }

        private static ImagePartType GetImagePartType(string path)
        {
            // The extension is compared in lower case, so ".JPG" and ".jpeg" both map to Jpeg; an
            // unknown or missing extension falls back to Png.
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".png":  return ImagePartType.Png;
                case ".jpg":
                case ".jpeg": return ImagePartType.Jpeg;
                case ".bmp":  return ImagePartType.Bmp;
                case ".gif":  return ImagePartType.Gif;
                default:      return ImagePartType.Png;
            }
        }

        /// <summary>Builds an inline picture Drawing element.</summary>
        private static DocumentFormat.OpenXml.Wordprocessing.Drawing BuildImageElement(string relId, long widthEmu, long heightEmu)
        {
            // The inline drawing's Extent and the shape's Transform2D Extents both receive the
            // same width and height in EMU (914400 per inch), so the displayed size is exactly
            // what the caller passes. Blip.Embed must be the relationship id of an image part
            // already added to the document. Stretch with FillRectangle scales the picture to fill
            // that frame, and NoChangeAspect locks its proportions when resized in Word.
            var element = new DocumentFormat.OpenXml.Wordprocessing.Drawing(
                new PicturesWP.Inline(
                    new PicturesWP.Extent   { Cx = widthEmu, Cy = heightEmu },
                    new PicturesWP.EffectExtent
                    {
                        LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L
                    },
                    new PicturesWP.DocProperties { Id = 1U, Name = "Picture" },
                    new PicturesWP.NonVisualGraphicFrameDrawingProperties(
                        new Drawing.GraphicFrameLocks { NoChangeAspect = true }
                    ),
                    new Drawing.Graphic(
                        new Drawing.GraphicData(
                            new Pictures.Picture(
                                new Pictures.NonVisualPictureProperties(
                                    new Pictures.NonVisualDrawingProperties { Id = 0U, Name = "image.png" },
                                    new Pictures.NonVisualPictureDrawingProperties()
                                ),
                                new Pictures.BlipFill(
                                    new Drawing.Blip { Embed = relId, CompressionState = Drawing.BlipCompressionValues.Print },
                                    new Drawing.Stretch(new Drawing.FillRectangle())
                                ),
                                new Pictures.ShapeProperties(
                                    new Drawing.Transform2D(
                                        new Drawing.Offset { X = 0L, Y = 0L },
                                        new Drawing.Extents { Cx = widthEmu, Cy = heightEmu }
                                    ),
                                    new Drawing.PresetGeometry(new Drawing.AdjustValueList())
                                    { Preset = Drawing.ShapeTypeValues.Rectangle }
                                )
                            )
                        )
                        { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }
                    )
                )
                {
                    // Zero distances leave no wrap gap around the inline picture.
                    DistanceFromTop    = 0U,
                    DistanceFromBottom = 0U,
                    DistanceFromLeft   = 0U,
                    DistanceFromRight  = 0U
                }
            );
            return element;
        }

        #endregion

        #region Booklet generation (دفترچه محاسبات)

        /// <summary>
        /// سند دفترچهٔ محاسباتی را به‌صورت تجمیعی می‌سازد: جلد، فهرست مطالب، خلاصهٔ نتایج و سپس هر بخش
        /// (عنوان، بند، نتیجهٔ تحلیل، جدول‌ها و شکل‌ها). شمارهٔ جدول و شکل در سرتاسر سند پیوسته است. مسیر
        /// فایل را برمی‌گرداند.
        /// </summary>
        public string GenerateBooklet(CalcBooklet booklet, string outputFolder, string fileNameWithoutExt)
        {
            // Only booklet is checked for null. The output folder is created when missing and is
            // left as is when it already exists.
            if (booklet == null) throw new ArgumentNullException(nameof(booklet));
            Directory.CreateDirectory(outputFolder);
            string outputPath = Path.Combine(outputFolder, fileNameWithoutExt + ".docx");
            // These counters and the prefix persist on the instance, so resetting them here makes
            // a second booklet from the same generator restart at table and figure 1.
            _tableNumber = 0;
            _figureNumber = 0;
            _tablePrefix = "";

            // The using block disposes the package, which writes it to disk, before the path is
            // returned.
            using (var doc = WordprocessingDocument.Create(outputPath, WordprocessingDocumentType.Document))
            {
                var mainPart = doc.AddMainDocumentPart();
                mainPart.Document = new Document(new Body());
                AddStylesPart(mainPart);

                var body = mainPart.Document.Body;

                // The call order is the order of content in the body: cover, TOC page, summary,
                // then chapters in list order.
                AddBookletCover(body, booklet);
                AddToc(body);
                AddPageBreak(body);
                AddResultsSummary(body, booklet);

                foreach (var ch in booklet.Chapters)
                    AddChapter(body, ch);
                // Section properties are appended after all content because the body-level sectPr
                // must be the body's last child.
                AddSectionProperties(body);

                // A temporary StructuralReport carries only the title, project name and date that
                // the footer and header builders read.
                var meta = new StructuralReport
                {
                    ControlName = "دفترچهٔ محاسبات",
                    ProjectName = booklet.ProjectName,
                    ReportDate = booklet.Date
                };
                AddFooter(mainPart, meta);
                AddHeader(mainPart, meta);
                mainPart.Document.Save();
            }
            return outputPath;
        }

        /// <summary>جلد دفترچه: عنوان، پروژه، اطلاعات پایه و نشان استاندارد.</summary>
        private void AddBookletCover(Body body, CalcBooklet b)
        {
            // Empty paragraphs act as vertical spacing to push the title down the cover page.
            for (int i = 0; i < 3; i++) body.AppendChild(new Paragraph());
            body.AppendChild(BuildPara("دفترچهٔ محاسباتِ سازه", 48, true, false, "1F4E79", JustificationValues.Center));
            body.AppendChild(BuildDividerLine());
            if (!string.IsNullOrWhiteSpace(b.ProjectName))
                body.AppendChild(BuildPara(b.ProjectName, 36, true, false, COLOR_SECONDARY, JustificationValues.Center));
            body.AppendChild(BuildPara("بر پایهٔ مبحث ششم و نهم مقررات ملی ساختمان و استاندارد ۲۸۰۰ (ویرایش پنجم)", 24, false, false, COLOR_SECONDARY, JustificationValues.Center));
            for (int i = 0; i < 2; i++) body.AppendChild(new Paragraph());

            // The list constructor copies CoverInfo, so the rows added below do not change the
            // booklet's own list. The model-file row appears only when a file is set, a blank
            // engineer shows a dotted fill-in line, and the date is shown in the Persian calendar.
            var info = new List<KeyValueItem>(b.CoverInfo);
            if (!string.IsNullOrWhiteSpace(b.ModelFile))
                info.Add(new KeyValueItem(ModelFileLabel(b.ModelFile), b.ModelFile));
            info.Add(new KeyValueItem("مهندس محاسب", string.IsNullOrWhiteSpace(b.Engineer) ? "................................" : b.Engineer));
            info.Add(new KeyValueItem("تاریخ تهیه", FormatPersianDate(b.Date)));
            body.AppendChild(BuildKeyValueTable(info, true, 7000));

            for (int i = 0; i < 3; i++) body.AppendChild(new Paragraph());
            body.AppendChild(BuildPara("امضای مهندس محاسب:                                   مهر نظام مهندسی:", 22, false, false, COLOR_NOTRUN_FG, JustificationValues.Center));
        }

        /// <summary>فهرست مطالب با فیلد TOC (صفحاتش پس از «به\u200Cروزرسانی فیلدها» در Word پر می\u200Cشود).</summary>
        private void AddToc(Body body)
        {
            var tocHeading = BuildPara("فهرست مطالب", 36, true, false, "1F4E79", JustificationValues.Center);
            // PageBreakBefore is put at the front of the paragraph properties, where the schema
            // order places it ahead of bidi, spacing and justification, and it starts the TOC on a
            // new page.
            tocHeading.ParagraphProperties.PrependChild(new PageBreakBefore());
            body.AppendChild(tocHeading);

            var par = new Paragraph(
                new ParagraphProperties(new BiDi()),
                new Run(new FieldChar { FieldCharType = FieldCharValues.Begin, Dirty = true }),
                new Run(new FieldCode(" TOC \\o \"1-2\" \\h \\z \\u ") { Space = SpaceProcessingModeValues.Preserve }),
                new Run(new FieldChar { FieldCharType = FieldCharValues.Separate }),
                BuildRun("فهرست مطالب هنگامِ ساختِ PDF پر می\u200Cشود. در Word: کلیک روی همین\u200Cجا و کلیدِ F9.",
                         22, false, true, "808080"),
                new Run(new FieldChar { FieldCharType = FieldCharValues.End }));
            body.AppendChild(par);
        }

        /// <summary>خلاصهٔ نتایج با اشاره به شمارهٔ بخش (فقط مواردی که درگیر در این مرحله‌اند).</summary>
        private void AddResultsSummary(Body body, CalcBooklet b)
        {
            AddHeading(body, "خلاصهٔ نتایج", 1);
            body.AppendChild(BuildPara("وضعیتِ هر کنترل در یک نگاه. عددها و جدول\u200Cهای دفترچه همان خروجیِ کنترل\u200Cها روی مدلِ نهایی است و جزئیاتِ هر ردیف در بخشِ هم\u200Cشماره آمده است. «اجرا نشده» یعنی آن کنترل هنوز روی این مدل اجرا نشده و بخشش در دفترچه جای\u200Cخالی است.", 22, false, false));
            // Five column widths pair with the five headers added next.
            var sum = new TableContent { Caption = "وضعیتِ کنترل\u200Cها", ColumnWidths = new int[] { 1, 4, 3, 2, 6 } };
            sum.Headers.AddRange(new[] { "بخش", "عنوان", "مرجع", "وضعیت", "نتیجه" });
            // Rows follow chapter order and, within a chapter, section order; sections not flagged
            // InSummary are skipped. The section number is shown in Persian digits, null clauses
            // become empty, and the headline goes through Shorten with a limit of 160.
            foreach (var ch in b.Chapters)
                foreach (var s in ch.Sections.Where(x => x.InSummary))
                {
                    sum.Rows.Add(new List<TableCell>
                    {
                        new TableCell(ToPersianDigits(s.Number)),
                        new TableCell(s.Title),
                        new TableCell(s.Clauses ?? ""),
                        StateCell(s.State),
                        new TableCell(Shorten(s.Headline, 160))
                    });
                }
            // The summary table is rendered with an empty _tablePrefix, so it does not carry any
            // chapter's prefix.
            _tablePrefix = "";
            RenderTable(body, sum);
        }

        /// <summary>
        /// Only Pass, Warning and Fail carry a CellStatus; NotRun and NotApplicable get plain text,
        /// and any other enum value shows a dash.
        /// </summary>
        private static TableCell StateCell(SectionState s)
        {
            switch (s)
            {
                case SectionState.Pass: return new TableCell("قبول", CellStatus.Pass);
                case SectionState.Warning: return new TableCell("با نکته", CellStatus.Warning);
                case SectionState.Fail: return new TableCell("نیاز به اصلاح", CellStatus.Fail);
                case SectionState.NotRun: return new TableCell("اجرا نشده");
                case SectionState.NotApplicable: return new TableCell("موضوعیت ندارد");
                default: return new TableCell("—");
            }
        }

        #endregion
    }
}
