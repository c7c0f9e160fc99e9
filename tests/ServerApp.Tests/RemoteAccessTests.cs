using System.Net;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Galdetix.LightningEye.ServerApp.Helpers;
using Galdetix.LightningEye.ServerApp.Models;
using Galdetix.LightningEye.ServerApp.Services;
using Galdetix.LightningEye.ServerApp.ViewModels;
using Galdetix.LightningEye.ServerApp.Views;
using Galdetix.LightningEye.SharedUI.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Refit;
using UXDivers.Navigation.Avalonia.Helpers;

namespace ServerApp.Tests;

/// <summary>
/// The licence page and remote access against the TunnelAPI stand-in, which grants no licence and no tunnel.
/// A tunnel service left from an earlier activation is set up with the sc.exe stand-in.
/// </summary>
[TestCaseOrderer("ServerApp.Tests.DeclarationOrderer", "ServerApp.Tests")]
public class RemoteAccessTests
{
    /// <summary>
    /// The service name queried after each remote access test to confirm it was removed or never
    /// created.
    /// </summary>
    private const string Tunnel = "LE_Tunnel";

    [AvaloniaFact]
    public async Task License_PageShowsThereIsNoLicence()
    {
        var (view, vm) = await AppUi.GoToAsync<LicenseView, LicenseViewModel>(m => m.GoToLicenseCommand.ExecuteAsync("LE0001"));

        Assert.Equal(LicenseStatus.Unknown, vm.LicenseStatus);
        Assert.Null(vm.ExpirationDate);
        // Single fails unless the page has exactly one TextBox; without a licence that box stays
        // empty.
        Assert.True(string.IsNullOrEmpty(view.GetVisualDescendants().OfType<TextBox>().Single().Text));
        Assert.Contains(TestServer.TunnelApiLog, l => l.Contains("No licence for sensor"));
    }

    [AvaloniaFact]
    public async Task RemoteAccess_SwitchingOnShowsTheTerms()
    {
        var (_, vm) = await AppUi.GoToAsync<RemoteAccessView, RemoteAccessViewModel>(m => m.GoToRemoteAccessCommand.ExecuteAsync("LE0001"));
        Assert.False(vm.IsRemoteAccessEnabled);

        // Switching on opens the terms dialog instead of enabling remote access at once.
        vm.IsRemoteAccessEnabled = true;
        var terms = await AppUi.DialogAsync<RemoteAccessTermsViewModel>();
        // Switch On stays disabled until the terms are accepted.
        Assert.False(terms.SwitchOnCommand.CanExecute(null));
        await terms.CancelCommand.ExecuteAsync(null);

        // Cancelling turns the toggle back off; the test waits for this with UntilAsync rather
        // than asserting at once.
        await AppUi.UntilAsync(() => !vm.IsRemoteAccessEnabled);
        Assert.Contains("does not exist", TestServer.Sc($"query {Tunnel}"));
    }

    [AvaloniaFact]
    public async Task RemoteAccess_AcceptedTermsAreRefusedByTheTunnelApi()
    {
        var (_, vm) = await AppUi.GoToAsync<RemoteAccessView, RemoteAccessViewModel>(m => m.GoToRemoteAccessCommand.ExecuteAsync("LE0001"));

        vm.IsRemoteAccessEnabled = true;
        var terms = await AppUi.DialogAsync<RemoteAccessTermsViewModel>();
        terms.IsAccepted = true;
        await terms.SwitchOnCommand.ExecuteAsync(null);

        // The refusal shows as an Error dialog, which is answered to close it. The toggle falls
        // back off and no service is created.
        var error = await AppUi.AnswerAsync("Error", true);
        Assert.Equal("Failed to enable remote access.", error.SubTitle);
        Assert.False(vm.IsRemoteAccessEnabled);
        Assert.Contains(TestServer.TunnelApiLog, l => l.Contains("Tunnel activation refused"));
        Assert.Contains("does not exist", TestServer.Sc($"query {Tunnel}"));
    }

    [AvaloniaFact]
    public async Task RemoteAccess_OpeningThePageAsksForTheTunnelStatus()
    {
        // A running local tunnel must exist before the page opens, so its status check has
        // something to remove.
        StartTunnelService();

        var (_, vm) = await AppUi.GoToAsync<RemoteAccessView, RemoteAccessViewModel>(m => m.GoToRemoteAccessCommand.ExecuteAsync("LE0001"));

        // The TunnelAPI has no tunnel for the sensor: the local one is removed and the user told.
        await AppUi.AnswerAsync("Remote access turned off", true);
        Assert.False(vm.IsRemoteAccessEnabled);
        Assert.Contains("does not exist", TestServer.Sc($"query {Tunnel}"));
    }

    [AvaloniaFact]
    public async Task RemoteAccess_SwitchingOffDeactivates()
    {
        StartTunnelService();
        // With the TunnelAPI out of reach the page leaves the tunnel as it is and shows it on.
        TestServer.StopTunnelApi();
        RemoteAccessViewModel vm;
        try
        {
            (_, vm) = await AppUi.GoToAsync<RemoteAccessView, RemoteAccessViewModel>(m => m.GoToRemoteAccessCommand.ExecuteAsync("LE0001"));
        }
        finally
        {
            // Restarted in finally, so a failed navigation does not leave the TunnelAPI down for
            // later tests.
            TestServer.StartTunnelApi();
        }

        Assert.True(vm.IsRemoteAccessEnabled);
        Assert.Equal("SN0001", vm.SensorSerial);

        vm.IsRemoteAccessEnabled = false;
        // Switching off still calls the TunnelAPI, which logs the deactivation, and removes the
        // local service.
        var done = await AppUi.AnswerAsync("Success", true);
        Assert.Equal("Remote access disabled successfully.", done.SubTitle);
        Assert.Contains("does not exist", TestServer.Sc($"query {Tunnel}"));
        Assert.Contains(TestServer.TunnelApiLog, l => l.Contains("Tunnel deactivated for sensor SN0001"));
    }

    [AvaloniaFact]
    public async Task Notifications_ShowTheLicenceNotices()
    {
        // A licence server that holds an expired licence for the sensor.
        var expired = new StubHandler("""{"id":1,"sensorId":1,"customerName":"Test","expiryDate":"2020-01-31T00:00:00+00:00"}""");
        // The base address is never dialled, because StubHandler answers every request itself.
        var tunnelApi = RestService.For<ITunnelApi>(new HttpClient(expired) { BaseAddress = new Uri("http://127.0.0.1") });
        var services = ServiceLocator.Services;
        var logs = services.GetRequiredService<ILoggerFactory>();
        // Built by hand so the stub replaces the TunnelAPI, while the other dependencies come from
        // the app's container.
        var licenseService = new LicenseService(tunnelApi, services.GetRequiredService<ISensorService>(), logs.CreateLogger<LicenseService>());
        var notificationService = new NotificationService(services.GetRequiredService<ILightningEyeIpcApi>(), licenseService, logs.CreateLogger<NotificationService>());
        var vm = new NotificationsViewModel(notificationService, logs.CreateLogger<NotificationsViewModel>());

        var license = await licenseService.LoadLicenseAsync();
        // The stub's expiry date lies in the past.
        Assert.True(license!.IsExpired);
        await vm.OnActivateAsync(null!, CancellationToken.None);
        // Notifications arrive after activation, so the test waits for the first one.
        await AppUi.UntilAsync(() => vm.NewNotifications.Count > 0);

        // Exactly one licence expiry notice is expected, with Error severity.
        var notice = Assert.Single(vm.NewNotifications, n => n.Title == "License Expired");
        Assert.Equal(NotificationSeverity.Error, notice.Severity);
    }

    /// <summary>
    /// Installs and starts the tunnel service as an earlier activation left it (here it runs a sleep).
    /// </summary>
    private static void StartTunnelService()
    {
        TestServer.Sc($"create {Tunnel} binPath= \"sleep 600\"");
        // The start and query outputs are joined, so RUNNING in either one passes.
        Assert.Contains("RUNNING", TestServer.Sc($"start {Tunnel}") + TestServer.Sc($"query {Tunnel}"));
    }

    private sealed class StubHandler(string licence) : HttpMessageHandler
    {
        /// <summary>
        /// Answers every request with 200 and the same licence JSON, whatever the path.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(licence, Encoding.UTF8, "application/json") });
    }
}
