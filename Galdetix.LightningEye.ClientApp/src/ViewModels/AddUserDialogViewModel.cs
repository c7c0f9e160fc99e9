/*
 * Drives a dialog that either creates a user or edits an existing one, depending on whether
 * InitializeAsync receives an AppUser. InitializeAsync loads the fields and records username, role
 * and access as a baseline, which HasChanges compares against. Each bindable edit re-runs CanSave
 * for SaveCommand and clears that field's error. Save checks the password pair locally, sends a
 * create or update request, and either closes the dialog with the returned value or maps the HTTP
 * status to an inline error through ApplyApiError. Cancel closes the dialog with null.
 */
using System.Collections.ObjectModel;
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galdetix.LightningEye.ClientApp.Models;
using Galdetix.LightningEye.ClientApp.Services;
using Galdetix.LightningEye.Shared.Models;
using Galdetix.LightningEye.SharedUI.Services;
using Galdetix.LightningEye.SharedUI.ViewModels;

namespace Galdetix.LightningEye.ClientApp.ViewModels;

public partial class AddUserDialogViewModel : BaseDialogViewModel
{
	private readonly IDialogService  _dialogService;
	private readonly IUserService    _userService;
	private readonly IAuthenticationService _authService;

	/// <summary>
	/// Baseline captured in InitializeAsync; HasChanges compares the live fields against these to
	/// decide whether an edit can be saved.
	/// </summary>
	private string      _initialUsername = string.Empty;
	private string      _initialPrimaryRole = "USER";
	private AccessScope _initialAccess = AccessScope.Plant;

	[ObservableProperty]
	private string _usernameError = string.Empty;

	[ObservableProperty]
	private string _passwordConfirmationError = string.Empty;

	[ObservableProperty]
	private string _currentPasswordError = string.Empty;

	[ObservableProperty]
	private string _title = Assets.Resources.AddUser_Title_Add;

	[ObservableProperty]
	private bool _isEditMode;

	[ObservableProperty]
	private bool _isEditingSelf;

	/// <summary>
	/// Only sent to the backend and required by CanSave when the signed-in user is editing their
	/// own account and typing a new password.
	/// </summary>
	[ObservableProperty]
	[NotifyCanExecuteChangedFor( nameof( SaveCommand ) )]
	private string _currentPassword = string.Empty;

	[ObservableProperty]
	private string _userId = string.Empty;

	[ObservableProperty]
	[NotifyCanExecuteChangedFor( nameof( SaveCommand ) )]
	private string _username = string.Empty;

	[ObservableProperty]
	[NotifyCanExecuteChangedFor( nameof( SaveCommand ) )]
	private string _password = string.Empty;

	[ObservableProperty]
	[NotifyCanExecuteChangedFor( nameof( SaveCommand ) )]
	private string _passwordConfirmation = string.Empty;

	[ObservableProperty]
	[NotifyCanExecuteChangedFor( nameof( SaveCommand ) )]
	private string _primaryRole = "USER";

	[ObservableProperty]
	[NotifyCanExecuteChangedFor( nameof( SaveCommand ) )]
	private AccessScope _access = AccessScope.Plant;

	public AddUserDialogViewModel(
		IDialogService          dialogService,
		IUserService            userService,
		IAuthenticationService  authService
	)
	{
		this._dialogService = dialogService;
		this._userService   = userService;
		this._authService   = authService;

		// Offers every AccessScope value as a choice; roles are limited to the two fixed strings
		// below.
		AccessScopeOptions = new ObservableCollection<AccessScope>( Enum.GetValues<AccessScope>().Cast<AccessScope>() );
		RoleOptions  = new ObservableCollection<string> { "ADMIN", "USER" };
		PrimaryRole  = "USER";
		Access       = AccessScope.Plant;

		// Notify IsPasswordEnabled when Username changes so the disable
		// state reacts to the user's input live.
		base.WatchProperties( () => OnPropertyChanged( nameof( IsPasswordEnabled ) ), nameof( Username ) );
	}

	/// <summary>
	/// Errors and CurrentPassword are reset first so a reused dialog never shows the previous
	/// attempt's messages or password.
	/// </summary>
	public override Task InitializeAsync( object? param )
	{
		ClearFieldErrors();
		CurrentPassword = string.Empty;

		if ( param is AppUser user )
		{
			var me = this._authService.GetAppUser();
			// A signed-in user with a null or empty Id never counts as self, so CurrentPassword is
			// only demanded when both Ids are real and equal.
			IsEditingSelf = me != null && !string.IsNullOrEmpty( me.Id ) && me.Id == user.Id;

			UserId     = user.Id;
			Username   = user.Username;
			// Only the first role is shown; null or empty Roles falls back to "USER".
			PrimaryRole = user.Roles?.FirstOrDefault() ?? "USER";
			Access     = user.Access;
			Password   = string.Empty;
			PasswordConfirmation = string.Empty;

			// Taken after the assignments above, so the baseline includes the "USER" fallback and
			// an unmodified user shows HasChanges false.
			this._initialUsername    = user.Username;
			this._initialPrimaryRole = PrimaryRole;
			this._initialAccess      = Access;

			IsEditMode = true;
			Title      = Assets.Resources.AddUser_Title_Edit;
		}
		else
		{
			// Add mode resets everything to the same defaults as the field initializers so a
			// dialog reused after an edit starts blank.
			IsEditingSelf        = false;
			UserId               = string.Empty;
			Username             = string.Empty;
			Password             = string.Empty;
			PasswordConfirmation = string.Empty;

			this._initialUsername    = string.Empty;
			this._initialPrimaryRole = "USER";
			this._initialAccess      = AccessScope.Plant;
			PrimaryRole              = "USER";
			Access                   = AccessScope.Plant;

			Title = Assets.Resources.AddUser_Title_Add;
			IsEditMode = false;
		}

		return Task.CompletedTask;
	}

    /// <summary>
    /// Disabled while adding until the user has typed something into Username.
    /// Always enabled in edit mode.
    /// </summary>
    public bool IsPasswordEnabled => IsEditMode || !string.IsNullOrWhiteSpace( Username );

    /// <summary>
    /// True when any editable field has diverged from the original user.
    /// Always false in add mode.
    /// </summary>
    public bool HasChanges =>
        IsEditMode &&
        (
            !string.Equals( Username?.Trim(), this._initialUsername, StringComparison.Ordinal ) ||
            PrimaryRole != this._initialPrimaryRole ||
            Access != this._initialAccess ||
            !string.IsNullOrEmpty( Password ) ||
            !string.IsNullOrEmpty( PasswordConfirmation )
        );

    public ObservableCollection<AccessScope> AccessScopeOptions { get; }
    public ObservableCollection<string> RoleOptions { get; }

	/// <summary>
	/// Only checks presence; whether the two passwords match is checked later in Save. Example:
	/// editing another user and typing only Password "x" gives HasChanges true, a non-empty pair,
	/// not self, non-blank Password, so Save is enabled.
	/// </summary>
	private bool CanSave()
	{
		if ( IsEditMode )
		{
			// Edit mode: Save is disabled until something has actually
			// diverged from the loaded user.
			if ( !this.HasChanges )
			{
				return false;
			}

			// Password pair is optional in edit mode. Require currentPassword
			// when the caller is changing their own password.
			if ( string.IsNullOrEmpty( Password ) && string.IsNullOrEmpty( PasswordConfirmation ) )
			{
				// Both password fields empty means no password change, so a role, access or
				// username change alone is enough.
				return true;
			}

			if ( this.IsEditingSelf && string.IsNullOrWhiteSpace( CurrentPassword ) )
			{
				return false;
			}

			// Filling only the confirmation leaves Password empty and keeps Save disabled.
			return !string.IsNullOrWhiteSpace( Password );
		}
		return
			!string.IsNullOrWhiteSpace( Username ) &&
			!string.IsNullOrWhiteSpace( Password ) &&
			!string.IsNullOrWhiteSpace( PasswordConfirmation );
    }

    /// <summary>
    /// Typing into a field removes its inline error, including one set by the server.
    /// </summary>
    partial void OnCurrentPasswordChanged( string value )
    {
        CurrentPasswordError = string.Empty;
    }

    partial void OnUsernameChanged( string value )
    {
        UsernameError = string.Empty;
    }

    partial void OnPasswordConfirmationChanged( string value )
    {
        PasswordConfirmationError = string.Empty;
    }

    [RelayCommand]
    private async Task Cancel()
    {
        // A null result is what the caller receives when the dialog is dismissed without saving.
        await this._dialogService.CloseDialogWithResult<object?>( null );
    }

    [RelayCommand( CanExecute = nameof( CanSave ) )]
    private async Task Save()
    {
        // Cleared before validating so only errors from this attempt remain.
        ClearFieldErrors();

        // For add mode, the password pair is required and must match locally
        // before the backend ever sees it. Edit mode treats the pair as
        // "change password if filled".
        if ( !IsEditMode && ( Password != PasswordConfirmation ) )
        {
            this.PasswordConfirmationError = Assets.Resources.Validation_PasswordsDoNotMatch;
            return;
        }

        if ( IsEditMode )
        {
            // Compared only if either field has text; both empty means the password is left
            // unchanged.
            if ( ( !string.IsNullOrEmpty( Password ) || !string.IsNullOrEmpty( PasswordConfirmation ) ) && ( Password != PasswordConfirmation ) )
            {
                this.PasswordConfirmationError = Assets.Resources.Validation_PasswordsDoNotMatch;
                return;
            }
        }

        if ( IsEditMode )
        {
            // Decided by Password alone; CanSave has already ensured Password is non-blank
            // whenever the confirmation is filled.
            bool isChangingPassword = !string.IsNullOrEmpty( Password );

            // Null password fields tell the request no password change is made; CurrentPassword
            // goes along only for a self password change.
            var request = new UpdateUserRequest(
                Username.Trim(),
                isChangingPassword ? Password : null,
                string.IsNullOrEmpty( PasswordConfirmation ) ? null : PasswordConfirmation,
                this.IsEditingSelf && isChangingPassword ? CurrentPassword : null,
                PrimaryRole ?? "USER",
                Access
            );

            var result = await this._userService.UpdateUserAsync( UserId, request );
            if ( result.IsSuccess && ( result.Value != null ) )
            {
                await this._dialogService.CloseDialogWithResult( result.Value );
                return;
            }

            // The flag lets a 400 be shown as a wrong current password rather than a generic
            // failure.
            ApplyApiError( result.Status, this.IsEditingSelf && isChangingPassword );
            return;
        }

        var createRequest = new CreateUserRequest(
            Username.Trim(),
            Password ?? string.Empty,
            PasswordConfirmation ?? string.Empty,
            PrimaryRole ?? "USER",
            Access
        );

        var createResult = await this._userService.CreateUserAsync( createRequest );
        if ( createResult.IsSuccess && ( createResult.Value != null ) )
        {
            await this._dialogService.CloseDialogWithResult( createResult.Value );
            return;
        }

        // No self flag is passed here, so a 400 on create falls to the generic message.
        ApplyApiError( createResult.Status );
    }

    private void ClearFieldErrors()
    {
        UsernameError = string.Empty;
        PasswordConfirmationError = string.Empty;
        CurrentPasswordError = string.Empty;
    }

    /// <summary>
    /// Maps an HTTP failure to the appropriate inline field error.
    /// - Conflict (409)    → Username already taken.
    /// - Forbidden (403)   → permission denied, shown in the username error slot.
    /// - BadRequest (400)  → in self-password-change scenarios, shown in the
    ///                       currentPassword slot.
    /// - anything else     → generic operation-failed message attached to
    ///                       username.
    /// </summary>
    private void ApplyApiError( HttpStatusCode status, bool isSelfPasswordChange = false )
    {
        // Example: a 400 while editing another user matches no case with the when clause false and
        // shows Common_OperationFailed under the username.
        switch ( status )
        {
            case HttpStatusCode.Conflict:
                this.UsernameError = Assets.Resources.Validation_UsernameAlreadyExists;
                break;

            case HttpStatusCode.Forbidden:
                this.UsernameError = Assets.Resources.Validation_PermissionDenied;
                break;

            case HttpStatusCode.BadRequest when isSelfPasswordChange:
                this.CurrentPasswordError = Assets.Resources.Validation_InvalidCurrentPassword;
                break;

            default:
                this.UsernameError = Assets.Resources.Common_OperationFailed;
                break;
        }
    }
}
