/*
 * When navigation activates the view, loads the license through the license service and copies its
 * expiry date and status into observable properties for the view, with a progress loader shown
 * around the load. A null license sets the status to Unknown and hides the banner. Any exception
 * closes the loader, is logged, and is reported to the user in an OK confirmation dialog instead
 * of being rethrown.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Galdetix.LightningEye.ServerApp.Helpers;
using Galdetix.LightningEye.ServerApp.Services;
using Galdetix.LightningEye.SharedUI.Enums;
using Galdetix.LightningEye.SharedUI.Services;
using Galdetix.LightningEye.SharedUI.ViewModels;
using UXDivers.Navigation;
using Microsoft.Extensions.Logging;

namespace Galdetix.LightningEye.ServerApp.ViewModels;

public partial class LicenseViewModel : ViewModelBase, IActivatableAsync
{
	#region Private Fields
	private readonly ILicenseService _licenseService;
	private readonly IDialogService _dialogService;
	private readonly ILogger<LicenseViewModel> _logger;

	#endregion

	#region Observable Properties

	[ObservableProperty] private string _licenseKey = String.Empty;

	[ObservableProperty] private string _registeredTo = String.Empty;

	[ObservableProperty] private DateTimeOffset? _expirationDate;

	/// <summary>
	/// True after a license is loaded and false when the service returns none.
	/// </summary>
	[ObservableProperty] private bool _isLicenseBannerVisible;

	[ObservableProperty]
	private LicenseStatus _licenseStatus;

	#endregion

	#region Constructors
	public LicenseViewModel(ILicenseService licenseService, IDialogService dialogService,
		ILogger<LicenseViewModel> logger)
	{
		this._licenseService = licenseService;
		this._dialogService = dialogService;
		this._logger = logger;
	}
	#endregion

	#region Lifecycle Methods

	/// <summary>
	/// Runs on each activation, so the license is reloaded every time this view is navigated to.
	/// </summary>
	public async Task OnActivateAsync(NavigationRequest navigationRequest, CancellationToken cancellationToken)
	{
		try
		{
			_logger.LogDebug("Loading license information");

			await _dialogService.ShowProgressLoader("Loading license information", "Please wait...", false);

			var license = await _licenseService.LoadLicenseAsync();
			// A null result means no license is stored, which is not treated as an error.
			if (license != null)
			{
				ExpirationDate = license.ExpiryDate;
				LicenseStatus = license.LicenseStatus;
				IsLicenseBannerVisible = true;

				_logger.LogInformation(
					"License loaded: {LicenseId}, Status: {Status}, Expires: {ExpiryDate}",
					license.Id, license.LicenseStatus, license.ExpiryDate);
			}
			else
			{
				LicenseStatus = LicenseStatus.Unknown;
				IsLicenseBannerVisible = false;
				_logger.LogWarning("No license found");
			}

			// Closed here for the success path; the catch closes it separately so the loader does
			// not stay open when loading throws.
			await _dialogService.CloseProgressLoader();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to load license information");
			await _dialogService.CloseProgressLoader();

			await _dialogService.ShowDialogWithResult<ConfirmationViewModel>(new ConfirmationViewModel.Params(
				"Error",
				"Failed to load license information.",
				ConfirmationDialogType.Ok,
				true,
				null));
		}
	}

	#endregion
}
