// Stand-in for the ETABS API: cPierLabel, on "Pier Label Definitions" (Name).
using System.Linq;

namespace ETABSv1
{
    /// <summary>
    /// Piers here are only names in an in-memory table.
    /// </summary>
    public class cPierLabel
    {
        readonly cSapModel _sap;
        internal cPierLabel(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }

        public int SetPier(string Name)
        {
            if (string.IsNullOrWhiteSpace(Name)) return 1;
            M.Table(Schema.PierLabels, true).Upsert("Name", Name);
            M.Touch();
            return 0;
        }

        public int GetNameList(ref int NumberNames, ref string[] MyName)
        {
            var t = M.Table(Schema.PierLabels);
            MyName = t == null ? new string[0] : t.Rows.Select(r => t.Get(r, "Name")).Where(n => n != "").ToArray();
            NumberNames = MyName.Length;
            return 0;
        }
    }
}
