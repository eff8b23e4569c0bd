// Stand-in for the ETABS API: cDesignSteel. The code in force is the one whose "Steel Frame Design Preferences - <code>" table the model holds
// (one such table, as ETABS shows only the current code's preferences). StartDesign designs nothing: it makes results readable (see Analyze.cs).
using System;
using System.Linq;

namespace ETABSv1
{
    public class cDesignSteel
    {
        internal const string Prefix = "Steel Frame Design Preferences - ";
        readonly cSapModel _sap;
        internal cDesignSteel(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }

        /// <summary>Sets the design code: the model keeps one "Steel Frame Design Preferences - <code>" table (a fresh one, with default preferences, when the code changes).</summary>
        public int SetCode(string CodeName)
        {
            return M.SetCodeTable(Prefix, CodeName, new[] { "Multi-Response Case Design", "Step-by-Step - All", "Framing Type", "SMF", "Seismic Design Category", "D", "Design System Omega0", "3", "Design System Rho", "1", "Design System Sds", "0.5", "Design System Cd", "5.5" });
        }

        public int GetCode(ref string CodeName)
        {
            return M.CodeTable(Prefix, ref CodeName);
        }

        /// <summary>Nothing is designed: like Analyze.RunAnalysis, the result tables the model file carries become readable.</summary>
        public int StartDesign()
        {
            return _sap.Analyze.RunAnalysis();
        }

        /// <summary>
        /// Design summary of a frame from the carried "Steel Design 1 - Summary Data - <code>" table (UniqueName, Design Section,
        /// PMM Combo, PMM Ratio or Ratio, Error Summary, Warning Summary); rows of another section than the frame's present one are stale.
        /// </summary>
        public int GetSummaryResults(string Name, ref int NumberItems, ref string[] FrameName, ref double[] Ratio, ref int[] RatioType,
            ref double[] Location, ref string[] ComboName, ref string[] ErrorSummary, ref string[] WarningSummary, eItemType ItemType = eItemType.Objects)
        {
            // one frame, or every frame of the group "All"
            bool all = ItemType == eItemType.Group && string.Equals(Name, "All", StringComparison.OrdinalIgnoreCase);
            var fs = all ? _sap.FrameObj.All().ToList() : new[] { _sap.FrameObj.Get(Name) }.Where(x => x != null).ToList();
            if (fs.Count == 0 || !M.Analyzed) return 1;
            var t = M.ResultNames.Where(n => n.StartsWith("Steel Design 1 - Summary Data", StringComparison.OrdinalIgnoreCase)).Select(n => M.ResultTable(n)).FirstOrDefault();
            Func<System.Collections.Generic.List<string>, cFrameObj.Frame> of = r =>
            {
                var f = fs.FirstOrDefault(x => string.Equals(t.Get(r, "UniqueName", "Unique Name"), x.Name, StringComparison.OrdinalIgnoreCase));
                string sec = "", auto = "";
                if (f != null) _sap.FrameObj.GetSection(f.Name, ref sec, ref auto);
                return f != null && (!t.Has(r, "Design Section") || string.Equals(t.Get(r, "Design Section"), sec, StringComparison.OrdinalIgnoreCase)) ? f : null;
            };
            var rows = t == null ? new System.Collections.Generic.List<System.Collections.Generic.List<string>>() : t.Rows.Where(r => of(r) != null).ToList();
            NumberItems = rows.Count;
            FrameName = rows.Select(r => of(r).Name).ToArray();
            Ratio = rows.Select(r => t.Num(r, "PMM Ratio", "Ratio")).ToArray();
            RatioType = rows.Select(r => 1).ToArray();
            Location = rows.Select(r => M.Out(t.Num(r, "Location"), 1)).ToArray();
            ComboName = rows.Select(r => t.Get(r, "PMM Combo", "Combo")).ToArray();
            ErrorSummary = rows.Select(r => t.Get(r, "Error Summary")).ToArray();
            WarningSummary = rows.Select(r => t.Get(r, "Warning Summary")).ToArray();
            return 0;
        }

        // design combinations: rows (Combo Type, Combo Name) of "Steel Design Load Combinations"
        int SetCombo(string type, string Name, bool Selected)
        {
            int n = 0; string[] names = null;
            _sap.RespCombo.GetNameList(ref n, ref names);
            if (names == null || !names.Contains(Name, StringComparer.OrdinalIgnoreCase)) return 1;
            var t = M.Table("Steel Design Load Combinations", true);
            t.RemoveWhere(new[] { "Combo Type", "Combo Name" }, new[] { type, Name });
            if (Selected) { var r = t.NewRow(); t.Set(r, "Combo Type", type); t.Set(r, "Combo Name", Name); }
            M.Touch();
            return 0;
        }

        public int SetComboStrength(string Name, bool Selected) { return SetCombo("Strength", Name, Selected); }

        public int SetComboDeflection(string Name, bool Selected) { return SetCombo("Deflection", Name, Selected); }

        /// <summary>Strength design combinations: the "Strength" rows of "Steel Design Load Combinations".</summary>
        public int GetComboStrength(ref int NumberItems, ref string[] MyName)
        {
            var t = M.Table("Steel Design Load Combinations");
            MyName = t == null ? new string[0] : t.Rows.Where(r => string.Equals(t.Get(r, "Combo Type"), "Strength", StringComparison.OrdinalIgnoreCase)).Select(r => t.Get(r, "Combo Name")).ToArray();
            NumberItems = MyName.Length;
            return 0;
        }

        /// <summary>Summary of each frame (as GetSummaryResults: the carried summary table, rows of the present section only) with its ratios split.</summary>
        public int GetSummaryResults_3(string Name, ref int NumberItems, ref string[] FrameName, ref eFrameDesignOrientation[] FrameType, ref string[] DesignSect,
            ref string[] Status, ref string[] PMMCombo, ref double[] PMMRatio, ref double[] PRatio, ref double[] MMajRatio, ref double[] MMinRatio,
            ref string[] VMajCombo, ref double[] VMajRatio, ref string[] VMinCombo, ref double[] VMinRatio, eItemType ItemType = eItemType.Objects)
        {
            int n = 0; string[] names = null, combos = null, err = null, warn = null; double[] ratio = null, loc = null; int[] rt = null;
            int ret = GetSummaryResults(Name, ref n, ref names, ref ratio, ref rt, ref loc, ref combos, ref err, ref warn, ItemType);
            if (ret != 0) return ret;
            var t = M.ResultNames.Where(x => x.StartsWith("Steel Design 1 - Summary Data", StringComparison.OrdinalIgnoreCase)).Select(x => M.ResultTable(x)).First();
            var rows = names.Select(f => t.Find("UniqueName", f) ?? t.Find("Unique Name", f)).ToArray();
            Func<string[], double[]> num = fields => rows.Select(r => t.Num(r, fields)).ToArray();
            var types = new eFrameDesignOrientation[n];
            for (int i = 0; i < n; i++) _sap.FrameObj.GetDesignOrientation(names[i], ref types[i]);
            NumberItems = n; FrameName = names; FrameType = types; PMMCombo = combos; PMMRatio = ratio;
            DesignSect = rows.Select(r => t.Get(r, "Design Section")).ToArray();
            Status = rows.Select(r => t.Get(r, "Status")).ToArray();
            PRatio = num(new[] { "P Ratio" }); MMajRatio = num(new[] { "M Major Ratio", "MMaj Ratio" }); MMinRatio = num(new[] { "M Minor Ratio", "MMin Ratio" });
            VMajCombo = rows.Select(r => t.Get(r, "V Major Combo")).ToArray(); VMajRatio = num(new[] { "V Major Ratio", "VMaj Ratio" });
            VMinCombo = rows.Select(r => t.Get(r, "V Minor Combo")).ToArray(); VMinRatio = num(new[] { "V Minor Ratio", "VMin Ratio" });
            return 0;
        }

        cDStAISC360_16 _aisc360_16;
        public cDStAISC360_16 AISC360_16 { get { return _aisc360_16 ?? (_aisc360_16 = new cDStAISC360_16(_sap)); } }
    }

    /// <summary>AISC 360-16 preferences: the row of "Steel Frame Design Preferences - AISC 360-16" (read only while that code is in force).</summary>
    public class cDStAISC360_16
    {
        const string Table = cDesignSteel.Prefix + "AISC 360-16";
        readonly cSapModel _sap;
        internal cDStAISC360_16(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }

        // preference items the callers use: item -> field, and the field's texts for values 1, 2, ...
        static readonly System.Collections.Generic.Dictionary<int, string[]> Items = new System.Collections.Generic.Dictionary<int, string[]>
        {
            { 27, new[] { "Analysis Method", "Direct Analysis", "Effective Length", "Limited First Order" } },
        };

        public int GetPreference(int Item, ref double Value)
        {
            var t = M.Table(Table);
            string[] it;
            if (t == null || t.Rows.Count == 0 || !Items.TryGetValue(Item, out it)) return 1;
            string v = t.Get(t.Rows[0], it[0]);
            if (v == "") return 1;
            int k = Array.FindIndex(it, 1, x => string.Equals(x, v, StringComparison.OrdinalIgnoreCase));
            Value = k > 0 ? k : ModelStore.ParseNum(v);
            return 0;
        }

        public int SetPreference(int Item, double Value)
        {
            var t = M.Table(Table);
            string[] it;
            if (t == null || !Items.TryGetValue(Item, out it)) return 1;
            int k = (int)Math.Round(Value);
            if (it.Length > 1 && (k < 1 || k >= it.Length)) return 1;
            var r = t.Rows.Count > 0 ? t.Rows[0] : t.NewRow();
            t.Set(r, it[0], it.Length > 1 ? it[k] : ModelStore.Fmt(Value));
            M.Touch();
            return 0;
        }
    }
}
