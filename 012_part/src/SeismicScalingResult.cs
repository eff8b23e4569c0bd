/*
 * Plain container of result values held in public fields with starting defaults and no methods of
 * its own.
 */
using System.Collections.Generic;
using ETABSv1;

public class SeismicScalingResult
{
    /// <summary>
    /// Ok starts false and Message empty, so a new instance reads as not succeeded until both are
    /// set.
    /// </summary>
    public bool Ok;
    public string Message = "";

    public double MaxRatioX;
    public double MaxRatioY;
    public double Vx;
    public double Vy;
    public double VdX;
    public double VdY;
    public double VxD;
    public double VyD;
    public double VdXD;
    public double VdYD;
    public double SDS;
    public double SD1;
    public double VdX2;
    public double VdY2;
    public double A;

    /// <summary>
    /// AjX and AjY start at 1.0, and their story names start empty.
    /// </summary>
    public double AjX = 1.0;
    public double AjY = 1.0;
    public string AjStoryX = "";
    public string AjStoryY = "";

    public List<AjStory> Stories = new List<AjStory>();

    public double FactorX = 1.0;
    public double FactorY = 1.0;

    /// <summary>
    /// NaN marks these as not set; test them with double.IsNaN, because NaN never equals itself.
    /// </summary>
    public double DriftFactorX = double.NaN;
    public double DriftFactorY = double.NaN;

    public double CurX = 1.0;
    public double CurY = 1.0;

    public List<string> SpectrumReplaced = new List<string>();
    public List<string> Notes = new List<string>();

    /// <summary>
    /// Edition defaults to 5 and Coefficient to 1.0, with an empty reason string.
    /// </summary>
    public int Edition = 5;
    public double Coefficient = 1.0;
    public string CoefficientWhy = "";

    /// <summary>
    /// Tir starts as NaN and TirStory starts empty.
    /// </summary>
    public double Tir = double.NaN;
    public string TirStory = "";
}
