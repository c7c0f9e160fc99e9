using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galdetix.LightningEye.SharedUI.Enums;
using Galdetix.LightningEye.SharedUI.Services;

namespace Galdetix.LightningEye.SharedUI.ViewModels;

/// <summary>
/// Represents the ViewModel that handles the business logic and data manipulation for the confirmation dialog.
/// </summary>
public partial class ConfirmationViewModel : BaseDialogViewModel
{
    #region Fields

    private readonly IDialogService _dialogService;

    #endregion

    #region Constructor

    public ConfirmationViewModel(IDialogService dialogService)
    {
        _dialogService = dialogService;
        // Raises a change notice for HasIcon whenever DialogType changes, since HasIcon is
        // computed and has no field of its own to notify.
        WatchProperties(() => OnPropertyChanged(nameof(HasIcon)), new[] { nameof(DialogType) });
    }

    #endregion

    #region Commands

    /// <summary>
    /// Confirm and Done both close with true and Cancel closes with false, so a caller awaiting the
    /// result sees only true or false.
    /// </summary>
    [RelayCommand]
    private async Task Confirm()
    {
        await _dialogService.CloseDialogWithResult(true);
    }

    [RelayCommand]
    private async Task Cancel()
    {
        await _dialogService.CloseDialogWithResult(false);
    }
    
    [RelayCommand]
    private async Task Done()
    {
        await _dialogService.CloseDialogWithResult(true);
    }

    #endregion

    #region Observable Properties

    [ObservableProperty]
    private string _title;
    
    [ObservableProperty]
    private string _subTitle;

    [ObservableProperty]
    private ConfirmationDialogType _dialogType;
    
    [ObservableProperty]
    private bool _isSingleButton;
    
    [ObservableProperty]
    private string _confirmButtonText = "Yes";
    
    [ObservableProperty]
    private string _doneButtonText = "Done";

    #endregion

    #region Public Methods

    /// <summary>
    /// Fields are only set when param is a Params; any other value, including null, leaves the
    /// previous values and defaults in place.
    /// </summary>
    public override Task InitializeAsync(object param)
    {
        if (param is Params data)
        {
            Title = data.Title;
            SubTitle = data.SubTitle;
            DialogType = data.DialogType;
            // A dialog that may not be cancelled or popped shows the single Done button.
            IsSingleButton = data.IsSingleButton || data.preventPop || !data.allowCancel;
            var confirmText = data.ConfirmText ?? data.primaryButtonText;
            // Without ConfirmText, the confirm label becomes "Confirm" rather than the field
            // default "Yes", which only shows if InitializeAsync never receives Params.
            ConfirmButtonText = confirmText ?? "Confirm";
            // The single ConfirmText feeds both labels, so a custom text replaces both the confirm
            // and the done button.
            DoneButtonText = confirmText ?? "Done";
        }
        
        return base.InitializeAsync(param);
    }

    /// <summary>
    /// Every dialog type except Info shows an icon.
    /// </summary>
    public bool HasIcon => DialogType != ConfirmationDialogType.Info;
    
    #endregion
    
    #region Inner Types

    /// <summary>
    /// primaryButtonText is the callers' other name for ConfirmText; allowCancel false or preventPop
    /// true leave only the Done button, as IsSingleButton does.
    /// </summary>
    public record Params(string Title, string SubTitle, ConfirmationDialogType DialogType = ConfirmationDialogType.Warning, bool IsSingleButton = false, string ConfirmText = null,
        bool allowCancel = true, bool preventPop = false, string primaryButtonText = null);

    #endregion
}
