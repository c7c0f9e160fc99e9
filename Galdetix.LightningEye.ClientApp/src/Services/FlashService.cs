/*
 * Loads lightning flash and electric-field history for a sensor from the API and merges it with
 * flashes pushed live over MQTT broadcasts, then trims the result to a chosen time window. The
 * constructor subscribes to the MQTT client's broadcast event. Each broadcast that passes the
 * module check has its flashes kept in a per-sensor cache for 24 hours, triggers sounds and window
 * focus from the user settings, and is raised again to subscribers. GetFlashesByTimeframeAsync
 * reads that cache through BuildFilteredResult, so flashes that arrive between API loads show up
 * in the next result. One lock guards both caches, so the handler's writes and the loads' reads
 * never overlap. The export methods pass straight through to the API.
 */
using Microsoft.Extensions.Logging;
using Galdetix.LightningEye.ClientApp.Enums;
using Galdetix.LightningEye.ClientApp.Models;
using Galdetix.LightningEye.Shared.Helpers;
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.ClientApp.Services;

public class FlashService : IFlashService
{
    /// <summary>
    /// Single lock for both per-sensor dictionaries and the lists they hold; every read or write of
    /// either cache in this class happens inside it.
    /// </summary>
    private readonly object _cacheLock = new();
    private readonly ILightningEyeApi _api;
    private readonly IAudioPlaybackService _audioPlaybackService;
    private readonly ILogger<FlashService> _logger;
    private readonly IMqttClientService _mqttClientService;
    private readonly ISensorSettingsService _sensorSettingsService;
    private readonly ISystemSettingsService _systemSettingsService;
    /// <summary>
    /// Latest sorted API flash list per sensor, replaced whole on each timeframe load rather than
    /// merged.
    /// </summary>
    private readonly Dictionary<string, List<FlashData>> _apiFlashesBySensor = new();
    /// <summary>
    /// Flashes from live broadcasts per sensor, appended by AddBroadcastFlashesToCache and pruned
    /// to the last 24 hours, which covers the widest timeframe (1440 minutes).
    /// </summary>
    private readonly Dictionary<string, List<FlashData>> _broadcastFlashesBySensor = new();
    private TimeframeFilter _currentTimeframe = TimeframeFilter.Last30Minutes;
    /// <summary>
    /// Alert level of the previous broadcast that got past the module check; it stays null until
    /// the first one arrives, so the first broadcast never counts as a level change.
    /// </summary>
    private AlertLevel? _lastAlertLevel;

    public FlashService(
        ILightningEyeApi api,
        IMqttClientService mqttClientService,
        ISensorSettingsService sensorSettingsService,
        ISystemSettingsService systemSettingsService,
        IAudioPlaybackService audioPlaybackService,
        ILogger<FlashService> logger)
    {
        _api = api;
        _mqttClientService = mqttClientService;
        _sensorSettingsService = sensorSettingsService;
        _systemSettingsService = systemSettingsService;
        _audioPlaybackService = audioPlaybackService;
        _logger = logger;

        // From here on, every broadcast the MQTT client raises runs OnBroadcastReceived on this
        // instance.
        _mqttClientService.BroadcastReceived += OnBroadcastReceived;
    }

    /// <summary>
    /// Raised with the same broadcast object after sounds and caching have run; broadcasts dropped
    /// by the module check are not raised again.
    /// </summary>
    public event EventHandler<Broadcast>? BroadcastReceived;

    public TimeframeFilter CurrentTimeframe => _currentTimeframe;

    public async Task<SensorHistoricalData> GetFlashesByTimeframeAsync(
        string sensorId,
        TimeframeFilter timeframe)
    {
        // Stored before the fetch, so CurrentTimeframe reflects the request even when loading
        // fails. An unknown filter throws on the next line, which is outside the try, so that
        // exception reaches the caller instead of producing an empty result.
        _currentTimeframe = timeframe;
        var windowMinutes = GetWindowMinutesFromFilter(timeframe);

        try
        {
            _logger.LogInformation(
                "Loading flashes for sensor {SensorId} with timeframe {Timeframe} ({WindowMinutes} minutes)",
                sensorId, timeframe, windowMinutes);

            // GetMainDataAsync automatically gets the latest flashes
            // The window determines how much data to retrieve
            var mainData = await _api.GetMainDataAsync(
                sensorId: sensorId,
                from: null,
                to: null,
                windowMinutes: windowMinutes
            );

            // Runs before the null check and receives null when the API returned nothing, so
            // availability is set either way.
            _sensorSettingsService.SetInitialAvailability(mainData?.LatestBroadcast);

            if (mainData == null)
            {
                _logger.LogInformation("No main data found for sensor {SensorId}", sensorId);
                // Still goes through BuildFilteredResult, so cached broadcast flashes inside the
                // window are returned even without API data.
                return BuildFilteredResult(
                    sensorId,
                    timeframe,
                    [],
                    [],
                    null);
            }

            // Get API flashes and sort them
            var apiFlashes = (mainData.Flashes ?? [])
                .OrderBy(f => f.DateTime)
                .ToList();

            // Cache API flashes
            lock (_cacheLock)
            {
                // The list is sorted before it is stored, so the cached list is already in time
                // order.
                _apiFlashesBySensor[sensorId] = apiFlashes;
            }

            // Convert and sort EField data points
            var eFieldPoints = (mainData.ElectricFieldTrend ?? [])
                .Select(t => new EFieldPoint(t.DateTime, t.Value))
                .OrderBy(e => e.DateTime)
                .ToList();

            // The API was asked for the same window, but the cutoff is applied again against the
            // current local clock, and broadcast flashes are merged in.
            var filteredResult = BuildFilteredResult(sensorId, timeframe, apiFlashes, eFieldPoints, mainData.LastFlash);

            _logger.LogInformation(
                "Loaded {FlashCount} flashes and {EFieldCount} EField trend points for sensor {SensorId}",
                filteredResult.Flashes.Count, filteredResult.EFieldPoints.Count, sensorId);

            return filteredResult;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load flashes for sensor {SensorId}", sensorId);
            // On failure the result still holds cached broadcast flashes inside the window, with
            // no EField points and no last flash.
            return BuildFilteredResult(sensorId, timeframe, [], [], null);
        }
    }

    private SensorHistoricalData BuildFilteredResult(
        string sensorId,
        TimeframeFilter timeframe,
        IReadOnlyList<FlashData> apiFlashes,
        IReadOnlyList<EFieldPoint> eFieldPoints,
        FlashData? lastFlash)
    {
        // Uses the local clock. For example, Last2Hours gives 120 minutes, so at 14:00 the cutoff
        // is 12:00: a flash at 11:59 is dropped, and one at exactly 12:00 stays because the test
        // is >=.
        var now = DateTimeOffset.Now;
        var windowMinutes = GetWindowMinutesFromFilter(timeframe);
        var cutoffTime = now.AddMinutes(-windowMinutes);

        // Get broadcast flashes and filter them by the timeframe window
        List<FlashData> broadcastFlashes;
        lock (_cacheLock)
        {
            _broadcastFlashesBySensor.TryGetValue(sensorId, out var cached);
            // Copies the list while holding the lock, so the filtering below runs on a snapshot
            // that AddBroadcastFlashesToCache cannot change mid-enumeration.
            broadcastFlashes = cached is null ? [] : [.. cached];
        }

        // Remove duplicates - filter out broadcast flashes that already exist in API flashes
        // Match by DateTime, DistanceMeters, and DirectionDegrees to identify duplicates
        var apiFlashKeys = new HashSet<(DateTimeOffset DateTime, int DistanceMeters, int DirectionDegrees)>(
            apiFlashes.Select(f => (f.DateTime, f.DistanceMeters, f.DirectionDegrees)));

        // For example, an API flash at 12:00:05, 4200 m, 90° hides a broadcast flash with those
        // same three values, but a broadcast flash at 12:00:05, 4200 m, 91° is kept. Repeats
        // inside the broadcast list itself are not removed.
        var uniqueBroadcastFlashes = broadcastFlashes.Where(
            f => !apiFlashKeys.Contains((f.DateTime, f.DistanceMeters, f.DirectionDegrees)));

        // Combine unique broadcast flashes with API flashes, then filter by timeframe window
        var allFlashes = apiFlashes.Concat(uniqueBroadcastFlashes)
                                   .Where(f => f.DateTime >= cutoffTime)
                                   .OrderBy(f => f.DateTime)
                                   .ToList();

        // lastFlash below is passed through without the cutoff, so it can be older than the
        // window.
        var filteredEFieldPoints = eFieldPoints.Where(p => p.DateTime >= cutoffTime).OrderBy(p => p.DateTime).ToList();

        var result = new SensorHistoricalData(allFlashes, filteredEFieldPoints, lastFlash);

        return result;
    }

    /// <summary>
    /// Unlike GetFlashesByTimeframeAsync, this leaves CurrentTimeframe, availability and both
    /// caches untouched, and returns the API data sorted but otherwise as-is, with no broadcast
    /// merge and no local cutoff.
    /// </summary>
    public async Task<SensorHistoricalData> LoadHistoricalDataAsync(
        string sensorId,
        DateTimeOffset? from = null,
        DateTimeOffset? to = null,
        int? windowMinutes = null)
    {
        try
        {
            _logger.LogInformation(
                "Loading historical data for sensor {SensorId}, from: {From}, to: {To}, window: {Window}",
                sensorId, from, to, windowMinutes);

            var mainData = await _api.GetMainDataAsync(
                sensorId: sensorId,
                from: from,
                to: to,
                windowMinutes: windowMinutes
            );

            if (mainData == null)
            {
                _logger.LogInformation("No main data found for sensor {SensorId}", sensorId);
                // Missing data and failures both come back as an empty result rather than an
                // exception.
                return new SensorHistoricalData([], [], null);
            }

            // Sort flashes
            var flashes = (mainData.Flashes ?? [])
                         .OrderBy(f => f.DateTime)
                         .ToList();

            // Convert and sort EField data points
            var eFieldPoints = (mainData.ElectricFieldTrend ?? [])
                              .Select(t => new EFieldPoint(t.DateTime, t.Value))
                              .OrderBy(e => e.DateTime)
                              .ToList();

            _logger.LogInformation(
                "Loaded {FlashCount} flashes and {EFieldCount} EField trend points for sensor {SensorId}",
                flashes.Count, eFieldPoints.Count, sensorId);

            return new SensorHistoricalData(flashes, eFieldPoints, mainData.LastFlash);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load historical data for sensor {SensorId}", sensorId);
            return new SensorHistoricalData([], [], null);
        }
    }

    public async Task<IEnumerable<string>> ExportDataAsync(
        string sensorId,
        DateTimeOffset? from,
        DateTimeOffset? to,
        bool excludeNonFlashData,
        CancellationToken ct = default)
    {
        try
        {
            _logger.LogInformation(
                "Exporting data for sensor {SensorId}, from: {From}, to: {To}, excludeNonFlash: {ExcludeNonFlash}",
                sensorId, from, to, excludeNonFlashData);

            // Failures are logged and turned into an empty sequence, so an error and a range with
            // no data both return nothing.
            return await _api.ExportDataAsync(sensorId, from, to, excludeNonFlashData);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to export data for sensor {SensorId}", sensorId);
            return [];
        }
    }

    public async Task ExportAndSaveAsync(ExportDataRequest request, Stream destination,
                                         CancellationToken ct = default)
    {
        try
        {
            _logger.LogInformation(
                "Exporting and saving data for sensor {SensorId}, from: {From}, to: {To}, excludeNonFlash: {ExcludeNonFlash}",
                request.SensorId, request.From, request.To, request.ExcludeNonFlashData);

            var data = await _api.ExportDataAsync(
                request.SensorId,
                request.From,
                request.To,
                request.ExcludeNonFlashData);

            // leaveOpen keeps the caller's stream open after the writer is disposed, and disposing
            // still flushes the buffered lines into it.
            await using var writer = new StreamWriter(destination, leaveOpen: true);
            foreach (var line in data)
            {
                // Cancellation is checked only between lines, after the whole export has already
                // been fetched.
                ct.ThrowIfCancellationRequested();
                await writer.WriteLineAsync(line);
            }

        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Export cancelled for sensor {SensorId}", request.SensorId);
            // Unlike ExportDataAsync, errors are rethrown after logging, so the caller must handle
            // them.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to export and save data for sensor {SensorId}", request.SensorId);
            throw;
        }
    }

    private void AddBroadcastFlashesToCache(Broadcast broadcast)
    {
        // Returns early for both a null and an empty flash array.
        if (broadcast.Flashes is not { Length: > 0 })
            return;

        var sensorId = broadcast.SensorId;
        if (string.IsNullOrEmpty(sensorId))
            return;

        lock (_cacheLock)
        {
            if (!_broadcastFlashesBySensor.TryGetValue(sensorId, out var flashes))
            {
                flashes = [];
                _broadcastFlashesBySensor[sensorId] = flashes;
            }

            foreach (var flash in broadcast.Flashes)
                flashes.Add(flash);

            // Pruning uses the local clock and runs only when flashes are added, so stale flashes
            // for a sensor are removed only when that sensor sends new ones.
            var twentyFourHoursAgo = DateTimeOffset.Now.AddHours(-24);
            flashes.RemoveAll(f => f.DateTime < twentyFourHoursAgo);
        }
    }

    private void OnBroadcastReceived(object? sender, Broadcast broadcast)
    {
        if (broadcast is null)
            return;

        // Broadcasts are processed while no settings exist yet. Once settings exist, an inactive
        // module drops broadcasts entirely: _lastAlertLevel is not updated and BroadcastReceived
        // is not raised.
        if (_sensorSettingsService.HasSettings && !_sensorSettingsService.IsLightningEyeModuleActive)
            return;

        try
        {
            _logger.LogDebug(
                "Received broadcast from sensor {SensorId}, AlertLevel: {AlertLevel}, Flashes: {FlashCount}, EField: {EField}",
                broadcast.SensorId,
                broadcast.AlertLevel,
                broadcast.Flashes?.Length ?? 0,
                broadcast.EFieldData);

            // For example, if the previous broadcast was Caution and this one is Warning with two
            // flashes, the Warning alert sound plays instead of the flash sound. A following
            // Warning broadcast with flashes plays only the flash sound.
            var alertLevelChanged = _lastAlertLevel.HasValue && broadcast.AlertLevel != _lastAlertLevel.Value;

            // Handle flashes — play flash sound only if alert level didn't change
            if (broadcast.Flashes is { Length: > 0 })
            {
                TryBringWindowToFront();
                AddBroadcastFlashesToCache(broadcast);

                if (alertLevelChanged)
                {
                    TryPlayAlertLevelSound(broadcast.AlertLevel);
                }
                else
                {
                    TryPlayFlashSound();
                }
            }
            // No flashes, but alert level changed - play corresponding alert sound
            else if (alertLevelChanged)
            {
                TryPlayAlertLevelSound(broadcast.AlertLevel);
            }

            // Updated even when no sound played, so each level change triggers its alert sound
            // only once.
            _lastAlertLevel = broadcast.AlertLevel;

            BroadcastReceived?.Invoke(this, broadcast);
        }
        catch (Exception ex)
        {
            // Catches exceptions from sound playback, caching and BroadcastReceived subscribers,
            // so none of them propagate back into the MQTT client's event raise.
            _logger.LogError(ex, "Error processing MQTT broadcast");
        }
    }

    private void TryBringWindowToFront()
    {
        var settings = _systemSettingsService.GetUserSettings();
        // Only the Enabled value leads to a request.
        if (settings.JumpToFront != ApplicationBehavior.Enabled)
            return;

        _systemSettingsService.RequestBringWindowToFront();
    }

    private void TryPlayAlertLevelSound(AlertLevel alertLevel)
    {
        var settings = _systemSettingsService.GetUserSettings();
        var (soundName, soundVolume, soundIsActive) = GetSoundForAlertLevel(settings, alertLevel);

        if (!soundIsActive || string.IsNullOrWhiteSpace(soundName))
            return;

        // Backward compatibility: migrate old 1-10 scale to 0-100
        var volume = soundVolume <= 10 ? soundVolume * 10.0 : soundVolume;
        // For example, a stored 7 becomes 70, 10 becomes 100, 0 stays 0 and 45 stays 45.
        _audioPlaybackService.PlaySound(soundName, volume);
    }

    private void TryPlayFlashSound()
    {
        var settings = _systemSettingsService.GetUserSettings();

        if (!settings.FlashSoundIsActive || string.IsNullOrWhiteSpace(settings.FlashSoundName))
            return;

        // Applies the same scale rule as for alert sounds.
        var volume = settings.FlashSoundVolume <= 10 ? settings.FlashSoundVolume * 10.0 : settings.FlashSoundVolume;
        _audioPlaybackService.PlaySound(settings.FlashSoundName, volume);
    }

    private static (string SoundName, double SoundVolume, bool SoundIsActive) GetSoundForAlertLevel(
        UserSettingsData settings,
        AlertLevel alertLevel)
    {
        // An alert level not listed maps to an inactive sound with no name, so
        // TryPlayAlertLevelSound plays nothing.
        return alertLevel switch
        {
            AlertLevel.Critical => (settings.AlertSoundName, settings.AlertSoundVolume, settings.AlertSoundIsActive),
            AlertLevel.Warning => (settings.WarningSoundName, settings.WarningSoundVolume,
                                   settings.WarningSoundIsActive),
            AlertLevel.Caution => (settings.CautionSoundName, settings.CautionSoundVolume,
                                   settings.CautionSoundIsActive),
            AlertLevel.NoAlert => (settings.NoAlertSoundName, settings.NoAlertSoundVolume,
                                   settings.NoAlertSoundIsActive),
            _ => (string.Empty, 0, false)
        };
    }

    /// <summary>
    /// Converts TimeframeFilter enum to minutes. This is the display window size.
    /// </summary>
    private static int GetWindowMinutesFromFilter(TimeframeFilter filter)
    {
        // The minutes serve both as the API window and as the local cutoff; any other enum value
        // throws.
        return filter switch
        {
            TimeframeFilter.Last30Minutes => 30,
            TimeframeFilter.LastHour => 60,
            TimeframeFilter.Last2Hours => 120,
            TimeframeFilter.Last6Hours => 360,
            TimeframeFilter.Last12Hours => 720,
            TimeframeFilter.Last24Hours => 1440,
            _ => throw new ArgumentOutOfRangeException(nameof(filter), filter, "Unknown timeframe filter value")
        };
    }
}
