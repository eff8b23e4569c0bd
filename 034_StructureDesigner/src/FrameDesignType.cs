/// <summary>
/// Classifies a frame member for design as a column, beam or brace, with Unknown as the default
/// zero value.
/// </summary>
public enum FrameDesignType
{
    Unknown,
    Column,
    Beam,
    Brace
}
