/// <summary>
/// Holds a single public static counter, Analyses, open to any caller.
/// </summary>
public class Wall25Control
{
    public static int Analyses;
}
