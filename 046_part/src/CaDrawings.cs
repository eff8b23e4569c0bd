/*
 * Reads a concrete building model through the ETABS API and its design summary tables, turns the
 * results into Canadian column, beam, shear wall, coupling beam and foundation schedules, and
 * writes them as five ASCII DXF sheets plus one bilingual HTML package. Run drives a fixed
 * pipeline: project settings from the context, live model data into per-element lists, template
 * rows for any list still empty, detailing that turns required steel areas into bar callouts and
 * spacings, foundation sizing from base reactions, and then bar-weight totals. The element lists
 * and the ProjectMeta instance are the shared state that every later stage reads, so detailing
 * must finish before weights and drawings are built. DxfWriter buffers the entities for one sheet
 * and emits the complete file in Build, while the HTML builder repeats the same data without the
 * row caps the DXF sheets apply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;
using Etabs.Plugins.Ca;

/// <summary>
/// CaDrawings.cs — Canadian Structural EOR drawing and schedule generator
///
/// Generates 5 ASCII DXF sheets + 1 Unified HTML printable schedules
/// </summary>
public class CaDrawings : IControl
{
    /// <summary>
    /// Every number written to DXF, HTML or result tables is formatted with the invariant culture,
    /// so a comma-decimal machine locale cannot turn a coordinate such as 12.5 into "12,5", which
    /// would break the DXF group values and the schedule text.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ──────────────────────────────────────────────────────────────────────────
    // Project & code metadata (populated from ETABS model or user input)
    // ──────────────────────────────────────────────────────────────────────────
    private sealed class ProjectMeta
    {
        /// <summary>
        /// Holds "fr" or "en" as normalized by ResolveLang; Fr is the matching flag that every
        /// sheet builder, the title block and the HTML writer test to choose French or English
        /// strings.
        /// </summary>
        public string Lang;
        public bool Fr;
        public string ProjectName;
        public string ProjectNumber;
        public string EorName;
        public string IssueDate;
        public CaJurisdiction Jurisdiction;
        public ProvincialProfile Profile;
        /// <summary>
        /// Stored trimmed and upper-cased, with "SC3" used when neither the control parameter nor
        /// the shared input supplies a value; it is only printed, never used in a calculation.
        /// </summary>
        public string SeismicCategory;
        public string SfrsName;
        /// <summary>
        /// Non-positive inputs are replaced by 3.5, 1.6 and 1.0. Rd also takes part in the column
        /// hoop spacing rule in AssignColumnDetailing; Ro and IE are only printed on S001, the HTML
        /// header and the result message.
        /// </summary>
        public double Rd, Ro, IE;
        /// <summary>
        /// FcMpa is clamped to 20..80 MPa and FyMpa to 300..500 MPa by BuildProjectMeta. FcMpa is
        /// the fallback strength for any section whose concrete material could not be resolved, and
        /// FyMpa enters the beam minimum-steel formula and the development-length tables.
        /// </summary>
        public double FcMpa, FyMpa;
        public CaExposureClass Exposure;
        /// <summary>
        /// Printed text derived from Exposure: "F-1 / S-1" for F_S, "N" for N, and "C-1 / A-1" for
        /// every other class; it appears in the clear-cover rows for columns, walls and beams.
        /// </summary>
        public string ExposureLabel;
        /// <summary>
        /// Floored at 50 kPa; it is the resistance that sets every footing plan area in
        /// BuildFoundationSchedule and caps the mat bearing demand at 85 percent of it.
        /// </summary>
        public double BearingUlsKpa;
        public double SettlementSlsMm;
        /// <summary>
        /// Gates only the display of the weight summary in the result, on S104 and in the HTML; the
        /// weights themselves are always computed because Run also reports their total.
        /// </summary>
        public bool IncludeBarWeightSummary;
        /// <summary>
        /// Starts as a fixed label and is replaced by the version string returned from the API when
        /// GetVersion succeeds; it prints in the title block and the HTML sheet header.
        /// </summary>
        public string EtabsVersion;
        public string ModelFileName;
        /// <summary>
        /// Starts from the caHeightM input and is overwritten by the summed story heights when the
        /// story table is read, so the S001 height reflects the model whenever stories are
        /// available.
        /// </summary>
        public double TotalHeightM;
    }

    // Storey info parsed from Story Definitions
    private sealed class StoryInfo
    {
        /// <summary>
        /// Story names are matched case-insensitively against the Story column of the design
        /// tables, so they key the height lookups in ExtractColumns and ExtractShearWalls and the
        /// rows of the S101 matrix.
        /// </summary>
        public string Name;
        public double HeightM;    // meters
        public double ElevationM; // meters (top of story)
    }

    // Section & Frame property metadata extracted from ETABS
    private sealed class FrameSectionInfo
    {
        /// <summary>
        /// Built only for sections that answer as rectangles or circles; dimensions come back in
        /// millimetres because ReadFrameSections runs after the present units are switched to N,
        /// mm.
        /// </summary>
        public string Name;
        public bool IsCircular;
        public double WidthMm;  // b or diameter D
        public double DepthMm;  // h (or D for circular)
        public double FcMpa;    // resolved f'c from concrete material
    }

    /// <summary>
    /// One frame object from the model; ReadFrameMetas stores each instance under both its unique
    /// name and a STORY|LABEL key, so design-table rows can be matched by either.
    /// </summary>
    private sealed class FrameMeta
    {
        public string UniqueName;
        public string Label;
        public string Story;
        public string SectionName;
        /// <summary>
        /// Distance between the frame's end points converted to metres; it stays at 4.5 when the
        /// points cannot be read or lie 200 mm or less apart.
        /// </summary>
        public double LengthM;  // length in meters
    }

    // ──────────────────────────────────────────────────────────────────────────
    // Element Design Specifications parsed from ETABS Design Results
    // ──────────────────────────────────────────────────────────────────────────
    private sealed class ColumnCell
    {
        /// <summary>
        /// Taken from the design-table label, then the unique name, then "C" plus the row number;
        /// together with Story it forms the key that merges all design stations of one column into
        /// this single cell.
        /// </summary>
        public string Mark;
        public string Story;
        public string SectionName;
        public bool IsCircular;
        public double WidthMm;  // b or D
        public double DepthMm;  // h or D
        public double FcMpa;    // f'c strength
        /// <summary>
        /// The largest required area over every design row with the same story and mark, never less
        /// than 1 percent of the gross section; AssignColumnDetailing turns it into BarSpec,
        /// BarCount and LongBarCallout.
        /// </summary>
        public double AsReqMm2; // Total required longitudinal steel
        public double AvOverS;  // Shear steel (mm2/m)
        public string LongBarCallout;
        public int BarCount;
        public CaRebarSpec BarSpec;
        public string TieCallout;
        /// <summary>
        /// The end-zone and mid-height hoop spacings set by AssignColumnDetailing; besides the
        /// callout text they are averaged in ComputeAuxiliaryBarWeights to estimate how many ties
        /// fit in LengthM.
        /// </summary>
        public int TieSpacingEndMm;
        public int TieSpacingMidMm;
        /// <summary>
        /// Frame length when it exceeds 1.5 m, otherwise the story height or 3.2 m; it is the bar
        /// length basis for the weight estimate.
        /// </summary>
        public double LengthM; // typical stud height in meters
        /// <summary>
        /// Set to true only for rows created by PopulateFallbackTemplates, distinguishing template
        /// content from values read out of the model.
        /// </summary>
        public bool IsTemplateRow;
    }

    /// <summary>
    /// One beam per story and mark, holding the largest required areas seen across all of its
    /// design stations, with top steel split into left, middle and right zones, plus the callouts
    /// AssignBeamDetailing derives from them.
    /// </summary>
    private sealed class BeamRow
    {
        public string Mark;
        public string Story;
        public string SectionName;
        public double WidthMm;
        public double DepthMm;
        public double FcMpa;
        public double AsTopLeftMm2;
        public double AsTopMidMm2;
        public double AsTopRightMm2;
        /// <summary>
        /// A single bottom area for the whole span, being the largest value found in any
        /// bottom-steel column at any station.
        /// </summary>
        public double AsBotMm2;
        public double AvOverS;
        public double AtOverS; // torsion steel
        public string TopLeftCallout;
        public string TopMidCallout;
        public string TopRightCallout;
        public string BotCallout;
        public string StirrupCallout;
        public string SkinTorsionCallout;
        /// <summary>
        /// One bar size serves all three top zones; TopBarCount is the largest of the three zone
        /// counts and is what the weight estimate multiplies along the full span.
        /// </summary>
        public CaRebarSpec TopBarSpec;
        public int TopBarCount;
        public CaRebarSpec BotBarSpec;
        public int BotBarCount;
        public double LengthM;
        public bool IsTemplateRow;
    }

    /// <summary>
    /// One wall pier per story; thickness, length and horizontal ratio come from the first design
    /// row for that story and pier, while the vertical ratio is raised by later rows.
    /// </summary>
    private sealed class ShearWallRow
    {
        public string Mark; // Pier label
        public string Story;
        public double ThicknessMm; // bw
        public double LengthMm;    // lw
        public double FcMpa;
        /// <summary>
        /// Despite the percent label, ExtractShearWalls stores both ratios as fractions such as
        /// 0.003, after dividing inputs above 0.15 by 100 and raising anything under 0.0025.
        /// </summary>
        public double VerticalRatio; // Curtain rho_v %
        public double HorizontalRatio; // Curtain rho_h %
        public string CurtainCallout;
        public string BoundaryZoneCallout;
        /// <summary>
        /// Bar size and spacing chosen by AssignShearWallDetailing; ComputeAuxiliaryBarWeights uses
        /// them for the curtain weight in both directions on both faces.
        /// </summary>
        public CaRebarSpec DistBarSpec;
        public int DistSpacingMm;
        /// <summary>
        /// Story height, or 3.2 m when the story is not in the story list; it is the vertical bar
        /// length in the weight estimate.
        /// </summary>
        public double HeightM;
        public bool IsTemplateRow;
    }

    /// <summary>
    /// One coupling beam per story and spandrel label; unlike the other rows its callouts are
    /// written directly during extraction, with no separate detailing pass.
    /// </summary>
    private sealed class CouplingBeamRow
    {
        public string Mark; // Spandrel Label
        public string Story;
        public double WidthMm;
        public double DepthMm;
        public double ClearSpanMm;
        /// <summary>
        /// Holds the localized text for diagonal or conventional reinforcement, chosen from the
        /// diagonal steel area and the span-to-depth ratio.
        /// </summary>
        public string ReinfType; // DIAGONAL or CONVENTIONAL
        public string MainRebarCallout;
        public string TransverseCallout;
        public bool IsTemplateRow;
    }

    /// <summary>
    /// One of the four fixed foundation types produced by BuildFoundationSchedule; sizes come from
    /// base reactions and the bearing resistance, not from individual supports in the model.
    /// </summary>
    private sealed class FoundationRow
    {
        public string Mark;
        public string TypeLabel;
        public double LengthMm;
        public double WidthMm;
        public double ThicknessMm;
        public double FactoredLoadKn;
        /// <summary>
        /// Factored load divided by plan area in square metres, rounded to 0.1 kPa; it is shown
        /// only in the HTML foundation table.
        /// </summary>
        public double BearingDemandKpa;
        public string BotRebarCallout;
        public string TopRebarCallout;
        public string Notes;
        /// <summary>
        /// Number of footings of this type counted in the bar weight; zero, as used for the mat,
        /// excludes the row from the weight estimate entirely.
        /// </summary>
        public int EstimatedCount; // multiplier for weight estimates
        /// <summary>
        /// MainBarSpec, MainSpacingMm and HasTopMat exist for the weight estimate: a top mat
        /// doubles the bar count, and both mats are weighed with the main bar size and spacing.
        /// </summary>
        public CaRebarSpec MainBarSpec;
        public int MainSpacingMm;
        public bool HasTopMat;
    }

    /// <summary>
    /// One row per bar size from 10M to 35M, accumulating estimated kilograms for each element
    /// family.
    /// </summary>
    private sealed class BarWeightRow
    {
        public CaRebarSpec Bar;
        public double ColumnsKg;
        public double BeamsKg;
        public double WallsKg;
        public double FoundationsKg;
        /// <summary>
        /// Computed on every read, so the total always matches the four family sums even when they
        /// change after the row is created.
        /// </summary>
        public double TotalKg { get { return ColumnsKg + BeamsKg + WallsKg + FoundationsKg; } }
    }

    // ──────────────────────────────────────────────────────────────────────────
    // DXF Helper (ASCII, AutoCAD R12 Compliant)
    // ──────────────────────────────────────────────────────────────────────────
    private sealed class DxfWriter
    {
        /// <summary>
        /// Entity records appended by the Add methods as alternating group-code and value lines;
        /// Build later wraps them with the header and table sections, so entities can be added in
        /// any order before Build.
        /// </summary>
        private readonly StringBuilder _entities = new StringBuilder();
        /// <summary>
        /// Sheet width and height in millimetres, used for the drawing extents in the header and
        /// for the border and title block geometry.
        /// </summary>
        private readonly double _w;
        private readonly double _h;

        public DxfWriter(double widthMm, double heightMm)
        {
            _w = widthMm;
            _h = heightMm;
        }

        /// <summary>
        /// Writes a LINE entity: group 8 is the layer, 10/20/30 the start point and 11/21/31 the
        /// end point, with Z fixed at zero so every sheet is flat. The "0.###" format drops
        /// trailing zeros, so 12.500 prints as 12.5.
        /// </summary>
        public void AddLine(double x1, double y1, double x2, double y2, string layer)
        {
            _entities.AppendLine("0");
            _entities.AppendLine("LINE");
            _entities.AppendLine("8"); _entities.AppendLine(layer);
            _entities.AppendLine("10"); _entities.AppendLine(x1.ToString("0.###", CaDrawings.Inv));
            _entities.AppendLine("20"); _entities.AppendLine(y1.ToString("0.###", CaDrawings.Inv));
            _entities.AppendLine("30"); _entities.AppendLine("0.0");
            _entities.AppendLine("11"); _entities.AppendLine(x2.ToString("0.###", CaDrawings.Inv));
            _entities.AppendLine("21"); _entities.AppendLine(y2.ToString("0.###", CaDrawings.Inv));
            _entities.AppendLine("31"); _entities.AppendLine("0.0");
        }

        /// <summary>
        /// Draws the rectangle as four separate LINE entities running counter-clockwise from the
        /// lower-left corner (x, y), rather than as a polyline.
        /// </summary>
        public void AddRect(double x, double y, double w, double h, string layer)
        {
            AddLine(x, y, x + w, y, layer);
            AddLine(x + w, y, x + w, y + h, layer);
            AddLine(x + w, y + h, x, y + h, layer);
            AddLine(x, y + h, x, y, layer);
        }

        /// <summary>
        /// Writes a CIRCLE entity with its centre in groups 10/20 and radius in group 40; used for
        /// rebar dots and circular column outlines.
        /// </summary>
        public void AddCircle(double cx, double cy, double r, string layer)
        {
            _entities.AppendLine("0");
            _entities.AppendLine("CIRCLE");
            _entities.AppendLine("8"); _entities.AppendLine(layer);
            _entities.AppendLine("10"); _entities.AppendLine(cx.ToString("0.###", CaDrawings.Inv));
            _entities.AppendLine("20"); _entities.AppendLine(cy.ToString("0.###", CaDrawings.Inv));
            _entities.AppendLine("30"); _entities.AppendLine("0.0");
            _entities.AppendLine("40"); _entities.AppendLine(r.ToString("0.###", CaDrawings.Inv));
        }

        /// <summary>
        /// Text is passed through ToDxfAscii first, and when nothing printable is left the entity
        /// is skipped entirely, so blank table cells add no TEXT records. Group 7 refers to the
        /// STANDARD style that Build defines, and group 40 is the text height in millimetres.
        /// </summary>
        public void AddText(double x, double y, double height, string layer, string text)
        {
            string safe = ToDxfAscii(text);
            if (safe.Length == 0) return;
            _entities.AppendLine("0");
            _entities.AppendLine("TEXT");
            _entities.AppendLine("8"); _entities.AppendLine(layer);
            _entities.AppendLine("7"); _entities.AppendLine("STANDARD");
            _entities.AppendLine("10"); _entities.AppendLine(x.ToString("0.###", CaDrawings.Inv));
            _entities.AppendLine("20"); _entities.AppendLine(y.ToString("0.###", CaDrawings.Inv));
            _entities.AppendLine("30"); _entities.AppendLine("0.0");
            _entities.AppendLine("40"); _entities.AppendLine(height.ToString("0.###", CaDrawings.Inv));
            _entities.AppendLine("1"); _entities.AppendLine(safe);
        }

        /// <summary>
        /// Draws the heading, underlines it 1.5 mm lower across a fixed 370 mm, then moves the
        /// caller's cursor down 8.5 mm through the ref parameter so the next bullet or table starts
        /// below the rule.
        /// </summary>
        public void AddSectionHeading(double x, ref double y, string heading)
        {
            AddText(x, y, 4.0, "S-TITLE", heading);
            AddLine(x, y - 1.5, x + 370, y - 1.5, "S-TITLE");
            y -= 8.5;
        }

        /// <summary>
        /// Indents the text 2 mm, prefixes "- ", and moves the shared cursor down 5.8 mm, so
        /// consecutive bullets stack without the caller tracking positions.
        /// </summary>
        public void AddBullet(double x, ref double y, string line)
        {
            AddText(x + 2.0, y, 2.7, "S-TEXT", "- " + line);
            y -= 5.8;
        }

        /// <summary>
        /// Draws a header row and then data rows downward from topY, each as a bordered rectangle
        /// with vertical separators between cells, and returns the Y coordinate of the lowest drawn
        /// row so callers can continue below it. Text sits 1.8 mm in from the left of each cell and
        /// 2 mm above its bottom edge, truncated to fit the column width.
        /// </summary>
        public double AddTable(double x, double topY, double[] colWidths, string[] headers, List<string[]> rows, double rowH)
        {
            double tableW = colWidths.Sum();
            double curY = topY;
            
            // Draw Header
            AddRect(x, curY - rowH, tableW, rowH, "S-TABL");
            double curX = x;
            for (int i = 0; i < colWidths.Length; i++)
            {
                if (i > 0) AddLine(curX, curY, curX, curY - rowH, "S-TABL");
                AddText(curX + 1.8, curY - rowH + 2.0, 2.6, "S-TITLE", TruncateForWidth(headers[i], colWidths[i], 2.6));
                curX += colWidths[i];
            }
            curY -= rowH;

            // Draw Rows
            for (int r = 0; r < rows.Count; r++)
            {
                // Rows whose bottom edge would fall under 95 mm are dropped together with every
                // later row, which keeps tables above the 68 mm title block that tops out at 83
                // mm. With a 7.2 mm row and the header ending at 547.8, floor((547.8 - 95) / 7.2)
                // = 62 data rows fit.
                if (curY - rowH < 95.0) break; // Stop before margin
                AddRect(x, curY - rowH, tableW, rowH, "S-TABL");
                curX = x;
                string[] row = rows[r];
                for (int i = 0; i < colWidths.Length; i++)
                {
                    if (i > 0) AddLine(curX, curY, curX, curY - rowH, "S-TABL");
                    // A row shorter than the header count leaves its trailing cells blank and null
                    // entries print as blank; entries beyond the column count are never read.
                    string cell = i < row.Length ? (row[i] ?? "") : "";
                    AddText(curX + 1.8, curY - rowH + 2.0, 2.4, "S-TEXT", TruncateForWidth(cell, colWidths[i], 2.4));
                    curX += colWidths[i];
                }
                curY -= rowH;
            }
            return curY;
        }

        /// <summary>
        /// Draws the outer sheet edge, an inner frame with a 15 mm margin, lettered grid ticks
        /// along the top, and a 68 mm high title block across the bottom split into disclaimer,
        /// project data, seal box and sheet number zones.
        /// </summary>
        public void AddTitleBlock(ProjectMeta meta, string sheetNo, string sheetTitle)
        {
            AddRect(0, 0, _w, _h, "S-GRID");
            AddRect(15, 15, _w - 30, _h - 30, "S-TITLE");

            // Ticks start at 100 mm and repeat every 150 mm while below width minus 50; the letter
            // comes from i / 150, so 100 gives A, 250 gives B, and an 841 mm sheet gets A to E at
            // 100, 250, 400, 550 and 700.
            for (int i = 100; i < (int)(_w - 50); i += 150)
            {
                AddLine(i, _h - 15, i, _h - 8, "S-GRID");
                AddText(i + 2, _h - 13, 2.5, "S-GRID", ((char)(65 + (i / 150))).ToString());
            }

            double tbX = 15.0;
            double tbY = 15.0;
            double tbW = _w - 30.0;
            double tbH = 68.0;
            AddRect(tbX, tbY, tbW, tbH, "S-TITLE");

            // Zone boundaries sit 340, 230 and 140 mm apart from the frame's left edge; on an 841
            // mm sheet the last boundary lands at 725, leaving about 101 mm for the sheet number
            // before the frame edge at 826.
            double col1 = tbX + 340.0;
            double col2 = col1 + 230.0;
            double col3 = col2 + 140.0;
            AddLine(col1, tbY, col1, tbY + tbH, "S-TITLE");
            AddLine(col2, tbY, col2, tbY + tbH, "S-TITLE");
            AddLine(col3, tbY, col3, tbY + tbH, "S-TITLE");

            // The disclaimer, code and model lines are stacked at fixed heights inside the
            // leftmost zone; the code line reads the localized code name from the provincial
            // profile.
            AddText(tbX + 4.0, tbY + 58.0, 3.0, "S-TITLE", meta.Fr ? "AVERTISSEMENT LEGAL / PORTEE DES PLANS" : "LEGAL DISCLAIMER / EOR DRAWING SCOPE");
            AddText(tbX + 4.0, tbY + 48.0, 2.3, "S-TEXT", meta.Fr ? "Plans de structure (CNB 2020 + CSA A23.3-19) - NON des plans de pose RSIC." : "EOR Structural Drawings (NBCC 2020 + CSA A23.3-19) - NOT RSIC placing drawings.");
            AddText(tbX + 4.0, tbY + 40.0, 2.3, "S-TEXT", meta.Fr ? "Doit etre verifie et scelle par un ingenieur responsable (Ing. / P.Eng.)." : "Must be independently verified and sealed by a licensed P.Eng. / Ing.");
            AddText(tbX + 4.0, tbY + 30.0, 2.3, "S-TEXT", meta.Fr ? "Code : " + meta.Profile.CodeNameFr + " | Cat. " + meta.SeismicCategory : "Code: " + meta.Profile.CodeNameEn + " | Cat. " + meta.SeismicCategory);
            AddText(tbX + 4.0, tbY + 20.0, 2.2, "S-TEXT", "Model: " + meta.ModelFileName + " (" + meta.EtabsVersion + ")");

            // The project name, sheet title and EOR name are truncated so they stay inside the 230
            // mm project zone, with the EOR line allowed a shorter 190 mm.
            AddText(col1 + 4.0, tbY + 58.0, 3.4, "S-TITLE", TruncateForWidth(meta.ProjectName, 222.0, 3.4));
            AddText(col1 + 4.0, tbY + 46.0, 2.8, "S-TEXT", TruncateForWidth(sheetTitle, 222.0, 2.8));
            AddText(col1 + 4.0, tbY + 34.0, 2.4, "S-TEXT", (meta.Fr ? "Projet # : " : "Project #: ") + meta.ProjectNumber);
            AddText(col1 + 4.0, tbY + 24.0, 2.4, "S-TEXT", (meta.Fr ? "Date : " : "Date: ") + meta.IssueDate + " | Rev. 0");
            AddText(col1 + 4.0, tbY + 14.0, 2.4, "S-TEXT", "EOR: " + TruncateForWidth(meta.EorName, 190.0, 2.4));

            AddText(col2 + 8.0, tbY + 58.0, 2.8, "S-TITLE", meta.Fr ? "SCEAU ING. / P.ENG." : "P.ENG. / ING. SEAL");
            AddRect(col2 + 12.0, tbY + 8.0, 116.0, 44.0, "S-GRID");
            AddText(col2 + 22.0, tbY + 28.0, 2.3, "S-GRID", meta.Fr ? "ESPACE POUR SCEAU" : "SEAL & SIGNATURE");

            AddText(col3 + 12.0, tbY + 54.0, 2.8, "S-TEXT", meta.Fr ? "PLAN NO." : "SHEET NO.");
            // The sheet number is drawn with 12 mm text, much larger than any other entity, so it
            // reads first in the corner zone.
            AddText(col3 + 14.0, tbY + 26.0, 12.0, "S-TITLE", sheetNo);
        }

        /// <summary>
        /// Emits the complete DXF text: HEADER with $ACADVER AC1009 (the R12 format), $MEASUREMENT
        /// 1 for metric and extents from the origin to the sheet size, then TABLES defining line
        /// types, layers and the text style, then the buffered ENTITIES and EOF. Every layer or
        /// style name used by an entity must be defined here.
        /// </summary>
        public string Build()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("0"); sb.AppendLine("SECTION");
            sb.AppendLine("2"); sb.AppendLine("HEADER");
            sb.AppendLine("9"); sb.AppendLine("$ACADVER");
            sb.AppendLine("1"); sb.AppendLine("AC1009");
            sb.AppendLine("9"); sb.AppendLine("$MEASUREMENT");
            sb.AppendLine("70"); sb.AppendLine("1");
            sb.AppendLine("9"); sb.AppendLine("$EXTMIN");
            sb.AppendLine("10"); sb.AppendLine("0.0");
            sb.AppendLine("20"); sb.AppendLine("0.0");
            sb.AppendLine("30"); sb.AppendLine("0.0");
            sb.AppendLine("9"); sb.AppendLine("$EXTMAX");
            sb.AppendLine("10"); sb.AppendLine(_w.ToString("0.0", CaDrawings.Inv));
            sb.AppendLine("20"); sb.AppendLine(_h.ToString("0.0", CaDrawings.Inv));
            sb.AppendLine("30"); sb.AppendLine("0.0");
            sb.AppendLine("0"); sb.AppendLine("ENDSEC");

            sb.AppendLine("0"); sb.AppendLine("SECTION");
            sb.AppendLine("2"); sb.AppendLine("TABLES");
            sb.AppendLine("0"); sb.AppendLine("TABLE");
            sb.AppendLine("2"); sb.AppendLine("LTYPE");
            // The count in group 70 matches the entries that follow: two line types here, five
            // layers and one style below; adding an entry means raising the matching count.
            sb.AppendLine("70"); sb.AppendLine("2");
            AppendLType(sb, "CONTINUOUS", "Solid line", 0, 0.0);
            AppendLType(sb, "DASHED", "Dashed __ __ __", 2, 12.0);
            sb.AppendLine("0"); sb.AppendLine("ENDTAB");

            sb.AppendLine("0"); sb.AppendLine("TABLE");
            sb.AppendLine("2"); sb.AppendLine("LAYER");
            sb.AppendLine("70"); sb.AppendLine("5");
            // S-GRID is the only layer drawn with the DASHED line type; the numbers passed are
            // colour index values for each layer.
            AppendLayer(sb, "S-GRID", 8, "DASHED");
            AppendLayer(sb, "S-TEXT", 7, "CONTINUOUS");
            AppendLayer(sb, "S-TABL", 3, "CONTINUOUS");
            AppendLayer(sb, "S-TITLE", 5, "CONTINUOUS");
            AppendLayer(sb, "S-REBAR", 1, "CONTINUOUS");
            sb.AppendLine("0"); sb.AppendLine("ENDTAB");

            sb.AppendLine("0"); sb.AppendLine("TABLE");
            sb.AppendLine("2"); sb.AppendLine("STYLE");
            sb.AppendLine("70"); sb.AppendLine("1");
            sb.AppendLine("0"); sb.AppendLine("STYLE");
            sb.AppendLine("2"); sb.AppendLine("STANDARD");
            sb.AppendLine("70"); sb.AppendLine("0");
            sb.AppendLine("40"); sb.AppendLine("0.0");
            sb.AppendLine("41"); sb.AppendLine("1.0");
            sb.AppendLine("50"); sb.AppendLine("0.0");
            sb.AppendLine("71"); sb.AppendLine("0");
            sb.AppendLine("42"); sb.AppendLine("2.5");
            // The style's fixed height in group 40 is zero, so each TEXT entity's own group 40
            // height applies; group 42 is the last height used and group 3 names the font file.
            sb.AppendLine("3"); sb.AppendLine("txt.shx");
            sb.AppendLine("4"); sb.AppendLine("");
            sb.AppendLine("0"); sb.AppendLine("ENDTAB");
            sb.AppendLine("0"); sb.AppendLine("ENDSEC");

            sb.AppendLine("0"); sb.AppendLine("SECTION");
            sb.AppendLine("2"); sb.AppendLine("ENTITIES");
            sb.Append(_entities.ToString());
            sb.AppendLine("0"); sb.AppendLine("ENDSEC");
            sb.AppendLine("0"); sb.AppendLine("EOF");

            return sb.ToString();
        }

        /// <summary>
        /// Writes one LTYPE record: group 72 carries 65, the 'A' alignment code, group 73 the dash
        /// count and group 40 the total pattern length. For the dashed type, two group 49 entries
        /// give an 8 mm dash and a 4 mm gap, where negative means gap, summing to the 12 mm pattern
        /// length.
        /// </summary>
        private static void AppendLType(StringBuilder sb, string name, string desc, int dashCount, double patternLen)
        {
            sb.AppendLine("0"); sb.AppendLine("LTYPE");
            sb.AppendLine("2"); sb.AppendLine(name);
            sb.AppendLine("70"); sb.AppendLine("0");
            sb.AppendLine("3"); sb.AppendLine(desc);
            sb.AppendLine("72"); sb.AppendLine("65");
            sb.AppendLine("73"); sb.AppendLine(dashCount.ToString(CaDrawings.Inv));
            sb.AppendLine("40"); sb.AppendLine(patternLen.ToString("0.0", CaDrawings.Inv));
            if (dashCount == 2)
            {
                sb.AppendLine("49"); sb.AppendLine("8.0");
                sb.AppendLine("49"); sb.AppendLine("-4.0");
            }
        }

        /// <summary>
        /// Writes one LAYER record with flags 0, the colour index in group 62 and the line type
        /// name in group 6, which must already exist in the LTYPE table.
        /// </summary>
        private static void AppendLayer(StringBuilder sb, string name, int color, string ltype)
        {
            sb.AppendLine("0"); sb.AppendLine("LAYER");
            sb.AppendLine("2"); sb.AppendLine(name);
            sb.AppendLine("70"); sb.AppendLine("0");
            sb.AppendLine("62"); sb.AppendLine(color.ToString(CaDrawings.Inv));
            sb.AppendLine("6"); sb.AppendLine(ltype);
        }

        /// <summary>
        /// Estimates each character as 0.68 times the text height, reserves 3 mm of padding and
        /// keeps at least four characters. For a 65 mm column at 2.4 mm text, (65 - 3) / 1.632
        /// gives 37 characters, so a 40-character value becomes its first 35 characters followed by
        /// "..".
        /// </summary>
        private static string TruncateForWidth(string s, double colWidthMm, double textHeightMm)
        {
            string safe = ToDxfAscii(s);
            int maxCharsPerLine = Math.Max(4, (int)Math.Floor((colWidthMm - 3.0) / (textHeightMm * 0.68)));
            if (safe.Length <= maxCharsPerLine) return safe;
            return safe.Substring(0, Math.Max(1, maxCharsPerLine - 2)) + "..";
        }

        /// <summary>
        /// Keeps printable ASCII from code 32 to 126, folds the French accented letters and a few
        /// symbols to ASCII look-alikes, turns any other character into a space, and trims the
        /// result; this is why WriteAsciiFile can save the sheets as plain ASCII without losing
        /// letters.
        /// </summary>
        private static string ToDxfAscii(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char cur = s[i];
                if (cur >= 32 && cur <= 126)
                {
                    sb.Append(cur);
                }
                else
                {
                    switch (cur)
                    {
                        case 'è': case 'é': case 'ê': case 'ë': sb.Append('e'); break;
                        case 'È': case 'É': case 'Ê': case 'Ë': sb.Append('E'); break;
                        case 'à': case 'â': case 'ä': sb.Append('a'); break;
                        case 'À': case 'Â': case 'Ä': sb.Append('A'); break;
                        case 'ç': sb.Append('c'); break;
                        case 'Ç': sb.Append('C'); break;
                        case 'ô': case 'ö': sb.Append('o'); break;
                        case 'Ô': case 'Ö': sb.Append('O'); break;
                        case 'ù': case 'û': case 'ü': sb.Append('u'); break;
                        case 'Ù': case 'Û': case 'Ü': sb.Append('U'); break;
                        case 'î': case 'ï': sb.Append('i'); break;
                        case 'Î': case 'Ï': sb.Append('I'); break;
                        case '×': sb.Append('x'); break;
                        case '°': sb.Append(" deg"); break;
                        case '–': case '—': sb.Append('-'); break;
                        case '‘': case '’': sb.Append('\''); break;
                        case '≤': sb.Append("<="); break;
                        case '≥': sb.Append(">="); break;
                        // Unlisted characters become a space instead of being dropped, so
                        // neighbouring words stay separated; leading or trailing spaces produced
                        // this way are removed by the final Trim.
                        default: sb.Append(' '); break;
                    }
                }
            }
            return sb.ToString().Trim();
        }
    }

    // ══════════════════════════════════════════════════════════════════════════
    // Main Execution
    // ══════════════════════════════════════════════════════════════════════════
    public ControlResult Run(ControlContext ctx)
    {
        // The language is resolved before the try block so that the failure message in the catch
        // can also be localized.
        string lang = ResolveLang(ctx);
        bool isFr = CaText.IsFrench(lang);

        // Any exception from any stage returns a Failed result carrying its message; files already
        // written before the failure remain in the output folder.
        try
        {
            // 1. Gather project metadata and code profile
            ProjectMeta meta = BuildProjectMeta(ctx, lang);

            // 2. Resolve output directory
            string outDir = ResolveOutputDirectory(ctx);
            // Creating an existing folder is not an error, so reruns into a fixed OutputFolder
            // reuse it and overwrite the same file names.
            Directory.CreateDirectory(outDir);

            // 3. Initialize live data structures
            List<StoryInfo> stories = new List<StoryInfo>();
            List<ColumnCell> columns = new List<ColumnCell>();
            List<BeamRow> beams = new List<BeamRow>();
            List<ShearWallRow> walls = new List<ShearWallRow>();
            List<CouplingBeamRow> couplingBeams = new List<CouplingBeamRow>();
            List<FoundationRow> foundations = new List<FoundationRow>();

            // These counters record how many rows came from the live design tables; they are
            // captured before template rows are added, so they can be lower than the final list
            // counts reported in the result message.
            int liveColCount = 0, liveBeamCount = 0, liveWallCount = 0, liveSpandrelCount = 0;
            // Largest absolute vertical and horizontal base reactions in kN, left at zero when no
            // reaction table is available; BuildFoundationSchedule treats values of 100 kN or less
            // as missing and switches to template loads.
            double maxBaseFzKn = 0.0, maxBaseShearKn = 0.0;

            // 4. Read all data from open ETABS instance
            ReadLiveEtabsData(ctx, meta, stories, columns, beams, walls, couplingBeams,
                out liveColCount, out liveBeamCount, out liveWallCount, out liveSpandrelCount,
                out maxBaseFzKn, out maxBaseShearKn);

            // 5. Build geotechnical / foundation schedule template using live base reactions
            BuildFoundationSchedule(meta, columns, walls, maxBaseFzKn, maxBaseShearKn, foundations);

            // 6. Compute auxiliary rebar weight estimates
            List<BarWeightRow> barWeights = ComputeAuxiliaryBarWeights(columns, beams, walls, foundations);
            // Sums every bar size row across all four element families; the same total is printed
            // in the result message and stored under caEstRebarKg.
            double totalWeightKg = 0.0;
            barWeights.ForEach(w => totalWeightKg += w.TotalKg);

            // 7. Generate DXF schedule sheets & HTML package
            string s001Path = Path.Combine(outDir, "S001-General-Notes.dxf");
            // File names are fixed, so a run into the same folder replaces the previous sheets
            // rather than adding new ones.
            string s101Path = Path.Combine(outDir, "S101-Column-Schedule.dxf");
            string s102Path = Path.Combine(outDir, "S102-Beam-Schedule.dxf");
            string s103Path = Path.Combine(outDir, "S103-ShearWall-Schedule.dxf");
            string s104Path = Path.Combine(outDir, "S104-Foundation-Schedule.dxf");
            string htmlPath = Path.Combine(outDir, "CA-Structural-Schedules.html");

            // DXF sheets
            WriteAsciiFile(s001Path, BuildS001GeneralNotesDxf(meta, stories));
            // Sheets are written in order S001 to S104; each builder receives only the lists it
            // prints, and S104 also receives the weight rows.
            WriteAsciiFile(s101Path, BuildS101ColumnScheduleDxf(meta, stories, columns));
            WriteAsciiFile(s102Path, BuildS102BeamScheduleDxf(meta, beams));
            WriteAsciiFile(s103Path, BuildS103ShearWallScheduleDxf(meta, walls, couplingBeams));
            WriteAsciiFile(s104Path, BuildS104FoundationScheduleDxf(meta, foundations, barWeights));

            // HTML package (UTF-8 without BOM)
            string htmlContent = BuildUnifiedHtmlPackage(meta, stories, columns, beams, walls, couplingBeams, foundations, barWeights);
            // The HTML is written as UTF-8 without a byte-order mark because it contains accented
            // French text and the page declares charset utf-8 in its head.
            File.WriteAllText(htmlPath, htmlContent, new UTF8Encoding(false));

            ctx.Log(CaText.T(lang,
                "Generated 5 ASCII DXF sheets (S001-S104) and CA-Structural-Schedules.html in: " + outDir,
                "5 plans DXF ASCII (S001-S104) et CA-Structural-Schedules.html generes dans : " + outDir));

            // UI Summary Display
            ResultTable sumTable = new ResultTable(
                CaText.T(lang, "Generated Canadian EOR Structural Drawings & Schedules", "Plans de structure et bordereaux canadiens generes"),
                new string[]
                {
                    CaText.T(lang, "Sheet / Deliverable", "Plan / Livrable"),
                    CaText.T(lang, "File", "Fichier"),
                    CaText.T(lang, "Content Summary", "Resume du contenu"),
                    CaText.T(lang, "Size (KB)", "Taille (Ko)")
                });

            // Summary rows are added after all files are written so that AddFileRow can read each
            // file's size from disk.
            AddFileRow(sumTable, "S001", s001Path, CaText.T(lang, "General Notes, Codes, Exposure/Cover (A23.1), Lap/Dev Lengths (A23.3 Ch. 12), P.Eng. Seal", "Notes generales, codes, enrobage (A23.1), chevauchements (A23.3 Ch. 12), sceau Ing."));
            AddFileRow(sumTable, "S101", s101Path, string.Format(Inv, "{0} {1}", columns.Count, CaText.T(lang, "column schedule entries (Mark x Story matrix + mini sections)", "entrees au bordereau des poteaux (matrice Repere x Etage)")));
            AddFileRow(sumTable, "S102", s102Path, string.Format(Inv, "{0} {1}", beams.Count, CaText.T(lang, "beam schedule entries (Top L/M/R, Bot, Stirrups, Skin h > 750 mm)", "entrees au bordereau des poutres (Sup G/C/D, Inf, Etriers, Peau h > 750 mm)")));
            AddFileRow(sumTable, "S103", s103Path, string.Format(Inv, "{0} {1}, {2} {3}", walls.Count, CaText.T(lang, "shear wall piers", "murs de cisaillement"), couplingBeams.Count, CaText.T(lang, "coupling beams", "linteaux de couplage")));
            AddFileRow(sumTable, "S104", s104Path, string.Format(Inv, "{0} {1}", foundations.Count, CaText.T(lang, "foundation types + auxiliary bar weight summary", "types de fondations + sommaire auxiliaire des masses")));
            AddFileRow(sumTable, "HTML", htmlPath, CaText.T(lang, "Unified printable bilingual schedule package (all sheets)", "Cahier unifie imprimable des bordereaux (tous les plans)"));

            // Tables preview
            ResultTable colTable = new ResultTable(
                CaText.T(lang, "S101 — Column Schedule Preview", "S101 — Apercu du bordereau des poteaux"),
                new string[]
                {
                    CaText.T(lang, "Mark", "Repere"),
                    CaText.Story(lang),
                    "b x h (mm)",
                    "f'c (MPa)",
                    CaText.T(lang, "Longitudinal Bars", "Armature longitudinale"),
                    CaText.T(lang, "Ties / Hoops (Cl. 21)", "Cadres / Frette (Art. 21)")
                });
            // Result previews show the first 25 columns and beams, the first 20 walls and all
            // foundations; the DXF sheets and HTML carry their own limits or full lists.
            foreach (var col in columns.Take(25))
            {
                colTable.AddRow(new object[] { col.Mark, col.Story, FormatDim(col.IsCircular, col.WidthMm, col.DepthMm), col.FcMpa.ToString("0", Inv), col.LongBarCallout, col.TieCallout });
            }

            ResultTable beamTable = new ResultTable(
                CaText.T(lang, "S102 — Beam Schedule Preview", "S102 — Apercu du bordereau des poutres"),
                new string[]
                {
                    CaText.T(lang, "Mark", "Repere"),
                    CaText.Story(lang),
                    "b x h (mm)",
                    CaText.T(lang, "Top (L / M / R)", "Sup. (G / C / D)"),
                    CaText.T(lang, "Bottom", "Inf."),
                    CaText.T(lang, "Stirrups", "Etriers"),
                    CaText.T(lang, "Skin / Torsion", "Peau / Torsion")
                });
            foreach (var b in beams.Take(25))
            {
                beamTable.AddRow(new object[] { b.Mark, b.Story, string.Format(Inv, "{0:0}x{1:0}", b.WidthMm, b.DepthMm), b.TopLeftCallout + " / " + b.TopMidCallout + " / " + b.TopRightCallout, b.BotCallout, b.StirrupCallout, b.SkinTorsionCallout });
            }

            ResultTable wallTable = new ResultTable(
                CaText.T(lang, "S103 — Shear Wall Schedule Preview", "S103 — Apercu des murs de cisaillement"),
                new string[]
                {
                    CaText.T(lang, "Pier Mark", "Repere"),
                    CaText.Story(lang),
                    "bw x lw (mm)",
                    "f'c (MPa)",
                    CaText.T(lang, "Distributed Curtains", "Nappes reparties"),
                    CaText.T(lang, "Boundary Zone (Cl. 21.5.7)", "Zone de rive (Art. 21.5.7)")
                });
            foreach (var w in walls.Take(20))
            {
                wallTable.AddRow(new object[] { w.Mark, w.Story, string.Format(Inv, "{0:0}x{1:0}", w.ThicknessMm, w.LengthMm), w.FcMpa.ToString("0", Inv), w.CurtainCallout, w.BoundaryZoneCallout });
            }

            ResultTable fdTable = new ResultTable(
                CaText.T(lang, "S104 — Foundation Schedule Preview", "S104 — Apercu des fondations"),
                new string[]
                {
                    CaText.T(lang, "Mark", "Repere"),
                    CaText.T(lang, "Type", "Type"),
                    "L x W x T (mm)",
                    "Pf (kN)",
                    CaText.T(lang, "Bottom Rebar", "Armature inf."),
                    CaText.T(lang, "Top Rebar", "Armature sup.")
                });
            foreach (var f in foundations)
            {
                fdTable.AddRow(new object[] { f.Mark, f.TypeLabel, string.Format(Inv, "{0:0}x{1:0}x{2:0}", f.LengthMm, f.WidthMm, f.ThicknessMm), f.FactoredLoadKn.ToString("0", Inv), f.BotRebarCallout, f.TopRebarCallout });
            }

            // Counts in this message come from the final lists, so template rows added by
            // PopulateFallbackTemplates are included in them.
            ControlResult finalRes = ControlResult.Ok(CaText.T(lang,
                string.Format(Inv, "Generated 5 Canadian EOR DXF sheets (S001-S104) + HTML schedule package in {0} ({1} cols, {2} beams, {3} walls, {4} footings; est. rebar {5:N0} kg).", outDir, columns.Count, beams.Count, walls.Count, foundations.Count, totalWeightKg),
                string.Format(Inv, "5 plans DXF canadiens (S001-S104) + cahier HTML generes dans {0} ({1} poteaux, {2} poutres, {3} murs, {4} semelles; masse approx. {5:N0} kg).", outDir, columns.Count, beams.Count, walls.Count, foundations.Count, totalWeightKg)));

            finalRes.AddTable(sumTable);
            finalRes.AddTable(colTable);
            finalRes.AddTable(beamTable);
            finalRes.AddTable(wallTable);
            finalRes.AddTable(fdTable);

            // The weight table is added only when the flag is on; its totals row sums each family
            // column again while the grand total reuses totalWeightKg.
            if (meta.IncludeBarWeightSummary)
            {
                ResultTable statsTable = new ResultTable(
                    CaText.T(lang, "Auxiliary Bar Weight Estimate (kg — NOT RSIC Placing Drawings)", "Estimation auxiliaire de masse d'armature (kg — NON plans de pose RSIC)"),
                    new string[]
                    {
                        CaText.T(lang, "Bar", "Barre"),
                        "kg/m",
                        CaText.Column(lang) + " (kg)",
                        CaText.Beam(lang) + " (kg)",
                        CaText.ShearWall(lang) + " (kg)",
                        CaText.Foundation(lang) + " (kg)",
                        CaText.T(lang, "Total (kg)", "Total (kg)")
                    });
                foreach (var bw in barWeights)
                {
                    statsTable.AddRow(new object[] { bw.Bar.Designation, bw.Bar.MassKgPerM.ToString("0.000", Inv), bw.ColumnsKg.ToString("0.0", Inv), bw.BeamsKg.ToString("0.0", Inv), bw.WallsKg.ToString("0.0", Inv), bw.FoundationsKg.ToString("0.0", Inv), bw.TotalKg.ToString("0.0", Inv) });
                }
                statsTable.AddRow(new object[] { CaText.T(lang, "TOTAL", "TOTAL"), "-", barWeights.Sum(x => x.ColumnsKg).ToString("0.0", Inv), barWeights.Sum(x => x.BeamsKg).ToString("0.0", Inv), barWeights.Sum(x => x.WallsKg).ToString("0.0", Inv), barWeights.Sum(x => x.FoundationsKg).ToString("0.0", Inv), totalWeightKg.ToString("0.0", Inv) });
                finalRes.AddTable(statsTable);
            }

            finalRes.AddMessage(CaText.T(lang, "Governing Code: " + meta.Profile.CodeNameEn + " + CSA A23.3-19 + CSA A23.1 + CSA G30.18 | Seismic Category: " + meta.SeismicCategory + " | SFRS: " + meta.SfrsName + string.Format(Inv, " (Rd={0:0.0}, Ro={1:0.0})", meta.Rd, meta.Ro),
                "Code applicable : " + meta.Profile.CodeNameFr + " + CSA A23.3-19 + CSA A23.1 + CSA G30.18 | Categorie sismique : " + meta.SeismicCategory + " | SFRS : " + meta.SfrsName + string.Format(Inv, " (Rd={0:0.0}, Ro={1:0.0})", meta.Rd, meta.Ro)));

            // Unlike the summary message, this one reports the live counters, so a model with no
            // design tables shows zero rows even though template rows were drawn.
            finalRes.AddMessage(CaText.T(lang,
                string.Format(Inv, "ETABS 22 live data read: {0} stories, {1} column rows, {2} beam rows, {3} pier rows, {4} spandrel rows.", stories.Count, liveColCount, liveBeamCount, liveWallCount, liveSpandrelCount),
                string.Format(Inv, "Donnees ETABS 22 lues : {0} etages, {1} poteaux, {2} poutres, {3} murs, {4} linteaux.", stories.Count, liveColCount, liveBeamCount, liveWallCount, liveSpandrelCount)));

            finalRes.AddMessage(GetDisclaimerText(lang));
            // Output values stored for later steps: the output folder, the HTML path, the fixed
            // sheet count and the estimated weight rounded to 0.1 kg.
            finalRes.Set("caDrawingsDir", outDir);
            finalRes.Set("caDrawingsHtml", htmlPath);
            finalRes.Set("caDrawingsSheetCount", 5);
            finalRes.Set("caEstRebarKg", Math.Round(totalWeightKg, 1));

            return finalRes;
        }
        catch (Exception ex)
        {
            return ControlResult.Failed(CaText.T(lang, "Error generating Canadian structural drawings: " + ex.Message, "Erreur lors de la generation des plans de structure canadiens : " + ex.Message));
        }
    }

    // ══════════════════════════════════════════════════════════════════════════
    // Utilities: Metadata, Outputs, and ETABS API parsing
    // ══════════════════════════════════════════════════════════════════════════

    private static string ResolveLang(ControlContext ctx)
    {
        // The control parameter wins; when it is blank the shared "lang" input is used, defaulting
        // to English, and any value CaText does not recognize as French becomes "en".
        string lang = ctx.GetText("lang", "");
        if (string.IsNullOrWhiteSpace(lang)) lang = ctx.InputText("lang", "en");
        return CaText.IsFrench(lang) ? "fr" : "en";
    }

    /// <summary>
    /// Collects all sheet settings through a fallback chain for each value: the control parameter,
    /// then a shared input from earlier steps, then a fixed default, followed by clamping numeric
    /// values to working ranges.
    /// </summary>
    private static ProjectMeta BuildProjectMeta(ControlContext ctx, string lang)
    {
        bool isFr = CaText.IsFrench(lang);

        // A blank value or one starting with "Auto" defers to the caProvince input and then to
        // "National"; the parsed jurisdiction selects the provincial profile whose code names
        // print on every sheet.
        string provStr = ctx.GetText("Province", "Auto (from memory)");
        if (string.IsNullOrWhiteSpace(provStr) || provStr.StartsWith("Auto", StringComparison.OrdinalIgnoreCase))
        {
            provStr = ctx.InputText("caProvince", "National");
        }
        CaJurisdiction jurisdiction = ProvincialProfile.Parse(provStr);
        ProvincialProfile profile = ProvincialProfile.Get(jurisdiction);

        string sc = ctx.GetText("SeismicCategory", "Auto (from memory)");
        if (string.IsNullOrWhiteSpace(sc) || sc.StartsWith("Auto", StringComparison.OrdinalIgnoreCase))
        {
            sc = ctx.InputText("caSC", "SC3");
        }
        // Guards the case where the shared input itself returns blank text, so SeismicCategory is
        // never empty.
        if (string.IsNullOrWhiteSpace(sc)) sc = "SC3";

        string sfrs = ctx.InputText("caSfrs", "");
        if (string.IsNullOrWhiteSpace(sfrs)) sfrs = isFr ? "Murs de cisaillement ductiles / Cadres rigides" : "Ductile Shear Walls / Moment Frames";

        double rd = ctx.InputNumber("caRd", 3.5);
        double ro = ctx.InputNumber("caRo", 1.6);
        double ie = ctx.InputNumber("caIE", 1.0);
        // Zero or negative seismic factors, which the inputs can return when unset, are replaced
        // by their defaults.
        if (rd <= 0) rd = 3.5;
        if (ro <= 0) ro = 1.6;
        if (ie <= 0) ie = 1.0;

        // An explicit positive caFcMpa input takes priority over the control parameter, which
        // defaults to 35 MPa; the result is clamped, so 90 becomes 80 and 15 becomes 20. Steel
        // strength follows the same pattern with a 400 MPa default and a 300..500 clamp.
        double fc = ctx.InputNumber("caFcMpa", 0.0);
        if (fc <= 0) fc = ctx.GetNumber("FcMpa", 35.0);
        fc = Math.Max(20.0, Math.Min(80.0, fc));
        double fy = ctx.InputNumber("caFyMpa", 0.0);
        if (fy <= 0) fy = ctx.GetNumber("FyMpa", 400.0);
        fy = Math.Max(300.0, Math.Min(500.0, fy));

        // Free text from the control is reduced to one of three exposure classes; see
        // ParseExposure for how prefixes are matched.
        CaExposureClass exposure = ParseExposure(ctx.GetText("ExposureClass", "N (Interior Dry)"));

        string modelFileName = "";
        // Only the file name is printed on sheets; if the path cannot be parsed the raw path is
        // used, and an empty result later shows as "ETABS Model".
        if (!string.IsNullOrWhiteSpace(ctx.ModelPath))
        {
            try { modelFileName = Path.GetFileName(ctx.ModelPath); }
            catch { modelFileName = ctx.ModelPath; }
        }

        // The issue date is the local date of the run, and EtabsVersion starts as a fixed label
        // that ReadLiveEtabsData replaces when the API reports a version.
        return new ProjectMeta
        {
            Lang = lang,
            Fr = isFr,
            ProjectName = ctx.GetText("ProjectName", isFr ? "Batiment en beton arme" : "Concrete Building Structure"),
            ProjectNumber = ctx.GetText("ProjectNumber", "CA-2026-001"),
            EorName = ctx.GetText("EngineerOfRecord", isFr ? "Ingenieur responsable, Ing." : "Engineer of Record, P.Eng."),
            IssueDate = DateTime.Now.ToString("yyyy-MM-dd", Inv),
            Jurisdiction = jurisdiction,
            Profile = profile,
            SeismicCategory = sc.Trim().ToUpperInvariant(),
            SfrsName = sfrs,
            Rd = rd,
            Ro = ro,
            IE = ie,
            FcMpa = fc,
            FyMpa = fy,
            Exposure = exposure,
            ExposureLabel = exposure == CaExposureClass.F_S ? "F-1 / S-1" : exposure == CaExposureClass.N ? "N" : "C-1 / A-1",
            BearingUlsKpa = Math.Max(50.0, ctx.GetNumber("BearingUlsKpa", 300.0)),
            SettlementSlsMm = Math.Max(5.0, ctx.GetNumber("SettlementSlsMm", 25.0)),
            IncludeBarWeightSummary = ctx.GetBool("IncludeBarWeightSummary", true),
            EtabsVersion = "ETABS 22",
            ModelFileName = string.IsNullOrWhiteSpace(modelFileName) ? "ETABS Model" : modelFileName,
            TotalHeightM = ctx.InputNumber("caHeightM", 0.0)
        };
    }

    /// <summary>
    /// Matches case-insensitively, checking the chloride class first: "C-1" or anything containing
    /// CHLOR or AGGR gives C_A, then anything starting with F or S or containing FREEZE or SULF
    /// gives F_S, and everything else, including the default "N (Interior Dry)", gives N. Because
    /// of this order, "CHLORIDE + SULFATE" resolves to C_A.
    /// </summary>
    private static CaExposureClass ParseExposure(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return CaExposureClass.N;
        string t = text.Trim().ToUpperInvariant();
        if (t.StartsWith("C") || t.Contains("CHLOR") || t.Contains("AGGR")) return CaExposureClass.C_A;
        if (t.StartsWith("F") || t.StartsWith("S") || t.Contains("FREEZE") || t.Contains("SULF")) return CaExposureClass.F_S;
        return CaExposureClass.N;
    }

    /// <summary>
    /// Returns the configured output folder when set; otherwise a timestamped
    /// "CA-Drawings-yyyyMMdd-HHmmss" subfolder beside the model file, or in the temp folder when
    /// the model path is missing, has no existing directory or throws. Two runs within the same
    /// second reuse one subfolder.
    /// </summary>
    private static string ResolveOutputDirectory(ControlContext ctx)
    {
        if (!string.IsNullOrWhiteSpace(ctx.OutputFolder))
        {
            return ctx.OutputFolder.Trim();
        }

        string subfolder = "CA-Drawings-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", Inv);
        if (!string.IsNullOrWhiteSpace(ctx.ModelPath))
        {
            try
            {
                string modelDir = Path.GetDirectoryName(ctx.ModelPath);
                if (!string.IsNullOrWhiteSpace(modelDir) && Directory.Exists(modelDir))
                {
                    return Path.Combine(modelDir, subfolder);
                }
            }
            catch { }
        }
        return Path.Combine(Path.GetTempPath(), subfolder);
    }

    private static void ReadLiveEtabsData(
        ControlContext ctx,
        ProjectMeta meta,
        List<StoryInfo> stories,
        List<ColumnCell> columns,
        List<BeamRow> beams,
        List<ShearWallRow> walls,
        List<CouplingBeamRow> couplingBeams,
        out int liveColCount,
        out int liveBeamCount,
        out int liveWallCount,
        out int liveSpandrelCount,
        out double maxBaseFzKn,
        out double maxBaseShearKn)
    {
        // Outputs are zeroed first because the method can return early when no model is attached,
        // and out parameters must be assigned on every path.
        liveColCount = 0;
        liveBeamCount = 0;
        liveWallCount = 0;
        liveSpandrelCount = 0;
        maxBaseFzKn = 0.0;
        maxBaseShearKn = 0.0;

        // With no live model, only template rows are produced: three stories, one typical column
        // per story, two beams, one wall and one coupling beam.
        if (ctx.Etabs == null || ctx.Etabs.SapModel == null)
        {
            PopulateFallbackTemplates(meta, stories, columns, beams, walls, couplingBeams);
            return;
        }

        // The SDK wrapper exposes the model as an object, so it is cast to cSapModel to call the
        // ETABS API directly for versions, units, materials, sections and frames.
        ETABSv1.cSapModel sap = (ETABSv1.cSapModel)ctx.Etabs.SapModel;

        // Step A: Version
        string ver = "";
        double sapVer = 0.0;
        try
        {
            // Any failure here is ignored and the fixed version label stays in place.
            sap.GetVersion(ref ver, ref sapVer);
            if (!string.IsNullOrWhiteSpace(ver))
            {
                meta.EtabsVersion = "ETABS " + ver;
            }
        }
        catch { }

        // Step B: Run analysis / design if not locked
        ETABSv1.eUnits origUnits = sap.GetPresentUnits();
        // Unit changes happen inside this try so the finally block can restore the user's original
        // units even if reading fails part-way through.
        try
        {
            // Analysis runs only when the RunDesignIfNeeded parameter is set and the model is not
            // already locked, since a locked model already holds analysis results.
            bool runDesign = ctx.GetBool("RunDesignIfNeeded", false);
            if (runDesign && !sap.GetModelIsLocked())
            {
                ctx.Log(CaText.T(meta.Lang, "Running ETABS analysis...", "Lancement de l'analyse ETABS..."));
                ctx.Etabs.RunAnalysis();
            }

            // kN, m, C units make story heights read in metres and base reactions in kN, which
            // ReadStories and ReadBaseReactions assume.
            sap.SetPresentUnits(ETABSv1.eUnits.kN_m_C); // kN, m, C units for reading stories and base reactions
            
            // 4.1 Read Stories
            ReadStories(ctx, meta, stories);

            // 4.2 Read Base Reactions
            ReadBaseReactions(ctx, out maxBaseFzKn, out maxBaseShearKn);

            // 4.3 Material F'c cache
            sap.SetPresentUnits(ETABSv1.eUnits.N_mm_C);
            // Switching to N, mm, C before materials and sections makes f'c come back in N/mm²,
            // numerically equal to MPa, and section dimensions and point coordinates in
            // millimetres, which ReadFrameSections and ReadFrameMetas rely on.
            var matFc = ReadConcreteMaterialsFc(sap, meta.FcMpa);

            // 4.4 Frame section properties cache
            var sectionsMap = ReadFrameSections(sap, matFc, meta.FcMpa);

            // 4.5 Frame metadata cache
            var framesMap = ReadFrameMetas(sap);

            // 4.6 Design result tables
            Etabs.Sdk.Table colTbl = TryGetFirstTable(ctx,
                "Concrete Column Design Summary - CSA A23 3-19",
                "Concrete Column Design Summary - CSA A23.3-19",
                "Concrete Column Design Summary - CSA A23 3-14",
                "Concrete Column Design Summary - CSA A23.3-14");

            // Several spellings of the table name are tried because the edition and punctuation in
            // the name vary; the first spelling that exists and has rows is used.
            Etabs.Sdk.Table beamTbl = TryGetFirstTable(ctx,
                "Concrete Beam Design Summary - CSA A23 3-19",
                "Concrete Beam Design Summary - CSA A23.3-19",
                "Concrete Beam Design Summary - CSA A23 3-14",
                "Concrete Beam Design Summary - CSA A23.3-14");

            // Concrete design is started only when design was requested and both the column and
            // beam summary tables are missing or empty; the retry looks only for the 2019-edition
            // table names.
            if (runDesign)
            {
                // Force design run if we don't have tables yet
                if (colTbl == null || colTbl.RowCount == 0)
                {
                    if (beamTbl == null || beamTbl.RowCount == 0)
                    {
                        try
                        {
                            ctx.Log(CaText.T(meta.Lang, "Running ETABS concrete frame design...", "Lancement du dimensionnement beton ETABS..."));
                            sap.DesignConcrete.StartDesign();
                            
                            // Try loading again
                            colTbl = TryGetFirstTable(ctx,
                                "Concrete Column Design Summary - CSA A23 3-19",
                                "Concrete Column Design Summary - CSA A23.3-19");
                            beamTbl = TryGetFirstTable(ctx,
                                "Concrete Beam Design Summary - CSA A23 3-19",
                                "Concrete Beam Design Summary - CSA A23.3-19");
                        }
                        catch { }
                    }
                }
            }

            // 4.7 Extract columns
            ExtractColumns(colTbl, framesMap, sectionsMap, stories, meta, columns);
            // Counts are taken right after each extraction and before template rows are appended
            // at the end of this method.
            liveColCount = columns.Count;

            // 4.8 Extract beams
            ExtractBeams(beamTbl, framesMap, sectionsMap, meta, beams);
            liveBeamCount = beams.Count;

            // 4.9 Extract Shear Walls & Spandrels
            Etabs.Sdk.Table pierTbl = TryGetFirstTable(ctx,
                "Shear Wall Pier Design Summary - CSA A23-3-19",
                "Shear Wall Pier Design Summary - CSA A23 3-19",
                "Shear Wall Pier Design Summary - CSA A23.3-19",
                "Shear Wall Pier Design Summary - CSA A23-3-14",
                "Shear Wall Pier Design Summary - CSA A23 3-14");

            // Pier and spandrel tables are looked up after frame design, so they pick up results
            // produced by a design run above only if that run also generated them.
            Etabs.Sdk.Table spndTbl = TryGetFirstTable(ctx,
                "Shear Wall Spandrel Design Summary - CSA A23-3-19",
                "Shear Wall Spandrel Design Summary - CSA A23 3-19",
                "Shear Wall Spandrel Design Summary - CSA A23.3-19",
                "Shear Wall Spandrel Design Summary - CSA A23-3-14",
                "Shear Wall Spandrel Design Summary - CSA A23 3-14");

            ExtractShearWalls(pierTbl, stories, meta, walls);
            liveWallCount = walls.Count;

            ExtractCouplingBeams(spndTbl, meta, couplingBeams);
            liveSpandrelCount = couplingBeams.Count;
        }
        finally
        {
            try { sap.SetPresentUnits(origUnits); }
            catch { }
        }

        // Runs even after a successful read, but each template block fills only a list that is
        // still empty, so live data is never mixed with template rows of the same element type.
        PopulateFallbackTemplates(meta, stories, columns, beams, walls, couplingBeams);
    }

    /// <summary>
    /// Tries each name in order and returns the first table that exists and has rows; lookup errors
    /// for one name are ignored so the next spelling can be tried. Returns null when none match.
    /// </summary>
    private static Etabs.Sdk.Table TryGetFirstTable(ControlContext ctx, params string[] names)
    {
        foreach (var name in names)
        {
            try
            {
                var tbl = ctx.Etabs.GetTable(name);
                if (tbl != null && tbl.RowCount > 0)
                {
                    return tbl;
                }
            }
            catch { }
        }
        return null;
    }

    private static void ReadStories(ControlContext ctx, ProjectMeta meta, List<StoryInfo> stories)
    {
        // Attempt 1: Story Definitions table (highest precision)
        try
        {
            // Attempt 1 reads names and heights from the story table and computes elevations;
            // Attempt 2 runs only when this produced no stories at all.
            var tbl = TryGetFirstTable(ctx, "Story Definitions");
            if (tbl != null && tbl.RowCount > 0)
            {
                // Accepts either a "Name" or a "Story" header, via FindColumn's exact match and
                // then substring match.
                string cName = FindColumn(tbl, "Name", "Story");
                string cHeight = FindColumn(tbl, "Height");
                double z = 0.0;
                var tempList = new List<StoryInfo>();
                for (int i = 0; i < tbl.RowCount; i++)
                {
                    string storyName = cName != null ? tbl.Get(i, cName).Trim() : "";
                    // The Base level is skipped because it is the datum below the first story and
                    // contributes no height.
                    if (string.IsNullOrWhiteSpace(storyName) || string.Equals(storyName, "Base", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Heights are in metres under the kN, m, C units; missing values and values of
                    // 0.1 m or less become 3.2 m so elevations keep growing.
                    double h = cHeight != null ? tbl.GetNumber(i, cHeight, 3.2) : 3.2;
                    if (h <= 0.1) h = 3.2;
                    tempList.Add(new StoryInfo { Name = storyName, HeightM = h });
                }
                // Table lists stories top-down; reverse to accumulate elevations bottom-up.
                tempList.Reverse();
                // Elevations accumulate from the lowest story upward: a table listing Roof 3.2, L2
                // 3.2, L1 4.0 is reversed to L1, L2, Roof and gets elevations 4.0, 7.2 and 10.4 m.
                for (int i = 0; i < tempList.Count; i++)
                {
                    z += tempList[i].HeightM;
                    tempList[i].ElevationM = z;
                }
                stories.AddRange(tempList);
                // The summed height overrides the caHeightM input whenever at least one story has
                // a height.
                if (z > 0) meta.TotalHeightM = z;
            }
        }
        catch { }

        // Attempt 2: Short API
        if (stories.Count == 0)
        {
            try
            {
                // Only story names are available here, so each non-Base name gets a 3.2 m height
                // and elevations accumulate in the order returned; the total is used only when no
                // height was provided earlier.
                var edges = ctx.Etabs.GetStories();
                double totH = 0.0;
                if (edges != null)
                {
                    foreach (var sname in edges)
                    {
                        if (!string.IsNullOrWhiteSpace(sname) && !string.Equals(sname, "Base", StringComparison.OrdinalIgnoreCase))
                        {
                            totH += 3.2;
                            stories.Add(new StoryInfo { Name = sname, HeightM = 3.2, ElevationM = totH });
                        }
                    }
                }
                if (totH > 0 && meta.TotalHeightM <= 0) meta.TotalHeightM = totH;
            }
            catch { }
        }
    }

    /// <summary>
    /// Scans every row of the base reaction table, whatever load case or combination it belongs to,
    /// and keeps the largest absolute FZ and the largest of absolute FX or FY; any error leaves
    /// whatever maxima were reached so far.
    /// </summary>
    private static void ReadBaseReactions(ControlContext ctx, out double maxFzKn, out double maxShearKn)
    {
        maxFzKn = 0.0;
        maxShearKn = 0.0;
        try
        {
            var tbl = TryGetFirstTable(ctx, "Base Reactions");
            if (tbl == null || tbl.RowCount == 0) return;

            string colFz = FindColumn(tbl, "FZ", "Fz");
            string colVx = FindColumn(tbl, "FX", "Fx");
            string colVy = FindColumn(tbl, "FY", "Fy");

            for (int i = 0; i < tbl.RowCount; i++)
            {
                double fz = colFz != null ? Math.Abs(tbl.GetNumber(i, colFz, 0.0)) : 0.0;
                double vx = colVx != null ? Math.Abs(tbl.GetNumber(i, colVx, 0.0)) : 0.0;
                double vy = colVy != null ? Math.Abs(tbl.GetNumber(i, colVy, 0.0)) : 0.0;

                if (fz > maxFzKn) maxFzKn = fz;
                // Horizontal directions are not combined; a row with FX 300 and FY 400 counts as
                // 400 kN of shear.
                double shear = Math.Max(vx, vy);
                if (shear > maxShearKn) maxShearKn = shear;
            }
        }
        catch { }
    }

    /// <summary>
    /// Builds a case-insensitive map from material name to f'c in MPa for every material that
    /// answers as concrete; materials that fail the call or report strengths outside 15..120 MPa
    /// are left out, so sections using them fall back to the project f'c.
    /// </summary>
    private static Dictionary<string, double> ReadConcreteMaterialsFc(ETABSv1.cSapModel sap, double defaultFc)
    {
        Dictionary<string, double> cache = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        try
        {
            int count = 0;
            string[] names = null;
            sap.PropMaterial.GetNameList(ref count, ref names);
            if (names == null) return cache;

            for (int i = 0; i < names.Length; i++)
            {
                double fc = 0.0, ec = 0.0;
                bool light = false;
                int colorParam = 0, indicator = 0;
                double typicalFc = 0.0, res = 0.0, aggr = 0.0, shrink = 0.0, typicalW = 0.0;

                try
                {
                    int ret = sap.PropMaterial.GetOConcrete_1(
                        names[i], ref fc, ref light, ref ec, ref colorParam, ref indicator, ref typicalFc, ref res, ref aggr, ref shrink, ref typicalW, 0.0);

                    // A non-zero return from the API marks failure; the 15..120 MPa window also
                    // filters out materials whose property call succeeds but whose values are not
                    // a usable concrete strength.
                    if (ret == 0 && fc >= 15.0 && fc <= 120.0)
                    {
                        cache[names[i]] = fc;
                    }
                }
                catch { }
            }
        }
        catch { }
        return cache;
    }

    /// <summary>
    /// Maps each frame section name to its dimensions and concrete strength, trying the rectangle
    /// query first and the circle query second; sections of any other shape are omitted, so members
    /// using them get default dimensions during extraction.
    /// </summary>
    private static Dictionary<string, FrameSectionInfo> ReadFrameSections(ETABSv1.cSapModel sap, Dictionary<string, double> matFc, double defaultFc)
    {
        Dictionary<string, FrameSectionInfo> cache = new Dictionary<string, FrameSectionInfo>(StringComparer.OrdinalIgnoreCase);
        try
        {
            int count = 0;
            string[] names = null;
            sap.PropFrame.GetNameList(ref count, ref names);
            if (names == null) return cache;

            for (int i = 0; i < names.Length; i++)
            {
                string sectionName = names[i];
                string fileName = "", matProp = "", notes = "", guid = "";
                double h = 0.0, w = 0.0;
                int color = 0;

                // A non-zero return means the section is not a rectangle; in that case the same
                // out variables are reused for the circle query.
                int ret = sap.PropFrame.GetRectangle(sectionName, ref fileName, ref matProp, ref h, ref w, ref color, ref notes, ref guid);
                if (ret == 0)
                {
                    double actualFc = defaultFc;
                    // The section's own material strength is used when the material map has it,
                    // otherwise the project f'c.
                    if (!string.IsNullOrWhiteSpace(matProp) && matFc.ContainsKey(matProp)) actualFc = matFc[matProp];

                    cache[sectionName] = new FrameSectionInfo
                    {
                        Name = sectionName,
                        IsCircular = false,
                        WidthMm = w,   // t2 is width
                        DepthMm = h,   // t3 is depth
                        FcMpa = actualFc
                    };
                }
                else
                {
                    // Check circular section
                    double d = 0.0;
                    if (sap.PropFrame.GetCircle(sectionName, ref fileName, ref matProp, ref d, ref color, ref notes, ref guid) == 0)
                    {
                        double actualFc = defaultFc;
                        if (!string.IsNullOrWhiteSpace(matProp) && matFc.ContainsKey(matProp)) actualFc = matFc[matProp];

                        cache[sectionName] = new FrameSectionInfo
                        {
                            Name = sectionName,
                            IsCircular = true,
                            WidthMm = d,
                            DepthMm = d,
                            FcMpa = actualFc
                        };
                    }
                }
            }
        }
        catch { }
        return cache;
    }

    /// <summary>
    /// Builds a case-insensitive map of every frame object, keyed both by unique name and by
    /// "STORY|LABEL" in upper case; the extractors use it to fill in missing section names and
    /// member lengths.
    /// </summary>
    private static Dictionary<string, FrameMeta> ReadFrameMetas(ETABSv1.cSapModel sap)
    {
        Dictionary<string, FrameMeta> cache = new Dictionary<string, FrameMeta>(StringComparer.OrdinalIgnoreCase);
        try
        {
            int count = 0;
            string[] uNames = null;
            sap.FrameObj.GetNameList(ref count, ref uNames);
            if (uNames == null) return cache;

            for (int i = 0; i < uNames.Length; i++)
            {
                string uName = uNames[i];
                string label = "", story = "", secName = "", auto = "";

                // Return codes are not checked here; if a call fails, label, story or section stay
                // empty, and the label falls back to the unique name only when it comes back null.
                sap.FrameObj.GetLabelFromName(uName, ref label, ref story);
                sap.FrameObj.GetSection(uName, ref secName, ref auto);

                // Get points to compute length
                double length = 4.5; // Default typical 4.5m
                try
                {
                    string p1 = "", p2 = "";
                    double x1 = 0.0, y1 = 0.0, z1 = 0.0, x2 = 0.0, y2 = 0.0, z2 = 0.0;
                    if (sap.FrameObj.GetPoints(uName, ref p1, ref p2) == 0)
                    {
                        sap.PointObj.GetCoordCartesian(p1, ref x1, ref y1, ref z1, "Global");
                        sap.PointObj.GetCoordCartesian(p2, ref x2, ref y2, ref z2, "Global");
                        double dx = x2 - x1, dy = y2 - y1, dz = z2 - z1;
                        double distMm = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                        // Coordinates are in millimetres under the current units, so a 3200 mm
                        // column becomes 3.2 m; distances of 200 mm or less keep the 4.5 m
                        // default.
                        if (distMm > 200.0) length = distMm / 1000.0;
                    }
                }
                catch { }

                var meta = new FrameMeta
                {
                    UniqueName = uName,
                    Label = label ?? uName,
                    Story = story ?? "",
                    SectionName = secName ?? "",
                    LengthM = length
                };
                cache[uName] = meta;

                // The first frame registered under a given story and label keeps that key, so
                // later frames sharing it are reachable only by unique name.
                string labelKey = (meta.Story + "|" + meta.Label).ToUpperInvariant();
                if (!cache.ContainsKey(labelKey))
                {
                    cache[labelKey] = meta;
                }
            }
        }
        catch { }
        return cache;
    }

    // ──────────────────────────────────────────────────────────────────────────
    // Etabs Data Extraction & Design Calculation Extraction
    // ──────────────────────────────────────────────────────────────────────────

    private static void ExtractColumns(
        Etabs.Sdk.Table t,
        Dictionary<string, FrameMeta> frames,
        Dictionary<string, FrameSectionInfo> sections,
        List<StoryInfo> stories,
        ProjectMeta meta,
        List<ColumnCell> output)
    {
        // Returns with nothing added when the table is missing or empty, which leaves the column
        // list empty so the template columns are used later.
        if (t == null || t.RowCount == 0) return;

        string cStory = FindColumn(t, "Story");
        // The label column falls back through several header names, ending with the unique name,
        // so a table without labels still yields a mark.
        string cLabel = FindColumn(t, "Label", "Column", "Frame", "UniqueName", "Unique Name");
        string cUName = FindColumn(t, "UniqueName", "Unique Name");
        string cSec = FindColumn(t, "DesignSect", "Design Section", "Section", "PropName");

        // ETABS CSA 3-19 columns:
        // "Rebar Area" (Required Longitudinal Steel in mm2)
        string cReqSteel = FindColumn(t, "Rebar Area", "AsArea", "AsReq", "As Reqd", "As", "Area");
        // "Rebar %" or "PMM Area Ratio"
        string cRatio = FindColumn(t, "Rebar %", "PMMAreaRatio", "RebarRatio", "Ratio");
        // "Av/s" (Shear steel mm2/m)
        string cAvS = FindColumn(t, "Av/s", "ShearRebar", "VMajorRebar", "AsShear");

        // Without any label-like column no row can be keyed, so extraction stops before reading
        // rows.
        if (cLabel == null) return;

        // Story heights provide the column length when the frame length is unknown or not more
        // than 1.5 m.
        Dictionary<string, double> storyHeights = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in stories) storyHeights[s.Name] = s.HeightM;

        // Aggregate to max As per story and mark
        Dictionary<string, ColumnCell> aggr = new Dictionary<string, ColumnCell>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < t.RowCount; i++)
        {
            string story = cStory != null ? t.Get(i, cStory).Trim() : "";
            string label = t.Get(i, cLabel).Trim();
            string uName = cUName != null ? t.Get(i, cUName).Trim() : "";
            string secName = cSec != null ? t.Get(i, cSec).Trim() : "";

            // The frame map supplies the section name when the design table leaves it blank;
            // lookup tries the unique name first and then the story and label.
            FrameMeta fm = LookupFrame(frames, uName, story, label);
            if (string.IsNullOrWhiteSpace(secName) && fm != null)
            {
                secName = fm.SectionName;
            }

            FrameSectionInfo sec = null;
            if (!string.IsNullOrWhiteSpace(secName)) sections.TryGetValue(secName, out sec);

            // Unknown sections and dimensions of 50 mm or less fall back to a 500 x 500 mm
            // section, which also sets the gross area used for the steel floor below.
            double bMm = (sec != null && sec.WidthMm > 50) ? sec.WidthMm : 500.0;
            double hMm = (sec != null && sec.DepthMm > 50) ? sec.DepthMm : 500.0;
            bool isCirc = (sec != null && sec.IsCircular);
            // A section strength under 20 MPa, including a missing section, is replaced by the
            // project f'c.
            double fc = (sec != null && sec.FcMpa >= 20.0) ? sec.FcMpa : meta.FcMpa;

            // Gross area is pi D²/4 for circular sections and b times h otherwise; for 500 x 500
            // mm that is 250000 mm².
            double areaMm2 = isCirc ? (Math.PI * 0.25 * bMm * bMm) : (bMm * hMm);

            // Uses the required area when positive; otherwise converts the ratio column, where
            // values above 0.25 are read as percent. For a 500 x 500 section, 2.0 gives 0.02 x
            // 250000 = 5000 mm², while 0.015 is taken as a fraction and gives 3750 mm².
            double reqSteel = cReqSteel != null ? t.GetNumber(i, cReqSteel, 0.0) : 0.0;
            if (reqSteel <= 0)
            {
                double rPct = cRatio != null ? t.GetNumber(i, cRatio, 0.0) : 0.0;
                if (rPct > 0) reqSteel = (rPct > 0.25 ? rPct / 100.0 : rPct) * areaMm2;
            }
            // The required area is never below 1 percent of gross area, so a 500 x 500 column with
            // zero or missing steel gets 2500 mm².
            if (reqSteel < (0.01 * areaMm2)) reqSteel = 0.01 * areaMm2;

            double avS = cAvS != null ? t.GetNumber(i, cAvS, 0.0) : 0.0;

            // Marks fall back from label to unique name to "C" plus the 1-based row number, so
            // rows without identifiers each become their own column.
            string markKey = string.IsNullOrWhiteSpace(label) ? (uName.Length > 0 ? uName : "C" + (i + 1)) : label;
            // Upper-cased story and mark form the key that merges every design station of one
            // column at one story into a single cell.
            string aggKey = (story + "|" + markKey).ToUpperInvariant();

            ColumnCell c;
            if (!aggr.TryGetValue(aggKey, out c))
            {
                // Length is only set when the cell is created; the frame length wins if above 1.5
                // m, then the story height, then 3.2 m.
                double colLen = 3.2;
                if (fm != null && fm.LengthM > 1.5) colLen = fm.LengthM;
                else if (storyHeights.ContainsKey(story)) colLen = storyHeights[story];

                c = new ColumnCell
                {
                    Mark = markKey,
                    Story = string.IsNullOrWhiteSpace(story) ? "Level 1" : story,
                    SectionName = secName,
                    IsCircular = isCirc,
                    WidthMm = bMm,
                    DepthMm = hMm,
                    FcMpa = fc,
                    AsReqMm2 = reqSteel,
                    AvOverS = avS,
                    LengthM = colLen
                };
                aggr[aggKey] = c;
                output.Add(c);
            }
            else
            {
                // Later rows for the same cell only raise the steel and shear values; section,
                // strength and length stay as read from the first row.
                if (reqSteel > c.AsReqMm2) c.AsReqMm2 = reqSteel;
                if (avS > c.AvOverS) c.AvOverS = avS;
            }
        }

        // Compute CSA A23.3 Cl. 21 confining hoops & cross-ties
        foreach (var c in output)
        {
            // Detailing runs after all rows are merged, so bars and hoops are sized from the
            // maximum area across every station.
            AssignColumnDetailing(c, meta);
        }
    }

    private static void ExtractBeams(
        Etabs.Sdk.Table t,
        Dictionary<string, FrameMeta> frames,
        Dictionary<string, FrameSectionInfo> sections,
        ProjectMeta meta,
        List<BeamRow> output)
    {
        // An absent or empty beam table returns without rows, leaving the template beams to be
        // added later.
        if (t == null || t.RowCount == 0) return;

        string cStory = FindColumn(t, "Story");
        string cLabel = FindColumn(t, "Label", "Beam", "Frame", "UniqueName", "Unique Name");
        string cUName = FindColumn(t, "UniqueName", "Unique Name");
        string cSec = FindColumn(t, "DesignSect", "Design Section", "Section", "PropName");
        string cLoc = FindColumn(t, "Location", "Station", "Dist");

        // ETABS CSA 3-19 columns for top steel, bottom steel, shear & torsion:
        List<string> tlCandidates = t.Columns.Where(c => c.IndexOf("AsTop", StringComparison.OrdinalIgnoreCase) >= 0 || c.IndexOf("As Top", StringComparison.OrdinalIgnoreCase) >= 0 || c.IndexOf("TopArea", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        // Every header containing AsTop, "As Top" or TopArea, and likewise for bottom steel, is
        // collected, because a design table can split top and bottom steel over several columns;
        // each row uses the largest value among them.
        List<string> botCandidates = t.Columns.Where(c => c.IndexOf("AsBot", StringComparison.OrdinalIgnoreCase) >= 0 || c.IndexOf("As Bot", StringComparison.OrdinalIgnoreCase) >= 0 || c.IndexOf("BotArea", StringComparison.OrdinalIgnoreCase) >= 0).ToList();

        // Shear and torsion columns are optional; when missing, their values read as zero and
        // stirrup spacing falls back to the depth-based rule.
        string cAvS = FindColumn(t, "Av/s", "AsShear", "ShearRebar", "VRebar");
        string cAtS = FindColumn(t, "At/s", "TorsionRebar", "AtOverS");

        if (cLabel == null) return;

        Dictionary<string, BeamRow> aggr = new Dictionary<string, BeamRow>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < t.RowCount; i++)
        {
            string story = cStory != null ? t.Get(i, cStory).Trim() : "";
            string label = t.Get(i, cLabel).Trim();
            string uName = cUName != null ? t.Get(i, cUName).Trim() : "";
            string secName = cSec != null ? t.Get(i, cSec).Trim() : "";

            FrameMeta fm = LookupFrame(frames, uName, story, label);
            if (string.IsNullOrWhiteSpace(secName) && fm != null)
            {
                secName = fm.SectionName;
            }

            FrameSectionInfo sec = null;
            if (!string.IsNullOrWhiteSpace(secName)) sections.TryGetValue(secName, out sec);

            // Unknown sections and dimensions of 50 mm or less default to 400 x 600 mm, which
            // feeds the minimum-steel and stirrup calculations.
            double bMm = (sec != null && sec.WidthMm > 50) ? sec.WidthMm : 400.0;
            double hMm = (sec != null && sec.DepthMm > 50) ? sec.DepthMm : 600.0;
            double fc = (sec != null && sec.FcMpa >= 20.0) ? sec.FcMpa : meta.FcMpa;

            // Max steel lookups
            double maxTop = 0.0;
            foreach (var colName in tlCandidates)
            {
                double val = t.GetNumber(i, colName, 0.0);
                if (val > maxTop) maxTop = val;
            }

            double maxBot = 0.0;
            foreach (var colName in botCandidates)
            {
                double val = t.GetNumber(i, colName, 0.0);
                if (val > maxBot) maxBot = val;
            }

            double avS = cAvS != null ? t.GetNumber(i, cAvS, 0.0) : 0.0;
            double atS = cAtS != null ? t.GetNumber(i, cAtS, 0.0) : 0.0;

            // The frame length is used when above 1 m; otherwise the span is taken as 6 m, which
            // also sets the scale for the station zoning below.
            double lenM = (fm != null && fm.LengthM > 1.0) ? fm.LengthM : 6.0;
            // A missing Location column yields -1, which sends the row to the branch that applies
            // its top steel to all three zones.
            double locMm = cLoc != null ? t.GetNumber(i, cLoc, -1.0) : -1.0;

            string markKey = string.IsNullOrWhiteSpace(label) ? (uName.Length > 0 ? uName : "B" + (i + 1)) : label;
            string aggKey = (story + "|" + markKey).ToUpperInvariant();

            BeamRow b;
            if (!aggr.TryGetValue(aggKey, out b))
            {
                b = new BeamRow
                {
                    Mark = markKey,
                    Story = string.IsNullOrWhiteSpace(story) ? "Level 1" : story,
                    SectionName = secName,
                    WidthMm = bMm,
                    DepthMm = hMm,
                    FcMpa = fc,
                    LengthM = lenM
                };
                aggr[aggKey] = b;
                output.Add(b);
            }

            // Locate left / mid / right splits from full span
            double spanMm = b.LengthM * 1000.0;
            // The station is compared against the span in millimetres: below 30 percent it counts
            // as the left end, above 70 percent as the right end, otherwise as midspan. On a 6 m
            // span, a station at 1500 mm gives 0.25 and updates the left zone; 3000 mm gives 0.5
            // and updates the middle.
            if (locMm >= 0 && spanMm > 100.0)
            {
                double norm = locMm / spanMm;
                if (norm < 0.3)
                {
                    if (maxTop > b.AsTopLeftMm2) b.AsTopLeftMm2 = maxTop;
                }
                else if (norm > 0.7)
                {
                    if (maxTop > b.AsTopRightMm2) b.AsTopRightMm2 = maxTop;
                }
                else
                {
                    if (maxTop > b.AsTopMidMm2) b.AsTopMidMm2 = maxTop;
                }
            }
            else
            {
                // Without a station, the value is treated as an end moment: both ends take it and
                // the middle takes half of it, each only when larger than what is already stored.
                if (maxTop > b.AsTopLeftMm2) b.AsTopLeftMm2 = maxTop;
                if (maxTop > b.AsTopRightMm2) b.AsTopRightMm2 = maxTop;
                if ((maxTop * 0.5) > b.AsTopMidMm2) b.AsTopMidMm2 = maxTop * 0.5;
            }

            // Bottom steel, shear and torsion are not split by zone; each keeps the largest value
            // found at any station.
            if (maxBot > b.AsBotMm2) b.AsBotMm2 = maxBot;
            if (avS > b.AvOverS) b.AvOverS = avS;
            if (atS > b.AtOverS) b.AtOverS = atS;
        }

        foreach (var b in output)
        {
            // Detailing runs once per beam after all stations are merged, so callouts reflect the
            // governing zone values.
            AssignBeamDetailing(b, meta);
        }
    }

    private static void ExtractShearWalls(
        Etabs.Sdk.Table t,
        List<StoryInfo> stories,
        ProjectMeta meta,
        List<ShearWallRow> output)
    {
        // Without a pier table no walls are added here, and the template wall is used instead.
        if (t == null || t.RowCount == 0) return;

        string cStory = FindColumn(t, "Story");
        string cPier = FindColumn(t, "Pier", "PierLabel", "Label");
        string cTh = FindColumn(t, "Thickness", "Thick", "Width", "bw");
        string cLen = FindColumn(t, "Length", "PierLength", "lw");
        string cRho = FindColumn(t, "RebarRatio", "Rebar %", "Rho", "VertRatio");

        if (cPier == null) return;

        Dictionary<string, double> storyHeights = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in stories) storyHeights[s.Name] = s.HeightM;

        Dictionary<string, ShearWallRow> aggr = new Dictionary<string, ShearWallRow>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < t.RowCount; i++)
        {
            // When the table has no Story column, every pier is filed under "Level 1", so rows for
            // one pier at different stories merge into one.
            string story = cStory != null ? t.Get(i, cStory).Trim() : "Level 1";
            string pier = t.Get(i, cPier).Trim();
            if (string.IsNullOrWhiteSpace(pier)) continue;

            double thMm = cTh != null ? t.GetNumber(i, cTh, 300.0) : 300.0;
            // Values between 0.05 and 3 are read as metres and scaled, so 0.3 becomes 300 mm;
            // anything still under 150 mm then falls back to 300 mm.
            if (thMm > 0.05 && thMm < 3.0) thMm *= 1000.0; // meter to mm
            if (thMm < 150) thMm = 300.0;

            double lenMm = cLen != null ? t.GetNumber(i, cLen, 4000.0) : 4000.0;
            // Lengths between 0.5 and 50 are read as metres, so 4.5 becomes 4500 mm; anything
            // under 500 mm falls back to 4000 mm.
            if (lenMm > 0.5 && lenMm < 50.0) lenMm *= 1000.0; // meter to mm
            if (lenMm < 500) lenMm = 4000.0;

            // Ratios above 0.15 are read as percent, so 0.5 becomes 0.005; any result below 0.0025
            // is raised to that minimum.
            double rho = cRho != null ? t.GetNumber(i, cRho, 0.0025) : 0.0025;
            if (rho > 0.15) rho /= 100.0; // pct to dec
            if (rho < 0.0025) rho = 0.0025;

            string aggKey = (story + "|" + pier).ToUpperInvariant();
            ShearWallRow w;
            if (!aggr.TryGetValue(aggKey, out w))
            {
                double hM = storyHeights.ContainsKey(story) ? storyHeights[story] : 3.2;
                // Horizontal ratio is set once from the first row as 80 percent of its vertical
                // ratio with a 0.0025 floor, and it is not updated when later rows raise the
                // vertical ratio.
                w = new ShearWallRow
                {
                    Mark = pier,
                    Story = story,
                    ThicknessMm = Math.Round(thMm, 0),
                    LengthMm = Math.Round(lenMm, 0),
                    FcMpa = meta.FcMpa,
                    VerticalRatio = rho,
                    HorizontalRatio = Math.Max(0.0025, rho * 0.8),
                    HeightM = hM
                };
                aggr[aggKey] = w;
                output.Add(w);
            }
            else
            {
                // Only the vertical ratio grows across rows of the same pier and story; thickness
                // and length stay as first read.
                if (rho > w.VerticalRatio) w.VerticalRatio = rho;
            }
        }

        foreach (var w in output)
        {
            AssignShearWallDetailing(w, meta);
        }
    }

    /// <summary>
    /// Builds one coupling beam per story and spandrel from the first matching row, converts
    /// metre-scale dimensions to millimetres, chooses diagonal or conventional reinforcement, and
    /// writes the localized callouts immediately.
    /// </summary>
    private static void ExtractCouplingBeams(Etabs.Sdk.Table t, ProjectMeta meta, List<CouplingBeamRow> output)
    {
        if (t == null || t.RowCount == 0) return;

        string cStory = FindColumn(t, "Story");
        string cSpndrl = FindColumn(t, "Spandrel", "Label");
        string cTh = FindColumn(t, "Thickness", "Thick", "Width", "bw");
        string cDh = FindColumn(t, "Depth", "Height", "h");
        string cLu = FindColumn(t, "Length", "ClearSpan", "lu");
        string cDiag = FindColumn(t, "ADiag", "DiagRebar", "Diagonal");

        if (cSpndrl == null) return;

        HashSet<string> uniq = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < t.RowCount; i++)
        {
            string story = cStory != null ? t.Get(i, cStory).Trim() : "Level 1";
            string spndrl = t.Get(i, cSpndrl).Trim();
            if (string.IsNullOrWhiteSpace(spndrl)) continue;

            string combKey = story + "|" + spndrl;
            // The key set is case-insensitive and keeps only the first row per story and spandrel;
            // later rows, even with larger demands, are skipped.
            if (!uniq.Add(combKey)) continue;

            double thMm = cTh != null ? t.GetNumber(i, cTh, 300.0) : 300.0;
            // Thickness, depth and clear span values that fall in metre-like ranges are multiplied
            // by 1000, so 0.3, 0.9 and 1.8 become 300, 900 and 1800 mm.
            if (thMm > 0.05 && thMm < 3.0) thMm *= 1000.0;

            double dhMm = cDh != null ? t.GetNumber(i, cDh, 900.0) : 900.0;
            if (dhMm > 0.1 && dhMm < 5.0) dhMm *= 1000.0;

            double luMm = cLu != null ? t.GetNumber(i, cLu, 1800.0) : 1800.0;
            if (luMm > 0.3 && luMm < 20.0) luMm *= 1000.0;

            double avDiag = cDiag != null ? t.GetNumber(i, cDiag, 0.0) : 0.0;

            // A beam is diagonal when the design reports more than 10 mm² of diagonal steel or
            // when clear span over depth is under 2. With 1600 mm span and 900 mm depth the ratio
            // is 1.78, giving diagonal; 1800 over 900 is exactly 2 and stays conventional unless
            // diagonal steel is reported.
            bool isDiagonal = (avDiag > 10.0) || (dhMm > 0 && (luMm / dhMm) < 2.0);
            string cc = CaText.Cc(meta.Lang);

            string rebarCallout;
            if (isDiagonal)
            {
                // At least 1200 mm² is assumed per diagonal group, and the bar count rounds up to
                // whole 25M bars with a minimum of four.
                double reqAs = Math.Max(avDiag, 1200.0);
                int count25m = Math.Max(4, (int)Math.Ceiling(reqAs / CaRebar.Bar25M.AreaMm2));
                rebarCallout = meta.Fr
                    ? string.Format(Inv, "DIAG: {0}-25M / faisceau (Art. 21.5.8.2)", count25m)
                    : string.Format(Inv, "DIAG: {0}-25M / bundle (Cl. 21.5.8.2)", count25m);
            }
            else
            {
                // Conventional beams always get the same fixed longitudinal callout, regardless of
                // the design values read.
                rebarCallout = meta.Fr
                    ? "4-20M SUP. & INF. (Art. 21.5.8.1)"
                    : "4-20M TOP & BOT (Cl. 21.5.8.1)";
            }

            output.Add(new CouplingBeamRow
            {
                Mark = spndrl,
                Story = story,
                WidthMm = Math.Round(thMm, 0),
                DepthMm = Math.Round(dhMm, 0),
                ClearSpanMm = Math.Round(luMm, 0),
                ReinfType = isDiagonal ? CaText.T(meta.Lang, "Diagonally Reinforced", "Armature diagonale") : CaText.T(meta.Lang, "Conventionally Reinforced", "Armature conventionnelle"),
                MainRebarCallout = rebarCallout,
                TransverseCallout = string.Format(Inv, "10M @ 100 {0} (135 deg)", cc)
            });
        }
    }

    // ──────────────────────────────────────────────────────────────────────────
    // Fallbacks & Default Templates
    // ──────────────────────────────────────────────────────────────────────────
    private static void PopulateFallbackTemplates(
        ProjectMeta meta,
        List<StoryInfo> stories,
        List<ColumnCell> columns,
        List<BeamRow> beams,
        List<ShearWallRow> walls,
        List<CouplingBeamRow> couplingBeams)
    {
        // Each block fills a list only when it is empty. Stories are created first, so the blocks
        // below can safely use stories[0] and give every template row a valid story name.
        if (stories.Count == 0)
        {
            stories.Add(new StoryInfo { Name = "L1", HeightM = 4.0, ElevationM = 4.0 });
            stories.Add(new StoryInfo { Name = "L2", HeightM = 3.2, ElevationM = 7.2 });
            stories.Add(new StoryInfo { Name = "ROOF", HeightM = 3.2, ElevationM = 10.4 });
            if (meta.TotalHeightM <= 0) meta.TotalHeightM = 10.4;
        }

        if (columns.Count == 0)
        {
            // One typical column is created per story, each with 3000 mm² required steel, so the
            // S101 matrix has a full column of cells for the template mark.
            foreach (var story in stories)
            {
                var c = new ColumnCell
                {
                    Mark = "C1 (TYP)",
                    Story = story.Name,
                    SectionName = "C500x500",
                    IsCircular = false,
                    WidthMm = 500.0,
                    DepthMm = 500.0,
                    FcMpa = meta.FcMpa,
                    AsReqMm2 = 3000.0,
                    AvOverS = 1.0,
                    LengthM = story.HeightM,
                    IsTemplateRow = true
                };
                AssignColumnDetailing(c, meta);
                columns.Add(c);
            }
        }

        // Two template beams are placed on the lowest story: a typical 600 mm deep beam and an 800
        // mm deep beam that exceeds the 750 mm depth limit, so the skin-reinforcement path appears
        // in the schedule.
        if (beams.Count == 0)
        {
            var b = new BeamRow
            {
                Mark = "B1 (TYP)",
                Story = stories[0].Name,
                SectionName = "B400x600",
                WidthMm = 400.0,
                DepthMm = 600.0,
                FcMpa = meta.FcMpa,
                AsTopLeftMm2 = 1200.0,
                AsTopMidMm2 = 600.0,
                AsTopRightMm2 = 1200.0,
                AsBotMm2 = 900.0,
                AvOverS = 0.8,
                LengthM = 6.0,
                IsTemplateRow = true
            };
            AssignBeamDetailing(b, meta);
            beams.Add(b);

            var b2 = new BeamRow
            {
                Mark = "B2 (DEEP)",
                Story = stories[0].Name,
                SectionName = "B450x800",
                WidthMm = 450.0,
                DepthMm = 800.0,
                FcMpa = meta.FcMpa,
                AsTopLeftMm2 = 1800.0,
                AsTopMidMm2 = 900.0,
                AsTopRightMm2 = 1800.0,
                AsBotMm2 = 1500.0,
                AvOverS = 1.2,
                LengthM = 7.5,
                IsTemplateRow = true
            };
            AssignBeamDetailing(b2, meta);
            beams.Add(b2);
        }

        // The template wall uses a 0.003 vertical ratio and is detailed like a live wall, so its
        // curtain and boundary callouts come from the same rules.
        if (walls.Count == 0)
        {
            var w = new ShearWallRow
            {
                Mark = "W1 (TYP)",
                Story = stories[0].Name,
                ThicknessMm = 300.0,
                LengthMm = 4500.0,
                FcMpa = meta.FcMpa,
                VerticalRatio = 0.003,
                HorizontalRatio = 0.0025,
                HeightM = stories[0].HeightM,
                IsTemplateRow = true
            };
            AssignShearWallDetailing(w, meta);
            walls.Add(w);
        }

        // The template coupling beam carries a fixed diagonal callout and is not passed through
        // the extraction rules.
        if (couplingBeams.Count == 0)
        {
            string cc = CaText.Cc(meta.Lang);
            couplingBeams.Add(new CouplingBeamRow
            {
                Mark = "CB1 (TYP)",
                Story = stories[0].Name,
                WidthMm = 300.0,
                DepthMm = 900.0,
                ClearSpanMm = 1600.0,
                ReinfType = CaText.T(meta.Lang, "Diagonally Reinforced", "Armature diagonale"),
                MainRebarCallout = CaText.T(meta.Lang, "DIAG: 4-25M / bundle (Cl. 21.5.8.2)", "DIAG: 4-25M / faisceau (Art. 21.5.8.2)"),
                TransverseCallout = string.Format(Inv, "10M @ 100 {0} (135 deg)", cc),
                IsTemplateRow = true
            });
        }
    }

    // ──────────────────────────────────────────────────────────────────────────
    // Canadian Detailing Allocation (CSA A23.3 Cl. 21 & A23.1 Table 17)
    // ──────────────────────────────────────────────────────────────────────────
    private static void AssignColumnDetailing(ColumnCell c, ProjectMeta meta)
    {
        // Select longitudinal bars (min 4 bars rectangular, 6 bars circular; 20M to 35M)
        CaRebarSpec bar = SelectBestBar(c.AsReqMm2, c.IsCircular ? 6 : 4, !c.IsCircular, 20, 35);
        // At least four bars for rectangular sections and six for circular ones, rounded up from
        // the required area with the chosen bar size.
        int count = Math.Max(c.IsCircular ? 6 : 4, (int)Math.Ceiling(c.AsReqMm2 / bar.AreaMm2));
        // Rectangular columns always get an even count so bars can be placed symmetrically on
        // opposite faces; 7 becomes 8.
        if (!c.IsCircular && count % 2 != 0) count += 1;

        c.BarSpec = bar;
        c.BarCount = count;
        c.LongBarCallout = string.Format(Inv, "{0}-{1}", count, bar.Designation);

        // Calc hoop spacing (CSA A23.3 Cl. 21.4.4.2):
        // s_lo <= min(minDim/4, 6*db, 100) rounded down to 25 mm
        double minDim = Math.Min(c.WidthMm, c.DepthMm);
        // End-zone spacing is the smallest of a quarter of the least dimension, six bar diameters
        // and 100 mm, rounded down to 25 mm and never under 75 mm. For a 500 mm column with a 20
        // mm bar, the candidates are 125, 120 and 100, giving 100; a 300 mm column gives 75.
        int sLo = (int)(Math.Floor(Math.Min(minDim / 4.0, Math.Min(6.0 * bar.NominalDiameterMm, 100.0)) / 25.0) * 25.0);
        if (sLo < 75) sLo = 75;
        if (sLo > 100 && meta.Rd >= 2.5) sLo = 100;

        // s_mid <= min(16*db, minDim/2, 250), at least 150
        int sMid = Math.Min(250, (int)(Math.Floor(Math.Min(16.0 * bar.NominalDiameterMm, minDim / 2.0) / 25.0) * 25.0));
        // Mid-height spacing is the smaller of 16 bar diameters and half the least dimension,
        // rounded down to 25 mm, capped at 250 and raised to at least 150. With a 20 mm bar, a 500
        // mm column gets 250 and a 300 mm column gets 150.
        if (sMid < 150) sMid = 150;

        c.TieSpacingEndMm = sLo;
        c.TieSpacingMidMm = sMid;

        string cc = CaText.Cc(meta.Lang);
        // Both spacings go into one tie callout with the localized centre-to-centre abbreviation;
        // the end-zone value is labelled "lo".
        c.TieCallout = meta.Fr
            ? string.Format(Inv, "10M @ {0} {1} (lo) / {2} {1} (milieu)", sLo, cc, sMid)
            : string.Format(Inv, "10M @ {0} {1} (lo) / {2} {1} (mid)", sLo, cc, sMid);
    }

    /// <summary>
    /// Converts the merged zone areas into bar callouts for top left, middle, right and bottom,
    /// then sets stirrup spacing and skin bars. All required areas are first raised to the minimum
    /// flexural steel.
    /// </summary>
    private static void AssignBeamDetailing(BeamRow b, ProjectMeta meta)
    {
        // Min As_main = 0.2 * sqrt(f'c) / fy * bw * h (A23.3 Cl. 10.5.1.1)
        double minAs = 0.2 * Math.Sqrt(b.FcMpa) / meta.FyMpa * b.WidthMm * b.DepthMm;

        // The minimum area is 0.2 sqrt(f'c) / fy x b x h; for f'c 35, fy 400 and a 400 x 600 mm
        // beam that is 0.2 x 5.916 / 400 x 240000, about 710 mm².
        double tl = Math.Max(b.AsTopLeftMm2, minAs);
        double tr = Math.Max(b.AsTopRightMm2, minAs);
        // Midspan top steel is at least a quarter of the larger end area, and bottom steel at
        // least half, so a beam with only end moments still shows continuous bars in both places.
        double tm = Math.Max(b.AsTopMidMm2, Math.Max(minAs, 0.25 * Math.Max(tl, tr)));
        double bot = Math.Max(b.AsBotMm2, Math.Max(minAs, 0.5 * Math.Max(tl, tr)));

        // Bars selection
        CaRebarSpec topBar = SelectBestBar(Math.Max(tl, tr), 2, false, 15, 30);
        // One top bar size is chosen for the larger end area and reused for the middle and the
        // other end, so the three counts differ only in number; each count is at least two.
        int cntTopL = Math.Max(2, (int)Math.Ceiling(tl / topBar.AreaMm2));
        int cntTopM = Math.Max(2, (int)Math.Ceiling(tm / topBar.AreaMm2));
        int cntTopR = Math.Max(2, (int)Math.Ceiling(tr / topBar.AreaMm2));

        CaRebarSpec botBar = SelectBestBar(bot, 2, false, 15, 30);
        int cntBot = Math.Max(2, (int)Math.Ceiling(bot / botBar.AreaMm2));

        b.TopBarSpec = topBar;
        // The largest of the three top counts is stored for the weight estimate, which treats it
        // as running the full span.
        b.TopBarCount = Math.Max(cntTopL, Math.Max(cntTopM, cntTopR));
        b.BotBarSpec = botBar;
        b.BotBarCount = cntBot;

        b.TopLeftCallout = string.Format(Inv, "{0}-{1}", cntTopL, topBar.Designation);
        b.TopMidCallout = string.Format(Inv, "{0}-{1}", cntTopM, topBar.Designation);
        b.TopRightCallout = string.Format(Inv, "{0}-{1}", cntTopR, topBar.Designation);
        // Bottom bars are labelled continuous with the localized word.
        b.BotCallout = string.Format(Inv, "{0}-{1} {2}", cntBot, botBar.Designation, CaText.Continuous(meta.Lang));

        // Stirrups (CSA A23.3 Cl. 21.4.4.2):
        // s_lo <= min(200/(Av/s), d/4, 150) ; s_mid <= min(d/2, 250)
        double d = Math.Max(200.0, b.DepthMm - 60.0);
        // Effective depth is taken as h minus 60 with a 200 mm floor. For a 400 x 600 beam with
        // Av/s 0.8, the candidates are 200 / 0.8 = 250, 540 / 4 = 135 and 150, giving 135 rounded
        // down to 125 mm; midspan is half of 540, rounded down to 250. Without shear data the end
        // limit uses d / 4 capped at 125.
        int sLo = 100;
        if (b.AvOverS > 0.01)
        {
            sLo = (int)(Math.Floor(Math.Min(200.0 / b.AvOverS, Math.Min(d / 4.0, 150.0)) / 25.0) * 25.0);
        }
        else
        {
            sLo = (int)(Math.Floor(Math.Min(d / 4.0, 125.0) / 25.0) * 25.0);
        }
        // The end spacing stays between 75 and 150 mm, and the midspan spacing is never tighter
        // than the end spacing.
        if (sLo < 75) sLo = 75;
        if (sLo > 150) sLo = 150;

        int sMid = Math.Min(250, (int)(Math.Floor((d / 2.0) / 25.0) * 25.0));
        if (sMid < sLo) sMid = sLo;

        string cc = CaText.Cc(meta.Lang);
        b.StirrupCallout = string.Format(Inv, "10M @ {0} / {1} {2}", sLo, sMid, cc);

        // Torsion & Skin (Art. 10.6.1): if h > 750 mm
        if (b.DepthMm > 750.0 || b.AtOverS > 0.05)
        {
            // Beams deeper than 750 mm, or with more than 0.05 torsion steel per unit length, get
            // 15M skin bars on each face: three per face above 950 mm, two otherwise.
            int skinCount = (b.DepthMm > 950 ? 3 : 2);
            b.SkinTorsionCallout = string.Format(Inv, "{0}-15M {1}", skinCount, CaText.EachFace(meta.Lang));
        }
        else
        {
            b.SkinTorsionCallout = "-";
        }
    }

    /// <summary>
    /// Sets curtain bar size and spacing from the vertical ratio and wall thickness, then sizes
    /// boundary zone bars and extent from thickness and length; the boundary callout is written for
    /// both languages from the same numbers.
    /// </summary>
    private static void AssignShearWallDetailing(ShearWallRow w, ProjectMeta meta)
    {
        // Distributed Reinforcing Curtains (CSA A23.3 Cl. 14.3.1.1 / 21.4.4.4)
        CaRebarSpec barDist = w.VerticalRatio > 0.0055 ? CaRebar.Bar20M : CaRebar.Bar15M;
        // Required area per metre of wall length across both faces: ratio x thickness x 1000, so a
        // 300 mm wall at 0.003 needs 900 mm²/m.
        double asNeed = Math.Max(0.0025, w.VerticalRatio) * w.ThicknessMm * 1000.0; // mm2/m
        // Spacing that gives two bars, one per face, the required area. For a bar of 200 mm², 2 x
        // 200 x 1000 / 900 gives 444 mm, which the next line caps at 300.
        double s1 = 2.0 * barDist.AreaMm2 * 1000.0 / asNeed;
        // The spacing is rounded down to 25 mm and held between 100 and 300 mm.
        int sSpec = (int)(Math.Floor(Math.Min(300.0, s1) / 25.0) * 25.0);
        if (sSpec < 100) sSpec = 100;
        if (sSpec > 300) sSpec = 300;

        w.DistBarSpec = barDist;
        w.DistSpacingMm = sSpec;

        string cc = CaText.Cc(meta.Lang);
        w.CurtainCallout = string.Format(Inv, "{0} @ {1} {2} {3} {4}", barDist.Designation, sSpec, cc, CaText.EachWay(meta.Lang), CaText.EachFace(meta.Lang));

        // Boundary Zones / Hoops (CSA A23.3 Cl. 21.5.7)
        int hoopBarSize = w.ThicknessMm >= 350.0 ? 8 : 6;
        // Walls at least 350 mm thick get eight 25M boundary bars, thinner walls six 20M bars; the
        // bar count is written straight into the callout text.
        string hoopBarTag = w.ThicknessMm >= 350.0 ? "25M" : "20M";
        // Boundary zone length is 15 percent of wall length rounded to 50 mm and kept within
        // 450..1200; a 4000 mm wall gives 600 mm, and a 2000 mm wall is raised to 450.
        int czLength = Math.Max(450, (int)(Math.Round(0.15 * w.LengthMm / 50.0) * 50.0));
        if (czLength > 1200) czLength = 1200;

        w.BoundaryZoneCallout = meta.Fr
            ? string.Format(Inv, "{0}-{1} + cadres 10M @ 100 {2} sur {3} mm (Art. 21.5.7)", hoopBarSize, hoopBarTag, cc, czLength)
            : string.Format(Inv, "{0}-{1} + 10M @ 100 {2} hoops over {3} mm (Cl. 21.5.7)", hoopBarSize, hoopBarTag, cc, czLength);
    }

    /// <summary>
    /// Produces four fixed foundation rows: an interior pad, a perimeter pad, a shear wall strip
    /// and an alternative mat. Sizes come from the largest base reaction shared over the distinct
    /// column marks and from the bearing resistance; when no usable reaction exists, a 1400 kN
    /// per-column load is assumed.
    /// </summary>
    private static void BuildFoundationSchedule(
        ProjectMeta meta,
        List<ColumnCell> columns,
        List<ShearWallRow> walls,
        double maxBaseFzKn,
        double maxBaseShearKn,
        List<FoundationRow> output)
    {
        // Foundation templates:
        string cc = CaText.Cc(meta.Lang);
        string ew = CaText.EachWay(meta.Lang);
        string tb = CaText.TopAndBottom(meta.Lang);
        string bottomAbbr = CaText.T(meta.Lang, "BOT", "INF.");
        string topAbbr = CaText.T(meta.Lang, "TOP", "SUP.");

        // calculate sizing based on live base reactions or template sizing
        double qUls = meta.BearingUlsKpa;
        // The reaction is shared over at least four distinct column marks, so template-only runs
        // still divide by four. With 20000 kN and 10 marks, each column gets 2000 kN; at 100 kN or
        // less the 1400 kN default applies.
        int colCountActual = Math.Max(4, columns.Select(c => c.Mark).Distinct(StringComparer.OrdinalIgnoreCase).Count());
        double approxColForce = maxBaseFzKn > 100.0 ? (maxBaseFzKn / colCountActual) : 1400.0;

        // With 1400 kN and q_f 300 kPa the interior load is 1610 kN, needing 5.37 m²; the square
        // side sqrt(5.37) = 2.317 m rounds up to 2400 mm, thickness max(450, 480 rounded up to
        // 500) = 500 mm, and the printed demand is 1610 / 5.76 = 279.5 kPa.
        double pfInt = Math.Max(800.0, approxColForce * 1.15);
        double reqAreaInt = pfInt / qUls;
        double lInt = RoundUpMm(Math.Sqrt(reqAreaInt) * 1000.0, 200);
        lInt = Math.Max(1600.0, Math.Min(4600.0, lInt));
        double tInt = Math.Max(450.0, RoundUpMm(lInt / 5.0, 50));

        output.Add(new FoundationRow
        {
            Mark = "F1",
            TypeLabel = CaText.T(meta.Lang, "Interior Pad Footing", "Semelle isolee interieure"),
            LengthMm = lInt,
            WidthMm = lInt,
            ThicknessMm = tInt,
            FactoredLoadKn = Math.Round(pfInt, 0),
            BearingDemandKpa = Math.Round(pfInt / ((lInt / 1000.0) * (lInt / 1000.0)), 1),
            BotRebarCallout = string.Format(Inv, "20M @ 200 {0} {1} {2}", cc, ew, bottomAbbr),
            TopRebarCallout = "-",
            Notes = CaText.T(meta.Lang, "75 mm bot cover (A23.1 Table 17)", "Enrobage inf. 75 mm (A23.1 Tab. 17)"),
            EstimatedCount = Math.Max(2, colCountActual / 2),
            MainBarSpec = CaRebar.Bar20M,
            MainSpacingMm = 200,
            HasTopMat = false
        });

        // The perimeter load is 70 percent of the column force with a 500 kN floor; 980 kN over
        // 300 kPa needs 3.27 m², giving a 1807 mm side that rounds up to 2000 mm and a 400 mm
        // thickness.
        double lPeri = Math.Max(500.0, approxColForce * 0.7);
        double reqAreaPeri = lPeri / qUls;
        double lPeri2 = RoundUpMm(Math.Sqrt(reqAreaPeri) * 1000.0, 200);
        lPeri2 = Math.Max(1400.0, Math.Min(3800.0, lPeri2));
        double tPeri = Math.Max(400.0, RoundUpMm(lPeri2 / 5.0, 50));

        output.Add(new FoundationRow
        {
            Mark = "F2",
            TypeLabel = CaText.T(meta.Lang, "Perimeter Pad Footing", "Semelle isolee peripherique"),
            LengthMm = lPeri2,
            WidthMm = lPeri2,
            ThicknessMm = tPeri,
            FactoredLoadKn = Math.Round(lPeri, 0),
            BearingDemandKpa = Math.Round(lPeri / ((lPeri2 / 1000.0) * (lPeri2 / 1000.0)), 1),
            BotRebarCallout = string.Format(Inv, "15M @ 200 {0} {1} {2}", cc, ew, bottomAbbr),
            TopRebarCallout = "-",
            Notes = CaText.T(meta.Lang, "Dowels match col. bars", "Goujons selon poteau"),
            EstimatedCount = Math.Max(2, colCountActual - Math.Max(2, colCountActual / 2)),
            MainBarSpec = CaRebar.Bar15M,
            MainSpacingMm = 200,
            HasTopMat = false
        });

        // The strip length is the longest wall plus 1600 mm rounded up to 200, so a 4500 mm wall
        // gives 6200 mm. Width is 2800 mm when base shear exceeds 100 kN and 2400 otherwise, and
        // thickness is width / 3.5 rounded up to 50 with a 650 mm floor, giving 800 or 700 mm.
        double wLen = RoundUpMm((walls.Count > 0 ? walls.Max(w => w.LengthMm) : 4500.0) + 1600.0, 200);
        double wWid = Math.Max(2200.0, RoundUpMm(maxBaseShearKn > 100.0 ? 2800.0 : 2400.0, 200));
        double wThkStr = Math.Max(650.0, RoundUpMm(wWid / 3.5, 50));
        double wLoadKn = Math.Max(1800.0, approxColForce * 1.8);

        output.Add(new FoundationRow
        {
            Mark = "WF1",
            TypeLabel = CaText.T(meta.Lang, "Shear Wall Strip Footing", "Semelle filante de mur"),
            LengthMm = wLen,
            WidthMm = wWid,
            ThicknessMm = wThkStr,
            FactoredLoadKn = Math.Round(wLoadKn, 0),
            BearingDemandKpa = Math.Round(wLoadKn / ((wLen / 1000.0) * (wWid / 1000.0)), 1),
            BotRebarCallout = string.Format(Inv, "20M @ 150 {0} {1} {2}", cc, ew, bottomAbbr),
            TopRebarCallout = string.Format(Inv, "15M @ 200 {0} {1} {2} ({3})", cc, ew, topAbbr, tb),
            Notes = CaText.T(meta.Lang, "Capacity protected (A23.3 Cl. 21.10)", "Protection par capacite (A23.3 Art. 21.10)"),
            EstimatedCount = Math.Max(1, walls.Select(w => w.Mark).Distinct(StringComparer.OrdinalIgnoreCase).Count()),
            MainBarSpec = CaRebar.Bar20M,
            MainSpacingMm = 150,
            HasTopMat = true
        });

        // The mat is a fixed 12 x 12 x 0.9 m block; its load is the largest base reaction, or the
        // interior pad load times the column count, and its demand divides by 144 m² and is capped
        // at 85 percent of q_f. EstimatedCount 0 keeps it out of the weight estimate.
        output.Add(new FoundationRow
        {
            Mark = "MAT1",
            TypeLabel = CaText.T(meta.Lang, "Mat / Raft Foundation (Alt.)", "Radier general (variante)"),
            LengthMm = 12000.0,
            WidthMm = 12000.0,
            ThicknessMm = 900.0,
            FactoredLoadKn = Math.Round(maxBaseFzKn > 0.0 ? maxBaseFzKn : (pfInt * colCountActual), 0),
            BearingDemandKpa = Math.Round(Math.Min(qUls * 0.85, (maxBaseFzKn > 0.0 ? maxBaseFzKn : (pfInt * colCountActual)) / 144.0), 1),
            BotRebarCallout = string.Format(Inv, "25M @ 250 {0} {1} {2}", cc, ew, bottomAbbr),
            TopRebarCallout = string.Format(Inv, "20M @ 300 {0} {1} {2} + standees", cc, ew, topAbbr),
            Notes = CaText.T(meta.Lang, "Add local col. strip extras per SAFE 20", "Ajouter renforts locaux selon SAFE 20"),
            EstimatedCount = 0,
            MainBarSpec = CaRebar.Bar25M,
            MainSpacingMm = 250,
            HasTopMat = true
        });
    }

    /// <summary>
    /// Estimates bar mass per size and element family from the detailed rows: bar counts times
    /// member lengths with lap and hook allowances, plus ties, stirrups, skin bars, wall curtains,
    /// boundary bars and footing mats. Rows come back in fixed size order from 10M to 35M.
    /// </summary>
    private static List<BarWeightRow> ComputeAuxiliaryBarWeights(
        List<ColumnCell> columns,
        List<BeamRow> beams,
        List<ShearWallRow> walls,
        List<FoundationRow> foundations)
    {
        // Only these six sizes get rows; any element whose bar designation is not among them adds
        // nothing for its main bars.
        CaRebarSpec[] rebarBars = new[] { CaRebar.Bar10M, CaRebar.Bar15M, CaRebar.Bar20M, CaRebar.Bar25M, CaRebar.Bar30M, CaRebar.Bar35M };
        Dictionary<string, BarWeightRow> dict = new Dictionary<string, BarWeightRow>(StringComparer.OrdinalIgnoreCase);
        List<BarWeightRow> rows = new List<BarWeightRow>();
        foreach (var rb in rebarBars)
        {
            var r = new BarWeightRow { Bar = rb };
            dict[rb.Designation] = r;
            rows.Add(r);
        }

        // Columns
        foreach (var c in columns)
        {
            if (c.BarSpec != null && dict.ContainsKey(c.BarSpec.Designation))
            {
                // Main column bars are lengthened by 15 percent as a lap allowance, so eight bars
                // over 3.2 m count as 8 x 3.68 m.
                double stockLenM = c.LengthM * 1.15; // + lap splice allowance
                double massSteel = c.BarCount * stockLenM * c.BarSpec.MassKgPerM;
                dict[c.BarSpec.Designation].ColumnsKg += massSteel;
            }
            // Ties (perimeter + hooks) in 10M
            double tiePerim = c.IsCircular ? (Math.PI * Math.Max(0.2, (c.WidthMm - 80.0) / 1000.0)) : (2.0 * Math.Max(0.2, (c.WidthMm + c.DepthMm - 160.0) / 1000.0));
            double stockTieLenM = tiePerim + 0.30; // hook allowance
            double avgS = Math.Max(0.10, (c.TieSpacingEndMm + c.TieSpacingMidMm) / 2000.0);
            int tieCount = (int)Math.Ceiling(c.LengthM / avgS) + 2;
            dict["10M"].ColumnsKg += (tieCount * stockTieLenM * CaRebar.Bar10M.MassKgPerM);
        }

        // Beams
        foreach (var b in beams)
        {
            if (b.TopBarSpec != null && dict.ContainsKey(b.TopBarSpec.Designation))
            {
                // Top bars take a 15 percent allowance and bottom bars 10 percent, each multiplied
                // by the stored bar count over the full span.
                dict[b.TopBarSpec.Designation].BeamsKg += (b.TopBarCount * (b.LengthM * 1.15) * b.TopBarSpec.MassKgPerM);
            }
            if (b.BotBarSpec != null && dict.ContainsKey(b.BotBarSpec.Designation))
            {
                dict[b.BotBarSpec.Designation].BeamsKg += (b.BotBarCount * (b.LengthM * 1.10) * b.BotBarSpec.MassKgPerM);
            }
            // Stirrups (perimeter + hooks) in 10M
            double tiePerim = 2.0 * Math.Max(0.2, (b.WidthMm + b.DepthMm - 140.0) / 1000.0) + 0.25;
            int tieCount = (int)Math.Ceiling(b.LengthM / 0.175) + 2; // assume 175mm average spacing
            dict["10M"].BeamsKg += (tieCount * tiePerim * CaRebar.Bar10M.MassKgPerM);

            // Skin bars
            if (b.DepthMm > 750.0)
            {
                // Four or six 15M skin bars, two or three per face, run the full span for beams
                // deeper than 750 mm, matching the skin callout for those depths.
                int skinCount = (b.DepthMm > 950.0 ? 6 : 4); // 2 faces
                dict["15M"].BeamsKg += (skinCount * b.LengthM * CaRebar.Bar15M.MassKgPerM);
            }
        }

        // Walls
        foreach (var w in walls)
        {
            // Curtains: distributed bars both ways on 2 faces
            if (w.DistBarSpec != null && dict.ContainsKey(w.DistBarSpec.Designation))
            {
                double spacingM = Math.Max(0.1, w.DistSpacingMm / 1000.0);
                double lenM = w.LengthMm / 1000.0;
                // Vertical bars: length / spacing bars, each story height plus 15 percent;
                // horizontal bars: height / spacing bars, each wall length plus 10 percent. The
                // sum is doubled for two faces, and twelve 20M boundary bars with a 20 percent
                // allowance are added for every wall row.
                double massLen = ((lenM / spacingM) * w.HeightM * 1.15) + ((w.HeightM / spacingM) * lenM * 1.10);
                massLen *= 2.0; // 2 faces each way
                dict[w.DistBarSpec.Designation].WallsKg += (massLen * w.DistBarSpec.MassKgPerM);
            }
            // Boundary zone vertical bars (12 x 20M)
            dict["20M"].WallsKg += (12.0 * (w.HeightM * 1.20) * CaRebar.Bar20M.MassKgPerM);
        }

        // Foundations
        foreach (var f in foundations)
        {
            // Rows with no count, such as the mat, are skipped. Each mat carries bars in both
            // directions: (L / s) bars of length W plus (W / s) bars of length L, doubled when a
            // top mat exists and increased by 8 percent.
            if (f.EstimatedCount <= 0 || f.MainBarSpec == null || !dict.ContainsKey(f.MainBarSpec.Designation)) continue;
            double lM = f.LengthMm / 1000.0;
            double wM = f.WidthMm / 1000.0;
            double spcM = Math.Max(0.1, f.MainSpacingMm / 1000.0);
            double massDir = (f.EstimatedCount * (f.HasTopMat ? 2.0 : 1.0)) * (((lM / spcM) * wM) + ((wM / spcM) * lM)) * 1.08;
            dict[f.MainBarSpec.Designation].FoundationsKg += (massDir * f.MainBarSpec.MassKgPerM);
        }

        return rows;
    }

    /// <summary>
    /// Tries every bar size within the size range, rounds the count up to at least minCount and to
    /// an even number when required, discards counts above 16, and keeps the bar with the lowest
    /// score of steel overage ratio plus 0.02 per bar. For 3000 mm² with bars of 500 and 700 mm²
    /// and even counts, six 500s score 0.12 and six 700s score 0.52. If no size qualifies, 20M is
    /// returned.
    /// </summary>
    private static CaRebarSpec SelectBestBar(double asReqMm2, int minCount, bool evenOnly, int minSize, int maxSize)
    {
        CaRebarSpec bestBar = CaRebar.Bar20M;
        double minWasteScore = double.MaxValue;

        foreach (var b in CaRebar.All)
        {
            if (b.SizeNumber < minSize || b.SizeNumber > maxSize) continue;
            int c = Math.Max(minCount, (int)Math.Ceiling(asReqMm2 / b.AreaMm2));
            if (evenOnly && c % 2 != 0) c++;
            if (c <= 16)
            {
                double wasteScore = ((asReqMm2 > 0 ? (c * b.AreaMm2 - asReqMm2) / asReqMm2 : 0.0) + 0.02 * c);
                // A strictly lower score is needed to replace the current choice, so on a tie the
                // earlier bar in CaRebar.All wins.
                if (wasteScore < minWasteScore)
                {
                    minWasteScore = wasteScore;
                    bestBar = b;
                }
            }
        }
        return bestBar;
    }

    /// <summary>
    /// Rounds up to the next multiple of step, so 2316.6 with step 200 gives 2400, and an exact
    /// multiple stays unchanged.
    /// </summary>
    private static double RoundUpMm(double val, int step) => Math.Ceiling(val / step) * step;

    /// <summary>
    /// Circular sections print as "D" and the diameter, rectangular ones as "b x h" in whole
    /// millimetres.
    /// </summary>
    private static string FormatDim(bool isCirc, double bMm, double hMm)
    {
        if (!isCirc) return string.Format(Inv, "{0:0}x{1:0}", bMm, hMm);
        return string.Format(Inv, "D{0:0}", bMm);
    }

    /// <summary>
    /// Tries the unique name first, then the upper-cased "STORY|LABEL" key that ReadFrameMetas
    /// registers; returns null when neither matches.
    /// </summary>
    private static FrameMeta LookupFrame(Dictionary<string, FrameMeta> map, string uname, string story, string label)
    {
        if (!string.IsNullOrWhiteSpace(uname))
        {
            FrameMeta m;
            if (map.TryGetValue(uname, out m)) return m;
        }
        string k = (story + "|" + label).ToUpperInvariant();
        FrameMeta m2;
        if (map.TryGetValue(k, out m2)) return m2;
        return null;
    }

    /// <summary>
    /// First pass returns the first candidate that is an exact header; only if none is exact does a
    /// second pass return the first header containing a candidate as a case-insensitive substring,
    /// checking candidates in order. Short candidates therefore match whichever header contains
    /// them first.
    /// </summary>
    private static string FindColumn(Etabs.Sdk.Table t, params string[] candidates)
    {
        for (int i = 0; i < candidates.Length; i++)
        {
            if (t.Has(candidates[i])) return candidates[i];
        }
        for (int i = 0; i < candidates.Length; i++)
        {
            string match = t.Columns.FirstOrDefault(c => c.IndexOf(candidates[i], StringComparison.OrdinalIgnoreCase) >= 0);
            if (match != null) return match;
        }
        return null;
    }

    // ──────────────────────────────────────────────────────────────────────────
    // DXF Builders & HTML Unified Package Export
    // ──────────────────────────────────────────────────────────────────────────

    private static string BuildS001GeneralNotesDxf(ProjectMeta meta, List<StoryInfo> stories)
    {
        // Each sheet is 841 x 594 mm; content starts at x 25 in the left column and x 430 in the
        // right, both beginning at y 555 and stacking downward through the shared ref cursor.
        DxfWriter dxf = new DxfWriter(841.0, 594.0);
        string title = meta.Fr ? "NOTES GENERALES ET CRITERES DE CONCEPTION" : "GENERAL STRUCTURAL NOTES & DESIGN CRITERIA";
        dxf.AddTitleBlock(meta, "S001", title);

        double x = 25.0;
        double y = 555.0;

        // 1. Governing Codes
        dxf.AddSectionHeading(x, ref y, meta.Fr ? "1. CODES ET NORMES APPLICABLES" : "1. GOVERNING CODES & STANDARDS");
        dxf.AddBullet(x, ref y, meta.Fr ? "Code du batiment : CNB 2020 + " + meta.Profile.CodeNameFr : "Building Code: NBCC 2020 + " + meta.Profile.CodeNameEn);
        dxf.AddBullet(x, ref y, meta.Fr ? "Beton arme : CSA A23.3-19 (Calcul des ouvrages en beton)" : "Reinforced Concrete: CSA A23.3-19 (Design of Concrete Structures)");
        dxf.AddBullet(x, ref y, meta.Fr ? "Materiaux beton : CSA A23.1 / A23.2 (Beton : constituants et execution)" : "Concrete Materials: CSA A23.1 / A23.2 (Concrete Materials & Construction)");
        dxf.AddBullet(x, ref y, meta.Fr ? string.Format(Inv, "Armature : CSA G30.18 Nuance {0:0}W (soudable, Es = 200 000 MPa)", meta.FyMpa) : string.Format(Inv, "Reinforcing Steel: CSA G30.18 Grade {0:0}W (weldable, Es = 200,000 MPa)", meta.FyMpa));
        dxf.AddBullet(x, ref y, meta.Fr ? "Facteurs de tenue : phi_c = 0.65 (beton), phi_s = 0.85 (acier), CSA A23.3 Art. 8.4" : "Material Resistance Factors: phi_c = 0.65 (concrete), phi_s = 0.85 (steel), CSA A23.3 Cl. 8.4");

        // Extra gap between sections, added on top of the spacing each bullet and heading already
        // applies.
        y -= 8.0;

        // 2. Design Loads
        dxf.AddSectionHeading(x, ref y, meta.Fr ? "2. CHARGES DE CONCEPTION ET PARAMETRES SISMIQUES" : "2. DESIGN LOADS & SEISMIC PARAMETERS");
        // Load rows are descriptive text, except the seismic row, which prints the category, IE,
        // the total height and the story count read earlier.
        var dataLoads = new List<string[]>
        {
            new string[] { meta.Fr ? "Charges permanentes (D)" : "Dead Loads (D)", meta.Fr ? "Poids propre + 1.5 kPa surcharges + 0.5 kPa cloisons" : "Self-weight + 1.5 kPa SDL + 0.5 kPa partitions" },
            new string[] { meta.Fr ? "Surcharges (L)" : "Live Loads (L)", meta.Fr ? "Selon CNB Tableau 4.1.5.3 (Usage du batiment)" : "Per NBCC Table 4.1.5.3 (Occupancy)" },
            new string[] { meta.Fr ? "Neige (S) / Vent (W)" : "Snow (S) / Wind (W)", meta.Fr ? "Donnees climatiques CNB Annexe C (1/50 ans)" : "NBCC Appendix C Climatic Data (1-in-50 yr)" },
            new string[] { meta.Fr ? "Categorie sismique" : "Seismic Category", meta.SeismicCategory + string.Format(Inv, " | IE = {0:0.0} | H = {1:0.0} m ({2} etages)", meta.IE, meta.TotalHeightM, stories.Count) },
            new string[] { "SFRS", meta.SfrsName + string.Format(Inv, " (Rd={0:0.0}, Ro={1:0.0})", meta.Rd, meta.Ro) }
        };
        // A two-column table of 125 and 260 mm, ending at x 410, which keeps it clear of the right
        // column at x 430.
        y = dxf.AddTable(x, y, new double[] { 125.0, 260.0 }, new string[] { meta.Fr ? "Parametre" : "Parameter", meta.Fr ? "Critere / Valeur" : "Criterion / Value" }, dataLoads, 6.5);

        y -= 10.0;

        // 3. Geotechnical ULS/SLS
        dxf.AddSectionHeading(x, ref y, meta.Fr ? "3. GEOTECHNIQUE ET FONDATIONS (CNB 4.2 / A23.3 ART. 21.10)" : "3. GEOTECHNICAL & FOUNDATIONS (NBCC 4.2 / A23.3 CL. 21.10)");
        dxf.AddBullet(x, ref y, meta.Fr ? string.Format(Inv, "Capacite portante ponderee ELU (ULS) : q_f = {0:0} kPa (non admissible qa).", meta.BearingUlsKpa) : string.Format(Inv, "Factored ULS Bearing Resistance: q_f = {0:0} kPa (NOT allowable qa).", meta.BearingUlsKpa));
        dxf.AddBullet(x, ref y, meta.Fr ? string.Format(Inv, "Tassement admissible ELS (SLS) : <= {0:0} mm total.", meta.SettlementSlsMm) : string.Format(Inv, "Allowable SLS Settlement: <= {0:0} mm total.", meta.SettlementSlsMm));
        dxf.AddBullet(x, ref y, meta.Fr ? "Fondations SFRS : verification par capacite (A23.3 Art. 21.10 / CNB 4.1.8.16)." : "SFRS Foundations: Capacity-protected check (A23.3 Cl. 21.10 / NBCC 4.1.8.16).");

        // RIGHT COLUMN
        double x2 = 430.0;
        // The right column starts at the same top as the left one, so the two stacks are
        // independent and only share the sheet's bottom margin.
        double y2 = 555.0;

        dxf.AddSectionHeading(x2, ref y2, meta.Fr ? "4. BETON, EXPOSITION ET ENROBAGE (CSA A23.1 TAB. 17)" : "4. CONCRETE MIX, EXPOSURE & CLEAR COVER (CSA A23.1 TABLE 17)");
        // Up to 40 MPa the modulus comes from the normal-density helper, above it from the general
        // formula at 2400 kg/m³; the value is printed under the cover table.
        double ecFc = meta.FcMpa <= 40 ? CaConcrete.EcNormal(meta.FcMpa) : CaConcrete.Ec(meta.FcMpa, 2400.0);
        // Footing strength is the project f'c minus 5 MPa with a 30 MPa floor, and the
        // exposed-concrete row uses at least 35 MPa; each cover value comes from
        // CaConcrete.ClearCoverMm for that member type and exposure.
        var concreteData = new List<string[]>
        {
            new string[] { meta.Fr ? "Semelles / Fondations" : "Footings / Foundations", string.Format(Inv, "{0:0} MPa", Math.Max(30.0, meta.FcMpa - 5.0)), "S-2 / F-2", "75 mm (" + (meta.Fr ? "terre" : "earth") + ")" },
            new string[] { meta.Fr ? "Poteaux & Murs" : "Columns & Shear Walls", string.Format(Inv, "{0:0} MPa", meta.FcMpa), meta.ExposureLabel, string.Format(Inv, "{0:0} mm", CaConcrete.ClearCoverMm(CaCoverMemberType.BeamOrColumn, meta.Exposure, 25.2, 20.0)) },
            new string[] { meta.Fr ? "Poutres" : "Beams", string.Format(Inv, "{0:0} MPa", meta.FcMpa), meta.ExposureLabel, string.Format(Inv, "{0:0} mm", CaConcrete.ClearCoverMm(CaCoverMemberType.BeamOrColumn, meta.Exposure, 20.0, 20.0)) },
            new string[] { meta.Fr ? "Dalles interieures" : "Interior Slabs", string.Format(Inv, "{0:0} MPa", meta.FcMpa), "N", string.Format(Inv, "{0:0} mm", CaConcrete.ClearCoverMm(CaCoverMemberType.SlabOrWall, CaExposureClass.N, 16.0, 20.0)) },
            new string[] { meta.Fr ? "Beton expose (C-1)" : "Exposed Concrete (C-1)", string.Format(Inv, "{0:0} MPa", Math.Max(35.0, meta.FcMpa)), "C-1 / A-1", string.Format(Inv, "{0:0} mm", CaConcrete.ClearCoverMm(CaCoverMemberType.SlabOrWall, CaExposureClass.C_A, 16.0, 20.0)) }
        };
        y2 = dxf.AddTable(x2, y2, new double[] { 125.0, 65.0, 75.0, 110.0 }, new string[] { meta.Fr ? "Element" : "Element", "f'c", meta.Fr ? "Exposition" : "Exposure", CaText.ClearCover(meta.Lang) }, concreteData, 6.5);
        y2 -= 4.0;
        dxf.AddText(x2, y2, 2.8, "S-TEXT", string.Format(Inv, "Ec = {0:N0} MPa (CSA A23.3 Cl. 8.6.2) | Normal density 2400 kg/m3", ecFc));

        y2 -= 10.0;

        // 5. Development & Splice
        dxf.AddSectionHeading(x2, ref y2, meta.Fr ? string.Format(Inv, "5. ANCRAGE ET CHEVAUCHEMENT (CSA A23.3 CH. 12, f'c={0:0}, fy={1:0})", meta.FcMpa, meta.FyMpa) : string.Format(Inv, "5. DEVELOPMENT & LAP SPLICE LENGTHS (CSA A23.3 CH. 12, f'c={0:0}, fy={1:0})", meta.FcMpa, meta.FyMpa));
        var ldData = new List<string[]>();
        CaRebarSpec[] rebarBars = new[] { CaRebar.Bar10M, CaRebar.Bar15M, CaRebar.Bar20M, CaRebar.Bar25M, CaRebar.Bar30M, CaRebar.Bar35M };
        foreach (var rb in rebarBars)
        {
            // Each bar's development length is rounded up to 25 mm before it feeds the lap
            // lengths, which are rounded up again, so laps are multiples of 25 mm computed from
            // the rounded length.
            double simpLd = RoundUpMm(CaDetailing.SimplifiedTensionLdMm(rb.NominalDiameterMm, meta.FyMpa, meta.FcMpa, 1.0, 1.0, 1.0, true), 25);
            double lapClassA = RoundUpMm(CaDetailing.TensionLapSpliceMm(simpLd, CaLapSpliceClass.ClassA), 25);
            double lapClassB = RoundUpMm(CaDetailing.TensionLapSpliceMm(simpLd, CaLapSpliceClass.ClassB), 25);
            double lapWall = RoundUpMm(CaDetailing.TensionLapSpliceMm(simpLd, CaLapSpliceClass.ShearWallClause21_5), 25);
            double compLd = RoundUpMm(CaDetailing.CompressionLapSpliceMm(rb.NominalDiameterMm, meta.FyMpa), 25);
            ldData.Add(new string[] { rb.Designation, rb.NominalDiameterMm.ToString("0.0", Inv), rb.AreaMm2.ToString("0", Inv), simpLd.ToString("0", Inv), lapClassA.ToString("0", Inv), lapClassB.ToString("0", Inv), lapWall.ToString("0", Inv), compLd.ToString("0", Inv) });
        }
        // Eight narrow columns totalling 375 mm fit between x 430 and the sheet frame.
        y2 = dxf.AddTable(x2, y2, new double[] { 38.0, 40.0, 45.0, 48.0, 48.0, 52.0, 52.0, 52.0 }, new string[] { meta.Fr ? "Barre" : "Bar", "db(mm)", "As(mm2)", "ld(mm)", "Cl.A", "Cl.B(1.3)", "Wall(1.5)", "Comp." }, ldData, 6.2);
        y2 -= 6.0;
        dxf.AddText(x2, y2, 2.5, "S-TEXT", meta.Fr ? "Note: Multiplier ld par 1.3 pour barres superieures (k1=1.3). Reduction Art. 12.2.5 interdite en SFRS (Art. 21.2.7.2.1)." : "Note: Multiply ld by 1.3 for top bars (k1=1.3). Excess steel reduction Cl. 12.2.5 prohibited in SFRS (Cl. 21.2.7.2.1).");

        return dxf.Build();
    }

    /// <summary>
    /// Lays the first six distinct column marks across the top and up to twelve stories down the
    /// side, filling each cell from the matching column row, then draws a schematic cross-section
    /// per mark when room remains above the title block.
    /// </summary>
    private static string BuildS101ColumnScheduleDxf(ProjectMeta meta, List<StoryInfo> stories, List<ColumnCell> columns)
    {
        DxfWriter dxf = new DxfWriter(841.0, 594.0);
        string title = meta.Fr ? "BORDEREAU DES POTEAUX (MATRICE REPERE x ETAGE)" : "COLUMN SCHEDULE (MARK x FLOOR LEVEL MATRIX)";
        dxf.AddTitleBlock(meta, "S101", title);

        double x = 25.0;
        double y = 555.0;

        // Unique marks and stories
        var marks = columns.Select(c => c.Mark).Distinct(StringComparer.OrdinalIgnoreCase).Take(6).ToList();
        // Stories are reversed so the top story is the first row; when no stories exist the column
        // rows' own story names are used in their original order.
        var stOrder = stories.Select(s => s.Name).Reverse().Take(12).ToList();
        if (stOrder.Count == 0) stOrder = columns.Select(c => c.Story).Distinct(StringComparer.OrdinalIgnoreCase).Take(12).ToList();

        // Matrix lookup
        Dictionary<string, ColumnCell> lookup = new Dictionary<string, ColumnCell>(StringComparer.OrdinalIgnoreCase);
        // The first column row for each story and mark fills the matrix cell, and cells with no
        // match show "-".
        foreach (var c in columns)
        {
            string k = (c.Story + "|" + c.Mark).ToUpperInvariant();
            if (!lookup.ContainsKey(k)) lookup[k] = c;
        }

        dxf.AddSectionHeading(x, ref y, meta.Fr ? "MATRICE DES POTEAUX (b x h, f'c, ARMATURE LONGITUDINALE, CADRES ART. 21)" : "COLUMN MATRIX (b x h, f'c, LONGITUDINAL BARS, CONFINEMENT HOOPS CL. 21)");

        List<double> cWidths = new List<double> { 75.0 };
        List<string> cHeaders = new List<string> { CaText.Story(meta.Lang) };
        // Each mark gets up to 120 mm, shrinking so all marks fit in 710 mm; six marks get 118.3
        // mm each.
        double blockW = marks.Count > 0 ? Math.Min(120.0, 710.0 / marks.Count) : 120.0;
        foreach (var m in marks)
        {
            cWidths.Add(blockW);
            cHeaders.Add(m);
        }

        List<string[]> rowsData = new List<string[]>();
        foreach (var st in stOrder)
        {
            string[] r = new string[marks.Count + 1];
            r[0] = st;
            for (int j = 0; j < marks.Count; j++)
            {
                string mk = marks[j];
                ColumnCell cel;
                if (lookup.TryGetValue((st + "|" + mk).ToUpperInvariant(), out cel))
                {
                    // Cell text packs dimensions, f'c, longitudinal bars and both tie spacings;
                    // long values are shortened with ".." by the table's width fit.
                    r[j + 1] = string.Format(Inv, "{0} | {1:0}MPa | {2} | {3}", FormatDim(cel.IsCircular, cel.WidthMm, cel.DepthMm), cel.FcMpa, cel.LongBarCallout, string.Format(Inv, "10M@{0}/{1}", cel.TieSpacingEndMm, cel.TieSpacingMidMm));
                }
                else
                {
                    r[j + 1] = "-";
                }
            }
            rowsData.Add(r);
        }
        y = dxf.AddTable(x, y, cWidths.ToArray(), cHeaders.ToArray(), rowsData, 8.5);

        // Draw mini cross-sections below
        y -= 14.0;
        // Mini sections are drawn only when the matrix ended above y 140, leaving room for the
        // heading, the 36 mm boxes and their two text lines.
        if (y > 140.0)
        {
            dxf.AddSectionHeading(x, ref y, meta.Fr ? "COUPES SCHEMATIQUES DES POTEAUX (REPERES TYPES)" : "TYPICAL COLUMN MINI CROSS-SECTIONS");
            double boxSize = 36.0;
            double curX = x + 15.0;
            for (int j = 0; j < marks.Count; j++)
            {
                // Each mini section shows the first column row with that mark, and the drawings
                // advance 120 mm to the right per mark.
                ColumnCell srcCol = columns.FirstOrDefault(c => string.Equals(c.Mark, marks[j], StringComparison.OrdinalIgnoreCase));
                if (srcCol != null)
                {
                    DrawMiniColumnSection(dxf, curX, y - boxSize - 6.0, boxSize, srcCol);
                    curX += 120.0;
                }
            }
        }

        return dxf.Build();
    }

    /// <summary>
    /// Draws a schematic section in a box of the given size at (x, y): an outer outline, an inner
    /// tie line and 1 mm rebar dots, with the mark and callouts written below.
    /// </summary>
    private static void DrawMiniColumnSection(DxfWriter dxf, double x, double y, double size, ColumnCell c)
    {
        if (c.IsCircular)
        {
            // For circular sections the tie circle is at 80 percent of the radius and the bars are
            // spaced evenly at 72 percent, with 6 to 16 dots drawn.
            double r = size * 0.5;
            double cx = x + r;
            double cy = y + r;
            dxf.AddCircle(cx, cy, r, "S-TABL");
            dxf.AddCircle(cx, cy, r * 0.8, "S-REBAR");
            int numBars = Math.Max(6, Math.Min(16, c.BarCount));
            for (int i = 0; i < numBars; i++)
            {
                double theta = 2.0 * Math.PI * i / numBars;
                dxf.AddCircle(cx + r * 0.72 * Math.Cos(theta), cy + r * 0.72 * Math.Sin(theta), 1.0, "S-REBAR");
            }
        }
        else
        {
            dxf.AddRect(x, y, size, size, "S-TABL");
            dxf.AddRect(x + 3.0, y + 3.0, size - 6.0, size - 6.0, "S-REBAR");
            int numBars = Math.Max(4, Math.Min(16, c.BarCount));
            // Bars are spread on a square grid with perSide dots on the top and bottom edges and
            // the interior positions on the left and right; 8 bars give 3 per side and 8 dots, and
            // 12 bars give 4 per side and 12 dots.
            int perSide = Math.Max(2, (numBars + 4) / 4);
            double step = size - 10.0;
            double startX = x + 5.0;
            double startY = y + 5.0;
            for (int j = 0; j < perSide; j++)
            {
                // offset runs from 0 to 1 along each edge; the corner dots come from the top and
                // bottom loops, so the side loops add only interior positions.
                double offset = (perSide == 1) ? 0.5 : (double)j / (perSide - 1);
                dxf.AddCircle(startX + offset * step, startY, 1.0, "S-REBAR"); // bottom
                dxf.AddCircle(startX + offset * step, startY + step, 1.0, "S-REBAR"); // top
                if (j > 0 && j < perSide - 1)
                {
                    dxf.AddCircle(startX, startY + offset * step, 1.0, "S-REBAR"); // left
                    dxf.AddCircle(startX + step, startY + offset * step, 1.0, "S-REBAR"); // right
                }
            }
        }
        // Mark and size, then the bar and tie callouts, go 6 and 10.5 mm below the box bottom.
        dxf.AddText(x, y - 6.0, 2.8, "S-TEXT", c.Mark + " (" + FormatDim(c.IsCircular, c.WidthMm, c.DepthMm) + ")");
        dxf.AddText(x, y - 10.5, 2.4, "S-TEXT", c.LongBarCallout + " | " + c.TieCallout);
    }

    private static string BuildS102BeamScheduleDxf(ProjectMeta meta, List<BeamRow> beams)
    {
        DxfWriter dxf = new DxfWriter(841.0, 594.0);
        string title = meta.Fr ? "BORDEREAU DES POUTRES EN BETON ARME" : "REINFORCED CONCRETE BEAM SCHEDULE";
        dxf.AddTitleBlock(meta, "S102", title);

        double x = 25.0;
        double y = 555.0;
        dxf.AddSectionHeading(x, ref y, meta.Fr ? "POUTRES — DIMENSIONS, ARMATURES SUP./INF., ETRIERS ET ARMATURE DE PEAU (h > 750 mm)" : "BEAMS — DIMENSIONS, TOP (L/M/R), BOTTOM, STIRRUPS & SKIN/TORSION BARS (h > 750 mm)");

        double[] widths = { 65.0, 65.0, 70.0, 75.0, 75.0, 75.0, 100.0, 130.0, 125.0 };
        string[] headers = { meta.Fr ? "Repere" : "Mark", CaText.Story(meta.Lang), "b x h (mm)", meta.Fr ? "Sup. Gauche" : "Top Left", meta.Fr ? "Sup. Milieu" : "Top Mid", meta.Fr ? "Sup. Droite" : "Top Right", meta.Fr ? "Inferieur" : "Bottom", meta.Fr ? "Etriers (c/c)" : "Stirrups (c/c)", meta.Fr ? "Peau / Torsion" : "Skin / Torsion" };
        List<string[]> rows = new List<string[]>();

        // At most 38 beams are passed to the table, which may draw fewer if the 95 mm margin is
        // reached; the HTML package lists every beam.
        foreach (var b in beams.Take(38))
        {
            rows.Add(new string[]
            {
                b.Mark,
                b.Story,
                string.Format(Inv, "{0:0}x{1:0}", b.WidthMm, b.DepthMm),
                b.TopLeftCallout,
                b.TopMidCallout,
                b.TopRightCallout,
                b.BotCallout,
                b.StirrupCallout,
                b.SkinTorsionCallout
            });
        }
        y = dxf.AddTable(x, y, widths, headers, rows, 7.2);

        y -= 8.0;
        dxf.AddText(x, y, 2.6, "S-TEXT", meta.Fr ? "Notes: Armature de peau obligatoire sur chaque face (2 FACES) si h > 750 mm (CSA A23.3 Art. 10.6.1). Etriers fermes avec crochets a 135 deg dans les zones de rotule plastique (2h)." : "Notes: Skin reinforcement required on each face (E.F.) where h > 750 mm (CSA A23.3 Cl. 10.6.1). Closed seismic stirrups with 135 deg hooks in plastic hinge zones (2h).");
        return dxf.Build();
    }

    private static string BuildS103ShearWallScheduleDxf(ProjectMeta meta, List<ShearWallRow> walls, List<CouplingBeamRow> couplingBeams)
    {
        DxfWriter dxf = new DxfWriter(841.0, 594.0);
        string title = meta.Fr ? "BORDEREAU DES MURS DE CISAILLEMENT ET LINTEAUX DE COUPLAGE" : "SHEAR WALL & COUPLING BEAM SCHEDULE";
        dxf.AddTitleBlock(meta, "S103", title);

        double x = 25.0;
        double y = 555.0;
        dxf.AddSectionHeading(x, ref y, meta.Fr ? "1. MURS DE CISAILLEMENT — NAPPES REPARTIES (2 DIR 2 FACES) ET ZONES DE RIVE (ART. 21.5.7)" : "1. SHEAR WALLS — DISTRIBUTED CURTAINS (E.W. E.F.) & BOUNDARY ZONES (CL. 21.5.7)");

        double[] wWidths = { 65.0, 65.0, 85.0, 55.0, 210.0, 300.0 };
        string[] wHeaders = { meta.Fr ? "Repere" : "Pier Mark", CaText.Story(meta.Lang), "bw x lw (mm)", "f'c (MPa)", meta.Fr ? "Nappes reparties (2 DIR 2 FACES)" : "Distributed Curtains (E.W. E.F.)", meta.Fr ? "Zones de rive / Confinement (Art. 21.5.7)" : "Boundary / End Zones (Cl. 21.5.7)" };
        List<string[]> wRows = new List<string[]>();
        // Up to 18 walls and then up to 12 coupling beams are scheduled, with the coupling table
        // starting 14 mm below where the wall table ended.
        foreach (var w in walls.Take(18))
        {
            wRows.Add(new string[]
            {
                w.Mark,
                w.Story,
                string.Format(Inv, "{0:0}x{1:0}", w.ThicknessMm, w.LengthMm),
                w.FcMpa.ToString("0", Inv),
                w.CurtainCallout,
                w.BoundaryZoneCallout
            });
        }
        y = dxf.AddTable(x, y, wWidths, wHeaders, wRows, 7.5);

        y -= 14.0;
        dxf.AddSectionHeading(x, ref y, meta.Fr ? "2. LINTEAUX DE COUPLAGE (CSA A23.3 ART. 21.5.8)" : "2. COUPLING BEAMS (CSA A23.3 CL. 21.5.8)");

        double[] cWidths = { 70.0, 65.0, 85.0, 70.0, 130.0, 210.0, 150.0 };
        string[] cHeaders = { meta.Fr ? "Repere" : "Mark", CaText.Story(meta.Lang), "bw x h (mm)", "lu (mm)", meta.Fr ? "Type" : "Type", meta.Fr ? "Armature principale" : "Main Reinforcement", meta.Fr ? "Armature transversale" : "Transverse Hoops" };
        List<string[]> cRows = new List<string[]>();
        foreach (var cb in couplingBeams.Take(12))
        {
            cRows.Add(new string[]
            {
                cb.Mark,
                cb.Story,
                string.Format(Inv, "{0:0}x{1:0}", cb.WidthMm, cb.DepthMm),
                cb.ClearSpanMm.ToString("0", Inv),
                cb.ReinfType,
                cb.MainRebarCallout,
                cb.TransverseCallout
            });
        }
        y = dxf.AddTable(x, y, cWidths, cHeaders, cRows, 7.5);

        return dxf.Build();
    }

    private static string BuildS104FoundationScheduleDxf(ProjectMeta meta, List<FoundationRow> foundations, List<BarWeightRow> barWeights)
    {
        DxfWriter dxf = new DxfWriter(841.0, 594.0);
        string title = meta.Fr ? "BORDEREAU DES FONDATIONS ET SOMMAIRE AUXILIAIRE" : "FOUNDATION SCHEDULE & AUXILIARY BAR WEIGHT SUMMARY";
        dxf.AddTitleBlock(meta, "S104", title);

        double x = 25.0;
        double y = 555.0;
        dxf.AddSectionHeading(x, ref y, meta.Fr ? string.Format(Inv, "1. BORDEREAU DES SEMELLES ET RADIER (ELU q_f = {0:0} kPa, ELS <= {1:0} mm)", meta.BearingUlsKpa, meta.SettlementSlsMm) : string.Format(Inv, "1. FOOTING & MAT SCHEDULE (ULS q_f = {0:0} kPa, SLS <= {1:0} mm)", meta.BearingUlsKpa, meta.SettlementSlsMm));

        double[] fWidths = { 55.0, 125.0, 105.0, 60.0, 145.0, 145.0, 145.0 };
        string[] fHeaders = { meta.Fr ? "Repere" : "Mark", meta.Fr ? "Type de semelle" : "Footing Type", "L x W x T (mm)", "Pf (kN)", meta.Fr ? "Armature inferieure" : "Bottom Reinforcement", meta.Fr ? "Armature superieure" : "Top Reinforcement", meta.Fr ? "Notes" : "Notes" };
        List<string[]> fRows = new List<string[]>();
        foreach (var f in foundations)
        {
            fRows.Add(new string[]
            {
                f.Mark,
                f.TypeLabel,
                string.Format(Inv, "{0:0}x{1:0}x{2:0}", f.LengthMm, f.WidthMm, f.ThicknessMm),
                f.FactoredLoadKn.ToString("0", Inv),
                f.BotRebarCallout,
                f.TopRebarCallout,
                f.Notes
            });
        }
        // All four foundation rows are drawn, followed by the weight table when enabled, which
        // starts 16 mm lower and ends with a totals row recomputed from the bar rows.
        y = dxf.AddTable(x, y, fWidths, fHeaders, fRows, 8.0);

        if (meta.IncludeBarWeightSummary)
        {
            y -= 16.0;
            dxf.AddSectionHeading(x, ref y, meta.Fr ? "2. ESTIMATION AUXILIAIRE DE MASSE D'ARMATURE (kg — NON PLANS DE POSE RSIC)" : "2. AUXILIARY REINFORCING BAR WEIGHT ESTIMATE (kg — NOT RSIC PLACING DRAWINGS)");

            double[] bWidths = { 65.0, 75.0, 115.0, 115.0, 115.0, 115.0, 125.0 };
            string[] bHeaders = { meta.Fr ? "Barre" : "Bar Size", "kg/m", CaText.Column(meta.Lang) + " (kg)", CaText.Beam(meta.Lang) + " (kg)", CaText.ShearWall(meta.Lang) + " (kg)", CaText.Foundation(meta.Lang) + " (kg)", "TOTAL (kg)" };
            List<string[]> bRows = new List<string[]>();
            foreach (var bw in barWeights)
            {
                bRows.Add(new string[]
                {
                    bw.Bar.Designation,
                    bw.Bar.MassKgPerM.ToString("0.000", Inv),
                    bw.ColumnsKg.ToString("0.0", Inv),
                    bw.BeamsKg.ToString("0.0", Inv),
                    bw.WallsKg.ToString("0.0", Inv),
                    bw.FoundationsKg.ToString("0.0", Inv),
                    bw.TotalKg.ToString("0.0", Inv)
                });
            }
            bRows.Add(new string[] { "TOTAL", "-", barWeights.Sum(r => r.ColumnsKg).ToString("0.0", Inv), barWeights.Sum(r => r.BeamsKg).ToString("0.0", Inv), barWeights.Sum(r => r.WallsKg).ToString("0.0", Inv), barWeights.Sum(r => r.FoundationsKg).ToString("0.0", Inv), barWeights.Sum(r => r.TotalKg).ToString("0.0", Inv) });
            y = dxf.AddTable(x, y, bWidths, bHeaders, bRows, 7.2);
        }

        return dxf.Build();
    }

    /// <summary>
    /// Builds one self-contained HTML page with a sheet block for S001 to S104, each with a header,
    /// full-length tables and a seal block, using inline CSS so it prints without external files.
    /// Text from the model and settings passes through HtmlEnc; numbers are formatted with the
    /// invariant culture.
    /// </summary>
    private static string BuildUnifiedHtmlPackage(
        ProjectMeta meta,
        List<StoryInfo> stories,
        List<ColumnCell> columns,
        List<BeamRow> beams,
        List<ShearWallRow> walls,
        List<CouplingBeamRow> couplingBeams,
        List<FoundationRow> foundations,
        List<BarWeightRow> barWeights)
    {
        bool isFr = meta.Fr;
        StringBuilder html = new StringBuilder();

        html.AppendLine("<!DOCTYPE html>");
        // The page language follows the sheet language so browsers and screen readers treat the
        // text as Canadian French or English.
        html.AppendLine("<html lang=\"" + (isFr ? "fr-CA" : "en-CA") + "\">");
        html.AppendLine("<head>");
        html.AppendLine("<meta charset=\"utf-8\" />");
        html.AppendLine("<title>" + HtmlEnc(meta.ProjectName) + " — " + (isFr ? "Plans de structure et bordereaux" : "Canadian EOR Structural Schedules") + "</title>");
        html.AppendLine("<style>");
        html.AppendLine("body{font-family:'Segoe UI',Arial,sans-serif;color:#1b2430;margin:0;padding:24px;background:#f5f7fa;}");
        // Each sheet block forces a page break after it when printed, except the last, so every
        // schedule starts on its own page.
        html.AppendLine(".sheet{background:#fff;border:1px solid #cfd8e3;border-radius:6px;padding:24px;margin-bottom:24px;box-shadow:0 1px 4px rgba(0,0,0,0.06);page-break-after:always;}");
        html.AppendLine(".sheet:last-child{page-break-after:auto;}");
        html.AppendLine(".sheet-hdr{display:flex;justify-content:space-between;align-items:flex-start;border-bottom:2px solid #163a5f;padding-bottom:10px;margin-bottom:16px;}");
        html.AppendLine(".sheet-num{font-size:20px;font-weight:700;color:#163a5f;letter-spacing:0.5px;}");
        html.AppendLine(".meta-grid{display:grid;grid-template-columns:repeat(3,1fr);gap:10px;margin-bottom:14px;font-size:13px;}");
        html.AppendLine(".meta-card{background:#f8fafc;border:1px solid #e2e8f0;border-radius:4px;padding:8px 10px;}");
        html.AppendLine("h2{font-size:15px;color:#163a5f;margin:16px 0 8px 0;border-left:4px solid #2b6cb0;padding-left:8px;}");
        html.AppendLine("table{width:100%;border-collapse:collapse;font-size:12px;margin-bottom:14px;}");
        html.AppendLine("th{background:#163a5f;color:#fff;text-align:left;padding:6px 8px;border:1px solid #163a5f;}");
        html.AppendLine("td{padding:5px 8px;border:1px solid #cbd5e1;vertical-align:top;}");
        html.AppendLine("tr:nth-child(even) td{background:#f8fafc;}");
        html.AppendLine(".seal-box{border:2px dashed #475569;padding:12px;margin-top:14px;display:flex;justify-content:space-between;font-size:12px;background:#fcfdff;}");
        html.AppendLine(".disclaimer{font-size:11px;color:#475569;border-top:1px solid #cbd5e1;padding-top:8px;margin-top:12px;}");
        html.AppendLine("@media print{body{background:#fff;padding:0;}.sheet{box-shadow:none;border:none;margin:0;padding:12px;}}");
        html.AppendLine("</style>");
        html.AppendLine("</head>");
        html.AppendLine("<body>");

        // Header/S001
        html.AppendLine("<div class=\"sheet\">");
        AppendHtmlSheetHeader(html, meta, "S001", isFr ? "Notes générales et critères de conception" : "General Structural Notes & Design Criteria");
        html.AppendLine("<div class=\"meta-grid\">");
        html.AppendLine("<div class=\"meta-card\"><strong>" + (isFr ? "Code applicable" : "Governing Code") + ":</strong><br/>" + HtmlEnc(isFr ? meta.Profile.CodeNameFr : meta.Profile.CodeNameEn) + " + CSA A23.3-19</div>");
        html.AppendLine("<div class=\"meta-card\"><strong>" + (isFr ? "Catégorie sismique / SFRS" : "Seismic Category / SFRS") + ":</strong><br/>" + HtmlEnc(meta.SeismicCategory + " — " + meta.SfrsName + string.Format(Inv, " (Rd={0:0.0}, Ro={1:0.0})", meta.Rd, meta.Ro)) + "</div>");
        html.AppendLine("<div class=\"meta-card\"><strong>" + (isFr ? "Matériaux" : "Materials") + ":</strong><br/>" + string.Format(Inv, "f'c = {0:0} MPa, fy = {1:0}W MPa (CSA G30.18), &phi;c=0.65, &phi;s=0.85", meta.FcMpa, meta.FyMpa) + "</div>");
        html.AppendLine("</div>");

        html.AppendLine("<h2>" + (isFr ? "1. Béton, classe d'exposition et enrobage libre (CSA A23.1 Tableau 17)" : "1. Concrete Mix, Exposure Class & Clear Cover (CSA A23.1 Table 17)") + "</h2>");
        html.AppendLine("<table><thead><tr><th>" + (isFr ? "Élément" : "Element") + "</th><th>f'c (MPa)</th><th>" + (isFr ? "Exposition" : "Exposure") + "</th><th>" + HtmlEnc(CaText.ClearCover(meta.Lang)) + "</th></tr></thead><tbody>");
        // The HTML cover table has four rows matching the first four DXF rows, without the
        // exposed-concrete row, and uses the same strength and cover calculations.
        html.AppendLine(string.Format(Inv, "<tr><td>{0}</td><td>{1:0}</td><td>S-2 / F-2</td><td>75 mm ({2})</td></tr>", isFr ? "Semelles / Fondations" : "Footings / Foundations", Math.Max(30.0, meta.FcMpa - 5.0), isFr ? "coulé contre terre" : "cast against earth"));
        html.AppendLine(string.Format(Inv, "<tr><td>{0}</td><td>{1:0}</td><td>{2}</td><td>{3:0} mm</td></tr>", isFr ? "Poteaux et murs" : "Columns & Shear Walls", meta.FcMpa, HtmlEnc(meta.ExposureLabel), CaConcrete.ClearCoverMm(CaCoverMemberType.BeamOrColumn, meta.Exposure, 25.2, 20.0)));
        html.AppendLine(string.Format(Inv, "<tr><td>{0}</td><td>{1:0}</td><td>{2}</td><td>{3:0} mm</td></tr>", isFr ? "Poutres" : "Beams", meta.FcMpa, HtmlEnc(meta.ExposureLabel), CaConcrete.ClearCoverMm(CaCoverMemberType.BeamOrColumn, meta.Exposure, 20.0, 20.0)));
        html.AppendLine(string.Format(Inv, "<tr><td>{0}</td><td>{1:0}</td><td>N</td><td>{2:0} mm</td></tr>", isFr ? "Dalles intérieures" : "Interior Slabs", meta.FcMpa, CaConcrete.ClearCoverMm(CaCoverMemberType.SlabOrWall, CaExposureClass.N, 16.0, 20.0)));
        html.AppendLine("</tbody></table>");

        html.AppendLine("<h2>" + (isFr ? "2. Longueurs d'ancrage et de chevauchement (CSA A23.3 Ch. 12)" : "2. Standard Development & Lap Splice Lengths (CSA A23.3 Ch. 12)") + "</h2>");
        html.AppendLine("<table><thead><tr><th>" + (isFr ? "Barre" : "Bar") + "</th><th>db (mm)</th><th>As (mm&sup2;)</th><th>ld (mm)</th><th>Class A (1.0&middot;ld)</th><th>Class B (1.3&middot;ld)</th><th>" + (isFr ? "Mur Art. 21.5 (1.5&middot;ld)" : "Wall Cl. 21.5 (1.5&middot;ld)") + "</th><th>" + (isFr ? "Compression" : "Compression") + "</th></tr></thead><tbody>");
        // Development and lap lengths are calculated again with the same helpers and rounding as
        // on the S001 sheet, so both outputs show identical values.
        CaRebarSpec[] rebarBars = new[] { CaRebar.Bar10M, CaRebar.Bar15M, CaRebar.Bar20M, CaRebar.Bar25M, CaRebar.Bar30M, CaRebar.Bar35M };
        foreach (var rb in rebarBars)
        {
            double simpLd = RoundUpMm(CaDetailing.SimplifiedTensionLdMm(rb.NominalDiameterMm, meta.FyMpa, meta.FcMpa, 1.0, 1.0, 1.0, true), 25);
            double lapClassA = RoundUpMm(CaDetailing.TensionLapSpliceMm(simpLd, CaLapSpliceClass.ClassA), 25);
            double lapClassB = RoundUpMm(CaDetailing.TensionLapSpliceMm(simpLd, CaLapSpliceClass.ClassB), 25);
            double lapWall = RoundUpMm(CaDetailing.TensionLapSpliceMm(simpLd, CaLapSpliceClass.ShearWallClause21_5), 25);
            double compLd = RoundUpMm(CaDetailing.CompressionLapSpliceMm(rb.NominalDiameterMm, meta.FyMpa), 25);
            html.AppendLine(string.Format(Inv, "<tr><td><strong>{0}</strong></td><td>{1:0.0}</td><td>{2:0}</td><td>{3:0}</td><td>{4:0}</td><td>{5:0}</td><td>{6:0}</td><td>{7:0}</td></tr>", rb.Designation, rb.NominalDiameterMm, rb.AreaMm2, simpLd, lapClassA, lapClassB, lapWall, compLd));
        }
        html.AppendLine("</tbody></table>");

        html.AppendLine("<h2>" + (isFr ? "3. Géotechnique (ELU / ELS)" : "3. Geotechnical Reference (ULS / SLS)") + "</h2>");
        html.AppendLine("<p>" + HtmlEnc(isFr ? string.Format(Inv, "Capacité portante pondérée ELU (ULS) : q_f = {0:0} kPa. Tassement admissible ELS (SLS) : <= {1:0} mm. Les fondations du SFRS doivent satisfaire la protection par capacité selon CSA A23.3 Art. 21.10 et CNB 4.1.8.16.", meta.BearingUlsKpa, meta.SettlementSlsMm) : string.Format(Inv, "Factored ULS Bearing Resistance: q_f = {0:0} kPa. Allowable SLS Settlement: <= {1:0} mm. SFRS foundations shall satisfy capacity-protected design requirements per CSA A23.3 Cl. 21.10 and NBCC 4.1.8.16.", meta.BearingUlsKpa, meta.SettlementSlsMm)) + "</p>");
        AppendHtmlSealBlock(html, meta);
        html.AppendLine("</div>");

        // S101
        html.AppendLine("<div class=\"sheet\">");
        AppendHtmlSheetHeader(html, meta, "S101", isFr ? "Bordereau des poteaux" : "Column Schedule");
        html.AppendLine("<table><thead><tr><th>" + (isFr ? "Repère" : "Mark") + "</th><th>" + HtmlEnc(CaText.Story(meta.Lang)) + "</th><th>b &times; h (mm)</th><th>f'c (MPa)</th><th>" + (isFr ? "Armature longitudinale" : "Longitudinal Bars") + "</th><th>" + (isFr ? "Cadres / Confinement (Art. 21)" : "Ties / Confinement Hoops (Cl. 21)") + "</th></tr></thead><tbody>");
        // Columns are listed as plain rows instead of the DXF's mark-by-story matrix, and no row
        // limit applies.
        foreach (var c in columns)
        {
            html.AppendLine(string.Format(Inv, "<tr><td><strong>{0}</strong></td><td>{1}</td><td>{2}</td><td>{3:0}</td><td>{4}</td><td>{5}</td></tr>", HtmlEnc(c.Mark), HtmlEnc(c.Story), HtmlEnc(FormatDim(c.IsCircular, c.WidthMm, c.DepthMm)), c.FcMpa, HtmlEnc(c.LongBarCallout), HtmlEnc(c.TieCallout)));
        }
        html.AppendLine("</tbody></table>");
        AppendHtmlSealBlock(html, meta);
        html.AppendLine("</div>");

        // S102
        html.AppendLine("<div class=\"sheet\">");
        AppendHtmlSheetHeader(html, meta, "S102", isFr ? "Bordereau des poutres" : "Beam Schedule");
        html.AppendLine("<table><thead><tr><th>" + (isFr ? "Repère" : "Mark") + "</th><th>" + HtmlEnc(CaText.Story(meta.Lang)) + "</th><th>b &times; h (mm)</th><th>" + (isFr ? "Sup. Gauche" : "Top Left") + "</th><th>" + (isFr ? "Sup. Milieu" : "Top Mid") + "</th><th>" + (isFr ? "Sup. Droite" : "Top Right") + "</th><th>" + (isFr ? "Inférieur" : "Bottom") + "</th><th>" + (isFr ? "Étriers" : "Stirrups") + "</th><th>" + (isFr ? "Peau / Torsion" : "Skin / Torsion") + "</th></tr></thead><tbody>");
        foreach (var b in beams)
        {
            html.AppendLine(string.Format(Inv, "<tr><td><strong>{0}</strong></td><td>{1}</td><td>{2:0}&times;{3:0}</td><td>{4}</td><td>{5}</td><td>{6}</td><td>{7}</td><td>{8}</td><td>{9}</td></tr>", HtmlEnc(b.Mark), HtmlEnc(b.Story), b.WidthMm, b.DepthMm, HtmlEnc(b.TopLeftCallout), HtmlEnc(b.TopMidCallout), HtmlEnc(b.TopRightCallout), HtmlEnc(b.BotCallout), HtmlEnc(b.StirrupCallout), HtmlEnc(b.SkinTorsionCallout)));
        }
        html.AppendLine("</tbody></table>");
        AppendHtmlSealBlock(html, meta);
        html.AppendLine("</div>");

        // S103
        html.AppendLine("<div class=\"sheet\">");
        AppendHtmlSheetHeader(html, meta, "S103", isFr ? "Bordereau des murs de cisaillement et linteaux de couplage" : "Shear Wall & Coupling Beam Schedule");
        html.AppendLine("<h2>" + (isFr ? "Murs de cisaillement (Art. 21.5)" : "Shear Walls (Cl. 21.5)") + "</h2>");
        html.AppendLine("<table><thead><tr><th>" + (isFr ? "Repère" : "Pier Mark") + "</th><th>" + HtmlEnc(CaText.Story(meta.Lang)) + "</th><th>bw &times; lw (mm)</th><th>f'c (MPa)</th><th>" + (isFr ? "Nappes réparties" : "Distributed Curtains") + "</th><th>" + (isFr ? "Zones de rive (Art. 21.5.7)" : "Boundary Zones (Cl. 21.5.7)") + "</th></tr></thead><tbody>");
        foreach (var w in walls)
        {
            html.AppendLine(string.Format(Inv, "<tr><td><strong>{0}</strong></td><td>{1}</td><td>{2:0}&times;{3:0}</td><td>{4:0}</td><td>{5}</td><td>{6}</td></tr>", HtmlEnc(w.Mark), HtmlEnc(w.Story), w.ThicknessMm, w.LengthMm, w.FcMpa, HtmlEnc(w.CurtainCallout), HtmlEnc(w.BoundaryZoneCallout)));
        }
        html.AppendLine("</tbody></table>");

        html.AppendLine("<h2>" + (isFr ? "Linteaux de couplage (Art. 21.5.8)" : "Coupling Beams (Cl. 21.5.8)") + "</h2>");
        html.AppendLine("<table><thead><tr><th>" + (isFr ? "Repère" : "Mark") + "</th><th>" + HtmlEnc(CaText.Story(meta.Lang)) + "</th><th>bw &times; h (mm)</th><th>lu (mm)</th><th>Type</th><th>" + (isFr ? "Armature principale" : "Main Reinforcement") + "</th><th>" + (isFr ? "Armature transversale" : "Transverse Hoops") + "</th></tr></thead><tbody>");
        foreach (var cb in couplingBeams)
        {
            html.AppendLine(string.Format(Inv, "<tr><td><strong>{0}</strong></td><td>{1}</td><td>{2:0}&times;{3:0}</td><td>{4:0}</td><td>{5}</td><td>{6}</td><td>{7}</td></tr>", HtmlEnc(cb.Mark), HtmlEnc(cb.Story), cb.WidthMm, cb.DepthMm, cb.ClearSpanMm, HtmlEnc(cb.ReinfType), HtmlEnc(cb.MainRebarCallout), HtmlEnc(cb.TransverseCallout)));
        }
        html.AppendLine("</tbody></table>");
        AppendHtmlSealBlock(html, meta);
        html.AppendLine("</div>");

        // S104
        html.AppendLine("<div class=\"sheet\">");
        AppendHtmlSheetHeader(html, meta, "S104", isFr ? "Bordereau des fondations et sommaire auxiliaire" : "Foundation Schedule & Auxiliary Bar Weight Summary");
        html.AppendLine("<table><thead><tr><th>" + (isFr ? "Repère" : "Mark") + "</th><th>Type</th><th>L &times; W &times; T (mm)</th><th>Pf (kN)</th><th>q_max (kPa)</th><th>" + (isFr ? "Armature inférieure" : "Bottom Rebar") + "</th><th>" + (isFr ? "Armature supérieure" : "Top Rebar") + "</th><th>Notes</th></tr></thead><tbody>");
        foreach (var f in foundations)
        {
            // Only the HTML foundation table adds the bearing demand column, shown to 0.1 kPa.
            html.AppendLine(string.Format(Inv, "<tr><td><strong>{0}</strong></td><td>{1}</td><td>{2:0}&times;{3:0}&times;{4:0}</td><td>{5:0}</td><td>{6:0.0}</td><td>{7}</td><td>{8}</td><td>{9}</td></tr>", HtmlEnc(f.Mark), HtmlEnc(f.TypeLabel), f.LengthMm, f.WidthMm, f.ThicknessMm, f.FactoredLoadKn, f.BearingDemandKpa, HtmlEnc(f.BotRebarCallout), HtmlEnc(f.TopRebarCallout), HtmlEnc(f.Notes)));
        }
        html.AppendLine("</tbody></table>");

        if (meta.IncludeBarWeightSummary)
        {
            html.AppendLine("<h2>" + (isFr ? "Sommaire auxiliaire de masse d'armature (kg — NON plans de pose RSIC)" : "Auxiliary Bar Weight Estimate (kg — NOT RSIC Placing Drawings)") + "</h2>");
            html.AppendLine("<table><thead><tr><th>" + (isFr ? "Barre" : "Bar") + "</th><th>kg/m</th><th>" + HtmlEnc(CaText.Column(meta.Lang)) + " (kg)</th><th>" + HtmlEnc(CaText.Beam(meta.Lang)) + " (kg)</th><th>" + HtmlEnc(CaText.ShearWall(meta.Lang)) + " (kg)</th><th>" + HtmlEnc(CaText.Foundation(meta.Lang)) + " (kg)</th><th>Total (kg)</th></tr></thead><tbody>");
            foreach (var bw in barWeights)
            {
                html.AppendLine(string.Format(Inv, "<tr><td><strong>{0}</strong></td><td>{1:0.000}</td><td>{2:0.0}</td><td>{3:0.0}</td><td>{4:0.0}</td><td>{5:0.0}</td><td><strong>{6:0.0}</strong></td></tr>", bw.Bar.Designation, bw.Bar.MassKgPerM, bw.ColumnsKg, bw.BeamsKg, bw.WallsKg, bw.FoundationsKg, bw.TotalKg));
            }
            html.AppendLine(string.Format(Inv, "<tr><td><strong>TOTAL</strong></td><td>-</td><td><strong>{0:0.0}</strong></td><td><strong>{1:0.0}</strong></td><td><strong>{2:0.0}</strong></td><td><strong>{3:0.0}</strong></td><td><strong>{4:0.0}</strong></td></tr>", barWeights.Sum(r => r.ColumnsKg), barWeights.Sum(r => r.BeamsKg), barWeights.Sum(r => r.WallsKg), barWeights.Sum(r => r.FoundationsKg), barWeights.Sum(r => r.TotalKg)));
            html.AppendLine("</tbody></table>");
        }

        // The seal block closes the S104 sheet after the optional weight table, like every other
        // sheet.
        AppendHtmlSealBlock(html, meta);
        html.AppendLine("</div>");

        html.AppendLine("</body></html>");
        return html.ToString();
    }

    /// <summary>
    /// The left side shows the sheet number and title over the project name, number and model file;
    /// the right side shows the issue date and the version label.
    /// </summary>
    private static void AppendHtmlSheetHeader(StringBuilder sb, ProjectMeta meta, string sheetNo, string sheetTitle)
    {
        sb.AppendLine("<div class=\"sheet-hdr\">");
        sb.AppendLine("<div><div class=\"sheet-num\">" + HtmlEnc(sheetNo + " — " + sheetTitle) + "</div>");
        sb.AppendLine("<div style=\"font-size:12px;color:#475569;\">" + HtmlEnc(meta.ProjectName + " | #" + meta.ProjectNumber + " | " + meta.ModelFileName) + "</div></div>");
        sb.AppendLine("<div style=\"text-align:right;font-size:12px;color:#475569;\"><strong>" + HtmlEnc(meta.IssueDate) + "</strong><br/>" + HtmlEnc(meta.EtabsVersion) + "</div>");
        sb.AppendLine("</div>");
    }

    private static void AppendHtmlSealBlock(StringBuilder sb, ProjectMeta meta)
    {
        bool fr = meta.Fr;
        sb.AppendLine("<div class=\"seal-box\">");
        sb.AppendLine("<div><strong>" + (fr ? "Ingénieur responsable (EOR)" : "Engineer of Record (EOR)") + ":</strong> " + HtmlEnc(meta.EorName) + "<br/>" + (fr ? "Association : OIQ / PEO / EGBC / APEGA" : "Association: PEO / EGBC / APEGA / OIQ") + "</div>");
        sb.AppendLine("<div style=\"text-align:center;min-width:180px;border-left:1px solid #cbd5e1;padding-left:12px;\"><strong>" + (fr ? "SCEAU ET SIGNATURE (Ing. / P.Eng.)" : "P.ENG. / ING. SEAL & SIGNATURE") + "</strong><br/><span style=\"color:#94a3b8;\">[ " + (fr ? "À apposer par l'ingénieur responsable" : "To be sealed by EOR prior to permit/construction") + " ]</span></div>");
        sb.AppendLine("</div>");
        // The disclaimer text is the same one Run adds to the result messages, encoded for HTML.
        sb.AppendLine("<div class=\"disclaimer\">" + HtmlEnc(GetDisclaimerText(meta.Lang)) + "</div>");
    }

    private static string GetDisclaimerText(string lang)
    {
        return CaText.T(lang,
            "DISCLAIMER: Generated as Structural Engineering Drawings (EOR Plans) per NBCC 2020 & CSA A23.3-19 — NOT RSIC rebar placing/fabrication drawings. All outputs must be independently reviewed, verified, and sealed by a licensed Canadian Professional Engineer (P.Eng. / Ing.) prior to permit submission or construction.",
            "AVERTISSEMENT : Produit a titre de plans de structure (ingenieur concepteur) selon le CNB 2020 et CSA A23.3-19 — NON des plans de pose ou de fabrication d'armatures RSIC. Tous les resultats doivent etre verifies de facon independante et scelles par un ingenieur membre (Ing. / P.Eng.) avant le permis ou la construction.");
    }

    /// <summary>
    /// The ampersand is replaced first, so entities produced by the later replacements are not
    /// escaped again; null or empty input returns an empty string.
    /// </summary>
    private static string HtmlEnc(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
    }

    /// <summary>
    /// Size is read from the file just written and shown in kilobytes to one decimal; if the file
    /// cannot be read the row still appears with 0.0.
    /// </summary>
    private static void AddFileRow(ResultTable tbl, string sheet, string path, string desc)
    {
        double kb = 0.0;
        try { kb = new FileInfo(path).Length / 1024.0; } catch { }
        tbl.AddRow(new object[] { sheet, Path.GetFileName(path), desc, kb.ToString("0.0", Inv) });
    }

    /// <summary>
    /// ASCII encoding turns any character outside the 7-bit range into '?', which is why every DXF
    /// text string is folded through ToDxfAscii before it is added.
    /// </summary>
    private static void WriteAsciiFile(string path, string content)
    {
        File.WriteAllText(path, content, Encoding.ASCII);
    }
}
