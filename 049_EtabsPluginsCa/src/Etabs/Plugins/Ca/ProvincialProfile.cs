/*
 * Maps a Canadian jurisdiction to a fixed profile of its building code. A profile holds English
 * and French code names, the base NBC edition, a default language, a flag for the BC amendment,
 * and notes. Parse turns a free-text code into a CaJurisdiction. Get turns that value into one of
 * five shared profile instances from a static table. Every value Parse can return has an entry in
 * the table, so Parse followed by Get always yields a profile. Get also falls back to National for
 * any other value.
 */
using System;
using System.Collections.Generic;

namespace Etabs.Plugins.Ca
{
    /// <summary>
    /// Instances exist only in the Profiles table because the constructor is private. Callers
    /// therefore share the same five objects, and the private setters keep those objects unchanged.
    /// </summary>
    public sealed class ProvincialProfile
    {
        /// <summary>
        /// Get falls back to the National entry, so that key must stay in this table or lookups of
        /// unlisted jurisdictions throw.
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
                        hasBc41823Amendment: false,
                        notesEn: "Model National Building Code of Canada 2020, Division B, Part 4.",
                        notesFr: "Code national du bâtiment — Canada 2020, division B, partie 4.")
                },
                {
                    CaJurisdiction.ON,
                    new ProvincialProfile(
                        CaJurisdiction.ON,
                        "OBC 2024 (O. Reg. 163/24)",
                        "Code du bâtiment de l'Ontario 2024 (Règl. de l'Ont. 163/24)",
                        "NBC 2020",
                        "en",
                        hasBc41823Amendment: false,
                        notesEn: "Effective Jan 1, 2025; NBC 2020 base with Ontario Amendment Document.",
                        notesFr: "En vigueur le 1er janvier 2025; basé sur le CNB 2020 avec modifications de l'Ontario.")
                },
                {
                    CaJurisdiction.BC,
                    new ProvincialProfile(
                        CaJurisdiction.BC,
                        "BCBC 2024",
                        "Code du bâtiment de la Colombie-Britannique 2024",
                        "NBC 2020",
                        "en",
                        hasBc41823Amendment: true,
                        notesEn: "NBC 2020 seismic requirements effective Mar 10, 2025; includes BC amendment to Cl. 4.1.8.23.",
                        notesFr: "Exigences sismiques CNB 2020 en vigueur le 10 mars 2025; inclut la modification CB à l'art. 4.1.8.23.")
                },
                {
                    CaJurisdiction.AB,
                    new ProvincialProfile(
                        CaJurisdiction.AB,
                        "NBC(AE) 2023 (Alberta Edition)",
                        "CNB(ÉA) 2023 (Édition de l'Alberta)",
                        "NBC 2020",
                        "en",
                        hasBc41823Amendment: false,
                        notesEn: "National Building Code — 2023 Alberta Edition (NBC 2020 Part 4 base).",
                        notesFr: "Code national du bâtiment — Édition de l'Alberta 2023 (base CNB 2020 partie 4).")
                },
                {
                    CaJurisdiction.QC,
                    new ProvincialProfile(
                        CaJurisdiction.QC,
                        "Quebec Construction Code (NBC 2020)",
                        "Code de construction du Québec (CNB 2020)",
                        "NBC 2020",
                        "fr",
                        hasBc41823Amendment: false,
                        notesEn: "Quebec Construction Code based on NBC 2020; French (OIQ) terminology default.",
                        notesFr: "Code de construction du Québec basé sur le CNB 2020; terminologie française (OIQ) par défaut.")
                },
            };

        /// <summary>
        /// Each entry's Jurisdiction equals its dictionary key, so a profile returned by the
        /// National fallback still reports National, not the jurisdiction that was asked for.
        /// </summary>
        public CaJurisdiction Jurisdiction { get; private set; }
        public string CodeNameEn { get; private set; }
        public string CodeNameFr { get; private set; }
        public string BaseNbcEdition { get; private set; }
        /// <summary>
        /// Holds "en" for every entry except QC, which holds "fr".
        /// </summary>
        public string DefaultLanguage { get; private set; }
        /// <summary>
        /// Only the BC entry sets this to true.
        /// </summary>
        public bool HasBc41823Amendment { get; private set; }
        public string NotesEn { get; private set; }
        public string NotesFr { get; private set; }

        /// <summary>
        /// The table initializer calls Add for each entry. Listing a jurisdiction twice would throw
        /// when the type first initialises, and that would make every use of ProvincialProfile
        /// fail.
        /// </summary>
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
        /// Returns the shared instance held in the table, not a new object.
        /// </summary>
        public static ProvincialProfile Get(CaJurisdiction jurisdiction)
        {
            ProvincialProfile p;
            // Any jurisdiction without an entry returns the National profile, never null.
            return Profiles.TryGetValue(jurisdiction, out p) ? p : Profiles[CaJurisdiction.National];
        }

        public static CaJurisdiction Parse(string code)
        {
            // Null or whitespace input returns here, before Trim is called on a null string.
            if (string.IsNullOrWhiteSpace(code))
            {
                return CaJurisdiction.National;
            }

            // Matching is case-insensitive. ToUpperInvariant turns "québec" into "QUÉBEC", so the
            // accented spelling also matches. Blank or unrecognised codes map to National.
            string c = code.Trim().ToUpperInvariant();
            // Codes are compared after trimming and upper-casing. For example, "  obc2024 "
            // becomes "OBC2024" and maps to ON. "OBC 2024" keeps its inner space, matches nothing
            // and falls through to National.
            if (c == "ON" || c == "ONTARIO" || c == "OBC" || c == "OBC2024")
            {
                return CaJurisdiction.ON;
            }

            if (c == "BC" || c == "BCBC" || c == "BCBC2024")
            {
                return CaJurisdiction.BC;
            }

            if (c == "AB" || c == "ALBERTA" || c == "NBCAE")
            {
                return CaJurisdiction.AB;
            }

            // Both "quebec" and "québec" reach this branch, as "QUEBEC" and "QUÉBEC".
            if (c == "QC" || c == "QUEBEC" || c == "QUÉBEC" || c == "CCQ")
            {
                return CaJurisdiction.QC;
            }

            // Any other text, including "NBC" or "National", lands here.
            return CaJurisdiction.National;
        }
    }
}
