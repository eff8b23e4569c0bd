using System;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// برگرداندنِ φ برش چشمه به مقدارِ پیش از کنترلِ برش چشمه: گامِ پیشینِ بسته آن را با
/// OriginalPhiJointShear و OriginalPhiJointShearCode می‌دهد.
/// </summary>
public static class PhiRestore
{
    /// <summary>ردیفِ Joint Shear در ترجیحاتِ ACI 318-14 و 318-19.</summary>
    public const int JointShearPreference = 15;

    public static void Apply(ControlContext ctx, cSapModel sap)
    {
        // بی مقدارِ گامِ پیشین، φ ِ مدل دست نمی‌خورد.
        if (!ctx.HasInput("OriginalPhiJointShear")) return;
        double phi = ctx.InputNumber("OriginalPhiJointShear", 0);
        string code = ctx.InputText("OriginalPhiJointShearCode", "");
        try
        {
            if (string.IsNullOrEmpty(code)) sap.DesignConcrete.GetCode(ref code);
            int ret = (code ?? "").Contains("318-19")
                ? sap.DesignConcrete.ACI318_19.SetPreference(JointShearPreference, phi)
                : sap.DesignConcrete.ACI318_14.SetPreference(JointShearPreference, phi);
            ctx.Log(ret == 0
                ? "↩ φ برش چشمه به " + phi + " برگشت (" + code + ")"
                : "⚠ φ برش چشمه برنگشت (کد " + ret + ")");
        }
        catch (Exception ex)
        {
            ctx.Log("⚠ برگرداندنِ φ برش چشمه: " + ex.Message);
        }
    }
}
