/*
 * Reads rectangular concrete frame sections from the ETABS database tables and turns them into
 * SectionInfo values for columns and beams. ReadAll fills three case-insensitive lookups keyed by
 * name: geometry from the rectangular table, bar counts and bar size from the column reinforcing
 * table, and bare names from the beam reinforcing table. Each table arrives as a flat row-major
 * string array with fields.Length cells per record. Columns are found by header name, with
 * alternative spellings. GetColumnSection and GetBeamSection combine the lookups and return null
 * when a name is missing from any table they need.
 */
using System;
using System.Collections.Generic;
using Etabs.Sdk;
using ETABSv1;
using System.Globalization;
using System.Linq;

/// <summary>
/// خواندن ابعاد و آرماتور سکشن‌ها مستقیماً از جدول‌های ایتبس (به‌جای parse از نام)
/// </summary>
public class EtabsSectionReader
{
    public const string RectangularTable = "Frame Section Property Definitions - Concrete Rectangular";
    public const string ColumnReinforcingTable = "Frame Section Property Definitions - Concrete Column Reinforcing";
    public const string BeamReinforcingTable = "Frame Section Property Definitions - Concrete Beam Reinforcing";

    /// <summary>
    /// Raw geometry of one rectangular section, with both dimensions already multiplied by the
    /// factor from GetLengthUnitToCm.
    /// </summary>
    public class RectSectionGeometry
    {
        public string Name { get; set; }
        public double DepthMm { get; set; }       // t3 — depth در جهت 3
        public double WidthMm { get; set; }       // t2 — width در جهت 2
        public string DesignType { get; set; }
    }

    /// <summary>
    /// Reinforcement of one column section; zero or missing counts and bar sizes are replaced with
    /// defaults when read.
    /// </summary>
    public class ColumnReinforcementData
    {
        public string Name { get; set; }
        public int NumBars3Dir { get; set; }
        public int NumBars2Dir { get; set; }
        public int LongitudinalBarSizeMm { get; set; }
        public string Configuration { get; set; }
    }

    /// <summary>
    /// Keys are trimmed section names compared case-insensitively; a later row with the same name
    /// overwrites an earlier one.
    /// </summary>
    public Dictionary<string, RectSectionGeometry> RectGeometry { get; private set; }
    public Dictionary<string, ColumnReinforcementData> ColumnReinforcement { get; private set; }
    /// <summary>
    /// Only names are kept from the beam table; being in this set marks a section as a beam
    /// section.
    /// </summary>
    public HashSet<string> BeamSectionNames { get; private set; }

    private readonly cSapModel _sap;

    public EtabsSectionReader(cSapModel sap)
    {
        // The model reference is kept for the table reads and the unit query; every lookup starts
        // empty until ReadAll runs.
        _sap = sap;
        RectGeometry = new Dictionary<string, RectSectionGeometry>(StringComparer.OrdinalIgnoreCase);
        ColumnReinforcement = new Dictionary<string, ColumnReinforcementData>(StringComparer.OrdinalIgnoreCase);
        BeamSectionNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public bool ReadAll()
    {
        bool hasRect = ReadRectangularGeometry();
        bool hasCol = ReadColumnReinforcement();
        bool hasBeam = ReadBeamReinforcing();
        // All three reads always run because each result is stored first. The reader counts as
        // complete when geometry was found along with column or beam reinforcement.
        return hasRect && (hasCol || hasBeam);
    }

    /// <summary>
    /// خواندن جدول‌های سکشن؛ در صورت خطا null برمی‌گرداند
    /// </summary>
    public static EtabsSectionReader TryRead(ControlContext ctx, cSapModel sap)
    {
        try
        {
            var reader = new EtabsSectionReader(sap);
            bool ok = reader.ReadAll();
            if (ok)
                ctx.Log($"جدول‌های سکشن خوانده شد: {reader.RectGeometry.Count} هندسه، {reader.ColumnReinforcement.Count} آرماتور ستون");
            else
                ctx.Log("هشدار: جدول‌های Section Properties به‌طور کامل خوانده نشد — به parse از روی نام fallback می‌شود.");
            // The reader is returned even when ReadAll reports incomplete tables, so callers get
            // whatever lookups were filled; null comes only from an exception.
            return reader;
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در خواندن جدول‌های Section Properties: " + ex.Message + " — fallback به parse از روی نام.");
            return null;
        }
    }

    public SectionInfo GetColumnSection(string sectionName)
    {
        if (string.IsNullOrEmpty(sectionName)) return null;
        // Lookups use the trimmed name, while the returned SectionInfo keeps the name as passed
        // in.
        if (!ColumnReinforcement.TryGetValue(sectionName.Trim(), out var reinf)) return null;
        if (!RectGeometry.TryGetValue(sectionName.Trim(), out var geom)) return null;

        // تعداد میلگرد محیطی ساده: 2 * (n3 + n2 - 2)
        int totalBars = Math.Max(4, 2 * reinf.NumBars3Dir + 2 * reinf.NumBars2Dir - 4);

        // totalBars counts perimeter bars with each corner counted once, with a minimum of 4. For
        // example, 3 bars in the 3-direction and 4 in the 2-direction give 2·3+2·4−4 = 10, and the
        // default 3 and 3 give 8.
        return new SectionInfo
        {
            Name = sectionName,
            Width = geom.WidthMm,          // t2
            Height = geom.DepthMm,         // t3
            RebarCount = totalBars,
            RebarSize = reinf.LongitudinalBarSizeMm
        };
    }

    public SectionInfo GetBeamSection(string sectionName)
    {
        if (string.IsNullOrEmpty(sectionName)) return null;
        // A beam section needs only its name in the beam set plus geometry; its rebar fields are
        // 0, which IsSectionValidForLower treats as not comparable.
        if (!BeamSectionNames.Contains(sectionName.Trim())) return null;
        if (!RectGeometry.TryGetValue(sectionName.Trim(), out var geom)) return null;

        return new SectionInfo
        {
            Name = sectionName,
            Width = geom.WidthMm,
            Height = geom.DepthMm,
            RebarCount = 0,
            RebarSize = 0
        };
    }

    private bool ReadRectangularGeometry()
    {
        try
        {
            string[] fieldsKeyOut = null; int tableVersion = 0, numRecords = 0;
            string[] fields = null; string[] tableData = null;
            int ret = _sap.DatabaseTables.GetTableForDisplayArray(
                RectangularTable, ref fieldsKeyOut,
                "", ref tableVersion, ref fields, ref numRecords, ref tableData);
            // A non-zero return, missing arrays or no records make this read report failure and
            // leave the lookup empty.
            if (ret != 0 || tableData == null || fields == null || numRecords <= 0) return false;

            int idxName = IndexOf(fields, "Name");
            // Either header spelling is accepted; IndexOf returns the position of the first header
            // that matches.
            int idxDepth = IndexOf(fields, "Depth", "t3");
            int idxWidth = IndexOf(fields, "Width", "t2");
            int idxDesignType = IndexOf(fields, "Design Type", "DesignType");
            // Design Type is optional, while name, depth and width are required.
            if (idxName < 0 || idxDepth < 0 || idxWidth < 0) return false;

            int cols = fields.Length;
            // The factor is read once per table and applied to both dimensions; cells that cannot
            // be parsed become 0 through ParseDouble.
            double unitToCm = GetLengthUnitToCm();
            for (int r = 0; r < numRecords; r++)
            {
                int baseIdx = r * cols;
                // Each record takes fields.Length cells; a truncated array stops the loop instead
                // of reading past its end.
                if (baseIdx + cols > tableData.Length) break;
                string name = (tableData[baseIdx + idxName] ?? "").Trim();
                // Rows with a blank name are skipped.
                if (string.IsNullOrEmpty(name)) continue;
                double depth = ParseDouble(tableData[baseIdx + idxDepth]);
                double width = ParseDouble(tableData[baseIdx + idxWidth]);
                string designType = idxDesignType >= 0 ? (tableData[baseIdx + idxDesignType] ?? "").Trim() : "";
                RectGeometry[name] = new RectSectionGeometry
                {
                    Name = name,
                    DepthMm = depth * unitToCm,
                    WidthMm = width * unitToCm,
                    DesignType = designType
                };
            }
            // Succeeds only if at least one named row was stored.
            return RectGeometry.Count > 0;
        }
        catch { return false; }
    }

    private bool ReadColumnReinforcement()
    {
        try
        {
            string[] fieldsKeyOut = null; int tableVersion = 0, numRecords = 0;
            string[] fields = null; string[] tableData = null;
            int ret = _sap.DatabaseTables.GetTableForDisplayArray(
                ColumnReinforcingTable, ref fieldsKeyOut,
                "", ref tableVersion, ref fields, ref numRecords, ref tableData);
            if (ret != 0 || tableData == null || fields == null || numRecords <= 0) return false;

            int idxName = IndexOf(fields, "Name");
            int idxNum3 = IndexOf(fields, "Number Bars 3-Dir", "NumBars3Dir", "Number Bars 3 Dir");
            int idxNum2 = IndexOf(fields, "Number Bars 2-Dir", "NumBars2Dir", "Number Bars 2 Dir");
            int idxBarSize = IndexOf(fields, "Longitudinal Bar Size", "BarSizeL");
            int idxConfig = IndexOf(fields, "Reinforcement Configuration", "ReinfConfig");
            // Only the name column is required here. Any other missing column leaves its value at
            // zero, which the defaults below replace.
            if (idxName < 0) return false;

            int cols = fields.Length;
            for (int r = 0; r < numRecords; r++)
            {
                int baseIdx = r * cols;
                if (baseIdx + cols > tableData.Length) break;
                string name = (tableData[baseIdx + idxName] ?? "").Trim();
                if (string.IsNullOrEmpty(name)) continue;
                var d = new ColumnReinforcementData { Name = name };
                // Counts may arrive as decimal text, so they are parsed as double and truncated,
                // e.g. "4.0" becomes 4.
                if (idxNum3 >= 0) d.NumBars3Dir = (int)ParseDouble(tableData[baseIdx + idxNum3]);
                if (idxNum2 >= 0) d.NumBars2Dir = (int)ParseDouble(tableData[baseIdx + idxNum2]);
                if (idxBarSize >= 0) d.LongitudinalBarSizeMm = ParseBarSize(tableData[baseIdx + idxBarSize]);
                if (idxConfig >= 0) d.Configuration = (tableData[baseIdx + idxConfig] ?? "").Trim();
                // fallback defaults برای مقادیر خالی
                if (d.NumBars3Dir <= 0) d.NumBars3Dir = 3;
                if (d.NumBars2Dir <= 0) d.NumBars2Dir = 3;
                // With the 3-bar defaults just above, a row lacking all values becomes 3 by 3 bars
                // of size 16.
                if (d.LongitudinalBarSizeMm <= 0) d.LongitudinalBarSizeMm = 16;
                ColumnReinforcement[name] = d;
            }
            return ColumnReinforcement.Count > 0;
        }
        catch { return false; }
    }

    private bool ReadBeamReinforcing()
    {
        try
        {
            string[] fieldsKeyOut = null; int tableVersion = 0, numRecords = 0;
            string[] fields = null; string[] tableData = null;
            int ret = _sap.DatabaseTables.GetTableForDisplayArray(
                BeamReinforcingTable, ref fieldsKeyOut,
                "", ref tableVersion, ref fields, ref numRecords, ref tableData);
            if (ret != 0 || tableData == null || fields == null || numRecords <= 0) return false;

            int idxName = IndexOf(fields, "Name");
            if (idxName < 0) return false;

            int cols = fields.Length;
            for (int r = 0; r < numRecords; r++)
            {
                int baseIdx = r * cols;
                if (baseIdx + cols > tableData.Length) break;
                string name = (tableData[baseIdx + idxName] ?? "").Trim();
                // Names go into a set, so repeated rows collapse into one entry.
                if (!string.IsNullOrEmpty(name)) BeamSectionNames.Add(name);
            }
            return BeamSectionNames.Count > 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Scans the headers in order and returns the first position matching any alias,
    /// case-insensitively and after trimming. Header order, not alias order, therefore decides
    /// which column wins. Returns -1 when nothing matches or the array is null.
    /// </summary>
    private static int IndexOf(string[] arr, params string[] possibleNames)
    {
        if (arr == null) return -1;
        for (int i = 0; i < arr.Length; i++)
        {
            string a = arr[i]?.Trim();
            if (a == null) continue;
            foreach (var p in possibleNames)
                if (a.Equals(p, StringComparison.OrdinalIgnoreCase)) return i;
        }
        return -1;
    }

    private static double ParseDouble(string s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        // NumberStyles.Any with the invariant culture accepts signs, thousands separators and
        // exponents with a dot as decimal point; anything unparsable gives 0.
        if (double.TryParse(s.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v)) return v;
        return 0;
    }

    /// <summary>
    /// Keeps only the digits and reads them as one integer: "20" and "D20" give 20, and "#5" gives
    /// 16 through the switch. A leading # with a number outside the switch returns that number, and
    /// text without digits gives 0.
    /// </summary>
    private static int ParseBarSize(string s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        string t = s.Trim().ToUpper();
        // قبل از تبدیل به عدد، همهٔ نمادهای غیرعددی را کنار می‌زنیم.
        var digits = new string(t.Where(char.IsDigit).ToArray());
        if (digits.Length == 0) return 0;
        // A digit run too long for int fails TryParse and the method returns 0.
        if (int.TryParse(digits, out int n))
        {
            // اگر با # شروع شده، شمارهٔ میلگرد به قطر میلی‌متری تبدیل می‌شود
            if (t.StartsWith("#"))
            {
                switch (n)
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
            return n;
        }
        return 0;
    }

    /// <summary>
    /// Maps the current unit setting to the multiplier applied to section dimensions; values not
    /// listed and any exception from the call both fall back to 100.
    /// </summary>
    private double GetLengthUnitToCm()
    {
        // ضریب تبدیل واحد طول فعلی ایتبس
        try
        {
            var pu = _sap.GetPresentUnits();
            switch ((int)pu)
            {
                case 1:
                case 3:
                    return 2.54;
                case 2:
                case 4:
                    return 30.48;
                case 5:
                case 7:
                case 9:
                case 11:
                    return 0.1;
                case 6:
                case 8:
                case 10:
                case 12:
                    return 100;
                case 13: case 14: case 15: case 16:
                    return 1.0;
                default:
                    return 100;
            }
        }
        catch { return 100; }              // fallback: cm
    }
}
