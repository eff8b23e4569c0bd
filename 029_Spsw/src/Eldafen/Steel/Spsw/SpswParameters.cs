/*
 * Reads the SPSW run settings from the form through ControlContext and replaces out-of-range
 * values with defaults, so later steps get Ry of at least 1, a minimum L/h of at least 0.2 and an
 * iteration count from 1 to 10.
 */
using Etabs.Sdk;
using ETABSv1;

namespace Eldafen.Steel.Spsw
{
    public class SpswParameters
    {
        // ضریب Ry (نسبت تنش تسلیم مورد انتظار به تنش تسلیم اسمی)
        public double RyFactor { get; set; }
        // محدوده نسبت ابعادی L/h پنل ورق جان
        public double MinAspectRatio { get; set; }
        public double MaxAspectRatio { get; set; }
        public bool AutoUpgrade { get; set; }
        public int MaxIterations { get; set; }
        public bool AllowNewSections { get; set; }

        public static SpswParameters FromForm(ControlContext ctx)
        {
            double ry = ctx.GetNumber("RyFactor", 1.2);
            if (ry < 1.0) ry = 1.2;

            double minAr = ctx.GetNumber("MinAspectRatio", 0.8);
            if (minAr < 0.2) minAr = 0.8;
            double maxAr = ctx.GetNumber("MaxAspectRatio", 2.5);
            // A maximum that is not above the minimum is reset to 2.5; for example, 0.8 and 0.5
            // give 2.5.
            if (maxAr <= minAr) maxAr = 2.5;

            bool auto = ctx.GetBool("AutoUpgrade", true);
            // The count is rounded and then clamped: 3.6 gives 4, 0 gives 1 and 15 gives 10.
            int iter = (int)System.Math.Round(ctx.GetNumber("MaxIterations", 3.0));
            if (iter < 1) iter = 1;
            if (iter > 10) iter = 10;

            bool allowNew = ctx.GetBool("AllowNewSections", true);

            // With auto-upgrade off, the clamped count is ignored and MaxIterations is forced to
            // 1.
            return new SpswParameters
            {
                RyFactor = ry,
                MinAspectRatio = minAr,
                MaxAspectRatio = maxAr,
                AutoUpgrade = auto,
                MaxIterations = auto ? iter : 1,
                AllowNewSections = allowNew
            };
        }
    }
}
