/*
 * Lists the roles a frame member can take in the model.
 */
using ETABSv1;

namespace Eldafen.Steel.Spsw
{
    public enum FrameRole
    {
        Unknown,
        Column,
        Beam,
        Brace,
    }
}
