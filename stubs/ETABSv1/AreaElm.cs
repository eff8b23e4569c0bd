// Stand-in for the ETABS API: cAreaElm (SapModel.AreaElm). The stand-in does not mesh: each area element is its area object.
namespace ETABSv1
{
    public class cAreaElm
    {
        readonly cSapModel _sap;
        internal cAreaElm(cSapModel sap) { _sap = sap; }

        public int GetPoints(string Name, ref int NumberPoints, ref string[] Point) { return _sap.AreaObj.GetPoints(Name, ref NumberPoints, ref Point); }
    }
}
