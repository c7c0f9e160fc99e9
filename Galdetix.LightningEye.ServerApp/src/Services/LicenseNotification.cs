namespace Galdetix.LightningEye.ServerApp.Services;

/// <summary>
/// A change in license state that should be shown to the user.
/// </summary>
/// <param name="Type">The kind of license notification.</param>
/// <param name="DaysUntilExpiry">Days left until the license expires, null if unknown.</param>
/// <param name="ExpiryDate">The license expiry date, null if unknown.</param>
public record LicenseNotification(LicenseNotificationType Type, int? DaysUntilExpiry, DateTimeOffset? ExpiryDate);
