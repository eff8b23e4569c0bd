/*
 * Catalogues eight metric deformed bar sizes as immutable specs, with lookups by designation, by
 * size number or by required area. All lists the bars in ascending order of area, and
 * FindSmallestForArea depends on that order.
 */
using System;

namespace Etabs.Plugins.Ca
{
    /// <summary>
    /// CSA G30.18 deformed bars (metric designations).
    /// Area is nominal; mass per CSA G30.18.
    /// </summary>
    public sealed class CaRebarSpec
    {
        public string Designation { get; private set; }
        public int SizeNumber { get; private set; }
        public double NominalDiameterMm { get; private set; }
        public double AreaMm2 { get; private set; }
        public double MassKgPerM { get; private set; }

        public CaRebarSpec(string designation, int sizeNumber, double nominalDiameterMm, double areaMm2, double massKgPerM) {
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
        /// Each bar's size number matches the digits of its designation.
        /// </summary>
        public static readonly CaRebarSpec Bar10M = new CaRebarSpec("10M", 10, 11.3, 100.0, 0.785);
        public static readonly CaRebarSpec Bar15M = new CaRebarSpec("15M", 15, 16.0, 200.0, 1.57);
        public static readonly CaRebarSpec Bar20M = new CaRebarSpec("20M", 20, 19.5, 300.0, 2.355);
        public static readonly CaRebarSpec Bar25M = new CaRebarSpec("25M", 25, 25.2, 500.0, 3.925);
        public static readonly CaRebarSpec Bar30M = new CaRebarSpec("30M", 30, 29.9, 700.0, 5.495);
        public static readonly CaRebarSpec Bar35M = new CaRebarSpec("35M", 35, 35.7, 1000.0, 7.85);
        public static readonly CaRebarSpec Bar45M = new CaRebarSpec("45M", 45, 43.7, 1500.0, 11.775);
        public static readonly CaRebarSpec Bar55M = new CaRebarSpec("55M", 55, 56.4, 2500.0, 19.625);

        /// <summary>
        /// Keep this ascending by area: the scans return the first match, so reordering changes
        /// FindSmallestForArea's result.
        /// </summary>
        public static readonly CaRebarSpec[] All = {
            Bar10M, Bar15M, Bar20M, Bar25M, Bar30M, Bar35M, Bar45M, Bar55M,
        };

        public static CaRebarSpec Get(string designation) {
            // Null or blank designations give null rather than an exception.
            if (string.IsNullOrWhiteSpace(designation)) return null;
            var k = designation.Trim().ToUpperInvariant();
            // Adds a missing suffix, so "15" and "15m" both become "15M" before the exact ordinal
            // comparison.
            if (!k.EndsWith("M", StringComparison.Ordinal)) k += "M";
            for (int i = 0; i < All.Length; i++)
                if (string.Equals(All[i].Designation, k, StringComparison.Ordinal))
                    return All[i];
            // Unknown designations such as "12M" give null, so callers must check.
            return null;
        }

        /// <summary>
        /// Uses a linear scan; for example 20 gives Bar20M and 12 gives null.
        /// </summary>
        public static CaRebarSpec GetBySize(int sizeNumber) {
            for (int i = 0; i < All.Length; i++)
                if (All[i].SizeNumber == sizeNumber)
                    return All[i];
            return null;
        }

        /// <summary>Smallest bar whose area is at least <paramref name="minAreaMm2"/>; null if none fit.</summary>
        public static CaRebarSpec FindSmallestForArea(double minAreaMm2) {
            // For 350 mm², 20M (300) fails and 25M (500) is returned. Zero or negative input
            // returns 10M, and anything over 2500 returns null.
            for (int i = 0; i < All.Length; i++) {
                if (All[i].AreaMm2 >= minAreaMm2) return All[i];
            }
            return null;
        }
    }
}
