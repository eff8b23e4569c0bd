/*
 * Plain property bags for platform replies: wallet prices, market plugin listings, reviews, usage
 * counts, invite income and catalog items. None of them holds logic or validation. List properties
 * stay null until filled, and Count fields are not checked against list lengths here.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;

namespace ETABS.Desktop.Platform
{
    // ------------------------------------------------------------
    // WALLET PRICES
    // ------------------------------------------------------------
    public class WalletPriceRow
    {
        public string Id { get; set; }
        public bool Known { get; set; }
        public double Price { get; set; }
        public double List { get; set; }
    }
    public class WalletPricesResponse
    {
        public bool Ok { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// May be null when a reply lacks it; nothing here ties its length to Count.
        /// </summary>
        public List<WalletPriceRow> Prices { get; set; }
    }

    // ------------------------------------------------------------
    // MARKET
    // ------------------------------------------------------------
    public class MarketPlugin
    {
        public string Id { get; set; }
        public string Key { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Icon { get; set; }
        public string Group { get; set; }
        public int Order { get; set; }
        public string Version { get; set; }
        public string Author { get; set; }
        public string Host { get; set; }
        public string Code { get; set; }

        public string Country { get; set; }
        public string CountryTitle { get; set; }
        public double Price { get; set; }
        /// <summary>
        /// Held as a string rather than a number; its format is not interpreted here.
        /// </summary>
        public string Share { get; set; }
        public string ParentId { get; set; }
        public string ParentTitle { get; set; }
        public string ParentAuthor { get; set; }

        public string PackageUrl { get; set; }
        /// <summary>
        /// A long, so package sizes beyond the int range fit.
        /// </summary>
        public long PackageSize { get; set; }
        public double Rating { get; set; }
        public int RatingCount { get; set; }
        public int Downloads { get; set; }
        /// <summary>
        /// Timestamps are kept as strings and are not parsed here.
        /// </summary>
        public string PublishedAt { get; set; }
        public string Status { get; set; }
    }

    // ------------------------------------------------------------
    // REVIEW
    // ------------------------------------------------------------
    public class PluginReviewItem
    {
        public string UserName { get; set; }
        public int Stars { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// Kept as a string, like PublishedAt; nothing here parses it or enforces UTC.
        /// </summary>
        public string AtUtc { get; set; }
    }
    public class ReviewListResponse
    {
        public bool Ok { get; set; }
        public int Count { get; set; }
        public double Average { get; set; }
        public List<PluginReviewItem> Reviews { get; set; }
    }

    // ------------------------------------------------------------
    // USAGE LOG
    // ------------------------------------------------------------
    public class UsageItem
    {
        public string Id { get; set; }
        /// <summary>
        /// Day, Week and Month are independent integers; no relation among them is enforced.
        /// </summary>
        public int Day { get; set; }
        public int Week { get; set; }
        public int Month { get; set; }
    }
    public class UsageResponse
    {
        public bool Ok { get; set; }
        public List<UsageItem> Items { get; set; }
    }

    // ------------------------------------------------------------
    // INVITE AND INCOME
    // ------------------------------------------------------------
    public class InviteState
    {
        public bool Ok { get; set; }
        /// <summary>
        /// Error and Ok are set independently; nothing here keeps them consistent.
        /// </summary>
        public string Error { get; set; }
        public string Code { get; set; }
        public string Link { get; set; }
        public int Invited { get; set; }
        public double Earnings { get; set; }
        public double RunPercent { get; set; }
        public double TopUpPercent { get; set; }
        public string InvitedBy { get; set; }
    }

    // ------------------------------------------------------------
    // CATALOG
    // ------------------------------------------------------------
    public class CatalogItemDto
    {
        public string Code { get; set; }
        public string Title { get; set; }
        public int Order { get; set; }
        /// <summary>
        /// Only a flag is carried here; the image itself is not part of this type.
        /// </summary>
        public bool HasImage { get; set; }
    }
}
