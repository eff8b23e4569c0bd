/*
 * Maps Canadian jurisdictions to fixed metadata used for report headers and province-specific
 * checks. Parse turns free text into a CaJurisdiction, and Get looks up that value in a static
 * table built once. Both fall back to National when the input is blank, unknown or has no entry.
 * Profiles can only be created by the private constructor, and their properties cannot change
 * after construction, so callers share the same instances.
 */
using System;
using System.Collections.Generic;

namespace Etabs.Plugins.Ca
{
    /// <summary>
    /// Supported Canadian jurisdictions. Most provinces mirror the NBC 2020 baseline;
    /// Ontario consolidated its own code (OBC 2024, O. Reg. 163/24) effective Jan 1, 2025;
    /// British Columbia adopted NBC 2020 seismic requirements with a BC-specific
    /// amendment to Cl. 4.1.8.23 effective 2025-03-10. Quebec follows the Code de
    /// construction du Québec (CNB 2020 + Quebec amendments).
    /// </summary>
    public enum CaJurisdiction
    {
        National = 0, // NBC 2020 Division B, Part 4 baseline
        ON,           // Ontario — OBC 2024 (O. Reg. 163/24)
        BC,           // British Columbia — BCBC 2024
        AB,           // Alberta — NBC(AE) 2023
        QC            // Quebec — Code de construction du Québec (CNB 2020 basé)
    }

    /// <summary>
    /// Per-province metadata: which NBC/provincial code edition governs seismic design,
    /// code names and notes for report headers, and any province-specific modifier flags
    /// consumed by individual controls.
    /// </summary>
    public sealed class ProvincialProfile
    {
        /// <summary>
        /// The properties have private setters, so a profile's values are fixed once the static
        /// table is built.
        /// </summary>
        public CaJurisdiction Jurisdiction { get; private set; }
        public string CodeNameEn { get; private set; }
        public string CodeNameFr { get; private set; }
        public string BaseNbcEdition { get; private set; }
        /// <summary>
        /// "fr" only for QC. Every other profile defaults to "en".
        /// </summary>
        public string DefaultLanguage { get; private set; }
        /// <summary>
        /// True only in the BC entry. Controls read this flag to apply the province-specific
        /// clause.
        /// </summary>
        public bool HasBc41823Amendment { get; private set; }
        public string NotesEn { get; private set; }
        public string NotesFr { get; private set; }

        /// <summary>
        /// Holds one entry for each of the five enum members, keyed by the same value stored in the
        /// profile's Jurisdiction.
        /// </summary>
        private static readonly Dictionary<CaJurisdiction, ProvincialProfile> Profiles =
            new Dictionary<CaJurisdiction, ProvincialProfile>
        {
            { CaJurisdiction.National, new ProvincialProfile(CaJurisdiction.National,
                "NBC 2020 (National)", "CNB 2020 (National)", "NBC 2020", "en", false,
                "Model National Building Code of Canada 2020, Division B, Part 4.",
                "Code national du bâtiment — Canada 2020, division B, partie 4.") },
            { CaJurisdiction.ON, new ProvincialProfile(CaJurisdiction.ON,
                "OBC 2024 (O. Reg. 163/24)", "Code du bâtiment de l'Ontario 2024 (Règl. de l'Ont. 163/24)",
                "NBC 2020", "en", false,
                "Effective Jan 1, 2025; NBC 2020 base with Ontario Amendment Document.",
                "En vigueur le 1er janvier 2025; basé sur le CNB 2020 avec modifications de l'Ontario.") },
            { CaJurisdiction.BC, new ProvincialProfile(CaJurisdiction.BC,
                "BCBC 2024", "Code du bâtiment de la Colombie-Britannique 2024",
                "NBC 2020", "en", true,
                "NBC 2020 seismic requirements effective Mar 10, 2025; includes BC amendment to Cl. 4.1.8.23.",
                "Exigences sismiques CNB 2020 en vigueur le 10 mars 2025; inclut la modification CB à l'art. 4.1.8.23.") },
            { CaJurisdiction.AB, new ProvincialProfile(CaJurisdiction.AB,
                "NBC(AE) 2023 (Alberta Edition)", "CNB(ÉA) 2023 (Édition de l'Alberta)",
                "NBC 2020", "en", false,
                "National Building Code — 2023 Alberta Edition (NBC 2020 Part 4 base).",
                "Code national du bâtiment — Édition de l'Alberta 2023 (base CNB 2020 partie 4).") },
            { CaJurisdiction.QC, new ProvincialProfile(CaJurisdiction.QC,
                "Quebec Construction Code (NBC 2020)", "Code de construction du Québec (CNB 2020)",
                "NBC 2020", "fr", false,
                "Quebec Construction Code based on NBC 2020; French (OIQ) terminology default.",
                "Code de construction du Québec basé sur le CNB 2020; terminologie française (OIQ) par défaut.") }
        };

        /// <summary>
        /// Private, so the entries in Profiles are the only instances that exist.
        /// </summary>
        private ProvincialProfile(CaJurisdiction jurisdiction,
                                  string codeNameEn,
                                  string codeNameFr,
                                  string baseNbcEdition,
                                  string defaultLanguage,
                                  bool hasBc41823Amendment,
                                  string notesEn,
                                  string notesFr)
        {
            Jurisdiction = jurisdiction;
            CodeNameEn = codeNameEn;
            CodeNameFr = codeNameFr;
            BaseNbcEdition = baseNbcEdition;
            DefaultLanguage = defaultLanguage;
            HasBc41823Amendment = hasBc41823Amendment;
            NotesEn = notesEn;
            NotesFr = notesFr;
        }

        /// <summary>
        /// Never returns null. A value outside the table, such as (CaJurisdiction)99, gets the
        /// National profile.
        /// </summary>
        public static ProvincialProfile Get(CaJurisdiction jurisdiction)
        {
            ProvincialProfile profile;
            return Profiles.TryGetValue(jurisdiction, out profile) ? profile : Profiles[CaJurisdiction.National];
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces. For example, " ontario " gives ON, while
        /// null, blank or unrecognized text gives National.
        /// </summary>
        public static CaJurisdiction Parse(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return CaJurisdiction.National;
            string v = code.Trim().ToUpperInvariant();
            switch (v)
            {
                case "ON":
                case "ONTARIO":
                case "OBC":
                case "OBC2024":
                    return CaJurisdiction.ON;
                case "BC":
                case "BCBC":
                case "BCBC2024":
                    return CaJurisdiction.BC;
                case "AB":
                case "ALBERTA":
                case "NBCAE":
                    return CaJurisdiction.AB;
                case "QC":
                case "QUEBEC":
                // ToUpperInvariant keeps the accent, so "Québec" becomes "QUÉBEC" and needs its
                // own case next to "QUEBEC".
                case "QUÉBEC":
                case "CCQ":
                    return CaJurisdiction.QC;
                default:
                    return CaJurisdiction.National;
            }
        }
    }
}
