using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ETABSv1;

/// <summary>
/// SteelPMMState.cs
/// Persistent context state for the steel P-M check-and-upgrade loop.
/// Tracks upgrade history, cap-blocked members, chain failures and final report state.
/// </summary>
public class SteelPMMState
{
        public DimensionCaps Caps { get; private set; }
        public int CurrentIteration { get; set; }
        public string ActiveDesignCode { get; set; }
        public int TotalSteelMembers { get; set; }
        public List<SteelMemberCheckRow> FinalFailed { get; set; }
        public List<SteelMemberCheckRow> CappedLocked { get; set; }
        public List<Omega0ColumnRow> FinalOmega0Rows { get; set; }
        public List<AlignmentChartColumnRow> FinalAlignmentKRows { get; set; }
        public List<CastellatedBeamRow> FinalCastellatedRows { get; set; }
        public List<UpgradedSteelMember> UpgradedDetails { get; private set; }
        public HashSet<string> UpgradedNames { get; private set; }
        public HashSet<string> CapBlocked { get; private set; }
        public List<string> ChainFailures { get; private set; }

        /// <summary>
        /// Parses the caps string and initializes all state collections.
        /// </summary>
        /// <param name="capsText">Dimension cap string.</param>
        public SteelPMMState(string capsText)
        {
            Caps = DimensionCaps.Parse(capsText);
            FinalFailed = new List<SteelMemberCheckRow>();
            CappedLocked = new List<SteelMemberCheckRow>();
            FinalOmega0Rows = new List<Omega0ColumnRow>();
            FinalAlignmentKRows = new List<AlignmentChartColumnRow>();
            FinalCastellatedRows = new List<CastellatedBeamRow>();
            UpgradedDetails = new List<UpgradedSteelMember>();
            // Names compare case-insensitively, so the same member in different casing is held
            // once.
            UpgradedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            CapBlocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            ChainFailures = new List<string>();
        }

        /// <summary>
        /// Records a successful section upgrade in the state tracking collections.
        /// </summary>
        /// <param name="frame">The steel frame whose section was changed.</param>
        /// <param name="oldSection">Previous section name.</param>
        /// <param name="newSection">New section name.</param>
        /// <param name="reason">Human-readable reason for the upgrade.</param>
        public void RecordUpgrade(SteelFrameInfo frame, string oldSection, string newSection, string reason)
        {
            // Names stay unique, but UpgradedDetails gains a row on every call. A member upgraded
            // twice has one name and two detail rows.
            UpgradedNames.Add(frame.UniqueName);
            // The iteration is taken from CurrentIteration, so set it before calling.
            UpgradedDetails.Add(new UpgradedSteelMember
            {
                UniqueName = frame.UniqueName,
                Label = frame.Label,
                Story = frame.Story,
                Role = frame.Role,
                OldSection = oldSection,
                NewSection = newSection,
                Reason = reason,
                Iteration = CurrentIteration
            });
        }
}



/// <summary>
/// SteelPMMResult.cs
/// Wrapper for the completion metrics of the steel P-M iterative design plugin loop.
/// </summary>
public class SteelPMMResult
{
        public bool Success { get; set; }
        public string Message { get; set; }
        public int TotalIterations { get; set; }
        public int TotalSteelMembers { get; set; }
        public int FailedMembers { get; set; }
        public int UpgradedMembers { get; set; }
        public string ActiveDesignCode { get; set; }
        public string ReportFolderPath { get; set; }
        public DateTime CompletedAt { get; set; }
}



/// <summary>
/// SteelSection.cs
/// Section entry with geometry and design properties.
/// Provides sorting score helpers for role-specific section selection.
/// </summary>
public class SteelSection
{
        public string Name { get; set; }
        public SteelFamily Family { get; set; }
        public string Material { get; set; }
        public bool ExistsInModel { get; set; }
        public double Depth { get; set; }
        public double Width { get; set; }
        public double Tf { get; set; }
        public double Tw { get; set; }
        public double Spacing { get; set; }
        public double Area { get; set; }
        public double I33 { get; set; }
        public double I22 { get; set; }
        public double Z33 { get; set; }
        public double Z22 { get; set; }
        public double S33 { get; set; }
        public double S22 { get; set; }
        public double R33 { get; set; }
        public double R22 { get; set; }

        /// <summary>
        /// A radius of zero or less counts as 1e9 so a missing value never becomes the minimum. If
        /// both radii are missing, RMin is 1e9.
        /// </summary>
        public double RMin { get { return Math.Min(R33 > 0 ? R33 : 1e9, R22 > 0 ? R22 : 1e9); } }
        public double WidthCm { get { return Width / 10.0; } }
        public double DepthCm { get { return Depth / 10.0; } }

        /// <summary>
        /// Returns a sorting score for catalog iteration.
        /// Beams use Z33, then I33, then Area; braces use Area+r_min; columns use Area then the geometric mean of I33 and I22.
        /// </summary>
        /// <param name="role">Member role to determine the scoring formula.</param>
        /// <returns>Sorting score.</returns>
        public double SortScore(SteelMemberRole role)
        {
            if (role == SteelMemberRole.Beam)
            {
                if (Z33 > 0) return Z33;
                // This is I33 over half the depth, the elastic modulus, used when Z33 is missing.
                // The depth floor of 1 avoids dividing by zero. Example: I33 1e8, Depth 400 gives
                // 1e8 / 200 = 5e5.
                if (I33 > 0) return I33 / Math.Max(Depth * 0.5, 1.0);
                return Area;
            }
            if (role == SteelMemberRole.Brace)
            {
                // Area times 100 dominates, and RMin mostly separates sections of equal area.
                // Example: Area 2000, RMin 30 gives 200030.
                return Area * 100.0 + RMin;
            }
            // Columns and any role other than Beam or Brace land here. Area times 10000 outweighs
            // the inertia term, so the inertia term mostly separates sections of equal area. Each
            // inertia is floored at 1 so a missing one does not zero the product. Example: Area
            // 5000, I33 4e8, I22 1e8 gives 5e7 + 2e8 * 0.01 = 5.2e7.
            return Area * 10000.0 + Math.Sqrt(Math.Max(I33, 1.0) * Math.Max(I22, 1.0)) * 0.01;
        }

        public override string ToString()
        {
            // Area is divided by 100 to print cm², matching the mm-to-cm conversions above. The
            // invariant culture keeps the decimal point the same under any locale.
            return Name + " [" + Family + ", A=" + (Area / 100.0).ToString("F1", CultureInfo.InvariantCulture) + "cm²]";
        }
}



/// <summary>
/// SteelFrameInfo.cs
/// Data record describing a single steel frame member read from the model.
/// </summary>
public class SteelFrameInfo
{
        public string UniqueName { get; set; }
        public string Label { get; set; }
        public string Story { get; set; }
        public string Section { get; set; }
        public SteelMemberRole Role { get; set; }
        public string Point1 { get; set; }
        public string Point2 { get; set; }
        public double ZBottom { get; set; }
        public double ZTop { get; set; }
        public double LengthMm { get; set; }
}
