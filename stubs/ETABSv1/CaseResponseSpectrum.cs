// Stand-in for the ETABS API: cCaseResponseSpectrum, on "Load Case Definitions - Response Spectrum" (one row per applied acceleration).
using System;
using System.Linq;

namespace ETABSv1
{
    /// <summary>
    /// Keeps response spectrum cases in a table with one row per applied acceleration, each row
    /// also carrying the case name; every setter returns 1 when the case has no row.
    /// </summary>
    public class cCaseResponseSpectrum
    {
        readonly cSapModel _sap;
        internal cCaseResponseSpectrum(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }

        TableData T { get { return M.Table(Schema.CasesRS); } }

        public int SetCase(string Name)
        {
            if (string.IsNullOrWhiteSpace(Name)) return 1;
            _sap.LoadCases.Declare(Name, eLoadCaseType.ResponseSpectrum);
            var t = M.Table(Schema.CasesRS, true);
            // An existing case keeps its settings and loads here, unlike ETABS, which resets an
            // existing case to its defaults.
            if (t.Find("Name", Name) == null)
            {
                var r = t.Upsert("Name", Name);
                t.Set(r, "Mass Source", "MsSrc1"); t.Set(r, "Modal Case", "Modal"); t.Set(r, "Modal Combo", "CQC"); t.Set(r, "Dir Combo", "SRSS");
                t.Set(r, "Eccentricity Ratio", "0");
            }
            return 0;
        }

        public int SetModalCase(string Name, string ModalCase)
        {
            var t = T; var r = t == null ? null : t.Find("Name", Name);
            if (r == null) return 1;
            foreach (var x in t.Where(new[] { "Name" }, new[] { Name })) if (t.Has(x, "ModalCase") || x == r) t.Set(x, "ModalCase", ModalCase ?? "");
            M.Touch();
            return 0;
        }

        public int SetEccentricity(string Name, double Eccen)
        {
            var t = T; var r = t == null ? null : t.Find("Name", Name);
            if (r == null) return 1;
            t.Set(r, "Eccentricity Ratio", Eccen);
            M.Touch();
            return 0;
        }

        public int GetEccentricity(string Name, ref double Eccen)
        {
            var t = T; var r = t == null ? null : t.Find("Name", Name);
            if (r == null) return 1;
            Eccen = t.Num(r, "Eccentricity Ratio");
            return 0;
        }

        /// <summary>Replaces the applied accelerations: direction (U1/U2/U3), function, scale factor (present units: length/s²), coordinate system, angle.</summary>
        public int SetLoads(string Name, int NumberLoads, ref string[] LoadName, ref string[] Func, ref double[] SF, ref string[] CSys, ref double[] Ang)
        {
            var t = T; var first = t == null ? null : t.Find("Name", Name);
            if (first == null) return 1;
            var rows = t.ReplaceRows("Name", Name, Math.Max(1, NumberLoads));
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                if (i >= NumberLoads) continue;
                t.Set(r, "LoadName", LoadName != null && i < LoadName.Length ? LoadName[i] : "");
                t.Set(r, "Function", Func != null && i < Func.Length ? Func[i] : "");
                t.Set(r, "Trans Accel SF", M.In(SF != null && i < SF.Length ? SF[i] : 1.0, 1));
                t.Set(r, "CoordSys", CSys != null && i < CSys.Length && !string.IsNullOrEmpty(CSys[i]) ? CSys[i] : "Global");
                t.Set(r, "Angle", Ang != null && i < Ang.Length ? Ang[i] : 0.0);
            }
            M.Touch();
            return 0;
        }

        public int GetLoads(string Name, ref int NumberLoads, ref string[] LoadName, ref string[] Func, ref double[] SF, ref string[] CSys, ref double[] Ang)
        {
            var t = T;
            if (t == null || t.Find("Name", Name) == null) return 1;
            var rows = t.Where(new[] { "Name" }, new[] { Name }).Where(r => t.Has(r, "LoadName", "Load Name")).ToList();
            NumberLoads = rows.Count;
            LoadName = rows.Select(r => t.Get(r, "LoadName", "Load Name")).ToArray();
            Func = rows.Select(r => t.Get(r, "Function")).ToArray();
            SF = rows.Select(r => M.Out(t.Num(r, "Trans Accel SF"), 1)).ToArray();
            CSys = rows.Select(r => t.Get(r, "CoordSys") == "" ? "Global" : t.Get(r, "CoordSys")).ToArray();
            Ang = rows.Select(r => t.Num(r, "Angle")).ToArray();
            return 0;
        }
    }
}
