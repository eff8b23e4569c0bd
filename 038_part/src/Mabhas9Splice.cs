/*
 * Works out tension development lengths and lap-splice lengths for straight bars. The Psi helpers
 * and Ktr turn bar, coating, position and tie data into factors that DevelopmentLength combines.
 * ColumnDevelopmentLength derives the cover term cb and Ktr from column geometry before calling
 * it. TensionLapSplice then scales a development length by the lap class that ClassFor picks.
 */
using System;

public static class Mabhas9Splice
{
    public const double MinDevelopmentLength = 300;
    public const double MinLapSplice = 300;
    public const double MaxConfinementRatio = 2.5;
    public const double MaxSqrtFc = 8.3;
    public const double MaxPsiTimesPsiE = 1.7;

    public static double PsiT(bool horizontalBarWithConcreteBelow)
    {
        return horizontalBarWithConcreteBelow ? 1.3 : 1.0;
    }

    public static double PsiE(bool epoxyCoated, bool tightCoverOrSpacing)
    {
        if (!epoxyCoated) return 1.0;
        return tightCoverOrSpacing ? 1.5 : 1.2;
    }

    public static double PsiS(double barDiameter)
    {
        return barDiameter < 20 ? 0.8 : 1.0;
    }

    public static double PsiG(double fy)
    {
        return fy >= 500 ? 1.15 : 1.0;
    }

    /// <summary>
    /// Gives 0 when any input is zero or negative, so a column without ties gets no confinement
    /// credit.
    /// </summary>
    public static double Ktr(double transverseArea, double spacing, int barsAcrossPlane)
    {
        if (transverseArea <= 0 || spacing <= 0 || barsAcrossPlane <= 0) return 0;
        return 40.0 * transverseArea / (spacing * barsAcrossPlane);
    }

    public static double DevelopmentLength(double barDiameter, double fc, double fy,
        double cb, double ktr, double psiT, double psiE, double psiS, double psiG,
        double lambda = 1.0)
    {
        // A nonpositive lambda is reset to 1 so it cannot divide by zero. The confinement term is
        // capped at 2.5 and the coating product at 1.7. Example: db 20, fc 25, fy 400, cb 50, ktr
        // 0 and all factors 1 give sqrtFc 5 and confinement 2.5, so 1/2.5·(0.9·400/5)·20 = 576,
        // above the 300 floor.
        if (barDiameter <= 0 || fc <= 0 || fy <= 0) return 0;
        if (lambda <= 0) lambda = 1.0;
        double sqrtFc = Math.Min(Math.Sqrt(fc), MaxSqrtFc);
        double coating = Math.Min(psiT * psiE, MaxPsiTimesPsiE);
        double confinement = Math.Min((cb + ktr) / barDiameter, MaxConfinementRatio);
        // If cb + ktr is zero or negative, the function returns 0 instead of dividing by it.
        if (confinement <= 0) return 0;
        return Math.Max(coating * psiS * psiG / (lambda * confinement)
            * (0.9 * fy / sqrtFc) * barDiameter, MinDevelopmentLength);
    }

    public static double ColumnDevelopmentLength(double barDiameter, double tieDiameter,
        double tieSpacing, double cover, double barSpacingCenterToCenter, int barsAcrossPlane,
        double fc, double fy)
    {
        if (barDiameter <= 0) return 0;
        // cb is the smaller of the face distance and half the bar spacing. Example: cover 40, tie
        // 10, bar 20 give 60, and a spacing of 100 gives 50, so cb = 50. A spacing of zero or less
        // leaves only the face distance.
        double radialToFace = cover + tieDiameter + barDiameter / 2.0;
        double cb = barSpacingCenterToCenter > 0
            ? Math.Min(radialToFace, barSpacingCenterToCenter / 2.0)
            : radialToFace;
        // Two tie legs cross the splitting plane.
        double transverse = 2.0 * Math.PI * tieDiameter * tieDiameter / 4.0;
        // Example: a 10 tie gives 2·π·100/4 ≈ 157.1 of transverse area, and with a spacing of 100
        // and 3 bars Ktr = 40·157.1/300 ≈ 20.9.
        double ktr = Ktr(transverse, tieSpacing, barsAcrossPlane);
        return DevelopmentLength(barDiameter, fc, fy, cb, ktr,
            PsiT(false), PsiE(false, false), PsiS(barDiameter), PsiG(fy), 1.0);
    }

    public static double TensionLapSplice(double developmentLength, LapClass lapClass)
    {
        if (developmentLength <= 0) return 0;
        // Any class other than A uses 1.3. Example: 576 × 1.3 = 748.8, and the result is never
        // below 300.
        double factor = lapClass == LapClass.A ? 1.0 : 1.3;
        return Math.Max(developmentLength * factor, MinLapSplice);
    }

    /// <summary>
    /// Class A needs both the confirmed double area and at most half the bars spliced. Otherwise
    /// the class is B.
    /// </summary>
    public static LapClass ClassFor(double splicedFraction, bool twiceRequiredAreaConfirmed)
    {
        return twiceRequiredAreaConfirmed && splicedFraction <= 0.5 ? LapClass.A : LapClass.B;
    }

    public enum LapClass { A, B }
}
