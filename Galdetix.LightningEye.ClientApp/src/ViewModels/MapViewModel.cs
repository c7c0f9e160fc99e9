/*
 * Drives a lightning map for one sensor. For the chosen timeframe it loads stored flashes and
 * electric-field samples from the flash service and turns each flash into a map point or circle
 * around the map center. Live broadcasts for the same sensor then add flashes, alert state and raw
 * field samples. Two dispatcher timers refresh the view: one recolors flashes by age, and one
 * rebuilds the field trend and drops data outside the window. A version counter keeps a slow query
 * from overwriting a newer one. Sensor settings control the range rings, the map center and
 * whether any data is loaded.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Galdetix.LightningEye.ClientApp.Enums;
using Galdetix.LightningEye.ClientApp.Helpers;
using Galdetix.LightningEye.ClientApp.Models;
using Galdetix.LightningEye.ClientApp.Services;
using Galdetix.LightningEye.Shared.Helpers;
using Galdetix.LightningEye.Shared.Models.Sensor;
using Galdetix.LightningEye.SharedUI.ViewModels;
using UXDivers.Navigation;

namespace Galdetix.LightningEye.ClientApp.ViewModels;

public partial class MapViewModel : ViewModelBase, IActivatable, IInitializable
{
    /// <summary>
    /// The chart timer interval is the window length divided by this, in whole minutes, with a
    /// floor of 1: 30 min gives 1 min, 360 gives 12, 1440 gives 48.
    /// </summary>
    private const int ChartUpdateTimeframeDivisor = 30;
    private const int ColorUpdateIntervalMinutes = 1;

    private readonly IFlashService _flashService;
    private readonly ISensorSettingsService _sensorSettingsService;
    private readonly ISystemSettingsService _systemSettingsService;
    private readonly IMqttClientService _mqttClientService;
    /// <summary>
    /// Ticks once a minute to recolor flashes by age, refresh the time-since-last-flash text and
    /// re-read the last known status.
    /// </summary>
    private readonly DispatcherTimer _colorUpdateTimer;
    private readonly DispatcherTimer _chartUpdateTimer;
    /// <summary>
    /// Unsmoothed field samples from the stored query and from live broadcasts;
    /// CalculateEFieldTrend rebuilds EFieldPoints from this list and prunes it.
    /// </summary>
    private readonly List<EFieldPoint> _rawEFieldBroadcasts;
    /// <summary>
    /// Set to true only at the end of the constructor, and the timeframe watch is given a guard
    /// that reads it.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Incremented at the start of each reload; a reload whose captured value no longer matches
    /// after its await throws away its results.
    /// </summary>
    private int _flashQueryVersion;

    [ObservableProperty] private GeoPosition mapCenter;

    [ObservableProperty] private int zoomLevel;

    [ObservableProperty] private TimeframeFilter timeframeFilter;

    [ObservableProperty] private string sensorId;

    [ObservableProperty] private ObservableCollection<MapElement> mapElements;

    [ObservableProperty] private ObservableCollection<int> rangeValues;

    [ObservableProperty] private MapTheme mapTheme;

    [ObservableProperty] private ObservableCollection<EFieldPoint> eFieldPoints;

    [ObservableProperty] private AlertLevel currentAlertLevel;

    [ObservableProperty] private DateTime lastBroadcastUpdate;

    [ObservableProperty] private bool isSensorAvailable;

    [ObservableProperty] private bool isInMaintenanceMode;

    [ObservableProperty] private AlertLevel? lastKnownAlertLevel;

    [ObservableProperty] private double lastFlashDistanceKm;

    [ObservableProperty] private DateTime? lastFlashTime;

    [ObservableProperty] private ObservableCollection<ActiveFlags> preWarnings;

    [ObservableProperty] private ObservableCollection<ActiveFlags> warnings;

    [ObservableProperty] private bool isLicenseActive;

    public MapViewModel(
        IFlashService flashService,
        ISensorSettingsService sensorSettingsService,
        ISystemSettingsService systemSettingsService,
        IMqttClientService mqttClientService)
    {
        _flashService = flashService;
        _sensorSettingsService = sensorSettingsService;
        _systemSettingsService = systemSettingsService;
        _mqttClientService = mqttClientService;

        // Fixed starting center, kept until GetSettings finds a sensor location.
        mapCenter = new GeoPosition(40.4168, -3.7038);
        zoomLevel = 12;
        timeframeFilter = TimeframeFilter.Last30Minutes;
        // Falls back to "01" when the MQTT client has no current sensor; OnCurrentSensorIdChanged
        // uses the same fallback.
        sensorId = _mqttClientService.CurrentSensorId ?? "01";

        _mqttClientService.CurrentSensorIdChanged += OnCurrentSensorIdChanged;

        MapElements = new ObservableCollection<MapElement>();
        RangeValues = new ObservableCollection<int>();
        EFieldPoints = new ObservableCollection<EFieldPoint>();
        PreWarnings = new ObservableCollection<ActiveFlags>();
        Warnings = new ObservableCollection<ActiveFlags>();
        _rawEFieldBroadcasts = [];

        _flashService.BroadcastReceived += OnBroadcastReceived;

        _colorUpdateTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(ColorUpdateIntervalMinutes)
        };
        _colorUpdateTimer.Tick += OnColorUpdateTimerTick;
        _colorUpdateTimer.Start();

        _chartUpdateTimer = new DispatcherTimer();
        _chartUpdateTimer.Tick += OnChartUpdateTimerTick;
        // The interval must be set before Start; with the initial Last30Minutes filter it comes
        // out at 1 minute.
        UpdateChartUpdateTimerInterval();
        _chartUpdateTimer.Start();

        _sensorSettingsService.SensorAvailabilityChanged += OnSensorAvailabilityChanged;

        WatchPropertiesWhere(() => _initialized, OnTimeframeFilterChanged, nameof(TimeframeFilter));
        WatchProperties(() => OnPropertyChanged(nameof(SensorDisplayName)), nameof(SensorId));
        // Both computed flags depend only on IsLicenseActive, so each is re-raised when it
        // changes.
        WatchProperties(() => OnPropertyChanged(nameof(IsEFieldChartEmpty)), nameof(IsLicenseActive));
        WatchProperties(() => OnPropertyChanged(nameof(IsFlashChartUnavailable)), nameof(IsLicenseActive));
        WatchProperties(() => OnPropertyChanged(nameof(LastFlashTimeDisplay)), nameof(LastFlashTime),
            nameof(TimeframeFilter));

        WatchCollection(PreWarnings, UpdateHasFlags);
        WatchCollection(Warnings, UpdateHasFlags);

        // Assigned to the field rather than the property, so no change notification is raised
        // during construction.
        mapTheme = _systemSettingsService.CurrentTheme == AppThemePreference.Dark ? MapTheme.Dark : MapTheme.Light;

        _initialized = true;
        // The first load starts here and is not awaited, so the constructor returns while the
        // flash query is still pending.
        OnTimeframeFilterChanged();

        _sensorSettingsService.ConfigUpdated += ConfigUpdated;
        _systemSettingsService.ThemeChanged += OnThemeChanged;
    }

    public void OnInitialized(INavigationParameters parameters)
    {
        // Availability is read once here; later changes arrive through
        // OnSensorAvailabilityChanged.
        IsSensorAvailable = _sensorSettingsService.IsSensorAvailable;
        UpdateLastKnownStatus();

        // Without saved settings, the range rings, center and license flag keep their constructor
        // defaults.
        if (_sensorSettingsService.HasSettings)
            GetSettings();
    }

    public string LastFlashTimeDisplay
    {
        get
        {
            if (LastFlashTime == null)
                return "--";

            // Example: a flash 95 minutes ago shows "> 1h" under LastHour, but "1h 35min" under
            // Last2Hours.
            var timeSinceFlash = DateTime.Now - LastFlashTime.Value;
            var windowMinutes = GetWindowMinutesFromFilter(TimeframeFilter);

            // Handle case when elapsed time is larger than window duration
            if (timeSinceFlash.TotalMinutes > windowMinutes)
            {
                var timeframeText = GetTimeframeShortText(TimeframeFilter);
                return $"> {timeframeText}";
            }

            // The cast truncates, so 59.9 elapsed minutes display as "59 min".
            var totalMinutes = (int)timeSinceFlash.TotalMinutes;

            // Handle edge case when time difference is negative
            if (totalMinutes < 0)
                return "0 min";

            // If less than an hour, show minutes only
            if (totalMinutes < 60)
            {
                return $"{totalMinutes} min";
            }

            // Calculate hours and remaining minutes
            var hours = totalMinutes / 60;
            var remainingMinutes = totalMinutes % 60;
            return $"{hours}h {remainingMinutes}min";
        }
    }

    /// <summary>
    /// The property pattern also yields false when the collection is null.
    /// </summary>
    public bool HasPreWarnings => PreWarnings is { Count: > 0 };

    public bool HasWarnings => Warnings is { Count: > 0 };

    public bool IsFlashChartUnavailable => !IsLicenseActive;

    public bool IsEFieldChartEmpty => !IsLicenseActive;

    public string SensorDisplayName => $"Sensor {SensorId}";

    /// <summary>
    /// Largest configured ring radius, or 50 when no radius is positive.
    /// </summary>
    public int MaxRange => RangeValues?.Count > 0 ? RangeValues.Max() : 50;

    public TimeframeFilter CurrentTimeframe => _flashService.CurrentTimeframe;

    /// <summary>
    /// Under the light theme the newest flashes get the darkest color; FlashColorHelper receives
    /// this flag.
    /// </summary>
    private bool NewestFlashesDarkest => MapTheme == MapTheme.Light;

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        MapTheme = _systemSettingsService.CurrentTheme == AppThemePreference.Dark ? MapTheme.Dark : MapTheme.Light;
        // Existing flashes are recolored immediately instead of waiting for the next color tick.
        RecalculateAllColors();
    }

    private void UpdateHasFlags()
    {
        OnPropertyChanged(nameof(HasPreWarnings));
        OnPropertyChanged(nameof(HasWarnings));
    }

    private void OnCurrentSensorIdChanged(object? sender, EventArgs e)
    {
        var newSensorId = _mqttClientService.CurrentSensorId ?? "01";
        // A notification that carries the same ID is ignored, so no extra query runs.
        if (SensorId == newSensorId) return;
        SensorId = newSensorId;
        OnTimeframeFilterChanged();
    }

    private void ConfigUpdated(object? sender, EventArgs e)
    {
        GetSettings();
    }

    private void GetSettings()
    {
        var settings = _sensorSettingsService.GetLightningSettings();

        // Get range values from settings and update them if they changed
        var newRangeValues = new[] { settings.Range1Radius, settings.Range2Radius, settings.Range3Radius, settings.Range4Radius }
            .Where(radius => radius > 0)
            .ToList();

        // The collection is replaced only when its contents differ, which avoids redrawing the
        // rings and re-raising MaxRange for an identical configuration.
        if (!RangeValues.SequenceEqual(newRangeValues))
        {
            RangeValues = new ObservableCollection<int>(newRangeValues);
            OnPropertyChanged(nameof(MaxRange));
        }

        var location = _sensorSettingsService.GetSensorLocation();
        if (location != null)
            MapCenter = location.Value;

        IsLicenseActive = _sensorSettingsService.IsLightningEyeModuleActive;
    }

    /// <summary>
    /// async void so the void-returning watch callback can start the reload; an exception thrown
    /// after the await is not returned to any caller. Both collections are cleared before the
    /// await, and the results of an earlier call are discarded once a later call has started.
    /// </summary>
    private async void OnTimeframeFilterChanged()
    {
        var queryVersion = ++_flashQueryVersion;

        // This runs after the version increment, so any query still in flight is invalidated too.
        // When settings exist but the module is inactive, everything is cleared and no query runs;
        // when there are no settings at all, the query still runs.
        if (_sensorSettingsService.HasSettings && !_sensorSettingsService.IsLightningEyeModuleActive)
        {
            MapElements.Clear();
            EFieldPoints.Clear();
            _rawEFieldBroadcasts.Clear();
            LastFlashDistanceKm = 0;
            LastFlashTime = null;
            return;
        }

        UpdateChartUpdateTimerInterval();

        // The raw list is not cleared here, so live samples that arrive during the await are lost
        // when it is replaced below.
        MapElements.Clear();
        EFieldPoints.Clear();
        
        var queryResult = await _flashService.GetFlashesByTimeframeAsync(SensorId, TimeframeFilter);
        if (queryVersion != _flashQueryVersion)
            return;

        // Add flashes to map (already sorted by DateTime descending from query)
        foreach (var flash in queryResult.Flashes)
        {
            // Loaded history is added without animation; only live broadcast flashes animate.
            var mapElement = ConvertFlashToMapElement(flash, false);
            
            MapElements.Add(mapElement);
        }

        // Convert stored data back to EFieldPoint for processing
        _rawEFieldBroadcasts.Clear();
        _rawEFieldBroadcasts.AddRange(queryResult.EFieldPoints);

        // The trend is rebuilt right away so the chart shows the loaded samples without waiting
        // for a chart tick.
        CalculateEFieldTrend();

        // Update last flash info from query result
        if (queryResult.LastFlash is not null)
        {
            var flash = queryResult.LastFlash;
            UpdateLastFlashInfo(flash.DistanceMeters, flash.DateTime);
        }
        else
        {
            LastFlashDistanceKm = 0;
            LastFlashTime = null;
        }
    }

    private void OnBroadcastReceived(object? sender, Broadcast broadcast)
    {
        // Samples for other sensors are dropped on the raising thread, before anything is posted.
        if (broadcast.SensorId != SensorId)
            return;

        // Post queues the work on the UI thread, so the bound properties and collections are
        // changed there.
        Dispatcher.UIThread.Post(() =>
        {
            CurrentAlertLevel = broadcast.AlertLevel;
            LastBroadcastUpdate = broadcast.CurrentSensorDateTime.LocalDateTime;

            // Maintenance mode follows the Engineering bit of the active flags alone.
            IsInMaintenanceMode = (broadcast.ActiveFlags & ActiveFlags.Engineering) != 0;

            var (preWarnings, warnings) = ActiveFlagsHelper.ProcessActiveFlags(broadcast.ActiveFlags);

            SynchronizeFlagsCollection(PreWarnings, preWarnings);
            SynchronizeFlagsCollection(Warnings, warnings);

            if (broadcast.Flashes is { Length: > 0 })
            {
                foreach (var flash in broadcast.Flashes)
                {
                    var mapElement = ConvertFlashToMapElement(flash, true);
                    MapElements.Add(mapElement);
                }

                // A broadcast's flashes are not assumed to be ordered, so the newest one is chosen
                // by timestamp.
                var latestFlash = broadcast.Flashes.OrderByDescending(f => f.DateTime).First();
                UpdateLastFlashInfo(latestFlash.DistanceMeters, latestFlash.DateTime);
            }

            // Only the raw sample is stored; the chart picks it up at the next chart tick.
            var eFieldPoint = new EFieldPoint(broadcast.CurrentSensorDateTime, broadcast.EFieldData);
            _rawEFieldBroadcasts.Add(eFieldPoint);
        });
    }

    private void UpdateLastFlashInfo(int distanceMeters, DateTimeOffset dateTime)
    {
        // Example: 12500 m is stored as 12.5 km.
        LastFlashDistanceKm = distanceMeters / 1000.0;
        LastFlashTime = dateTime.LocalDateTime;
    }

    private void SynchronizeFlagsCollection(ObservableCollection<ActiveFlags> current,
        IEnumerable<ActiveFlags> newFlags)
    {
        // The input is materialized once because it is enumerated twice below.
        var newFlagsList = newFlags.ToList();

        // Remove flags that are no longer active and not in new list
        var flagsToRemove = current.Where(flag => !newFlagsList.Contains(flag)).ToList();
        foreach (var flag in flagsToRemove)
        {
            current.Remove(flag);
        }

        foreach (var flag in newFlagsList)
        {
            if (current.Contains(flag))
                continue;
            
            current.Add(flag);
        }
    }

    private void OnColorUpdateTimerTick(object? sender, EventArgs e)
    {
        RecalculateAllColors();
        // The elapsed-time text depends on DateTime.Now, so it is re-raised every minute.
        OnPropertyChanged(nameof(LastFlashTimeDisplay));
        UpdateLastKnownStatus();
    }

    private void OnSensorAvailabilityChanged(object? sender, bool available)
    {
        Dispatcher.UIThread.Post(() =>
        {
            IsSensorAvailable = available;
            UpdateLastKnownStatus();
        });
    }

    private void UpdateLastKnownStatus()
    {
        // Looked up for the current SensorId. When no status exists, the alert level becomes null
        // and the last update time is left as it was.
        var lastKnown = _sensorSettingsService.GetLastKnownStatus(SensorId);
        LastKnownAlertLevel = lastKnown?.AlertLevel;

        if (lastKnown != null)
        {
            LastBroadcastUpdate = lastKnown.Value.Timestamp.LocalDateTime;
        }
    }

    private void OnChartUpdateTimerTick(object? sender, EventArgs e)
    {
        CalculateEFieldTrend();
        FilterDataByTimeframe();
    }

    private void UpdateChartUpdateTimerInterval()
    {
        var windowMinutes = GetWindowMinutesFromFilter(TimeframeFilter);
        // Integer division: a 120-minute window gives 4-minute chart updates.
        var intervalMinutes = Math.Max(1, windowMinutes / ChartUpdateTimeframeDivisor);
        _chartUpdateTimer.Interval = TimeSpan.FromMinutes(intervalMinutes);
    }

    private void CalculateEFieldTrend()
    {
        var now = DateTimeOffset.Now;
        var windowMinutes = GetWindowMinutesFromFilter(TimeframeFilter);
        var cutoffTime = now.AddMinutes(-windowMinutes);

        var samples = _rawEFieldBroadcasts.Select(p => (p.DateTime, p.Value)).ToList();
        // The helper receives the window and the current time; the resulting points replace
        // EFieldPoints completely.
        var trendPoints = EFieldTrendHelper.CalculateEFieldTrend(samples, windowMinutes, now);

        // Update the EFieldPoints collection
        EFieldPoints.Clear();
        foreach (var trendPoint in trendPoints)
        {
            EFieldPoints.Add(new EFieldPoint(trendPoint.DateTime, trendPoint.Value));
        }

        // Clean up old raw points (keep only those within the visible window plus a bit extra)
        var cleanupCutoff = cutoffTime.AddMinutes(-1);
        _rawEFieldBroadcasts.RemoveAll(b => b.DateTime < cleanupCutoff);
    }

    private void RecalculateAllColors()
    {
        foreach (var element in MapElements)
        {
            // Each color is recomputed from the flash's age, the active filter and the theme.
            var color = FlashColorHelper.GetColorForFlash(element.DateTime, TimeframeFilter, NewestFlashesDarkest);
            element.Color = color;
        }
    }

    /// <summary>
    /// Called on each chart tick after CalculateEFieldTrend, so the map and chart drop entries
    /// older than the current window.
    /// </summary>
    private void FilterDataByTimeframe()
    {
        var now = DateTimeOffset.Now;
        var windowMinutes = GetWindowMinutesFromFilter(TimeframeFilter);
        var cutoffTime = now.AddMinutes(-windowMinutes);

        // Remove flashes outside timeframe
        foreach (var element in MapElements.Where(e => e.DateTime < cutoffTime).ToList())
            MapElements.Remove(element);

        // Remove E-Field points outside timeframe
        foreach (var point in EFieldPoints.Where(p => p.DateTime < cutoffTime).ToList())
            EFieldPoints.Remove(point);
    }

    private MapElement ConvertFlashToMapElement(FlashData flash, bool animate)
    {
        var color = FlashColorHelper.GetColorForFlash(flash.DateTime, TimeframeFilter, NewestFlashesDarkest);
        var direction = flash.DirectionDegrees;
        // A direction up to 360 places a point, projected from the current MapCenter by distance
        // and bearing. Any larger value produces a MapCircle with the flash's distance as its
        // radius.
        if (direction <= 360)
        {
            // The position is fixed when the element is created; a later change of MapCenter does
            // not move flashes that are already on the map.
            return new MapPoint(GeoHelper.CalculateDestination(MapCenter, flash.DistanceMeters, direction), 3,
                color, flash.DateTime, flash.DistanceMeters, animate: animate);
        }

        return new MapCircle(flash.DistanceMeters, color, flash.DateTime, animate: animate);
    }

    /// <summary>
    /// An unknown filter value throws, and that exception reaches every caller, including
    /// LastFlashTimeDisplay and both timer handlers.
    /// </summary>
    private static int GetWindowMinutesFromFilter(TimeframeFilter filter)
    {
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

    /// <summary>
    /// Unlike the minutes lookup, an unknown value yields an empty string instead of throwing.
    /// </summary>
    private static string GetTimeframeShortText(TimeframeFilter filter)
    {
        return filter switch
        {
            TimeframeFilter.Last30Minutes => "30 min",
            TimeframeFilter.LastHour => "1h",
            TimeframeFilter.Last2Hours => "2h",
            TimeframeFilter.Last6Hours => "6h",
            TimeframeFilter.Last12Hours => "12h",
            TimeframeFilter.Last24Hours => "24h",
            _ => string.Empty
        };
    }
}
