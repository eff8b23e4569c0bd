/*
 * Divides the beam length by the divisor and rounds the result up to a whole number, then up to
 * the next multiple of Step, writing each stage to the report.
 */
using System;
using System.IO;

public static class AllowableDeflection
{
    public const int Step = 5;

    public static double Compute(double beamLengthCM, double divisorValue, StreamWriter reportFile)
    {
        double raw = beamLengthCM / divisorValue;
        reportFile.WriteLine("  محاسبه اولیه: " + beamLengthCM + " / " + divisorValue + " = " + raw + " سانتیمتر");
        double rounded = Math.Ceiling(raw);
        reportFile.WriteLine("  گرد شده به بالا: " + rounded + " سانتیمتر");
        if (rounded % Step != 0)
        {
            // For example, 23 cm gives (int)(23/5) = 4, and (4 + 1) × 5 = 25.
            rounded = ((int)(rounded / Step) + 1) * Step;
            reportFile.WriteLine("  گرد شده به مضرب " + Step + ": " + rounded + " سانتیمتر");
        }

        return rounded;
    }
}
