// ===== Categories =====

/// <summary>
/// Categories used throughout the script
/// </summary>
public enum LateralSystemType
{
    // Code: MF = Moment frame, BF = Braced frame, SW = Shear wall, DS = Dual system
    // Detailing level SP = Special , IM = Intermediate, OR = Ordinary
    ConcreteSpecialMomentFrame = 1,
    /// <summary>
    /// Values are set explicitly and grouped in tens by family, so a new member can take a free
    /// number without shifting any existing value.
    /// </summary>
    ConcreteIntermediateMomentFrame = 2,
    ConcreteOrdinaryMomentFrame = 3,

    SteelSpecialMomentFrame = 10,
    SteelIntermediateMomentFrame = 11, 
    SteelOrdinaryMomentFrame = 12,

    SteelConcentricBraced = 20,
    SteelSpecialConcentricBraced = 21,
    SteelEccentricBraced = 22,
    SteelBucklingRestrainedBraced = 23, 
    ConcreteSpecialShearWall = 30,
    ConcreteOrdinaryShearWall = 31,
    ConcreteIntermediateShearWall = 32,

    /// <summary>
    /// Dual system numbers are not consecutive, so no member can be inferred from its neighbours'
    /// values.
    /// </summary>
    DualSpecialMomentFrameSpecialShearWall = 40,
    DualIntermediateMomentFrameSpecialShearWall = 42,
    DualIntermediateMomentFrameIntermediateShearWall = 44,
    DualSpecialMomentFrameSCBF = 50,
    DualSpecialMomentFrameEBF = 51,

    BearingWallConcreteSpecial = 60,
    BearingWallConcreteOrdinary = 61,
    BearingWallConcreteIntermediate = 62,
    /// <summary>
    /// Other sits at 99, above every family range.
    /// </summary>
    Other = 99
}

/// <summary>
/// Period calculation formula groups
/// </summary>
public enum PeriodFormulaGroup
{
    // ConcMF
    ConcreteMomentFrame,
    // SMF
    SteelMomentFrame,
    // Eccentric group
    EccentricOrBuckling,
    // Other
    Other,
    // EBF
    EccentricBraced
}
