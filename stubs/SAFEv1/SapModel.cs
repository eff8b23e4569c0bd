// Stand-in for the SAFE API: cSapModel, the model object. It keeps its model in the ETABS stand-in's ModelStore
// (tables in SAFE's names, stored in the model's units and served in the present units: TableUnits.cs); it stands
// in namespace SAFEv1.Model so that a file importing both ETABSv1 and SAFEv1 still sees one cSapModel.
using System;
using ETABSv1;

namespace SAFEv1.Model
{
    public class cSapModel
    {
        internal readonly ETABSv1.cSapModel Inner = new ETABSv1.cSapModel(null);
        internal readonly cOAPI App;

        internal cSapModel(cOAPI app)
        {
            App = app;
            Analyze = new cAnalyze(this);
            DesignConcreteSlab = new cDesignConcreteSlab(this);
            Inner.DatabaseTables.UnitConvert = (t, toPresent) => TableUnits.Convert(Store, t, toPresent);
        }

        internal ModelStore Store { get { return Inner.Store; } }

        /// <summary>OpenFile, Save, NewBlank: the JSON model form of the ETABS stand-in.</summary>
        public cFile File { get { Alive(); return Inner.File; } }
        public cDatabaseTables DatabaseTables { get { Alive(); return Inner.DatabaseTables; } }
        public cAnalyze Analyze { get; private set; }
        public cDesignConcreteSlab DesignConcreteSlab { get; private set; }

        /// <summary>Throws like a dead COM object once SAFE has exited.</summary>
        internal void Alive()
        {
            if (App.Exited) throw new InvalidOperationException("The RPC server is unavailable. (SAFE has exited)");
        }

        /// <summary>Clears the current model; units become the new model's units (and the present units).</summary>
        public int InitializeNewModel(eUnits Units = eUnits.kip_in_F)
        {
            Alive();
            Inner.InitializeNewModel(Units);
            Store.Program = "SAFE";
            return 0;
        }

        public int SetPresentUnits(eUnits Units) { return Inner.SetPresentUnits(Units); }
    }
}
