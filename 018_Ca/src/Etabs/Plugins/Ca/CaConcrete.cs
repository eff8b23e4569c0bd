using System;

namespace Etabs.Plugins.Ca
{
    /// <summary>
    /// Concrete design constants and clear-cover/spacing rules per CSA A23.3
    /// Cl. 7.10.1 and 7.10.3.
    /// </summary>
    public static class CaConcrete
    {
        // Resistance factors (CSA A23.3-14 Table 7).
        public const double PhiC = 0.65;
        public const double PhiS = 0.85;
        public const double PhiP = 0.9;

        // Modulus of elasticity of reinforcement (MPa).
        public const double EsMpa = 200000.0;

        // Lightweight-concrete correction factors (Cl. 8.6.5.5).
        public const double LambdaNormal = 1.0;
        public const double LambdaSemiLowDensity = 0.85;
        public const double LambdaLowDensity = 0.75;

        // SFRS limits — Cl. 21.2.2.4 and 21.2.3.5.
        public const double MaxSfrsFcMpa = 80.0;
        public const double MaxSqrtFcMpa = 8.0;

        /// <summary>
        /// CSA A23.3 Cl. 8.6.4.2: Ec = (3300 * sqrt(f'c) + 6900) * (gamma_c / 2300)^1.5.
        /// </summary>
        public static double Ec(double fcMpa, double gammaCKgPerM3 = 2400.0)
        {
            // A non-positive f'c returns 0 rather than NaN from Math.Sqrt.
            if (fcMpa <= 0.0) return 0.0;
            // Example: f'c = 30 MPa at 2400 kg/m³ gives (3300 x 5.477 + 6900) x (2400/2300)^1.5 =
            // 24975 x 1.066, about 26620 MPa.
            return (3300.0 * Math.Sqrt(fcMpa) + 6900.0) * Math.Pow(gammaCKgPerM3 / 2300.0, 1.5);
        }

        public static double EcNormal(double fcMpa)
        {
            if (fcMpa <= 0.0) return 0.0;
            // Has no density term. Example: f'c = 30 MPa gives 4500 x 5.477, about 24650 MPa.
            return 4500.0 * Math.Sqrt(fcMpa);
        }

        /// <summary>Modulus of rupture — CSA A23.3 Cl. 8.6.5.5: fr = 0.6 * lambda * sqrt(f'c).</summary>
        public static double Fr(double fcMpa, double lambda = LambdaNormal)
        {
            if (fcMpa <= 0.0) return 0.0;
            // Example: f'c = 30 MPa with lambda 1.0 gives 0.6 x 5.477, about 3.29 MPa.
            return 0.6 * lambda * Math.Sqrt(fcMpa);
        }

        /// <summary>
        /// Minimum clear cover per CSA A23.3-14 Cl. 7.10.1, Table 10: a base cover by
        /// member type and exposure, raised to at least factor x bar diameter and
        /// factor x maximum aggregate size, with factor = 1.0 for C-1, 1.5 for F/S
        /// exposure and 2.0 otherwise.
        /// </summary>
        public static double ClearCoverMm(CaCoverMemberType memberType, CaExposureClass exposure,
                                          double nominalBarDiameterMm = 0.0, double maxAggregateSizeMm = 20.0)
        {
            // Cast-against-earth cover is 75 mm for every exposure; the exposure factor below
            // still applies to it.
            double required;
            if (memberType == CaCoverMemberType.CastAgainstEarth)
            {
                required = 75.0;
            }
            else if (memberType == CaCoverMemberType.CastInPlaceAboveGrade)
            {
                if (exposure == CaExposureClass.C1) required = 30.0;
                else if (exposure == CaExposureClass.F_S) required = 40.0;
                else required = 60.0;
            }
            else
            {
                if (exposure == CaExposureClass.C1) required = 20.0;
                else if (exposure == CaExposureClass.F_S) required = 40.0;
                else required = 60.0;
            }

            double factor;
            if (exposure == CaExposureClass.C1) factor = 1.0;
            else if (exposure == CaExposureClass.F_S) factor = 1.5;
            else factor = 2.0;

            // Example: above grade, F/S exposure, 25M bar (25.2 mm) and 20 mm aggregate gives
            // max(40, 37.8, 30) = 40 mm.
            double cover = required;
            if (nominalBarDiameterMm > 0.0) cover = Math.Max(cover, factor * nominalBarDiameterMm);
            // The 20 mm default means the aggregate term always applies unless 0 or a negative
            // size is passed.
            if (maxAggregateSizeMm > 0.0) cover = Math.Max(cover, factor * maxAggregateSizeMm);
            return cover;
        }

        /// <summary>
        /// Minimum clear spacing between longitudinal bars in a layer per CSA A23.3
        /// Cl. 7.6.1: max(30 mm, 1.4 x bar diameter, 1.4 x maximum aggregate size).
        /// </summary>
        public static double MinClearBarSpacingMm(double barDiameterMm, double maxAggregateSizeMm = 20.0)
        {
            // Example: a 25.2 mm bar with 20 mm aggregate gives max(30, 35.3, 28) = 35.3 mm.
            return Math.Max(30.0, Math.Max(1.4 * barDiameterMm, 1.4 * maxAggregateSizeMm));
        }
    }
}
