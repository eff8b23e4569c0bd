/*
 * Sets up the desktop program's static configuration for tests and supplies scratch folders and
 * plug-in folders built from the host output. Init rewrites shared AppBrand values, the ETABS_EXE
 * variable and the country, so it must run before anything that reads them. Plugins and Control
 * then give a test its plug-ins and a loaded control manifest.
 */
using System;
using System.IO;
using ETABS.Core.Services;
using ETABS.Desktop.Platform;
using ETABS.Desktop.Services;
using Host.Tests;
using Xunit;


namespace Desktop.Tests
{
    /// <summary>The desktop program's settings for a test: its own data folders, the built plug-ins and hosts.</summary>
    static class Desk
    {
        public static void Init(string country = "ir", string plugins = null)
        {
            AppBrand.DataFolderName = AppBrand.ProductName = "DesktopTests";
            AppBrand.PluginsFolderOverride = plugins ?? Path.Combine(HostRun.HostDir, "Plugins");
            Environment.SetEnvironmentVariable("ETABS_EXE", Path.Combine(HostRun.HostDir, "ETABSv1.dll"));
            ProjectSession.SetCountry(country);
            // Resolves the plug-in host name against the built host folder, so the desktop starts
            // the same executable the host tests use.
            AppBrand.PluginHostName = Path.Combine(HostRun.HostDir, AppBrand.PluginHostName);
        }

        public static string Temp()
        {
            var dir = Path.Combine(Path.GetTempPath(), "desktoptests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A plug-ins folder holding copies of built plug-ins plus the given test folders.</summary>
        public static string Plugins(string[] built, params string[] data)
        {
            var root = Temp();
            foreach (var id in built) Copy(HostRun.Plugin(id), Path.Combine(root, id));
            // A data folder is copied under its last name only, so a nested data path lands
            // directly under the root.
            foreach (var d in data) Copy(HostRun.Data(d), Path.Combine(root, Path.GetFileName(d)));
            return root;
        }

        static void Copy(string from, string to)
        {
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // Strips the source prefix and any leading separator to get the relative path,
                // keeping subfolders under the target.
                var target = Path.Combine(to, file.Substring(from.Length).TrimStart('/', '\\'));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        public static ControlManifest Control(string id)
        {
            ControlManifest m;
            // If the registry holds no control with that id, its load errors become the assertion
            // message.
            Assert.True(ControlRegistry.TryGet(id, out m), string.Join("\n", ControlRegistry.Errors));
            return m;
        }
    }
}
