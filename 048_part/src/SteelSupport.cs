using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ETABSv1;

namespace EtabsDelta.Export
{
    // The steel side of the export: is the structure steel, which tables a steel bundle keeps,
    // and the sections a changes file names.
    public static class SteelSupport
    {
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        // Steel when more frames carry a steel section than a concrete one (by the section's material).
        public static bool DetectSteel(cSapModel sap, string[] args, out string info)
        {
            int steel = 0, concrete = 0, n = 0;
            string[] frames = null;
            sap.FrameObj.GetNameList(ref n, ref frames);
            var typeOf = new Dictionary<string, eMatType>(StringComparer.OrdinalIgnoreCase);
            foreach (string f in frames ?? new string[0])
            {
                string sec = "", auto = "", mat = "";
                if (sap.FrameObj.GetSection(f, ref sec, ref auto) != 0 || sap.PropFrame.GetMaterial(sec, ref mat) != 0) continue;
                eMatType t;
                if (!typeOf.TryGetValue(mat, out t))
                {
                    int color = 0; string notes = "", guid = "";
                    t = (eMatType)0;
                    sap.PropMaterial.GetMaterial(mat, ref t, ref color, ref notes, ref guid);
                    typeOf[mat] = t;
                }
                if (t == eMatType.Steel || t == eMatType.ColdFormed) steel++;
                else if (t == eMatType.Concrete) concrete++;
            }
            info = steel + " steel frames, " + concrete + " concrete frames";
            return steel > concrete;
        }

        // The steel design tables, and with results also the analysis tables a steel bundle needs.
        public static bool IsSteelDesignOrResultTable(string key, bool results)
        {
            if (key.StartsWith("Steel", StringComparison.OrdinalIgnoreCase) || key.StartsWith("Design Load Combinations - Steel", StringComparison.OrdinalIgnoreCase))
                return true;
            return results && (key == "Story Drifts" || key == "Joint Drifts" || key == "Base Reactions" || key == "Story Forces"
                || key == "Joint Reactions" || key == "Story Max Over Avg Displacements" || key == "Diaphragm Max Over Avg Drifts"
                || key.StartsWith("Element Forces - Beams") || key.StartsWith("Element Forces - Columns") || key.StartsWith("Element Forces - Braces")
                || key.StartsWith("Modal Periods"));
        }

        // Steel model inputs kept in the model export although their names hold a skip word.
        public static bool KeepSteelModelTable(string key)
        {
            return key.StartsWith("Steel Frame Design Overwrites") || key.StartsWith("Steel Frame Design Preferences")
                || key.StartsWith("Steel Frame Design Load Combination") || key.StartsWith("Design Load Combinations - Steel Frame");
        }

        public static HashSet<string> GetExistingFrameSections(cSapModel sap)
        {
            int n = 0; string[] names = null;
            sap.PropFrame.GetNameList(ref n, ref names);
            return new HashSet<string>(names ?? new string[0], StringComparer.OrdinalIgnoreCase);
        }

        // Makes sure section newSec exists. A missing one is built from its name where the name gives
        // its shape in mm (BOX<h>X<b>X<t>, PIPE<d>X<t>), in the material of old (a section, or a frame's
        // section). rootOrder lists the sections this changes file has added, in order.
        public static void EnsureSteelSection(cSapModel sap, string newSec, string old, HashSet<string> names, ref string rootOrder, Action<string> say)
        {
            if (names.Contains(newSec)) return;
            string template = old, auto = "", mat = "";
            if (!names.Contains(old)) sap.FrameObj.GetSection(old, ref template, ref auto);
            sap.PropFrame.GetMaterial(template, ref mat);
            Func<string, double> m = s => double.Parse(s, CI) / 1000.0;   // mm → m (kN/m/°C session)
            var box = Regex.Match(newSec, @"^BOX(\d+(?:\.\d+)?)X(\d+(?:\.\d+)?)X(\d+(?:\.\d+)?)$", RegexOptions.IgnoreCase);
            var pipe = Regex.Match(newSec, @"^PIPE(\d+(?:\.\d+)?)X(\d+(?:\.\d+)?)$", RegexOptions.IgnoreCase);
            int r = box.Success ? sap.PropFrame.SetTube(newSec, mat, m(box.Groups[1].Value), m(box.Groups[2].Value), m(box.Groups[3].Value), m(box.Groups[3].Value))
                : pipe.Success ? sap.PropFrame.SetPipe(newSec, mat, m(pipe.Groups[1].Value), m(pipe.Groups[2].Value))
                : -1;
            if (r != 0)
            {
                say("  section " + newSec + " is not in the model and its name gives no shape" + (r > 0 ? " (set ret " + r + ")" : ""));
                return;
            }
            names.Add(newSec);
            rootOrder = string.IsNullOrEmpty(rootOrder) ? newSec : rootOrder + "," + newSec;
            say("  new section " + newSec + " (" + mat + ", from " + template + "); added: " + rootOrder);
        }
    }
}
