using System.Collections.Generic;
using Etabs.Sdk;
using ETABSv1;

public static class DriftPredict
{
    /// <summary>
    /// نسبتِ دریفتِ هر تراز/جهت به حدِّ مجاز، از روی جدولِ جداگانهٔ PredictStoryDrifts.csv.
    /// </summary>
    public static Dictionary<string, double> Ratios(
        ControlContext ctx, cSapModel sap, DriftState state)
    {
        // Uses its own CSV name so the FinalStoryDrifts.csv export is not overwritten. Only the
        // ratios are kept.
        return DriftVerdict.Take(ctx, sap, state, state.Settings.FloorCount,
            "PredictStoryDrifts.csv").Ratios;
    }
}
