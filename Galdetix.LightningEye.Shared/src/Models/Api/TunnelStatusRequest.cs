namespace Galdetix.LightningEye.Shared.Models.Api;

/// <summary>
/// Request model for checking tunnel status.
/// Contains the necessary information to query the current status of a tunnel for a specific device.
/// </summary>
/// <param name="SerialNumber">Device serial number identifying the specific unit to check tunnel status for</param>
/// <param name="Hash">Hash of the request data for verification</param>
/// <param name="Timestamp">Unix timestamp when the request was generated (for replay protection)</param>
/// <param name="Nonce">Unique random value for preventing duplicate request processing</param>
public record TunnelStatusRequest(string SerialNumber, string Hash, long Timestamp, string Nonce);
