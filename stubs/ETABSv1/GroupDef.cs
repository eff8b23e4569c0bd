// Stand-in for the ETABS API: cGroup (groups).
using System;
using System.Collections.Generic;
using System.Linq;

namespace ETABSv1
{
    public class cGroup
    {
        readonly cSapModel _sap;
        internal cGroup(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }

        /// <summary>Groups of "Group Definitions" (ETABS always has "All").</summary>
        public int GetNameList(ref int NumberNames, ref string[] MyName)
        {
            var t = M.Table("Group Definitions");
            var names = new List<string> { "All" };
            if (t != null) names.AddRange(t.Rows.Select(r => t.Get(r, "Name")).Where(n => n != "" && !string.Equals(n, "All", StringComparison.OrdinalIgnoreCase)));
            MyName = names.ToArray(); NumberNames = MyName.Length;
            return 0;
        }
    }
}
