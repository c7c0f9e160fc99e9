/*
 * Builds and starts a generic host as soon as the Avalonia application object is constructed, and
 * hands its service provider to ServiceLocator before anything else can resolve services. The host
 * reads configuration from shared logging settings, from appsettings.json (embedded resource
 * first, then a file), from an optional per-environment file, and from environment variables. It
 * also registers singleton services, the navigation regions and two Refit clients, one of which
 * sends HTTP over a local named pipe instead of TCP. After Avalonia finishes initializing, the
 * lifetime type decides whether a window or a bare view becomes the root, and outlet-ready
 * callbacks fill the shell and main regions with their first views.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Serilog;
using System;
using System.IO;
using System.Net.Http;
using Refit;
using Galdetix.LightningEye.ServerApp.Services;
using Galdetix.LightningEye.ServerApp.Configuration;
using Galdetix.LightningEye.ServerApp.ViewModels;
using Galdetix.LightningEye.ServerApp.Views;
using Galdetix.LightningEye.Shared.Logging;
using Galdetix.LightningEye.SharedUI.Services;
using Galdetix.LightningEye.SharedUI.ViewModels;
using Galdetix.LightningEye.SharedUI.Views;
using UXDivers.Navigation;
using UXDivers.Navigation.Avalonia;
using UXDivers.Navigation.Avalonia.Helpers;
using UXDivers.Navigation.Outlets;
using UXDivers.Navigation.Resolution;
using Galdetix.LightningEye.SharedUI.Helpers;
using System.Net.Sockets;
using System.IO.Pipes;

namespace Galdetix.LightningEye.ServerApp;

public partial class App : Avalonia.Application
{
    private IHost Host { get; }

    public App()
    {
        // Build must come before ServiceLocator.Initialize, because Host.Services exists only
        // after the host is built; a configuration error thrown during Build aborts construction
        // of App.
        Host = CreateHostBuilder().Build();
        ServiceLocator.Initialize(Host.Services);

        LoggingSetup.LogApplicationStartup("ServerApp");

        // The task is not awaited, so the constructor returns while hosted services such as
        // NotificationService are still starting.
        Host.StartAsync();
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Remove the default data validation
        BindingPlugins.DataValidators.RemoveAt(0);

        // A desktop lifetime gets a window and a single-view lifetime gets a view; any other
        // lifetime gets neither.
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
        // Sources added in this callback come after the defaults, and later sources override
        // earlier ones, so environment variables win over both JSON files.
        return Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration((ctx, cfg) =>
            {
                // Shared logging settings go in first, so matching keys in the JSON files can
                // override them.
                LoggingSetup.AddSharedLoggingSettings(cfg);
                var basePath = AppContext.BaseDirectory;
                cfg.SetBasePath(basePath);

                // The embedded copy is preferred; the file next to the executable is read only
                // when no resource has this exact name.
                var embedded = typeof(App).Assembly.GetManifestResourceStream("appsettings.json");
                if (embedded != null)
                {
                    cfg.AddJsonStream(embedded);
                }
                else
                {
                    var generatedPath = Path.Combine(basePath, "appsettings.json");
                    if (File.Exists(generatedPath))
                    {
                        cfg.AddJsonStream(File.OpenRead(generatedPath));
                    }
                    else
                    {
                        // With neither source present, this exception stops the host build and
                        // therefore the App constructor.
                        throw new FileNotFoundException("appsettings.json not found as embedded resource or file");
                    }
                }

                // For example, environment "Production" looks for appsettings.Production.json in
                // the base directory, and the file is skipped if it is absent.
                var env = ctx.HostingEnvironment.EnvironmentName;
                var envAppSettings = Path.Combine(basePath, $"appsettings.{env}.json");
                if (File.Exists(envAppSettings))
                {
                    cfg.AddJsonStream(File.OpenRead(envAppSettings));
                }

                cfg.AddEnvironmentVariables();
            })
            .ConfigureServices((context, services) =>
            {
                string logsRoot;
                // In Development, logs go under the content root; in any other environment they go
                // under the machine-wide application data folder, in a per-app subfolder.
                if (context.HostingEnvironment.EnvironmentName == "Development")
                {
                    logsRoot = Path.Combine(context.HostingEnvironment.ContentRootPath, "logs");
                }
                else
                {
                    var baseLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Galdetix", "Lightning Eye");
                    logsRoot = Path.Combine(baseLogPath, "logs", "ServerApp");
                }
                // CreateDirectory also creates missing parent folders and does nothing when the
                // folder already exists.
                Directory.CreateDirectory(logsRoot);

                var logPath = Path.Combine(logsRoot, "log-.txt");
                LoggingSetup.SetFileSinkPath(context.Configuration, logPath);

                // Binds the ServerSettings section so that consumers can receive it through the
                // options pattern.
                services.Configure<ServerSettings>(context.Configuration.GetSection("ServerSettings"));

                ConfigureServices(services);
                ConfigureApiClient(services, context.Configuration);
            })
            .UseLogging();
    }

    private static void ConfigureServices(IServiceCollection services)
    {
        // Services
        services.AddSingleton<MainView>();
        services.AddSingleton<MainWindow>();

        services.AddSingleton<ISensorService, SensorService>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<IServerSettingsService, ServerSettingsService>();
        services.AddSingleton<ISerialService, SerialService>();
        // One NotificationService instance serves three roles: the concrete type,
        // INotificationService and a hosted service. The factories resolve that same singleton, so
        // a separate hosted-service registration would not create a second copy.
        services.AddSingleton<NotificationService>();
        services.AddSingleton<INotificationService>(sp => sp.GetRequiredService<NotificationService>());
        services.AddHostedService(sp => sp.GetRequiredService<NotificationService>());
        services.AddSingleton<ITunnelService, TunnelService>();

        ConfigureLogger();

        ConfigureNavigation(services);
    }

    private static void ConfigureNavigation(IServiceCollection services)
    {
        services.AddNavigation(navigationBuilder =>
        {
            // Configure the default outlet used when navigating to a view without specifying a region.
            navigationBuilder.WithDefaultOutlet("ShellRegion");

            // Initial views are set from outlet-ready callbacks, because navigating into a region
            // only works once its outlet exists.
            navigationBuilder.RegisterOutletReadyAction("ShellRegion", (id, serviceProvider) =>
            {
                SetShellInitialView(serviceProvider);
            });

            navigationBuilder.RegisterOutletReadyAction("MainRegion", (id, serviceProvider) =>
            {
                SetMainInitialView(serviceProvider);
            });

            // Add abstract navigation registration
            navigationBuilder.WithNavigationRegistry(navigationRegistryBuilder =>
            {
                // Register all views and their corresponding view models
                navigationRegistryBuilder.Register<MainView, MainViewModel>(region: "MainRegion");
                navigationRegistryBuilder.Register<LicenseView, LicenseViewModel>(region: "MainRegion");
                navigationRegistryBuilder.Register<RemoteAccessView, RemoteAccessViewModel>(region: "MainRegion");
                navigationRegistryBuilder.Register<ServerSettingsView, ServerSettingsViewModel>(region: "MainRegion");
                navigationRegistryBuilder.Register<NotificationsView, NotificationsViewModel>(region: "MainRegion");
                navigationRegistryBuilder.Register<ConfirmationView, ConfirmationViewModel>(region: "MainRegion");
                navigationRegistryBuilder.Register<RemoteAccessTermsView, RemoteAccessTermsViewModel>(region: "MainRegion");
            });
        });
    }

    /// <summary>
    /// The method is async void so that the synchronous ready callback can start it; navigation
    /// exceptions therefore go to the synchronization context and are not returned to the caller.
    /// </summary>
    private static async void SetShellInitialView(IServiceProvider serviceProvider)
    {
        var navigationService = serviceProvider.GetRequiredService<INavigationService>();

        await navigationService.NavigateAbsoluteAsync<MainViewModel>("ShellRegion");
    }

    private static async void SetMainInitialView(IServiceProvider serviceProvider)
    {
        var navigationService = serviceProvider.GetRequiredService<INavigationService>();

        await navigationService.NavigateAbsoluteAsync<ServerSettingsViewModel>("MainRegion");
    }

    private static void ConfigureLogger()
    {
        using var serilog = LoggerFactory.Create(lb => lb.SetMinimumLevel(LogLevel.Information)
            .AddConsole()
            .AddSerilog(Log.Logger));
    }

    private static void ConfigureApiClient(IServiceCollection services, IConfiguration configuration)
    {
        // Both sections are required. A missing one throws here, inside ConfigureServices, and
        // that makes the host build fail.
        var ipcApiSettings = configuration.GetSection("IpcApiSettings").Get<ApiSettings>()
            ?? throw new InvalidOperationException("IpcApiSettings not found in appsettings.json");

        var tunnelApiSettings = configuration.GetSection("TunnelApiSettings").Get<ApiSettings>()
            ?? throw new InvalidOperationException("TunnelApiSettings not found in appsettings.json");

        // IPC client over Named Pipe
        services.AddRefitClient<ILightningEyeIpcApi>()
            .ConfigureHttpClient(c =>
            {
                // BaseUrl still forms the request URI even though the bytes travel over the pipe.
                // TimeoutSeconds, say 30, limits each whole request to 30 seconds, including the
                // pipe connect.
                c.BaseAddress = new Uri(ipcApiSettings.BaseUrl);
                c.Timeout = TimeSpan.FromSeconds(ipcApiSettings.TimeoutSeconds);
            })
            .ConfigurePrimaryHttpMessageHandler(() =>
            {
                // ConnectCallback replaces the TCP connection with the pipe stream, while
                // SocketsHttpHandler keeps handling the HTTP framing on top of it.
                return new SocketsHttpHandler
                {
                    ConnectCallback = async (ctx, ct) =>
                    {
                        // Server name "." means the local machine, and the pipe name must match
                        // the one the listening process creates.
                        var pipe = new NamedPipeClientStream(
                                serverName: ".",
                                pipeName: "LightningEye.Pipe",
                                direction: PipeDirection.InOut,
                                options: PipeOptions.Asynchronous);

                        // If connecting fails or is cancelled, the pipe is disposed so its handle
                        // is not left open, and the exception is rethrown so the request fails.
                        try
                        {
                            // ct is cancelled when the request is cancelled or times out, which
                            // ends a connect attempt that is still waiting.
                            await pipe.ConnectAsync(ct);
                            return pipe;
                        }
                        catch
                        {
                            await pipe.DisposeAsync();
                            throw;
                        }
                    }
                };
            });

        // The tunnel API uses ordinary network HTTP with a default HttpClientHandler.
        services.AddRefitClient<ITunnelApi>()
            .ConfigureHttpClient(c =>
            {
                c.BaseAddress = new Uri(tunnelApiSettings.BaseUrl);
                c.Timeout = TimeSpan.FromSeconds(tunnelApiSettings.TimeoutSeconds);
            })
            .ConfigurePrimaryHttpMessageHandler(() =>
            {
                var handler = new HttpClientHandler();

                return handler;
            });
    }
}
