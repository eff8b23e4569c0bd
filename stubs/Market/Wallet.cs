using System;

namespace ETABS.Core.Services
{
    /// <summary>
    /// Stand-in for the account wallet, whose balance lives on the market server (not part of this code):
    /// no sync reaches it, so it answers unpaid — balance 0. Only a caller's own Set changes that.
    /// </summary>
    public static class Wallet
    {
        public static event Action Changed;
        public static double Balance { get; private set; }
        public static bool IsBanned { get; private set; }
        /// <summary>Too many paid runs made while the server could not be reached.</summary>
        public static bool OfflineLimitReached { get; private set; }
        /// <summary>The balance in money, when the server gave a rate; empty otherwise.</summary>
        public static string MoneyText { get; private set; } = "";

        public static bool CanAfford(double price)
        {
            return price <= 0 || (!IsBanned && Balance >= price);
        }

        /// <summary>What a wallet sync reports.</summary>
        public static void Set(double balance, bool banned = false, bool offlineLimitReached = false, string moneyText = "")
        {
            Balance = balance;
            IsBanned = banned;
            OfflineLimitReached = offlineLimitReached;
            MoneyText = moneyText ?? "";
            var h = Changed;
            if (h != null) h();
        }
    }
}
