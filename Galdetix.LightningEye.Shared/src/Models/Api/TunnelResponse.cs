namespace Galdetix.LightningEye.Shared.Models.Api;

/// <summary>
/// Response model for tunnel licence requests.
/// Contains the tunnel connection details that allow a device to establish
/// a secure tunnel connection to the LightningEye service.
/// </summary>
/// <param name="Hostname">The hostname of the tunnel service that the device should connect to</param>
/// <param name="Token">Authentication token required to establish the tunnel connection</param>
public record TunnelResponse(string Hostname, string Token);
