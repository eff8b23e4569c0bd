namespace Etabs.Plugins.Ca
{
    /// <summary>CSA A23.3-24 Cl. 8.8.2 / 8.8.3 effective stiffness constants and helpers.</summary>
    public static class CaStiffness
    {
        /// <summary>Beams Ie = 0.4 Ig (Cl. 8.8.2).</summary>
        public const double BeamIe = 0.4;
        /// <summary>Two-way slab / wall / column Ie = 0.2 Ig (Cl. 8.8.2).</summary>
        public const double SlabFrameIe = 0.2;
        /// <summary>Conventional coupling beams: 0.15 Ig when an average is required (Cl. 8.8.3.3).</summary>
        public const double CouplingBeamConventionalAve = 0.15;
        /// <summary>Conventional coupling beams: 0.4 Ig when deformation-based sizing is used (Cl. 8.8.3.3).</summary>
        public const double CouplingBeamConventionalIe = 0.4;
        /// <summary>Diagonally-reinforced coupling beams: average 0.45 Ig (Cl. 8.8.3.2).</summary>
        public const double CouplingBeamDiagonalAve = 0.45;
        /// <summary>Diagonally-reinforced coupling beams: minimum 0.25 Ig per pier face... (Cl. 8.8.3.2).</summary>
        public const double CouplingBeamDiagonalIe = 0.25;

        /// <summary>Cl. 8.8.7.4: stability index limit Q = 1/3 (i.e., 0.33).</summary>
        public const double MaxStabilityIndexQ = 1.0 / 3.0;

        /// <summary>
        /// CSA A23.3-24 Cl. 8.8.3.4 column-stiffness multiplier alpha_c.
        ///   alpha_c = 0.5 + 0.6 * (Ps / (f'c * Ag))   (clamped to [0.5, 1.0])
        /// where Ps is the factored axial force under load combination 5b, in N.
        /// </summary>
        public static double ColumnAlphaC(double psN, double fcMpa, double agMm2)
        {
            // Missing strength or area returns the lower bound 0.5 instead of dividing by zero.
            if (fcMpa <= 0.0 || agMm2 <= 0.0) return 0.5;
            // psN must be in newtons, since N / (MPa × mm²) is dimensionless. Example: Ps = 2 000
            // 000 N, f'c = 30 MPa and Ag = 200 000 mm² give 0.333 and alpha 0.7. Tension clamps to
            // 0.5, and ratios of 0.833 or more clamp to 1.0.
            double demand = psN / (fcMpa * agMm2);
            double alpha = 0.5 + 0.6 * demand;
            if (alpha > 1.0) return 1.0;
            if (alpha < 0.5) return 0.5;
            return alpha;
        }

        /// <summary>
        /// CSA A23.3-24 Cl. 8.8.3.4 wall-stiffness multiplier alpha_w.
        ///   alpha_w = 1 - 0.35 (R_d R_o / gamma_w - 1)   (Cl. 8.8.3.5)
        /// result clamped to [0.5, 1.0].
        /// </summary>
        /// <param name="rd">Force-modification factor R_d of the wall system.</param>
        /// <param name="ro">Overstrength factor R_o of the wall system.</param>
        /// <param name="gammaW">Wall-pier direct compression utilisation; pass R_o/set to R_o for default.</param>
        public static double WallAlphaW(double rd, double ro, double gammaW)
        {
            // Zero or negative gammaW falls back to ro.
            double g = gammaW > 0.0 ? gammaW : ro;
            if (g <= 0.0) return 1.0;
            // With g = ro this is 1 − 0.35(Rd − 1). Rd 2.0 gives 0.65; Rd 3.5 gives 0.125, which
            // clamps to 0.5.
            double alpha = 1.0 - 0.35 * (rd * ro / g - 1.0);
            if (alpha < 0.5) return 0.5;
            if (alpha > 1.0) return 1.0;
            return alpha;
        }

        /// <summary>Convenience: Cl. 8.8.3.5 wall stiffness multiplier with gamma_w = R_o (the default).</summary>
        public static double WallAlphaWDefault(double rd, double ro)
        {
            return WallAlphaW(rd, ro, ro);
        }
    }
}
