/// <summary>
/// Lists kinds of lateral force-resisting system with explicit numeric codes grouped by tens.
/// Concrete moment frames are 1–3, steel moment frames 10–12 and braced frames 20–23. Shear walls
/// are 30–32, dual systems 40–51 and bearing walls 60–62, with Other at 99. The default value 0 is
/// not a named member.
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
