/*
 * Holds one load combination: its name, its type, an ordered list of (load case, factor) terms and
 * its design-use labels. Formula turns the terms into readable text with signs and factors, and
 * marks envelope, SRSS and absolute types. The properties below read the design labels.
 */
using ETABS.Reporting.Booklet;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ETABS.Reporting.Booklet
{
    /// <summary>
    /// هر کمبینیشن بارگذاری در ETABS — نام، نوع، فرمول خطی و کاربری‌های طراحی
    /// </summary>
    public class EtCombo
    {
        public readonly List<string> Design = new List<string>();
        public readonly List<KeyValuePair<string, double>> Terms = new List<KeyValuePair<string, double>>();
        public string Name;
        public string Type;

        /// <summary>فرمول متنی کمبو</summary>
        public string Formula()
        {
            var parts = new List<string>();
            var groups = new List<KeyValuePair<double, List<string>>>();
            foreach (var t in Terms)
            {
                // Only adjacent terms whose factors differ by less than 1e-9 share a group, so
                // equal factors that are not next to each other stay separate. For example, D×1.2,
                // L×1.2, E×−1 gives the groups (D + L) at 1.2 and E at −1.
                if (groups.Count > 0 && Math.Abs(groups[groups.Count - 1].Key - t.Value) < 1e-9)
                    groups[groups.Count - 1].Value.Add(t.Key);
                else groups.Add(new KeyValuePair<double, List<string>>(t.Value, new List<string> { t.Key }));
            }
            foreach (var g in groups)
            {
                string nm = g.Value.Count == 1 ? g.Value[0] : "(" + string.Join(" + ", g.Value) + ")";
                // A negative group always gets "− ", even when it comes first. A positive group
                // gets "+ " unless it comes first.
                string sign = g.Key < 0 ? "− " : (parts.Count == 0 ? "" : "+ ");
                // Only the size of the factor is written. It is left out when its formatted text
                // is "1".
                parts.Add(sign + (EtabsTextModel.F(Math.Abs(g.Key)) == "1" ? "" : EtabsTextModel.F(Math.Abs(g.Key)) + " ") + nm);
            }
            string f = string.Join(" ", parts);
            // A null Type counts as empty, so no prefix is added. The checks run in this order:
            // envelope, then srss, then abs.
            string t2 = (Type ?? "").ToLowerInvariant();
            if (t2.Contains("envelope")) f = "پوش: " + f;
            else if (t2.Contains("srss")) f = "SRSS: " + f;
            else if (t2.Contains("abs")) f = "قدرمطلق: " + f;
            return f;
        }

        /// <summary>
        /// Compares a prefix without regard to case, against every design label. The result is
        /// false when Design is empty.
        /// </summary>
        public bool ForConcrete => Design.Any(d => d.StartsWith("Concrete", StringComparison.OrdinalIgnoreCase));
        public bool ForWall => Design.Any(d => d.StartsWith("Wall", StringComparison.OrdinalIgnoreCase));

        public string DesignKind
        {
            get
            {
                // Returns the text after the first colon of the first label where that text is not
                // empty. It returns "" when no label qualifies.
                return Design.Select(d => d.Contains(":") ? d.Substring(d.IndexOf(':') + 1) : "").FirstOrDefault(x => x.Length > 0) ?? "";
            }
        }
    }
}
