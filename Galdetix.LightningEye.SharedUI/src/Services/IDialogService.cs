using Galdetix.LightningEye.SharedUI.Enums;
using Galdetix.LightningEye.SharedUI.ViewModels;

namespace Galdetix.LightningEye.SharedUI.Services;

/// <summary>
/// Shows dialogs, loaders and toasts in the hosts that registered through <see cref="IDialogHost"/>.
/// </summary>
public interface IDialogService
{
    Task ShowDialog<TViewModel>(DialogType type = DialogType.Dialog) where TViewModel : BaseDialogViewModel;

    /// <summary>
    /// Completes with the value the dialog closes with, or null when it is dismissed.
    /// </summary>
    Task<object?> ShowDialogWithResult<TViewModel>(object? param = null, DialogType type = DialogType.Dialog) where TViewModel : BaseDialogViewModel;

    Task CloseDialog();

    Task CloseDialogWithResult(object? result);

    Task CloseDialogWithResult<T>(T result);

    Task ShowLoader();

    Task CloseLoader();

    Task ShowProgressLoader(string title, string message, bool showProgress = true);

    Task UpdateProgressLoader(string message, double progress);

    Task CloseProgressLoader();

    void ShowToast(ToastType type, string message, ToastLocation location = ToastLocation.Bottom, int secondsOpen = 3, Action? onPressedAction = null);
}
