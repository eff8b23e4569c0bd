using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>کاهش مقاومت جانبی یک طبقه با حذف یک عضو (V بر حسب N).</summary>
public class RemovalResult
{
    public string Kind, Element, ElementStory, AffectedStory;
    public double V0, V1;
    public double Reduction { get { return V0 <= 0 ? 0 : (V0 - V1) / V0; } }
}

/// <summary>
/// مقاومت جانبی طبقه با مکانیزم طبقه‌ای در یک امتداد: V = Σ (C_بالا + C_پایین) / h + Σ Vn_دیوار.
/// C در هر سر ستون = کمینهٔ Mn ستون و سهمِ ستون از Σ Mn تیرهای آن گره (نصف، اگر ستون از آن سوی گره ادامه دارد)؛
/// پای ستون گیردار: Mn ستون، مفصلی: صفر.
/// </summary>
public class StoryMechanism
{
    private readonly StructureModel m;
    private readonly Axis axis;

    public StoryMechanism(StructureModel m, Axis axis) { this.m = m; this.axis = axis; }

    /// <summary>تیرهایی که در این امتداد دست‌کم در یک سرِ گیردار به ستون می‌رسند.</summary>
    public IEnumerable<BeamInfo> FrameBeams()
    {
        return m.Beams.Where(b => b.Cos(axis) > 0.1 && ((!b.RelI && m.IsColumnJoint(b.Pt1)) || (!b.RelJ && m.IsColumnJoint(b.Pt2))));
    }

    /// <summary>دیوارهای حذف‌شدنی (جدول ۳-۳): نسبت ارتفاع طبقه به طولِ هم‌امتداد بیش از ۱.</summary>
    public IEnumerable<PierInfo> RemovablePiers()
    {
        return m.Piers.Where(p => { var s = m.Story(p.Story); double l = p.LengthAlong(axis); return s != null && l > 0 && s.Height / l > 1; });
    }

    /// <summary>مقاومت طبقه برای تاب خوردن در جهتِ مثبت (+1) یا منفی (−1) محور.</summary>
    public double Strength(StoryInfo st, int sign) { return Strength(st, sign, null, null); }

    private double Strength(StoryInfo st, int sign, BeamInfo without, PierInfo withoutPier)
    {
        if (st == null || st.Height <= 0) return 0;
        double sum = 0;
        foreach (var c in m.Columns.Where(c => c.Story == st.Name))
        {
            double mnTop = axis == Axis.X ? c.MnTopX : c.MnTopY, mnBot = axis == Axis.X ? c.MnBotX : c.MnBotY;
            double top = Math.Min(mnTop, Joint(c.TopPt, sign, without) / (m.ColumnsByBotPt.ContainsKey(c.TopPt) ? 2 : 1));
            bool fixedBase;
            double bot = m.Supports.TryGetValue(c.BotPt, out fixedBase)
                ? (fixedBase ? mnBot : 0)
                : Math.Min(mnBot, Joint(c.BotPt, sign, without) / (m.ColumnsByTopPt.ContainsKey(c.BotPt) ? 2 : 1));
            sum += (top + bot) / st.Height;
        }
        return sum + m.Piers.Where(p => p.Story == st.Name && p != withoutPier).Sum(p => p.V(axis));
    }

    /// <summary>
    /// Σ Mn تیرهای گره در این امتداد. در تاب خوردن به جهتِ مثبت، سرِ تیری که در جهتِ مثبت از گره دور می‌شود
    /// لنگر مثبت و سرِ دیگر لنگر منفی می‌گیرد.
    /// </summary>
    private double Joint(string pt, int sign, BeamInfo without)
    {
        double sum = 0;
        foreach (var b in FrameBeams())
        {
            if (b == without) continue;
            bool atI = b.Pt1 == pt && !b.RelI, atJ = b.Pt2 == pt && !b.RelJ;
            if (!atI && !atJ) continue;
            double away = atI ? axis.Along(b.X2 - b.X1, b.Y2 - b.Y1) : axis.Along(b.X1 - b.X2, b.Y1 - b.Y2);
            bool positive = away * sign > 0;
            double mn = atI ? (positive ? b.MnPosI : b.MnNegI) : (positive ? b.MnPosJ : b.MnNegJ);
            sum += mn * b.Cos(axis);
        }
        return sum;
    }

    /// <summary>
    /// حذفِ هر تیرِ قاب (زیر ۴۵ درجه با محور) و هر دیوارِ حذف‌شدنی در طبقه‌های داده‌شده؛ برای هر عضو بیشترین کاهش
    /// در طبقه‌های اثر و دو جهتِ تاب خوردن. بیشترین کاهش نخست.
    /// </summary>
    public List<RemovalResult> AllRemovals(HashSet<string> stories)
    {
        var list = new List<RemovalResult>();
        foreach (var b in FrameBeams().Where(b => b.Cos(axis) >= 0.7071))
        {
            var affected = new[] { b.Pt1, b.Pt2 }
                .SelectMany(pt => new[] { m.ColumnsByTopPt, m.ColumnsByBotPt }.SelectMany(d => d.ContainsKey(pt) ? d[pt] : new List<ColumnInfo>()))
                .Select(c => c.Story).Where(stories.Contains).Distinct();
            var worst = Worst(affected, b, null);
            if (worst != null) { worst.Kind = "تیر"; worst.Element = b.Name; worst.ElementStory = b.Story; list.Add(worst); }
        }
        foreach (var p in RemovablePiers().Where(p => stories.Contains(p.Story)))
        {
            var worst = Worst(new[] { p.Story }, null, p);
            if (worst != null) { worst.Kind = "دیوار"; worst.Element = p.Label; worst.ElementStory = p.Story; list.Add(worst); }
        }
        return list.OrderByDescending(r => r.Reduction).ToList();
    }

    private RemovalResult Worst(IEnumerable<string> stories, BeamInfo beam, PierInfo pier)
    {
        RemovalResult worst = null;
        foreach (var name in stories)
            foreach (int sign in new[] { 1, -1 })
            {
                var st = m.Story(name);
                var r = new RemovalResult { AffectedStory = name, V0 = Strength(st, sign), V1 = Strength(st, sign, beam, pier) };
                if (worst == null || r.Reduction > worst.Reduction) worst = r;
            }
        return worst;
    }
}
