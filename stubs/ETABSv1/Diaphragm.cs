// Stand-in for the ETABS API: cDiaphragm, on "Diaphragm Definitions" (Name, Rigidity).
using System.Linq;

namespace ETABSv1
{
    public class cDiaphragm
    {
        readonly cSapModel _sap;
        internal cDiaphragm(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }

        public int SetDiaphragm(string Name, bool SemiRigid)
        {
            if (string.IsNullOrWhiteSpace(Name)) return 1;
            var t = M.Table(Schema.Diaphragms, true);
            t.Set(t.Upsert("Name", Name), "Rigidity", SemiRigid ? "Semi" : "Rigid");
            M.Touch();
            return 0;
        }

        public int GetDiaphragm(string Name, ref bool SemiRigid)
        {
            var t = M.Table(Schema.Diaphragms);
            var r = t == null ? null : t.Find("Name", Name);
            if (r == null) return 1;
            SemiRigid = t.Get(r, "Rigidity").Trim().ToLowerInvariant().StartsWith("semi");
            return 0;
        }

        public int GetNameList(ref int NumberNames, ref string[] MyName)
        {
            var t = M.Table(Schema.Diaphragms);
            MyName = t == null ? new string[0] : t.Rows.Select(r => t.Get(r, "Name")).Where(n => n != "").ToArray();
            NumberNames = MyName.Length;
            return 0;
        }
    }
}
