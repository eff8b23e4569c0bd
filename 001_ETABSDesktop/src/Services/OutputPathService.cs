using System;
using System.IO;
using ETABS.Core.Services;

namespace ETABS.Desktop.Services
{
    /// <summary>Where runs keep their outputs: &lt;runs root&gt;\&lt;control or pack&gt;\&lt;yyyy-MM-dd_HH-mm-ss&gt;.</summary>
    public class OutputPathService
    {
        public string GetBaseOutputPath() { return AppBrand.RunsRoot; }

        /// <summary>A new, empty run folder under the control's own folder.</summary>
        public string CreateOutputFolder(string name)
        {
            var parent = Path.Combine(GetBaseOutputPath(), string.IsNullOrWhiteSpace(name) ? "run" : name);
            var stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            var folder = Path.Combine(parent, stamp);
            for (var n = 2; Directory.Exists(folder); n++) folder = Path.Combine(parent, stamp + "_" + n);
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
