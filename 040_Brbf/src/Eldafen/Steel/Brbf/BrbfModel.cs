/*
 * Defines the model-side data used by the brace checks: member roles and brace layouts, section
 * properties read from ETABS, frame members with end coordinates and derived midpoints, and the
 * check parameters. The parameters are read from the control form and fall back to defaults or are
 * clamped when the entries are out of range.
 */
using System;
using System.Linq;
using ETABSv1;
using Etabs.Sdk;

namespace Eldafen.Steel.Brbf
{
    public enum FrameRole { Unknown, Column, Beam, Brace }

    public enum BraceConfig { SingleDiagonal, XBrace, ChevronV, ChevronInvertedV }

    /// <summary>
    /// اطلاعات مقطع فولادی تعریف شده در مدل ETABS
    /// </summary>
    public class SteelSectionInfo
    {
        public string Name { get; set; }
        public eFramePropType PropType { get; set; }
        public string Material { get; set; }
        public double Fy { get; set; }
        public double Fu { get; set; }
        public double E { get; set; }

        public double Area { get; set; }
        public double I33 { get; set; }
        public double I22 { get; set; }
        public double Z33 { get; set; }
        public double Z22 { get; set; }
        public double S33 { get; set; }
        public double R33 { get; set; }
        public double R22 { get; set; }
        /// <summary>
        /// A zero radius is ignored in favour of the other one. For example, R22 = 0 and R33 = 50
        /// give 50; if both are zero the result is 0.
        /// </summary>
        public double RMin => Math.Min(R22 > 0 ? R22 : R33, R33 > 0 ? R33 : R22);

        public double Depth { get; set; }
        public double Width { get; set; }
        public double Tf { get; set; }
        public double Tw { get; set; }
        public bool IsSteel { get; set; }
    }

    /// <summary>
    /// SectionName can change: the upgrade overwrites it on columns it resizes.
    /// </summary>
    public class FrameMember
    {
        public string UniqueName { get; set; }
        public string Label { get; set; }
        public string Story { get; set; }
        public string SectionName { get; set; }
        public string Point1 { get; set; }
        public string Point2 { get; set; }

        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double Z1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
        public double Z2 { get; set; }

        /// <summary>
        /// Midpoints are used to group columns into vertical stacks (X, Y) and to order them top to
        /// bottom (Z).
        /// </summary>
        public double MidX => 0.5 * (X1 + X2);
        public double MidY => 0.5 * (Y1 + Y2);
        public double MidZ => 0.5 * (Z1 + Z2);

        public double Length { get; set; }
        public double StoryHeightMm { get; set; }
        public double AngleRad { get; set; }

        public FrameRole Role { get; set; }
        public BraceConfig Config { get; set; }
        public string LineId { get; set; }

        public string DirectionAxis { get; set; }
    }

    public class BrbfParameters
    {
        public double OmegaFactor { get; set; }
        public double BetaFactor { get; set; }
        public double RyFactor { get; set; }
        public double CdFactor { get; set; }
        public bool AutoUpgrade { get; set; }
        public int MaxIterations { get; set; }
        public bool AllowNewSections { get; set; }

        public static BrbfParameters FromForm(ControlContext ctx)
        {
            // Each factor below 1.0 is replaced by its default, not clamped. For example, an ω
            // entry of 0.9 becomes 1.35.
            double omega = ctx.GetNumber("OmegaFactor", 1.35);
            if (omega < 1.0) omega = 1.35;
            double beta = ctx.GetNumber("BetaFactor", 1.1);
            if (beta < 1.0) beta = 1.1;
            double ry = ctx.GetNumber("RyFactor", 1.15);
            if (ry < 1.0) ry = 1.15;
            double cd = ctx.GetNumber("CdFactor", 5.0);
            if (cd < 1.0) cd = 5.0;
            bool autoUpgrade = ctx.GetBool("AutoUpgrade", true);
            // The value is rounded and then clamped to 1–10, so 12.4 becomes 10 and 0 becomes 1.
            // Math.Round rounds halves to even, so 2.5 becomes 2.
            int maxIter = (int)Math.Round(ctx.GetNumber("MaxIterations", 3));
            if (maxIter < 1) maxIter = 1;
            if (maxIter > 10) maxIter = 10;
            bool allowNew = ctx.GetBool("AllowNewSections", true);

            // With auto-upgrade off, MaxIterations is forced to 1 whatever was entered.
            return new BrbfParameters
            {
                OmegaFactor = omega,
                BetaFactor = beta,
                RyFactor = ry,
                CdFactor = cd,
                AutoUpgrade = autoUpgrade,
                MaxIterations = autoUpgrade ? maxIter : 1,
                AllowNewSections = allowNew
            };
        }
    }
}
