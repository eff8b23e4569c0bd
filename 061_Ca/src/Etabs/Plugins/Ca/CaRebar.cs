namespace Etabs.Plugins.Ca
{
    /// <summary>
    /// Canadian metric rebar size: nominal diameter (mm), bar area (mm&#178;) and mass (kg/m).
    /// </summary>
    public sealed class CaRebarSpec
    {
        public string Designation { get; private set; }
        public int SizeNumber { get; private set; }
        public double NominalDiameterMm { get; private set; }
        public double AreaMm2 { get; private set; }
        public double MassKgPerM { get; private set; }

        public CaRebarSpec(string designation, int sizeNumber, double nominalDiameterMm, double areaMm2, double massKgPerM)
        {
            Designation = designation;
            SizeNumber = sizeNumber;
            NominalDiameterMm = nominalDiameterMm;
            AreaMm2 = areaMm2;
            MassKgPerM = massKgPerM;
        }
    }

    public static class CaRebar
    {
        /// <summary>
        /// Mass follows area at 7850 kg/m³: 100 mm² × 0.00785 = 0.785 kg/m, and 500 mm² gives 3.925
        /// kg/m.
        /// </summary>
        public static readonly CaRebarSpec Bar10M = new CaRebarSpec("10M", 10, 11.3, 100.0, 0.785);
        public static readonly CaRebarSpec Bar15M = new CaRebarSpec("15M", 15, 16.0, 200.0, 1.570);
        public static readonly CaRebarSpec Bar20M = new CaRebarSpec("20M", 20, 19.5, 300.0, 2.355);
        public static readonly CaRebarSpec Bar25M = new CaRebarSpec("25M", 25, 25.2, 500.0, 3.925);
        public static readonly CaRebarSpec Bar30M = new CaRebarSpec("30M", 30, 29.9, 700.0, 5.495);
        public static readonly CaRebarSpec Bar35M = new CaRebarSpec("35M", 35, 35.7, 1000.0, 7.850);
        public static readonly CaRebarSpec Bar45M = new CaRebarSpec("45M", 45, 43.7, 1500.0, 11.775);
        public static readonly CaRebarSpec Bar55M = new CaRebarSpec("55M", 55, 56.4, 2500.0, 19.625);

        /// <summary>
        /// Entries are in ascending area. FindSmallestForArea returns the first match, so it
        /// depends on this order.
        /// </summary>
        public static readonly CaRebarSpec[] All = new[] { Bar10M, Bar15M, Bar20M, Bar25M, Bar30M, Bar35M, Bar45M, Bar55M };

        /// <summary>Gets a rebar spec by designation (e.g. "20M"). Case-insensitive. Returns <c>null</c> if unknown.</summary>
        public static CaRebarSpec Get(string designation)
        {
            if (string.IsNullOrWhiteSpace(designation))
                return null;
            string norm = designation.Trim().ToUpperInvariant();
            // A missing "M" is appended, so "20", "20m" and " 20M " all match "20M".
            if (!norm.EndsWith("M", System.StringComparison.Ordinal))
                norm = norm + "M";
            foreach (var spec in All)
            {
                if (string.Equals(spec.Designation, norm, System.StringComparison.Ordinal))
                    return spec;
            }
            return null;
        }

        /// <summary>Gets a rebar spec by size number (e.g. 20). Returns <c>null</c> if unknown.</summary>
        public static CaRebarSpec GetBySize(int sizeNumber)
        {
            foreach (var spec in All)
            {
                if (spec.SizeNumber == sizeNumber)
                    return spec;
            }
            return null;
        }

        /// <summary>
        /// Finds the smallest rebar with area >= <paramref name="minAreaMm2"/>.
        /// Returns <c>null</c> if no bar in the table satisfies the requested area.
        /// </summary>
        public static CaRebarSpec FindSmallestForArea(double minAreaMm2)
        {
            // The first bar with enough area is returned. For example, 350 mm² gives 25M (500
            // mm²). Zero or a negative area gives 10M. Anything above 2500 mm² gives null.
            foreach (var spec in All)
            {
                if (spec.AreaMm2 >= minAreaMm2)
                    return spec;
            }
            return null;
        }
    }
}
