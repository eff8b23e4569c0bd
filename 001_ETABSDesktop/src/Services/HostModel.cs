using System;

namespace ETABS.Desktop.Services
{
    /// <summary>The program a control works in (a manifest's Host) and the model file that goes with it.</summary>
    public static class HostModel
    {
        /// <summary>etabs, autocad or safe; an empty host is ETABS.</summary>
        public static string KeyOf(string host)
        {
            var h = (host ?? "").Trim().ToLowerInvariant();
            if (h.Length == 0 || h.Contains("etabs") || h == "ایتبس") return "etabs";
            if (h.Contains("cad") || h == "اتوکد") return "autocad";
            if (h.Contains("safe") || h == "سیف") return "safe";
            return h;
        }

        public static string ExtensionFor(string host)
        {
            switch (KeyOf(host))
            {
                case "autocad": return ".dwg";
                case "safe": return ".fdb";
                default: return ".edb";
            }
        }

        /// <summary>"ETABS (.EDB)" and the like, for the file picker's label.</summary>
        public static string ModelDisplayOf(string host)
        {
            string name;
            switch (KeyOf(host))
            {
                case "autocad": name = "AutoCAD"; break;
                case "safe": name = "SAFE"; break;
                case "etabs": name = "ETABS"; break;
                default: name = host; break;
            }
            return name + " (" + ExtensionFor(host).ToUpperInvariant() + ")";
        }
    }
}
