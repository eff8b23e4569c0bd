/*
 * Turns beam frame lines into a BarSchedule of cut bars. Build visits each frame that has spans
 * and adds its top and bottom continuous pieces. It then adds the support bars produced by
 * BeamElevationDrawer.BuildRuns, and stirrups and crossties for each span of positive length. Four
 * fixed general notes are appended at the end. Stirrup and crosstie tails use 12 bar diameters
 * here, while added bars take their tail from Mabhas9Hook.StraightTail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;
using csiapi = ETABSv1;

public static class BeamListofer
{
    // دنباله مستقیم قلاب ۹۰ درجه: ۱۲ قطر
    private static double HookTail(double barDiameter)
    {
        // A diameter of 10 gives a 120 tail.
        return 12.0 * barDiameter;
    }

    public static BarSchedule Build(IList<BeamFrameLine> frames, BeamRebarSettings settings)
    {
        var schedule = new BarSchedule("BEAM BAR SCHEDULE");
        foreach (var frame in frames)
        {
            // A frame without spans contributes nothing, not even continuous bars.
            if (frame.Spans.Count == 0) continue;
            AddContinuous(schedule, frame);
            AddAdded(schedule, frame);
            foreach (var span in frame.Spans)
            {
                if (span.Length <= 0) continue;
                AddStirrups(schedule, frame.Story, span, settings);
            }
        }

        // These notes are appended once per schedule after all rows, even when no frame added any.
        schedule.AddUnknown("CONTINUOUS BARS CUT TO STOCK LENGTH WITH CLASS B LAPS (1.3Ld, 9-21-4-2-1) - LAP LENGTH IS INCLUDED IN EACH PIECE");
        schedule.AddUnknown("END PIECES INCLUDE A 12db STRAIGHT TAIL FOR THE 90 DEG HOOK AT THE EXTERIOR COLUMN (TABLE 9-21-1) - BEND DEDUCTION NOT APPLIED");
        schedule.AddUnknown("ADDED BAR CUT-OFF = MAX(0.25L + MAX(d, 12db, Ln/16) PER 9-11-6-3-4, LAST ETABS STATION NEEDING IT + EXTENSION PER 9-11-6-2-3) - BOTTOM SUPPORT BARS HOOK IN END COLUMN (9-11-6-3-2), HOOK NOT IN CUT LENGTH");
        schedule.AddUnknown("STIRRUP HOOK TAIL TAKEN AS 12db PER TABLE 9-21-1 (90 DEG) - 135 DEG SEISMIC TAIL NOT READ, LENGTH IS ON THE LONG SIDE");
        return schedule;
    }

    // میلگرد مستمر بالا و پایین، پاره به پاره
    private static void AddContinuous(BarSchedule schedule, BeamFrameLine frame)
    {
        // A frame without positive total length adds no continuous pieces. A missing type name
        // shows as T?.
        if (frame.TotalLength <= 0) return;
        string member = "FRAME " + (frame.TypeName ?? "T?");
        AddPieces(schedule, frame.Story, member, frame.TopBar, "TOP CONTINUOUS");
        AddPieces(schedule, frame.Story, member, frame.BottomBar, "BOTTOM CONTINUOUS");
    }

    private static void AddPieces(BarSchedule schedule, string story, string member,
        SplicedBar bar, string note)
    {
        if (bar == null || bar.Count <= 0 || bar.Pieces.Count == 0) return;
        for (int i = 0; i < bar.Pieces.Count; i++)
        {
            // شمار قلاب‌های این پاره
            int hooks;
            // When present, Ranges[i] holds this piece's hook counts in elements 2 and 3, which
            // are summed. Without it, the first and last pieces get one hook each, so a bar of one
            // piece gets two.
            var r = i < bar.Ranges.Count ? bar.Ranges[i] : null;
            if (r != null) hooks = (int)(r[2] + r[3]);
            else {
                int eh = (i == 0 ? 1 : 0) + (i == bar.Pieces.Count - 1 ? 1 : 0);
                hooks = eh;
            }
            bool hooked = hooks > 0;
            // A non-positive HookTail forces a straight shape whatever the hook count. Exactly two
            // hooks give HookBoth; any other positive count gives Hook.
            var shape = bar.HookTail <= 0 || hooks == 0
                ? BarShape.Straight
                : hooks == 2 ? BarShape.HookBoth : BarShape.Hook;
            // A bar of one piece keeps the plain note. Otherwise hooked pieces are END and
            // unhooked ones MIDDLE, and END pieces get the depth-change tag when the bar has any
            // breaks.
            string role = bar.Pieces.Count == 1 ? note
                : note + (hooked ? " - END PIECE" : " - MIDDLE PIECE")
                  + (bar.Breaks.Count > 0 && hooked ? " (STOPS AT DEPTH CHANGE)" : "");
            // Pieces[i] fills the length slot and Count the quantity.
            schedule.Add(story, member, shape, bar.Diameter, bar.Pieces[i], bar.Count, role);
        }
    }

    // میلگرد افزوده دو سر هر تکیه‌گاه
    private static void AddAdded(BarSchedule schedule, BeamFrameLine frame)
    {
        var runs = new List<BeamElevationDrawer.AddedRun>();
        BeamElevationDrawer.BuildRuns(frame, runs);
        foreach (var r in runs)
        {
            if (r.Bars == null || !r.Bars.Any) continue;
            var shape = r.Hooks > 0 ? BarShape.Hook : BarShape.Straight;
            // Each hook adds one straight tail to the run length, so a run with one hook gets
            // StraightTail of its diameter added once.
            double len = r.Length + r.Hooks * Mabhas9Hook.StraightTail(r.Bars.Diameter);
            schedule.Add(frame.Story, BeamElevationDrawer.MemberOf(frame, r),
                         shape, r.Bars.Diameter, len, r.Bars.Count, r.Note);
        }
    }

    private static void AddStirrups(BarSchedule schedule, string story,
                                    FrameSpan span, BeamRebarSettings settings)
    {
        // The span's own stirrup diameter is used when positive, otherwise the setting. If both
        // are zero or less, no stirrups are listed.
        double stirrupDiameter = span.StirrupDiameter > 0
            ? span.StirrupDiameter : settings.StirrupDiameter;
        if (stirrupDiameter <= 0) return;

        double perimeter = Perimeter(span.Beam.T2, span.Beam.T3, settings.Cover, stirrupDiameter);
        if (perimeter <= 0) return;

        // ابعاد داخلی خاموت
        double sw = span.Beam.T2, sd = span.Beam.T3;
        // Inner width and depth are each the section size less two covers and one stirrup
        // diameter, matching Perimeter.
        var sz = new double[] { sw - 2 * settings.Cover - stirrupDiameter, sd - 2 * settings.Cover - stirrupDiameter };

        string section = span.Beam.Section;
        // The critical-zone count is doubled because the zone occurs at both span ends.
        if (span.CriticalStirrupCount > 0)
            schedule.Add(story, section, BarShape.ClosedTie, stirrupDiameter, perimeter,
                span.CriticalStirrupCount * 2, "STIRRUP IN SPECIAL ZONE, BOTH ENDS", sz);
        if (span.MiddleStirrupCount > 0)
            schedule.Add(story, section, BarShape.ClosedTie, stirrupDiameter, perimeter,
                span.MiddleStirrupCount, "STIRRUP IN MIDDLE ZONE", sz);

        // خاموت عرضی: پهنای خالص داخل با دو قلاب، نه دور بسته
        if (span.Crossties <= 0) return;
        // The crosstie crosses the inner depth taken from T3, not the width. With T3 500, cover 40
        // and stirrup 10, that is 410 plus two 120 tails, 650.
        double clearWidth = span.Beam.T3 - 2 * settings.Cover - stirrupDiameter;
        if (clearWidth <= 0) return;
        double length = clearWidth + 2 * HookTail(stirrupDiameter);
        // Quantity is crossties per stirrup set times TotalStirrups.
        schedule.Add(story, section, BarShape.Tie135, stirrupDiameter, length,
            span.Crossties * span.TotalStirrups, "CROSSTIE - 9-21-6-2-4", new[] { clearWidth });
    }

    // محیط خاموت بسته: وجه‌های داخلی + دنباله دو قلاب
    private static double Perimeter(double width, double depth, double cover, double stirrupDiameter)
    {
        double innerW = width - 2 * cover - stirrupDiameter;
        double innerD = depth - 2 * cover - stirrupDiameter;
        if (innerW <= 0 || innerD <= 0) return 0;
        // A 300 by 500 section with cover 40 and stirrup 10 has inner sides 210 and 410, so 2 ×
        // 620 + 2 × 120 = 1480.
        return 2 * (innerW + innerD) + 2 * HookTail(stirrupDiameter);
    }
}
