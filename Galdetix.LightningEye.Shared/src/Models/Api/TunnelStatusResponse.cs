namespace Galdetix.LightningEye.Shared.Models.Api;

/// <summary>
/// Response model for tunnel status requests.
/// Contains information about the current status of a device's tunnel connection.
/// </summary>
/// <param name="TunnelActive">Indicates whether the tunnel is currently active for the requested device</param>
public record TunnelStatusResponse(bool TunnelActive);
