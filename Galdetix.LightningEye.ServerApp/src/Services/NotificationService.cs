/*
 * Combines two sources into one unread count and one notification list: a server count polled over
 * the IPC API and at most one license entry pushed by the license service's change event. The
 * constructor subscribes to that event. ExecuteAsync fetches once and then refreshes on every
 * timer tick. GetNotificationsAsync merges both sources and marks them as seen. UnreadCountChanged
 * is raised only when the combined count actually differs from its value before the change, and
 * the license entry counts as one unread item until GetNotificationsAsync has returned it once.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Refit;
using Galdetix.LightningEye.ServerApp.Models;

namespace Galdetix.LightningEye.ServerApp.Services;

/// <summary>
/// Service for fetching notifications from the server IPC API and the license service.
/// Implements background polling of the unread count.
/// </summary>
public class NotificationService : BackgroundService, INotificationService
{
    /// <summary>
    /// Used both as the PeriodicTimer period and in the startup log message.
    /// </summary>
    private const int PollingIntervalMinutes = 1;
    /// <summary>
    /// Fixed Id for the single license entry, so each license change replaces the previous entry
    /// instead of adding another.
    /// </summary>
    private const string LicenseNotificationId = "license";

    private readonly ILightningEyeIpcApi _lightningEyeIpcApi;
    private readonly ILicenseService _licenseService;
    private readonly ILogger<NotificationService> _logger;

    /// <summary>
    /// Last count reported by the server; set to zero after any successful full notification fetch,
    /// until the next poll.
    /// </summary>
    private int _serverUnreadCount;
    private ServerAppNotification? _licenseNotification;
    /// <summary>
    /// Controls whether the license entry adds one to UnreadCount; it only matters while
    /// _licenseNotification is not null.
    /// </summary>
    private bool _licenseNotificationIsNew = true;

    /// <inheritdoc />
    public int UnreadCount => _serverUnreadCount + (_licenseNotification != null && _licenseNotificationIsNew ? 1 : 0);

    /// <inheritdoc />
    public event Action<int>? UnreadCountChanged;

    /// <summary>
    /// Initializes a new instance of the <see cref="NotificationService"/> class.
    /// </summary>
    /// <param name="lightningEyeIpcApi">The ServerApp IPC API for client notifications.</param>
    /// <param name="licenseService">The license service.</param>
    /// <param name="logger">The logger instance.</param>
    public NotificationService(
        ILightningEyeIpcApi lightningEyeIpcApi,
        ILicenseService licenseService,
        ILogger<NotificationService> logger)
    {
        _lightningEyeIpcApi = lightningEyeIpcApi;
        _licenseService = licenseService;
        _logger = logger;

        // Subscribing here means license changes raised before ExecuteAsync starts still update
        // the count.
        _licenseService.LicenseNotificationChanged += OnLicenseNotificationChanged;
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Starting notification polling with interval of {Minutes} minutes", PollingIntervalMinutes);

        // The first tick comes one full period after creation, which is why an explicit fetch
        // follows before the loop.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(PollingIntervalMinutes));

        // Initial fetch on first run
        await RefreshUnreadCountSafeAsync();

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Throws OperationCanceledException when the token is cancelled, which the catch
                // below turns into a loop exit.
                await timer.WaitForNextTickAsync(stoppingToken);
                await RefreshUnreadCountSafeAsync();
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        _logger.LogInformation("Notification polling stopped");
    }

    /// <summary>
    /// Handles license notification state changes.
    /// </summary>
    private void OnLicenseNotificationChanged(LicenseNotification? notification)
    {
        // Taken before the change so the event fires only if the combined count moves. Example:
        // server 3 plus an unseen Expiring entry is 4; replacing it with Expired is still 4, so no
        // event fires even though the text changed. If the old entry had already been seen (3),
        // the new one makes it 4 and the event fires.
        var previousCount = UnreadCount;

        if (notification == null)
        {
            // Removes the license contribution whatever _licenseNotificationIsNew holds, since
            // UnreadCount checks for null first.
            _licenseNotification = null;
        }
        else
        {
            // Convert LicenseNotification to ServerAppNotification
            _licenseNotification = new ServerAppNotification
            {
                Id = LicenseNotificationId,
                Type = ServerAppNotificationType.License,
                Title = GetLicenseTitle(notification),
                Description = GetLicenseDescription(notification),
                CreatedAt = DateTimeOffset.Now,
                IsRead = false,
                Severity = GetLicenseSeverity(notification)
            };
            // Any new license state counts as unread again, even if the previous entry was already
            // seen.
            _licenseNotificationIsNew = true;
        }

        if (previousCount != UnreadCount)
        {
            _logger.LogInformation("Unread count changed due to license notification: {Count}", UnreadCount);
            UnreadCountChanged?.Invoke(UnreadCount);
        }
    }

    /// <summary>
    /// Unknown types fall back to a generic title rather than throwing.
    /// </summary>
    private static string GetLicenseTitle(LicenseNotification notification) => notification.Type switch
    {
        LicenseNotificationType.Activated => "License Activated",
        LicenseNotificationType.Renewed => "License Renewed",
        LicenseNotificationType.Expiring => "License Expiring",
        LicenseNotificationType.Expired => "License Expired",
        _ => "License"
    };

    /// <summary>
    /// For Expired, the day count is shown only when it is negative. Example: -3 gives "expired 3
    /// days ago", while 0 or null gives the generic text.
    /// </summary>
    private static string GetLicenseDescription(LicenseNotification notification) => notification.Type switch
    {
        LicenseNotificationType.Activated => notification.ExpiryDate.HasValue
            ? $"Valid until {notification.ExpiryDate.Value:d}"
            : "License has been activated",
        LicenseNotificationType.Renewed => notification.ExpiryDate.HasValue
            ? $"Valid until {notification.ExpiryDate.Value:d}"
            : "License has been renewed",
        LicenseNotificationType.Expiring => notification.DaysUntilExpiry.HasValue
            ? $"Your license will expire in {notification.DaysUntilExpiry.Value} days"
            : "Your license is about to expire",
        LicenseNotificationType.Expired => notification.DaysUntilExpiry.HasValue && notification.DaysUntilExpiry.Value < 0
            ? $"Your license has expired {Math.Abs(notification.DaysUntilExpiry.Value)} days ago"
            : "Your license has expired",
        _ => "License status changed"
    };

    /// <summary>
    /// Severity rises from Info for Activated and Renewed, to Warning for Expiring, to Error for
    /// Expired.
    /// </summary>
    private static NotificationSeverity GetLicenseSeverity(LicenseNotification notification) => notification.Type switch
    {
        LicenseNotificationType.Activated => NotificationSeverity.Info,
        LicenseNotificationType.Renewed => NotificationSeverity.Info,
        LicenseNotificationType.Expiring => NotificationSeverity.Warning,
        LicenseNotificationType.Expired => NotificationSeverity.Error,
        _ => NotificationSeverity.Info
    };

    /// <summary>
    /// Safely refreshes the unread count, swallowing any exceptions to prevent background service crashes.
    /// </summary>
    private async Task RefreshUnreadCountSafeAsync()
    {
        // Swallowing here keeps one failed poll from ending ExecuteAsync; the next tick tries
        // again.
        try
        {
            await RefreshUnreadCountAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to refresh unread count during polling");
        }
    }

    /// <inheritdoc />
    public async Task<int> RefreshUnreadCountAsync()
    {
        _logger.LogDebug("Refreshing unread notifications count");

        try
        {
            // Get the server notification count
            var response = await _lightningEyeIpcApi.GetServerNotificationsUnreadCountAsync();

            // A failed status leaves _serverUnreadCount unchanged and reports the current combined
            // count.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Failed to get unread count. Status: {StatusCode}", response.StatusCode);
                return UnreadCount;
            }

            var serverCount = response.Content;

            // The event is raised only on a real change in the server part, so repeated polls with
            // the same count stay silent.
            if (_serverUnreadCount != serverCount)
            {
                _serverUnreadCount = serverCount;
                _logger.LogInformation("Server unread notifications count: {Count}", serverCount);
                UnreadCountChanged?.Invoke(UnreadCount);
            }

            return UnreadCount;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to refresh unread notifications count");
            // Rethrown so direct callers see the failure; on the polling path
            // RefreshUnreadCountSafeAsync logs it again and continues.
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<IEnumerable<ServerAppNotification>> GetNotificationsAsync(DateTimeOffset? from = null, DateTimeOffset? to = null)
    {
        _logger.LogDebug("Retrieving notifications from: {From}, to: {To}", from, to);

        // Captured before the license entry is marked seen, so the drop caused by that marking is
        // included in the comparison below.
        var previousCount = UnreadCount;
        var result = new List<ServerAppNotification>();

        // Include the license notification, if any
        if (_licenseNotification != null)
        {
            // The license entry is added and marked seen before the server request, so it stays
            // marked seen even when that request fails or throws.
            result.Add(_licenseNotification);
            // Mark as seen once returned to the caller
            _licenseNotificationIsNew = false;
        }

        try
        {
            var response = await _lightningEyeIpcApi.GetServerNotificationsAsync(from, to);

            if (response.IsSuccessStatusCode && response.Content != null)
            {
                result.AddRange(response.Content.Select(MapServerNotification));
                // The server part becomes zero after any successful listing, whatever the IsRead
                // values of the returned items.
                _serverUnreadCount = 0;
            }
            else
            {
                _logger.LogWarning("Failed to get server notifications. Status: {StatusCode}", response.StatusCode);
            }

            // Can fire even when the server call failed, because marking the license entry seen
            // may have lowered the count by one.
            if (previousCount != UnreadCount)
            {
                UnreadCountChanged?.Invoke(UnreadCount);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to retrieve server notifications");
            throw;
        }

        // Newest first; the license entry's CreatedAt is the time its change event arrived, not
        // the license date.
        return result.OrderByDescending(n => n.CreatedAt);
    }

    /// <summary>
    /// Every server notification is given the ServerHealth type, whatever its own Type is.
    /// </summary>
    private static ServerAppNotification MapServerNotification(Shared.Models.ServerNotification notification)
    {
        return new ServerAppNotification
        {
            Id = notification.Id.ToString(),
            Type = ServerAppNotificationType.ServerHealth,
            Title = GetServerNotificationTitle(notification),
            Description = GetServerNotificationDescription(notification),
            CreatedAt = notification.CreatedAt,
            IsRead = notification.IsRead,
            Severity = GetServerNotificationSeverity(notification)
        };
    }

    private static string GetServerNotificationTitle(Shared.Models.ServerNotification notification)
    {
        return notification.Type switch
        {
            Shared.Models.ServerNotificationType.SerialPortConnected => "Serial Port Connected",
            Shared.Models.ServerNotificationType.SerialPortStatus => "Serial Port Status",
            Shared.Models.ServerNotificationType.SerialMqttStatus => "Serial MQTT Status",
            Shared.Models.ServerNotificationType.ServerMqttStatus => "Server MQTT Status",
            Shared.Models.ServerNotificationType.BrokerStatus => "Broker Status",
            _ => "Server Notification"
        };
    }

    private static string GetServerNotificationDescription(Shared.Models.ServerNotification notification)
    {
        // Connection events describe the connected target from Details and ignore CurrentStatus.
        if (notification.Type == Shared.Models.ServerNotificationType.SerialPortConnected)
        {
            return $"Connected to {notification.Details ?? "serial port"}";
        }

        var statusName = notification.CurrentStatus.HasValue
            ? GetStatusName(notification.Type, notification.CurrentStatus.Value)
            : "Unknown";

        return $"{notification.Component}: {statusName}";
    }

    /// <summary>
    /// The integer is read as SerialHealthStatus only for SerialPortStatus and as HealthStatus for
    /// every other type; an integer matching no enum member prints as the number itself.
    /// </summary>
    private static string GetStatusName(Shared.Models.ServerNotificationType type, int status)
    {
        return type == Shared.Models.ServerNotificationType.SerialPortStatus
            ? ((Shared.Models.SerialHealthStatus)status).ToString()
            : ((Shared.Models.HealthStatus)status).ToString();
    }

    private static NotificationSeverity GetServerNotificationSeverity(Shared.Models.ServerNotification notification)
    {
        if (notification.Type == Shared.Models.ServerNotificationType.SerialPortConnected)
        {
            return NotificationSeverity.Info;
        }

        // A missing status is shown as a Warning rather than as Info.
        if (notification.CurrentStatus == null)
        {
            return NotificationSeverity.Warning;
        }

        // Cast to HealthStatus for every remaining type, including SerialPortStatus, so serial
        // status values are graded by HealthStatus numbering; values matching none of the three
        // cases fall to Warning.
        var status = (Shared.Models.HealthStatus)notification.CurrentStatus.Value;

        return status switch
        {
            Shared.Models.HealthStatus.Connected => NotificationSeverity.Info,
            Shared.Models.HealthStatus.Connecting => NotificationSeverity.Warning,
            Shared.Models.HealthStatus.Disconnected => NotificationSeverity.Error,
            _ => NotificationSeverity.Warning
        };
    }
}
