/*
 * Turns a section name into its width, depth and design type, plus the longitudinal bar layout for
 * columns. It does this by exporting ETABS database tables to CSV files in the working directory
 * and scanning them for that name. GetSectionInfo checks the cache first. Otherwise
 * ExtractFromEtabs switches the model to N-mm-C, reads the geometry, reads reinforcement only for
 * column sections, and then restores the previous units. Every failure is logged and becomes null
 * instead of an exception. The cache lives as long as the instance, so ClearCache must be called
 * after section definitions change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ETABSv1;
using Etabs.Sdk;

/// <summary>
/// Looks up concrete rectangular sections in ETABS and caches successful results per name. Null
/// results are not cached, so a missing section is re-exported on each request.
/// </summary>
public class SectionInfoExtractor
{
    /// <summary>
    /// Exact table names passed to GetTableForDisplayCSVFile; a name ETABS does not recognise makes
    /// the export return nonzero.
    /// </summary>
    public const string RectangularTable = "Frame Section Property Definitions - Concrete Rectangular";
    public const string ColumnReinforcingTable = "Frame Section Property Definitions - Concrete Column Reinforcing";

    private readonly ControlContext _ctx;
    private readonly cSapModel _sap;
    private readonly string _workingDirectory;
    /// <summary>
    /// Uses the default case-sensitive comparer, while table rows are matched case-insensitively.
    /// "c40x60" and "C40X60" therefore get separate cache entries for the same row.
    /// </summary>
    private readonly Dictionary<string, DetailedSectionInfo> _sectionCache;

    public SectionInfoExtractor(ControlContext ctx, cSapModel sap, string workingDirectory)
    {
        _ctx = ctx;
        _sap = sap;
        _workingDirectory = workingDirectory;
        _sectionCache = new Dictionary<string, DetailedSectionInfo>();
    }

    /// <summary>
    /// دریافت اطلاعات سکشن با نام (با استفاده از کش)
    /// </summary>
    public DetailedSectionInfo GetSectionInfo(string sectionName)
    {
        // A null name skips the cache and reaches ExtractFromEtabs, which returns null for it.
        if (sectionName != null && _sectionCache.ContainsKey(sectionName))
            return _sectionCache[sectionName];

        var info = ExtractFromEtabs(sectionName);
        if (info != null)
            _sectionCache[sectionName] = info;

        return info;
    }

    /// <summary>
    /// پاک کردن کش (مفید وقتی سکشن تعویض می‌شود)
    /// </summary>
    public void ClearCache() => _sectionCache.Clear();

    /// <summary>
    /// استخراج از مدل ایتبس
    /// </summary>
    private DetailedSectionInfo ExtractFromEtabs(string sectionName)
    {
        // "None" and empty names mean no section assigned and return null without touching the
        // model.
        try
        {
            if (string.IsNullOrEmpty(sectionName) || sectionName.Equals("None", StringComparison.OrdinalIgnoreCase))
                return null;

            // Saved before any change so the finally block can put the model back in the user's
            // units.
            var originalUnits = _sap.GetPresentUnits();

            SectionGeometryInfo geometry;
            DetailedReinforcementInfo reinforcement = null;

            try
            {
                // Tables are exported in N-mm-C so widths and depths are in mm. The finally block
                // restores the user's units even when reading throws.
                _sap.SetPresentUnits(ETABSv1.eUnits.N_mm_C);

                // Geometry is read before reinforcement because its design type decides whether
                // the reinforcement table is exported at all.
                geometry = ReadSectionGeometry(sectionName);

                // Reinforcement is only read for column sections. Beams get a null
                // ReinforcementInfo.
                if (geometry != null && geometry.DesignType == FrameDesignType.Column)
                {
                    reinforcement = ReadColumnReinforcement(sectionName);
                }
            }
            finally
            {
                _sap.SetPresentUnits(originalUnits);
            }

            // Logged after the finally block, so the units are already restored when a missing
            // section is reported.
            if (geometry == null)
            {
                _ctx.Log($"اطلاعات هندسی سکشن {sectionName} یافت نشد");
                return null;
            }

            // Height is copied from Depth. Area is the gross rectangle in mm², so 400 × 600 gives
            // 240000.
            return new DetailedSectionInfo
            {
                Name = sectionName,
                Width = geometry.Width,
                Height = geometry.Depth,
                DesignType = geometry.DesignType,
                Area = geometry.Width * geometry.Depth,
                ReinforcementInfo = reinforcement
            };
        }
        catch (Exception ex)
        {
            // Catches failures from the unit calls and any other exception outside the inner
            // readers, which catch their own.
            _ctx.Log($"خطا در استخراج اطلاعات سکشن {sectionName}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Re-exports the whole table to the same file on every call and returns the first row whose
    /// name matches case-insensitively and whose depth and width both parse.
    /// </summary>
    private SectionGeometryInfo ReadSectionGeometry(string sectionName)
    {
        // The same file name is reused for every section, so each lookup overwrites the previous
        // export.
        var rectangularFile = Path.Combine(_workingDirectory, "FrameSection_ConcreteRectangular.csv");

        try
        {
            cDatabaseTables tableDatabase = _sap.DatabaseTables;

            string[] tableKey = new string[0];
            string tableVersion = "";
            int numTables = 0;

            // The key, version and table-count outputs are not used afterwards; only the return
            // code decides success.
            var ret = tableDatabase.GetTableForDisplayCSVFile(RectangularTable, ref tableKey, tableVersion, ref numTables, rectangularFile, ",");

            if (ret != 0)
            {
                _ctx.Log($"خطا در دریافت جدول Concrete Rectangular: {ret}");
                return null;
            }

            var csvLines = File.ReadAllLines(rectangularFile);
            // A file holding only a header row means the table has no sections.
            if (csvLines.Length < 2) return null;

            var headers = csvLines[0].Split(',');
            var nameIndex = FindColumnIndex(headers, "Name");
            var depthIndex = FindColumnIndex(headers, "Depth");
            var widthIndex = FindColumnIndex(headers, "Width");
            var designTypeIndex = FindColumnIndex(headers, "Design Type");

            // All four columns are required, because the result needs the design type as well as
            // the dimensions.
            if (nameIndex == -1 || depthIndex == -1 || widthIndex == -1 || designTypeIndex == -1)
            {
                _ctx.Log("هدرهای مورد نیاز در جدول Concrete Rectangular یافت نشدند");
                return null;
            }

            for (int i = 1; i < csvLines.Length; i++)
            {
                var parts = csvLines[i].Split(',');
                // Rows too short to reach every required column are skipped instead of throwing on
                // the index.
                if (parts.Length > Math.Max(nameIndex, Math.Max(depthIndex, Math.Max(widthIndex, designTypeIndex))))
                {
                    var name = parts[nameIndex].Trim().Trim('"');

                    // The first matching row whose numbers parse wins. If a matching row's depth
                    // or width fails to parse, the scan continues to later rows.
                    if (name.Equals(sectionName, StringComparison.OrdinalIgnoreCase))
                    {
                        // Invariant culture with NumberStyles.Any keeps "400.5" from being misread
                        // under a comma-decimal culture.
                        if (double.TryParse(parts[depthIndex].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out double depth) &&
                            double.TryParse(parts[widthIndex].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out double width))
                        {
                            // The quoted design-type text is mapped by keyword in ParseDesignType.
                            var designType = parts[designTypeIndex].Trim().Trim('"');

                            return new SectionGeometryInfo
                            {
                                Name = name,
                                Depth = depth,
                                Width = width,
                                DesignType = ParseDesignType(designType)
                            };
                        }
                    }
                }
            }

            return null;
        }
        catch (Exception ex)
        {
            _ctx.Log($"خطا در خواندن هندسه سکشن: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Only the Name column is required. Missing bar columns leave counts at 0 and sizes empty.
    /// </summary>
    private DetailedReinforcementInfo ReadColumnReinforcement(string sectionName)
    {
        // Fixed file name, overwritten on every column lookup in the same way as the rectangular
        // table.
        var reinforcingFile = Path.Combine(_workingDirectory, "FrameSection_ColumnReinforcing.csv");

        try
        {
            cDatabaseTables tableDatabase = _sap.DatabaseTables;

            string[] tableKey = new string[0];
            string tableVersion = "";
            int numTables = 0;

            var ret = tableDatabase.GetTableForDisplayCSVFile(ColumnReinforcingTable, ref tableKey, tableVersion, ref numTables, reinforcingFile, ",");

            if (ret != 0)
            {
                _ctx.Log($"خطا در دریافت جدول Column Reinforcing: {ret}");
                return null;
            }

            var csvLines = File.ReadAllLines(reinforcingFile);
            if (csvLines.Length < 2) return null;

            var headers = csvLines[0].Split(',');
            var nameIndex = FindColumnIndex(headers, "Name");
            var numBars3Index = FindColumnIndex(headers, "Number Bars 3-Dir");
            var numBars2Index = FindColumnIndex(headers, "Number Bars 2-Dir");
            var longBarSizeIndex = FindColumnIndex(headers, "Longitudinal Bar Size");
            var cornerBarSizeIndex = FindColumnIndex(headers, "Corner Bar Size");

            // Only the name column is required here, unlike the geometry table, which needs all
            // four.
            if (nameIndex == -1)
            {
                _ctx.Log("ستون Name در جدول Column Reinforcing یافت نشد");
                return null;
            }

            for (int i = 1; i < csvLines.Length; i++)
            {
                var parts = csvLines[i].Split(',');
                // Rows only need to reach the name column; the bar columns are bounds-checked one
                // by one below.
                if (parts.Length > nameIndex)
                {
                    var name = parts[nameIndex].Trim().Trim('"');

                    if (name.Equals(sectionName, StringComparison.OrdinalIgnoreCase))
                    {
                        var numBars3 = 0;
                        var numBars2 = 0;
                        var longBarSize = "";
                        var cornerBarSize = "";

                        if (numBars3Index != -1 && numBars3Index < parts.Length)
                            int.TryParse(parts[numBars3Index].Trim(), out numBars3);

                        if (numBars2Index != -1 && numBars2Index < parts.Length)
                            int.TryParse(parts[numBars2Index].Trim(), out numBars2);

                        if (longBarSizeIndex != -1 && longBarSizeIndex < parts.Length)
                            longBarSize = parts[longBarSizeIndex].Trim().Trim('"');

                        if (cornerBarSizeIndex != -1 && cornerBarSizeIndex < parts.Length)
                            cornerBarSize = parts[cornerBarSizeIndex].Trim().Trim('"');

                        // EffectiveBarSize falls back to the corner bar size when no longitudinal
                        // size is given, and stays "" when both are missing.
                        return new DetailedReinforcementInfo
                        {
                            NumberBarsDir3 = numBars3,
                            NumberBarsDir2 = numBars2,
                            TotalBars = CalculateTotalRebars(numBars3, numBars2),
                            LongitudinalBarSize = longBarSize,
                            CornerBarSize = cornerBarSize,
                            EffectiveBarSize = string.IsNullOrEmpty(longBarSize) ? cornerBarSize : longBarSize
                        };
                    }
                }
            }

            return null;
        }
        catch (Exception ex)
        {
            _ctx.Log($"خطا در خواندن آرماتور سکشن: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// تعداد کل میلگردهای طولی ستون مستطیلی
    ///
    /// Total = 2 × NumberBarsDir3 + 2 × (NumberBarsDir2 - 2)
    /// </summary>
    private int CalculateTotalRebars(int numBarsDir3, int numBarsDir2)
    {
        // A face with fewer than two bars cannot hold both corners, so any such layout gives 0
        // instead of a negative count.
        if (numBarsDir3 < 2 || numBarsDir2 < 2)
            return 0;

        // Both 3-dir faces are counted in full, and the 2-dir faces leave out the two corner bars
        // already counted. With 4 and 3 bars this gives 8 + 2 = 10.
        return (numBarsDir3 * 2) + ((numBarsDir2 - 2) * 2);
    }

    /// <summary>
    /// Tries an exact case-insensitive match first, then a match ignoring spaces and hyphens, so
    /// "Number Bars 3-Dir" also finds "NumberBars3Dir".
    /// </summary>
    private int FindColumnIndex(string[] headers, string columnName)
    {
        for (int j = 0; j < headers.Length; j++)
        {
            var header = headers[j].Trim().Trim('"');
            if (header.Equals(columnName, StringComparison.OrdinalIgnoreCase))
                return j;
        }

        // Only spaces and hyphens are removed, so headers differing by underscores or other
        // punctuation still return -1.
        var normalizedName = columnName.Replace(" ", "").Replace("-", "");
        for (int j = 0; j < headers.Length; j++)
        {
            var header = headers[j].Trim().Trim('"');
            var normalizedHeader = header.Replace(" ", "").Replace("-", "");
            if (normalizedHeader.Equals(normalizedName, StringComparison.OrdinalIgnoreCase))
                return j;
        }

        return -1;
    }

    private FrameDesignType ParseDesignType(string designTypeStr)
    {
        if (string.IsNullOrWhiteSpace(designTypeStr))
            return FrameDesignType.Unknown;

        // Upper-casing makes the keyword tests below case-insensitive.
        designTypeStr = designTypeStr.ToUpper().Trim();

        // COLUMN is tested before BEAM, so a type string containing both is treated as a column.
        if (designTypeStr.Contains("COLUMN")) return FrameDesignType.Column;
        if (designTypeStr.Contains("BEAM")) return FrameDesignType.Beam;
        // Any other text, such as a type naming none of the three keywords, becomes Unknown.
        if (designTypeStr.Contains("BRACE")) return FrameDesignType.Brace;

        return FrameDesignType.Unknown;
    }
}

/// <summary>
/// Dimensions and area are in mm and mm², because ExtractFromEtabs reads the tables in N-mm-C.
/// ReinforcementInfo is null except for columns whose row was found.
/// </summary>
public class DetailedSectionInfo
{
    public string Name { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double Area { get; set; }
    public FrameDesignType DesignType { get; set; }
    public DetailedReinforcementInfo ReinforcementInfo { get; set; }

    public bool IsColumn => DesignType == FrameDesignType.Column;
    public bool IsBeam => DesignType == FrameDesignType.Beam;
}

/// <summary>
/// Holds the raw values of the first matching row of the rectangular table before ExtractFromEtabs
/// builds the DetailedSectionInfo.
/// </summary>
public class SectionGeometryInfo
{
    public string Name { get; set; }
    public double Depth { get; set; }
    public double Width { get; set; }
    public FrameDesignType DesignType { get; set; }
}

/// <summary>
/// TotalBars is derived from the two face counts by CalculateTotalRebars; EffectiveBarSize is the
/// longitudinal size, or the corner size when that is empty.
/// </summary>
public class DetailedReinforcementInfo
{
    public int NumberBarsDir3 { get; set; }
    public int NumberBarsDir2 { get; set; }
    public int TotalBars { get; set; }
    public string LongitudinalBarSize { get; set; }
    public string CornerBarSize { get; set; }
    public string EffectiveBarSize { get; set; }

    /// <summary>
    /// Bar size names that are not plain integers give 0.
    /// </summary>
    public int GetBarSizeNumber()
    {
        // A null or empty EffectiveBarSize fails int.TryParse and also gives 0.
        if (int.TryParse(EffectiveBarSize, out int number))
            return number;

        return 0;
    }
}
