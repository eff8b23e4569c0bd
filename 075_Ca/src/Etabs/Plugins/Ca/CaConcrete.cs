using System;

namespace Etabs.Plugins.Ca
{
    /// <summary>
    /// Canadian concrete constants: strength reduction factors (CSA A23.3-24 / NBC 2020),
    /// type-specific stiffness modulus (Cl. 8.6.2.3) and exposure/cover tables
    /// (CSA A23.1-24 Tables 1–3).
    /// </summary>
    public static class CaConcrete
    {
        /// <summary>Concrete phi-c (flexure/axial).</summary>
        public const double PhiC = 0.65;

        /// <summary>Reinforcing steel phi-s (flexure/axial).</summary>
        public const double PhiS = 0.85;

        /// <summary>Prestressing steel phi-p (tendon rupture strength).</summary>
        public const double PhiP = 0.9;

        /// <summary>Steel modulus of elasticity in MPa.</summary>
        public const double EsMpa = 200000.0;

        /// <summary>Normal-density concrete lambda factor.</summary>
        public const double LambdaNormal = 1.0;

        /// <summary>
        /// Candidate values for the lambda argument of Fr.
        /// </summary>
        public const double LambdaSemiLowDensity = 0.85;
        public const double LambdaLowDensity = 0.75;

        /// <summary>Upper bound of fc accepted for SFRS design checks in NBC 2020.</summary>
        public const double MaxSfrsFcMpa = 80.0;

        /// <summary>Upper bound of sqrt(fc) usable in shear equations (A23.3-24).</summary>
        public const double MaxSqrtFcMpa = 8.0;

        /// <summary>
        /// General concrete stiffness modulus E_c (A23.3-24 Cl. 8.6.2.3):
        /// E_c = (3300 sqrt(fc') + 6900)(gamma_c/2300)^1.5.
        /// </summary>
        public static double Ec(double fcMpa, double gammaCKgPerM3 = 2400.0) {
            // A non-positive fc' returns 0 instead of letting Math.Sqrt produce NaN.
            if (fcMpa <= 0.0) return 0.0;
            // For fc' = 30 and gamma_c = 2400: (3300·5.477 + 6900)·1.0659 ≈ 26,620 MPa.
            return (3300.0 * Math.Sqrt(fcMpa) + 6900.0) * Math.Pow(gammaCKgPerM3 / 2300.0, 1.5);
        }

        /// <summary>Normal-density simplification E_c = 4500 sqrt(fc') when gamma_c is not supplied.</summary>
        public static double EcNormal(double fcMpa) {
            if (fcMpa <= 0.0) return 0.0;
            // For fc' = 30: 4500·5.477 ≈ 24,650 MPa.
            return 4500.0 * Math.Sqrt(fcMpa);
        }

        /// <summary>Cracking modulus of rupture f_r = 0.6 lambda sqrt(fc') (A23.3-24 Cl. 8.6.5.1).</summary>
        public static double Fr(double fcMpa, double lambda = 1.0) {
            if (fcMpa <= 0.0) return 0.0;
            // For fc' = 30 and lambda = 1: 0.6·5.477 ≈ 3.29 MPa.
            return 0.6 * lambda * Math.Sqrt(fcMpa);
        }

        /// <summary>
        /// Specified minimum clear cover per CSA A23.1 Table 2 / Table 3.
        /// Concrete cast against earth gets 75 mm.
        /// Selects the tabular value by member type and exposure, then enforces
        /// the bar-diameter and aggregate-size multiples for that exposure.
        /// </summary>
        public static double ClearCoverMm(CaCoverMemberType memberType, CaExposureClass exposure,
                                          double nominalBarDiameterMm = 0.0, double maxAggregateSizeMm = 20.0) {
            double cover;
            if (memberType == CaCoverMemberType.CastAgainstEarth) {
                cover = 75.0;
            } else if (memberType == CaCoverMemberType.CastInPlace) {
                // Any exposure other than C1 or F_S takes the 60 mm value and the 2.0 multiple
                // below.
                if (exposure == CaExposureClass.C1) cover = 30.0;
                else if (exposure == CaExposureClass.F_S) cover = 40.0;
                else cover = 60.0;
            } else {
                // Every member type other than CastAgainstEarth and CastInPlace uses this branch.
                if (exposure == CaExposureClass.C1) cover = 20.0;
                else if (exposure == CaExposureClass.F_S) cover = 40.0;
                else cover = 60.0;
            }
            double diameterFactor;
            if (exposure == CaExposureClass.C1) diameterFactor = 1.0;
            else if (exposure == CaExposureClass.F_S) diameterFactor = 1.5;
            else diameterFactor = 2.0;

            // The tabular value is only a floor. For F_S, a 25.2 mm bar and 20 mm aggregate:
            // max(40, 37.8, 30) = 40. For another exposure with a 35.7 mm bar: max(60, 71.4, 40) =
            // 71.4. The 75 mm earth cover can also be raised this way.
            double result = cover;
            // A diameter of 0 skips the bar check. The aggregate check still uses its 20 mm
            // default unless 0 is passed.
            if (nominalBarDiameterMm > 0.0)
                result = Math.Max(result, diameterFactor * nominalBarDiameterMm);
            if (maxAggregateSizeMm > 0.0)
                result = Math.Max(result, diameterFactor * maxAggregateSizeMm);
            return result;
        }

        /// <summary>
        /// Minimum clear reinforcing-bar spacing, MAX(30, 1.4 d_b, 1.4 d_ag) (CSA A23.1 Cl. 7.5.1.3.3).
        /// </summary>
        public static double MinClearBarSpacingMm(double barDiameterMm, double maxAggregateSizeMm = 20.0) {
            // The result is never below 30. For a 25.2 mm bar and 20 mm aggregate: max(30, 35.28,
            // 28) = 35.28 mm.
            return Math.Max(30.0, Math.Max(1.4 * barDiameterMm, 1.4 * maxAggregateSizeMm));
        }
    }
}
