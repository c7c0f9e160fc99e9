using Microsoft.Extensions.Logging;
using Refit;
using Galdetix.LightningEye.ServerApp.Helpers;
using Galdetix.LightningEye.Shared.Models.Api;

namespace Galdetix.LightningEye.ServerApp.Services;

/// <summary>
/// Service for license management and expiry notifications.
/// </summary>
public class LicenseService : ILicenseService
{
    private readonly ITunnelApi _tunnelApi;
    private readonly ISensorService _sensorService;
    private readonly ILogger<LicenseService> _logger;

    // Cache for detecting changes in license state for notification calculation
    private int? _lastDaysUntilExpiry;
    private DateTimeOffset? _lastExpiryDate;
    /// <summary>
    /// Null means no license was seen last time, so the next active load counts as an activation
    /// rather than a renewal.
    /// </summary>
    private LicenseStatus? _lastLicenseStatus;
    /// <summary>
    /// Cleared by the first successful load or by ClearNotification, so only one load ever takes
    /// the first-load branch.
    /// </summary>
    private bool _isFirstLoad = true;

    /// <inheritdoc />
    public LicenseNotification? CurrentNotification { get; private set; }

    /// <inheritdoc />
    public event Action<LicenseNotification?>? LicenseNotificationChanged;

    /// <summary>
    /// Initializes a new instance of the <see cref="LicenseService"/> class.
    /// </summary>
    /// <param name="tunnelApi">The tunnel API for license operations.</param>
    /// <param name="sensorService">The sensor service for getting sensor details.</param>
    /// <param name="logger">The logger instance.</param>
    public LicenseService(
        ITunnelApi tunnelApi,
        ISensorService sensorService,
        ILogger<LicenseService> logger)
    {
        _tunnelApi = tunnelApi;
        _sensorService = sensorService;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<global::ServerApp.Models.License?> LoadLicenseAsync()
    {
        try
        {
            // The current sensor wins; the first listed sensor is used only when no sensor is
            // selected.
            var sensorId = _sensorService.CurrentSensorId;
            if (string.IsNullOrEmpty(sensorId))
            {
                // Fallback to the first available sensor
                var sensors = await _sensorService.GetSensorIdsAsync();
                sensorId = sensors.FirstOrDefault();
            }

            if (string.IsNullOrEmpty(sensorId))
            {
                _logger.LogWarning("Cannot load license: no sensor available");
                ClearNotification();
                return null;
            }

            // Get the sensor details to retrieve serial number and secret code
            var sensor = await _sensorService.GetSensorAsync(sensorId);
            if (sensor == null)
            {
                _logger.LogWarning("Cannot load license: sensor not found");
                ClearNotification();
                return null;
            }

            _logger.LogInformation("Retrieving active license for sensor: {SerialNumber}", sensor.SerialNumber);

            // The hash, timestamp and nonce are computed from the serial number and secret code,
            // so the secret code itself goes into the signature rather than the request.
            var (hash, timestamp, nonce) = ActivationHash.Sign("licence", sensor.SerialNumber, sensor.SecretCode);
            var request = new TunnelLicenceRequest(sensor.SerialNumber, hash, timestamp, nonce);
            var response = await _tunnelApi.GetActiveLicenseAsync(request);

            if (response.IsSuccessStatusCode && response.Content != null)
            {
                var license = new global::ServerApp.Models.License
                {
                    Id = response.Content.Id.ToString(),
                    SensorId = response.Content.SensorId.ToString(),
                    CustomerName = response.Content.CustomerName,
                    ExpiryDate = response.Content.ExpiryDate
                };

                // Calculate and notify about license state changes
                ProcessLicenseNotification(license);

                return license;
            }

            // A 404 means the sensor has no active license and is logged as information; every
            // other failure is an error, yet both clear the notice.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                _logger.LogInformation("No active license found for sensor: {SerialNumber}", sensor.SerialNumber);
            }
            else
            {
                _logger.LogError("Failed to retrieve active license. Status: {StatusCode}", response.StatusCode);
            }

            ClearNotification();
            return null;
        }
        catch (Exception ex)
        {
            // Exceptions leave the cached state and current notice untouched, so a network failure
            // does not hide an existing licence notice.
            _logger.LogError(ex, "Error loading license");
            return null;
        }
    }

    /// <summary>
    /// Processes the license and determines if a dismissible notification should be shown.
    /// </summary>
    private void ProcessLicenseNotification(global::ServerApp.Models.License license)
    {
        // Rounds up, so 1.2 days left gives 2 and 0.5 days left gives 1; a past expiry of 2.5 days
        // ago gives -2.
        var daysUntilExpiry = license.ExpiryDate.HasValue ? (int?)Math.Ceiling((license.ExpiryDate.Value - DateTimeOffset.Now).TotalDays) : null;

        LicenseNotification? newNotification = null;
        bool shouldNotify = false;

        // Detect changes that warrant a notification
        if (license.LicenseStatus == LicenseStatus.Active)
        {
            // Check if license was just activated (transition from non-active to active)
            if (_isFirstLoad)
            {
                // First load with active license
                newNotification = new LicenseNotification(LicenseNotificationType.Activated, daysUntilExpiry, license.ExpiryDate);
                // An active license on the first load is always announced as activated, even if it
                // was active before the app started.
                shouldNotify = true;
            }
            else if (_lastLicenseStatus == LicenseStatus.Expired || _lastLicenseStatus == null)
            {
                // License became active (was expired or no license before)
                newNotification = new LicenseNotification(LicenseNotificationType.Activated, daysUntilExpiry, license.ExpiryDate);
                shouldNotify = true;
            }
            else if (_lastExpiryDate.HasValue && license.ExpiryDate.HasValue && license.ExpiryDate.Value > _lastExpiryDate.Value)
            {
                // License was renewed (new expiry date is later)
                newNotification = new LicenseNotification(LicenseNotificationType.Renewed, daysUntilExpiry, license.ExpiryDate);
                shouldNotify = true;
            }
        }

        // Expiring and Expired are rebuilt on every load, so they stay current without a prior
        // transition.
        if (!shouldNotify)
        {
            // Determine notification type based on license status
            newNotification = license.LicenseStatus switch
            {
                LicenseStatus.AboutToExpire => new LicenseNotification(LicenseNotificationType.Expiring, daysUntilExpiry, license.ExpiryDate),
                LicenseStatus.Expired => new LicenseNotification(LicenseNotificationType.Expired, daysUntilExpiry, license.ExpiryDate),
                _ => null
            };
        }

        // Cache current state for next comparison
        var stateChanged = _lastDaysUntilExpiry != daysUntilExpiry ||
                           CurrentNotification?.Type != newNotification?.Type ||
                           shouldNotify;

        // The cache is updated before the event fires, so a handler that triggers another load
        // compares against the new state.
        _lastDaysUntilExpiry = daysUntilExpiry;
        _lastExpiryDate = license.ExpiryDate;
        _lastLicenseStatus = license.LicenseStatus;
        _isFirstLoad = false;

        // The notice is re-raised when the day count changes, so an expiring notice updates once
        // per day, and any activation or renewal forces an event even with an equal type.
        if (stateChanged)
        {
            CurrentNotification = newNotification;

            if (newNotification != null)
            {
                _logger.LogInformation("License notification: {Type}, days until expiry: {Days}",
                    newNotification.Type, newNotification.DaysUntilExpiry);
            }

            LicenseNotificationChanged?.Invoke(newNotification);
        }
    }

    /// <summary>
    /// Clears the current license notification state.
    /// </summary>
    private void ClearNotification()
    {
        // Forgetting the status makes a later active load report Activated.
        _lastLicenseStatus = null;
        _isFirstLoad = false;

        // The day and date caches reset only when a notice was showing; otherwise a renewal is
        // still detected against the old expiry date.
        if (CurrentNotification != null)
        {
            CurrentNotification = null;
            _lastDaysUntilExpiry = null;
            _lastExpiryDate = null;
            LicenseNotificationChanged?.Invoke(null);
        }
    }
}
