// Stand-in for the ETABS API: unit systems (eUnits) and conversion factors between them.
using System;

namespace ETABSv1
{
    internal static class UnitsInfo
    {
        /// <summary>Size of the length unit in metres.</summary>
        public static double Length(eUnits u)
        {
            string n = u.ToString();
            if (n.Contains("_mm_")) return 0.001;
            if (n.Contains("_cm_")) return 0.01;
            if (n.Contains("_m_")) return 1.0;
            if (n.Contains("_in_")) return 0.0254;
            if (n.Contains("_ft_")) return 0.3048;
            return 1.0;
        }

        /// <summary>Size of the force unit in newtons.</summary>
        public static double Force(eUnits u)
        {
            string n = u.ToString();
            if (n.StartsWith("lb_")) return 4.4482216152605;
            if (n.StartsWith("kip_")) return 4448.2216152605;
            if (n.StartsWith("kN_")) return 1000.0;
            if (n.StartsWith("kgf_")) return 9.80665;
            if (n.StartsWith("N_")) return 1.0;
            if (n.StartsWith("Ton_")) return 9806.65;
            return 1.0;
        }

        /// <summary>Size of one temperature degree, in degrees Celsius.</summary>
        public static double Degree(eUnits u) { return u.ToString().EndsWith("_F") ? 5.0 / 9.0 : 1.0; }

        /// <summary>Multiply a value of dimension L^l F^f T^t expressed in 'from' by this to express it in 'to'.</summary>
        public static double Factor(eUnits from, eUnits to, int l, int f, int t)
        {
            if (from == to) return 1.0;
            return Math.Pow(Length(from) / Length(to), l) * Math.Pow(Force(from) / Force(to), f) * Math.Pow(Degree(from) / Degree(to), t);
        }

        public static bool TryParse(string s, out eUnits u)
        {
            u = eUnits.kN_m_C;
            if (string.IsNullOrWhiteSpace(s)) return false;
            int n;
            if (int.TryParse(s, out n) && Enum.IsDefined(typeof(eUnits), n)) { u = (eUnits)n; return true; }
            foreach (eUnits v in Enum.GetValues(typeof(eUnits)))
                if (string.Equals(v.ToString(), s.Trim(), StringComparison.OrdinalIgnoreCase)) { u = v; return true; }
            return false;
        }
    }
}
