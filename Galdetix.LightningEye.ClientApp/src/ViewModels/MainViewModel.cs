/*
 * The main shell view model tracks the signed-in user's admin role, the highlighted menu item, the
 * sensor list and the notification badge count. It also exposes relay commands that switch the
 * main region between pages, open dialogs, export data and log out. The constructor wires handlers
 * to events from the MQTT, notifications, sensor settings, authentication and navigation services,
 * and several of those handlers post their work to Dispatcher.UIThread. OnInitialized starts
 * RunStartup without awaiting it. RunStartup loads notifications, connects to MQTT if needed and
 * may show a one-time warning that the module is inactive. Both logout and session expiry reset
 * the API base URL service and then return to the login page in the shell region.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galdetix.LightningEye.ClientApp.Assets;
using Galdetix.LightningEye.ClientApp.Enums;
using Galdetix.LightningEye.ClientApp.Helpers;
using Galdetix.LightningEye.ClientApp.Models;
using Galdetix.LightningEye.ClientApp.Services;
using Galdetix.LightningEye.SharedUI.Enums;
using Galdetix.LightningEye.SharedUI.ViewModels;
using UXDivers.Navigation;
using Avalonia.Platform.Storage;

namespace Galdetix.LightningEye.ClientApp.ViewModels;

public partial class MainViewModel : ViewModelBase, IInitializable
{
    private readonly IMqttClientService _mqttClientService;
    private readonly IAuthenticationService _authenticationService;
    private readonly IAppNavigationService _navigationService;
    private readonly INavigationService _rawNavigationService;
    private readonly Galdetix.LightningEye.SharedUI.Services.IDialogService _dialogService;
    private readonly IUnsavedChangesGuardService _unsavedChangesGuardService;
    private readonly IFlashService _flashService;
    private readonly INotificationsService _notificationsService;
    private readonly ISensorSettingsService _sensorSettingsService;
    private readonly IApiBaseUrlService _apiBaseUrlService;
    /// <summary>
    /// Set as soon as the inactive-module warning is shown or scheduled. RunStartup and
    /// OnSensorConfigUpdated both check it, so the warning appears at most once for each instance.
    /// </summary>
    private bool _hasShownLightningEyeInactiveWarning;

    public MainViewModel(
        IMqttClientService mqttClientService,
        IAuthenticationService authenticationService,
        IAppNavigationService navigationService,
        INavigationService rawNavigationService,
        Galdetix.LightningEye.SharedUI.Services.IDialogService dialogService,
        IUnsavedChangesGuardService unsavedChangesGuardService,
        IFlashService flashService,
        INotificationsService notificationsService,
        ISensorSettingsService sensorSettingsService,
        IApiBaseUrlService apiBaseUrlService)
    {
        _mqttClientService = mqttClientService;
        _authenticationService = authenticationService;
        _navigationService = navigationService;
        _rawNavigationService = rawNavigationService;
        _dialogService = dialogService;
        _unsavedChangesGuardService = unsavedChangesGuardService;
        _flashService = flashService;
        _notificationsService = notificationsService;
        _sensorSettingsService = sensorSettingsService;
        _apiBaseUrlService = apiBaseUrlService;

        var user = authenticationService.GetAppUser();
        // A null user makes the comparison with true fail, so IsAdmin is false unless a user
        // exists and has the "ADMIN" role.
        isAdmin = user?.Roles.Contains("ADMIN") == true;

        // Assigns the backing field directly, so no PropertyChanged is raised during construction.
        currentNavItem = NavItem.Home;

        // Subscribe to notifications changes to update badge
        _notificationsService.NotificationsChanged += NotificationsChanged;

        // Keeps the highlighted menu item in sync with any navigation made through this service,
        // including navigations not started by these commands.
        _navigationService.Navigated += (_, navItem) =>
        {
            CurrentNavItem = navItem;
        };

        _sensorSettingsService.ConfigUpdated += OnSensorConfigUpdated;
        _authenticationService.SessionExpired += OnSessionExpired;

        // Sensors must exist before RefreshSensorList clears and refills it at the end of the
        // constructor.
        sensors = [];

        _mqttClientService.SensorIdsChanged += OnSensorIdsChanged;
        RefreshSensorList();
    }

    [ObservableProperty]
    private bool isAdmin;

    [ObservableProperty]
    private NavItem currentNavItem;

    [ObservableProperty]
    private ObservableCollection<SensorNavItem> sensors;

    [ObservableProperty]
    private int notificationsCount;

    public void OnInitialized(INavigationParameters parameters)
    {
        // The task is discarded, so an exception thrown during startup is not observed by this
        // method.
        _ = RunStartup();
    }

    // Exposes the app version in a clean X.Y.Z format
    public string AppVersion
    {
        get
        {
            // Falls back to "1.0.0" when the attribute is absent. A value like "2.3.1+abc" becomes
            // "2.3.1", and a value that is empty before the '+' also yields "1.0.0".
            var informationalVersion = typeof(MainViewModel).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
                .InformationalVersion ?? "1.0.0";

            // Trim commit hash or any suffix after '+' for a clean display
            var clean = informationalVersion.Split('+')[0].Trim();
            return string.IsNullOrEmpty(clean) ? "1.0.0" : clean;
        }
    }

    public async Task RunStartup()
    {
        await _notificationsService.LoadNotificationsAsync();
        NotificationsCount = _notificationsService.CurrentNotifications.Count;

        // The null-forgiving user lookup in ConnectToMqttAsync runs only when MQTT is not already
        // connected.
        if (_mqttClientService.ConnectionState != MqttConnectionState.Connected)
            await ConnectToMqttAsync();

        // Check if module is inactive on first menu show
        if (!_hasShownLightningEyeInactiveWarning &&
            _sensorSettingsService.HasSettings &&
            !_sensorSettingsService.IsLightningEyeModuleActive)
        {
            _hasShownLightningEyeInactiveWarning = true;
            await ShowLightningEyeInactiveWarningAsync();
        }
    }

    /// <summary>
    /// The flag is set before the dialog is posted, so a second config update arriving before the
    /// UI thread runs the post does not queue another warning.
    /// </summary>
    private void OnSensorConfigUpdated(object? sender, EventArgs e)
    {
        if (_hasShownLightningEyeInactiveWarning)
            return;

        if (!_sensorSettingsService.HasSettings || _sensorSettingsService.IsLightningEyeModuleActive)
            return;

        _hasShownLightningEyeInactiveWarning = true;

        Dispatcher.UIThread.Post(() => _ = ShowLightningEyeInactiveWarningAsync());
    }

    private void OnSessionExpired(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() => _ = ShowSessionExpiredAndNavigateToLoginAsync());
    }

    private async Task ShowSessionExpiredAndNavigateToLoginAsync()
    {
        // Waits for the user to acknowledge the dialog and ignores the result. The session is
        // always torn down afterwards.
        await _dialogService.ShowDialogWithResult<ConfirmationViewModel>(new ConfirmationViewModel.Params(
            Resources.Dialog_SessionExpired_Title,
            Resources.Dialog_SessionExpired_SubTitle,
            ConfirmationDialogType.Error,
            true));

        _apiBaseUrlService.PrepareForLogout();
        // Navigating in ShellRegion replaces the whole shell, this view included, with the login
        // page.
        await _rawNavigationService.NavigateAbsoluteAsync<LoginViewModel>("ShellRegion");
    }

    private async Task ShowLightningEyeInactiveWarningAsync()
    {
        var result = await _dialogService.ShowDialogWithResult<ConfirmationViewModel>(
            new ConfirmationViewModel.Params(
                Resources.Dialog_LightningEyeInactive_Title,
                Resources.Dialog_LightningEyeInactive_SubTitle,
                ConfirmationDialogType.Error,
                false,
                Resources.Dialog_LightningEyeInactive_GoToSettings));

        // Only a boxed true navigates to sensor settings. A null or false result leaves the user
        // where they are.
        if (result is bool and true)
            await _navigationService.NavigateAbsoluteAsync<SensorSettingsViewModel>("MainRegion");
    }

    private void NotificationsChanged(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            NotificationsCount = _notificationsService.CurrentNotifications.Count;
        });
    }

    private void OnSensorIdsChanged(object? sender, EventArgs e) => RefreshSensorList();

    /// <summary>
    /// Rebuilds the collection from scratch with Clear and then one Add per id, instead of merging.
    /// An empty id list leaves Sensors empty.
    /// </summary>
    private void RefreshSensorList()
    {
        var ids = _mqttClientService.SensorIds;
        Sensors.Clear();
        foreach (var id in ids)
            Sensors.Add(new SensorNavItem(id));
    }

    private async Task ConnectToMqttAsync()
    {
        // Assumes a signed-in user. A null user here would throw before any connection attempt.
        await _mqttClientService.ConnectAndSubscribeDiscoveryAsync(
            _authenticationService.GetAppUser()!.Username);
    }

    private void SetCurrentSensorIfNeeded(string? sensorId)
    {
        // A null or empty id keeps the current sensor, so a command sent without a parameter acts
        // on the sensor already selected.
        if (!string.IsNullOrEmpty(sensorId))
            _mqttClientService.SetCurrentSensorId(sensorId);
    }

    [RelayCommand]
    private async Task GoToHome(string? sensorId)
    {
        SetCurrentSensorIfNeeded(sensorId);
        // The guard decides whether leaving the current page is allowed. When it returns false,
        // the main region stays unchanged.
        if (await _unsavedChangesGuardService.CanNavigateAsync())
            await _navigationService.NavigateAbsoluteAsync<MapViewModel>("MainRegion");
    }

    [RelayCommand]
    private async Task GoToLightningSettings(string? sensorId)
    {
        SetCurrentSensorIfNeeded(sensorId);
        if (await _unsavedChangesGuardService.CanNavigateAsync())
            await _navigationService.NavigateAbsoluteAsync<LightningSettingsViewModel>("MainRegion");
    }

    [RelayCommand]
    private async Task GoToSensorSettings(string? sensorId)
    {
        SetCurrentSensorIfNeeded(sensorId);
        if (await _unsavedChangesGuardService.CanNavigateAsync())
            await _navigationService.NavigateAbsoluteAsync<SensorSettingsViewModel>("MainRegion");
    }

    [RelayCommand]
    private async Task GoToAccessSettings(string? sensorId)
    {
        SetCurrentSensorIfNeeded(sensorId);
        if (await _unsavedChangesGuardService.CanNavigateAsync())
            await _navigationService.NavigateAbsoluteAsync<AccessSettingsViewModel>("MainRegion");
    }

    [RelayCommand]
    private async Task GoToUserSettings(string? sensorId)
    {
        SetCurrentSensorIfNeeded(sensorId);
        if (await _unsavedChangesGuardService.CanNavigateAsync())
            await _navigationService.NavigateAbsoluteAsync<UserSettingsViewModel>("MainRegion");
    }

    [RelayCommand]
    private async Task ShowNotifications(string? sensorId)
    {
        SetCurrentSensorIfNeeded(sensorId);
        // Opens the notifications dialog without the unsaved-changes check the page commands use.
        await _dialogService.ShowDialog<NotificationsViewModel>(Galdetix.LightningEye.SharedUI.Enums.DialogType.MainWindow);
    }

    [RelayCommand]
    private async Task ExportData(string? sensorId)
    {
        SetCurrentSensorIfNeeded(sensorId);
        // Falls back to sensor "01" when no sensor has been selected.
        var effectiveSensorId = _mqttClientService.CurrentSensorId ?? "01";
        // The dialog result is cast with as, so a cancelled dialog or a result of another type
        // becomes null. The command then returns before the progress loader is shown.
        var request = await _dialogService.ShowDialogWithResult<ExportDataDialogViewModel>(
            new ExportDataDialogViewModel.Params(effectiveSensorId)) as ExportDataRequest;
        if (request is null)
            return;

        await _dialogService.ShowProgressLoader(
            Resources.Export_Progress_Title,
            Resources.Export_Progress_Message);

        try
        {
            // Each date is formatted as eight digits (year, month, day), so the name holds the
            // range start and end separated by an underscore.
            var suggestedFileName = $"export_{request.From:yyyyMMdd}_{request.To:yyyyMMdd}.txt";
            var file = await FilePickerHelper.PickSaveFileAsync(suggestedFileName, "Save Export File");
            if (file != null)
            {
                // Data is fetched only after a file is chosen, so cancelling the picker skips the
                // request. The finally block closes the loader in both cases.
                var lines = await _flashService.ExportDataAsync(
                    request.SensorId, request.From, request.To, request.ExcludeNonFlashData);
                // Disposal runs in reverse declaration order, so the writer is flushed and
                // disposed before the stream closes.
                await using var stream = await file.OpenWriteAsync();
                await using var writer = new StreamWriter(stream);
                foreach (var line in lines)
                    await writer.WriteLineAsync(line);
                FilePickerHelper.OpenFolderInExplorer(file.Path.AbsolutePath);
            }
        }
        finally
        {
            await _dialogService.CloseProgressLoader();
        }
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        var result = await _dialogService.ShowDialogWithResult<ConfirmationViewModel>(new ConfirmationViewModel.Params(
            Resources.Dialog_Logout_Title,
            Resources.Dialog_Logout_SubTitle,
            ConfirmationDialogType.Question));

        // Only a boxed true proceeds. Dismissing the dialog or answering no leaves the session
        // intact.
        if (result is true)
        {
            // The base URL is reset before the server logout call, then the shell region is
            // replaced by the login page.
            _apiBaseUrlService.PrepareForLogout();
            await _authenticationService.LogoutAsync();
            await _rawNavigationService.NavigateAbsoluteAsync<LoginViewModel>("ShellRegion");
        }
    }
}
