// Stand-in for the ETABS API: cView (there is no window to redraw; the calls succeed).
namespace ETABSv1
{
    public class cView
    {
        readonly cSapModel _sap;
        internal cView(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }

        public int RefreshView(int Window = 0, bool Zoom = true) { return 0; }

        public int RefreshWindow(int Window = 0) { return 0; }
    }
}
