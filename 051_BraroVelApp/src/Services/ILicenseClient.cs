/*
 * Declares asynchronous licensing operations (registering, refreshing an existing license and
 * fetching the tier catalog) alongside a connection flag.
 */
using System.Threading.Tasks;

namespace BraroVel.App.Services
{
    public interface ILicenseClient
    {
        bool IsConnected { get; }
        Task<LicenseResult> RegisterAsync(RegistrationRequest request);
        Task<LicenseResult> RefreshAsync(LicenseInfo current);
        Task<TierCatalog> GetTiersAsync();
    }
}
