namespace Galdetix.LightningEye.Shared.Models.Api;

/// <summary>
/// Request model for deactivating a tunnel.
/// Contains the necessary information to deactivate an active tunnel, including
/// security measures to prevent replay attacks and ensure authenticity.
/// </summary>
/// <param name="SerialNumber">Device serial number identifying the specific unit requesting deactivation</param>
/// <param name="DeactivationHash">Hash of the deactivation request data for verification</param>
/// <param name="Timestamp">Unix timestamp when the request was generated (for replay protection)</param>
/// <param name="Nonce">Unique random value for preventing duplicate request processing</param>
public record TunnelDeactivationRequest(string SerialNumber, string DeactivationHash, long Timestamp, string Nonce);
