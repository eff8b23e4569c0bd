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
    }
}
