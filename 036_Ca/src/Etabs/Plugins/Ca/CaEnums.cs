namespace Etabs.Plugins.Ca
{
    /// <summary>NBCC seismic category SC1–SC4 (Table 4.1.8.4.B).</summary>
    public enum CaSeismicCategory
    {
        /// <summary>
        /// Explicit values make each member's number equal its category, so an int 1–4 casts
        /// directly.
        /// </summary>
        SC1 = 1,
        SC2 = 2,
        SC3 = 3,
        SC4 = 4,
    }

    /// <summary>Jurisdiction used for NBCC Clause 4.1.8.4(1) S₁ source precedence.</summary>
    public enum CaJurisdiction
    {
        /// <summary>
        /// Members without explicit values number from 0 in declaration order, so National is
        /// default(CaJurisdiction). Reordering or inserting members shifts every value after the
        /// change.
        /// </summary>
        National,
        ON,
        BC,
        AB,
        QC,
    }

    /// <summary>NBCC importance category (Clause 4.1.8.5).</summary>
    public enum CaImportanceCategory
    {
        /// <summary>
        /// Low is the default (0) value of this enum.
        /// </summary>
        Low,
        Normal,
        High,
        PostDisaster,
    }

    /// <summary>CSA A23.3-24 Table 1 — force-resisting system (SFRS) selector.</summary>
    public enum CaSfrsId
    {
        DuctileMomentFrame,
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

    /// <summary>Cover requirements by exposure class (Clause 7.3.3.3 / Table 19).</summary>
    public enum CaExposureClass
    {
        /// <summary>
        /// N is the default (0) value of this enum.
        /// </summary>
        N,
        F_S,
        C_A,
    }

    /// <summary>Minimum concrete cover by member and exposure (Clause 7.3.3.3).</summary>
    public enum CaCoverMemberType
    {
        BeamOrColumn,
        SlabOrWall,
        CastAgainstEarth,
    }

    /// <summary>Tension lap splice class (Clause 12.15.1.1 / 12.15.1.2).</summary>
    public enum CaLapSpliceClass
    {
        ClassA,
        /// <summary>
        /// TensionLapSpliceMm has no case for ClassB, so it takes the 1.3 default factor.
        /// </summary>
        ClassB,
        ShearWallClause21_5,
    }

    /// <summary>NBCC Table 4.1.8.9 — system groups for R_d × R_o.</summary>
    public enum CaMvSystemGroup
    {
        MomentResistingFrames,
        CoupledWalls,
        BracedFrames,
        WallsAndWallFrameSystems,
        OtherSystems,
    }

    /// <summary>NBCC Table 4.1.8.6 — fundamental period T_a coefficient selector.</summary>
    public enum CaPeriodFormulaType
    {
        ConcreteMomentFrame,
        ShearWallOrOther,
        SteelMomentFrame,
        BracedFrame,
    }
}
