/*
 * Names period formula groups as codes 0 to 4; the default value 0 is ConcreteMomentFrame.
 */
#pragma warning disable CS1591
#pragma warning disable CS0219
#pragma warning disable CS0162


namespace UserProject
{
    /// <summary>Global enumerations.</summary>
    public enum PeriodFormulaGroup
    {
        ConcreteMomentFrame = 0,
        SteelMomentFrame = 1,
        EccentricOrBuckling = 2,
        Other = 3,
        /// <summary>
        /// Value 4 follows Other.
        /// </summary>
        EccentricBraced = 4
    }
}
