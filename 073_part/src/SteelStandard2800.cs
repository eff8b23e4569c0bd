/*
 * Holds per-system seismic coefficients for two code editions, along with the input and output
 * records of a seismic calculation.
 */
using System;

public class SteelSystemSpec
{
    public SteelLateralSystem Type;
    public string PersianName;
    public double RuV5, Omega0V5, CdV5;
    public double RuV4, Omega0V4, CdV4;
    public bool IsMomentResisting;
    public bool HasBracing;
    public bool IsDual;
    public bool IsEbf;
    public bool IsScbfOrOcbf;

    /// <summary>
    /// Edition 4 selects the V4 coefficients; any other edition number, including the default 5,
    /// selects the V5 ones.
    /// </summary>
    public double Ru(int ed) { return ed == 4 ? RuV4 : RuV5; }
    public double Omega0(int ed) { return ed == 4 ? Omega0V4 : Omega0V5; }
    public double Cd(int ed) { return ed == 4 ? CdV4 : CdV5; }
}

public class SteelSeismicParams
{
    public SteelLateralSystem SystemX, SystemY;
    public bool HasInfillX, HasInfillY;
    public int Edition = 5;
    public int ImportanceGroup = 3;
    public double Ie = 1.0;
    public double Ss = 1.0, S1 = 0.40;
    public int SiteClass = 3;
    public int HazardZone = 1;
    public double DesignA = 0.35;
    public bool IrregularBuilding = true;
}

public class SteelSeismicResult
{
    public int Edition;
    public double Fs, F1, SMS, SM1, SDS, SD1, T0, Ts, TL;
    public double TaX, TaY, RuX, RuY, Omega0X, Omega0Y, CdX, CdY;
    public double CX, CY, KX, KY, CDriftX, CDriftY;
    public double EvFactor;
    public double RhoX, RhoY;
    public double[] SpecT, SpecSa;
}
