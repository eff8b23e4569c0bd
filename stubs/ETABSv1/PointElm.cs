// Stand-in for the ETABS API: cPointElm (SapModel.PointElm). The stand-in does not mesh: each point element is its point object.
namespace ETABSv1
{
    public class cPointElm
    {
        readonly cSapModel _sap;
        internal cPointElm(cSapModel sap) { _sap = sap; }

        public int GetNameList(ref int NumberNames, ref string[] MyName) { return _sap.PointObj.GetNameList(ref NumberNames, ref MyName); }

        public int GetCoordCartesian(string Name, ref double X, ref double Y, ref double Z, string CSys = "Global")
        {
            return _sap.PointObj.GetCoordCartesian(Name, ref X, ref Y, ref Z, CSys);
        }
    }
}
