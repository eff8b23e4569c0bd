// Stand-in for the ETABS API: cPropRebar (rebar sizes).
using System;
using System.Collections.Generic;
using System.Linq;

namespace ETABSv1
{
    public class cPropRebar
    {
        readonly cSapModel _sap;
        internal cPropRebar(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }

        internal const string Sizes = "Reinforcing Bar Sizes";   // Name, Diameter (length), Area (length²)

        public int GetNameList(ref int NumberNames, ref string[] MyName)
        {
            var t = M.Table(Sizes);
            MyName = t == null ? new string[0] : t.Rows.Select(r => t.Get(r, "Name")).Where(n => n != "").ToArray();
            NumberNames = MyName.Length;
            return 0;
        }

        /// <summary>Bar area and diameter (present units).</summary>
        public int GetRebarProps(string Name, ref double Area, ref double Diameter)
        {
            var t = M.Table(Sizes);
            var r = t == null || string.IsNullOrWhiteSpace(Name) ? null : t.Find("Name", Name.Trim());
            if (r == null) return 1;
            Diameter = M.Out(t.Num(r, "Diameter"), 1);
            Area = t.Has(r, "Area") ? M.Out(t.Num(r, "Area"), 2) : Math.PI * Diameter * Diameter / 4;
            return 0;
        }
    }
}
