/*
 * Decides, under the edition-4 rules, whether the frame must carry 25 percent with the walls at 50
 * percent, or the simplified split of 30 percent frame and 100 percent wall. Resolve reads the
 * requested method from the form text and counts stories and height through RoofStories. It allows
 * the simplified way only when the building qualifies, then logs the outcome with any notes. Under
 * edition 5 it returns a default DualRule without reading anything.
 */
using System;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// ۲۸۰۰ ویرایش ۴، بند ۱-۸-۴ و تبصرهٔ ۱ آن: سهمِ قاب و دیوار در سیستمِ دوگانه.
/// راهِ ساده فقط برای سازهٔ کمتر از ۸ طبقه یا کمتر از ۳۰ متر پذیرفته می‌شود.
/// </summary>
public static class DualSystem4
{
    public const double FrameShare = 0.25;
    public const double WallShare = 0.50;
    public const double SimplifiedFrameShare = 0.30;
    public const double SimplifiedWallShare = 1.00;
    public const int StoryLimit = 8;
    public const double HeightLimit = 30.0;
    public const string MethodKey = "DualMethod4";
    public const string MethodStiffness = "توزیع با سختی: قاب ۲۵٪ و دیوار ۵۰٪";
    public const string MethodSimplified = "راه ساده تبصره ۱: دیوار ۱۰۰٪ و قاب ۳۰٪";

    /// <summary>
    /// Either condition is enough: 10 stories at 25 m qualifies, while 8 stories at 30 m does not.
    /// </summary>
    public static bool IsEligible(int stories, double height)
    {
        return stories < StoryLimit || height < HeightLimit;
    }

    public static DualRule Resolve(ControlContext ctx, cSapModel sap)
    {
        DualRule rule = new DualRule();
        rule.Edition = ctx.Is2800Edition4 ? 4 : 5;
        if (!rule.IsEdition4)
        {
            // Edition 5 keeps the defaults, so FrameShare is 0.25 and nothing is logged.
            return rule;
        }

        string raw = (ctx.GetText(MethodKey, "") ?? "").Trim();
        // Any text naming the simplified way, or containing 100 in Persian or Latin digits, counts
        // as a request.
        rule.SimplifiedAsked = raw.Contains("ساده") || raw.Contains("۱۰۰") || raw.Contains("100");
        RoofStoriesOutcome roof = null;
        RoofStories.Reset();
        try
        {
            roof = RoofStories.Get(ctx, sap, ctx.GetText("BaseStoryName", ""));
        }
        catch (Exception ex)
        {
            rule.Notes.Add("⚠ تعدادِ طبقه و ارتفاع خوانده نشد: " + ex.Message);
        }

        // If reading failed or threw, StoriesRead and Eligible keep their false defaults, so a
        // simplified request below is refused with a note.
        if (roof != null && roof.Read)
        {
            rule.StoriesRead = true;
            rule.Stories = roof.CountedStoryCount;
            rule.Height = roof.Height;
            rule.TopStory = roof.SeismicTopStory ?? roof.HeightTop ?? "";
            rule.Eligible = IsEligible(rule.Stories, rule.Height);
            foreach (string note in roof.Warnings)
            {
                rule.Notes.Add(note);
            }
        }
        else if (roof != null && !string.IsNullOrEmpty(roof.Problem))
        {
            rule.Notes.Add("⚠ " + roof.Problem);
        }

        if (rule.SimplifiedAsked)
        {
            if (rule.Eligible)
            {
                rule.Simplified = true;
            }
            else
            {
                rule.Notes.Add("⚠ راهِ سادهٔ تبصرهٔ ۱ خواسته شد، ولی "
                               + (rule.StoriesRead
                                  ? "ساختمان ۸ طبقه یا بیشتر و ۳۰ m یا بلندتر است"
                                  : "شرطش با مدل سنجیده نشد")
                               + "؛ کنترل با توزیعِ سختی (قاب ۲۵٪، دیوار ۵۰٪) انجام شد.");
            }
        }

        ctx.Log("ℹ ۲۸۰۰ ویرایش ۴، بند ۱-۸-۴: " + rule.EligibilityText + " — "
                + (rule.Simplified ? "راهِ ساده: دیوار ۱۰۰٪ و قاب ۳۰٪" : "قاب ۲۵٪ و دیوار ۵۰٪"));
        foreach (string note in rule.Notes)
        {
            ctx.Log("   " + note);
        }
        return rule;
    }
}
