/*
 * Shared helpers for the job services. EtabsTables turns ETABS database tables into lists of
 * field-to-text dictionaries that ignore case, and writes edited rows back. JobSteps runs analysis
 * and design and lists rectangular frame sections, CsvOut writes report files, and WallModel finds
 * walls and their columns and scales seismic coefficients. Reading and writing share one flat
 * layout, in which row r, field c sits at data[r * fields.Length + c]. Write replaces the whole
 * table, so callers pass back every row from ReadForEditing, not only the changed ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ETABSv1;

namespace ETABS.Core.Services
{
    /// <summary>خواندن و نوشتن جدول‌های ETABS به‌صورت ردیف‌های نام‌دار (برای سرویس‌های کنترل).</summary>
    internal static class EtabsTables
    {
        /// <summary>ردیف‌های جدول نمایشی؛ null وقتی جدول در دسترس نیست.</summary>
        public static List<Dictionary<string, string>> Read(cSapModel sap, string table)
        {
            string[] keys = null, fields = null, data = null;
            int version = 0, count = 0;
            // "All" is the group name, so rows for every object come back. A nonzero return or a
            // missing field list gives null, which callers treat as the table being absent.
            if (sap.DatabaseTables.GetTableForDisplayArray(table, ref keys, "All", ref version, ref fields, ref count, ref data) != 0 || fields == null)
                return null;
            return Rows(fields, count, data);
        }

        /// <summary>ردیف‌های جدول ویرایشی (برای نوشتن دوباره با Write).</summary>
        public static List<Dictionary<string, string>> ReadForEditing(cSapModel sap, string table, out string[] fields)
        {
            fields = null;
            string[] data = null;
            int version = 0, count = 0;
            // The field list goes out through the out parameter so the same list can be handed to
            // Write.
            if (sap.DatabaseTables.GetTableForEditingArray(table, "All", ref version, ref fields, ref count, ref data) != 0 || fields == null)
                return null;
            return Rows(fields, count, data);
        }

        /// <summary>کل جدول را جایگزین و اعمال می‌کند؛ 0 یعنی موفق.</summary>
        public static int Write(cSapModel sap, string table, string[] fields, List<Dictionary<string, string>> rows)
        {
            int version = 1;
            // Rows are flattened in the order of fields, and a field missing from a row is written
            // as an empty string.
            string[] data = rows.SelectMany(r => fields.Select(f => r.ContainsKey(f) ? r[f] : "")).ToArray();
            // This call only stages the table; nothing reaches the model until ApplyEditedTables
            // runs.
            int ret = sap.DatabaseTables.SetTableForEditingArray(table, ref version, ref fields, rows.Count, ref data);
            if (ret != 0) return ret;
            int fatal = 0, errors = 0, warnings = 0, infos = 0;
            string log = "";
            ret = sap.DatabaseTables.ApplyEditedTables(false, ref fatal, ref errors, ref warnings, ref infos, ref log);
            // A nonzero API code is returned first, otherwise the fatal count, so 0 means the
            // apply call succeeded with no fatal errors. Error and warning counts are not checked.
            return ret != 0 ? ret : fatal;
        }

        public static double Num(Dictionary<string, string> row, string field)
        {
            string s;
            double d;
            // Parsing uses the invariant culture, so "0.25" reads the same on any system locale. A
            // missing or unparsable value reads as 0.
            return row.TryGetValue(field, out s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
        }

        public static string Text(Dictionary<string, string> row, string field)
        {
            string s;
            // A missing field or a null cell reads as an empty string, and values are trimmed.
            return row.TryGetValue(field, out s) ? (s ?? "").Trim() : "";
        }

        /// <summary>
        /// Gives at most six decimals, drops trailing zeros and always uses a dot, e.g. 0.1234567 →
        /// "0.123457" and 600 → "600".
        /// </summary>
        public static string Fmt(double v) { return v.ToString("0.######", CultureInfo.InvariantCulture); }

        static List<Dictionary<string, string>> Rows(string[] fields, int count, string[] data)
        {
            var rows = new List<Dictionary<string, string>>();
            for (int r = 0; r < count; r++)
            {
                var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Relies on data holding count × fields.Length entries. Each row's keys ignore
                // case, so "story" finds "Story".
                for (int c = 0; c < fields.Length; c++) row[fields[c]] = data[r * fields.Length + c];
                rows.Add(row);
            }
            return rows;
        }
    }
}

namespace ETABS.Core.Services
{
    /// <summary>گام‌های مشترک سرویس‌ها: تحلیل و طراحی، و کاتالوگ مقاطع مستطیلی بتنی.</summary>
    internal static class JobSteps
    {
        /// <summary>همهٔ حالت‌ها برای خروجی، تحلیل و سپس طراحی بتن؛ false وقتی یکی خطا داد.</summary>
        public static bool AnalyzeAndDesign(cSapModel sap, ETABS.Core.Interfaces.ILogger logger)
        {
            OutputSelectionHelper.SelectAllCasesAndCombosForOutput(sap, logger);
            int ret = sap.Analyze.RunAnalysis();
            // Design starts only when the analysis returned 0, and the first nonzero code is
            // logged and turned into false.
            if (ret == 0) ret = sap.DesignConcrete.StartDesign();
            if (ret != 0) logger.LogError("خطا در تحلیل یا طراحی - کد: " + ret);
            return ret == 0;
        }

        public class RectSection
        {
            public string Name;
            public double Width, Depth;
            /// <summary>
            /// Larger uses Area to rank candidate sections.
            /// </summary>
            public double Area { get { return Width * Depth; } }
        }

        /// <summary>مقاطع مستطیلی مدل (ابعاد در واحد جاری).</summary>
        public static List<RectSection> RectSections(cSapModel sap)
        {
            var list = new List<RectSection>();
            int n = 0;
            string[] names = null;
            sap.PropFrame.GetNameList(ref n, ref names);
            for (int i = 0; i < n; i++)
            {
                string file = "", mat = "", notes = "", guid = "";
                double t3 = 0, t2 = 0;
                int color = 0;
                // Non-rectangular properties make GetRectangle fail and are dropped. t3 becomes
                // Depth and t2 Width, in whatever units are current when this is called.
                if (sap.PropFrame.GetRectangle(names[i], ref file, ref mat, ref t3, ref t2, ref color, ref notes, ref guid) == 0 && t3 > 0 && t2 > 0)
                    list.Add(new RectSection { Name = names[i], Width = t2, Depth = t3 });
            }
            return list;
        }

        public static string SectionOf(cSapModel sap, string frame)
        {
            string prop = "", auto = "";
            // Returns only the assigned property name; the auto-select list name is discarded.
            sap.FrameObj.GetSection(frame, ref prop, ref auto);
            return prop;
        }

        /// <summary>کوچک‌ترین مقطع بزرگ‌تر از مقطع فعلی که شرط را دارد؛ null وقتی نیست.</summary>
        public static RectSection Larger(List<RectSection> sections, string current, Func<RectSection, RectSection, bool> fits)
        {
            var cur = sections.FirstOrDefault(s => string.Equals(s.Name, current, StringComparison.OrdinalIgnoreCase));
            if (cur == null) return null;
            // A candidate must have strictly larger area and pass fits(current, candidate). Ties
            // in area go to the shallower section, and a current name not found, compared ignoring
            // case, gives null.
            return sections.Where(s => s.Area > cur.Area && fits(cur, s)).OrderBy(s => s.Area).ThenBy(s => s.Depth).FirstOrDefault();
        }
    }
}

namespace ETABS.Core.Services
{
    internal static class CsvOut
    {
        /// <summary>یک CSV سادهٔ UTF-8؛ مسیرش را برمی‌گرداند.</summary>
        public static string Write(string folder, string fileName, string header, IEnumerable<string> lines)
        {
            System.IO.Directory.CreateDirectory(folder);
            string path = System.IO.Path.Combine(folder, fileName);
            // UTF8Encoding(true) writes a byte order mark before the header, and an existing file
            // with the same name is overwritten.
            System.IO.File.WriteAllLines(path, new[] { header }.Concat(lines), new System.Text.UTF8Encoding(true));
            return path;
        }
    }
}

namespace ETABS.Core.Services
{
    /// <summary>دیوارها، ستون‌های متصل به آن‌ها و ضریب بار زلزله (برای کنترل‌های ۲۵٪ و ۵۰٪).</summary>
    internal static class WallModel
    {
        public const string CoefficientTable = "Load Pattern Definitions - Auto Seismic - User Coefficient";

        public static List<string> Walls(cSapModel sap)
        {
            var list = new List<string>();
            int n = 0;
            string[] names = null;
            sap.AreaObj.GetNameList(ref n, ref names);
            for (int i = 0; i < n; i++)
            {
                var o = eAreaDesignOrientation.Null;
                // Only area objects whose design orientation is Wall are kept.
                if (sap.AreaObj.GetDesignOrientation(names[i], ref o) == 0 && o == eAreaDesignOrientation.Wall) list.Add(names[i]);
            }
            return list;
        }

        /// <summary>ستون‌هایی (عضو قائم) که یک سرشان روی گرهِ دیوار است.</summary>
        public static List<string> WallColumns(cSapModel sap, List<string> walls)
        {
            var points = new HashSet<string>();
            foreach (var w in walls)
            {
                int np = 0;
                string[] pts = null;
                if (sap.AreaObj.GetPoints(w, ref np, ref pts) == 0 && pts != null) points.UnionWith(pts);
            }
            var list = new List<string>();
            int n = 0;
            string[] frames = null;
            sap.FrameObj.GetNameList(ref n, ref frames);
            for (int i = 0; i < n; i++)
            {
                string p1 = "", p2 = "";
                sap.FrameObj.GetPoints(frames[i], ref p1, ref p2);
                double x1 = 0, y1 = 0, z1 = 0, x2 = 0, y2 = 0, z2 = 0;
                sap.PointObj.GetCoordCartesian(p1, ref x1, ref y1, ref z1);
                sap.PointObj.GetCoordCartesian(p2, ref x2, ref y2, ref z2);
                // Vertical means equal x and y within 1e-6, so horizontal beams that touch a wall
                // point are excluded.
                bool vertical = Math.Abs(x1 - x2) < 1e-6 && Math.Abs(y1 - y2) < 1e-6;
                // A frame qualifies when either end lies on any point of any wall.
                if (vertical && (points.Contains(p1) || points.Contains(p2))) list.Add(frames[i]);
            }
            return list;
        }

        /// <summary>ضرایب سختی غشایی و خمشی دیوارها.</summary>
        public static void SetWallStiffness(cSapModel sap, List<string> walls, double factor)
        {
            foreach (var w in walls)
            {
                // The first six of the ten modifier entries get factor, and the last four stay at
                // 1.
                var m = new double[] { factor, factor, factor, factor, factor, factor, 1, 1, 1, 1 };
                sap.AreaObj.SetModifiers(w, ref m);
            }
        }

        /// <summary>C همهٔ الگوهای زلزله (جز دریفت) در factor ضرب می‌شود؛ تعداد الگوها.</summary>
        public static int ScaleSeismic(cSapModel sap, double factor)
        {
            string[] fields;
            var rows = EtabsTables.ReadForEditing(sap, CoefficientTable, out fields);
            if (rows == null) return 0;
            int count = 0;
            // Patterns with DRIFT in their name keep their coefficient.
            foreach (var row in rows.Where(r => EtabsTables.Text(r, "Name").IndexOf("DRIFT", StringComparison.OrdinalIgnoreCase) < 0))
            {
                row["C"] = EtabsTables.Fmt(EtabsTables.Num(row, "C") * factor);
                count++;
            }
            // The count is returned only if the write succeeds. A failed read or write returns 0,
            // the same as having no patterns to scale.
            return EtabsTables.Write(sap, CoefficientTable, fields, rows) == 0 ? count : 0;
        }
    }
}
