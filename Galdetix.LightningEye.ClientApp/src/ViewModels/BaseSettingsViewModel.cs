using CommunityToolkit.Mvvm.ComponentModel;
using Galdetix.LightningEye.ClientApp.Assets;
using Galdetix.LightningEye.ClientApp.Services;
using Galdetix.LightningEye.Shared.Models.Sensor;
using Galdetix.LightningEye.SharedUI.Enums;
using Galdetix.LightningEye.SharedUI.Services;
using Galdetix.LightningEye.SharedUI.ViewModels;

namespace Galdetix.LightningEye.ClientApp.ViewModels;

/// <summary>
/// Base ViewModel for settings screens.
/// Provides common behavior for tracking changes and handling save operations with
/// progress handling and result display.
/// </summary>
public partial class BaseSettingsViewModel : SharedUI.ViewModels.ViewModelBase, IHasUnsavedChanges
{
    protected readonly IDialogService _dialogService;
    protected readonly ISensorSettingsService _sensorSettingsService;

    private TaskCompletionSource<ConfigChangeState>? _saveOperationTcs;

    // Stores the last update received (for showing commands in dialog on failure/success)
    private ConfigChangeUpdate? _lastUpdate;

    [ObservableProperty]
    private bool hasChanges;

    /// <summary>
    /// Flag to prevent change detection during initial population.
    /// </summary>
    protected bool _isInitialized;

    protected BaseSettingsViewModel(ISensorSettingsService sensorSettingsService, IDialogService dialogService)
    {
        _sensorSettingsService = sensorSettingsService;
        _dialogService = dialogService;

        // Subscribe to settings update events
        _sensorSettingsService.CommandOperationUpdated += OnCommandOperationUpdated;
    }

    /// <summary>
    /// async void because this is an event handler; an exception thrown by the loader update here
    /// is not seen by ExecuteSaveOperationAsync.
    /// </summary>
    private async void OnCommandOperationUpdated(object? sender, ConfigChangeUpdate update)
    {
        // Store the last update for showing commands in dialog
        _lastUpdate = update;

        // Update progress loader
        var totalCommands = update.Commands.Length;
        // Commands count as processed once they reach Failed or Completed. For example, 3 of 4
        // finished gives a progress value of 0.75.
        var processedCommands =
            update.Commands.Count(c => c.Result == SensorCommandResult.Failed || c.Result == SensorCommandResult.Completed);
        // An empty command list reports 0 instead of dividing by zero.
        var progressValue = totalCommands > 0 ? (double)processedCommands / totalCommands : 0;

        await _dialogService.UpdateProgressLoader(GetProgressMessage(update), progressValue);

        // Check if operation is complete
        if (update.State is ConfigChangeState.Failed or ConfigChangeState.Completed or ConfigChangeState.CompletedWithWarnings)
        {
            // Only terminal states finish the wait; intermediate updates just move the loader.
            // TrySetResult ignores repeats, and the null check drops updates that arrive when no
            // operation is waiting.
            _saveOperationTcs?.TrySetResult(update.State);
        }
    }

    /// <summary>
    /// Gets the progress message for the current operation. Override for custom messages.
    /// </summary>
    protected virtual string GetProgressMessage(ConfigChangeUpdate update)
    {
        return CommandTypeDisplayNames.GetProgressMessage(update);
    }

    /// <summary>
    /// Executes a save operation with standard progress handling and result display.
    /// Subclasses can customize the operation via callbacks.
    /// </summary>
    /// <param name="saveAction">The async action that triggers the save (e.g., API call)</param>
    /// <param name="timeout">Operation timeout (default: 60 seconds)</param>
    /// <param name="title">Dialog title (default: localized "Applying Settings")</param>
    /// <param name="initialMessage">Initial progress message (default: localized "Applying settings to device...")</param>
    /// <param name="getConfirmationParams">Optional function to customize confirmation dialog based on result. If null, default messages are used.</param>
    /// <param name="showCommandsResultDialog">If true, shows the command results dialog instead of simple confirmation.</param>
    /// <returns>The final operation state</returns>
    protected async Task<ConfigChangeState> ExecuteSaveOperationAsync(
        Func<Task> saveAction,
        TimeSpan? timeout = null,
        string? title = null,
        string? initialMessage = null,
        Func<ConfigChangeState, (string Title, string Message, ConfirmationDialogType Type)>? getConfirmationParams = null,
        bool showCommandsResultDialog = false)
    {
        var actualTimeout = timeout ?? TimeSpan.FromSeconds(60);
        // Callers can replace the title, message and dialog type for each final state; otherwise
        // the localized defaults below are used.
        var getParams = getConfirmationParams ?? DefaultConfirmationParams;

        // Clear previous state
        _lastUpdate = null;

        // Resolve localized defaults
        var progressTitle = title ?? Resources.BaseSettings_Progress_Title;
        var progressMessage = initialMessage ?? Resources.BaseSettings_Progress_Message;

        try
        {
            // Show progress dialog
            await _dialogService.ShowProgressLoader(progressTitle, progressMessage);

            // Setup completion source
            _saveOperationTcs = new TaskCompletionSource<ConfigChangeState>();

            // Trigger the save operation
            await saveAction();

            // Wait for completion or timeout
            var result = await _saveOperationTcs.Task.WaitAsync(actualTimeout);

            // Close progress and show result
            await _dialogService.CloseProgressLoader();
            // Cleared so later updates no longer target this finished operation.
            _saveOperationTcs = null;

            // Show either commands result dialog or simple confirmation, passing custom message params
            await ShowResultOrCommandsDialogAsync(showCommandsResultDialog, result, getParams);

            // Clear stored update after dialog is closed
            _lastUpdate = null;

            return result;
        }
        catch (TimeoutException)
        {
            // A timeout is reported as Failed, using the last update if one arrived.
            await OnOperationErrorAsync(showCommandsResultDialog, getParams);
            return ConfigChangeState.Failed;
        }
        catch (Exception)
        {
            // Any other exception, including one from saveAction, is handled the same way as a
            // timeout.
            await OnOperationErrorAsync(showCommandsResultDialog, getParams);
            return ConfigChangeState.Failed;
        }
    }

    /// <summary>
    /// Executes an operation with a simple loader (no progress percentage).
    /// Use for operations like storage format or magnetic calibration where only
    /// the result matters and there are no per-command progress updates.
    /// </summary>
    /// <param name="action">The async action to execute.</param>
    /// <param name="timeout">Operation timeout (default: 60 seconds)</param>
    /// <returns>True if operation completed successfully, false if timed out or failed</returns>
    protected async Task<bool> ExecuteOperationAsync(Func<Task> action, TimeSpan? timeout = null)
    {
        var actualTimeout = timeout ?? TimeSpan.FromSeconds(60);

        // Clear previous state
        _lastUpdate = null;

        try
        {
            // Show spinner loader
            await _dialogService.ShowLoader();

            // Setup completion source
            _saveOperationTcs = new TaskCompletionSource<ConfigChangeState>();

            // Execute the action
            await action();

            // Wait for completion or timeout
            var result = await _saveOperationTcs.Task.WaitAsync(actualTimeout);

            // Close loader
            await _dialogService.CloseLoader();
            // ExecuteOperationAsync also waits on the completion source, so a terminal update from
            // the service is needed here too; a Failed result is reported as false.
            _saveOperationTcs = null;
            _lastUpdate = null;

            return result != ConfigChangeState.Failed;
        }
        catch (TimeoutException)
        {
            // On this path the completion source is not cleared.
            await _dialogService.CloseLoader();
            _dialogService.ShowToast(ToastType.Error, Resources.Common_OperationTimedOut);
            return false;
        }
        catch (Exception)
        {
            await _dialogService.CloseLoader();
            _dialogService.ShowToast(ToastType.Error, Resources.Common_OperationFailed);
            return false;
        }
    }

    private async Task ShowResultOrCommandsDialogAsync(
        bool showCommandsResultDialog,
        ConfigChangeState result,
        Func<ConfigChangeState, (string Title, string Message, ConfirmationDialogType Type)> getParams)
    {
        // Falls back to the simple confirmation when no update arrived or it carried no commands,
        // even if the command list was requested.
        if (showCommandsResultDialog && _lastUpdate?.Commands.Length > 0)
        {
            // Show commands result dialog
            await _dialogService.ShowDialogWithResult<SettingsResultViewModel>(
                new SettingsResultViewModel.Params(_lastUpdate.Commands));
        }
        else
        {
            // Show simple confirmation
            await ShowConfirmationAsync(result, getParams);
        }
    }

    private async Task OnOperationErrorAsync(
        bool showCommandsResultDialog,
        Func<ConfigChangeState, (string Title, string Message, ConfirmationDialogType Type)> getParams)
    {
        // Also runs when the progress loader was never shown, for example when ShowProgressLoader
        // itself threw.
        await _dialogService.CloseProgressLoader();
        _saveOperationTcs = null;

        // Check if sensor became unavailable (e.g., device reset completed with no response)
        if (!_sensorSettingsService.IsSensorAvailable && _lastUpdate == null)
        {
            await _dialogService.ShowDialogWithResult<ConfirmationViewModel>(
                new ConfirmationViewModel.Params(
                    Resources.BaseSettings_Result_Title,
                    Resources.BaseSettings_Result_SensorUnavailable,
                    ConfirmationDialogType.Warning,
                    allowCancel: true));

            _lastUpdate = null;
            return;
        }

        await ShowResultOrCommandsDialogAsync(showCommandsResultDialog, ConfigChangeState.Failed, getParams);

        _lastUpdate = null;
    }

    private async Task ShowConfirmationAsync(
        ConfigChangeState result,
        Func<ConfigChangeState, (string Title, string Message, ConfirmationDialogType Type)> getParams)
    {
        var (title, message, type) = getParams(result);
        await _dialogService.ShowDialogWithResult<ConfirmationViewModel>(
            new ConfirmationViewModel.Params(title, message, type, allowCancel: true));
    }

    private static (string Title, string Message, ConfirmationDialogType Type) DefaultConfirmationParams(
        ConfigChangeState result)
    {
        // Any state that is not terminal falls back to the success message. Only terminal states
        // reach here from a completed wait, and timeouts and errors always pass Failed.
        return result switch
        {
            ConfigChangeState.Completed =>
                (Resources.BaseSettings_Result_Title, Resources.BaseSettings_Result_Completed, ConfirmationDialogType.Success),
            ConfigChangeState.CompletedWithWarnings =>
                (Resources.BaseSettings_Result_Title, Resources.BaseSettings_Result_CompletedWithWarnings, ConfirmationDialogType.WarningWithSuccess),
            ConfigChangeState.Failed =>
                (Resources.BaseSettings_Result_Title, Resources.BaseSettings_Result_Failed, ConfirmationDialogType.Warning),
            _ =>
                (Resources.BaseSettings_Result_Title, Resources.BaseSettings_Result_Completed, ConfirmationDialogType.Success)
        };
    }
}
