// Stand-in for the SAFE API: cOAPI, the SAFE application object (in-process, windowless).
namespace SAFEv1
{
    public class cOAPI
    {
        internal bool Started, Exited, IsVisible = true;
        readonly Model.cSapModel _sap;

        internal cOAPI() { _sap = new Model.cSapModel(this); }

        /// <summary>The model object. Usable after ApplicationStart.</summary>
        public Model.cSapModel SapModel { get { return _sap; } }

        public int ApplicationStart()
        {
            if (Exited) return 1;
            Started = true;
            return 0;
        }

        public int Hide() { if (!Started || Exited) return 1; IsVisible = false; return 0; }

        /// <summary>Closes SAFE; with fileSave the current model is saved to its file first.</summary>
        public int ApplicationExit(bool fileSave)
        {
            if (Exited) return 0;
            if (fileSave && !string.IsNullOrEmpty(_sap.Store.FilePath)) _sap.Store.Save("");
            Exited = true;
            return 0;
        }
    }
}
