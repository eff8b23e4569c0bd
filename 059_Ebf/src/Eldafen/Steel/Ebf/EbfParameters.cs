/*
 * Reads the four check settings from the form through ControlContext, applying defaults and
 * replacing out-of-range input.
 */
using System;
using Etabs.Sdk;

namespace Eldafen.Steel.Ebf
{
    public class EbfParameters
    {
        public double RyFactor { get; set; }
        public double CdFactor { get; set; }
        public bool   AutoUpgrade { get; set; }
        public int    MaxIterations { get; set; }

        public static EbfParameters FromForm(ControlContext ctx)
        {
            double ry = ctx.GetNumber("RyFactor", 1.2);
            // Values below 1.0 are replaced by the default, not clamped: 0.8 becomes 1.2.
            if (ry < 1.0) ry = 1.2;
            double cd = ctx.GetNumber("CdFactor", 4.0);
            if (cd < 1.0) cd = 4.0;
            bool auto = ctx.GetBool("AutoUpgrade", true);
            // Rounded first, then clamped to the range 1..10, so 0.4 gives 1 and 12 gives 10.
            int maxIt = (int)Math.Round(ctx.GetNumber("MaxIterations", 3));
            if (maxIt < 1) maxIt = 1;
            if (maxIt > 10) maxIt = 10;
            // With AutoUpgrade off, MaxIterations is forced to 1 whatever was entered.
            return new EbfParameters
            {
                RyFactor = ry,
                CdFactor = cd,
                AutoUpgrade = auto,
                MaxIterations = auto ? maxIt : 1,
            };
        }
    }
}
