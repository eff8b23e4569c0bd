using System;

namespace Etabs.Plugins.Ca
{
    /// <summary>One concrete SFRS system from NBC 2020 Table 4.1.8.9 (Group 3 — concrete members).</summary>
    public sealed class CaSfrsSystem
    {
        public CaSfrsId Id { get; private set; }
        public string NameEn { get; private set; }
        public string NameFr { get; private set; }
        /// <summary>Force-modification factor Rd.</summary>
        public double Rd { get; private set; }
        /// <summary>Overstrength factor Ro.</summary>
        public double Ro { get; private set; }
        /// <summary>Maximum permitted building height in metres per SC; 0 = not permitted (NP), +Infinity = not limited (NL).</summary>
        public double HeightLimitSC1 { get; private set; }
        public double HeightLimitSC2 { get; private set; }
        public double HeightLimitSC3 { get; private set; }
        public double HeightLimitSC4 { get; private set; }
        /// <summary>Mv system group used to look up the over-strength multiplier per 4.1.8.11.10(6)-(9).</summary>
        public CaMvSystemGroup MvGroup { get; private set; }
        /// <summary>Empirical period formula type (moment frame, shear wall or other system).</summary>
        public CaPeriodFormulaType PeriodType { get; private set; }
        public string NoteEn { get; private set; }
        public string NoteFr { get; private set; }

        public CaSfrsSystem(CaSfrsId id, string nameEn, string nameFr,
            double rd, double ro,
            double hSC1, double hSC2, double hSC3, double hSC4,
            CaMvSystemGroup mvGroup, CaPeriodFormulaType periodType,
            string noteEn = "", string noteFr = "")
        {
            Id = id; NameEn = nameEn; NameFr = nameFr;
            Rd = rd; Ro = ro;
            HeightLimitSC1 = hSC1; HeightLimitSC2 = hSC2; HeightLimitSC3 = hSC3; HeightLimitSC4 = hSC4;
            MvGroup = mvGroup; PeriodType = periodType;
            // Null notes become empty strings, so the Note properties are never null.
            NoteEn = noteEn ?? ""; NoteFr = noteFr ?? "";
        }

        /// <summary>Height limit (m) for this system under the given seismic category (NBC 4.1.8.9 Table 4.1.8.9).</summary>
        public double HeightLimitM(CaSeismicCategory sc)
        {
            // Any value other than SC1 to SC3 returns the SC4 limit.
            switch (sc)
            {
                case CaSeismicCategory.SC1: return HeightLimitSC1;
                case CaSeismicCategory.SC2: return HeightLimitSC2;
                case CaSeismicCategory.SC3: return HeightLimitSC3;
                default: return HeightLimitSC4;
            }
        }

        /// <summary>True when the SFRS is permitted in the given SC (height limit is a positive number).</summary>
        public bool IsPermitted(CaSeismicCategory sc) => HeightLimitM(sc) > 0.0;

        /// <summary>True when the SFRS has unlimited height in the given SC (limit is +Infinity).</summary>
        public bool IsUnlimitedHeight(CaSeismicCategory sc) => double.IsPositiveInfinity(HeightLimitM(sc));

        /// <summary>True when the system is permitted in the given SC and the building height is within its limit.</summary>
        public bool IsHeightCompliant(CaSeismicCategory sc, double heightMeters)
        {
            double limit = HeightLimitM(sc);
            // NP (0) fails before the infinity check, and a negative limit is treated the same
            // way.
            if (limit <= 0.0) return false; // not permitted
            if (double.IsPositiveInfinity(limit)) return true; // unlimited
            // A height equal to the limit passes: moderately ductile moment frames in SC3 allow 60
            // m but not 60.1 m. Text notes, such as the 15 m allowance for conventional frames,
            // are not applied here.
            return heightMeters <= limit;
        }
    }

    /// <summary>One ULS-Strength or SLS-Serviceability load combination — symbolic coefficients.</summary>
    public sealed class CaLoadCombination
    {
        public string Name { get; private set; }
        public string Clause { get; private set; }
        /// <summary>
        /// The constructor takes D, L, S, W, E in that order. A swapped pair of arguments is not
        /// detected and silently moves a factor to another load.
        /// </summary>
        public bool IsUls { get; private set; }   // true = ULS-Strength, false = SLS-Serviceability
        // Coefficients multiply the load case in this order: D, L, S, W, E.
        public double D { get; private set; }
        public double L { get; private set; }
        public double S { get; private set; }
        public double W { get; private set; }
        public double E { get; private set; }

        public CaLoadCombination(string name, string clause, bool isUls,
            double d, double l, double s, double w, double e)
        {
            Name = name; Clause = clause; IsUls = isUls;
            D = d; L = l; S = s; W = w; E = e;
        }
    }

    public static class CaSeismic
    {
        // Sentinel: "NL" in NBC Table 4.1.8.9 = NOT LIMITED (full height permitted).
        // "NP" = NOT PERMITTED (height limit is zero, the system is unavailable in that SC).
        private const double NL = double.PositiveInfinity;
        private const double NP = 0.0;

        /// <summary>Enhanced storey drift limit ratio.</summary>
        public const double EnhancedDriftLimit = 0.005;
        /// <summary>Storey drift limit ratio under wind loading.</summary>
        public const double WindDriftLimit = 0.002;
        /// <summary>Torsional sensitivity limit for B.</summary>
        public const double TorsionalSensitivityLimitB = 1.7;

        /// <summary>NBC 4.1.8.5 — Importance Factor IE per impact category.</summary>
        public static double ImportanceFactorIE(CaImportanceCategory category)
        {
            // Any category not listed, including the normal one, gets 1.0.
            switch (category)
            {
                case CaImportanceCategory.Low: return 0.8;
                case CaImportanceCategory.High: return 1.3;
                case CaImportanceCategory.PostDisaster: return 1.5;
                default: return 1.0;
            }
        }

        /// <summary>
        /// NBC 4.1.8.4 Table 4.1.8.4 — Seismic Category classification.
        /// SC = max(SC from S(0.2)^IE, SC from S(1.0)^IE). Returns the higher of the two SCs.
        /// </summary>
        public static CaSeismicCategory ClassifySeismicCategory(double ieS02, double ieS10)
        {
            CaSeismicCategory sc02;
            // Bands for IE·S(0.2) are: below 0.2 SC1, below 0.35 SC2, up to and including 0.75
            // SC3, and above that SC4. The SC3 upper bound is inclusive, unlike the lower ones.
            if (ieS02 < 0.2)            sc02 = CaSeismicCategory.SC1;
            else if (ieS02 < 0.35)      sc02 = CaSeismicCategory.SC2;
            else if (ieS02 <= 0.75)     sc02 = CaSeismicCategory.SC3;
            else                        sc02 = CaSeismicCategory.SC4;

            CaSeismicCategory sc10;
            // Bands for IE·S(1.0) are: below 0.1, below 0.2, up to and including 0.3, then SC4.
            // Both inputs must already include IE.
            if (ieS10 < 0.1)            sc10 = CaSeismicCategory.SC1;
            else if (ieS10 < 0.2)       sc10 = CaSeismicCategory.SC2;
            else if (ieS10 <= 0.3)      sc10 = CaSeismicCategory.SC3;
            else                        sc10 = CaSeismicCategory.SC4;

            // Compares the enum values, so SC1 to SC4 must be declared in ascending order.
            // Example: 0.30 gives SC2 and 0.25 gives SC3, so the result is SC3.
            return sc02 > sc10 ? sc02 : sc10;
        }

        /// <summary>Returns the NBC 2020 Table 4.1.8.9 Group 3 (concrete) system by id.</summary>
        public static CaSfrsSystem GetSfrs(CaSfrsId id)
        {
            for (int i = 0; i < ConcreteSfrsSystems.Length; i++)
                if (ConcreteSfrsSystems[i].Id == id) return ConcreteSfrsSystems[i];
            // An unknown id returns the first row, ductile moment frames, and never null, so a
            // miss cannot be told apart from a real match. Reordering the table changes what an
            // unknown id yields.
            return ConcreteSfrsSystems[0]; // default fallback
        }

        /// <summary>
        /// NBC 4.1.8.11.3 — Empirical fundamental period Ta (seconds).
        ///   ta = 0.075 * hn ^ 0.75  (concrete moment-resisting frame)
        ///   ta = 0.085 * hn ^ 0.75  (steel moment-resisting frame)
        ///   ta = 0.05  * hn ^ 0.75  (concrete shear wall or other SFRS)
        ///   ta = 0.025 * hn         (braced frames; hn in metres)
        /// hn is the height in metres above the base.
        /// </summary>
        public static double EmpiricalPeriodTa(CaPeriodFormulaType type, double hnMeters)
        {
            // Zero or negative height returns 0 s.
            if (hnMeters <= 0.0) return 0.0;
            switch (type)
            {
                // Example: hn = 30 m gives 30^0.75 ≈ 12.82. That is 0.96 s for a concrete frame,
                // 0.64 s for walls and 0.75 s for braced frames.
                case CaPeriodFormulaType.ConcreteMomentFrame:    return 0.075 * Math.Pow(hnMeters, 0.75);
                case CaPeriodFormulaType.SteelMomentFrame:       return 0.085 * Math.Pow(hnMeters, 0.75);
                case CaPeriodFormulaType.BracedFrame:            return 0.025 * hnMeters;
                case CaPeriodFormulaType.ShearWallOrOther:       return 0.05  * Math.Pow(hnMeters, 0.75);
                // Unlisted formula types use the wall formula.
                default:                                         return 0.05  * Math.Pow(hnMeters, 0.75);
            }
        }

        /// <summary>Cl. 4.1.8.11.3(2): for strength design the upper bound on Tn is 1.5/2.0 * Ta.</summary>
        public static double MaxPeriodForStrength(double empiricalTa, CaPeriodFormulaType type)
        {
            // Only the two moment-frame types take 1.5. Example: walls with Ta 0.64 s give 1.28 s,
            // and a concrete frame with Ta 0.96 s gives 1.44 s.
            double factor = (type == CaPeriodFormulaType.ConcreteMomentFrame
                          || type == CaPeriodFormulaType.SteelMomentFrame) ? 1.5 : 2.0;
            return factor * empiricalTa;
        }

        /// <summary>Upper bound on the period (s) used for drift checks: 2.0 for moment frames, 4.0 otherwise.</summary>
        public static double MaxPeriodForDrift(CaPeriodFormulaType type)
        {
            // Depends only on the formula type, not on Ta. Braced frames and walls both get 4.0.
            return (type == CaPeriodFormulaType.ConcreteMomentFrame
                 || type == CaPeriodFormulaType.SteelMomentFrame) ? 2.0 : 4.0;
        }

        /// <summary>
        /// NBC 4.1.8.11.5(5) top-level force concentration:
        ///   Ft = min(0.07 * Tn * V, 0.25 * V)   when Tn > 0.7 s.
        /// Returns 0 if Tn <= 0.7 s. Result is at the same force unit as V.
        /// </summary>
        public static double TopForceFt(double taSeconds, double baseShearV)
        {
            // The test is strictly greater than 0.7 s, so exactly 0.7 s gives 0. The 0.25 V cap
            // governs from about 3.57 s (0.25 / 0.07). Example: T = 1.0 s and V = 1000 kN give
            // min(70, 250) = 70 kN. Zero or negative V gives 0.
            if (taSeconds <= 0.7 || baseShearV <= 0.0) return 0.0;
            return Math.Min(0.07 * taSeconds * baseShearV, 0.25 * baseShearV);
        }

        /// <summary>
        /// NBC 4.1.8.13.4 — Maximum allowable storey drift ratio per building category:
        ///   2.5% for normal IE, 2.0% for "high" IE, 1.0% for post-disaster IE.
        /// </summary>
        public static double DriftLimitRatio(CaImportanceCategory category)
        {
            switch (category)
            {
                // Low and normal categories both fall to 2.5%.
                case CaImportanceCategory.High:         return 0.02;
                case CaImportanceCategory.PostDisaster: return 0.01;
                default:                                return 0.025;
            }
        }

        /// <summary>
        /// Looks up the over-strength multiplier Mv (and period shortening J for base shear)
        /// from NBC 2020 Tables 4.1.8.11.-B through 4.1.8.11.-F with bilinear interpolation
        /// across (S(0.2)/S(5.0), Tn) ∈ [0, 70] × [0.5, 4.0] s.
        /// </summary>
        public static void LookupMvAndJ(CaMvSystemGroup group, double s02OverS50, double taSeconds, out double mv, out double j)
        {
            double[,] mvTbl, jTbl;
            double tMax;
            switch (group)
            {
                // tMax is 4.0 s only for the two wall groups. Periods are clamped to tMax before
                // interpolation, so the 5.0 s column is never reached directly. For wall groups,
                // values between 2.0 and 4.0 s interpolate toward it. Example: walls at ratio 70
                // and Tn 4.0 s give Mv = 2.30 + (2/3)(6.40 − 2.30) ≈ 5.03.
                case CaMvSystemGroup.MomentResistingFrames: mvTbl = MvMomentFrame;  jTbl = JMomentFrame;  tMax = 2.0; break;
                case CaMvSystemGroup.CoupledWalls:          mvTbl = MvCoupledWall;  jTbl = JCoupledWall;  tMax = 4.0; break;
                case CaMvSystemGroup.BracedFrames:          mvTbl = MvBracedFrame;  jTbl = JBracedFrame;  tMax = 2.0; break;
                case CaMvSystemGroup.WallsAndWallFrameSystems: mvTbl = MvWallSystem; jTbl = JWallSystem;  tMax = 4.0; break;
                default:                                    mvTbl = MvOther;        jTbl = JOther;        tMax = 2.0; break;
            }

            double ratio = s02OverS50;
            // Ratios beyond the table edges take the edge rows. BilinearInterpolate extrapolates
            // when given an unclamped ratio, so this clamp must stay before it.
            if (ratio < 0)   ratio = 0;
            if (ratio > 70)  ratio = 70;

            double tn = taSeconds;
            // Periods under 0.5 s use the 0.5 s column.
            if (tn < 0.5)   tn = 0.5;
            if (tn > tMax)  tn = tMax;

            // Both outputs come from the same clamped point, so Mv and J always correspond.
            mv = BilinearInterpolate(mvTbl, ratio, tn);
            j = BilinearInterpolate(jTbl, ratio, tn);
        }

        /// <summary>NBC 4.1.3.2 Table 4.1.3.2.-A ultimate limit states load combinations.</summary>
        /// <param name="includeStorageCompanionBoost">Adds 0.5 to the companion live-load factor in combinations 3a, 4a and 5a.</param>
        public static CaLoadCombination[] GetUlsCombinations2020(bool includeStorageCompanionBoost = false)
        {
            // Only ULS-3a, 4a and 5a take the boost. With it, 5a carries 1.0 L instead of 0.5 L.
            double companionBoost = includeStorageCompanionBoost ? 0.5 : 0.0;
            // A new array is built on every call, so callers may change the result without
            // affecting later calls. Rows 2d, 3c and 4c repeat their case with 0.9 D, and ULS-5b
            // has E with dead load only.
            return new CaLoadCombination[]
            {
                //                     name      clause                  uls   D     L                     S     W    E
                new CaLoadCombination("ULS-1",  "NBC 4.1.3.2.-A (1)", true, 1.4,  0.0,                  0.0,  0.0, 0.0),
                new CaLoadCombination("ULS-2a", "NBC 4.1.3.2.-A (2)", true, 1.25, 1.5,                  0.0,  0.0, 0.0),
                new CaLoadCombination("ULS-2b", "NBC 4.1.3.2.-A (2)", true, 1.25, 1.5,                  1.0,  0.0, 0.0),
                new CaLoadCombination("ULS-2c", "NBC 4.1.3.2.-A (2)", true, 1.25, 1.5,                  0.0,  0.4, 0.0),
                new CaLoadCombination("ULS-2d", "NBC 4.1.3.2.-A (2)", true, 0.9,  1.5,                  0.0,  0.4, 0.0),
                new CaLoadCombination("ULS-3a", "NBC 4.1.3.2.-A (3)", true, 1.25, 1.0 + companionBoost, 1.5,  0.0, 0.0),
                new CaLoadCombination("ULS-3b", "NBC 4.1.3.2.-A (3)", true, 1.25, 0.0,                  1.5,  0.4, 0.0),
                new CaLoadCombination("ULS-3c", "NBC 4.1.3.2.-A (3)", true, 0.9,  0.0,                  1.5,  0.4, 0.0),
                new CaLoadCombination("ULS-4a", "NBC 4.1.3.2.-A (4)", true, 1.25, 0.5 + companionBoost, 0.0,  1.4, 0.0),
                new CaLoadCombination("ULS-4b", "NBC 4.1.3.2.-A (4)", true, 1.25, 0.0,                  0.5,  1.4, 0.0),
                new CaLoadCombination("ULS-4c", "NBC 4.1.3.2.-A (4)", true, 0.9,  0.0,                  0.0,  1.4, 0.0),
                new CaLoadCombination("ULS-5a", "NBC 4.1.3.2.-A (5)", true, 1.0,  0.5 + companionBoost, 0.25, 0.0, 1.0),
                new CaLoadCombination("ULS-5b", "NBC 4.1.3.2.-A (5)", true, 1.0,  0.0,                  0.0,  0.0, 1.0),
            };
        }

        /// <summary>NBC 4.1.3.4 serviceability limit states load combinations.</summary>
        public static CaLoadCombination[] GetSlsCombinations2020()
        {
            // Every serviceability row has D = 1.0 and E = 0, so no seismic combination is
            // produced here. A new array is built per call.
            return new CaLoadCombination[]
            {
                //                     name      clause         uls    D    L     S     W    E
                new CaLoadCombination("SLS-1a", "NBC 4.1.3.4", false, 1.0, 1.0,  0.0,  0.3, 0.0),
                new CaLoadCombination("SLS-1b", "NBC 4.1.3.4", false, 1.0, 1.0,  0.35, 0.0, 0.0),
                new CaLoadCombination("SLS-2a", "NBC 4.1.3.4", false, 1.0, 0.35, 0.0,  1.0, 0.0),
                new CaLoadCombination("SLS-2b", "NBC 4.1.3.4", false, 1.0, 0.0,  0.35, 1.0, 0.0),
                new CaLoadCombination("SLS-3a", "NBC 4.1.3.4", false, 1.0, 0.0,  1.0,  0.3, 0.0),
                new CaLoadCombination("SLS-3b", "NBC 4.1.3.4", false, 1.0, 0.35, 1.0,  0.0, 0.0),
            };
        }

        // Rows are S(0.2)/S(5.0) breakpoints {0, 5, 20, 40, 70}; columns are Tn {0.5, 1.0, 2.0, 5.0}.
        // Tn is clamped to the group's maximum (2.0 or 4.0 s) before interpolation.
        private static readonly double[] RatioGrid = { 0.0, 5.0, 20.0, 40.0, 70.0 };
        /// <summary>
        /// Each table must be 5 rows by 4 columns, matching RatioGrid and PeriodGrid4.
        /// BilinearInterpolate indexes both grids without checking the table size.
        /// </summary>
        private static readonly double[] PeriodGrid4 = { 0.5, 1.0, 2.0, 5.0 };

        // ---- Tables 4.1.8.11.-B (Moment-Resisting Frames, Mv=1.0 always, J varies) ----
        private static readonly double[,] MvMomentFrame = new double[,]
        {
            { 1.0, 1.0, 1.0, 1.0 },
            { 1.0, 1.0, 1.0, 1.0 },
            { 1.0, 1.0, 1.0, 1.0 },
            { 1.0, 1.0, 1.0, 1.0 },
            { 1.0, 1.0, 1.0, 1.0 },
        };
        /// <summary>
        /// Mv is 1.0 everywhere for moment frames, so only J changes the result for this group. The
        /// 5.0 s column repeats 2.0 s and is not reached after clamping to 2.0 s.
        /// </summary>
        private static readonly double[,] JMomentFrame = new double[,]
        {
            { 1.0,  1.0,  1.0,  1.0  },
            { 1.0,  1.0,  0.95, 0.95 },
            { 1.0,  0.97, 0.88, 0.88 },
            { 1.0,  0.90, 0.79, 0.79 },
            { 0.98, 0.88, 0.70, 0.70 },
        };

        // ---- Tables 4.1.8.11.-C (Coupled Walls, allowed Tn ≤ 4.0) ----
        private static readonly double[,] MvCoupledWall = new double[,]
        {
            { 1.0, 1.0, 1.0, 1.0  },
            { 1.0, 1.0, 1.0, 1.0  },
            { 1.0, 1.0, 1.0, 1.09 },
            { 1.0, 1.0, 1.0, 1.33 },
            { 1.0, 1.0, 1.0, 1.90 },
        };
        /// <summary>
        /// Coupled walls interpolate toward the 5.0 s column between 2.0 and 4.0 s, so these values
        /// do affect results.
        /// </summary>
        private static readonly double[,] JCoupledWall = new double[,]
        {
            { 1.0,  1.0,  1.0,  1.0  },
            { 1.0,  1.0,  0.95, 0.80 },
            { 1.0,  0.97, 0.88, 0.66 },
            { 1.0,  0.90, 0.79, 0.52 },
            { 0.98, 0.88, 0.70, 0.40 },
        };

        // ---- Tables 4.1.8.11.-D (Braced Frames, allowed Tn ≤ 2.0) ----
        private static readonly double[,] MvBracedFrame = new double[,]
        {
            { 1.0, 1.0, 1.0, 1.0 },
            { 1.0, 1.0, 1.0, 1.0 },
            { 1.0, 1.0, 1.0, 1.0 },
            { 1.0, 1.0, 1.0, 1.0 },
            { 1.0, 1.0, 1.19, 1.19 },
        };
        private static readonly double[,] JBracedFrame = new double[,]
        {
            { 1.0,  1.0,  1.0,  1.0  },
            { 1.0,  0.98, 0.93, 0.93 },
            { 1.0,  0.91, 0.80, 0.80 },
            { 0.91, 0.82, 0.72, 0.72 },
            { 0.91, 0.77, 0.61, 0.61 },
        };

        // ---- Tables 4.1.8.11.-E (Walls, allowed Tn ≤ 4.0) ----
        private static readonly double[,] MvWallSystem = new double[,]
        {
            { 1.0, 1.0, 1.0, 1.0  },
            { 1.0, 1.0, 1.0, 1.30 },
            { 1.0, 1.0, 1.18, 2.50 },
            { 1.0, 1.25, 1.85, 4.10 },
            { 1.0, 1.25, 2.30, 6.40 },
        };
        private static readonly double[,] JWallSystem = new double[,]
        {
            { 1.0,  1.0,  1.0,  1.0  },
            { 1.0,  1.0,  0.85, 0.59 },
            { 1.0,  0.80, 0.60, 0.35 },
            { 0.80, 0.59, 0.42, 0.23 },
            { 0.80, 0.56, 0.30, 0.18 },
        };

        // ---- Tables 4.1.8.11.-F (Other systems, allowed Tn ≤ 2.0) ----
        private static readonly double[,] MvOther = new double[,]
        {
            { 1.0, 1.0, 1.0, 1.0  },
            { 1.0, 1.0, 1.0, 1.0  },
            { 1.0, 1.0, 1.18, 1.18 },
            { 1.0, 1.25, 1.85, 1.85 },
            { 1.0, 1.37, 2.30, 2.30 },
        };
        private static readonly double[,] JOther = new double[,]
        {
            { 1.0,  1.0,  1.0,  1.0  },
            { 1.0,  1.0,  0.85, 0.85 },
            { 1.0,  0.80, 0.60, 0.60 },
            { 0.80, 0.59, 0.44, 0.44 },
            { 0.80, 0.56, 0.30, 0.30 },
        };

        /// <summary>
        /// Expects a ratio within [0, 70]. An out-of-range ratio finds no bracket, keeps rows 0 and
        /// 4, and extrapolates with rt outside [0, 1].
        /// </summary>
        private static double BilinearInterpolate(double[,] table, double ratio, double period)
        {
            // Locate the surrounding row indices.
            int r0 = 0, r1 = RatioGrid.Length - 1;
            for (int i = 0; i < RatioGrid.Length - 1; i++)
            {
                // Both ends are inclusive. A breakpoint such as 5 matches [0, 5] with rt = 1,
                // which gives the same value as [5, 20] with rt = 0.
                if (ratio >= RatioGrid[i] && ratio <= RatioGrid[i + 1]) { r0 = i; r1 = i + 1; break; }
            }
            // Example: ratio 10 gives rows 1 and 2 with rt = (10 − 5) / 15 = 0.333.
            double rt = (r1 == r0) ? 0.0 : (ratio - RatioGrid[r0]) / (RatioGrid[r1] - RatioGrid[r0]);

            // Collapse the ratio dimension by linearly interpolating each period column at (r0, r1).
            var columnAtRatio = new double[PeriodGrid4.Length];
            // Reducing the ratio first and the period second gives the same bilinear result as the
            // reverse order.
            for (int p = 0; p < PeriodGrid4.Length; p++)
                columnAtRatio[p] = table[r0, p] + rt * (table[r1, p] - table[r0, p]);

            // Interpolate along the period dimension between the column bounds.
            if (period <= PeriodGrid4[0]) return columnAtRatio[0];
            if (period >= PeriodGrid4[PeriodGrid4.Length - 1]) return columnAtRatio[PeriodGrid4.Length - 1];

            for (int p = 0; p < PeriodGrid4.Length - 1; p++)
            {
                if (period >= PeriodGrid4[p] && period <= PeriodGrid4[p + 1])
                {
                    // Example: JWallSystem at ratio 10 and Tn 1.5 s. The ratio step gives 0.933 at
                    // 1.0 s and 0.767 at 2.0 s, and tt = 0.5 gives 0.85.
                    double tt = (period - PeriodGrid4[p]) / (PeriodGrid4[p + 1] - PeriodGrid4[p]);
                    return columnAtRatio[p] + tt * (columnAtRatio[p + 1] - columnAtRatio[p]);
                }
            }
            // Reached only when no interval matched, which with these guards means a NaN period.
            return columnAtRatio[columnAtRatio.Length - 1];
        }


        /// <summary>NBC 4.1.8.9 Table 4.1.8.9 Group 3 — Concrete (Shear Walls & Moment-Resistant Frames).</summary>
        public static readonly CaSfrsSystem[] ConcreteSfrsSystems = new CaSfrsSystem[]
        {
            //              id                                nameEn                                      nameFr                                          Rd   Ro  SC1   SC2   SC3   SC4   mvGrp              periodType
            new CaSfrsSystem(CaSfrsId.DuctileMomentFrame,       "Ductile moment-resisting frames",              "Cadres rigides ductiles",                   4.0, 1.7, NL,  NL,  NL,  NL,  CaMvSystemGroup.MomentResistingFrames, CaPeriodFormulaType.ConcreteMomentFrame),
            new CaSfrsSystem(CaSfrsId.ModeratelyDuctileMomentFrame, "Moderately ductile moment-resisting frames", "Cadres rigides à ductilité modérée",         2.5, 1.4, NL,  NL,  60,  40,  CaMvSystemGroup.MomentResistingFrames, CaPeriodFormulaType.ConcreteMomentFrame),
            new CaSfrsSystem(CaSfrsId.DuctileCoupledWall,       "Ductile coupled walls",                          "Murs couplés ductiles",                        4.0, 1.7, NL,  NL,  NL,  NL,  CaMvSystemGroup.CoupledWalls,           CaPeriodFormulaType.ShearWallOrOther),
            new CaSfrsSystem(CaSfrsId.ModeratelyDuctileCoupledWall, "Moderately ductile coupled walls",       "Murs couplés à ductilité modérée",          2.5, 1.4, NL,  NL,  NL,  60,  CaMvSystemGroup.CoupledWalls,           CaPeriodFormulaType.ShearWallOrOther),
            new CaSfrsSystem(CaSfrsId.DuctilePartiallyCoupledWall, "Ductile partially coupled walls",        "Murs partiellement couplés ductiles",      3.5, 1.7, NL,  NL,  NL,  NL,  CaMvSystemGroup.WallsAndWallFrameSystems, CaPeriodFormulaType.ShearWallOrOther),
            new CaSfrsSystem(CaSfrsId.ModeratelyDuctilePartiallyCoupledWall, "Moderately ductile partially coupled walls", "Murs partiellement couplés à ductilité modérée", 2.0, 1.4, NL, NL, NL, 60, CaMvSystemGroup.WallsAndWallFrameSystems, CaPeriodFormulaType.ShearWallOrOther),
            new CaSfrsSystem(CaSfrsId.DuctileShearWall,         "Ductile shear walls",                            "Murs de cisaillement ductiles",              3.5, 1.6, NL,  NL,  NL,  NL,  CaMvSystemGroup.WallsAndWallFrameSystems, CaPeriodFormulaType.ShearWallOrOther),
            new CaSfrsSystem(CaSfrsId.ModeratelyDuctileShearWall, "Moderately ductile shear walls",           "Murs de cisaillement à ductilité modérée",  2.0, 1.4, NL,  NL,  NL,  60,  CaMvSystemGroup.WallsAndWallFrameSystems, CaPeriodFormulaType.ShearWallOrOther),
            new CaSfrsSystem(CaSfrsId.ConventionalMomentFrame,  "Conventional construction: moment-resisting frames", "Construction conventionnelle : cadres rigides", 1.5, 1.3, NL, NL, 20,  10,  CaMvSystemGroup.MomentResistingFrames, CaPeriodFormulaType.ConcreteMomentFrame,
                noteEn: "SC4: max 10 m (2 storeys); 15 m permitted if IE*S(1.0) <= 0.3.",
                noteFr: "SC4 : max 10 m (2 étages); 15 m permis si IE*S(1,0) <= 0,3."),
            new CaSfrsSystem(CaSfrsId.ConventionalShearWall,    "Conventional construction: shear walls",         "Construction conventionnelle : murs de cisaillement", 1.5, 1.3, NL, NL, 40,  30,  CaMvSystemGroup.WallsAndWallFrameSystems, CaPeriodFormulaType.ShearWallOrOther),
            new CaSfrsSystem(CaSfrsId.ConventionalTwoWaySlabWithoutBeams, "Conventional construction: two-way slabs without beams", "Construction conventionnelle : dalles bidirectionnelles sans poutres", 1.3, 1.3, 20, 15, 0, 0, CaMvSystemGroup.OtherSystems, CaPeriodFormulaType.ConcreteMomentFrame),
            new CaSfrsSystem(CaSfrsId.TiltUpModeratelyDuctile,  "Tilt-up construction: moderately ductile walls and frames", "Construction par panneaux basculés : murs et cadres à ductilité modérée", 2.0, 1.3, 30, 25, 25, 25, CaMvSystemGroup.WallsAndWallFrameSystems, CaPeriodFormulaType.ShearWallOrOther),
            new CaSfrsSystem(CaSfrsId.TiltUpLimitedDuctility, "Tilt-up construction: limited ductility walls and frames", "Construction par panneaux basculés : murs et cadres à ductilité limitée", 1.5, 1.3, 30, 25, 20, 20, CaMvSystemGroup.WallsAndWallFrameSystems, CaPeriodFormulaType.ShearWallOrOther,
                noteEn: "SC4: max 20 m (3 storeys).", noteFr: "SC4 : max 20 m (3 étages)."),
            new CaSfrsSystem(CaSfrsId.TiltUpConventional, "Tilt-up construction: conventional construction",   "Construction par panneaux basculés : construction conventionnelle", 1.3, 1.3, 25, 20, 0, 0, CaMvSystemGroup.WallsAndWallFrameSystems, CaPeriodFormulaType.ShearWallOrOther),
            new CaSfrsSystem(CaSfrsId.OtherConcreteSfrs,        "Other concrete SFRSs",                          "Autres SFRS en béton",                         1.0, 1.0, 15, 15, 0, 0, CaMvSystemGroup.OtherSystems, CaPeriodFormulaType.ShearWallOrOther),
        };
    }
}
