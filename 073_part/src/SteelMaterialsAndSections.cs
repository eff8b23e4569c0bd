/*
 * Defines steel and concrete materials, frame sections and slab properties in an open ETABS model.
 * It also maps story position, beam span or floor-system text to one of those section names. The
 * Pick methods only return names, so a name is only usable once CreateAll has defined a section
 * under it. Every name a Pick method can return is one CreateAll creates, so the two lists must
 * change together. CreateAll works in N and mm and switches the model back to kN and m when it
 * finishes.
 */
using System;
using ETABSv1;

/// <summary>
/// مصالح فولادی و پوسته‌ها:
/// ST37 و ST52، بتن C25 (برای دال مرکب/کرومیت).
/// مشخصات مقاطع طبق IPE/IPB/UNP استاندارد آلمان DIN1025 که در ایران مصرف است.
/// </summary>
public static class SteelMaterialsAndSections
{
    public const string MatST37 = "ST37";
    public const string MatST52 = "ST52";
    public const string MatC25 = "C25";

    public const string SlabSteelDeck = "DECK-12";
    public const string SlabComposite = "COMP-12";
    public const string SlabChromite = "CHROMITE-25";

    public static void CreateAll(ETABSv1.cSapModel sap, string colMat, string beamMat, Action<string> log)
    {
        // From here on every value is read in N, mm and °C, so moduli and strengths below are MPa
        // and section dimensions are mm.
        sap.SetPresentUnits(ETABSv1.eUnits.N_mm_C);

        // فولاد ST37 و ST52 — fy و fu اسمی (MPa)
        EnsureSteelMaterial(sap, MatST37, 200000, 0.3, 1.17e-5, 240, 370, 1.2 * 240, 1.15 * 370);
        // Expected strengths scale the nominal ones: ST37 uses 1.2 on fy and 1.15 on fu (288 and
        // 425.5 MPa), while ST52 uses 1.15 on both.
        EnsureSteelMaterial(sap, MatST52, 200000, 0.3, 1.17e-5, 360, 520, 1.15 * 360, 1.15 * 520);
        // C25 with E = 23500 MPa and f'c = 25 MPa, used only by the three slab properties.
        EnsureConcreteMaterial(sap, MatC25, 23500, 0.2, 1e-5, 25);

        // A null or empty grade falls back to ST37; any other text is passed to the section calls
        // as given.
        string colM = string.IsNullOrEmpty(colMat) ? MatST37 : colMat;
        string beamM = string.IsNullOrEmpty(beamMat) ? MatST37 : beamMat;

        // ---- ستون‌ها ----
        // BOX مربع
        EnsureBox(sap, "BOX200x200x10", colM, 200, 200, 10, 10);
        EnsureBox(sap, "BOX250x250x12", colM, 250, 250, 12, 12);
        EnsureBox(sap, "BOX300x300x15", colM, 300, 300, 15, 15);
        EnsureBox(sap, "BOX350x350x16", colM, 350, 350, 16, 16);
        EnsureBox(sap, "BOX400x400x20", colM, 400, 400, 20, 20);

        // مقطع بال پهن IPB
        EnsureISec(sap, "IPB200", colM, 200, 200, 15.0, 9.0);
        EnsureISec(sap, "IPB240", colM, 240, 240, 17.0, 10.0);
        EnsureISec(sap, "IPB280", colM, 280, 280, 18.0, 10.5);
        EnsureISec(sap, "IPB300", colM, 300, 300, 19.0, 11.0);
        EnsureISec(sap, "IPB340", colM, 340, 300, 21.5, 12.0);

        // ---- تیرها ----
        // IPE
        EnsureISec(sap, "IPE140", beamM, 140, 73, 6.9, 4.7);
        EnsureISec(sap, "IPE160", beamM, 160, 82, 7.4, 5.0);
        EnsureISec(sap, "IPE180", beamM, 180, 91, 8.0, 5.3);
        EnsureISec(sap, "IPE200", beamM, 200, 100, 8.5, 5.6);
        EnsureISec(sap, "IPE220", beamM, 220, 110, 9.2, 5.9);
        EnsureISec(sap, "IPE240", beamM, 240, 120, 9.8, 6.2);
        EnsureISec(sap, "IPE270", beamM, 270, 135, 10.2, 6.6);
        EnsureISec(sap, "IPE300", beamM, 300, 150, 10.7, 7.1);
        EnsureISec(sap, "IPE330", beamM, 330, 160, 11.5, 7.5);
        EnsureISec(sap, "IPE360", beamM, 360, 170, 12.7, 8.0);
        EnsureISec(sap, "IPE400", beamM, 400, 180, 13.5, 8.6);

        // UNP دوقلو — مهاربندی
        EnsureDblChannel(sap, "2UNP120", beamM, 120, 120, 9.0, 7.0, 10);
        EnsureDblChannel(sap, "2UNP140", beamM, 140, 130, 10.0, 7.0, 10);
        EnsureDblChannel(sap, "2UNP160", beamM, 160, 140, 10.5, 7.5, 10);

        // مقاطع قوطی برای مهاربند
        EnsureBox(sap, "BOX140x140x8", beamM, 140, 140, 8, 8);
        // Brace boxes take the beam grade, not the column grade.
        EnsureBox(sap, "BOX160x160x10", beamM, 160, 160, 10, 10);
        EnsureBox(sap, "BOX180x180x10", beamM, 180, 180, 10, 10);

        // ---- سقف ----
        EnsureSlab(sap, SlabSteelDeck, MatC25, 100);
        // Slab thicknesses are 100, 120 and 140 mm under the mm units still in force.
        EnsureSlab(sap, SlabComposite, MatC25, 120);
        EnsureSlab(sap, SlabChromite, MatC25, 140);

        // Restores kN and m so that later model edits read their numbers in those units.
        sap.SetPresentUnits(ETABSv1.eUnits.kN_m_C);
        log("مصالح ST37/ST52/C25 و مقاطع اولیه فولادی (BOX، IPB، IPE، 2UNP) و سقف در ایتبس تعریف شد.");
    }

    public static string PickColumnSection(string family, int storyIndexFromBottom, int totalStories)
    {
        // طبقات پایینی سنگین‌تر، طبقات بالایی سبک‌تر
        int topToBot = Math.Max(0, totalStories - 1 - storyIndexFromBottom);
        // Either "IPB" or "HEB" selects the IPB series; a null or other family gives BOX tubes.
        if ((family ?? "").ToUpperInvariant().Contains("IPB") || (family ?? "").ToUpperInvariant().Contains("HEB"))
        {
            if (topToBot >= 8) return "IPB340";
            if (topToBot >= 5) return "IPB300";
            if (topToBot >= 3) return "IPB280";
            if (topToBot >= 1) return "IPB240";
            return "IPB200";
        }
        if (topToBot >= 8) return "BOX400x400x20";
        if (topToBot >= 5) return "BOX350x350x16";
        if (topToBot >= 3) return "BOX300x300x15";
        if (topToBot >= 1) return "BOX250x250x12";
        return "BOX200x200x10";
    }

    public static string PickMainBeamSection(double spanM, bool isMomentFrame)
    {
        // نسبت دهانه به ارتفاع: L/17 برای قاب خمشی، L/20 برای مهاربندی
        double ratio = isMomentFrame ? 17.0 : 20.0;
        // Required depth in mm from span/17 or span/20. A 5 m span gives 294 → IPE300 for a moment
        // frame and 250 → IPE270 otherwise; anything over 360 caps at IPE400.
        double needed = spanM * 1000 / ratio;
        if (needed <= 220) return "IPE220";
        if (needed <= 240) return "IPE240";
        if (needed <= 270) return "IPE270";
        if (needed <= 300) return "IPE300";
        if (needed <= 330) return "IPE330";
        if (needed <= 360) return "IPE360";
        return "IPE400";
    }

    public static string PickSecondaryBeamSection(double spanM)
    {
        // Span/24 in mm, e.g. 4 m → 166.7 → IPE180; past 185 it caps at IPE200.
        double needed = spanM * 1000 / 24.0;
        if (needed <= 145) return "IPE140";
        if (needed <= 165) return "IPE160";
        if (needed <= 185) return "IPE180";
        return "IPE200";
    }

    public static string PickBraceSection(int storyIndexFromBottom, int totalStories, bool preferBox)
    {
        int topToBot = Math.Max(0, totalStories - 1 - storyIndexFromBottom);
        // Each branch of this unbraced if/else returns, so the box path never falls through to the
        // 2UNP choices.
        if (preferBox)
            if (topToBot >= 5) return "BOX180x180x10";
            else if (topToBot >= 2) return "BOX160x160x10";
            else return "BOX140x140x8";
        // With 6 stories, the bottom story (index 0) gives 5 → 2UNP160 here, or BOX180x180x10 on
        // the box path.
        if (topToBot >= 5) return "2UNP160";
        if (topToBot >= 2) return "2UNP140";
        return "2UNP120";
    }

    public static string PickSlabProp(string floorSystem)
    {
        // Lowercasing changes only Latin letters. Composite is tested first, so text with both
        // keywords picks it. Unmatched text, including the default floor-system text, gives the
        // steel deck.
        string f = (floorSystem ?? "").ToLowerInvariant();
        if (f.Contains("کامپوزیت") || f.Contains("composite")) return SlabComposite;
        if (f.Contains("کرومیت") || f.Contains("تیرچه") || f.Contains("chromite")) return SlabChromite;
        return SlabSteelDeck;
    }

    private static void EnsureSteelMaterial(ETABSv1.cSapModel sap, string name, double e, double nu, double a, double fy, double fu, double fye, double fue)
    {
        string n = name;
        sap.PropMaterial.SetMaterial(n, ETABSv1.eMatType.Steel, -1, "", "");
        sap.PropMaterial.SetMPIsotropic(n, e, nu, a);
        // Option 1 sets weight per volume: 7.85e-5 N/mm³, i.e. 78.5 kN/m³.
        sap.PropMaterial.SetWeightAndMass(n, 1, 7.85e-5);
        sap.PropMaterial.SetOSteel_1(n, fy, fu, fye, fue, 1, 1, 0.015, 0.11, 0.17, -0.10);
    }

    private static void EnsureConcreteMaterial(ETABSv1.cSapModel sap, string name, double e, double nu, double a, double fc)
    {
        sap.PropMaterial.SetMaterial(name, ETABSv1.eMatType.Concrete, -1, "", "");
        sap.PropMaterial.SetMPIsotropic(name, e, nu, a);
        // 2.4e-5 N/mm³ is 24 kN/m³.
        sap.PropMaterial.SetWeightAndMass(name, 1, 2.4e-5);
        sap.PropMaterial.SetOConcrete_1(name, fc, false, 0, 1, 2, 0.0022, 0.0052, -0.10);
    }

    private static void EnsureBox(ETABSv1.cSapModel sap, string name, string mat, double t3, double t2, double tf, double tw)
    {
        // Callers pass the same thickness for flange and web.
        sap.PropFrame.SetTube(name, mat, t3, t2, tf, tw, -1, "", "");
    }

    private static void EnsureISec(ETABSv1.cSapModel sap, string name, string mat, double t3, double t2, double tf, double tw)
    {
        sap.PropFrame.SetISection(name, mat, t3, t2, tf, tw, t2, tf, -1, "", "");
    }

    private static void EnsureDblChannel(ETABSv1.cSapModel sap, string name, string mat, double t3, double t2, double tf, double tw, double dis)
    {
        // Dis is the spacing between the two channels, 10 mm at every call.
        sap.PropFrame.SetDblChannel(name, mat, t3, t2, tf, tw, dis, -1, "", "");
    }

    private static void EnsureSlab(ETABSv1.cSapModel sap, string name, string mat, double thickMm)
    {
        // A membrane shell carries only in-plane action, so these slabs add no out-of-plane
        // bending stiffness.
        sap.PropArea.SetSlab(name, ETABSv1.eSlabType.Slab, ETABSv1.eShellType.Membrane, mat, thickMm, -1, "", "");
    }
}
