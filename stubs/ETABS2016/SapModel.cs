// Stand-in for the ETABS 2016 API: cSapModel and its small sub-objects (file, view, concrete design),
// and cPluginCallback, which the host hands to a plug-in.
namespace ETABS2016
{
    /// <summary>The host's side of a plug-in run: Finish hands control back.</summary>
    public interface cPluginCallback
    {
        void Finish(int iVal);
    }

    public class cSapModel
    {
        internal readonly ModelStore Store = new ModelStore();

        public cSapModel()
        {
            File = new cFile(this);
            View = new cView();
            FrameObj = new cFrameObj(this);
            AreaObj = new cAreaObj(this);
            PropFrame = new cPropFrame(this);
            PropArea = new cPropArea(this);
            RespCombo = new cCombo(this);
            DesignConcrete = new cDesignConcrete(this);
        }

        public cFile File { get; private set; }
        public cView View { get; private set; }
        public cFrameObj FrameObj { get; private set; }
        public cAreaObj AreaObj { get; private set; }
        public cPropFrame PropFrame { get; private set; }
        public cPropArea PropArea { get; private set; }
        public cCombo RespCombo { get; private set; }
        public cDesignConcrete DesignConcrete { get; private set; }

        public string GetModelFilename(bool IncludePath = true)
        {
            return IncludePath ? Store.FilePath : System.IO.Path.GetFileName(Store.FilePath);
        }

        public int SetModelIsLocked(bool LockIt)
        {
            Store.Locked = LockIt;
            return 0;
        }

        public eUnits GetPresentUnits() { return Store.Units; }

        /// <summary>Records the units; the stored numbers are not converted.</summary>
        public int SetPresentUnits(eUnits Units)
        {
            Store.Units = Units;
            return 0;
        }
    }

    public class cFile
    {
        readonly cSapModel _sap;
        internal cFile(cSapModel sap) { _sap = sap; }

        public int OpenFile(string FileName) { return _sap.Store.Load(FileName); }

        public int Save(string FileName = "") { return _sap.Store.Save(FileName); }
    }

    public class cView
    {
        /// <summary>
        /// Returns 0 without doing anything, while ETABS redraws its display windows here.
        /// </summary>
        public int RefreshView(int Window = 0, bool Zoom = true) { return 0; }
    }

    public class cDesignConcrete
    {
        readonly cSapModel _sap;
        internal cDesignConcrete(cSapModel sap) { _sap = sap; }

        public int SetCode(string CodeName)
        {
            if (_sap.Store.Locked || string.IsNullOrWhiteSpace(CodeName)) return 1;
            _sap.Store.Upsert(Schema.ConcreteDesign, "Item", "Design Code")["Value"] = CodeName;
            return 0;
        }
    }
}
