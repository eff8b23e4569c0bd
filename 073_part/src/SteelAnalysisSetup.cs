/*
 * Sets up a structural model for steel seismic analysis through cSapModel, and defines plain data
 * holders for plan layouts. Configure runs the steps in a fixed order. It switches units to
 * kN-m-C, computes seismic values with SteelStandard2800.Calculate, and passes that one result to
 * every later step: static seismic patterns, a design spectrum with two spectral cases, the mass
 * source, the steel code and P-Delta options, and load combinations. Each table-based step reads a
 * database table only to learn its field keys, finds columns with FindCol, fills a row-major
 * string array, writes it back and applies it. The spectrum, mass-source and P-Delta steps, and
 * the table part of the pattern step, catch and log their own exceptions. A failure there does not
 * stop the later steps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ETABSv1;
using Etabs.Sdk;

public static class SteelAnalysisSetup
{
    /// <summary>
    /// Gravity in m/s². It matches the metre units set at the start of Configure and turns the
    /// spectrum factor into a response-spectrum scale.
    /// </summary>
    const double G = 9.80665;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns the computed seismic result so callers can reuse it. The log delegate must not be
    /// null, because every step calls it. The table may be null.
    /// </summary>
    public static SteelSeismicResult Configure(cSapModel sap, SteelAnalysisOptions opt,
                                               double heightM, Action<string> log, ResultTable table)
    {
        // Units are set before anything else, so every number written later is read in kN and m.
        // This includes the spectrum scale, the 0.05 eccentricities and the combo factors.
        sap.SetPresentUnits(eUnits.kN_m_C);
        var r = SteelStandard2800.Calculate(opt.Seismic, heightM, opt.StoryCount);

        // الگوهای بار زلزله استاتیکی
        AddSeismicPatterns(sap, r, opt.TopStoryName, log);
        AddResponseSpectrum(sap, r, opt.Seismic.Ie, log);
        ConfigureMassSource(sap, opt.SnowZone, log);
        ConfigurePDeltaAndDirectAnalysis(sap, opt.ApplyDirectAnalysis, log);

        // Combinations come last because they refer to names made by the earlier steps: EX…EYN,
        // SPX/SPY and NOTIONAL_X/Y.
        int ccount = CreateLoadCombinations(sap, r, opt, log);
        // A null table only skips the summary rows. The model setup above has already run.
        if (table != null)
        {
            // Edition 4 is labelled as edition 4, and every other value is labelled as edition 5.
            table.AddRow("ویرایش ۲۸۰۰", r.Edition == 4 ? "ویرایش ۴" : "ویرایش ۵", "تنظیم پروژه");
            table.AddRow("دوره تناوب تجربی Ta",
                string.Format(Inv, "Tx={0:0.000}s ، Ty={1:0.000}s", r.TaX, r.TaY), "۲۸۰۰ بند ۳-۹-۲");
            table.AddRow("ضریب زلزله استاتیکی C", string.Format(Inv, "Cx={0:0.0000} ، Cy={1:0.0000}", r.CX, r.CY), "۲۸۰۰ رابطه ۳-۲");
            table.AddRow("ضریب رفتار / اضافه‌مقاومت / Cd",
                string.Format(Inv, "X: Ru={0:0.#}, Ω0={1:0.#}, Cd={2:0.#} | Y: Ru={3:0.#}, Ω0={4:0.#}, Cd={5:0.#}", r.RuX, r.Omega0X, r.CdX, r.RuY, r.Omega0Y, r.CdY), "جدول ۳-۱");
            table.AddRow("ضریب نامعینی ρ / زلزله قائم Ev",
                string.Format(Inv, "ρ={0:0.#} ، Ev={1:0.000}·D", r.RhoX, r.EvFactor), "۲۸۰۰ بند ۳-۵ و ۳-۹-۵");
            table.AddRow("تحلیل مستقیم و P-Delta",
                opt.ApplyDirectAnalysis ? "فعال (AISC 360-16 + Notional 0.002)" : "P-Delta تکراری",
                "مبحث ۱۰ بند ۱۰-۲-۱");
            table.AddRow("ترکیب‌های بار ساخته‌شده",
                $"{ccount} ترکیب (LRFD{(opt.IncludeOmega0Combos ? " + Ω0" : "")}{(opt.AsdCombos ? " + ASD" : "")}{(opt.ServiceCombos ? " + Service" : "")})", "مبحث ۶ و ۱۰");
        }
        return r;
    }

    /// <summary>
    /// Creates eight seismic patterns, then tries to fill their user coefficients through the
    /// auto-seismic table. If that table cannot be read, the patterns stay without coefficients and
    /// no message is logged.
    /// </summary>
    static void AddSeismicPatterns(cSapModel sap, SteelSeismicResult r, string topStory, Action<string> log)
    {
        string[] names = { "EX", "EXP", "EXN", "EY", "EYP", "EYN", "EX_DRIFT", "EY_DRIFT" };
        foreach (var name in names)
        {
            // The two _DRIFT names become drift-type patterns. The other six are ordinary quake
            // patterns.
            eLoadPatternType type = name.EndsWith("_DRIFT") ? eLoadPatternType.QuakeDrift : eLoadPatternType.Quake;
            // These Add calls are outside the try block, so an exception here escapes to Configure
            // and stops the remaining steps.
            sap.LoadPatterns.Add(name, type, 0, true);
        }

        try
        {
            int ng = 0, nr = 0; string[] gn = null, recs = null;
            // The existing records are only read to obtain the field keys in gn. The write below
            // replaces the table with the eight rows built here.
            int rc = sap.DatabaseTables.GetTableForEditingArray(
                "Load Pattern Definitions - Auto Seismic - User Coefficient", "All", ref ng, ref gn, ref nr, ref recs);
            if (rc == 0 && gn != null && gn.Length > 0)
            {
                int nf = gn.Length;
                int iName = FindCol(gn, "Name"), iX = FindCol(gn, "X Dir?"), iXP = FindCol(gn, "X Dir Plus Ecc?"),
                    iXN = FindCol(gn, "X Dir Minus Ecc?"), iY = FindCol(gn, "Y Dir?"), iYP = FindCol(gn, "Y Dir Plus Ecc?"),
                    iYN = FindCol(gn, "Y Dir Minus Ecc?"), iEcc = FindCol(gn, "Ecc Ratio"),
                    iTop = FindCol(gn, "Top Story"), iBot = FindCol(gn, "Bottom Story"),
                    iC = FindCol(gn, "C"), iK = FindCol(gn, "K");

                var rows = new List<string[]>();
                // Builds one record with every field blank. It fills only the columns FindCol
                // located, so a column the table lacks is simply left out.
                Action<string, bool, bool, bool, bool, bool, bool, double, double> Emit =
                    (name, x, xp, xn, y, yp, yn, cVal, kVal) =>
                    {
                        var f = new string[nf];
                        for (int j = 0; j < nf; j++) f[j] = "";
                        if (iName >= 0) f[iName] = name;
                        if (iX >= 0) f[iX] = x ? "Yes" : "No";
                        if (iXP >= 0) f[iXP] = xp ? "Yes" : "No";
                        if (iXN >= 0) f[iXN] = xn ? "Yes" : "No";
                        if (iY >= 0) f[iY] = y ? "Yes" : "No";
                        if (iYP >= 0) f[iYP] = yp ? "Yes" : "No";
                        if (iYN >= 0) f[iYN] = yn ? "Yes" : "No";
                        // Every row gets a 0.05 eccentricity ratio, from the top story given in
                        // the options down to Base.
                        if (iEcc >= 0) f[iEcc] = "0.05";
                        if (iTop >= 0) f[iTop] = topStory;
                        if (iBot >= 0) f[iBot] = "Base";
                        if (iC >= 0) f[iC] = cVal.ToString("0.0000", Inv);
                        if (iK >= 0) f[iK] = kVal.ToString("0.000", Inv);
                        rows.Add(f);
                    };
                // Each eccentric variant sets exactly one direction flag. EX/EXP/EXN use the X
                // coefficient and exponent, and the Y rows use the Y values.
                Emit("EX", true, false, false, false, false, false, r.CX, r.KX);
                Emit("EXP", false, true, false, false, false, false, r.CX, r.KX);
                Emit("EXN", false, false, true, false, false, false, r.CX, r.KX);
                Emit("EY", false, false, false, true, false, false, r.CY, r.KY);
                Emit("EYP", false, false, false, false, true, false, r.CY, r.KY);
                Emit("EYN", false, false, false, false, false, true, r.CY, r.KY);
                // Drift patterns use the separate CDrift coefficients but the same K exponents as
                // the strength patterns.
                Emit("EX_DRIFT", true, false, false, false, false, false, r.CDriftX, r.KX);
                Emit("EY_DRIFT", false, false, false, true, false, false, r.CDriftY, r.KY);

                // Flattens row-major, so row i, field j goes to i*nf+j. For example, with nf = 12,
                // row 2, field 3 lands at index 27.
                var flat = new string[rows.Count * nf];
                for (int i = 0; i < rows.Count; i++)
                    for (int j = 0; j < nf; j++) flat[i * nf + j] = rows[i][j];
                sap.DatabaseTables.SetTableForEditingArray(
                    "Load Pattern Definitions - Auto Seismic - User Coefficient", ref ng, ref gn, rows.Count, ref flat);
                int ce=0,we=0,ie=0,nw=0; string eb="";
                // Commits the staged edit. Nothing reaches the model until this call.
                sap.DatabaseTables.ApplyEditedTables(true, ref ce,ref we,ref ie,ref nw, ref eb);
            }
        }
        catch (Exception ex) { log.Invoke("تنظیم جدول زلزله استاتیکی: " + ex.Message); }
    }

    /// <summary>
    /// Writes the spectrum points as function SPEC2800, then defines SPX along U1 and SPY along U2.
    /// The cases are defined even when the function table could not be read.
    /// </summary>
    static void AddResponseSpectrum(cSapModel sap, SteelSeismicResult r, double ie, Action<string> log)
    {
        try
        {
            int ng = 0, nr = 0; string[] gn = null, recs = null;
            int rc = sap.DatabaseTables.GetTableForEditingArray(
                "Functions - Response Spectrum - User Defined", "All", ref ng, ref gn, ref nr, ref recs);
            if (rc == 0 && gn != null && gn.Length > 0)
            {
                int nf = gn.Length;
                int iName = FindCol(gn, "Name"), iPer = FindCol(gn, "Period"), iAcc = FindCol(gn, "Value"), iDamp = FindCol(gn, "Damp");
                // There is one row per period. SpecSa must have at least as many entries as SpecT,
                // or the index on the Value column throws and the whole step is logged as failed.
                int rows = r.SpecT.Length;
                var flat = new string[rows * nf];
                for (int i = 0; i < rows; i++)
                {
                    for (int j = 0; j < nf; j++) flat[i * nf + j] = "";
                    if (iName >= 0) flat[i * nf + iName] = "SPEC2800";
                    if (iPer >= 0) flat[i * nf + iPer] = r.SpecT[i].ToString("0.0000", Inv);
                    if (iAcc >= 0) flat[i * nf + iAcc] = r.SpecSa[i].ToString("0.0000", Inv);
                    // Damping is written only on the first row. Later rows leave it blank.
                    if (i == 0 && iDamp >= 0) flat[i * nf + iDamp] = "0.05";
                }
                sap.DatabaseTables.SetTableForEditingArray("Functions - Response Spectrum - User Defined", ref ng, ref gn, rows, ref flat);
                int ce=0,we=0,ie2=0,nw=0; string eb="";
                sap.DatabaseTables.ApplyEditedTables(true, ref ce,ref we,ref ie2,ref nw, ref eb);
            }

            // Scale = G·Ie/Ru. For example, Ie = 1.0 and Ru = 5 give 9.80665/5 ≈ 1.961. Math.Max
            // keeps Ru at least 1, so a zero or small Ru cannot divide by zero or inflate the
            // scale.
            double sx = G * ie / Math.Max(r.RuX, 1.0);
            double sy = G * ie / Math.Max(r.RuY, 1.0);
            CreateSpectrumCase(sap, "SPX", "U1", "SPEC2800", sx);
            CreateSpectrumCase(sap, "SPY", "U2", "SPEC2800", sy);
            log.Invoke("تابع طیف طرح SPEC2800 و حالت‌های طیفی SPX و SPY تعریف شد.");
        }
        catch (Exception ex) { log.Invoke("تعریف طیف طرح: " + ex.Message); }
    }

    /// <summary>
    /// Each case gets exactly one load: one direction, one function, the Global system at angle 0,
    /// plus a 0.05 eccentricity.
    /// </summary>
    static void CreateSpectrumCase(cSapModel sap, string caseName, string dir, string funcName, double scale)
    {
        sap.LoadCases.ResponseSpectrum.SetCase(caseName);
        string[] dirs = { dir };
        string[] funcs = { funcName };
        double[] scales = { scale };
        string[] csys = { "Global" };
        double[] angs = { 0 };
        sap.LoadCases.ResponseSpectrum.SetLoads(caseName, 1, ref dirs, ref funcs, ref scales, ref csys, ref angs);
        sap.LoadCases.ResponseSpectrum.SetEccentricity(caseName, 0.05);
    }

    /// <summary>
    /// The mass source takes DEAD, SDEAD and CLAD at 1.0 and LIVE at 0.2.
    /// </summary>
    static void ConfigureMassSource(cSapModel sap, int snowZone, Action<string> log)
    {
        try
        {
            bool lumped = false, cons = false, snGlobal = true;
            // Snow joins the mass only for zone 4 or higher, at 0.2. Lower zones leave SNOW out of
            // the lists entirely.
            double snowFactor = snowZone >= 4 ? 0.2 : 0;
            var matNames = new List<string> { "DEAD", "SDEAD", "CLAD", "LIVE" };
            // The factors are matched to the names by position, so both lists must be appended
            // together, as the snow branch does.
            var matfacs = new List<double> { 1.0, 1.0, 1.0, 0.2 };
            if (snowFactor > 0) { matNames.Add("SNOW"); matfacs.Add(snowFactor); }
            var mn = matNames.ToArray();
            var mf = matfacs.ToArray();
            sap.PropMaterial.SetMassSource_1(ref lumped, ref cons, ref snGlobal, mn.Length, ref mn, ref mf);
            log.Invoke("منبع جرم لرزه‌ای (1.0D + 0.2L" + (snowFactor > 0 ? " + 0.2S" : "") + ") تنظیم شد.");
        }
        catch (Exception ex) { log.Invoke("تنظیم منبع جرم: " + ex.Message); }
    }

    static void ConfigurePDeltaAndDirectAnalysis(cSapModel sap, bool applyDirectAnalysis, Action<string> log)
    {
        // تنظیم کد طراحی فولاد
        try
        {
            // The code is set even when direct analysis is off. The extra preference is applied
            // only when it is on.
            sap.DesignSteel.SetCode("AISC 360-16");
            if (applyDirectAnalysis)
                sap.DesignSteel.AISC360_16.SetPreference(27, 1);
        }
        catch (Exception ex) { log.Invoke("تنظیم آیین‌نامه طراحی فولاد AISC 360-16: " + ex.Message); }

        // الگوهای بار نقص مصالح (Notional Load)
        if (applyDirectAnalysis)
        {
            // Unlike the other steps, a failure adding the notional patterns is swallowed without
            // a log entry.
            try
            {
                sap.LoadPatterns.Add("NOTIONAL_X", eLoadPatternType.Notional, 0, true);
                sap.LoadPatterns.Add("NOTIONAL_Y", eLoadPatternType.Notional, 0, true);
            }
            catch { }
        }

        try
        {
            int ng = 0, nr = 0; string[] gn = null, recs = null;
            int rc = sap.DatabaseTables.GetTableForEditingArray(
                "P-Delta Option Definition", "All", ref ng, ref gn, ref nr, ref recs);
            // نام جدول: P-Delta option definition
            if (rc == 0 && gn != null && gn.Length > 0)
            {
                int nf = gn.Length;
                int iMethod = FindCol(gn, "Method"), iConv = FindCol(gn, "Convergence"),
                    iPat = FindCol(gn, "Pattern"), iScale = FindCol(gn, "Scale");
                // P-Delta mass comes from DEAD, SDEAD and CLAD at 1.0 and LIVE at 0.5, one record
                // per pattern.
                var cfg = new[] { Tuple.Create("DEAD", 1.0), Tuple.Create("SDEAD", 1.0), Tuple.Create("CLAD", 1.0), Tuple.Create("LIVE", 0.5) };
                var flat = new string[cfg.Length * nf];
                for (int r = 0; r < cfg.Length; r++)
                {
                    for (int j = 0; j < nf; j++) flat[r * nf + j] = "";
                    // Method and convergence are written only on the first record. The rest carry
                    // just pattern and scale.
                    if (r == 0)
                    {
                        if (iMethod >= 0) flat[r * nf + iMethod] = "Iterative Based on Loads";
                        if (iConv >= 0) flat[r * nf + iConv] = "0.001";
                    }
                    if (iPat >= 0) flat[r * nf + iPat] = cfg[r].Item1;
                    if (iScale >= 0) flat[r * nf + iScale] = cfg[r].Item2.ToString("0.##", Inv);
                }
                sap.DatabaseTables.SetTableForEditingArray("P-Delta Option Definition", ref ng, ref gn, cfg.Length, ref flat);
                int ce=0,we=0,ie=0,nw=0; string eb="";
                sap.DatabaseTables.ApplyEditedTables(true, ref ce,ref we,ref ie,ref nw, ref eb);
            }
        }
        catch (Exception ex) { log.Invoke("تنظیم P-Delta: " + ex.Message); }
    }

    /// <summary>
    /// Returns how many combinations were added, counted through the shared count variable in the
    /// Combo lambda.
    /// </summary>
    static int CreateLoadCombinations(cSapModel sap, SteelSeismicResult r, SteelAnalysisOptions opt, Action<string> log)
    {
        int count = 0;
        string[] DL = { "DEAD", "SDEAD", "CLAD" };

        // A factor below 1e-6 in size is skipped and the others are rounded to 4 decimals. For
        // example, an Ev factor of 0.9 makes f09 zero, and the E7 combos then hold only the quake
        // terms.
        Action<string, List<Tuple<string, double>>, bool> Combo = (name, terms, forSteelDesign) =>
        {
            sap.RespCombo.Add(name, 0);  // Linear Additive
            foreach (var pair in terms)
            {
                if (Math.Abs(pair.Item2) < 1e-6) continue;
                eCNameType t = eCNameType.LoadCase;
                sap.RespCombo.SetCaseList(name, ref t, pair.Item1, Math.Round(pair.Item2, 4));
            }
            // Only strength combos are flagged for steel design. A failure there is ignored, and
            // the combo is still counted.
            if (forSteelDesign)
            {
                try { sap.DesignSteel.SetComboStrength(name, true); }
                catch { }
            }
            count++;
        };

        // Under direct analysis each gravity combo is repeated with the notional load in ±X and ±Y,
        // at the combo's dead factor (AISC 360-16 C2.2b).
        Action<string, List<Tuple<string, double>>> Gravity = (name, terms) =>
        {
            Combo(name, terms, true);
            if (!opt.ApplyDirectAnalysis) return;
            foreach (string n in new[] { "NOTIONAL_X", "NOTIONAL_Y" })
                foreach (double s in new[] { 1.0, -1.0 })
                    Combo(name + (s > 0 ? "+" : "-") + n, terms.Concat(new[] { Tuple.Create(n, s * terms[0].Item2) }).ToList(), true);
        };

        // ترکیبات پایه بر اساس مبحث دهم مقررات ملی و AISC 360-16
        Gravity("LRFD_1_1.4D", Terms(DL, 1.4));
        Gravity("LRFD_2a_1.2D+1.6L+0.5Lr", Terms(DL, 1.2)
            .Concat(new[] { Tuple.Create("LIVE", 1.6), Tuple.Create("LROOF", 0.5) }).ToList());
        Gravity("LRFD_2b_1.2D+1.6L+0.5S", Terms(DL, 1.2)
            .Concat(new[] { Tuple.Create("LIVE", 1.6), Tuple.Create("SNOW", 0.5) }).ToList());
        Gravity("LRFD_3a_1.2D+1.6Lr+0.5L", Terms(DL, 1.2)
            .Concat(new[] { Tuple.Create("LROOF", 1.6), Tuple.Create("LIVE", 0.5) }).ToList());
        Gravity("LRFD_3b_1.2D+1.6S+0.5L", Terms(DL, 1.2)
            .Concat(new[] { Tuple.Create("SNOW", 1.6), Tuple.Create("LIVE", 0.5) }).ToList());

        // Vertical quake is added to the 1.2D combos and taken from the 0.9D combos. For example,
        // Ev = 0.1 gives dead factors of 1.3 and 0.8.
        double f12 = 1.2 + r.EvFactor;
        double f09 = 0.9 - r.EvFactor;
        // The larger redundancy factor is applied to both directions.
        double rho = Math.Max(r.RhoX, r.RhoY);

        // انتخاب حالت‌های زلزله (طیفی یا استاتیکی)
        var chosenPairs = new List<Tuple<string, string, double, string, double>>();
        // Each entry holds the suffix, the main case with its factor, and an optional second case
        // with its factor. A null second case means a single-direction quake term.
        if (opt.SpectralCombos)
        {
            if (opt.Orthogonal)
            {
                chosenPairs.Add(Tuple.Create("SPX+03SPY", "SPX", 1.0, "SPY", 0.3));
                chosenPairs.Add(Tuple.Create("SPX-03SPY", "SPX", 1.0, "SPY", -0.3));
                chosenPairs.Add(Tuple.Create("SPY+03SPX", "SPY", 1.0, "SPX", 0.3));
                chosenPairs.Add(Tuple.Create("SPY-03SPX", "SPY", 1.0, "SPX", -0.3));
            }
            else
            {
                chosenPairs.Add(Tuple.Create("SPX", "SPX", 1.0, (string)null, 0.0));
                chosenPairs.Add(Tuple.Create("SPY", "SPY", 1.0, (string)null, 0.0));
            }
        }
        else
        {
            if (opt.Orthogonal)
            {
                chosenPairs.Add(Tuple.Create("EXP+03EYP", "EXP", 1.0, "EYP", 0.3));
                chosenPairs.Add(Tuple.Create("EXN-03EYN", "EXN", 1.0, "EYN", -0.3));
                chosenPairs.Add(Tuple.Create("EYP+03EXP", "EYP", 1.0, "EXP", 0.3));
                chosenPairs.Add(Tuple.Create("EYN-03EXN", "EYN", 1.0, "EXN", -0.3));
            }
            else
            {
                chosenPairs.Add(Tuple.Create("EXP", "EXP", 1.0, (string)null, 0.0));
                chosenPairs.Add(Tuple.Create("EXN", "EXN", 1.0, (string)null, 0.0));
                chosenPairs.Add(Tuple.Create("EYP", "EYP", 1.0, (string)null, 0.0));
                chosenPairs.Add(Tuple.Create("EYN", "EYN", 1.0, (string)null, 0.0));
            }
        }

        // Each entry gives four combos: E5 and E7, each at both signs. That makes 16 combos for
        // either orthogonal mode and for non-orthogonal static, and 8 for non-orthogonal spectral.
        foreach (var pair in chosenPairs)
        {
            foreach (double s in new[] { 1.0, -1.0 })
            {
                string tag = s > 0 ? "P" : "N";
                var e5 = Terms(DL, f12);
                e5.Add(Tuple.Create("LIVE", 0.5)); e5.Add(Tuple.Create("SNOW", 0.2));
                // The sign multiplies both terms. For example, for SPX-03SPY with rho = 1.2 and s
                // = -1, SPX gets -1.2 and SPY gets +0.36.
                e5.Add(Tuple.Create(pair.Item2, s * rho * pair.Item3));
                if (pair.Item4 != null) e5.Add(Tuple.Create(pair.Item4, s * rho * pair.Item5));
                Combo("LRFD_E5_" + pair.Item1 + "_" + tag, e5, true);

                var e7 = Terms(DL, f09);
                e7.Add(Tuple.Create(pair.Item2, s * rho * pair.Item3));
                if (pair.Item4 != null) e7.Add(Tuple.Create(pair.Item4, s * rho * pair.Item5));
                Combo("LRFD_E7_" + pair.Item1 + "_" + tag, e7, true);
            }
        }

        // ترکیبات بار با ضریب اضافه‌مقاومت Ω0
        if (opt.IncludeOmega0Combos)
        {
            // The Ω0 combos use the non-eccentric EX/EY, or SPX/SPY in spectral mode. They apply
            // no rho and are not flagged for design, giving eight combos.
            double omX = r.Omega0X, omY = r.Omega0Y;
            string lxc = opt.SpectralCombos ? "SPX" : "EX", lyc = opt.SpectralCombos ? "SPY" : "EY";
            foreach (double s in new[] { 1.0, -1.0 })
            {
                string tag = s > 0 ? "P" : "N";
                var o5x = Terms(DL, f12); o5x.Add(Tuple.Create("LIVE", 0.5)); o5x.Add(Tuple.Create("SNOW", 0.2)); o5x.Add(Tuple.Create(lxc, s * omX));
                Combo("OMEGA_E5_X_" + tag, o5x, false);
                var o7x = Terms(DL, f09); o7x.Add(Tuple.Create(lxc, s * omX));
                Combo("OMEGA_E7_X_" + tag, o7x, false);
                var o5y = Terms(DL, f12); o5y.Add(Tuple.Create("LIVE", 0.5)); o5y.Add(Tuple.Create("SNOW", 0.2)); o5y.Add(Tuple.Create(lyc, s * omY));
                Combo("OMEGA_E5_Y_" + tag, o5y, false);
                var o7y = Terms(DL, f09); o7y.Add(Tuple.Create(lyc, s * omY));
                Combo("OMEGA_E7_Y_" + tag, o7y, false);
            }
        }

        // ترکیبات تنش مجاز ASD
        if (opt.AsdCombos)
        {
            Combo("ASD_1_D", Terms(DL, 1.0), false);
            var a2 = Terms(DL, 1.0); a2.Add(Tuple.Create("LIVE", 1.0));
            Combo("ASD_2_D+L", a2, false);
            var a3 = Terms(DL, 1.0); a3.Add(Tuple.Create("SNOW", 1.0));
            Combo("ASD_3_D+S", a3, false);
            string lxc = opt.SpectralCombos ? "SPX" : "EX", lyc = opt.SpectralCombos ? "SPY" : "EY";
            // Both vertical quake and the quake term are scaled by 0.7. For example, Ev = 0.1 and
            // rho = 1.2 give a dead factor of 1.07 and a quake factor of 0.84.
            var a7x = Terms(DL, 1.0 + 0.7 * r.EvFactor); a7x.Add(Tuple.Create(lxc, 0.7 * rho));
            Combo("ASD_7_D+0.7EX", a7x, false);
            var a7y = Terms(DL, 1.0 + 0.7 * r.EvFactor); a7y.Add(Tuple.Create(lyc, 0.7 * rho));
            Combo("ASD_7_D+0.7EY", a7y, false);
        }

        // ترکیبات بار تغییرشکل (Service)
        if (opt.ServiceCombos)
        {
            // Four service combos are built. SERV_L holds live load alone, without the dead terms.
            Combo("SERV_D", Terms(DL, 1.0), false);
            Combo("SERV_L", new List<Tuple<string, double>> { Tuple.Create("LIVE", 1.0) }, false);
            var s2 = Terms(DL, 1.0); s2.Add(Tuple.Create("LIVE", 1.0)); Combo("SERV_D+L", s2, false);
            var s3 = Terms(DL, 1.0); s3.Add(Tuple.Create("LIVE", 1.0)); s3.Add(Tuple.Create("SNOW", 0.5));
            Combo("SERV_D+L+0.5S", s3, false);
        }

        log("تعداد " + count + " ترکیب بار LRFD / Ω0 / ASD / Service ایجاد شد.");
        return count;
    }

    /// <summary>
    /// Returns a new list on every call, so callers can append terms without affecting other
    /// combos.
    /// </summary>
    static List<Tuple<string, double>> Terms(string[] cases, double f)
    {
        var list = new List<Tuple<string, double>>();
        foreach (var c in cases) list.Add(Tuple.Create(c, f));
        return list;
    }

    /// <summary>
    /// Returns the field named by the key, else the first whose name contains it, ignoring case,
    /// or -1 when none does; callers then skip that column. An exact name wins, so "C" is the C
    /// column and not "X Dir Plus Ecc?".
    /// </summary>
    static int FindCol(string[] fields, string contains)
    {
        int exact = Array.FindIndex(fields, f => string.Equals(f, contains, StringComparison.OrdinalIgnoreCase));
        if (exact >= 0) return exact;
        for (int i = 0; i < fields.Length; i++)
            if ((fields[i] ?? "").IndexOf(contains, StringComparison.OrdinalIgnoreCase) >= 0) return i;
        return -1;
    }
}
public class PlanColumn
{
    public int Id;
    public P Center;
    public double Width;
    public double Depth;
    public double AngleDeg;
}

public class PlanBeam
{
    public P A;
    public P B;
    public string Kind;
}

public class PlanBraceBay
{
    public P A;
    public P B;
}

public class PlanWall
{
    public P A;
    public P B;
    public double Thickness;
}

public class PlanSlab
{
    public List<P> Poly = new List<P>();
    public string Use = "floor";
}

/// <summary>
/// The From and To range defaults to 1..1, and HeightOverride starts as NaN rather than zero.
/// </summary>
public class SteelStructSheet
{
    public bool IsRoof;
    public bool IsPenthouse;
    public P Origin;
    public string Label = "";
    public int From = 1, To = 1;
    public double HeightOverride = double.NaN;
    public List<PlanColumn> Columns = new List<PlanColumn>();
    public List<PlanBeam> Beams = new List<PlanBeam>();
    public List<PlanBraceBay> BraceBays = new List<PlanBraceBay>();
    public List<PlanSlab> Slabs = new List<PlanSlab>();
    public List<List<P>> Voids = new List<List<P>>();
    public List<PlanWall> ShearWalls = new List<PlanWall>();
    public List<Tuple<Seg, string>> Grids = new List<Tuple<Seg, string>>();
}
