/*
 * Holds the result records of the EBF check: for each link, its classification, compactness,
 * strength and rotation values, and for each related member, its capacity-design ratios. The pass
 * flags are computed from those values rather than stored. EbfEvaluationSnapshot gathers both
 * lists and counts the failures. EbfUpgrade.UpgradeFailingMembers reads the failing entries, and
 * EbfReport.Build reads the counts. Passed, StrengthPassed and RotationPassed are evaluated on
 * every read, so they follow any later change to the ratios or limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ETABSv1;

namespace Eldafen.Steel.Ebf
{
    /// <summary>
    /// Explicit values keep the three categories stable if they are stored or cast to int.
    /// </summary>
    public enum LinkClass
    {
        Shear     = 0,
        Intermediate = 1,
        Flexural  = 2
    }

    public class LinkCheckResult
    {
        public DetectedLink Detected { get; set; }
        public SteelSectionInfo Section { get; set; }

        // ---- Link classification ----
        public double LengthMm { get; set; }
        public double VpKN { get; set; }
        public double MpKNm { get; set; }
        public double VnKN { get; set; }
        public double LengthRatio { get; set; }  // e / (Mp/Vp)
        public LinkClass Classification { get; set; }

        // ---- Seismic compactness ----
        public double CompactnessRatio { get; set; }
        public double CompactnessLimit { get; set; }
        public string CompactnessElement { get; set; }
        public bool CompactnessPassed { get; set; }

        // ---- Strength from analysis ----
        public double VuDemandKN { get; set; }
        public double MuDemandKNm { get; set; }
        public double ShearRatio { get; set; }
        public double MomentRatio { get; set; }

        // ---- Rotation ----
        public double StoryDriftElastic { get; set; }
        public double GammaP { get; set; }
        public double GammaPLimit { get; set; }
        /// <summary>
        /// Adds a 1e-6 tolerance so a rotation that equals the limit apart from rounding still
        /// passes; for example, GammaP 0.0800000004 against a limit of 0.08 passes.
        /// </summary>
        public bool RotationPassed { get { return GammaP <= GammaPLimit + 1e-6; } }

        // ---- Intermediate stiffener spacing ----
        public double StiffenerSpacingMm { get; set; }
        public string StiffenerNote { get; set; }

        /// <summary>
        /// A link passes only when all three checks pass; EbfUpgrade selects links to enlarge
        /// through this property.
        /// </summary>
        public bool Passed { get { return CompactnessPassed && StrengthPassed && RotationPassed; } }
        /// <summary>
        /// Both ratios use an inclusive limit of 1.0 with no tolerance, so a ratio of exactly 1.0
        /// passes.
        /// </summary>
        public bool StrengthPassed { get { return ShearRatio <= 1.0 && MomentRatio <= 1.0; } }

        /// <summary>
        /// Copied into the upgrade log as the reason when this link receives a larger section.
        /// </summary>
        public string FailureReason { get; set; }
    }

    /// <summary>
    /// Only InteractionRatio decides Passed; the demand, capacity and factor fields are carried
    /// along for display.
    /// </summary>
    public class CapacityDesignCheckResult
    {
        public FrameMember  Member { get; set; }
        public SteelSectionInfo Section { get; set; }
        /// <summary>
        /// Copied unchanged into RolePersian of the upgrade log record.
        /// </summary>
        public string MemberRolePersian { get; set; }
        public string LinkLabel   { get; set; }
        public double AmplifiedFactor { get; set; }
        public double AxialDemandKN   { get; set; }
        public double AxialCapacityKN { get; set; }
        public double MomentDemandKNm { get; set; }
        public double MomentCapacityKNm { get; set; }
        public double InteractionRatio  { get; set; }
        public bool Passed { get { return InteractionRatio <= 1.0; } }
    }

    public class UpgradedMemberRecord
    {
        public string UniqueName { get; set; }
        public string Label { get; set; }
        public string Story { get; set; }
        public string RolePersian { get; set; }
        public string OldSection { get; set; }
        public string NewSection { get; set; }
        public string Reason { get; set; }
        public int Iteration { get; set; }
    }

    public class EbfEvaluationSnapshot
    {
        public List<LinkCheckResult> LinkChecks { get; set; }
        public List<CapacityDesignCheckResult> CapacityChecks { get; set; }

        public EbfEvaluationSnapshot()
        {
            LinkChecks     = new List<LinkCheckResult>();
            CapacityChecks = new List<CapacityDesignCheckResult>();
        }

        /// <summary>
        /// Failure counts are recomputed from the lists on every read.
        /// </summary>
        public int FailedLinkCount     { get { return LinkChecks.Count(c => !c.Passed); } }
        public int FailedCapacityCount { get { return CapacityChecks.Count(c => !c.Passed); } }
        /// <summary>
        /// Also true for an empty snapshot, which is why EbfReport.Build separately requires at
        /// least one link check before reporting success.
        /// </summary>
        public bool AllPassed { get { return FailedLinkCount == 0 && FailedCapacityCount == 0; } }
    }
}
