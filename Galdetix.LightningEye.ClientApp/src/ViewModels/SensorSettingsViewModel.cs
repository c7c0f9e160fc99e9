/*
 * Backs the sensor settings page. It loads settings into bindable properties, tracks unsaved edits
 * against a baseline snapshot, and runs sensor commands such as saving, site correction, module
 * activation, operational modes, factory restore, diagnostics and command-file loading.
 * OnInitialized performs the first load and then subscribes to config updates and MQTT broadcasts.
 * GetSettigs refills every field and rebuilds the module and mode lists. Any property change other
 * than HasChanges runs CheckForChanges, which compares six fields with _originalSettings within
 * tolerances. Commands go through the base ExecuteSaveOperationAsync and react to its
 * ConfigChangeState result by moving the baseline, reloading, or navigating to the map.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Galdetix.LightningEye.ClientApp.Enums;
using Galdetix.LightningEye.ClientApp.Helpers;
using Galdetix.LightningEye.ClientApp.Models;
using Galdetix.LightningEye.ClientApp.Services;
using Galdetix.LightningEye.SharedUI.Enums;
using Resources = Galdetix.LightningEye.ClientApp.Assets.Resources;
using UXDivers.Navigation;
using UXDivers.Navigation.Avalonia.Helpers;
using Galdetix.LightningEye.Shared.Models.Sensor;
using Galdetix.LightningEye.SharedUI.Services;
using Galdetix.LightningEye.SharedUI.ViewModels;

namespace Galdetix.LightningEye.ClientApp.ViewModels;

public partial class SensorSettingsViewModel : BaseSettingsViewModel, IActivatable, IInitializable, ISensorSettingsSource
{
    private readonly IAppNavigationService _navigationService;
    private readonly IUnsavedChangesGuardService _guardService;
    private readonly IMqttClientService _mqttClientService;
    /// <summary>
    /// Baseline that CheckForChanges compares the current fields against. While it is null,
    /// HasChanges is forced to false.
    /// </summary>
    private SensorSettingsData? _originalSettings;
    /// <summary>
    /// True only during OnInitialized, so the many property sets made while loading do not each run
    /// CheckForChanges.
    /// </summary>
    private bool _isInitializing;
    /// <summary>
    /// Read by GetProgressMessage to show the diagnostic progress text instead of the base message.
    /// </summary>
    private bool _isDiagnosticRunning;

    [ObservableProperty]
    private double latitude;

    [ObservableProperty]
    private double longitude;

    /// <summary>
    /// A null value is saved as the current time by SensorSettingsData.FromViewModel.
    /// CheckForChanges ignores this field, so broadcast updates never mark the page as changed.
    /// </summary>
    [ObservableProperty]
    private DateTimeOffset? sensorDateTime;

    [ObservableProperty]
    private double actualDistance;

    [ObservableProperty]
    private double reportedDistance;

    [ObservableProperty]
    private double siteCorrectionFactor;

    [ObservableProperty]
    private int directionFinderOffset;

    [ObservableProperty]
    private bool isDirectionFinderConnected;

    [ObservableProperty]
    private string licenseKey = string.Empty;

    /// <summary>
    /// Rebuilt by GetSettigs from the sensor's module list, plus an extra entry when a direction
    /// finder is connected.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ActiveModule> activeModules = [];

    [ObservableProperty]
    private ObservableCollection<OperationalMode> operationalModes = [];

    /// <summary>
    /// Null when nothing is chosen or when the previous choice is no longer offered.
    /// StartOperationalMode treats null as Invalid and does nothing.
    /// </summary>
    [ObservableProperty]
    private OperationalMode? selectedOperationalMode;

    public SensorSettingsViewModel(
        IAppNavigationService navigationService,
        ISensorSettingsService sensorSettingsService,
        IDialogService dialogService,
        IUnsavedChangesGuardService guardService,
        IMqttClientService mqttClientService)
        : base(sensorSettingsService, dialogService)
    {
        _navigationService = navigationService;
        _guardService = guardService;
        _mqttClientService = mqttClientService;

        // The display properties are computed, so a change to the underlying distance is relayed
        // as a change notification for its display counterpart.
        WatchProperties(() => OnPropertyChanged(nameof(ActualDistanceDisplay)), nameof(ActualDistance));
        WatchProperties(() => OnPropertyChanged(nameof(ReportedDistanceDisplay)), nameof(ReportedDistance));
    }

    /// <summary>
    /// Shows a dash when the MQTT client has no current sensor id.
    /// </summary>
    public string SensorDisplayName => $"Sensor {_mqttClientService.CurrentSensorId ?? "—"}";

    public void OnInitialized(INavigationParameters parameters)
    {
        _isInitializing = true;

        // The warning dialog is not awaited, so loading continues while it is shown.
        if (!_sensorSettingsService.IsSensorAvailable)
            _ = ShowSensorUnavailableWarningAsync();

        GetSettigs();
        // Handlers are attached only after the first load, so an update arriving during it cannot
        // start a second reload.
        _sensorSettingsService.ConfigUpdated += ConfigUpdated;
        _mqttClientService.BroadcastReceived += BroadcastReceived;

        _guardService.Register(this);
        _isInitializing = false;
        // Reset after loading because property sets made during initialisation must not leave the
        // page marked as changed.
        HasChanges = false;
    }

    private async Task ShowSensorUnavailableWarningAsync()
    {
        await _dialogService.ShowDialogWithResult<ConfirmationViewModel>(
            new ConfirmationViewModel.Params(
                Resources.Dialog_SensorUnavailable_Title,
                Resources.Dialog_SensorUnavailable_Message,
                ConfirmationDialogType.Warning,
                true));
    }

    private void BroadcastReceived(object? sender, Broadcast e)
    {
        // Posted to the UI thread so the bound property is set there, whatever thread raises the
        // broadcast.
        Dispatcher.UIThread.Post(() => SensorDateTime = e.CurrentSensorDateTime);
    }

    private void ConfigUpdated(object? sender, EventArgs e)
    {
        // Pending user edits win: an incoming config update is ignored rather than overwriting
        // them.
        if (HasChanges) return;

        GetSettigs();
    }

    private void GetSettigs()
    {
        var settings = _sensorSettingsService.GetSensorSettings();
        // Set first so that, when this runs outside initialisation, each property set below is
        // compared with the freshly loaded values rather than a stale baseline.
        _originalSettings = settings;

        Latitude = settings.Latitude;
        Longitude = settings.Longitude;
        SensorDateTime = settings.SensorDateTime;
        ActualDistance = settings.ActualDistance;
        ReportedDistance = settings.ReportedDistance;
        SiteCorrectionFactor = settings.SiteCorrectionFactor;
        DirectionFinderOffset = settings.DirectionFinderOffset;
        IsDirectionFinderConnected = settings.IsDirectionFinderConnected;

        ActiveModules.Clear();
        foreach (var module in settings.ActiveModules)
        {
            // Invalid entries are dropped, so they never show as module rows.
            if (module == ModulesEnum.Invalid)
                continue;

            ActiveModules.Add(new ActiveModule
            {
                ModuleNumber = (int)module,
                ModuleName = ActiveModule.GetModuleName(module),
                IsActive = true
            });
        }

        if (IsDirectionFinderConnected)
        {
            // The direction finder is not a ModulesEnum value, so it is marked with ModuleNumber
            // -1.
            ActiveModules.Add(new ActiveModule
            {
                ModuleNumber = -1,
                ModuleName = Resources.Module_DirectionFinder,
                IsActive = true
            });
        }

        // The Operational mode is offered only when the transmit sensor module is active; every
        // other mode is always listed.
        var hasTransmitSensor = Array.IndexOf(settings.ActiveModules, ModulesEnum.TransmitSensor) >= 0;
        OperationalModes.Clear();
        foreach (var mode in Enum.GetValues<OperationalMode>())
        {
            if (mode != OperationalMode.Operational || hasTransmitSensor)
                OperationalModes.Add(mode);
        }

        // Clears a selection that the rebuilt list no longer contains, for example Operational
        // after the transmit sensor disappears.
        if (SelectedOperationalMode is { } selected && !OperationalModes.Contains(selected))
            SelectedOperationalMode = null;

        // The baseline is retaken from the view model itself, so a null date or mode is captured
        // with the same defaults that Save would send.
        _originalSettings = SensorSettingsData.FromViewModel(this);
    }

    public double ActualDistanceDisplay
    {
        get => UnitsHelper.ToDisplay(ActualDistance);
        // The display value is converted back to base units and stored. Setting ActualDistance
        // then raises this property's notification through the watch registered in the
        // constructor.
        set => ActualDistance = UnitsHelper.FromDisplay(value);
    }

    public double ReportedDistanceDisplay
    {
        get => UnitsHelper.ToDisplay(ReportedDistance);
        set => ReportedDistance = UnitsHelper.FromDisplay(value);
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        // HasChanges is excluded because CheckForChanges sets it, and handling its notification
        // here would run the check again.
        if (!_isInitializing && e.PropertyName != nameof(HasChanges))
            CheckForChanges();
    }

    private void CheckForChanges()
    {
        if (_originalSettings == null)
        {
            HasChanges = false;
            return;
        }

        // Differences within tolerance are ignored. For example, an ActualDistance of 10.005
        // against a baseline of 10.0 differs by 0.005, which is not over 0.01, so no change is
        // reported. The date and operational mode are not compared.
        HasChanges = Math.Abs(ActualDistance - _originalSettings.ActualDistance) > 0.01 ||
                     Math.Abs(ReportedDistance - _originalSettings.ReportedDistance) > 0.01 ||
                     Math.Abs(SiteCorrectionFactor - _originalSettings.SiteCorrectionFactor) > 0.0001 ||
                     DirectionFinderOffset != _originalSettings.DirectionFinderOffset ||
                     Math.Abs(Latitude - _originalSettings.Latitude) > 0.000001 ||
                     Math.Abs(Longitude - _originalSettings.Longitude) > 0.000001;
    }

    [RelayCommand]
    private async Task Save()
    {
        // Captured before the await, so the snapshot that becomes the baseline is exactly what was
        // sent.
        var data = SensorSettingsData.FromViewModel(this);

        var result = await ExecuteSaveOperationAsync(
            async () => await _sensorSettingsService.SaveSensorSettingsAsync(data), showCommandsResultDialog: true);

        if (result is ConfigChangeState.Completed or ConfigChangeState.CompletedWithErrors)
        {
            // Once the new baseline is set, HasChanges clears unless the user edited fields while
            // the save was running.
            _originalSettings = data;
            CheckForChanges();
        }
    }

    [RelayCommand]
    private async Task CalculateSiteCorrectionFactor()
    {
        // Both distances must be positive. Otherwise the command is not sent.
        if (ActualDistance <= 0 || ReportedDistance <= 0)
            return;

        var result = await ExecuteSaveOperationAsync(
            async () => await _sensorSettingsService.CalculateSiteCorrectionFactorAsync(ActualDistance, ReportedDistance),
            timeout: TimeSpan.FromSeconds(30),
            showCommandsResultDialog: false);

        // Either outcome reloads the settings, which brings the sensor's factor into the page and
        // resets the baseline.
        if (result is ConfigChangeState.Completed or ConfigChangeState.CompletedWithErrors)
        {
            _originalSettings = null;
            GetSettigs();
        }
        else
        {
            _originalSettings = null;
            GetSettigs();
        }
    }

    [RelayCommand]
    private async Task StartSiteCharacterisation()
    {
        await ExecuteSaveOperationAsync(
            async () => await _sensorSettingsService.StartSiteCharacterisationAsync(),
            timeout: TimeSpan.FromSeconds(120),
            showCommandsResultDialog: false);
    }

    [RelayCommand]
    private async Task Cancel()
    {
        // The prompt is shown only when there are unsaved edits. Without edits the page navigates
        // straight to the map.
        if (HasChanges)
        {
            var confirmed = await _dialogService.ShowDialogWithResult<ConfirmationViewModel>(
                new ConfirmationViewModel.Params(
                    Resources.Dialog_UnsavedChanges_Title,
                    Resources.Dialog_UnsavedChanges_SubTitle));

            // Any result other than true, including a closed dialog, keeps the user on the page.
            if (confirmed is not bool bVal || !bVal)
                return;

            // The guard is cleared only after the user has chosen to discard the edits, before
            // navigating away.
            ServiceLocator.Services.GetRequiredService<IUnsavedChangesGuardService>().Clear();
        }

        await _navigationService.NavigateAbsoluteAsync<MapViewModel>("MainRegion");
    }

    [RelayCommand]
    private async Task ActivateModule()
    {
        // A blank or whitespace-only key is not sent.
        if (string.IsNullOrWhiteSpace(LicenseKey))
            return;

        var result = await ExecuteSaveOperationAsync(
            async () => await _sensorSettingsService.ActivateModuleAsync(LicenseKey),
            timeout: TimeSpan.FromSeconds(30),
            showCommandsResultDialog: false);

        // The key is cleared only on success, so a failed key stays in the field for correction.
        if (result is ConfigChangeState.Completed or ConfigChangeState.CompletedWithErrors)
            LicenseKey = string.Empty;
    }

    [RelayCommand]
    private async Task StartOperationalMode()
    {
        // Only FSG and MaintenanceMode send a command. Operational or no selection yields Invalid,
        // so there is no navigation.
        var result = SelectedOperationalMode switch
        {
            OperationalMode.FSG =>
                await ExecuteSaveOperationAsync(() => _sensorSettingsService.StartFlashSignalGeneratorAsync(), showCommandsResultDialog: false),

            OperationalMode.MaintenanceMode =>
                await ExecuteSaveOperationAsync(() => _sensorSettingsService.PauseBtdAsync(), showCommandsResultDialog: false),

            _ => ConfigChangeState.Invalid,
        };

        if (result is ConfigChangeState.Completed or ConfigChangeState.CompletedWithErrors)
            await _navigationService.NavigateAbsoluteAsync<MapViewModel>("MainRegion");
    }

    [RelayCommand]
    private async Task RestoreSettings()
    {
        var confirmed = await _dialogService.ShowDialogWithResult<ConfirmationViewModel>(
            new ConfirmationViewModel.Params(
                Resources.Dialog_RestoreDefault_Title,
                Resources.Dialog_RestoreDefault_SubTitle,
                ConfirmationDialogType.Warning));

        // Factory restore runs only when the warning dialog returns true.
        if (confirmed is not bool bConfirmed || !bConfirmed)
            return;

        await ExecuteSaveOperationAsync(
            () => _sensorSettingsService.RestoreFactorySettingsAsync(),
            timeout: TimeSpan.FromSeconds(30),
            showCommandsResultDialog: false);
    }

    [RelayCommand]
    private async Task GetDiagnosticFile()
    {
        // Taken before the download starts, so the file name and the header carry the start time.
        var timestamp = DateTime.Now;
        SensorCommand[]? commands = null;

        // The finally block resets the flag even if the operation throws, so later progress
        // messages are not stuck on the diagnostic text.
        _isDiagnosticRunning = true;
        try
        {
            // commands is assigned inside the lambda and stays null if the service call does not
            // finish. Completed maps to a success dialog, CompletedWithErrors to a warning, and
            // anything else to an error.
            await ExecuteSaveOperationAsync(
                async () => commands = await _sensorSettingsService.GetDiagnosticFileAsync(),
                timeout: TimeSpan.FromMinutes(5),
                title: Resources.Diagnostic_Title,
                initialMessage: Resources.Diagnostic_InitialMessage,
                getConfirmationParams: state => state switch
                {
                    ConfigChangeState.Completed => (Resources.Diagnostic_Title, Resources.Diagnostic_Success, ConfirmationDialogType.Success),
                    ConfigChangeState.CompletedWithErrors => (Resources.Diagnostic_Title, Resources.Diagnostic_CompletedWithWarnings, ConfirmationDialogType.Warning),
                    _ => (Resources.Diagnostic_Title, Resources.Diagnostic_Failed, ConfirmationDialogType.Error),
                },
                showCommandsResultDialog: false);
        }
        finally
        {
            _isDiagnosticRunning = false;
        }

        // The save dialog appears only when at least one command came back.
        if (commands is { Length: > 0 })
            await SaveDiagnosticFileAsync(commands, timestamp);
    }

    [RelayCommand]
    private async Task LoadParameter()
    {
        var filePath = await FilePickerHelper.PickCommandFileAsync();

        // An empty or null path means the picker was dismissed.
        if (string.IsNullOrEmpty(filePath))
            return;

        var result = await ExecuteSaveOperationAsync(
            async () => await _sensorSettingsService.ExecuteCommandsFromFileAsync(filePath),
            timeout: TimeSpan.FromMinutes(5), showCommandsResultDialog: true);

        // Reloads after success because the file's commands may have changed the sensor settings.
        if (result is ConfigChangeState.Completed or ConfigChangeState.CompletedWithErrors)
            GetSettigs();
    }

    /// <summary>
    /// While a diagnostic download runs, every progress update shows the same fixed text instead of
    /// the update-specific base message.
    /// </summary>
    protected override string GetProgressMessage(ConfigChangeUpdate update) =>
        _isDiagnosticRunning
            ? Resources.Diagnostic_Progress
            : base.GetProgressMessage(update);

    private async Task SaveDiagnosticFileAsync(SensorCommand[] commands, DateTime timestamp)
    {
        // The suggested name follows the pattern Diagnostic-yyyyMMdd-HHmmss.txt. A null result
        // means the user cancelled, and nothing is written.
        var storageFile = await FilePickerHelper.PickSaveFileAsync(
            $"Diagnostic-{timestamp:yyyyMMdd-HHmmss}.txt",
            Resources.General_SaveDiagnosticFile);
        if (storageFile is null)
            return;

        await using var stream = await storageFile.OpenWriteAsync();
        // Both are async-disposed in reverse order, so the writer flushes into the stream before
        // the stream closes.
        await using var writer = new StreamWriter(stream);

        await writer.WriteLineAsync($"Diagnostic Download :,{DateTimeHelper.FormatDate(timestamp)},{DateTimeHelper.FormatTimeWithSeconds(timestamp)}");

        foreach (var command in commands)
        {
            // Commands without a response or raw data are left out of the file. Each remaining
            // command is written as its command text, an arrow, and the raw response.
            if (command.Response?.RawData is { } rawData)
                await writer.WriteLineAsync($"{command.Command}->{rawData}");
        }

        // A single # line ends the file after the command lines.
        await writer.WriteLineAsync("#");
    }
}
