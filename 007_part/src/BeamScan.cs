/*
 * Checks each beam's depth against deflection and depth rules and, when allowed, moves undersized
 * beams to a deeper section. Run first maps unique names to sections from the section CSV. It then
 * works out section heights in centimetres for the non-column, non-brace members AutoSupports
 * knows, and builds DepthRules from them. Next it walks the connectivity CSV row by row: the
 * label's divisor, or failing that the supports found in the model, gives the deflection depth,
 * DepthRules adds further minimum depths, and the largest of these governs. Each step is written
 * to reportFile, counts go into response, and the returned list holds one text block per failed or
 * changed beam.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

public static class BeamScan
{
    /// <summary>
    /// Height from the section name alone, or 0 when the name gives none. It is used for a section
    /// just assigned, where no model read is done.
    /// </summary>
    static int NewHeightOf(string name)
    {
        int h;
        return SectionPicker.TryHeight(name, out h) ? h : 0;
    }

    // Height of a section: from its name, else read from the section itself — once per section,
    // not once per beam.
    static int SectionHeight(cSapModel sap, string section, Dictionary<string, int> cache)
    {
        int h;
        if (cache.TryGetValue(section, out h)) return h;
        // The name is tried first, and the model only when that fails. Every result, 0 included,
        // is cached under the section name (ignoring case), so an unreadable section is queried
        // only once.
        if (SectionPicker.TryHeight(section, out h)) return cache[section] = h;
        h = 0;

        eUnits prev = sap.GetPresentUnits();
        try
        {
            // Metres are requested so the depth can be turned into whole centimetres, e.g. d = 0.6
            // gives 60. Any failure leaves 0, and the caller's units are restored in finally.
            sap.SetPresentUnits(eUnits.N_m_C);
            string fl = "", mat = "", r1 = "", r2 = "";
            double d = 0, w = 0;
            int col = 0;
            // depth, in metres here
            if (sap.PropFrame.GetRectangle(section, ref fl, ref mat, ref d, ref w, ref col, ref r1, ref r2) == 0)
                h = (int)Math.Round(d * 100.0);
        }
        catch { h = 0; }
        finally { try { sap.SetPresentUnits(prev); } catch { } }

        return cache[section] = h;
    }

    /// <summary>
    /// Returns the change texts. If the connectivity CSV has no header line, or lacks a Length or
    /// BeamBay column, it returns early with none, leaving the counters and SampleLabels untouched.
    /// </summary>
    public static List<string> Run(
        ControlContext ctx,
        cSapModel sap,
        DeflectionSettings settings,
        string csvConnectivityPath,
        string csvSectionPath,
        StreamWriter reportFile,
        DeflectionCheckResponse response)
    {
        // st maps a beam label to a divisor; auto reports each member's supports, kind and span
        // from the model.
        SupportTypes st = SupportTypes.From(settings);
        AutoSupports auto = new AutoSupports(sap);

        // Read sections from CSV
        Dictionary<string, string> beamSections = new Dictionary<string, string>();
        // The first line is the header: it names the UniqueName and Section Property columns
        // (0 and 2 when it does not). Fields are split on plain commas. Rows with fewer than
        // three fields are ignored.
        using (StreamReader sectionReader = new StreamReader(csvSectionPath))
        {
            string[] sectionHeader = (sectionReader.ReadLine() ?? "").Split(',').Select(h => h.Trim().Trim('"')).ToArray();
            int nameAt = Array.IndexOf(sectionHeader, "UniqueName"), sectionAt = Array.IndexOf(sectionHeader, "Section Property");
            if (nameAt < 0) nameAt = 0;
            if (sectionAt < 0) sectionAt = 2;
            string sectionLine;
            while ((sectionLine = sectionReader.ReadLine()) != null)
            {
                if (!string.IsNullOrWhiteSpace(sectionLine))
                {
                    string[] sectionValues = sectionLine.Split(',');
                    // A row needs at least three fields and enough fields to reach both header
                    // indices. Data fields are trimmed of spaces but not of quotes.
                    if (sectionValues.Length >= 3 && sectionValues.Length > Math.Max(nameAt, sectionAt))
                    {
                        string uniqueName = sectionValues[nameAt].Trim();
                        string sectionName = sectionValues[sectionAt].Trim();
                        // When a unique name repeats, its first row wins.
                        if (!beamSections.ContainsKey(uniqueName))
                        {
                            beamSections.Add(uniqueName, sectionName);
                        }
                    }
                }
            }
        }
        reportFile.WriteLine("Dictionary سکشن\u200Cها ایجاد شد با " + beamSections.Count + " آیتم");

        // The height of every beam's section — from its name, and from the section itself when the
        // name does not give it. Heights are cached per section, not per beam.
        var imported = new Dictionary<string, int>();
        var cache = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in beamSections)
        {
            // Only members that AutoSupports knows and that are neither columns nor braces get an
            // entry, and only when their height is above 0. These heights are handed to
            // DepthRules.
            var m = auto.Get(kv.Key);
            if (m == null || m.Column || m.Brace) continue;   // columns' sections are never candidates
            int h = SectionHeight(sap, kv.Value, cache);
            if (h > 0) imported[kv.Key] = h;
        }

        DepthRules rules = new DepthRules(sap, auto, settings.Seismic, imported);
        reportFile.WriteLine("کوچک\u200Cترین ارتفاعِ تیرِ پروژه: " + rules.Smallest + " سانتیمتر");

        // Get all frame sections
        int numberFrameSections = 0;
        string[] frameSectionNames = null;
        // Read once and passed to SectionPicker.FindReplacement for every beam that needs a deeper
        // section.
        sap.PropFrame.GetNameList(ref numberFrameSections, ref frameSectionNames);
        reportFile.WriteLine("لیست کل سکشن\u200Cها دریافت شد: " + numberFrameSections + " سکشن");
        reportFile.WriteLine("");
        reportFile.WriteLine("شروع پردازش تیرها:");
        reportFile.WriteLine("===================");

        List<string> changes = TextReport.NewChangesList();
        List<string> samples = new List<string>();

        using (StreamReader reader = new StreamReader(csvConnectivityPath))
        {
            string headerLine = reader.ReadLine();
            if (headerLine == null)
            {
                ctx.Log("فایل CSV خالی است!");
                return changes;
            }

            // Header cells are trimmed and matched ignoring case. The unique name is taken from
            // column 0 whatever the header says.
            string[] headers = headerLine.Split(',');
            int lengthIndex = -1;
            int beamBayIndex = -1;

            for (int i = 0; i < headers.Length; i++)
            {
                string header = headers[i].Trim();
                if (header.Equals("Length", StringComparison.OrdinalIgnoreCase))
                    lengthIndex = i;
                else if (header.Equals("BeamBay", StringComparison.OrdinalIgnoreCase))
                    beamBayIndex = i;
            }

            if (lengthIndex == -1 || beamBayIndex == -1)
            {
                ctx.Log("ستون\u200Cهای Length یا BeamBay در CSV پیدا نشد!");
                return changes;
            }

            reportFile.WriteLine("ستون Length: ایندکس " + lengthIndex);
            reportFile.WriteLine("ستون BeamBay: ایندکس " + beamBayIndex);
            reportFile.WriteLine("");

            string line;
            while ((line = reader.ReadLine()) != null)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    string[] values = line.Split(',');
                    // Rows too short to reach both columns are skipped without a report line and
                    // are not counted as processed.
                    if (values.Length <= Math.Max(lengthIndex, beamBayIndex))
                        continue;

                    string uniqueName = values[0].Trim();
                    string beamBay = values[beamBayIndex].Trim();
                    double beamLengthMeters;

                    // The length is in metres, parsed with the invariant culture, so a decimal
                    // point is expected. An unreadable length is reported and the row is not
                    // counted.
                    if (!double.TryParse(values[lengthIndex], NumberStyles.Any,
                        CultureInfo.InvariantCulture, out beamLengthMeters))
                    {
                        reportFile.WriteLine("تیر " + uniqueName + ": خطا در خواندن طول");
                        continue;
                    }

                    response.ProcessedBeams++;

                    // Up to six distinct non-empty labels are kept for response.SampleLabels.
                    if (beamBay.Length > 0 && samples.Count < 6 && !samples.Contains(beamBay))
                        samples.Add(beamBay);

                    reportFile.WriteLine("تیر " + uniqueName + ":");
                    reportFile.WriteLine("  لیبل: " + beamBay);
                    reportFile.WriteLine("  طول: " + beamLengthMeters + " متر = " + (beamLengthMeters * 100) + " سانتیمتر");

                    // A unique name missing from the section CSV gets only the name, label and
                    // length lines and is not checked.
                    if (beamSections.ContainsKey(uniqueName))
                    {
                        string currentSection = beamSections[uniqueName];
                        reportFile.WriteLine("  سکشن فعلی: " + currentSection);

                        string supportType, note;
                        // A divisor of 0 or less means the label gave none. supportType and note
                        // then come from the label lookup unless they are replaced below.
                        double factor = st.DivisorFor(beamBay, out supportType, out note);

                        // The label decides the divisor; where it gives none, the supports found in
                        // the model do, together with their span length.
                        AutoSupports.Result found = auto.For(uniqueName);
                        double len = beamLengthMeters;
                        // In the fallback, the found divisor, support type and face-to-face length
                        // replace the label's values. When the label does give a divisor, found
                        // still feeds the report and the depth rules, but its length is not used.
                        if (factor <= 0 && found != null)
                        {
                            factor = found.Divisor;
                            supportType = found.Type;                 // what the model found
                            note = "  نوع تکیه\u200Cگاه: " + supportType + " (ضریب " + factor + ")";
                            len = found.LengthM;                      // span face to face
                        }

                        if (note.Length > 0) reportFile.WriteLine(note);

                        // Both ends of the found supports are described whenever a divisor is in
                        // use. The length line follows only when the fallback moved the length by
                        // more than 5 mm, with a suffix that depends on whether the found divisor
                        // is 8.
                        if (found != null && factor > 0)
                        {
                            reportFile.WriteLine("  " + AutoSupports.Describe(found.EndA));
                            reportFile.WriteLine("  " + AutoSupports.Describe(found.EndB));
                            if (found.Note.Length > 0) reportFile.WriteLine("  ⚠ " + found.Note);
                            // The length used differs from the table's — show it.
                            if (Math.Abs(len - beamLengthMeters) > 0.005)
                                reportFile.WriteLine("  طولِ جدول: " + len.ToString("0.###") + " متر"
                                    + (found.Divisor == 8.0 && factor == found.Divisor ? " (طره تا بَرِ تکیه\u200Cگاه)" : " (کلِ دهانه)"));
                        }

                        if (factor > 0)
                        {
                            response.CheckedBeams++;

                            // The yield-strength factor (0.4 + fy/700) scales the divisor.
                            double factorFy = settings.FyFactor > 0 ? settings.FyFactor : 1.0;
                            if (Math.Abs(factorFy - 1.0) > 0.001)
                                reportFile.WriteLine("  ضریب fy (0.4 + fy/700): " + factorFy.ToString("F3"));
                            // The length goes in as centimetres rounded to 0.1 (5.25 m as 525),
                            // and the result is used as a depth in centimetres, the first of the
                            // needs.
                            double needDeflection = AllowableDeflection.Compute(Math.Round(len * 100, 1), factor / factorFy, reportFile);

                            // Heights come from the same per-section cache as above. A value of 0
                            // means neither the name nor the model gave one; the beam is then
                            // counted as checked but not compared.
                            int oldHeight = SectionHeight(sap, currentSection, cache);
                            if (oldHeight > 0)
                            {
                                // depth from the deflection table and from the depth rules —
                                // whichever is larger
                                List<DepthRules.Need> needs = new List<DepthRules.Need>();
                                needs.Add(new DepthRules.Need { Cm = needDeflection, Rule = "جدولِ خیز ۹-۱۱-۱", Why = "" });
                                needs.AddRange(rules.For(found));

                                // The largest need governs. OrderByDescending keeps the original
                                // order on ties, so the deflection table, listed first, wins a
                                // tie.
                                DepthRules.Need governing = needs.OrderByDescending(x => x.Cm).First();
                                double needSection = governing.Cm;

                                foreach (var nd in needs)
                                    reportFile.WriteLine("  قید — " + nd.Rule + ": " + nd.Cm + " سانتیمتر"
                                        + (string.IsNullOrEmpty(nd.Why) ? "" : " (" + nd.Why + ")"));

                                reportFile.WriteLine("  ارتفاع فعلی: " + oldHeight + " سانتیمتر");

                                // a warning about the proportions of the joint, where there is one
                                string aspect = rules.JointAspect(found, oldHeight);
                                // The joint-aspect warning is computed from the current height,
                                // not the required one.
                                if (aspect != null) reportFile.WriteLine("  ⚠ نسبتِ ابعادِ اتصال: " + aspect);

                                reportFile.WriteLine("  حداقل ارتفاع لازم: " + needSection + " سانتیمتر (حاکم: " + governing.Rule + ")");

                                if (needSection > oldHeight)
                                {
                                    response.FailedBeams++;

                                    // Without ApplyChanges, a failing beam is recorded with an
                                    // empty new section and height 0. The continue skips the
                                    // separator written at the end of the row, so the separator is
                                    // written here.
                                    if (!settings.ApplyChanges)
                                    {
                                        // changes are not allowed: report only
                                        reportFile.WriteLine("  ❌ مردود: " + oldHeight + " < " + needSection + "  (اصلاح انجام نشد — اجازه داده نشده)");

                                        response.Changes.Add(new BeamChangeInfo
                                        {
                                            UniqueName = uniqueName,
                                            Label = beamBay,
                                            SupportType = supportType,
                                            Governing = governing.Rule,
                                            OldSection = currentSection,
                                            NewSection = "",
                                            BeamLength = len,
                                            AllowableDeflection = needSection,
                                            OldHeight = oldHeight,
                                            NewHeight = 0
                                        });

                                        changes.Add("❌ تیر " + uniqueName + " (لیبل: " + beamBay + ") - " + supportType);
                                        changes.Add("   مقطع: " + currentSection + "  ارتفاع " + oldHeight + " < حداقل لازم " + needSection + " سانتیمتر (حاکم: " + governing.Rule + ")");
                                        changes.Add("");
                                        reportFile.WriteLine("  --------");
                                        continue;
                                    }

                                    reportFile.WriteLine("  نیاز به تغییر سکشن: " + needSection + " > " + oldHeight);

                                    // An empty result means no replacement. The beam then stays
                                    // counted in FailedBeams, with no entry in response.Changes or
                                    // in the returned list.
                                    string newSection = SectionPicker.FindReplacement(
                                        frameSectionNames, currentSection, needSection);

                                    if (newSection.Length > 0)
                                    {
                                        reportFile.WriteLine("  سکشن انتخابی: " + newSection);

                                        // The section assigned is whatever MaterialGuard.Frame
                                        // returns for this beam and the chosen section. A non-zero
                                        // return code is only reported, and FailedBeams keeps the
                                        // beam either way.
                                        int setSectionRetCode = sap.FrameObj.SetSection(
                                            uniqueName,
                                            MaterialGuard.Frame(sap, uniqueName, newSection),
                                            eItemType.Objects,   // matched by UniqueName
                                            0, 0);

                                        if (setSectionRetCode == 0)
                                        {
                                            // Both here and in NewHeight the height is read from
                                            // the name only, so it is 0 when the chosen name
                                            // carries none.
                                            response.ChangedBeams++;
                                            // the new height counts for the depth rules from here on
                                            imported[uniqueName] = NewHeightOf(newSection);
                                            reportFile.WriteLine("  ✅ تغییر موفق: " + currentSection + " → " + newSection);

                                            BeamChangeInfo change = new BeamChangeInfo
                                            {
                                                UniqueName = uniqueName,
                                                Label = beamBay,
                                                SupportType = supportType,
                                                Governing = governing.Rule,
                                                OldSection = currentSection,
                                                NewSection = newSection,
                                                BeamLength = len,
                                                AllowableDeflection = needSection,
                                                OldHeight = oldHeight,
                                                NewHeight = NewHeightOf(newSection)
                                            };
                                            response.Changes.Add(change);

                                            string changeText = "✅ تیر " + uniqueName + " (لیبل: " + beamBay + ") - " + supportType;
                                            changeText += "\n   از: " + currentSection + " → به: " + newSection;
                                            changeText += "\n   حداقل ارتفاع لازم: " + needSection + " سانتیمتر (حاکم: " + governing.Rule + ")";
                                            changeText += "\n   طول تیر: " + len.ToString("0.###") + " متر";
                                            changes.Add(changeText);
                                            changes.Add("");
                                        }
                                        else
                                        {
                                            reportFile.WriteLine("  ❌ خطا در اعمال تغییر! کد خطا: " + setSectionRetCode);
                                        }
                                    }
                                    else
                                    {
                                        reportFile.WriteLine("  ⚠\uFE0F هیچ سکشن مناسبی یافت نشد!");
                                    }
                                }
                                else
                                {
                                    reportFile.WriteLine("  ✅ سکشن مناسب است: " + oldHeight + " ≥ " + needSection);
                                }
                            }
                            else
                            {
                                reportFile.WriteLine("  ⚠\uFE0F ارتفاعِ مقطعِ «" + currentSection + "» خوانده نشد (نه از نام، نه از ابعاد) — مقایسه نشد");
                            }
                        }
                        else
                        {
                            reportFile.WriteLine("  لیبل در فهرست یافت نشد");
                        }
                    }

                    reportFile.WriteLine("  --------");
                }
                catch (Exception ex)
                {
                    // An exception ends only the current row. Counters already raised for that row
                    // stay, and the next row is read.
                    reportFile.WriteLine("  ❌ خطا: " + ex.Message);
                    reportFile.WriteLine("  --------");
                }
            }
        }

        // Empty when no row had a label; the labels are joined with a separator character.
        response.SampleLabels = string.Join("، ", samples.ToArray());
        return changes;
    }
}
