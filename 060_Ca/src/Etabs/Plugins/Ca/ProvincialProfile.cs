/*
 * Holds a fixed catalogue of Canadian building-code profiles, one per jurisdiction. Each profile
 * has English and French code names, a base code edition, a default language, a flag for the BC
 * amendment, and notes. Profiles are built once in a static dictionary through a private
 * constructor and cannot be changed afterwards. Parse turns a free-text code into a jurisdiction,
 * defaulting to National, and Get returns that jurisdiction's profile, also falling back to
 * National. A caller would normally pass a code through Parse, then Get.
 */
using System;
using System.Collections.Generic;

namespace Etabs.Plugins.Ca
{
    /// <summary>
    /// Canadian jurisdictions with an NBC 2020 seismic base.
    /// </summary>
    public enum CaJurisdiction
    {
        National,
        ON,
        BC,
        AB,
        QC
    }

    /// <summary>Profile of a provincial/territorial overlay on NBC 2020 (Division B, Part 4).</summary>
    public sealed class ProvincialProfile
    {
        public CaJurisdiction Jurisdiction { get; private set; }
        public string CodeNameEn { get; private set; }
        public string CodeNameFr { get; private set; }
        public string BaseNbcEdition { get; private set; }
        public string DefaultLanguage { get; private set; }
        /// <summary>
        /// Among the entries in the table, only the BC profile sets this flag to true.
        /// </summary>
        public bool HasBc41823Amendment { get; private set; }
        public string NotesEn { get; private set; }
        public string NotesFr { get; private set; }

        private ProvincialProfile(
            CaJurisdiction jurisdiction,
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
        /// The table has an entry for each of the five enum members, so the National fallback in
        /// Get is reached only for values cast from numbers outside the enum.
        /// </summary>
        private static readonly Dictionary<CaJurisdiction, ProvincialProfile> Profiles =
            new Dictionary<CaJurisdiction, ProvincialProfile>
            {
                {
                    CaJurisdiction.National,
                    new ProvincialProfile(
                        CaJurisdiction.National,
                        "NBC 2020 (National)",
                        "CNB 2020 (National)",
                        "NBC 2020",
                        "en",
                        false,
                        "Model National Building Code of Canada 2020, Division B, Part 4.",
                        "Code national du bâtiment — Canada 2020, division B, partie 4.")
                },
                {
                    CaJurisdiction.ON,
                    new ProvincialProfile(
                        CaJurisdiction.ON,
                        "OBC 2024 (O. Reg. 163/24)",
                        "Code du bâtiment de l'Ontario 2024 (Règl. de l'Ont. 163/24)",
                        "NBC 2020",
                        "en",
                        false,
                        "Effective Jan 1, 2025; NBC 2020 base with Ontario Amendment Document.",
                        "En vigueur le 1er janvier 2025; basé sur le CNB 2020 avec modifications de l'Ontario.")
                },
                {
                    CaJurisdiction.BC,
                    new ProvincialProfile(
                        CaJurisdiction.BC,
                        "BCBC 2024",
                        "Code du bâtiment de la Colombie-Britannique 2024",
                        "NBC 2020",
                        "en",
                        true,
                        "NBC 2020 seismic requirements effective Mar 10, 2025; includes BC amendment to Cl. 4.1.8.23.",
                        "Exigences sismiques CNB 2020 en vigueur le 10 mars 2025; inclut la modification CB à l'art. 4.1.8.23.")
                },
                {
                    CaJurisdiction.AB,
                    new ProvincialProfile(
                        CaJurisdiction.AB,
                        "NBC(AE) 2023 (Alberta Edition)",
                        "CNB(ÉA) 2023 (Édition de l'Alberta)",
                        "NBC 2020",
                        "en",
                        false,
                        "National Building Code — 2023 Alberta Edition (NBC 2020 Part 4 base).",
                        "Code national du bâtiment — Édition de l'Alberta 2023 (base CNB 2020 partie 4).")
                },
                {
                    CaJurisdiction.QC,
                    new ProvincialProfile(
                        CaJurisdiction.QC,
                        "Quebec Construction Code (NBC 2020)",
                        "Code de construction du Québec (CNB 2020)",
                        "NBC 2020",
                        "fr",
                        false,
                        "Quebec Construction Code based on NBC 2020; French (OIQ) terminology default.",
                        "Code de construction du Québec basé sur le CNB 2020; terminologie française (OIQ) par défaut.")
                }
            };

        public static ProvincialProfile Get(CaJurisdiction jurisdiction)
        {
            ProvincialProfile p;
            // An unknown value gets the National profile rather than an exception or null.
            return Profiles.TryGetValue(jurisdiction, out p) ? p : Profiles[CaJurisdiction.National];
        }

        /// <summary>
        /// Matching is exact after trimming and upper-casing, so "ontario " gives ON, but a form
        /// with an inner space, such as "BC 2024", falls through to National, as does null or blank
        /// input.
        /// </summary>
        public static CaJurisdiction Parse(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return CaJurisdiction.National;
            var u = code.Trim().ToUpperInvariant();
            if (u == "ON" || u == "ONTARIO" || u == "OBC" || u == "OBC2024") return CaJurisdiction.ON;
            if (u == "BC" || u == "BCBC" || u == "BCBC2024") return CaJurisdiction.BC;
            if (u == "AB" || u == "ALBERTA" || u == "NBCAE") return CaJurisdiction.AB;
            // ToUpperInvariant turns "québec" into "QUÉBEC", so both the accented and unaccented
            // spellings map to QC.
            if (u == "QC" || u == "QUEBEC" || u == "QUÉBEC" || u == "CCQ") return CaJurisdiction.QC;
            return CaJurisdiction.National;
        }
    }
}
