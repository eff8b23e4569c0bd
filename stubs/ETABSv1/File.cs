// Stand-in for the ETABS API: cFile. The model file is the JSON form of ModelStore (any extension: .EDB, .$et, ...).
using System.IO;

namespace ETABSv1
{
    public class cFile
    {
        readonly cSapModel _sap;
        internal cFile(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }

        /// <summary>Loads the model file; 0 on success, nonzero when it is missing or not the JSON model form.</summary>
        public int OpenFile(string FileName)
        {
            _sap.Alive();
            return M.Load(FileName);
        }

        /// <summary>Writes the model to FileName, or to the current file when FileName is empty. 0 on success.</summary>
        public int Save(string FileName = "")
        {
            _sap.Alive();
            return M.Save(FileName);
        }

        /// <summary>Starts an empty model (units from InitializeNewModel): only the base story at elevation 0.</summary>
        public int NewBlank()
        {
            _sap.Alive();
            eUnits u = M.Units;
            M.Clear();
            M.Units = u;
            M.FilePath = "";
            M.IsOpen = true;
            var tb = M.Table(Schema.TowerBase, true);
            var r = tb.NewRow();
            tb.Set(r, "Tower", "T1"); tb.Set(r, "BSName", "Base"); tb.Set(r, "BSElev", "0");
            return 0;
        }

        public int GetFilePath(ref string FilePath)
        {
            FilePath = string.IsNullOrEmpty(M.FilePath) ? "" : Path.GetDirectoryName(M.FilePath) + Path.DirectorySeparatorChar;
            return 0;
        }
    }
}
