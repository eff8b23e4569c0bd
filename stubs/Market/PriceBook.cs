namespace ETABS.Core.Services
{
    /// <summary>
    /// Stand-in for the central price book, which the market server serves (not part of this code): it
    /// lists no control, so each control's price is what its own manifest declares.
    /// </summary>
    public static class PriceBook
    {
        /// <summary>The listed price of a control, or null when the book does not list it.</summary>
        public static double? Of(string id) { return null; }

        /// <summary>The price known from the last fetch, or null.</summary>
        public static double? Cached(string id) { return null; }

        /// <summary>The list price shown in listings, or null.</summary>
        public static double? ListedOf(string id) { return null; }
    }
}
