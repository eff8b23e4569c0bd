using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// ماژول تغییر پارامترهای طراحی بتن تیر (Concrete Beam Reinforcing)
/// </summary>
public static class BeamReinforcingTable
{
    /// <summary>
    /// Must match the table name exactly, or the export fails with a non-zero code.
    /// </summary>
    public const string TableName = "Frame Section Property Definitions - Concrete Beam Reinforcing";

    /// <summary>
    /// تغییر parameters جدول تیر:
    /// - سطح آرماتور فوقی در هر دو انتها I و J
    /// - سطح آرماتور تحتی در هر دو انتها I و J
    /// </summary>
    public static void Modify(ControlContext ctx, cSapModel sap, ColumnShearResponse response)
    {
        try
        {
            string csvPath = Path.Combine(ctx.OutputFolder, "ConcreteBeamReinforcing.csv");
            int tableVersion = 0;

            cDatabaseTables db = sap.DatabaseTables;

            // دریافت و تنظیم موقت واحد به kN-m-C برای ثبت آرماتورها بر حسب m²
            // (در واحدهای Imperial مانند Kip-in سطح آرماتور در واحد in² ثبت می‌شود)
            eUnits originalUnits = sap.GetPresentUnits();
            ctx.Log($"📏 واحد جاری مدل: {originalUnits}");

            // Area cells are written as plain numbers in the present units, so kN-m-C makes the
            // later "1" mean 1 m². A failed switch is only logged, and the edit goes on in
            // whatever units are active.
            int unitsRet = sap.SetPresentUnits(eUnits.kN_m_C);
            if (unitsRet == 0)
            {
                ctx.Log("✅ واحد موقتاً به kN-m-C تغییر کرد (سطح آرماتور بر حسب متر مربع)");
            }
            else
            {
                ctx.Log($"⚠️ تغییر واحد ناموفق - کد: {unitsRet} — مقادیر ممکن است در واحد دیگری ثبت شوند");
            }

            // مرحله 1: خروجی جدول
            ctx.Log("📤 خروجی جدول Concrete Beam Reinforcing...");
            // tableVersion is filled here and must be passed back unchanged to
            // SetTableForEditingCSVFile.
            int ret = db.GetTableForEditingCSVFile(TableName, "", ref tableVersion, csvPath, ",");

            if (ret != 0)
                throw new Exception($"خطا در خروجی جدول - کد: {ret}");

            if (!File.Exists(csvPath))
                throw new Exception($"فایل CSV ایجاد نشد: {csvPath}");

            ctx.Log($"✅ جدول خروجی گرفته شد: {csvPath}");

            // مرحله 2: خواندن CSV
            string[] lines = File.ReadAllLines(csvPath, Encoding.UTF8);
            // With only a header or an empty file there are no rows to edit. Units are restored
            // before returning.
            if (lines.Length < 2)
            {
                ctx.Log("⚠️ جدول خالی است");
                sap.SetPresentUnits(originalUnits);
                return;
            }

            // Cells are split on every comma, so a field holding a comma would shift the column
            // positions.
            string[] headers = lines[0].Split(',');
            int topAreaIdx = FindColumn(headers, "Top I-End Area");
            int topAreaJdx = FindColumn(headers, "Top J-End Area");
            int botAreaIdx = FindColumn(headers, "Bottom I-End Area");
            int botAreaJdx = FindColumn(headers, "Bottom J-End Area");
            int nameIdx = FindColumn(headers, "Name");

            ctx.Log($"📍 ستون‌ها: Name={nameIdx}, TopI={topAreaIdx}, TopJ={topAreaJdx}, BotI={botAreaIdx}, BotJ={botAreaJdx}");

            // Name is optional and rows fall back to "Row{i}". All four area columns are required.
            if (topAreaIdx == -1 || topAreaJdx == -1 || botAreaIdx == -1 || botAreaJdx == -1)
                throw new Exception("ستون‌های مورد نیاز یافت نشد");

            // مرحله 3: تغییر داده‌ها
            List<string> newLines = new List<string> { lines[0] };  // header

            int rowsModified = 0;
            for (int i = 1; i < lines.Length; i++)
            {
                string[] parts = lines[i].Split(',');
                // A row too short to hold every area column is copied back unchanged and not
                // counted.
                if (parts.Length > Math.Max(Math.Max(topAreaIdx, topAreaJdx), Math.Max(botAreaIdx, botAreaJdx)))
                {
                    string beamName = (nameIdx >= 0 && parts.Length > nameIdx)
                        ? parts[nameIdx].Trim().Trim('"')
                        : $"Row{i}";

                    // سطح آرماتور فوقی و تحتی = ۱ متر مربع در هر دو انتها (در واحد kN-m-C)
                    parts[topAreaIdx] = "1";
                    parts[topAreaJdx] = "1";
                    parts[botAreaIdx] = "1";
                    parts[botAreaJdx] = "1";
                    // Every beam section row is set to the same value. Existing areas are not
                    // kept.
                    rowsModified++;

                    response.ModifiedBeamNames.Add(beamName);
                    ctx.Log($"   ✓ {beamName}: سطح آرماتور = 1 m² (در واحد kN-m-C)");
                }
                newLines.Add(string.Join(",", parts));
            }

            // This counts all data rows, skipped short rows included, so ModifiedBeams can be
            // lower.
            response.TotalBeams = lines.Length - 1;
            response.ModifiedBeams = rowsModified;
            ctx.Log($"✅ تعداد ردیف‌های تغییر یافته: {rowsModified}");

            // مرحله 4: نوشتن CSV
            File.WriteAllLines(csvPath, newLines.ToArray(), Encoding.UTF8);
            ctx.Log("✅ فایل CSV تغییر یافت");

            // مرحله 5: Import (با Apply موجود)
            ctx.Log("📥 Import و Apply جدول...");
            ret = db.SetTableForEditingCSVFile(TableName, ref tableVersion, csvPath, ",");

            if (ret != 0)
                throw new Exception($"خطا در SetTable - کد: {ret}");

            // Apply
            int fatal = 0, err = 0, warn = 0, info = 0;
            string output = "";
            // A zero return can still carry import errors. Those are only logged and do not abort.
            ret = db.ApplyEditedTables(true, ref fatal, ref err, ref warn, ref info, ref output);

            if (ret == 0)
            {
                ctx.Log("✅ جدول Apply شد");
                if (err > 0 || fatal > 0)
                {
                    ctx.Log($"⚠️ Errors: {err}, Fatal: {fatal}");
                    ctx.Log($"Log: {output}");
                }
            }
            else
                throw new Exception($"خطا در Apply - کد: {ret}");

            // بازگردانی واحد اصلی مدل
            try
            {
                sap.SetPresentUnits(originalUnits);
                ctx.Log($"↩️ واحد مدل به {originalUnits} بازگردانده شد");
            }
            catch
            {
                // نادیده گرفتن خطای بازگردانی واحد — حالت غیربحرانی
            }
        }
        catch (Exception ex)
        {
            ctx.Log($"❌ خطا در تغییر جدول: {ex.Message}");
            response.Errors.Add($"جدول: {ex.Message}");
            // The error is recorded in the response and then rethrown to the caller.
            throw;
        }
    }

    /// <summary>
    /// یافتن ستون در آرایه header
    /// </summary>
    private static int FindColumn(string[] headers, string columnName)
    {
        // Headers are compared after trimming quotes, ignoring case. The first match wins, and -1
        // means absent.
        for (int i = 0; i < headers.Length; i++)
        {
            string cleanHeader = headers[i].Trim().Trim('"');
            if (cleanHeader.Equals(columnName, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return -1;
    }
}
