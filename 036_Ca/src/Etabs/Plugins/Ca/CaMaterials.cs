/*
 * Holds a fixed catalogue of metric reinforcing bars and three lookups into it. CaRebar creates
 * one shared CaRebarSpec per bar size and lists them in All. Every lookup scans All from the first
 * entry and returns null rather than throwing when nothing matches. FindSmallestForArea relies on
 * All staying in ascending area order.
 */
using System;

namespace Etabs.Plugins.Ca
{
    /// <summary>CSA G30.18 metric reinforcing bar properties.</summary>
    public sealed class CaRebarSpec
    {
        public string Designation { get; private set; }     // "10M"
        public int SizeNumber { get; private set; }        // 10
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
        public static readonly CaRebarSpec Bar10M = new CaRebarSpec("10M", 10, 11.3, 100.0, 0.785);
        public static readonly CaRebarSpec Bar15M = new CaRebarSpec("15M", 15, 16.0, 200.0, 1.570);
        public static readonly CaRebarSpec Bar20M = new CaRebarSpec("20M", 20, 19.5, 300.0, 2.355);
        public static readonly CaRebarSpec Bar25M = new CaRebarSpec("25M", 25, 25.2, 500.0, 3.925);
        public static readonly CaRebarSpec Bar30M = new CaRebarSpec("30M", 30, 29.9, 700.0, 5.495);
        public static readonly CaRebarSpec Bar35M = new CaRebarSpec("35M", 35, 35.7, 1000.0, 7.850);
        public static readonly CaRebarSpec Bar45M = new CaRebarSpec("45M", 45, 43.7, 1500.0, 11.775);
        public static readonly CaRebarSpec Bar55M = new CaRebarSpec("55M", 55, 56.4, 2500.0, 19.625);

        /// <summary>
        /// Order matters: areas rise from 100 to 2500 mm², so the first match in
        /// FindSmallestForArea is also the smallest adequate bar. Inserting a bar out of order
        /// would break that.
        /// </summary>
        public static readonly CaRebarSpec[] All =
        {
            Bar10M, Bar15M, Bar20M, Bar25M, Bar30M, Bar35M, Bar45M, Bar55M
        };

        /// <summary>Returns the rebar spec by designation ("20M"), or null.</summary>
        public static CaRebarSpec Get(string designation)
        {
            if (string.IsNullOrWhiteSpace(designation)) return null;
            string key = designation.Trim().ToUpperInvariant();
            // A bare size number gets the suffix appended, so "20", " 20m" and "20M" all resolve
            // to the 20M bar. Anything not in the list, such as "40M", yields null.
            if (!key.EndsWith("M", StringComparison.Ordinal)) key += "M";
            foreach (var spec in All)
                if (string.Equals(spec.Designation, key, StringComparison.Ordinal)) return spec;
            return null;
        }

        /// <summary>Returns the rebar spec by size number (10, 15, 20...), or null.</summary>
        public static CaRebarSpec GetBySize(int sizeNumber)
        {
            foreach (var spec in All)
                if (spec.SizeNumber == sizeNumber) return spec;
            return null;
        }

        /// <summary>Smallest bar (by area) that is AT LEAST the requested area; null if none.</summary>
        public static CaRebarSpec FindSmallestForArea(double minAreaMm2)
        {
            // Example: 350 mm² skips 10M, 15M and 20M and returns 25M at 500 mm². A request of
            // zero or less returns 10M, and one above 2500 mm² returns null.
            foreach (var spec in All)
                if (spec.AreaMm2 >= minAreaMm2) return spec;
            return null;
        }
    }
}
