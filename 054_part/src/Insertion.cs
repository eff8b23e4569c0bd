using System;
using ETABSv1;

/// <summary>
/// جابه‌جایی نقطهٔ درج قاب در پلان
/// </summary>
public static class Insertion {
    /// <summary>
    /// جابه‌جایی ابتدای قاب نسبت به نقطهٔ گرهِ مبنا، در دستگاه مختصات کل ساختمان [mm].
    /// </summary>
    public static double[] PlanShift(cSapModel sap, string frame) {
        return PlanShift(sap, frame, false);
    }

    /// <summary>
    /// همان محاسبه؛ با endJ برای انتهای j.
    /// </summary>
    public static double[] PlanShift(cSapModel sap, string frame, bool endJ) {
        // Any failed API call or exception yields [0,0].
        try {
            int pier = 0;
            bool cardinal = false, autoOffset = false;
            double[] i = null, j = null;
            string csys = "";
            if (sap.FrameObj.GetInsertionPoint(frame, ref pier, ref cardinal, ref autoOffset, ref i, ref j, ref csys) != 0) return new double[2];

            double[] m = new double[9];
            // The matrix is read by rows, with m[0..2] giving global X and m[3..5] global Y. Z is
            // ignored in plan.
            if (sap.FrameObj.GetTransformationMatrix(frame, ref m, true) != 0 || m == null || m.Length < 9) return new double[2];
            double ox = 0, oy = 0;
            double[] point = endJ ? j : i;
            if (point != null && point.Length >= 3) {
                // Offsets in any other system are used as global values unchanged.
                if (string.Equals(csys, "Local", StringComparison.OrdinalIgnoreCase)) {
                    // جابه‌جایی محلی با ماتریس تبدیل به دستگاه کل برده می‌شود.
                    ox = m[0] * point[0] + m[1] * point[1] + m[2] * point[2];
                    oy = m[3] * point[0] + m[4] * point[1] + m[5] * point[2];
                } else { ox = point[0]; oy = point[1]; }
            }

            // Only cardinal points 1–9 shift by section size, and only for rectangular or circular
            // sections. Others keep the end offset alone.
            if (pier >= 1 && pier <= 9) {
                string prop = "", sectionType = "";
                sap.FrameObj.GetSection(frame, ref prop, ref sectionType);
                string shape = "", conc = "", sr = "", lt = "";
                double width = 0, thickness = 0; int rebar = 0;
                bool rectangle = sap.PropFrame.GetRectangle(prop, ref shape, ref conc, ref width, ref thickness, ref rebar, ref sr, ref lt) == 0;
                // A circle uses its diameter in both directions.
                if (!rectangle && sap.PropFrame.GetCircle(prop, ref shape, ref conc, ref width, ref rebar, ref sr, ref lt) == 0) { thickness = width; rectangle = true; }
                if (rectangle) {
                    // نقطهٔ کاردینال ۱ تا ۹ جابه‌جایی نسبت به مرکز مقطع را در محورهای محلی مقطع می‌دهد.
                    int across = (pier - 1) / 3 - 1, along = (pier - 1) % 3 - 1;
                    ox -= (across * width / 2.0) * m[1] + (along * thickness / 2.0) * m[2];
                    oy -= (across * width / 2.0) * m[4] + (along * thickness / 2.0) * m[5];
                }
            }
            return new[] { ox, oy };
        } catch { return new double[2]; }
    }
}
