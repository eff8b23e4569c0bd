/*
 * Holds the process-wide service slots. The license, usage and assistant clients start as local or
 * offline implementations. Connect replaces all three with HTTP clients after configuring
 * EpServer, and a blank URL returns early and leaves them unchanged.
 */
using System;

namespace BraroVel.App.Services
{
    public static class AppServices
    {
        public const string Version = "5.9.2.13";
        public const bool SteelPublic = false;
        /// <summary>Whether steel controls are offered (the same switch as SteelPublic).</summary>
        public static bool ShowSteel => SteelPublic;

        /// <summary>
        /// Null until assigned; while it is null, UsageTracker leaves the event tier unset.
        /// </summary>
        public static LicenseInfo CurrentLicense;

        public static void Connect(string baseUrl)
        {
            if (string.IsNullOrWhiteSpace(baseUrl)) return;
            EpServer.Configure(baseUrl);
            License = new HttpLicenseClient();
            UsageReporter = new HttpUsageReporter();
            Assistant = new HttpAssistantClient();
        }

        public static ILicenseClient License = new LocalLicenseClient();
        public static IUsageReporter UsageReporter = new LocalUsageQueue();
        public static IAssistantClient Assistant = new OfflineAssistant();
        public static readonly UsageTracker Usage = new UsageTracker();
    }
}
