using System.Collections.Generic;
using System.Globalization;
using Etabs.Sdk;

/// <summary>
/// شرطِ سهمِ قاب و دیوار در ساختمان‌های دوگانه، برای آیین‌نامهٔ ۲۸۰۰ ویرایش ۴ (بند ۱-۸-۴).
///
///   ۱) قاب حداقل ۲۵٪ و دیوار حداقل ۵۰٪ نیروی لرزه‌ای طبقه.
///   ۲) تبصرهٔ ۱: در ساختمان‌های کمتر از ۸ طبقه یا کمتر از ۳۰ متر می‌توان دیوارها را برای
///      ۱۰۰٪ و قاب‌ها را برای حداقل ۳۰٪ نیرو طراحی کرد.
/// </summary>
public class DualRule
{
    public bool SimplifiedAsked;
    public bool StoriesRead;
    public int Stories;
    public double Height;
    /// <summary>
    /// Stays false when the story count and height were not read.
    /// </summary>
    public bool Eligible;            // کمتر از ۸ طبقه یا کمتر از ۳۰ متر
    public bool Simplified;          // راه ساده: دیوار ۱۰۰٪ و قاب ۳۰٪ — «می‌توان»، نه الزام
    public string TopStory = "";
    public List<string> Notes = new List<string>();

    public bool IsEdition4 { get { return Edition == 4; } }

    /// <summary>ویرایشِ ۲۸۰۰؛ سهمِ قاب و دیوار فقط در ویرایش ۴ سنجیده می‌شود.</summary>
    public int Edition = 5;

    /// <summary>
    /// Simplified gives 0.30 for the frame and 1.00 for the wall, otherwise 0.25 and 0.50.
    /// </summary>
    public double FrameShare { get { return Simplified ? DualSystem4.SimplifiedFrameShare : DualSystem4.FrameShare; } }
    public double WallShare { get { return Simplified ? DualSystem4.SimplifiedWallShare : DualSystem4.WallShare; } }

    public string EligibilityText
    {
        get
        {
            if (!StoriesRead)
                return "تعدادِ طبقه و ارتفاع خوانده نشد؛ شرطِ تبصرهٔ ۱ سنجیده نشد.";
            return string.Format(CultureInfo.InvariantCulture,
                "{0} طبقه از ترازِ پایه تا {1}، H = {2:0.00} m ← {3}",
                Stories,
                TopStory,
                Height,
                Eligible
                    ? "شرطِ تبصرهٔ ۱ ِ بند ۱-۸-۴ برقرار است (کمتر از ۸ طبقه یا کمتر از ۳۰ m)"
                    : "شرطِ تبصرهٔ ۱ ِ بند ۱-۸-۴ برقرار نیست (۸ طبقه یا بیشتر و ۳۰ m یا بیشتر)");
        }
    }
}

public static class DualSystem4
{
    public const double FrameShare = 0.25;
    public const double WallShare = 0.50;
    public const double SimplifiedFrameShare = 0.30;
    public const double SimplifiedWallShare = 1.00;
    public const int StoryLimit = 8;       // «کمتر از ۸ طبقه»
    public const double HeightLimit = 30.0; // «کمتر از ۳۰ متر»

    public const string MethodKey = "DualMethod4";
    public const string MethodStiffness = "توزیع با سختی: قاب ۲۵٪ و دیوار ۵۰٪";
    public const string MethodSimplified = "راه ساده تبصره ۱: دیوار ۱۰۰٪ و قاب ۳۰٪";

    /// <summary>شرطِ تبصرهٔ ۱؛ false، یعنی ساختمان باید با تحلیلِ تفضیلی کنترل شود.</summary>
    public static bool IsEligible(int stories, double height)
    {
        // Either limit alone is enough. For example, 10 stories at 25 m or 6 stories at 40 m are
        // eligible, while 8 stories at 30 m are not.
        return stories < StoryLimit || height < HeightLimit;
    }

    /// <summary>
    /// سهمِ این اجرا را می‌خواند و شرط را می‌سنجد. اگر کاربر راهِ ساده را خواسته ولی
    /// ساختمان شرطِ تبصره را ندارد، کنترل با توزیعِ سختی انجام و در یادداشت‌ها نوشته می‌شود.
    /// </summary>
    public static DualRule Resolve(ControlContext ctx, ETABSv1.cSapModel sap)
    {
        var rule = new DualRule { Edition = ctx.Is2800Edition4 ? 4 : 5 };
        // For edition 5 the rule is returned unresolved, and WallShare then reads 0.50.
        if (!rule.IsEdition4) return rule;

        string choice = (ctx.GetText(MethodKey, "") ?? "").Trim();
        // Matches the simplified label by "ساده" or by 100 in either digit set. The stiffness
        // label contains neither, and an empty choice means the stiffness split.
        rule.SimplifiedAsked = choice.Contains("ساده") || choice.Contains("۱۰۰") || choice.Contains("100");

        RoofStoriesOutcome heights = null;
        RoofStories.Reset();
        // A read failure is only noted. Eligible then stays false, so a simplified request falls
        // back to the stiffness split.
        try
        {
            heights = RoofStories.Get(ctx, sap, ctx.GetText("BaseStoryName", ""));
        }
        catch (System.Exception exc)
        {
            rule.Notes.Add("⚠ تعدادِ طبقه و ارتفاع خوانده نشد: " + exc.Message);
        }

        if (heights != null && heights.Read)
        {
            rule.StoriesRead = true;
            rule.Stories = heights.CountedStoryCount;
            rule.Height = heights.Height;
            // The seismic top story is preferred, then the top used for the height, then empty
            // text.
            rule.TopStory = heights.SeismicTopStory ?? heights.HeightTop ?? "";
            rule.Eligible = IsEligible(rule.Stories, rule.Height);
            foreach (string note in heights.Warnings) rule.Notes.Add(note);
        }
        else if (heights != null && !string.IsNullOrEmpty(heights.Problem))
        {
            rule.Notes.Add("⚠ " + heights.Problem);
        }

        if (rule.SimplifiedAsked)
        {
            // Simplified is set only when it was asked for and the building is eligible.
            if (rule.Eligible)
            {
                rule.Simplified = true;
            }
            else
            {
                rule.Notes.Add(
                    "⚠ راهِ سادهٔ تبصرهٔ ۱ خواسته شد، ولی " +
                    (rule.StoriesRead
                        ? "ساختمان ۸ طبقه یا بیشتر و ۳۰ m یا بلندتر است"
                        : "شرطش با مدل سنجیده نشد") +
                    "؛ کنترل با توزیعِ سختی (قاب ۲۵٪، دیوار ۵۰٪) انجام شد.");
            }
        }

        ctx.Log("ℹ ۲۸۰۰ ویرایش ۴، بند ۱-۸-۴: " + rule.EligibilityText +
                " — " + (rule.Simplified ? "راهِ ساده: دیوار ۱۰۰٪ و قاب ۳۰٪" : "قاب ۲۵٪ و دیوار ۵۰٪"));
        foreach (string note in rule.Notes) ctx.Log("   " + note);

        return rule;
    }
}
