/*
 * Turns report content into right-to-left Word paragraphs, headings, images, divider lines and
 * page breaks, each appended to a document body. Body text goes through BuildPara, which splits it
 * into lines and builds each line with BuildRun. BuildRun uses HasPersian and HasLatin to pick the
 * font, size and text direction. RenderImage and AddHeading reuse BuildPara and then adjust its
 * properties. RenderImage shares the figure counter with the captions it writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ETABS.Models;

namespace ETABS.Reporting
{
    public partial class WordReportGenerator
    {
private void RenderImage(Body body, ImageContent i)
{
    // A missing file produces only an inline placeholder paragraph in the failure colour, and the
    // figure counter is left unchanged.
    if (!System.IO.File.Exists(i.ImagePath))
    {
        body.AppendChild(BuildPara(
            $"[تصویر یافت نشد: {i.ImagePath}]", 20, italic: true, color: COLOR_FAIL_FG));
        return;
    }
    try
    {
        _figureNumber++;
        // The image part is added to the main part of the document that owns this body, so the
        // body must already sit inside a Document; otherwise First throws and the catch below
        // writes the error paragraph.
        var mainPart = body.Ancestors<Document>().First().MainDocumentPart;
        var imagePart = mainPart.AddImagePart(GetImagePartType(i.ImagePath));
        using (var fs = new FileStream(i.ImagePath, FileMode.Open, FileAccess.Read))
            imagePart.FeedData(fs);
        string relId = mainPart.GetIdOfPart(imagePart);
        // 9525 EMU per pixel at 96 DPI: a width of 400 gives 3,810,000 EMU wide and 2,857,500 EMU
        // high, since the height is always forced to a 4:3 ratio of the width.
        long widthEmu  = i.Width * 9525L;
        long heightEmu = widthEmu * 3L / 4L;
        var drawing = BuildImageElement(relId, widthEmu, heightEmu);
        var imgRun = new Run(drawing);
        var imgPara = new Paragraph(
            new ParagraphProperties(new Justification { Val = JustificationValues.Center }), imgRun);
        body.AppendChild(imgPara);
        // The caption number is the prefix followed by the counter, and the whole label is
        // converted to Persian digits.
        if (!string.IsNullOrWhiteSpace(i.Caption))
        {
            body.AppendChild(BuildPara(
                $"شکل {ToPersianDigits(_tablePrefix + _figureNumber)}: {i.Caption}",
                20, italic: true, color: "1F4E79", alignment: JustificationValues.Center));
        }
    }
    catch (Exception ex)
    {
        body.AppendChild(BuildPara(
            $"[خطا در درج تصویر: {ex.Message}]", 20, italic: true, color: COLOR_FAIL_FG));
    }
}

// ══════════════════════════════════════════════════════════════════
// پاراگراف
// ══════════════════════════════════════════════════════════════════
private Paragraph BuildPara(string text, int fontSize = 24, bool bold = false,
    bool italic = false, string color = null,
    JustificationValues? alignment = null)
{
    var para = new Paragraph();

    // Spacing values are in twentieths of a point, so 60 and 120 give 3pt before and 6pt after. A
    // Line of 330 under Auto means 330/240, about 1.375 lines.
    var pProps = new ParagraphProperties(
        new BiDi(),                                          // RTL پاراگراف
        new SpacingBetweenLines
        {
            Before   = "60",
            After    = "120",
            Line     = "330",                                //  فاصله خطوط بهتر برای فارسی
            LineRule = LineSpacingRuleValues.Auto
        },
        new Justification
        {
            Val = alignment ?? JustificationValues.Both      // تراز دوطرفه به‌طور پیش‌فرض
        }
    );
    para.AppendChild(pProps);

    // هر خط متن یک run جداگانه است و بین آنها <w:br/> قرار می‌گیرد
    string[] lines = (text ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
    for (int li = 0; li < lines.Length; li++)
    {
        if (li > 0)                                          // قبل از خط دوم به بعد یک شکست خط
        {
            para.AppendChild(new Run(new Break()));
        }
        Run run = BuildRun(lines[li], fontSize, bold, italic, color);
        para.AppendChild(run);
    }

    return para;
}

/// <summary>
/// یک Run با فونت فارسی یا انگلیسی و جهت RTL برای متن غیرلاتین.
/// </summary>
private Run BuildRun(string text, int fontSize = 24, bool bold = false,
    bool italic = false, string color = null)
{
    // Replaces the heh-plus-hamza pair with its single precomposed character before the script
    // checks run.
    text = (text ?? "").Replace("هٔ", "ۀ");

    // متن بدون حروف فارسی و غیرخالی، لاتین حساب می‌شود
    bool isLatin = !HasPersian(text) && text.Trim().Length > 0;

    // ویرگول فارسی در متن مخلوط با علامت RLM احاطه می‌شود
    if (!isLatin && text.IndexOf('،') >= 0 && HasLatin(text))
        text = text.Replace("،", "\u200F،\u200F");

    string bidiLangFont = isLatin ? EnglishFont : PrimaryFont;
    // Sizes are half-points, and Latin text is shrunk by one point with a floor of 7pt: 24 becomes
    // 22, and 15 becomes 14.
    int fontSizeToUse = isLatin ? Math.Max(fontSize - 2, 14) : fontSize;
    RunProperties rPr = new RunProperties(
        new RunFonts { Ascii = bidiLangFont, HighAnsi = bidiLangFont, ComplexScript = bidiLangFont },
        new FontSize { Val = fontSizeToUse.ToString() },
        new FontSizeComplexScript { Val = fontSizeToUse.ToString() }
    );
    if (!isLatin)
        rPr.RightToLeftText = new RightToLeftText();
    if (bold)   { rPr.Bold = new Bold();     rPr.BoldComplexScript = new BoldComplexScript(); }
    if (italic) { rPr.Italic = new Italic(); rPr.ItalicComplexScript = new ItalicComplexScript(); }
    if (!string.IsNullOrEmpty(color)) rPr.Color = new Color { Val = color };

    var run = new Run();
    run.AppendChild(rPr);
    // Preserve keeps leading and trailing spaces, which Word would otherwise drop.
    var txt = new Text(text ?? "") { Space = SpaceProcessingModeValues.Preserve };
    run.AppendChild(txt);
    return run;
}

/// <summary>
/// Counts only ASCII letters and digits, so Latin letters with accents do not make text mixed.
/// </summary>
private static bool HasLatin(string s)
{
    var src = s ?? "";
    for (int i = 0; i < src.Length; i++)
    {
        char c = src[i];
        if (c < 0x80 && char.IsLetterOrDigit(c)) return true;  // فقط حروف و ارقام ASCII
    }
    return false;
}

/// <summary>
/// Covers the Arabic block and the presentation-form ranges, which include contextual glyph forms.
/// </summary>
private static bool HasPersian(string s)
{
    var src = s ?? "";
    for (int i = 0; i < src.Length; i++)
    {
        char c = src[i];
        if ((c >= 0x0600 && c <= 0x06FF) ||      // عرب
            (c >= 0xFB50 && c <= 0xFEFF))         // فورم‌های Presentation
            return true;
    }
    return false;
}

// ══════════════════════════════════════════════════════════════════
// عنوان‌ها
// ══════════════════════════════════════════════════════════════════
private static Paragraph KeepWithNext(Paragraph p)
{
    // KeepNext makes Word keep the heading on the same page as the paragraph after it, and it is
    // added at most once.
    var pp = p.GetFirstChild<ParagraphProperties>() ?? p.PrependChild(new ParagraphProperties());
    if (pp.GetFirstChild<KeepNext>() == null) pp.PrependChild(new KeepNext());
    return p;
}

private void AddHeading(Body body, string text, int level)
{
    // Levels 1 and 2 get 18pt and 15pt. Any other level, including 0 or negatives, gets 13pt.
    int size = level == 1 ? 36 : (level == 2 ? 30 : 26);
    string color = level == 1 ? "1F4E79" : COLOR_SECONDARY;
    var p = BuildPara(text, size, bold: true, color: color);

    var pProps = p.GetFirstChild<ParagraphProperties>();
    //  فاصله قبل از عنوان بیشتر از فاصله بعد از آن
    pProps.RemoveAllChildren<SpacingBetweenLines>();
    pProps.SpacingBetweenLines = new SpacingBetweenLines { Before = "360", After = "180" };

    // Outline levels are zero-based, so heading level 1 maps to 0.
    pProps.OutlineLevel = new OutlineLevel { Val = level - 1 }; //  قابل مشاهده در پنل ناوبری

    if (level == 1)
    {
        pProps.Shading = new Shading
        {
            Val = ShadingPatternValues.Clear,
            Fill = "D9E1F2"
        };
        // Border sizes are eighths of a point: the 24 on the right gives a 3pt accent bar, and the
        // top and bottom borders are 0.5pt.
        pProps.ParagraphBorders = new ParagraphBorders(
            new TopBorder   { Val = BorderValues.Single, Size = 4,  Color = "1F4E79", Space = 1 },
            new BottomBorder{ Val = BorderValues.Single, Size = 4,  Color = "1F4E79", Space = 1 },
            new RightBorder { Val = BorderValues.Single, Size = 24, Color = "1F4E79", Space = 8 }
        );
        pProps.Indentation = new Indentation { Right = "200" };
    }
    else if (level == 2)
    {
        pProps.ParagraphBorders = new ParagraphBorders(
            new BottomBorder { Val = BorderValues.Single, Size = 8, Color = COLOR_SECONDARY, Space = 4 }
        );
    }

    body.AppendChild(KeepWithNext(p));
}

private Paragraph BuildDividerLine()
{
    var para = new Paragraph();
    // An empty paragraph whose only content is a 1.5pt bottom border, drawn as a horizontal rule.
    var pProps = new ParagraphProperties(
        new ParagraphBorders(
            new BottomBorder { Val = BorderValues.Single, Size = 12, Color = COLOR_SECONDARY }
        )
    );
    para.AppendChild(pProps);
    return para;
}

private void AddPageBreak(Body body)
{
    var para = new Paragraph(new Run(new Break { Type = BreakValues.Page }));
    body.AppendChild(para);
}
    }
}
