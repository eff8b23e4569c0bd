/*
 * Temporarily "removes" members by editing the open ETABS model and then puts it back. Each Remove
 * call unlocks the model, saves the member's current settings as an undo action, and then weakens
 * the member: a beam gets releases at both ends, and a wall's panels get reduced modifiers.
 * Restore replays the saved actions and empties the list, so one instance can serve many
 * remove–restore rounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ETABSv1;

/// <summary>
/// حذفِ موقتِ عضو برای کنترل پیچش: تیر با رهاسازی M2 و M3 در دو سر، دیوار با ضریب سختی ۰٫۰۰۱
/// (جرم و وزن دست‌نخورده). Restore وضعِ پیشین را برمی‌گرداند.
/// </summary>
public class MemberRemoval
{
    public const double WallStiffness = 0.001;
    private readonly cSapModel sap;
    /// <summary>
    /// Undo actions in the order they were recorded. Each one writes back the settings a member had
    /// before it was changed.
    /// </summary>
    private readonly List<Action> undo = new List<Action>();

    public MemberRemoval(cSapModel sap) { this.sap = sap; }

    public void RemoveBeam(BeamInfo b)
    {
        bool[] ii = null, jj = null; double[] sv = null, ev = null;
        sap.SetModelIsLocked(false);
        // Any nonzero return code from the API is treated as failure and stops the operation with
        // an exception.
        if (sap.FrameObj.GetReleases(b.Name, ref ii, ref jj, ref sv, ref ev) != 0) throw new Exception("رهاسازی تیر " + b.Name + " خوانده نشد");
        bool[] i0 = (bool[])ii.Clone(), j0 = (bool[])jj.Clone(); double[] s0 = (double[])sv.Clone(), e0 = (double[])ev.Clone();
        // The undo entry is recorded before the new releases are written, so Restore still resets
        // the beam if SetReleases fails.
        undo.Add(() => sap.FrameObj.SetReleases(b.Name, ref i0, ref j0, ref s0, ref e0));
        ii[4] = ii[5] = jj[4] = jj[5] = true;
        if (sap.FrameObj.SetReleases(b.Name, ref ii, ref jj, ref sv, ref ev) != 0) throw new Exception("تیر " + b.Name + " رها نشد");
    }

    public void RemovePier(PierInfo p)
    {
        sap.SetModelIsLocked(false);
        foreach (var w in p.Panels)
        {
            double[] v = null;
            if (sap.AreaObj.GetModifiers(w.Name, ref v) != 0) throw new Exception("ضریب‌های دیوار " + w.Name + " خوانده نشد");
            double[] v0 = (double[])v.Clone();
            string name = w.Name;
            undo.Add(() => sap.AreaObj.SetModifiers(name, ref v0));
            // Only the first eight modifiers are multiplied. For example, 1.0 becomes 0.001, and
            // every entry from index 8 on is copied unchanged.
            double[] cut = v.Select((x, i) => i < 8 ? x * WallStiffness : x).ToArray();
            if (sap.AreaObj.SetModifiers(name, ref cut) != 0) throw new Exception("سختی دیوار " + w.Name + " کم نشد");
        }
    }

    public void Restore()
    {
        sap.SetModelIsLocked(false);
        // Runs in reverse order, so a member changed twice ends with the settings it had before
        // the first change.
        for (int i = undo.Count - 1; i >= 0; i--) undo[i]();
        undo.Clear();
    }
}
