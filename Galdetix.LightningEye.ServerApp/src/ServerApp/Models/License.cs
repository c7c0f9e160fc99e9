/*
 * Holds a license for one sensor and derives its status from the expiry date: no date gives
 * Unknown, and otherwise the date decides between Expired, AboutToExpire and Active.
 */
using System;
using Galdetix.LightningEye.ServerApp.Helpers;

namespace ServerApp.Models;

public class License
{
    public string Id { get; set; } = string.Empty;
    public string SensorId { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public DateTimeOffset? ExpiryDate { get; set; }

    /// <summary>
    /// Reads the local clock on every access, so IsExpired and IsAboutToExpire can change between
    /// reads.
    /// </summary>
    public LicenseStatus LicenseStatus => GetStatus(DateTimeOffset.Now);

    public LicenseStatus GetStatus(DateTimeOffset now)
    {
        if (!ExpiryDate.HasValue)
        {
            return LicenseStatus.Unknown;
        }

        // Only UTC calendar days are compared, so a license that expires at any time today is not
        // yet Expired.
        if (ExpiryDate.Value.UtcDateTime.Date < now.UtcDateTime.Date)
        {
            return LicenseStatus.Expired;
        }

        // Compares exact instants: an expiry 30 days away gives AboutToExpire, and one 31 days
        // away gives Active.
        if (ExpiryDate.Value.AddDays(-30) <= now)
        {
            return LicenseStatus.AboutToExpire;
        }

        return LicenseStatus.Active;
    }

    public bool IsExpired => LicenseStatus == LicenseStatus.Expired;
    public bool IsAboutToExpire => LicenseStatus == LicenseStatus.AboutToExpire;
}
