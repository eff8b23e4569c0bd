/*
 * Builds the folder and file paths the app uses: install-relative locations (plugins, samples,
 * template model) under the executable's base directory, per-user data and documents folders, a
 * local application data folder, and an install identifier. Every property recomputes its value on
 * each read and none creates a folder or checks that it exists. Some segments come from
 * CodeProfile.Current, so a path follows whichever profile is current at the moment it is read.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ETABS.Core.Services;

namespace BraroVel.App.Services
{
    /// <summary>مسیرهای نصب و داده‌ها.</summary>
    public static class AppPaths
    {
        /// <summary>پوشهٔ نصب برنامه.</summary>
        public static string InstallDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>پوشهٔ افزونه‌ها.</summary>
        public static string Plugins
        {
            // The folder name comes from the current code profile, so switching profiles changes
            // this path on the next read.
            get { return Path.Combine(InstallDir, CodeProfile.Current.PluginsFolderName); }
        }

        /// <summary>فایل‌های نمونه.</summary>
        public static string Samples
        {
            get { return Path.Combine(InstallDir, "Samples"); }
        }

        /// <summary>نمونه DXF.</summary>
        public static string SampleDrawing
        {
            // The sample paths only combine strings; callers must check that the file exists.
            get { return Path.Combine(Samples, "brarovel-sample.dxf"); }
        }

        /// <summary>قالب لایه‌های AutoCAD.</summary>
        public static string LayerTemplate
        {
            get { return Path.Combine(Samples, "brarovel-layers.dxf"); }
        }

        /// <summary>راهنمای متنی لایه‌ها.</summary>
        public static string LayerGuide
        {
            get { return Path.Combine(Samples, "layers-guide.txt"); }
        }

        /// <summary>راهنمای PDF لایه‌ها (چاپ/اتوکد).</summary>
        public static string LayerGuidePdf
        {
            get { return Path.Combine(Samples, "brarovel-AutoCAD-Layers-Guide.pdf"); }
        }

        /// <summary>مدل پایه ایتبس.</summary>
        public static string TemplateModel
        {
            // The template model sits in a fixed Template subfolder, and its file name comes from
            // the current profile.
            get { return Path.Combine(InstallDir, "Template", CodeProfile.Current.TemplateFileName); }
        }

        /// <summary>پوشه داده‌های یک کاربر/نسخه.</summary>
        public static string Data
        {
            get { return AppBrand.DataRoot; }
        }

        /// <summary>داده‌های مشترکِ همین کامپیوتر.</summary>
        public static string SharedData
        {
            // This path depends neither on AppBrand.DataRoot nor on the profile: it is always
            // LocalApplicationData plus a fixed "brarovel" folder.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "brarovel"); }
        }

        /// <summary>پوشه پروژه‌ها.</summary>
        public static string Projects
        {
            get { return Path.Combine(Data, "Projects"); }
        }

        /// <summary>پوشه مدارک/خروجی کاربر.</summary>
        public static string UserDocuments
        {
            get
            {
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "brarovel");
                // A null profile subfolder puts documents directly under Documents\brarovel.
                // Otherwise the subfolder is nested one level below it.
                return CodeProfile.Current.Subfolder == null ? root : Path.Combine(root, CodeProfile.Current.Subfolder);
            }
        }

        /// <summary>شناسهٔ پایایِ نصبِ برنامه.</summary>
        public static string InstallId
        {
            get
            {
                try
                {
                    // An install.id file beside the executable takes priority. Its text is
                    // trimmed, and an empty file falls through to the hash below.
                    string idFile = Path.Combine(InstallDir, "install.id");
                    if (File.Exists(idFile))
                    {
                        string id = File.ReadAllText(idFile).Trim();
                        if (id.Length > 0) return id;
                    }
                }
                catch { }
                using (SHA256 sha = SHA256.Create())
                {
                    // The fallback hashes the lowercased install path, so the same folder gives
                    // the same id whatever its letter case. The first 8 hash bytes become 16 hex
                    // digits, and with the "dev-" prefix the id is always 20 characters long.
                    byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(InstallDir.ToLowerInvariant()));
                    return "dev-" + BitConverter.ToString(h, 0, 8).Replace("-", "").ToLowerInvariant();
                }
            }
        }
    }
}
