using System;

namespace Etabs.Plugins.Ca
{
    /// <summary>CSA A23.3-24 concrete material constants and helpers.</summary>
    public static class CaConcrete
    {
        /// <summary>Strength resistance factor for normal-density concrete (Cl. 8.4.2.2).</summary>
        public const double PhiC = 0.65;
        /// <summary>Reinforcing steel factor (Cl. 8.4.3).</summary>
        public const double PhiS = 0.85;
        /// <summary>Prestressing steel factor (Cl. 8.4.4).</summary>
        public const double PhiP = 0.9;

        /// <summary>Modulus of elasticity of structural reinforcing steel (Cl. 8.2.4).</summary>
        public const double EsMpa = 200000.0;

        /// <summary>Lambda per CSA 8.6.5 — normal-density concrete.</summary>
        public const double LambdaNormal = 1.0;
        /// <summary>Lambda per CSA 8.6.5 — semi-low-density concrete.</summary>
        public const double LambdaSemiLowDensity = 0.85;
        /// <summary>Lambda per CSA 8.6.5 — low-density "structural lightweight".</summary>
        public const double LambdaLowDensity = 0.75;

        /// <summary>Cl. 8.2.4 — SFRS members maximum fc (MPa).</summary>
        public const double MaxSfrsFcMpa = 80.0;
        /// <summary>Cap value for sqrt(fc') to prevent over-stated tensile strength at high fc' (MPa).</summary>
        public const double MaxSqrtFcMpa = 8.0;

        /// <summary>
        /// CSA A23.3-24 Eq. 8.4 / 8.5: short-term static modulus of elasticity of concrete.
        ///   gamma_c normal: Ec = 4500 * sqrt(fc)             (Cl. 8.6.2.2)
        ///   gamma_c variable: Ec = (3300 sqrt(fc') + 6900) * (gamma_c / 2300)^1.5  (Cl. 8.6.2.3)
        /// </summary>
        public static double Ec(double fcMpa, double gammaCKgPerM3 = 2400.0)
        {
            // Zero or negative strength returns 0 instead of letting Math.Sqrt produce NaN.
            if (fcMpa <= 0.0) return 0.0;
            // Uses the density-dependent form. With the default 2400 kg/m³ the density term is
            // (2400/2300)^1.5 ≈ 1.066. Example: f'c = 30 MPa gives (3300 × 5.477 + 6900) × 1.066 ≈
            // 26 620 MPa.
            return (3300.0 * Math.Sqrt(fcMpa) + 6900.0) * Math.Pow(gammaCKgPerM3 / 2300.0, 1.5);
        }

        /// <summary>Simpler normal-density approximation: 4500 sqrt(fc).</summary>
        public static double EcNormal(double fcMpa)
        {
            if (fcMpa <= 0.0) return 0.0;
            // Example: f'c = 30 MPa gives 4500 × 5.477 ≈ 24 650 MPa, lower than Ec(30) with the
            // default density.
            return 4500.0 * Math.Sqrt(fcMpa);
        }

        /// <summary>Modulus of rupture fr per CSA A23.3 Cl. 8.6.5: 0.6 * lambda * sqrt(fc)</summary>
        public static double Fr(double fcMpa, double lambda = 1.0)
        {
            if (fcMpa <= 0.0) return 0.0;
            // lambda is not checked; pass one of the Lambda constants. Example: f'c = 30 MPa with
            // lambda 1.0 gives 0.6 × 5.477 ≈ 3.29 MPa.
            return 0.6 * lambda * Math.Sqrt(fcMpa);
        }

        /// <summary>
        /// CSA A23.3-24 Table 8 — minimum clear cover (mm) for typical reinforced concrete cast
        /// against earth or in formwork, by exposure class. Bar diameter and aggregate size may govern per Cl. 8.6.1.1.
        /// </summary>
        public static double ClearCoverMm(CaCoverMemberType memberType, CaExposureClass exposure,
            double nominalBarDiameterMm = 0.0, double maxAggregateSizeMm = 20.0)
        {
            // Table 8 base values (CSA A23.3-24, common rows):
            // cast against earth/formwork: 75 mm.
            double baseMm = 0.0;
            // Cast against earth is 75 mm whatever the exposure. Any member type other than the
            // two named takes the last branch.
            if (memberType == CaCoverMemberType.CastAgainstEarth)
                baseMm = 75.0;
            else if (memberType == CaCoverMemberType.BeamOrColumn)
            {
                switch (exposure)
                {
                    case CaExposureClass.N: baseMm = 30.0; break;
                    case CaExposureClass.F_S: baseMm = 40.0; break;
                    default: baseMm = 60.0; break;
                }
            }
            else
            {
                switch (exposure)
                {
                    case CaExposureClass.N: baseMm = 20.0; break;
                    case CaExposureClass.F_S: baseMm = 40.0; break;
                    default: baseMm = 60.0; break;
                }
            }

            // Cl. 8.6.1.1: minimum clear spacing / cover should be at least the larger of G and the
            // bar diameter, and should also be at least the max aggregate size (with multipliers).
            double dimFactor;
            // The same multiplier scales both the bar diameter and the aggregate size. Exposures
            // other than N and F_S take 2.0.
            switch (exposure)
            {
                case CaExposureClass.N: dimFactor = 1.0; break;
                case CaExposureClass.F_S: dimFactor = 1.5; break;
                default: dimFactor = 2.0; break;
            }
            double cov = baseMm;
            if (nominalBarDiameterMm > 0.0) cov = Math.Max(cov, dimFactor * nominalBarDiameterMm);
            // Either term is skipped when zero. The 20 mm aggregate default alone sets a floor of
            // 20, 30 or 40 mm by exposure. Example: formwork, F_S, 25M bar (25.2 mm) gives max(40,
            // 37.8, 30) = 40 mm.
            if (maxAggregateSizeMm    > 0.0) cov = Math.Max(cov, dimFactor * maxAggregateSizeMm);
            return cov;
        }

        /// <summary>Cl. 8.6.1.1: minimum clear spacing between parallel bars (mm).</summary>
        public static double MinClearBarSpacingMm(double barDiameterMm, double maxAggregateSizeMm = 20.0)
        {
            const double baseMm = 30.0;
            // The result is never below 30 mm for finite inputs. Example: a 25.2 mm bar with 20 mm
            // aggregate gives max(30, 35.3, 28) = 35.3 mm.
            return Math.Max(baseMm, Math.Max(1.4 * barDiameterMm, 1.4 * maxAggregateSizeMm));
        }
    }
}
