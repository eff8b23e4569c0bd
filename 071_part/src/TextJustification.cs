/// <summary>ترازبندی افقی متن DXF (کد گروه 72).</summary>
public static class TextHorizontalJustification
{
    public const int Left = 0;
    public const int Center = 1;
}

/// <summary>ترازبندی قائم متن DXF (کد گروه 73).</summary>
public static class TextVerticalJustification
{
    public const int Middle = 2;
}
