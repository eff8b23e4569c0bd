/*
 * Converts free-text importance group and site class entries into numeric codes, uses them with
 * spectral values to pick a category label and a factor, and estimates horizontal capacities in
 * newtons for a brace and for a moment-frame beam. ParseImportanceGroup and ParseSiteClass produce
 * the inputs to RequiredRho, which gets Fs and F1 through the shared Interp routine. The capacity
 * methods are independent, and nothing keeps state between calls.
 */
using System;

public static class SteelRhoMath
{
    public const double StrengthLossLimit = 0.33;
    public const double ExtremeTorsionLimit = 1.40;
    public const double CriticalStoryShearShare = 0.35;

    public static int ParseImportanceGroup(string text, out double ie)
    {
        // Null becomes empty, so unmatched or missing text falls through to group 3 with ie 1.00.
        // The checks run top to bottom, so text matching several groups gets the first match.
        string t = (text ?? "").Trim();
        if (t.Contains("\u06f1") || t.Contains("1.4") || t.Contains("\u062e\u06cc\u0644\u06cc \u0632\u06cc\u0627\u062f"))   { ie = 1.40; return 1; }
        if (t.Contains("\u06f2") || t.Contains("1.2") || t.Contains("\u0632\u06cc\u0627\u062f"))                             { ie = 1.20; return 2; }
        if (t.Contains("\u06f4") || t.Contains("0.8") || t.Contains("\u06a9\u0645"))                                         { ie = 0.80; return 4; }
        ie = 1.00; return 3;
    }

    public static int ParseSiteClass(string text)
    {
        // The appended space lets a numeral at the end of the text match its "X " pattern. Longer
        // numerals are tested before their prefixes, so "IV" returns 4 instead of matching "I".
        // Text matching nothing defaults to 3.
        string t = (text ?? "").Trim().ToUpperInvariant() + " ";
        if (t.StartsWith("VI") || t.Contains("VI "))  return 6;
        if (t.StartsWith("IV") || t.Contains("IV "))  return 4;
        if (t.StartsWith("III") || t.Contains("III "))return 3;
        if (t.StartsWith("II") || t.Contains("II "))  return 2;
        if (t.StartsWith("V") || t.Contains("V "))    return 5;
        if (t.StartsWith("I") || t.Contains("I "))    return 1;
        return 3;
    }

    public static double RequiredRho(int edition, int impGroup, double ie, double ss, double s1,
                                     int siteClass, out string sdc)
    {
        // Edition 4 returns 1.20 with a fixed label and skips the site factors entirely.
        if (edition == 4) { sdc = "\u0648\u06cc\u0631\u0627\u06cc\u0634 \u06f4"; return 1.20; }

        double fs = SiteFactorFs(siteClass, ss);
        double f1 = SiteFactorF1(siteClass, s1);
        // Example: class 4 with ss 0.5 gives Fs 1.4, so sms = 2/3 × 1.4 × 0.5 ≈ 0.467.
        double sms = (2.0 / 3.0) * fs * ss;
        double sm1 = (2.0 / 3.0) * f1 * s1;

        // SDC-3: Near-fault OR Group 1
        if (ie * s1 > 0.6 || impGroup == 1) { sdc = "SDC-3"; return 1.3; }
        // SDC-2: Group 2 OR SMS thresh OR SM1 thresh
        if (impGroup == 2 || ie * sms > 0.75 || ie * sm1 > 0.40) { sdc = "SDC-2"; return 1.2; }
        sdc = "SDC-1"; return 1.2;
    }

    private static double SiteFactorFs(int siteClass, double ss)
    {
        // Classes outside 1 to 5 fall to the default row, which repeats the class 3 values.
        double[] x  = { 0.25, 0.5, 0.75, 1.0, 1.25 };
        double[] y;
        switch (siteClass)
        {
            case 1: y = new[] { 0.8, 0.8, 0.8, 0.8, 0.8 }; break;
            case 2: y = new[] { 1.0, 1.0, 1.0, 1.0, 1.0 }; break;
            case 3: y = new[] { 1.2, 1.2, 1.1, 1.0, 1.0 }; break;
            case 4: y = new[] { 1.6, 1.4, 1.2, 1.1, 1.0 }; break;
            case 5: y = new[] { 2.5, 1.7, 1.2, 0.9, 0.9 }; break;
            default: y = new[] { 1.2, 1.2, 1.1, 1.0, 1.0 }; break;
        }
        return Interp(x, y, ss);
    }

    private static double SiteFactorF1(int siteClass, double s1)
    {
        double[] x  = { 0.1, 0.2, 0.3, 0.4, 0.5 };
        double[] y;
        switch (siteClass)
        {
            case 1: y = new[] { 0.8, 0.8, 0.8, 0.8, 0.8 }; break;
            case 2: y = new[] { 1.0, 1.0, 1.0, 1.0, 1.0 }; break;
            case 3: y = new[] { 1.7, 1.6, 1.5, 1.4, 1.3 }; break;
            case 4: y = new[] { 2.4, 2.0, 1.8, 1.6, 1.5 }; break;
            case 5: y = new[] { 3.5, 3.2, 2.8, 2.4, 2.4 }; break;
            default: y = new[] { 1.7, 1.6, 1.5, 1.4, 1.3 }; break;
        }
        return Interp(x, y, s1);
    }

    private static double Interp(double[] xs, double[] ys, double x)
    {
        // Values outside the table clamp to the end entries, and values inside are interpolated
        // linearly. Example: class 4 Fs at ss 0.6 gives 1.4 + (0.1 / 0.25) × (1.2 − 1.4) = 1.32.
        // The xs array must be ascending.
        if (x <= xs[0]) return ys[0];
        if (x >= xs[xs.Length - 1]) return ys[ys.Length - 1];
        for (int i = 0; i < xs.Length - 1; i++)
        {
            if (x >= xs[i] && x <= xs[i + 1])
                return ys[i] + (x - xs[i]) / (xs[i + 1] - xs[i]) * (ys[i + 1] - ys[i]);
        }
        return ys[ys.Length - 1];
    }

    public static double BraceHorizontalCapacityN(double areaMm2, double rMinMm, double lengthMm,
                                                  double cosTheta, double fyMPa, double eMPa)
    {
        // A nonpositive area or length, or a cosTheta of 0.05 or less, yields zero capacity.
        if (areaMm2 <= 0.0 || lengthMm <= 0.0 || cosTheta <= 0.05) return 0.0;
        double pyN = areaMm2 * fyMPa;
        // A nonpositive rMinMm sets the slenderness to 100. The squared term is floored at 1 so fe
        // never divides by zero.
        double kOverR = rMinMm > 0.0 ? lengthMm / rMinMm : 100.0;
        double fe = (Math.PI * Math.PI * eMPa) / Math.Max(kOverR * kOverR, 1.0);
        double ratio = fyMPa / fe;
        // Up to the 4.71·√(E/Fy) limit the exponential form applies; beyond it, 0.877·fe is used.
        double fcr = kOverR <= 4.71 * Math.Sqrt(eMPa / fyMPa)
                   ? Math.Pow(0.658, ratio) * fyMPa
                   : 0.877 * fe;
        double pcN = areaMm2 * fcr;
        // Averages the yield force and the buckling force, then projects the result onto the
        // horizontal with cosTheta.
        return 0.5 * (pyN + pcN) * cosTheta;
    }

    public static double MomentBeamShearCapacityN(double z33Mm3, double fyMPa, double storyHeightMm)
    {
        // Story heights of 100 mm or less give zero, which also avoids dividing by very small
        // heights.
        if (z33Mm3 <= 0.0 || storyHeightMm <= 100.0) return 0.0;
        double mp = z33Mm3 * fyMPa;     // z33 in mm3, fy in MPa -> mp in N*mm (MPa*mm3=N/mm^2*mm3=N*mm)
        return 2.0 * mp / storyHeightMm; // storyHeight in mm -> N; coupled beams have equal moments at both ends
    }
}
