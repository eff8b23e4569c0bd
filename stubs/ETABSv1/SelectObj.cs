// Stand-in for the ETABS API: cSelect (selection).
using System;
using System.Collections.Generic;
using System.Linq;

namespace ETABSv1
{
    public class cSelect
    {
        readonly cSapModel _sap;
        internal cSelect(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }
    }
}
