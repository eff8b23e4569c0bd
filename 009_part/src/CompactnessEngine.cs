/*
 * Checks the local-buckling compactness and overall slenderness of steel frame members in an ETABS
 * model, using limits keyed to clauses of the national building regulations. ReadSteelMembers
 * lists the frame objects and keeps those whose section is in the given section map. It gives each
 * one a role from its geometry and, when analysis results exist, a compressive axial force from
 * the element-force tables. Evaluate then builds flange and web width-to-thickness checks for the
 * section's shape from E, Fy, Ry, the member role and the ductility mode, using the axial ratio Ca
 * for seismic web limits. It adds a length-over-minimum-radius check and a combined reason text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ETABSv1;

/// <summary>
/// موتور محاسبهٔ فشردگی و لاغری اعضای فولادی (مطابق مبحث دهم مقررات ملی ساختمان):
///   • بند ۱۰-۲-۲   – سازه/اعضای غیرلرزه‌ای
///   • بند ۱۰-۳-۲   – سازه/اعضای لرزه‌ای ویژه/متوسط (با λhd / λmd)
///   • بند ۱۰-۲-۴   – لاغری ستون/مهاربندی KL/r
/// </summary>
public static class CompactnessEngine
{
    /// <summary>ضریب مقاومت φc = 0.9.</summary>
    public const double PhiC = 0.9;

    #region خواندن اعضا و نیروهای محوری

    /// <summary>
    /// Returns one entry per frame object whose section name is a key of the section map; other
    /// frames are skipped without notice. Lengths and midpoints are in whatever units the model is
    /// set to, which the caller sets to N and mm beforehand.
    /// </summary>
    public static List<SteelMemberInfo> ReadSteelMembers(
        Etabs.Sdk.ControlContext ctx,
        cSapModel sap,
        Dictionary<string, SteelSectionInfo> sections,
        bool hasAnalysisResults)
    {
        var result = new List<SteelMemberInfo>();

        int nameCount = 0;
        string[] uniqueNames = null;
        // A failed name query or a null list gives an empty result rather than an exception.
        if (sap.FrameObj.GetNameList(ref nameCount, ref uniqueNames) != 0 || uniqueNames == null)
            return result;

        foreach (string uname in uniqueNames)
        {
            if (string.IsNullOrEmpty(uname)) continue;

            string propName = "";
            string propSelect = "";
            int retSec = sap.FrameObj.GetSection(uname, ref propName, ref propSelect);
            if (retSec != 0 || string.IsNullOrEmpty(propName)) continue;
            if (!sections.ContainsKey(propName)) continue;

            string pi = "", pj = "";
            double xi = 0, yi = 0, zi = 0, xj = 0, yj = 0, zj = 0;
            // If the end points cannot be read, all coordinates stay 0, so L is 0 and the member
            // falls through to Brace below.
            if (sap.FrameObj.GetPoints(uname, ref pi, ref pj) == 0)
            {
                sap.PointObj.GetCoordCartesian(pi, ref xi, ref yi, ref zi, "Global");
                sap.PointObj.GetCoordCartesian(pj, ref xj, ref yj, ref zj, "Global");
            }

            double dx = xj - xi, dy = yj - yi, dz = zj - zi;
            double L = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            double absDz = Math.Abs(dz);

            FrameRoleKind role;
            // Role comes only from how steep the member is. For example, dz = 3000 with a
            // horizontal run of 1000 gives L ≈ 3162, and 3000 > 0.7 × 3162 ≈ 2214, so it is a
            // Column. A member with |dz| below 0.15 L is a Beam, and every other member, including
            // zero length, is a Brace.
            if (L > 0.001 && absDz > 0.7 * L)
                role = FrameRoleKind.Column;
            else if (L > 0.001 && absDz < 0.15 * L)
                role = FrameRoleKind.Beam;
            else
                role = FrameRoleKind.Brace;

            string label = uname;
            string storyName = "";
            // Label and story fall back to the unique name and an empty string when the call
            // leaves them empty or null.
            sap.FrameObj.GetLabelFromName(uname, ref label, ref storyName);

            result.Add(new SteelMemberInfo
            {
                UniqueName = uname,
                Label = string.IsNullOrEmpty(label) ? uname : label,
                Story = storyName ?? "",
                Role = role,
                SectionName = propName,
                LengthMm = L,
                MidX = 0.5 * (xi + xj),
                MidY = 0.5 * (yi + yj),
                MidZ = 0.5 * (zi + zj),
                PuN = 0
            });
        }

        // Without results every PuN stays 0, which gives Ca = 0 in Evaluate.
        if (hasAnalysisResults && result.Count > 0)
        {
            PopulateAxialForces(ctx, sap, result);
        }

        return result;
    }

    /// <summary>
    /// Fills PuN with the largest compression found for each member across the column, brace and
    /// beam force tables, matched by unique name. Members missing from all three keep 0.
    /// </summary>
    private static void PopulateAxialForces(Etabs.Sdk.ControlContext ctx, cSapModel sap, List<SteelMemberInfo> members)
    {
        try
        {
            int numCombos = 0;
            string[] comboNames = null;
            // The strength design combinations are chosen for display before any table is read, so
            // the force tables report those combinations. If none are returned, the display
            // selection is left as it was.
            sap.DesignSteel.GetComboStrength(ref numCombos, ref comboNames);

            string[] noFilter = new string[0];
            if (comboNames != null && comboNames.Length > 0)
            {
                sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref noFilter);
                sap.DatabaseTables.SetLoadCombinationsSelectedForDisplay(ref comboNames);
            }

            // One map is shared by the three table reads, so a name appearing in more than one
            // table keeps the largest value over all of them. Name matching ignores case.
            var map = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            ReadMaxAxialFromTable(sap, "Element Forces - Columns", map);
            ReadMaxAxialFromTable(sap, "Element Forces - Braces", map);
            ReadMaxAxialFromTable(sap, "Element Forces - Beams", map);

            foreach (var m in members)
            {
                double pu;
                if (map.TryGetValue(m.UniqueName, out pu))
                {
                    m.PuN = pu;
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure here only logs a message, and the check goes on with the PuN values
            // already set (0 for the rest).
            ctx.Log("⚠ خواندن نیروی محوری Pu اعضا با خطا مواجه شد (Ca با ۰ محاسبه می\u200cشود): " + ex.Message);
        }
    }

    /// <summary>
    /// Updates the map in place with the maximum compressive P per UniqueName from one display
    /// table. A missing table, a non-zero return, no rows, or missing columns leaves the map
    /// untouched.
    /// </summary>
    private static void ReadMaxAxialFromTable(cSapModel sap, string tableName, Dictionary<string, double> puMap)
    {
        try
        {
            string[] fl = new string[0];
            string[] fields = null;
            int nf = 0, nr = 0;
            string[] data = null;

            int ret = sap.DatabaseTables.GetTableForDisplayArray(tableName, ref fl, "", ref nf, ref fields, ref nr, ref data);
            if (ret != 0 || nr == 0) return;

            // The data array is flat and row-major with f fields per row. For example, with f = 10
            // and idxP = 4, row 2's P is data[24].
            int f = fields.Length;
            int idxName = Array.FindIndex(fields, x => string.Equals(x, "UniqueName", StringComparison.OrdinalIgnoreCase));
            int idxP = Array.FindIndex(fields, x => string.Equals(x, "P", StringComparison.OrdinalIgnoreCase));
            if (idxName < 0 || idxP < 0) return;

            var inv = CultureInfo.InvariantCulture;
            for (int row = 0; row < nr; row++)
            {
                string name = data[row * f + idxName];
                if (string.IsNullOrEmpty(name)) continue;
                double p;
                // Values are parsed with the invariant culture, and rows whose P does not parse
                // are skipped.
                if (!double.TryParse(data[row * f + idxP], NumberStyles.Float, inv, out p)) continue;
                // Negative P is compression and is stored as its magnitude; tension becomes 0, so
                // a member only in tension ends with PuN = 0.
                double raw = p < 0 ? Math.Abs(p) : 0;  // فشار محوری (Pu مثبت مطلق)
                double cur;
                if (!puMap.TryGetValue(name, out cur) || raw > cur)
                    puMap[name] = raw;
            }
        }
        catch { }
    }

    #endregion

    #region بند ۱۰-۳-۲: پارامترهای λp / λr و بند ۱۰-۲-۲ رفتار غیرلرزه‌ای

    /// <summary>
    /// نسبت نیروی محوری Ca = Pu / (φc.Ry.Fy.A) (Pu مثبت).
    /// </summary>
    public static double ComputeCa(SteelSectionInfo s, double puN)
    {
        // A missing Ry takes the default of 1.2 used in Evaluate; the other values are raw. A zero
        // denominator gives Ca = 0. Example: Pu = 500000 N, Ry = 1.2, Fy = 240 and A = 5000 give a
        // denominator of 1296000 and Ca ≈ 0.386.
        double ry = (s.Ry > 0.0) ? s.Ry : 1.2;
        double denom = PhiC * ry * s.Fy * s.A;
        // The sign of Pu is dropped by the absolute value, so Ca is never negative.
        if (denom <= 1e-6) return 0.0;
        double ca = Math.Abs(puN) / denom;
        if (ca < 0) ca = 0;
        return ca;
    }

    /// <summary>حد لرزه‌ای جان (ردیف ۶ بند ۱۰-۳-۲) بر حسب Ca.</summary>
    public static double SeismicWebLimitCase6(double ca, CompactnessDuctilityMode mode, double rootSeismic)
    {
        // Below Ca = 0.113 the limit falls linearly with Ca, and above it a flatter line is
        // floored at 1.56 times rootSeismic. For example, with High, Ca = 0.05 gives 2.45 × 0.948
        // ≈ 2.32. With Moderate, Ca = 0.3 gives max(2.61 × 0.853, 1.56) ≈ 2.23. The High floor
        // governs once Ca exceeds about 0.815.
        if (mode == CompactnessDuctilityMode.High)
        {
            double endChecks = ca <= 0.113 ? 2.45 * (1.0 - 1.04 * ca) : Math.Max(2.26 * (1.0 - 0.38 * ca), 1.56);
            return endChecks * rootSeismic;
        }
        else
        {
            double endChecks = ca <= 0.113 ? 3.76 * (1.0 - 3.05 * ca) : Math.Max(2.61 * (1.0 - 0.49 * ca), 1.56);
            return endChecks * rootSeismic;
        }
    }

    #endregion

    #region محاسبهٔ نسبت‌ها و تصمیم‌گیری

    /// <summary>
    /// برای یک عضو، تمامی نسبت‌های عرض به ضخامت و لاغری را حساب کرده و قبول/رد تصمیم می‌گیرد.
    /// </summary>
    public static MemberCompactnessResult Evaluate(SteelMemberInfo member, SteelSectionInfo s, CompactnessParameters p)
    {
        // Builds one result per member. Each shape adds its checks in a fixed order (flange then
        // web, or a single wall or leg check), and the pass flags and reason text are derived from
        // that list afterwards.
        var r = new MemberCompactnessResult { Member = member, Section = s };
        r.Ca = ComputeCa(s, member.PuN);

        // Out-of-range material values fall back to defaults: E to 200000 and Fy to 235 (N/mm²
        // under the caller's units), Ry to 1.2. With these defaults, rootNormal = √(200000/235) ≈
        // 29.17 and rootSeismic = √(200000/282) ≈ 26.63.
        double E = (s.E > 1000.0) ? s.E : 200000.0;
        double Fy = (s.Fy > 1.0) ? s.Fy : 235.0;
        double Ry = (s.Ry > 0.0) ? s.Ry : 1.2;

        double rootNormal = Math.Sqrt(E / Fy);
        double rootSeismic = Math.Sqrt(E / (Ry * Fy));

        // Any mode other than Ordinary uses the seismic limits. High picks the tighter coefficient
        // and Moderate the looser one.
        bool isSeismic = (p.DuctilityMode != CompactnessDuctilityMode.Ordinary);
        bool isHigh = (p.DuctilityMode == CompactnessDuctilityMode.High);

        // ---------- بال ----------
        switch (s.Shape)
        {
        case SteelShapeKind.I:
        case SteelShapeKind.Channel:
        case SteelShapeKind.DoubleChannel:
            {
                double halfB = (s.Shape == SteelShapeKind.I) ? 0.5 * s.Bf : s.Bf;
                // A thickness near zero gives a ratio of 999 instead of dividing by zero.
                double flangeRatio = (s.Tf > 1e-6) ? halfB / s.Tf : 999.0;

                double lamP_Normal_flange = 0.38 * rootNormal;
                double lamR_Normal_flange = (member.Role == FrameRoleKind.Column) ? 1.00 * rootNormal : 0.56 * rootNormal;
                double lamHd_Seismic_flange = isSeismic ? (isHigh ? 0.30 : 0.38) * rootSeismic : double.NaN;
                // In seismic mode the governing limit is the smaller of the seismic limit and the
                // ordinary λp. Example with the defaults in High mode: min(0.30 × 26.63 ≈ 7.99,
                // 0.38 × 29.17 ≈ 11.08) = 7.99. Outside seismic mode, columns are held to λp and
                // every other role to λr.
                double lamP_Active_flange = isSeismic ? Math.Min(lamHd_Seismic_flange, lamP_Normal_flange) :
                    ((member.Role == FrameRoleKind.Column) ? lamP_Normal_flange : lamR_Normal_flange);

                r.Checks.Add(new LocalBucklingCheck
                {
                    Element = "بال (b/t)",
                    Ratio = flangeRatio,
                    LambdaP = lamP_Normal_flange,
                    LambdaR = lamR_Normal_flange,
                    SeismicLimit = lamHd_Seismic_flange,
                    ActiveLimit = lamP_Active_flange,
                    Clause = isSeismic ? "بند ۱۰-۳-۲ (ردیف ۱)" : "بند ۱۰-۲-۲"
                });
            }

            // ---------- جان (ردیف ۶ با Ca و ردیف ۴ مهاربند) ----------
            {
                double webRatio = (s.Tw > 1e-6) ? s.WebH / s.Tw : 999.0;

                double lamP_Normal_web = 3.76 * rootNormal;
                double lamR_Normal_web = (member.Role == FrameRoleKind.Column) ? 5.70 * rootNormal : 1.49 * rootNormal;

                double seisWebLimit = double.NaN;
                // Braces get a fixed web limit, and all other roles get the Ca-dependent limit, so
                // for beams and columns the web check depends on the axial force read earlier.
                if (isSeismic)
                {
                    if (member.Role == FrameRoleKind.Brace)
                        seisWebLimit = 1.49 * rootSeismic;
                    else
                        seisWebLimit = SeismicWebLimitCase6(r.Ca, p.DuctilityMode, rootSeismic);
                }

                double activeWebLimit = isSeismic ? seisWebLimit :
                    ((member.Role == FrameRoleKind.Column) ? lamP_Normal_web : lamR_Normal_web);

                r.Checks.Add(new LocalBucklingCheck
                {
                    Element = "جان (h/tw)",
                    Ratio = webRatio,
                    LambdaP = lamP_Normal_web,
                    LambdaR = lamR_Normal_web,
                    SeismicLimit = seisWebLimit,
                    ActiveLimit = activeWebLimit,
                    Clause = isSeismic ? (member.Role == FrameRoleKind.Brace ? "بند ۱۰-۳-۲ (ردیف ۴)" : "بند ۱۰-۳-۲ (ردیف ۶ با Ca)") : "بند ۱۰-۲-۲"
                });
            }
            break;

        case SteelShapeKind.Box:
            {
                // Box flange width comes from BoxFlangeB, not Bf.
                double flangeB = s.BoxFlangeB;
                double webH = s.WebH;
                double flangeRatio = (s.Tf > 1e-6) ? flangeB / s.Tf : 999.0;
                double webRatio = (s.Tw > 1e-6) ? webH / s.Tw : 999.0;

                double lamP_Normal_flange = 1.12 * rootNormal;
                double lamR_Normal_flange = 1.40 * rootNormal;
                // The seismic box-flange coefficient depends on both role and level: braces use
                // 0.65 (High) or 0.76 (Moderate), and other roles 0.55 or 1.00. The seismic value
                // is the active limit directly, with no minimum against λp.
                double lamHd_Seismic_flange = isSeismic ? ((member.Role == FrameRoleKind.Brace) ? (isHigh ? 0.65 : 0.76) * rootSeismic : (isHigh ? 0.55 : 1.00) * rootSeismic) : double.NaN;
                double lamP_Active_flange = isSeismic ? lamHd_Seismic_flange :
                    ((member.Role == FrameRoleKind.Column) ? lamP_Normal_flange : lamR_Normal_flange);

                r.Checks.Add(new LocalBucklingCheck
                {
                    Element = "بال قوطی (b/t)",
                    Ratio = flangeRatio,
                    LambdaP = lamP_Normal_flange,
                    LambdaR = lamR_Normal_flange,
                    SeismicLimit = lamHd_Seismic_flange,
                    ActiveLimit = lamP_Active_flange,
                    Clause = isSeismic ? (member.Role == FrameRoleKind.Brace ? "بند ۱۰-۳-۲ (ردیف ۳)" : "بند ۱۰-۳-۲ (ردیف ۵)") : "بند ۱۰-۲-۲"
                });

                double lamP_Normal_web = 2.42 * rootNormal;
                double lamR_Normal_web = (member.Role == FrameRoleKind.Column) ? 5.70 * rootNormal : 1.40 * rootNormal;

                double seisWebLimit = double.NaN;
                if (isSeismic)
                {
                    // A box brace uses the same coefficient for its webs as for its flanges.
                    if (member.Role == FrameRoleKind.Brace)
                        seisWebLimit = (isHigh ? 0.65 : 0.76) * rootSeismic;
                    else
                        seisWebLimit = SeismicWebLimitCase6(r.Ca, p.DuctilityMode, rootSeismic);
                }

                double activeWebLimit = isSeismic ? seisWebLimit :
                    ((member.Role == FrameRoleKind.Column) ? lamP_Normal_web : lamR_Normal_web);

                r.Checks.Add(new LocalBucklingCheck
                {
                    Element = "جان قوطی (h/tw)",
                    Ratio = webRatio,
                    LambdaP = lamP_Normal_web,
                    LambdaR = lamR_Normal_web,
                    SeismicLimit = seisWebLimit,
                    ActiveLimit = activeWebLimit,
                    Clause = isSeismic ? (member.Role == FrameRoleKind.Brace ? "بند ۱۰-۳-۲ (ردیف ۳)" : "بند ۱۰-۳-۲ (ردیف ۶ با Ca)") : "بند ۱۰-۲-۲"
                });
            }
            break;

        case SteelShapeKind.Pipe:
            {
                // For pipes the ratio is diameter over wall thickness Tw.
                double pipeRatio = (s.Tw > 1e-6) ? s.D / s.Tw : 999.0;

                // Pipe limits scale with E/Fy itself, not its square root. With the defaults, λp =
                // 0.07 × 851 ≈ 59.6.
                double lamP_Normal = 0.07 * (E / Fy);
                double lamR_Normal = (member.Role == FrameRoleKind.Column) ? 0.31 * (E / Fy) : 0.11 * (E / Fy);

                double seisLimit = double.NaN;
                if (isSeismic)
                {
                    // Despite its name this is the plain ratio E/(Ry·Fy), about 709 with the
                    // defaults, so a High brace limit is 0.053 × 709 ≈ 37.6.
                    double rootSeisFy = E / (Ry * Fy);
                    if (member.Role == FrameRoleKind.Brace)
                        seisLimit = (isHigh ? 0.053 : 0.062) * rootSeisFy;
                    else
                        seisLimit = (isHigh ? 0.038 : 0.070) * rootSeisFy;
                }

                double activeLimit = isSeismic ? seisLimit :
                    ((member.Role == FrameRoleKind.Column) ? lamP_Normal : lamR_Normal);

                r.Checks.Add(new LocalBucklingCheck
                {
                    Element = "دیواره لوله (D/t)",
                    Ratio = pipeRatio,
                    LambdaP = lamP_Normal,
                    LambdaR = lamR_Normal,
                    SeismicLimit = seisLimit,
                    ActiveLimit = activeLimit,
                    Clause = isSeismic ? (member.Role == FrameRoleKind.Brace ? "بند ۱۰-۳-۲ (ردیف ۱۱)" : "بند ۱۰-۳-۲ (ردیف ۱۰)") : "بند ۱۰-۲-۲"
                });
            }
            break;

        case SteelShapeKind.Angle:
        case SteelShapeKind.DoubleAngle:
        case SteelShapeKind.Tee:
            {
                // Angles, double angles and tees use a single leg check of Bf over Tf.
                double legRatio = (s.Tf > 1e-6) ? s.Bf / s.Tf : 999.0;

                double lamP_Normal = 0.45 * rootNormal;
                double lamHd_Seismic = isSeismic ? (isHigh ? 0.30 : 0.38) * rootSeismic : double.NaN;
                // Only one ordinary limit is computed here, so λr is reported as equal to λp.
                double activeLeg = isSeismic ? lamHd_Seismic : lamP_Normal;

                r.Checks.Add(new LocalBucklingCheck
                {
                    Element = "ساق (b/t)",
                    Ratio = legRatio,
                    LambdaP = lamP_Normal,
                    LambdaR = lamP_Normal,
                    SeismicLimit = lamHd_Seismic,
                    ActiveLimit = activeLeg,
                    Clause = isSeismic ? "بند ۱۰-۳-۲ (ردیف ۱)" : "بند ۱۰-۲-۲"
                });
            }
            break;
        }

        // Compactness passes only when every check in the list passes. A shape not handled by the
        // switch adds no checks, and All over an empty list gives true.
        r.CompactnessPassed = r.Checks.All(c => c.Passed);

        // ---------- بند ۱۰-۲-۴: حداکثر لاغری ----------
        r.SlendernessApplicable = (member.Role == FrameRoleKind.Column || member.Role == FrameRoleKind.Brace);
        r.SlendernessLimit = p.MaxBraceSlenderness;
        // A zero radius or zero length skips the ratio and counts as passing with a slenderness of
        // 0.
        if (r.SlendernessApplicable && s.RMin > 1e-6 && member.LengthMm > 0.0)
        {
            r.Slenderness = member.LengthMm / s.RMin;
            // The small tolerance keeps a ratio equal to the limit from failing through rounding.
            r.SlendernessPassed = (r.Slenderness <= r.SlendernessLimit + 1e-9);
        }
        else
        {
            r.Slenderness = 0.0;
            r.SlendernessPassed = true;
        }

        // ---------- دلیل غالب ----------
        var reasons = new List<string>();
        // Each failing check adds its ratio and active limit to one decimal place, formatted with
        // the invariant culture. A failing slenderness adds its ratio and the limit, the limit
        // with no decimals.
        foreach (var c in r.Checks)
            if (!c.Passed) reasons.Add(c.Element + ": " + c.Ratio.ToString("F1", CultureInfo.InvariantCulture) + " > " + c.ActiveLimit.ToString("F1", CultureInfo.InvariantCulture));
        if (r.SlendernessApplicable && !r.SlendernessPassed)
            reasons.Add("لاغری KL/r: " + r.Slenderness.ToString("F1", CultureInfo.InvariantCulture) + " > " + r.SlendernessLimit.ToString("F0", CultureInfo.InvariantCulture));

        // With no failures the reason is the accepted text; otherwise the failures are joined with
        // " | " in check order.
        r.GoverningReason = reasons.Count == 0 ? "قبول" : string.Join(" | ", reasons);

        return r;
    }

    #endregion
}
