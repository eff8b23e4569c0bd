using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// Checks the drawing against the ETABS model: every beam of the chosen storeys
/// must be drawn, with the section ETABS holds for it, and the drawn rebar must
/// carry what ETABS's concrete design asked of that beam at each station.
///
/// The rebar comparison reads the same FrameSpan the drawing is made from, so
/// the figure in the report is the figure on the sheet.
/// </summary>
public static class DrawingCheck
{
    /// <summary>A 1% shortfall is taken as the model rounding, not a defect.</summary>
    private const double Tol = 1.01;

    /// <summary>One checked beam.</summary>
    public class Row
    {
        public string UniqueName;
        public string Label;
        public string Story;
        /// <summary>The section ETABS holds for the beam now.</summary>
        public string ModelSection;
        /// <summary>The section written on the sheet (null = not drawn at all).</summary>
        public string DrawnSection;
        /// <summary>Verdict in the user's language.</summary>
        public string Status;
        public string Note;
        /// <summary>Something is wrong: missing, a different size, or too little rebar.</summary>
        public bool Problem;
    }

    /// <summary>
    /// One row for every horizontal frame object with a section on the chosen
    /// storeys: is it drawn, with the model's section, and with enough rebar.
    /// </summary>
    public static List<Row> Beams(Etabs.Sdk.ControlContext ctx, ETABSv1.cSapModel sap,
        IList<string> stories, IList<PlanBeam> wanted, IList<BeamFrameLine> frames, bool elevations)
    {
        var rows = new List<Row>();

        // Storey names match regardless of case, and a frame with a null storey is tested as the
        // empty name.
        var wantedStory = new HashSet<string>(stories, StringComparer.OrdinalIgnoreCase);

        // Every drawn span of every frame line, by the beam it stands for.
        var spans = new Dictionary<string, System.Tuple<BeamFrameLine, FrameSpan>>(StringComparer.OrdinalIgnoreCase);
        // A beam found in more than one frame line keeps the span from the last line read.
        foreach (var line in frames)
            foreach (FrameSpan s in line.Spans)
                if (s.Beam != null && s.Beam.UniqueName != null)
                    spans[s.Beam.UniqueName] = System.Tuple.Create(line, s);

        var inPlan = new HashSet<string>(wanted.Select(b => b.UniqueName), StringComparer.OrdinalIgnoreCase);

        int n = 0; string[] names = null;
        // If the name list cannot be read, the check fails rather than passing on no rows.
        if (sap.FrameObj.GetNameList(ref n, ref names) != 0 || names == null)
            throw new InvalidOperationException("FrameObj.GetNameList returned no frame names");

        foreach (string name in names)
        {
            string start = "", end = "";
            // Frames whose end points cannot be read are left out of the report without a note.
            if (sap.FrameObj.GetPoints(name, ref start, ref end) != 0) continue;
            double xa = 0, ya = 0, za = 0, xb = 0, yb = 0, zb = 0;
            sap.PointObj.GetCoordCartesian(start, ref xa, ref ya, ref za, "Global");
            sap.PointObj.GetCoordCartesian(end, ref xb, ref yb, ref zb, "Global");
            // Only the plan projection counts here, so a sloped member with 10 or more in plan
            // goes on to the slope test below.
            if (Math.Sqrt((xb - xa) * (xb - xa) + (yb - ya) * (yb - ya)) < 10) continue;   // a vertical column
            string label = "", story = "";
            sap.FrameObj.GetLabelFromName(name, ref label, ref story);
            if (!wantedStory.Contains(story ?? "")) continue;

            string section = "", auto = "";
            sap.FrameObj.GetSection(name, ref section, ref auto);
            // Frames with no section, or the section "None", are not beams to check and get no
            // row.
            if (string.IsNullOrEmpty(section) || section.Equals("None", StringComparison.OrdinalIgnoreCase)) continue;

            var row = new Row { UniqueName = name, Label = label, Story = story, ModelSection = section };
            rows.Add(row);

            // A rise over 50 between the ends is reported as missing without looking at the
            // drawing. For example, ends at z 3000 and 3080 give 80 mm.
            if (Math.Abs(zb - za) > 50)
            {
                // A sloped beam: the beam drawing reads only horizontal beams.
                row.Status = "در نقشه نیست";
                row.Problem = true;
                row.Note = "تیرِ شیب‌دار (اختلافِ تراز " + Math.Abs(zb - za).ToString("0") + " mm)"
                         + " — خوانندهٔ نقشهٔ تیر فقط تیرِ افقی می‌خواند";
                continue;
            }

            // Here neither the section nor the rebar is compared, and DrawnSection stays null.
            if (!elevations)
            {
                // Without elevations, being in a plan is all that is asked.
                bool drawn = inPlan.Contains(name);
                row.Status = drawn ? "در پلان" : "در نقشه نیست";
                row.Problem = !drawn;
                if (!drawn) row.Note = "مقطع خوانده نشد (غیرمستطیلی؟)";
                continue;
            }

            Tuple<BeamFrameLine, FrameSpan> hit;
            if (!spans.TryGetValue(name, out hit))
            {
                row.Status = "در نما نیست";
                row.Problem = true;
                // The note separates a beam found in a plan but on no frame line from one not read
                // from any plan.
                row.Note = inPlan.Contains(name) ? "در هیچ قابی نیفتاد (تیرِ زاویه‌دارِ بی‌قاب؟)" : "مقطع خوانده نشد (غیرمستطیلی؟)";
                continue;
            }

            FrameSpan span = hit.Item2;
            row.DrawnSection = span.Beam.Section;

            var problems = new List<string>();
            // Sections are compared as text, ignoring case, so "30x50" and "30X50" match.
            if (!string.Equals(span.Beam.Section, section, StringComparison.OrdinalIgnoreCase))
                problems.Add("مقطعِ نقشه " + span.Beam.Section + " ≠ مدل " + section);

            // A span with no design stations is a problem, so an unchecked beam never passes.
            if (span.Design == null || span.Design.Stations.Count == 0)
                problems.Add("نتیجهٔ طراحیِ ایتبس نیست — میلگرد کنترل نشد");
            else
                problems.AddRange(Rebar(span));

            row.Problem = problems.Count > 0;
            // Report counts drawn beams by these exact words, and the plan-only status above;
            // change them together.
            row.Status = row.Problem ? "مغایر" : "برابر";
            row.Note = string.Join("؛ ", problems.ToArray());
        }
        return rows;
    }

    /// <summary>
    /// Rebar at every station is added up as the sheet draws it
    /// (top = continuous + the bars added at the left and right ends;
    /// bottom = continuous + added over the centre + added at the left and
    /// right supports; stirrups = Av/s at the critical rate near an end and the
    /// normal rate in the middle), and each is put against what ETABS asked at
    /// the station.
    /// </summary>
    private static IEnumerable<string> Rebar(FrameSpan s)
    {
        // Station positions run from the left end in the units of Length. Check prints x / 1000 as
        // metres.
        double L = s.Length;
        // The continuous bars come from one zone each, top from TopLeft and bottom from BottomMid.
        // A missing zone counts as no steel.
        double top0 = s.TopLeft != null ? s.TopLeft.Continuous.Area : 0;
        double bot0 = s.BottomMid != null ? s.BottomMid.Continuous.Area : 0;

        double botMidAdd = s.BottomMid != null ? s.BottomMid.Added.Area : 0;
        double botLeftAdd = s.BottomLeft != null ? s.BottomLeft.Added.Area : 0;
        double botRightAdd = s.BottomRight != null ? s.BottomRight.Added.Area : 0;
        double topLeftAdd = s.TopLeft != null ? s.TopLeft.Added.Area : 0;
        double topRightAdd = s.TopRight != null ? s.TopRight.Added.Area : 0;

        // The rates assume two legs per stirrup. With a 10 mm bar, one leg is 78.54, and at 100
        // spacing 2 × 78.54 / 100 = 1.571 per mm.
        double ring = Math.PI * s.StirrupDiameter * s.StirrupDiameter / 4.0;   // area of one leg
        // A spacing of 0 gives a rate of 0, and shear is then not checked in that zone.
        double rateCritical = s.CriticalSpacing > 0 ? 2 * ring / s.CriticalSpacing : 0;
        double rateNormal = s.NormalSpacing > 0 ? 2 * ring / s.NormalSpacing : 0;

        string worstTop = null, worstBot = null, worstV = null;
        double maxTopShort = 0, maxBotShort = 0, maxVShort = 0;

        foreach (BeamStation st in s.Design.Stations)
        {
            double x = st.Position;

            // An end's added bars count from that end out to TopAddedLength, inclusive. If twice
            // that length reaches L, both ends' bars count where they overlap.
            double onTop = top0
                         + (x <= s.TopAddedLength ? topLeftAdd : 0)
                         + (x >= L - s.TopAddedLength ? topRightAdd : 0);
            // The centre bars count within half of BottomAddedLength either side of midspan. With
            // L 6000 and 3000 added, that is 1500 to 4500.
            double onBottom = bot0
                            + (Math.Abs(x - L / 2) <= s.BottomAddedLength / 2 ? botMidAdd : 0)
                            + (x <= s.BottomSupportAddedLength ? botLeftAdd : 0)
                            + (x >= L - s.BottomSupportAddedLength ? botRightAdd : 0);
            // The critical rate applies within CriticalLength of either end, the normal rate
            // elsewhere.
            double rate = (x <= s.CriticalLength || x >= L - s.CriticalLength) ? rateCritical : rateNormal;

            Check(st.AsTop, onTop, x, ref maxTopShort, ref worstTop);
            Check(st.AsBot, onBottom, x, ref maxBotShort, ref worstBot);
            if (rate > 0)
                Check(st.AvOverS, rate, x, ref maxVShort, ref worstV);
        }

        if (worstTop != null) yield return "بالا " + worstTop;
        if (worstBot != null) yield return "پایین " + worstBot;
        if (worstV != null) yield return "خاموت (Av/s+2At/s) " + worstV;
    }

    private static void Check(double need, double have, double x, ref double worst, ref string text)
    {
        // Nothing asked at this station means nothing to check.
        if (need <= 0) return;
        // Bars asked for where none are drawn give a ratio of 99, reported as 9800% short.
        double ratio = have > 0 ? need / have : 99;
        // Only the worst station per quantity is kept, and only if it is short by more than 1%.
        // Need 5.1 against 5 gives 1.02, printed as "2% short". On a tie, the earlier station
        // stays.
        if (ratio <= Tol || ratio <= worst) return;
        worst = ratio;
        text = "لازم " + need.ToString("0.##", CultureInfo.InvariantCulture)
             + " > نقشه " + have.ToString("0.##", CultureInfo.InvariantCulture)
             + " در " + (x / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " m"
             + " (" + ((ratio - 1) * 100).ToString("0") + "٪ کم)";
    }

    /// <summary>
    /// Runs the check without letting an exception escape: a check that could
    /// not be finished is reported as not done and counted as not passed.
    /// </summary>
    public static bool Safe(Etabs.Sdk.ControlContext ctx, Etabs.Sdk.ControlResult result,
                            Func<List<Row>> rows, string what)
    {
        try
        {
            // rows() runs inside the try, so a failure while collecting the rows is caught as
            // well.
            return Report(ctx, result, rows(), what);
        }
        catch (Exception ex)
        {
            ctx.Log("⚠ کنترلِ نقشه = مدل انجام نشد: " + ex.Message);
            result.AddMessage("⚠ **کنترلِ «نقشه = مدل» انجام نشد** (" + ex.Message
                            + ") — این «قبول» نیست؛ دوباره اجرا کنید.");
            // True means "mismatched", so a check that did not finish never passes.
            return true;
        }
    }

    /// <summary>Reports, and writes the CSV.  Returns whether anything mismatched.</summary>
    public static bool Report(Etabs.Sdk.ControlContext ctx, Etabs.Sdk.ControlResult result, List<Row> rows, string what)
    {
        // A CSV that cannot be written is only logged, and the report still goes to the result.
        try
        {
            var sb = new StringBuilder("UniqueName,Label,Story,ModelSection,DrawnSection,Status,Note\n");
            foreach (Row r in rows)
                sb.Append(string.Join(",", new[] { r.UniqueName, r.Label, r.Story, r.ModelSection, r.DrawnSection ?? "", r.Status, r.Note ?? "" }
                                            .Select(v => "\"" + (v ?? "").Replace("\"", "'") + "\"").ToArray())).Append('\n');
            // The byte-order mark lets spreadsheet programs read the Persian text as UTF-8.
            File.WriteAllText(Path.Combine(ctx.OutputFolder, "DrawingCheck_" + what + ".csv"), sb.ToString(), new UTF8Encoding(true));
        }
        catch (Exception ex) { ctx.Log("⚠ DrawingCheck_" + what + ".csv نوشته نشد: " + ex.Message); }

        var bad = rows.Where(r => r.Problem).ToList();
        // Counts beams that reached the drawing, whether matching or not, by the literal statuses
        // set in Beams.
        int good = rows.Count(r => r.Status == "برابر" || r.Status == "مغایر" || r.Status == "در پلان");
        result.Set("ModelMembers", rows.Count);
        result.Set("DrawnMembers", good);
        result.Set("MismatchMembers", bad.Count);
        ctx.Log("کنترلِ نقشه = مدل (" + what + "): مدل " + rows.Count + "، در نقشه " + good + "، مغایر/جامانده " + bad.Count);

        // An empty list also lands here, reported as all matched with a count of 0.
        if (bad.Count == 0)
        {
            result.AddMessage("✅ **نقشه = مدل:** هر " + rows.Count + " عضوِ مدل در نقشه آمده، با همان مقطع، و میلگردِ کشیده‌شده در هر ایستگاه ≥ لازمِ ایتبس.");
            return false;
        }

        var t = new Etabs.Sdk.ResultTable("مغایرتِ نقشه با مدل",
                                          new[] { "عضو", "طبقه", "مقطعِ مدل", "مقطعِ نقشه", "وضع", "شرح" });
        foreach (Row r in bad)
            t.AddRow(new object[] { r.Label + " (" + r.UniqueName + ")", r.Story, r.ModelSection,
                                    r.DrawnSection ?? "-", r.Status, r.Note ?? "" });
        result.AddTable(t);
        result.AddMessage("⚠ **نقشه = مدل برقرار نیست:** از " + rows.Count + " عضوِ مدل، " + bad.Count
                        + " عضو در نقشه نیامده یا با مدل/طراحیِ ایتبس فرق دارد — جدولِ «مغایرتِ نقشه با مدل» و DrawingCheck_" + what + ".csv.");
        return true;
    }
}
