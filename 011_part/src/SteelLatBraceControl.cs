/*
 * Checks every steel moment-frame beam in the open ETABS model against the maximum unbraced
 * length, then computes the brace strength and stiffness demand and the protected-zone length for
 * each one. Run reads form settings and switches the model to N-mm units. It then asks
 * LatBraceEngine for section and material properties, then for the near-horizontal steel beams,
 * and passes both to EvaluateAllBeams. Beams that frame into one another are found from end points
 * that lie on another beam's plan line. The sorted results feed a result table with notes, a set
 * of summary values, and the formatted report built by LatBraceReport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

// ════════════════════════════════════════════════════════════════════════════
//  Steel Lateral Bracing & Protected Zone Control (Beams in Moment Frames)
//  -----------------------------------------------------------------------
//  بر اساس مبحث دهم مقررات ملی ساختمان (ویرایش ۱۴۰۲) و
//  استاندارد ANSI/AISC 341-16 (بند D1.2b) و فصل ۱۰ (۱۰-۳)
//
//  1. کنترل حداکثر طول مهارنشده مجاز تیر در قاب خمشی فولادی (Lb,max)
//     - قاب خمشی ویژه (SMF):     Lb,max = 0.086 × ry × E / Fy
//     - قاب خمشی متوسط (IMF):    Lb,max = 0.170 × ry × E / Fy
//  2. محاسبه طول واقعی مهار جانبی بین نقاط تلاقی با تیرهای فرعی عمود
//  3. محاسبه نیروی مورد نیاز مهار جانبی در ناحیه تشکیل مفصل پلاستیک (Pbr، βbr)
//     - Pbr   = 0.06 × Mr / ho
//     - βbr   = 10 × Mr / (φ × Lb × ho)
//     - Mr    = Ry × Fy × Zx ,  ho = d - tf
//  4. محاسبه طول منطقه حفاظت‌شده (Protected Zone ≈ 1.5 × db از بر ستون)
//  ────────────────────────────────────────────────────────────────────────────

public class SteelLatBraceControl : IControl
{
    public ControlResult Run(ControlContext ctx)
    {
        // Settings are read before the try block, so an exception thrown while reading the form is
        // not caught by the handler below.
        var settings = LatBraceSettings.FromForm(ctx);
        try
        {
            ctx.Log("🔵 شروع کنترل مهار جانبی تیرها و منطقه حفاظت‌شده (مبحث ۱۰ بند ۱۰-۳-۳-۲-۷ و ۱۰-۳-۲-۶)");
            ctx.Log($"📋 نوع قاب: {settings.FrameType} | مهار بال فوقانی توسط دال: {(settings.SlabProvidesTopBrace ? "بله" : "خیر")}");

            // ReadSections and ReadSteelBeams set N-mm units again themselves, so the lengths,
            // stresses and section moduli they return are all in mm and N/mm².
            var sap = (cSapModel)ctx.Etabs.SapModel;
            sap.SetPresentUnits(eUnits.N_mm_C);

            var sections = LatBraceEngine.ReadSections(sap);
            var beams = LatBraceEngine.ReadSteelBeams(sap, sections);
            if (beams.Count == 0)
                return ControlResult.Failed("هیچ تیر فولادی در مدل یافت نشد.");

            var results = LatBraceEngine.EvaluateAllBeams(beams, sections, settings);
            // This can be empty even when steel beams exist: EvaluateAllBeams drops beams released
            // at both ends and sections with no positive ry or Fy.
            if (results.Count == 0)
                return ControlResult.Failed("هیچ تیر قاب خمشی (با اتصال گیردار) در مدل یافت نشد.");

            int nWarn = results.Count(r => !r.MeetsLbLimit);
            // DefaultIfEmpty only guards Max; results is already known to be non-empty here.
            double maxPbr = results.Select(r => r.PbrKn).DefaultIfEmpty(0).Max();
            double maxBr = results.Select(r => r.BetaBrKnPerMm).DefaultIfEmpty(0).Max();

            ctx.Log($"📊 تعداد تیرهای خمشی بررسی‌شده: {results.Count} | نیازمند مهار جانبی اضافی: {nWarn}");
            ctx.Log($"📐 بیشینه نیروی مهار Pbr = {maxPbr:F1} kN | بیشینه سختی βbr = {maxBr:F2} kN/mm");

            // The status is Ok even when beams fail the limit; the failures are reported only
            // through the message text, the count and the notes column.
            var output = ControlResult.Ok(nWarn == 0
                ? $"همه {results.Count} تیر قاب خمشی فاصله مجاز مهار جانبی (Lb,max) را برآورده می‌کنند."
                : $"{nWarn} تیر از {results.Count} تیر قاب خمشی نیازمند مهار جانبی میانی است (Pbr تا {maxPbr:F1} kN).");

            var summaryTable = new ResultTable("نتایج مهار جانبی و منطقه حفاظت‌شده تیرهای قاب خمشی",
                "طبقه", "تیر", "مقطع", "دهانه (m)", "Lb واقعی (m)", "Lb,max (m)", "تعداد مهار اضافی",
                "Pbr (kN)", "βbr (kN/mm)", "منطقه حفاظت‌شده (mm)", "توضیحات");
            // Rows follow the order set by EvaluateAllBeams, so failing beams come first and the
            // worst Lb/Lb,max ratio leads. Unlike the report table, this table keeps every row and
            // the note column.
            foreach (var r in results)
            {
                summaryTable.AddRow(
                    r.Story ?? "—", r.UniqueName ?? "—", r.SectionName ?? "—",
                    (r.SpanMm / 1000).ToString("F2"),
                    (r.ActualLbMm / 1000).ToString("F2"),
                    (r.MaxLbMm / 1000).ToString("F2"),
                    r.AdditionalBracesNeeded.ToString(),
                    r.PbrKn.ToString("F1"),
                    r.BetaBrKnPerMm.ToString("F2"),
                    r.ProtectedZoneMm.ToString("F0"),
                    r.BraceNote ?? "—");
            }
            output.AddTable(summaryTable);

            output.Set("TotalBeams", results.Count);
            output.Set("BeamsNeedingBraces", nWarn);
            output.Set("MaxPbrKn", System.Math.Round(maxPbr, 2));
            output.Set("MaxBetaKnPerMm", System.Math.Round(maxBr, 3));
            // Always zero, because this control reads geometry and properties and starts no
            // analysis.
            output.Set("AnalysesRun", 0);

            LatBraceReport.Build(output, settings, results);
            return output;
        }
        catch (Exception ex)
        {
            ctx.Log("❌ خطا در کنترل مهار جانبی تیرها: " + ex.Message);
            return ControlResult.Failed("خطا در کنترل مهار جانبی تیرها: " + ex.Message);
        }
    }
}

/// <summary>
/// Section and material data for one frame section, all in N and mm. A section that is neither an
/// I-shape nor a tube keeps Depth, Width and Tf at zero.
/// </summary>
public class BeamSectionProps
{
    public string Name;
    public string Material;
    public bool   IsSteel;
    public double Depth;
    public double Width;
    public double Tf;
    public double RyRad;
    public double Z33;
    public double Fy;
    public double RyMat;
    public double E;
}

public class BeamMember
{
    public string UniqueName;
    public string SectionName;
    public string Story;
    public double X1, Y1, Z1;
    public double X2, Y2, Z2;
    public double Length;
    public bool   ReleaseStart;
    public bool   ReleaseEnd;
    /// <summary>
    /// A beam counts as a moment beam when at least one end keeps the sixth release flag (R3)
    /// fixed. Only a beam pinned at both ends is excluded. When GetReleases fails, both flags stay
    /// false and the beam counts as moment-connected.
    /// </summary>
    public bool   IsMomentBeam => !ReleaseStart || !ReleaseEnd;
}

public class BeamLatBraceResult
{
    public string UniqueName;
    public string Story;
    public string SectionName;
    public double SpanMm;
    public double ActualLbMm;
    public double MaxLbMm;
    public int    ExistingBracePoints;
    public int    RequiredTotalBraces;
    public int    AdditionalBracesNeeded;
    public double PbrKn;
    public double BetaBrKnPerMm;
    public double ProtectedZoneMm;
    public bool   MeetsLbLimit;
    public string BraceNote;
}

public static class LatBraceEngine
{
    /// <summary>
    /// Picks an Ry from the material name when the model gives none. The name is uppercased and
    /// spaces, hyphens and underscores are removed, so "St-37" and "ST 37" both match ST37. The
    /// first matching grade wins, and blank or unknown names get 1.2.
    /// </summary>
    public static double ResolveRy(string matName)
    {
        if (string.IsNullOrWhiteSpace(matName)) return 1.2;
        var grade = matName.ToUpperInvariant().Replace(" ", "").Replace("-", "").Replace("_", "");
        if (grade.Contains("ST37") || grade.Contains("S235")) return 1.20;
        if (grade.Contains("ST52") || grade.Contains("S355")) return 1.15;
        if (grade.Contains("A36")) return 1.50;
        if (grade.Contains("A992") || grade.Contains("A572")) return 1.10;
        return 1.20;
    }

    /// <summary>
    /// Builds a case-insensitive map from section name to properties for every frame section in the
    /// model. Material lookups (steel type, Fy, Ry, E) go through four caches keyed by material
    /// name, so each material is queried once even when many sections share it.
    /// </summary>
    public static Dictionary<string, BeamSectionProps> ReadSections(cSapModel sap)
    {
        var result = new Dictionary<string, BeamSectionProps>(StringComparer.OrdinalIgnoreCase);
        sap.SetPresentUnits(eUnits.N_mm_C);

        var isSteelCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var fyCache = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var ryMatCache = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var eCache = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        int n = 0; string[] names = null;
        // A failed name-list call returns an empty map. ReadSteelBeams then finds no steel
        // sections and Run reports that there are no steel beams.
        if (sap.PropFrame.GetNameList(ref n, ref names, default(eFramePropType)) != 0 || n <= 0 || names == null)
            return result;

        for (int i = 0; i < n; i++)
        {
            var sName = names[i];
            if (string.IsNullOrWhiteSpace(sName)) continue;

            var prop = new BeamSectionProps { Name = sName, E = 200000.0 };

            string f = "", fn = "", mat = "", col = "";
            double t3 = 0, t2 = 0, tf = 0, tw = 0, ang = 0, area = 0;
            int color = 0;

            // Dimensions come from the I-section call first and the tube call second. Any other
            // shape keeps zero depth and flange thickness, which later makes ho fall to its 50 mm
            // floor and the protected zone zero.
            if (sap.PropFrame.GetISection(sName, ref f, ref mat, ref t3, ref t2, ref tf, ref tw, ref ang, ref area, ref color, ref fn, ref col) == 0)
            { prop.Depth = t3; prop.Width = t2; prop.Tf = tf; }
            else if (sap.PropFrame.GetTube(sName, ref f, ref mat, ref t3, ref t2, ref tf, ref tw, ref color, ref fn, ref col) == 0)
            { prop.Depth = t3; prop.Width = t2; prop.Tf = tf; }

            double aArea = 0, avy = 0, avz = 0, aTor = 0, aI22 = 0, aI33 = 0;
            double aS22 = 0, aS33 = 0, aZ22 = 0, aZ33 = 0, aR22 = 0, aR33 = 0;

            if (sap.PropFrame.GetSectProps(sName, ref aArea, ref avy, ref avz, ref aTor, ref aI22, ref aI33, ref aS22, ref aS33, ref aZ22, ref aZ33, ref aR22, ref aR33) == 0)
            {
                prop.RyRad = aR22;
                prop.Z33 = aZ33;
                // When the model gives no radius of gyration about axis 2, it is rebuilt as
                // sqrt(I22/A). For example, I22 = 4.0e6 mm⁴ and A = 2500 mm² give ry = 40 mm.
                if (prop.RyRad <= 0 && aArea > 0 && aI22 > 0)
                    prop.RyRad = System.Math.Sqrt(aI22 / aArea);
            }

            // Section calls can return a blank material name, so the material assigned to the
            // section is asked for directly.
            if (string.IsNullOrWhiteSpace(mat)) sap.PropFrame.GetMaterial(sName, ref mat);
            prop.Material = mat ?? "";

            bool isSteel = false;
            // These defaults stay in place when the section has no material name. Such a section
            // is then treated as non-steel and skipped by ReadSteelBeams.
            double fy = 240, ryMat = 1.2, eMat = 200000;
            if (!string.IsNullOrWhiteSpace(prop.Material))
            {
                if (!isSteelCache.TryGetValue(prop.Material, out isSteel))
                {
                    eMatType t = eMatType.NoDesign; int matColor = 0; string matNotes = "", matGuid = "";
                    if (sap.PropMaterial.GetMaterial(prop.Material, ref t, ref matColor, ref matNotes, ref matGuid) == 0)
                        isSteel = (t == eMatType.Steel);
                    // The steel flag is cached even when GetMaterial fails. In that case the
                    // material stays non-steel for every later section that uses it.
                    isSteelCache[prop.Material] = isSteel;

                    double fyVal = 240, fuVal = 370, ratio = 0;
                    double ehl = 0, ehu = 0, gh = 0, th = 0, fs = 0; int iny = 0, inyc = 0;
                    if (sap.PropMaterial.GetOSteel_1(prop.Material, ref fyVal, ref fuVal, ref ratio, ref ehl, ref iny, ref inyc, ref ehu, ref gh, ref th, ref fs, 0) == 0)
                    {
                        // The third output is accepted as an Ry multiple only when its quotient by
                        // Fy lies between 1.05 and 1.6. For example, Fy = 240 and a value of 276
                        // give Ry = 1.15. Otherwise, or when Fy is 50 or less, Ry falls back to
                        // the name lookup.
                        if (fyVal > 50) { fy = fyVal; ryMat = (ratio > fyVal && ratio / fyVal >= 1.05 && ratio / fyVal <= 1.6) ? ratio / fyVal : ResolveRy(prop.Material); }
                        else ryMat = ResolveRy(prop.Material);
                    }
                    else ryMat = ResolveRy(prop.Material);

                    double eVal = 0, uVal = 0, aTh = 0, gVal = 0;
                    // E replaces the 200000 default only when the returned value exceeds 10000
                    // N/mm².
                    if (sap.PropMaterial.GetMPIsotropic(prop.Material, ref eVal, ref uVal, ref aTh, ref gVal, 0) == 0)
                        if (eVal > 10000) eMat = eVal;

                    fyCache[prop.Material] = fy;
                    ryMatCache[prop.Material] = ryMat;
                    eCache[prop.Material] = eMat;
                }
                else
                {
                    // A material already seen in the steel cache has always had all three value
                    // caches filled in the same pass, so these lookups cannot miss.
                    fy = fyCache[prop.Material];
                    ryMat = ryMatCache[prop.Material];
                    eMat = eCache[prop.Material];
                }
            }

            prop.IsSteel = isSteel;
            prop.Fy = fy;
            prop.RyMat = ryMat;
            prop.E = eMat;

            result[sName] = prop;
        }

        return result;
    }

    /// <summary>
    /// Returns near-horizontal steel frames with their global end coordinates, length and
    /// end-moment releases. The list also includes beams pinned at both ends, because they still
    /// serve as brace points for other beams.
    /// </summary>
    public static List<BeamMember> ReadSteelBeams(cSapModel sap, Dictionary<string, BeamSectionProps> sections)
    {
        var list = new List<BeamMember>();
        sap.SetPresentUnits(eUnits.N_mm_C);

        int n = 0;
        string[] name = null, prop = null, story = null;
        string[] pt1 = null, pt2 = null;
        double[] x1 = null, y1 = null, z1 = null;
        double[] x2 = null, y2 = null, z2 = null;
        double[] angle = null;
        double[] off1x = null, off2x = null, off1y = null, off2y = null, off1z = null, off2z = null;
        int[] cardinal = null;

        if (sap.FrameObj.GetAllFrames(ref n, ref name, ref prop, ref story,
            ref pt1, ref pt2, ref x1, ref y1, ref z1, ref x2, ref y2, ref z2, ref angle,
            ref off1x, ref off2x, ref off1y, ref off2y, ref off1z, ref off2z, ref cardinal, "Global") != 0 || n <= 0)
            return list;

        for (int i = 0; i < n; i++)
        {
            // Frames whose section is missing from the map or is not steel are skipped. This is
            // what makes the later sections[...] lookup in EvaluateAllBeams safe.
            if (!sections.TryGetValue(prop[i], out var sps) || !sps.IsSteel) continue;

            double dx = x2[i] - x1[i], dy = y2[i] - y1[i], dz = z2[i] - z1[i];
            double len = System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // Frames shorter than 300 mm are ignored, and so are frames whose vertical rise is 15%
            // of their length or more, which leaves out columns and steep braces. For example, a
            // 4000 mm member rising 600 mm is dropped.
            if (len < 300.0) continue;
            if (System.Math.Abs(dz) >= 0.15 * len) continue;

            var m = new BeamMember
            {
                UniqueName = name[i],
                SectionName = prop[i],
                Story = story[i],
                X1 = x1[i], Y1 = y1[i], Z1 = z1[i],
                X2 = x2[i], Y2 = y2[i], Z2 = z2[i],
                Length = len
            };

            bool[] rls1 = null, rls2 = null;
            double[] t1s = null, t2e = null;
            if (sap.FrameObj.GetReleases(name[i], ref rls1, ref rls2, ref t1s, ref t2e) == 0 && rls1 != null && rls1.Length >= 6 && rls2 != null && rls2.Length >= 6)
            {
                m.ReleaseStart = rls1[5];
                m.ReleaseEnd = rls2[5];
            }

            list.Add(m);
        }

        return list;
    }

    /// <summary>
    /// For each moment beam, the brace points are found on the beam, then the longest unbraced
    /// segment is checked against Lb,max and the brace demand is computed. The factor is 0.086 for
    /// SMF and 0.170 otherwise.
    /// </summary>
    public static List<BeamLatBraceResult> EvaluateAllBeams(List<BeamMember> allBeams, Dictionary<string, BeamSectionProps> sections, LatBraceSettings settings)
    {
        var results = new List<BeamLatBraceResult>();
        var targetBeams = allBeams.Where(b => b.IsMomentBeam).ToList();
        double factor = settings.IsSMF ? 0.086 : 0.170;

        foreach (var mb in targetBeams)
        {
            // The key always exists, because ReadSteelBeams only keeps beams whose section is in
            // this map.
            var props = sections[mb.SectionName];
            if (props.RyRad <= 0 || props.Fy <= 0) continue;

            // For example, ry = 40 mm, E = 200000 and Fy = 240 under SMF give 0.086 × 40 × 200000
            // / 240 ≈ 2867 mm.
            double maxLbLimit = factor * props.RyRad * props.E / props.Fy;

            // Find intersection points with other beams
            var tList = new List<double> { 0.0, 1.0 };
            // Every other steel beam's two end points are tested, including beams pinned at both
            // ends. Two beams that cross each other without an end point on the line add no brace
            // point.
            foreach (var other in allBeams)
            {
                if (other.UniqueName == mb.UniqueName) continue;
                CheckPointOnSegment(mb, other.X1, other.Y1, other.Z1, tList);
                CheckPointOnSegment(mb, other.X2, other.Y2, other.Z2, tList);
            }
            tList.Sort();

            var uniqT = new List<double> { 0.0 };
            // Brace points closer than 0.02 of the span to the previous kept point are merged. For
            // example, {0, 0.5, 0.51, 1} becomes {0, 0.5, 1}, which is one existing brace. Points
            // accepted by CheckPointOnSegment never exceed 0.97, so 1.0 is always kept in the
            // loop.
            foreach (var t in tList)
                if (t - uniqT.Last() > 0.02) uniqT.Add(t);
            if (1.0 - uniqT.Last() > 0.02) uniqT.Add(1.0);

            int existingBraces = System.Math.Max(0, uniqT.Count - 2);

            double maxSegMm = 0;
            for (int j = 1; j < uniqT.Count; j++)
            {
                // The parameter t comes from the plan projection but is scaled by the 3D length.
                // Because beams are near-horizontal, the difference is small.
                double segLength = (uniqT[j] - uniqT[j - 1]) * mb.Length;
                if (segLength > maxSegMm) maxSegMm = segLength;
            }
            double actLb = maxSegMm > 0 ? maxSegMm : mb.Length;

            bool ok = actLb <= maxLbLimit;
            // The whole span is divided by Lb,max. For example, an 8000 mm span with a 2867 mm
            // limit needs ceil(2.79) − 1 = 2 intermediate braces. With one existing midspan brace,
            // the two 4000 mm segments fail and one more brace is needed. A failing beam is always
            // asked for at least one more brace.
            int requiredTotal = maxLbLimit > 0 ? System.Math.Max(0, (int)System.Math.Ceiling(mb.Length / maxLbLimit) - 1) : 0;
            int additional = ok ? 0 : System.Math.Max(1, requiredTotal - existingBraces);

            // For example, d = 300 and tf = 10 give ho = 290, and Z = 1.0e6 with Ry = 1.2 and Fy =
            // 240 give Mr = 2.88e8 N·mm. Then Pbr = 0.06 × 2.88e8 / 290 ≈ 59.6 kN. The 50 mm floor
            // keeps the division finite for shapes read with zero depth.
            double ho = System.Math.Max(50, props.Depth - props.Tf);
            double mr = props.RyMat * props.Fy * props.Z33;
            double pbrN = 0.06 * mr / ho;
            // The brace spacing used for the stiffness is the actual Lb capped at Lb,max, with a
            // 300 mm floor. Continuing the example, Lb = 2867 gives βbr = 10 × 2.88e8 / (0.75 ×
            // 2867 × 290) ≈ 4.62 kN/mm.
            double lbSpan = System.Math.Max(300.0, System.Math.Min(actLb, maxLbLimit));
            double betaNmm = 10.0 * mr / (0.75 * lbSpan * ho);
            double protectedZone = 1.5 * props.Depth;

            string note;
            if (ok)
            {
                note = settings.SlabProvidesTopBrace ? "فاصله مجاز برقرار است (مهار بال تحتانی در نقاط تلاقی تیر فرعی تأمین شود)" : "فاصله مجاز مهار جانبی برقرار است";
            }
            else
            {
                note = settings.SlabProvidesTopBrace
                    ? $"نیاز به {additional} مهار جانبی بال تحتانی (یا قید پیچشی) در فاصله ≤ {(maxLbLimit / 1000.0):F2} m"
                    : $"نیاز به {additional} مهار جانبی دو بال در فاصله ≤ {(maxLbLimit / 1000.0):F2} m";
            }

            results.Add(new BeamLatBraceResult
            {
                UniqueName = mb.UniqueName,
                Story = mb.Story,
                SectionName = mb.SectionName,
                SpanMm = mb.Length,
                ActualLbMm = actLb,
                MaxLbMm = maxLbLimit,
                ExistingBracePoints = existingBraces,
                RequiredTotalBraces = requiredTotal,
                AdditionalBracesNeeded = additional,
                PbrKn = pbrN / 1000.0,
                BetaBrKnPerMm = betaNmm / 1000.0,
                ProtectedZoneMm = protectedZone,
                MeetsLbLimit = ok,
                BraceNote = note
            });
        }

        // Failing beams are sorted first (false before true), then by descending Lb/Lb,max.
        // Math.Max(1, …) keeps the ratio finite when the limit is near zero.
        return results.OrderBy(r => r.MeetsLbLimit).ThenByDescending(r => r.ActualLbMm / System.Math.Max(1, r.MaxLbMm)).ToList();
    }

    /// <summary>
    /// Adds the parameter t of a point along the beam to tList when the point sits on the beam in
    /// plan. The point must be within 150 mm of the beam's mid elevation and within 80 mm of its
    /// plan line. It must also project strictly between 3% and 97% of the span, so points at or
    /// next to the beam's own ends are not counted as braces.
    /// </summary>
    private static void CheckPointOnSegment(BeamMember mb, double px, double py, double pz, List<double> tList)
    {
        double midZ = 0.5 * (mb.Z1 + mb.Z2);
        if (System.Math.Abs(pz - midZ) > 150.0) return;

        double dx = mb.X2 - mb.X1;
        double dy = mb.Y2 - mb.Y1;
        double len2 = dx * dx + dy * dy;
        // Beams shorter than 100 mm in plan are skipped, so the division that produces t always
        // has a meaningful denominator.
        if (len2 < 1e4) return;

        double t = ((px - mb.X1) * dx + (py - mb.Y1) * dy) / len2;
        if (t <= 0.03 || t >= 0.97) return;

        double projX = mb.X1 + t * dx;
        double projY = mb.Y1 + t * dy;
        double dist = System.Math.Sqrt((px - projX) * (px - projX) + (py - projY) * (py - projY));

        if (dist <= 80.0) tList.Add(t);
    }
}

public class LatBraceSettings
{
    public string FrameType { get; set; }
    public bool IsSMF { get; set; }
    public bool SlabProvidesTopBrace { get; set; }

    /// <summary>
    /// Reads the frame type and the slab top-flange option from the form, defaulting to the SMF
    /// label and true. Any frame type text containing the intermediate label from the header, or
    /// "IMF", selects the 0.170 factor; every other text counts as SMF.
    /// </summary>
    public static LatBraceSettings FromForm(ControlContext ctx)
    {
        var s = new LatBraceSettings();
        s.FrameType = ctx.GetText("FrameType", "ویژه (SMF)");
        s.IsSMF = s.FrameType.IndexOf("متوسط", StringComparison.OrdinalIgnoreCase) < 0 && s.FrameType.IndexOf("IMF", StringComparison.OrdinalIgnoreCase) < 0;
        s.SlabProvidesTopBrace = ctx.GetBool("SlabProvidesTopBrace", true);
        return s;
    }
}

public static class LatBraceReport
{
    /// <summary>
    /// Rebuilds the counts and maxima from results so the report does not depend on what Run
    /// computed. Status is "pass" only when every beam meets its limit.
    /// </summary>
    public static void Build(ControlResult output, LatBraceSettings settings, List<BeamLatBraceResult> results)
    {
        var r = output.BeginReport();
        int issues = results.Count(x => !x.MeetsLbLimit);
        double maxPbr = results.Select(x => x.PbrKn).DefaultIfEmpty(0).Max();
        double maxBr = results.Select(x => x.BetaBrKnPerMm).DefaultIfEmpty(0).Max();

        string status = issues == 0 ? "pass" : "warning";

        r.SetSubtitle("مطابق بندهای ۱۰-۳-۳-۲-۷ و ۱۰-۳-۲-۶ مبحث دهم مقررات ملی ساختمان");
        r.SetHeadline(issues == 0
            ? $"تمامی {results.Count} تیر قاب خمشی فاصله مجاز مهار جانبی را برآورده می‌کنند."
            : $"{issues} تیر از {results.Count} تیر قاب خمشی نیازمند مهار جانبی میانی است.", status);
        r.SummaryParagraph("حداکثر طول مهارنشده مجاز (Lb,max)، فاصله واقعی بر اساس تیرهای فرعی متقاطع، نیروی مورد نیاز مهار جانبی (Pbr)، سختی مورد نیاز مهار جانبی (βbr) و طول منطقه حفاظت‌شده (Protected Zone) برای تمام تیرهای قاب خمشی فولادی محاسبه شد.");

        r.Indicator("نوع قاب", settings.FrameType);
        r.Indicator("تیرهای خمشی بررسی‌شده", results.Count.ToString());
        r.Indicator("تیرهای نیازمند مهار اضافی", issues.ToString(), issues == 0 ? "pass" : "warning");
        r.Indicator("حداکثر نیروی مهار Pbr", maxPbr.ToString("F1") + " kN");
        r.Indicator("حداکثر سختی مهار βbr", maxBr.ToString("F2") + " kN/mm");
        r.Indicator("مهار بال فوقانی توسط دال", settings.SlabProvidesTopBrace ? "بله" : "خیر");

        r.Section("مبانی آیین‌نامه‌ای", 1);
        // The printed formula follows IsSMF, so it always matches the factor EvaluateAllBeams
        // used.
        r.Formula(settings.IsSMF ? "Lb,max = 0.086 × ry × E / Fy" : "Lb,max = 0.17 × ry × E / Fy", "حداکثر فاصله مجاز مهارهای جانبی تیر در قاب خمشی " + settings.FrameType + " (مبحث ۱۰ بند ۱۰-۳-۳-۲-۷)");
        r.Formula("Pbr = 0.06 × Mr / ho  ,  βbr = 10 × Mr / (φ · Lb · ho)", "حداقل مقاومت و سختی مورد نیاز مهار جانبی در ناحیه تشکیل مفصل پلاستیک (φ = 0.75، Mr = Ry·Fy·Zx)");
        r.Formula("Lpz ≈ 1.5 × db", "طول منطقه حفاظت‌شده از بر ستون (مبحث ۱۰ بند ۱۰-۳-۲-۶) — هرگونه جوشکاری، سوراخ‌کاری و نصب برش‌گیر در این ناحیه ممنوع است");
        r.Reference("منبع: مبحث دهم مقررات ملی ساختمان (ویرایش ۱۴۰۲)، بندهای ۱۰-۳-۳-۲-۷ و ۱۰-۳-۲-۶ و AISC 341-16 §D1.2b.");
        r.EndSection();

        if (results.Count > 0)
        {
            r.Section("جدول کنترل مهار جانبی و منطقه حفاظت‌شده تیرها", 1);
            var t = new ReportTable("خلاصه مهار جانبی تیرهای قاب خمشی",
                "طبقه", "تیر", "مقطع", "دهانه (m)", "Lb واقعی (m)", "Lb,max (m)",
                "مهار اضافی", "Pbr (kN)", "βbr (kN/mm)", "منطقه حفاظت‌شده (mm)");
            t.SetWidths(2, 2, 2, 2, 2, 2, 2, 2, 2, 2);

            // Only the first 80 rows appear here. Because results come sorted with the worst beams
            // first, these are the most critical ones. The full list, with notes, stays in the
            // result table built in Run.
            foreach (var x in results.Take(80))
            {
                t.AddRow(
                    x.Story ?? "—", x.UniqueName ?? "—", x.SectionName ?? "—",
                    (x.SpanMm / 1000.0).ToString("F2"),
                    (x.ActualLbMm / 1000.0).ToString("F2"),
                    (x.MaxLbMm / 1000.0).ToString("F2"),
                    x.AdditionalBracesNeeded.ToString(),
                    x.PbrKn.ToString("F1"),
                    x.BetaBrKnPerMm.ToString("F2"),
                    x.ProtectedZoneMm.ToString("F0"));
            }
            r.Table(t);
            r.EndSection();
        }
    }
}
