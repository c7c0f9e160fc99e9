namespace Galdetix.LightningEye.Shared.Models.Api;

/// <summary>
/// Request model for obtaining a tunnel access licence.
/// Contains the necessary information to request permission to establish a secure tunnel connection,
/// including security measures to prevent unauthorized access and replay attacks.
/// </summary>
/// <param name="SerialNumber">Device serial number identifying the specific unit requesting the tunnel licence</param>
/// <param name="Hash">Hash of the request data for verification</param>
/// <param name="Timestamp">Unix timestamp when the request was generated (for replay protection)</param>
/// <param name="Nonce">Unique random value for preventing duplicate request processing</param>
public record TunnelLicenceRequest(string SerialNumber, string Hash, long Timestamp, string Nonce);
