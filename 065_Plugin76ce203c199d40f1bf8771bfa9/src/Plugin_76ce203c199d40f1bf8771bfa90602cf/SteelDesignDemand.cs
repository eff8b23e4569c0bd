using System;
using System.Linq;

namespace Plugin_76ce203c199d40f1bf8771bfa90602cf
{
    /// <summary>
    /// Holds the per-member design ratios read back for one steel frame object. GoverningRatio,
    /// RatioType and GoverningCombo are stored values; nothing in this class derives them from the
    /// individual ratios.
    /// </summary>
    public class SteelDesignDemand
    {
        public string UniqueName { get; set; }
        public string DesignSection { get; set; }

        // ═══ نسبت‌های جداگانه ═══
        public double PMMRatio { get; set; }          // نسبت P-M (اندرکنش محوری-خمشی)
        public double AxialRatio { get; set; }        // نسبت محوری
        public double MMajRatio { get; set; }         // نسبت خمش محور قوی
        public double MMinRatio { get; set; }         // نسبت خمش محور ضعیف
        public double VMajRatio { get; set; }         // نسبت برش محور قوی
        public double VMinRatio { get; set; }         // نسبت برش محور ضعیف

        // ═══ مقدار D/C حاکم ═══
        public double GoverningRatio { get; set; }
        public string RatioType { get; set; }
        public string GoverningCombo { get; set; }

        // ═══ وضعیت طراحی ═══
        public string Status { get; set; }
        public string ErrorSummary { get; set; }
        public string WarningSummary { get; set; }
        /// <summary>
        /// Kept separate from Status and ErrorSummary, so callers must test this flag itself.
        /// </summary>
        public bool HasDesignError { get; set; }

        // ═══ بیشینه نسبت‌های خمشی/برشی ═══
        public double MaxFlexureRatio { get { return Math.Max(MMajRatio, MMinRatio); } }
        /// <summary>
        /// The larger of the two axis shear ratios; for example, 0.42 and 0.87 give 0.87.
        /// </summary>
        public double MaxShearRatio { get { return Math.Max(VMajRatio, VMinRatio); } }
    }
}
