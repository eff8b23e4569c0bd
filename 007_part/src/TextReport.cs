/*
 * Writes the deflection check's text outputs. Open creates the folder and the report file, and
 * WriteHeader, WriteSettings and WriteSummary then append to that same writer in that order.
 * SaveChanges writes a separate changes file in a single call, using a list that starts empty from
 * NewChangesList. Both files are UTF-8 with a byte-order mark. The caller owns the writer Open
 * returns and must dispose it so the text is flushed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// گزارشِ متنیِ کنترلِ خیز (Deflection_Report.txt) و فهرستِ تغییرات (Deflection_Changes.txt).
/// </summary>
public static class TextReport
{
    public static StreamWriter Open(string folder)
    {
        // CreateDirectory does nothing when the folder already exists, so a rerun into the same
        // folder works.
        Directory.CreateDirectory(folder);
        // Append is false, so a new run overwrites any earlier report.
        return new StreamWriter(Path.Combine(folder, "Deflection_Report.txt"), false, new UTF8Encoding(true));
    }

    public static void WriteHeader(StreamWriter log)
    {
        log.WriteLine("گزارش کنترل خیز تیرها — مبحث ۹، جدول ۹-۱۱-۱");
        // The timestamp uses local time.
        log.WriteLine("تاریخ: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        log.WriteLine("===================");
    }

    public static void WriteSettings(StreamWriter log, DeflectionSettings s)
    {
        log.WriteLine("تکیه‌گاه ساده: " + s.SimpleSupports);
        log.WriteLine("پیوسته یکطرفه: " + s.ContinuousOneSide);
        log.WriteLine("پیوسته دوطرفه: " + s.ContinuousBothSides);
        log.WriteLine("طره: " + s.Cantilevers);
        log.WriteLine("اجازهٔ اصلاح: " + (s.ApplyChanges ? "بله" : "خیر"));
        // The seismic line is written only when seismic settings are present.
        if (s.Seismic != null) log.WriteLine(s.Seismic.Describe());
        log.WriteLine("fy میلگرد تیرها: " + s.RebarFy.ToString("F0") + " MPa، ضریب " + s.FyFactor.ToString("F3"));
        log.WriteLine("");
    }

    public static void WriteSummary(StreamWriter log, DeflectionCheckResponse r)
    {
        log.WriteLine("");
        log.WriteLine("===================");
        log.WriteLine("تیرهای خوانده‌شده: " + r.ProcessedBeams);
        log.WriteLine("تیرهای کنترل‌شده: " + r.CheckedBeams);
        log.WriteLine("تیرهای مردود: " + r.FailedBeams);
        log.WriteLine("تیرهای اصلاح‌شده: " + r.ChangedBeams);
    }

    public static List<string> NewChangesList()
    {
        return new List<string>();
    }

    public static void SaveChanges(string folder, List<string> changes, DeflectionCheckResponse r)
    {
        var lines = new List<string> { "فهرست تغییرات کنترل خیز", "مردود: " + r.FailedBeams + " · اصلاح‌شده: " + r.ChangedBeams, "" };
        // A null list writes only the three header lines.
        lines.AddRange(changes ?? new List<string>());
        // WriteAllLines replaces any existing changes file.
        File.WriteAllLines(Path.Combine(folder, "Deflection_Changes.txt"), lines, new UTF8Encoding(true));
    }
}
