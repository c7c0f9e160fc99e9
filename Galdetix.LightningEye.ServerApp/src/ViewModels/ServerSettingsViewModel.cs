/*
 * Backs a server settings screen that edits the HTTPS port, database location and serial port, and
 * that starts or stops the server. OnActivateAsync asks whether the server is running, loads the
 * stored server config and license, and copies values into bindable fields. Save confirms with the
 * user, stops a running server, validates, writes the config and keeps IsServerRunning in step.
 * Cancel puts the fields back to the loaded config, and ToggleServer starts or stops the server.
 * _serverConfig is loaded during activation and is dereferenced with the null-forgiving operator
 * by LoadSerialPorts, Cancel and Save, so activation must run before those members are used.
 */
using System.Collections.ObjectModel;
using System.IO.Ports;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Galdetix.LightningEye.ServerApp.Configuration;
using Galdetix.LightningEye.ServerApp.Helpers;
using Galdetix.LightningEye.ServerApp.Services;
using Galdetix.LightningEye.SharedUI.Enums;
using Galdetix.LightningEye.SharedUI.Services;
using Galdetix.LightningEye.SharedUI.ViewModels;
using ServerApp.Models;
using UXDivers.Navigation;

namespace Galdetix.LightningEye.ServerApp.ViewModels;

public partial class ServerSettingsViewModel : ViewModelBase, IActivatableAsync
{
    #region Fields - Observable Properties

    /// <summary>
    /// Nullable so the field can be empty; Save passes HttpsPort.GetValueOrDefault(), so an empty
    /// port reaches validation as 0.
    /// </summary>
    [ObservableProperty]
    private int? _httpsPort;

    [ObservableProperty]
    private string _databaseLocation = string.Empty;

    /// <summary>
    /// After LoadSerialPorts, the first entry is always the literal "Auto", followed by the ports
    /// from the serial service. Save treats that first entry as "no fixed port".
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _serialPorts = new();

    [ObservableProperty]
    private string _serialPort = string.Empty;

    /// <summary>
    /// The three error fields are filled only from a failed validation in Save, and the change
    /// handlers at the end of the class clear each one.
    /// </summary>
    [ObservableProperty]
    private string _httpsPortError = string.Empty;

    [ObservableProperty]
    private string _databaseLocationError = string.Empty;

    [ObservableProperty]
    private string _serialPortError = string.Empty;

    /// <summary>
    /// Starts as true until OnActivateAsync replaces it with the state reported by the settings
    /// service.
    /// </summary>
    [ObservableProperty]
    private bool _isServerRunning = true;

    [ObservableProperty]
    private bool _isLicenseBannerVisible;

    [ObservableProperty]
    private LicenseStatus _licenseStatus;

    #endregion

    #region Fields - Dependencies

    private readonly ISerialService _serialService;
    private readonly IServerSettingsService _serverSettingsService;
    private readonly ILicenseService _licenseService;
    private readonly IDialogService _dialogService;
    private readonly string _serverPath;
    private readonly ILogger<ServerSettingsViewModel> _logger;
    /// <summary>
    /// Null until OnActivateAsync loads it. It is the loaded config that Cancel reverts to and that
    /// Save passes to validation and saving.
    /// </summary>
    private ServerConfig? _serverConfig;

    #endregion

    public ServerSettingsViewModel(
        ISerialService serialService,
        IServerSettingsService serverSettingsService,
        IDialogService dialogService,
        ILogger<ServerSettingsViewModel> logger,
        IOptions<ServerSettings> serverSettings,
        ILicenseService licenseService
    )
    {
        _serialService = serialService;
        _serverSettingsService = serverSettingsService;
        _dialogService = dialogService;
        _logger = logger;
        // The server path is read once from options here and is passed unchanged to both
        // ValidateAsync and SaveAsync.
        _serverPath = serverSettings.Value.ServerPath;
        _serverConfig = null;
        _licenseService = licenseService;
    }

    #region IActivatable

    /// <summary>
    /// The order of steps matters: the config must be loaded before LoadSerialPorts, which reads
    /// its SerialBridge.PortName. Any exception shows a single error dialog, and fields already set
    /// before the failure keep their new values.
    /// </summary>
    public async Task OnActivateAsync(NavigationRequest? navigationRequest, CancellationToken cancellationToken)
    {
        try
        {
            IsServerRunning = await _serverSettingsService.IsServerRunning();
            _serverConfig = await _serverSettingsService.LoadConfigAsync();
            HttpsPort = _serverConfig.ServerApi.HttpsPort;
            DatabaseLocation = _serverConfig.ServerApi.Database.DataPath;
            LoadSerialPorts();

            var license = await _licenseService.LoadLicenseAsync();

            // A null license leaves LicenseStatus and the banner flag at their previous values.
            if (license is not null)
            {
                LicenseStatus = license.LicenseStatus;
                // The banner shows when the license is expired or about to expire. For example,
                // IsExpired false and IsAboutToExpire true makes it visible.
                IsLicenseBannerVisible = license.IsExpired || license.IsAboutToExpire;
            }
        }
        catch (Exception)
        {
            await _dialogService.ShowDialogWithResult<ConfirmationViewModel>(
                new ConfirmationViewModel.Params(
                    "Error",
                    "Failed to load server settings.",
                    ConfirmationDialogType.Error,
                    preventPop: true
                )
            );
        }
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Rebuilds the port list in place, so bindings to the same collection see the change. It then
    /// picks the selection from the loaded config.
    /// </summary>
    private void LoadSerialPorts()
    {
        SerialPorts.Clear();
        SerialPorts.Add("Auto");

        foreach (var port in _serialService.GetSerialPorts())
        {
            SerialPorts.Add(port);
        }


        var settingsSerialPort = _serverConfig!.SerialBridge.PortName;
        // A blank configured port selects "Auto". A configured port missing from the list leaves
        // SerialPort unchanged: with config "COM3" and only "COM1" available, SerialPort keeps its
        // old value, which starts as an empty string.
        if (string.IsNullOrWhiteSpace(settingsSerialPort))
        {
            SerialPort = SerialPorts.First();
        }
        else if (SerialPorts.Contains(settingsSerialPort))
        {
            SerialPort = settingsSerialPort;
        }
    }

    #endregion

    #region Commands

    /// <summary>
    /// Reverts the edited fields to the loaded config without re-reading it from disk and without
    /// listing the ports again. Setting each field also clears its error text through the change
    /// handlers.
    /// </summary>
    [RelayCommand]
    private async Task Cancel()
    {
        try
        {
            HttpsPort = _serverConfig!.ServerApi.HttpsPort;
            DatabaseLocation = _serverConfig!.ServerApi.Database.DataPath;

            var port = _serverConfig!.SerialBridge.PortName;
            if (string.IsNullOrWhiteSpace(port))
            {
                SerialPort = SerialPorts.First();
            }
            else if (SerialPorts.Contains(port))
            {
                SerialPort = port!;
            }
            else
            {
                // Unlike LoadSerialPorts, a configured port that is not in the current list clears
                // the selection instead of leaving it unchanged.
                SerialPort = string.Empty;
            }
        }
        catch (Exception)
        {
            await _dialogService.ShowDialogWithResult<ConfirmationViewModel>(
                new ConfirmationViewModel.Params(
                    "Error",
                    "Failed to revert server settings.",
                    ConfirmationDialogType.Error,
                    preventPop: true
                )
            );
        }
    }

    [RelayCommand]
    private async Task Save()
    {
        try
        {
            var confirmationResult = await _dialogService.ShowDialogWithResult<ConfirmationViewModel>(
                new ConfirmationViewModel.Params(
                    "Confirm Save",
                    "Are you sure you want to save the settings? This will restart the server.",
                    ConfirmationDialogType.SaveCancel,
                    primaryButtonText: "Save"
                )
            );

            // "is not true" treats both a false and a null dialog result as a cancel.
            if (confirmationResult is not true)
            {
                return;
            }

            await _dialogService.ShowProgressLoader("Saving settings", "Validating configuration...");

            // Maps "Auto" to an empty string before validating and saving. For example, "Auto"
            // becomes "" and "COM4" stays "COM4".
            var serialPortValue = SerialPort != SerialPorts.First() ? SerialPort : string.Empty;
            var restartNeeded = false;

            // restartNeeded records that this method stopped the server, so that the finally block
            // can start it again if validation or saving throws.
            if (await _serverSettingsService.IsServerRunning())
            {
                await _dialogService.UpdateProgressLoader("Stopping server...", 0.2);
                await _serverSettingsService.StopServerAsync();
                restartNeeded = true;
            }

            try
            {
                var validationResult = await _serverSettingsService.ValidateAsync(
                    _serverConfig!,
                    _serverPath,
                    DatabaseLocation,
                    HttpsPort.GetValueOrDefault(),
                    serialPortValue
                );

                // On failure, each error field gets its message or an empty string. The server is
                // restarted here, and the method returns before anything is saved.
                if (!validationResult.IsValid)
                {
                    HttpsPortError = validationResult.HttpsPortError ?? string.Empty;
                    DatabaseLocationError = validationResult.DatabaseLocationError ?? string.Empty;
                    SerialPortError = validationResult.SerialPortError ?? string.Empty;

                    // Restart server if it was stopped but validation failed
                    if (restartNeeded)
                    {
                        await _dialogService.UpdateProgressLoader("Restarting server...", 0.8);
                        await _serverSettingsService.StartServerAsync();
                        // Cleared so that the finally block does not call StartServerAsync a
                        // second time.
                        restartNeeded = false;
                    }

                    await _dialogService.CloseProgressLoader();
                    return;
                }

                await _dialogService.UpdateProgressLoader("Saving configuration...", 0.4);
                await _serverSettingsService.SaveAsync(
                    _serverConfig!,
                    _serverPath,
                    DatabaseLocation,
                    HttpsPort.GetValueOrDefault(),
                    serialPortValue
                );

                // Clearing the flag means the finally block does not call StartServerAsync after a
                // successful save; it only refreshes IsServerRunning.
                restartNeeded = false;

                await _dialogService.CloseProgressLoader();

                await _dialogService.ShowDialogWithResult<ConfirmationViewModel>(
                    new ConfirmationViewModel.Params(
                        "Settings Saved",
                        "Server settings have been saved successfully.",
                        ConfirmationDialogType.Ok,
                        preventPop: true
                    )
                );
            }
            finally
            {
                // Runs on every exit from the inner try. This includes exceptions from
                // ValidateAsync or SaveAsync, which then still reach the outer catch after the
                // server has been restarted.
                if (restartNeeded)
                {
                    await _serverSettingsService.StartServerAsync();
                }

                // Re-queries the real state instead of assuming success, so the toggle reflects
                // whether start or stop actually worked.
                var serverRunning = await _serverSettingsService.IsServerRunning();
                IsServerRunning = serverRunning;
            }
        }
        catch (Exception ex)
        {
            // Also catches failures from the confirmation dialog and from the finally block.
            // CloseProgressLoader is called here even on paths where the loader was never shown.
            _logger.LogError(ex, "Failed to save server settings.");
            await _dialogService.CloseProgressLoader();
            await _dialogService.ShowDialogWithResult<ConfirmationViewModel>(
                new ConfirmationViewModel.Params(
                    "Error",
                    "Failed to save server settings.",
                    ConfirmationDialogType.Error,
                    preventPop: true
                )
            );
        }
    }

    [RelayCommand]
    private async Task ToggleServer()
    {
        // The state is captured before any await, so the action, the messages and the success
        // check all refer to the state the user saw when they clicked.
        var serverWasRunning = IsServerRunning;
        var action = serverWasRunning ? "Stop" : "Start";
        var message = serverWasRunning
            ? "Are you sure you want to stop your server? This will make it unavailable."
            : "Are you sure you want to start your server?";

        var confirmationResult = await _dialogService.ShowDialogWithResult<ConfirmationViewModel>(
            new ConfirmationViewModel.Params(
                $"Confirm {action}",
                message,
                ConfirmationDialogType.SaveCancel,
                primaryButtonText: action
            )
        );

        if (confirmationResult is not true)
        {
            return;
        }

        var loadingMessage = serverWasRunning ? "Stopping server..." : "Starting server...";
        await _dialogService.ShowProgressLoader($"{action} server", loadingMessage);

        try
        {
            if (serverWasRunning)
            {
                _logger.LogInformation("Stopping server..");
                await _serverSettingsService.StopServerAsync();
            }
            else
            {
                _logger.LogInformation("Starting server..");
                await _serverSettingsService.StartServerAsync();
            }

            IsServerRunning = await _serverSettingsService.IsServerRunning();
            await _dialogService.CloseProgressLoader();

            // Check if the operation was successful
            if (serverWasRunning == IsServerRunning)
            {
                await ShowServerOperationErrorAsync(serverWasRunning);
                return;
            }

            await ShowServerOperationSuccessAsync(serverWasRunning);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Failed {Action} server.",
                serverWasRunning ? "stopping" : "starting"
            );

            // When the start or stop call throws, IsServerRunning is not refreshed and keeps its
            // value from before the toggle.
            await _dialogService.CloseProgressLoader();
            await ShowServerOperationErrorAsync(serverWasRunning);
        }
    }

    /// <summary>
    /// Picks the title verb and message from the state before the operation: true gives the
    /// stopping texts, false gives the starting texts.
    /// </summary>
    private async Task ShowServerOperationErrorAsync(bool wasRunning)
    {
        var action = wasRunning ? "Stopping" : "Starting";
        var message = wasRunning
            ? "Something went wrong stopping the server. Please try again later. If the error persists, please contact support."
            : "Something went wrong starting the server. Please try again later. If the error persists, please contact support.";

        await _dialogService.ShowDialogWithResult<ConfirmationViewModel>(
            new ConfirmationViewModel.Params(
                $"Error {action} Server",
                message,
                ConfirmationDialogType.Error,
                preventPop: true
            )
        );
    }

    private async Task ShowServerOperationSuccessAsync(bool wasRunning)
    {
        var action = wasRunning ? "Stopped" : "Started";
        var message = wasRunning
            ? "The server has been stopped successfully. You are not able to connect to it until it is started again."
            : "The server has been started successfully. It is now available for you to connect.";

        await _dialogService.ShowDialogWithResult<ConfirmationViewModel>(
            new ConfirmationViewModel.Params(
                $"Server {action}",
                message,
                ConfirmationDialogType.Ok,
                preventPop: true
            )
        );
    }

    #endregion

    #region Observable Property Change Handlers

    /// <summary>
    /// Partial hook generated by the ObservableProperty attribute. It runs on every change,
    /// including values set by OnActivateAsync and Cancel, so any new value clears the matching
    /// error text.
    /// </summary>
    partial void OnHttpsPortChanged(int? value)
    {
        HttpsPortError = string.Empty;
    }

    partial void OnDatabaseLocationChanged(string value)
    {
        DatabaseLocationError = string.Empty;
    }

    partial void OnSerialPortChanged(string value)
    {
        SerialPortError = string.Empty;
    }

    #endregion
}
