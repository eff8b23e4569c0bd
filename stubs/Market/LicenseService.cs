namespace ETABS.Core.Services
{
    /// <summary>
    /// Stand-in for the licence server (not part of this code): it always refuses, and no key is ever
    /// stored as accepted.
    /// </summary>
    public class LicenseService
    {
        public LicenseStatus GetCurrentStatus()
        {
            return new LicenseStatus { IsAuthorized = false, Reason = "licence server unreachable" };
        }

        /// <summary>Sends a key to the server for activation.</summary>
        public LicenseStatus Activate(string key)
        {
            return GetCurrentStatus();
        }
    }

    public class LicenseStatus
    {
        public bool IsAuthorized { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>The licence this machine holds; the server that issues keys is not here, so none.</summary>
    public class LicenseState
    {
        public string LicenseKey { get; set; }

        public static LicenseState Load() { return new LicenseState(); }
    }
}
