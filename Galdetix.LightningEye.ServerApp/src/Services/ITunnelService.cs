/*
 * Activates the tunnel for a terms version, deactivates it, checks its state and reports the
 * active sensor serial.
 */
using System.Threading.Tasks;

namespace Galdetix.LightningEye.ServerApp.Services;

public interface ITunnelService
{
    Task<string> ActivateTunnelAsync(string termsVersion);
    Task DeactivateTunnelAsync();
    Task<bool> IsTunnelActive();
    Task<string> GetActiveSensorSerialAsync();
    Task<bool> RemoveIfRemovedRemotelyAsync();
}
