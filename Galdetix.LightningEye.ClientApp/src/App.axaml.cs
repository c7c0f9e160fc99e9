/*
 * Starts the client for desktop or single-view use. The constructor builds a generic host whose
 * container, configuration and logging serve the whole app, and hands that host to ServiceLocator.
 * It then hooks exception logging and applies the stored or detected language. Avalonia next calls
 * Initialize to load the XAML, then OnFrameworkInitializationCompleted, which applies the saved
 * theme and creates the root window or view. Navigation is wired so the shell outlet's ready event
 * picks the login or main screen from the session state, and the main outlet's ready event shows
 * the map. The typed API client sends requests through auth and base-URL handlers to a socket
 * handler whose certificate check falls back to an internal CA check only for non-remote servers.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Galdetix.LightningEye.ClientApp.Enums;
using Galdetix.LightningEye.ClientApp.Helpers;
using Galdetix.LightningEye.ClientApp.Models;
using Galdetix.LightningEye.ClientApp.Services;
using Galdetix.LightningEye.ClientApp.ViewModels;
using Galdetix.LightningEye.ClientApp.Views;
using Galdetix.LightningEye.Shared.Logging;
using Galdetix.LightningEye.SharedUI.Helpers;
using Galdetix.LightningEye.SharedUI.Services;
using Galdetix.LightningEye.SharedUI.ViewModels;
using Galdetix.LightningEye.SharedUI.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Refit;
using Serilog;
using UXDivers.Navigation;
using UXDivers.Navigation.Avalonia;
using UXDivers.Navigation.Avalonia.Helpers;
using UXDivers.Navigation.Outlets;
using IHost = Microsoft.Extensions.Hosting.IHost;
using Path = System.IO.Path;

namespace Galdetix.LightningEye.ClientApp;

public class App : Application
{
    /// <summary>
    /// Read from user settings in the constructor and held until
    /// OnFrameworkInitializationCompleted, which Avalonia runs after Initialize has loaded the
    /// XAML.
    /// </summary>
    private AppThemePreference _initialTheme;

    public App()
    {
        // Built first because every later step, including the exception handlers and the settings
        // services, resolves from its container.
        Host = CreateHostBuilder().Build();

        // Gives ServiceLocator the host's provider before any window or view is created.
        ServiceLocator.Initialize(Host.Services);

        LoggingSetup.LogApplicationStartup("ClientApp");

        var logger = Host.Services.GetRequiredService<ILogger<App>>();
        RegisterUnhandledExceptionHandlers(logger);

        var sensorSettingsService = Host.Services.GetRequiredService<ISensorSettingsService>();
        var systemSettingsService = Host.Services.GetRequiredService<ISystemSettingsService>();

        var userSettings = systemSettingsService.GetUserSettings();
        // A language the user has chosen wins. When IsLanguageUserConfigured is false, any stored
        // Language value is ignored and the system language is detected instead.
        var language = userSettings.IsLanguageUserConfigured ? userSettings.Language : systemSettingsService.DetectSystemLanguage();
        systemSettingsService.ApplyLanguage(language);
        _initialTheme = userSettings.Theme;
    }

    /// <summary>
    /// Set once in the constructor; every instance-side service lookup in this class goes through
    /// it.
    /// </summary>
    private IHost Host { get; }

    private static void RegisterUnhandledExceptionHandlers(Microsoft.Extensions.Logging.ILogger logger)
    {
        UnhandledExceptionHandler.Register(logger);

        // Handled is left unset, so this handler only logs and does not mark the UI-thread
        // exception as handled.
        Dispatcher.UIThread.UnhandledException += (_, e) =>
            UnhandledExceptionHandler.LogException(logger, e.Exception, "DispatcherUnhandledException", "Unhandled exception on UI thread.");
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        var systemSettingsService = Host.Services.GetRequiredService<ISystemSettingsService>();
        systemSettingsService.ApplyTheme(_initialTheme);
        // Removes whichever data-validation plugin is first in Avalonia's global list, so the
        // effect depends on that list's order at this point.
        BindingPlugins.DataValidators.RemoveAt(0);

        // If the lifetime is neither of these two kinds, no root window or view is created.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime singleView)
        {
            singleView.MainView = new MainView();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static IHostBuilder CreateHostBuilder()
    {
        return Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration((ctx, cfg) =>
            {
                // The desktop start ships appsettings.json beside the program (RemoteAccess:UrlTemplate).
                cfg.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true);
                // Sources added later override earlier keys, so environment variables take
                // precedence over the shared logging settings and appsettings.json.
                cfg.AddSharedLoggingSettings().AddEnvironmentVariables();
            })
            .UseLogging()
            .ConfigureServices((context, services) =>
            {
                // Development logs go under the content root, e.g. <ContentRoot>/logs. Other
                // environments use CommonApplicationData plus fixed vendor and product folders,
                // then logs and ClientApp.
                var logFolder = context.HostingEnvironment.EnvironmentName == "Development"
                    ? Path.Combine(context.HostingEnvironment.ContentRootPath, "logs")
                    : Path.Combine(
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                            "Galdetix", "Lightning Eye"), "logs",
                        "ClientApp");
                // Creates every missing folder along the path and does nothing if it already
                // exists, so the file sink never starts without its directory.
                Directory.CreateDirectory(logFolder);
                var logFileFullPath = Path.Combine(logFolder, "log-.txt");

                // Done here because context.Configuration is only available once the configuration
                // sources above are built.
                LoggingSetup.SetFileSinkPath(context.Configuration, logFileFullPath);

                ConfigureServices(services);
                ConfigureApiClient(services);
            });
    }

    private static void ConfigureServices(IServiceCollection services)
    {
        // Root views are singletons. Dialog views and their view models are transient, so each
        // resolve yields a fresh instance with no state left from the previous dialog. Services
        // are singletons shared by all views.
        services.AddSingleton<MainView>()
            .AddSingleton<MainWindow>()

            // Transient services (new instances created on request)
            .AddTransient<AddUserDialogViewModel>()
            .AddTransient<AddUserDialogView>()
            .AddTransient<ChangePasswordViewModel>()
            .AddTransient<ChangePasswordView>()
            .AddTransient<ConfirmationViewModel>()
            .AddTransient<ConfirmationView>()
            .AddTransient<ExportDataDialogViewModel>()
            .AddTransient<ExportDataDialogView>()
            .AddTransient<SettingsResultViewModel>()
            .AddTransient<SettingsResultView>()
            .AddTransient<NotificationsViewModel>()
            .AddTransient<NotificationsView>()

            // Singleton Services

            .AddSingleton<IAppNavigationService, AppNavigationService>()
            .AddSingleton<IAudioPlaybackService, AudioPlaybackService>()
            .AddSingleton<IUnsavedChangesGuardService, UnsavedChangesGuardService>()

            .AddSingleton<IDialogService, DialogService>()
            .AddSingleton<IUserService, UserService>()
            .AddSingleton<ISystemSettingsService, SystemSettingsService>()
            .AddSingleton<ISensorSettingsService, SensorSettingsService>()
            .AddSingleton<INotificationsService, NotificationsService>()
            .AddSingleton<IFlashService, FlashService>()
            .AddSingleton<IMqttClientService, MqttClientService>()
            .AddSingleton<IDiscoveryServerService, DiscoveryServerService>()
            .AddSingleton<IAuthenticationService, AuthenticationService>()
            .AddSingleton<IApiBaseUrlService, ApiBaseUrlService>();


        ConfigureLogger();
        ConfigureNavigation(services);
    }

    private static void ConfigureNavigation(IServiceCollection services)
    {
        services.AddNavigation(navigationBuilder =>
        {
            // The behavior type is registered under the name given as the second argument.
            navigationBuilder.RegisterOutletHandlerBehavior<global::ClientApp.Helpers.ExtendedDelayedOutletRegisterBehavior>(
                "ExtendedDelayedOutletRegisterBehavior");
            navigationBuilder.WithDefaultOutlet("ShellRegion");
            // This ready action chooses the first screen. SetShellInitialView guards itself, so
            // repeated ready events navigate only once.
            navigationBuilder.RegisterOutletReadyAction("ShellRegion", (id, serviceProvider) =>
            {
                SetShellInitialView(serviceProvider);
            });
            // This action has no such guard, so the map is shown each time MainRegion reports
            // ready.
            navigationBuilder.RegisterOutletReadyAction("MainRegion", (_, serviceProvider) =>
            {
                SetMainInitialView(serviceProvider);
            });
            navigationBuilder.WithNavigationRegistry(navigationRegistryBuilder =>
            {
                navigationRegistryBuilder
                    .Register<LoginView, LoginViewModel>(false, "MainRegion")
                    .Register<MainView, MainViewModel>(false, "MainRegion")
                    .Register<MapView, MapViewModel>(false, "MainRegion")
                    .Register<LightningSettingsView, LightningSettingsViewModel>(false, "MainRegion")
                    .Register<SensorSettingsView, SensorSettingsViewModel>(false, "MainRegion")
                    .Register<AccessSettingsView, AccessSettingsViewModel>(false, "MainRegion")
                    .Register<UserSettingsView, UserSettingsViewModel>(false, "MainRegion")
                    .Register<AddUserDialogView, AddUserDialogViewModel>(false, "MainRegion")
                    .Register<ChangePasswordView, ChangePasswordViewModel>(false, "MainRegion")
                    .Register<ConfirmationView, ConfirmationViewModel>(false, "MainRegion")
                    .Register<ExportDataDialogView, ExportDataDialogViewModel>(false, "MainRegion")
                    .Register<SettingsResultView, SettingsResultViewModel>(false, "MainRegion")
                    .Register<NotificationsView, NotificationsViewModel>(false, "MainRegion");
            });
        });
    }

    /// <summary>
    /// Runs as async void from the outlet-ready callback, so the caller does not wait for the
    /// session check or the navigation to finish.
    /// </summary>
    private static async void SetShellInitialView(IServiceProvider serviceProvider)
    {
        if (_isShellInitialized)
            return;

        // The flag is set before the first await, so a second ready event that arrives while the
        // session check is pending returns at the guard instead of navigating twice.
        _isShellInitialized = true;

        var authService = serviceProvider.GetRequiredService<IAuthenticationService>();
        var hasValidSession = await authService.EnsureValidSessionAsync();

        var navService = serviceProvider.GetRequiredService<INavigationService>();
        // A valid session goes straight to MainViewModel in ShellRegion; otherwise LoginViewModel
        // is shown there.
        var result = hasValidSession
            ? await navService.NavigateAbsoluteAsync<MainViewModel>("ShellRegion")
            : await navService.NavigateAbsoluteAsync<LoginViewModel>("ShellRegion");
        if (!result.Succeeded)
            return;
    }

    private static async void SetMainInitialView(IServiceProvider serviceProvider)
    {
        var navService = serviceProvider.GetRequiredService<INavigationService>();
        // Shows the map as the first content of MainRegion. Like the shell method, its caller does
        // not await it.
        var result = await navService.NavigateAbsoluteAsync<MapViewModel>("MainRegion");
        if (!result.Succeeded)
            return;
    }

    private static void ConfigureLogger()
    {
        // The factory is disposed when the method returns. Passing false to AddSerilog keeps that
        // disposal from disposing the global Log.Logger.
        using var factory = LoggerFactory.Create(lb =>
        {
            lb.SetMinimumLevel(LogLevel.Information);
            lb.AddConsole();
            lb.AddSerilog(Log.Logger, false);
        });
    }

    /// <summary>
    /// Handlers added with AddHttpMessageHandler run in registration order. Each request passes
    /// AuthHeaderHandler, then BaseUrlOverrideHandler, then the socket handler. The auth handler
    /// reaches the authentication service through a Lazy, which resolves it on first use rather
    /// than when the pipeline is built.
    /// </summary>
    private static void ConfigureApiClient(IServiceCollection services)
    {
        // Enums go as numbers, as the server's minimal API reads them (Refit's default writes names).
        services.AddRefitClient<ILightningEyeApi>(new RefitSettings(new SystemTextJsonContentSerializer(new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))))
            .ConfigureHttpClient(c =>
            {
                c.BaseAddress = new Uri("https://placeholder.invalid");
                // The 30-second limit covers each whole request, including the time spent in every
                // handler.
                c.Timeout = TimeSpan.FromSeconds(30);
            })
            .ConfigurePrimaryHttpMessageHandler(sp =>
            {
                // Resolved once per primary handler. The validation callback reads IsRemote and
                // BaseUrl at each handshake, so later changes to this singleton reach new
                // connections.
                var baseUrlService = sp.GetRequiredService<IApiBaseUrlService>();
                // Connections are recycled after two minutes and closed after one idle minute, so
                // DNS is re-resolved on new connections.
                return new SocketsHttpHandler
                {
                    PooledConnectionLifetime = TimeSpan.FromMinutes(2),
                    PooledConnectionIdleTimeout = TimeSpan.FromMinutes(1),
                    SslOptions = new SslClientAuthenticationOptions
                    {
                        RemoteCertificateValidationCallback = (_, cert, _, errors) =>
                        {
                            // A certificate that passes the standard chain and name checks is
                            // accepted for any server.
                            if (errors == SslPolicyErrors.None)
                                return true;

                            // Remote servers get no exception to the standard checks, and a
                            // missing certificate is refused.
                            if (baseUrlService.IsRemote || cert == null)
                                return false;

                            var expectedHost = new Uri(baseUrlService.BaseUrl ?? "https://localhost").Host;
                            // CertificateHelper gets the certificate, the internal CA subject name
                            // and that host, and its result decides the handshake.
                            return CertificateHelper.CheckCertificate(new X509Certificate2(cert), "CN=LightningEye Internal CA", expectedHost);
                        }
                    }
                };
            })
            .AddHttpMessageHandler(sp =>
                new AuthHeaderHandler(
                    new Lazy<IAuthenticationService>(() => sp.GetRequiredService<IAuthenticationService>()),
                    sp.GetRequiredService<INavigationService>(),
                    sp.GetRequiredService<IApiBaseUrlService>(),
                    sp.GetRequiredService<ILogger<AuthHeaderHandler>>()))
            .AddHttpMessageHandler(sp =>
                new BaseUrlOverrideHandler(sp.GetRequiredService<IApiBaseUrlService>()));
    }

    /// <summary>
    /// Static, so the once-only shell navigation holds for the whole process, not per App instance.
    /// </summary>
    private static bool _isShellInitialized;
}
