using System;
using System.IO;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// آماده‌سازیِ مدل: بازکردنِ قفل، نسخهٔ کاری در پوشهٔ خروجی و ذخیرهٔ نهایی.
/// </summary>
public static class ModelPreparation
{
    /// <summary>نامِ نسخهٔ کاری در پوشهٔ خروجی.</summary>
    public const string WorkingFileName = "Model_ColumnShear.EDB";

    public static void Unlock(ControlContext ctx, cSapModel sap)
    {
        if (sap.GetModelIsLocked())
        {
            sap.SetModelIsLocked(false);
            ctx.Log("🔓 قفل مدل باز شد");
        }
    }

    /// <summary>
    /// مدل را در پوشهٔ خروجی ذخیره می‌کند تا تغییرهای بعدی روی نسخهٔ کاری باشد، نه فایلِ کاربر.
    /// </summary>
    public static void SaveWorkingCopy(ControlContext ctx, cSapModel sap, ColumnShearResponse response)
    {
        response.OriginalModelPath = sap.GetModelFilename(true);
        string path = Path.Combine(ctx.OutputFolder, WorkingFileName);
        int ret = sap.File.Save(path);
        // بی نسخهٔ کاری هیچ تغییری روی مدل انجام نمی‌شود.
        if (ret != 0)
            throw new Exception("نسخهٔ کاری ذخیره نشد - کد: " + ret);
        response.WorkingModelPath = path;
        ctx.Log("💾 نسخهٔ کاری: " + path);
    }

    /// <summary>ذخیرهٔ نسخهٔ کاری با تغییرهای کنترل.</summary>
    public static void SaveFinal(ControlContext ctx, cSapModel sap, ColumnShearResponse response)
    {
        ctx.Log("💾 مرحله 7: ذخیرهٔ مدل...");
        int ret = sap.File.Save(response.WorkingModelPath);
        if (ret == 0)
        {
            ctx.Log("✅ مدل ذخیره شد: " + response.WorkingModelPath);
        }
        else
        {
            ctx.Log("⚠️ خطا در ذخیرهٔ مدل - کد: " + ret);
            response.Errors.Add("ذخیرهٔ مدل: کد " + ret);
        }
    }
}
