/*
 * Holds the shell's navigation state: which section is selected, whether a license is active, the
 * unread notification count, and the list of sensors. The constructor subscribes to the
 * notification and license service events, seeds the unread count, then starts loading the license
 * status and the sensor ids. Event handlers post their property changes through Avalonia's UI
 * dispatcher. Each navigation command optionally switches the current sensor, marks its section as
 * selected and navigates the "MainRegion" region absolutely to that section's view model.
 * AppVersion reports the assembly's informational version without build metadata.
 */
using System;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Galdetix.LightningEye.ServerApp.Enums;
using Galdetix.LightningEye.ServerApp.Helpers;
using Galdetix.LightningEye.ServerApp.Models;
using Galdetix.LightningEye.ServerApp.Services;
using Galdetix.LightningEye.Shared.Helpers;
using Galdetix.LightningEye.SharedUI.Enums;
using UXDivers.Navigation;
using Galdetix.LightningEye.SharedUI.Services;
using Galdetix.LightningEye.SharedUI.ViewModels;

namespace Galdetix.LightningEye.ServerApp.ViewModels;

public partial class MainViewModel : ViewModelBase
{
	#region Moved fields
	private readonly INavigationService _navigationService;
	private readonly ILicenseService _licenseService;
	private readonly ISensorService _sensorService;
	private readonly IDialogService _dialogService;
	private readonly INotificationService _notificationService;
	private readonly ILogger<MainViewModel> _logger;

	#endregion

	#region Observable Properties

	[ObservableProperty]
	private NavItem _currentNavItem = NavItem.ServerSettings;

	[ObservableProperty]
	private bool _hasActiveLicense;

	[ObservableProperty]
	private int _notificationsCount;
	#endregion

	/// <summary>
	/// Rebuilt from the sensor service's ids each time LoadSensorsAsync runs.
	/// </summary>
	public ObservableCollection<SensorNavItem> Sensors { get; } = new();

	#region Constructors

	public MainViewModel(
		INavigationService navigationService,
		ILicenseService licenseService,
		ISensorService sensorService,
		IDialogService dialogService,
		INotificationService notificationService,
		ILogger<MainViewModel> logger)
	{
		this._navigationService = navigationService;
		this._licenseService = licenseService;
		this._sensorService = sensorService;
		this._dialogService = dialogService;
		this._notificationService = notificationService;
		this._logger = logger;

		// Subscribing before reading UnreadCount means changes raised after the subscription also
		// reach the badge, while the read seeds the starting value.
		_notificationService.UnreadCountChanged += UnreadCountChanged;
		NotificationsCount = _notificationService.UnreadCount;

		_licenseService.LicenseNotificationChanged += LicenseNotificationChanged;

		// Initialize the main view model
		InitializeAsync();
	}

	#endregion

	#region Methods

	/// <summary>
	/// Sensors are loaded only after the license status load completes without throwing.
	/// </summary>
	private async Task InitializeAsync()
	{
		await LoadLicenseStatusAsync();
		await LoadSensorsAsync();
	}

	private void UnreadCountChanged(int count)
	{
		// The new count is applied on the UI thread, so bound controls are updated there.
		Dispatcher.UIThread.Post(() => { NotificationsCount = count; });
	}

	/// <summary>
	/// Updates the license nav visibility when a license notification arrives.
	/// </summary>
	private void LicenseNotificationChanged(LicenseNotification? notification)
	{
		// A null notification is ignored; any non-null one sets HasActiveLicense to true, and this
		// handler never sets it back to false.
		if (notification == null)
			return;

		Dispatcher.UIThread.Post(() => { HasActiveLicense = true; });
	}

	private async Task LoadSensorsAsync()
	{
		try
		{
			var sensorIds = await _sensorService.GetSensorIdsAsync();

			// Cleared first so repeated loads replace the list rather than appending duplicates.
			Sensors.Clear();
			foreach (var sensorId in sensorIds)
			{
				Sensors.Add(new SensorNavItem(sensorId));
			}

			// Auto-select the first sensor if none is selected
			if (_sensorService.CurrentSensorId == null && Sensors.Count > 0)
			{
				// Only fills an empty selection; for ids "A" and "B" with no current sensor, "A"
				// becomes current, and an existing selection is kept.
				_sensorService.SetCurrentSensorId(Sensors[0].SensorId);
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to load sensors");
			await _dialogService.ShowDialogWithResult<ConfirmationViewModel>(new ConfirmationViewModel.Params(
				"Error",
				"Failed to load sensors.",
				ConfirmationDialogType.Ok,
				true,
				null));
		}
	}

	private async Task LoadLicenseStatusAsync()
	{
		var license = await _licenseService.LoadLicenseAsync();
		// Any non-null license counts as active here, whatever its LicenseStatus.
		HasActiveLicense = license != null;
	}
	
	public string AppVersion
	{
		get
		{
			var attribute = typeof(MainViewModel).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
			var version = attribute?.InformationalVersion ?? "1.0.0";
			// Drops build metadata after '+': "2.3.1+abc123" yields "2.3.1"; a missing attribute
			// yields "1.0.0", and "+abc123" leaves an empty string that also falls back to
			// "1.0.0".
			var cleanVersion = version.Split('+')[0].Trim();
			return !string.IsNullOrEmpty(cleanVersion) ? cleanVersion : "1.0.0";
		}
	}

	private void SetCurrentSensorIfNeeded(string? sensorId)
	{
		// A null or empty id leaves the current sensor unchanged, so these commands work without a
		// sensor argument.
		if (!string.IsNullOrEmpty(sensorId))
		{
			_sensorService.SetCurrentSensorId(sensorId);
		}
	}

	#endregion

	#region Commands

	[RelayCommand]
	private async Task GoToServerSettings()
	{
		// The selected section is updated before the navigation is awaited.
		CurrentNavItem = NavItem.ServerSettings;
		await _navigationService.NavigateAbsoluteAsync<ServerSettingsViewModel>("MainRegion");
	}
	[RelayCommand]
	private async Task GoToLicense(string sensorId)
	{
		SetCurrentSensorIfNeeded(sensorId);
		CurrentNavItem = NavItem.License;
		await _navigationService.NavigateAbsoluteAsync<LicenseViewModel>("MainRegion");
	}

	[RelayCommand]
	private async Task GoToRemoteAccess(string sensorId)
	{
		SetCurrentSensorIfNeeded(sensorId);
		CurrentNavItem = NavItem.RemoteAccess;
		await _navigationService.NavigateAbsoluteAsync<RemoteAccessViewModel>("MainRegion");
	}

	[RelayCommand]
	private async Task GoToNotifications(string sensorId)
	{
		SetCurrentSensorIfNeeded(sensorId);
		CurrentNavItem = NavItem.Notifications;
		await _navigationService.NavigateAbsoluteAsync<NotificationsViewModel>("MainRegion");
	}

	#endregion
}
