using System.Collections.Generic;
using System.Threading.Tasks;

namespace ETABS.Desktop.Platform
{
    /// <summary>
    /// Stand-in for the market server (wallet sync, inbox, invites), which is not part of this code:
    /// it answers as a server that cannot be reached, so the wallet stays unpaid and nothing is synced.
    /// </summary>
    public static class MarketClient
    {
        public class SyncReport
        {
            public int Mismatch, Unknown, Refused;
        }

        /// <summary>What the last wallet sync reported about charged runs; the caller clears it.</summary>
        public static SyncReport LastSync;

        public static Task SyncWalletAsync() { return Task.FromResult(0); }

        public static Task<int> UnreadCountAsync() { return Task.FromResult(0); }

        public static Task<InviteState> InviteStateAsync()
        {
            return Task.FromResult(new InviteState { Ok = false, Error = "offline" });
        }
    }

    /// <summary>The countries whose codes the program has controls for.</summary>
    public static class CountryCatalog
    {
        public static IList<CatalogItemDto> All
        {
            get
            {
                return new List<CatalogItemDto>
                {
                    new CatalogItemDto { Code = "ir", Title = "ایران", Order = 1 },
                    new CatalogItemDto { Code = "ca", Title = "Canada", Order = 2 },
                };
            }
        }

        /// <summary>"ایران (IR)": the title with its code.</summary>
        public static string Display(string code, string title)
        {
            var c = (code ?? "").Trim().ToUpperInvariant();
            return string.IsNullOrWhiteSpace(title) ? c : title + (c.Length > 0 ? " (" + c + ")" : "");
        }
    }
}
