/*
 * Builds a property table of every frame section in the model and uses it to pick a stronger
 * replacement for a steel column. ReadAllSections switches the model to N-mm units and reads each
 * section's geometry: first as a tube, then as an I-section, and otherwise only from its name. It
 * reads material type and yield data once per material, and fills in plastic moduli from plate
 * geometry when the model reports none. FindNextBiggerColumn takes that dictionary and a current
 * column and searches existing steel sections of the same family. Failing that, if allowed, it
 * defines the smallest qualifying standard shape in the model and adds it to the same dictionary
 * so later calls reuse it.
 */
using Etabs.Sdk;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// Steel-specific section library reader and bigger-column selection engine for
/// the steel SCWB controller. It reads EVERY frame section currently defined in
/// the model (load the database first), identifies steel channels, reads their
/// true geometric and steel material properties, and finds the next bigger
/// section for columns — preferring existing library sections and building a new
/// standard box/IPB shape only when nothing suitable exists.
/// </summary>
public class SteelSectionProps
{
    public string Name { get; set; }
    public string Material { get; set; }
    public bool IsSteel { get; set; }
    /// <summary>BOX, IPB, IPE, PG, OTHER</summary>
    public string Family { get; set; }

    /// <summary>
    /// Geometry is stored as read after ReadAllSections sets N-mm units, so these are millimetres;
    /// a value stays 0 when the model reports none or a non-positive one.
    /// </summary>
    public double Depth { get; set; }
    public double Width { get; set; }
    public double Tf { get; set; }
    public double Tw { get; set; }
    public double Area { get; set; }
    /// <summary>Plastic modulus about the major axis (33).</summary>
    public double Z33 { get; set; }
    public double Z22 { get; set; }
    public double I33 { get; set; }
    public double I22 { get; set; }

    /// <summary>Steel yield stress Fy in the present units.</summary>
    public double Fy { get; set; }
    /// <summary>Ry derived from the steel grade.</summary>
    public double Ry { get; set; }
}

/// <summary>
/// Plate dimensions plus approximate area and plastic moduli for a shape that may not yet exist in
/// the model; the approximations come from the same plate formulas ReadAllSections uses.
/// </summary>
public class CatalogTemplate
{
    public string Name;
    public string Family;
    public bool IsBox;
    public double Depth;
    public double Width;
    public double Tf;
    public double Tw;
    public double Z33Approx;
    public double Z22Approx;
    public double AreaApprox;
}

public static class SteelCatalog
{
    /// <summary>
    /// Derives Ry from the material grade name when the material reader did not
    /// supply a usable expected yield stress.
    /// </summary>
    public static double ResolveRy(string materialName, double defaultRy)
    {
        // A blank name falls straight through to the caller's default.
        if (string.IsNullOrWhiteSpace(materialName)) return defaultRy;
        // Case, spaces, hyphens and underscores are stripped so that "s 355", "S-355" and "S355"
        // all match; checks run top to bottom and the first match wins, e.g. "Steel_S355" becomes
        // "STEELS355" and returns 1.15.
        string n = materialName.ToUpperInvariant().Replace(" ", "").Replace("-", "").Replace("_", "");

        // ST37 / S235 / FE360
        if (n.Contains("ST37") || n.Contains("S235") || n.Contains("FE360"))
            return 1.2;
        // ST52 / S355 / FE510
        if (n.Contains("ST52") || n.Contains("S355") || n.Contains("FE510"))
            return 1.15;
        // A36
        if (n.Contains("A36"))
            return 1.5;
        // A992 / A572
        if (n.Contains("A992") || n.Contains("A572"))
            return 1.1;
        // ST44 / S275
        if (n.Contains("ST44") || n.Contains("S275"))
            return 1.2;

        // Unrecognised grades keep the caller's default Ry.
        return defaultRy;
    }

    /// <summary>
    /// Reads every frame section in the current model, classifies steel shapes
    /// and returns their properties. This is what makes the tool independent of
    /// a preset catalog: whatever sections exist in the model are catalogued.
    /// </summary>
    public static Dictionary<string, SteelSectionProps> ReadAllSections(ControlContext ctx, ETABSv1.cSapModel sap, double defaultRy)
    {
        // The dictionary is case-insensitive, so section lookups by callers ignore case; the unit
        // switch below changes the model's present units for every later call on this model, so
        // all lengths are mm and stresses N/mm².
        var output = new Dictionary<string, SteelSectionProps>(StringComparer.OrdinalIgnoreCase);

        // Newton & millimeter present units.
        sap.SetPresentUnits(ETABSv1.eUnits.N_mm_C);

        // Material lookups run once per material name; the three caches are always written
        // together, so a hit in steelCache guarantees the Fy and Ry entries exist.
        var steelCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var fyCache = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var ryCache = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        int n = 0;
        string[] names = null;
        int ret = sap.PropFrame.GetNameList(ref n, ref names);
        // A failed or empty name list returns an empty dictionary rather than throwing.
        if (ret != 0 || n <= 0 || names == null) return output;

        for (int i = 0; i < n; i++)
        {
            string name = names[i];
            if (string.IsNullOrWhiteSpace(name)) continue;

            SteelSectionProps props = new SteelSectionProps { Name = name };

            // Generic section properties (Z33, Z22, I, area)
            double area = 0, a2 = 0, a3 = 0, j = 0;
            double i22 = 0, i33 = 0, s22 = 0, s33 = 0, z22 = 0, z33 = 0, r22 = 0, r33 = 0;
            // Generic properties are taken first; if this call fails they stay 0 and may be
            // synthesised from geometry further down.
            if (sap.PropFrame.GetSectProps(name, ref area, ref a2, ref a3, ref j, ref i22, ref i33, ref s22, ref s33, ref z22, ref z33, ref r22, ref r33) == 0)
            {
                // Area is kept only when positive, while the moduli and inertias are copied as
                // returned.
                if (area > 0) props.Area = area;
                props.I33 = i33;
                props.I22 = i22;
                props.Z33 = z33;
                props.Z22 = z22;
            }

            string fileName = "", material = "", displayName = "", toolTip = "";
            double depth = 0, width = 0, tf = 0, tw = 0, t2b = 0, tfb = 0;
            int color = 0;

            // GetMaterial gives a fallback material; GetTube or GetISection below also write into
            // the same variable when they succeed.
            if (sap.PropFrame.GetMaterial(name, ref material) != 0) material = "";

            // Tube is tried before I-section, so a section that answers as a tube is always
            // classed BOX regardless of its name.
            if (sap.PropFrame.GetTube(name, ref fileName, ref material, ref depth, ref width, ref tf, ref tw, ref color, ref displayName, ref toolTip) == 0)
            {
                props.Family = "BOX";
                if (depth > 0) props.Depth = depth;
                if (width > 0) props.Width = width;
                if (tf > 0) props.Tf = tf;
                if (tw > 0) props.Tw = tw;
            }
            else if (sap.PropFrame.GetISection(name, ref fileName, ref material, ref depth, ref width, ref tf, ref tw, ref t2b, ref tfb, ref color, ref displayName, ref toolTip) == 0)
            {
                if (depth > 0) props.Depth = depth;
                if (width > 0) props.Width = width;
                if (tf > 0) props.Tf = tf;
                if (tw > 0) props.Tw = tw;
                // For I-sections the family comes from the name and, failing that, from the
                // flange-to-depth ratio.
                props.Family = ClassifyIFamily(name, props.Depth, props.Width);
            }
            else
            {
                // Sections of any other shape get their family only from their name, and geometry
                // stays 0, so no modulus is synthesised for them.
                props.Family = ClassifyByName(name);
            }

            props.Material = material ?? "";

            // Steel grade detection (cached per material)
            bool isSteel = false;
            // Defaults of 240 N/mm² and the caller's Ry apply when the material is blank or its
            // steel data cannot be read.
            double fy = 240.0;
            double ryLocal = defaultRy;
            if (!string.IsNullOrWhiteSpace(props.Material))
            {
                if (!steelCache.TryGetValue(props.Material, out isSteel))
                {
                    ETABSv1.eMatType mt = ETABSv1.eMatType.NoDesign;
                    int color2 = 0;
                    string notes = "", gu = "";
                    // A failed material query leaves isSteel false, which keeps the section out of
                    // every upgrade search.
                    if (sap.PropMaterial.GetMaterial(props.Material, ref mt, ref color2, ref notes, ref gu) == 0)
                    {
                        isSteel = (mt == ETABSv1.eMatType.Steel);
                    }
                    steelCache[props.Material] = isSteel;

                    // Resolve Fy, and Ry from the expected yield stress
                    double fy0 = 240.0, fu0 = 370.0;
                    double efy = 0, efu = 0;
                    int ssType = 0, ssHysType = 0;
                    double strainHardening = 0, strainMaxStress = 0, strainRupture = 0, finalSlope = 0;
                    // Yield values of 50 N/mm² or less are treated as unreadable and the
                    // grade-name table is used instead.
                    if (sap.PropMaterial.GetOSteel_1(props.Material, ref fy0, ref fu0, ref efy, ref efu, ref ssType, ref ssHysType, ref strainHardening, ref strainMaxStress, ref strainRupture, ref finalSlope, 0) == 0 && fy0 > 50.0)
                    {
                        fy = fy0;
                        // Ry is taken from expected over nominal yield only when the ratio lies in
                        // 1.05–1.6; e.g. Fy 240 and expected 288 give 1.2, while expected equal to
                        // Fy falls back to the grade name.
                        if (efy > fy0 && efy / fy0 >= 1.05 && efy / fy0 <= 1.6)
                            ryLocal = efy / fy0;
                        else
                            ryLocal = ResolveRy(props.Material, defaultRy);
                    }
                    else
                    {
                        ryLocal = ResolveRy(props.Material, defaultRy);
                    }
                    fyCache[props.Material] = fy;
                    ryCache[props.Material] = ryLocal;
                }
                else
                {
                    // Later sections with the same material reuse the first lookup.
                    fy = fyCache[props.Material];
                    ryLocal = ryCache[props.Material];
                }
            }

            props.IsSteel = isSteel;
            props.Fy = fy;
            props.Ry = ryLocal;

            // Synthesize plastic modulus when ETABS returned none but geometry exists.
            if (props.Z33 <= 0 && props.Depth > 0 && props.Width > 0 && props.Tf > 0 && props.Tw > 0)
            {
                // Box: outer rectangle minus the hollow core; e.g. 300×300 with 20 mm walls gives
                // core 260×260 and Z33 = (300·300² − 260·260²)/4 = 2,356,000 mm³.
                if (props.Family == "BOX")
                {
                    double hi = Math.Max(0, props.Depth - 2 * props.Tf);
                    double wi = Math.Max(0, props.Width - 2 * props.Tw);
                    props.Z33 = (props.Width * props.Depth * props.Depth - wi * hi * hi) / 4.0;
                    props.Z22 = (props.Depth * props.Width * props.Width - hi * wi * wi) / 4.0;
                }
                else
                {
                    double hi = Math.Max(0, props.Depth - 2 * props.Tf);
                    // I-shape: two flanges at lever arm d−tf plus the web between them; e.g.
                    // 300×300, tf 19, tw 11 gives 300·19·281 + 0.25·11·262² ≈ 1,790,471 mm³.
                    props.Z33 = props.Width * props.Tf * (props.Depth - props.Tf) + 0.25 * props.Tw * hi * hi;
                    props.Z22 = 0.5 * props.Tf * props.Width * props.Width + 0.25 * hi * props.Tw * props.Tw;
                }
            }

            // A repeated name would overwrite the earlier entry.
            output[name] = props;
        }

        return output;
    }

    /// <summary>
    /// Name keywords take priority over geometry, so a wide section named IPE stays IPE.
    /// </summary>
    static string ClassifyIFamily(string name, double d, double b)
    {
        string up = (name ?? "").ToUpperInvariant();
        if (up.Contains("BOX") || up.Contains("TUBE") || up.Contains("HSS")) return "BOX";
        if (up.Contains("IPB") || up.Contains("HEB") || up.Contains("HEA") || up.Contains("HEM")) return "IPB";
        if (up.Contains("IPE")) return "IPE";
        if (up.Contains("PG")) return "PG";
        // Without a keyword, b/d ≥ 0.75 counts as wide-flange IPB; e.g. 300/300 = 1.0 is IPB,
        // 110/220 = 0.5 is IPE.
        if (b > 0 && d > 0 && b / d >= 0.75) return "IPB";
        return "IPE";
    }

    /// <summary>
    /// Unlike ClassifyIFamily, there is no geometric fallback here, so unmatched names become
    /// OTHER.
    /// </summary>
    static string ClassifyByName(string name)
    {
        string up = (name ?? "").ToUpperInvariant();
        if (up.Contains("BOX") || up.Contains("TUBE") || up.Contains("HSS")) return "BOX";
        if (up.Contains("IPB") || up.Contains("HEB")) return "IPB";
        if (up.Contains("IPE")) return "IPE";
        if (up.Contains("PG")) return "PG";
        return "OTHER";
    }

    /// <summary>
    /// Standard steel column shapes used to build a new ever-bigger section when
    /// the library runs out. Ordered by approximate plastic modulus.
    /// </summary>
    public static List<CatalogTemplate> StandardColumnCatalog(string family)
    {
        // Any family other than BOX, including null or OTHER, yields the IPB list.
        var result = new List<CatalogTemplate>();

        if (string.Equals(family, "BOX", StringComparison.OrdinalIgnoreCase))
        {
            double[] sizes = { 200, 220, 240, 250, 260, 280, 300, 320, 350, 380, 400, 420, 450, 500, 550, 600 };
            double[] thicks = { 10, 12, 15, 18, 20, 22, 25, 30 };
            foreach (double s in sizes)
                foreach (double t in thicks)
                {
                    // The wall limit is s/8, e.g. a 200 box allows walls up to 25 mm; boxes from
                    // 350 need at least 12 mm and from 450 at least 15 mm.
                    if (t > s / 8.0) continue;             // too thick for the size
                    if (s >= 350 && t < 12) continue;      // large boxes need thicker walls
                    if (s >= 450 && t < 15) continue;
                    double hi = s - 2 * t;
                    // Square box, so Z33 and Z22 are equal and use the same hollow-rectangle
                    // formula as ReadAllSections.
                    double z = (s * s * s - hi * hi * hi) / 4.0;
                    double area = s * s - hi * hi;
                    result.Add(new CatalogTemplate
                    {
                        Name = "BOX" + ((int)s).ToString(CultureInfo.InvariantCulture) + "X" + ((int)s).ToString(CultureInfo.InvariantCulture) + "X" + ((int)t).ToString(CultureInfo.InvariantCulture),
                        Family = "BOX",
                        IsBox = true,
                        Depth = s,
                        Width = s,
                        Tf = t,
                        Tw = t,
                        Z33Approx = z,
                        Z22Approx = z,
                        AreaApprox = area
                    });
                }
            // Sorting by Z33 then area makes the first qualifying entry the lightest adequate box
            // when two sizes have nearly equal Z33.
            return result.OrderBy(x => x.Z33Approx).ThenBy(x => x.AreaApprox).ToList();
        }

        // Default W family (IPB/HEB/W)
        // depth, width, tf, tw
        double[][] iSizes = new double[][]
        {
            new[] { 160.0, 160, 13, 8.0 },
            new[] { 180.0, 180, 14, 8.5 },
            new[] { 200.0, 200, 15, 9.0 },
            new[] { 220.0, 220, 16, 9.5 },
            new[] { 240.0, 240, 17, 10.0 },
            new[] { 260.0, 260, 17.5, 10.0 },
            new[] { 280.0, 280, 18, 10.5 },
            new[] { 300.0, 300, 19, 11.0 },
            new[] { 320.0, 300, 20.5, 11.5 },
            new[] { 340.0, 300, 21.5, 12.0 },
            new[] { 360.0, 300, 22.5, 12.5 },
            new[] { 400.0, 300, 24, 13.5 },
            new[] { 450.0, 300, 26, 14.0 },
            new[] { 500.0, 300, 28, 14.5 },
            new[] { 550.0, 300, 29, 15.0 },
            new[] { 600.0, 300, 30, 15.5 }
        };

        // Each row is depth, width, tf, tw in mm; names use only the integer depth.
        foreach (double[] s in iSizes)
        {
            double d = s[0], b = s[1], tf = s[2], tw = s[3];
            double hi = d - 2 * tf;
            // Same I-shape formulas as ReadAllSections, so catalog values compare directly with
            // model-derived ones.
            double z = b * tf * (d - tf) + 0.25 * tw * hi * hi;
            double z22 = 0.5 * tf * b * b + 0.25 * hi * tw * tw;
            double area = 2 * b * tf + hi * tw;
            result.Add(new CatalogTemplate
            {
                Name = "IPB" + ((int)d).ToString(CultureInfo.InvariantCulture),
                Family = "IPB",
                IsBox = false,
                Depth = d,
                Width = b,
                Tf = tf,
                Tw = tw,
                Z33Approx = z,
                Z22Approx = z22,
                AreaApprox = area
            });
        }

        return result.OrderBy(x => x.Z33Approx).ToList();
    }

    /// <summary>
    /// Picks the next bigger column that strictly improves Z33. Priority:
    ///   1) an existing section in the model with larger Z33 in the same family,
    ///   2) a new standard section added to the model library.
    /// Returns the chosen name, or null when nothing suitable exists.
    /// </summary>
    public static string FindNextBiggerColumn(
        ETABSv1.cSapModel sap,
        SteelSectionProps current,
        Dictionary<string, SteelSectionProps> allSections,
        bool allowNewSections,
        double targetFactor,
        out string createdNote)
    {
        createdNote = null;
        if (current == null) return null;

        // The target factor is clamped to 1.08–1.35; e.g. factor 1.2 on Z33 = 1,000,000 gives
        // 1,200,000, and factor 2.0 is capped at 1,350,000.
        double reqZ33 = current.Z33 * Math.Max(1.08, Math.Min(targetFactor, 1.35));

        // 1) Existing library sections: same family, stiffer everywhere important.
        var existing = allSections.Values
            .Where(s => s.IsSteel
                && !string.Equals(s.Name, current.Name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(s.Family, current.Family, StringComparison.OrdinalIgnoreCase)
                && s.Z33 > current.Z33 * 1.05
                && s.Z22 >= current.Z22 * 0.98
                && s.Area >= current.Area * 0.98)
            .OrderBy(s => s.Z33)
            .ToList();

        // Candidates are sorted ascending, so the first reaching the target is the smallest that
        // does; if none reaches it, the smallest that clears the 5% gain is returned instead.
        if (existing.Count > 0)
        {
            var pick = existing.FirstOrDefault(s => s.Z33 >= reqZ33) ?? existing[0];
            return pick.Name;
        }

        // 2) Build a new standard section.
        if (!allowNewSections) return null;

        // The catalog is searched only when no existing section qualified, and its filter uses the
        // 1.08 gain rather than reqZ33, also requiring depth not to shrink by more than 2%.
        var catalog = StandardColumnCatalog(current.Family == "BOX" ? "BOX" : "IPB");
        CatalogTemplate cand = catalog.FirstOrDefault(c =>
            c.Z33Approx > current.Z33 * 1.08 &&
            c.Z22Approx >= current.Z22 * 0.98 &&
            c.Depth >= current.Depth * 0.98);

        if (cand == null) return null;

        // If the chosen catalog name is already in the dictionary, it is returned without
        // redefining it and createdNote stays null.
        if (!allSections.ContainsKey(cand.Name))
        {
            // Material: reuse the column's steel grade.
            string mat = string.IsNullOrWhiteSpace(current.Material) ? "ST37" : current.Material;

            // A nonzero return from either definition call abandons the upgrade and returns null
            // without touching the dictionary.
            int ret;
            if (cand.IsBox)
            {
                ret = sap.PropFrame.SetTube(cand.Name, mat, cand.Depth, cand.Width, cand.Tf, cand.Tw, -1);
            }
            else
            {
                // Top and bottom flanges get the same width and thickness, giving a symmetric
                // I-section.
                ret = sap.PropFrame.SetISection(cand.Name, mat, cand.Depth, cand.Width, cand.Tf, cand.Tw, cand.Width, cand.Tf, -1);
            }

            if (ret != 0) return null;

            // The new entry holds catalog approximations rather than values re-read from the
            // model, and inherits the old column's Fy and Ry.
            allSections[cand.Name] = new SteelSectionProps
            {
                Name = cand.Name,
                Material = mat,
                IsSteel = true,
                Family = cand.Family,
                Depth = cand.Depth,
                Width = cand.Width,
                Tf = cand.Tf,
                Tw = cand.Tw,
                Area = cand.AreaApprox,
                Z33 = cand.Z33Approx,
                Z22 = cand.Z22Approx,
                Fy = current.Fy,
                Ry = current.Ry
            };
            // The note, in Persian, names the newly created section so the caller can report it.
            createdNote = "ساخت مقطع جدید " + cand.Name;
        }
        // Null is returned only for a null column, when new sections are disallowed, when no
        // catalog entry qualifies, or when defining the section fails.
        return cand.Name;
    }
}
