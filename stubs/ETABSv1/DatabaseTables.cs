// Stand-in for the ETABS API: cDatabaseTables. Tables are served as stored in the model file (its units, its strings);
// display tables with an output-case column are filtered by the Set*SelectedForDisplay selections (none set = all).
// Result tables (the file's "Results") are served only while the model is analysed (see Analyze.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ETABSv1
{
    /// <summary>
    /// Serves the model's tables for display and editing: display calls pass the served table
    /// through Display, which trims fields and filters rows by the display selections and the mode
    /// range, while edited tables are staged by table name and only reach the model at
    /// ApplyEditedTables, which then clears the stage; CancelTableEditing drops the stage instead.
    /// </summary>
    public class cDatabaseTables
    {
        readonly cSapModel _sap;
        internal cDatabaseTables(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }

        // tables given with SetTableForEditing*, waiting for ApplyEditedTables
        readonly Dictionary<string, TableData> _staged = new Dictionary<string, TableData>(StringComparer.OrdinalIgnoreCase);

        // SAFE (stubs/SAFEv1) converts a table: stored → present units (true) or back (false); ETABS has none
        internal Func<TableData, bool, TableData> UnitConvert;

        // ================================================================ which tables exist

        /// <summary>Tables holding data now (definition tables, and result tables while analysed). TableKey = TableName.</summary>
        public int GetAvailableTables(ref int NumberTables, ref string[] TableKey, ref string[] TableName, ref int[] ImportType)
        {
            var names = M.TableNames.ToList();
            if (M.Analyzed) names.AddRange(M.ResultNames.Where(n => M.Table(n) == null));
            NumberTables = names.Count;
            TableKey = names.ToArray();
            TableName = names.ToArray();
            ImportType = names.Select(n => M.Table(n) != null ? 2 : 0).ToArray();
            return 0;
        }

        /// <summary>Every table the stand-in knows (model, results, and the ETABS tables it can create), with IsEmpty.</summary>
        public int GetAllTables(ref int NumberTables, ref string[] TableKey, ref string[] TableName, ref int[] ImportType, ref bool[] IsEmpty)
        {
            var names = new List<string>(M.TableNames);
            foreach (var n in M.ResultNames) if (!names.Contains(n, StringComparer.OrdinalIgnoreCase)) names.Add(n);
            foreach (var n in Schema.KnownNames) if (!names.Contains(n, StringComparer.OrdinalIgnoreCase)) names.Add(n);
            NumberTables = names.Count;
            TableKey = names.ToArray();
            TableName = names.ToArray();
            ImportType = names.Select(n => M.ResultTable(n) != null && M.Table(n) == null ? 0 : 2).ToArray();
            IsEmpty = names.Select(n => { var t = M.Served(n); return t == null || t.Rows.Count == 0; }).ToArray();
            return 0;
        }

        public int GetAllFieldsInTable(string TableKey, ref int TableVersion, ref int NumberFields, ref string[] FieldKey,
            ref string[] FieldName, ref string[] Description, ref string[] UnitsString, ref bool[] IsImportable)
        {
            var t = M.Served(TableKey);
            string[] f = t != null ? t.Fields.ToArray() : Schema.FieldsOf(TableKey);
            if (t == null && f.Length == 0) return 1;
            TableVersion = 1;
            NumberFields = f.Length;
            FieldKey = f; FieldName = (string[])f.Clone();
            // Descriptions and units come back empty here, while ETABS fills them for each field.
            Description = f.Select(x => "").ToArray();
            UnitsString = f.Select(x => "").ToArray();
            bool imp = M.Table(TableKey) != null || Schema.IsKnown(TableKey);
            IsImportable = f.Select(x => imp).ToArray();
            return 0;
        }

        // ================================================================ display

        public int GetTableForDisplayArray(string TableKey, ref string[] FieldKeyList, string GroupName, ref int TableVersion,
            ref string[] FieldsKeysIncluded, ref int NumberRecords, ref string[] TableData)
        {
            string[] fields; List<string[]> rows;
            // GroupName is ignored here, unlike ETABS, which limits the records to objects in that
            // group; TableVersion is always 1 here rather than the table's own version.
            if (!Display(TableKey, FieldKeyList, out fields, out rows)) return 1;
            TableVersion = 1;
            FieldsKeysIncluded = fields;
            NumberRecords = rows.Count;
            TableData = rows.SelectMany(r => r).ToArray();
            return 0;
        }

        public int GetTableForDisplayCSVFile(string TableKey, ref string[] FieldKeyList, string GroupName, ref int TableVersion,
            string csvFilePath, string sepChar = ",")
        {
            string[] fields; List<string[]> rows;
            if (!Display(TableKey, FieldKeyList, out fields, out rows)) return 1;
            TableVersion = 1;
            return WriteCsv(csvFilePath, sepChar, fields, rows);
        }

        public int GetTableForDisplayCSVString(string TableKey, ref string[] FieldKeyList, string GroupName, ref int TableVersion,
            ref string csvString, string sepChar = ",")
        {
            string[] fields; List<string[]> rows;
            if (!Display(TableKey, FieldKeyList, out fields, out rows)) return 1;
            TableVersion = 1;
            csvString = ToCsv(sepChar, fields, rows);
            return 0;
        }

        // ================================================================ editing

        public int GetTableForEditingArray(string TableKey, string GroupName, ref int TableVersion, ref string[] FieldsKeysIncluded,
            ref int NumberRecords, ref string[] TableData)
        {
            // GroupName is ignored here as well, so every record of the table comes back.
            var t = Editable(TableKey);
            if (t == null) return 1;
            TableVersion = 1;
            FieldsKeysIncluded = t.Fields.ToArray();
            NumberRecords = t.Rows.Count;
            TableData = t.Rows.SelectMany(r => Pad(r, t.Fields.Count)).ToArray();
            return 0;
        }

        public int GetTableForEditingCSVFile(string TableKey, string GroupName, ref int TableVersion, string csvFilePath, string sepChar = ",")
        {
            var t = Editable(TableKey);
            if (t == null) return 1;
            TableVersion = 1;
            return WriteCsv(csvFilePath, sepChar, t.Fields.ToArray(), t.Rows.Select(r => Pad(r, t.Fields.Count)).ToList());
        }

        public int GetTableForEditingCSVString(string TableKey, string GroupName, ref int TableVersion, ref string csvString, string sepChar = ",")
        {
            var t = Editable(TableKey);
            if (t == null) return 1;
            TableVersion = 1;
            csvString = ToCsv(sepChar, t.Fields.ToArray(), t.Rows.Select(r => Pad(r, t.Fields.Count)).ToList());
            return 0;
        }

        /// <summary>Stages a whole table (it replaces the model's table at ApplyEditedTables).</summary>
        public int SetTableForEditingArray(string TableKey, ref int TableVersion, ref string[] FieldsKeysIncluded, int NumberRecords, ref string[] TableData)
        {
            if (!CanEdit(TableKey) || FieldsKeysIncluded == null || FieldsKeysIncluded.Length == 0) return 1;
            int nf = FieldsKeysIncluded.Length;
            var data = TableData ?? new string[0];
            var t = new TableData(Canonical(TableKey), FieldsKeysIncluded);
            int n = Math.Min(NumberRecords, data.Length / nf);
            for (int r = 0; r < n; r++)
                t.Rows.Add(Enumerable.Range(0, nf).Select(c => data[r * nf + c] ?? "").ToList());
            _staged[t.Name] = t;
            return 0;
        }

        public int SetTableForEditingCSVFile(string TableKey, ref int TableVersion, string csvFilePath, string sepChar = ",")
        {
            if (!CanEdit(TableKey) || string.IsNullOrWhiteSpace(csvFilePath) || !File.Exists(csvFilePath)) return 1;
            string text;
            try { text = File.ReadAllText(csvFilePath, Encoding.UTF8); } catch { return 1; }
            return StageCsv(TableKey, text, sepChar);
        }

        public int SetTableForEditingCSVString(string TableKey, ref int TableVersion, ref string csvString, string sepChar = ",")
        {
            if (!CanEdit(TableKey) || csvString == null) return 1;
            return StageCsv(TableKey, csvString, sepChar);
        }

        /// <summary>Puts every staged table into the model (each replaces the table of that name). The model is edited, so its results go.</summary>
        public int ApplyEditedTables(bool FillImportLog, ref int NumFatalErrors, ref int NumErrorMsgs, ref int NumWarnMsgs,
            ref int NumInfoMsgs, ref string ImportLog)
        {
            // Nothing is checked here: fatal error, error and warning counts stay zero and each
            // staged table adds one info message, whereas ETABS validates the imported data and
            // reports its problems.
            NumFatalErrors = 0; NumErrorMsgs = 0; NumWarnMsgs = 0; NumInfoMsgs = 0;
            var log = new StringBuilder();
            foreach (var t in _staged.Values)
            {
                foreach (var f in Schema.FieldsOf(t.Name)) t.EnsureCol(f);
                M.PutTable(UnitConvert != null ? UnitConvert(t, false) : t);
                NumInfoMsgs++;
                log.AppendLine("Table \"" + t.Name + "\": " + t.Rows.Count + " records imported.");
            }
            if (_staged.Count > 0) M.Touch();
            _staged.Clear();
            ImportLog = FillImportLog ? log.ToString() : "";
            return 0;
        }

        public int CancelTableEditing() { _staged.Clear(); return 0; }

        // ================================================================ display selections and options

        public int SetLoadPatternsSelectedForDisplay(ref string[] LoadPatternList) { M.PatternsForDisplay = ToSet(LoadPatternList); return 0; }

        public int SetLoadCasesSelectedForDisplay(ref string[] LoadCaseList) { M.CasesForDisplay = ToSet(LoadCaseList); return 0; }

        public int SetLoadCombinationsSelectedForDisplay(ref string[] LoadCombinationList) { M.CombosForDisplay = ToSet(LoadCombinationList); return 0; }

        public int GetLoadPatternsSelectedForDisplay(ref int NumberSelected, ref string[] LoadPatternList)
        {
            LoadPatternList = (M.PatternsForDisplay != null ? M.PatternsForDisplay.ToArray() : Names(Schema.LoadPatterns, "Name"));
            NumberSelected = LoadPatternList.Length;
            return 0;
        }

        public int GetLoadCasesSelectedForDisplay(ref int NumberSelected, ref string[] LoadCaseList)
        {
            int n = 0; string[] all = null;
            _sap.LoadCases.GetNameList(ref n, ref all);
            LoadCaseList = M.CasesForDisplay != null ? M.CasesForDisplay.ToArray() : (all ?? new string[0]);
            NumberSelected = LoadCaseList.Length;
            return 0;
        }

        public int GetLoadCombinationsSelectedForDisplay(ref int NumberSelected, ref string[] LoadCombinationList)
        {
            LoadCombinationList = M.CombosForDisplay != null ? M.CombosForDisplay.ToArray() : Names(Schema.Combos, "Name");
            NumberSelected = LoadCombinationList.Length;
            return 0;
        }

        public int GetOutputOptionsForDisplay(ref bool IsUserBaseReactionLocation, ref double UserBaseReactionX, ref double UserBaseReactionY,
            ref double UserBaseReactionZ, ref bool IsAllModes, ref int StartMode, ref int EndMode, ref bool IsAllBucklingModes,
            ref int StartBucklingMode, ref int EndBucklingMode, ref int MultistepStatic, ref int NonlinearStatic, ref int ModalHistory,
            ref int DirectHistory, ref int Combo)
        {
            IsUserBaseReactionLocation = Opt("IsUserBase", false);
            UserBaseReactionX = Opt("BaseX", 0.0); UserBaseReactionY = Opt("BaseY", 0.0); UserBaseReactionZ = Opt("BaseZ", 0.0);
            IsAllModes = Opt("AllModes", true); StartMode = Opt("StartMode", 1); EndMode = Opt("EndMode", 1);
            IsAllBucklingModes = Opt("AllBuckling", true); StartBucklingMode = Opt("StartBuckling", 1); EndBucklingMode = Opt("EndBuckling", 1);
            MultistepStatic = Opt("Multistep", 1); NonlinearStatic = Opt("Nonlinear", 1); ModalHistory = Opt("ModalHistory", 1);
            DirectHistory = Opt("DirectHistory", 1); Combo = Opt("Combo", 1);
            return 0;
        }

        public int SetOutputOptionsForDisplay(bool IsUserBaseReactionLocation, double UserBaseReactionX, double UserBaseReactionY,
            double UserBaseReactionZ, bool IsAllModes, int StartMode, int EndMode, bool IsAllBucklingModes, int StartBucklingMode,
            int EndBucklingMode, int MultistepStatic, int NonlinearStatic, int ModalHistory, int DirectHistory, int Combo)
        {
            var o = M.Options;
            o["IsUserBase"] = IsUserBaseReactionLocation; o["BaseX"] = UserBaseReactionX; o["BaseY"] = UserBaseReactionY; o["BaseZ"] = UserBaseReactionZ;
            o["AllModes"] = IsAllModes; o["StartMode"] = StartMode; o["EndMode"] = EndMode;
            o["AllBuckling"] = IsAllBucklingModes; o["StartBuckling"] = StartBucklingMode; o["EndBuckling"] = EndBucklingMode;
            o["Multistep"] = MultistepStatic; o["Nonlinear"] = NonlinearStatic; o["ModalHistory"] = ModalHistory;
            o["DirectHistory"] = DirectHistory; o["Combo"] = Combo;
            return 0;
        }

        // ================================================================ inside

        T Opt<T>(string key, T def)
        {
            object v;
            return M.Options.TryGetValue(key, out v) && v is T ? (T)v : def;
        }

        static HashSet<string> ToSet(string[] names)
        {
            return new HashSet<string>((names ?? new string[0]).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()),
                StringComparer.OrdinalIgnoreCase);
        }

        string[] Names(string table, string field)
        {
            var t = M.Table(table);
            if (t == null) return new string[0];
            return t.Rows.Select(r => t.Get(r, field)).Where(s => s != "").Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        string Canonical(string key)
        {
            var t = M.Table(key);
            return t != null ? t.Name : key;
        }

        bool CanEdit(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return false;
            return M.Table(key) != null || Schema.IsKnown(key) || M.ResultTable(key) == null;
        }

        /// <summary>The model's table for editing; a known ETABS table the model does not hold yet comes back empty with its fields.</summary>
        TableData Editable(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            var t = M.Table(key);
            if (t != null) return t;
            if (Schema.IsKnown(key)) return new TableData(key, Schema.FieldsOf(key));
            return null;
        }

        static IEnumerable<string> Pad(List<string> r, int n)
        {
            for (int i = 0; i < n; i++) yield return i < r.Count ? (r[i] ?? "") : "";
        }

        /// <summary>The served table, restricted to the asked fields and filtered by the display selections.</summary>
        bool Display(string key, string[] fieldKeyList, out string[] fields, out List<string[]> rows)
        {
            fields = null; rows = null;
            if (string.IsNullOrWhiteSpace(key)) return false;
            var t = M.Served(key);
            if (t == null) return false;
            if (UnitConvert != null) t = UnitConvert(t, true);

            var want = (fieldKeyList ?? new string[0]).Where(f => !string.IsNullOrWhiteSpace(f)).ToList();
            var idx = new List<int>();
            if (want.Count == 0) idx.AddRange(Enumerable.Range(0, t.Fields.Count));
            else
            {
                for (int i = 0; i < t.Fields.Count; i++)
                    if (want.Any(w => TableData.Norm(w) == TableData.Norm(t.Fields[i]))) idx.Add(i);
                if (idx.Count == 0) idx.AddRange(Enumerable.Range(0, t.Fields.Count));
            }
            fields = idx.Select(i => t.Fields[i]).ToArray();

            int cCase = t.Col("OutputCase", "Output Case", "Load Case/Combo", "Combo", "LoadCase", "Load Case", "Case");
            int cPat = t.Col("LoadPattern", "Load Pattern", "LoadPat");
            if (cPat < 0 && t.Name.StartsWith("Load Pattern Definitions - Auto", StringComparison.OrdinalIgnoreCase)) cPat = t.Col("Name");
            int cStepType = t.Col("StepType", "Step Type"), cStepNum = t.Col("StepNumber", "Step Number", "Mode");
            // Of the output options only the mode range filters rows here; the base-reaction
            // location, buckling-mode range and step options are stored but never change what is
            // shown, unlike ETABS.
            bool allModes = Opt("AllModes", true);
            int startMode = Opt("StartMode", 1), endMode = Opt("EndMode", int.MaxValue);
            var combos = new HashSet<string>(Names(Schema.Combos, "Name"), StringComparer.OrdinalIgnoreCase);

            rows = new List<string[]>();
            foreach (var r in t.Rows)
            {
                if (cCase >= 0)
                {
                    string c = (cCase < r.Count ? r[cCase] : "").Trim();
                    var sel = combos.Contains(c) ? M.CombosForDisplay : M.CasesForDisplay;
                    if (sel != null && c != "" && !sel.Contains(c)) continue;
                }
                if (cPat >= 0 && M.PatternsForDisplay != null)
                {
                    string p = (cPat < r.Count ? r[cPat] : "").Trim();
                    if (p != "" && !M.PatternsForDisplay.Contains(p)) continue;
                }
                if (!allModes && cStepType >= 0 && cStepNum >= 0 && string.Equals((cStepType < r.Count ? r[cStepType] : "").Trim(), "Mode", StringComparison.OrdinalIgnoreCase))
                {
                    double m = ModelStore.ParseNum(cStepNum < r.Count ? r[cStepNum] : "");
                    if (m < startMode || m > endMode) continue;
                }
                rows.Add(idx.Select(i => i < r.Count ? (r[i] ?? "") : "").ToArray());
            }
            return true;
        }

        int StageCsv(string key, string text, string sep)
        {
            var lines = ParseCsv(text, string.IsNullOrEmpty(sep) ? ',' : sep[0]);
            lines.RemoveAll(l => l.Count == 0 || (l.Count == 1 && l[0].Trim() == ""));
            if (lines.Count == 0) return 1;
            var header = lines[0].Select(h => h.Trim()).ToList();
            var t = new TableData(Canonical(key), header);
            for (int i = 1; i < lines.Count; i++)
            {
                var row = lines[i];
                while (row.Count < header.Count) row.Add("");
                if (row.Count > header.Count) row = row.Take(header.Count).ToList();
                t.Rows.Add(row);
            }
            _staged[t.Name] = t;
            return 0;
        }

        // ================================================================ CSV

        static string Esc(string s, string sep)
        {
            s = s ?? "";
            if (s.IndexOf(sep, StringComparison.Ordinal) >= 0 || s.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0)
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        static string ToCsv(string sep, string[] fields, IEnumerable<IEnumerable<string>> rows)
        {
            if (string.IsNullOrEmpty(sep)) sep = ",";
            var sb = new StringBuilder();
            sb.Append(string.Join(sep, fields.Select(f => Esc(f, sep)))).Append("\r\n");
            foreach (var r in rows) sb.Append(string.Join(sep, r.Select(c => Esc(c, sep)))).Append("\r\n");
            return sb.ToString();
        }

        static int WriteCsv(string path, string sep, string[] fields, IEnumerable<IEnumerable<string>> rows)
        {
            if (string.IsNullOrWhiteSpace(path)) return 1;
            try
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(path, ToCsv(sep, fields, rows), new UTF8Encoding(false));
                return 0;
            }
            catch { return 2; }
        }

        static List<List<string>> ParseCsv(string text, char sep)
        {
            var result = new List<List<string>>();
            var row = new List<string>();
            var cell = new StringBuilder();
            bool inQ = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (inQ)
                {
                    if (c == '"') { if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; } else inQ = false; }
                    else cell.Append(c);
                }
                else if (c == '"') inQ = true;
                else if (c == sep) { row.Add(cell.ToString()); cell.Clear(); }
                else if (c == '\r') { }
                else if (c == '\n') { row.Add(cell.ToString()); cell.Clear(); result.Add(row); row = new List<string>(); }
                else cell.Append(c);
            }
            if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); result.Add(row); }
            return result;
        }
    }
}
