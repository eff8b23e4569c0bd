namespace Etabs.Plugins.Ca
{
    /// <summary>
    /// Cracked-section stiffness modifiers per CSA A23.3-24 Cl. 10.14.1 (axial-flexural
    /// members) and Cl. 11.8.2.3(b) (shear walls / coupling beams).
    /// </summary>
    public static class CaStiffness
    {
        /// <summary>Beam / cracked slab (horizontal diaphragm) flexural stiffness ratio.</summary>
        public const double BeamIe = 0.4;

        /// <summary>Slab-column flat-slab stiffness ratio per CSA A23.3-24 Cl. 10.12.3.</summary>
        public const double SlabFrameIe = 0.2;

        /// <summary>Conventional reinforced concrete coupling beam average g-value.</summary>
        public const double CouplingBeamConventionalAve = 0.15;

        /// <summary>Conventional reinforced concrete coupling beam Ie g-value.</summary>
        public const double CouplingBeamConventionalIe = 0.4;

        /// <summary>Diagonally reinforced coupling beam average g-value.</summary>
        public const double CouplingBeamDiagonalAve = 0.45;

        /// <summary>Diagonally reinforced coupling beam Ie g-value.</summary>
        public const double CouplingBeamDiagonalIe = 0.25;

        /// <summary>Maximum P-delta stability index allowed for Ie reduction (Cl. 11.8.2.3(b)).</summary>
        public const double MaxStabilityIndexQ = 1.0 / 3.0;

        /// <summary>
        /// Column section modification factor alpha_c:
        /// alpha_c = 0.5 + 0.6 * Psd / (fc' * Ag), constrained to 0.5–1.0.
        /// </summary>
        public static double ColumnAlphaC(double psN, double fcMpa, double agMm2) {
            // A non-positive fc' or Ag returns the lower bound of 0.5.
            if (fcMpa <= 0.0 || agMm2 <= 0.0) return 0.5;
            double raw = psN / (fcMpa * agMm2);
            // For Ps = 1,500,000 N, fc' = 30 and Ag = 250,000: raw = 0.2, so v = 0.62. Any
            // Ps/(fc'·Ag) of 0.833 or more gives 1.0. Tension (negative Ps) gives 0.5.
            double v = 0.5 + 0.6 * raw;
            if (v > 1.0) return 1.0;
            if (v < 0.5) return 0.5;
            return v;
        }

        /// <summary>
        /// Shear wall section modification factor alpha_w:
        /// alpha_w = 1 − 0.35 (Rd Ro / gamma_w − 1), constrained to 0.5–1.0.
        /// </summary>
        public static double WallAlphaW(double rd, double ro, double gammaW) {
            // A non-positive gamma_w falls back to Ro. If Ro is also non-positive, the result is
            // 1.0.
            double denom = gammaW > 0.0 ? gammaW : ro;
            if (denom <= 0.0) return 1.0;
            // When gamma_w = Ro, this reduces to 1 − 0.35(Rd − 1). Rd = 2 gives 0.65, Rd ≤ 1 gives
            // 1.0, and Rd ≥ 2.43 is clamped to 0.5.
            double raw = 1.0 - 0.35 * (rd * ro / denom - 1.0);
            if (raw < 0.5) return 0.5;
            if (raw > 1.0) return 1.0;
            return raw;
        }

        /// <summary>Same as <see cref="WallAlphaW(double, double, double)"/> with gamma_w = Ro.</summary>
        public static double WallAlphaWDefault(double rd, double ro) {
            return WallAlphaW(rd, ro, ro);
        }
    }
}
