/*
 * Response body carrying a sensor's serial number and its secret code.
 */
namespace Galdetix.LightningEye.Shared.Models.Api;

public record SensorIdentityResponse(string SerialNumber, string SecretCode);
