/// <summary>
/// Five groups numbered 0 to 4 in declaration order, with EccentricBraced last at 4, after Other.
/// </summary>
public enum PeriodFormulaGroup
{
    ConcreteMomentFrame,
    SteelMomentFrame,
    EccentricOrBuckling,
    Other,
    EccentricBraced
}
