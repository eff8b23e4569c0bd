/// <summary>
/// Enumerates lateral-load-resisting system types with explicit integer values grouped by family in
/// blocks of ten: concrete moment frames, steel moment frames, braced frames, shear walls, two
/// dual-system blocks, bearing walls, and Other at 99. Because every member has a fixed number,
/// anything that stores or compares these as integers depends on the values, not the declaration
/// order.
/// </summary>
public enum LateralSystemType
{
    ConcreteSpecialMomentFrame = 1,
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

    DualSpecialMomentFrameSpecialShearWall = 40,
    DualIntermediateMomentFrameSpecialShearWall = 42,
    DualIntermediateMomentFrameIntermediateShearWall = 44,

    DualSpecialMomentFrameSCBF = 50,
    DualSpecialMomentFrameEBF = 51,

    BearingWallConcreteSpecial = 60,
    BearingWallConcreteOrdinary = 61,
    BearingWallConcreteIntermediate = 62,

    Other = 99
}

/// <summary>
/// Values run contiguously from 0 to 4, but Other is 3 rather than the highest value, and
/// EccentricBraced at 4 stands apart from the combined EccentricOrBuckling group at 2.
/// </summary>
public enum PeriodFormulaGroup
{
    ConcreteMomentFrame = 0,
    SteelMomentFrame = 1,
    EccentricOrBuckling = 2,
    Other = 3,
    EccentricBraced = 4
}
