/*
 * Manages a shared folder of user section-library files, accepting only .pro and .xml. List reads
 * the folder for display, Add and Remove change it, and SyncToFolder copies its files next to a
 * project model. Add and SyncToFolder also try to place each file in the "Property Libraries"
 * folder beside the structural program's executable, found through BRAROVEL_ETABS_EXE or fixed
 * install folders. Most failures are caught silently so the UI keeps working.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BraroVel.App.Services
{
    // کتابخانه اختیاری مقاطع کاربر. فایل‌ها یک‌بار در پوشهٔ مشترک افزونه ذخیره می‌شوند
    // و کنار مدل پروژه و در پوشهٔ Property Libraries ایتبس کپی می‌شوند.
    public static class PropertyLibraryStore
    {
        /// <summary>
        /// One row for display; Format and Detail are ready-made text, not parsed data.
        /// </summary>
        public class LibraryEntry
        {
            public string FileName;
            public string FullPath;
            public string Format;
            public long SizeBytes;
            public string Detail;
        }

        /// <summary>
        /// Entries are lower case, and every caller lower-cases the extension before comparing, so
        /// ".PRO" also matches.
        /// </summary>
        public static readonly string[] AllowedExtensions = new[] { ".pro", ".xml" };

        public static string Folder
        {
            get
            {
                // Reading Folder creates the directory when missing, so callers get an existing
                // path or an exception.
                string dir = Path.Combine(AppPaths.SharedData, "PropertyLibraries");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static List<LibraryEntry> List()
        {
            var result = new List<LibraryEntry>();
            try
            {
                if (!Directory.Exists(Folder)) return result;
                // Files are sorted by name for a stable display order. An exception, such as a
                // file vanishing before FileInfo reads its length, ends the loop and returns the
                // entries gathered so far.
                foreach (string file in Directory.GetFiles(Folder).OrderBy(Path.GetFileName))
                {
                    string ext = (Path.GetExtension(file) ?? "").ToLowerInvariant();
                    if (!AllowedExtensions.Contains(ext)) continue;
                    var fi = new FileInfo(file);
                    result.Add(new LibraryEntry
                    {
                        FileName = fi.Name,
                        FullPath = fi.FullName,
                        Format = ext == ".xml" ? "CSI XML (.xml)" : "CSI Property (.pro)",
                        SizeBytes = fi.Length,
                        Detail = InspectDetail(file, ext)
                    });
                }
            }
            catch { /* UI هرگز به خاطر یک فایل خراب کتابخانه کرش نمی‌کند */ }
            return result;
        }

        // فقط نام فایل مبدأ به کار می‌رود تا مقصد همیشه داخل پوشهٔ کتابخانه بماند.
        public static string Add(string sourcePath)
        {
            // Returns null on success or a Persian message for the user; exceptions from File.Copy
            // are not caught here and reach the caller.
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                return "فایل انتخاب‌شده پیدا نشد.";
            string ext = (Path.GetExtension(sourcePath) ?? "").ToLowerInvariant();
            if (!AllowedExtensions.Contains(ext))
                return "فقط فایل‌های کتابخانهٔ مقاطع با پسوند .PRO یا .XML پشتیبانی می‌شوند.";
            Directory.CreateDirectory(Folder);
            // A library file with the same name is replaced.
            string target = Path.Combine(Folder, Path.GetFileName(sourcePath));
            File.Copy(sourcePath, target, true);
            // یک نسخه هم در پوشهٔ کتابخانه‌های ETABS گذاشته می‌شود.
            TryCopyToEtabsPropertyLibraries(target, null);
            return null;
        }

        public static void Remove(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return;
            // GetFileName strips any folder part, so only a file directly inside Folder can be
            // deleted; errors are ignored.
            string target = Path.Combine(Folder, Path.GetFileName(fileName));
            try { if (File.Exists(target)) File.Delete(target); } catch { }
        }

        // فایل‌های کتابخانه را کنار مدل و در پوشهٔ کتابخانه‌های ETABS کپی می‌کند.
        public static int SyncToFolder(string targetFolder, Action<string> log = null)
        {
            // The return value counts only copies next to the model. Copies into the program's
            // library folder are not counted, and they run even when targetFolder is blank or
            // missing.
            int copied = 0;
            try
            {
                if (!Directory.Exists(Folder)) return 0;
                var files = Directory.GetFiles(Folder).Where(f => AllowedExtensions.Contains((Path.GetExtension(f) ?? "").ToLowerInvariant())).ToList();
                if (files.Count == 0) return 0;
                if (!string.IsNullOrWhiteSpace(targetFolder) && Directory.Exists(targetFolder))
                {
                    foreach (string f in files)
                    {
                        // A failed copy is skipped and not counted.
                        try { File.Copy(f, Path.Combine(targetFolder, Path.GetFileName(f)), true); copied++; } catch { }
                    }
                }
                foreach (string f in files) TryCopyToEtabsPropertyLibraries(f, log);
                if (copied > 0 && log != null) log("📚 " + copied + " فایل کتابخانه مقاطع (.PRO/.XML) کاربر خودکار کنار مدل قرار گرفت.");
            }
            catch { }
            return copied;
        }

        static void TryCopyToEtabsPropertyLibraries(string filePath, Action<string> log)
        {
            try
            {
                // Uses the path exported by ProgramPaths.Apply. When that is absent or gone, it
                // tries fixed Program Files folders from the highest listed number down and takes
                // the first that holds the executable.
                string etabs = Environment.GetEnvironmentVariable("BRAROVEL_ETABS_EXE");
                if (string.IsNullOrWhiteSpace(etabs) || !File.Exists(etabs))
                {
                    foreach (string ver in new[] { "ETABS 22", "ETABS 21", "ETABS 20", "ETABS 19" })
                    {
                        string c = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                            "Computers and Structures", ver, "ETABS.exe");
                        if (File.Exists(c)) { etabs = c; break; }
                    }
                }
                if (string.IsNullOrWhiteSpace(etabs) || !File.Exists(etabs)) return;
                string exeDir = Path.GetDirectoryName(etabs);
                if (string.IsNullOrWhiteSpace(exeDir)) return;
                string libDir = Path.Combine(exeDir, "Property Libraries");
                // Nothing is copied when the executable's folder has no "Property Libraries"
                // subfolder; that folder is never created here.
                if (!Directory.Exists(libDir)) return;
                string destPath = Path.Combine(libDir, Path.GetFileName(filePath));
                // File size is the only change test: the file is copied when the target is missing
                // or its length differs.
                if (!File.Exists(destPath) || new FileInfo(destPath).Length != new FileInfo(filePath).Length)
                    File.Copy(filePath, destPath, true);
            }
            catch { }
        }

        static string InspectDetail(string path, string ext)
        {
            try
            {
                if (ext == ".xml")
                {
                    string text = File.ReadAllText(path);
                    // Counts opening tags named SECTION or starting with STEEL_, in any case. For
                    // example, <STEEL_I_SECTION> and <section> both count, while <SECTIONS> does
                    // not; zero gives the generic label.
                    int count = Regex.Matches(text, @"<(?:STEEL_[A-Z0-9_]+|SECTION)\b", RegexOptions.IgnoreCase).Count;
                    return count > 0 ? count + " مقطع شناسایی شد" : "کتابخانه استاندارد XML";
                }
                // .pro files are not opened; every extension other than .xml gets this fixed
                // label.
                return "کتابخانه مقاطع باینری ETABS (.PRO)";
            }
            catch { return "فایل کتابخانه آمادهٔ استفاده"; }
        }
    }
}
