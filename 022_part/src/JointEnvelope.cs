/*
 * Exports the concrete joint envelope table for the active design code to a CSV through the ETABS
 * database tables, then reads that CSV back and collects the joints whose major or minor
 * joint-shear ratio exceeds its limit. TableName is rebuilt on every read from
 * DesignPreferences.ActiveCode, so Export and AnalyzeJSRatios name the same table only while the
 * active code is unchanged between them. Export turns any failure into a wrapped exception.
 * AnalyzeJSRatios returns an empty list for a missing file or a header-only file, and throws when
 * a required column is absent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// ارتباط ETABS برای برش چشمه ستون‌ها (Concrete Joint Envelope): خروجی و
/// خواندن نسبت‌های JS. نام جدول بر اساس آیین‌نامهٔ فعال
/// (DesignPreferences.ActiveCode) ساخته می‌شود.
/// </summary>
public static class JointEnvelope
{
    // نام جدول: «Concrete Joint Envelope - » + آیین‌نامهٔ فعال
    public static string TableName
    {
        get
        {
            return "Concrete Joint Envelope - " + DesignPreferences.ActiveCode;
        }
    }

    /// <summary>
    /// A non-zero return code is thrown inside the try and wrapped again by the catch, so the final
    /// message carries both Persian prefixes and the code.
    /// </summary>
    public static void Export(ControlContext ctx, cSapModel sap, BorosheCheshmeState state, string csvFilePath)
    {
        try
        {
            ctx.Log("استخراج نتایج Concrete Joint Envelope...");

            string[] fieldKeys = null;
            int tableVersion = 0;
            int result = sap.DatabaseTables.GetTableForDisplayCSVFile(TableName, ref fieldKeys, "", ref tableVersion, csvFilePath, ",");

            if (result == 0)
            {
                state.Report.Line("نتایج استخراج شد: " + Path.GetFileName(csvFilePath));
                ctx.Log("نتایج استخراج شد: " + csvFilePath);
            }
            else
            {
                throw new Exception("خطا در استخراج نتایج - کد: " + result);
            }
        }
        catch (Exception ex)
        {
            throw new Exception("خطا در استخراج نتایج: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Returns one key per out-of-spec row in the form "Story|Label|UniqueName|major|minor", with
    /// both ratios written in round-trip invariant format.
    /// </summary>
    public static List<string> AnalyzeJSRatios(ControlContext ctx, string csvFilePath, double majorRatioLimit, double minorRatioLimit)
    {
        List<string> jointsOutOfSpec = new List<string>();

        try
        {
            if (!File.Exists(csvFilePath))
            {
                ctx.Log("فایل CSV یافت نشد: " + csvFilePath);
                return jointsOutOfSpec;
            }

            string[] lines = File.ReadAllLines(csvFilePath);
            // An empty file or a file with only the header row yields no joints.
            if (lines.Length < 2) return jointsOutOfSpec;

            // نامِ ستون‌های نسبتِ JS بسته به نسخه و آیین‌نامه فرق می‌کند؛ چند نام
            // پذیرفته می‌شود. ستونی که پیدا نشود خطا است.
            string header = lines[0];
            string[] headers = header.Split(new[] { ',' });
            int colJSMajor = -1;
            int colJSMinor = -1;
            int colUniqueName = -1;
            int colStory = -1;
            int colLabel = -1;
            for (int n = 0; n < headers.Length; n++)
            {
                string h = CsvField.Clean(headers[n]);
                // For each ratio, the first matching header wins. The continue stops a ratio
                // column from also being tested against UniqueName, Story or Label.
                if (colJSMajor == -1 &&
                    (h == "JS Major Ratio" || h == "JtShrRatioMajor" || h == "JointShearMajor" ||
                     h.Replace(" ", "").Equals("JSMajorRatio", StringComparison.OrdinalIgnoreCase) ||
                     h.Replace(" ", "").Equals("JtShrRatioMajor", StringComparison.OrdinalIgnoreCase)))
                {
                    colJSMajor = n;
                    continue;
                }
                if (colJSMinor == -1 &&
                    (h == "JS Minor Ratio" || h == "JtShrRatioMinor" || h == "JointShearMinor" ||
                     h.Replace(" ", "").Equals("JSMinorRatio", StringComparison.OrdinalIgnoreCase) ||
                     h.Replace(" ", "").Equals("JtShrRatioMinor", StringComparison.OrdinalIgnoreCase)))
                {
                    colJSMinor = n;
                    continue;
                }
                // These three names must match exactly after CsvField.Clean. If one appears twice,
                // the later column index is kept.
                if (h == "UniqueName") colUniqueName = n;
                else if (h == "Story") colStory = n;
                else if (h == "Label") colLabel = n;
            }
            if (colJSMajor == -1 || colJSMinor == -1 || colUniqueName == -1 || colStory == -1 || colLabel == -1)
            {
                throw new Exception("ستون‌های لازم (Story، Label، UniqueName، نسبت‌های JS) در جدول «" + TableName +
                                    "» پیدا نشد — ستون‌های موجود: " + header);
            }

            for (int i = 1; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                string[] values = lines[i].Split(new[] { ',' });
                // Only the ratio indices are checked against the row length, so a short row is
                // skipped only when it lacks a ratio column.
                if (values.Length <= Math.Max(colJSMajor, colJSMinor)) continue;

                string storyValue = CsvField.Clean(values[colStory]);
                string uniqueNameValue = CsvField.Clean(values[colUniqueName]);
                string labelValue = CsvField.Clean(values[colLabel]);
                string jsMajorValue = CsvField.Clean(values[colJSMajor]);
                string jsMinorValue = CsvField.Clean(values[colJSMinor]);

                double jsMajor, jsMinor;
                // نسبت‌های JS در این CSV با نقطهٔ اعشار نوشته می‌شوند (Invariant) —
                // در فرهنگ fa-IR جداکنندهٔ اعشار «/» است و مقدار اشتباه خوانده می‌شود
                if (double.TryParse(jsMajorValue, NumberStyles.Float, CultureInfo.InvariantCulture, out jsMajor) &&
                    double.TryParse(jsMinorValue, NumberStyles.Float, CultureInfo.InvariantCulture, out jsMinor))
                {
                    // The comparison is strict. With both limits at 1.0, a row with major 1.02 and
                    // minor 0.80 is listed, but a row with major exactly 1.0 is not.
                    if (jsMajor > majorRatioLimit || jsMinor > minorRatioLimit)
                    {
                        string jointKey = storyValue + "|" + labelValue + "|" + uniqueNameValue + "|" + jsMajor.ToString("R", CultureInfo.InvariantCulture) + "|" + jsMinor.ToString("R", CultureInfo.InvariantCulture);
                        jointsOutOfSpec.Add(jointKey);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در تحلیل JS Ratios: " + ex.Message);
            // The missing-columns exception also passes through here, so it is logged and then
            // rethrown wrapped.
            throw new Exception("برش چشمه کنترل نشد: " + ex.Message, ex);
        }

        return jointsOutOfSpec;
    }
}
