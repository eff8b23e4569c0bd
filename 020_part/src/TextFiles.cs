using Etabs.Sdk;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

public static class TextFiles
{
    /// <summary>
    /// ذخیره اطلاعات در فایل متنی
    /// </summary>
    /// <param name="ctx">کانتکست ETABS</param>
    /// <param name="directory">مسیر پوشه</param>
    /// <param name="fileName">نام فایل</param>
    /// <param name="content">محتوای فایل</param>
    public static void Save(ControlContext ctx, string directory, string fileName, string content)
    {
        // Any failure, such as a missing folder, an invalid name or denied access, is only written
        // to the host log and not rethrown, so the caller cannot tell whether the file was saved.
        try
        {
            string filePath = Path.Combine(directory, fileName);
            // Encoding.UTF8 keeps the Persian headers readable, writes a byte-order mark, and
            // replaces any existing file with the same name.
            File.WriteAllText(filePath, content, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در ذخیره فایل " + fileName + ": " + ex.Message);
        }
    }

    /// <summary>
    /// فرمت کردن لیست ستون‌ها برای نمایش در فایل متنی
    /// </summary>
    /// <param name="columns">لیست ستون‌ها</param>
    /// <returns>متن فرمت شده</returns>
    public static string FormatColumnsList(List<ColumnInfoData> columns)
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("نام ستون | سکشن | طبقه | شماره طبقه");
        sb.AppendLine("----------------------------------------");
        
        // An empty list yields only the header and separator lines.
        foreach (var col in columns)
        {
            // Null fields are printed as empty text.
            sb.AppendLine(string.Format("{0} | {1} | {2} | {3}", col.Name, col.Section, col.Story, col.StoryNumber));
        }
        
        return sb.ToString();
    }

    /// <summary>
    /// فرمت کردن لیست مقاطع برای نمایش در فایل متنی
    /// </summary>
    /// <param name="sections">لیست مقاطع</param>
    /// <returns>متن فرمت شده</returns>
    public static string FormatSectionsList(List<ColumnSectionData> sections)
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("نام مقطع | عرض | عمق | سایز میلگرد | تعداد میلگرد");
        sb.AppendLine("--------------------------------------------------");
        
        foreach (var section in sections)
        {
            sb.AppendLine(string.Format("{0} | {1} | {2} | {3} | {4}", 
                section.Name, section.Width, section.Depth, section.RebarSize, section.RebarCount));
        }
        
        return sb.ToString();
    }
}
