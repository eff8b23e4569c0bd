// Stand-in for the ETABS API: cDesignConcreteSlab. StartSlabDesign designs nothing: like Analyze.RunAnalysis, the slab design
// tables the model file carries ("Concrete Slab Design Summary - ...") become readable.
namespace ETABSv1
{
    public class cDesignConcreteSlab
    {
        readonly cSapModel _sap;
        internal cDesignConcreteSlab(cSapModel sap) { _sap = sap; }

        public int StartSlabDesign() { return _sap.Analyze.RunAnalysis(); }
    }
}
