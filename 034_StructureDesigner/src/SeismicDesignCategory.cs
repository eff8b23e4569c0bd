/// <summary>
/// Three categories numbered from 1, so the enum's default value 0 is not a named member.
/// </summary>
public enum SeismicDesignCategory
{
    Sdc1 = 1,
    Sdc2,
    Sdc3
}
