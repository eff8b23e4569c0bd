/*
 * Builds a table of steel sections from the ETABS model, optionally adds a built-in Iranian
 * catalog, then picks heavier sections for members and pushes column upgrades down each column
 * stack. BuildCatalog reads frame properties in N-mm units, classifies each into a family and adds
 * catalog entries only under names the model does not already use. GetSteelFrames lists frames
 * whose section is in that table and gives each a role. PickNextSection returns a candidate that
 * passes IsStrictlyStronger for the role, and a catalog section must go through EnsureSection
 * before any frame is assigned to it, as CascadeDown does. CascadeDown follows a map from
 * BuildLowerColumnMap or BuildLowerColumnMapExact and changes the shared SteelFrameInfo and
 * SteelSection objects it is handed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ETABSv1;

// Steel frame autosizing

/// <summary>
/// Steel frame autosizing engine:
///   - Labeled Iranian steel catalog (IPE / IPB-HEB / box / PG / double channel / double IPE) + model-reading.
///   - Material resolution (dominant model steel material; never hard-coded to "Steel").
///   - Role/geometry classification; family preferences for columns, beams, braces.
///   - Strictly-stronger candidate selection; optional capacity cap; cascade-down.
/// </summary>
public static class SteelSizing
{
    // 0.5 mm absorbs float round-trips (e.g. 219.99999999999997 style flange rounds).
    private const double DimTolMm = 0.5;
    /// <summary>
    /// Used by IsStrictlyStronger and SupportsColumn: a property counts as not smaller when it is
    /// at least 99.9 % of the other, so an area of 1000 mm² still matches one of 999 mm².
    /// </summary>
    private const double PropTolRel = 0.001;   // 0.1 % relative tolerance on A / I on round-trips

    /// <summary>Labeled Iranian steel catalog (AISC-style section property math).</summary>
    public static List<SteelSection> BuildIranianCatalog(string defaultMaterial)
    {
        // Catalog sections are created with ExistsInModel false, so EnsureSection will later have
        // to define them in ETABS before use.
        var list = new List<SteelSection>();
        // Every catalog section carries this material; a null or empty argument falls back to
        // "ST37".
        string mat = string.IsNullOrEmpty(defaultMaterial) ? "ST37" : defaultMaterial;

        // IPE: {h, b, tw, tf}
        AddISeries(list, SteelFamily.IPE, mat, new[]
        {
            new[]{140.0,73,4.7,6.9}, new[]{160.0,82,5.0,7.4}, new[]{180.0,91,5.3,8.0},
            new[]{200.0,100,5.6,8.5}, new[]{220.0,110,5.9,9.2}, new[]{240.0,120,6.2,9.8},
            new[]{270.0,135,6.6,10.2}, new[]{300.0,150,7.1,10.7}, new[]{330.0,160,7.5,11.5},
            new[]{360.0,170,8.0,12.7}, new[]{400.0,180,8.6,13.5}, new[]{450.0,190,9.4,14.6},
            new[]{500.0,200,10.2,16.0}, new[]{550.0,210,11.1,17.2}, new[]{600.0,220,12.0,19.0}
        }, d => "IPE" + ((int)d[0]).ToString(CultureInfo.InvariantCulture));

        // IPB/HEB-family I sections: {h, b, tw, tf}
        AddISeries(list, SteelFamily.IPB_HEB, mat, new[]
        {
            new[]{140.0,140,7.0,12.0}, new[]{160.0,160,8.0,13.0}, new[]{180.0,180,8.5,14.0},
            new[]{200.0,200,9.0,15.0}, new[]{220.0,220,9.5,16.0}, new[]{240.0,240,10.0,17.0},
            new[]{260.0,260,10.0,17.5}, new[]{280.0,280,10.5,18.0}, new[]{300.0,300,11.0,19.0},
            new[]{320.0,300,11.5,20.5}, new[]{340.0,300,12.0,21.5}, new[]{360.0,300,12.5,22.5},
            new[]{400.0,300,13.5,24.0}, new[]{450.0,300,14.0,26.0}, new[]{500.0,300,14.5,28.0}
        }, d => "IPB" + ((int)d[0]).ToString(CultureInfo.InvariantCulture));

        // Square box tube names: {h, b, t} → BOXhXbXt (dims in mm).
        foreach (var bt in new[]
                     {
                         new[] { 140, 140, 8 }, new[] { 140, 140, 10 }, new[] { 160, 160, 8 }, new[] { 160, 160, 10 },
                         new[] { 180, 180, 10 }, new[] { 180, 180, 12 }, new[] { 200, 200, 10 }, new[] { 200, 200, 12 },
                         new[] { 200, 200, 15 }, new[] { 220, 220, 12 }, new[] { 220, 220, 15 }, new[] { 250, 250, 12 },
                         new[] { 250, 250, 15 }, new[] { 250, 250, 20 }, new[] { 280, 280, 15 }, new[] { 280, 280, 20 },
                         new[] { 300, 300, 15 }, new[] { 300, 300, 20 }, new[] { 300, 300, 25 }, new[] { 320, 320, 15 },
                         new[] { 320, 320, 20 }, new[] { 320, 320, 25 }, new[] { 350, 350, 15 }, new[] { 350, 350, 20 },
                         new[] { 350, 350, 25 }, new[] { 400, 400, 20 }, new[] { 400, 400, 25 }, new[] { 400, 400, 30 },
                         new[] { 450, 450, 20 }, new[] { 450, 450, 25 }, new[] { 450, 450, 30 }, new[] { 500, 500, 25 },
                         new[] { 500, 500, 30 }, new[] { 550, 550, 25 }, new[] { 550, 550, 30 }, new[] { 600, 600, 25 },
                         new[] { 600, 600, 30 }
                     })
        {
            // Only the first and third numbers are named here; the second goes straight in as the
            // width, and one thickness serves both walls. Every listed tube is square, so depth
            // and width are equal.
            int bb = bt[0];
            int tt = bt[2];
            // Built from the raw integers, e.g. {200, 200, 10} gives "BOX200X200X10".
            string nm = "BOX" + bt[0] + "X" + bt[1] + "X" + tt;
            // For BOX200X200X10 the inner opening is 180 × 180, so the area is 40000 − 32400 =
            // 7600 mm².
            list.Add(MakeBoxSection(nm, mat, bb, bt[1], tt, tt, false));
        }

        // Plate girder names (dims[mm] + web/flange thickness embedded in name).
        AddISeries(list, SteelFamily.PG, mat, new[]
        {
            new[]{300.0,150,8.0,12.0}, new[]{350.0,180,8.0,15.0}, new[]{400.0,200,8.0,15.0},
            new[]{400.0,200,10.0,20.0}, new[]{450.0,220,10.0,20.0}, new[]{500.0,250,10.0,20.0},
            new[]{500.0,250,12.0,25.0}, new[]{550.0,250,12.0,25.0}, new[]{600.0,280,12.0,25.0},
            new[]{600.0,300,15.0,30.0}, new[]{700.0,300,15.0,30.0}, new[]{800.0,350,15.0,35.0}
        }, d => "PG" + (int)d[0] + "X" + (int)d[1] + "-" + (int)d[2] + "/" + (int)d[3]);

        // Double channel (back-to-back UNP) — typically braces, with default spacing.
        foreach (var cd in new[]
                     {
                         new[] { 100.0, 50, 6.0, 8.5 }, new[] { 120.0, 55, 7.0, 9.0 }, new[] { 140.0, 60, 7.0, 10.0 },
                         new[] { 160.0, 65, 7.5, 10.5 }, new[] { 180.0, 70, 8.0, 11.0 }, new[] { 200.0, 75, 8.5, 11.5 },
                         new[] { 220.0, 80, 9.0, 12.5 }, new[] { 240.0, 85, 9.5, 13.0 }, new[] { 260.0, 90, 10.0, 14.0 },
                         new[] { 280.0, 95, 10.0, 15.0 }, new[] { 300.0, 100, 10.0, 16.0 }
                     })
        {
            // Names use only the depth, e.g. "2UNP100".
            string nm = "2UNP" + ((int)cd[0]).ToString(CultureInfo.InvariantCulture);
            // The rows are {h, b, tw, tf}, while MakeDblChannelSection takes tf before tw, hence
            // cd[3] then cd[2]. Every pair gets a 10 mm gap between the webs.
            list.Add(MakeDblChannelSection(nm, mat, cd[0], cd[1], cd[3], cd[2], 10.0, false));
        }

        // Double IPE (back-to-back) — heavier braces.
        foreach (var cd in new[]
                     {
                         new[] { 140.0, 73, 4.7, 6.9 }, new[] { 160.0, 82, 5.0, 7.4 }, new[] { 180.0, 91, 5.3, 8.0 },
                         new[] { 200.0, 100, 5.6, 8.5 }, new[] { 220.0, 110, 5.9, 9.2 }, new[] { 240.0, 120, 6.2, 9.8 },
                         new[] { 270.0, 135, 6.6, 10.2 }, new[] { 300.0, 150, 7.1, 10.7 }
                     })
        {
            // Names use only the depth, e.g. "2IPE200".
            string nm = "2IPE" + ((int)cd[0]).ToString(CultureInfo.InvariantCulture);
            list.Add(MakeISection(nm, SteelFamily.DblIPE, mat, cd[0], 2 * cd[1], cd[3], 2 * cd[2], false));
        }

        // The list can hold equal names only if the tables repeat one; BuildCatalog keeps the
        // first entry seen under a name.
        return list;
    }

    /// <summary>
    /// Each spec row is {h, b, tw, tf}, and the namer turns that row into the section name.
    /// </summary>
    private static void AddISeries(List<SteelSection> list, SteelFamily family, string mat,
        double[][] specs, Func<double[], string> namer)
    {
        foreach (var d in specs)
        {
            // The row order is {h, b, tw, tf} but MakeISection takes tf before tw, so d[3] and
            // d[2] are swapped here on purpose.
            list.Add(MakeISection(namer(d), family, mat, d[0], d[1], d[3], d[2], false));
        }
    }

    /// <summary>Standard AISC I-section property math (mm, mm², mm³, mm⁴, mm).</summary>
    public static SteelSection MakeISection(string name, SteelFamily family, string mat,
        double h, double b, double tf, double tw, bool existsInModel)
    {
        // Clear web height between the flanges, floored at zero so a flange thicker than half the
        // depth cannot make negative web terms.
        double hw = Math.Max(0.0, h - 2.0 * tf);
        // IPE200 (h 200, b 100, tw 5.6, tf 8.5): hw = 183, area = 2·100·8.5 + 183·5.6 = 2724.8
        // mm².
        double area = 2.0 * b * tf + hw * tw;
        double i33 = (b * Math.Pow(h, 3) - (b - tw) * Math.Pow(hw, 3)) / 12.0;
        double i22 = (2.0 * tf * Math.Pow(b, 3) + hw * Math.Pow(tw, 3)) / 12.0;
        // Plastic moduli: each flange area times its lever arm to the centroid, plus the web's
        // plastic term tw·hw²/4; Z22 does the same about the weak axis.
        double z33 = b * tf * (h - tf) + tw * hw * hw / 4.0;
        double z22 = 0.5 * tf * b * b + 0.25 * hw * tw * tw;
        double s33 = h > 0.0 ? i33 / (h * 0.5) : 0.0;
        double s22 = b > 0.0 ? i22 / (b * 0.5) : 0.0;
        // Radius of gyration is sqrt(I/A), and 0 when the area is not positive.
        double r33 = area > 0.0 ? Math.Sqrt(Math.Max(0.0, i33 / area)) : 0.0;
        double r22 = area > 0.0 ? Math.Sqrt(Math.Max(0.0, i22 / area)) : 0.0;

        return new SteelSection
        {
            Name = name,
            Family = family,
            Material = mat,
            ExistsInModel = existsInModel,
            Depth = h,
            Width = b,
            Tf = tf,
            Tw = tw,
            Area = area,
            I33 = i33,
            I22 = i22,
            Z33 = z33,
            Z22 = z22,
            S33 = s33,
            S22 = s22,
            R33 = r33,
            R22 = r22
        };
    }

    /// <summary>Square/rectangular hollow section math (mm) — corners ignored (thin-wall conservative).</summary>
    public static SteelSection MakeBoxSection(string name, string mat,
        double h, double b, double tf, double tw, bool existsInModel)
    {
        // Inner opening dimensions, floored at zero so walls thicker than half the section behave
        // as a solid block.
        double bi = Math.Max(0.0, b - 2.0 * tw);
        double hi = Math.Max(0.0, h - 2.0 * tf);
        // Area, I, and Z are all outer rectangle minus inner rectangle, with rounded corners
        // ignored.
        double area = b * h - bi * hi;
        double i33 = (b * Math.Pow(h, 3) - bi * Math.Pow(hi, 3)) / 12.0;
        double i22 = (h * Math.Pow(b, 3) - hi * Math.Pow(bi, 3)) / 12.0;
        // Plastic modulus of a hollow rectangle is (b·h² − bi·hi²)/4 about each axis.
        double z33 = (b * h * h - bi * hi * hi) / 4.0;
        double z22 = (h * b * b - hi * bi * bi) / 4.0;
        double s33 = h > 0.0 ? i33 / (h * 0.5) : 0.0;
        double s22 = b > 0.0 ? i22 / (b * 0.5) : 0.0;
        double r33 = area > 0.0 ? Math.Sqrt(Math.Max(0.0, i33 / area)) : 0.0;
        double r22 = area > 0.0 ? Math.Sqrt(Math.Max(0.0, i22 / area)) : 0.0;
        return new SteelSection
        {
            Name = name, Family = SteelFamily.BOX, Material = mat, ExistsInModel = existsInModel,
            Depth = h, Width = b, Tf = tf, Tw = tw, Area = area,
            I33 = i33, I22 = i22, Z33 = z33, Z22 = z22, S33 = s33, S22 = s22, R33 = r33, R22 = r22
        };
    }

    /// <summary>
    /// Back-to-back double channel about the composite (built-up) axes.
    /// h = member depth (same as channel depth),
    /// bFlange = one channel flange outstand, tf/tw = channel flange/web thickness,
    /// spacing = back-to-back gap between the two webs (typ. 10 mm).
    /// </summary>
    public static SteelSection MakeDblChannelSection(string name, string mat,
        double h, double bFlange, double tf, double tw, double spacing, bool existsInModel)
    {
        // hw and areaCh describe one channel; both channels are identical, so every total is
        // doubled.
        double hw = Math.Max(0.0, h - 2.0 * tf);
        double areaCh = 2.0 * bFlange * tf + hw * tw;
        double area = 2.0 * areaCh;
        // strong axis: sum of both channels about their common strong axis
        double i33 = 2.0 * ((bFlange * Math.Pow(h, 3) - (bFlange - tw) * Math.Pow(hw, 3)) / 12.0);
        // weak axis: parallel axis spreads the channels (d = spacing/2 + tw/2 each side of composite centroid)
        double dWeb = spacing * 0.5 + tw * 0.5;
        double iWeakCh = (hw * Math.Pow(tw, 3) / 12.0) + hw * tw * dWeb * dWeb;
        // Flange term: each flange plate sits with its centre at spacing/2 + bFlange/2 from the
        // composite centroid.
        double iWeakFl = tf * Math.Pow(bFlange, 3) / 12.0 + tf * bFlange * ((spacing * 0.5 + bFlange * 0.5) * (spacing * 0.5 + bFlange * 0.5));
        // The total adds the web and flange terms for each of the two channels.
        double i22 = 2.0 * (iWeakCh + 2.0 * iWeakFl);
        double z33 = 2.0 * (bFlange * tf * (h - tf) + tw * hw * hw / 4.0);
        // Overall width across both flanges and the gap. For 2UNP100: 2·50 + 10 = 110 mm, so S22 =
        // I22 / 55.
        double s2Flange = 2.0 * bFlange + spacing;
        // Weak-axis plastic modulus from the web and flange areas times their offsets from the
        // composite centroid.
        double z22 = 2.0 * (hw * tw * dWeb + bFlange * tf * (spacing * 0.5 + bFlange * 0.5) * 2.0);
        double s33 = h > 0.0 ? i33 / (h * 0.5) : 0.0;
        double s22 = s2Flange > 0.0 ? i22 / (s2Flange * 0.5) : 0.0;
        double r33 = area > 0.0 ? Math.Sqrt(Math.Max(0.0, i33 / area)) : 0.0;
        double r22 = area > 0.0 ? Math.Sqrt(Math.Max(0.0, i22 / area)) : 0.0;
        return new SteelSection
        {
            Name = name, Family = SteelFamily.DblUNP, Material = mat, ExistsInModel = existsInModel,
            Depth = h, Width = s2Flange, Tf = tf, Tw = tw, Spacing = spacing, Area = area,
            I33 = i33, I22 = i22, Z33 = z33, Z22 = z22, S33 = s33, S22 = s22, R33 = r33, R22 = r22
        };
    }

    /// <summary>All steel-typed materials known to the model.</summary>
    public static HashSet<string> GetSteelMaterials(cSapModel sap)
    {
        // Case-insensitive, so "ST37" and "st37" count as one material.
        HashSet<string> mats = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int n = 0;
        string[] names = null;
        // A non-zero return, the ETABS failure code, leaves the set empty; callers treat an empty
        // set as "no steel filter".
        if (sap.PropMaterial.GetNameList(ref n, ref names, eMatType.Steel) == 0 && names != null)
        {
            foreach (string s in names)
                if (!string.IsNullOrEmpty(s))
                    mats.Add(s);
        }
        return mats;
    }

    /// <summary>
    /// Material resolution: dominant material among assigned steel sections (count by Material);
    /// fallback = any model steel material (ST37/A36/ST52 when present); last resort ST37.
    /// </summary>
    public static string FindDefaultSteelMaterial(cSapModel sap, Dictionary<string, SteelSection> modelSections)
    {
        if (modelSections != null && modelSections.Count > 0)
        {
            // GroupBy keeps groups in first-appearance order and OrderByDescending is stable, so a
            // tie on count goes to the material met first while enumerating the dictionary.
            string dominant = modelSections.Values
                .Where(s => !string.IsNullOrEmpty(s.Material))
                .GroupBy(s => s.Material, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count())
                .Select(g => g.Key)
                .FirstOrDefault();
            if (!string.IsNullOrEmpty(dominant))
                return dominant;
        }

        // Only reached when no section carries a material, or the dictionary is null or empty.
        HashSet<string> mats = GetSteelMaterials(sap);
        // Both upper- and mixed-case spellings are listed, though the set lookup is already
        // case-insensitive.
        string[] preferred = { "ST37", "St37", "A36", "ST52", "St52", "A992Fy50" };
        foreach (string p in preferred)
            if (mats.Contains(p))
                return p;
        // Falls back to any steel material in the model, and to "ST37" only when the model lists
        // none.
        return mats.FirstOrDefault() ?? "ST37";
    }

    /// <summary>Build dictionary of model section name → SteelSection from ETABS frame props (steel only).</summary>
    public static Dictionary<string, SteelSection> BuildCatalog(cSapModel sap, bool allowNewSections,
        out string defaultSteelMat)
    {
        // All lengths read below, and all section properties, are in mm; other methods here set
        // the same units before touching the model.
        sap.SetPresentUnits(eUnits.N_mm_C);
        HashSet<string> steelMats = GetSteelMaterials(sap);
        Dictionary<string, SteelSection> catalog = new Dictionary<string, SteelSection>(StringComparer.OrdinalIgnoreCase);

        int n = 0;
        string[] names = null;
        // The trailing 0 asks for frame properties of every type; classification happens per name
        // below.
        if (sap.PropFrame.GetNameList(ref n, ref names, 0) == 0 && names != null)
        {
            for (int i = 0; i < names.Length; i++)
            {
                string nm = names[i];
                if (string.IsNullOrEmpty(nm))
                    continue;
                string mat = "";
                // Properties whose material cannot be read are skipped.
                if (sap.PropFrame.GetMaterial(nm, ref mat) != 0 || string.IsNullOrEmpty(mat))
                    continue;
                // When the model reports no steel materials the filter is off and every property
                // with a material is read, steel or not.
                if (steelMats.Count > 0 && !steelMats.Contains(mat))
                    continue;

                SteelSection sec = ReadSectionFromModel(sap, nm, mat);
                // Null means the property was of an excluded or unreadable type.
                if (sec != null)
                    catalog[nm] = sec;
            }
        }

        // Worked out from model sections only, before the catalog is added, so catalog sections
        // take the model's dominant steel.
        defaultSteelMat = FindDefaultSteelMaterial(sap, catalog);

        if (allowNewSections)
        {
            // Model sections win on a name clash: a model "IPE200" keeps its own properties and
            // ExistsInModel true.
            foreach (SteelSection c in BuildIranianCatalog(defaultSteelMat))
                if (!catalog.ContainsKey(c.Name))
                    catalog[c.Name] = c;
        }

        return catalog;
    }

    /// <summary>Read geometry + labeled family from ETABS frame property definition.</summary>
    private static SteelSection ReadSectionFromModel(cSapModel sap, string name, string mat)
    {
        // Starts as General; if GetTypeOAPI fails the method returns null and BuildCatalog skips
        // the name.
        eFramePropType pt = eFramePropType.General;
        if (sap.PropFrame.GetTypeOAPI(name, ref pt) != 0)
            return null;

        if (pt == eFramePropType.Auto || pt == eFramePropType.Variable)
            return null; // auto-select lists and nonprismatic sections excluded

        // Analysis properties are fetched for every type first; the return code is not checked, so
        // a failed call leaves zeros that the fallbacks below partly fill.
        double area = 0, as2 = 0, as3 = 0, torsion = 0, i22 = 0, i33 = 0;
        double s22 = 0, s33 = 0, z22 = 0, z33 = 0, r22 = 0, r33 = 0;
        sap.PropFrame.GetSectProps(name, ref area, ref as2, ref as3, ref torsion, ref i22, ref i33,
            ref s22, ref s33, ref z22, ref z33, ref r22, ref r33);

        // Shape dimensions stay zero for any property type without a branch below, such as the
        // catch-all cases.
        double depth3 = 0, width2 = 0, tf = 0, tw = 0, t2b = 0, tfb = 0, spacing = 0;
        string fileName = "", matOut = "", notes = "", guid = "";
        int color = 0;

        // Each branch fills depth3, width2, tf, and tw with that shape's meaning; t2b and tfb, the
        // bottom flange, are read but not stored.
        if (pt == eFramePropType.I)
        {
            sap.PropFrame.GetISection(name, ref fileName, ref matOut, ref depth3, ref width2, ref tf, ref tw,
                ref t2b, ref tfb, ref color, ref notes, ref guid);
        }
        else if (pt == eFramePropType.Box || pt == eFramePropType.Cold_Box)
        {
            sap.PropFrame.GetTube(name, ref fileName, ref matOut, ref depth3, ref width2, ref tf, ref tw,
                ref color, ref notes, ref guid);
        }
        else if (pt == eFramePropType.DbChannel)
        {
            sap.PropFrame.GetDblChannel(name, ref fileName, ref matOut, ref depth3, ref width2, ref tf, ref tw,
                ref spacing, ref color, ref notes, ref guid);
            // The API gives one channel's flange width; this turns it into overall width, 2·b +
            // gap, matching MakeDblChannelSection and undone again by EnsureSection.
            width2 = 2.0 * width2 + spacing;
        }
        else if (pt == eFramePropType.DblAngle)
        {
            sap.PropFrame.GetDblAngle(name, ref fileName, ref matOut, ref depth3, ref width2, ref tf, ref tw,
                ref spacing, ref color, ref notes, ref guid);
            // Same overall-width conversion for double angles.
            width2 = 2.0 * width2 + spacing;
        }
        else if (pt == eFramePropType.General)
        {
            // For general sections this call overwrites area and every property with the values
            // stored on the general definition.
            sap.PropFrame.GetGeneral(name, ref fileName, ref matOut, ref depth3, ref width2, ref area, ref as2, ref as3,
                ref torsion, ref i22, ref i33, ref s22, ref s33, ref z22, ref z33, ref r22, ref r33, ref color, ref notes, ref guid);
        }
        else if (pt == eFramePropType.Pipe || pt == eFramePropType.Cold_Pipe)
        {
            // A pipe has one outer diameter and one wall thickness, so width mirrors depth and tf
            // mirrors tw.
            sap.PropFrame.GetPipe(name, ref fileName, ref matOut, ref depth3, ref tw, ref color, ref notes, ref guid);
            width2 = depth3;
            tf = tw;
        }
        else if (pt == eFramePropType.Channel)
        {
            sap.PropFrame.GetChannel(name, ref fileName, ref matOut, ref depth3, ref width2, ref tf, ref tw,
                ref color, ref notes, ref guid);
        }
        else if (pt == eFramePropType.Angle)
        {
            sap.PropFrame.GetAngle(name, ref fileName, ref matOut, ref depth3, ref width2, ref tf, ref tw,
                ref color, ref notes, ref guid);
        }

        // A crude area so later comparisons are not against zero: a 200 × 100 section with no
        // reported area gets 5000 mm².
        if (area <= 0 && depth3 > 0 && width2 > 0)
            area = depth3 * width2 * 0.25;

        // Name prefixes decide first, so a general section named "IPE300" is still labelled IPE.
        SteelFamily family = ClassifySection(name, pt, depth3, width2);

        // Missing plastic moduli fall back to 1.12 times the elastic modulus, and missing radii to
        // sqrt(I/A), giving 0 when the area is still not positive.
        return new SteelSection
        {
            Name = name,
            Family = family,
            Material = mat,
            ExistsInModel = true,
            Depth = depth3,
            Width = width2,
            Tf = tf,
            Tw = tw,
            Spacing = spacing,
            Area = area,
            I33 = i33,
            I22 = i22,
            Z33 = z33 > 0 ? z33 : s33 * 1.12,
            Z22 = z22 > 0 ? z22 : s22 * 1.12,
            S33 = s33,
            S22 = s22,
            R33 = r33 > 0 ? r33 : (area > 0 ? Math.Sqrt(Math.Max(0, i33 / area)) : 0),
            R22 = r22 > 0 ? r22 : (area > 0 ? Math.Sqrt(Math.Max(0, i22 / area)) : 0)
        };
    }

    // -------------------------------------------------------------------------
    // CLASSIFICATION & PREFERENCES
    // -------------------------------------------------------------------------

    public static SteelFamily ClassifySection(string name, eFramePropType propType, double h, double b)
    {
        // A null name becomes empty and falls through to the property-type checks.
        string N = (name ?? "").Trim().ToUpperInvariant();

        // The order matters: "2IPE" and "2UNP" are tested before the plain "IPE" prefix, and every
        // name test runs before the type tests.
        if (N.StartsWith("2IPE") || N.StartsWith("DBLIPE") || N.Contains("2-IPE"))
            return SteelFamily.DblIPE;
        // Any DbChannel type is labelled DblUNP whatever its name.
        if (N.StartsWith("2UNP") || N.StartsWith("2UPN") || N.StartsWith("2C") || propType == eFramePropType.DbChannel)
            return SteelFamily.DblUNP;
        if (N.StartsWith("BOX") || N.StartsWith("TUBE") || N.StartsWith("HSS") || N.StartsWith("SHS") || N.StartsWith("RHS")
            || propType == eFramePropType.Box || propType == eFramePropType.Cold_Box)
            return SteelFamily.BOX;
        if (N.StartsWith("PG") || N.StartsWith("PLG") || N.StartsWith("WPG") || N.Contains("GIRDER"))
            return SteelFamily.PG;
        // "HD" is a bare prefix, so any name starting with those letters is labelled IPB_HEB.
        if (N.StartsWith("IPB") || N.StartsWith("HEB") || N.StartsWith("HEA") || N.StartsWith("HEM") || N.StartsWith("HD"))
            return SteelFamily.IPB_HEB;
        if (N.StartsWith("IPE") || N.StartsWith("INP"))
            return SteelFamily.IPE;
        if (propType == eFramePropType.Pipe || propType == eFramePropType.Cold_Pipe)
            return SteelFamily.Pipe;
        if (propType == eFramePropType.DblAngle)
            return SteelFamily.DblAngle;
        if (propType == eFramePropType.I)
        {
            if (h > 0 && b > 0 && b / h >= 0.72)
                return SteelFamily.IPB_HEB;
            return SteelFamily.IPE;
        }
        // Channels, angles, and unrecognised general sections end up here.
        return SteelFamily.OtherSteel;
    }

    public static SteelFamily ParseFamilyPreference(string pref)
    {
        // Matching is case-insensitive and trimmed; anything else, including null, returns
        // Unknown, which PickNextSection and PickSupportingSection read as "keep the current
        // family".
        string p = (pref ?? "").Trim().ToUpperInvariant();
        if (p == "IPE") return SteelFamily.IPE;
        if (p == "IPB-HEB" || p == "IPB" || p == "HEB") return SteelFamily.IPB_HEB;
        if (p == "BOX") return SteelFamily.BOX;
        if (p == "PG") return SteelFamily.PG;
        return SteelFamily.Unknown;
    }

    /// <summary>Create the catalog section in ETABS if missing (unique name not in model).</summary>
    public static bool EnsureSection(cSapModel sap, SteelSection sec, string fallbackMaterial, bool allowNewSections)
    {
        // Sections already in the model return true at once; a catalog section is only defined
        // when new sections are allowed.
        if (sec == null)
            return false;
        if (sec.ExistsInModel)
            return true;
        if (!allowNewSections)
            return false;

        sap.SetPresentUnits(eUnits.N_mm_C);
        // The section's own material comes first, then the caller's fallback, then "ST37".
        string mat = !string.IsNullOrEmpty(sec.Material) ? sec.Material : fallbackMaterial;
        if (string.IsNullOrEmpty(mat))
            mat = "ST37";

        int ret = -1;
        if (sec.Family == SteelFamily.BOX)
            ret = sap.PropFrame.SetTube(sec.Name, mat, sec.Depth, sec.Width, sec.Tf, sec.Tw, -1, "SteelSizing", "");
        else if (sec.Family == SteelFamily.DblUNP)
        {
            // Recovers one channel's flange width from the overall width: 110 wide with a 10 mm
            // gap gives 50. It is floored at 10 mm, and a zero gap is sent as 10 mm.
            double bf = Math.Max(10.0, (sec.Width - sec.Spacing) * 0.5);
            ret = sap.PropFrame.SetDblChannel(sec.Name, mat, sec.Depth, bf, sec.Tf, sec.Tw,
                sec.Spacing > 0 ? sec.Spacing : 10.0, -1, "SteelSizing", "");
        }
        else if (sec.Family == SteelFamily.DblIPE)
        {
            // The pair goes in as a general section with the catalog's properties; Width and Tw
            // hold both IPEs, so the shear areas and J below add up the two.
            double hw = Math.Max(0.0, sec.Depth - 2.0 * sec.Tf);
            // Torsion constant as the sum of b·t³/3 over the plates: Width = 2b gives the four
            // flanges, and since Tw = 2tw, hw·Tw³/4 equals the two webs' 2·hw·tw³.
            double j = (2.0 * sec.Width * Math.Pow(sec.Tf, 3) + hw * Math.Pow(sec.Tw, 3) / 4.0) / 3.0;
            // Depth·Tw and (5/3)·Width·Tf are passed as the two shear areas, ahead of the
            // catalog's own I, S, Z, and r values.
            ret = sap.PropFrame.SetGeneral(sec.Name, mat, sec.Depth, sec.Width, sec.Area, sec.Depth * sec.Tw,
                5.0 / 3.0 * sec.Width * sec.Tf, j, sec.I22, sec.I33, sec.S22, sec.S33, sec.Z22, sec.Z33,
                sec.R22, sec.R33, -1, "SteelSizing", "");
        }
        else
            ret = sap.PropFrame.SetISection(sec.Name, mat, sec.Depth, sec.Width, sec.Tf, sec.Tw,
                sec.Width, sec.Tf, -1, "SteelSizing", "");
        // On success the flag is set on the shared object, so later calls return true without
        // defining it again.
        if (ret == 0)
        {
            sec.ExistsInModel = true;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Strictly-stronger candidate: never lighter (A, I33) or weaker (Z33) than current;
    /// columns must also be non-weaker on I22; must be strictly greater in at least one
    /// monitored value for the member role.
    /// </summary>
    public static SteelSection PickNextSection(SteelSection current, SteelMemberRole role,
        Dictionary<string, SteelSection> catalog, SteelFamily preferredFamily,
        bool allowNewSections, Func<SteelSection, bool> withinCap)
    {
        // Null means "no upgrade"; callers read it the same way as when no candidate qualifies.
        if (current == null || catalog == null)
            return null;

        // Without a user preference the search stays in the member's current family first.
        SteelFamily primaryFamily = (preferredFamily != SteelFamily.Unknown) ? preferredFamily : current.Family;
        if (role == SteelMemberRole.Brace)
        {
            if (preferredFamily == SteelFamily.Unknown)
                primaryFamily = current.Family;
        }

        // Filters: the section must exist in the model unless new sections are allowed, must not
        // be the current one, must pass the optional cap, and must be strictly stronger for the
        // role.
        var strongerCandidates = catalog.Values
            .Where(s => allowNewSections || s.ExistsInModel)
            .Where(s => !string.Equals(s.Name, current.Name, StringComparison.OrdinalIgnoreCase))
            .Where(s => withinCap == null || withinCap(s))
            .Where(s => IsStrictlyStronger(s, current, role))
            .ToList();

        // No strictly stronger section, or every one is capped out; the member cannot be upgraded.
        if (strongerCandidates.Count == 0)
            return null;

        // Prefer user/role family among strictly-stronger candidates (user choice wins over catalogs).
        SteelSection pick = strongerCandidates
            .Where(s => s.Family == primaryFamily)
            .OrderBy(s => s.SortScore(role))
            .FirstOrDefault();
        // Ranking inside each tier is by SortScore for the role, lowest first; the family tiers
        // only decide which pool is ranked.
        if (pick != null)
            return pick;

        // Next: role-compatible families.
        HashSet<SteelFamily> compatible = CompatibleFamilies(role, primaryFamily);
        // The second tier widens to families suited to the role; the last tier ranks every
        // remaining candidate.
        SteelSection alt = strongerCandidates
            .Where(s => compatible.Contains(s.Family))
            .OrderBy(s => s.SortScore(role))
            .FirstOrDefault();
        if (alt != null)
            return alt;

        // Anything strictly stronger (last resort).
        return strongerCandidates.OrderBy(s => s.SortScore(role)).FirstOrDefault();
    }

    /// <summary>
    /// The primary family is always in the set. Columns add box, IPB_HEB, PG, and double IPE; beams
    /// add IPE, PG, and IPB_HEB; braces add double channel, double IPE, box, IPE, IPB_HEB, and
    /// pipe.
    /// </summary>
    private static HashSet<SteelFamily> CompatibleFamilies(SteelMemberRole role, SteelFamily primary)
    {
        HashSet<SteelFamily> set = new HashSet<SteelFamily> { primary };
        if (role == SteelMemberRole.Column)
        {
            set.Add(SteelFamily.BOX);
            set.Add(SteelFamily.IPB_HEB);
            set.Add(SteelFamily.PG);
            set.Add(SteelFamily.DblIPE);
        }
        else if (role == SteelMemberRole.Beam)
        {
            set.Add(SteelFamily.IPE);
            set.Add(SteelFamily.PG);
            set.Add(SteelFamily.IPB_HEB);
        }
        else if (role == SteelMemberRole.Brace)
        {
            set.Add(SteelFamily.DblUNP);
            set.Add(SteelFamily.DblIPE);
            set.Add(SteelFamily.BOX);
            set.Add(SteelFamily.IPE);
            set.Add(SteelFamily.IPB_HEB);
            set.Add(SteelFamily.Pipe);
        }
        return set;
    }

    /// <summary>
    /// Area, I33, and Z33 may never drop by more than 0.1 %. Columns then need more than 1.5 %
    /// extra area or 3 % extra I33 or I22; beams need 2 % more Z33 or 3 % more I33; braces need 1.5
    /// % more area or 2 % more RMin.
    /// </summary>
    public static bool IsStrictlyStronger(SteelSection cand, SteelSection cur, SteelMemberRole role)
    {
        if (cand == null || cur == null)
            return false;
        // With a current area of 1000 mm², a candidate below 999 mm² is rejected here.
        if (cand.Area < cur.Area * (1.0 - PropTolRel))
            return false;
        if (cand.I33 < cur.I33 * (1.0 - PropTolRel))
            return false;
        if (cand.Z33 < cur.Z33 * (1.0 - PropTolRel))
            return false;
        // Only columns also guard the weak axis, since they are the only role checked on I22.
        if (role == SteelMemberRole.Column)
        {
            if (cand.I22 < cur.I22 * (1.0 - PropTolRel))
                return false;
            // strictly greater in at least one monitored value (area +1.5 %, I33 / I22 +3 %)
            return cand.Area > cur.Area * 1.015 || cand.I33 > cur.I33 * 1.030 || cand.I22 > cur.I22 * 1.030;
        }
        // Beams are judged on bending alone, so a heavier section that only adds area does not
        // count as stronger.
        if (role == SteelMemberRole.Beam)
        {
            return cand.Z33 > cur.Z33 * 1.020 || cand.I33 > cur.I33 * 1.030;
        }
        // Brace
        return cand.Area > cur.Area * 1.015 || (cand.Area >= cur.Area * (1.0 - PropTolRel) && cand.RMin > cur.RMin * 1.020);
    }

    /// <summary>Column support check for cascade-down: lower must be ≥ upper in dimensions and properties.</summary>
    public static bool SupportsColumn(SteelSection lower, SteelSection upper)
    {
        // Nothing to compare when either side is missing, so the pair is treated as supported.
        if (lower == null || upper == null)
            return true;
        // The same section always supports itself, even if rounding made properties differ.
        if (string.Equals(lower.Name, upper.Name, StringComparison.OrdinalIgnoreCase))
            return true;
        // The lower column must be at least as deep and as wide, within 0.5 mm.
        bool wOk = lower.Depth >= upper.Depth - DimTolMm && lower.Width >= upper.Width - DimTolMm;
        // Area, I33, and I22 must each be at least 99.9 % of the upper section's; Z is not
        // checked.
        bool pOk = lower.Area >= upper.Area * (1.0 - PropTolRel)
            && lower.I33 >= upper.I33 * (1.0 - PropTolRel)
            && lower.I22 >= upper.I22 * (1.0 - PropTolRel);
        return wOk && pOk;
    }

    // -------------------------------------------------------------------------
    // MODEL FRAMES + CASCADE-DOWN
    // -------------------------------------------------------------------------

    /// <summary>List steel frames in model units (N, mm) with geometry and current section.</summary>
    public static Dictionary<string, SteelFrameInfo> GetSteelFrames(cSapModel sap, Dictionary<string, SteelSection> catalog)
    {
        // Coordinates and lengths below come out in mm.
        sap.SetPresentUnits(eUnits.N_mm_C);
        // Keyed by the unique frame name, case-insensitive.
        Dictionary<string, SteelFrameInfo> frames = new Dictionary<string, SteelFrameInfo>(StringComparer.OrdinalIgnoreCase);

        int n = 0;
        string[] names = null, props = null, story = null, pt1 = null, pt2 = null;
        double[] x1 = null, y1 = null, z1 = null, x2 = null, y2 = null, z2 = null;
        double[] angle = null, off1x = null, off2x = null, off1y = null, off2y = null, off1z = null, off2z = null;
        int[] cardinal = null;

        // The "Global" argument makes all coordinates global; on failure or an empty model an
        // empty dictionary is returned.
        if (sap.FrameObj.GetAllFrames(ref n, ref names, ref props, ref story,
                ref pt1, ref pt2, ref x1, ref y1, ref z1, ref x2, ref y2, ref z2,
                ref angle, ref off1x, ref off2x, ref off1y, ref off2y, ref off1z, ref off2z,
                ref cardinal, "Global") != 0 || names == null || n <= 0)
        {
            return frames;
        }

        // The arrays from GetAllFrames run in parallel, index i describing one frame.
        for (int i = 0; i < n; i++)
        {
            string uniqueLine = names[i];
            string sectName = props[i];
            if (string.IsNullOrEmpty(uniqueLine) || string.IsNullOrEmpty(sectName))
                continue;
            // Frames whose section is not in the catalog, such as concrete or excluded types, are
            // dropped here, so every listed frame has a known SteelSection.
            if (!catalog.ContainsKey(sectName))
                continue;

            string frameLabel = "";
            string storyName = story != null ? story[i] : "";
            string labelStory = "";
            // The story of the frame's label, when available, replaces the story from
            // GetAllFrames.
            if (sap.FrameObj.GetLabelFromName(uniqueLine, ref frameLabel, ref labelStory) == 0 && !string.IsNullOrEmpty(labelStory))
                storyName = labelStory;

            eFrameDesignOrientation orient = eFrameDesignOrientation.Other;
            // The return code is ignored; if the call fails, orient stays Other and the role comes
            // from geometry.
            sap.FrameObj.GetDesignOrientation(uniqueLine, ref orient);

            // The design orientation set in ETABS decides first; geometry is used only for the
            // other cases.
            SteelMemberRole role;
            if (orient == eFrameDesignOrientation.Column)
                role = SteelMemberRole.Column;
            else if (orient == eFrameDesignOrientation.Beam)
                role = SteelMemberRole.Beam;
            else if (orient == eFrameDesignOrientation.Brace)
                role = SteelMemberRole.Brace;
            else
                role = InferRoleFromGeometry(x1[i], y1[i], z1[i], x2[i], y2[i], z2[i]);

            // Length in mm from the two end coordinates, ignoring end offsets.
            double dx = x2[i] - x1[i], dy = y2[i] - y1[i], dz = z2[i] - z1[i];
            double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);

            // These objects are shared: CascadeDown later writes the new Section back into them.
            frames[uniqueLine] = new SteelFrameInfo
            {
                UniqueName = uniqueLine,
                Label = string.IsNullOrEmpty(frameLabel) ? uniqueLine : frameLabel,
                Story = storyName ?? "",
                Section = sectName,
                Role = role,
                Point1 = pt1[i],
                Point2 = pt2[i],
                ZBottom = Math.Min(z1[i], z2[i]),
                ZTop = Math.Max(z1[i], z2[i]),
                LengthMm = len
            };
        }

        return frames;
    }

    /// <summary>
    /// All distances are in mm.
    /// </summary>
    private static SteelMemberRole InferRoleFromGeometry(double x1, double y1, double z1, double x2, double y2, double z2)
    {
        // Plan length and vertical rise of the frame.
        double dxy = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
        double dz = Math.Abs(z2 - z1);
        // Under 1 mm of rise and any plan length is a beam; e.g. 0,0,0 to 5000,0,0 gives a beam.
        if (dz < 1.0 && dxy > 1.0)
            return SteelMemberRole.Beam;
        // Under 10 mm plan offset with over 10 mm rise is a column; 0,0,0 to 0,0,3000 gives a
        // column. Anything else, including a zero-length frame, is a brace.
        if (dxy < 10.0 && dz > 10.0)
            return SteelMemberRole.Column;
        return SteelMemberRole.Brace;
    }

    /// <summary>Map each upper column → the column whose top joint is the upper column's bottom joint.</summary>
    public static Dictionary<string, string> BuildLowerColumnMap(Dictionary<string, SteelFrameInfo> frames)
    {
        // Only frames with the column role take part.
        List<SteelFrameInfo> cols = frames.Values.Where(f => f.Role == SteelMemberRole.Column).ToList();
        // Groups columns by their top joint, so an upper column's bottom joint finds the columns
        // ending there.
        Dictionary<string, List<SteelFrameInfo>> byTopOrTop = new Dictionary<string, List<SteelFrameInfo>>(StringComparer.OrdinalIgnoreCase);

        // GetTopPoint and GetBottomPoint take point order as given, so a column drawn top to
        // bottom maps the wrong way.
        foreach (SteelFrameInfo c in cols)
        {
            string topJoint = GetTopPoint(c);
            if (string.IsNullOrEmpty(topJoint))
                continue;
            List<SteelFrameInfo> list;
            if (!byTopOrTop.TryGetValue(topJoint, out list))
            {
                list = new List<SteelFrameInfo>();
                byTopOrTop[topJoint] = list;
            }
            list.Add(c);
        }

        Dictionary<string, string> lowerOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (SteelFrameInfo upper in cols)
        {
            // The bottom joint of the upper column is looked up among top joints.
            string bottomJoint = GetBottomPoint(upper);
            if (string.IsNullOrEmpty(bottomJoint))
                continue;
            List<SteelFrameInfo> below;
            if (!byTopOrTop.TryGetValue(bottomJoint, out below))
                continue;

            // The first column found wins; its top must sit no more than 5 mm above the upper
            // column's bottom.
            SteelFrameInfo lower = below.FirstOrDefault(b =>
                !string.Equals(b.UniqueName, upper.UniqueName, StringComparison.OrdinalIgnoreCase)
                && b.ZTop <= upper.ZBottom + (DimTolMm * 10));
            if (lower != null)
                lowerOf[upper.UniqueName] = lower.UniqueName;
        }

        return lowerOf;
    }

    /// <summary>
    /// Point2 is taken as the top joint with no check of the stored z values.
    /// </summary>
    private static string GetTopPoint(SteelFrameInfo c)
    {
        // Column: assumes Point2 is the top end.
        return c.Point2;
    }

    /// <summary>
    /// Point1 is taken as the bottom joint, the pair of GetTopPoint.
    /// </summary>
    private static string GetBottomPoint(SteelFrameInfo c)
    {
        return c.Point1;
    }

    /// <summary>Shape-agnostic exact-joint mapping: each end of the upper column -> a column whose end touches it.</summary>
    public static Dictionary<string, string> BuildLowerColumnMapExact(Dictionary<string, SteelFrameInfo> frames)
    {
        // Unlike BuildLowerColumnMap, this variant does not rely on point order.
        List<SteelFrameInfo> cols = frames.Values.Where(f => f.Role == SteelMemberRole.Column).ToList();
        Dictionary<string, List<SteelFrameInfo>> byPoint = new Dictionary<string, List<SteelFrameInfo>>(StringComparer.OrdinalIgnoreCase);

        // Every column is indexed under both of its end joints.
        foreach (SteelFrameInfo c in cols)
        {
            foreach (string pt in new[] { c.Point1, c.Point2 })
            {
                if (string.IsNullOrEmpty(pt))
                    continue;
                List<SteelFrameInfo> list;
                if (!byPoint.TryGetValue(pt, out list))
                {
                    list = new List<SteelFrameInfo>();
                    byPoint[pt] = list;
                }
                list.Add(c);
            }
        }

        Dictionary<string, string> lowerOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (SteelFrameInfo upper in cols)
        {
            // Point1 is tried before Point2; the break below keeps the first match.
            foreach (string joint in new[] { upper.Point1, upper.Point2 })
            {
                if (string.IsNullOrEmpty(joint) || !byPoint.TryGetValue(joint, out List<SteelFrameInfo> shares))
                    continue;

                // The other column must top out no higher than 10 mm above the upper column's
                // bottom and must start more than 10 mm lower, so a column at the same level or
                // above is not taken.
                SteelFrameInfo lower = shares.FirstOrDefault(other =>
                    !string.Equals(other.UniqueName, upper.UniqueName, StringComparison.OrdinalIgnoreCase)
                    && other.ZTop <= upper.ZBottom + (DimTolMm * 20)
                    && other.ZBottom < upper.ZBottom - (DimTolMm * 20));
                if (lower != null)
                {
                    lowerOf[upper.UniqueName] = lower.UniqueName;
                    // One lower column per upper column; further joints are not checked.
                    break;
                }
            }
        }

        return lowerOf;
    }

    /// <summary>
    /// Walk down from startUpper through the lower-column map, upgrading each lower column
    /// that does not support the column above; returns the number of upgraded columns.
    /// </summary>
    public static int CascadeDown(cSapModel sap, string startUpperUniqueName,
        Dictionary<string, SteelFrameInfo> frames, Dictionary<string, string> lowerMap,
        Dictionary<string, SteelSection> catalog,
        string defaultSteelMat, SteelFamily preferredFamily, bool allowNewSections,
        Func<string, SteelSection, bool> withinCap,
        Action<SteelFrameInfo, string, string, string> onUpgraded,
        HashSet<string> capBlocked,
        List<string> chainFailures,
        StringBuilder log)
    {
        // Number of lower columns whose section was actually changed.
        int upgraded = 0;
        // Guards against a cycle in lowerMap; a column seen twice ends the walk.
        HashSet<string> visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string upper = startUpperUniqueName;

        while (!string.IsNullOrEmpty(upper) && visited.Add(upper))
        {
            string lower;
            // The walk ends at a column with no lower neighbour, or at one missing from frames or
            // catalog.
            if (!lowerMap.TryGetValue(upper, out lower))
                break;
            SteelFrameInfo upInfo, lowInfo;
            if (!frames.TryGetValue(upper, out upInfo) || !frames.TryGetValue(lower, out lowInfo))
                break;
            SteelSection upSec, lowCur;
            if (!catalog.TryGetValue(upInfo.Section, out upSec) || !catalog.TryGetValue(lowInfo.Section, out lowCur))
                break;

            // Already supported: step down and compare the next pair, since a column further down
            // may still be too small for this one.
            if (SupportsColumn(lowCur, upSec))
            {
                upper = lower;
                continue;
            }

            // The cap is asked per frame, so it can depend on which lower column is being changed.
            SteelSection pick = PickSupportingSection(lowCur, upSec, catalog, preferredFamily, allowNewSections,
                s => withinCap == null || withinCap(lowInfo.UniqueName, s));
            // With no supporting section allowed, the lower column is added to capBlocked, a
            // message is added to chainFailures and to the log if there is one, and the walk stops
            // there.
            if (pick == null)
            {
                if (capBlocked != null) capBlocked.Add(lowInfo.UniqueName);
                string fail = lowInfo.Label + "/" + lowInfo.Story + " (زیر "
                    + upInfo.Label + "/" + upInfo.Story + " با مقطع " + upInfo.Section
                    + "): مقطع پشتیبان مجاز یافت نشد.";
                if (chainFailures != null) chainFailures.Add(fail);
                if (log == null) break;
                log.AppendLine("✖ سلسله\u200Cمراتب متوقف شد: " + fail);
                break;
            }

            // The section must exist in ETABS before SetSection can assign it; a failed definition
            // stops the walk.
            if (!EnsureSection(sap, pick, defaultSteelMat, allowNewSections))
            {
                string fail = lowInfo.Label + "/" + lowInfo.Story + ": ساخت مقطع " + pick.Name + " در ایتبس ناموفق بود.";
                if (chainFailures != null) chainFailures.Add(fail);
                if (log == null) break;
                log.AppendLine("✖ " + fail);
                break;
            }

            // If SetSection fails, nothing is recorded and the walk still moves down, comparing
            // the next column against this one's old section.
            int sRet = sap.FrameObj.SetSection(lowInfo.UniqueName, pick.Name, eItemType.Objects, 0, 0);
            if (sRet == 0)
            {
                string prev = lowInfo.Section;
                // Updating the shared frame info means the next step, and later callers, see the
                // new section.
                lowInfo.Section = pick.Name;
                upgraded++;
                string reason = "سلسله\u200Cمراتب — زیرِ " + upInfo.Label + "/" + upInfo.Story;
                // The callback gets the frame, old section name, new section name, and the reason
                // text.
                if (onUpgraded != null)
                    onUpgraded(lowInfo, prev, pick.Name, reason);
                if (log != null)
                    log.AppendLine("   ↓ " + lowInfo.Label + "/" + lowInfo.Story + ": " + prev + " → " + pick.Name + " (" + reason + ")");
            }

            // The lower column, now possibly upgraded, becomes the upper one for the next step.
            upper = lower;
        }

        return upgraded;
    }

    /// <summary>
    /// Find a section for the lower column that supports both the upper section and the current lower section.
    /// Prefers the upper section itself, then the preferred family; never returns a candidate that fails SupportsColumn.
    /// </summary>
    private static SteelSection PickSupportingSection(SteelSection lowerCur, SteelSection upperSec,
        Dictionary<string, SteelSection> catalog, SteelFamily preferredFamily, bool allowNewSections,
        Func<SteelSection, bool> withinCap)
    {
        // The upper section itself is the first choice: it always supports itself, and it is taken
        // only if it is also at least as big as the current lower section, so the lower column
        // never shrinks.
        if ((allowNewSections || upperSec.ExistsInModel)
            && (withinCap == null || withinCap(upperSec))
            && SupportsColumn(upperSec, lowerCur))
            return upperSec;

        // The family preference falls back to the lower column's current family.
        SteelFamily pref = (preferredFamily != SteelFamily.Unknown) ? preferredFamily : lowerCur.Family;
        // Every candidate must support both the upper section and the current lower one, so the
        // result never loses size from what the lower column had.
        var candidates = catalog.Values
            .Where(s => allowNewSections || s.ExistsInModel)
            .Where(s => withinCap == null || withinCap(s))
            .Where(s => SupportsColumn(s, upperSec) && SupportsColumn(s, lowerCur))
            .ToList();
        if (candidates.Count == 0)
            return null;

        // Within the preferred family the lowest column SortScore wins; otherwise the lowest
        // across all candidates.
        SteelSection pick = candidates.Where(s => s.Family == pref).OrderBy(s => s.SortScore(SteelMemberRole.Column)).FirstOrDefault();
        if (pick != null)
            return pick;
        return candidates.OrderBy(s => s.SortScore(SteelMemberRole.Column)).FirstOrDefault();
    }
}
