/*
 * Makes sure the shared load-case name file exists under the user's LocalApplicationData folder.
 * SeedIfMissing writes a JSON map of setting names to default load-case names only when no file is
 * there, so names edited later are never overwritten. Any I/O or serialisation failure is
 * swallowed, leaving the file absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace ETABS.Desktop.Services
{
    /// <summary>
    /// The load-case names the controls share (008's LoadCaseStore reads them from
    /// LocalAppData\NezamCheck\PluginShared\loadcases.json). Written with the standard names when missing.
    /// </summary>
    public static class LoadCaseBridge
    {
        public static string FilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "NezamCheck", "PluginShared", "loadcases.json");
            }
        }

        public static void SeedIfMissing()
        {
            try
            {
                // An existing file of any content is left untouched.
                if (File.Exists(FilePath)) return;
                // UpdatedAt starts empty, and each other key maps to its default case name.
                var names = new Dictionary<string, string>
                {
                    { "SpxDriftName", "SPX-drift" }, { "SpyDriftName", "SPY-drift" }, { "ExName", "EX" }, { "EyName", "EY" },
                    { "SxName", "SX" }, { "SyName", "SY" }, { "EynName", "EYN" }, { "EypName", "EYP" },
                    { "ExnName", "EXN" }, { "ExpName", "EXP" }, { "SpyName", "SPY" }, { "SpxName", "SPX" },
                    { "EyDriftName", "EYdrift" }, { "ExDriftName", "EXdrift" }, { "UpdatedAt", "" },
                };
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(names, Formatting.Indented), Encoding.UTF8);
            }
            catch { }
        }
    }
}
