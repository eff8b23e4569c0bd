// Stand-in for the ETABS API: cCaseModalEigen, on "Modal Case Definitions - Eigen".
namespace ETABSv1
{
    /// <summary>
    /// Keeps modal eigen cases as rows of the modal case table; SetCase leaves an existing row
    /// untouched, unlike ETABS, which resets an existing case to its defaults.
    /// </summary>
    public class cCaseModalEigen
    {
        readonly cSapModel _sap;
        internal cCaseModalEigen(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }

        public int SetCase(string Name)
        {
            if (string.IsNullOrWhiteSpace(Name)) return 1;
            _sap.LoadCases.Declare(Name, eLoadCaseType.Modal);
            var t = M.Table(Schema.CasesModal, true);
            if (t.Find("Name", Name) == null)
            {
                var r = t.Upsert("Name", Name);
                t.Set(r, "Mass Source", "MsSrc1"); t.Set(r, "Max Modes", "12"); t.Set(r, "Min Modes", "1");
            }
            return 0;
        }

        public int SetNumberModes(string Name, int MaxModes, int MinModes)
        {
            var t = M.Table(Schema.CasesModal);
            var r = t == null ? null : t.Find("Name", Name);
            if (r == null || MaxModes < 1 || MinModes < 1 || MinModes > MaxModes) return 1;
            t.Set(r, "Max Modes", MaxModes.ToString(ModelStore.CI));
            t.Set(r, "Min Modes", MinModes.ToString(ModelStore.CI));
            M.Touch();
            return 0;
        }

        public int GetNumberModes(string Name, ref int MaxModes, ref int MinModes)
        {
            var t = M.Table(Schema.CasesModal);
            var r = t == null ? null : t.Find("Name", Name);
            if (r == null) return 1;
            MaxModes = (int)t.Num(r, "Max Modes", "MaxModes");
            MinModes = (int)t.Num(r, "Min Modes", "MinModes");
            return 0;
        }
    }
}
