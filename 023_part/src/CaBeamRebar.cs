/*
 * Checks reinforced concrete beams against CSA A23.3-19 limits that depend on the chosen frame
 * ductility class, using the beam design summary table that ETABS produces, and returns a pass,
 * fail or warning report. Run reads the inputs and switches the model to N-mm-C units. While in
 * those units it finds the design table, optionally running analysis and design first, and builds
 * a map of section geometry. It then restores the original units. Table rows are grouped into one
 * record per story and beam, each holding its design stations. Each beam is checked for
 * reinforcement ratio, minimum steel, face and span continuity, and minimum width, and the results
 * are written as counts, tables and keyed values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// Control entry point: Run does all the work, and the static helpers below it find tables, find
/// columns and parse values. Most helpers swallow errors and fall back to defaults.
/// </summary>
public class CaBeamRebar : IControl
{
    public ControlResult Run(ControlContext ctx)
    {
        // Every number written into messages and tables is formatted with the invariant culture,
        // so the output does not change with the machine's locale.
        var inv = CultureInfo.InvariantCulture;
        // L is always "fr" or "en". The flag fr selects the French or English text of every
        // message.
        string L = ResolveLang(ctx);
        bool fr = Etabs.Plugins.Ca.CaText.IsFrench(L);

        try
        {
            // With the default text nothing matches the Conventional or Moderately Ductile
            // substrings, so the class resolves to Ductile.
            var cls = ParseFrameClass(ctx.GetText("FrameDuctility", "Ductile (Rd = 4.0) — Cl. 21.3.1"));
            // A zero or negative input falls back to the default, so later divisions by fy and
            // square roots of f'c always get positive values.
            double fc = ctx.GetNumber("FcMpa", 30.0);   if (fc <= 0) fc = 30.0;
            double fy = ctx.GetNumber("FyMpa", 400.0);  if (fy <= 0) fy = 400.0;
            // This is the effective depth as a fraction of the section height. Any value outside
            // 0.5 to 0.98 is replaced by 0.88.
            double ratio = ctx.GetNumber("EffectiveDepthRatio", 0.88);
            if (ratio < 0.5 || ratio > 0.98) ratio = 0.88;
            bool checkDims = ctx.GetBool("CheckDimensions", true);
            // Analysis and design are only triggered when no usable table is found, and only if
            // this flag is set.
            bool runDesign = ctx.GetBool("RunDesignIfNeeded", false);

            // Cl. 21.4.3.1/21.3.1.3.2: continuity ratios M+/M-
            //   Moderately Ductile: face >= 1/3, span >= 1/5
            //   Ductile:            face >= 1/2, span >= 1/4
            double minFaceRatio = cls == FrameClass.Ductile
                ? 1.0 / 2.0 : cls == FrameClass.ModeratelyDuctile ? 1.0 / 3.0 : 0.0;
            // Conventional frames get 0.0 for both limits, but the continuity check further down
            // is skipped for that class anyway.
            double minSpanRatio = cls == FrameClass.Ductile
                ? 1.0 / 4.0 : cls == FrameClass.ModeratelyDuctile ? 1.0 / 5.0 : 0.0;

            // =====================================================
            // Retrieve Beam Design Data from ETABS
            // Use table: "Concrete Beam Design Summary - CSA A23 3-19"
            //   Columns: Story, Label, UniqueName, DesignSect, Station
            //            AsTop, AsBot, AsMinTop, AsMinBot, Status, ErrMsg
            // =====================================================

            var sap = (cSapModel)ctx.Etabs.SapModel;
            // The units are restored in the finally block. That happens even on the early Failed
            // return inside the try.
            var originalUnits = sap.GetPresentUnits();
            // The checks below treat section sizes as mm and steel areas as mm2, for example the
            // 250 mm width cap and the "mm2" labels in messages.
            sap.SetPresentUnits(eUnits.N_mm_C);
            Table t = null;
            string tableName = "";
            // The map is keyed by section name and ignores case, because design sections are
            // looked up by name later.
            var beamSectionMap = new Dictionary<string, BeamSection>(StringComparer.OrdinalIgnoreCase);
            try
            {
                t = FindBeamDesignTable(ctx, out tableName);
                if ((t == null || t.RowCount == 0) && runDesign)
                {
                    // Analysis is skipped when the model is already locked. Design is started in
                    // both cases.
                    if (!sap.GetModelIsLocked())
                    {
                        ctx.Log(fr ? "Lancement de l'analyse ETABS..." : "Running ETABS analysis...");
                        ctx.Etabs.RunAnalysis();
                    }
                    ctx.Log(fr ? "Lancement du dimensionnement beton ETABS..." : "Running ETABS concrete frame design...");
                    sap.DesignConcrete.StartDesign();
                    // The table is looked up a second time, because the first lookup happened
                    // before design results existed.
                    t = FindBeamDesignTable(ctx, out tableName);
                }

                if (t == null || t.RowCount == 0)
                {
                    return ControlResult.Failed(fr
                        ? "Table 'Concrete Beam Design Summary - CSA A23 3-19' introuvable ou vide. Executez le dimensionnement des cadres en beton (CSA A23.3-19) dans ETABS."
                        : "Table 'Concrete Beam Design Summary - CSA A23 3-19' not found or empty. Run CSA A23.3-19 concrete frame design in ETABS first.");
                }

                // Geometry is read inside the try, so section sizes are also read under N-mm-C.
                ReadBeamSectionsAndMaterials(ctx, sap, fc, beamSectionMap);
            }
            finally
            {
                sap.SetPresentUnits(originalUnits);
            }

            // Locate columns
            string cStory = FindColumn(t, "Story");
            // FindColumn returns null for missing columns. Only AsTop and AsBot are required
            // below. The other columns are optional and default to empty text or zero.
            string cLabel = FindColumn(t, "Label");
            string cUnique = FindColumn(t, "UniqueName", "Unique Name");
            string cSect = FindColumn(t, "DesignSect", "Design Section", "Section");
            string cStation = FindColumn(t, "Station");
            string cStatus = FindColumn(t, "Status");
            string cAsTop = FindColumn(t, "AsTop", "As Top");
            string cAsBot = FindColumn(t, "AsBot", "As Bot");
            string cAsMinTop = FindColumn(t, "AsMinTop", "As Min Top");
            string cAsMinBot = FindColumn(t, "AsMinBot", "As Min Bot");
            string cErr = FindColumn(t, "ErrMsg", "Error Message");

            if (cAsTop == null || cAsBot == null)
            {
                return ControlResult.Failed(fr
                    ? "Colonnes AsTop / AsBot introuvables dans la table: " + tableName
                    : "AsTop / AsBot columns not found in table: " + tableName);
            }

            // =====================================================
            // Parse rows: group per beam
            // =====================================================
            var beams = new Dictionary<string, BeamCheck>(StringComparer.OrdinalIgnoreCase);
            // Each table row is one design station of one beam. Rows for the same beam are
            // gathered into a single BeamCheck.
            for (int i = 0; i < t.RowCount; i++)
            {
                string story = cStory != null ? t.Get(i, cStory).Trim() : "";
                string label = cLabel != null ? t.Get(i, cLabel).Trim() : "";
                string unique = cUnique != null ? t.Get(i, cUnique).Trim() : "";
                string section = cSect != null ? t.Get(i, cSect).Trim() : "";
                string status = cStatus != null ? t.Get(i, cStatus).Trim() : "";
                string errMsg = cErr != null ? t.Get(i, cErr).Trim() : "";

                // The key joins the story with the unique name, or with the label when there is no
                // unique name, for example "L2|B12". A row with neither story nor name gives "|"
                // and is skipped.
                string key = story + "|" + (unique.Length > 0 ? unique : label);
                if (key == "|") continue;

                BeamCheck b;
                if (!beams.TryGetValue(key, out b))
                {
                    // The displayed label falls back to the unique name when the row has no label.
                    b = new BeamCheck { Story = story, Label = label.Length > 0 ? label : unique, UniqueName = unique, Section = section };
                    beams[key] = b;
                }
                else if (string.IsNullOrEmpty(b.Section) && section.Length > 0)
                {
                    // A blank section name on the first row is filled in by the first later row
                    // that has one.
                    b.Section = section;
                }

                // Without a Station column, the row index is used so the stations still sort in
                // table order. Values that cannot be parsed become 0.
                b.Stations.Add(new StationRec
                {
                    Station = cStation != null ? ParseDouble(t.Get(i, cStation), 0) : i,
                    AsTop = ParseDouble(t.Get(i, cAsTop), 0),
                    AsBot = ParseDouble(t.Get(i, cAsBot), 0),
                    AsMinTop = cAsMinTop != null ? ParseDouble(t.Get(i, cAsMinTop), 0) : 0,
                    AsMinBot = cAsMinBot != null ? ParseDouble(t.Get(i, cAsMinBot), 0) : 0,
                    HasError = HasDesignError(status, errMsg),
                    Status = status
                });
            }

            var beamList = beams.Values.ToList();
            int totalCount = beamList.Count;
            int passCount = 0;
            int failCount = 0;
            int warnCount = 0;
            int rhoViolations = 0;
            int asMinViolations = 0;
            int ratioViolations = 0;
            int widthViolations = 0;
            // This is the largest rho across all beams that have geometry. It feeds the headline
            // and the stored result.
            double maxRho = 0.0;

            foreach (var b in beamList)
            {
                // A beam whose section is not in the map keeps Geom null. It then skips the rho,
                // minimum steel and width checks, because bw and h stay 0.
                if (!string.IsNullOrEmpty(b.Section) && beamSectionMap.TryGetValue(b.Section, out BeamSection geom))
                    b.Geom = geom;

                // Per-beam max steel areas over stations
                b.Stations = b.Stations.OrderBy(s => s.Station).ToList();
                // The stations were just sorted by position, so the first and last entries used
                // below are the beam ends.
                b.EtabsError = b.Stations.Any(s => s.HasError);
                // Max cannot see an empty list here, because a beam is only created when a row
                // adds a station to it.
                b.MaxAsTop = b.Stations.Max(s => s.AsTop);
                b.MaxAsBot = b.Stations.Max(s => s.AsBot);

                // Rho computed as steel area / (bw * d) (Cl. 21.3.1.3.1 reinforcement limit).
                double bw = b.Geom != null ? b.Geom.Bw : 0.0;
                double hg = b.Geom != null ? b.Geom.H : 0.0;
                // For example, h = 600 mm with ratio 0.88 gives d = 528 mm.
                double dEff = hg * ratio;
                // The section's own material strength is used when known, otherwise the input f'c.
                double sqrtFc = Math.Sqrt(b.Geom != null && b.Geom.FcMpa > 0 ? b.Geom.FcMpa : fc);
                // For ductile and moderately ductile frames, sqrt(f'c) is capped at 8, which is
                // the same as limiting f'c to 64 MPa in the minimum steel formula.
                if (cls != FrameClass.Conventional && sqrtFc > 8.0) sqrtFc = 8.0;

                // This block only runs when both geometry and a positive effective depth are
                // available.
                if (bw > 0 && hg > 0 && dEff > 0)
                {
                    b.HasRho = true;
                    // The largest top area and the largest bottom area may come from different
                    // stations.
                    double maxAs = Math.Max(b.MaxAsTop, b.MaxAsBot);
                    double gross = bw * dEff;
                    // For example, bw = 300 and d = 528 give a gross area of 158400. With 2500 mm2
                    // of steel, rho is about 0.0158, or 1.58%.
                    b.MaxRho = maxAs / gross;
                    if (b.MaxRho > maxRho) maxRho = b.MaxRho;
                    // Exceeding 2.5% is a failure only for Ductile frames, with a 1e-6 tolerance.
                    // For the other classes the same excess becomes a warning further down.
                    if (cls == FrameClass.Ductile && b.MaxRho > 0.025 + 1e-6)
                    {
                        b.RhoMaxFail = true;
                        rhoViolations++;
                    }

                    // For example, with f'c = 30, bw = 300, h = 600, d = 528 and fy = 400,
                    // asMinCalc is about 493 mm2 and asMinSpan is 554.4 mm2. A Ductile frame uses
                    // the larger value, 554.4.
                    double asMinCalc = 0.2 * sqrtFc * bw * hg / fy;
                    double asMinSpan = 1.4 * bw * dEff / fy;
                    b.AsMinCode = cls == FrameClass.Ductile
                        ? Math.Max(asMinCalc, asMinSpan) : asMinCalc;

                    if (cls == FrameClass.Ductile)
                    {
                        // For Ductile frames, top and bottom steel at every station must reach
                        // AsMinCode, with a 1% tolerance. A station with zero steel therefore
                        // fails.
                        if (b.Stations.Any(s => s.AsTop < b.AsMinCode * 0.99 || s.AsBot < b.AsMinCode * 0.99))
                        {
                            b.AsMinFail = true;
                            asMinViolations++;
                        }
                    }
                    else
                    {
                        // For the other classes, each station is compared with the ETABS
                        // per-station minimum instead. Stations where either value is zero are
                        // ignored, and AsMinCode is only reported.
                        if (b.Stations.Any(s => (s.AsTop > 0 && s.AsMinTop > 0 && s.AsTop < s.AsMinTop * 0.99) ||
                                                (s.AsBot > 0 && s.AsMinBot > 0 && s.AsBot < s.AsMinBot * 0.99)))
                        {
                            b.AsMinFail = true;
                            asMinViolations++;
                        }
                    }

                    if (checkDims && cls != FrameClass.Conventional)
                    {
                        // For example, h = 600 gives a limit of min(180, 250) = 180 mm, while h =
                        // 1000 gives 250 mm. A width shortfall within 0.1 mm is not counted.
                        double limit = Math.Min(0.3 * hg, 250.0);
                        if (bw < limit - 0.1)
                        {
                            b.WidthFail = true;
                            widthViolations++;
                        }
                    }
                }

                // Face/span continuity from station extremes (ends = face, middle = span)
                if (cls != FrameClass.Conventional && b.Stations.Count >= 2)
                {
                    // The first and last sorted stations are treated as the beam faces.
                    var first = b.Stations[0];
                    var last = b.Stations[b.Stations.Count - 1];
                    double minFace = double.PositiveInfinity;
                    // The face ratio is bottom over top steel at each end where the top area is
                    // above 1e-3, which avoids dividing by almost nothing. For example, 600/1500 =
                    // 0.40 fails the Ductile 1/2 limit but passes the Moderately Ductile 1/3
                    // limit.
                    if (first.AsTop > 1e-3) minFace = Math.Min(minFace, first.AsBot / first.AsTop);
                    if (last.AsTop > 1e-3) minFace = Math.Min(minFace, last.AsBot / last.AsTop);
                    // Infinity means neither end had top steel. In that case no face ratio is
                    // recorded and the face check cannot fail.
                    if (!double.IsPositiveInfinity(minFace))
                    {
                        b.HasFaceRatio = true;
                        b.MinFaceRatio = minFace;
                        if (minFace < minFaceRatio - 0.005) b.FaceRatioFail = true;
                    }

                    // posMax is the largest area, top or bottom, found at either end.
                    double posMax = Math.Max(Math.Max(first.AsTop, first.AsBot), Math.Max(last.AsTop, last.AsBot));
                    if (posMax > 1e-3)
                    {
                        // posMin is the smallest top or bottom area over all stations. For
                        // example, 300/1500 = 0.20 fails the Ductile 0.25 limit but passes 1/5,
                        // since the limit used is 0.20 - 0.005.
                        double posMin = b.Stations.Min(s => Math.Min(s.AsTop, s.AsBot));
                        b.HasSpanRatio = true;
                        b.MinSpanRatio = posMin / posMax;
                        if (b.MinSpanRatio < minSpanRatio - 0.005) b.SpanRatioFail = true;
                    }

                    // A beam that fails both the face and the span check is counted only once.
                    if (b.FaceRatioFail || b.SpanRatioFail) ratioViolations++;
                }

                var issues = new List<string>();
                if (b.EtabsError) issues.Add(fr ? "Erreur ETABS (O/S ou c/d)" : "ETABS error (O/S or c/d)");
                if (b.RhoMaxFail) issues.Add(string.Format(inv, "rho {0:0.00}% > 2.50% (21.3.1.3.1)", b.MaxRho * 100.0));
                if (b.AsMinFail) issues.Add(string.Format(inv, "As < As,min ({0:0} mm2)", b.AsMinCode));
                if (b.FaceRatioFail) issues.Add(string.Format(inv, "Face M+/M- {0:0.00} < {1:0.00}", b.MinFaceRatio, minFaceRatio));
                if (b.SpanRatioFail) issues.Add(string.Format(inv, "Span min {0:0.00} < {1:0.00}", b.MinSpanRatio, minSpanRatio));
                // WidthFail can only be set inside the geometry block, so Geom is always present
                // when it is true.
                if (b.WidthFail && b.Geom != null) issues.Add(string.Format(inv, "bw {0:0} < min(0.3h,250)={1:0} mm", b.Geom.Bw, Math.Min(0.3 * b.Geom.H, 250.0)));

                // The failure flags tested here are the same ones the detail table filters on
                // later.
                bool isFail = b.EtabsError || b.RhoMaxFail || b.AsMinFail || b.FaceRatioFail || b.SpanRatioFail || b.WidthFail;
                // The warning applies only to passing beams in non-Ductile frames with rho above
                // 2.5%.
                bool isWarn = !isFail && cls != FrameClass.Ductile && b.HasRho && b.MaxRho > 0.025;

                if (isFail)
                {
                    failCount++;
                    b.IssueText = Etabs.Plugins.Ca.CaText.Fail(L) + ": " + string.Join("; ", issues.ToArray());
                }
                else if (isWarn)
                {
                    warnCount++;
                    b.IssueText = Etabs.Plugins.Ca.CaText.Warning(L) + ": " + string.Format(inv, "rho {0:0.00}% > 2.50%", b.MaxRho * 100.0);
                }
                else
                {
                    passCount++;
                    b.IssueText = Etabs.Plugins.Ca.CaText.Pass(L);
                }
            }

            // =====================================================
            // Build result report (CSA A23.3-19)
            // =====================================================
            string clsLabel = FrameClassLabel(cls, fr);
            // The result is created as Ok even when some beams fail. The overall outcome is
            // carried by the "Status" value set just below.
            var result = ControlResult.Ok(fr
                ? string.Format(inv, "Controle d'armatures de poutres CSA A23.3-19 ({0}): {1}/{2} conformes, {3} non conformes, {4} avertissements. rho max = {5:0.00}%.",
                    clsLabel, passCount, totalCount, failCount, warnCount, maxRho * 100.0)
                : string.Format(inv, "CSA A23.3-19 Beam Rebar Control ({0}): {1}/{2} passed, {3} failed, {4} warnings. Max rho = {5:0.00}%.",
                    clsLabel, passCount, totalCount, failCount, warnCount, maxRho * 100.0));
            if (failCount > 0) result.Set("Status", "fail");
            else if (warnCount > 0) result.Set("Status", "warning");
            else result.Set("Status", "pass");

            var summary = new ResultTable(fr ? "Sommaire — Poutres CSA A23.3-19 (10.5, 21.3.1, 21.4.2-3)" : "Summary — CSA A23.3-19 Beams (10.5, 21.3.1, 21.4.2-3)",
                fr ? "Critere" : "Criterion",
                fr ? "Limite / Reference" : "Limit / Reference",
                fr ? "Resultat" : "Result");
            summary.AddRow(fr ? "Table ETABS lue" : "ETABS Table Read", "CSA A23.3-19", tableName);
            summary.AddRow(fr ? "Poutres evaluees" : "Beams Evaluated",
                clsLabel,
                string.Format(inv, "{0} ({1} {2}, {3} {4}, {5} {6})",
                    totalCount, passCount, Etabs.Plugins.Ca.CaText.Pass(L), failCount, Etabs.Plugins.Ca.CaText.Fail(L), warnCount, Etabs.Plugins.Ca.CaText.Warning(L)));
            // For non-Ductile frames this row cites the c/d limit, which this code does not
            // compute. ETABS checks it during design.
            summary.AddRow(fr ? "Taux d'armature maximal rho" : "Max Rebar Ratio rho",
                cls == FrameClass.Ductile ? "<= 2.50% (Cl. 21.3.1.3.1)" : "c/d <= 700/(700+fy) (Cl. 10.5.2)",
                string.Format(inv, "Max {0:0.00}% ({1} {2})", maxRho * 100.0, rhoViolations, fr ? "depassements" : "exceedances"));
            summary.AddRow(fr ? "Armature minimale As,min" : "Minimum Rebar As,min",
                cls == FrameClass.Ductile ? "max(0.2*sqrt(f'c)*bw*h/fy, 1.4*bw*d/fy) (10.5.1.2, 21.3.1.3.1)" : "0.2*sqrt(f'c)*bw*h/fy (Cl. 10.5.1.2)",
                string.Format(inv, "{0} {1}", asMinViolations, fr ? "non conformes" : "violations"));
            summary.AddRow(fr ? "Ratios de continuite M+/M-" : "Continuity Ratios M+/M-",
                cls == FrameClass.ModeratelyDuctile ? "Face >= 1/3, Span >= 1/5 (Cl. 21.4.3.1)"
                    : cls == FrameClass.Ductile ? "Face >= 1/2, Span >= 1/4 (Cl. 21.3.1.3.2)"
                    : Etabs.Plugins.Ca.CaText.NotApplicable(L),
                cls != FrameClass.Conventional
                    ? string.Format(inv, "{0} {1}", ratioViolations, fr ? "non conformes" : "violations")
                    : Etabs.Plugins.Ca.CaText.NotApplicable(L));
            // The width row appears only when the width check was enabled.
            if (checkDims)
                summary.AddRow(fr ? "Largeur minimale bw" : "Minimum Width bw",
                    cls != FrameClass.Conventional ? "bw >= min(0.3h, 250 mm) (Cl. 21.3.1.2 / 21.4.2)" : Etabs.Plugins.Ca.CaText.NotApplicable(L),
                    cls != FrameClass.Conventional ? string.Format(inv, "{0} {1}", widthViolations, fr ? "non conformes" : "violations") : Etabs.Plugins.Ca.CaText.NotApplicable(L));
            result.AddTable(summary);

            // Failing beams are ordered by descending rho. Beams without geometry have MaxRho 0,
            // so they sort last.
            var failing = beamList.Where(b => b.EtabsError || b.RhoMaxFail || b.AsMinFail || b.FaceRatioFail || b.SpanRatioFail || b.WidthFail).OrderByDescending(b => b.MaxRho).ToList();
            // The table shows at most 50 failing beams. When nothing fails, it shows the 20 beams
            // with the highest rho instead.
            var display = failing.Count > 0 ? failing.Take(50).ToList() : beamList.OrderByDescending(b => b.MaxRho).Take(20).ToList();
            var detail = new ResultTable(failing.Count > 0
                ? (fr ? "Poutres non conformes" : "Non-Compliant Beams")
                : (fr ? "Poutres determinantes (toutes conformes)" : "Governing Beams (All Compliant)"),
                Etabs.Plugins.Ca.CaText.Story(L), Etabs.Plugins.Ca.CaText.Beam(L), fr ? "Section" : "Section",
                "bw x h (mm)", "Max rho (%)", "As,min (mm2)", "Face M+/M-", "Span Min", fr ? "Statut" : "Status");
            foreach (var b in display)
            {
                // A beam without geometry shows "-" for its size, and also for rho and As,min in
                // the columns below.
                string geomStr = b.Geom != null
                    ? string.Format(inv, "{0:0}x{1:0}", b.Geom.Bw, b.Geom.H)
                    : "-";
                detail.AddRow(b.Story, b.Label, b.Section,
                    geomStr,
                    b.HasRho ? (b.MaxRho * 100.0).ToString("0.00", inv) : "-",
                    b.AsMinCode > 0 ? b.AsMinCode.ToString("0", inv) : "-",
                    b.HasFaceRatio ? b.MinFaceRatio.ToString("0.00", inv) : "-",
                    b.HasSpanRatio ? b.MinSpanRatio.ToString("0.00", inv) : "-",
                    b.IssueText);
            }
            result.AddTable(detail);

            // This value is the c/d limit quoted in the note. For example, fy = 400 gives 700/1100
            // = 0.636.
            double rhoMaxA23 = 700.0 / (700.0 + fy);
            result.AddMessage(fr
                ? string.Format(inv, "NOTE (CSA A23.3-19 art. 10.5.2): Limite de profondeur de l'axe neutre c/d <= 700/(700 + fy) = {0:0.000} (pour fy = {1:0} MPa), verifiee par ETABS lors du dimensionnement.", rhoMaxA23, fy)
                : string.Format(inv, "NOTE (CSA A23.3-19 Cl. 10.5.2): Neutral axis depth limit c/d <= 700/(700 + fy) = {0:0.000} (for fy = {1:0} MPa), checked internally by ETABS during concrete beam design.", rhoMaxA23, fy));

            // These keyed values give callers the counts and the largest rho without parsing the
            // text.
            result.Set("caBeamTotal", totalCount);
            result.Set("caBeamPass", passCount);
            result.Set("caBeamFail", failCount);
            result.Set("caBeamWarn", warnCount);
            result.Set("caMaxBeamRho", Math.Round(maxRho, 5));
            result.Set("lang", L);
            return result;
        }
        catch (Exception ex)
        {
            // Any unexpected exception is logged and turned into a Failed result. The model units
            // were already restored by the inner finally if the exception occurred there.
            ctx.Log("Error in ca.beamrebar: " + ex.Message);
            return ControlResult.Failed((fr ? "Erreur lors du controle des poutres: " : "Beam rebar control failed: ") + ex.Message);
        }
    }

    /// <summary>
    /// The "lang" setting is taken from the configured text first, then from the input text.
    /// Anything not recognised as French resolves to "en".
    /// </summary>
    static string ResolveLang(ControlContext ctx)
    {
        string configuredLang = (ctx.GetText("lang", "") ?? "").Trim();
        if (configuredLang.Length == 0)
            configuredLang = (ctx.InputText("lang", "en") ?? "en").Trim();

        return Etabs.Plugins.Ca.CaText.IsFrench(configuredLang) ? "fr" : "en";
    }

    enum FrameClass { Ductile, ModeratelyDuctile, Conventional }

    /// <summary>
    /// Matching is by substring, in order. Any Conventional marker wins over the Moderately Ductile
    /// markers, and text that matches neither falls back to Ductile.
    /// </summary>
    static FrameClass ParseFrameClass(string text)
    {
        string t = (text ?? "").ToLowerInvariant();
        if (t.Contains("conventional") || t.Contains("1.5") || t.Contains("10.5")) return FrameClass.Conventional;
        if (t.Contains("moderate") || t.Contains("2.5") || t.Contains("21.4")) return FrameClass.ModeratelyDuctile;
        return FrameClass.Ductile;
    }

    static string FrameClassLabel(FrameClass fc, bool fr)
    {
        if (fc == FrameClass.Ductile)
            return fr ? "Cadre ductile (Rd = 4.0)" : "Ductile frame (Rd = 4.0)";
        if (fc == FrameClass.ModeratelyDuctile)
            return fr ? "Cadre a ductilite moderee (Rd = 2.5)" : "Moderately ductile frame (Rd = 2.5)";
        return fr ? "Cadre conventionnel (Rd = 1.5)" : "Conventional frame (Rd = 1.5)";
    }

    /// <summary>
    /// Tries the exact table name first. Otherwise it scans all table names containing both
    /// "Concrete Beam Design Summary" and "CSA A23", preferring names with "19" and then "14", and
    /// returns the first one that has rows. tableName is left as the last name chosen, even when
    /// null is returned.
    /// </summary>
    static Table FindBeamDesignTable(ControlContext ctx, out string tableName)
    {
        string[] candidates = { "Concrete Beam Design Summary - CSA A23 3-19" };
        tableName = candidates[0];
        try
        {
            var t = ctx.Etabs.GetTable(tableName);
            if (t != null && t.RowCount > 0) return t;
        }
        catch { }

        try
        {
            var names = ctx.Etabs.GetTableNames();
            if (names != null)
            {
                foreach (var n in names.Where(n => n != null &&
                        n.IndexOf("Concrete Beam Design Summary", StringComparison.OrdinalIgnoreCase) >= 0 &&
                        n.IndexOf("CSA A23", StringComparison.OrdinalIgnoreCase) >= 0)
                        .OrderByDescending(n => (n.IndexOf("19", StringComparison.OrdinalIgnoreCase) >= 0 ? 2 : n.IndexOf("14", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0))
                        .ToList())
                {
                    try
                    {
                        Table t = ctx.Etabs.GetTable(n);
                        if (t != null && t.RowCount > 0) { tableName = n; return t; }
                    }
                    catch { }
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Builds f'c per material from the concrete data table, then rectangular section sizes from
    /// the section table, giving each section its material's f'c or else defaultFc. Each table read
    /// is separately guarded, so a failure in one leaves the map partly filled.
    /// </summary>
    static void ReadBeamSectionsAndMaterials(ControlContext ctx, cSapModel sap, double defaultFc, Dictionary<string, BeamSection> map)
    {
        var concreteMap = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var cm = ctx.Etabs.GetTable("Material Properties - Concrete Data");
            if (cm != null && cm.RowCount > 0)
            {
                string cmName = FindColumn(cm, "Material", "Name");
                string cmFc = FindColumn(cm, "Fc", "f'c");
                if (cmName != null && cmFc != null)
                {
                    for (int i = 0; i < cm.RowCount; i++)
                    {
                        string n = cm.Get(i, cmName).Trim();
                        double v = ParseDouble(cm.Get(i, cmFc), 0.0);
                        // Materials with no name or no positive f'c are left out, so their
                        // sections use defaultFc.
                        if (n.Length > 0 && v > 0) concreteMap[n] = v;
                    }
                }
            }
        }
        catch { }

        try
        {
            var frameTab = ctx.Etabs.GetTable("Frame Section Property Definitions - Concrete Rectangular");
            if (frameTab != null && frameTab.RowCount > 0)
            {
                string tName = FindColumn(frameTab, "Name");
                string tMaterial = FindColumn(frameTab, "Material");
                string tDepth = FindColumn(frameTab, "t3", "Depth");
                string tWidth = FindColumn(frameTab, "t2", "Width");
                if (tName != null && tDepth != null && tWidth != null)
                {
                    for (int i = 0; i < frameTab.RowCount; i++)
                    {
                        string n = frameTab.Get(i, tName).Trim();
                        string mat = tMaterial != null ? frameTab.Get(i, tMaterial).Trim() : "";
                        double depth = ParseDouble(frameTab.Get(i, tDepth), 0.0);
                        double width = ParseDouble(frameTab.Get(i, tWidth), 0.0);
                        if (n.Length > 0 && depth > 0 && width > 0)
                        {
                            double fc = defaultFc;
                            if (mat.Length > 0 && concreteMap.TryGetValue(mat, out var mfc)) fc = mfc;
                            // A later row with the same section name replaces an earlier one.
                            map[n] = new BeamSection { Name = n, Material = mat, Bw = width, H = depth, FcMpa = fc };
                        }
                    }
                }
            }
        }
        catch { }

        // The API is queried only when the section table gave no sections at all.
        if (map.Count == 0)
        {
            try
            {
                int num = 0;
                string[] names = null;
                // A return value of 0 from these API calls means success.
                if (sap.PropFrame.GetNameList(ref num, ref names) == 0 && names != null)
                {
                    foreach (string n in names)
                    {
                        string fileName = "";
                        string mat = "";
                        string notes = "";
                        string guid = "";
                        double t3 = 0.0;
                        double t2 = 0.0;
                        int color = 0;
                        if (sap.PropFrame.GetRectangle(n, ref fileName, ref mat, ref t3, ref t2, ref color, ref notes, ref guid) == 0 && t3 > 0 && t2 > 0)
                        {
                            double fc = defaultFc;
                            if (!string.IsNullOrEmpty(mat) && concreteMap.TryGetValue(mat, out var mfc)) fc = mfc;
                            // t2 is stored as the width and t3 as the depth, matching the column
                            // choices made when reading the table.
                            map[n] = new BeamSection { Name = n, Material = mat, Bw = t2, H = t3, FcMpa = fc };
                        }
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// A station counts as an error when its message is not blank, "None" or "No Messages", or when
    /// its status mentions o/s, error, fail or overstressed, ignoring case.
    /// </summary>
    static bool HasDesignError(string status, string errMsg)
    {
        if (!string.IsNullOrWhiteSpace(errMsg))
        {
            string e = errMsg.Trim();
            if (!string.Equals(e, "None", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(e, "No Messages", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        if (!string.IsNullOrWhiteSpace(status))
        {
            string s = status.Trim().ToLowerInvariant();
            if (s.Contains("o/s") || s.Contains("error") || s.Contains("fail") || s.Contains("overstressed"))
                return true;
        }
        return false;
    }

    /// <summary>
    /// NumberStyles.Any with the invariant culture accepts thousands separators and exponents, so
    /// "1,250.5" reads as 1250.5. Blank or unparseable text returns the fallback.
    /// </summary>
    static double ParseDouble(string text, double fallback)
    {
        if (string.IsNullOrWhiteSpace(text)) return fallback;
        double value;
        if (double.TryParse(text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out value)) return value;
        return fallback;
    }

    /// <summary>
    /// Every candidate is first tried as an exact column name, and only then as a case-insensitive
    /// substring. An exact later candidate therefore beats a substring match on an earlier one, and
    /// the substring pass returns the first column that contains the candidate.
    /// </summary>
    static string FindColumn(Table t, params string[] candidates)
    {
        foreach (string cand in candidates)
        {
            if (t.Has(cand)) return cand;
        }
        foreach (string cand in candidates)
        {
            string found = t.Columns.FirstOrDefault(c => c.IndexOf(cand, StringComparison.OrdinalIgnoreCase) >= 0);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Rectangular section geometry, read while the model is in N-mm-C units.
    /// </summary>
    sealed class BeamSection
    {
        public string Name;
        public string Material;
        public double Bw;
        public double H;
        public double FcMpa;
    }

    /// <summary>
    /// One design station row of a beam. AsMinTop and AsMinBot are the ETABS minimums for that
    /// station, or 0 when the column is absent.
    /// </summary>
    sealed class StationRec
    {
        public double Station;
        public double AsTop;
        public double AsBot;
        public double AsMinTop;
        public double AsMinBot;
        public bool HasError;
        public string Status;
    }

    /// <summary>
    /// Per-beam inputs, derived values and check flags, filled in by Run's per-beam loop.
    /// </summary>
    sealed class BeamCheck
    {
        public string Story;
        public string Label;
        public string UniqueName;
        public string Section;
        public BeamSection Geom;
        public List<StationRec> Stations = new List<StationRec>();

        public double MaxAsTop;
        public double MaxAsBot;
        /// <summary>
        /// MaxRho is only meaningful when HasRho is true, meaning the beam had geometry.
        /// </summary>
        public double MaxRho;
        public bool HasRho;
        /// <summary>
        /// AsMinCode stays 0 for beams without geometry and is then shown as "-".
        /// </summary>
        public double AsMinCode;
        public double MinFaceRatio;
        public bool HasFaceRatio;
        public double MinSpanRatio;
        public bool HasSpanRatio;

        public bool EtabsError;
        public bool RhoMaxFail;
        public bool AsMinFail;
        public bool FaceRatioFail;
        public bool SpanRatioFail;
        public bool WidthFail;

        /// <summary>
        /// Final pass, fail or warning text for the detail table, built from the issue list.
        /// </summary>
        public string IssueText;
    }
}
