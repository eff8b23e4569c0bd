/*
 * Prepares the 25 % copy of the model and records what was done in wall25.txt inside the bundle.
 * Build first reads the X and Y lateral systems from the form's values file, then either hands the
 * copy to Frame25Model.Prepare in a freshly emptied wall25-work folder or, without --wall25-pack,
 * calls Soften on the live model. Both paths append lines to one notes list, write it out, and
 * return a one-line summary for the caller to report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

// The 25 % side. With --wall25-pack the pack's frame-only 25 % model
// prepares the copy and scales the seismic cases; without it every
// vertical shear wall (retaining walls aside) gets its stiffness
// modifiers ×0.001 and the seismic cases are left to Delta.
// The lateral systems come from _pack_values.json ("LateralSystemX" /
// "LateralSystemY"); a system containing دوگانه marks that axis dual.
public static class Wall25Export
{
    /// <summary>
    /// Soften sets the first eight area modifiers to this value, and the frame-only summary quotes
    /// it.
    /// </summary>
    public const double WallFactor = 0.001;
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    public static string Build(ETABSv1.cOAPI app, ETABSv1.cSapModel sap, string copy, string bundle,
        string[] args, Action<string> say)
    {
        string vals = Path.Combine(bundle, "_pack_values.json");
        string xSys = "", ySys = "";
        if (File.Exists(vals))
        {
            string json = File.ReadAllText(vals);
            // A missing key or a failed match yields an empty string, so that axis counts as not
            // dual; a value holding an escaped quote is not matched.
            xSys = System.Text.RegularExpressions.Regex.Match(json, "\"LateralSystemX\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
            ySys = System.Text.RegularExpressions.Regex.Match(json, "\"LateralSystemY\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
        }
        bool dualX = xSys.Contains("دوگانه"), dualY = ySys.Contains("دوگانه");
        // These lines keep the form's flags, so wall25.txt still shows false/false when the pack
        // path below forces both axes on.
        var notes = new List<string> { "dualX," + dualX, "dualY," + dualY };

        string result;
        if (args.Contains("--wall25-pack"))
        {
            string work25 = Path.Combine(bundle, "wall25-work");
            // The folder is emptied on every run so that outputs from an earlier run cannot mix
            // with this one.
            if (Directory.Exists(work25)) Directory.Delete(work25, true);
            Directory.CreateDirectory(work25);
            var ctx25 = new Etabs.Sdk.ControlContext
            {
                ModelPath = copy,
                OutputFolder = work25,
                Logger = s => say("  25%: " + s),
                Etabs = new Fifty.Handle(app, sap, copy, work25),
            };
            if (!dualX && !dualY)
            {
                // No dual direction on the form: both directions scaled (a logged test).
                dualX = dualY = true;
                say("  25%: the form has no dual direction — both directions scaled (test)");
            }
            Frame25Outcome outcome = Frame25Model.Prepare(ctx25, sap, work25, dualX, dualY, null);
            // The R format with the invariant culture keeps each number round-trippable with a '.'
            // decimal point, whatever the machine's locale.
            foreach (var r in outcome.Rows)
                notes.Add(string.Format(CI, "factor,{0},{1:R},{2:R},{3:R}",
                    r.Case, r.Factor, r.FrameShearBefore, r.Target));
            notes.Add(string.Format(CI, "vdual,{0:R},{1:R}", outcome.DualX, outcome.DualY));
            notes.Add("walls," + outcome.WallsSoftened);
            foreach (string n in outcome.Notes) say("  25%: " + n);
            result = "the pack's 25 % model: walls " + outcome.WallsSoftened
                + ", V_dual X/Y " + outcome.DualX.ToString("0", CI) + "/" + outcome.DualY.ToString("0", CI)
                + ", " + outcome.Rows.Count + " seismic cases scaled";
        }
        else
        {
            int n = Soften(sap);
            notes.Add("walls," + n);
            result = "frame only: " + n + " shear-wall areas × " + WallFactor + " (seismic not scaled — Delta scales)";
        }

        File.WriteAllLines(Path.Combine(bundle, "wall25.txt"), notes);
        return result;
    }

    static int Soften(ETABSv1.cSapModel sap)
    {
        int n = 0, done = 0;
        string[] names = null;
        // If the name list cannot be read, nothing is unlocked or changed.
        if (sap.AreaObj.GetNameList(ref n, ref names) != 0 || names == null) return 0;
        sap.SetModelIsLocked(false);
        for (int i = 0; i < n; i++)
        {
            ETABSv1.eAreaDesignOrientation ori = ETABSv1.eAreaDesignOrientation.Null;
            // Only areas whose design orientation reads back as Wall are softened; a failed lookup
            // skips the area.
            if (sap.AreaObj.GetDesignOrientation(names[i], ref ori) != 0 || ori != ETABSv1.eAreaDesignOrientation.Wall)
                continue;
            if (Frame25Model.IsRetainingWall(sap, names[i])) continue;
            double[] mod = null;
            // Unreadable or short modifier arrays fall back to all ones, so indices 8 and 9 always
            // exist.
            if (sap.AreaObj.GetModifiers(names[i], ref mod) != 0 || mod == null || mod.Length < 10)
                mod = new double[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
            // Stiffness modifiers are set outright rather than multiplied, so an existing 0.7 also
            // becomes 0.001; the mass and weight modifiers in the last two slots keep their
            // values.
            double[] scaled = new double[] { WallFactor, WallFactor, WallFactor, WallFactor, WallFactor,
                                             WallFactor, WallFactor, WallFactor, mod[8], mod[9] };
            if (sap.AreaObj.SetModifiers(names[i], ref scaled, ETABSv1.eItemType.Objects) == 0) done++;
        }
        return done;
    }
}
