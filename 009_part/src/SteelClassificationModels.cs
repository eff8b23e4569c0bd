/*
 * These are the data shapes for the compactness check: a steel member read from the model, one
 * plate buckling check, and the full result of one member against one section. A result's pass
 * flags combine into OverallPassed.
 */
using System.Collections.Generic;

/// <summary>اطلاعات یک عضو فولادی استخراج‌شده از مدل.</summary>
public class SteelMemberInfo
{
    public string UniqueName { get; set; }
    public string Label { get; set; }
    public string Story { get; set; }
    public FrameRoleKind Role { get; set; }
    public string SectionName { get; set; }
    public double LengthMm { get; set; }
    public double MidX { get; set; }
    public double MidY { get; set; }
    public double MidZ { get; set; }
    /// <summary>بار محوری طراحی عضو Pu (نیوتن)</summary>
    public double PuN { get; set; }
}

/// <summary>یک بررسی پایداری موضعی (یک جزء صفحه).</summary>
public class LocalBucklingCheck
{
    public string Element { get; set; }
    public double Ratio { get; set; }
    public double LambdaP { get; set; }
    public double LambdaR { get; set; }
    public double SeismicLimit { get; set; }
    public double ActiveLimit { get; set; }
    /// <summary>مرجع بند مربوطه</summary>
    public string Clause { get; set; }

    /// <summary>
    /// A NaN active limit means no limit applies, so the check passes. The 1e-9 allowance lets a
    /// ratio equal to the limit, apart from rounding, pass.
    /// </summary>
    public bool Passed { get { return double.IsNaN(ActiveLimit) || Ratio <= ActiveLimit + 1e-9; } }
}

/// <summary>نتیجهٔ کامل بازرسی فشردگیِ یک عضو برای یک مقطع.</summary>
public class MemberCompactnessResult
{
    public SteelMemberInfo Member { get; set; }
    public SteelSectionInfo Section { get; set; }
    public double Ca { get; set; }
    public List<LocalBucklingCheck> Checks { get; set; }

    /// <summary>لاغری عضو</summary>
    public double Slenderness { get; set; }
    public double SlendernessLimit { get; set; }
    public bool SlendernessApplicable { get; set; }
    public bool SlendernessPassed { get; set; }

    public bool CompactnessPassed { get; set; }
    /// <summary>
    /// Compactness must always pass, while slenderness counts only when SlendernessApplicable is
    /// set.
    /// </summary>
    public bool OverallPassed { get { return CompactnessPassed && (!SlendernessApplicable || SlendernessPassed); } }
    public string GoverningReason { get; set; }

    /// <summary>
    /// A new result starts with an empty check list and the accepted reason text.
    /// </summary>
    public MemberCompactnessResult()
    {
        Checks = new List<LocalBucklingCheck>();
        GoverningReason = "قبول";
    }
}
