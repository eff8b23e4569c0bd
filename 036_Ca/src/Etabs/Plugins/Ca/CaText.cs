/*
 * Supplies English or French wording for drawing notes, check verdicts, member types, clause
 * references and seismic and material terms. Each label helper passes a fixed English/French pair
 * to T, which asks IsFrench whether the language code selects French; nothing is stored, so calls
 * can come in any order.
 */
namespace Etabs.Plugins.Ca
{
    public static class CaText
    {
        /// <summary>
        /// French is decided by prefix only, so any code starting with "fr", in any letter case,
        /// counts.
        /// </summary>
        public static bool IsFrench(string lang)
        {
            // Null, empty or whitespace-only input falls back to English rather than throwing.
            if (string.IsNullOrWhiteSpace(lang)) return false;
            // Trimming first lets " fr-CA" match; "FR", "fr-CA" and "french" all give true, while
            // "en-CA" or "de" give false.
            return lang.Trim().StartsWith("fr", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns one of the two given strings as is, so any language that is not French,
        /// including null, yields the English text.
        /// </summary>
        public static string T(string lang, string en, string fr) => IsFrench(lang) ? fr : en;

        /// <summary>
        /// This pair, like Continuous, Typical and NotPermitted, is the same in both languages, so
        /// its output does not depend on lang.
        /// </summary>
        public static string Cc(string lang) => T(lang, "c/c", "c/c");
        public static string TopAndBottom(string lang) => T(lang, "T&B", "H&B");
        public static string EachWay(string lang) => T(lang, "E.W.", "2 DIR");
        public static string EachFace(string lang) => T(lang, "E.F.", "2 FACES");
        public static string Continuous(string lang) => T(lang, "CONT.", "CONT.");
        public static string Typical(string lang) => T(lang, "TYP.", "TYP.");
        public static string Pass(string lang) => T(lang, "PASS", "CONFORME");
        public static string Fail(string lang) => T(lang, "FAIL", "NON CONFORME");
        public static string Warning(string lang) => T(lang, "WARNING", "AVERTISSEMENT");
        public static string NotApplicable(string lang) => T(lang, "N/A", "S.O.");
        public static string NoLimit(string lang) => T(lang, "NL", "SL");
        public static string NotPermitted(string lang) => T(lang, "NP", "NP");

        /// <summary>
        /// The member, clause and seismic labels below follow the same pattern; several French
        /// strings contain accented letters such as É.
        /// </summary>
        public static string Story(string lang) => T(lang, "Story", "Étage");
        public static string Beam(string lang) => T(lang, "Beam", "Poutre");
        public static string Column(string lang) => T(lang, "Column", "Poteau");
        public static string ShearWall(string lang) => T(lang, "Shear wall", "Mur de cisaillement");
        public static string CouplingBeam(string lang) => T(lang, "Coupling beam", "Linteau de couplage");
        public static string Slab(string lang) => T(lang, "Slab", "Dalle");
        public static string Foundation(string lang) => T(lang, "Foundation", "Fondation");

        public static string Clause(string lang) => T(lang, "Clause", "Article");
        public static string ClearCover(string lang) => T(lang, "Clear cover", "Enrobage libre");
        public static string BarSpacing(string lang) => T(lang, "Bar spacing", "Espacement des barres");
        public static string DevelopmentLength(string lang) => T(lang, "Development length", "Longueur d'ancrage");
        public static string LapSplice(string lang) => T(lang, "Lap splice", "Chevauchement");

        public static string SeismicCategory(string lang) => T(lang, "Seismic category", "Catégorie sismique");
        public static string ImportanceCategory(string lang) => T(lang, "Importance category", "Catégorie d'importance");
        public static string FundamentalPeriod(string lang) => T(lang, "Fundamental period", "Période fondamentale");
        public static string BaseShear(string lang) => T(lang, "Base shear", "Effort tranchant à la base");
        public static string OverturningMoment(string lang) => T(lang, "Overturning moment", "Moment de renversement");
        public static string InterstoreyDrift(string lang) => T(lang, "Interstorey drift", "Déplacement interétage");
        public static string DemandCapacityRatio(string lang) => T(lang, "D/C ratio", "Ratio D/C");

        public static string EffectiveStiffness(string lang) => T(lang, "Effective stiffness", "Rigidité effective");
        /// <summary>
        /// The f'c and fy symbols appear in both languages, so only the descriptive words change.
        /// </summary>
        public static string ConcreteStrength(string lang) => T(lang, "Specified concrete strength (f'c)", "Résistance spécifiée du béton (f'c)");
        public static string RebarYieldStrength(string lang) => T(lang, "Reinforcement yield strength (fy)", "Limite élastique de l'armature (fy)");
    }
}
