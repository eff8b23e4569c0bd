using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ETABS.Core.Services;
using ETABS.Desktop.Platform;

namespace ETABS.Desktop.Services
{
    /// <summary>
    /// The model this session works on: the one the engineer picked, and the chain of controls that
    /// has carried it forward since (each run's output model becomes the current one).
    /// </summary>
    public static class ProjectSession
    {
        public class ModelStep
        {
            public string ControlName { get; set; }
            public string ModelPath { get; set; }
        }

        static readonly List<ModelStep> _history = new List<ModelStep>();

        public static event Action Changed;
        public static string OriginalModelPath { get; private set; }
        public static string CurrentModelPath { get; private set; }
        public static bool HasModel { get { return !string.IsNullOrWhiteSpace(CurrentModelPath); } }
        public static string CurrentModelName { get { return HasModel ? Path.GetFileName(CurrentModelPath) : ""; } }
        public static IList<ModelStep> History { get { lock (_history) return _history.ToList(); } }

        /// <summary>A newly picked model starts a new chain.</summary>
        public static void SetOriginalModel(string path)
        {
            lock (_history)
            {
                OriginalModelPath = CurrentModelPath = string.IsNullOrWhiteSpace(path) ? null : path;
                _history.Clear();
            }
            Raise();
        }

        /// <summary>A control's output model becomes the current one.</summary>
        public static void AdvanceModel(string controlName, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            lock (_history)
            {
                if (OriginalModelPath == null) OriginalModelPath = path;
                CurrentModelPath = path;
                _history.Add(new ModelStep { ControlName = controlName, ModelPath = path });
            }
            Raise();
        }

        /// <summary>The newest model of the given kind in a run's output folder (its own folder first), or null.</summary>
        public static string FindProducedModel(string folder, string extension)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;
            var ext = string.IsNullOrWhiteSpace(extension) ? ".edb" : extension;
            foreach (var option in new[] { SearchOption.TopDirectoryOnly, SearchOption.AllDirectories })
            {
                var found = Directory.GetFiles(folder, "*", option)
                    .Where(f => string.Equals(Path.GetExtension(f), ext, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>The country page's choice: its controls, its plug-in host and its runs folder.</summary>
        public static void SetCountry(string code)
        {
            var c = string.IsNullOrWhiteSpace(code) ? "ir" : code.Trim().ToLowerInvariant();
            AppBrand.Country = c;
            AppBrand.RunsSubfolder = c == "ir" ? null : c;
            AppBrand.PluginHostName = c == "ca" ? "ETABS.PluginHost.CA.exe" : "ETABS.PluginHost.exe";
            ControlRegistry.Reload();
            SetOriginalModel(null);
        }

        static void Raise()
        {
            var h = Changed;
            if (h != null) h();
        }
    }
}
