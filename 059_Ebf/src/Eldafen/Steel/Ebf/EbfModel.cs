/*
 * Defines the plain data the check works on: section properties read from the model, frame members
 * with end coordinates and a role, and each detected link with its braces, outside beams and
 * adjacent columns. The only logic here is derived midpoints and the minimum radius of gyration.
 * EbfUpgrade reads UniqueName, SectionName and Role from members, and PropType, Z33, Area and the
 * plate dimensions from sections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ETABSv1;

namespace Eldafen.Steel.Ebf
{
    public class SteelSectionInfo
    {
        public string Name { get; set; }
        /// <summary>
        /// Compared for equality in EbfUpgrade so that a replacement section keeps the same shape
        /// family.
        /// </summary>
        public eFramePropType PropType { get; set; }
        public string Material { get; set; }
        public double Fy { get; set; }
        public double Fu { get; set; }
        public double E { get; set; }
        public double Area { get; set; }
        public double I33 { get; set; }   // strong axis
        public double I22 { get; set; }   // weak axis
        public double Z33 { get; set; }   // plastic section modulus, strong axis
        public double S33 { get; set; }   // elastic section modulus, strong axis
        public double R33 { get; set; }   // radius of gyration, strong axis
        public double R22 { get; set; }   // radius of gyration, weak axis
        /// <summary>
        /// Treats a non-positive radius as missing. With R22=0 and R33=50, both arguments become 50
        /// and the result is 50. With R22=30 and R33=50, the result is 30. If both are
        /// non-positive, the smaller of the two is returned.
        /// </summary>
        public double RMin { get { return Math.Min(R22 > 0 ? R22 : R33, R33 > 0 ? R33 : R22); } }
        /// <summary>
        /// Depth, Width, Tf and Tw drive the dimensions generated in CreateLargerSection; for box
        /// and pipe sections, Tw serves as the wall thickness.
        /// </summary>
        public double Depth { get; set; }
        public double Width { get; set; }
        public double Tf { get; set; }     // flange thickness
        public double Tw { get; set; }     // web thickness
        public bool IsSteel { get; set; }
    }

    public enum EbfFrameRole
    {
        Unknown = 0,
        Column  = 1,
        Beam    = 2,
        Brace   = 3
    }

    public class FrameMember
    {
        /// <summary>
        /// The key used when assigning a new section in the model and when preventing a member from
        /// being upgraded twice in one pass.
        /// </summary>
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
        public double Length { get; set; }
        public double AngleRad { get; set; }
        public EbfFrameRole Role { get; set; }
        public string DirectionAxis { get; set; }

        /// <summary>
        /// The midpoints are plain averages of the end coordinates, in whatever units those
        /// coordinates hold.
        /// </summary>
        public double MidX { get { return (X1 + X2) / 2.0; } }
        public double MidY { get { return (Y1 + Y2) / 2.0; } }
        public double MidZ { get { return (Z1 + Z2) / 2.0; } }
    }

    public class DetectedLink
    {
        public FrameMember LinkBeam { get; set; }
        public double       BayLengthMm { get; set; }
        public List<FrameMember> ConnectedBraces { get; set; }
        public List<FrameMember> BeamsOutsideLink { get; set; }
        public List<FrameMember> AdjacentColumns { get; set; }

        /// <summary>
        /// Creates the three lists empty so callers can add members without null checks.
        /// </summary>
        public DetectedLink()
        {
            ConnectedBraces    = new List<FrameMember>();
            BeamsOutsideLink   = new List<FrameMember>();
            AdjacentColumns    = new List<FrameMember>();
        }
    }
}
