using System;
using System.Linq;
using Etabs.Sdk;
using System.Collections.Generic;

/// <summary>
/// قوانین نادیده‌گرفتن:
/// - سهمِ یک از هر 4 ستونِ قاب (بند 18.7.4.6 ACI 318-14) — فقط ستون‌های خراب
/// - ستون‌های هم‌تراز با شبکهٔ 100 میلی‌متری گروه‌بندی می‌شوند
/// - Low-Axial Force (بند 18.7.4.5) — فقط ستون‌های خراب
/// </summary>
public class IgnoreRules
{
    /// <summary>گامِ شبکهٔ هم‌ترازی برای گروه‌بندیِ مختصاتِ ستون‌ها</summary>
    public const double AlignmentGrid = 100.0;

    /// <summary>از هر چند ستونِ یک قاب، یکی مشمولِ بند 18.7.4.6 می‌شود</summary>
    public const int FourColumns = 4;

    /// <summary>نسبت P/(Ag·f'c) زیر این حد → Low Axial (بند ۱۸.۷.۴.۵)</summary>
    public const double LowAxialFactor = 0.1;

    /// <summary>متنِ حکمِ خروجی برای قانونِ چهار ستون</summary>
    public const string FourColumnNote = "بند ۹-۲۰-۶-۴-۴ (از هر ۴ ستونِ قاب یکی) — باید ۹-۲۰-۶-۴-۶ را داشته باشد";

    /// <summary>متنِ حکمِ خروجی برای نیروی محوریِ کم</summary>
    public const string LowAxialNote = "بند ۹-۲۰-۶-۴-۵ (P < 0.1·Ag·f'c) — باید ۹-۲۰-۶-۴-۶ را داشته باشد";

    #region WorkingFlow Properties

    private readonly SCWBSettings _settings;
    private readonly Dictionary<string, ColumnCoordinate> _coordinates;
    private readonly Dictionary<string, double> _axialForces;
    private readonly SectionInfoExtractor _sections;

    // ستون‌های مجاز برای قانونِ چهار ستون در هر قاب، جداگانه برای هر جهت
    private readonly HashSet<string> _allowedX = new HashSet<string>();
    private readonly HashSet<string> _allowedY = new HashSet<string>();

    // برای هر شبکهٔ پلان: تعداد ستون‌ها و بیشترین ترازِ پایه
    private readonly Dictionary<string, int> _stackCount = new Dictionary<string, int>();
    private readonly Dictionary<string, double> _stackTopBase = new Dictionary<string, double>();

    #endregion

    /// <summary>
    /// سازنده
    /// </summary>
    public IgnoreRules(
        SCWBSettings settings,
        Dictionary<string, ColumnCoordinate> coordinates,
        Dictionary<string, double> axialForces,
        SectionInfoExtractor sections,
        string topStory,
        List<ProblematicColumn> columns)
    {
        _settings = settings;
        // A null map becomes empty, so every lookup misses and the coordinate-based rules return
        // false for every column.
        _coordinates = coordinates ?? new Dictionary<string, ColumnCoordinate>();
        _axialForces = axialForces ?? new Dictionary<string, double>();
        _sections = sections;

        // _settings must be assigned before this point, because AllocateFourColumnShare calls
        // IsProblematic, which reads BCRatioLimit.
        BuildStacks();
        AllocateFourColumnShare(columns ?? new List<ProblematicColumn>());
    }

    /// <summary>
    /// Function: Snap. گرد کردنِ مختصات به شبکهٔ هم‌ترازی
    /// </summary>
    private static double Snap(double v)
    {
        // Example: 2449 → 2400, 2551 → 2600. Math.Round rounds halves to even, so 2450 → 2400 and
        // 2550 → 2600.
        return Math.Round(v / AlignmentGrid) * AlignmentGrid;
    }

    private static string PlanKey(ColumnCoordinate c)
    {
        // Columns whose X and Y snap to the same cell share one key and are treated as one
        // vertical stack across stories.
        return Snap(c.X) + "_" + Snap(c.Y);
    }

    private static string FrameKey(string story, string axis, double value)
    {
        // Example key: "Story2_X_3600". All columns on that story whose X snaps to 3600 form one
        // X-direction frame.
        return story + "_" + axis + "_" + Snap(value);
    }

    /// <summary>
    /// Function: BuildStacks. برای هر شبکهٔ پلان شمارشِ ستون‌ها و بالاترین ترازِ پایه
    /// </summary>
    private void BuildStacks()
    {
        foreach (ColumnCoordinate c in _coordinates.Values)
        {
            string k = PlanKey(c);
            int n;
            _stackCount.TryGetValue(k, out n);
            // TryGetValue leaves n at 0 on a miss, so the first column in a cell counts as 1.
            _stackCount[k] = n + 1;
            double top;
            // Keeps the highest base Z in each cell. The first column seen is always stored.
            if (!_stackTopBase.TryGetValue(k, out top) || c.Z > top)
            {
                _stackTopBase[k] = c.Z;
            }
        }
    }

    /// <summary>
    /// Function: AllocateFourColumnShare. در هر قابِ هر طبقه (جداگانه در هر جهت) با بیش از چهار ستون،
    /// یک چهارمِ تعدادِ ستون‌ها از میانِ ستون‌های خراب (به ترتیبِ کمترین نسبتِ B/C) مجاز می‌شوند
    /// </summary>
    private void AllocateFourColumnShare(List<ProblematicColumn> problematic)
    {
        // Every column with coordinates is counted, failing or not, so the quarter share is based
        // on the whole frame.
        Dictionary<string, int> frameCount = new Dictionary<string, int>();
        foreach (ColumnCoordinate c in _coordinates.Values)
        {
            foreach (string k in new string[] { FrameKey(c.Story, "X", c.X), FrameKey(c.Story, "Y", c.Y) })
            {
                int n;
                frameCount.TryGetValue(k, out n);
                frameCount[k] = n + 1;
            }
        }

        foreach (string axis in new string[] { "X", "Y" })
        {
            Dictionary<string, List<ProblematicColumn>> frames = new Dictionary<string, List<ProblematicColumn>>();
            foreach (ProblematicColumn p in problematic)
            {
                ColumnCoordinate c;
                // Columns that pass the check, or that have no coordinates, never take part of a
                // share.
                if (!IsProblematic(p) || !_coordinates.TryGetValue(p.UniqueName, out c))
                {
                    continue;
                }

                string k = FrameKey(p.Story, axis, axis == "X" ? c.X : c.Y);
                if (!frames.ContainsKey(k))
                {
                    frames[k] = new List<ProblematicColumn>();
                }

                frames[k].Add(p);
            }

            foreach (KeyValuePair<string, List<ProblematicColumn>> kv in frames)
            {
                int n;
                frameCount.TryGetValue(kv.Key, out n);
                // Frames with four or fewer columns get no share. A frame with no counted columns
                // reads 0 and is skipped too.
                if (n <= FourColumns)
                {
                    continue;
                }

                // Integer division: 5 to 7 columns give 1, 9 columns give 2.
                int count = n / FourColumns;
                HashSet<string> allowed = axis == "X" ? _allowedX : _allowedY;
                // The failing columns whose worse-direction ratio is smallest are allowed first.
                foreach (var p in kv.Value.OrderBy(x => Math.Max(x.BCMajorRatio, x.BCMinorRatio)).Take(count))
                {
                    allowed.Add(p.UniqueName);
                }
            }
        }
    }

    /// <summary>
    /// Function: ByFourColumnRule. ستون در هر دو جهت در سهمِ مجازِ قاب قرار دارد
    /// </summary>
    public bool ByFourColumnRule(ProblematicColumn column)
    {
        // The column must be allowed in both directions. A share in one direction alone does not
        // exempt it.
        return _allowedX.Contains(column.UniqueName) && _allowedY.Contains(column.UniqueName);
    }

    /// <summary>
    /// Function: IsProblematic. ستون خراب (Global Condition) – BCMaj > 1 یا BCMin > 1
    /// </summary>
    /// <param name="col">ستون خراب</param>
    /// <returns>true اگر ستون خراب باشد</returns>
    public bool IsProblematic(ProblematicColumn col)
    {
        // The comparison is strict, so a ratio equal to the limit passes. This matches the filter
        // used when the joint table is read.
        return (col.BCMajorRatio > _settings.BCRatioLimit) || 
               (col.BCMinorRatio > _settings.BCRatioLimit);
    }

    /// <summary>
    /// Function: IsTopOrLowRise. ستونی که شبکهٔ پلانش حداکثر دو ستون دارد، یا بالاترین ستونِ آن شبکه است
    /// </summary>
    public bool IsTopOrLowRise(ProblematicColumn column)
    {
        ColumnCoordinate c;
        if (!_coordinates.TryGetValue(column.UniqueName, out c))
        {
            return false;
        }

        string grid = PlanKey(c);
        int frames;
        _stackCount.TryGetValue(grid, out frames);
        double topBase;
        _stackTopBase.TryGetValue(grid, out topBase);
        // Stacks of one or two columns always qualify. Otherwise only columns whose base Z is
        // within 1.0 of the stack's highest base qualify.
        return frames <= 2 || c.Z >= topBase - 1.0;
    }

    /// <summary>
    /// Function: ByLowAxialForce — بند ۱۸.۷.۴.۵: P_u &lt; (0.1·A_g·f'_c) —
    /// فقط ستون‌هایِ بالایی و کم‌طبقه (IsTopOrLowRise) مشمول این بندند
    /// </summary>
    public bool ByLowAxialForce(ControlContext ctx, ProblematicColumn column)
    {
        // The low-axial exemption is tried only for top or low-rise columns. Others return false
        // before any force is read.
        if (!IsTopOrLowRise(column))
        {
            return false;
        }

        if (!_axialForces.ContainsKey(column.UniqueName))
        {
            return false;
        }

        double p = _axialForces[column.UniqueName];
        DetailedSectionInfo section = _sections.GetSectionInfo(column.Section);
        if (section == null)
        {
            return false;
        }

        // f'c واقعیِ سکشن؛ در نبودِ آن، مقاومتِ بتنِ تنظیمات
        double fc = SectionFc != null ? SectionFc(column.Section) : double.NaN;
        // A null SectionFc, NaN, zero or a negative value all fall back to the settings strength.
        if (double.IsNaN(fc) || fc <= 0)
        {
            fc = _settings.ConcreteStrength;
        }

        // Example: Area 160000, fc 30 → threshold 0.1 × 160000 × 30 = 480000.
        double threshold = LowAxialFactor * section.Area * fc;
        ctx.Log("   💪 P=" + p.ToString("F0") + " N, Threshold=" + threshold.ToString("F0") + " N (0.1×" + section.Area.ToString("F0") + "×" + fc + ")");
        // The comparison is strict, so a force equal to the threshold is not exempt.
        return p < threshold;
    }

    /// <summary>خواندنِ f'c واقعیِ سکشن از ایتبس — برای حدِ ۱۸.۷.۴.۵</summary>
    public Func<string, double> SectionFc;
}
