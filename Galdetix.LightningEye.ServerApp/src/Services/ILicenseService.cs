/*
 * Contract for loading a license asynchronously and following license notifications through an
 * event, with the latest one readable as a nullable property.
 */
using System;
using System.Threading.Tasks;
using ServerApp.Models;

namespace Galdetix.LightningEye.ServerApp.Services;

public enum LicenseNotificationType
{
    Activated,
    Renewed,
    Expiring,
    Expired,
}

public interface ILicenseService
{
    event Action<LicenseNotification>? LicenseNotificationChanged;

    LicenseNotification? CurrentNotification { get; }

    Task<License> LoadLicenseAsync();
}
