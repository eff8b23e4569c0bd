namespace ETABS.Core.Services
{
    /// <summary>
    /// Design/frame type.
    /// </summary>
    public enum FrameDesignType
    {
        /// <summary>
        /// Zero is the enum default, so unset values read as Unknown.
        /// </summary>
        Unknown = 0,
        Column = 1,
        Beam = 2,
        Brace = 3
    }
}
