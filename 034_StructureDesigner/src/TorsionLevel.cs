/// <summary>
/// Three ordered levels, from None (0, the default) through Moderate (1) to Severe (2).
/// </summary>
public enum TorsionLevel
{
    None,
    Moderate,
    Severe
}
