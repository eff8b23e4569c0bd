/*
 * Copies plug-in folders shipped beside the program into the plug-in folder of ControlRegistry.
 * Only subfolders with a manifest.json are copied, and only when the target has no folder of that
 * name, so installed or edited plug-ins are never overwritten.
 */
using System;
using System.IO;
using ETABS.Desktop.Platform;

namespace ETABS.Desktop.Services
{
    /// <summary>Copies the plug-ins shipped beside the program (Plugins\&lt;id&gt;) into the plug-in folder when it lacks them.</summary>
    public static class SampleSeeder
    {
        public static void Seed()
        {
            var shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins");
            var target = ControlRegistry.PluginsFolder;
            if (!Directory.Exists(shipped)) return;
            // When both paths are the same folder, compared as full paths without trailing
            // separators and ignoring case, nothing is copied, since the copy would land on
            // itself.
            if (string.Equals(Path.GetFullPath(shipped).TrimEnd('\\', '/'), Path.GetFullPath(target).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) return;
            foreach (var dir in Directory.GetDirectories(shipped))
            {
                var dest = Path.Combine(target, Path.GetFileName(dir));
                if (!File.Exists(Path.Combine(dir, "manifest.json")) || Directory.Exists(dest)) continue;
                foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    // The relative path is the part after the source folder. For example,
                    // Plugins\a\src\x.cs under Plugins\a becomes dest\src\x.cs.
                    var to = Path.Combine(dest, file.Substring(dir.Length).TrimStart('\\', '/'));
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    // Copy does not overwrite. A destination folder that already exists was
                    // skipped above, so each copied file goes into a new tree.
                    File.Copy(file, to);
                }
            }
        }
    }
}
