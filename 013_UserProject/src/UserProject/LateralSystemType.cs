#pragma warning disable CS1591
#pragma warning disable CS0219
#pragma warning disable CS0162


namespace UserProject
{
    /// <summary>Global enumerations.</summary>
    public enum LateralSystemType
    {
        /// <summary>
        /// No member is 0, so default(LateralSystemType) or an unset field holds an unnamed value
        /// rather than any listed system.
        /// </summary>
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
        /// <summary>
        /// The dual band skips 41 and 43, so codes within a band are not contiguous.
        /// </summary>
        DualIntermediateMomentFrameSpecialShearWall = 42,
        DualIntermediateMomentFrameIntermediateShearWall = 44,
        DualSpecialMomentFrameSCBF = 50,
        DualSpecialMomentFrameEBF = 51,
        BearingWallConcreteSpecial = 60,
        BearingWallConcreteOrdinary = 61,
        BearingWallConcreteIntermediate = 62,
        Other = 99
    }
}
