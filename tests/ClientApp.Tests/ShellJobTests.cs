/*
 * Tests the client's main shell in a headless window against the fixture's server. OpenShell
 * builds a fresh client, logs in as admin through its authentication service, shows a MainWindow,
 * and waits for MainView and for the sensor's config. It then hands back the window, the shell's
 * view model and the services. Each test drives the shell's commands, answers its dialogs through
 * LoginJobTests' WaitFor and WaitForDialog, and closes its own window.
 */
using Avalonia.Headless.XUnit;
using Galdetix.LightningEye.ClientApp.Enums;
using Galdetix.LightningEye.ClientApp.Assets;
using Galdetix.LightningEye.ClientApp.Services;
using Galdetix.LightningEye.ClientApp.ViewModels;
using Galdetix.LightningEye.ClientApp.Views;
using Galdetix.LightningEye.Shared.Models;
using Microsoft.Extensions.DependencyInjection;
using static ClientApp.Tests.LoginJobTests;

namespace ClientApp.Tests;

[Collection(nameof(ServerCollection))]
public class ShellJobTests(ServerFixture server)
{
    private async Task<(MainWindow, MainViewModel, IServiceProvider)> OpenShell()
    {
        var services = server.CreateClientServices();
        // Logged in before the window opens, so the window starts on the shell rather than the
        // log-in page.
        await services.GetRequiredService<IAuthenticationService>().LoginAsync("admin", "admin");
        var window = new MainWindow();
        window.Show();
        var shell = (MainViewModel)(await WaitFor<MainView>(window, 20)).DataContext!;
        // The shell's start connects the broker; the settings pages need the sensor's config.
        var settings = services.GetRequiredService<ISensorSettingsService>();
        // Polls up to 200 times, 100 ms apart (about 20 seconds), and goes on whether or not the
        // config has arrived.
        for (var i = 0; i < 200 && !settings.HasSettings; i++)
            await Task.Delay(100);
        return (window, shell, services);
    }

    [AvaloniaFact]
    public async Task The_shell_navigates_shows_the_badge_and_logs_out()
    {
        var (window, shell, services) = await OpenShell();
        await WaitFor<MapView>(window, 10);
        await shell.GoToUserSettingsCommand.ExecuteAsync(null);
        await WaitFor<UserSettingsView>(window, 10);
        Assert.Equal(NavItem.UserSettings, shell.CurrentNavItem);
        await shell.GoToHomeCommand.ExecuteAsync(null);
        await WaitFor<MapView>(window, 10);
        Assert.Equal(NavItem.Home, shell.CurrentNavItem);

        // A status flag in the sensor's broadcast opens a notification.
        server.Sensor.StandardInput.WriteLine("ALERT,3,0,0001");
        try
        {
            for (var i = 0; i < 100 && shell.NotificationsCount == 0; i++)
                await Task.Delay(100);
            Assert.Equal(1, shell.NotificationsCount);
        }
        finally
        {
            // Runs even if the assertion fails, so the flag does not stay set for later tests.
            server.Sensor.StandardInput.WriteLine("ALERT,0,0,0");
        }

        // Not awaited yet: logging out waits for the confirmation dialog answered below.
        var logout = shell.LogoutCommand.ExecuteAsync(null);
        var confirm = await WaitForDialog(window);
        Assert.Equal(Resources.Dialog_Logout_Title, confirm.Title);
        await confirm.ConfirmCommand.ExecuteAsync(null);
        await logout;
        await WaitFor<LoginView>(window, 10);
        // After logging out, the client holds no user.
        Assert.Null(services.GetRequiredService<IAuthenticationService>().GetAppUser());
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_failed_refresh_shows_the_session_expired_dialog()
    {
        var (window, _, services) = await OpenShell();
        var auth = services.GetRequiredService<IAuthenticationService>();
        // The refresh token is revoked on the server meanwhile.
        await services.GetRequiredService<ILightningEyeApi>().LogoutAsync(new RefreshTokenRequest(auth.GetCurrentToken()!.RefreshToken));

        // The forced refresh is refused, and the client answers with the session-expired dialog
        // awaited next.
        Assert.Equal(RefreshResult.SigninNeeded, await auth.ForceRefreshTokenAsync());
        var expired = await WaitForDialog(window);

        Assert.Equal(Resources.Dialog_SessionExpired_Title, expired.Title);
        await expired.DoneCommand.ExecuteAsync(null);
        await WaitFor<LoginView>(window, 10);
        window.Close();
    }
}
