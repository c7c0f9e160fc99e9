using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Galdetix.LightningEye.ServerApp.Models;
using Galdetix.LightningEye.ServerApp.Services;
using Galdetix.LightningEye.ServerApp.ViewModels;
using Galdetix.LightningEye.ServerApp.Views;
using Galdetix.LightningEye.SharedUI.Controls;
using Galdetix.LightningEye.SharedUI.Services;
using Galdetix.LightningEye.SharedUI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using UXDivers.Navigation.Avalonia.Helpers;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace ServerApp.Tests;

/// <summary>
/// The ServerApp's jobs from its start: the app as App.axaml.cs builds it, its window shown headless, against
/// the server and sensor stand-in of <see cref="TestServer"/>. The tests run in the order written: the start
/// sees the unread badge before the notifications page reads the notices.
/// </summary>
[TestCaseOrderer("ServerApp.Tests.DeclarationOrderer", "ServerApp.Tests")]
public class ServerAppTests
{
    [AvaloniaFact]
    public async Task Start_ShowsSensorsVersionAndUnreadBadge()
    {
        var mainView = await AppUi.ShowMainViewAsync();
        var unread = await TestServer.UnreadCountAsync();
        Assert.True(unread > 0);

        var sensors = mainView.FindControl<ItemsControl>("SensorList")!;
        await AppUi.UntilAsync(() => sensors.ItemCount > 0);
        Assert.Equal("LE0001", Assert.IsType<SensorNavItem>(sensors.Items[0]).SensorId);

        var version = typeof(MainViewModel).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0];
        Assert.Equal($"v{version}", mainView.FindControl<TextBlock>("VersionText")!.Text);

        var badge = mainView.FindControl<Border>("UnreadBadge")!;
        await AppUi.UntilAsync(() => badge.IsVisible);
        Assert.Equal(unread.ToString(), ((TextBlock)badge.Child!).Text);
    }

    [AvaloniaFact]
    public async Task ServerSettings_BadPortAndFolderAreShownAtTheirFields()
    {
        var (view, vm) = await ShowServerSettingsAsync();
        vm.HttpsPort = 0;
        vm.DatabaseLocation = "/proc/no-such-folder";

        var save = vm.SaveCommand.ExecuteAsync(null);
        await AppUi.AnswerAsync("Confirm Save", true);
        await AppUi.Within(save);

        Assert.NotEmpty(vm.HttpsPortError);
        Assert.NotEmpty(vm.DatabaseLocationError);
        Assert.Empty(vm.SerialPortError);
        var fields = view.GetVisualDescendants().OfType<CustomTextBox>().ToList();
        Assert.Equal(2, fields.Count);
        Assert.All(fields, f => Assert.True(DataValidationErrors.GetHasErrors(f)));
        Assert.False(File.Exists(Path.Combine(TestServer.ServerPath, "config.json")));
        // The server stopped for the check was started again.
        Assert.True(vm.IsServerRunning);
        await TestServer.WaitForServerAsync();
    }

    [AvaloniaFact]
    public async Task ServerSettings_SaveWritesConfigAndRestartsTheServer()
    {
        var (_, vm) = await ShowServerSettingsAsync();
        Assert.Equal("Auto", vm.SerialPorts[0]);
        var port = vm.HttpsPort!.Value == 5001 ? 5002 : 5001;
        var folder = Path.Combine(TestServer.DataPath, "db");
        vm.HttpsPort = port;
        vm.DatabaseLocation = folder;
        vm.SerialPort = vm.SerialPorts[0];
        var pidFile = Path.Combine(TestServer.DataPath, "services", TestServer.ServiceName, "pid");
        var pidBefore = File.ReadAllText(pidFile);

        var save = vm.SaveCommand.ExecuteAsync(null);
        await AppUi.AnswerAsync("Confirm Save", true);
        await AppUi.AnswerAsync("Settings Saved", true);
        await AppUi.Within(save);

        var config = await ServiceLocator.Services.GetRequiredService<IServerSettingsService>().LoadConfigAsync();
        Assert.Equal(port, config.ServerApi.HttpsPort);
        Assert.Equal(folder, config.ServerApi.Database.DataPath);
        Assert.Equal("", config.SerialBridge.PortName);
        Assert.True(vm.IsServerRunning);
        Assert.NotEqual(pidBefore, File.ReadAllText(pidFile));
        await TestServer.WaitForServerAsync();
    }

    [AvaloniaFact]
    public async Task ToggleServer_StopsAndStartsTheService()
    {
        var (_, vm) = await ShowServerSettingsAsync();
        Assert.True(vm.IsServerRunning);

        var stop = vm.ToggleServerCommand.ExecuteAsync(null);
        await AppUi.AnswerAsync("Confirm Stop", true);
        await AppUi.AnswerAsync("Server Stopped", true);
        await AppUi.Within(stop);
        Assert.False(vm.IsServerRunning);
        Assert.Contains("STOPPED", TestServer.Sc($"query {TestServer.ServiceName}"));

        var start = vm.ToggleServerCommand.ExecuteAsync(null);
        await AppUi.AnswerAsync("Confirm Start", true);
        await AppUi.AnswerAsync("Server Started", true);
        await AppUi.Within(start);
        Assert.True(vm.IsServerRunning);
        await TestServer.WaitForServerAsync();
    }

    [AvaloniaFact]
    public async Task Notifications_ListsTheServerNoticesAndReadsThem()
    {
        var mainView = await AppUi.ShowMainViewAsync();
        var unread = await TestServer.UnreadCountAsync();
        Assert.True(unread > 0);

        var (_, vm) = await AppUi.GoToAsync<NotificationsView, NotificationsViewModel>(m => m.GoToNotificationsCommand.ExecuteAsync(null));

        await AppUi.UntilAsync(() => vm.NewNotifications.Count >= unread);
        Assert.False(vm.IsEmpty);
        Assert.Equal(0, await TestServer.UnreadCountAsync());
    }

    private static async Task<(ServerSettingsView, ServerSettingsViewModel)> ShowServerSettingsAsync()
    {
        var page = await AppUi.GoToAsync<ServerSettingsView, ServerSettingsViewModel>(m => m.GoToServerSettingsCommand.ExecuteAsync(null));
        Assert.NotEmpty(page.Vm.SerialPorts);
        return page;
    }
}

/// <summary>
/// The app's window, shown once, and what a user does in it: go to a page, answer a dialog.
/// </summary>
public static class AppUi
{
    private static MainWindow? _window;
    private static object? _lastDialog;

    public static async Task<MainView> ShowMainViewAsync()
    {
        if (_window is null)
        {
            _window = new MainWindow();
            _window.Show();
            // The landing page's activation ends with its licence lookup, after the main view model's own. A
            // navigation started before it ends would be overtaken by it.
            await UntilAsync(() => TestServer.TunnelApiLog.Count(l => l.Contains("No licence for sensor")) >= 2
                && _window.GetVisualDescendants().OfType<ServerSettingsView>().Any(v => v.DataContext is ServerSettingsViewModel { SerialPorts.Count: > 0 }));
            await Task.Delay(200);
        }

        MainView? found = null;
        await UntilAsync(() => (found = _window.GetVisualDescendants().OfType<MainView>().FirstOrDefault(v => v.DataContext is not null)) is not null);
        return found!;
    }

    /// <summary>
    /// Runs a navigation command of the main view model and returns the page it shows, once activated.
    /// </summary>
    public static async Task<(TView View, TVm Vm)> GoToAsync<TView, TVm>(Func<MainViewModel, Task> go)
        where TView : Control where TVm : class
    {
        var main = (MainViewModel)(await ShowMainViewAsync()).DataContext!;
        await Within(go(main));
        TView? view = null;
        await UntilAsync(() => (view = _window!.GetVisualDescendants().OfType<TView>().LastOrDefault(v => v.DataContext is TVm)) is not null);
        return (view!, (TVm)view!.DataContext!);
    }

    /// <summary>
    /// Waits for the next dialog showing a <typeparamref name="TVm"/> and returns its view model.
    /// </summary>
    public static async Task<TVm> DialogAsync<TVm>() where TVm : class
    {
        var host = _window!.GetVisualDescendants().OfType<DialogHost>().Single();
        await UntilAsync(() => host.IsOpen && host.ContentViewModel is TVm vm && vm != _lastDialog, 40);
        _lastDialog = host.ContentViewModel;
        return (TVm)_lastDialog!;
    }

    /// <summary>
    /// Waits for the next confirmation dialog, checks its title and answers it as its buttons would.
    /// </summary>
    public static async Task<ConfirmationViewModel> AnswerAsync(string title, bool result)
    {
        var dialog = await DialogAsync<ConfirmationViewModel>();
        Assert.Equal(title, dialog.Title);
        await ServiceLocator.Services.GetRequiredService<IDialogService>().CloseDialogWithResult(result);
        return dialog;
    }

    public static Task Within(Task task, int seconds = 60) => task.WaitAsync(TimeSpan.FromSeconds(seconds));

    public static async Task UntilAsync(Func<bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"Condition not met in time; {OpenDialog()}");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
    }

    private static string OpenDialog()
    {
        var host = _window?.GetVisualDescendants().OfType<DialogHost>().SingleOrDefault();
        var pages = _window?.GetVisualDescendants().OfType<UserControl>().Select(c => $"{c.GetType().Name}:{c.DataContext?.GetType().Name}");
        return (host is { IsOpen: true }
            ? $"open dialog: {(host.ContentViewModel as ConfirmationViewModel)?.Title ?? host.ContentViewModel?.GetType().Name}"
            : "no dialog open") + $"; views: {string.Join(", ", pages ?? [])}";
    }
}

/// <summary>
/// Runs a class's tests in the order they are written, and the server app's before the others: its start sees
/// the server's notices unread, which opening the notifications reads.
/// </summary>
public class DeclarationOrderer : ITestCaseOrderer, ITestCollectionOrderer
{
    public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase =>
        testCases.OrderBy(t => t.TestMethod.Method.ToRuntimeMethod().MetadataToken);

    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections) =>
        testCollections.OrderBy(c => c.DisplayName.EndsWith(nameof(ServerAppTests)) ? 0 : 1);
}
