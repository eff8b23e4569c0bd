// Stand-in for the ETABS API: cSpandrelLabel, on "Spandrel Label Definitions" (Name, MultiStory).
using System.Linq;

namespace ETABSv1
{
    public class cSpandrelLabel
    {
        readonly cSapModel _sap;
        internal cSpandrelLabel(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }

        public int SetSpandrel(string Name, bool IsMultiStory)
        {
            if (string.IsNullOrWhiteSpace(Name)) return 1;
            var t = M.Table(Schema.SpandrelLabels, true);
            t.Set(t.Upsert("Name", Name), "MultiStory", ModelStore.YesNo(IsMultiStory));
            M.Touch();
            return 0;
        }

        public int GetNameList(ref int NumberNames, ref string[] MyName)
        {
            var t = M.Table(Schema.SpandrelLabels);
            MyName = t == null ? new string[0] : t.Rows.Select(r => t.Get(r, "Name")).Where(n => n != "").ToArray();
            NumberNames = MyName.Length;
            return 0;
        }
    }
}
