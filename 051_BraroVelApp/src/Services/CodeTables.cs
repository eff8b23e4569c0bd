/*
 * Loads city lookup tables from JSON resources embedded in the assembly and matches a typed city
 * name against them. Snow and wind rows come from one resource and are loaded together by Ensure
 * on first access; hazard rows come from a second resource, loaded by the Hazard getter on first
 * access. Both loaders use a check, lock, check-again pattern on one shared lock, log any failure,
 * and then store whatever rows were read (possibly none), so a failed load is not retried. Find
 * matches normalized names in three passes, and FindHazard narrows several hazard matches by
 * province.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;

namespace BraroVel.App.Services
{
    public static class CodeTables
    {
        /// <summary>
        /// Each field stays null until its loader runs. A non-null _snow is the sign that both snow
        /// and wind have been loaded.
        /// </summary>
        static List<CodeRow> _snow, _wind, _hazard;

        public static List<CodeRow> Snow { get { Ensure(); return _snow; } }
        public static List<CodeRow> Wind { get { Ensure(); return _wind; } }

        static void Ensure()
        {
            // Fast path without taking the lock. The check is repeated inside the lock because
            // another thread may have finished loading while this one waited.
            if (_snow != null) return;
            lock (_lock)
            {
                if (_snow != null) return;
                var snow = new List<CodeRow>();
                var wind = new List<CodeRow>();
                try
                {
                    using (Stream s = typeof(CodeTables).Assembly
                        .GetManifestResourceStream("BraroVel.App.mabhas6-cities.json"))
                    {
                        if (s != null)
                        {
                            string json;
                            using (StreamReader r = new StreamReader(s, Encoding.UTF8)) json = r.ReadToEnd();
                            JObject root = JObject.Parse(json);
                            Fill(root["snow"] as JArray, snow);
                            Fill(root["wind"] as JArray, wind);
                        }
                    }
                }
                catch (Exception ex) { AppLog.Write("code tables: " + ex.Message); }
                // _wind is stored before _snow because _snow is the flag read outside the lock. In
                // the other order, a second thread could see _snow set while Wind still returned
                // null.
                _wind = wind; _snow = snow;
            }
        }

        /// <summary>
        /// Reads rows shaped [row, name, value]. Entries that are not arrays or have fewer than
        /// three elements are skipped, and a null array leaves the list unchanged.
        /// </summary>
        static void Fill(JArray rows, List<CodeRow> into)
        {
            if (rows == null) return;
            foreach (JToken t in rows)
            {
                JArray r = t as JArray;
                if (r != null && r.Count >= 3)
                    into.Add(new CodeRow { Row = (int)r[0], Name = (string)r[1], Value = (int)r[2] });
            }
        }

        public static CodeMatch FindSnow(string city) { return Find(Snow, city); }
        public static CodeMatch FindWind(string city) { return Find(Wind, city); }

        public static List<CodeRow> Hazard
        {
            get
            {
                if (_hazard != null) return _hazard;
                lock (_lock)
                {
                    if (_hazard != null) return _hazard;
                    var list = new List<CodeRow>();
                    try
                    {
                        using (Stream s = typeof(CodeTables).Assembly
                            .GetManifestResourceStream("BraroVel.App.2800-ed4-cities.json"))
                        {
                            if (s != null)
                            {
                                string json;
                                using (StreamReader r = new StreamReader(s, Encoding.UTF8)) json = r.ReadToEnd();
                                // A missing or non-array "cities" key gives an empty table rather
                                // than an exception.
                                JArray arr = JObject.Parse(json)["cities"] as JArray ?? new JArray();
                                foreach (JToken t in arr)
                                {
                                    JArray row = t as JArray;
                                    // Hazard rows carry five elements: row, name, province, value
                                    // and page. Shorter rows are dropped.
                                    if (row != null && row.Count >= 5)
                                        list.Add(new CodeRow
                                        {
                                            Row = (int)row[0], Name = (string)row[1],
                                            Province = (string)row[2], Value = (int)row[3],
                                            Page = (int)row[4]
                                        });
                                }
                            }
                        }
                    }
                    catch (Exception ex) { AppLog.Write("hazard table: " + ex.Message); }
                    _hazard = list;
                }
                return _hazard;
            }
        }

        public static CodeMatch FindHazard(string city, string province)
        {
            CodeMatch m = Find(Hazard, city);
            // The candidates are either the single matched row or the several choices. With
            // neither, m is returned as Find built it, still carrying any Similar suggestions.
            List<CodeRow> cand = m.Row != null ? new List<CodeRow> { m.Row } : m.Choices;
            if (cand.Count == 0) return m;
            // cities with the same name in different provinces are real — cluster
            // provinces first, then use the province the caller named. only pick a
            // row when one province remains; refuse rather than guess.
            var uniq = new List<CodeRow>();
            // Rows that share a normalized province and a value collapse into the first such row,
            // because they would lead to the same answer.
            foreach (CodeRow r in cand)
                if (!uniq.Exists(x => Normalize(x.Province) == Normalize(r.Province)
                                      && x.Value == r.Value)) uniq.Add(r);
            string prov = Normalize(province);
            // The province filter applies only when more than one candidate remains and the
            // normalized province has at least two characters. If no candidate is in that
            // province, all candidates are kept.
            if (uniq.Count > 1 && prov.Length >= 2)
            {
                List<CodeRow> byProv = uniq.FindAll(x => Normalize(x.Province) == prov);
                if (byProv.Count > 0) uniq = byProv;
            }
            // Example: two rows named X, one in province A with value 2 and one in B with value 3.
            // Province "A" picks the A row. An empty province leaves Row null and both rows in
            // Choices.
            m.Row = uniq.Count == 1 ? uniq[0] : null;
            m.Choices = uniq.Count == 1 ? new List<CodeRow>() : uniq;
            return m;
        }

        /// <summary>Persian/Arabic → one canonical form. Diacritics, superscript
        /// alef, whitespace, zero-width joiners and separators removed,
        /// ي/ک/ه/أ/إ/آ/ؤ unified.</summary>
        public static string Normalize(string s)
        {
            // Null and empty input both normalize to "", which Find then rejects as shorter than
            // two characters.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c0 in s)
            {
                char c = c0;
                if (c == 'ي' || c == 'ى' || c == 'ئ') c = 'ی';
                else if (c == 'ك') c = 'ک';
                else if (c == 'ة') c = 'ه';
                else if (c == 'أ' || c == 'إ' || c == 'آ') c = 'ا';
                else if (c == 'ؤ') c = 'و';
                // This range covers the Arabic harakat and related combining marks, which are
                // dropped after the letter mapping above.
                if (c >= '\u064b' && c <= '\u065f') continue;       // fathatan..wavy hamza below
                if (c == '\u0670' || char.IsWhiteSpace(c)
                    || c == '\u200c' || c == '\u200d' || c == '-' || c == '_'
                    || c == '.' || c == '،' || c == ',') continue;
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>Comparison keys for a city name: the full string, plus the
        /// form without a parenthetical and without a leading "بندر" — so
        /// "ابوزید‌آباد (یزد)" matches the request "ابوزیدآباد" and
        /// "بندر منوجان" matches "منوجان".</summary>
        static IEnumerable<string> Keys(string name)
        {
            string full = Normalize(name);
            yield return full;
            // The parenthesis is searched for in the raw name. Because p must be greater than 0, a
            // name that starts with "(" gets no bare key.
            int p = name.IndexOf('(');
            string bare = p > 0 ? Normalize(name.Substring(0, p)) : full;
            if (bare != full) yield return bare;
            // "بندر" is four characters, so requiring Length > 6 leaves at least three characters
            // after it is cut off.
            if (bare.StartsWith("بندر") && bare.Length > 6) yield return bare.Substring(4);
        }

        static CodeMatch Find(List<CodeRow> table, string query)
        {
            CodeMatch m = new CodeMatch();
            // Null becomes empty, and the query is trimmed and normalized so it compares directly
            // with normalized table names and keys.
            string q = Normalize((query ?? "").Trim());
            // a request may write "بندر منوجان" where the table has plain
            // "منوجان"; a "بندر X" that is not itself in the table may mean
            // the bare name
            if (q.StartsWith("بندر") && q.Length > 6 && !Has(table, q))
                q = q.Substring(4);
            // Queries shorter than two characters return a match with no row, no choices and no
            // suggestions.
            if (q.Length < 2) return m;
            // Pass one looks for exact normalized full names. A single hit becomes Row; several
            // hits are returned as Choices.
            foreach (CodeRow r in table)
                if (Normalize(r.Name) == q) m.Choices.Add(r);
            if (m.Choices.Count == 1) { m.Row = m.Choices[0]; m.Choices.Clear(); return m; }
            if (m.Choices.Count > 1) return m;
            // Pass two compares against every key of every row. The Contains check stops a row
            // being added twice when two of its keys equal q.
            foreach (CodeRow r in table)
                foreach (string k in Keys(r.Name))
                    if (k == q && !m.Choices.Contains(r)) m.Choices.Add(r);
            if (m.Choices.Count == 1) { m.Row = m.Choices[0]; m.Choices.Clear(); return m; }
            if (m.Choices.Count > 1) return m;
            // Pass three only suggests names. A key is close if either string is a prefix of the
            // other (both at least three characters long), or if the edit distance is at most 2
            // for queries of six or more characters and at most 1 otherwise. Row stays null and
            // Similar keeps at most five distinct names.
            foreach (CodeRow r in table)
            {
                bool close = false;
                foreach (string k in Keys(r.Name))
                    if ((k.Length >= 3 && q.Length >= 3 && (k.StartsWith(q) || q.StartsWith(k)))
                        || Distance(k, q) <= (q.Length >= 6 ? 2 : 1)) { close = true; break; }
                if (close && m.Similar.Count < 5 && !m.Similar.Contains(r.Name))
                    m.Similar.Add(r.Name);
            }
            return m;
        }

        /// <summary>
        /// Reports whether any key of any row equals q. Find uses it to decide whether to strip a
        /// leading "بندر".
        /// </summary>
        static bool Has(List<CodeRow> table, string q)
        {
            foreach (CodeRow r in table)
                foreach (string k in Keys(r.Name))
                    if (k == q) return true;
            return false;
        }

        /// <summary>Levenshtein, small — city names are short. Lengths that
        /// differ by more than two are treated as far apart.</summary>
        static int Distance(string a, string b)
        {
            // Returns 99, which is above every threshold Find uses, so names whose lengths differ
            // by more than two can never count as close.
            if (Math.Abs(a.Length - b.Length) > 2) return 99;
            var d = new int[a.Length + 1, b.Length + 1];
            // The first row and first column hold the cost of building a prefix from empty. For
            // example, Distance("abc", "abd") is 1, from one substitution at the end.
            for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) d[0, j] = j;
            for (int i = 1; i <= a.Length; i++)
                for (int j = 1; j <= b.Length; j++)
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                        d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            return d[a.Length, b.Length];
        }

        /// <summary>
        /// One lock is shared by both lazy loaders, so a snow/wind load and a hazard load never run
        /// at the same time.
        /// </summary>
        static readonly object _lock = new object();
    }
}
