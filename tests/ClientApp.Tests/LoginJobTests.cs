using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Galdetix.LightningEye.ClientApp.Services;
using Galdetix.LightningEye.ClientApp.ViewModels;
using Galdetix.LightningEye.ClientApp.Views;
using Galdetix.LightningEye.ClientApp.Assets;
using Galdetix.LightningEye.ClientApp.Enums;
using Galdetix.LightningEye.Shared.Models;
using Galdetix.LightningEye.SharedUI.ViewModels;
using Galdetix.LightningEye.SharedUI.Views;
using Microsoft.Extensions.DependencyInjection;

namespace ClientApp.Tests;

[Collection(nameof(ServerCollection))]
public class LoginJobTests(ServerFixture server)
{
    [Fact]
    public async Task Discovery_finds_the_server_on_this_machine()
    {
        var discovery = server.CreateClientServices(pointAtServer: false).GetRequiredService<IDiscoveryServerService>();

        var found = await discovery.DiscoverAsync(9999, 9998, 2500, 0, true);

        Assert.Equal($"localhost:{server.HttpsPort}", found);
    }

    /// <summary>
    /// From the start: discovery, the factory account, the broker and the sensor list, then the main shell.
    /// </summary>
    [AvaloniaFact]
    public async Task Start_logs_in_with_the_factory_account_and_learns_the_sensors()
    {
        // Discovery listens on the fixed port 9998: an earlier start's discovery must have ended.
        for (var i = 0; i < 150 && System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties()
                 .GetActiveUdpListeners().Any(l => l.Port == 9998); i++)
            await Task.Delay(100);
        var services = server.CreateClientServices(pointAtServer: false);
        var window = new MainWindow();
        window.Show();

        var main = await WaitFor<MainView>(window, 60);

        var shell = Assert.IsType<MainViewModel>(main.DataContext);
        Assert.True(shell.IsAdmin);
        Assert.Equal(["LE0001"], shell.Sensors.Select(s => s.SensorId));
        Assert.Equal(MqttConnectionState.Connected, services.GetRequiredService<IMqttClientService>().ConnectionState);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Manual_login_with_a_wrong_password_shows_its_error()
    {
        var (window, login, _) = await OpenLoginForm();
        login.Username = "admin";
        login.Password = "not-the-password";

        var running = login.LoginCommand.ExecuteAsync(null);
        var error = await WaitForDialog(window);

        Assert.Equal(Resources.Login_Error_InvalidCredentials, error.SubTitle);
        await error.ConfirmCommand.ExecuteAsync(null);
        await running;
        window.Close();
    }

    /// <summary>
    /// RemoteAccess:UrlTemplate names this server; a remote address gets the strict certificate checks, which
    /// pass through the server's CA in the CurrentUser Root store.
    /// </summary>
    [AvaloniaFact]
    public async Task Remote_login_by_serial_number_reaches_the_main_shell()
    {
        var (window, login, services) = await OpenLoginForm();
        login.UseRemoteConnection = true;
        login.SerialNumber = "SN0001";
        login.Username = "admin";
        login.Password = "admin";

        _ = login.LoginCommand.ExecuteAsync(null);
        await WaitFor<MainView>(window, 40);

        var urls = services.GetRequiredService<IApiBaseUrlService>();
        Assert.True(urls.IsRemote);
        Assert.Equal(server.BaseUrl, urls.BaseUrl);
        Assert.Equal(MqttConnectionState.Connected, services.GetRequiredService<IMqttClientService>().ConnectionState);
        window.Close();
    }

    /// <summary>
    /// At the next start only the refresh token is left (the stored one on Windows): the start refreshes it
    /// and opens the main shell.
    /// </summary>
    [AvaloniaFact]
    public async Task The_next_start_resumes_the_session()
    {
        var services = server.CreateClientServices();
        var auth = services.GetRequiredService<IAuthenticationService>();
        Assert.Equal(LoginResult.Success, await auth.LoginAsync("admin", "admin", rememberMe: true));
        var token = auth.GetCurrentToken()!;
        SetToken(auth, token with { AccessToken = "", AccessTokenExpirationDate = DateTimeOffset.UtcNow.AddMinutes(-1) });

        var window = new MainWindow();
        window.Show();
        await WaitFor<MainView>(window, 20);

        Assert.NotEqual(token.RefreshToken, auth.GetCurrentToken()!.RefreshToken);
        Assert.True(auth.IsAuthenticated);
        window.Close();
    }

    internal static void SetToken(IAuthenticationService auth, AuthToken token) =>
        auth.GetType().GetField("_currentToken", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(auth, token);

    /// <summary>
    /// The start after a log out: the login screen shows its form (no automatic log in).
    /// </summary>
    private async Task<(Window, LoginViewModel, IServiceProvider)> OpenLoginForm()
    {
        var services = server.CreateClientServices();
        services.GetRequiredService<IApiBaseUrlService>().PrepareForLogout();
        var window = new MainWindow();
        window.Show();
        var login = (LoginViewModel)(await WaitFor<LoginView>(window, 20)).DataContext!;
        for (var i = 0; i < 100 && !login.ShowLoginForm; i++)
            await Task.Delay(50);
        Assert.True(login.ShowLoginForm);
        return (window, login, services);
    }

    internal static async Task<ConfirmationViewModel> WaitForDialog(Visual root) =>
        (ConfirmationViewModel)(await WaitFor<ConfirmationView>(root, 20)).DataContext!;

    internal static Task<T> WaitFor<T>(Visual root, int seconds) where T : Visual =>
        Until(() => root.GetVisualDescendants().OfType<T>().FirstOrDefault(), seconds, "on screen");

    /// <summary>Runs the UI thread's jobs and asks again every 100 ms until the probe finds something.</summary>
    internal static async Task<T> Until<T>(Func<T?> probe, int seconds, string where) where T : class
    {
        for (var i = 0; i < seconds * 10; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (probe() is { } found)
                return found;
            await Task.Delay(100);
        }
        throw new TimeoutException($"No {typeof(T).Name} {where}");
    }
}
