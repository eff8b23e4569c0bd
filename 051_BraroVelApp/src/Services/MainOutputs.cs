/*
 * Gathers the best output of each finished step into one Latin-named "Main outputs" folder under a
 * per-project root, so the final models, drawings and booklet sit in one place. Root picks the
 * root folder once and caches it in the project state. A hidden .project-id file, written by
 * MarkOwner and read by OwnerOf, tells this project's folder apart from a same-named folder of
 * another project. Collect is meant to run after each successful step: it finds files through
 * p.Record(i), p.Done and the booklet paths, copies them with Copy (which skips targets already
 * current), and rewrites a README listing what was copied. Every folder and file name passes
 * through Ascii and Safe, so the paths stay ASCII.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;

namespace BraroVel.App.Services
{
    public static class MainOutputs
    {
        /// <summary>
        /// MainName is the on-disk folder name; MainTitle holds the display form of the same
        /// folder.
        /// </summary>
        public const string MainName = "Main outputs";
        public const string MainTitle = "خروجی‌های اصلی";
        // هر مرحله یک پوشهٔ جدا با همین نام‌های لاتین
        public static readonly string[] StepFolderNames =
            { "1-Model", "2-Analysis-checks", "3-Design", "4-Foundation", "5-Drawings", "6-Booklet" };
        /// <summary>
        /// Details is a sibling of Main under Root. It holds one .url shortcut per finished step,
        /// named by StepFolderNames[r.Index], so StepFolderNames needs an entry for every step
        /// index that p.Done can hold.
        /// </summary>
        public const string DetailsName = "Details";

        // مسیر سازگار با ETABS: فقط لاتین، رشتهٔ ASCII
        public static string Root(ProjectState p)
        {
            // Once a folder is stored in p.OutputsFolder it is returned unchanged, so renaming the
            // project later does not move its outputs; the rest of this method runs only while
            // that property is blank.
            if (!string.IsNullOrWhiteSpace(p.OutputsFolder)) return p.OutputsFolder;
            string b = Ascii(p);                       // ASCII-only folder name
            string baseDir = Path.Combine(AppPaths.UserDocuments, "Projects");
            string dir = Path.Combine(baseDir, b);
            // An existing folder counts as taken when its id file is missing or holds another id.
            // Then the creation time, in yyyy-MM-dd HH-mm form, is appended in parentheses. The
            // timestamped name is not checked again.
            if (System.IO.Directory.Exists(dir) && OwnerOf(dir) != p.Id)
                dir = Path.Combine(baseDir, b + " (" + p.CreatedAt.ToString("yyyy-MM-dd HH-mm") + ")");
            // Caching the choice keeps Main, Details and every target path stable across calls;
            // the owner mark itself is written later by Collect.
            p.OutputsFolder = dir;
            return dir;
        }
        public static string Main(ProjectState p) => Path.Combine(Root(p), MainName);
        public static string Details(ProjectState p) => Path.Combine(Root(p), DetailsName);

        // ---------------- نام‌های مقصد داخل «خروجی‌های اصلی» (همیشه لاتین) ----------------
        public static string EtabsModel(ProjectState p) => Path.Combine(Main(p), Ascii(p) + " - ETABS model.EDB");
        public static string ControlModels(ProjectState p) => Path.Combine(Main(p), "Control models");
        public static string SafeModel(ProjectState p) => Path.Combine(Main(p), Ascii(p) + " - SAFE foundation.FDB");
        public static string Drawings(ProjectState p) => Path.Combine(Main(p), "Drawings");
        public static string Reports(ProjectState p) => Path.Combine(Main(p), "Reports");
        public static string BookletWord(ProjectState p) => Path.Combine(Main(p), Ascii(p) + " - Calculation booklet.docx");
        public static string BookletPdf(ProjectState p) => Path.Combine(Main(p), Ascii(p) + " - Calculation booklet.pdf");

        // ---------------- همگام‌سازی: پس از هر مرحلهٔ موفق صدا بزنید ----------------
        // نه‌ تنها مدل همان لحظه: «بهترین مدل موجود تا این لحظه» در پوشهٔ اصلی تجمیع می‌شود
        public static void Collect(ProjectState p, Action<string> log = null)
        {
            // Any exception in the steps below stops the remaining steps. It is written to AppLog
            // and reported to the user only through log; nothing is thrown to the caller.
            try
            {
                // Creating Main also creates Root. MarkOwner writes the id file only when none
                // exists, so a marked folder keeps its first owner.
                Directory.CreateDirectory(Main(p));
                MarkOwner(Root(p), p.Id);
                var lines = new List<string>();
                // مدل نهایی: از آخرین مرحلهٔ موفق گرفته می‌شود؛ بعد از «طراحی و کنترل‌ها» روی همان مسیر جایگزین می‌شود
                var src = new[] { 2, 1, 0 }.Select(i => p.Record(i))
                    .FirstOrDefault(r => r != null && !string.IsNullOrWhiteSpace(r.Model) && File.Exists(r.Model));
                // src is the record of the latest of steps 2, 1 and 0 whose model file exists. For
                // example, if step 2 has no model yet but step 1 has, step 1's model is copied,
                // and step 2's model later goes to the same target. src.Index picks the README
                // wording, and for steps 0 and 1 the step title from ChainStep.ForMaterial.
                if (src != null && Copy(src.Model, EtabsModel(p), log))
                    lines.Add(Path.GetFileName(EtabsModel(p)) + " — " + (src.Index == 2 ? "مدل نهایی طراحی‌شده" : "مدل مرحلهٔ «" + ChainStep.ForMaterial(p.IsSteel)[src.Index].Title + "» (بعد از «طراحی و کنترل‌ها» با مدل نهایی جایگزین می‌شود)") + "؛ از " + Path.GetFileName(src.Model) + ". برای مشاهدهٔ نتایج تحلیل، یک بار در ایتبس Run Analysis را اجرا کنید.");

                // مدل‌های کنترل — نظام مهندسی: دوره تناوب، تغییرمکان نسبی، قاب ۲۵٪، دیوار برشی 50٪
                // هر اجرا دارای «زوج مدل + نتیجه» است؛ فقط خودِ مدل کپی می‌شود و جدول‌های هر اجرا کنار آن می‌مانند.
                string ctrl = ControlModels(p);
                // ctrlCopied gathers README labels only for control models whose copy succeeded.
                var ctrlCopied = new List<string>();
                var r1c = p.Record(1); var r2c = p.Record(2);
                // Each control model is the newest matching .edb anywhere under step 1's output
                // folder, falling back to step 2's folder. Frame25 and ShearWall50 look only under
                // step 2, trying a second name pattern when the first finds nothing.
                string perEdb = NewestFileAny(r1c == null ? null : r1c.OutputFolder, "PERIOD*.edb")
                             ?? NewestFileAny(r2c == null ? null : r2c.OutputFolder, "PERIOD*.edb");
                // The source is renamed to a fixed ASCII name in Control models, so a later run
                // with a differently named source still writes to the same target.
                if (perEdb != null && Copy(perEdb, Path.Combine(ctrl, Ascii(p) + " - PERIOD.EDB"), log)) ctrlCopied.Add("PERIOD.EDB (کنترل دوره تناوب)");
                string driftM = NewestFileAny(r1c == null ? null : r1c.OutputFolder, "*DRIFT*.edb")
                             ?? NewestFileAny(r2c == null ? null : r2c.OutputFolder, "*DRIFT*.edb");
                if (driftM != null && Copy(driftM, Path.Combine(ctrl, Ascii(p) + " - Drift.EDB"), log)) ctrlCopied.Add("Drift.EDB (کنترل تغییرمکان نسبی)");
                string frame25 = NewestFileAny(r2c == null ? null : r2c.OutputFolder, "*25PERCENT*.EDB")
                              ?? NewestFileAny(r2c == null ? null : r2c.OutputFolder, "*Frame25*.EDB");
                if (frame25 != null && Copy(frame25, Path.Combine(ctrl, Ascii(p) + " - Frame25.EDB"), log)) ctrlCopied.Add("Frame25.EDB (کنترل ۲۵٪ قاب خمشی)");
                string shear50 = NewestFileAny(r2c == null ? null : r2c.OutputFolder, "*50Percent*.EDB")
                              ?? NewestFileAny(r2c == null ? null : r2c.OutputFolder, "*ShearWall50*.EDB");
                if (shear50 != null && Copy(shear50, Path.Combine(ctrl, Ascii(p) + " - ShearWall50.EDB"), log)) ctrlCopied.Add("ShearWall50.EDB (کنترل ۵۰٪ دیوار برشی)");
                // One README line covers all control models, and it is added only when at least
                // one was copied.
                if (ctrlCopied.Count > 0) lines.Add("Control models\\ — مدل‌های کنترل تحویلی نظام مهندسی: " + string.Join("، ", ctrlCopied) + ".");

                var r3 = p.Record(3);
                // The foundation model is the first match of: a *-FND.FDB at the top of step 3's
                // folder, then one in any subfolder, then any .FDB at the top level. It is null
                // when step 3 has no record.
                string found = r3 != null ? (NewestFile(r3.OutputFolder, "*-FND.FDB") ?? NewestFileAny(r3.OutputFolder, "*-FND.FDB") ?? NewestFile(r3.OutputFolder, "*.FDB")) : null;
                if (found != null && Copy(found, SafeModel(p), log))
                    lines.Add(Path.GetFileName(SafeModel(p)) + " — مدل نهایی SAFE طراحی پی؛ از " + Path.GetFileName(found) + ".");

                // نقشه‌های اجرایی
                var r4 = p.Record(4);
                // Drawings come from a Drawings subfolder of step 4's output when that exists,
                // otherwise from the output folder itself, top level only.
                if (r4 != null && Directory.Exists(r4.OutputFolder ?? ""))
                {
                    var dwgs = new List<string>();
                    foreach (var f in Directory.GetFiles(Directory.Exists(Path.Combine(r4.OutputFolder, "Drawings")) ? Path.Combine(r4.OutputFolder, "Drawings") : r4.OutputFolder, "*.dwg", SearchOption.TopDirectoryOnly))
                        dwgs.Add(f);
                    // c counts every call for which Copy returns true, which includes files
                    // skipped as already current.
                    int c = 0; foreach (var f in dwgs) if (Copy(f, Path.Combine(Drawings(p), Path.GetFileName(f)), log)) c++;
                    if (c > 0) lines.Add(Path.GetFileName(Drawings(p)) + "\\ — " + c + " نقشهٔ اجرایی اتوکد (dwg).");
                }

                // دفترچهٔ محاسبات
                bool bookletCopied = false;
                // The booklet paths come from the project state, not from a step record. Either
                // the Word or the PDF copy alone counts as a booklet and suppresses the Reports
                // fallback.
                if (!string.IsNullOrWhiteSpace(p.BookletWord) && File.Exists(p.BookletWord) && Copy(p.BookletWord, BookletWord(p), log))
                { lines.Add(Path.GetFileName(BookletWord(p)) + " — دفترچهٔ محاسبات (Word)."); bookletCopied = true; }
                if (!string.IsNullOrWhiteSpace(p.BookletPdf) && File.Exists(p.BookletPdf) && Copy(p.BookletPdf, BookletPdf(p), log))
                { lines.Add(Path.GetFileName(BookletPdf(p)) + " — دفترچهٔ محاسبات (PDF)."); bookletCopied = true; }

                if (!bookletCopied) // هیچ دفترچه واقعی نیامده → کپی گزارش‌های آماده‌شده در Reports
                {
                    int c = 0;
                    // Fallback: every .pdf and .docx at the top of each finished step's folder
                    // goes flat into Reports. When two steps have a file of the same name, the
                    // later one replaces the earlier unless the target is at least as new and of
                    // equal length.
                    foreach (var r in p.Done.Where(d => !string.IsNullOrWhiteSpace(d.OutputFolder) && Directory.Exists(d.OutputFolder)))
                        foreach (var f in Directory.GetFiles(r.OutputFolder, "*.pdf", SearchOption.TopDirectoryOnly)
                                   .Concat(Directory.GetFiles(r.OutputFolder, "*.docx", SearchOption.TopDirectoryOnly)))
                            if (Copy(f, Path.Combine(Reports(p), Path.GetFileName(f)), log)) c++;
                    if (c > 0) lines.Add("Reports\\ — " + c + " گزارش (Word / PDF) این اجرا.");
                }

                // هر مرحله ⇒ میان‌بر لاتین به پوشهٔ آن مرحله داخل Details
                foreach (var r in p.Done.Where(d => !string.IsNullOrWhiteSpace(d.OutputFolder) && Directory.Exists(d.OutputFolder)))
                { Directory.CreateDirectory(Details(p)); Shortcut(Path.Combine(Details(p), StepFolderNames[r.Index] + ".url"), r.OutputFolder, log); }
                // The README is rebuilt from this call's lines only, so it lists just what this
                // call found. The per-step shortcuts above are rewritten on every call too.
                WriteReadme(p, lines);
            }
            catch (Exception ex) { AppLog.Write("main outputs: " + ex); if (log != null) log("ℹ کپی «خروجی‌های اصلی» این بار کامل نشد؛ در پایان کار دوباره انجام می‌شود."); }
        }

        /// <summary>
        /// Writes README.txt in Main as UTF-8 with a byte order mark (UTF8Encoding(true)) because
        /// the lines contain Persian text; p.Id stands in when the project has no name.
        /// </summary>
        static void WriteReadme(ProjectState p, List<string> lines)
        {
            var sb = new StringBuilder();
            sb.AppendLine("خروجی‌های اصلی پروژهٔ «" + (p.Name ?? p.Id) + "» — brarovel");
            // Uses local time, not UTC.
            sb.AppendLine("به‌روزرسانی: " + DateTime.Now.ToString("yyyy/MM/dd HH:mm"));
            sb.AppendLine();
            foreach (var l in lines) sb.AppendLine("• " + l);
            sb.AppendLine();
            sb.AppendLine("پوشهٔ کامل هر مرحله (گزارش‌ها، لاگ، جدول‌های CSV، مدل‌های کمکی) در «Details» کنار همین پوشه است.");
            sb.AppendLine("نام همهٔ پوشه‌ها و فایل‌ها عمداً لاتین است، زیرا ایتبس در مسیرهای فارسی خطا می‌دهد.");
            sb.AppendLine("Details: " + string.Join(", ", StepFolderNames));
            File.WriteAllText(Path.Combine(Main(p), "README.txt"), sb.ToString(), new UTF8Encoding(true));
        }

        // کپی (همگام): فقط وقتی جدیدتر/ناقص باشد
        static bool Copy(string from, string to, Action<string> log)
        {
            // Returns true when the target exists after the call, whether freshly copied or
            // already current. It returns false when the source is missing; on an exception it
            // returns whether any target file exists.
            try
            {
                if (!File.Exists(from)) return false;
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                // Skip rule: a target at least as new as the source and of the same length counts
                // as current. For example, a 5 MB source and a 5 MB target with the same write
                // time are skipped, but a 4 MB target is copied again even if it is newer.
                if (File.Exists(to) && File.GetLastWriteTimeUtc(to) >= File.GetLastWriteTimeUtc(from) && new FileInfo(to).Length == new FileInfo(from).Length) return true;
                // باز کردن با اشتراک کامل تا فایلی که برنامهٔ دیگری باز نگه داشته هم کپی شود
                using (var src = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var dst = new FileStream(to, FileMode.Create, FileAccess.Write, FileShare.None))
                    src.CopyTo(dst);
                // Copying the source's write time onto the target lets the skip test match on the
                // next call; otherwise the target would carry the copy time and always look newer.
                File.SetLastWriteTimeUtc(to, File.GetLastWriteTimeUtc(from));
                // فقط پس از کپی کامل مدل‌ها، همان تنظیم‌های ETABS (.$et) را هم برای همان مدل انتخاب‌شده می‌گیریم.
                if (from.EndsWith(".edb", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // The settings file shares the model's base name and is copied to the
                        // target's base name. It has no skip test, so it is rewritten whenever the
                        // model itself is copied.
                        string o = Path.ChangeExtension(from, ".$et");
                        if (File.Exists(o))
                        {
                            string d = Path.ChangeExtension(to, ".$et");
                            using (var src = new FileStream(o, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                            using (var dst = new FileStream(d, FileMode.Create, FileAccess.Write, FileShare.None))
                                src.CopyTo(dst);
                            File.SetLastWriteTimeUtc(d, File.GetLastWriteTimeUtc(o));
                        }
                    }
                    catch { /* تنظیم‌های ETABS حیاتی نیستند و کپی مدل را خراب نمی‌کنند */ }
                }
                return true;
            }
            catch (Exception ex) { AppLog.Write("main outputs copy " + from + ": " + ex.Message); return File.Exists(to); }
        }

        // «آخرین به‌روز»
        static string NewestFile(string folder, string pattern)
        {
            // Returns null for a blank or missing folder or when nothing matches. Otherwise it
            // returns the top-level match with the latest local write time. Every caller passes a
            // pattern with a dot.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;
            // Results are filtered again by the text after the pattern's last dot. A search
            // pattern with a three-letter extension also matches longer extensions on Windows, so
            // "*.FDB" alone could return "a.FDBK".
            return Directory.GetFiles(folder, pattern, SearchOption.TopDirectoryOnly)
                .Where(f => f.EndsWith(pattern.Substring(pattern.LastIndexOf('.')), StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
        }
        // مثل NewestFile ولی در همهٔ پوشه‌های فرزند (مدل‌ها ممکن است در Analysis\<جدول> باشند)
        static string NewestFileAny(string folder, string pattern)
        {
            // Applies the same filter and order across all subfolders. An error while walking the
            // tree, such as an unreadable subfolder, yields null rather than a partial result.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;
            try
            {
                return Directory.GetFiles(folder, pattern, SearchOption.AllDirectories)
                    .Where(f => f.EndsWith(pattern.Substring(pattern.LastIndexOf('.')), StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
            }
            catch { return null; }
        }

        // میان‌بر ویندوز (.url) به یک پوشه؛ میان‌بر .lnk قدیمی حذف می‌شود
        static void Shortcut(string file, string target, Action<string> log)
        {
            try
            {
                // The extension is forced to .url whatever the caller passed.
                file = Path.ChangeExtension(file, ".url");
                string url = new Uri(target.TrimEnd('\\') + "\\").AbsoluteUri;
                File.WriteAllText(file, "[InternetShortcut]\r\nURL=" + url + "\r\nIconFile=%SystemRoot%\\System32\\shell32.dll\r\nIconIndex=4\r\n", new UTF8Encoding(false));
                // A .lnk shortcut with the same base name is deleted, so only the .url remains.
                string old = Path.ChangeExtension(file, ".lnk"); if (File.Exists(old)) File.Delete(old);
            }
            catch (Exception ex) { AppLog.Write("main outputs shortcut: " + ex.Message); }
        }

        /// <summary>
        /// Sanitized project name, falling back to the id when the name is blank. Unlike Ascii, it
        /// may keep non-ASCII characters.
        /// </summary>
        static string Base(ProjectState p) => Safe(string.IsNullOrWhiteSpace(p.Name) ? p.Id : p.Name);
        // نام همیشه-لاتین برای پوشه و فایل‌ها (ETABS با یونیکد فارسی در مسیر خطا می‌دهد)
        static string Ascii(ProjectState p)
        {
            string b = Safe(string.IsNullOrWhiteSpace(p.Name) ? p.Id : p.Name);
            // Any character at or above 128, such as a Persian letter, replaces the whole name
            // with "Project-" plus the creation time as yyyyMMdd-HHmm. A name like "Tower A" stays
            // as it is.
            if (b.All(c => c < 128)) return b;
            return "Project-" + p.CreatedAt.ToString("yyyyMMdd-HHmm");
        }

        static string Safe(string name)
        {
            // ۱) نویسه‌های نامجاز ویندوز  ۲) «.» پایانی: ویندوز آن را بی‌صدا حذف می‌کند و نام در همه‌جا ناسازگار می‌شود
            var bad = Path.GetInvalidFileNameChars();
            // Example: "Tower: A." becomes "Tower_ A". A name made only of dots and spaces ends up
            // empty and falls back to "project".
            string s = new string((name ?? "project").Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
            return s.Length > 0 ? s : "project";
        }

        // مالکِ پوشهٔ اصلی: اگر این نام با پروژهٔ دیگری تداخل داشت، تاریخ ساخت به نام اضافه می‌شود
        static string OwnerOf(string dir)
        {
            // Returns the trimmed text of the id file, or null when the file is missing or
            // unreadable; Root treats null as a different owner.
            try { string f = Path.Combine(dir, ".project-id"); return File.Exists(f) ? File.ReadAllText(f).Trim() : null; } catch { return null; }
        }
        static void MarkOwner(string dir, string id)
        {
            // Never overwrites an existing id file and ignores all errors. A null id writes an
            // empty file, which OwnerOf then reads as an empty string.
            try { string f = Path.Combine(dir, ".project-id"); if (!File.Exists(f)) { File.WriteAllText(f, id ?? ""); File.SetAttributes(f, FileAttributes.Hidden); } } catch { }
        }
    }
}
