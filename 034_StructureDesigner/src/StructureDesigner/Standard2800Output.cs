/*
 * Holds the results of one seismic-coefficient and period calculation for the X and Y directions;
 * Code2800Ed4.Calculate creates it, and each direction has its own period, spectrum factors,
 * coefficients and system factors.
 */
namespace StructureDesigner
{
    /// <summary>
    /// نتیجهٔ محاسبهٔ ضریب زلزله و زمان تناوب بر اساس استاندارد ۲۸۰۰
    /// </summary>
    public class Standard2800Output
    {
        /// <summary>
        /// Code2800Ed4.Calculate sets this to 4.
        /// </summary>
        public int Edition { get; set; }
        /// <summary>
        /// Factor on the empirical period that caps the analytical period (1.25 in edition 4).
        /// </summary>
        public double AnalyticalPeriodCapUsed { get; set; }
        public double A { get; set; }
        public double S0 { get; set; }
        public double S { get; set; }
        public double NX { get; set; }
        public double B1X { get; set; }
        public double BX { get; set; }
        public double NY { get; set; }
        public double B1Y { get; set; }
        public double BY { get; set; }
        public double Fs { get; set; }
        public double F1 { get; set; }
        public double SMS { get; set; }
        public double SM1 { get; set; }
        public double SDS { get; set; }
        public double SD1 { get; set; }
        public double T0 { get; set; }
        public double Ts { get; set; }
        public double TL { get; set; }
        public double EmpiricalPeriodX { get; set; }
        public double FinalPeriodX { get; set; }
        /// <summary>
        /// When the importance factor is below 1.4, this is the larger of the ETABS period and the
        /// final period; otherwise it equals FinalPeriodX.
        /// </summary>
        public double DriftPeriodX { get; set; }
        public double SaX { get; set; }
        public double CX { get; set; }
        public double KX { get; set; }
        public double CDriftX { get; set; }
        public double KDriftX { get; set; }
        public double CminX { get; set; }
        public double RuX { get; set; }
        public double CdX { get; set; }
        public double Omega0X { get; set; }
        public double EmpiricalPeriodY { get; set; }
        public double FinalPeriodY { get; set; }
        public double DriftPeriodY { get; set; }
        public double SaY { get; set; }
        public double CY { get; set; }
        public double KY { get; set; }
        public double CDriftY { get; set; }
        public double KDriftY { get; set; }
        public double CminY { get; set; }
        public double RuY { get; set; }
        public double CdY { get; set; }
        public double Omega0Y { get; set; }
        /// <summary>
        /// Shared minimum 0.12 × A × I, copied into CminX and CminY; for example, A = 0.35 and I =
        /// 1.0 give 0.042.
        /// </summary>
        public double Cmin { get; set; }
    }
}
