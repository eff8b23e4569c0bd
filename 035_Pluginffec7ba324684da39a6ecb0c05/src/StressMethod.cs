/*
 * Estimates shear-wall boundary-element lengths at each pier end with the stress method. The model
 * is analysed and ETABS tables are exported to CSV and read back as rows. For each story and pier,
 * the code takes the envelope over levels and earthquake load combinations of the lengths needed
 * where extreme-fibre stress reaches 0.2 f'c. Compute runs the analysis and calls FromResults.
 * FromResults fills the shared Details list, writes it to a CSV and returns one PierBoundary per
 * pier. The caller's units are restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ETABSv1;
using Etabs.Sdk;

/// <summary>
/// روشِ تنش بند ۹-۲۰-۷-۴-۳ و بند (الف) ۹-۲۰-۷-۴-۴ آیین‌نامه (= ACI 318M-19, 18.10.6.3 و 18.10.6.4(a))
/// </summary>
public static class StressMethod
{
    /// <summary>
    /// Counts successful analysis runs started from Compute; it is never reset here.
    /// </summary>
    public static int Analyses;

    /// <summary>حالت‌ها و ترکیب‌ها را برای خروجی برمی‌گزیند، تحلیل می‌کند و σ را حساب می‌کند.</summary>
    public static List<PierBoundary> Compute(ControlContext ctx, cSapModel sap, string unitName, out string note)
    {
        note = "";
        // The current units are saved because FromResults switches the model to N_mm_C; the
        // finally block restores them even after an exception.
        eUnits oldUnits = sap.GetPresentUnits();
        try
        {
            // The model is unlocked before the analysis is run.
            sap.SetModelIsLocked(false);
            LoadCaseSelection.SelectAllForOutput(ctx, sap);
            if (sap.Analyze.RunAnalysis() != 0) { note = "تحلیل اجرا نشد"; return new List<PierBoundary>(); }
            Analyses++;
            // Output selection is applied again after the run, so FromResults reads results with
            // these cases selected.
            LoadCaseSelection.SelectAllForOutput(ctx, sap);
            return FromResults(ctx, sap, unitName, out note);
        }
        catch (Exception ex) { note = "روشِ تنش انجام نشد: " + ex.Message; return new List<PierBoundary>(); }
        finally { sap.SetPresentUnits(oldUnits); }
    }

    /// <summary>
    /// One row of the details CSV, held in FromResults units: forces in N, moments in N·mm,
    /// stresses in MPa, lengths in mm. Rho is As/Ag of the section used.
    /// </summary>
    public class Detail
    {
        public string Story, Pier, Combo, Station, End;
        public double Pu, Mu, Sigma, Limit, C, Lw, Lbz, Rho;
    }
    /// <summary>
    /// Shared by FromResults, which clears and fills it, and WriteDetails, which serialises it;
    /// each FromResults call replaces the previous contents.
    /// </summary>
    public static List<Detail> Details = new List<Detail>();

    public static List<PierBoundary> FromResults(ControlContext ctx, cSapModel sap, string unitName, out string note)
    {
        note = "";
        List<PierBoundary> result = new List<PierBoundary>();
        Details.Clear();

        // With N and mm, P/A and M·v/I come out in MPa, matching the f'c returned by Fc, and all
        // lengths stay in mm until toUnit is applied.
        sap.SetPresentUnits(eUnits.N_mm_C);

        /* ترکیب‌های طراحیِ دیوار؛ اگر این جدول خالی باشد محدودیتی بر ترکیب‌ها گذاشته نمی‌شود */
        HashSet<string> designCombos = new HashSet<string>(
            Rows(sap, ctx.OutputFolder, "Shear Wall Design Load Combination Data")
                .Select(r => Get(r, "Combo Name")).Where(s => s != ""), StringComparer.OrdinalIgnoreCase);

        List<Dictionary<string, string>> forces = Rows(sap, ctx.OutputFolder, "Pier Forces");
        List<Dictionary<string, string>> sections = Rows(sap, ctx.OutputFolder, "Pier Section Properties");
        if (sections.Count == 0 || forces.Count == 0)
        {
            note = "جدولِ نیرو یا هندسهٔ Pier خالی بود";
            return result;
        }

        string seismicNote;
        HashSet<string> seismic = SeismicCombos(sap, out seismicNote);
        if (seismicNote != "") ctx.Log(seismicNote);

        /* همهٔ ترکیب‌هایی که در نیروهای Pier آمده‌اند */
        HashSet<string> allCombos = new HashSet<string>(
            forces.Where(r => Get(r, "Case Type").StartsWith("Comb", StringComparison.OrdinalIgnoreCase))
                  .Select(r => Get(r, "Output Case")), StringComparer.OrdinalIgnoreCase);
        // Combinations used to size the design reinforcement: the wall-design list when present,
        // otherwise every combination found in the pier forces.
        Func<string, bool> forDesign = combo => designCombos.Count > 0 ? designCombos.Contains(combo) : allCombos.Contains(combo);
        // Only combinations that contain earthquake terms, and are design combinations when such a
        // list exists, decide boundary lengths.
        Func<string, bool> forBoundary = combo => (designCombos.Count == 0 || designCombos.Contains(combo)) && seismic.Contains(combo);
        if (!forces.Any(r => forBoundary(Get(r, "Output Case"))))
        {
            note = "هیچ ترکیبِ باری با زلزله در نیروهای Pier نبود";
            return result;
        }

        PierSections sectionReinf = PierSections.Read(ctx, sap);

        Dictionary<string, double> fc = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // Factor from mm to the requested output unit, applied only to the returned lengths and to
        // the CSV.
        double toUnit = Scale(unitName);

        List<string> overwritten = new List<string>();      // Pier هایی که میلگردشان در مدل خوانده نشد
        List<string> insufficient = new List<string>();     // دیوار/پیری که حتی ρ بیشینه برایش بس نبوده
        foreach (var group in forces.GroupBy(r => Get(r, "Story") + "|" + Get(r, "Pier")))
        {
            string[] parts = group.Key.Split('|');
            // Piers whose label starts with "RW" get no boundary result at all.
            if (parts[1].StartsWith("RW", StringComparison.OrdinalIgnoreCase)) continue;
            Dictionary<string, string> sec = sections.FirstOrDefault(r => Get(r, "Story") == parts[0] && Get(r, "Pier") == parts[1]);
            if (sec == null) continue;

            string mat = Get(sec, "Material");
            double fcMat;
            // f'c is read once per material and cached. A material whose value cannot be read
            // gives 0, and its piers are skipped.
            if (!fc.TryGetValue(mat, out fcMat)) fc[mat] = fcMat = Fc(sap, mat);
            if (fcMat <= 0) continue;

            /* روشِ تنش در هر تراز:  σ = P/A ± M·v/I   ( ACI 318M-19, 18.10.6.3 )
               فقط ترکیب‌های بارِ شاملِ زلزله در بیشینه به حساب می‌آیند */
            double bzL = 0, bzR = 0;
            foreach (var lvl in group.GroupBy(r => Get(r, "Location")))
            {
                PierSection reinf;
                if (!sectionReinf.TryGet(parts[0], parts[1], lvl.Key, out reinf)) continue;
                // A level with no bars still gets stresses and detail rows, but its boundary
                // length stays 0 because NeutralAxis is only called when bars exist.
                if (reinf.Bars.Count == 0 && !overwritten.Contains(parts[1])) overwritten.Add(parts[1]);

                /* میلگردِ طراحی به اندازه‌ای مقیاس می‌شود که نیروهای ترکیب‌های طراحی را بگیرد */
                if (reinf.Design && reinf.Bars.Count > 0)
                {
                    // Each pair is (P with compression positive, M3), the same sign convention
                    // used for the stresses below.
                    List<double[]> setting = lvl.Where(r => forDesign(Get(r, "Output Case")))
                                                .Select(r => new double[] { -Num(Get(r, "P")), Num(Get(r, "M3")) }).ToList();
                    bool ok;
                    double scale = reinf.RequiredScale(setting, fcMat, sectionReinf.PhiT, sectionReinf.PhiC,
                        sectionReinf.PMaxFactor, sectionReinf.RhoMin, sectionReinf.RhoMax, out ok);
                    if (!ok)
                    {
                        string key = parts[0] + " " + parts[1];
                        if (!insufficient.Contains(key)) insufficient.Add(key);
                    }
                    reinf = reinf.Scaled(scale);
                }

                // Reinforcement ratio As/Ag after any scaling; it is only reported, not used in
                // the stress check.
                double boundedC = reinf.Ag > 0 ? reinf.As / reinf.Ag : 0;
                foreach (var r in lvl.Where(q => forBoundary(Get(q, "Output Case"))))
                {
                    /* P مثبت فشار */
                    double P = -Num(Get(r, "P")), M = Num(Get(r, "M3"));
                    /* تنشِ هر تارِ جدول: σ = P/A + M·(v − cg)/I — cg مرکز هندسه */
                    double sLeft = P / reinf.A + M * (reinf.U0 - reinf.UMin) / reinf.I;     // ایستگاهِ کوچک تر
                    // The larger station takes the moment term with the opposite sign. With the
                    // same numbers and UMax − U0 = 1500 mm, this gives 2 − 1.5 = 0.5 MPa.
                    double sRight = P / reinf.A - M * (reinf.UMax - reinf.U0) / reinf.I;    // ایستگاهِ بزرگ تر
                    // Side −1 is the left (smaller-station) end and +1 the right end, which is the
                    // order NeutralAxis receives.
                    foreach (int side in new[] { -1, 1 })
                    {
                        double s = side < 0 ? sLeft : sRight;
                        /* طولِ ناحیهٔ مرزی max(c − 0·1ℓw, c/2) و حداکثر ℓw، وقتی در لبه σ ≥ 0.2·f'c باشد */
                        double lb = 0, c = 0;
                        // Example with f'c = 30 MPa: the trigger is 6 MPa, so 3.5 MPa gives no
                        // boundary length here.
                        if (s >= 0.2 * fcMat && reinf.Bars.Count > 0)
                        {
                            c = reinf.NeutralAxis(side, P, fcMat);
                            // Example: c = 1200 mm and ℓw = 3000 mm give max(1200 − 300, 600) =
                            // 900 mm, capped at ℓw.
                            lb = Math.Min(reinf.Lw, Math.Max(c - 0.1 * reinf.Lw, c / 2));
                        }
                        // Each end keeps the largest length over all levels and qualifying
                        // combinations of the pier.
                        if (side < 0) bzL = Math.Max(bzL, lb); else bzR = Math.Max(bzR, lb);

                        // Rows between 0.15 f'c and 0.2 f'c are also reported so near misses are
                        // visible; they carry C = 0 and Lbz = 0.
                        if (s >= 0.15 * fcMat)
                        {
                            var d = new Detail
                            {
                                Story = parts[0], Pier = parts[1], Combo = Get(r, "Output Case"),
                                Station = lvl.Key, End = side < 0 ? "Left" : "Right",
                                Pu = P, Mu = M, Sigma = s, Limit = 0.2 * fcMat, C = c, Lw = reinf.Lw,
                                Lbz = lb, Rho = boundedC,
                            };
                            Details.Add(d);
                        }
                    }
                }
            }
            // A pier gets a result even when no level matched a section, in which case both
            // lengths are 0.
            result.Add(new PierBoundary { Story = parts[0], PierLabel = parts[1], Left = bzL * toUnit, Right = bzR * toUnit });
        }

        // Details is written once, after all piers are processed.
        WriteDetails(ctx, unitName, toUnit);

        note = "روشِ تنش (۹-۲۰-۷-۴-۳ / ACI 18.10.6.3): σ ≥ 0.2f'c زیرِ ترکیب\u200Cهای زلزله\u200Cدار ← المانِ مرزی به طولِ "
             + "max(c − 0.1ℓw، c/2) (18.10.6.4(a))، c از تعادلِ مقطع با میلگردِ دیوار — طراحیِ دیوارِ ایتبس در دسترس نبود";
        if (overwritten.Count > 0)
            note += ". ⚠ میلگردِ Pier های " + string.Join("، ", overwritten.ToArray()) + " در مدل خوانده نشد؛ طولِ ناحیهٔ مرزی\u200Cشان حساب نشد";
        if (insufficient.Count > 0)
            note += ". ⚠ در " + string.Join("، ", insufficient.ToArray()) + " حتی ρ = " + sectionReinf.RhoMax.ToString("0.###")
                  + " برای نیروها بس نبود؛ c با همین ρ است";
        return result;
    }

    /// <summary>
    /// ترکیب‌هایی که در اجزایشان، به‌صورتِ تودرتو، حالتِ بارِ طیفِ پاسخ یا الگوی بارِ زلزله با ضریبِ غیرصفر دارند
    /// </summary>
    public static HashSet<string> SeismicCombos(cSapModel sap, out string note)
    {
        note = "";
        HashSet<string> quake = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> seismic = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        int n = 0; string[] names = null;
        if (sap.LoadCases.GetNameList(ref n, ref names) == 0)
            for (int i = 0; i < n; i++)
            {
                eLoadCaseType t = eLoadCaseType.LinearStatic; eLoadPatternType pt = eLoadPatternType.Dead;
                int sub1 = 0, sub2 = 0, dA = 0;
                // Cases whose type cannot be read are ignored, not treated as seismic.
                if (sap.LoadCases.GetTypeOAPI_1(names[i], ref t, ref sub1, ref pt, ref sub2, ref dA) != 0) continue;
                // A case counts as earthquake if it is a response-spectrum case or its design
                // pattern type is Quake.
                if (t == eLoadCaseType.ResponseSpectrum || pt == eLoadPatternType.Quake) quake.Add(names[i]);
            }

        Dictionary<string, List<string>> terms = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        n = 0; string[] ccs = null;
        if (sap.RespCombo.GetNameList(ref n, ref ccs) == 0)
            for (int i = 0; i < n; i++)
            {
                int nRows = 0; eCNameType[] types = null; string[] cases = null; double[] facts = null;
                // Only terms with a non-zero scale factor are kept. A combination whose case list
                // cannot be read gets an empty list, so it is never seismic.
                terms[ccs[i]] = sap.RespCombo.GetCaseList(ccs[i], ref nRows, ref types, ref cases, ref facts) == 0 && cases != null
                    ? cases.Take(nRows).Where((c, j) => facts[j] != 0).ToList() : new List<string>();
            }

        Func<string, int, bool> has = null;
        // A combination is seismic if any term is an earthquake case or a nested combination that
        // is itself seismic. Depth stops at 20, which also ends any cyclic nesting.
        has = (c, depth) => depth < 20 && terms[c].Any(t => quake.Contains(t)
                                                         || (terms.ContainsKey(t) && has(t, depth + 1)));
        foreach (var c in terms.Keys) if (has(c, 0)) seismic.Add(c);
        // Without earthquake cases the returned set is empty, and FromResults then reports that no
        // earthquake combination was found.
        if (quake.Count == 0) note = "⚠ هیچ حالتِ بارِ زلزله\u200Cای در مدل شناخته نشد";
        return seismic;
    }

    // =============================================================
    // جزئیات و کمکی‌ها
    // =============================================================
    private static void WriteDetails(ControlContext ctx, string unitName, double toUnit)
    {
        try
        {
            CultureInfo iv = CultureInfo.InvariantCulture;
            // Units in the header follow the scaling below: N/1e3 gives kN, N·mm/1e6 gives kN·m,
            // and N/mm² is already MPa.
            StringBuilder csv = new StringBuilder("Story,Pier,Station,Combo,End,Pu (kN),M3 (kN-m),Sigma (MPa),0.2fc (MPa),rho,c (" + unitName + "),lw (" + unitName + "),LBZ (" + unitName + ")\r\n");
            foreach (var d in Details)
                csv.AppendLine(string.Join(",", new[]
                {
                    d.Story, d.Pier, d.Station, d.Combo, d.End,
                    (d.Pu / 1e3).ToString("0.0", iv), (d.Mu / 1e6).ToString("0.0", iv),
                    d.Sigma.ToString("0.00", iv), d.Limit.ToString("0.00", iv), d.Rho.ToString("0.0000", iv),
                    (d.C * toUnit).ToString("0.0", iv), (d.Lw * toUnit).ToString("0.0", iv), (d.Lbz * toUnit).ToString("0.0", iv)
                }));
            // The file is written with a UTF-8 byte-order mark. Failures are only logged, so
            // boundary results are still returned.
            File.WriteAllText(Path.Combine(ctx.OutputFolder, "BoundaryZone_StressMethod_Details.csv"), csv.ToString(), new UTF8Encoding(true));
        }
        catch (Exception ex) { ctx.Log("فایلِ جزئیاتِ روشِ تنش نوشته نشد: " + ex.Message); }
    }

    /// <summary>
    /// Converts mm to the named unit; any other name, including "mm", leaves values in mm.
    /// </summary>
    internal static double Scale(string unit)
    {
        switch (unit)
        {
            case "m": return 0.001;
            case "cm": return 0.1;
            case "in": return 1 / 25.4;
            case "ft": return 1 / 304.8;
            default: return 1.0;
        }
    }

    /* خواندنِ جدولِ DatabaseTables از راهِ یک فایلِ CSV */
    internal static List<Dictionary<string, string>> Rows(cSapModel sap, string folder, string key)
    {
        List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
        // Each table is exported to its own file in the output folder, named from the key with
        // spaces and slashes replaced by underscores.
        string file = Path.Combine(folder, "_bz_" + key.Replace(" ", "_").Replace("/", "_") + ".csv");
        string[] fields = new string[0]; int n = 0;
        // A failed export, a missing file or a file with fewer than two lines all yield an empty
        // list, which FromResults treats as an empty table.
        if (sap.DatabaseTables.GetTableForDisplayCSVFile(key, ref fields, "", ref n, file, ",") != 0 || !File.Exists(file)) return rows;
        string[] lines = File.ReadAllLines(file);
        if (lines.Length < 2) return rows;
        // Header names and cells have surrounding quotes and spaces removed, so lookups in Get use
        // the plain column titles.
        string[] header = lines[0].Split(',').Select(h => h.Trim('"', ' ')).ToArray();
        for (int i = 1; i < lines.Length; i++)
        {
            string[] cells = lines[i].Split(',');
            Dictionary<string, string> r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Cells are matched to headers by position up to the shorter of the two lengths; keys
            // are compared case-insensitively.
            for (int k = 0; k < header.Length && k < cells.Length; k++) r[header[k]] = cells[k].Trim('"', ' ');
            rows.Add(r);
        }
        return rows;
    }

    /// <summary>
    /// A missing column gives "", which Num turns into 0 and the combination filters treat as no
    /// name.
    /// </summary>
    internal static string Get(Dictionary<string, string> r, string k) { string v; return r.TryGetValue(k, out v) ? v : ""; }

    internal static double Num(string s)
    {
        double v;
        // Parsing uses the invariant culture, because the exported CSV uses '.' decimals;
        // unparsable text becomes 0.
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
    }

    internal static double Fc(cSapModel sap, string mat)
    {
        double vFc = 0, rc = 0, s1 = 0, fy = 0, fu = 0, eu = 0, sh = 0; bool light = false;
        int m1 = 0, m2 = 0;
        // f'c is returned in the present units, which is MPa under the N_mm_C setting of
        // FromResults; a failed call gives 0.
        if (sap.PropMaterial.GetOConcrete_1(mat, ref vFc, ref light, ref rc, ref m1, ref m2, ref s1, ref fy, ref fu, ref eu, ref sh, 0) != 0) return 0;
        return vFc;
    }
}
