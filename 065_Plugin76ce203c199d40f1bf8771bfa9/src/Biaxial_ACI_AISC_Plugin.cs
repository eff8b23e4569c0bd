using System;
using System.IO;
using System.Text;
using Etabs.Sdk;

public static class TextFiles
{
    /// <summary>ذخیره متن در فایل با مدیریت خطای ملایم.</summary>
    public static void Save(ControlContext ctx, string directory, string fileName, string content)
    {
        try
        {
            // A null or empty directory skips saving silently, without any log entry.
            if (string.IsNullOrEmpty(directory)) return;
            // Overwrites any existing file; null content writes an empty file.
            File.WriteAllText(
                System.IO.Path.Combine(directory, fileName),
                content ?? "",
                Encoding.UTF8);
        }
        catch (Exception ex)
        {
            // Failures are only logged, never rethrown, so a failed report does not stop the run.
            ctx.Log($"⚠ خطا در ذخیره فایل {fileName}: {ex.Message}");
        }
    }
}

/// <summary>خانواده‌های مقطع فولادی.</summary>
public enum SteelFamily
{
    Unknown = 0,   // ناشناخته
    IPE = 1,       // IPE
    IPB_HEB = 2,   // IPB/HEB
    BOX = 3,       // قوطی
    PG = 4,        // PG
    DblUNP = 5,    // 2×UNP
    DblIPE = 6,    // 2×IPE
    Pipe = 7,      // لوله
    DblAngle = 8,  // 2×نبشی
    OtherSteel = 9 // دیگر مقاطع فولادی
}

/// <summary>نقش عضو در سازه.</summary>
public enum SteelMemberRole
{
    Column = 0,   // ستون
    Beam = 1,     // تیر
    Brace = 2,    // مهاربند
    Other = 3     // دیگر
}
