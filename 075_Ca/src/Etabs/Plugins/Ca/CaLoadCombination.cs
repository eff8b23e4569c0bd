/*
 * Holds one named load combination with its clause, an ultimate-limit-state flag and a factor for
 * each of dead, live, snow, wind and earthquake load.
 */
namespace Etabs.Plugins.Ca
{
    /// <summary>
    /// NBC 2020 Cl. 4.1.3.1 load combinations (SI units).
    /// </summary>
    public sealed class CaLoadCombination
    {
        public string Name { get; private set; }
        public string Clause { get; private set; }
        public bool IsUls { get; private set; }
        /// <summary>
        /// D through E store the factors exactly as passed; this class neither validates nor
        /// applies them.
        /// </summary>
        public double D { get; private set; }
        public double L { get; private set; }
        public double S { get; private set; }
        public double W { get; private set; }
        public double E { get; private set; }

        public CaLoadCombination(string name, string clause, bool isUls,
                                 double d, double l, double s, double w, double e) {
            Name = name;
            Clause = clause;
            IsUls = isUls;
            D = d;
            L = l;
            S = s;
            W = w;
            E = e;
        }
    }
}
