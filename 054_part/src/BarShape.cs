/// <summary>The bent shape of one bar in the bar schedule.</summary>
public enum BarShape
{
    Straight,
    Hook,
    HookBoth,
    LBend,
    UBend,
    ClosedTie,
    Tie135,
    Cranked,
    UserDefined
}
