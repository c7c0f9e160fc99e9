/*
 * Blocks navigation away from one registered view model while it reports unsaved changes, asking
 * the user to confirm first. Registering replaces the tracked view model and Clear drops it.
 * Confirmation both allows navigation and clears the registration, so later checks pass without
 * asking.
 */
using Galdetix.LightningEye.ClientApp.Models;
using Galdetix.LightningEye.SharedUI.Enums;
using Galdetix.LightningEye.SharedUI.Services;
using Galdetix.LightningEye.SharedUI.ViewModels;

namespace Galdetix.LightningEye.ClientApp.Services;

public class UnsavedChangesGuardService : IUnsavedChangesGuardService
{
    private readonly IDialogService _dialogService;
    private IHasUnsavedChanges? _currentViewModel;

    public UnsavedChangesGuardService(IDialogService dialogService)
    {
        _dialogService = dialogService;
    }

    public void Register(IHasUnsavedChanges viewModel)
    {
        _currentViewModel = viewModel;
    }

    public void Clear()
    {
        _currentViewModel = null;
    }

    public async Task<bool> CanNavigateAsync()
    {
        // With nothing registered or no pending changes, navigation is allowed without a dialog.
        if (_currentViewModel == null || !_currentViewModel.HasChanges)
            return true;

        var result = await _dialogService.ShowDialogWithResult<ConfirmationViewModel>(
            new ConfirmationViewModel.Params(
                "Unsaved changes",
                "You have unsaved changes. Are you sure you want to leave? Your changes will be lost.",
                ConfirmationDialogType.YesNo),
            DialogType.Exclusive);

        // Only a boolean true confirms, so a null, false or non-bool result keeps the user on the
        // page.
        if (result is bool confirmed && confirmed)
        {
            Clear();
            return true;
        }

        return false;
    }
}
