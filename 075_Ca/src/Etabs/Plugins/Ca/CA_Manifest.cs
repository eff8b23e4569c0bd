/*
 * Maps each Canadian jurisdiction to a fixed profile of bilingual code names, base edition,
 * default language, a flag and notes. The profiles are built once in a static dictionary, and the
 * private constructor keeps them the only instances. Parse turns free text into a jurisdiction and
 * Get returns that jurisdiction's profile. Both fall back to National rather than failing on
 * unknown input.
 */
using System;
using System.Collections.Generic;

namespace Etabs.Plugins.Ca
{
    /// <summary>
    /// Canadian design jurisdiction. <c>National</c> is the model NBC 2020 base and the
    /// fallback when no province is set.
    /// </summary>
    public enum CaJurisdiction
    {
        /// <summary>
        /// As the first member National has value 0, so an unassigned CaJurisdiction field defaults
        /// to it.
        /// </summary>
        National,
        /// <summary>OBC 2024 (O. Reg. 163/24) — effective January 1, 2025.</summary>
        ON,
        /// <summary>BCBC 2024 — NBC 2020 seismic provisions effective March 10, 2025.</summary>
        BC,
        /// <summary>NBC(AE) 2023 — National Building Code 2023 Alberta Edition.</summary>
        AB,
        /// <summary>CCQ — Code de construction du Québec (NBC 2020 base, French terms).</summary>
        QC
    }

    /// <summary>
    /// Properties have private setters and the constructor is private, so profiles cannot be
    /// changed or created outside this class.
    /// </summary>
    public sealed class ProvincialProfile
    {
        /// <summary>
        /// Holds one entry per enum member. BC is the only one with the amendment flag set, and QC
        /// is the only one defaulting to "fr".
        /// </summary>
        static readonly Dictionary<CaJurisdiction, ProvincialProfile> Profiles =
            new Dictionary<CaJurisdiction, ProvincialProfile> {
                { CaJurisdiction.National, new ProvincialProfile(
                    CaJurisdiction.National, "NBC 2020 (National)", "CNB 2020 (National)", "NBC 2020", "en", false,
                    "Model National Building Code of Canada 2020, Division B, Part 4.",
                    "Code national du bâtiment — Canada 2020, division B, partie 4.") },
                { CaJurisdiction.ON, new ProvincialProfile(
                    CaJurisdiction.ON, "OBC 2024 (O. Reg. 163/24)", "Code du bâtiment de l'Ontario 2024 (Règl. de l'Ont. 163/24)", "NBC 2020", "en", false,
                    "Effective Jan 1, 2025; NBC 2020 base with Ontario Amendment Document.",
                    "En vigueur le 1er janvier 2025; basé sur le CNB 2020 avec modifications de l'Ontario.") },
                { CaJurisdiction.BC, new ProvincialProfile(
                    CaJurisdiction.BC, "BCBC 2024", "Code du bâtiment de la Colombie-Britannique 2024", "NBC 2020", "en", true,
                    "NBC 2020 seismic requirements effective Mar 10, 2025; includes BC amendment to Cl. 4.1.8.23.",
                    "Exigences sismiques CNB 2020 en vigueur le 10 mars 2025; inclut la modification CB à l'art. 4.1.8.23.") },
                { CaJurisdiction.AB, new ProvincialProfile(
                    CaJurisdiction.AB, "NBC(AE) 2023 (Alberta Edition)", "CNB(ÉA) 2023 (Édition de l'Alberta)", "NBC 2020", "en", false,
                    "National Building Code — 2023 Alberta Edition (NBC 2020 Part 4 base).",
                    "Code national du bâtiment — Édition de l'Alberta 2023 (base CNB 2020 partie 4).") },
                { CaJurisdiction.QC, new ProvincialProfile(
                    CaJurisdiction.QC, "Quebec Construction Code (NBC 2020)", "Code de construction du Québec (CNB 2020)", "NBC 2020", "fr", false,
                    "Quebec Construction Code based on NBC 2020; French (OIQ) terminology default.",
                    "Code de construction du Québec basé sur le CNB 2020; terminologie française (OIQ) par défaut.") },
            };

        public CaJurisdiction Jurisdiction { get; private set; }
        public string CodeNameEn { get; private set; }
        public string CodeNameFr { get; private set; }
        /// <summary>
        /// All five entries carry the same base edition string.
        /// </summary>
        public string BaseNbcEdition { get; private set; }
        /// <summary>
        /// Holds either "en" or "fr" in the shipped table.
        /// </summary>
        public string DefaultLanguage { get; private set; }
        /// <summary>
        /// True only for the BC profile.
        /// </summary>
        public bool HasBc41823Amendment { get; private set; }
        public string NotesEn { get; private set; }
        public string NotesFr { get; private set; }

        /// <summary>
        /// Only the static table calls this constructor.
        /// </summary>
        ProvincialProfile(CaJurisdiction jurisdiction, string codeNameEn, string codeNameFr, string baseNbcEdition,
                          string defaultLanguage, bool hasBc41823Amendment, string notesEn, string notesFr) {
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
        /// TryGetValue covers values outside the table; for example (CaJurisdiction)99 returns the
        /// National profile.
        /// </summary>
        public static ProvincialProfile Get(CaJurisdiction jurisdiction) {
            ProvincialProfile p;
            return Profiles.TryGetValue(jurisdiction, out p) ? p : Profiles[CaJurisdiction.National];
        }

        /// <summary>Accepts province codes, common abbreviations and case-insensitive names.</summary>
        public static CaJurisdiction Parse(string code) {
            // Null, empty or whitespace-only input gives National.
            if (string.IsNullOrWhiteSpace(code)) return CaJurisdiction.National;
            // Input is trimmed and upper-cased before matching, so " ontario " becomes "ONTARIO"
            // and maps to ON, and "québec" becomes "QUÉBEC" and maps to QC.
            var c = code.Trim().ToUpperInvariant();
            if (c == "ON" || c == "ONTARIO" || c == "OBC" || c == "OBC2024") return CaJurisdiction.ON;
            if (c == "BC" || c == "BCBC" || c == "BCBC2024") return CaJurisdiction.BC;
            if (c == "AB" || c == "ALBERTA" || c == "NBCAE") return CaJurisdiction.AB;
            if (c == "QC" || c == "QUEBEC" || c == "QUÉBEC" || c == "CCQ") return CaJurisdiction.QC;
            // Any unrecognised text, such as another province name, silently gives National.
            return CaJurisdiction.National;
        }
    }
}
