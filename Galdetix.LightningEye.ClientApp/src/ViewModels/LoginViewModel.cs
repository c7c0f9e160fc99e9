/*
 * Drives the login screen, choosing one of three start-up paths in OnInitializedAsync: prefill the
 * serial number for a repeat login, try automatic login against a stored base URL, or discover a
 * local server and then try automatic login. Automatic and manual logins both finish in
 * TryCompleteLoginAsync, which connects MQTT and then either navigates to the main view or logs
 * out and shows an error dialog. The visibility properties are computed from IsDiscovering,
 * IsLogingIn and ConnectionState, and watchers registered in the constructor re-raise them.
 * Connection progress arrives through an MQTT service event and is applied on the UI thread.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Galdetix.LightningEye.ClientApp.Assets;
using Galdetix.LightningEye.ClientApp.Enums;
using Galdetix.LightningEye.ClientApp.Services;
using Galdetix.LightningEye.SharedUI.Enums;
using Galdetix.LightningEye.SharedUI.Services;
using Galdetix.LightningEye.SharedUI.ViewModels;
using UXDivers.Navigation;

// ReSharper disable PartialMethodWithSinglePart

namespace Galdetix.LightningEye.ClientApp.ViewModels;

public partial class LoginViewModel : ViewModelBase, IActivatable, IInitializableAsync
{
	private readonly INavigationService _navigationService;
	private readonly IAuthenticationService _authenticationService;
	private readonly IMqttClientService _mqttClientService;
	private readonly IDiscoveryServerService _discoveryServerService;
	private readonly IDialogService _dialogService;
	private readonly IApiBaseUrlService _apiBaseUrlService;
	private readonly ILogger<LoginViewModel> _logger;

	/// <summary>
	/// Changing IsBusy re-evaluates LoginCommand's CanExecute, so the command stays disabled while
	/// a manual login runs.
	/// </summary>
	[ObservableProperty] [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
	private bool isBusy;

	[ObservableProperty]
	private string username;

	[ObservableProperty]
	private string password;

	[ObservableProperty]
	private string serialNumber;

	[ObservableProperty]
	private string serialNumberErrorMessage;

	[ObservableProperty]
	private string usernameErrorMessage;

	[ObservableProperty]
	private string passwordErrorMessage;

	[ObservableProperty]
	private string statusInfo;

	[ObservableProperty]
	private bool rememberMe;

	[ObservableProperty]
	private bool serialNumberHasError;

	[ObservableProperty]
	private bool usernameHasError;

	[ObservableProperty]
	private bool passwordHasError;

	[ObservableProperty]
	private double connectionProgress;

	[ObservableProperty]
	private MqttConnectionState connectionState;

	[ObservableProperty]
	private int connectionProgressPercent;

	[ObservableProperty]
	private bool isDiscovering;

	[ObservableProperty]
	private bool isLogingIn;

	/// <summary>
	/// ShowSerialNumberEntry depends on this flag, so its change notification is raised alongside.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ShowSerialNumberEntry))]
	private bool useRemoteConnection;

	public LoginViewModel(INavigationService navigationService, IAuthenticationService authenticationService,
		IMqttClientService mqttClientService, IDiscoveryServerService discoveryServerService,
		IDialogService dialogService, IApiBaseUrlService apiBaseUrlService, ILogger<LoginViewModel> logger)
	{
		_navigationService = navigationService;
		_authenticationService = authenticationService;
		_mqttClientService = mqttClientService;
		_discoveryServerService = discoveryServerService;
		_dialogService = dialogService;
		_apiBaseUrlService = apiBaseUrlService;
		_logger = logger;

		_mqttClientService.ConnectionProgressReported += OnConnectionProgressReported;

		// Each watcher clears a field's error once that field holds non-whitespace text, so an
		// error set by ValidateFields disappears as the user types.
		WatchProperties(ClearSerialNumberError, nameof(SerialNumber));
		WatchProperties(ClearUsernameError, nameof(Username));
		WatchProperties(ClearPasswordError, nameof(Password));
		// These four properties are computed and have no backing fields, so they are re-announced
		// whenever any of the three properties they read changes.
		WatchProperties(
			() =>
			{
				OnPropertyChanged(nameof(ShowMqttProgress));
				OnPropertyChanged(nameof(ShowLoginForm));
				OnPropertyChanged(nameof(ShowInitialLoader));
				OnPropertyChanged(nameof(InitialLoaderMessage));
			},
			nameof(IsDiscovering), nameof(IsLogingIn), nameof(ConnectionState)
		);
	}

	public async Task OnInitializedAsync(INavigationParameters parameters, CancellationToken ct)
	{
		// If this is a next-login scenario, pre-populate serial number from the last login
		if (_apiBaseUrlService.ShowSerialOnNextLogin)
		{
			// ShowRemoteAccessToggle is a plain property without change notification, so every
			// branch raises its change and that of ShowSerialNumberEntry explicitly.
			ShowRemoteAccessToggle = !_apiBaseUrlService.IsRemote;
			UseRemoteConnection = _apiBaseUrlService.IsRemote;
			SerialNumber = _apiBaseUrlService.LastSerialNumber ?? string.Empty;
			IsDiscovering = false;
			OnPropertyChanged(nameof(ShowRemoteAccessToggle));
			OnPropertyChanged(nameof(ShowSerialNumberEntry));
		}
		else if (!string.IsNullOrEmpty(_apiBaseUrlService.BaseUrl) &&
		         !string.IsNullOrEmpty(_apiBaseUrlService.BaseMqttUrl))
		{
			// Setting IsLogingIn shows the initial loader with the logging-in message.
			// TryAutoLoginAsync or TryCompleteLoginAsync clears it again.
			IsLogingIn = true;
			var autoLoginSucceeded = await TryAutoLoginAsync();

			if (!autoLoginSucceeded)
			{
				ShowRemoteAccessToggle = !_apiBaseUrlService.IsRemote;
				OnPropertyChanged(nameof(ShowRemoteAccessToggle));
				OnPropertyChanged(nameof(ShowSerialNumberEntry));
			}
		}
		else
		{
			// With no stored URLs, the loader shows the discovering message until the finally
			// block clears the flag.
			IsDiscovering = true;

			try
			{
				var discoveredIp = await _discoveryServerService.DiscoverAsync(9999, 9998, 2500, 10000, true, ct);

				if (discoveredIp != null)
				{
					// The discovered address becomes an https base URL and is marked as local
					// rather than remote.
					var httpsUrl = $"https://{discoveredIp}";
					_apiBaseUrlService.SetBaseUrl(httpsUrl, isRemote: false);
					IsDiscovering = false;

					IsLogingIn = true;
					var autoLoginSucceeded = await TryAutoLoginAsync();

					if (!autoLoginSucceeded)
					{
						// The toggle appears only when a local server was found but automatic
						// login failed. When nothing was found it stays hidden, which makes
						// ShowSerialNumberEntry true and requires a serial number.
						ShowRemoteAccessToggle = true;
					}
				}
				else
				{
					ShowRemoteAccessToggle = false;
				}
			}
			finally
			{
				// Running in finally clears the discovering state and refreshes the toggle even
				// when DiscoverAsync throws or is cancelled.
				IsDiscovering = false;
				OnPropertyChanged(nameof(ShowRemoteAccessToggle));
				OnPropertyChanged(nameof(ShowSerialNumberEntry));
			}
		}
	}

	/// <summary>
	/// Example: with both flags false, Connecting or Connected shows the progress view, while
	/// Disconnected shows the login form instead.
	/// </summary>
	public bool ShowMqttProgress =>
		!IsDiscovering && !IsLogingIn &&
		(ConnectionState == MqttConnectionState.Connecting || ConnectionState == MqttConnectionState.Connected);

	public bool ShowLoginForm =>
		!IsDiscovering && !IsLogingIn && ConnectionState == MqttConnectionState.Disconnected;

	public bool ShowInitialLoader => IsDiscovering || IsLogingIn;

	public string InitialLoaderMessage => IsLogingIn ? Resources.Login_LoggingIn : Resources.Login_Discovering;
	public bool ShowRemoteAccessToggle { get; private set; }

	/// <summary>
	/// The serial entry is shown when the toggle is hidden, for example when no server was
	/// discovered, or when the user turns on remote connection.
	/// </summary>
	public bool ShowSerialNumberEntry => !ShowRemoteAccessToggle || UseRemoteConnection;

	private bool CanLogin => !IsBusy;

	/// <summary>
	/// Tries two fixed credential pairs in order and returns the MQTT completion result for the
	/// first that succeeds. When both fail, it clears IsLogingIn so the login form can appear.
	/// </summary>
	private async Task<bool> TryAutoLoginAsync()
	{
		var result = await _authenticationService.LoginAsync(
			"admin",
			"admin",
			rememberMe: false
		);

		if (result == LoginResult.Success)
		{
			_logger.LogInformation("Auto-login successful with DefaultAdminCredentials");
			IsDiscovering = false;
			return await TryCompleteLoginAsync("admin");
		}

		result = await _authenticationService.LoginAsync(
			"local",
			"local",
			rememberMe: false
		);

		if (result == LoginResult.Success)
		{
			_logger.LogInformation("Auto-login successful with DefaultLocalCredentials");
			IsDiscovering = false;
			return await TryCompleteLoginAsync("local");
		}

		_logger.LogDebug("Auto-login failed with both default credentials, showing manual login");
		IsLogingIn = false;
		return false;
	}

	private async Task<bool> TryCompleteLoginAsync(string username)
	{
		// Clearing IsLogingIn before connecting lets ShowMqttProgress turn true as soon as
		// progress events move ConnectionState to Connecting.
		IsLogingIn = false;

		var connectionResult = await _mqttClientService.ConnectAndSubscribeDiscoveryAsync(username);

		if (connectionResult == MqttConnectionResult.Success)
		{
			// After a successful connection it waits one second, then posts navigation to the UI
			// thread. It returns true without awaiting the navigation.
			await Task.Delay(1000);

			Dispatcher.UIThread.Post(() =>
				_navigationService.NavigateAbsoluteAsync<MainViewModel>("ShellRegion")
			);
			return true;
		}

		// On an MQTT failure the authenticated session is ended, so the user is back at login with
		// no half-established session.
		await _authenticationService.LogoutAsync();
		await ShowMqttErrorDialogAsync(connectionResult);
		return false;
	}

	private Task ShowMqttErrorDialogAsync(MqttConnectionResult result)
	{
		// Results not listed fall back to the unknown-error message.
		var message = result switch
		{
			MqttConnectionResult.ConnectionFailed => Resources.Login_Error_Mqtt_ConnectionFailed,
			MqttConnectionResult.DiscoveryTimeout => Resources.Login_Error_Mqtt_DiscoveryTimeout,
			MqttConnectionResult.ConfigTimeout => Resources.Login_Error_Mqtt_ConfigTimeout,
			MqttConnectionResult.CertificateError => Resources.Login_Error_Mqtt_CertificateError,
			_ => Resources.Login_Error_Mqtt_Unknown
		};

		return _dialogService.ShowDialogWithResult<ConfirmationViewModel>(
			new ConfirmationViewModel.Params(
				Resources.Login_Error_Mqtt_Title,
				message,
				ConfirmationDialogType.Ok
			)
		);
	}

	private Task ShowLoginErrorDialogAsync(LoginResult result)
	{
		var message = result switch
		{
			LoginResult.InvalidCredentials => Resources.Login_Error_InvalidCredentials,
			LoginResult.AccessDenied => Resources.Login_Error_AccessDenied,
			LoginResult.NetworkError => Resources.Login_Error_NetworkError,
			LoginResult.ServerError => Resources.Login_Error_ServerError,
			_ => Resources.Login_Error_UnknownError
		};

		return _dialogService.ShowDialogWithResult<ConfirmationViewModel>(
			new ConfirmationViewModel.Params(
				Resources.Login_Error_Title,
				message,
				ConfirmationDialogType.Ok
			)
		);
	}

	/// <summary>
	/// This only clears errors, and ValidateFields is what sets them. Whitespace-only input leaves
	/// an existing error in place.
	/// </summary>
	private void ClearSerialNumberError()
	{
		if (!string.IsNullOrWhiteSpace(SerialNumber))
		{
			SerialNumberHasError = false;
			SerialNumberErrorMessage = string.Empty;
		}
	}

	private void ClearUsernameError()
	{
		if (!string.IsNullOrWhiteSpace(Username))
		{
			UsernameHasError = false;
			UsernameErrorMessage = string.Empty;
		}
	}

	private void ClearPasswordError()
	{
		if (!string.IsNullOrWhiteSpace(Password))
		{
			PasswordHasError = false;
			PasswordErrorMessage = string.Empty;
		}
	}

	private void OnConnectionProgressReported(object sender, MqttConnectionProgressEventArgs e)
	{
		// Invoke runs the update synchronously on the UI thread, because the service may raise the
		// event from another thread. The cast truncates, so a Progress of 0.456 shows as 45
		// percent.
		Dispatcher.UIThread.Invoke(() =>
		{
			StatusInfo = e.Message;
			ConnectionProgress = e.Progress;
			ConnectionState = e.State;
			ConnectionProgressPercent = (int)(e.Progress * 100);
		});
	}

	/// <summary>
	/// All three checks run instead of stopping at the first failure, so every empty field is
	/// flagged at once. The serial number is required only while its entry is visible.
	/// </summary>
	private bool ValidateFields()
	{
		var isValid = true;

		if (ShowSerialNumberEntry && string.IsNullOrWhiteSpace(SerialNumber))
		{
			SerialNumberHasError = true;
			SerialNumberErrorMessage = Resources.Validation_SerialNumberRequired;
			isValid = false;
		}

		if (string.IsNullOrWhiteSpace(Username))
		{
			UsernameHasError = true;
			UsernameErrorMessage = Resources.Validation_UsernameRequired;
			isValid = false;
		}

		if (string.IsNullOrWhiteSpace(Password))
		{
			PasswordHasError = true;
			PasswordErrorMessage = Resources.Validation_PasswordRequired;
			isValid = false;
		}

		return isValid;
	}

	[RelayCommand(CanExecute = nameof(CanLogin))]
	private async Task Login()
	{
		if (!ValidateFields())
		{
			return;
		}

		// The base URL is derived from the serial number before authenticating, so the login
		// request goes to that server.
		if (ShowSerialNumberEntry)
		{
			_apiBaseUrlService.SetBaseUrlFromSerial(SerialNumber);
		}

		// IsBusy is set only after validation passes, so an invalid form never disables the
		// command.
		IsBusy = true;

		try
		{
			var result = await _authenticationService.LoginAsync(Username, Password, RememberMe);

			if (result == LoginResult.Success)
			{
				_logger.LogInformation("Login successful for user {Username}", Username);

				// The URL is persisted only when RememberMe is set and the login succeeded.
				if (RememberMe)
				{
					_apiBaseUrlService.PersistUrl();
				}

				// The returned bool is ignored because TryCompleteLoginAsync shows its own error
				// dialog.
				await TryCompleteLoginAsync(Username);
			}
			else
			{
				_logger.LogWarning("Failed login attempt for user {Username}", Username);
				await ShowLoginErrorDialogAsync(result);
			}
		}
		catch (Exception e)
		{
			_logger.LogError(e, "Unexpected error during login");
			await ShowLoginErrorDialogAsync(LoginResult.UnknownError);
		}
		finally
		{
			// Resetting IsBusy in finally re-enables LoginCommand on every path, including errors.
			IsBusy = false;
		}
	}
}
