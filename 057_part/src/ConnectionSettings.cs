using System;
using Etabs.Sdk;

/// <summary>
///  Connection settings loader for the advanced connection designer.
///
///  Reads the dialog values from the control context and promotes
///  them to strongly typed fields with derived parameters:
///
///   - Bolt grade -> Fnt (= 0.75 Fu) and Fnv (= 0.45 Fu)
///   - Slip-critical bolt design         -> enable slip-critical check
///   - Electrode grade -> Fexx ultimate weld strength (MPa)
///   - Plate steel grade -> Fy_plate and Fu_plate (MPa)
///   - Anchor steel grade, anchor type, base plate A2/A1
///   - Box-column splice type selection rule
///   - Seismic system, Omega0 and Ry
/// </summary>
public class ConnectionSettings
{
    // Standard plate thicknesses (mm) for stock material.
    public static readonly double[] StandardPlateThicknessesMm = new double[] { 6, 8, 10, 12, 15, 20, 25, 30, 35, 40, 45, 50, 60, 70, 80 };
    // Standard bolt diameters (mm).
    public static readonly double[] StandardBoltDiametersMm = new double[] { 16, 20, 22, 24, 27, 30 };
    // Standard anchor-rod diameters (mm).
    public static readonly double[] StandardAnchorDiametersMm = new double[] { 20, 24, 27, 30, 36, 42, 48 };
    // Standard weld leg-size (mm) for fillet welds.
    public static readonly double[] StandardWeldSizesMm = new double[] { 5, 6, 8, 10, 12, 14, 16, 18, 20 };

    // --- 1) Moment connection ---
    public string MomentConnType { get; set; }      // display string from dialog
    public string MomentConnCode { get; set; }      // "WFP" / "WUFW" / "BFP" / "RBS" / "EndPlate" / "ThroughDiaphragm"
    
    // --- 2) Simple connection ---
    public string SimpleConnType { get; set; }      // display string
    public string SimpleConnCode { get; set; }      // "SinglePlate" / "DoubleAngle" / "StiffenedSeated"
    public bool IsDoubleAngleSimple { get; set; }
    public bool IsStiffenedSeatedSimple { get; set; }

    // --- 3) Bolt grade ---
    public string BoltGrade { get; set; }             // e.g. "8.8 (A325)" or "10.9 (A490)"
    public string BoltGradeShort { get; set; }        // "8.8" or "10.9"
    public double BoltFuMPa { get; set; }             // ultimate tensile: 800 (8.8) or 1000 (10.9)
    public double BoltFntMPa { get; set; }            // nominal tensile = 0.75 Fu
    public double BoltFnvMPa { get; set; }            // nominal shear = 0.45 Fu
    
    // --- 4) Bolt design mode (bearing vs slip-critical) ---
    public string BoltDesignMode { get; set; }        // "Bearing Type" or "Slip-Critical"
    public bool IsSlipCritical { get; set; }          // true if Slip-Critical
    public double FrictionCoeffMu { get; set; }       // default 0.30 (0.20-0.60 range)

    // --- 5) Weld electrode ---
    public string ElectrodeGrade { get; set; }        // e.g. "E70xx (70 ksi)"
    public string ElectrodeShort { get; set; }        // "E70xx" or "E60xx"
    public double WeldFexxMPa { get; set; }           // ultimate weld-metal strength: 485 (E70xx) or 415 (E60xx)

    // --- 6) Plate steel grade ---
    public string PlateSteelGrade { get; set; }       // e.g. "A36 / ST37"
    public double PlateFyMPa { get; set; }            // Fy yield: 240 or 360
    public double PlateFuMPa { get; set; }            // Fu ultimate: 370 or 510
    
    // --- 7) Concrete strength ---
    public double ConcreteFcMPa { get; set; }         // f'c; default 25 MPa
    
    // --- 8) Anchor steel grade ---
    public string AnchorSteelGrade { get; set; }      // e.g. "A36 / ST37"
    public string AnchorGradeShort { get; set; }      // "A36/ST37" or "8.8" or "F1554-Gr55"
    public double AnchorFyMPa { get; set; }           // 240 (A36), 640 (8.8), 380 (F1554-Gr55)
    public double AnchorFuMPa { get; set; }           // 400 (A36), 800 (8.8), 517 (F1554-Gr55)
    
    // --- 9) Anchor bolt type ---
    public string AnchorBoltType { get; set; }        // "Headed" or "Hooked" 
    public bool IsHeadedAnchor { get; set; }          // derived
    
    // --- 10) Base plate sizing ---
    public double BasePlateA2OverA1 { get; set; }     // default 2.0, limited to 1.0-4.0
    
    // --- 11) Box splice type ---
    public string BoxSpliceType { get; set; }         // "CJP/PJP welded" or "Bolted with external plates"
    public bool IsExternalBoxSplicePlates { get; set; } // derived
    
    // --- 12) Seismic system ---
    public string SeismicSystem { get; set; }         // "SMF (Special Moment Frame)" / "IMF" / "OCBF" / etc.
    public bool IsSpecialSeismic { get; set; }        // derived = not intermediate / IMF / OCBF
    public double Omega0 { get; set; }                // default 3.0, limited to 4.0
    public double RyFactor { get; set; }              // default 1.2, limited to 2.0
    
    // --- Design scope ---
    public bool DesignMomentConnections { get; set; }
    public bool DesignSimpleConnections { get; set; }
    public bool DesignGussetPlates { get; set; }
    public bool DesignMidBraceSplice { get; set; }
    public bool DesignEbfBraceConnections { get; set; }
    public bool DesignBasePlates { get; set; }
    public bool DesignColumnSplices { get; set; }

    /// <summary>
    ///  Helper: pick the smallest standard plate thickness >= required value.
    /// </summary>
    public static double PickStandardPlate(double requiredMm, double minMm)
    {
        // minMm is a floor. A required size below it is raised before the table lookup.
        double target = Math.Max(requiredMm, minMm);
        for (int i = 0; i < StandardPlateThicknessesMm.Length; i++)
            if (StandardPlateThicknessesMm[i] >= target - 1e-6)
                return StandardPlateThicknessesMm[i];
        // Beyond 80 mm, the value rounds up to a multiple of 5, so 83 gives 85. The 1e-6 tolerance
        // lets 9.9999999 pick 10.
        return Math.Ceiling(target / 5.0) * 5.0;
    }

    /// <summary>
    ///  Helper: pick the smallest standard weld size >= required value (mm).
    /// </summary>
    public static double PickStandardWeld(double requiredMm, double minMm)
    {
        double target = Math.Max(requiredMm, minMm);
        for (int i = 0; i < StandardWeldSizesMm.Length; i++)
            if (StandardWeldSizesMm[i] >= target - 1e-6)
                return StandardWeldSizesMm[i];
        // Beyond 20 mm, the value rounds up to a multiple of 2, so 21 gives 22.
        return Math.Ceiling(target / 2.0) * 2.0;
    }

    /// <summary>
    ///  Minimum fillet-weld leg size governed by
    ///  the thinner of the two parts joined.
    /// </summary>
    public static double MinFilletWeldForThickness(double thinnerPartMm)
    {
        // Parts up to 12 mm take 5, up to 20 mm take 6, and thicker parts take 8.
        if (thinnerPartMm <= 6.0)   return 5.0;
        if (thinnerPartMm <= 12.0)  return 5.0;
        if (thinnerPartMm <= 20.0)  return 6.0;
        return 8.0;
    }

    /// <summary>
    ///  Round up to next multiple of the given step.
    /// </summary>
    public static double RoundUpTo(double value, double step)
    {
        // A zero or negative step returns the value unchanged instead of dividing by it.
        if (step <= 0) return value;
        return Math.Ceiling(value / step) * step;
    }

    // ============================================================
    //  Bolt shear/tension/slip-critical capacity helpers
    // ============================================================
    /// <summary>
    ///  Bolt pretension Tb = 0.70 Fu * As, where As is the tensile
    ///  stress area (mm^2) of the bolt size. Returns Tb in N.
    ///  For larger sizes As is approximated as 0.78 * pi d^2/4.
    /// </summary>
    public double GetBoltPretensionN(double diaMm)
    {
        double Tb;
        if (diaMm <= 16.5) Tb = 157.0 * 1.0;        // M16
        else if (diaMm <= 20.5) Tb = 245.0;         // M20
        else if (diaMm <= 22.5) Tb = 303.0;         // M22
        else if (diaMm <= 24.5) Tb = 353.0;         // M24
        else if (diaMm <= 27.5) Tb = 459.0;         // M27
        else if (diaMm <= 30.5) Tb = 561.0;         // M30
        else Tb = 0.78 * (Math.PI * diaMm * diaMm / 4.0);
        // Tb holds the tensile stress area As (mm^2) until here. For example, M20 grade 10.9 gives
        // 0.70 * 1000 * 245 = 171500 N. BoltFuMPa is 0 on an instance not built by FromForm, so
        // the result is 0.
        return 0.70 * BoltFuMPa * Tb;
    }

    /// <summary>
    ///  Slip-critical shear strength:
    ///    Rn_slip = mu * Du * hf * Tb * ns
    ///  Where:
    ///    mu = friction coefficient
    ///    Du = 1.13
    ///    hf = factor for fillers (1.0 no fillers)
    ///    ns = number of slip planes
    ///  Returns slip-critical shear capacity per bolt (N).
    /// </summary>
    public double GetBoltSlipCapacityN(double diaMm, int slipPlanes, double hf = 1.0)
    {
        double Du = 1.13;
        double mu = FrictionCoeffMu;
        double tb = GetBoltPretensionN(diaMm);
        // For example, M20 grade 10.9 with mu 0.30, one plane and hf 1.0 gives 1.13 * 0.30 *
        // 171500 = 58139 N.
        return Du * mu * hf * tb * slipPlanes;
    }

    /// <summary>
    ///  Bearing-type bolt shear: 0.75 * Fnv * Ab per shear plane.
    ///  Returns shear per bolt (N).
    /// </summary>
    public double GetBoltBearingShearCapacityN(double diaMm, int shearPlanes)
    {
        // Ab is the gross nominal area, not the stress area. For example, M20 grade 8.8 gives
        // 314.2 mm^2 * 360 * 0.75 = 84823 N per plane.
        double Ab = Math.PI * diaMm * diaMm / 4.0;
        return 0.75 * BoltFnvMPa * Ab * shearPlanes;
    }

    /// <summary>
    ///  Bolt design strength per bolt, accounting for slip-critical vs bearing.
    ///  Returns the lowest of bearing/slip-critical (so the connector picks the controlling).
    /// </summary>
    public double GetBoltEffectiveShearCapacityN(double diaMm, int planes, double hf = 1.0)
    {
        double bearing = GetBoltBearingShearCapacityN(diaMm, planes);
        // Bearing-type bolts skip the slip check, so hf is ignored here.
        if (!IsSlipCritical) return bearing;
        double slip = GetBoltSlipCapacityN(diaMm, planes, hf);
        return Math.Min(bearing, slip);
    }

    /// <summary>
    ///  Modified Fnt (tension) for combined shear and tension:
    ///    F'nt = 1.3 * Fnt - (Fnt/(0.75*Fnv)) * frv   <= Fnt, >= 0
    ///  Returns modified Fnt in MPa.
    /// </summary>
    public static double GetModifiedFntMPa(double fntMPa, double fnvMPa, double frvMPa)
    {
        // frvMPa = required shear stress per bolt (V / Ab)
        if (frvMPa <= 0) return fntMPa; // no shear, no modification
        // Max(..., 1.0) keeps the divisor positive when Fnv is zero or unset. For example, Fnt 750
        // and Fnv 450 give fnv0 = 337.5, and frv = 200 gives 975 - 444.4 = 530.6 MPa.
        double fnv0 = 0.75 * Math.Max(fnvMPa, 1.0);
        double fprime = 1.30 * fntMPa - (fntMPa / fnv0) * frvMPa;
        // The 1.3 factor can push F'nt above Fnt at low shear, so it is capped back to Fnt.
        if (fprime > fntMPa) fprime = fntMPa;
        // Heavy shear drives the formula negative, so it is floored at zero tension capacity.
        if (fprime < 0) fprime = 0;
        return fprime;
    }

    /// <summary>
    ///  Slip-critical reduction factor Ksc for bolts in combined shear+tension:
    ///    Ksc = 1 - (Tu / (1.13 * Tb)), limited to 0..1
    ///  Returns the factor.
    /// </summary>
    public double GetSlipTensionReductionKsc(double tuPerBoltN, double diaMm)
    {
        // Zero or compressive tension leaves slip capacity unreduced.
        if (tuPerBoltN <= 0) return 1.0;
        double tb = GetBoltPretensionN(diaMm);
        // The 1.0 floor avoids a division by zero when pretension is 0. For example, Tb = 171500 N
        // and Tu = 50000 N give 1 - 50000 / 193795 = 0.742.
        double ksc = 1.0 - tuPerBoltN / Math.Max(1.13 * tb, 1.0);
        return Math.Max(0.0, Math.Min(1.0, ksc));
    }

    /// <summary>
    ///  Build a strongly-typed settings object out of the dialog
    ///  control context for the per-type design methods to consume.
    /// </summary>
    public static ConnectionSettings FromForm(ControlContext ctx)
    {
        ConnectionSettings s = new ConnectionSettings();

        s.MomentConnType = ctx.GetText("MomentConnType", "ورق روسری و زیرسری جوشی (WFP)");
        // Upper-casing applies to the Latin codes only. The non-Latin label checks use the
        // original text.
        string m = (s.MomentConnType ?? "").ToUpperInvariant();
        // The first match wins, so the order sets priority. Text matching no rule falls back to
        // WFP.
        if (m.Contains("WUF") || s.MomentConnType.Contains("تمام\u200Cجوش") || s.MomentConnType.Contains("مستقیم")) s.MomentConnCode = "WUFW";
        else if (m.Contains("BFP") || (s.MomentConnType.Contains("روسری") && s.MomentConnType.Contains("پیچی"))) s.MomentConnCode = "BFP";
        else if (m.Contains("RBS") || s.MomentConnType.Contains("کاهش")) s.MomentConnCode = "RBS";
        else if (m.Contains("END") || s.MomentConnType.Contains("انتهایی")) s.MomentConnCode = "EndPlate";
        else if (m.Contains("DIAPHRAGM") || s.MomentConnType.Contains("دیافراگم")) s.MomentConnCode = "ThroughDiaphragm";
        else s.MomentConnCode = "WFP";

        s.SimpleConnType = ctx.GetText("SimpleConnType", "تک\u200Cورق برشی (Single-Plate Shear Tab)");
        string simp = s.SimpleConnType ?? "";
        // Seated is tested first. A label matching both seated and double-angle counts as
        // StiffenedSeated only.
        s.IsStiffenedSeatedSimple = (simp.Contains("لچکی") || simp.IndexOf("Seated", StringComparison.OrdinalIgnoreCase) >= 0);
        s.IsDoubleAngleSimple = !s.IsStiffenedSeatedSimple && (simp.Contains("نبشی") || simp.IndexOf("Double", StringComparison.OrdinalIgnoreCase) >= 0);
        s.SimpleConnCode = s.IsStiffenedSeatedSimple ? "StiffenedSeated"
                          : s.IsDoubleAngleSimple   ? "DoubleAngle"
                          : "SinglePlate";

        // --- Bolt grade ---
        s.BoltGrade = ctx.GetText("BoltGrade", "10.9 (A490)");
        // Anything not naming 8.8 or A325, including empty text, becomes grade 10.9.
        if ((s.BoltGrade ?? "").Contains("8.8") || (s.BoltGrade ?? "").IndexOf("A325", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            s.BoltGradeShort = "8.8";
            s.BoltFuMPa = 800.0;
        }
        else
        {
            s.BoltGradeShort = "10.9";
            s.BoltFuMPa = 1000.0;
        }
        s.BoltFntMPa = 0.75 * s.BoltFuMPa;  // tensile nominal
        // For example, grade 10.9 gives Fnt 750 and Fnv 450, and grade 8.8 gives 600 and 360.
        s.BoltFnvMPa = 0.45 * s.BoltFuMPa;  // shear nominal (threads included)

        // --- Bolt design mode ---
        s.BoltDesignMode = ctx.GetText("BoltDesignMode", "اتکایی (Bearing)");
        s.IsSlipCritical = (s.BoltDesignMode ?? "").Contains("اصطکاکی") ||
                            (s.BoltDesignMode ?? "").IndexOf("Slip", StringComparison.OrdinalIgnoreCase) >= 0;
        s.FrictionCoeffMu = ctx.GetNumber("FrictionCoeffMu", 0.30);
        // mu is clamped to 0.20-0.60, so 0.15 becomes 0.20 and 0.70 becomes 0.60.
        if (s.FrictionCoeffMu < 0.20) s.FrictionCoeffMu = 0.20;
        if (s.FrictionCoeffMu > 0.60) s.FrictionCoeffMu = 0.60;

        // --- Electrode ---
        s.ElectrodeGrade = ctx.GetText("ElectrodeGrade", "E70xx (Fexx=485 MPa)");
        // Any label containing "60" anywhere selects E60xx. The default label does not contain it.
        if ((s.ElectrodeGrade ?? "").Contains("60"))
        {
            s.ElectrodeShort = "E60xx";
            s.WeldFexxMPa = 415.0;
        }
        else
        {
            s.ElectrodeShort = "E70xx";
            s.WeldFexxMPa = 485.0;
        }

        // --- Plate steel grade ---
        s.PlateSteelGrade = ctx.GetText("PlateSteelGrade", "ST37 (Fy=240, Fu=370 MPa)");
        // Either "52" or "360" in the label selects the higher grade. Everything else, including
        // empty text, gets 240/370.
        if ((s.PlateSteelGrade ?? "").Contains("52") || (s.PlateSteelGrade ?? "").Contains("360"))
        {
            s.PlateFyMPa = 360.0;
            s.PlateFuMPa = 510.0;
        }
        else
        {
            s.PlateFyMPa = 240.0;
            s.PlateFuMPa = 370.0;
        }

        // --- Concrete strength ---
        s.ConcreteFcMPa = ctx.GetNumber("ConcreteFcMPa", 25.0);
        // A value below 15 resets to the 25 default rather than clamping to 15. A value above 60
        // is clamped to 60.
        if (s.ConcreteFcMPa < 15.0) s.ConcreteFcMPa = 25.0;
        if (s.ConcreteFcMPa > 60.0) s.ConcreteFcMPa = 60.0;

        // --- Anchor steel grade ---
        s.AnchorSteelGrade = ctx.GetText("AnchorSteelGrade", "A36 / ST37 (Fy=240, Fu=400 MPa)");
        string anch = s.AnchorSteelGrade ?? "";
        // 8.8 is tested before "55"/"380", so a label containing both resolves to 8.8.
        if (anch.Contains("8.8"))
        {
            s.AnchorGradeShort = "8.8";
            s.AnchorFyMPa = 640.0;
            s.AnchorFuMPa = 800.0;
        }
        else if (anch.Contains("55") || anch.Contains("380"))
        {
            s.AnchorGradeShort = "F1554-Gr55";
            s.AnchorFyMPa = 380.0;
            s.AnchorFuMPa = 517.0;
        }
        else
        {
            s.AnchorGradeShort = "A36/ST37";
            s.AnchorFyMPa = 240.0;
            s.AnchorFuMPa = 400.0;
        }

        // --- Anchor bolt type ---
        s.AnchorBoltType = ctx.GetText("AnchorBoltType", "عصایی (Hooked)");
        s.IsHeadedAnchor = (s.AnchorBoltType ?? "").Contains("صفحه\u200Cدار") ||
                            (s.AnchorBoltType ?? "").IndexOf("Headed", StringComparison.OrdinalIgnoreCase) >= 0;

        // --- Base plate ---
        s.BasePlateA2OverA1 = ctx.GetNumber("BasePlateA2OverA1", 2.0);
        // A2/A1 is clamped to 1.0-4.0.
        if (s.BasePlateA2OverA1 < 1.0) s.BasePlateA2OverA1 = 1.0;
        if (s.BasePlateA2OverA1 > 4.0) s.BasePlateA2OverA1 = 4.0;

        // --- Box column splice ---
        s.BoxSpliceType = ctx.GetText("BoxSpliceType", "جوشی با ورق پشت\u200Cبند (CJP/PJP)");
        s.IsExternalBoxSplicePlates = (s.BoxSpliceType ?? "").Contains("بیرونی") ||
                                        (s.BoxSpliceType ?? "").IndexOf("External", StringComparison.OrdinalIgnoreCase) >= 0;

        // --- Seismic system ---
        s.SeismicSystem = ctx.GetText("SeismicSystem", "ویژه (SMF / SCBF)");
        // The system counts as special unless the label names one of these three, so empty text
        // counts as special.
        s.IsSpecialSeismic = (s.SeismicSystem ?? "").IndexOf("متوسط", StringComparison.OrdinalIgnoreCase) < 0 &&
                              (s.SeismicSystem ?? "").IndexOf("IMF", StringComparison.OrdinalIgnoreCase) < 0 &&
                              (s.SeismicSystem ?? "").IndexOf("OCBF", StringComparison.OrdinalIgnoreCase) < 0;

        // --- Omega0 overstrength factor ---
        s.Omega0 = ctx.GetNumber("Omega0", 3.0);
        // A value below 1.5 resets to the 3.0 default rather than clamping. A value above 4.0 is
        // clamped.
        if (s.Omega0 < 1.5) s.Omega0 = 3.0;
        if (s.Omega0 > 4.0) s.Omega0 = 4.0;

        // --- Ry expected yield factor ---
        s.RyFactor = ctx.GetNumber("RyFactor", 1.20);
        // A value below 1.0 resets to the 1.2 default rather than clamping. A value above 2.0 is
        // clamped.
        if (s.RyFactor < 1.00) s.RyFactor = 1.20;
        if (s.RyFactor > 2.00) s.RyFactor = 2.00;

        // --- Design scope ---
        s.DesignMomentConnections = ctx.GetBool("DesignMomentConnections", true);
        s.DesignSimpleConnections = ctx.GetBool("DesignSimpleConnections", true);
        s.DesignGussetPlates = ctx.GetBool("DesignGussetPlates", true);
        s.DesignMidBraceSplice = ctx.GetBool("DesignMidBraceSplice", true);
        s.DesignEbfBraceConnections = ctx.GetBool("DesignEbfBraceConnections", true);
        s.DesignBasePlates = ctx.GetBool("DesignBasePlates", true);
        s.DesignColumnSplices = ctx.GetBool("DesignColumnSplices", true);

        // Each call builds a new instance, and every derived field is set from the dialog text
        // here.
        return s;
    }
}
