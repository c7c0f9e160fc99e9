/*
 * View model for a password-change dialog. InitializeAsync resets the fields and errors, loads the
 * target AppUser and checks whether the signed-in user is editing their own account, which makes
 * the current password required. Save compares the confirmation locally, then sends an
 * UpdateUserRequest through the user service. On success it closes the dialog with the returned
 * value; otherwise it maps the HTTP status to a field error.
 */
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galdetix.LightningEye.ClientApp.Assets;
using Galdetix.LightningEye.ClientApp.Services;
using Galdetix.LightningEye.Shared.Models;
using Galdetix.LightningEye.SharedUI.Services;
using Galdetix.LightningEye.SharedUI.ViewModels;

namespace Galdetix.LightningEye.ClientApp.ViewModels;

public partial class ChangePasswordViewModel(
	IDialogService dialogService,
	IUserService userService,
	IAuthenticationService authService) : BaseDialogViewModel
{
	[ObservableProperty] private string	_userId = string.Empty;
	[ObservableProperty] private string	_username = string.Empty;
	[ObservableProperty] private bool	_isEditingSelf;

	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(SaveCommand))]
	private	string	_currentPassword = string.Empty;

	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(SaveCommand))]
	private	string	_newPassword = string.Empty;

	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(SaveCommand))]
	private	string	_passwordConfirmation = string.Empty;

	[ObservableProperty]
	private	string	_currentPasswordError = string.Empty;

	[ObservableProperty]
	private	string	_passwordConfirmationError = string.Empty;

	public override Task InitializeAsync(object param)
	{
		ClearFieldErrors();

		if (param is AppUser target)
		{
			UserId		= target.Id;
			Username	= target.Username;

			var		currentAppUser = authService.GetAppUser();
			// This is true only when the signed-in user has a non-empty Id equal to the target's,
			// so a missing current user gives false.
			IsEditingSelf = !string.IsNullOrEmpty(currentAppUser?.Id) && (currentAppUser?.Id == target.Id);
		}
		else
		{
			UserId = string.Empty;
			Username = string.Empty;
			IsEditingSelf = false;
		}

		// These resets let a reused dialog start blank, and changes to these properties refresh
		// the Save command's can-execute state.
		CurrentPassword     = string.Empty;
		NewPassword         = string.Empty;
		PasswordConfirmation = string.Empty;

		return Task.CompletedTask;
	}

	/// <summary>
	/// Whitespace-only input counts as empty. For example, a self edit with new password "abc",
	/// confirmation "abc" and current password "" returns false.
	/// </summary>
	private	bool	CanSave()
	{
		// L'ancien mot de passe est requis dès qu'on modifie son propre mot de passe.
		if (IsEditingSelf && string.IsNullOrWhiteSpace(CurrentPassword))
			return false;

		return !string.IsNullOrWhiteSpace(NewPassword) && !string.IsNullOrWhiteSpace(PasswordConfirmation);
	}

	[RelayCommand]
	private	async	Task	Cancel()
	{
		await dialogService.CloseDialogWithResult(null);
	}

	[RelayCommand(CanExecute = nameof(CanSave))]
	private	async	Task	Save()
	{
		ClearFieldErrors();

		// A mismatch is caught here with an exact, case-sensitive comparison, and no request is
		// sent.
		if (NewPassword != PasswordConfirmation)
		{
			PasswordConfirmationError = Resources.Validation_PasswordsDoNotMatch;
			return;
		}

		// The current password is sent only for self edits; for another user it is null.
		var		request = new UpdateUserRequest(Username, NewPassword, PasswordConfirmation, IsEditingSelf ? CurrentPassword : null);
		var		result = await userService.UpdateUserAsync(UserId, request);

		// A success with a null Value falls through to ApplyApiError, so the dialog stays open.
		if (result.IsSuccess && result.Value != null)
		{
			await dialogService.CloseDialogWithResult(result.Value);
			return;
		}

		ApplyApiError(result.Status);
	}

	private	void	ClearFieldErrors()
	{
		CurrentPasswordError = string.Empty;
		PasswordConfirmationError = string.Empty;
	}

	private	void	ApplyApiError(HttpStatusCode status)
	{
		// Statuses other than 400 and 403 set no message, so the dialog stays open with no error
		// shown.
		switch (status)
		{
			case HttpStatusCode.BadRequest:
				// Ancien mot de passe incorrect (ou pas d'ancien mot de passe lors d'une auto-modification).
				CurrentPasswordError = Resources.Validation_InvalidCurrentPassword;
				break;
			case HttpStatusCode.Forbidden:
				CurrentPasswordError = Resources.Validation_PermissionDenied;
				break;
		}
	}

	/// <summary>
	/// Typing into a field clears that field's error.
	/// </summary>
	partial void OnCurrentPasswordChanged(string value) => CurrentPasswordError = string.Empty;

	partial void OnPasswordConfirmationChanged(string value) => PasswordConfirmationError = string.Empty;
}
