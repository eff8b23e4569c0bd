/*
 * Decides for each direction whether the seismic redundancy factor ρ can drop to 1.0 or must stay
 * at the required value, using a StructureModel, seismic shear tables and TIR rows. Evaluate
 * (editions 2/3) and EvaluateEdition4 (edition 4, with route (a) or (b) chosen by
 * PlanRegularEdition4) run their checks in order. They stop at the first blocking condition and
 * fill a DirectionOutcome with reasons, limits, bay counts and removals. TorsionAfterRemoval acts
 * only on a direction left adequate and not SkipTorsion; it edits the live analysis model,
 * reanalyses it and restores it for each candidate member. CombineEdition4 downgrades a passing
 * edition-4 direction when the other direction fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// Redundancy factor (ρ) checks per direction under the seismic standard: editions 2/3
/// (section 3-5-2) and edition 4 (section 3-3-2-2, structure-wide per 3-3-2-1).
/// </summary>
public static class RedundancyCheck
{
    /// <summary>
    /// Edition 2/3 limits: a removal may cut story strength by at most 0.35 (35%), a TIR above 1.4
    /// is extreme, and each side of the center of mass needs 2 bays. Members within 1.0 model
    /// length units of the center-of-mass line across the axis count on neither side.
    /// </summary>
    public const double StrengthLimit   = 0.35;
    public const double ExtremeTir      = 1.4;
    public const int    MinBays         = 2;
    public const double SideTolerance   = 1.0;
    /// <summary>
    /// Edition 4 uses 0.33 as the strength limit. 1.2 is both the TIR threshold for plan
    /// irregularity and the factor given to a failing direction.
    /// </summary>
    public const double StrengthLimitEdition4 = 0.33;
    public const double IrregularTirEdition4  = 1.2;

    /// <summary>
    /// Returns true when story matches a penthouse entry; entries may be separated by a comma, an
    /// Arabic comma or a semicolon. An entry ending in a digit must equal the trimmed story,
    /// ignoring case, while any other entry also matches as a substring: "Roof" matches "ROOF" and
    /// "Roof2", but "S5" does not match "S50". Blank input on either side gives false.
    /// </summary>
    public static bool IsPenthouse(string story, string penthouse)
    {
        if (string.IsNullOrWhiteSpace(penthouse) || string.IsNullOrEmpty(story)) return false;
        foreach (var raw in penthouse.Split(new[] { ',', '،', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var p = raw.Trim();
            // Skips entries that trim to nothing and entries that begin with an opening
            // parenthesis.
            if (p.Length == 0 || p.StartsWith("(")) continue;
            if (string.Equals(story.Trim(), p, StringComparison.OrdinalIgnoreCase)) return true;
            if (!char.IsDigit(p[p.Length - 1]) && story.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Editions 2/3, section 3-5-2. For every qualifying story (shear above 35% of the base shear):
    /// extreme torsional irregularity before removal (penthouse stories excluded), members the
    /// mechanism method cannot rate, at least two resisting bays on each side of the center of
    /// mass, and the lateral strength reduction after removing a member.
    /// </summary>
    public static DirectionOutcome Evaluate(StructureModel m, SeismicTables t, Dictionary<string, TirRow> tir,
                                            Axis axis, string penthouse, double requiredRho)
    {
        // Rho starts at the required value and is lowered to 1.0 only on a pass. A null TIR map is
        // replaced by an empty one, so TorsionAfterRemoval can test its Count.
        var o = new DirectionOutcome { Axis = axis, Rho = requiredRho, TirBefore = tir ?? new Dictionary<string, TirRow>() };
        string dir = axis.Name();

        var qual = t.Qualifying(axis);
        double baseShear = t.BaseShear(axis);
        // Qualifying follows the order of m.Stories, not the shear table, and the loops below
        // report stories in that order.
        o.Qualifying = m.Stories.Where(s => qual.Contains(s.Name)).Select(s => s.Name).ToList();
        // Stores each story's share of base shear for reporting. A zero or negative base shear
        // gives every story a share of 0 instead of dividing by it.
        foreach (var kv in t.Shear(axis))
            o.ShearShare[kv.Key] = baseShear <= 0 ? 0 : kv.Value / baseShear;

        // With no qualifying story the method returns before Adequate or Rho are touched, so Rho
        // stays at the required value.
        if (o.Qualifying.Count == 0)
        {
            o.Reasons.Add("امتداد " + dir + ": طبقه‌ای با برش بیش از ۳۵٪ برش پایه پیدا نشد — داده‌های برش ناقص است.");
            return o;
        }

        // Failing conditions are collected here rather than returned at once, so several can be
        // reported together. They are copied into o.Reasons at each exit.
        var reasons = new List<string>();

        // Extreme torsional irregularity before any removal; penthouse stories are excluded.
        var qualSet = new HashSet<string>(o.Qualifying);
        // An empty TIR map only adds a limit note; it does not fail the direction.
        if (tir == null || tir.Count == 0)
            o.Limits.Add("امتداد " + dir + ": ردیفِ دیافراگمی برای TIR نیست — طبق بند ۱-۷-۱-ب بررسیِ پیچش فقط برای دیافراگم صلب یا نیمه‌صلب موضوعیت دارد.");
        else
        {
            // Compares only qualifying, non-penthouse rows. OrderByDescending with FirstOrDefault
            // yields the largest TIR, or null when every row was filtered out.
            var worst = tir.Values.Where(r => qualSet.Contains(r.Story) && !IsPenthouse(r.Story, penthouse))
                           .OrderByDescending(r => r.Tir).FirstOrDefault();
            // A TIR above 1.4 is recorded as a reason but does not stop the later checks. Its
            // story becomes the governing story, since reasons is still empty at this point.
            if (worst != null && worst.Tir > ExtremeTir)
            {
                o.GoverningStory = worst.Story;
                reasons.Add("تبصرهٔ ۴: نامنظمی پیچشی شدید در امتداد " + dir + " — طبقه " + worst.Story
                          + "، TIR = " + worst.Tir.ToString("F3") + " > ۱٫۴ (" + worst.Case + "، " + worst.Item + ")");
            }
        }

        // Members the mechanism method cannot rate block the check.
        var blockReasons = new List<string>();

        // A brace in a qualifying story blocks the check when its direction cosine along the axis
        // exceeds 0.1. For Y that cosine is sqrt(1 − cosX²), clamped at zero against rounding, so
        // a brace with cosX = 0.6 gives 0.8 along Y.
        for (int i = 0; i < m.BraceNames.Count; i++)
        {
            double along = axis == Axis.X ? m.BraceCosX[i] : Math.Sqrt(Math.Max(0, 1 - m.BraceCosX[i] * m.BraceCosX[i]));
            if (qualSet.Contains(m.BraceStories[i]) && along > 0.1) blockReasons.Add("مهاربند " + m.BraceNames[i]);
        }

        // Built once for the direction; it supplies the frame beams, removable piers and removal
        // results used below.
        var mech = new StoryMechanism(m, axis);
        foreach (var c in m.Columns.Where(c => qualSet.Contains(c.Story) && c.Issue.Length > 0))
            blockReasons.Add("ستون " + c.Name + " (" + c.Issue + ")");
        // A beam blocks when its Issue text is non-empty and one of its ends is the top or bottom
        // of a column in a qualifying story (see Touches).
        foreach (var b in mech.FrameBeams().Where(b => b.Issue.Length > 0 && Touches(m, b, qualSet)))
            blockReasons.Add("تیر " + b.Name + " (" + b.Issue + ")");
        foreach (var w in m.Piers.Where(p => qualSet.Contains(p.Story)).SelectMany(p => p.Panels).Where(w => w.Issue.Length > 0))
            blockReasons.Add("دیوار " + w.Name + " (" + w.Issue + ")");

        // Any blocking member ends the check before the bay count, keeping earlier reasons. Only
        // the first 8 members are named, so 11 members show 8 names plus a count of 3 more.
        if (blockReasons.Count > 0)
        {
            o.Reasons.AddRange(reasons);
            o.Reasons.Add("امتداد " + dir + ": " + "روش مکانیزم برای این عضوها ظرفیت ندارد و حکمِ ρ = ۱ ممکن نیست — "
                          + string.Join("، ", blockReasons.Take(8))
                          + (blockReasons.Count > 8 ? " و " + (blockReasons.Count - 8) + " عضو دیگر" : ""));
            return o;
        }

        // Bay counts on each side of the calculated center of mass.
        {
            // Every qualifying story needs a center of mass. The first story without one returns
            // at once, with Adequate never set to true.
            foreach (var sn in o.Qualifying)
            {
                var s = m.Story(sn);
                if (!s.HasCM)
                {
                    o.Reasons.AddRange(reasons);
                    o.Reasons.Add("امتداد " + dir + "، طبقه " + sn + ": مرکز جرم در جدول «Centers Of Mass And Rigidity» نیست — شمارش دهانه ممکن نشد.");
                    return o;
                }
                int pos = 0, neg = 0;
                // A beam counts as one bay when it lies within 45° of the axis (cosine ≥ 0.7071),
                // has no end release at either end, and joins two column joints.
                foreach (var b in m.Beams.Where(b => b.Story == sn && b.Cos(axis) >= 0.7071 && !b.RelI && !b.RelJ
                                                     && m.IsColumnJoint(b.Pt1) && m.IsColumnJoint(b.Pt2)))
                {
                    // Axis.Across gives the signed offset of the midpoint across the axis. A
                    // negative offset beyond the tolerance counts into pos, a positive one into
                    // neg, and offsets within ±1.0 are ignored.
                    double ha = axis.Across(b.MidX - s.XCM, b.MidY - s.YCM);
                    if (ha < -SideTolerance) pos++;
                    else if (ha > SideTolerance) neg++;
                }
                foreach (var w in m.Piers.Where(p => p.Story == sn))
                {
                    // Each wall adds length/height bays rounded down, so a wall 7.5 long in a
                    // story of height 3 adds 2. This differs from CountBays with floorWalls false,
                    // which keeps the 0.5.
                    int n = (int)Math.Floor(w.LengthAlong(axis) / s.Height);
                    double side = axis.Across(w.MidX - s.XCM, w.MidY - s.YCM);
                    if (side < -SideTolerance) pos += n;
                    else if (side > SideTolerance) neg += n;
                }
                // Stored as doubles so both editions share the same Bays format.
                o.Bays[sn] = new[] { (double)pos, (double)neg };
                // Fewer than two bays on either side is a reason. The governing story is set only
                // when no earlier reason already claimed it.
                if (pos < MinBays || neg < MinBays)
                {
                    if (reasons.Count == 0) o.GoverningStory = sn;
                    reasons.Add("بند ۳-۵-۲-الف، اولاً: در طبقه " + sn + " امتداد " + dir + " در یک طرفِ مرکز جرم کمتر از دو دهانهٔ مقاوم هست (" + pos + " و " + neg + " دهانه)");
                }
            }
        }

        // No removable frame beam or wall: the strength and torsion conditions do not apply.
        {
            // The direction has a removable member when a frame beam within 45° of the axis
            // touches a qualifying story, or when a removable pier lies in one.
            bool coneededByFrame = mech.FrameBeams().Any(b => b.Cos(axis) >= 0.7071 && Touches(m, b, qualSet));
            bool coneededByWall  = mech.RemovablePiers().Any(p => qualSet.Contains(p.Story));
            // With neither, the strength and torsion conditions are waived. The direction passes
            // at ρ = 1.0 if the earlier checks added no reason, and otherwise fails with those
            // reasons. The limit note added here begins with the prefix that TorsionAfterRemoval
            // tests to skip the direction.
            if (!coneededByFrame && !coneededByWall)
            {
                o.Limits.Add("تبصرهٔ ۲: امتداد " + dir + " فقط دیوار با h/l ≤ ۱ دارد؛ شرط دوم لازم نیست.");
                o.SkipTorsion = true;
                if (reasons.Count == 0)
                {
                    o.Reasons.Add("امتداد " + dir + ": تبصرهٔ ۲ و شرط دو دهانه برقرار — ρ = ۱٫۰");
                    o.Adequate = true; o.Rho = 1.0; return o;
                }
                o.Reasons.AddRange(reasons);
                return o;
            }
        }

        // Lateral strength reduction after removing a member: no more than 35%.
        o.Removals = mech.AllRemovals(qualSet);
        // Only the first removal returned by AllRemovals is compared with the 35% limit and
        // reported. Its Reduction is a fraction, so 0.42 prints as 42.0%.
        var strength = o.Removals.FirstOrDefault();
        if (strength != null)
        {
            // The governing member comes from this removal only when no earlier condition failed,
            // even if its reduction passes.
            if (reasons.Count == 0)
            {
                o.GoverningStory = strength.AffectedStory;
                o.GoverningMember = strength.Kind + " " + strength.Element;
            }
            if (strength.Reduction > StrengthLimit)
                reasons.Add("بند ۳-۵-۲-الف (۱): حذف " + strength.Kind + " " + strength.Element + " (طبقه " + strength.ElementStory
                          + ") مقاومت جانبی طبقه " + strength.AffectedStory + " را در امتداد " + dir + " "
                          + (strength.Reduction * 100).ToString("F1") + "٪ کم می‌کند > ۳۵٪");
        }

        o.Reasons.AddRange(reasons);
        // Adequate here means every check so far passed. Rho still holds the required value; only
        // FinishAdequate, called from TorsionAfterRemoval, sets it to 1.0.
        o.Adequate = reasons.Count == 0;

        // The torsion check after removal runs separately, and only while the direction still passes.
        if (!o.Adequate)
            o.Limits.Add("امتداد " + dir + ": چون شرط دیگری رد شده، شرط پیچشی پس از حذف عضو (تحلیل دوباره) اجرا نشد — اثری در حکم ندارد.");

        return o;
    }

    /// <summary>Edition 4: the structure counts as regular in plan unless the form marks it
    /// irregular or the largest TIR of both directions (excluded stories left out) exceeds 1.2.</summary>
    public static bool PlanRegularEdition4(bool formIrregular, Dictionary<string, TirRow> tirX, Dictionary<string, TirRow> tirY,
                                           Func<string, bool> excluded, out string why)
    {
        // The form flag alone marks the structure irregular, without reading any TIR row.
        if (formIrregular)
        {
            why = "کادرِ «سازه نامنظم است» ِ فرم روشن است";
            return false;
        }

        TirRow worst = null;
        string worstDir = "";
        // Scans X before Y, and only a strictly larger TIR replaces the current worst, so ties
        // keep the X row or the earlier row. A null map for a direction is skipped.
        foreach (var pair in new[] { Tuple.Create("X", tirX), Tuple.Create("Y", tirY) })
        {
            if (pair.Item2 == null) continue;
            foreach (var row in pair.Item2.Values.Where(r => !excluded(r.Story)))
            {
                if (worst == null || row.Tir > worst.Tir)
                {
                    worst = row;
                    worstDir = pair.Item1;
                }
            }
        }

        // Irregular only above 1.2, so a TIR of exactly 1.2 counts as regular. No rows at all also
        // counts as regular, with a note that TIR is absent.
        if (worst != null && worst.Tir > IrregularTirEdition4)
        {
            why = "نامنظمی پیچشی (بند ۱-۷-۱-ب ِ ویرایش ۴): طبقه " + worst.Story + " امتداد " + worstDir
                + "، TIR = " + worst.Tir.ToString("F3") + " > ۱٫۲ (" + worst.Case + ")";
            return false;
        }

        why = "کادرِ «سازه نامنظم است» خاموش"
            + (worst == null ? "؛ TIR نیست (دیافراگم صلب/نیمه‌صلب نیست)"
                             : "؛ بیشترین TIR = " + worst.Tir.ToString("F3") + " ≤ ۱٫۲ (طبقه " + worst.Story + "، امتداد " + worstDir + ")");
        return true;
    }

    /// <summary>
    /// Edition 4, section 3-3-2-2. Route (a), regular in plan: two bays on each side of the center
    /// of mass (fractional wall bays allowed). Route (b): no extreme torsional irregularity, no member
    /// the mechanism method cannot rate, and a lateral strength reduction of at most 33%.
    /// </summary>
    public static DirectionOutcome EvaluateEdition4(StructureModel m, SeismicTables t, Dictionary<string, TirRow> tir,
                                                    Axis axis, Func<string, bool> excluded, bool planRegular)
    {
        // Rho starts at 1.2 and planRegular fixes the route. Route (a) also sets SkipTorsion, so
        // TorsionAfterRemoval never reanalyses it; the 0.33 limit is carried along for reporting.
        var o = new DirectionOutcome
        {
            Axis = axis, Rho = IrregularTirEdition4, TirBefore = tir ?? new Dictionary<string, TirRow>(),
            Edition4 = true, Route = planRegular ? "الف" : "ب", StrengthLimit = StrengthLimitEdition4, SkipTorsion = planRegular
        };
        string dir = axis.Name();

        var qual = t.Qualifying(axis);
        double baseShear = t.BaseShear(axis);
        // Excluded stories are dropped from Qualifying here, so every later check, including the
        // TIR scan, ignores them without calling IsPenthouse.
        o.Qualifying = m.Stories.Where(s => qual.Contains(s.Name) && !excluded(s.Name)).Select(s => s.Name).ToList();
        foreach (var kv in t.Shear(axis))
            o.ShearShare[kv.Key] = baseShear <= 0 ? 0 : kv.Value / baseShear;

        if (o.Qualifying.Count == 0)
        {
            o.Reasons.Add("امتداد " + dir + ": طبقه‌ای با برش بیش از ۳۵٪ برش پایه پیدا نشد — داده‌های برش ناقص است.");
            return o;
        }

        var qualSet = new HashSet<string>(o.Qualifying);
        var reasons = new List<string>();

        // Route (a): bay counts only.
        if (planRegular)
        {
            // Route (a) checks bays only, through CountBays with fractional wall bays. The
            // direction passes at ρ = 1.0 only if every qualifying story has at least 2 bays on
            // each side.
            foreach (var sn in o.Qualifying)
            {
                var s = m.Story(sn);
                if (!s.HasCM)
                {
                    o.Reasons.Add("امتداد " + dir + "، طبقه " + sn + ": مرکز جرم در جدول «Centers Of Mass And Rigidity» نیست — شمارش دهانه ممکن نشد.");
                    return o;
                }
                var bays = CountBays(m, s, axis, false);
                o.Bays[sn] = bays;
                if (bays[0] < MinBays || bays[1] < MinBays)
                {
                    if (reasons.Count == 0) o.GoverningStory = sn;
                    reasons.Add("بند ۳-۳-۲-۲-الف ِ ویرایش ۴: در طبقه " + sn + " امتداد " + dir + " در یک سمتِ مرکز جرم کمتر از دو دهانهٔ مقاوم هست ("
                              + BaysText(bays[0]) + " و " + BaysText(bays[1]) + " دهانه)");
                }
            }
            o.Reasons.AddRange(reasons);
            o.Adequate = reasons.Count == 0;
            if (o.Adequate)
            {
                o.Rho = 1.0;
                o.Reasons.Add("امتداد " + dir + ": بند ۳-۳-۲-۲-الف ِ ویرایش ۴ (منظم در پلان، دو دهانه در هر سمتِ مرکز جرم) برقرار — ρ = ۱٫۰");
            }
            return o;
        }

        // Route (b): extreme torsional irregularity before any removal.
        if (tir == null || tir.Count == 0)
            o.Limits.Add("امتداد " + dir + ": ردیفِ دیافراگمی برای TIR نیست — طبق بند ۱-۷-۱ ِ ویرایش ۴ نامنظمی پیچشی فقط برای دیافراگم صلب یا نیمه‌صلب کاربرد دارد.");
        else
        {
            // In route (b), a TIR above 1.4 before removal is a reason on its own, using the same
            // 1.4 threshold as editions 2/3.
            var worst = tir.Values.Where(r => qualSet.Contains(r.Story)).OrderByDescending(r => r.Tir).FirstOrDefault();
            if (worst != null && worst.Tir > ExtremeTir)
            {
                o.GoverningStory = worst.Story;
                reasons.Add("بند ۳-۳-۲-۲-ب ِ ویرایش ۴: طبقه " + worst.Story + " همین حالا نامنظمی پیچشی شدید دارد (TIR = "
                          + worst.Tir.ToString("F3") + " > ۱٫۴، " + worst.Case + ")؛ با حذفِ عضو هم برطرف نمی‌شود");
            }
        }

        // Members the mechanism method cannot rate block the check.
        var blockReasons = new List<string>();

        // Same blocking rules as Evaluate: braces, columns, frame beams and wall panels with an
        // Issue in qualifying stories stop the check before any strength result is used.
        for (int i = 0; i < m.BraceNames.Count; i++)
        {
            double along = axis == Axis.X ? m.BraceCosX[i] : Math.Sqrt(Math.Max(0, 1 - m.BraceCosX[i] * m.BraceCosX[i]));
            if (qualSet.Contains(m.BraceStories[i]) && along > 0.1) blockReasons.Add("مهاربند " + m.BraceNames[i]);
        }

        var mech = new StoryMechanism(m, axis);
        foreach (var c in m.Columns.Where(c => qualSet.Contains(c.Story) && c.Issue.Length > 0))
            blockReasons.Add("ستون " + c.Name + " (" + c.Issue + ")");
        foreach (var b in mech.FrameBeams().Where(b => b.Issue.Length > 0 && Touches(m, b, qualSet)))
            blockReasons.Add("تیر " + b.Name + " (" + b.Issue + ")");
        foreach (var w in m.Piers.Where(p => qualSet.Contains(p.Story)).SelectMany(p => p.Panels).Where(w => w.Issue.Length > 0))
            blockReasons.Add("دیوار " + w.Name + " (" + w.Issue + ")");

        if (blockReasons.Count > 0)
        {
            o.Reasons.AddRange(reasons);
            o.Reasons.Add("امتداد " + dir + ": " + "روش مکانیزم برای این عضوها ظرفیت ندارد و حکمِ ρ = ۱ ممکن نیست — "
                          + string.Join("، ", blockReasons.Take(8))
                          + (blockReasons.Count > 8 ? " و " + (blockReasons.Count - 8) + " عضو دیگر" : ""));
            return o;
        }

        // Lateral strength reduction after removing a member: no more than 33%.
        o.Removals = mech.AllRemovals(qualSet);
        // The strength result is read before the removable-member test, the reverse of Evaluate's
        // order.
        var strength = o.Removals.FirstOrDefault();
        if (strength != null)
        {
            if (reasons.Count == 0)
            {
                o.GoverningStory = strength.AffectedStory;
                o.GoverningMember = strength.Kind + " " + strength.Element;
            }
            if (strength.Reduction > StrengthLimitEdition4)
                reasons.Add("بند ۳-۳-۲-۲-ب ِ ویرایش ۴: حذف " + strength.Kind + " " + strength.Element + " (طبقه " + strength.ElementStory
                          + ") مقاومت جانبی طبقه " + strength.AffectedStory + " را در امتداد " + dir + " "
                          + (strength.Reduction * 100).ToString("F1") + "٪ کم می‌کند > ۳۳٪");
        }

        // No removable frame beam or wall: strength reduction and torsion after removal do not apply.
        bool removableBeam = mech.FrameBeams().Any(b => b.Cos(axis) >= 0.7071 && Touches(m, b, qualSet));
        bool removableWall = mech.RemovablePiers().Any(p => qualSet.Contains(p.Story));
        // Without a removable beam or wall, torsion after removal is skipped. The direction passes
        // at ρ = 1.0 only when no reason was recorded; otherwise it falls through and fails with
        // those reasons.
        if (!removableBeam && !removableWall)
        {
            o.SkipTorsion = true;
            o.Limits.Add("امتداد " + dir + ": عضوِ حذف‌شدنی (جدول ۳-۲ ِ ویرایش ۴) نیست — کاهش مقاومت و پیچش پس از حذف موضوعیت ندارند.");
            if (reasons.Count == 0)
            {
                o.Reasons.Add("امتداد " + dir + ": بند ۳-۳-۲-۲-ب ِ ویرایش ۴ برقرار (عضوِ حذف‌شدنی نیست، پیچشیِ شدید نیست) — ρ = ۱٫۰");
                o.Adequate = true; o.Rho = 1.0; return o;
            }
        }

        o.Reasons.AddRange(reasons);
        o.Adequate = reasons.Count == 0;

        // The note about the skipped reanalysis is added only when torsion after removal would
        // otherwise have applied.
        if (!o.Adequate && !o.SkipTorsion)
            o.Limits.Add("امتداد " + dir + ": چون شرط دیگری رد شده، شرط پیچشی پس از حذف عضو (تحلیل دوباره) اجرا نشد — اثری در حکم ندارد.");

        return o;
    }

    /// <summary>Edition 4, section 3-3-2-1: the factor applies to the whole structure — when one
    /// direction fails, a passing direction is raised to 1.2 as well.</summary>
    public static void CombineEdition4(DirectionOutcome ox, DirectionOutcome oy)
    {
        // Nothing changes when either outcome is missing or both passed. When both failed, the
        // loop skips each one and both keep their own ρ.
        if (ox == null || oy == null) return;
        if (ox.Adequate && oy.Adequate) return;
        // Each tuple pairs an outcome with the other direction, so the added reason can name the
        // direction that failed. A passing outcome is marked failed with ρ = 1.2, and the note
        // about both directions is added only for route (a).
        foreach (var pair in new[] { Tuple.Create(ox, oy), Tuple.Create(oy, ox) })
        {
            var o = pair.Item1;
            if (!o.Adequate) continue;
            o.Adequate = false;
            o.Rho = 1.2;
            o.Reasons.Add("امتداد " + o.Axis.Name() + ": ویرایش ۴ ضریب را برای ساختمان می‌دهد (بند ۳-۳-۲-۱)"
                          + (o.Route == "الف" ? " و راهِ «الف» دو دهانه را «در هر دو امتداد» می‌خواهد" : "")
                          + "؛ امتداد " + pair.Item2.Axis.Name() + " رد شد ← ρ = ۱٫۲");
        }
    }

    /// <summary>Counts the resisting bays on each side of the center of mass along
    /// <paramref name="axis"/>: each fully restrained beam between column joints is one bay, a wall
    /// counts length/height bays (rounded down when <paramref name="floorWalls"/> is set).
    /// </summary>
    public static double[] CountBays(StructureModel m, StoryInfo s, Axis axis, bool floorWalls)
    {
        // pos and neg are doubles so walls can add fractions. The side rule matches Evaluate: a
        // negative offset beyond the tolerance counts into index 0.
        double pos = 0, neg = 0;
        foreach (var b in m.Beams.Where(b => b.Story == s.Name && b.Cos(axis) >= 0.7071
                                             && !b.RelI && !b.RelJ && m.IsColumnJoint(b.Pt1) && m.IsColumnJoint(b.Pt2)))
        {
            double ha = axis.Across(b.MidX - s.XCM, b.MidY - s.YCM);
            if (ha < -SideTolerance) pos++;
            else if (ha > SideTolerance) neg++;
        }
        foreach (var w in m.Piers.Where(p => p.Story == s.Name))
        {
            // A wall 5 long in a story of height 3 gives raw ≈ 1.67, counted as 1 when floorWalls
            // is set and as 1.67 otherwise.
            double raw = w.LengthAlong(axis) / s.Height;
            {
                double n = floorWalls ? Math.Floor(raw) : raw;
                double side = axis.Across(w.MidX - s.XCM, w.MidY - s.YCM);
                if (side < -SideTolerance) pos += n;
                else if (side > SideTolerance) neg += n;
            }
        }
        // Index 0 is the negative-offset side and index 1 the positive side.
        return new[] { pos, neg };
    }

    /// <summary>
    /// Prints up to two decimals with a period separator in any culture: 2.5 gives "2.5", 3 gives
    /// "3" and 1.666 gives "1.67".
    /// </summary>
    public static string BaysText(double n)
    {
        return n.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>Torsion after removal: on each side of the center of mass, the frame beam and the
    /// removable wall with the largest capacity × distance from the center of mass are removed one at
    /// a time, the model is reanalysed and TIR is recomputed; a TIR above 1.4 fails the direction.</summary>
    public static void TorsionAfterRemoval(ControlContext ctx, cSapModel sap, StructureModel m, LoadCaseNames names,
                                           string folder, DirectionOutcome o, double requiredRho)
    {
        // Tests only directions still adequate. SkipTorsion, or the waiver note from Evaluate,
        // means there is no member to remove.
        if (!o.Adequate || o.SkipTorsion || o.Limits.Any(l => l.StartsWith("تبصرهٔ ۲"))) return;

        // With no TIR rows before removal the torsion condition does not apply, so the direction
        // is finished as passing without any reanalysis.
        if (o.TirBefore.Count == 0)
        {
            o.Limits.Add("امتداد " + o.Axis.Name() + ": شرط پیچشی بدون دیافراگم صلب/نیمه‌صلب موضوعیت ندارد.");
            FinishAdequate(o); return;
        }

        var qual = new HashSet<string>(o.Qualifying);
        var mech = new StoryMechanism(m, o.Axis);
        var axis = o.Axis;
        // Every qualifying story needs a center of mass to place members on a side. The first
        // missing one fails the direction at the required ρ before the model is changed.
        foreach (var sn in o.Qualifying)
        {
            if (m.Story(sn).HasCM) continue;
            o.Adequate = false; o.Rho = requiredRho;
            o.Reasons.Add("امتداد " + axis.Name() + "، طبقه " + sn + ": مرکز جرم در جدول «Centers Of Mass And Rigidity» نیست — انتخاب عضو برای حذف ممکن نشد.");
            return;
        }

        // one beam and one wall candidate per side of the center of mass
        var picks = new List<object>();
        // For each side (sign −1 and +1), at most one frame beam and one removable wall are
        // picked, so at most four reanalyses run. Members exactly on the center-of-mass line have
        // sign 0 and are never picked.
        foreach (int sign in new[] { -1, 1 })
        {
            BeamInfo pickBeam = null; double pickBeamCap = 0;
            foreach (var b in mech.FrameBeams().Where(b => qual.Contains(b.Story) && b.Cos(axis) >= 0.7071))
            {
                var s = m.Story(b.Story);
                double ha = axis.Across(b.MidX - s.XCM, b.MidY - s.YCM);
                if (Math.Sign(ha) != sign) continue;
                double cap = (b.MnNegI + b.MnPosI + b.MnNegJ + b.MnPosJ) * Math.Abs(ha);   // capacity × distance from center of mass
                // With end moments 100, 80, 100 and 80 at an offset of 5, the score is 360 × 5 =
                // 1800. A candidate needs a score above 0 and strictly above the current best.
                if (cap > pickBeamCap) { pickBeamCap = cap; pickBeam = b; }
            }
            if (pickBeam != null) picks.Add(pickBeam);

            PierInfo pickWall = null; double pickWallCap = 0;
            foreach (var p in mech.RemovablePiers().Where(p => qual.Contains(p.Story)))
            {
                var s = m.Story(p.Story);
                double ha = axis.Across(p.MidX - s.XCM, p.MidY - s.YCM);
                if (Math.Sign(ha) != sign) continue;
                // Walls are scored by their shear capacity along the axis times the same offset.
                double cap = p.V(axis) * Math.Abs(ha);
                if (cap > pickWallCap) { pickWallCap = cap; pickWall = p; }
            }
            if (pickWall != null) picks.Add(pickWall);
        }

        // MemberRemoval edits the live SAP model. Each pick is removed, analysed and restored in
        // the finally block before the next pick, including when the analysis throws or the loop
        // returns early.
        var rem = new MemberRemoval(sap);
        int n = 0;
        foreach (var pick in picks)
        {
            n++;
            var bm = pick as BeamInfo; var w = pick as PierInfo;
            string label = bm != null ? "تیر " + bm.Name + " (" + bm.Story + ")" : "دیوار " + w.Label + " (" + w.Story + ")";
            ctx.Log("   پیچش پس از حذف " + label + " — تحلیل " + n + " از " + picks.Count + "…");
            try
            {
                if (bm != null) rem.RemoveBeam(bm); else rem.RemovePier(w);
                // A nonzero return code becomes an exception after the analysis counter is
                // incremented. The exception leaves this method once finally has restored the
                // model.
                int rc = sap.Analyze.RunAnalysis();
                AnalysisCounter.Analyses++;
                if (rc != 0) throw new Exception("تحلیل پس از حذف خطا داد — کد " + rc);
                // Each analysis writes its TIR table to its own file, numbered by the pick
                // counter; only qualifying stories are compared.
                var tr = SeismicTables.Tir(ctx, sap, folder, "04_tir_" + axis.Name() + "_" + n + ".csv", names, axis);
                var worst = tr == null ? null : tr.Values.Where(r => qual.Contains(r.Story)).OrderByDescending(r => r.Tir).FirstOrDefault();
                // Every analysed pick leaves a row in TorsionRows, with dashes when no TIR row was
                // found.
                o.TorsionRows.Add(new[] { label, worst == null ? "-" : worst.Story,
                    worst == null ? "-" : worst.Tir.ToString("F3"), worst == null ? "-" : worst.Case });
                // The first pick whose worst TIR exceeds 1.4 fails the direction at the required ρ
                // and stops, so the remaining picks are not analysed.
                if (worst != null && worst.Tir > ExtremeTir)
                {
                    o.Adequate = false; o.Rho = requiredRho;
                    o.GoverningStory = worst.Story; o.GoverningMember = label;
                    o.Reasons.Add((o.Edition4 ? "بند ۳-۳-۲-۲-ب ِ ویرایش ۴" : "بند ۳-۵-۲-الف (۲)") + ": حذف " + label + " در طبقه " + worst.Story
                                + " نامنظمی پیچشی شدید می‌سازد — TIR = " + worst.Tir.ToString("F3") + " > ۱٫۴ ("
                                + worst.Case + ")");
                    return;
                }
            }
            finally { rem.Restore(); }
        }
        // Reached only when no pick exceeded 1.4, including when no candidate was found at all.
        o.Limits.Add("امتداد " + o.Axis.Name() + ": شرط پیچشی با حذفِ " + picks.Count + " عضوِ اثرگذار (در هر طرف مرکز جرم، تیر و دیوار با بیشترین «ظرفیت × فاصله از مرکز جرم») سنجیده شد، نه با حذفِ تک‌تک اعضا.");
        FinishAdequate(o);
    }

    /// <summary>
    /// Marks the direction as passing with ρ = 1.0. The added reason names the edition's conditions
    /// and, when there is one, the first removal's reduction.
    /// </summary>
    private static void FinishAdequate(DirectionOutcome o)
    {
        o.Adequate = true; o.Rho = 1.0;
        var strength = o.Removals.FirstOrDefault();
        o.Reasons.Add("امتداد " + o.Axis.Name() + ": " + (o.Edition4 ? "هر دو شرط بند ۳-۳-۲-۲-ب ِ ویرایش ۴ (کاهش مقاومت ≤ ۳۳٪، بی پیچشیِ شدید)" : "هر دو شرط بند ۳-۵-۲-الف") + " برقرار است"
                      + (strength == null ? "" : " — بیشترین کاهش مقاومت " + (strength.Reduction * 100).ToString("F1") + "٪ با حذف " + strength.Kind + " " + strength.Element + " در طبقه " + strength.AffectedStory)
                      + " — ρ = ۱٫۰");
    }

    /// <summary>
    /// True when either end of the beam is the top or bottom point of a column in one of the given
    /// stories. A beam whose ends meet no column, or only columns of other stories, gives false.
    /// </summary>
    private static bool Touches(StructureModel m, BeamInfo b, HashSet<string> stories)
    {
        foreach (var pt in new[] { b.Pt1, b.Pt2 })
        {
            List<ColumnInfo> cols;
            if (m.ColumnsByTopPt.TryGetValue(pt, out cols) && cols.Any(c => stories.Contains(c.Story))) return true;
            if (m.ColumnsByBotPt.TryGetValue(pt, out cols) && cols.Any(c => stories.Contains(c.Story))) return true;
        }
        return false;
    }
}
