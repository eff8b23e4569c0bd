// Stand-in for the ETABS API: cSapModel, the model object; its sub-objects all work on one ModelStore.
using System;
using System.IO;

namespace ETABSv1
{
    public class cSapModel
    {
        internal readonly ModelStore Store = new ModelStore();
        internal readonly cOAPI App;

        internal cSapModel(cOAPI app)
        {
            App = app;
            File = new cFile(this);
            DatabaseTables = new cDatabaseTables(this);
            Analyze = new cAnalyze(this);
            Story = new cStory(this);
            FrameObj = new cFrameObj(this);
            PointObj = new cPointObj(this);
            PointElm = new cPointElm(this);
            AreaObj = new cAreaObj(this);
            PropFrame = new cPropFrame(this);
            PropMaterial = new cPropMaterial(this);
            PropArea = new cPropArea(this);
            LoadPatterns = new cLoadPatterns(this);
            LoadCases = new cLoadCases(this);
            RespCombo = new cCombo(this);
            Diaphragm = new cDiaphragm(this);
            PierLabel = new cPierLabel(this);
            SpandrelLabel = new cSpandrelLabel(this);
            DesignConcrete = new cDesignConcrete(this);
            DesignSteel = new cDesignSteel(this);
            Results = new cAnalysisResults(this);
            SelectObj = new cSelect(this);
            View = new cView(this);
            GroupDef = new cGroup(this);
            GridSys = new cGridSys(this);
            PropRebar = new cPropRebar(this);
            AreaElm = new cAreaElm(this);
            DesignConcreteSlab = new cDesignConcreteSlab(this);
        }

        public cFile File { get; private set; }
        public cDatabaseTables DatabaseTables { get; private set; }
        public cAnalyze Analyze { get; private set; }
        public cStory Story { get; private set; }
        public cFrameObj FrameObj { get; private set; }
        public cPointObj PointObj { get; private set; }
        public cPointElm PointElm { get; private set; }
        public cAreaObj AreaObj { get; private set; }
        public cPropFrame PropFrame { get; private set; }
        public cPropMaterial PropMaterial { get; private set; }
        public cPropArea PropArea { get; private set; }
        public cLoadPatterns LoadPatterns { get; private set; }
        public cLoadCases LoadCases { get; private set; }
        public cCombo RespCombo { get; private set; }
        public cDiaphragm Diaphragm { get; private set; }
        public cPierLabel PierLabel { get; private set; }
        public cSpandrelLabel SpandrelLabel { get; private set; }
        public cDesignConcrete DesignConcrete { get; private set; }
        public cDesignSteel DesignSteel { get; private set; }
        public cAnalysisResults Results { get; private set; }
        public cSelect SelectObj { get; private set; }
        public cView View { get; private set; }
        public cGroup GroupDef { get; private set; }
        public cGridSys GridSys { get; private set; }
        public cPropRebar PropRebar { get; private set; }
        public cAreaElm AreaElm { get; private set; }
        public cDesignConcreteSlab DesignConcreteSlab { get; private set; }

        /// <summary>Throws like a dead COM object once ETABS has exited.</summary>
        internal void Alive()
        {
            // The stub throws InvalidOperationException with the COM wording; a real dead ETABS
            // COM object raises a COMException, so a handler that catches only COMException will
            // not catch this.
            if (App != null && App.Exited) throw new InvalidOperationException("The RPC server is unavailable. (ETABS has exited)");
        }

        /// <summary>Clears the current model; units become the new model's units (and the present units).</summary>
        public int InitializeNewModel(eUnits Units = eUnits.kip_in_F)
        {
            Alive();
            Store.Clear();
            Store.Units = Units;
            Store.Present = Units;
            Store.FilePath = "";
            Store.IsOpen = false;
            return 0;
        }

        /// <summary>Units the object APIs take and return from now on (tables are served as stored).</summary>
        public int SetPresentUnits(eUnits Units)
        {
            if (!Enum.IsDefined(typeof(eUnits), Units)) return 1;
            Store.Present = Units;
            return 0;
        }

        public eUnits GetPresentUnits() { return Store.Present; }

        /// <summary>The units the model file stores its numbers in.</summary>
        public eUnits GetDatabaseUnits() { return Store.Units; }

        /// <summary>Locking keeps the model as it is; unlocking a model with results discards them (as ETABS does).</summary>
        public int SetModelIsLocked(bool LockIt)
        {
            if (LockIt) Store.Locked = true;
            else if (Store.Locked) { Store.Locked = false; Store.Analyzed = false; }
            return 0;
        }

        public bool GetModelIsLocked() { return Store.Locked; }

        /// <summary>The current model file (full path, or file name only); "" for a model never saved.</summary>
        public string GetModelFilename(bool IncludePath = true)
        {
            Alive();
            if (string.IsNullOrEmpty(Store.FilePath)) return "";
            return IncludePath ? Store.FilePath : Path.GetFileName(Store.FilePath);
        }

        public string GetModelFilepath() { Alive(); return string.IsNullOrEmpty(Store.FilePath) ? "" : Path.GetDirectoryName(Store.FilePath); }

        public int GetVersion(ref string Version, ref double MyVersionNumber)
        {
            Version = Store.Version;
            // The number is always 21.0 here, and ProgramVersion below is always "21.0.0" with
            // level "Ultimate", whereas ETABS reports the running program's own version and
            // license level.
            MyVersionNumber = 21.0;
            return 0;
        }

        public int GetProgramInfo(ref string ProgramName, ref string ProgramVersion, ref string ProgramLevel)
        {
            ProgramName = "ETABS"; ProgramVersion = "21.0.0"; ProgramLevel = "Ultimate";
            return 0;
        }
    }
}
