using System;

/// <summary>
/// The few calls the drawing plug-ins make on the open model's API object, whether it is
/// ETABS (ETABSv1.cSapModel) or SAFE (SAFEv1.Model.cSapModel); the object's own type decides.
/// </summary>
public static class CsiApi
{
    /// <summary>Sets the present units to N-mm; false when the model refuses or is unknown.</summary>
    public static bool SetUnitsNmm(object sapModel, string source, Action<string> log)
    {
        int ret = -1;
        try
        {
            if (sapModel is SAFEv1.Model.cSapModel safe) ret = safe.SetPresentUnits(ETABSv1.eUnits.N_mm_C);
            else if (sapModel is ETABSv1.cSapModel etabs) ret = etabs.SetPresentUnits(ETABSv1.eUnits.N_mm_C);
        }
        catch (Exception ex)
        {
            if (log != null) log(source + ": SetPresentUnits(N_mm_C) — " + ex.Message);
            return false;
        }
        if (ret != 0 && log != null) log(source + ": SetPresentUnits(N_mm_C) = " + ret);
        return ret == 0;
    }

    /// <summary>Runs the concrete slab (strip) design of the analysed model; the API's return
    /// code (0 = done), -1 when the model object is unknown.</summary>
    public static int StartSlabDesign(object sapModel, string source)
    {
        if (sapModel is SAFEv1.Model.cSapModel safe) return safe.DesignConcreteSlab.StartSlabDesign();
        if (sapModel is ETABSv1.cSapModel etabs) return etabs.DesignConcreteSlab.StartSlabDesign();
        return -1;
    }
}
