// Stand-in for the ETABS API: cGridSys, the grid systems named in "Grid Definitions - Grid Lines".
using System.Collections.Generic;
using System.Linq;

namespace ETABSv1
{
    public class cGridSys
    {
        readonly cSapModel _sap;
        internal cGridSys(cSapModel sap) { _sap = sap; }

        public int GetNameList(ref int NumberNames, ref string[] MyName)
        {
            var t = _sap.Store.Table(Schema.Grids);
            MyName = t == null ? new string[0] : t.Rows.Select(r => t.Get(r, "Name")).Where(n => n != "").Distinct().ToArray();
            NumberNames = MyName.Length;
            return 0;
        }
    }
}
