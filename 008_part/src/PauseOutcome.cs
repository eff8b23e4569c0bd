/// <summary>
/// Lists three outcome codes, 0 to 2: Designed, NoWindow and NoWalls.
/// </summary>
public enum PauseOutcome
{
    Designed = 0,
    NoWindow = 1,
    NoWalls = 2,
}
