/// <summary>
/// شمارندهٔ تحلیل\u200Cها.
/// </summary>
public static class DriftCounter
{
    /// <summary>
    /// This is a process-wide static counter; nothing here resets it.
    /// </summary>
    public static int Analyses;
}
