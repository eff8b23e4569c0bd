/*
 * Runs the steel connection design pass against the open ETABS model and packages the results.
 * Settings are read from the form, and the model is analysed if it has no results yet. Steel
 * sections and member forces are then read, and each enabled connection designer (moment, simple
 * shear, gusset, base plate, column splice) fills its own list in one shared summary object. That
 * summary is written to a JSON file and to calculation booklets. It is also turned into result
 * tables and key/value entries on the returned ControlResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// Control entry point that runs the whole connection design in a single Run call.
/// </summary>
public class SteelConnectionsControl : IControl
{
    public ControlResult Run(ControlContext ctx)
    {
        // Read before the try block, so an exception while building the settings is not caught by
        // the handler at the end of Run.
        ConnectionSettings s = ConnectionSettings.FromForm(ctx);

        try
        {
            ctx.Log("🔩 شروع طراحی کامل اتصالات سازه فولادی مطابق مبحث ۱۰ (۱۴۰۲ — بندهای ۱۰-۲-۹، ۱۰-۳-۲-۵، ۱۰-۳-۴ و ۱۰-۳-۷)");
            ctx.Log("📋 اتصال گیردار: " + s.MomentConnType + " | مفصلی: " + s.SimpleConnType + " | پیچ: " + s.BoltGradeShort + " (" + s.BoltDesignMode + ") | الکترود: " + s.ElectrodeShort + " | f'c=" + s.ConcreteFcMPa.ToString("F0") + " MPa");

            cSapModel model = (cSapModel)ctx.Etabs.SapModel;
            // Switches ETABS to newtons, millimetres and Celsius before any reads, so the section
            // and force values that follow come back in those units.
            model.SetPresentUnits(eUnits.N_mm_C);

            // If the model is not locked, it is treated as having no analysis results. The
            // analysis is run first because the force reads below depend on it.
            bool locked = model.GetModelIsLocked();
            if (!locked)
            {
                ctx.Log("🔄 مدل تحلیل نشده است؛ در حال اجرای تحلیل...");
                int ret = model.Analyze.RunAnalysis();
                // A nonzero return from RunAnalysis stops the run with that code in the message,
                // before anything is read or written.
                if (ret != 0)
                    return ControlResult.Failed("خطا در اجرای تحلیل ETABS (کد " + ret + ")");
            }

            string modelFile = "";
            // Any failure to get the model path is swallowed and leaves an empty string. This
            // later disables the model-folder fallback and the mirror copy.
            try { modelFile = model.GetModelFilename(true) ?? ""; } catch { }

            ctx.Log("📐 در حال خواندن مقاطع فولادی، مصالح و پوش نیروهای طراحی از ETABS...");
            // Sections are read with the Ry factor from the settings and keyed by name, so the
            // frame reader and every designer can look them up.
            Dictionary<string, SteelSectionInfo> sections = ModelReader.ReadSections(model, s.RyFactor);
            List<SteelFrameInfo> steels = ModelReader.ReadSteelFramesAndForces(model, sections);

            // With no steel members nothing can be designed, so the run fails before any file is
            // written.
            if (steels.Count == 0)
                return ControlResult.Failed("هیچ عضو فولادی در مدل ETABS یافت نشد.");

            int colCount = steels.Count(m => m.IsColumn);
            int beamCount = steels.Count(m => m.IsBeam);
            int braceCount = steels.Count(m => m.IsBrace);
            ctx.Log("✅ اعضای فولادی خوانده شد: ستون=" + colCount + " | تیر=" + beamCount + " | مهاربند=" + braceCount);

            // Single summary shared by all designers, the JSON writer, the booklets and the tables
            // built below.
            ConnectionDesignSummary designSummary = new ConnectionDesignSummary { ModelFile = modelFile };

            // Each designer runs only when its flag is set and replaces its own list in the
            // summary. The totals further down read the Count of all five lists whatever the flags
            // were.
            if (s.DesignMomentConnections)
            {
                designSummary.MomentConnections = MomentConnectionDesigner.DesignAll(steels, sections, s);
                ctx.Log("🔹 اتصالات گیردار طراحی‌شده: " + designSummary.MomentConnections.Count);
            }

            if (s.DesignSimpleConnections)
            {
                designSummary.SimpleConnections = SimpleConnectionDesigner.DesignAll(steels, sections, s);
                ctx.Log("🔹 اتصالات مفصلی برشی طراحی‌شده: " + designSummary.SimpleConnections.Count);
            }

            if (s.DesignGussetPlates)
            {
                designSummary.GussetPlates = GussetPlateDesigner.DesignAll(steels, sections, s);
                ctx.Log("🔹 ورق‌های اتصال مهاربند (Gusset) طراحی‌شده: " + designSummary.GussetPlates.Count);
            }

            if (s.DesignBasePlates)
            {
                designSummary.BasePlates = BasePlateDesigner.DesignAll(steels, sections, s);
                ctx.Log("🔹 کف‌ستون‌ها و انکربولت‌های طراحی‌شده: " + designSummary.BasePlates.Count);
            }

            if (s.DesignColumnSplices)
            {
                designSummary.ColumnSplices = ColumnSpliceDesigner.DesignAll(steels, sections, s);
                ctx.Log("🔹 وصله ستون‌های طراحی‌شده: " + designSummary.ColumnSplices.Count);
            }

            string outFolder = ctx.OutputFolder;
            // Output folder fallback order is the context folder, then the model's folder, then
            // the system temp path.
            if (string.IsNullOrWhiteSpace(outFolder))
                outFolder = !String.IsNullOrWhiteSpace(modelFile)
                    ? Path.GetDirectoryName(modelFile)
                    : Path.GetTempPath();
            // CreateDirectory is only reached when the chosen folder is missing, so the JSON and
            // booklet writes have a place to go.
            if (!Directory.Exists(outFolder))
                Directory.CreateDirectory(outFolder);

            string designPath = Path.Combine(outFolder, "connections_design.json");
            JsonExporter.WriteDesignJson(designPath, designSummary, s);
            ctx.Log("💾 فایل داده‌های طراحی اتصالات ذخیره شد: " + designPath);

            try
            {
                if (!String.IsNullOrWhiteSpace(modelFile))
                {
                    string modelDir = Path.GetDirectoryName(modelFile);
                    // The copy is made only when the model folder exists and resolves to a
                    // different full path than the output folder, compared case-insensitively.
                    // Otherwise the file would be copied onto itself.
                    if (!String.IsNullOrWhiteSpace(modelDir) && Directory.Exists(modelDir) &&
                        !String.Equals(Path.GetFullPath(modelDir), Path.GetFullPath(outFolder),
                            StringComparison.OrdinalIgnoreCase))
                    {
                        string mirrorPath = Path.Combine(modelDir, "connections_design.json");
                        // Overwrites any earlier copy. A failure here is swallowed by the empty
                        // catch, so the mirror is optional and never fails the run.
                        File.Copy(designPath, mirrorPath, true);
                        ctx.Log("📋 نسخه کمکی کنار فایل مدل ذخیره شد: " + mirrorPath);
                    }
                }
            }
            catch { }

            // Booklets are written to the same output folder as the JSON, and the log line names
            // their fixed file names.
            ConnectionReport.WriteCalculationBooklets(outFolder, s, designSummary);
ctx.Log("📄 دفترچه محاسبات فارسی ذخیره شد: SteelConnections_Report.md / .txt");

            int failed = designSummary.FailedCount;
            int total = designSummary.MomentConnections.Count + designSummary.SimpleConnections.Count +
                        designSummary.GussetPlates.Count + designSummary.BasePlates.Count + designSummary.ColumnSplices.Count;

            // The short success text lists each category's count. The other text reports only the
            // total and how many connections need review.
            string message = failed == 0
                ? $"طراحی {total} اتصال فولادی (گیردار: {designSummary.MomentConnections.Count}، مفصلی: {designSummary.SimpleConnections.Count}، گاست: {designSummary.GussetPlates.Count}، کف‌ستون: {designSummary.BasePlates.Count}، وصله: {designSummary.ColumnSplices.Count}) با موفقیت انجام شد."
                : $"طراحی {total} اتصال فولادی انجام شد ({failed} اتصال نیازمند بازبینی است).";
            // Any failed connection turns the whole result into Failed. Tables and values are
            // still attached to it below.
            ControlResult result = failed == 0 ? ControlResult.Ok(message) : ControlResult.Failed(message);

            if (designSummary.MomentConnections.Count > 0)
            {
                ResultTable table = new ResultTable("اتصالات گیردار (Moment Connections)",
                    new[] { "شناسه", "طبقه", "گره", "تیر", "ستون", "نوع", "Mpr (kN.m)", "Vu (kN)", "جزئیات", "D/C" });
                // Each moment connection row prints Mpr and Vu to one decimal and D/C to two.
                // ConnectionReport formats the detail column.
                foreach (var mc in designSummary.MomentConnections)
                    table.AddRow(mc.Id, mc.Story, mc.JointId, mc.BeamSection, mc.ColumnSection, mc.ConnectionType, mc.MprKnM.ToString("F1"), mc.VuKn.ToString("F1"), ConnectionReport.FormatMomentDetail(mc), mc.DCR.ToString("F2"));
                result.AddTable(table);
            }

            if (designSummary.SimpleConnections.Count > 0)
            {
                ResultTable table = new ResultTable("اتصالات مفصلی برشی (Simple Shear)",
                    new[] { "شناسه", "طبقه", "گره", "تیر", "تکیه‌گاه", "Vu (kN)", "ورق/نبشی", "پیچ", "جوش (mm)", "D/C" });
                foreach (var sc in designSummary.SimpleConnections)
                {
                    // The plate column depends on the connection type. StiffenedSeated shows the
                    // seat plate, bearing length and stiffener, and DoubleAngle shows the angle
                    // section name. Any other type shows height×width×thickness. The int casts
                    // truncate, so 9.6 mm prints as 9.
                    string plate = sc.ConnectionType == "StiffenedSeated"
                        ? $"Seat PL{(int)sc.SeatPlateThicknessMm} N={(int)sc.SeatBearingLengthMm} + Stiff PL{(int)sc.StiffenerThicknessMm}×{(int)sc.StiffenerHeightMm}"
                        : (sc.ConnectionType == "DoubleAngle" ? sc.AngleSection
                           : $"PL{(int)sc.PlateHeightMm}×{(int)sc.PlateWidthMm}×{(int)sc.PlateThicknessMm}");
                    // The bolt column joins count and diameter, so 4 bolts of 20.0 mm print as
                    // 4M20.
                    table.AddRow(sc.Id, sc.Story, sc.JointId, sc.BeamSection, sc.SupportType + " " + sc.SupportSection, sc.VuKn.ToString("F1"), plate, sc.BoltCount + "M" + (int)sc.BoltDiaMm, ((int)sc.WeldSizeMm).ToString(), sc.DCR.ToString("F2"));
                }
                result.AddTable(table);
            }

            if (designSummary.GussetPlates.Count > 0)
            {
                ResultTable table = new ResultTable("اتصالات و ورق‌های مهاربند (Braced Frame Connections)",
                    new[] { "شناسه", "طبقه", "گره", "نوع اتصال", "مهاربند", "Pu (kN)", "ضخامت (mm)", "ابعاد/وصله", "2t (mm)", "D/C" });
                foreach (var gp in designSummary.GussetPlates)
                {
                    // A splice plate summary, when present, replaces the gusset dimensions.
                    // Otherwise width×height is shown, with the stiffener plate added only when
                    // its thickness is above zero.
                    string gdim = !String.IsNullOrEmpty(gp.SplicePlateSummary)
                        ? gp.SplicePlateSummary
                        : $"{(int)gp.GussetWidthMm}×{(int)gp.GussetHeightMm}" + (gp.EbfStiffenerThicknessMm > 0 ? $" + Stiff PL{(int)gp.EbfStiffenerThicknessMm}" : "");
                    // The localized category name is used when it is not null, otherwise the plain
                    // category.
                    table.AddRow(gp.Id, gp.Story, gp.JointId, gp.ConnectionCategoryFa ?? gp.ConnectionCategory, gp.BraceSection, gp.PuDemandKn.ToString("F1"), ((int)gp.GussetThicknessMm).ToString(), gdim, ((int)gp.Clearance2tMm).ToString(), gp.DCR.ToString("F2"));
                }
                result.AddTable(table);
            }

            if (designSummary.BasePlates.Count > 0)
            {
                ResultTable table = new ResultTable("کف‌ستون و انکربولت‌ها (Base Plates)",
                    new[] { "تیپ", "گره", "ستون", "Pu (kN)", "Mu3/Mu2 (kN.m)", "ابعاد ورق (mm)", "انکربولت", "لچکی", "کلید برشی", "D/C" });
                // Base plate rows show Pu with no decimals, both moments on one cell, plate B×N×t
                // and anchors as count, diameter and embedment. Stiffeners and the shear key fall
                // back to a "none" text when absent.
                foreach (var bp in designSummary.BasePlates)
                    table.AddRow(bp.Tag, bp.JointId, bp.ColumnSection, bp.PuCompKn.ToString("F0"), bp.Mu3KnM.ToString("F1") + " / " + bp.Mu2KnM.ToString("F1"),
                        $"{(int)bp.PlateWidthBMm}×{(int)bp.PlateLengthNMm}×{(int)bp.PlateThicknessMm}",
                        $"{bp.AnchorCount}Φ{(int)bp.AnchorDiaMm} L={(int)bp.AnchorEmbedMm}",
                        bp.StiffenerCount > 0 ? $"{bp.StiffenerCount}×PL{(int)bp.StiffenerThicknessMm}" : "ندارد",
                        bp.NeedsShearKey ? "دارد" : "ندارد",
                        bp.DCR.ToString("F2"));
                result.AddTable(table);
            }

            if (designSummary.ColumnSplices.Count > 0)
            {
                ResultTable table = new ResultTable("وصله ستون‌ها (Column Splices)",
                    new[] { "شناسه", "طبقه", "گره", "ستون پایین → بالا", "Tu·Ω0 (kN)", "Vu (kN)", "ورق بال", "ورق پرکننده", "جوش (mm)", "D/C" });
                // Splice rows show the section change from lower to upper column. The filler plate
                // is shown only when its thickness is above zero.
                foreach (var sp in designSummary.ColumnSplices)
                    table.AddRow(sp.Id, sp.Story, sp.JointId, sp.LowerSection + " → " + sp.UpperSection, sp.TuOmegaKn.ToString("F1"), sp.VuKn.ToString("F1"),
                        $"PL{(int)sp.FlangePlateWidthMm}×{(int)sp.FlangePlateLengthMm}×{(int)sp.FlangePlateThicknessMm}",
                        sp.FillerPlateThicknessMm > 0 ? $"PL{(int)sp.FillerPlateThicknessMm}" : "ندارد",
                        ((int)sp.WeldSizeMm).ToString(),
                        sp.DCR.ToString("F2"));
                result.AddTable(table);
            }

            // Named counts and the JSON path are stored on the result under fixed keys, alongside
            // the tables.
            result.Set("MomentConnections", designSummary.MomentConnections.Count);
            result.Set("SimpleConnections", designSummary.SimpleConnections.Count);
            result.Set("GussetPlates", designSummary.GussetPlates.Count);
            result.Set("BasePlates", designSummary.BasePlates.Count);
            result.Set("ColumnSplices", designSummary.ColumnSplices.Count);
            result.Set("FailedConnections", failed);
            result.Set("DesignJsonPath", designPath);

            // The UI report is built last, after all tables and values are on the result, and it
            // receives the JSON path.
            ConnectionReport.BuildUiReport(result, s, designSummary, designPath);
            return result;
        }
        catch (Exception ex)
        {
            // Any exception from analysis, reading, design or file writing is logged, and its
            // message is returned as a failed result instead of propagating.
            ctx.Log("❌ خطا در طراحی اتصالات فولادی: " + ex.Message);
            return ControlResult.Failed("خطا در طراحی اتصالات فولادی: " + ex.Message);
        }
    }
}
