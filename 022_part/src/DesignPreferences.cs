/*
 * Holds static state shared across calls for the concrete design settings. Apply records the
 * model's current design code and switches to ACI 318-19, falling back to ACI 318-14 when 19
 * cannot be set. It reads the pre-run joint shear phi once, then writes the new phi. Restore later
 * sets the recorded code back, but only if it differs from the code Apply made active.
 * ResolvePhiByFramingType picks the phi from the framing type for the caller to pass to Apply.
 * Because all fields are static, the caller resets OriginalPhi to NaN at the start of each run.
 */
using System;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// تنظیمات طراحی بتن
/// </summary>
public static class DesignPreferences
{
    public const double PhiJointShearSpecial = 0.85;
    public const double PhiJointShearIntermediate = 0.75;
    public const int JointShearPreferenceIndex = 15;   // Joint Shear (ACI 318-14 & -19)

    public const string Code19 = "ACI 318-19";
    public const string Code14 = "ACI 318-14";

    /// <summary>
    /// Set by Apply to the code it switched to; Restore compares it with OriginalCode.
    /// </summary>
    public static string ActiveCode = "ACI 318-19";   // کدی که واقعاً به مدل اعمال شد

    // مقدار φ برش چشمه‌ای که قبل از اجرای کنترل‌کننده در مدل تنظیم بود
    public static double OriginalPhi = double.NaN;
    public static string OriginalPhiCode = "";
    public const string PhiKey = "OriginalPhiJointShear";
    public const string PhiCodeKey = "OriginalPhiJointShearCode";

    // مقدار φ برش چشمهٔ پیش از اجرا را یک‌بار از مدل می‌خواند.
    private static void ReadOriginalPhi(
        ControlContext ctx, cSapModel sap, string code)
    {
        // The read is skipped when the context already has an input under PhiKey or a value was
        // read earlier in this run, so the first successful read wins.
        if (ctx.HasInput(PhiKey) || !double.IsNaN(OriginalPhi)) return;
        try
        {
            double original = 0;
            // The preference is read through the interface matching the code just set; any code
            // string other than Code19 uses ACI318_14.
            int ret = (code == Code19)
                ? sap.DesignConcrete.ACI318_19.GetPreference(JointShearPreferenceIndex, ref original)
                : sap.DesignConcrete.ACI318_14.GetPreference(JointShearPreferenceIndex, ref original);
            // On a non-zero return or an exception OriginalPhi stays NaN, and Finish then leaves
            // it out of the result.
            if (ret == 0)
            {
                OriginalPhi = original;
                OriginalPhiCode = code;
            }
        }
        catch { }
    }

    /// <summary>
    /// کد طراحی بتن را به کد پیش از اجرا برمی‌گرداند.
    /// </summary>
    public static void Restore(ControlContext ctx, cSapModel sap)
    {
        // Nothing is done when Apply never read a code or when the recorded code is the one Apply
        // made active.
        if (string.IsNullOrEmpty(OriginalCode) || OriginalCode == ActiveCode) return;
        try
        {
            int ret = sap.DesignConcrete.SetCode(OriginalCode);
            ctx.Log(ret == 0
                ? "کد طراحی بتن به حالت قبل برگشت: " + OriginalCode
                : "⚠ کد طراحی بتن به " + OriginalCode + " برنگشت (کد " + ret + ")");
        }
        catch (Exception ex)
        {
            ctx.Log("⚠ برگرداندن کد طراحی: " + ex.Message);
        }
    }

    /// <summary>
    /// Empty until Apply reads the model's code successfully; while empty, Restore does nothing.
    /// </summary>
    public static string OriginalCode = "";

    /// <summary>
    /// تعیین خودکار مقدار φ برش چشمه بر اساس نوع قاب تشخیص داده‌شده.
    /// ۰٫۸۵ برای قاب ویژه و ۰٫۷۵ برای بقیه.
    /// مقدار ورودی فرم برای این کنترل‌کننده نادیده گرفته می‌شود.
    /// </summary>
    public static double ResolvePhiByFramingType(
        ControlContext ctx, BorosheCheshmeState state, BorosheCheshmeSettings settings)
    {
        bool special = settings.IsSpecial;
        double phi = special ? PhiJointShearSpecial : PhiJointShearIntermediate;

        // The 1e-9 tolerance ignores floating-point noise. A form value of 0.8 with a special
        // frame gives phi 0.85, a log line and a report note; a form value of 0.85 passes
        // silently.
        if (Math.Abs(settings.PhiJointShear - phi) > 1e-9)
        {
            ctx.Log("φ برش چشمه از روی نوع قاب تعیین شد: " + phi +
                    " (" + (special ? "ویژه" : "متوسط") + ") — مقدار ورودی " +
                    settings.PhiJointShear + " نادیده گرفته شد.");
            state.Report.Line(
                "توجه: φ برش چشمه طبق نوع قاب برابر " + phi +
                " اعمال شد (مقدار ورودی " + settings.PhiJointShear + " نادیده گرفته شد).");
        }
        return phi;
    }
    
    public static void Apply(ControlContext ctx, cSapModel sap, BorosheCheshmeState state, double phiJointShear)
    {
        try
        {
            // ذخیرهٔ کد فعلی برای بازگردانی
            try
            {
                string current = "";
                if (sap.DesignConcrete.GetCode(ref current) == 0)
                    OriginalCode = current ?? "";
            }
            catch { }
            // ActiveCode is set before SetCode is tried and changes to Code14 only in the fallback
            // branch.
            ActiveCode = DesignPreferences.Code19;

            int ret = sap.DesignConcrete.SetCode(DesignPreferences.Code19);
            if (ret == 0)
            {
                // The original phi is read after the code switch but before SetPreference, so it
                // is the value the model held under this code before being overwritten.
                ReadOriginalPhi(ctx, sap, DesignPreferences.Code19);
                ret = sap.DesignConcrete.ACI318_19.SetPreference(
                    DesignPreferences.JointShearPreferenceIndex, phiJointShear);
            }
            else
            {
                // نسخه ایتبس ACI 318-19 را نمی‌شناسد؛ به ACI 318-14 برمی‌گردیم.
                ActiveCode = DesignPreferences.Code14;
                ctx.Log("⚠ این نسخهٔ ایتبس " + DesignPreferences.Code19 +
                        " را ندارد — " + DesignPreferences.Code14 + " به کار رفت. "
                        + "ظرفیتِ اتصال‌های بام (ستونِ بی‌ادامه) در 318-14 بیش از جدول ۹-۲۰-۲ "
                        + "مبحث نهم است؛ آن‌ها را دستی کنترل کنید.");
                state.Report.Line("⚠ این نسخهٔ ایتبس " + DesignPreferences.Code19 +
                        " را ندارد — " + DesignPreferences.Code14 + " به کار رفت. ظرفیتِ اتصال‌های بام "
                        + "(ستونِ بی‌ادامه) در 318-14 بیش از جدول ۹-۲۰-۲ مبحث نهم است؛ آن‌ها را دستی کنترل کنید.");
                // A failure to set ACI 318-14 is only logged; the preference is still written and
                // ret then reflects that write.
                if (sap.DesignConcrete.SetCode(DesignPreferences.Code14) != 0)
                    ctx.Log("خطا در تنظیم کد ACI 318-14");
                ReadOriginalPhi(ctx, sap, DesignPreferences.Code14);
                ret = sap.DesignConcrete.ACI318_14.SetPreference(
                    DesignPreferences.JointShearPreferenceIndex, phiJointShear);
            }
            
            ctx.Log("کد طراحی بتن: " + ActiveCode);
            state.Report.Line("کد طراحی بتن: " + ActiveCode);
            
            // Only the SetPreference result decides this message; a failure is logged but not
            // thrown, so the run continues.
            if (ret == 0)
            {
                state.Report.Line("Phi Joint Shear: " + phiJointShear);
                ctx.Log("Phi Joint Shear تنظیم شد: " + phiJointShear);
            }
            else
            {
                ctx.Log("⚠ Phi Joint Shear تنظیم نشد (کد " + ret + ")");
            }
        }
        catch (Exception ex)
        {
            // Any exception is rethrown wrapped with the inner exception kept, so the caller sees
            // it.
            throw new Exception("خطا در تنظیمات طراحی: " + ex.Message, ex);
        }
    }
}
