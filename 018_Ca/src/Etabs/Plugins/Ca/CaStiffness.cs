namespace Etabs.Plugins.Ca
{
    /// <summary>
    /// Effective stiffness approximations per CSA A23.3 Cl. 10.11.1 / Cl. 10.10.4
    /// and the alpha_c / alpha_w factors for columns and walls.
    /// </summary>
    public static class CaStiffness
    {
        // CSA A23.3 Cl. C-10.11.4.
        public const double BeamIe = 0.40;
        public const double SlabFrameIe = 0.20;

        public const double CouplingBeamConventionalAve = 0.15;
        public const double CouplingBeamConventionalIe = 0.40;
        public const double CouplingBeamDiagonalAve = 0.45;
        public const double CouplingBeamDiagonalIe = 0.25;

        // CSA A23.3 Cl. 10.10.4.4 — stability index Q limit.
        public const double MaxStabilityIndexQ = 1.0 / 3.0;

        /// <summary>
        /// alpha_c for rectangular tied columns, CSA A23.3-14 Eq. C-20.
        /// </summary>
        public static double ColumnAlphaC(double psN, double fcMpa, double agMm2)
        {
            // Invalid section data returns the lower bound 0.5.
            if (fcMpa <= 0.0 || agMm2 <= 0.0) return 0.5;
            // With P in N, f'c in MPa and Ag in mm², the ratio is dimensionless. Example: a ratio
            // of 0.5 gives 0.8; 0.833 or more clamps to 1.0; tension (negative P) clamps to 0.5.
            double psnOverAgFc = psN / (fcMpa * agMm2);
            double ac = 0.5 + 0.6 * psnOverAgFc;
            if (ac > 1.0) return 1.0;
            if (ac < 0.5) return 0.5;
            return ac;
        }

        /// <summary>
        /// beta_w / alpha_w for walls per Eq. C-25 (CSA A23.3-14):
        /// alpha_w = 1 - 0.35 * (rho_d * rho_0 / gamma_w - 1).
        /// </summary>
        public static double WallAlphaW(double rd, double ro, double gammaW)
        {
            // A non-positive gammaW falls back to ro, and if that is also non-positive the result
            // is 1.0.
            double g = gammaW > 0.0 ? gammaW : ro;
            if (g <= 0.0) return 1.0;
            // Example: rd = 2, ro = 1.5, g = 1.5 gives 1 - 0.35 x (2 - 1) = 0.65.
            double alpha = 1.0 - 0.35 * (rd * ro / g - 1.0);
            if (alpha < 0.5) return 0.5;
            if (alpha > 1.0) return 1.0;
            return alpha;
        }

        /// <summary>Default conservative approximation: gamma_w = rho_0.</summary>
        public static double WallAlphaWDefault(double rd, double ro)
        {
            // With gamma_w = ro the ratio reduces to rd, giving alpha_w = 1 - 0.35 x (rd - 1),
            // clamped to the range 0.5 to 1.0.
            return WallAlphaW(rd, ro, ro);
        }
    }
}
