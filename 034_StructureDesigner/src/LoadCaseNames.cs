using System;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// نامِ حالت‌های زلزله و دریفتِ مدل: از SeismicCases ِ خودِ مدل، وگرنه نام‌های پیش‌فرض.
/// </summary>
public class LoadCaseNames
{
    public string ExName = "EX", EyName = "EY";
    public string ExDriftName = "EXDRIFT", EyDriftName = "EYDRIFT";
    public string SpxDriftName = "SPXDRIFT", SpyDriftName = "SPYDRIFT";

    /// <summary>حالت‌های پیداشده در مدل؛ اگر مدل خوانده نشد null.</summary>
    public SeismicCases Detected;

    public static LoadCaseNames FromModel(ControlContext ctx)
    {
        LoadCaseNames n = new LoadCaseNames();
        try
        {
            cSapModel sap = (cSapModel)ctx.Etabs.SapModel;
            SeismicCases sc = SeismicCases.Detect(ctx, sap);
            n.Detected = sc;
            n.ExName = Or(sc.EX, n.ExName);
            n.EyName = Or(sc.EY, n.EyName);
            n.ExDriftName = Or(sc.EXD, n.ExDriftName);
            n.EyDriftName = Or(sc.EYD, n.EyDriftName);
            n.SpxDriftName = Or(sc.SPXD, n.SpxDriftName);
            n.SpyDriftName = Or(sc.SPYD, n.SpyDriftName);
        }
        catch (Exception ex) { ctx.Log("⚠️ حالت‌های زلزلهٔ مدل خوانده نشد: " + ex.Message); }
        return n;
    }

    /// <summary>آیا این نام یکی از حالت‌های زلزله یا دریفت است؟</summary>
    public bool Contains(string name)
    {
        return new[] { ExName, EyName, ExDriftName, EyDriftName, SpxDriftName, SpyDriftName }
            .Any(s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase));
    }

    private static string Or(string found, string fallback) { return string.IsNullOrEmpty(found) ? fallback : found; }
}
