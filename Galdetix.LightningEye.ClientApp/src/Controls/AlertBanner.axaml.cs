/*
 * Shows a sensor's alert state as a colored banner with pills for sensor id, last update time and
 * alert level. Callers set the styled properties. Class handlers registered in the static
 * constructor react to each change by restyling the banner, rewriting the time text or rewriting
 * the sensor id text. The named child controls are looked up only when the banner joins the visual
 * tree, so earlier changes do nothing. The attach handler then runs all three updates once. Colors
 * are read as Color resources from the application, keyed by state and the current theme variant.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using AppResources = Galdetix.LightningEye.ClientApp.Assets.Resources;
using Galdetix.LightningEye.Shared.Models.Sensor;
using Galdetix.LightningEye.SharedUI.Controls;
namespace Galdetix.LightningEye.ClientApp.Controls;
public partial class AlertBanner : UserControl
{
    public static readonly StyledProperty<AlertLevel> AlertLevelProperty =
        AvaloniaProperty.Register<AlertBanner, AlertLevel>(nameof(AlertLevel), default, false, Avalonia.Data.BindingMode.OneWay);
    public static readonly StyledProperty<bool> IsAvailableProperty =
        AvaloniaProperty.Register<AlertBanner, bool>(nameof(IsAvailable), true, false, Avalonia.Data.BindingMode.OneWay);
    /// <summary>
    /// The default is DateTime.Now captured once when the static fields initialize, so every banner
    /// without its own value shows that same time.
    /// </summary>
    public static readonly StyledProperty<DateTime> LastUpdateProperty =
        AvaloniaProperty.Register<AlertBanner, DateTime>(nameof(LastUpdate), DateTime.Now, false, Avalonia.Data.BindingMode.OneWay);
    public static readonly StyledProperty<string> SensorIdProperty =
        AvaloniaProperty.Register<AlertBanner, string>(nameof(SensorId), string.Empty, false, Avalonia.Data.BindingMode.OneWay);
    public static readonly StyledProperty<bool> IsInMaintenanceModeProperty =
        AvaloniaProperty.Register<AlertBanner, bool>(nameof(IsInMaintenanceMode), false, false, Avalonia.Data.BindingMode.OneWay);
    /// <summary>
    /// Null means no remembered level. An unavailable sensor with null here gets the plain
    /// unavailable styling.
    /// </summary>
    public static readonly StyledProperty<AlertLevel?> LastKnownAlertLevelProperty =
        AvaloniaProperty.Register<AlertBanner, AlertLevel?>(nameof(LastKnownAlertLevel), null, false, Avalonia.Data.BindingMode.OneWay);
    /// <summary>
    /// Child control references stay null until OnAttachedToVisualTree fills them.
    /// </summary>
    private Border? _mainBorder;
    private Border? _sensorPill;
    private Border? _lastUpdatePill;
    private Border? _alertLevelPill;
    private TextBlock? _sensorIdText;
    private TextBlock? _lastUpdateText;
    private TextBlock? _alertLevelText;
    private ColoredSvg? _alertLevelIcon;
    private ColoredSvg? _lastUpdateIcon;
    public AlertLevel AlertLevel
    {
        get { return GetValue(AlertLevelProperty); }
        set { SetValue(AlertLevelProperty, value); }
    }
    public bool IsAvailable
    {
        get { return GetValue(IsAvailableProperty); }
        set { SetValue(IsAvailableProperty, value); }
    }
    public DateTime LastUpdate
    {
        get { return GetValue(LastUpdateProperty); }
        set { SetValue(LastUpdateProperty, value); }
    }
    public string SensorId
    {
        get { return GetValue(SensorIdProperty); }
        set { SetValue(SensorIdProperty, value); }
    }
    public bool IsInMaintenanceMode
    {
        get { return GetValue(IsInMaintenanceModeProperty); }
        set { SetValue(IsInMaintenanceModeProperty, value); }
    }
    public AlertLevel? LastKnownAlertLevel
    {
        get { return GetValue(LastKnownAlertLevelProperty); }
        set { SetValue(LastKnownAlertLevelProperty, value); }
    }
    /// <summary>
    /// Example: IsAvailable false with LastKnownAlertLevel Warning gives true, so the banner keeps
    /// warning colors and marks the time as last known. IsAvailable true gives false whatever the
    /// stored level.
    /// </summary>
    private bool IsShowingLastKnown => !IsAvailable && LastKnownAlertLevel.HasValue;
    public AlertBanner()
    {
        InitializeComponent();
        // The named parts are resolved on attach, not here.
        AttachedToVisualTree += OnAttachedToVisualTree;
    }
    static AlertBanner()
    {
        // These four properties all feed into which style is picked, so they share one handler.
        // That handler also refreshes the time text, because its prefix depends on IsAvailable and
        // LastKnownAlertLevel.
        AlertLevelProperty.Changed.AddClassHandler<AlertBanner>((x, _) => x.UpdateColors());
        IsAvailableProperty.Changed.AddClassHandler<AlertBanner>((x, _) => x.UpdateColors());
        IsInMaintenanceModeProperty.Changed.AddClassHandler<AlertBanner>((x, _) => x.UpdateColors());
        LastKnownAlertLevelProperty.Changed.AddClassHandler<AlertBanner>((x, _) => x.UpdateColors());
        LastUpdateProperty.Changed.AddClassHandler<AlertBanner>((x, _) => x.UpdateLastUpdateText());
        SensorIdProperty.Changed.AddClassHandler<AlertBanner>((x, _) => x.UpdateSensorIdText());
    }
    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        _mainBorder = this.FindControl<Border>("MainBorder");
        _sensorPill = this.FindControl<Border>("SensorPill");
        _lastUpdatePill = this.FindControl<Border>("LastUpdatePill");
        _alertLevelPill = this.FindControl<Border>("AlertLevelPill");
        _sensorIdText = this.FindControl<TextBlock>("SensorIdText");
        _lastUpdateText = this.FindControl<TextBlock>("LastUpdateText");
        _alertLevelText = this.FindControl<TextBlock>("AlertLevelText");
        _alertLevelIcon = this.FindControl<ColoredSvg>("AlertLevelIcon");
        _lastUpdateIcon = this.FindControl<ColoredSvg>("LastUpdateIcon");
        UpdateColors();
        UpdateLastUpdateText();
        UpdateSensorIdText();
    }
    private void UpdateColors()
    {
        // Before attach these are null and the method returns without changes. The guard-free
        // updates still run later from the attach handler.
        if (_mainBorder == null || _sensorPill == null || _lastUpdatePill == null || _alertLevelPill == null || _alertLevelText == null)
        {
            return;
        }
        string bgKey;
        string tagKey;
        string borderKey;
        string iconName;
        // A remembered level outranks unavailability. Maintenance is only checked when the sensor
        // is available. Example: unavailable, in maintenance, no last known level gives the
        // Unavailable style, not the maintenance one.
        if (IsShowingLastKnown)
        {
            _lastUpdatePill.IsVisible = true;
            (bgKey, tagKey, borderKey, iconName, _alertLevelText.Text) = GetAlertLevelStyle(LastKnownAlertLevel!.Value);
        }
        else if (!IsAvailable)
        {
            // With no live or remembered level there is no meaningful time, so that pill is
            // hidden.
            _lastUpdatePill.IsVisible = false;
            bgKey = "UnavailableBg";
            tagKey = "UnavailableTag";
            borderKey = "UnavailableBorder";
            iconName = "Unavailable";
            if (_alertLevelText != null)
            {
                _alertLevelText.Text = AppResources.AlertLevel_Unavailable;
            }
        }
        else
        {
            _lastUpdatePill.IsVisible = true;
            if (IsInMaintenanceMode)
            {
                // Maintenance reuses the unavailable colors and differs only by the Settings icon
                // and its text.
                bgKey = "UnavailableBg";
                tagKey = "UnavailableTag";
                borderKey = "UnavailableBorder";
                iconName = "Settings";
                if (_alertLevelText != null)
                {
                    _alertLevelText.Text = AppResources.AlertLevel_Maintenance;
                }
            }
            else
            {
                (bgKey, tagKey, borderKey, iconName, _alertLevelText.Text) = GetAlertLevelStyle(AlertLevel);
            }
        }
        // The LastUpdate handler fires only when the time itself changes. This call keeps the
        // Live/Last known prefix in step with availability changes.
        UpdateLastUpdateText();
        if (_alertLevelIcon != null)
        {
            // The icon name from the chosen branch must match an SVG file name under the shared
            // icons folder.
            _alertLevelIcon.Path = $"avares://SharedUI/Assets/Icons/{iconName}.svg";
        }
        // If a key is missing or its resource is not a Color, that brush keeps its previous value
        // instead of being cleared.
        if (Application.Current?.Resources.TryGetResource(bgKey, ActualThemeVariant, out object? bgResource) == true && bgResource is Avalonia.Media.Color bgColor)
        {
            _mainBorder.Background = new Avalonia.Media.SolidColorBrush(bgColor);
        }
        if (Application.Current?.Resources.TryGetResource(tagKey, ActualThemeVariant, out object? tagResource) == true && tagResource is Avalonia.Media.Color tagColor)
        {
            // One brush instance is shared by all three pills, so they always get the same tag
            // color.
            Avalonia.Media.SolidColorBrush tagBrush = new(tagColor);
            _sensorPill.Background = tagBrush;
            _lastUpdatePill.Background = tagBrush;
            _alertLevelPill.Background = tagBrush;
        }
        if (Application.Current?.Resources.TryGetResource(borderKey, ActualThemeVariant, out object? borderResource) == true && borderResource is Avalonia.Media.Color borderColor)
        {
            _mainBorder.BorderBrush = new Avalonia.Media.SolidColorBrush(borderColor);
        }
    }
    /// <summary>
    /// Alert, Warning and Caution get their own keys and icon. Any other value, including the enum
    /// default, falls into the Clear style.
    /// </summary>
    private static (string BgKey, string TagKey, string BorderKey, string IconName, string Text) GetAlertLevelStyle(AlertLevel level) =>
        level switch
        {
            AlertLevel.Alert => ("AlertBg", "AlertTag", "AlertBorder", "Alert", AppResources.AlertLevel_Alert),
            AlertLevel.Warning => ("WarningBg", "WarningTag", "WarningBorder", "Warning", AppResources.AlertLevel_Warning),
            AlertLevel.Caution => ("CautionBg", "CautionTag", "CautionBorder", "Caution", AppResources.AlertLevel_Caution),
            _ => ("ClearBg", "ClearTag", "ClearBorder", "Clear", AppResources.AlertLevel_Clear)
        };
    private void UpdateLastUpdateText()
    {
        if (_lastUpdateText != null)
        {
            bool lastKnown = IsShowingLastKnown;
            // H:mm uses a 24-hour clock with no leading zero on the hour. For example 9:07 in the
            // evening renders as "21:07", and 9:07 in the morning as "9:07".
            _lastUpdateText.Text = $"{(lastKnown ? AppResources.AlertBanner_LastKnown : AppResources.AlertBanner_NowLive)} - {LastUpdate:H:mm}";
            if (_lastUpdateIcon != null)
            {
                // Any last-known display uses the Unavailable icon, even though the alert pill
                // shows the remembered level.
                _lastUpdateIcon.Path = lastKnown
                    ? "avares://SharedUI/Assets/Icons/Unavailable.svg"
                    : "avares://SharedUI/Assets/Icons/Live.svg";
            }
        }
    }
    private void UpdateSensorIdText()
    {
        if (_sensorIdText != null)
        {
            // A null or empty id falls back to the generic sensor label.
            _sensorIdText.Text = string.IsNullOrEmpty(SensorId) ? AppResources.Common_Sensor : SensorId;
        }
    }
}
