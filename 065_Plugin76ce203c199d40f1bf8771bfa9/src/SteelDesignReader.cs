/*
 * Reads ETABS steel design results into per-frame SteelDesignDemand records and runs a separate Ω0
 * overstrength axial check on steel columns. ReadDesignResults tries the database summary tables
 * first and turns to the DesignSteel API only when no table yields a row: one batch call for the
 * whole model, then one call per frame from steelFrames. EvaluateOmega0Columns sorts load patterns
 * into dead, live and quake, selects those cases for output, takes axial forces per column and
 * compares the combined demands with an AISC E3 compression capacity and a yield tension capacity.
 * It sets present units to N-mm-C and calls LoadCaseSelection.SelectAllForOutput once the column
 * loop ends. The classes at the end hold form parameters and result rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// خواندن جدول خلاصهٔ طراحی فولادی و کنترل نیروی محوری ستون‌ها با ضریب اضافه‌مقاومت Ω0.
/// </summary>
public static class SteelDesignReader
{
    /// <summary>
    /// اطمینان از اینکه سازوکار AISC 360 فعال است.
    /// اگر مدل از قبل روی AISC 360 تنظیم شده باشد، همان کد برگردانده می‌شود.
    /// </summary>
    public static string EnsureAisc360Code(ControlContext ctx, cSapModel sap)
    {
        // Starts as an empty string because GetCode fills it through ref; the trim on the next
        // step also turns a null result into "" so the substring tests cannot throw.
        string cur = "";
        sap.DesignSteel.GetCode(ref cur);
        cur = (cur ?? "").Trim();

        // Both spellings are accepted and any edition is kept as it is, so "AISC 360-10" stays
        // unchanged; only a code without either substring is replaced.
        if (cur.IndexOf("AISC 360", StringComparison.OrdinalIgnoreCase) >= 0 ||
            cur.IndexOf("AISC360", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            ctx.Log("آیین‌نامهٔ طراحی فولادی مدل حفظ شد: " + cur);
            return cur;
        }

        // The API returns 0 on success, and only that case reports the switch and returns the new
        // name.
        int r = sap.DesignSteel.SetCode("AISC 360-16");
        if (r == 0)
        {
            ctx.Log("آیین‌نامهٔ طراحی فولادی روی AISC 360-16 تنظیم شد (قبلی: " +
                    (string.IsNullOrEmpty(cur) ? "نامشخص" : cur) + ").");
            return "AISC 360-16";
        }
        ctx.Log("⚠ امکان تغییر آیین‌نامهٔ طراحی فولادی به AISC 360-16 نبود (کد " +
                r + ")؛ کد فعلی: " + cur);
        // On failure the current code is returned when known, otherwise the requested name, so the
        // caller always gets a non-empty code to build table names from; an empty cur gives "AISC
        // 360-16".
        return string.IsNullOrEmpty(cur) ? "AISC 360-16" : cur;
    }

    /// <summary>خواندن خلاصهٔ طراحی فولادی.</summary>
    public static Dictionary<string, SteelDesignDemand> ReadDesignResults(
        ControlContext ctx, cSapModel sap, string activeCode,
        Dictionary<string, SteelFrameInfo> steelFrames)
    {
        // The table path needs only the active code; steelFrames is used only by the per-frame
        // fallback.
        var demand = TryReadFromSummaryTable(ctx, sap, activeCode);
        if (demand.Count > 0)
        {
            ctx.Log("   نتایج طراحی فولادی از جدول ایتبس خوانده شد (" + demand.Count + " عضو).");
            return demand;
        }

        ctx.Log("   جدول خلاصه طراحی فولادی خالی بود؛ خواندن از API پشتیبان (DesignSteel.GetSummaryResults)…");
        // Runs only when no summary table gave a row, so results from the two sources are never
        // merged.
        demand = ReadFromApiFallback(sap, steelFrames);
        ctx.Log("   نتایج طراحی فولادی از API خوانده شد (" + demand.Count + " عضو).");
        return demand;
    }

    private static Dictionary<string, SteelDesignDemand> TryReadFromSummaryTable(
        ControlContext ctx, cSapModel sap, string activeCode)
    {
        // Keys ignore case, so the same member spelled differently in two rows shares one entry.
        var demand = new Dictionary<string, SteelDesignDemand>(StringComparer.OrdinalIgnoreCase);

        // ترتیب نام‌های جدول خلاصه طراحی فولادی در ETABS (SummaryDataTableName):
        //   "Steel Design 1 - Summary Data - AISC 360-16"
        var candidates = new List<string>();
        // The active code's table goes first so it is tried before the fixed editions; if it
        // equals one of them, Distinct below drops the repeat.
        if (!string.IsNullOrEmpty(activeCode))
            candidates.Add("Steel Design 1 - Summary Data - " + activeCode);
        candidates.Add("Steel Design 1 - Summary Data - AISC 360-16");
        candidates.Add("Steel Design 1 - Summary Data - AISC 360-10");
        candidates.Add("Steel Design 1 - Summary Data - AISC 360-22");
        candidates.Add("Steel Design 1 - Summary Data - AISC 360-05");

        int nTables = 0;
        string[] tableKeys = null, tableNames = null;
        int[] importTypes = null;
        // Any table key containing the summary prefix but missing from the list is appended, so
        // tables for other codes are tried after the fixed editions.
        if (sap.DatabaseTables.GetAvailableTables(ref nTables, ref tableKeys,
                ref tableNames, ref importTypes) == 0 && tableKeys != null)
        {
            foreach (var tn in tableKeys)
                if (!string.IsNullOrEmpty(tn) &&
                    tn.IndexOf("Steel Design 1 - Summary Data", StringComparison.OrdinalIgnoreCase) >= 0)
                    if (!candidates.Contains(tn, StringComparer.OrdinalIgnoreCase))
                        candidates.Add(tn);
        }

        // The first table that yields at least one member is returned and later candidates are
        // never read.
        foreach (var tableName in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string[] fields = null, data = null, outKeys = null;
            int totalFields = 0, ntRows = 0;

            // A nonzero return means the table is unavailable for this model, so the next
            // candidate is tried.
            if (sap.DatabaseTables.GetTableForDisplayArray(tableName, ref outKeys, "All",
                    ref totalFields, ref fields, ref ntRows, ref data) != 0) continue;
            if (ntRows <= 0 || fields == null || fields.Length == 0 || data == null) continue;

            // data is flattened row by row with fields2 cells per row; with 12 fields, row 3
            // starts at index 36.
            int fields2 = fields.Length;

            // Without a name column rows cannot be keyed, so the whole table is skipped.
            int colName = FindCol(fields, "UniqueName", "Frame", "Name");
            if (colName < 0) continue;

            // Any of these columns may be -1; Cell then gives "" and ParseDouble gives 0, so a
            // missing ratio column reads as a zero ratio.
            int colSect = FindCol(fields, "DesignSect", "Section", "DesignSection");
            int colPMM = FindCol(fields, "PMMRatio", "Ratio", "TotalRatio", "DCRatio", "PMM Ratio");
            int colAx = FindCol(fields, "PRatio", "AxialRatio", "P Ratio");
            int colMaj = FindCol(fields, "MMajRatio", "M3Ratio", "MMaj Ratio");
            int colMin = FindCol(fields, "MMinRatio", "M2Ratio", "MMin Ratio");
            int colVMaj = FindCol(fields, "VMajRatio", "V2Ratio", "VMaj Ratio");
            int colVMin = FindCol(fields, "VMinRatio", "V3Ratio", "VMin Ratio");
            int colCombo = FindCol(fields, "PMMCombo", "Combo", "D/C Combo");
            int colStatus = FindCol(fields, "Status", "DesignStatus");
            int colErr = FindCol(fields, "ErrMsg", "ErrorSummary", "Error");
            int colWarn = FindCol(fields, "WarnMsg", "WarningSummary", "Warning");
            int colType = FindCol(fields, "RatioType", "DesignType");

            for (int r = 0; r < ntRows; r++)
            {
                int b = r * fields2;
                // Stops when the flat array is shorter than ntRows claims, so a truncated array
                // ends the loop before reading past its end.
                if (b + fields2 > data.Length) break;

                string unique = Cell(data, b, colName);
                if (string.IsNullOrEmpty(unique)) continue;

                double ratioPMM = ParseDouble(Cell(data, b, colPMM));
                double ratioAx = ParseDouble(Cell(data, b, colAx));
                double ratioMaj = ParseDouble(Cell(data, b, colMaj));
                double ratioMin = ParseDouble(Cell(data, b, colMin));
                double ratioVMaj = ParseDouble(Cell(data, b, colVMaj));
                double ratioVMin = ParseDouble(Cell(data, b, colVMin));

                string status = Cell(data, b, colStatus);
                string errText = Cell(data, b, colErr);
                string warnText = Cell(data, b, colWarn);

                // A member counts as failed when either the status or the error column holds text
                // HasErrorText flags.
                bool noDesignPass = HasErrorText(status) || HasErrorText(errText);
                // The governing ratio is the largest finite positive value among the six ratios,
                // or 0 when all are zero, negative or invalid.
                double gov = MaxValid(ratioPMM, ratioAx, ratioMaj, ratioMin, ratioVMaj, ratioVMin);

                var d = new SteelDesignDemand
                {
                    UniqueName = unique,
                    DesignSection = Cell(data, b, colSect),
                    PMMRatio = ratioPMM,
                    AxialRatio = ratioAx,
                    MMajRatio = ratioMaj,
                    MMinRatio = ratioMin,
                    VMajRatio = ratioVMaj,
                    VMinRatio = ratioVMin,
                    GoverningRatio = gov,
                    RatioType = Cell(data, b, colType),
                    GoverningCombo = Cell(data, b, colCombo),
                    Status = status,
                    ErrorSummary = errText,
                    WarningSummary = warnText,
                    HasDesignError = noDesignPass
                };

                // بیشترین نسبت را محفوظ می‌داریم
                if (!demand.TryGetValue(unique, out SteelDesignDemand prev) ||
                    (d.GoverningRatio > prev.GoverningRatio && (d.HasDesignError || !prev.HasDesignError)) ||
                    (d.HasDesignError && !prev.HasDesignError))
                {
                    // A later row for the same member replaces the stored one when none is stored,
                    // when its ratio is higher without dropping an error flag, or when it adds an
                    // error to a clean entry. Stored 0.8 with error and new 0.9 clean keeps the
                    // stored row; stored 0.8 clean and new 0.5 with error is replaced.
                    demand[unique] = d;
                }
            }

            // Returning here stops later tables from adding members that this table lacked.
            if (demand.Count > 0) return demand;
        }

        return demand;
    }

    private static Dictionary<string, SteelDesignDemand> ReadFromApiFallback(
        cSapModel sap, Dictionary<string, SteelFrameInfo> steelFrames)
    {
        // The batch path fills this map; it is reused by the per-frame loop when the batch call
        // yields nothing or throws.
        var demand = new Dictionary<string, SteelDesignDemand>(StringComparer.OrdinalIgnoreCase);

        // روش اصلی: یک فراخوانی دسته‌ای کل مدل
        try
        {
            int num = 0;
            string[] names = null, designSect = null, combo = null;
            string[] status = null, vMajCombo = null, vMinCombo = null;
            double[] pmm = null, ax = null, maj = null, min = null, vMaj = null, vMin = null;
            eFrameDesignOrientation[] orientations = null;

            // Asks for the whole "All" group in one call; the combo names for the shear ratios are
            // read but not stored.
            int ret = sap.DesignSteel.GetSummaryResults_3("All", ref num, ref names, ref orientations,
                ref designSect, ref status, ref combo, ref pmm, ref ax, ref maj, ref min,
                ref vMajCombo, ref vMaj, ref vMinCombo, ref vMin, eItemType.Group);

            // A call that succeeds but reports no members also falls through to the per-frame
            // loop.
            if (ret == 0 && num > 0 && names != null)
            {
                for (int i = 0; i < num; i++)
                {
                    string unique = names[i];
                    if (string.IsNullOrEmpty(unique)) continue;

                    // SafeAt returns 0 for null or short arrays, so a missing ratio series counts
                    // as zero, not as an error.
                    double r1 = SafeAt(pmm, i), r2 = SafeAt(ax, i), r3 = SafeAt(maj, i);
                    double r4 = SafeAt(min, i), r5 = SafeAt(vMaj, i), r6 = SafeAt(vMin, i);

                    double gov = MaxValid(r1, r2, r3, r4, r5, r6);
                    string st = status != null && i < status.Length ? status[i] : "";

                    // Unlike the table path, a repeated name here simply overwrites the earlier
                    // entry; error and warning text stay unset since this call gives only status.
                    demand[unique] = new SteelDesignDemand
                    {
                        UniqueName = unique,
                        DesignSection = designSect != null && i < designSect.Length ? designSect[i] : "",
                        PMMRatio = r1,
                        AxialRatio = r2,
                        MMajRatio = r3,
                        MMinRatio = r4,
                        VMajRatio = r5,
                        VMinRatio = r6,
                        GoverningRatio = gov,
                        GoverningCombo = combo != null && i < combo.Length ? combo[i] : "",
                        Status = st,
                        HasDesignError = HasErrorText(st)
                    };
                }

                // Returning only when something was read lets an empty batch result fall through
                // to the per-frame loop below.
                if (demand.Count > 0)
                {
                    return demand;
                }
            }
        }
        catch
        {
            // اگر GetSummaryResults_3 موجود نبود، به روش قدیمی برمی‌گردیم
        }

        // روش پشتیبان: GetSummaryResults عضو به عضو
        foreach (var f in steelFrames.Values)
        {
            // Each frame has its own try so one failing call skips only that frame.
            try
            {
                int num = 0;
                string[] names = null, combo = null;
                double[] pmm = null;
                int[] ratioTypes = null;
                string[] status2 = null, warnMsg = null;
                double[] location = null;

                // Queries one frame object by its unique name; num is the count of result rows
                // returned for it.
                int ret = sap.DesignSteel.GetSummaryResults(f.UniqueName, ref num, ref names, ref pmm,
                    ref ratioTypes, ref location, ref combo, ref status2, ref warnMsg, eItemType.Objects);
                if (ret != 0 || num <= 0 || pmm == null) continue;

                // gov starts at 0 and the test is >=, so ties move to the later row and a frame
                // whose ratios are all negative keeps ratio 0 with an empty combo.
                double gov = 0d;
                string govCombo = "";
                string errText = "";
                string warnText = "";
                int typ = 0;

                for (int i = 0; i < num; i++)
                {
                    if (pmm[i] >= gov)
                    {
                        gov = pmm[i];
                        govCombo = combo != null && i < combo.Length ? combo[i] : "";
                        typ = ratioTypes != null && i < ratioTypes.Length ? ratioTypes[i] : 0;
                    }
                    // The fourth string series is read as error text; the last non-blank entry
                    // across the rows wins, and warnings are handled the same way.
                    if (status2 != null && i < status2.Length && !string.IsNullOrWhiteSpace(status2[i]))
                        errText = status2[i];
                    if (warnMsg != null && i < warnMsg.Length && !string.IsNullOrWhiteSpace(warnMsg[i]))
                        warnText = warnMsg[i];
                }

                // Only the PMM and governing ratios are filled here; the axial, flexure and shear
                // ratios keep their default values.
                demand[f.UniqueName] = new SteelDesignDemand
                {
                    UniqueName = f.UniqueName,
                    DesignSection = f.Section,
                    PMMRatio = gov,
                    GoverningRatio = gov,
                    RatioType = typ.ToString(CultureInfo.InvariantCulture),
                    GoverningCombo = govCombo,
                    ErrorSummary = errText,
                    WarningSummary = warnText,
                    HasDesignError = HasErrorText(errText)
                };
            }
            catch { }
        }

        return demand;
    }

    /// <summary>
    /// نیروی محوری فشاری و کششی ستون‌های فولادی را با ضریب Ω0 زلزله
    /// با ظرفیت فعلی مقطع‌ها کنترل می‌کند و برای هر ستون نسبت حاکم را
    /// برمی‌گرداند.
    /// </summary>
    public static Dictionary<string, Omega0ColumnRow> EvaluateOmega0Columns(
        ControlContext ctx, cSapModel sap,
        Dictionary<string, SteelFrameInfo> frames,
        Dictionary<string, SteelSection> catalog,
        double omega0, double dcLimit)
    {
        // Keyed by frame unique name; columns that are skipped get no row at all.
        var result = new Dictionary<string, Omega0ColumnRow>(StringComparer.OrdinalIgnoreCase);

        var columns = frames.Values
            .Where(f => f.Role == SteelMemberRole.Column)
            .ToList();
        // Only members whose role is Column are checked.
        if (columns.Count == 0) return result;

        // نیروها بر حسب N و طول‌ها بر حسب mm (تنش‌ها MPa).
        sap.SetPresentUnits(eUnits.N_mm_C);

        // These lists are filled by ClassifyLoadCases; a pattern is listed only if a load case has
        // the same name.
        var deadCases = new List<string>();
        var liveCases = new List<string>();
        var quakeCases = new List<string>();
        ClassifyLoadCases(sap, deadCases, liveCases, quakeCases);

        // Without a quake case there is no E term, so the check is skipped and output selection is
        // left untouched.
        if (quakeCases.Count == 0)
        {
            ctx.Log("   ℹ الگوی بار زلزله برای کنترل محوری Ω0 یافت نشد؛ این کنترل صرف‌نظر شد.");
            return result;
        }

        // Fy و E فولادی هر مصالح یک‌بار خوانده می‌شود
        var matFyCache = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var matEModCache = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        // Clearing the selection first means FrameForce returns only these dead, live and quake
        // cases and no combinations.
        sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
        foreach (var c in deadCases) sap.Results.Setup.SetCaseSelectedForOutput(c, true);
        foreach (var c in liveCases) sap.Results.Setup.SetCaseSelectedForOutput(c, true);
        foreach (var c in quakeCases) sap.Results.Setup.SetCaseSelectedForOutput(c, true);

        // Sets remove duplicate names so a case cannot be added twice to the dead or live sums.
        var hsDead = new HashSet<string>(deadCases, StringComparer.OrdinalIgnoreCase);
        var hsLive = new HashSet<string>(liveCases, StringComparer.OrdinalIgnoreCase);
        var hsQuake = new HashSet<string>(quakeCases, StringComparer.OrdinalIgnoreCase);

        foreach (var f in columns)
        {
            // Sections missing from the catalog or with zero area are skipped, since capacity
            // needs the area.
            if (!catalog.TryGetValue(f.Section, out SteelSection sec) || sec.Area <= 0) continue;

            int n = 0;
            string[] objs = null, elms = null, cases = null, stepTypes = null;
            double[] objSta = null, elmSta = null, stepNums = null;
            double[] p = null, v2 = null, v3 = null, t = null, m2 = null, m3 = null;

            // Returns one row per output station and per selected case for this frame object.
            int ret = sap.Results.FrameForce(f.UniqueName, eItemTypeElm.ObjectElm,
                ref n, ref objs, ref objSta, ref elms, ref elmSta, ref cases,
                ref stepTypes, ref stepNums, ref p, ref v2, ref v3, ref t, ref m2, ref m3);
            if (ret != 0 || n <= 0 || p == null || cases == null) continue;

            // Per case, the minimum and maximum axial force over all stations are kept; the sums
            // below treat negative values as compression.
            var minByCase = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var maxByCase = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            for (int r = 0; r < n; r++)
            {
                string cs = cases[r];
                if (string.IsNullOrEmpty(cs)) continue;
                double v = p[r];
                if (!minByCase.TryGetValue(cs, out double oldMin) || v < oldMin) minByCase[cs] = v;
                if (!maxByCase.TryGetValue(cs, out double oldMax) || v > oldMax) maxByCase[cs] = v;
            }

            // Dead minima and maxima are summed across all dead cases separately; for live cases
            // only negative minima add to the compression sum.
            double pDeadMin = 0d, pDeadMax = 0d, pLiveComp = 0d, pQuake = 0d;
            foreach (var cs in hsDead)
            {
                if (minByCase.TryGetValue(cs, out double dMin)) pDeadMin += dMin;
                if (maxByCase.TryGetValue(cs, out double dMax)) pDeadMax += dMax;
            }
            foreach (var cs in hsLive)
            {
                if (minByCase.TryGetValue(cs, out double lMin) && lMin < 0d) pLiveComp += lMin;
            }
            // The quake force is the largest absolute station value of any single quake case, not
            // a sum over cases; a case with no rows adds 0.
            foreach (var cs in hsQuake)
            {
                minByCase.TryGetValue(cs, out double qMin);
                maxByCase.TryGetValue(cs, out double qMax);
                double q = Math.Max(Math.Abs(qMin), Math.Abs(qMax));
                if (q > pQuake) pQuake = q;
            }

            // Below 1 N of quake force the column is skipped. Compression demand is
            // |1.2·min(0,Dmin) + 0.5·min(0,Lcomp)| + Ω0·E and tension is max(0, Ω0·E −
            // 0.9·|min(0,Dmax)|). With Dmin −400 kN, Lcomp −100 kN, E 150 kN and Ω0 3, compression
            // is 480 + 50 + 450 = 980 kN; with Dmax −380 kN, tension is 450 − 342 = 108 kN.
            if (pQuake < 1d) continue;

            // فشار طرح: 1.2D + 0.5L + Ω0·E
            double pComp = Math.Abs(1.2 * Math.Min(0d, pDeadMin) + 0.5 * Math.Min(0d, pLiveComp)) + omega0 * pQuake;
            // کشش طرح: Ω0·E − 0.9D
            double pTens = Math.Max(0d, omega0 * pQuake - 0.9 * Math.Abs(Math.Min(0d, pDeadMax)));

            // Fy and E come from the per-material caches, so each material is queried from the
            // model at most once per call.
            GetSteelMatProps(sap, sec.Material, matFyCache, matEModCache,
                out double fy, out double eMod);
            // LengthMm is used as the full buckling length with an effective length factor of 1.
            double phiPnComp = ComputeAiscCompressionCapacity(sec, f.LengthMm, fy, eMod);
            // Tension capacity is 0.9·Fy·A; MPa times mm² gives newtons, matching the force units.
            double phiPnTens = 0.9 * fy * sec.Area;

            // A zero compression capacity gives the fixed ratio 9.99, so the column fails at any
            // limit below that.
            double ratioComp = phiPnComp > 0d ? pComp / phiPnComp : 9.99;
            double ratioTens = phiPnTens > 0d ? pTens / phiPnTens : 0d;
            double ratio = Math.Max(ratioComp, ratioTens);
            // On equal ratios compression is reported as governing.
            bool compGoverns = ratioComp >= ratioTens;

            // Forces are stored in kN by dividing newtons by 1000; Passed allows 1e-6 above the
            // limit so rounding noise does not fail a column exactly at it.
            result[f.UniqueName] = new Omega0ColumnRow
            {
                UniqueName = f.UniqueName,
                Label = f.Label,
                Story = f.Story,
                Section = f.Section,
                PuOmegaKn = (compGoverns ? pComp : pTens) / 1000d,
                PhiPnKn = (compGoverns ? phiPnComp : phiPnTens) / 1000d,
                Ratio = ratio,
                Passed = ratio <= dcLimit + 1e-6
            };
        }

        // Clears the dead, live and quake output selection made above; the early returns before
        // the case selection never reach this call.
        LoadCaseSelection.SelectAllForOutput(ctx, sap);
        return result;
    }

    // =====================================================================
    //  مشخصات فولاد
    // =====================================================================
    private static double ComputeAiscCompressionCapacity(SteelSection sec, double lengthMm,
                                                         double fyMpa, double eMpa)
    {
        //【فصل E3 AISC 360-16】
        double r = sec.RMin;
        // With no radius of gyration or no length, buckling cannot be computed, so the yield
        // capacity 0.9·Fy·A is returned.
        if (r <= 0 || lengthMm <= 0) return 0.9 * fyMpa * sec.Area;

        // The slenderness uses the minimum radius, so buckling about the weak axis governs.
        double kl_r = lengthMm / r;

        // تنش کمانشی یولر الاستیک
        double fcr_eul = Math.PI * Math.PI * eMpa / (kl_r * kl_r);
        double fcr;

        // Fy/Fe at or below 2.25 uses the inelastic formula, otherwise 0.877·Fe. With Fy 240, E
        // 200000 and L/r 100, Fe = 9.87·200000/10000 ≈ 197 MPa, Fy/Fe ≈ 1.22 and Fcr ≈ 0.601·240 ≈
        // 144 MPa.
        if (fyMpa / fcr_eul <= 2.25)
            fcr = Math.Pow(0.658, fyMpa / fcr_eul) * fyMpa;
        else
            fcr = 0.877 * fcr_eul;

        // The compression resistance factor 0.9 is applied to Fcr·A, giving newtons.
        return 0.9 * fcr * sec.Area;
    }

    private static void GetSteelMatProps(cSapModel sap, string matName,
        Dictionary<string, double> fyCache, Dictionary<string, double> eCache,
        out double fyMpa, out double eMpa)
    {
        // These defaults are returned when the material name is empty and replace any value read
        // back as invalid.
        fyMpa = 240d;
        eMpa = 200000d;

        if (string.IsNullOrEmpty(matName)) return;
        // Both caches must hit; a miss leaves fyMpa zeroed by TryGetValue, but both outputs are
        // reassigned below.
        if (fyCache.TryGetValue(matName, out fyMpa) && eCache.TryGetValue(matName, out eMpa)) return;

        double fy = 0d, fu = 0d, eFy = 0d, eFu = 0d, strainHard = 0d, strainMax = 0d, strainRupture = 0d;
        int ssType = 0, ssHysType = 0;

        int ret1 = sap.PropMaterial.GetOSteel(matName, ref fy, ref fu, ref eFy, ref eFu,
            ref ssType, ref ssHysType, ref strainHard, ref strainMax, ref strainRupture, 0);
        // Fy at or below 50, or a failed call, falls back to 240 MPa.
        fyMpa = (ret1 == 0 && fy > 50) ? fy : 240d;

        double eMod = 0d, poisson = 0d, thermal = 0d, shearMod = 0d;
        int ret2 = sap.PropMaterial.GetMPIsotropic(matName, ref eMod, ref poisson, ref thermal, ref shearMod, 0);
        // An elastic modulus at or below 10000, or a failed call, falls back to 200000 MPa.
        eMpa = (ret2 == 0 && eMod > 10000d) ? eMod : 200000d;

        // The resolved values, defaults included, are cached, so a material whose query fails is
        // not asked again.
        fyCache[matName] = fyMpa;
        eCache[matName] = eMpa;
    }

    // =====================================================================
    //  الگوهای بار
    // =====================================================================
    private static void ClassifyLoadCases(cSapModel sap,
        List<string> dead, List<string> live, List<string> quake)
    {
        int n = 0;
        string[] names = null;

        int ret = sap.LoadPatterns.GetNameList(ref n, ref names);
        // On failure all three lists stay empty, which makes the caller skip the Ω0 check.
        if (ret != 0 || names == null) return;

        // فقط الگوهایی که حالت بار هم‌نام دارند
        int nc = 0;
        string[] caseNames = null;
        // Only patterns that also exist as load cases are kept, because FrameForce rows carry case
        // names, not pattern names.
        sap.LoadCases.GetNameList(ref nc, ref caseNames);
        var caseSet = new HashSet<string>(caseNames ?? new string[0], StringComparer.OrdinalIgnoreCase);

        foreach (var name in names)
        {
            if (string.IsNullOrEmpty(name) || !caseSet.Contains(name)) continue;

            eLoadPatternType pType = eLoadPatternType.Other;
            ret = sap.LoadPatterns.GetLoadType(name, ref pType);
            // A pattern whose type cannot be read is left out of every list.
            if (ret != 0) continue;

            // Other pattern types such as wind fall through and are ignored.
            switch (pType)
            {
                case eLoadPatternType.Dead:
                case eLoadPatternType.SuperDead:
                    dead.Add(name);
                    break;
                case eLoadPatternType.Live:
                case eLoadPatternType.ReduceLive:
                case eLoadPatternType.Rooflive:
                    live.Add(name);
                    break;
                case eLoadPatternType.Quake:
                    quake.Add(name);
                    break;
            }
        }
    }

    // =====================================================================
    //  توابع کمکی
    // =====================================================================
    private static int FindCol(string[] headers, params string[] names)
    {
        // The outer loop runs over headers, so the first matching header in table order wins, not
        // the first alias; a table with "Ratio" before "PMMRatio" maps the PMM ratio to "Ratio".
        for (int i = 0; i < headers.Length; i++)
        {
            string h = (headers[i] ?? "").Trim();
            foreach (var c in names)
            {
                if (string.Equals(h, c, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
        }
        return -1;
    }

    private static string Cell(string[] data, int rowBase, int col)
    {
        // A missing column (-1) or an index past the array end gives "", which callers read as
        // empty text or a zero ratio.
        if (col < 0 || rowBase + col >= data.Length) return "";
        return (data[rowBase + col] ?? "").Trim();
    }

    private static double ParseDouble(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return 0d;
        double v;
        // Parsing uses the invariant culture so a dot is the decimal sign; blank or unparsable
        // text becomes 0.
        return double.TryParse(s.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out v) ? v : 0d;
    }

    private static double SafeAt(double[] arr, int i)
    {
        // Out-of-range indices and null arrays give 0 instead of throwing.
        return (arr == null || i < 0 || i >= arr.Length) ? 0d : arr[i];
    }

    private static double MaxValid(params double[] vals)
    {
        // Starting at 0 means negative, NaN and infinite values are all ignored, and an
        // all-invalid set returns 0.
        double m = 0d;
        foreach (var v in vals)
            if (!double.IsNaN(v) && !double.IsInfinity(v) && v > m) m = v;
        return m;
    }

    private static bool HasErrorText(string text)
    {
        // Blank text and the listed all-clear words are not errors.
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim().ToUpperInvariant();
        if (t == "NO MESSAGES" || t == "OK" || t == "PASS" || t == "NONE" || t == "-")
            return false;
        // Any other text counts as an error only if it contains one of these markers; "O/S #3" is
        // flagged, while free text without them is not.
        return t.Contains("O/S") || t.Contains("ERR") || t.Contains("FAIL") ||
               t.Contains("EXCEED") || t.Contains("KL/R");
    }
}

// ========================================================================
//  مدل‌های داده
// ========================================================================
#region مدل‌ها

/// <summary>پارامترهای طراحی فولادی و بهینه‌سازی سازه</summary>
public class SteelPMMParameters
{
    /// <summary>
    /// Form values for iterations, D/C limit, Ω0 and section upgrading, with defaults set by the
    /// constructor.
    /// </summary>
    public int MaxIterations { get; set; }
    public double DCRatioLimit { get; set; }
    public bool CheckOmega0Columns { get; set; }
    public double Omega0 { get; set; }
    public bool AutoUpgrade { get; set; }
    public bool AllowNewSections { get; set; }
    public string SectionFamilyPreference { get; set; }
    public string ColumnDimensionCaps { get; set; }
    public bool UseAlignmentChartK { get; set; }
    public string FrameSwayType { get; set; }
    public string BaseSupportFixity { get; set; }
    public bool CheckCastellatedBeams { get; set; }
    public string CastellatedPrefix { get; set; }

    /// <summary>
    /// Derived on each read from the preference text; parsing belongs to SteelSizing.
    /// </summary>
    public SteelFamily PreferredFamily => SteelSizing.ParseFamilyPreference(SectionFamilyPreference);
    public bool IsSwayFrame
    {
        get
        {
            // Any text containing the first marker or "Non-Sway" means non-sway; everything else,
            // empty text included, counts as sway, so the default text gives true.
            var t = (FrameSwayType ?? "").Trim();
            if (t.IndexOf("مهارشده", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (t.IndexOf("Non-Sway", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return true;
        }
    }
    public double BaseSupportG
    {
        get
        {
            // Text with the first marker or the substring "10" gives G = 10, otherwise 1; "G=10"
            // gives 10 and the default "G=1.0" gives 1.
            var t = (BaseSupportFixity ?? "").Trim();
            if (t.IndexOf("مفصلی", StringComparison.OrdinalIgnoreCase) >= 0 ||
                t.IndexOf("10", StringComparison.OrdinalIgnoreCase) >= 0) return 10d;
            return 1d;
        }
    }

    /// <summary>
    /// These defaults match the fallback values FromForm passes to the context.
    /// </summary>
    public SteelPMMParameters()
    {
        MaxIterations = 3;
        DCRatioLimit = 1d;
        CheckOmega0Columns = true;
        Omega0 = 3d;
        AutoUpgrade = true;
        AllowNewSections = true;
        SectionFamilyPreference = "خودکار";
        ColumnDimensionCaps = "";
        UseAlignmentChartK = false;
        FrameSwayType = "مهارنشده (Sway)";
        BaseSupportFixity = "گیردار (G=1.0)";
        CheckCastellatedBeams = false;
        CastellatedPrefix = "CPE,CAST,LB";
    }

    /// <summary>پارامترها از فرم کنترل خوانده شود.</summary>
    public static SteelPMMParameters FromForm(ControlContext ctx)
    {
        // A NaN or sub-one entry is logged and replaced by a single iteration.
        double maxIt = ctx.GetNumber("MaxIterations", 3);
        bool itBadEntry = double.IsNaN(maxIt) || maxIt < 1;
        if (itBadEntry) ctx.Log("⚠ «حداکثر تکرار» کمتر از ۱ است؛ یک دور اجرا می‌شود.");

        double dcLimit = ctx.GetNumber("DCRatioLimit", 1.0);
        // A non-positive or NaN limit reverts to 1.0 without a log entry.
        if (double.IsNaN(dcLimit) || dcLimit <= 0) dcLimit = 1.0;

        double omega = ctx.GetNumber("Omega0", 3);
        // Ω0 below 1 or NaN reverts to 3.
        if (double.IsNaN(omega) || omega < 1) omega = 3;

        return new SteelPMMParameters
        {
            MaxIterations = itBadEntry ? 1 : (int)Math.Round(maxIt),
            DCRatioLimit = dcLimit,
            CheckOmega0Columns = ctx.GetBool("CheckOmega0Columns", true),
            Omega0 = omega,
            AutoUpgrade = ctx.GetBool("AutoUpgrade", true),
            AllowNewSections = ctx.GetBool("AllowNewSections", true),
            SectionFamilyPreference = ctx.GetText("SectionFamilyPreference", "خودکار"),
            ColumnDimensionCaps = ctx.GetText("ColumnDimensionCaps", ""),
            UseAlignmentChartK = ctx.GetBool("UseAlignmentChartK", false),
            FrameSwayType = ctx.GetText("FrameSwayType", "مهارنشده (Sway)"),
            BaseSupportFixity = ctx.GetText("BaseSupportFixity", "گیردار (G=1.0)"),
            CheckCastellatedBeams = ctx.GetBool("CheckCastellatedBeams", false),
            CastellatedPrefix = ctx.GetText("CastellatedPrefix", "CPE,CAST,LB")
        };
    }
}

/// <summary>ردیف نتیجهٔ کنترل عضو فولادی</summary>
public class SteelMemberCheckRow
{
    /// <summary>
    /// One row per member and criterion; NoValue marks a row with no usable ratio.
    /// </summary>
    public string UniqueName { get; set; }
    public string Label { get; set; }
    public string Story { get; set; }
    public SteelMemberRole Role { get; set; }
    public string DesignSection { get; set; }
    public string Criterion { get; set; }
    public double Ratio { get; set; }
    public double PMMRatio { get; set; }
    public double AxialRatio { get; set; }
    public double FlexureRatio { get; set; }
    public double ShearRatio { get; set; }
    public double Omega0Ratio { get; set; }
    public string GoverningCombo { get; set; }
    public string ErrorSummary { get; set; }
    public bool NoValue { get; set; }

    /// <summary>
    /// Roles other than column, beam and brace share the last label.
    /// </summary>
    public string RolePersian => Role == SteelMemberRole.Column ? "ستون" :
                                    Role == SteelMemberRole.Beam ? "تیر" :
                                    Role == SteelMemberRole.Brace ? "مهاربند" : "سایر";
    /// <summary>
    /// Shows a dash for NoValue or a non-finite ratio, otherwise three decimals in the invariant
    /// culture, so 0.87654 prints as "0.877".
    /// </summary>
    public string ValueText => NoValue || double.IsNaN(Ratio) || double.IsInfinity(Ratio) ? "—" :
                                  Ratio.ToString("F3", CultureInfo.InvariantCulture);
}

/// <summary>عضو فولادی ارتقایافته</summary>
public class UpgradedSteelMember
{
    /// <summary>
    /// Records a section change with its reason and the iteration in which it happened.
    /// </summary>
    public string UniqueName { get; set; }
    public string Label { get; set; }
    public string Story { get; set; }
    public SteelMemberRole Role { get; set; }
    public string OldSection { get; set; }
    public string NewSection { get; set; }
    public string Reason { get; set; }
    public int Iteration { get; set; }

    public string RolePersian => Role == SteelMemberRole.Column ? "ستون" :
                                    Role == SteelMemberRole.Beam ? "تیر" :
                                    Role == SteelMemberRole.Brace ? "مهاربند" : "سایر";
}

/// <summary>نتایج کنترل نیروی محوری ستون‌های فولادی با ضریب Ω0</summary>
public class Omega0ColumnRow
{
    /// <summary>
    /// One row per checked column; forces are in kN and Passed compares Ratio with the D/C limit.
    /// </summary>
    public string UniqueName { get; set; }
    public string Label { get; set; }
    public string Story { get; set; }
    public string Section { get; set; }
    public double PuOmegaKn { get; set; }
    public double PhiPnKn { get; set; }
    public double Ratio { get; set; }
    public bool Passed { get; set; }
}

#endregion
