/*
 * Declares the brace layout kinds and frame member roles shared by code in this namespace.
 */
using Etabs.Sdk;

namespace Eldafen.Steel.Scbf
{
    // ----------------------------------------------------------------- configuration type
    public enum BraceConfig { SingleDiagonal, XBrace, ChevronV, ChevronInvertedV }

    public enum FrameRole { Unknown, Column, Beam, Brace }
}
