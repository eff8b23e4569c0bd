/*
 * Builds a bilingual structural design brief and calculation package for a reinforced concrete
 * building and writes it to disk as one HTML file and one Markdown file. Run resolves the language
 * and then calls BuildReportData. That method reads a snapshot of the open ETABS model (stories,
 * modal periods, base reactions), merges it with GetText/GetNumber parameters and Input values
 * from earlier controls, derives periods, spectral values and hand base shears, and fills an
 * eighteen-row compliance matrix. The one ReportData object is then handed unchanged to RenderHtml
 * and RenderMarkdown. Run also copies parts of it into result tables and named result values, and
 * the result fails when any compliance row is FAIL.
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
/// Dossier de conception et note de calculs (Canadian Structural Design Brief & Calculation Package).
/// Assembles a permit/peer-review-ready bilingual HTML/Markdown report from the live ETABS 22 model
/// (stories, modal periods, base reactions) and all upstream calculation sheets executed in the pack.
/// </summary>
public class CaReport : IControl
{
    /// <summary>
    /// One storey kept from the model. Rows named Base and rows with a zero or negative height are
    /// skipped on both read paths, so every stored HeightM is positive.
    /// </summary>
    private sealed class StoryRow
    {
        public string Name;
        public double HeightM;
        /// <summary>
        /// Height of this storey's top above the base in metres. On the table path it is the
        /// running sum of heights up to and including this storey. On the fallback API path it is
        /// the elevation the API returned for that index.
        /// </summary>
        public double ElevationM;
    }

    /// <summary>
    /// One mode with a positive period. Mass ratios are fractions (0.70 means 70%) and are
    /// multiplied by 100 only when rendered. They stay 0 when the modal table lacks a column or
    /// when only the period table could be read.
    /// </summary>
    private sealed class ModeRow
    {
        public int Mode;
        public double PeriodS;
        public double Ux;
        public double Uy;
        public double Rz;
        /// <summary>
        /// Cumulative ratios are copied from the table as read and are not summed again here.
        /// </summary>
        public double SumUx;
        public double SumUy;
    }

    /// <summary>
    /// Reactions for one load case: the largest absolute FX, FY and FZ found across every table row
    /// of that case. Sign and step type are therefore dropped; for example, FZ rows of -5000 and
    /// -5200 give FzKn = 5200.
    /// </summary>
    private sealed class BaseReactionRow
    {
        public string CaseName;
        public double FxKn;
        public double FyKn;
        public double FzKn;
    }

    /// <summary>
    /// Everything read from the live model. With no connection, every number stays 0 and every list
    /// stays empty, and the rest of the code treats 0 or less as "not extracted".
    /// </summary>
    private sealed class EtabsSnapshot
    {
        /// <summary>
        /// Set as soon as a non-null model object is obtained, before any read. It stays true even
        /// if a later read throws and leaves the other fields partly filled.
        /// </summary>
        public bool Connected;
        public string ModelFileName;
        public string ConcreteDesignCode;
        public double TotalHeightM;
        /// <summary>
        /// Period of the first row with a positive period, in table order. It is used as the modal
        /// period when no direction-specific period was found.
        /// </summary>
        public double T1;
        /// <summary>
        /// Period of the mode with the largest single UX ratio; TModalY is chosen the same way from
        /// UY. For example, UX ratios of 0.05 then 0.70 select the second mode's period.
        /// </summary>
        public double TModalX;
        public double TModalY;
        /// <summary>
        /// Largest cumulative ratio seen in the table. The HTML compares both sums against 0.90 for
        /// its participation line.
        /// </summary>
        public double SumUx;
        public double SumUy;
        /// <summary>
        /// Sum of FZ over every case whose name is classed as dead in ReadBaseReactions. It also
        /// serves as the weight W in the hand base shear and in the V/W ratio.
        /// </summary>
        public double DeadWeightKn;
        public double LiveWeightKn;
        /// <summary>
        /// Largest FX among cases named like static X seismic cases. The Y static field and both
        /// dynamic fields are filled the same way in ReadBaseReactions.
        /// </summary>
        public double EtabsStaticVxKn;
        public double EtabsStaticVyKn;
        public double EtabsDynamicVxKn;
        public double EtabsDynamicVyKn;
        public List<StoryRow> Stories = new List<StoryRow>();
        public List<ModeRow> Modes = new List<ModeRow>();
        public List<BaseReactionRow> Reactions = new List<BaseReactionRow>();
    }

    /// <summary>
    /// One row of the compliance matrix. It is rendered in the result table, the HTML and the
    /// Markdown, and its CheckId is also looked up by AppendIrregularityRowsHtml.
    /// </summary>
    private sealed class ComplianceItem
    {
        public string CheckId;
        public string NameEn;
        public string NameFr;
        public string Clause;
        public string GoverningValue;
        public string StatusKey; // PASS, FAIL, WARNING, PENDING
        public string NotesEn;
        public string NotesFr;
    }

    /// <summary>
    /// All resolved values for one run. BuildReportData fills it once, and the renderers and Run
    /// only read it afterwards.
    /// </summary>
    private sealed class ReportData
    {
        public string Lang;
        /// <summary>
        /// Cached result of CaText.IsFrench for the resolved language. It selects between each
        /// paired English and French field or literal.
        /// </summary>
        public bool Fr;
        /// <summary>
        /// Timestamp text in UTC and invariant culture, so it reads the same on any machine.
        /// </summary>
        public string GeneratedUtc;

        // Project & Engineer info
        public string ProjectName;
        public string ProjectNumber;
        public string ProjectAddress;
        public string ClientName;
        /// <summary>
        /// Parsed from free text by ProvincialProfile.Parse. It drives the profile, the assurance
        /// and detail notes, and the extra BC and QC messages.
        /// </summary>
        public CaJurisdiction Jurisdiction;
        public ProvincialProfile Profile;
        public string Occupancy;
        public CaImportanceCategory Importance;
        /// <summary>
        /// Never read from input directly: it always comes from CaSeismic.ImportanceFactorIE
        /// applied to Importance.
        /// </summary>
        public double IE;
        public string EngineerName;
        public string LicenseNumber;
        public string FirmName;
        public string PermitAuthority;

        // Geotech
        public string GeotechReportRef;
        public string SiteClass;
        public double Vs30;
        public double UlsBearingKpa;
        public double SlsBearingKpa;
        /// <summary>
        /// Kept as text rather than a number so that a free description can be shown.
        /// </summary>
        public string GroundwaterDepthM;
        public string LiquefactionNote;

        // Loads & Seismic
        public string CityName;
        public string Coordinates;
        public double SnowSsKpa;
        public double SnowSrKpa;
        public double WindQ50Kpa;
        public double WindQ10Kpa;
        public CaSeismicCategory SeismicCategory;
        public CaSfrsSystem SfrsX;
        public CaSfrsSystem SfrsY;
        public string AnalysisMethod;
        public double Sa02, Sa05, Sa10, Sa20, Sa50, Sa100, Pga;

        // Concrete
        public double FcMpa;
        public double FyMpa;
        public string RebarGradeLabel;
        public CaExposureClass Exposure;
        public string ExposureLabel;
        public bool StorageCompanionBoost;

        // Seismic calcs
        public double HeightM;
        /// <summary>
        /// Empirical period. It is taken from caTaX when positive, otherwise computed from height
        /// and the SFRS period type, and it stays 0 when the height is unknown.
        /// </summary>
        public double TaEmpX;
        public double TaEmpY;
        /// <summary>
        /// Period cap used to limit the modal period. caTCapX overrides it; otherwise it comes from
        /// CaSeismic.MaxPeriodForStrength.
        /// </summary>
        public double TCapX;
        public double TCapY;
        /// <summary>
        /// The period actually used for the Mv and J lookup and for Sa interpolation.
        /// </summary>
        public double TDesignX;
        public double TDesignY;
        /// <summary>
        /// Mv and J come from CaSeismic.LookupMvAndJ and are only displayed; MvX also scales the
        /// hand base shear.
        /// </summary>
        public double MvX;
        public double JX;
        public double MvY;
        public double JY;
        public double SaAtTx;
        public double SaAtTy;
        /// <summary>
        /// Hand static base shear. A positive caVxStatic input is used as given; otherwise it is
        /// computed in BuildReportData, and it stays 0 when Sa or the dead weight is missing.
        /// </summary>
        public double HandVxKn;
        public double HandVyKn;
        /// <summary>
        /// Drift ratio limit, multiplied by hs when displayed. It is also the default limit in the
        /// ca.drift compliance row.
        /// </summary>
        public double DriftLimit;
        /// <summary>
        /// True when the importance and seismic-category rule in BuildReportData fires, or when
        /// caEnhancedDriftRequired forces it. It turns an otherwise passing drift row into WARNING.
        /// </summary>
        public bool EnhancedDriftRequired;

        // ETABS snapshot
        public EtabsSnapshot Model;

        // Compliance
        public List<ComplianceItem> Compliance = new List<ComplianceItem>();
        /// <summary>
        /// Tallies of StatusKey over Compliance. The four always add up to the row count, because
        /// every row carries exactly one of these four keys.
        /// </summary>
        public int PassCount, FailCount, WarnCount, PendingCount;
    }

    /// <summary>
    /// Entry point. It builds the data, writes both files, and returns Failed when any compliance
    /// row failed and Ok otherwise. Any exception from building, rendering or writing is caught at
    /// the end and becomes a Failed result carrying the message; by then one file may already have
    /// been written.
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        // Invariant culture keeps a point as the decimal separator whatever the machine locale, so
        // the output reads 892.9 and not 892,9.
        var inv = CultureInfo.InvariantCulture;
        // Resolved before the try so the catch can still produce a localized failure message.
        string lang = ResolveLang(ctx);
        bool fr = CaText.IsFrench(lang);

        try
        {
            ctx.Log(CaText.T(lang, "Collecting live ETABS 22 model summary and upstream control results...", "Collecte du sommaire du modele ETABS 22 et des resultats des controles en amont..."));

            // Must run before anything that reads data. It is also the only step that talks to
            // ETABS.
            ReportData data = BuildReportData(ctx, lang, fr);

            string folder = ResolveOutputFolder(ctx);
            // Creates the whole folder chain when it is missing and does nothing when it exists.
            // The file names are fixed, so a rerun overwrites the previous package in the same
            // folder.
            Directory.CreateDirectory(folder);
            string htmlPath = Path.Combine(folder, "CA-Calculation-Package.html");
            string mdPath = Path.Combine(folder, "CA-Calculation-Package.md");

            string html = RenderHtml(data, inv);
            string md = RenderMarkdown(data, inv);

            // UTF-8 without a byte-order mark. The HTML also declares charset utf-8 in its head.
            File.WriteAllText(htmlPath, html, new UTF8Encoding(false));
            File.WriteAllText(mdPath, md, new UTF8Encoding(false));

            ctx.Log(CaText.T(lang, "Generated HTML report: " + htmlPath, "Rapport HTML genere : " + htmlPath));
            ctx.Log(CaText.T(lang, "Generated Markdown report: " + mdPath, "Rapport Markdown genere : " + mdPath));

            // Same counts in both languages; only the wording and the profile's code name change.
            string summary = fr
                ? string.Format(inv, "Dossier de conception et note de calculs (CNB 2020 / CSA A23.3-19) generes ({0}) : {1} conformes, {2} non conformes, {3} avertissements, {4} en attente.",
                                data.Profile.CodeNameFr, data.PassCount, data.FailCount, data.WarnCount, data.PendingCount)
                : string.Format(inv, "Canadian Structural Design Brief & Calculation Package (NBC 2020 / CSA A23.3-19) generated ({0}): {1} PASS, {2} FAIL, {3} WARNING, {4} PENDING.",
                                data.Profile.CodeNameEn, data.PassCount, data.FailCount, data.WarnCount, data.PendingCount);

            // Status is three-way. With no FAIL row, any WARNING or PENDING row still gives
            // "warning". A run with no upstream inputs has 18 PENDING rows, so it returns Ok with
            // status "warning".
            ControlResult result = data.FailCount > 0 ? ControlResult.Failed(summary) : ControlResult.Ok(summary);
            result.Set("Status", data.FailCount > 0 ? "fail" : (data.WarnCount > 0 || data.PendingCount > 0 ? "warning" : "pass"));
            result.AddMessage(CaText.T(lang, "HTML Report: ", "Rapport HTML : ") + htmlPath);
            result.AddMessage(CaText.T(lang, "Markdown Report: ", "Rapport Markdown : ") + mdPath);

            // BCBC 2024 Rev. 7 peer-review supplement
            if (data.Jurisdiction == CaJurisdiction.BC)
            {
                // Added whenever the jurisdiction is BC, independent of whether the enhanced-drift
                // rule fired.
                result.AddMessage(CaText.T(lang,
                    "BCBC 2024 Rev. 7 (MO BA 2026 01) note included for Cl. 4.1.8.23.(8) elastic behaviour referencing CSA A23.3:24.",
                    "Note BCBC 2024 rev. 7 (MO BA 2026 01) incluse pour l'art. 4.1.8.23.(8) comportement elastique referencant CSA A23.3:24."));
            }

            // Quebec OIQ bilingual requirement flag
            if (data.Jurisdiction == CaJurisdiction.QC && !fr)
            {
                // English-only text, emitted only for Quebec when the report language is not
                // French.
                result.AddMessage("Quebec (Bill 96 / Law 14 & OIQ) notice: French-language documentation is mandatory for public/civil contracts and on client request. Set lang = fr to generate the French edition.");
            }

            // Summary table mirroring the deliverable index
            var deliverables = new ResultTable(
                CaText.T(lang, "Calculation Package Deliverables", "Livrables du dossier de calculs"),
                new[] { CaText.T(lang, "Item", "Element"), CaText.T(lang, "Value", "Valeur") });

            // The project number is appended in parentheses even when it is the default from
            // BuildReportData.
            deliverables.AddRow(new object[] { CaText.T(lang, "Project", "Projet"), data.ProjectName + " (" + data.ProjectNumber + ")" });
            deliverables.AddRow(new object[] { CaText.T(lang, "Governing Code", "Code applicable"), fr ? data.Profile.CodeNameFr : data.Profile.CodeNameEn });
            // The seismic category is printed with enum ToString, so the label is the enum
            // identifier itself, in both languages.
            deliverables.AddRow(new object[] { CaText.T(lang, "Seismic Category / Importance", "Categorie sismique / Importance"), data.SeismicCategory.ToString() + " / " + FormatImportance(data.Importance, fr) + " (IE = " + data.IE.ToString("0.0", inv) + ")" });
            deliverables.AddRow(new object[] { CaText.T(lang, "HTML Report (Print/PDF)", "Rapport HTML (Impression/PDF)"), htmlPath });
            deliverables.AddRow(new object[] { CaText.T(lang, "Markdown Report", "Rapport Markdown"), mdPath });

            result.AddTable(deliverables);

            // Hand sanity checks table
            var sanity = new ResultTable(
                CaText.T(lang, "Hand Sanity Checks — Weight & Static Base Shear", "Verifications manuelles — Poids et effort tranchant statique"),
                new[] { CaText.T(lang, "Check", "Verification"), CaText.T(lang, "Hand / Target", "Calcul manuel / Cible"), CaText.T(lang, "ETABS Model", "Modele ETABS"), CaText.T(lang, "Notes", "Remarques") });

            // Each value cell falls back to a localized placeholder when the number is 0 or less,
            // because 0 is this code's marker for "not available".
            sanity.AddRow(new object[] 
            { 
                CaText.T(lang, "Total Building Height hn", "Hauteur totale du batiment hn"), 
                data.HeightM > 0 ? data.HeightM.ToString("0.00", inv) + " m" : CaText.NotApplicable(lang), 
                data.Model.Stories.Count.ToString(inv) + " " + CaText.T(lang, "stories", "etages"), 
                "Ta,X=" + data.TaEmpX.ToString("0.000", inv) + "s / Ta,Y=" + data.TaEmpY.ToString("0.000", inv) + "s" 
            });

            // Both value columns show the model's dead weight, since no separate hand weight is
            // computed; only the placeholder text differs.
            sanity.AddRow(new object[] 
            { 
                CaText.T(lang, "Total Dead Weight W_D (Base Fz)", "Poids mort total W_D (Reaction Fz)"), 
                data.Model.DeadWeightKn > 0 ? data.Model.DeadWeightKn.ToString("0.0", inv) + " kN" : CaText.T(lang, "Not extracted", "Non extrait"), 
                data.Model.DeadWeightKn > 0 ? data.Model.DeadWeightKn.ToString("0.0", inv) + " kN" : CaText.NotApplicable(lang), 
                "NBC 4.1.8.2: 1.0D + 0.25S + 0.60L(storage)" 
            });

            // The notes cell shows the base shear coefficient V/W when both values are positive,
            // for example 892.9 / 10000 = 0.089. Otherwise it shows the Rd and Ro of the X system.
            sanity.AddRow(new object[] 
            { 
                CaText.T(lang, "Static Base Shear Vx (Cl. 4.1.8.11)", "Effort tranchant statique Vx (art. 4.1.8.11)"), 
                data.HandVxKn > 0 ? data.HandVxKn.ToString("0.0", inv) + " kN" : CaText.T(lang, "Enter Sa(T) to verify", "Saisir Sa(T) pour verifier"), 
                data.Model.EtabsStaticVxKn > 0 ? data.Model.EtabsStaticVxKn.ToString("0.0", inv) + " kN" : CaText.NotApplicable(lang), 
                data.HandVxKn > 0 && data.Model.DeadWeightKn > 0 ? "Vx/W = " + (data.HandVxKn / data.Model.DeadWeightKn).ToString("0.000", inv) : "Rd=" + data.SfrsX.Rd.ToString("0.0", inv) + ", Ro=" + data.SfrsX.Ro.ToString("0.0", inv) 
            });

            sanity.AddRow(new object[] 
            { 
                CaText.T(lang, "Static Base Shear Vy (Cl. 4.1.8.11)", "Effort tranchant statique Vy (art. 4.1.8.11)"), 
                data.HandVyKn > 0 ? data.HandVyKn.ToString("0.0", inv) + " kN" : CaText.T(lang, "Enter Sa(T) to verify", "Saisir Sa(T) pour verifier"), 
                data.Model.EtabsStaticVyKn > 0 ? data.Model.EtabsStaticVyKn.ToString("0.0", inv) + " kN" : CaText.NotApplicable(lang), 
                data.HandVyKn > 0 && data.Model.DeadWeightKn > 0 ? "Vy/W = " + (data.HandVyKn / data.Model.DeadWeightKn).ToString("0.000", inv) : "Rd=" + data.SfrsY.Rd.ToString("0.0", inv) + ", Ro=" + data.SfrsY.Ro.ToString("0.0", inv) 
            });

            result.AddTable(sanity);

            // Compliance Matrix table
            var complianceTable = new ResultTable(
                CaText.T(lang, "Consolidated Code Compliance Matrix", "Matrice consolidee de conformite aux codes"),
                new[] { CaText.T(lang, "Module", "Module"), CaText.T(lang, "Check", "Verification"), CaText.Clause(lang), CaText.T(lang, "Governing Value / D/C", "Valeur determinante / D/C"), CaText.T(lang, "Status", "Statut") });

            // One row per compliance item, in the fixed order BuildComplianceMatrix added them.
            // The status is shown as a localized label.
            foreach (var item in data.Compliance)
            {
                complianceTable.AddRow(new object[] { item.CheckId, fr ? item.NameFr : item.NameEn, item.Clause, item.GoverningValue, FormatStatusLabel(item.StatusKey, lang) });
            }

            result.AddTable(complianceTable);

            // Named values for later controls or callers. The counts are stored as ints and the
            // paths as full file paths.
            result.Set("caReportHtmlPath", htmlPath);
            result.Set("caReportMdPath", mdPath);
            result.Set("caReportPassCount", data.PassCount);
            result.Set("caReportFailCount", data.FailCount);
            result.Set("caReportWarnCount", data.WarnCount);
            result.Set("caReportPendingCount", data.PendingCount);

            result.Set("lang", lang);
            return result;
        }
        catch (Exception ex)
        {
            // The log message is English-only; the returned message is localized.
            ctx.Log("Error in ca.report: " + ex.Message);
            return ControlResult.Failed(CaText.T(lang, "Failed to generate Canadian calculation package: ", "Echec de la generation du dossier de calculs canadien : ") + ex.Message);
        }
    }

    /// <summary>
    /// Reads the model first, because several defaults come from it (height, periods, dead weight,
    /// story count). Inputs are then resolved in dependency order: importance before IE, IE before
    /// seismic category, periods before the Mv/J lookup and Sa, Sa before hand base shear, and
    /// everything before the compliance matrix.
    /// </summary>
    private static ReportData BuildReportData(ControlContext ctx, string lang, bool fr)
    {
        var d = new ReportData();
        d.Lang = lang;
        d.Fr = fr;
        // Minute precision with a literal UTC suffix.
        d.GeneratedUtc = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture);

        // 1. Read live ETABS Model
        d.Model = ReadEtabsSnapshot(ctx);

        // 2. Parse Inputs
        d.ProjectName = NonEmpty(ctx.GetText("ProjectName", ""), CaText.T(lang, "Concrete Building — Structural Design", "Batiment en beton — Conception structurale"));
        // NonEmpty trims a supplied value and ignores whitespace-only input, so "  " falls back to
        // the default.
        d.ProjectNumber = NonEmpty(ctx.GetText("ProjectNumber", ""), "CA-2026-001");
        d.ProjectAddress = NonEmpty(ctx.GetText("ProjectAddress", ""), CaText.T(lang, "To be confirmed by EOR", "A confirmer par l'ingenieur responsable"));
        d.ClientName = NonEmpty(ctx.GetText("ClientName", ""), CaText.T(lang, "Owner / Client", "Proprietaire / Client"));

        // A Province parameter wins over the caProvince input, which itself defaults to
        // "National".
        string provInput = NonEmpty(ctx.GetText("Province", ""), ctx.InputText("caProvince", "National"));
        d.Jurisdiction = ProvincialProfile.Parse(provInput);
        d.Profile = ProvincialProfile.Get(d.Jurisdiction);

        d.Occupancy = NonEmpty(ctx.GetText("Occupancy", ""), CaText.T(lang, "Multi-Storey Reinforced Concrete Building", "Batiment multietage en beton arme"));
        
        // The default text contains none of the keywords ParseImportance tests, so it resolves to
        // Normal unless caIE matches a category.
        string impInput = ctx.GetText("ImportanceCategory", "Normal (IE = 1.0)");
        // caIE can override the text. For example, caIE = 1.5 gives PostDisaster whatever the text
        // says, and the default 0 matches no category.
        d.Importance = ParseImportance(impInput, ctx.InputNumber("caIE", 0));
        d.IE = CaSeismic.ImportanceFactorIE(d.Importance);

        d.EngineerName = NonEmpty(ctx.GetText("EngineerName", ""), CaText.T(lang, "[Engineer of Record, P.Eng.]", "[Ingenieur responsable, ing.]"));
        d.LicenseNumber = NonEmpty(ctx.GetText("LicenseNumber", ""), "________________");
        d.FirmName = NonEmpty(ctx.GetText("FirmName", ""), CaText.T(lang, "[Structural Engineering Firm]", "[Firme de genie structural]"));
        d.PermitAuthority = NonEmpty(ctx.GetText("PermitAuthority", ""), CaText.T(lang, "Local Authority Having Jurisdiction (AHJ)", "Autorite competente (AHJ / Municipalite)"));

        d.GeotechReportRef = NonEmpty(ctx.GetText("GeotechReportRef", ""), CaText.T(lang, "Per Project Geotechnical Investigation", "Selon l'etude geotechnique du projet"));
        d.SiteClass = NonEmpty(ctx.GetText("SiteClass", ""), "C");
        // 450 m/s is the fallback argument. Vs30 is only displayed and does not enter any
        // calculation here.
        d.Vs30 = ctx.GetNumber("Vs30", 450);
        d.UlsBearingKpa = ctx.GetNumber("UlsBearingKpa", 0);
        // A zero or negative parameter falls through to the caFoundationUlsBearingKpa input, which
        // itself defaults to 300 kPa.
        if (d.UlsBearingKpa <= 0) d.UlsBearingKpa = ctx.InputNumber("caFoundationUlsBearingKpa", 300);
        d.SlsBearingKpa = ctx.GetNumber("SlsBearingKpa", 200);
        d.GroundwaterDepthM = NonEmpty(ctx.GetText("GroundwaterDepthM", ""), CaText.T(lang, "Per geotechnical report", "Selon le rapport geotechnique"));
        d.LiquefactionNote = NonEmpty(ctx.GetText("LiquefactionNote", ""), CaText.T(lang, "Non-liquefiable / per geotechnical report", "Non liquefiable / selon le rapport geotechnique"));

        d.CityName = NonEmpty(ctx.GetText("CityName", ""), CaText.T(lang, "Site Location (NBC Appendix C / Provincial Data)", "Emplacement du site (Annexe C du CNB / donnees provinciales)"));
        d.Coordinates = NonEmpty(ctx.GetText("Coordinates", ""), CaText.T(lang, "Per NRCan 2020 Seismic Hazard Tool", "Selon l'outil d'alea sismique RNCan 2020"));
        // Snow and wind values are used as given with no range check; they are only displayed.
        d.SnowSsKpa = ctx.GetNumber("SnowSsKpa", 2.0);
        d.SnowSrKpa = ctx.GetNumber("SnowSrKpa", 0.4);
        d.WindQ50Kpa = ctx.GetNumber("WindQ50Kpa", 0.45);
        d.WindQ10Kpa = ctx.GetNumber("WindQ10Kpa", 0.35);

        // Defaults of 0 mean "not supplied". InterpolateSpectrum and the seismic category test
        // rely on that.
        d.Sa02 = ctx.GetNumber("Sa02", 0); d.Sa05 = ctx.GetNumber("Sa05", 0); d.Sa10 = ctx.GetNumber("Sa10", 0);
        d.Sa20 = ctx.GetNumber("Sa20", 0); d.Sa50 = ctx.GetNumber("Sa50", 0); d.Sa100 = ctx.GetNumber("Sa100", 0);
        d.Pga = ctx.GetNumber("Pga", 0);

        // The input value wins over the parameter. It is used only when the hazard values below
        // are missing.
        string scInput = NonEmpty(ctx.InputText("caSeismicCategory", ""), ctx.GetText("SeismicCategory", "SC3"));
        // When both Sa(0.2) and Sa(1.0) are positive, the category is computed from the IE-scaled
        // values and the text is ignored. Otherwise the text is parsed, and unrecognised text
        // gives SC3.
        if (d.Sa02 > 0 && d.Sa10 > 0)
        {
            d.SeismicCategory = CaSeismic.ClassifySeismicCategory(d.IE * d.Sa02, d.IE * d.Sa10);
        }
        else
        {
            d.SeismicCategory = ParseSeismicCategory(scInput);
        }

        // The default text matches no specific keyword in ParseSfrs and so resolves to the ductile
        // shear wall system.
        d.SfrsX = ParseSfrs(ctx.GetText("SfrsX", "Ductile shear walls (Rd=3.5, Ro=1.6)"));
        d.SfrsY = ParseSfrs(ctx.GetText("SfrsY", "Ductile shear walls (Rd=3.5, Ro=1.6)"));
        // Free text, only displayed.
        d.AnalysisMethod = NonEmpty(ctx.GetText("AnalysisMethod", ""), "Response Spectrum Analysis (RSA — Cl. 4.1.8.12)");

        // f'c is clamped to 20–80 MPa before any use. For example, 90 becomes 80, 15 becomes 20,
        // and 35 stays 35.
        d.FcMpa = Math.Max(20, Math.Min(80, ctx.GetNumber("ConcreteFcMpa", 35)));
        d.RebarGradeLabel = NonEmpty(ctx.GetText("RebarGrade", ""), "400W (CSA G30.18)");
        // fy is 500 only when the grade label contains "500" anywhere; "500W" gives 500, and the
        // default label gives 400.
        d.FyMpa = d.RebarGradeLabel.IndexOf("500", StringComparison.OrdinalIgnoreCase) >= 0 ? 500.0 : 400.0;

        d.ExposureLabel = NonEmpty(ctx.GetText("ExposureClass", ""), "N (Dry interior)");
        // The label is kept for display, while the parsed class feeds the clear cover lookup.
        d.Exposure = ParseExposure(d.ExposureLabel);
        d.StorageCompanionBoost = ctx.GetBool("IncludeStorageCompanionBoost", false);

        // Seismic Period & Spectrum Calculation
        d.HeightM = ctx.InputNumber("caHeightM", 0);
        // The caHeightM input wins; otherwise the height is the story total read from the model,
        // which is 0 when nothing was read.
        if (d.HeightM <= 0) d.HeightM = d.Model.TotalHeightM;

        d.TaEmpX = ctx.InputNumber("caTaX", 0);
        // The empirical period is computed only when no positive override exists and the height is
        // known; otherwise it stays 0.
        if (d.TaEmpX <= 0 && d.HeightM > 0) d.TaEmpX = CaSeismic.EmpiricalPeriodTa(d.SfrsX.PeriodType, d.HeightM);

        d.TaEmpY = ctx.InputNumber("caTaY", 0);
        if (d.TaEmpY <= 0 && d.HeightM > 0) d.TaEmpY = CaSeismic.EmpiricalPeriodTa(d.SfrsY.PeriodType, d.HeightM);

        // caTCapX overrides the cap; otherwise the cap comes from MaxPeriodForStrength given the
        // empirical period and the system's period type.
        d.TCapX = ctx.InputNumber("caTCapX", CaSeismic.MaxPeriodForStrength(d.TaEmpX, d.SfrsX.PeriodType));
        d.TCapY = ctx.InputNumber("caTCapY", CaSeismic.MaxPeriodForStrength(d.TaEmpY, d.SfrsY.PeriodType));

        // The modal period is the direction-specific one from the snapshot, else T1, else 0 when
        // no modes were read. An input value overrides it.
        double tXmodal = ctx.InputNumber("caTModalX", d.Model.TModalX > 0 ? d.Model.TModalX : d.Model.T1);
        double tYmodal = ctx.InputNumber("caTModalY", d.Model.TModalY > 0 ? d.Model.TModalY : d.Model.T1);

        // When both the modal period and the cap are positive, the design period is the smaller.
        // For example, modal 1.8 s with cap 1.2 s gives 1.2 s; otherwise it falls back to Ta.
        // caTDesignX overrides all of this.
        d.TDesignX = ctx.InputNumber("caTDesignX", tXmodal > 0 && d.TCapX > 0 ? Math.Min(tXmodal, d.TCapX) : d.TaEmpX);
        d.TDesignY = ctx.InputNumber("caTDesignY", tYmodal > 0 && d.TCapY > 0 ? Math.Min(tYmodal, d.TCapY) : d.TaEmpY);

        // Ratio of Sa(0.2) to Sa(5.0), used as a lookup key. It falls back to 10.0 when either
        // value is missing.
        double soilRatio = (d.Sa02 > 0 && d.Sa50 > 0) ? d.Sa02 / d.Sa50 : 10.0;
        // 0.5 s is substituted as the lookup period when the design period is not positive.
        CaSeismic.LookupMvAndJ(d.SfrsX.MvGroup, soilRatio, d.TDesignX > 0 ? d.TDesignX : 0.5, out double mvX, out double jX);
        CaSeismic.LookupMvAndJ(d.SfrsY.MvGroup, soilRatio, d.TDesignY > 0 ? d.TDesignY : 0.5, out double mvY, out double jY);
        d.MvX = mvX; d.JX = jX; d.MvY = mvY; d.JY = jY;

        // Sa at the design period, 0 when the short-period hazard values are all missing.
        d.SaAtTx = InterpolateSpectrum(d.TDesignX, d.Sa02, d.Sa05, d.Sa10, d.Sa20, d.Sa50, d.Sa100);
        d.SaAtTy = InterpolateSpectrum(d.TDesignY, d.Sa02, d.Sa05, d.Sa10, d.Sa20, d.Sa50, d.Sa100);

        // Rd and Ro inputs override the system's table values, but only for the hand base shear;
        // the renderers still print the system values.
        double rdX = ctx.InputNumber("caRdX", d.SfrsX.Rd);
        double roX = ctx.InputNumber("caRoX", d.SfrsX.Ro);
        double rdY = ctx.InputNumber("caRdY", d.SfrsY.Rd);
        double roY = ctx.InputNumber("caRoY", d.SfrsY.Ro);

        d.HandVxKn = ctx.InputNumber("caVxStatic", 0);
        // Computed only when there is no positive override and both Sa and the dead weight are
        // available. Example: Sa = 0.5, Mv = 1.0, IE = 1.0, W = 10000 kN, Rd = 3.5, Ro = 1.6 gives
        // 5000 / 5.6 = 892.9 kN.
        if (d.HandVxKn <= 0 && d.SaAtTx > 0 && d.Model.DeadWeightKn > 0)
            d.HandVxKn = d.SaAtTx * d.MvX * d.IE * d.Model.DeadWeightKn / (rdX * roX);

        d.HandVyKn = ctx.InputNumber("caVyStatic", 0);
        if (d.HandVyKn <= 0 && d.SaAtTy > 0 && d.Model.DeadWeightKn > 0)
            d.HandVyKn = d.SaAtTy * d.MvY * d.IE * d.Model.DeadWeightKn / (rdY * roY);

        // caDriftLimit overrides the limit; otherwise it comes from CaSeismic.DriftLimitRatio for
        // the importance category.
        d.DriftLimit = ctx.InputNumber("caDriftLimit", CaSeismic.DriftLimitRatio(d.Importance));
        // Compares the seismic category's underlying integer value: at least 2 for PostDisaster,
        // at least 3 for High. Low and Normal never set the flag here.
        d.EnhancedDriftRequired = (d.Importance == CaImportanceCategory.PostDisaster && (int)d.SeismicCategory >= 2) ||
                                  (d.Importance == CaImportanceCategory.High && (int)d.SeismicCategory >= 3);
        // Only an input that parses as a boolean replaces the computed flag. Unparseable text,
        // such as "maybe", keeps the computed value.
        if (ctx.HasInput("caEnhancedDriftRequired"))
            d.EnhancedDriftRequired = ParseBoolObj(ctx.Input("caEnhancedDriftRequired"), d.EnhancedDriftRequired);

        // Build Canadian Compliance Matrix
        BuildComplianceMatrix(ctx, d);

        // By this point Compliance and the four counts are filled.
        return d;
    }

    /// <summary>
    /// Appends exactly one row per module, in a fixed order of 18. A module's row is built from its
    /// Input values when any of its trigger keys is present; otherwise a PENDING placeholder is
    /// added. Trigger keys and value keys differ in several modules, so a trigger can be present
    /// while the value keys are missing and fall back to their defaults (usually 0, or true for ok
    /// flags).
    /// </summary>
    private static void BuildComplianceMatrix(ControlContext ctx, ReportData d)
    {
        var inv = CultureInfo.InvariantCulture;
        // Shown as the governing value of every placeholder row.
        string pending = CaText.T(d.Lang, "Not yet run in pack", "Non execute dans le lot");

        // 1. ca.automodel
        if (ctx.HasInput("caAutoModelOk") || ctx.HasInput("caStories") || ctx.HasInput("caAutoModelStories"))
        {
            // The ok flag defaults to true, so a missing caAutoModelOk still passes. The story
            // count falls back from caAutoModelStories to caStories to the live story count, and
            // is rounded to an int.
            bool ok = ParseBoolObj(ctx.Input("caAutoModelOk"), true);
            int stories = (int)Math.Round(ctx.InputNumber("caAutoModelStories", ctx.InputNumber("caStories", d.Model.Stories.Count)));

            d.Compliance.Add(new ComplianceItem {
                CheckId = "ca.automodel",
                NameEn = "ETABS 22 Concrete Model Setup & Load Combinations",
                NameFr = "Configuration du modele ETABS 22 et combinaisons de charges",
                Clause = "NBC 4.1.3.2 / A23.3 Table 21.1",
                GoverningValue = stories.ToString(inv) + " " + CaText.T(d.Lang, "stories", "etages"),
                StatusKey = ok ? "PASS" : "WARNING",
                NotesEn = "CSA A23.3:19 materials, stiffness modifiers, NBC 2020 ULS/SLS combos.",
                NotesFr = "Materiaux CSA A23.3:19, modificateurs de rigidite, combinaisons ELU/ELS CNB 2020."
            });
        }
        else
        {
            // Unlike the other placeholders, this one shows the live story count when connected,
            // while its status stays PENDING.
            d.Compliance.Add(new ComplianceItem {
                CheckId = "ca.automodel",
                NameEn = "ETABS 22 Concrete Model Setup & Load Combinations",
                NameFr = "Configuration du modele ETABS 22 et combinaisons de charges",
                Clause = "NBC 4.1.3.2 / A23.3 Table 21.1",
                GoverningValue = d.Model.Connected ? d.Model.Stories.Count.ToString(inv) + " " + CaText.T(d.Lang, "stories (live)", "etages (direct)") : pending,
                StatusKey = "PENDING",
                NotesEn = "Run ca.automodel or verify ETABS 22 setup manually.",
                NotesFr = "Executer ca.automodel ou verifier la configuration ETABS 22 manuellement."
            });
        }

        // 2. ca.periodcontrol
        if (ctx.HasInput("caTDesignX") || ctx.HasInput("caTaX"))
        {
            // These are read with 0 defaults, independent of the values BuildReportData derived,
            // so the row reflects the upstream inputs only.
            double tdX = ctx.InputNumber("caTDesignX", 0);
            double tdY = ctx.InputNumber("caTDesignY", 0);
            double modalX = ctx.InputNumber("caTModalX", 0);
            double modalY = ctx.InputNumber("caTModalY", 0);
            double capX = ctx.InputNumber("caTCapX", 0);
            double capY = ctx.InputNumber("caTCapY", 0);
            // A cap of 0 counts as absent. For example, modal 1.8 s against cap 1.2 s sets the
            // flag and gives WARNING; both caps at 0 always give PASS.
            bool hitCap = (modalX > capX && capX > 0) || (modalY > capY && capY > 0);

            d.Compliance.Add(new ComplianceItem {
                CheckId = "ca.periodcontrol",
                NameEn = "Fundamental Period Control (Ta vs. T_modal / Cap)",
                NameFr = "Controle de la periode fondamentale (Ta vs T_modal / Plafond)",
                Clause = "NBC 4.1.8.11.(3)",
                GoverningValue = string.Format(inv, "Tx={0:0.000}s, Ty={1:0.000}s", tdX, tdY),
                StatusKey = hitCap ? "WARNING" : "PASS",
                NotesEn = hitCap ? "Analytical period exceeded code cap (1.5Ta / 2.0Ta); capped for force design." : "Design periods within empirical cap.",
                NotesFr = hitCap ? "Periode analytique depassant le plafond (1,5Ta / 2,0Ta) ; plafonnee pour les efforts." : "Periodes de conception dans la limite du plafond."
            });
        }
        else
        {
            d.Compliance.Add(PendingItem("ca.periodcontrol", "Fundamental Period Control", "Controle de la periode fondamentale", "NBC 4.1.8.11.(3)", pending));
        }

        // 3. ca.seismicscale
        if (ctx.HasInput("caScaleFactorX") || ctx.HasInput("caScaleFactorY"))
        {
            // Scale factors default to 1.0 and the target ratio to 0.8; the target is only
            // displayed.
            double sfX = ctx.InputNumber("caScaleFactorX", 1.0);
            double sfY = ctx.InputNumber("caScaleFactorY", 1.0);
            double target = ctx.InputNumber("caScaleTargetRatio", 0.8);
            // A small tolerance keeps a factor of exactly 1.0 or rounding noise from counting as
            // scaled. For example, 1.15 gives WARNING.
            bool scaled = sfX > 1.001 || sfY > 1.001;

            d.Compliance.Add(new ComplianceItem {
                CheckId = "ca.seismicscale",
                NameEn = "Dynamic Base Shear Scaling (Vd vs. 0.8V / 1.0V)",
                NameFr = "Mise a l'echelle de l'effort tranchant dynamique (Vd vs 0,8V / 1,0V)",
                Clause = "NBC 4.1.8.12.(8)-(9)",
                GoverningValue = string.Format(inv, "SFx={0:0.00}, SFy={1:0.00} (target {2:0.0}V)", sfX, sfY, target),
                StatusKey = scaled ? "WARNING" : "PASS",
                NotesEn = scaled ? "Scale-up required so Vd >= target * V (scale up only)." : "Dynamic base shear satisfies minimum scaling threshold.",
                NotesFr = scaled ? "Facteur de majoration requis pour Vd >= cible * V (majoration seulement)." : "L'effort tranchant dynamique respecte le seuil minimal."
            });
        }
        else
        {
            d.Compliance.Add(PendingItem("ca.seismicscale", "Dynamic Base Shear Scaling", "Mise a l'echelle de l'effort tranchant dynamique", "NBC 4.1.8.12.(8)-(9)", pending));
        }

        // 4. ca.irregularity
        if (ctx.HasInput("caMaxB") || ctx.HasInput("caHasIrregularity"))
        {
            // Status comes only from caHasIrregularity. B_max and the dynamic-analysis flag are
            // only displayed.
            bool hasX = ParseBoolObj(ctx.Input("caHasIrregularity"), false);
            double maxB = ctx.InputNumber("caMaxB", 0);
            bool reqDyn = ParseBoolObj(ctx.Input("caRequiresDynamic"), false);

            d.Compliance.Add(new ComplianceItem {
                CheckId = "ca.irregularity",
                NameEn = "10-Type Structural Irregularities & Torsional Sensitivity B",
                NameFr = "10 types d'irregularites structurales et sensibilite en torsion B",
                Clause = "NBC Table 4.1.8.6 / 4.1.8.11.(10)",
                GoverningValue = string.Format(inv, "B_max = {0:0.00} ({1})", maxB, reqDyn ? "RSA req." : "ESFP ok"),
                StatusKey = hasX ? "WARNING" : "PASS",
                NotesEn = hasX ? "One or more irregularities detected; verify Table 4.1.8.6 restrictions & RSA." : "No structural irregularities triggered; B <= 1.70.",
                NotesFr = hasX ? "Une ou plusieurs irregularites detectees ; verifier les restrictions du Tableau 4.1.8.6 et l'ARS." : "Aucune irregularite structurale declenchee ; B <= 1,70."
            });
        }
        else
        {
            d.Compliance.Add(PendingItem("ca.irregularity", "10-Type Structural Irregularities & Torsion B", "10 types d'irregularites et torsion B", "NBC Table 4.1.8.6", pending));
        }

        // 5. ca.drift
        if (ctx.HasInput("caMaxDriftX") || ctx.HasInput("caMaxDriftY"))
        {
            // Drift ratios and stability coefficients default to 0. The limit input falls back to
            // the limit resolved in BuildReportData.
            double dX = ctx.InputNumber("caMaxDriftX", 0);
            double dY = ctx.InputNumber("caMaxDriftY", 0);
            double limit = ctx.InputNumber("caDriftLimit", d.DriftLimit);
            double tX = ctx.InputNumber("caMaxThetaX", 0);
            double tY = ctx.InputNumber("caMaxThetaY", 0);

            // The worse of the two directions governs both the drift test and the stability test.
            double govD = Math.Max(dX, dY);
            double govT = Math.Max(tX, tY);
            // FAIL when the governing drift exceeds the limit or the governing stability
            // coefficient exceeds 0.4.
            bool fail = (govD > limit) || (govT > 0.4);
            // Example: drift 0.018 against limit 0.025 with theta 0.12 does not fail but warns.
            // With theta 0.05 it warns only if enhanced drift is required.
            bool warn = !fail && (govT > 0.1 || d.EnhancedDriftRequired);

            d.Compliance.Add(new ComplianceItem {
                CheckId = "ca.drift",
                NameEn = "Inelastic Interstorey Drift, P-Delta & Separation",
                NameFr = "Deplacement interetage inelastique, P-Delta et separation",
                Clause = "NBC 4.1.8.13 / 4.1.8.14 / 4.1.8.23",
                GoverningValue = string.Format(inv, "Delta/hs={0:0.0000} (lim {1:0.000}), theta={2:0.000}", govD, limit, govT),
                StatusKey = fail ? "FAIL" : (warn ? "WARNING" : "PASS"),
                NotesEn = fail ? "Drift or P-Delta stability limit exceeded." : (d.EnhancedDriftRequired ? "Verify Cl. 4.1.8.23 enhanced drift (0.005*hs)." : "Within NBC 2020 drift & P-Delta limits."),
                NotesFr = fail ? "Limite de deplacement ou de stabilite P-Delta depassee." : (d.EnhancedDriftRequired ? "Verifier l'art. 4.1.8.23 deplacement ameliore (0,005*hs)." : "Conforme aux limites de deplacement et P-Delta du CNB 2020.")
            });
        }
        else
        {
            d.Compliance.Add(PendingItem("ca.drift", "Inelastic Interstorey Drift, P-Delta & Separation", "Deplacement interetage, P-Delta et separation", "NBC 4.1.8.13 / 4.1.8.14 / 4.1.8.23", pending));
        }

        // 6. ca.pmmratio
        if (ctx.HasInput("caColTotal") || ctx.HasInput("caMaxPmmRatio"))
        {
            // Counts arrive as numbers and are rounded to int. Any fail gives FAIL, otherwise any
            // warning gives WARNING.
            int fail = (int)Math.Round(ctx.InputNumber("caColFail", 0));
            int warn = (int)Math.Round(ctx.InputNumber("caColWarn", 0));
            double maxPmm = ctx.InputNumber("caMaxPmmRatio", 0);
            // The ratio is shown times 100 as a percentage, so 0.025 prints as 2.50%.
            double maxRho = ctx.InputNumber("caMaxColRho", 0);

            d.Compliance.Add(new ComplianceItem {
                CheckId = "ca.pmmratio",
                NameEn = "Column PMM Interaction & Reinforcement Ratio",
                NameFr = "Interaction P-M-M et taux d'armature des poteaux",
                Clause = "CSA A23.3 Cl. 10.9 / 21.3.2",
                GoverningValue = string.Format(inv, "PMM_max={0:0.00}, rho_max={1:0.00}% ({2} fail)", maxPmm, maxRho * 100, fail),
                StatusKey = fail > 0 ? "FAIL" : (warn > 0 ? "WARNING" : "PASS"),
                NotesEn = fail > 0 ? "One or more columns exceed capacity or reinforcement ratio limits." : "All checked columns satisfy PMM and rho limits.",
                NotesFr = fail > 0 ? "Un ou plusieurs poteaux depassent la capacite ou les limites de taux d'armature." : "Tous les poteaux verifies respectent les limites P-M-M et rho."
            });
        }
        else d.Compliance.Add(PendingItem("ca.pmmratio", "Column PMM & Reinforcement Ratio", "Interaction P-M-M et armature des poteaux", "CSA A23.3 Cl. 10.9 / 21.3.2", pending));

        // 7. ca.beamrebar
        if (ctx.HasInput("caBeamTotal") || ctx.HasInput("caMaxBeamRho"))
        {
            // Same fail/warn tiering as the column row. The ratio is again shown times 100.
            int fail = (int)Math.Round(ctx.InputNumber("caBeamFail", 0));
            int warn = (int)Math.Round(ctx.InputNumber("caBeamWarn", 0));
            double maxRho = ctx.InputNumber("caMaxBeamRho", 0);

            d.Compliance.Add(new ComplianceItem {
                CheckId = "ca.beamrebar",
                NameEn = "Beam Flexural Reinforcement & Geometry Limits",
                NameFr = "Armature de flexion et limites geometriques des poutres",
                Clause = "CSA A23.3 Cl. 10.5 / 21.3.1",
                GoverningValue = string.Format(inv, "rho_max={0:0.00}% ({1} fail)", maxRho * 100, fail),
                StatusKey = fail > 0 ? "FAIL" : (warn > 0 ? "WARNING" : "PASS"),
                NotesEn = fail > 0 ? "Beam flexural reinforcement or dimensional checks failed." : "Beams satisfy minimum/maximum flexural reinforcement limits.",
                NotesFr = fail > 0 ? "Verification d'armature ou de geometrie de poutre non conforme." : "Les poutres respectent les limites d'armature minimale/maximale."
            });
        }
        else d.Compliance.Add(PendingItem("ca.beamrebar", "Beam Flexural Reinforcement", "Armature de flexion des poutres", "CSA A23.3 Cl. 10.5 / 21.3.1", pending));

        // 8. ca.scwb
        if (ctx.HasInput("caScwbTotal") || ctx.HasInput("caScwbMaxRatio"))
        {
            // Any fail gives FAIL. With no fails, zero evaluated joints gives WARNING, because
            // nothing was actually checked.
            int fail = (int)Math.Round(ctx.InputNumber("caScwbFail", 0));
            int evaluated = (int)Math.Round(ctx.InputNumber("caScwbEvaluated", 0));
            double maxRatio = ctx.InputNumber("caScwbMaxRatio", 0);

            d.Compliance.Add(new ComplianceItem {
                CheckId = "ca.scwb",
                NameEn = "Strong-Column / Weak-Beam Capacity Check (Sum Mnc >= Sum Mpb)",
                NameFr = "Verification poteau fort / poutre faible (Somme Mnc >= Somme Mpb)",
                Clause = "CSA A23.3 Cl. 21.3.2.2",
                GoverningValue = string.Format(inv, "D/C_max={0:0.00} ({1} fail)", maxRatio, fail),
                StatusKey = fail > 0 ? "FAIL" : (evaluated == 0 ? "WARNING" : "PASS"),
                NotesEn = fail > 0 ? "SCWB ratio exceeded at one or more beam-column joints." : "SCWB capacity hierarchy satisfied.",
                NotesFr = fail > 0 ? "Ratio poteau fort / poutre faible depasse a un ou plusieurs noeuds." : "Hierarchie de capacite poteau fort / poutre faible respectee."
            });
        }
        else d.Compliance.Add(PendingItem("ca.scwb", "Strong-Column / Weak-Beam (SCWB)", "Poteau fort / poutre faible (SCWB)", "CSA A23.3 Cl. 21.3.2.2", pending));

        // 9. ca.jointshear
        if (ctx.HasInput("caJsTotal") || ctx.HasInput("caJsMaxRatio"))
        {
            // Same rule as SCWB: fails first, then zero evaluated gives WARNING.
            int fail = (int)Math.Round(ctx.InputNumber("caJsFail", 0));
            int evaluated = (int)Math.Round(ctx.InputNumber("caJsEvaluated", 0));
            double maxRatio = ctx.InputNumber("caJsMaxRatio", 0);

            d.Compliance.Add(new ComplianceItem {
                CheckId = "ca.jointshear",
                NameEn = "Beam-Column Joint Shear Strength",
                NameFr = "Resistance au cisaillement des noeuds poutre-poteau",
                Clause = "CSA A23.3 Cl. 21.3.3",
                GoverningValue = string.Format(inv, "D/C_max={0:0.00} ({1} fail)", maxRatio, fail),
                StatusKey = fail > 0 ? "FAIL" : (evaluated == 0 ? "WARNING" : "PASS"),
                NotesEn = fail > 0 ? "Joint shear demand exceeds CSA A23.3 factored resistance." : "Joint shear capacity satisfied.",
                NotesFr = fail > 0 ? "L'effort tranchant au noeud depasse la resistance ponderee CSA A23.3." : "Resistance au cisaillement des noeuds satisfaite."
            });
        }
        else d.Compliance.Add(PendingItem("ca.jointshear", "Beam-Column Joint Shear", "Cisaillement des noeuds poutre-poteau", "CSA A23.3 Cl. 21.3.3", pending));

        // 10. ca.rebarlayout
        if (ctx.HasInput("caRebarBeamsChecked") || ctx.HasInput("caRebarColsChecked"))
        {
            // Beams needing two bar layers are counted as warnings rather than failures.
            int fail = (int)Math.Round(ctx.InputNumber("caRebarFailCount", 0));
            int warn = (int)Math.Round(ctx.InputNumber("caRebarTwoLayerBeams", 0));

            d.Compliance.Add(new ComplianceItem {
                CheckId = "ca.rebarlayout",
                NameEn = "Canadian Metric Rebar Layout, Clear Spacing & Cover",
                NameFr = "Disposition des armatures metriques, espacement et enrobage",
                Clause = "CSA G30.18 / A23.1 Table 17 / A23.3 Cl. 7.4",
                GoverningValue = string.Format(inv, "{0} fail, {1} two-layer beams", fail, warn),
                StatusKey = fail > 0 ? "FAIL" : (warn > 0 ? "WARNING" : "PASS"),
                NotesEn = "Verified using CSA G30.18 (10M-35M) bar areas & >= max(30mm, 1.4db, 1.4a) clear spacing.",
                NotesFr = "Verifie selon CSA G30.18 (10M-35M) et espacement libre >= max(30mm, 1,4db, 1,4a)."
            });
        }
        else d.Compliance.Add(PendingItem("ca.rebarlayout", "Metric Rebar Layout & Spacing", "Disposition et espacement des armatures", "CSA G30.18 / A23.1 Table 17", pending));

        // 11. ca.deflection
        if (ctx.HasInput("caDeflectionSpansChecked"))
        {
            // Spans flagged for a detailed deflection calculation give WARNING, never FAIL; the
            // minimum depth ratio is only displayed.
            int calcSpans = (int)Math.Round(ctx.InputNumber("caDeflectionCalcRequiredCount", 0));
            double minRatio = ctx.InputNumber("caDeflectionMinRatio", 0);

            d.Compliance.Add(new ComplianceItem {
                CheckId = "ca.deflection",
                NameEn = "Serviceability Deflection & Minimum Thickness Check",
                NameFr = "Fleche a l'etat limite de service et epaisseur minimale",
                Clause = "CSA A23.3 Table 9.2 / Table 9.3",
                GoverningValue = string.Format(inv, "h/h_min={0:0.00} ({1} calc req.)", minRatio, calcSpans),
                StatusKey = calcSpans > 0 ? "WARNING" : "PASS",
                NotesEn = calcSpans > 0 ? "Detailed cracked-section deflection calculation required for flagged spans." : "All spans satisfy minimum depth/thickness ratios.",
                NotesFr = calcSpans > 0 ? "Calcul detaille des fleches en section fissuree requis pour les travees signalees." : "Toutes les travees respectent les rapports d'epaisseur minimale."
            });
        }
        else d.Compliance.Add(PendingItem("ca.deflection", "Serviceability Deflection & Thickness", "Fleche ELS et epaisseur minimale", "CSA A23.3 Table 9.2 / 9.3", pending));

        // 12. ca.torsion
        if (ctx.HasInput("caTorsionBeamsChecked"))
        {
            // Two tiers only: any equilibrium-torsion exceedance gives FAIL, otherwise PASS.
            int exceed = (int)Math.Round(ctx.InputNumber("caTorsionEquilExceedCount", 0));
            double maxRatio = ctx.InputNumber("caTorsionMaxRatio", 0);

            d.Compliance.Add(new ComplianceItem {
                CheckId = "ca.torsion",
                NameEn = "Beam Torsion (Threshold, Compatibility & Equilibrium)",
                NameFr = "Torsion des poutres (seuil, compatibilite et equilibre)",
                Clause = "CSA A23.3 Cl. 11.2.9",
                GoverningValue = string.Format(inv, "Tf/Tcr_max={0:0.00} ({1} equil. exceed)", maxRatio, exceed),
                StatusKey = exceed > 0 ? "FAIL" : "PASS",
                NotesEn = exceed > 0 ? "Equilibrium torsion exceeds section threshold; closed stirrups & longitudinal torsion steel required." : "Torsion within acceptable limits.",
                NotesFr = exceed > 0 ? "Torsion d'equilibre depassant le seuil ; etriers fermes et armatures longitudinales requis." : "Torsion dans les limites acceptables."
            });
        }
        else d.Compliance.Add(PendingItem("ca.torsion", "Beam Torsion Check", "Verification en torsion des poutres", "CSA A23.3 Cl. 11.2.9", pending));

        // 13. ca.columnshear
        if (ctx.HasInput("caColShearChecked"))
        {
            // Capacity shear failures give FAIL; confinement warnings alone give WARNING.
            int shearFail = (int)Math.Round(ctx.InputNumber("caColShearFailCount", 0));
            int ashWarn = (int)Math.Round(ctx.InputNumber("caColShearAshWarnCount", 0));

            d.Compliance.Add(new ComplianceItem {
                CheckId = "ca.columnshear",
                NameEn = "Column Capacity Shear & Confinement Hoops (Ash)",
                NameFr = "Cisaillement de capacite et confinement des poteaux (Ash)",
                Clause = "CSA A23.3 Cl. 21.3.2.3 / 21.3.2.6",
                GoverningValue = string.Format(inv, "{0} shear fail, {1} Ash warn", shearFail, ashWarn),
                StatusKey = shearFail > 0 ? "FAIL" : (ashWarn > 0 ? "WARNING" : "PASS"),
                NotesEn = shearFail > 0 ? "Column capacity shear exceeded." : "Column shear capacity satisfied.",
                NotesFr = shearFail > 0 ? "Effort tranchant de capacite des poteaux depasse." : "Resistance au cisaillement des poteaux satisfaite."
            });
        }
        else d.Compliance.Add(PendingItem("ca.columnshear", "Column Capacity Shear & Hoops", "Cisaillement de capacite et frettes des poteaux", "CSA A23.3 Cl. 21.3.2.3 / 21.3.2.6", pending));

        // 14. ca.gravityframes
        if (ctx.HasInput("caGravityMaxDrift") || ctx.HasInput("caGravityExempt"))
        {
            // Punching flags give WARNING only. R_E defaults to 1.0 and, like the drift, is only
            // displayed.
            int punchFail = (int)Math.Round(ctx.InputNumber("caGravityPunchingFailStories", 0));
            double maxDrift = ctx.InputNumber("caGravityMaxDrift", 0);
            double minRE = ctx.InputNumber("caGravityMinRE", 1.0);

            d.Compliance.Add(new ComplianceItem {
                CheckId = "ca.gravityframes",
                NameEn = "Gravity / Non-SFRS Frame Compatibility & Punching Drift Reduction",
                NameFr = "Compatibilite des cadres gravitaires (hors SFRS) et poinconnement",
                Clause = "CSA A23.3 Cl. 21.11 / 13.3",
                GoverningValue = string.Format(inv, "Drift={0:0.0000}, R_E_min={1:0.00} ({2} punch flags)", maxDrift, minRE, punchFail),
                StatusKey = punchFail > 0 ? "WARNING" : "PASS",
                NotesEn = punchFail > 0 ? "Slab-column punching shear reinforcement (stud rails) required at flagged levels." : "Gravity frame deformation compatibility satisfied.",
                NotesFr = punchFail > 0 ? "Armature de poinconnement (goujons) requise aux niveaux signales." : "Compatibilite de deformation des cadres gravitaires satisfaite."
            });
        }
        else d.Compliance.Add(PendingItem("ca.gravityframes", "Gravity / Non-SFRS Compatibility", "Compatibilite des cadres gravitaires (hors SFRS)", "CSA A23.3 Cl. 21.11", pending));

        // 15. ca.shearwall
        if (ctx.HasInput("caShearWallPierCount") || ctx.HasInput("caShearWallOk"))
        {
            // A false ok flag, or any pier or coupling beam failure, gives FAIL. omega_v defaults
            // to 1.0 and is only displayed.
            bool ok = ParseBoolObj(ctx.Input("caShearWallOk"), true);
            int pierFail = (int)Math.Round(ctx.InputNumber("caShearWallFailCount", 0));
            int cbFail = (int)Math.Round(ctx.InputNumber("caCouplingBeamFailCount", 0));
            double omegaV = ctx.InputNumber("caShearWallOmegaV", 1.0);

            d.Compliance.Add(new ComplianceItem {
                CheckId = "ca.shearwall",
                NameEn = "Shear Walls, Dynamic Shear Amplification (omega_v) & Coupling Beams",
                NameFr = "Murs de cisaillement, amplification dynamique (omega_v) et linteaux",
                Clause = "CSA A23.3 Cl. 21.5 / 21.5.8",
                GoverningValue = string.Format(inv, "omega_v={0:0.00} ({1} pier fail, {2} CB fail)", omegaV, pierFail, cbFail),
                StatusKey = (!ok || pierFail > 0 || cbFail > 0) ? "FAIL" : "PASS",
                NotesEn = (!ok || pierFail > 0 || cbFail > 0) ? "Shear wall or coupling beam design check failed." : "Shear walls and coupling beams satisfy Clause 21.5.",
                NotesFr = (!ok || pierFail > 0 || cbFail > 0) ? "Verification de mur de cisaillement ou linteau non conforme." : "Murs de cisaillement et linteaux conformes a l'article 21.5."
            });
        }
        else d.Compliance.Add(PendingItem("ca.shearwall", "Shear Walls & Coupling Beams", "Murs de cisaillement et linteaux de couplage", "CSA A23.3 Cl. 21.5", pending));

        // 16. ca.boundaryzone
        if (ctx.HasInput("caBoundaryZonePierCount") || ctx.HasInput("caBoundaryZoneOk"))
        {
            // A false ok flag or any failure gives FAIL. Both rotations default to 0 and are only
            // displayed.
            bool ok = ParseBoolObj(ctx.Input("caBoundaryZoneOk"), true);
            int fail = (int)Math.Round(ctx.InputNumber("caBoundaryZoneFailCount", 0));
            double thetaId = ctx.InputNumber("caBoundaryZoneMaxThetaId", 0);
            double thetaIc = ctx.InputNumber("caBoundaryZoneMinThetaIc", 0);

            d.Compliance.Add(new ComplianceItem {
                CheckId = "ca.boundaryzone",
                NameEn = "Shear Wall Plastic Hinge & Boundary Zone Ductility (theta_ic >= theta_id)",
                NameFr = "Rotule plastique et ductilite des zones d'extremite (theta_ic >= theta_id)",
                Clause = "CSA A23.3 Cl. 21.5.7",
                GoverningValue = string.Format(inv, "theta_id={0:0.0000}, theta_ic={1:0.0000} ({2} fail)", thetaId, thetaIc, fail),
                StatusKey = (!ok || fail > 0) ? "FAIL" : "PASS",
                NotesEn = (!ok || fail > 0) ? "Inelastic rotational capacity theta_ic < demand theta_id." : "Boundary element confinement and rotational capacity satisfied.",
                NotesFr = (!ok || fail > 0) ? "Capacite de rotation inelastique theta_ic < demande theta_id." : "Confinement de zone d'extremite et capacite de rotation satisfaits."
            });
        }
        else d.Compliance.Add(PendingItem("ca.boundaryzone", "Shear Wall Boundary Zone Ductility", "Ductilite des zones d'extremite des murs", "CSA A23.3 Cl. 21.5.7", pending));

        // 17. ca.foundationdesign
        if (ctx.HasInput("caFndPass") || ctx.HasInput("caFndMaxUlsRatio") || ctx.HasInput("caFoundationFailCount"))
        {
            // The ok flag defaults to true, so the status rests on the fail count when caFndPass
            // is absent.
            bool ok = ParseBoolObj(ctx.Input("caFndPass"), true);
            int fail = (int)Math.Round(ctx.InputNumber("caFoundationFailCount", 0));
            double maxRatio = ctx.InputNumber("caFndMaxUlsRatio", 0);

            d.Compliance.Add(new ComplianceItem {
                CheckId = "ca.foundationdesign",
                NameEn = "Foundations (ULS Bearing, SLS Settlement, Punching & Capacity Protection)",
                NameFr = "Fondations (capacite portante ELU, tassement ELS, poinconnement et capacite)",
                Clause = "NBC 4.2.4.1 / CSA A23.3 Cl. 15 & 21.10",
                GoverningValue = string.Format(inv, "Bearing D/C={0:0.00} ({1} fail)", maxRatio, fail),
                StatusKey = (!ok || fail > 0) ? "FAIL" : "PASS",
                NotesEn = (!ok || fail > 0) ? "Foundation bearing, punching, or capacity protection check failed." : "Foundations satisfy NBC 4.2 and CSA A23.3 Cl. 21.10.",
                NotesFr = (!ok || fail > 0) ? "Verification de portance, poinconnement ou protection en capacite non conforme." : "Fondations conformes au CNB 4.2 et CSA A23.3 art. 21.10."
            });
        }
        else d.Compliance.Add(PendingItem("ca.foundationdesign", "Foundations (ULS/SLS & Capacity Protection)", "Fondations (ELU/ELS et protection en capacite)", "NBC 4.2 / CSA A23.3 Cl. 21.10", pending));

        // 18. ca.retainingwall
        if (ctx.HasInput("caRetWallPass") || ctx.HasInput("caRetainingWallFailCount") || ctx.HasInput("caRetainingWallSlidingFos"))
        {
            // Same pass-flag and fail-count rule as the foundations row; the sliding factor is
            // only displayed.
            bool ok = ParseBoolObj(ctx.Input("caRetWallPass"), true);
            int fail = (int)Math.Round(ctx.InputNumber("caRetainingWallFailCount", 0));
            double fos = ctx.InputNumber("caRetainingWallSlidingFos", 0);

            d.Compliance.Add(new ComplianceItem {
                CheckId = "ca.retainingwall",
                NameEn = "Retaining Walls (Static + Mononobe-Okabe Seismic Earth Pressure)",
                NameFr = "Murs de soutenement (poussee des terres statique et sismique Mononobe-Okabe)",
                Clause = "NBC 4.2 / CSA A23.3 Cl. 14",
                GoverningValue = string.Format(inv, "Sliding FoS={0:0.00} ({1} fail)", fos, fail),
                StatusKey = (!ok || fail > 0) ? "FAIL" : "PASS",
                NotesEn = (!ok || fail > 0) ? "Retaining wall stability or structural check failed." : "Retaining wall stability and reinforcement satisfied.",
                NotesFr = (!ok || fail > 0) ? "Verification de stabilite ou structurale du mur de soutenement non conforme." : "Stabilite et armature du mur de soutenement satisfaites."
            });
        }
        else d.Compliance.Add(PendingItem("ca.retainingwall", "Retaining Walls (Static + Seismic)", "Murs de soutenement (statique + sismique)", "NBC 4.2 / CSA A23.3 Cl. 14", pending));

        // Exact, case-sensitive comparison against the four keys used above.
        d.PassCount = d.Compliance.Count(x => x.StatusKey == "PASS");
        d.FailCount = d.Compliance.Count(x => x.StatusKey == "FAIL");
        d.WarnCount = d.Compliance.Count(x => x.StatusKey == "WARNING");
        d.PendingCount = d.Compliance.Count(x => x.StatusKey == "PENDING");
    }

    /// <summary>
    /// Placeholder row for a module with none of its trigger inputs. The notes are fixed and the
    /// status is always PENDING.
    /// </summary>
    private static ComplianceItem PendingItem(string id, string en, string fr, string clause, string val)
    {
        return new ComplianceItem { CheckId = id, NameEn = en, NameFr = fr, Clause = clause, GoverningValue = val, StatusKey = "PENDING", NotesEn = "Pending upstream execution in pack.", NotesFr = "En attente d'execution en amont dans le lot." };
    }

    #region ETABS Extraction

    /// <summary>
    /// Returns a snapshot even on failure. Defaults are set first, then filled from the model when
    /// a connection exists, with every read wrapped so that one failing part leaves the others
    /// intact.
    /// </summary>
    private static EtabsSnapshot ReadEtabsSnapshot(ControlContext ctx)
    {
        var snap = new EtabsSnapshot();
        // Only the file name part of the model path is kept for display.
        snap.ModelFileName = string.IsNullOrWhiteSpace(ctx.ModelPath) ? "Active ETABS 22 Model" : Path.GetFileName(ctx.ModelPath);
        // Starts from the caConcreteCode input and is replaced by the model's own design code when
        // that call succeeds.
        snap.ConcreteDesignCode = ctx.InputText("caConcreteCode", "CSA A23.3-19");

        // Without an ETABS connection the snapshot keeps only the two text defaults above.
        if (ctx.Etabs == null) return snap;

        try
        {
            // Switches the model to kN, m and °C for the duration of the reads, because the
            // snapshot fields are stored as kN and m. The user's units are restored in finally
            // even if a read throws.
            cSapModel sap = (cSapModel)ctx.Etabs.SapModel;
            if (sap == null) return snap;
            snap.Connected = true;

            eUnits oldUnits = sap.GetPresentUnits();
            sap.SetPresentUnits(eUnits.kN_m_C);

            try
            {
                // Design Code
                try
                {
                    string code = "";
                    // The ETABS API returns 0 on success. A non-zero result, an empty code or an
                    // exception keeps the default.
                    if (sap.DesignConcrete.GetCode(ref code) == 0 && !string.IsNullOrWhiteSpace(code))
                    {
                        snap.ConcreteDesignCode = code;
                    }
                }
                catch { }

                // Select all load cases for output
                SelectAllForOutput(sap);

                // Read Stories and Heights
                ReadStories(ctx, sap, snap);

                // Read Modal Periods and Mass Participation
                ReadModal(ctx, snap);

                // Read Base Shear and Dead Weight Reactions
                ReadBaseReactions(ctx, snap);
            }
            finally
            {
                // Restoring here guarantees the model is left in the units it had before.
                sap.SetPresentUnits(oldUnits);
            }
        }
        catch (Exception ex)
        {
            // Any failure that escapes the inner reads is logged and the partly filled snapshot is
            // still returned.
            ctx.Log("Note: Live ETABS extraction partial/unavailable: " + ex.Message);
        }

        return snap;
    }

    /// <summary>
    /// Marks every load case as selected for display, so the database tables read afterwards
    /// include all of them. Any failure is ignored and the tables are read with the existing
    /// selection.
    /// </summary>
    private static void SelectAllForOutput(cSapModel sap)
    {
        try
        {
            int n = 0; string[] names = null;
            // Applied only when at least one case name came back.
            if (sap.LoadCases.GetNameList(ref n, ref names) == 0 && names != null && names.Length > 0)
            {
                sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref names);
            }
        }
        catch { }
    }

    /// <summary>
    /// Tries the story definitions table first and the story geometry API only when the table is
    /// missing, has no rows or lacks the name or height column. When the table path succeeds it
    /// returns even if every row was skipped, leaving no stories and a zero height.
    /// </summary>
    private static void ReadStories(ControlContext ctx, cSapModel sap, EtabsSnapshot snap)
    {
        try
        {
            Table t = SafeGetTable(ctx, "Story Definitions");
            if (t != null && t.RowCount > 0)
            {
                // FindColumn prefers exact names and then substring matches, so "Name" or "Story"
                // and "Height" or "Story Height" cover differing headers.
                string colName = FindColumn(t, "Name", "Story");
                string colH = FindColumn(t, "Height", "Story Height");

                if (colName != null && colH != null)
                {
                    var rows = new List<StoryRow>();
                    for (int r = 0; r < t.RowCount; r++)
                    {
                        // A null cell becomes an empty name, which is skipped along with Base rows
                        // and rows with zero or negative height.
                        string nm = (t.Get(r, colName) ?? "").Trim();
                        double h = t.GetNumber(r, colH, 0);
                        if (nm.Length == 0 || string.Equals(nm, "Base", StringComparison.OrdinalIgnoreCase) || h <= 0) continue;
                        rows.Add(new StoryRow { Name = nm, HeightM = h });
                    }

                    // Compute cumulative elevations from bottom up
                    double cum = 0;
                    // Walks from the last row to the first, so the last row is treated as the
                    // lowest storey. Example: heights [3, 4] in table order give elevations 7 and
                    // 4, and a total of 7.
                    for (int i = rows.Count - 1; i >= 0; i--)
                    {
                        cum += rows[i].HeightM;
                        rows[i].ElevationM = cum;
                    }
                    snap.Stories = rows;
                    snap.TotalHeightM = cum;
                    // Skips the API fallback once the table path has run.
                    return;
                }
            }
        }
        catch { }

        // Fallback geometry API
        try
        {
            // GetStories fills eight parallel arrays; only the names, elevations and heights are
            // used.
            int n = 0; string[] nm = null; double[] eL = null, hL = null; bool[] mE = null; string[] sA = null; bool[] ms = null; double[] ba = null;
            if (sap.Story.GetStories(ref n, ref nm, ref eL, ref hL, ref mE, ref sA, ref ms, ref ba) == 0 && nm != null && hL != null)
            {
                double cum = 0;
                for (int i = 0; i < n; i++)
                {
                    // Non-positive heights (such as a base level) are skipped, but their index
                    // still advances through the parallel arrays.
                    if (hL[i] <= 0) continue;
                    cum += hL[i];
                    // The API elevation is used when present; otherwise the running height sum
                    // stands in.
                    snap.Stories.Add(new StoryRow { Name = nm[i], HeightM = hL[i], ElevationM = (eL != null && i < eL.Length) ? eL[i] : cum });
                }
                snap.TotalHeightM = cum;
            }
        }
        catch { }
    }

    /// <summary>
    /// Uses the participating mass ratio table when it exists and has rows. Only otherwise does it
    /// read the plain periods table, which gives periods but no mass ratios or direction periods.
    /// </summary>
    private static void ReadModal(ControlContext ctx, EtabsSnapshot snap)
    {
        Table t = SafeGetTable(ctx, "Modal Participating Mass Ratios");
        if (t != null && t.RowCount > 0)
        {
            // Each column is looked up separately. A missing column yields 0 for that value
            // instead of skipping the row.
            string cM = FindColumn(t, "Mode"), cP = FindColumn(t, "Period"), cUX = FindColumn(t, "UX"), cUY = FindColumn(t, "UY"), cRZ = FindColumn(t, "RZ");
            string cSUX = FindColumn(t, "SumUX", "Sum UX"), cSUY = FindColumn(t, "SumUY", "Sum UY");

            // Starting the running maxima at -1 means the first positive-period row always sets
            // TModalX and TModalY, even when its ratios are 0.
            double maxUx = -1, maxUy = -1;
            for (int r = 0; r < t.RowCount; r++)
            {
                // The mode number falls back to the row position plus one when there is no Mode
                // column.
                int mode = cM != null ? (int)Math.Round(t.GetNumber(r, cM, 0)) : r + 1;
                double p = cP != null ? t.GetNumber(r, cP, 0) : 0;
                double ux = cUX != null ? t.GetNumber(r, cUX, 0) : 0;
                double uy = cUY != null ? t.GetNumber(r, cUY, 0) : 0;
                double rz = cRZ != null ? t.GetNumber(r, cRZ, 0) : 0;
                double sux = cSUX != null ? t.GetNumber(r, cSUX, 0) : 0;
                double suy = cSUY != null ? t.GetNumber(r, cSUY, 0) : 0;

                // Rows with a zero or missing period are ignored for every statistic below.
                if (p <= 0) continue;

                var row = new ModeRow { Mode = mode, PeriodS = p, Ux = ux, Uy = uy, Rz = rz, SumUx = sux, SumUy = suy };
                snap.Modes.Add(row);

                // T1 is set only once, from the first kept row, whatever its period size.
                if (snap.T1 <= 0) snap.T1 = p;
                if (ux > maxUx) { maxUx = ux; snap.TModalX = p; }
                if (uy > maxUy) { maxUy = uy; snap.TModalY = p; }
                if (sux > snap.SumUx) snap.SumUx = sux;
                if (suy > snap.SumUy) snap.SumUy = suy;
            }
        }
        else
        {
            // Fallback table: only mode numbers, periods and T1 are filled, so TModalX and TModalY
            // stay 0 and callers use T1.
            Table t2 = SafeGetTable(ctx, "Modal Periods and Frequencies");
            if (t2 != null && t2.RowCount > 0)
            {
                string cM = FindColumn(t2, "Mode"), cP = FindColumn(t2, "Period");
                for (int r = 0; r < t2.RowCount; r++)
                {
                    int mode = cM != null ? (int)Math.Round(t2.GetNumber(r, cM, 0)) : r + 1;
                    double p = cP != null ? t2.GetNumber(r, cP, 0) : 0;
                    if (p > 0)
                    {
                        snap.Modes.Add(new ModeRow { Mode = mode, PeriodS = p });
                        if (snap.T1 <= 0) snap.T1 = p;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Collapses the base reactions table to one record per case, then classifies each case by name
    /// into dead weight, live weight, dynamic shear or static X/Y shear. The first matching class
    /// wins, in the order written.
    /// </summary>
    private static void ReadBaseReactions(ControlContext ctx, EtabsSnapshot snap)
    {
        Table t = SafeGetTable(ctx, "Base Reactions");
        if (t == null || t.RowCount == 0) return;

        // Several header spellings are tried, because the case column is required for grouping.
        string cCase = FindColumn(t, "OutputCase", "Output Case", "LoadCase", "Case");
        string cFX = FindColumn(t, "FX", "Fx"), cFY = FindColumn(t, "FY", "Fy"), cFZ = FindColumn(t, "FZ", "Fz");

        // Without a case column nothing can be grouped, so no reactions are recorded.
        if (cCase == null) return;

        // Case-insensitive keys, so "Dead" and "DEAD" rows merge into one record.
        var agg = new Dictionary<string, BaseReactionRow>(StringComparer.OrdinalIgnoreCase);
        for (int r = 0; r < t.RowCount; r++)
        {
            string name = (t.Get(r, cCase) ?? "").Trim();
            if (name.Length == 0) continue;

            // Absolute values, so compression and tension reactions compare by size.
            double fx = cFX != null ? Math.Abs(t.GetNumber(r, cFX, 0)) : 0;
            double fy = cFY != null ? Math.Abs(t.GetNumber(r, cFY, 0)) : 0;
            double fz = cFZ != null ? Math.Abs(t.GetNumber(r, cFZ, 0)) : 0;

            // The first row of a case seeds the record; later rows only raise each component to
            // its maximum.
            if (!agg.TryGetValue(name, out BaseReactionRow rowRec))
            {
                rowRec = new BaseReactionRow { CaseName = name, FxKn = fx, FyKn = fy, FzKn = fz };
                agg[name] = rowRec;
            }
            else
            {
                if (fx > rowRec.FxKn) rowRec.FxKn = fx;
                if (fy > rowRec.FyKn) rowRec.FyKn = fy;
                if (fz > rowRec.FzKn) rowRec.FzKn = fz;
            }
        }

        // Every case is added to Reactions whether or not its name matches a class.
        foreach (var rec in agg.Values)
        {
            snap.Reactions.Add(rec);
            string upper = rec.CaseName.ToUpperInvariant();
            // Any matching dead-type case adds its FZ to the dead weight, so a model with both
            // "DEAD" and "SDL" cases sums both. Names that merely begin with DEAD also count.
            if (upper == "DEAD" || upper == "DL" || upper == "D" || upper == "SW" || upper == "SDL" || upper == "SUPERDEAD" || upper.StartsWith("DEAD"))
                snap.DeadWeightKn += rec.FzKn;
            else if (upper == "LIVE" || upper == "LL" || upper == "L")
                snap.LiveWeightKn += rec.FzKn;
            else if (upper.Contains("SPEC") || upper.Contains("RSA") || upper.Contains("RSX") || upper.Contains("RSY") || upper.Contains("DYN"))
            {
                // A dynamic case counts toward X when FX is at least FY, and toward Y only when FY
                // is strictly larger. For example, FX 1200 and FY 300 updates only the X maximum.
                // Because this test comes first, a name like "EXSPEC" is treated as dynamic, not
                // static.
                if (rec.FxKn >= rec.FyKn && rec.FxKn > snap.EtabsDynamicVxKn) snap.EtabsDynamicVxKn = rec.FxKn;
                if (rec.FyKn > rec.FxKn && rec.FyKn > snap.EtabsDynamicVyKn) snap.EtabsDynamicVyKn = rec.FyKn;
            }
            else if (upper.StartsWith("EX") || upper.StartsWith("EQX") || upper.StartsWith("EX_") || upper.Contains("SEISMIC_X"))
            {
                // Any name beginning with EX or EQX, or containing SEISMIC_X, that was not already
                // classed above raises the static X maximum.
                if (rec.FxKn > snap.EtabsStaticVxKn) snap.EtabsStaticVxKn = rec.FxKn;
            }
            else if (upper.StartsWith("EY") || upper.StartsWith("EQY") || upper.StartsWith("EY_") || upper.Contains("SEISMIC_Y"))
            {
                // Same rule for Y with EY, EQY or SEISMIC_Y.
                if (rec.FyKn > snap.EtabsStaticVyKn) snap.EtabsStaticVyKn = rec.FyKn;
            }
        }
    }

    #endregion

    #region Rendering

    /// <summary>
    /// Writes one self-contained printable page: inline CSS, a cover with the seal block and
    /// disclaimer, Part A design criteria, then Part B calculations and the compliance matrix.
    /// Every value from ReportData or from text is passed through H before insertion.
    /// </summary>
    private static string RenderHtml(ReportData d, CultureInfo inv)
    {
        bool fr = d.Fr; string lang = d.Lang;
        // Initial capacity only; the builder grows as needed.
        var sb = new StringBuilder(32 * 1024);

        sb.AppendLine("<!DOCTYPE html>");
        // The language tag follows the report language, so browsers and screen readers pick French
        // or English.
        sb.AppendLine("<html lang=\"" + (fr ? "fr-CA" : "en-CA") + "\">");
        sb.AppendLine("<head>");
        sb.AppendLine("<meta charset=\"utf-8\">");
        sb.AppendLine("<title>" + H(d.ProjectName) + " — " + H(CaText.T(lang, "Structural Design Brief & Calculation Package", "Note de criteres de conception et note de calculs")) + "</title>");
        sb.AppendLine("<style>");
        sb.AppendLine("@page { size: letter portrait; margin: 18mm 16mm 18mm 16mm; }");
        sb.AppendLine("body { font-family: 'Segoe UI', Arial, Helvetica, sans-serif; color: #1a202c; font-size: 10pt; line-height: 1.45; margin: 0; padding: 0; background: #ffffff; }");
        sb.AppendLine(".page { max-width: 900px; margin: 0 auto; padding: 16px 24px; }");
        // The cover forces a page break after itself when printed, so Part A starts on a new
        // sheet.
        sb.AppendLine(".cover { border: 2px solid #1e3a5f; padding: 28px 32px; page-break-after: always; break-after: page; }");
        sb.AppendLine(".cover-bar { background: #1e3a5f; color: #ffffff; padding: 14px 18px; margin: -28px -32px 20px -32px; }");
        sb.AppendLine(".cover-bar h1 { margin: 0; font-size: 18pt; letter-spacing: 0.3px; }");
        sb.AppendLine(".cover-bar .sub { font-size: 10pt; opacity: 0.9; margin-top: 4px; }");
        // Each part header forces a page break before itself, so Part A and Part B each start on a
        // new printed page.
        sb.AppendLine(".part-header { background: #edf2f7; border-left: 5px solid #1e3a5f; padding: 10px 14px; margin: 24px 0 12px 0; page-break-before: always; break-before: page; }");
        sb.AppendLine(".part-header h2 { margin: 0; font-size: 14pt; color: #1e3a5f; }");
        sb.AppendLine("h3 { color: #1e3a5f; font-size: 11.5pt; border-bottom: 1px solid #cbd5e0; padding-bottom: 3px; margin: 18px 0 8px 0; page-break-after: avoid; }");
        sb.AppendLine("table { width: 100%; border-collapse: collapse; margin: 8px 0 14px 0; font-size: 9pt; page-break-inside: auto; }");
        sb.AppendLine("tr { page-break-inside: avoid; }");
        sb.AppendLine("th { background: #1e3a5f; color: #ffffff; text-align: left; padding: 6px 8px; font-weight: 600; border: 1px solid #1e3a5f; }");
        sb.AppendLine("td { padding: 5px 8px; border: 1px solid #cbd5e0; vertical-align: top; }");
        sb.AppendLine("tr:nth-child(even) td { background: #f8fafc; }");
        sb.AppendLine(".seal-grid { display: flex; gap: 16px; margin-top: 18px; }");
        sb.AppendLine(".seal-box { flex: 1; border: 1.5px solid #2d3748; padding: 12px 14px; min-height: 115px; }");
        sb.AppendLine(".seal-stamp { width: 200px; border: 1.5px dashed #4a5568; padding: 12px; text-align: center; color: #4a5568; font-size: 8.5pt; display: flex; align-items: center; justify-content: center; }");
        sb.AppendLine(".disclaimer { background: #fffbeb; border: 1px solid #d69e2e; border-left: 4px solid #d69e2e; padding: 10px 12px; font-size: 8.5pt; margin-top: 16px; }");
        sb.AppendLine(".note-box { background: #ebf8ff; border: 1px solid #90cdf4; border-left: 4px solid #2b6cb0; padding: 9px 12px; font-size: 9pt; margin: 10px 0; }");
        sb.AppendLine(".badge { display: inline-block; padding: 2px 7px; border-radius: 3px; font-weight: 700; font-size: 8pt; }");
        sb.AppendLine(".b-pass { background: #c6f6d5; color: #22543d; }");
        sb.AppendLine(".b-fail { background: #fed7d7; color: #822727; }");
        sb.AppendLine(".b-warn { background: #fefcbf; color: #744210; }");
        sb.AppendLine(".b-pend { background: #e2e8f0; color: #2d3748; }");
        sb.AppendLine(".small { font-size: 8.5pt; color: #4a5568; }");
        sb.AppendLine("@media print { .page { max-width: none; padding: 0; } .cover { border: 1.5px solid #1e3a5f; } }");
        sb.AppendLine("</style>");
        sb.AppendLine("</head>");

        sb.AppendLine("<body><div class=\"page\">");

        // --- Cover Page ---
        sb.AppendLine("<div class=\"cover\">");
        sb.AppendLine("<div class=\"cover-bar\">");
        sb.AppendLine("<h1>" + H(CaText.T(lang, "STRUCTURAL DESIGN BRIEF & AUDITABLE CALCULATION PACKAGE", "NOTE DE CRITERES DE CONCEPTION ET NOTE DE CALCULS VERIFIABLE")) + "</h1>");
        sb.AppendLine("<div class=\"sub\">" + H(CaText.T(lang, "Canadian Concrete Edition — Permit & Independent Peer-Review Ready (EGBC / PEO / APEGA / OIQ)", "Edition canadienne beton arme — Pret pour permis et revision independante par les pairs (OIQ / EGBC / PEO / APEGA)")) + "</div>");
        sb.AppendLine("</div>");

        // Key/value rows through AppendKvRow, which escapes both cells.
        sb.AppendLine("<table>");
        AppendKvRow(sb, CaText.T(lang, "Project Name", "Nom du projet"), d.ProjectName);
        AppendKvRow(sb, CaText.T(lang, "Project Number", "Numero de projet"), d.ProjectNumber);
        AppendKvRow(sb, CaText.T(lang, "Site Address / Municipality", "Adresse du site / Municipalite"), d.ProjectAddress);
        AppendKvRow(sb, CaText.T(lang, "Client / Owner", "Client / Proprietaire"), d.ClientName);
        AppendKvRow(sb, CaText.T(lang, "Authority Having Jurisdiction (AHJ)", "Autorite competente (AHJ)"), d.PermitAuthority);
        // The CSA standard suffix is fixed text, appended to the profile's code name in either
        // language.
        AppendKvRow(sb, CaText.T(lang, "Jurisdiction & Governing Code", "Juridiction et code applicable"), (fr ? d.Profile.CodeNameFr : d.Profile.CodeNameEn) + " + CSA A23.3:19 / CSA A23.1 / CSA G30.18");
        AppendKvRow(sb, CaText.T(lang, "Provincial Assurance Reference", "Reference d'assurance provinciale"), GetProvincialAssuranceRef(d.Jurisdiction, fr));
        AppendKvRow(sb, CaText.T(lang, "ETABS Model File", "Fichier modele ETABS"), d.Model.ModelFileName + " (" + d.Model.ConcreteDesignCode + ")");
        AppendKvRow(sb, CaText.T(lang, "Date Generated", "Date de generation"), d.GeneratedUtc);

        sb.AppendLine("</table>");

        // EOR Seal block
        sb.AppendLine("<div class=\"seal-grid\">");
        sb.AppendLine("<div class=\"seal-box\">");
        sb.AppendLine("<strong>" + H(CaText.T(lang, "Engineer of Record (P.Eng.) — Professional Authentication", "Ingenieur responsable (ing.) — Authentification professionnelle")) + "</strong><br><br>");
        sb.AppendLine(H(CaText.T(lang, "Name: ", "Nom : ")) + H(d.EngineerName) + "<br>");
        sb.AppendLine(H(CaText.T(lang, "License / Permit No.: ", "No de permis / membre : ")) + H(d.LicenseNumber) + "<br>");
        sb.AppendLine(H(CaText.T(lang, "Firm: ", "Firme : ")) + H(d.FirmName) + "<br><br>");
        sb.AppendLine(H(CaText.T(lang, "Signature: ___________________________  Date: _______________", "Signature : __________________________  Date : _______________")));
        sb.AppendLine("</div>");
        sb.AppendLine("<div class=\"seal-stamp\">");
        // The text is escaped first and newlines are replaced afterwards, so the inserted <br>
        // tags are not escaped.
        sb.AppendLine(H(CaText.T(lang, "AFFIX PROFESSIONAL SEAL\n(P.Eng. / Ing.)\nHERE", "APPOSER LE SCEAU\nPROFESSIONNEL (ing.)\nICI")).Replace("\n", "<br>"));
        sb.AppendLine("</div>");
        sb.AppendLine("</div>");

        sb.AppendLine("<div class=\"disclaimer\">");
        sb.AppendLine("<strong>" + H(CaText.T(lang, "MANDATORY ENGINEERING DISCLAIMER: ", "AVERTISSEMENT D'INGENIERIE OBLIGATOIRE : ")) + "</strong>");
        sb.AppendLine(H(GetDisclaimer(fr)));
        sb.AppendLine("</div>");
        sb.AppendLine("</div>"); // end cover


        // --- PART A: Structural Design Brief ---
        sb.AppendLine("<div class=\"part-header\"><h2>" + H(CaText.T(lang, "PART A — STRUCTURAL DESIGN BRIEF (DESIGN CRITERIA)", "PARTIE A — NOTE DE CRITERES DE CONCEPTION STRUCTURALE")) + "</h2></div>");

        sb.AppendLine("<h3>" + H(CaText.T(lang, "A.1 Occupancy, Governing Codes & Importance Category", "A.1 Usage, codes applicables et categorie d'importance")) + "</h3>");
        sb.AppendLine("<table>");
        AppendKvRow(sb, CaText.T(lang, "Building Occupancy / Use", "Usage du batiment"), d.Occupancy);
        AppendKvRow(sb, CaText.ImportanceCategory(lang) + " (NBC Table 4.1.2.1)", FormatImportance(d.Importance, fr) + " — IE = " + d.IE.ToString("0.0", inv));
        AppendKvRow(sb, CaText.T(lang, "Provincial Code Profile", "Profil de code provincial"), (fr ? d.Profile.CodeNameFr : d.Profile.CodeNameEn) + " — " + (fr ? d.Profile.NotesFr : d.Profile.NotesEn));
        AppendKvRow(sb, CaText.T(lang, "Concrete Design Standards", "Normes de conception du beton"), "CSA A23.3:19 (Design of Concrete Structures), CSA A23.1/A23.2 (Concrete Materials & Cover), CSA G30.18 (Metric Rebar 400W/500W)");
        sb.AppendLine("</table>");

        // Empty for jurisdictions without a detail note, in which case no note box is written.
        string provAdv = GetProvincialDetailNote(d.Jurisdiction, fr);
        if (!string.IsNullOrEmpty(provAdv))
        {
            sb.AppendLine("<div class=\"note-box\">" + H(provAdv) + "</div>");
        }

        sb.AppendLine("<h3>" + H(CaText.T(lang, "A.2 Geotechnical Summary (NBC 2020 Section 4.2)", "A.2 Sommaire geotechnique (CNB 2020 section 4.2)")) + "</h3>");
        sb.AppendLine("<table>");
        AppendKvRow(sb, CaText.T(lang, "Geotechnical Report Reference", "Reference du rapport geotechnique"), d.GeotechReportRef);
        AppendKvRow(sb, CaText.T(lang, "Seismic Site Class / Vs30", "Classe d'emplacement sismique / Vs30"), d.SiteClass + " (Vs30 = " + d.Vs30.ToString("0", inv) + " m/s)");
        AppendKvRow(sb, CaText.T(lang, "Factored Bearing Resistance (ULS — Cl. 4.2.4.1)", "Resistance portante ponderee (ELU — art. 4.2.4.1)"), d.UlsBearingKpa.ToString("0.0", inv) + " kPa");
        AppendKvRow(sb, CaText.T(lang, "Serviceability Bearing Pressure (SLS Settlement)", "Pression portante de service (ELS tassement)"), d.SlsBearingKpa.ToString("0.0", inv) + " kPa");
        AppendKvRow(sb, CaText.T(lang, "Groundwater Level", "Niveau de la nappe phreatique"), d.GroundwaterDepthM);
        AppendKvRow(sb, CaText.T(lang, "Liquefaction / Slope Stability", "Liquefaction / Stabilite des pentes"), d.LiquefactionNote);
        sb.AppendLine("</table>");

        sb.AppendLine("<h3>" + H(CaText.T(lang, "A.3 Gravity, Snow, Wind Loads & ULS / SLS Load Combinations", "A.3 Charges gravitaires, neige, vent et combinaisons ELU / ELS")) + "</h3>");
        sb.AppendLine("<table>");
        AppendKvRow(sb, CaText.T(lang, "Reference Location / Coordinates", "Ville de reference / Coordonnees"), d.CityName + " | " + d.Coordinates);
        AppendKvRow(sb, CaText.T(lang, "Snow Load Parameters (NBC Cl. 4.1.6)", "Parametres de charge de neige (CNB art. 4.1.6)"), string.Format(inv, "Ss = {0:0.00} kPa, Sr = {1:0.00} kPa", d.SnowSsKpa, d.SnowSrKpa));
        AppendKvRow(sb, CaText.T(lang, "Wind Load Parameters (NBC Cl. 4.1.7)", "Parametres de charge due au vent (CNB art. 4.1.7)"), string.Format(inv, "q1/50 = {0:0.00} kPa (ULS), q1/10 = {1:0.00} kPa (SLS drift <= hs/500)", d.WindQ50Kpa, d.WindQ10Kpa));
        AppendKvRow(sb, CaText.T(lang, "Partition / Storage Notes", "Cloisons / Entreposage"), CaText.T(lang, "Minimum 0.5 kPa partition allowance where applicable (NBC 4.1.4.1). Storage/equipment companion L boost (+0.5): " + (d.StorageCompanionBoost ? "APPLIED" : "Not applied"), "Allocation minimale de 0,5 kPa pour cloisons le cas echeant (CNB 4.1.4.1). Majoration L compagnon entreposage (+0,5) : " + (d.StorageCompanionBoost ? "APPLIQUEE" : "Non appliquee")));
        sb.AppendLine("</table>");

        // The storage boost flag changes which ULS combinations CaSeismic returns. The HTML and
        // Markdown each call these methods separately.
        CaLoadCombination[] ulsCombos = CaSeismic.GetUlsCombinations2020(d.StorageCompanionBoost);
        CaLoadCombination[] slsCombos = CaSeismic.GetSlsCombinations2020();

        sb.AppendLine("<table><thead><tr><th>" + H(CaText.T(lang, "Combo", "Combinaison")) + "</th><th>" + H(CaText.Clause(lang)) + "</th><th>" + H(CaText.T(lang, "Limit State", "Etat limite")) + "</th><th>D</th><th>L</th><th>S</th><th>W</th><th>E</th></tr></thead><tbody>");
        foreach (var c in ulsCombos) AppendComboRow(sb, c);
        foreach (var c in slsCombos) AppendComboRow(sb, c);
        sb.AppendLine("</tbody></table>");

        sb.AppendLine("<h3>" + H(CaText.T(lang, "A.4 Seismic Design Summary (NBC 2020 Subsection 4.1.8)", "A.4 Sommaire de la conception sismique (CNB 2020 sous-section 4.1.8)")) + "</h3>");
        sb.AppendLine("<table>");
        AppendKvRow(sb, CaText.T(lang, "Spectral Accelerations Sa(T, X) (2% in 50 yr)", "Accelerations spectrales Sa(T, X) (2% en 50 ans)"), string.Format(inv, "Sa(0.2)={0:0.000}g, Sa(0.5)={1:0.000}g, Sa(1.0)={2:0.000}g, Sa(2.0)={3:0.000}g, Sa(5.0)={4:0.000}g, Sa(10.0)={5:0.000}g, PGA={6:0.000}g", d.Sa02, d.Sa05, d.Sa10, d.Sa20, d.Sa50, d.Sa100, d.Pga));
        AppendKvRow(sb, CaText.SeismicCategory(lang) + " (Table 4.1.8.5.-B)", d.SeismicCategory.ToString());
        AppendKvRow(sb, CaText.T(lang, "SFRS — X Direction (Table 4.1.8.9)", "SFRS — Direction X (Tableau 4.1.8.9)"), string.Format(inv, "{0} | Rd={1:0.0}, Ro={2:0.0}, Mv={3:0.00}, J={4:0.00}", fr ? d.SfrsX.NameFr : d.SfrsX.NameEn, d.SfrsX.Rd, d.SfrsX.Ro, d.MvX, d.JX));
        AppendKvRow(sb, CaText.T(lang, "SFRS — Y Direction (Table 4.1.8.9)", "SFRS — Direction Y (Tableau 4.1.8.9)"), string.Format(inv, "{0} | Rd={1:0.0}, Ro={2:0.0}, Mv={3:0.00}, J={4:0.00}", fr ? d.SfrsY.NameFr : d.SfrsY.NameEn, d.SfrsY.Rd, d.SfrsY.Ro, d.MvY, d.JY));
        AppendKvRow(sb, CaText.FundamentalPeriod(lang) + " (Cl. 4.1.8.11.(3))", string.Format(inv, "X: Ta={0:0.000}s, T_cap={1:0.000}s, T_design={2:0.000}s | Y: Ta={3:0.000}s, T_cap={4:0.000}s, T_design={5:0.000}s", d.TaEmpX, d.TCapX, d.TDesignX, d.TaEmpY, d.TCapY, d.TDesignY));
        AppendKvRow(sb, CaText.T(lang, "Analysis Procedure (ESFP vs. RSA)", "Methode d'analyse (MFES vs ARS)"), d.AnalysisMethod);
        AppendKvRow(sb, CaText.T(lang, "Interstorey Drift & Separation (4.1.8.13 / 4.1.8.14)", "Deplacement interetage et separation (4.1.8.13 / 4.1.8.14)"), string.Format(inv, "Limit = {0:0.000}*hs | Enhanced Cl. 4.1.8.23 (0.005*hs): {1}", d.DriftLimit, d.EnhancedDriftRequired ? CaText.T(lang, "APPLICABLE", "APPLICABLE") : CaText.T(lang, "Not triggered", "Non requis")));
        sb.AppendLine("</table>");

        // Shown for BC, or anywhere the enhanced-drift flag is set, matching the Markdown rule.
        if (d.Jurisdiction == CaJurisdiction.BC || d.EnhancedDriftRequired)
        {
            sb.AppendLine("<div class=\"note-box\"><strong>" + H(CaText.T(lang, "Cl. 4.1.8.23 & BCBC 2024 Rev. 7 Note: ", "Note art. 4.1.8.23 et BCBC 2024 rev. 7 : ")) + "</strong>" + H(CaText.T(lang, "Under NBC 2020 Cl. 4.1.8.23, Post-Disaster (SC2-SC4, 5%/50-yr) and High Importance (SC3-SC4, 10%/50-yr) buildings must meet 0.005*hs drift and behave elastically. Under BCBC 2024 Revision 7 (Ministerial Order BA 2026 01, eff. Sep 21, 2026), Sentence 4.1.8.23.(8) defines elastic behaviour with explicit reference to CSA A23.3:24.", "Selon l'art. 4.1.8.23 du CNB 2020, les batiments de protection civile (SC2-SC4, 5%/50 ans) et de categorie elevee (SC3-SC4, 10%/50 ans) doivent respecter un deplacement de 0,005*hs et un comportement elastique. Selon BCBC 2024 rev. 7 (MO BA 2026 01, en vigueur le 21 sept. 2026), l'art. 4.1.8.23.(8) definit le comportement elastique en referencant CSA A23.3:24.")) + "</div>");
        }

        sb.AppendLine("<h3>" + H(CaText.T(lang, "A.5 Structural Irregularity Screening (NBC 2020 Table 4.1.8.6)", "A.5 Depistage des 10 irregularites structurales (CNB 2020 Tableau 4.1.8.6)")) + "</h3>");
        sb.AppendLine("<table><thead><tr><th>#</th><th>" + H(CaText.T(lang, "Irregularity Type", "Type d'irregularite")) + "</th><th>" + H(CaText.T(lang, "Code Criterion", "Critere du code")) + "</th><th>" + H(CaText.T(lang, "Status", "Statut")) + "</th></tr></thead><tbody>");
        // All ten rows share one status taken from the ca.irregularity compliance row.
        AppendIrregularityRowsHtml(sb, d);
        sb.AppendLine("</tbody></table>");


        // --- PART B: Calculation Package ---
        sb.AppendLine("<div class=\"part-header\"><h2>" + H(CaText.T(lang, "PART B — AUDITABLE CALCULATION PACKAGE", "PARTIE B — NOTE DE CALCULS VERIFIABLE")) + "</h2></div>");

        sb.AppendLine("<h3>" + H(CaText.T(lang, "B.1 Computer Modeling Criteria (ETABS 22 / SAFE 20 & CSA A23.3:19)", "B.1 Criteres de modelisation numerique (ETABS 22 / SAFE 20 et CSA A23.3:19)")) + "</h3>");
        // Material values derived from the clamped f'c; only the HTML shows them.
        double ec = CaConcrete.EcNormal(d.FcMpa);
        double ec2400 = CaConcrete.Ec(d.FcMpa, 2400);
        // The wall stiffness factor uses the X system's Rd and Ro only; the Y system does not
        // enter it.
        double alphaW = CaStiffness.WallAlphaWDefault(d.SfrsX.Rd, d.SfrsX.Ro);
        // One cover value per member type for the parsed exposure class; the numeric arguments are
        // passed to CaConcrete unchanged.
        double coverB = CaConcrete.ClearCoverMm(CaCoverMemberType.BeamOrColumn, d.Exposure, 20.0, 20.0);
        double coverS = CaConcrete.ClearCoverMm(CaCoverMemberType.SlabOrWall, d.Exposure, 15.0, 20.0);
        double coverE = CaConcrete.ClearCoverMm(CaCoverMemberType.CastAgainstEarth, d.Exposure, 20.0, 20.0);

        sb.AppendLine("<table>");
        AppendKvRow(sb, CaText.T(lang, "Analysis & Design Software", "Logiciels d'analyse et de conception"), "CSI ETABS 22 (" + d.Model.ConcreteDesignCode + ") & CSI SAFE 20 (CSA A23.3-19)");
        // The resistance factors and steel modulus are fixed values written into the text, not
        // inputs.
        AppendKvRow(sb, CaText.T(lang, "Material Resistance Factors (CSA A23.3 Cl. 8.4)", "Coefficients de tenue des materiaux (CSA A23.3 art. 8.4)"), string.Format(inv, "phi_c = {0:0.00} (concrete), phi_s = {1:0.00} (rebar), Es = {2:0} MPa", 0.65, 0.85, 200000));
        AppendKvRow(sb, CaText.T(lang, "Concrete Properties (CSA A23.3 Cl. 8.6.2)", "Proprietes du beton (CSA A23.3 art. 8.6.2)"), string.Format(inv, "f'c = {0:0} MPa, Ec(8.6.2.3) = {1:0} MPa, Ec(8.6.2.2, 2400 kg/m3) = {2:0} MPa, fr = {3:0.00} MPa", d.FcMpa, ec, ec2400, CaConcrete.Fr(d.FcMpa, 1.0)));
        AppendKvRow(sb, CaText.T(lang, "Reinforcement (CSA G30.18)", "Armatures (CSA G30.18)"), d.RebarGradeLabel + " (fy = " + d.FyMpa.ToString("0", inv) + " MPa; weldable W grade mandatory for Rd > 2.5 per Cl. 21.2.7.1.1)");
        AppendKvRow(sb, CaText.T(lang, "Effective Stiffness Modifiers (CSA A23.3 Table 21.1)", "Modificateurs de rigidite effective (CSA A23.3 Tableau 21.1)"), string.Format(inv, "Beams: Ie={0:0.00}Ig | Columns: Ie=alpha_c*Ig (0.5-1.0) | Shear Walls: Axe=Ie={1:0.00}Ag/Ig | Slabs: Ie={2:0.00}Ig | Coupling Beams: Conv Ave=0.15Ag, Ie=0.40Ig; Diag Ave=0.45Ag, Ie=0.25Ig", 0.40, alphaW, 0.20));
        AppendKvRow(sb, CaText.T(lang, "Seismic Mass Source (NBC 2020 Cl. 4.1.8.2)", "Source de masse sismique (CNB 2020 art. 4.1.8.2)"), "1.0D + 0.25S + 0.60L (storage areas) + 100% tank contents (residential/office L excluded)");
        AppendKvRow(sb, CaText.ClearCover(lang) + " (CSA A23.1 Table 17 — " + d.ExposureLabel + ")", string.Format(inv, "Beams/Columns: {0:0} mm | Slabs/Walls: {1:0} mm | Cast against earth: {2:0} mm", coverB, coverS, coverE));
        sb.AppendLine("</table>");

        sb.AppendLine("<h3>" + H(CaText.T(lang, "B.2 Model Geometry & Modal Mass Participation (NBC Cl. 4.1.8.12.(2))", "B.2 Geometrie du modele et participation modale de masse (CNB art. 4.1.8.12.(2))")) + "</h3>");
        // Without any modes, a note asking for a modal analysis replaces the table and the
        // participation line.
        if (d.Model.Modes.Count > 0)
        {
            sb.AppendLine("<table><thead><tr><th>Mode</th><th>T (s)</th><th>UX</th><th>UY</th><th>RZ</th><th>SumUX</th><th>SumUY</th></tr></thead><tbody>");
            // Only the first 12 modes are listed, in table order.
            int maxModes = Math.Min(d.Model.Modes.Count, 12);
            for (int i = 0; i < maxModes; i++)
            {
                var m = d.Model.Modes[i];
                sb.AppendLine("<tr><td>" + m.Mode + "</td><td>" + m.PeriodS.ToString("0.000", inv) + "</td><td>" + (m.Ux * 100).ToString("0.0", inv) + "%</td><td>" + (m.Uy * 100).ToString("0.0", inv) + "%</td><td>" + (m.Rz * 100).ToString("0.0", inv) + "%</td><td>" + (m.SumUx * 100).ToString("0.0", inv) + "%</td><td>" + (m.SumUy * 100).ToString("0.0", inv) + "%</td></tr>");
            }
            sb.AppendLine("</tbody></table>");

            // Both directions must reach 0.90, so SumUX 0.95 with SumUY 0.88 reports a warning.
            bool mpOk = (d.Model.SumUx >= 0.90 && d.Model.SumUy >= 0.90);
            sb.AppendLine("<p class=\"small\">" + H(string.Format(inv, CaText.T(lang, "Cumulative modal mass participation: SumUX = {0:0.0}%, SumUY = {1:0.0}% (NBC 4.1.8.12.(2) >= 90%: {2}).", "Participation modale cumulee : SumUX = {0:0.0}%, SumUY = {1:0.0}% (CNB 4.1.8.12.(2) >= 90% : {2})."), d.Model.SumUx * 100, d.Model.SumUy * 100, mpOk ? CaText.Pass(lang) : CaText.Warning(lang))) + "</p>");
        }
        else
        {
            sb.AppendLine("<p class=\"small\">" + H(CaText.T(lang, "Modal table not extracted (run modal analysis in ETABS 22).", "Table modale non extraite (lancer l'analyse modale dans ETABS 22).")) + "</p>");
        }

        sb.AppendLine("<h3>" + H(CaText.T(lang, "B.3 Hand Sanity Checks — Dead Weight & Static Base Shear", "B.3 Verifications manuelles — Poids mort et effort tranchant statique")) + "</h3>");
        sb.AppendLine("<table><thead><tr><th>" + H(CaText.T(lang, "Verification", "Verification")) + "</th><th>" + H(CaText.T(lang, "Formula / Basis", "Formule / Base")) + "</th><th>" + H(CaText.T(lang, "Hand Value", "Valeur manuelle")) + "</th><th>" + H(CaText.T(lang, "ETABS Output", "Sortie ETABS")) + "</th></tr></thead><tbody>");
        // Unlike the result table, missing values here print a literal N/A in both languages.
        sb.AppendLine("<tr><td>" + H(CaText.T(lang, "Total Building Height hn", "Hauteur totale hn")) + "</td><td>Sum(hs)</td><td>" + (d.HeightM > 0 ? d.HeightM.ToString("0.00", inv) + " m" : "N/A") + "</td><td>" + d.Model.Stories.Count + " " + H(CaText.T(lang, "stories", "etages")) + "</td></tr>");
        sb.AppendLine("<tr><td>" + H(CaText.T(lang, "Total Dead Weight W_D", "Poids mort total W_D")) + "</td><td>Sum(FZ_Dead)</td><td>" + (d.Model.DeadWeightKn > 0 ? d.Model.DeadWeightKn.ToString("0.0", inv) + " kN" : "N/A") + "</td><td>" + (d.Model.DeadWeightKn > 0 ? d.Model.DeadWeightKn.ToString("0.0", inv) + " kN" : "N/A") + "</td></tr>");
        sb.AppendLine("<tr><td>" + H(CaText.T(lang, "Static Base Shear Vx", "Effort tranchant statique Vx")) + "</td><td>S(Tx)*Mv*IE*W / (Rd*Ro)</td><td>" + (d.HandVxKn > 0 ? d.HandVxKn.ToString("0.0", inv) + " kN" : "N/A") + "</td><td>" + (d.Model.EtabsStaticVxKn > 0 ? d.Model.EtabsStaticVxKn.ToString("0.0", inv) + " kN" : "N/A") + "</td></tr>");
        sb.AppendLine("<tr><td>" + H(CaText.T(lang, "Static Base Shear Vy", "Effort tranchant statique Vy")) + "</td><td>S(Ty)*Mv*IE*W / (Rd*Ro)</td><td>" + (d.HandVyKn > 0 ? d.HandVyKn.ToString("0.0", inv) + " kN" : "N/A") + "</td><td>" + (d.Model.EtabsStaticVyKn > 0 ? d.Model.EtabsStaticVyKn.ToString("0.0", inv) + " kN" : "N/A") + "</td></tr>");
        sb.AppendLine("</tbody></table>");

        sb.AppendLine("<h3>" + H(CaText.T(lang, "B.4 Consolidated Code Compliance Matrix", "B.4 Matrice consolidee de conformite aux codes")) + "</h3>");
        sb.AppendLine("<table><thead><tr><th>" + H(CaText.T(lang, "Module", "Module")) + "</th><th>" + H(CaText.T(lang, "Design Verification", "Verification structurale")) + "</th><th>" + H(CaText.Clause(lang)) + "</th><th>" + H(CaText.T(lang, "Governing Value / D/C", "Valeur determinante / D/C")) + "</th><th>" + H(CaText.T(lang, "Status", "Statut")) + "</th></tr></thead><tbody>");
        // Notes are shown under each check name in a smaller span, and the status becomes a
        // coloured badge.
        foreach (var item in d.Compliance)
        {
            sb.AppendLine("<tr><td><code>" + H(item.CheckId) + "</code></td><td>" + H(fr ? item.NameFr : item.NameEn) + "<br><span class=\"small\">" + H(fr ? item.NotesFr : item.NotesEn) + "</span></td><td>" + H(item.Clause) + "</td><td>" + H(item.GoverningValue) + "</td><td>" + StatusBadgeHtml(item.StatusKey, lang) + "</td></tr>");
        }
        sb.AppendLine("</tbody></table>");

        sb.AppendLine("<h3>" + H(CaText.T(lang, "B.5 SFRS, Gravity Compatibility (Cl. 21.11) & Foundation (Cl. 4.2 / 21.10) Summary", "B.5 Sommaire SFRS, cadres gravitaires (art. 21.11) et fondations (art. 4.2 / 21.10)")) + "</h3>");
        sb.AppendLine("<ul>");
        sb.AppendLine("<li><strong>" + H(CaText.T(lang, "SFRS Frames & Shear Walls (CSA A23.3 Cl. 21.3 / 21.5): ", "Cadres et murs SFRS (CSA A23.3 art. 21.3 / 21.5) : ")) + "</strong>" + H(CaText.T(lang, "Capacity design hierarchy enforced (SCWB Cl. 21.3.2.2, joint shear Cl. 21.3.3, column capacity shear Cl. 21.3.2.3, dynamic wall shear amplification omega_v Cl. 21.5.2.2, boundary zone rotational ductility theta_ic >= theta_id Cl. 21.5.7).", "Hierarchie de conception en capacite appliquee (SCWB art. 21.3.2.2, cisaillement des noeuds art. 21.3.3, cisaillement de capacite des poteaux art. 21.3.2.3, amplification dynamique omega_v art. 21.5.2.2, ductilite en rotation des zones d'extremite theta_ic >= theta_id art. 21.5.7).")) + "</li>");
        sb.AppendLine("<li><strong>" + H(CaText.T(lang, "Gravity / Non-SFRS Members (CSA A23.3 Cl. 21.11): ", "Elements gravitaires / hors SFRS (CSA A23.3 art. 21.11) : ")) + "</strong>" + H(CaText.T(lang, "Checked for inelastic seismic drift compatibility, column confinement tiers, and slab-column punching shear drift reduction (Cl. 13.3 & 21.11.4).", "Verifies pour la compatibilite aux deplacements sismiques inelastiques, les niveaux de confinement des poteaux et la reduction de resistance au poinconnement dalle-poteau (art. 13.3 et 21.11.4).")) + "</li>");
        sb.AppendLine("<li><strong>" + H(CaText.T(lang, "Foundations & Retaining Walls (NBC 4.2 / CSA A23.3 Cl. 21.10): ", "Fondations et murs de soutenement (CNB 4.2 / CSA A23.3 art. 21.10) : ")) + "</strong>" + H(CaText.T(lang, "Designed for ULS factored bearing resistance, SLS settlement, punching shear, and SFRS capacity protection (up to 1.5x factored bearing or Rd*Ro = 1.0 per NBC 4.1.8.16 & A23.3 Cl. 21.10).", "Concus pour la resistance portante ponderee ELU, le tassement ELS, le poinconnement et la protection en capacite du SFRS (jusqu'a 1,5x la portance ponderee ou Rd*Ro = 1,0 selon CNB 4.1.8.16 et A23.3 art. 21.10).")) + "</li>");
        sb.AppendLine("</ul>");

        sb.AppendLine("<h3>" + H(CaText.T(lang, "B.6 Delegated Structural Design Checklist", "B.6 Liste de verification de l'ingenierie deleguee")) + "</h3>");
        sb.AppendLine("<table><thead><tr><th>" + H(CaText.T(lang, "Delegated Component", "Composant delegue")) + "</th><th>" + H(CaText.T(lang, "Governing Standard / Clause", "Norme / Article applicable")) + "</th><th>" + H(CaText.T(lang, "Sealed Shop Drawings Required", "Dessins d'atelier scelles requis")) + "</th></tr></thead><tbody>");
        AppendDelegatedRowHtml(sb, CaText.T(lang, "Precast concrete stairs / hollowcore slabs (if applicable)", "Escaliers prefabriques / dalles alveolees (le cas echeant)"), "CSA A23.4 / NBC 4.1.8.18", CaText.T(lang, "Yes — P.Eng. / Ing. specialty engineer", "Oui — ingenieur specialiste (ing.)"));
        AppendDelegatedRowHtml(sb, CaText.T(lang, "Miscellaneous steel stairs, guards & handrails", "Escaliers metalliques, garde-corps et mains courantes"), "NBC 4.1.5.14 / CSA S16", CaText.T(lang, "Yes — P.Eng. / Ing. specialty engineer", "Oui — ingenieur specialiste (ing.)"));
        AppendDelegatedRowHtml(sb, CaText.T(lang, "Exterior cladding, curtain wall & glazing anchorage", "Revetement exterieur, mur-rideau et ancrages"), "NBC 4.1.7 & 4.1.8.18", CaText.T(lang, "Yes — P.Eng. / Ing. specialty engineer", "Oui — ingenieur specialiste (ing.)"));
        AppendDelegatedRowHtml(sb, CaText.T(lang, "Excavation shoring & underpinning", "Etaiement d'excavation et reprise en sous-oeuvre"), "NBC 4.2.2 / CFEM", CaText.T(lang, "Yes — Geotechnical / Shoring P.Eng.", "Oui — ingenieur geotechnique / etaiement"));
        AppendDelegatedRowHtml(sb, CaText.T(lang, "Mechanical, electrical & architectural seismic restraints", "Retenues sismiques mecaniques, electriques et architecturales"), "NBC 4.1.8.18 / CSA S832", CaText.T(lang, "Yes — Seismic Restraint P.Eng.", "Oui — ingenieur en retenues sismiques"));
        sb.AppendLine("</tbody></table>");

        // Closes the page wrapper opened right after the head.
        sb.AppendLine("</div></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Shorter Markdown edition of the same data. It has no cover seal block, irregularity table,
    /// material table or modal table. Values are inserted as they are, without HTML escaping.
    /// </summary>
    private static string RenderMarkdown(ReportData d, CultureInfo inv)
    {
        bool fr = d.Fr; string lang = d.Lang;
        var sb = new StringBuilder(16 * 1024);

        sb.AppendLine("# " + CaText.T(lang, "Structural Design Brief & Auditable Calculation Package", "Note de criteres de conception et note de calculs verifiable"));
        sb.AppendLine();
        // Two trailing spaces force a Markdown line break, so these header lines render as
        // separate lines.
        sb.AppendLine("**" + CaText.T(lang, "Project:", "Projet :") + "** " + d.ProjectName + " (`" + d.ProjectNumber + "`)  ");
        sb.AppendLine("**" + CaText.T(lang, "Site Address:", "Adresse du site :") + "** " + d.ProjectAddress + "  ");
        sb.AppendLine("**" + CaText.T(lang, "Client:", "Client :") + "** " + d.ClientName + "  ");
        sb.AppendLine("**" + CaText.T(lang, "Governing Code:", "Code applicable :") + "** " + (fr ? d.Profile.CodeNameFr : d.Profile.CodeNameEn) + " + CSA A23.3:19 / CSA A23.1 / CSA G30.18  ");
        sb.AppendLine("**" + CaText.T(lang, "Provincial Assurance:", "Assurance provinciale :") + "** " + GetProvincialAssuranceRef(d.Jurisdiction, fr) + "  ");
        sb.AppendLine("**" + CaText.T(lang, "Engineer of Record:", "Ingenieur responsable :") + "** " + d.EngineerName + " | " + d.LicenseNumber + " | " + d.FirmName + "  ");
        sb.AppendLine("**" + CaText.T(lang, "Generated:", "Genere le :") + "** " + d.GeneratedUtc);
        sb.AppendLine();
        sb.AppendLine("> **" + CaText.T(lang, "MANDATORY ENGINEERING DISCLAIMER:", "AVERTISSEMENT D'INGENIERIE OBLIGATOIRE :") + "** " + GetDisclaimer(fr));
        sb.AppendLine();
        sb.AppendLine("---");
        sb.AppendLine();

        sb.AppendLine("## " + CaText.T(lang, "Part A — Structural Design Brief", "Partie A — Note de criteres de conception"));
        sb.AppendLine();
        sb.AppendLine("### A.1 " + CaText.T(lang, "Occupancy, Governing Codes & Importance Category", "Usage, codes applicables et categorie d'importance"));
        sb.AppendLine("- **" + CaText.T(lang, "Occupancy:", "Usage :") + "** " + d.Occupancy);
        sb.AppendLine("- **" + CaText.ImportanceCategory(lang) + " (NBC Table 4.1.2.1):** " + FormatImportance(d.Importance, fr) + " (`IE = " + d.IE.ToString("0.0", inv) + "`)");
        sb.AppendLine("- **" + CaText.T(lang, "Jurisdiction Profile:", "Profil provincial :") + "** " + (fr ? d.Profile.CodeNameFr : d.Profile.CodeNameEn) + " — " + (fr ? d.Profile.NotesFr : d.Profile.NotesEn));
        string provAdv = GetProvincialDetailNote(d.Jurisdiction, fr);
        // The detail note becomes a blockquote, and only when the jurisdiction has one.
        if (!string.IsNullOrEmpty(provAdv)) { sb.AppendLine(); sb.AppendLine("> " + provAdv); }
        sb.AppendLine();

        sb.AppendLine("### A.2 " + CaText.T(lang, "Geotechnical Summary (NBC Section 4.2)", "Sommaire geotechnique (CNB section 4.2)"));
        sb.AppendLine("- **" + CaText.T(lang, "Report Reference:", "Reference du rapport :") + "** " + d.GeotechReportRef);
        sb.AppendLine("- **" + CaText.T(lang, "Site Class / Vs30:", "Classe d'emplacement / Vs30 :") + "** " + d.SiteClass + " (`Vs30 = " + d.Vs30.ToString("0", inv) + " m/s`)");
        sb.AppendLine("- **" + CaText.T(lang, "Factored Bearing (ULS):", "Portance ponderee (ELU) :") + "** " + d.UlsBearingKpa.ToString("0.0", inv) + " kPa");
        sb.AppendLine("- **" + CaText.T(lang, "Serviceability Bearing (SLS):", "Pression de service (ELS) :") + "** " + d.SlsBearingKpa.ToString("0.0", inv) + " kPa");
        sb.AppendLine("- **" + CaText.T(lang, "Groundwater / Liquefaction:", "Nappe phreatique / Liquefaction :") + "** " + d.GroundwaterDepthM + " | " + d.LiquefactionNote);
        sb.AppendLine();

        sb.AppendLine("### A.3 " + CaText.T(lang, "Gravity, Snow, Wind Loads & Load Combinations", "Charges gravitaires, neige, vent et combinaisons"));
        sb.AppendLine(string.Format(inv, "- **Snow (4.1.6):** `Ss = {0:0.00} kPa`, `Sr = {1:0.00} kPa`", d.SnowSsKpa, d.SnowSrKpa));
        sb.AppendLine(string.Format(inv, "- **Wind (4.1.7):** `q1/50 = {0:0.00} kPa`, `q1/10 = {1:0.00} kPa` (SLS wind drift <= `hs/500`)", d.WindQ50Kpa, d.WindQ10Kpa));
        sb.AppendLine();
        sb.AppendLine("| Combo | Clause | State | D | L | S | W | E |");
        sb.AppendLine("|---|---|---|---:|---:|---:|---:|---:|");
        // Each combination's factors are printed to two decimals; the limit-state column is fixed
        // per loop.
        foreach (var c in CaSeismic.GetUlsCombinations2020(d.StorageCompanionBoost)) sb.AppendLine(string.Format(inv, "| {0} | {1} | ULS | {2:0.00} | {3:0.00} | {4:0.00} | {5:0.00} | {6:0.00} |", c.Name, c.Clause, c.D, c.L, c.S, c.W, c.E));
        foreach (var c in CaSeismic.GetSlsCombinations2020()) sb.AppendLine(string.Format(inv, "| {0} | {1} | SLS | {2:0.00} | {3:0.00} | {4:0.00} | {5:0.00} | {6:0.00} |", c.Name, c.Clause, c.D, c.L, c.S, c.W, c.E));
        sb.AppendLine();

        sb.AppendLine("### A.4 " + CaText.T(lang, "Seismic Design Summary (NBC 4.1.8)", "Sommaire sismique (CNB 4.1.8)"));
        sb.AppendLine(string.Format(inv, "- **Hazard (2%/50-yr):** `Sa(0.2)={0:0.000}g`, `Sa(0.5)={1:0.000}g`, `Sa(1.0)={2:0.000}g`, `Sa(2.0)={3:0.000}g`, `Sa(5.0)={4:0.000}g`, `Sa(10.0)={5:0.000}g`, `PGA={6:0.000}g`", d.Sa02, d.Sa05, d.Sa10, d.Sa20, d.Sa50, d.Sa100, d.Pga));
        sb.AppendLine("- **" + CaText.SeismicCategory(lang) + ":** `" + d.SeismicCategory + "`");
        sb.AppendLine(string.Format(inv, "- **SFRS X:** {0} (`Rd={1:0.0}`, `Ro={2:0.0}`, `Mv={3:0.00}`, `J={4:0.00}`, `Ta={5:0.000}s`, `T_design={6:0.000}s`)", fr ? d.SfrsX.NameFr : d.SfrsX.NameEn, d.SfrsX.Rd, d.SfrsX.Ro, d.MvX, d.JX, d.TaEmpX, d.TDesignX));
        sb.AppendLine(string.Format(inv, "- **SFRS Y:** {0} (`Rd={1:0.0}`, `Ro={2:0.0}`, `Mv={3:0.00}`, `J={4:0.00}`, `Ta={5:0.000}s`, `T_design={6:0.000}s`)", fr ? d.SfrsY.NameFr : d.SfrsY.NameEn, d.SfrsY.Rd, d.SfrsY.Ro, d.MvY, d.JY, d.TaEmpY, d.TDesignY));
        sb.AppendLine("- **Analysis Method:** " + d.AnalysisMethod);
        sb.AppendLine(string.Format(inv, "- **Drift Limit (4.1.8.13):** `{0:0.000}*hs` | **Enhanced Cl. 4.1.8.23 (`0.005*hs`):** {1}", d.DriftLimit, d.EnhancedDriftRequired ? "APPLICABLE" : "Not triggered"));
        // Same condition as the HTML note box, but English-only text.
        if (d.Jurisdiction == CaJurisdiction.BC || d.EnhancedDriftRequired) sb.AppendLine("  - *BCBC 2024 Rev. 7 (MO BA 2026 01, eff. Sep 21, 2026):* Cl. 4.1.8.23.(8) defines elastic behaviour referencing `CSA A23.3:24`.");
        sb.AppendLine();
        sb.AppendLine("---");
        sb.AppendLine();

        sb.AppendLine("## " + CaText.T(lang, "Part B — Auditable Calculation Package", "Partie B — Note de calculs verifiable"));
        sb.AppendLine();
        sb.AppendLine("### B.1 " + CaText.T(lang, "Modeling Criteria & Hand Sanity Checks", "Criteres de modelisation et verifications manuelles"));
        sb.AppendLine(string.Format(inv, "- **ETABS 22 / SAFE 20:** `{0}` (`phi_c={1:0.00}`, `phi_s={2:0.00}`, `f'c={3:0} MPa`, `fy={4:0} MPa`)", d.Model.ConcreteDesignCode, 0.65, 0.85, d.FcMpa, d.FyMpa));
        sb.AppendLine("- **Stiffness Modifiers (CSA A23.3 Table 21.1):** Beams `0.40 Ig`, Columns `alpha_c*Ig`, Walls `alpha_w*Ag/Ig`, Slabs `0.20 Ig`.");
        sb.AppendLine("- **Mass Source (NBC 4.1.8.2):** `1.0D + 0.25S + 0.60L(storage)` + full tank contents.");
        // Missing values print as 0.00 or 0.0 here rather than N/A.
        sb.AppendLine(string.Format(inv, "- **Hand Weight & Base Shear Sanity Check:** `hn={0:0.00} m` ({1} stories), `W_D={2:0.0} kN`, `Vx_hand={3:0.0} kN` (ETABS `{4:0.0} kN`), `Vy_hand={5:0.0} kN` (ETABS `{6:0.0} kN`).", d.HeightM, d.Model.Stories.Count, d.Model.DeadWeightKn, d.HandVxKn, d.Model.EtabsStaticVxKn, d.HandVyKn, d.Model.EtabsStaticVyKn));
        sb.AppendLine();

        sb.AppendLine("### B.2 " + CaText.T(lang, "Consolidated Code Compliance Matrix", "Matrice consolidee de conformite"));
        sb.AppendLine("| Module | " + CaText.T(lang, "Check", "Verification") + " | " + CaText.Clause(lang) + " | " + CaText.T(lang, "Governing Value / D/C", "Valeur / D/C") + " | " + CaText.T(lang, "Status", "Statut") + " |");
        sb.AppendLine("|---|---|---|---|---|");
        // Status labels are bolded; check names follow the report language.
        foreach (var item in d.Compliance) sb.AppendLine("| `" + item.CheckId + "` | " + (fr ? item.NameFr : item.NameEn) + " | " + item.Clause + " | " + item.GoverningValue + " | **" + FormatStatusLabel(item.StatusKey, lang) + "** |");
        sb.AppendLine();

        sb.AppendLine("### B.3 " + CaText.T(lang, "Delegated Structural Design Checklist", "Liste de l'ingenierie deleguee"));
        sb.AppendLine("- " + CaText.T(lang, "Precast concrete stairs / hollowcore slabs (`CSA A23.4`)", "Escaliers prefabriques / dalles alveolees (`CSA A23.4`)"));
        sb.AppendLine("- " + CaText.T(lang, "Miscellaneous steel stairs, guards & handrails (`NBC 4.1.5.14 / CSA S16`)", "Escaliers metalliques, garde-corps et mains courantes (`CNB 4.1.5.14 / CSA S16`)"));
        sb.AppendLine("- " + CaText.T(lang, "Cladding, curtain wall & glazing anchorage (`NBC 4.1.7 / 4.1.8.18`)", "Revetement exterieur, mur-rideau et ancrages (`CNB 4.1.7 / 4.1.8.18`)"));
        sb.AppendLine("- " + CaText.T(lang, "Excavation shoring & underpinning (`NBC 4.2.2`)", "Etaiement d'excavation et reprise en sous-oeuvre (`CNB 4.2.2`)"));
        sb.AppendLine("- " + CaText.T(lang, "Mechanical, electrical & architectural seismic restraints (`NBC 4.1.8.18 / CSA S832`)", "Retenues sismiques mecaniques, electriques et architecturales (`CNB 4.1.8.18 / CSA S832`)"));
        sb.AppendLine();

        return sb.ToString();
    }

    /// <summary>
    /// Two-column row with a bold key taking 36% of the width; both cells are escaped.
    /// </summary>
    private static void AppendKvRow(StringBuilder sb, string k, string v)
    {
        sb.AppendLine("<tr><td style=\"width:36%;font-weight:600;\">" + H(k) + "</td><td>" + H(v) + "</td></tr>");
    }

    /// <summary>
    /// Combination names and clauses are escaped; factors print to two decimals in invariant
    /// culture.
    /// </summary>
    private static void AppendComboRow(StringBuilder sb, CaLoadCombination c)
    {
        var inv = CultureInfo.InvariantCulture;
        sb.AppendLine("<tr><td>" + H(c.Name) + "</td><td>" + H(c.Clause) + "</td><td>" + (c.IsUls ? "ULS" : "SLS") + "</td><td>" + c.D.ToString("0.00", inv) + "</td><td>" + c.L.ToString("0.00", inv) + "</td><td>" + c.S.ToString("0.00", inv) + "</td><td>" + c.W.ToString("0.00", inv) + "</td><td>" + c.E.ToString("0.00", inv) + "</td></tr>");
    }

    /// <summary>
    /// Three escaped cells for one delegated-design line.
    /// </summary>
    private static void AppendDelegatedRowHtml(StringBuilder sb, string item, string std, string req)
    {
        sb.AppendLine("<tr><td>" + H(item) + "</td><td>" + H(std) + "</td><td>" + H(req) + "</td></tr>");
    }

    /// <summary>
    /// Writes the ten irregularity type rows. The names are localized while the criteria text is
    /// English-only.
    /// </summary>
    private static void AppendIrregularityRowsHtml(StringBuilder sb, ReportData d)
    {
        string lang = d.Lang;
        var rows = new[] {
            new[]{"1", CaText.T(lang, "Vertical Stiffness Irregularity", "Irregularite de rigidite verticale"), "k_i < 70% k_{i+1} or < 80% avg of 3 adjacent"},
            new[]{"2", CaText.T(lang, "Weight (Mass) Irregularity", "Irregularite de masse"), "W_i > 150% of adjacent storey"},
            new[]{"3", CaText.T(lang, "Vertical Geometric Irregularity", "Irregularite geometrique verticale"), "SFRS horizontal dimension > 130% of adjacent storey"},
            new[]{"4", CaText.T(lang, "In-Plane Discontinuity in Vertical Lateral-Force-Resisting Element", "Discontinuite dans le plan d'un element SFRS"), "In-plane offset > length of element"},
            new[]{"5", CaText.T(lang, "Out-of-Plane Offsets", "Decalages hors plan"), "Out-of-plane discontinuity in SFRS vertical path"},
            new[]{"6", CaText.T(lang, "Discontinuity in Capacity — Weak Storey", "Discontinuite de resistance (etage faible)"), "Storey shear resistance < storey above"},
            new[]{"7", CaText.T(lang, "Torsional Sensitivity (B > 1.7)", "Sensibilite a la torsion (B > 1,7)"), "B = delta_max / delta_ave > 1.7 (Cl. 4.1.8.11.(10))"},
            new[]{"8", CaText.T(lang, "Non-Orthogonal Systems", "Systemes non orthogonaux"), "SFRS not oriented along two orthogonal axes"},
            new[]{"9", CaText.T(lang, "Gravity-Induced Lateral Demand Irregularity", "Irregularite de demande laterale due a la gravite"), "NBC 2020 Table 4.1.8.6 Type 9"},
            new[]{"10", CaText.T(lang, "Sloped Column Irregularity", "Irregularite de poteaux inclines"), "NBC 2020 Table 4.1.8.6 Type 10"}
        };

        // If no ca.irregularity row exists, every row shows a localized "verify" note instead of a
        // status.
        var irrCheck = d.Compliance.FirstOrDefault(x => x.CheckId == "ca.irregularity");
        string status = irrCheck != null ? FormatStatusLabel(irrCheck.StatusKey, lang) : CaText.T(lang, "Verify (ca.irregularity)", "A verifier (ca.irregularity)");

        for (int i = 0; i < rows.Length; i++)
        {
            sb.AppendLine("<tr><td>" + rows[i][0] + "</td><td>" + H(rows[i][1]) + "</td><td>" + H(rows[i][2]) + "</td><td>" + H(status) + "</td></tr>");
        }
    }

    /// <summary>
    /// Unknown keys get the pending style, so every key maps to exactly one badge class.
    /// </summary>
    private static string StatusBadgeHtml(string statusKey, string lang)
    {
        string cls = "b-pend";
        if (statusKey == "PASS") cls = "b-pass"; else if (statusKey == "FAIL") cls = "b-fail"; else if (statusKey == "WARNING") cls = "b-warn";
        return "<span class=\"badge " + cls + "\">" + H(FormatStatusLabel(statusKey, lang)) + "</span>";
    }

    /// <summary>
    /// Any key other than PASS, FAIL or WARNING, including null, is labelled PENDING.
    /// </summary>
    private static string FormatStatusLabel(string statusKey, string lang)
    {
        if (statusKey == "PASS") return CaText.Pass(lang);
        if (statusKey == "FAIL") return CaText.Fail(lang);
        if (statusKey == "WARNING") return CaText.Warning(lang);
        return CaText.T(lang, "PENDING", "EN ATTENTE");
    }

    #endregion

    #region Formatting & Parsing Helpers

    /// <summary>
    /// Jurisdictions without a dedicated case, including National, get the general sealed-documents
    /// text.
    /// </summary>
    private static string GetProvincialAssuranceRef(CaJurisdiction j, bool fr)
    {
        if (j == CaJurisdiction.BC) return fr ? "Colombie-Britannique (EGBC) : Lettres d'assurance — Annexe B (Conception) et Annexe C-B (Revue de chantier)" : "British Columbia (EGBC): Letters of Assurance — Schedule B (Design) & Schedule C-B (Field Review)";
        if (j == CaJurisdiction.ON) return fr ? "Ontario (PEO / OBC) : Engagement de revue generale (General Review Commitment) et rapports de chantier" : "Ontario (PEO / OBC 2024): General Review Commitment & Construction Field Review Reports";
        if (j == CaJurisdiction.AB) return fr ? "Alberta (APEGA / NBC(AE)) : Annexe B (Engagement de conception) et Annexe C-2 (Conformite de chantier)" : "Alberta (APEGA / NBC(AE) 2023): Schedule B (Assurance of Design) & Schedule C-2 (Field Review)";
        if (j == CaJurisdiction.QC) return fr ? "Quebec (OIQ / CCQ / Loi 96) : Plans, devis et note de calculs scelles par un ingenieur membre de l'OIQ (version francaise obligatoire pour contrats publics et sur demande)" : "Quebec (OIQ / CCQ / Bill 96): Sealed plans, specifications & calculations by an OIQ-registered engineer (French mandatory for public/civil contracts and on client request)";
        return fr ? "National (CNB 2020) : Documents de conception scelles par un ingenieur (P.Eng. / ing.) selon l'autorite provinciale" : "National (NBC 2020): Sealed structural design documents by licensed P.Eng. / Ing. per provincial authority";
    }

    /// <summary>
    /// Returns an empty string for jurisdictions without a note. Callers test for that before
    /// writing anything.
    /// </summary>
    private static string GetProvincialDetailNote(CaJurisdiction j, bool fr)
    {
        if (j == CaJurisdiction.ON) return fr ? "Ontario (OBC 2024 / R.O. 163/24) : Les donnees climatiques doivent etre verifiees selon la norme supplementaire MMAH SB-1 (obligatoire). Verifier egalement la definition elargie de batiment de protection civile de l'Ontario." : "Ontario (OBC 2024 / O. Reg. 163/24): Climatic values must be verified against MMAH Supplementary Standard SB-1 (legally mandatory over NBC Table C-2). Also verify Ontario's expanded Post-Disaster Building definition.";
        if (j == CaJurisdiction.BC) return fr ? "Colombie-Britannique (BCBC 2024) : Dispositions sismiques en vigueur depuis le 10 mars 2025 ; rev. 7 (MO BA 2026 01) en vigueur le 21 sept. 2026 (art. 4.1.8.23.(8) referencant CSA A23.3:24). La Ville de Vancouver releve du VBBL." : "British Columbia (BCBC 2024): Part 4 seismic provisions effective Mar 10, 2025; Rev. 7 (MO BA 2026 01) effective Sep 21, 2026 (Cl. 4.1.8.23.(8) referencing CSA A23.3:24). City of Vancouver operates under VBBL.";
        if (j == CaJurisdiction.AB) return fr ? "Alberta (NBC(AE) 2023) : En vigueur le 1er mai 2024, harmonise avec la partie 4 du CNB 2020. Verifier les bulletins STANDATA applicables et les annexes APEGA B / C-2." : "Alberta (NBC(AE) 2023): Effective May 1, 2024, harmonized with NBC 2020 Part 4. Confirm any active structural STANDATA bulletins and APEGA Schedules B / C-2.";
        if (j == CaJurisdiction.QC) return fr ? "Quebec (CCQ Chapitre I — Batiment, CNB 2020 modifie Quebec) : En vigueur le 17 avril 2025. Verifier les modifications RBQ (argiles sensibles, section 4.2, charges de neige sur toits) et les exigences linguistiques de la Loi 96 / OIQ." : "Quebec (CCQ Chapter I — Building, NBC 2020 with Quebec Modifications): Effective Apr 17, 2025. Verify RBQ Part 4 modifications (sensitive clays, Section 4.2, snow drift) and Bill 96 / OIQ French language compliance.";
        return "";
    }

    /// <summary>
    /// The English and French texts are separate literals rather than going through CaText.T.
    /// </summary>
    private static string GetDisclaimer(bool fr)
    {
        if (!fr) return "This calculation package is generated as an engineering aid from the ETABS 22 model and user-supplied parameters. It does not constitute an independent professional design. The Engineer of Record (P.Eng. / Ing.) remains solely responsible for independently verifying all assumptions, loads, analysis outputs, detailing, and governing code compliance prior to sealing and issuing for permit or construction.";
        return "Ce dossier de calculs est genere a titre d'aide a l'ingenierie a partir du modele ETABS 22 et des parametres saisis. Il ne constitue pas une conception professionnelle autonome. L'ingenieur responsable (ing. / P.Eng.) demeure entierement responsable de la verification independante de toutes les hypotheses, charges, resultats d'analyse, details d'armatures et de la conformite au code du batiment applicable avant d'apposer son sceau.";
    }

    /// <summary>
    /// Any value not listed falls back to the Normal label.
    /// </summary>
    private static string FormatImportance(CaImportanceCategory c, bool fr)
    {
        switch (c)
        {
            case CaImportanceCategory.Low: return fr ? "Faible" : "Low";
            case CaImportanceCategory.Normal: return fr ? "Normale" : "Normal";
            case CaImportanceCategory.High: return fr ? "Elevee" : "High";
            case CaImportanceCategory.PostDisaster: return fr ? "Protection civile (Post-sinistre)" : "Post-Disaster";
        }
        return fr ? "Normale" : "Normal";
    }

    /// <summary>
    /// Tests run from highest to lowest category, so the first match wins. For example, "High
    /// post-disaster" gives PostDisaster, and caIE = 1.3 gives High even when the text says "low".
    /// </summary>
    private static CaImportanceCategory ParseImportance(string text, double ieFallback)
    {
        string t = (text ?? "").ToLowerInvariant();
        if (t.Contains("post") || Math.Abs(ieFallback - 1.5) < 0.01) return CaImportanceCategory.PostDisaster;
        if (t.Contains("high") || t.Contains("eleve") || Math.Abs(ieFallback - 1.3) < 0.01) return CaImportanceCategory.High;
        if (t.Contains("low") || t.Contains("faible") || Math.Abs(ieFallback - 0.8) < 0.01) return CaImportanceCategory.Low;
        return CaImportanceCategory.Normal;
    }

    /// <summary>
    /// Trims and upper-cases before an exact match. "sc1" gives SC1, while empty or unknown text,
    /// including "SC3", gives SC3.
    /// </summary>
    private static CaSeismicCategory ParseSeismicCategory(string text)
    {
        string t = (text ?? "").Trim().ToUpperInvariant();
        if (t == "SC1") return CaSeismicCategory.SC1;
        if (t == "SC2") return CaSeismicCategory.SC2;
        if (t == "SC4") return CaSeismicCategory.SC4;
        return CaSeismicCategory.SC3;
    }

    /// <summary>
    /// Prefix and substring tests on upper-cased text. Any label starting with C gives C_A,
    /// starting with F gives F_S, and everything else, such as "N (Dry interior)", gives N.
    /// </summary>
    private static CaExposureClass ParseExposure(string text)
    {
        string t = (text ?? "").ToUpperInvariant();
        if (t.StartsWith("C") || t.Contains("C-1") || t.Contains("C-XL")) return CaExposureClass.C_A;
        if (t.StartsWith("F") || t.Contains("F-1") || t.Contains("S-1")) return CaExposureClass.F_S;
        return CaExposureClass.N;
    }

    /// <summary>
    /// Order matters. The plain "ductile ..." tests exclude "moderately" so that moderately ductile
    /// text reaches its own branch. Text matching nothing, including "Ductile shear walls", gives
    /// the ductile shear wall system.
    /// </summary>
    private static CaSfrsSystem ParseSfrs(string text)
    {
        string t = (text ?? "").ToLowerInvariant();
        if (!t.Contains("moderately") && t.Contains("ductile moment")) return CaSeismic.GetSfrs(CaSfrsId.DuctileMomentFrame);
        if (t.Contains("moderately ductile moment")) return CaSeismic.GetSfrs(CaSfrsId.ModeratelyDuctileMomentFrame);
        if (t.Contains("conventional moment")) return CaSeismic.GetSfrs(CaSfrsId.ConventionalMomentFrame);
        if (!t.Contains("moderately") && t.Contains("ductile coupled")) return CaSeismic.GetSfrs(CaSfrsId.DuctileCoupledWall);
        if (t.Contains("moderately ductile coupled")) return CaSeismic.GetSfrs(CaSfrsId.ModeratelyDuctileCoupledWall);
        if (!t.Contains("moderately") && t.Contains("ductile partially")) return CaSeismic.GetSfrs(CaSfrsId.DuctilePartiallyCoupledWall);
        if (t.Contains("moderately ductile partially")) return CaSeismic.GetSfrs(CaSfrsId.ModeratelyDuctilePartiallyCoupledWall);
        if (t.Contains("moderately ductile shear")) return CaSeismic.GetSfrs(CaSfrsId.ModeratelyDuctileShearWall);
        if (t.Contains("conventional shear")) return CaSeismic.GetSfrs(CaSfrsId.ConventionalShearWall);
        return CaSeismic.GetSfrs(CaSfrsId.DuctileShearWall);
    }

    /// <summary>
    /// Piecewise linear interpolation between the hazard points at 0.2, 0.5, 1, 2, 5 and 10 s. A
    /// missing point is replaced by a neighbour or by a fixed fallback. Example: t = 0.35, Sa(0.2)
    /// = 0.8, Sa(0.5) = 0.6 gives 0.8 + 0.15 × (−0.2) / 0.3 = 0.7. With Sa(2.0) missing, t = 1.5
    /// and Sa(1.0) = 0.3 give 0.225.
    /// </summary>
    private static double InterpolateSpectrum(double t, double s02, double s05, double s10, double s20, double s50, double s100)
    {
        // Returns 0 when the three short-period points are all missing. The hand base shear then
        // stays uncomputed.
        if (s02 <= 0 && s05 <= 0 && s10 <= 0) return 0;
        // Periods at or below 0.2 s take Sa(0.2) flat, and periods above 10 s take the last point
        // flat.
        if (t <= 0.2) return s02;
        if (t <= 0.5) return Lerp(t, 0.2, s02, 0.5, s05 > 0 ? s05 : s02);
        if (t <= 1.0) return Lerp(t, 0.5, s05 > 0 ? s05 : s02, 1.0, s10 > 0 ? s10 : s05);
        if (t <= 2.0) return Lerp(t, 1.0, s10, 2.0, s20 > 0 ? s20 : s10 * 0.5);
        if (t <= 5.0) return Lerp(t, 2.0, s20 > 0 ? s20 : s10 * 0.5, 5.0, s50 > 0 ? s50 : (s20 > 0 ? s20 * 0.4 : 0.05));
        if (t <= 10.0) return Lerp(t, 5.0, s50 > 0 ? s50 : 0.05, 10.0, s100 > 0 ? s100 : (s50 > 0 ? s50 * 0.5 : 0.02));
        return s100 > 0 ? s100 : (s50 > 0 ? s50 * 0.5 : 0.02);
    }

    /// <summary>
    /// Straight-line interpolation through two points. Coincident x values return y0 instead of
    /// dividing by zero.
    /// </summary>
    private static double Lerp(double x, double x0, double y0, double x1, double y1)
    {
        if (Math.Abs(x1 - x0) < 1e-9) return y0;
        return y0 + (x - x0) * (y1 - y0) / (x1 - x0);
    }

    /// <summary>
    /// The lang parameter wins over the lang input. The result is always exactly "fr" or "en", so
    /// the rest of the code only has to handle those two.
    /// </summary>
    private static string ResolveLang(ControlContext ctx)
    {
        string v = (ctx.GetText("lang", "") ?? "").Trim();
        if (v.Length == 0) v = (ctx.InputText("lang", "en") ?? "en").Trim();
        return CaText.IsFrench(v) ? "fr" : "en";
    }

    /// <summary>
    /// Uses the context's output folder when set, else a CA-Reports folder beside the model file,
    /// else a fixed subfolder of the system temp path.
    /// </summary>
    private static string ResolveOutputFolder(ControlContext ctx)
    {
        if (!string.IsNullOrWhiteSpace(ctx.OutputFolder)) return ctx.OutputFolder.Trim();
        if (!string.IsNullOrWhiteSpace(ctx.ModelPath))
        {
            string dir = Path.GetDirectoryName(ctx.ModelPath);
            if (!string.IsNullOrWhiteSpace(dir)) return Path.Combine(dir, "CA-Reports");
        }
        return Path.Combine(Path.GetTempPath(), "BraroVel-CA-Reports");
    }

    /// <summary>
    /// Any exception from the table read, including one from a missing ETABS object, becomes null,
    /// which every caller checks.
    /// </summary>
    private static Table SafeGetTable(ControlContext ctx, string name)
    {
        try { return ctx.Etabs.GetTable(name); } catch { return null; }
    }

    /// <summary>
    /// Two passes. An exact case-insensitive match of any candidate is tried first, then a
    /// substring match. So "UX" picks a column named UX over SumUX when both exist, but falls to
    /// the first column containing UX when there is no exact one.
    /// </summary>
    private static string FindColumn(Table t, params string[] candidates)
    {
        if (t == null || t.Columns == null) return null;
        foreach (string c in candidates)
            foreach (string col in t.Columns)
                if (string.Equals(col, c, StringComparison.OrdinalIgnoreCase)) return col;
        foreach (string c in candidates)
            foreach (string col in t.Columns)
                if (col.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0) return col;
        return null;
    }

    /// <summary>
    /// Accepts a real bool or text. "true", "1" and "yes" give true; "false", "0" and "no" give
    /// false, case-insensitively. Null or anything else, such as "2", returns the fallback.
    /// </summary>
    private static bool ParseBoolObj(object raw, bool fallback)
    {
        if (raw == null) return fallback;
        if (raw is bool b) return b;
        string v = Convert.ToString(raw, CultureInfo.InvariantCulture).Trim().ToLowerInvariant();
        if (v == "true" || v == "1" || v == "yes") return true;
        if (v == "false" || v == "0" || v == "no") return false;
        return fallback;
    }

    /// <summary>
    /// A null or whitespace primary value gives the fallback, and a null fallback becomes an empty
    /// string, so callers never get null.
    /// </summary>
    private static string NonEmpty(string primary, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(primary)) return primary.Trim();
        return fallback ?? "";
    }

    /// <summary>
    /// Escapes the four characters that matter in HTML text. The ampersand goes first, so the
    /// entities added afterwards are not escaped twice; null or empty input returns an empty
    /// string.
    /// </summary>
    private static string H(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
    }

    #endregion
}
