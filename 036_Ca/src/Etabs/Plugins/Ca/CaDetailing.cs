using System;

namespace Etabs.Plugins.Ca
{
    /// <summary>
    /// Simplified reinforcement development/lap-splice estimates for the Canadian codepack
    /// (not a full Clause 12 design calculator).
    /// </summary>
    public static class CaDetailing
    {
        /// <summary>Minimum tension development length in mm (tool floor; engineers override per clause).</summary>
        public const double MinDevelopmentLengthMm = 300.0;

        /// <summary>k4 – reinforcement size factor (Clause 12.2.4 simplified).</summary>
        public static double BarSizeFactorK4(double barDiameterMm)
        {
            // 20 mm bars and smaller get 0.8, so exactly 20 mm is included.
            return barDiameterMm <= 20.0 ? 0.8 : 1.0;
        }

        /// <summary>
        /// Simplified tension development length <c>ld</c> in mm. Uses scalar k-factors (no coefficient
        /// database); defaults combine gross/medium factors suitable for a quick estimate.
        /// </summary>
        public static double SimplifiedTensionLdMm(
            double barDiameterMm,
            double fyMpa,
            double fcMpa,
            double k1 = 1.0,
            double k2 = 1.0,
            double k3 = 1.0,
            bool hasMinTiesOrAdequateSpacing = true)
        {
            // A non-positive or otherwise invalid input returns the 300 mm floor rather than
            // throwing, so callers always get a usable length.
            if (barDiameterMm <= 0 || fyMpa <= 0 || fcMpa <= 0) return MinDevelopmentLengthMm;

            // 0.45 applies when ties or spacing are adequate, and 0.6 otherwise.
            double coverAndSpacing = hasMinTiesOrAdequateSpacing ? 0.45 : 0.6;
            double k4 = BarSizeFactorK4(barDiameterMm);
            // Capping the root at 8 means f'c above 64 MPa gives no further shortening.
            double fcCap = Math.Min(Math.Sqrt(fcMpa), 8.0);

            // With a 25 mm bar, fy 400 and f'c 30, k4 is 1.0 and sqrt(30) is about 5.477. That
            // gives 0.45 * 400 / 5.477 * 25 = about 822 mm.
            double ld = coverAndSpacing * k1 * k2 * k3 * k4 * (fyMpa / fcCap) * barDiameterMm;
            return Math.Max(MinDevelopmentLengthMm, ld);
        }

        /// <summary>Tension lap splice length as a multiple of development length (Class A/B / shear wall 21.5).</summary>
        public static double TensionLapSpliceMm(double ldMm, CaLapSpliceClass spliceClass)
        {
            double factor;
            switch (spliceClass)
            {
                case CaLapSpliceClass.ClassA:
                    factor = 1.0;
                    break;
                case CaLapSpliceClass.ShearWallClause21_5:
                    factor = 1.5;
                    break;
                // ClassB and any unlisted value take 1.3.
                default:
                    factor = 1.3;
                    break;
            }
            // The floor is applied again, so a caller-supplied ld below 300 mm still yields 300.
            return Math.Max(MinDevelopmentLengthMm, factor * ldMm);
        }

        /// <summary>Compression lap splice length per Clause 7.7.3 (mm).</summary>
        public static double CompressionLapSpliceMm(double barDiameterMm, double fyMpa)
        {
            if (barDiameterMm <= 0 || fyMpa <= 0) return MinDevelopmentLengthMm;

            // fy 400 with a 20 mm bar gives 0.073 * 400 * 20 = 584 mm. fy 500 with a 20 mm bar
            // gives (66.5 - 24) * 20 = 850 mm.
            double lb = fyMpa <= 400.0
                ? 0.073 * fyMpa * barDiameterMm
                : (0.133 * fyMpa - 24.0) * barDiameterMm;
            return Math.Max(MinDevelopmentLengthMm, lb);
        }
    }
}
