/*
 * Backs the remote access screen: a toggle that switches a tunnel on or off and shows the serial
 * of the sensor it serves. On activation the view model removes a tunnel that was removed
 * remotely, copies the tunnel's live state into the toggle and caches the license. A user change
 * to the toggle then runs the generated change handler, which checks license expiry, requires the
 * terms dialog when switching on, activates or deactivates the tunnel behind a progress loader and
 * reports the result. A private flag shared by both paths stops the handler from doing tunnel work
 * whenever this code sets the toggle itself.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Galdetix.LightningEye.ServerApp.Helpers;
using Galdetix.LightningEye.ServerApp.Services;
using Galdetix.LightningEye.SharedUI.Enums;
using Galdetix.LightningEye.SharedUI.Services;
using Galdetix.LightningEye.SharedUI.ViewModels;
using UXDivers.Navigation;

namespace Galdetix.LightningEye.ServerApp.ViewModels;

public partial class RemoteAccessViewModel : ViewModelBase, IActivatableAsync
{
    /// <summary>
    /// The generated property calls OnIsRemoteAccessEnabledChanged after every change, whether the
    /// user or this code made it.
    /// </summary>
    [ObservableProperty]
    private bool _isRemoteAccessEnabled = false;

    [ObservableProperty]
    private string _sensorSerial = string.Empty;

    private readonly ITunnelService _tunnelService;

    private readonly IDialogService _dialogService;
    private readonly ILicenseService _licenseService;
    private readonly ILogger<RemoteAccessViewModel> _logger;
    /// <summary>
    /// Guard read by the change handler: while it is true, toggle assignments only update the
    /// property and start no tunnel work.
    /// </summary>
    private bool _isUpdatingRemoteAccess = false;
    /// <summary>
    /// Cached license used for expiry checks; a null license counts as not expired.
    /// </summary>
    private global::ServerApp.Models.License? _license;

    public RemoteAccessViewModel(
        ITunnelService tunnelService,
        IDialogService dialogService,
        ILicenseService licenseService,
        ILogger<RemoteAccessViewModel> logger)
    {
        _tunnelService = tunnelService;
        _dialogService = dialogService;
        _licenseService = licenseService;
        _logger = logger;
    }

    public async Task OnActivateAsync(NavigationRequest navigationRequest, CancellationToken cancellationToken)
    {
        // Set so that writing the tunnel's current state into the toggle below does not trigger
        // activation or deactivation.
        _isUpdatingRemoteAccess = true;
        bool removedRemotely = false;
        try
        {
            // Tear down a tunnel that was removed remotely, then sync the toggle with the tunnel state
            removedRemotely = await _tunnelService.RemoveIfRemovedRemotelyAsync();
            IsRemoteAccessEnabled = await _tunnelService.IsTunnelActive();

            // If remote access is enabled, load sensor information
            if (IsRemoteAccessEnabled == true)
            {
                try
                {
                    // A null serial is shown as an empty string. A failure here is logged and
                    // leaves the toggle on, and activation still goes on to load the license.
                    string? serialNumber = await _tunnelService.GetActiveSensorSerialAsync();
                    SensorSerial = serialNumber ?? string.Empty;
                    _logger.LogInformation("Remote access enabled for sensor: {SensorSerial}", SensorSerial);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to get sensor information");
                    SensorSerial = string.Empty;
                }
            }

            // Load license to check expiry
            _license = await _licenseService.LoadLicenseAsync();

        }
        finally
        {
            // Cleared in finally so that an exception from any call above still leaves later user
            // toggles handled.
            _isUpdatingRemoteAccess = false;
        }

        if (removedRemotely)
        {
            // Started after the guard is cleared and not awaited, so activation completes while
            // the dialog is open. The cached license picks the message: an expired license gets
            // the expiry text, and any other case, including a null license, gets the inactive
            // sensor license text.
            _ = ShowRemovedRemotelyDialogAsync(_license?.IsExpired ?? false);
        }
    }

    /// <summary>
    /// Tells the user why remote access has been turned off; fired without blocking activation.
    /// </summary>
    private async Task ShowRemovedRemotelyDialogAsync(bool licenseExpired)
    {
        try
        {
            var confirmationResult = await _dialogService.ShowDialogWithResult<ConfirmationViewModel>(
                new ConfirmationViewModel.Params(
                    "Remote access turned off",
                    licenseExpired
                        ? "Remote access was turned off because your license has expired. Please contact sales@supplier.example"
                        : "Remote access was turned off because the license for this sensor is no longer active. Please contact sales@supplier.example",
                    ConfirmationDialogType.Info,
                    true,
                    null));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to show the remote access turned off dialog");
        }
    }

    /// <summary>
    /// As an async void handler it cannot pass exceptions back to the property setter, so failures
    /// are caught below and turned into a reverted toggle and an error dialog.
    /// </summary>
    async partial void OnIsRemoteAccessEnabledChanged(bool value)
    {
        try
        {
            // don't continue when updating is happening due to screen load, else we would not get the current state of the tunnel
            if (_isUpdatingRemoteAccess == true)
            {
                return;
            }

            _logger.LogInformation("Remote access state change requested: {Enabled}", value);

            // Check license expiry before enabling
            if (value == true)
            {
                // Checks the license cached at activation or after the last successful switch-on.
                if (_license?.IsExpired ?? false)
                {
                    _logger.LogWarning("Remote access change blocked - license expired");
                    // The guard wraps the reset so that setting the toggle back to false does not
                    // re-enter this handler's work.
                    _isUpdatingRemoteAccess = true;
                    IsRemoteAccessEnabled = false;
                    _isUpdatingRemoteAccess = false;

                    var expiredResult = await _dialogService.ShowDialogWithResult<ConfirmationViewModel>(
                        new ConfirmationViewModel.Params(
                            "Error",
                            "Your license has expired. Please contact sales@supplier.example",
                            ConfirmationDialogType.Error,
                            true,
                            null));
                    return;
                }
            }

            // Show service terms dialog when enabling (not disabling)
            if (value == true)
            {
                _isUpdatingRemoteAccess = true;
                // The guard is held for the whole time the terms dialog is open, so toggle changes
                // made meanwhile start no tunnel work.
                object? termsResult = await _dialogService.ShowDialogWithResult<RemoteAccessTermsViewModel>(null);
                // Only a boxed true counts as acceptance; null, false or any other result leaves
                // remote access off.
                var accepted = termsResult is bool b && b;
                _isUpdatingRemoteAccess = false;

                if (!accepted)
                {
                    _logger.LogInformation("Remote access not enabled - service terms not accepted");
                    // Toggle back off; the terms only apply while switching on
                    _isUpdatingRemoteAccess = true;
                    IsRemoteAccessEnabled = false;
                    _isUpdatingRemoteAccess = false;
                    return;
                }
            }

            // From here on the guard stays set until finally, so the reverting assignments in the
            // catch blocks do not re-run this handler's work.
            _isUpdatingRemoteAccess = true;

            // The toggle already holds the requested state, so it picks the wording; true gives
            // "Enabling remote access...".
            await _dialogService.ShowProgressLoader(
                (IsRemoteAccessEnabled == true ? "Enabling" : "Disabling") + " remote access...",
                "Please wait...");

            if (IsRemoteAccessEnabled == true)
            {
                // The accepted terms version is passed to activation, and the serial it returns
                // replaces the one shown.
                SensorSerial = await _tunnelService.ActivateTunnelAsync(RemoteAccessTerms.CurrentVersion);

                _logger.LogInformation("Tunnel activated successfully for sensor {SensorSerial}", SensorSerial);

                // Reload license after tunnel activation, expiry may be updated
                _license = await _licenseService.LoadLicenseAsync();
            }
            else
            {
                _logger.LogInformation("Deactivating tunnel");

                await _tunnelService.DeactivateTunnelAsync();

                // Cleared so that no serial is shown once the tunnel is down.
                SensorSerial = string.Empty;

                _logger.LogInformation("Tunnel deactivated successfully");
            }

            await _dialogService.CloseProgressLoader();

            _logger.LogInformation("Remote access {Action} successfully", IsRemoteAccessEnabled == true ? "enabled" : "disabled");
            var successResult = await _dialogService.ShowDialogWithResult<ConfirmationViewModel>(
                    new ConfirmationViewModel.Params(
                        "Success",
                        $"Remote access {(IsRemoteAccessEnabled == true ? "enabled" : "disabled")} successfully.",
                        ConfirmationDialogType.Success,
                        true,
                        null));
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogError(ex, "Failed to {Action} remote access: {Message}",
                IsRemoteAccessEnabled == true ? "enable" : "disable",
                ex.Message);
            // The log call above ran before this revert, so it names the attempted action; the
            // dialog text below does not depend on the direction.
            IsRemoteAccessEnabled = !IsRemoteAccessEnabled; // Revert toggle

            await _dialogService.CloseProgressLoader();            

            var operationResult = await _dialogService.ShowDialogWithResult<ConfirmationViewModel>(
                    new ConfirmationViewModel.Params(
                        "Error",
                        "Failed to get sensor information. Ensure the sensor is connected and is properly configured.",
                        ConfirmationDialogType.Error,
                        true,
                        null));
            return;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to {Action} remote access",
                IsRemoteAccessEnabled == true ? "enable" : "disable");
            IsRemoteAccessEnabled = !IsRemoteAccessEnabled; // Revert toggle

            await _dialogService.CloseProgressLoader();            

            // Read after the revert, so the test is inverted: a failed switch-on reverts the
            // toggle to false, which yields "Failed to enable remote access."
            var operationResult = await _dialogService.ShowDialogWithResult<ConfirmationViewModel>(
                    new ConfirmationViewModel.Params(
                        "Error",
                        $"Failed to {(IsRemoteAccessEnabled == false ? "enable" : "disable")} remote access.",
                        ConfirmationDialogType.Error,
                        true,
                        null));
        }        
        finally
        {
            // Clears the guard on every exit from the try, including the early returns.
            _isUpdatingRemoteAccess = false;
        }
    }
}
