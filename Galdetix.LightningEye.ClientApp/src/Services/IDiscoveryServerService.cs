using System.Threading;
using System.Threading.Tasks;

namespace Galdetix.LightningEye.ClientApp.Services
{
    /// <summary>
    /// Finds the server URL, probing localhost first and then LAN broadcast.
    /// </summary>
    public interface IDiscoveryServerService
    {
        /// <summary>
        /// Discovers the server URL.
        /// </summary>
        /// <param name="discoveryPort">The UDP port to broadcast the discovery request to.</param>
        /// <param name="listenPort">The local UDP port to listen for server response.</param>
        /// <param name="localhostProbeTimeoutMs">Timeout for localhost probe in milliseconds.</param>
        /// <param name="lanTimeoutMs">Timeout for LAN discovery in milliseconds.</param>
        /// <param name="preferLocalhost">Whether to prefer localhost probe before LAN discovery.</param>
        /// <param name="ct">Cancellation token to cancel the operation.</param>
        /// <returns>Discovered server URL or null if not found.</returns>
        Task<string?> DiscoverAsync(int discoveryPort = 9999, int listenPort = 9998, int localhostProbeTimeoutMs = 2500, int lanTimeoutMs = 10000, bool preferLocalhost = true, CancellationToken ct = default);
    }
}
