/*
 * Defines identifiers for concrete seismic force-resisting systems and period formula types, plus
 * an immutable record for each system. A record holds its force modification factors, a height
 * limit per seismic category, a group, a period type and bilingual notes. HeightLimitM selects the
 * limit for a category, and the permit, unlimited and compliance checks all read through it,
 * treating 0 as not permitted and +Infinity as unlimited.
 */
namespace Etabs.Plugins.Ca
{
    /// <summary>
    /// Concrete CSA A23.3 seismic force-resisting system identifiers.
    /// </summary>
    public enum CaSfrsId
    {
        OCF,
        MCF,
        LDUCF,
        OCShW,
        MCShW
    }

    /// <summary>Period formula type applied to the structural height — see Cl. 4.1.8.11.</summary>
    public enum CaPeriodFormulaType
    {
        ConcreteFrameSteelBrace,
        ConcreteShearWallLoadBearing,
        SteelFrameConcreteBrace,
        LightFrameOtherWall
    }

    public sealed class CaSfrsSystem
    {
        public CaSfrsId Id { get; private set; }
        public string NameEn { get; private set; }
        public string NameFr { get; private set; }

        /// <summary>Ductility-related force modification factor R_d (Cl. 4.1.8.9).</summary>
        public double Rd { get; private set; }

        /// <summary>Overstrength-related force modification factor R_o.</summary>
        public double Ro { get; private set; }

        /// <summary>
        /// Permitted height, metres. 0 = not permitted in that SC; +Infinity = unlimited.
        /// </summary>
        public double HeightLimitSC1 { get; private set; }
        /// <summary>
        /// Uses the same 0 / +Infinity convention as SC1.
        /// </summary>
        public double HeightLimitSC2 { get; private set; }
        public double HeightLimitSC3 { get; private set; }
        public double HeightLimitSC4 { get; private set; }

        public CaMvSystemGroup MvGroup { get; private set; }
        public CaPeriodFormulaType PeriodType { get; private set; }

        public string NoteEn { get; private set; }
        public string NoteFr { get; private set; }

        public CaSfrsSystem(CaSfrsId id, string nameEn, string nameFr, double rd, double ro,
                            double hSC1, double hSC2, double hSC3, double hSC4,
                            CaMvSystemGroup mvGroup, CaPeriodFormulaType periodType,
                            string noteEn = "", string noteFr = "")
        {
            Id = id;
            NameEn = nameEn;
            NameFr = nameFr;
            Rd = rd;
            Ro = ro;
            HeightLimitSC1 = hSC1;
            HeightLimitSC2 = hSC2;
            HeightLimitSC3 = hSC3;
            HeightLimitSC4 = hSC4;
            MvGroup = mvGroup;
            PeriodType = periodType;
            // Null notes become empty strings, so readers need no null check.
            NoteEn = noteEn ?? "";
            NoteFr = noteFr ?? "";
        }

        /// <summary>
        /// The default branch sends any value other than SC1 to SC3, including SC4, to the SC4
        /// limit.
        /// </summary>
        public double HeightLimitM(CaSeismicCategory sc) {
            switch (sc) {
                case CaSeismicCategory.SC1: return HeightLimitSC1;
                case CaSeismicCategory.SC2: return HeightLimitSC2;
                case CaSeismicCategory.SC3: return HeightLimitSC3;
                default: return HeightLimitSC4;
            }
        }

        public bool IsPermitted(CaSeismicCategory sc) {
            // Negative limits also count as not permitted.
            return HeightLimitM(sc) > 0.0;
        }

        public bool IsUnlimitedHeight(CaSeismicCategory sc) {
            return double.IsPositiveInfinity(HeightLimitM(sc));
        }

        /// <summary>True when the structural height is within the NBC 2020 height limit for this SC.</summary>
        public bool IsHeightCompliant(CaSeismicCategory sc, double heightMeters) {
            // For example, a limit of 30 with a height of 45 gives false, and +Infinity gives true
            // for any height. A limit of 0 gives false even for a height of 0, and a NaN height
            // fails the final comparison.
            double limit = HeightLimitM(sc);
            if (limit <= 0.0) return false;
            if (double.IsPositiveInfinity(limit)) return true;
            return heightMeters <= limit;
        }
    }
}
