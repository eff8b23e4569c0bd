/*
 * Finds one fundamental period for X and one for Y from ETABS's modal participating mass ratios.
 * AnalyzeFromModel exports that table to a CSV file in the working folder and passes the file to
 * AnalyzeFromCsvFile. That method parses the mode rows of the first load case, sets torsional
 * modes aside and gives each direction the mode with the largest mass share. A period of zero or
 * less, too few usable modes, or a mode that wins both directions leads to a skipped row, a
 * failure or a warning. LastWarnings is static and shared by all callers, and each CSV analysis
 * replaces it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using Etabs.Sdk;

// دورهٔ تناوبِ هر امتداد، پس از تحلیل از جدولِ Modal گرفته می‌شود.
public static class ModalPeriods
{
    public const string ModalTable = "Modal Participating Mass Ratios";

    // سهمِ جرمیِ کمتر از این در مودِ برگزیدهٔ یک امتداد، هشدار می‌گیرد.
    public const double WeakShare = 0.1;

    public static ModalPeriodResult AnalyzeFromModel(ControlContext ctx, ETABSv1.cSapModel sap, string workingDirectory)
    {
        var result = new ModalPeriodResult();
        try
        {
            string path = Path.Combine(workingDirectory, "Modal_Participating_Mass_Ratio.csv");
            string[] fields = null;
            int rows = 0;
            // The table is written straight to the CSV path; any nonzero return code ends with a
            // failed result and the code in the message.
            int ret = sap.DatabaseTables.GetTableForDisplayCSVFile(ModalTable, ref fields, "", ref rows, path, ",");
            if (ret != 0)
            {
                result.Success = false;
                result.ErrorMessage = "خطا در گرفتن خروجی Modal - کد: " + ret;
                ctx.Log(result.ErrorMessage);
                return result;
            }
            ctx.Log("خروجی Modal ذخیره شد: " + path);
            // The parsing is the same whether the file was just exported or already existed.
            return AnalyzeFromCsvFile(ctx, path);
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = "خطا در ModalPeriodAnalyzer: " + ex.Message;
            ctx.Log(result.ErrorMessage);
            return result;
        }
    }

    // هشدارهایِ این تحلیل؛ در آغازِ هر تحلیل پاک می‌شود.
    public static List<string> LastWarnings = new List<string>();

    public static ModalPeriodResult AnalyzeFromCsvFile(ControlContext ctx, string modalFilePath)
    {
        var result = new ModalPeriodResult();
        // A new list is assigned rather than the old one cleared, so a reference taken from an
        // earlier run keeps that run's warnings.
        LastWarnings = new List<string>();
        try
        {
            if (!File.Exists(modalFilePath))
            {
                result.Success = false;
                result.ErrorMessage = "فایل Modal وجود ندارد";
                ctx.Log(result.ErrorMessage);
                return result;
            }

            string[] lines = File.ReadAllLines(modalFilePath);
            // A header and at least one data row are needed.
            if (lines.Length < 2)
            {
                result.Success = false;
                result.ErrorMessage = "فایل Modal خالی است";
                ctx.Log(result.ErrorMessage);
                return result;
            }

            ctx.Log("تعداد سطرهای فایل Modal: " + (lines.Length - 1));
            var header = SeismicScaling.Split(lines[0]);

            // Looks up a column by header name and falls back to a fixed position when the name is
            // not found.
            Func<string, int, int> find = (name, fallback) =>
            {
                int i = SeismicScaling.Idx(header, name);
                return i >= 0 ? i : fallback;
            };

            // Case has no fallback: when it is missing, iCase stays negative and rows of all cases
            // are accepted.
            int iCase = SeismicScaling.Idx(header, "Case");
            int iMode = find("Mode", 1);
            int iPeriod = find("Period", 2);
            int iUX = find("UX", 3);
            int iUY = find("UY", 4);
            int iRX = find("RX", 9);
            int iRY = find("RY", 10);
            int iRZ = find("RZ", 11);
            // The highest column index used; shorter rows are logged and skipped.
            int need = Math.Max(iMode, Math.Max(iPeriod, Math.Max(iUX, Math.Max(iUY, Math.Max(iRX, Math.Max(iRY, iRZ))))));

            var modes = new List<ModalInfo>();
            string loadCase = null;
            for (int i = 1; i < lines.Length; i++)
            {
                var parts = SeismicScaling.Split(lines[i]);
                if (parts.Count <= need)
                {
                    ctx.Log("سطر " + i + " داده کامل ندارد");
                    continue;
                }

                // اگر سطرهای بیش از یک حالتِ بارِ مودال در فایل باشد، تنها نخستین حالت
                // پذیرفته می‌شود.
                if (iCase >= 0 && iCase < parts.Count)
                {
                    string lc = parts[iCase].Trim();
                    // The first case seen becomes the one kept, and rows of any other case are
                    // skipped without a log entry.
                    if (loadCase == null) loadCase = lc;
                    else if (!string.Equals(lc, loadCase, StringComparison.OrdinalIgnoreCase)) continue;
                }

                try
                {
                    // A cell that does not parse throws; the row is logged and skipped, and
                    // parsing goes on.
                    var info = new ModalInfo
                    {
                        Mode = parts[iMode].Trim(),
                        Period = double.Parse(parts[iPeriod], CultureInfo.InvariantCulture),
                        UX = double.Parse(parts[iUX], CultureInfo.InvariantCulture),
                        UY = double.Parse(parts[iUY], CultureInfo.InvariantCulture),
                        RX = double.Parse(parts[iRX], CultureInfo.InvariantCulture),
                        RY = double.Parse(parts[iRY], CultureInfo.InvariantCulture),
                        RZ = double.Parse(parts[iRZ], CultureInfo.InvariantCulture),
                        RowNumber = i,
                    };
                    // Modes with a zero or negative period are dropped without a log entry.
                    if (info.Period <= 0) continue;
                    modes.Add(info);
                    ctx.Log($"مود {info.Mode}: T={info.Period:F3}, UX={info.UX:0.000}, UY={info.UY:0.000}, RZ={info.RZ:0.000}{(info.IsTorsional ? " (پیچشی)" : "")}");
                }
                catch (Exception ex)
                {
                    ctx.Log($"خطا در پارس سطر {i}: {ex.Message}");
                }
            }

            // مودِ پیچشی (RZ بزرگ‌تر از UX و UY) در گرفتنِ دورهٔ امتدادها شمرده نمی‌شود.
            var valid = modes.Where(m => !m.IsTorsional && (m.UX > 0.001 || m.UY > 0.001)).ToList();
            foreach (var m in modes.Where(m => m.IsTorsional))
                ctx.Log($"مود {m.Mode} (T={m.Period:F3}) پیچشی است (RZ از UX و UY بیشتر) — کنار رفت");

            // اگر کمتر از دو مودِ معتبر ماند، همهٔ مودها با هشدار شمرده می‌شوند.
            if (valid.Count < 2)
            {
                // With fewer than two parsed modes there is nothing to fall back on, and the
                // result fails.
                if (modes.Count < 2)
                {
                    result.Success = false;
                    result.ErrorMessage = "تعداد مودهای معتبر کافی نیست: " + modes.Count;
                    ctx.Log(result.ErrorMessage);
                    return result;
                }
                Warn(ctx, "مودِ انتقالیِ کافی (غیرپیچشی) پیدا نشد؛ مودهای پیچشی هم در انتخابِ دورهٔ تناوب شمرده شدند.");
                valid = modes;
            }

            // Each direction takes the mode with its largest share, with ties going to the longer
            // period. For example, with (T=1.2, UX=0.70, UY=0.01) and (T=1.0, UX=0.02, UY=0.68), X
            // gets T=1.2 and Y gets T=1.0.
            ModalInfo tX = valid.OrderByDescending(m => m.UX).ThenByDescending(m => m.Period).First();
            ModalInfo tY = valid.OrderByDescending(m => m.UY).ThenByDescending(m => m.Period).First();

            if (tX == tY)
            {
                // یک مود بیشترین سهمِ هر دو امتداد را دارد: به امتدادِ با سهمِ بزرگ‌تر می‌رسد و
                // امتدادِ دیگر بهترین مودِ بعدی را می‌گیرد؛ هشدار داده می‌شود.
                bool xIsBig = tX.UX >= tY.UY;
                // valid always holds at least two distinct objects here, so First has at least one
                // mode left after tX is excluded.
                var big = valid.Where(m => m != tX).OrderByDescending(m => xIsBig ? m.UY : m.UX).ThenByDescending(m => m.Period).First();
                if (xIsBig) tY = big; else tX = big;
                Warn(ctx, "مودِ " + (xIsBig ? tX.Mode : tY.Mode) + " بیشترین سهمِ جرمیِ هر دو امتداد را دارد (UX = " + (xIsBig ? tX : tY).UX.ToString("0.00") + "، UY = " + (xIsBig ? tX : tY).UY.ToString("0.00") + ")؛ به امتدادِ " + (xIsBig ? "X" : "Y") + " داده شد و امتدادِ " + (xIsBig ? "Y" : "X") + " مودِ " + big.Mode + " را گرفت. دورهٔ تناوبِ دو امتداد را در مدل وارسی کنید.");
            }

            // سهمِ ناچیز در مودِ برگزیدهٔ هر امتداد هشدار می‌گیرد.
            if (tX.UX < WeakShare)
                Warn(ctx, "سهمِ جرمیِ امتدادِ X در مودِ انتخابی (" + tX.Mode + ") ناچیز است: UX = " + tX.UX.ToString("0.000") + " — T ِ X قابلِ اعتماد نیست.");
            if (tY.UY < WeakShare)
                Warn(ctx, "سهمِ جرمیِ امتدادِ Y در مودِ انتخابی (" + tY.Mode + ") ناچیز است: UY = " + tY.UY.ToString("0.000") + " — T ِ Y قابلِ اعتماد نیست.");

            // The periods are set only on success; a failed result leaves both at 0.
            result.PeriodX = tX.Period;
            result.PeriodY = tY.Period;
            ctx.Log($"تشخیص: X ← مود {tX.Mode} (T={tX.Period:F3}s، UX={tX.UX:0.000})؛ Y ← مود {tY.Mode} (T={tY.Period:F3}s، UY={tY.UY:0.000})");
            ctx.Log($"نتیجه نهایی: T(X)={result.PeriodX:F3}s, T(Y)={result.PeriodY:F3}s");
            result.Success = true;
            return result;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = "خطا در تحلیل فایل Modal: " + ex.Message;
            ctx.Log(result.ErrorMessage);
            return result;
        }
    }

    private sealed class ModalInfo
    {
        public string Mode { get; set; }
        public double Period { get; set; }
        public double UX { get; set; }
        public double UY { get; set; }
        public double RX { get; set; }
        public double RY { get; set; }
        public double RZ { get; set; }
        public int RowNumber { get; set; }
        /// <summary>
        /// A mode is torsional only when RZ is strictly larger than both UX and UY.
        /// </summary>
        public bool IsTorsional { get { return RZ > UX && RZ > UY; } }
    }

    // هشدار در LastWarnings نگه داشته و در گزارش نوشته می‌شود.
    private static void Warn(ControlContext ctx, string text)
    {
        // The stored text carries a longer prefix than the logged one, which names the drift
        // patterns' periods.
        LastWarnings.Add("⚠ دورهٔ تناوبِ الگوهای دریفت: " + text);
        ctx.Log("⚠ " + text);
    }
}

/// <summary>
/// Success tells the caller whether PeriodX and PeriodY hold values or whether ErrorMessage
/// explains why not.
/// </summary>
public class ModalPeriodResult
{
    public bool Success { get; set; }
    public string ErrorMessage { get; set; }
    public double PeriodX { get; set; }
    public double PeriodY { get; set; }
}
