/*
 * Lists concrete structural system kinds, graded by ductility, as consecutive integer values
 * starting at zero.
 */
namespace Etabs.Plugins.Ca
{
    public enum CaSfrsId
    {
        /// <summary>
        /// Later members count up from zero in declaration order (OtherConcreteSfrs is 14), so
        /// inserting or reordering members shifts every later value.
        /// </summary>
        DuctileMomentFrame = 0,
        ModeratelyDuctileMomentFrame,
        DuctileCoupledWall,
        ModeratelyDuctileCoupledWall,
        DuctilePartiallyCoupledWall,
        ModeratelyDuctilePartiallyCoupledWall,
        DuctileShearWall,
        ModeratelyDuctileShearWall,
        ConventionalMomentFrame,
        ConventionalShearWall,
        ConventionalTwoWaySlabWithoutBeams,
        TiltUpModeratelyDuctile,
        TiltUpLimitedDuctility,
        TiltUpConventional,
        OtherConcreteSfrs,
    }
}
