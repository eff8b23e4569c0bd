/*
 * Reads concrete frame section data from an ETABS model's database tables into three
 * case-insensitive collections, then combines them on request into SectionInfo objects. ReadAll
 * must run first: it fills RectGeometry from the rectangular-section table, ColumnReinforcement
 * from the column-reinforcing table and BeamSectionNames from the beam-reinforcing table. Geometry
 * is scaled to centimetres using the model's present length units. The Get methods only look up
 * those collections and return null for a name missing from any collection they need. Each table
 * arrives as one flat string array, which is sliced into rows by the header count and read at
 * column positions found through header aliases.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ETABS.Controller;
using SectionInfo = ETABS.Controller.BorosheCheshme.SectionInfo;

namespace ETABS.Controller
{
    /// <summary>
    /// The collections are never cleared, so a second ReadAll adds to and overwrites earlier
    /// entries rather than replacing them.
    /// </summary>
    public class EtabsSectionReader
    {
        private readonly ETABSv1.cSapModel _sapModel;
        /// <summary>
        /// Keyed by the trimmed section name, ignoring case; depth and width are multiplied into
        /// centimetres when read.
        /// </summary>
        public Dictionary<string, RectSectionGeometry> RectGeometry { get; private set; }
        public Dictionary<string, ColumnReinforcementData> ColumnReinforcement { get; private set; }
        /// <summary>
        /// Holds names only; beam dimensions come from RectGeometry, and no beam rebar values are
        /// kept.
        /// </summary>
        public HashSet<string> BeamSectionNames { get; private set; }

        public EtabsSectionReader(ETABSv1.cSapModel sapModel)
        {
            _sapModel = sapModel;
            RectGeometry = new Dictionary<string, RectSectionGeometry>(StringComparer.OrdinalIgnoreCase);
            ColumnReinforcement = new Dictionary<string, ColumnReinforcementData>(StringComparer.OrdinalIgnoreCase);
            BeamSectionNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Read all relevant data from ETABS.
        /// Returns true if rectangular geometry and column or beam data were read.
        /// </summary>
        public bool ReadAll()
        {
            // Each read is stored in a variable before the results are combined, so all three
            // tables are always read, even when an earlier one fails.
            bool hasRect = ReadRectangularGeometry();
            bool hasCol = ReadColumnReinforcement();
            bool hasBeam = ReadBeamReinforcing();
            // Example: geometry plus beams only gives true, while columns and beams with no
            // rectangular rows gives false.
            return hasRect && (hasCol || hasBeam);
        }

        /// <summary>
        /// Get column section with full geometry and reinforcement.
        /// </summary>
        public SectionInfo GetColumnSection(string sectionName)
        {
            if (string.IsNullOrEmpty(sectionName)) return null;

            ColumnReinforcementData colRein;
            // Lookups trim the input and ignore case, but the returned Name keeps the caller's
            // untrimmed string.
            if (!ColumnReinforcement.TryGetValue(sectionName.Trim(), out colRein))
                return null;

            RectSectionGeometry geo;
            // A column needs both a reinforcement row and a geometry row; either one missing gives
            // null.
            if (!RectGeometry.TryGetValue(sectionName.Trim(), out geo))
                return null;

            // Total rebar count = perimeter bars (simplified: 2 * (dim3 + dim2) - 4 corners)
            int totalBars = Math.Max(4, 2 * colRein.NumBars3Dir + 2 * colRein.NumBars2Dir - 4);

            // With the default 3 bars each way the count is 2*3 + 2*3 - 4 = 8; with 1 and 1 the
            // formula gives 0, so the floor of 4 applies.
            return new SectionInfo
            {
                Name = sectionName,
                Width = geo.WidthMm,    // cm
                Height = geo.DepthMm,   // cm
                RebarCount = totalBars,
                RebarSize = colRein.LongitudinalBarSizeMm
            };
        }

        /// <summary>
        /// Get beam section with geometry.
        /// </summary>
        public SectionInfo GetBeamSection(string sectionName)
        {
            if (string.IsNullOrEmpty(sectionName)) return null;
            // Beam membership comes only from the beam-reinforcing table, so a rectangular section
            // absent from it returns null.
            if (!BeamSectionNames.Contains(sectionName.Trim())) return null;

            RectSectionGeometry geo;
            if (!RectGeometry.TryGetValue(sectionName.Trim(), out geo))
                return null;

            // RebarCount and RebarSize are fixed at zero because no beam reinforcement values are
            // read.
            return new SectionInfo
            {
                Name = sectionName,
                Width = geo.WidthMm,    // cm
                Height = geo.DepthMm,   // cm
                RebarCount = 0,
                RebarSize = 0
            };
        }

        /// <summary>
        /// Get all column sections with geometry & rebar from ETABS.
        /// </summary>
        public List<SectionInfo> GetAllColumnSections()
        {
            var result = new List<SectionInfo>();
            // The loop is driven by reinforcement keys, so a column section with no rectangular
            // geometry row is dropped from the result without notice.
            foreach (var name in ColumnReinforcement.Keys)
            {
                var sec = GetColumnSection(name);
                if (sec != null) result.Add(sec);
            }
            return result;
        }

        /// <summary>
        /// Get all beam sections with geometry from ETABS.
        /// </summary>
        public List<SectionInfo> GetAllBeamSections()
        {
            var result = new List<SectionInfo>();
            // Beam names without a geometry row are dropped, as for columns.
            foreach (var name in BeamSectionNames)
            {
                var sec = GetBeamSection(name);
                if (sec != null) result.Add(sec);
            }
            return result;
        }

        private bool ReadRectangularGeometry()
        {
            try
            {
                string[] tableKey = null;
                int numFields = 0;
                string[] fieldKeys = null;
                int numRecords = 0;
                string[] tableData = null;

                // The rows come back flattened into tableData, one string per field per record, in
                // row order.
                int ret = _sapModel.DatabaseTables.GetTableForDisplayArray(
                    "Frame Section Property Definitions - Concrete Rectangular",
                    ref tableKey, "", ref numFields, ref fieldKeys,
                    ref numRecords, ref tableData);

                // A nonzero return code or an empty table counts as failure.
                if (ret != 0 || tableData == null || fieldKeys == null || numRecords <= 0)
                    return false;

                // Each column is located by any of its header aliases; Design Type is optional,
                // while a missing name, depth or width column aborts the read.
                int iName = IndexOf(fieldKeys, "Name");
                int iDepth = IndexOf(fieldKeys, "Depth", "t3");
                int iWidth = IndexOf(fieldKeys, "Width", "t2");
                int iDesign = IndexOf(fieldKeys, "Design Type", "DesignType");

                if (iName < 0 || iDepth < 0 || iWidth < 0) return false;

                // The row stride is the length of the returned header array, not numFields.
                int nf = fieldKeys.Length;

                // Unit conversion: check model units
                double unitToCm = GetLengthUnitToCm();

                // The unit factor is fetched once before the loop; e.g. a depth of 0.5 in metre
                // units and 500 in millimetre units both become 50 cm.
                for (int i = 0; i < numRecords; i++)
                {
                    int baseIdx = i * nf;
                    // Stops at a truncated final row instead of indexing past the array.
                    if (baseIdx + nf > tableData.Length) break;

                    string name = (tableData[baseIdx + iName] ?? "").Trim();
                    // Rows with a blank name are skipped.
                    if (string.IsNullOrEmpty(name)) continue;

                    // Empty or unparseable dimensions become 0 and the row is still stored.
                    double depthInUnit = ParseDouble(tableData[baseIdx + iDepth]);
                    double widthInUnit = ParseDouble(tableData[baseIdx + iWidth]);
                    string design = iDesign >= 0 ? (tableData[baseIdx + iDesign] ?? "").Trim() : "";

                    // A repeated name overwrites the earlier row.
                    RectGeometry[name] = new RectSectionGeometry
                    {
                        Name = name,
                        DepthMm = depthInUnit * unitToCm, // store as cm
                        WidthMm = widthInUnit * unitToCm,  // store as cm
                        DesignType = design
                    };
                }

                System.Diagnostics.Debug.WriteLine($"[EtabsSectionReader] Read {RectGeometry.Count} rectangular sections");
                // The count includes entries kept from any earlier call.
                return RectGeometry.Count > 0;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the COM call, is logged and reported as false,
                // and rows stored before the throw stay in place.
                System.Diagnostics.Debug.WriteLine($"[EtabsSectionReader] ReadRectangularGeometry failed: {ex.Message}");
                return false;
            }
        }

        private bool ReadColumnReinforcement()
        {
            try
            {
                string[] tableKey = null;
                int numFields = 0;
                string[] fieldKeys = null;
                int numRecords = 0;
                string[] tableData = null;

                int ret = _sapModel.DatabaseTables.GetTableForDisplayArray(
                    "Frame Section Property Definitions - Concrete Column Reinforcing",
                    ref tableKey, "", ref numFields, ref fieldKeys,
                    ref numRecords, ref tableData);

                if (ret != 0 || tableData == null || fieldKeys == null || numRecords <= 0)
                    return false;

                int iName = IndexOf(fieldKeys, "Name");
                int iNum3 = IndexOf(fieldKeys, "Number Bars 3-Dir", "NumBars3Dir", "Number Bars 3 Dir");
                int iNum2 = IndexOf(fieldKeys, "Number Bars 2-Dir", "NumBars2Dir", "Number Bars 2 Dir");
                int iBar = IndexOf(fieldKeys, "Longitudinal Bar Size", "BarSizeL");
                int iConfig = IndexOf(fieldKeys, "Reinforcement Configuration", "ReinfConfig");

                // Only the name column is required; missing bar-count, size or configuration
                // columns fall back to the defaults below.
                if (iName < 0) return false;

                int nf = fieldKeys.Length;

                for (int i = 0; i < numRecords; i++)
                {
                    int baseIdx = i * nf;
                    if (baseIdx + nf > tableData.Length) break;

                    string name = (tableData[baseIdx + iName] ?? "").Trim();
                    if (string.IsNullOrEmpty(name)) continue;

                    ColumnReinforcementData data = new ColumnReinforcementData { Name = name };

                    // The (int) cast truncates, so a value of 4.7 is stored as 4.
                    if (iNum3 >= 0)
                        data.NumBars3Dir = (int)ParseDouble(tableData[baseIdx + iNum3]);
                    if (iNum2 >= 0)
                        data.NumBars2Dir = (int)ParseDouble(tableData[baseIdx + iNum2]);
                    if (iBar >= 0)
                        data.LongitudinalBarSizeMm = ParseBarSize(tableData[baseIdx + iBar]);
                    if (iConfig >= 0)
                        data.Configuration = (tableData[baseIdx + iConfig] ?? "").Trim();

                    // Defaults if not parsed
                    if (data.NumBars3Dir <= 0) data.NumBars3Dir = 3;
                    // Non-positive or unparsed values are replaced with 3 bars per side and size
                    // 16, so every stored row has positive counts for GetColumnSection.
                    if (data.NumBars2Dir <= 0) data.NumBars2Dir = 3;
                    if (data.LongitudinalBarSizeMm <= 0) data.LongitudinalBarSizeMm = 16;

                    // A repeated name overwrites the earlier row.
                    ColumnReinforcement[name] = data;
                }

                System.Diagnostics.Debug.WriteLine($"[EtabsSectionReader] Read {ColumnReinforcement.Count} column reinforcements");
                return ColumnReinforcement.Count > 0;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[EtabsSectionReader] ReadColumnReinforcement failed: {ex.Message}");
                return false;
            }
        }

        private bool ReadBeamReinforcing()
        {
            try
            {
                string[] tableKey = null;
                int numFields = 0;
                string[] fieldKeys = null;
                int numRecords = 0;
                string[] tableData = null;

                int ret = _sapModel.DatabaseTables.GetTableForDisplayArray(
                    "Frame Section Property Definitions - Concrete Beam Reinforcing",
                    ref tableKey, "", ref numFields, ref fieldKeys,
                    ref numRecords, ref tableData);

                if (ret != 0 || tableData == null || fieldKeys == null || numRecords <= 0)
                    return false;

                int iName = IndexOf(fieldKeys, "Name");
                // Only names are read from this table; every other column is ignored.
                if (iName < 0) return false;

                int nf = fieldKeys.Length;

                for (int i = 0; i < numRecords; i++)
                {
                    int baseIdx = i * nf;
                    if (baseIdx + nf > tableData.Length) break;

                    string name = (tableData[baseIdx + iName] ?? "").Trim();
                    if (string.IsNullOrEmpty(name)) continue;

                    // Duplicate names collapse into one entry in the set.
                    BeamSectionNames.Add(name);
                }

                System.Diagnostics.Debug.WriteLine($"[EtabsSectionReader] Read {BeamSectionNames.Count} beam sections");
                return BeamSectionNames.Count > 0;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[EtabsSectionReader] ReadBeamReinforcing failed: {ex.Message}");
                return false;
            }
        }

        // ── Helpers ──

        private static int IndexOf(string[] arr, params string[] possibleNames)
        {
            // Returns the first header position that matches any alias after trimming, ignoring
            // case; column order wins over alias order, and -1 means no match or a null array.
            if (arr == null) return -1;
            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i] == null) continue;
                string s = arr[i].Trim();
                foreach (string name in possibleNames)
                {
                    if (s.Equals(name, StringComparison.OrdinalIgnoreCase))
                        return i;
                }
            }
            return -1;
        }

        private static double ParseDouble(string s)
        {
            // NumberStyles.Any with the invariant culture accepts a sign, thousands separators and
            // exponents, with '.' as the decimal point; empty or unparseable input gives 0.0.
            if (string.IsNullOrEmpty(s)) return 0.0;
            double result;
            if (double.TryParse(s.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out result))
                return result;
            return 0.0;
        }

        private static int ParseBarSize(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            // Upper-casing affects only the '#' check below.
            string clean = s.Trim().ToUpper();
            // Handle formats like "#16", "16", "%16", "DB16"
            string digits = new string(clean.Where(char.IsDigit).ToArray());
            // All digit characters are kept and joined, so "DB16" gives 16, and text with no
            // digits gives 0.
            if (string.IsNullOrEmpty(digits)) return 0;
            int val;
            // A digit run too long for int fails TryParse, and the method returns 0.
            if (int.TryParse(digits, out val))
            {
                // If size is like #16 or #18, return directly as mm
                // If size is #5, #6 etc, convert to mm (roughly)
                if (clean.StartsWith("#"))
                {
                    // Only '#' sizes 3 through 11 are mapped, e.g. "#5" gives 16; other '#' values
                    // such as "#16" fall through unchanged.
                    switch (val)
                    {
                        case 3: return 10;
                        case 4: return 12;
                        case 5: return 16;
                        case 6: return 20;
                        case 7: return 22;
                        case 8: return 25;
                        case 9: return 28;
                        case 10: return 32;
                        case 11: return 36;
                    }
                }
                // Values without '#', or outside the mapped range, are taken as-is.
                return val; // Return digits directly as mm
            }
            return 0;
        }

        private double GetLengthUnitToCm()
        {
            // ETABS stores sections in model units. We convert everything to cm.
            try
            {
                // The returned factor multiplies a length in the present units to give
                // centimetres, e.g. 12 in inch units times 2.54 gives 30.48 cm.
                ETABSv1.eUnits unit = _sapModel.GetPresentUnits();
                switch (unit)
                {
                    case ETABSv1.eUnits.lb_in_F:
                    case ETABSv1.eUnits.kip_in_F:
                        return 2.54; // 1 inch = 2.54 cm
                    case ETABSv1.eUnits.lb_ft_F:
                    case ETABSv1.eUnits.kip_ft_F:
                        return 30.48; // 1 ft = 30.48 cm
                    case ETABSv1.eUnits.kN_mm_C:
                    case ETABSv1.eUnits.kgf_mm_C:
                    case ETABSv1.eUnits.N_mm_C:
                    case ETABSv1.eUnits.Ton_mm_C:
                        return 0.1; // 1 mm = 0.1 cm
                    case ETABSv1.eUnits.kN_m_C:
                    case ETABSv1.eUnits.kgf_m_C:
                    case ETABSv1.eUnits.N_m_C:
                    case ETABSv1.eUnits.Ton_m_C:
                        return 100.0; // 1 m = 100 cm
                    case ETABSv1.eUnits.kN_cm_C:
                    case ETABSv1.eUnits.kgf_cm_C:
                    case ETABSv1.eUnits.N_cm_C:
                    case ETABSv1.eUnits.Ton_cm_C:
                        return 1.0; // already cm
                    // Any unit not listed here, and any exception in the call above, yields the
                    // metre factor of 100.
                    default:
                        return 100.0; // default to meters assumption
                }
            }
            catch
            {
                return 100.0; // safe default: meters to cm
            }
        }

        // ── Data classes ──

        public class RectSectionGeometry
        {
            public string Name { get; set; }
            public double DepthMm { get; set; } // stored in cm internally
            public double WidthMm { get; set; } // stored in cm internally
            /// <summary>
            /// Empty when the table has no Design Type column.
            /// </summary>
            public string DesignType { get; set; }
        }

        public class ColumnReinforcementData
        {
            public string Name { get; set; }
            public int NumBars3Dir { get; set; }
            public int NumBars2Dir { get; set; }
            /// <summary>
            /// Holds the value returned by ParseBarSize, set to 16 when that value is not positive.
            /// </summary>
            public int LongitudinalBarSizeMm { get; set; }
            /// <summary>
            /// Left null when the configuration column is absent.
            /// </summary>
            public string Configuration { get; set; }
        }
    }
}
