/*
 * Every test first calls SignInAsync, which logs one client in once, keeps it in a static field
 * and installs it as the service locator's provider before views or view models resolve anything.
 * The tests drive the sensor by writing lines to its process's input. Each then builds view models
 * with ActivatorUtilities, shows them in a window built like the main one, and polls with Until,
 * which runs the UI thread's jobs until the condition holds or 30 seconds pass. Side effects
 * outside the app are caught by FakeProgram's shell scripts on PATH (sound playback, folder
 * opening), and SaveDialog answers the file picker. Tests that change the sensor's state put it
 * back in a finally block, since the sensor is shared by every test in the collection.
 */
using System.Reflection;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Galdetix.LightningEye.ClientApp.Assets;
using Galdetix.LightningEye.ClientApp.Controls;
using Galdetix.LightningEye.ClientApp.Enums;
using Galdetix.LightningEye.ClientApp.Models;
using Galdetix.LightningEye.ClientApp.Services;
using Galdetix.LightningEye.ClientApp.ViewModels;
using Galdetix.LightningEye.ClientApp.Views;
using Galdetix.LightningEye.Server.Data.Stores;
using Galdetix.LightningEye.Shared.Helpers;
using Galdetix.LightningEye.Shared.Models.Sensor;
using Galdetix.LightningEye.SharedUI.Controls;
using Galdetix.LightningEye.SharedUI.Views;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView.Avalonia;
using Microsoft.Extensions.DependencyInjection;
using UXDivers.Navigation;
using UXDivers.Navigation.Avalonia.Helpers;

namespace ClientApp.Tests;

/// <summary>
/// The main screen's jobs: the client's own services, signed in as admin to the real server, which reads the
/// sensor stand-in; its input lines set the alert level, flags, E-field, flashes and active modules.
/// </summary>
[Collection(nameof(ServerCollection))]
public class MainScreenTests(ServerFixture server)
{
    /// <summary>
    /// Valid only after SignInAsync has installed the shared client.
    /// </summary>
    private static IServiceProvider Services => ServiceLocator.Services;

    [AvaloniaFact]
    public async Task Map_places_a_new_flash_by_distance_and_direction_inside_the_range_rings()
    {
        var map = await OpenMapAsync();
        var window = Show(new MapView { DataContext = map });

        // Distance in metres and direction in degrees, as the assertions below read them back.
        Sensor("FLASH,6000,90");
        await Until(() => map.MapElements.OfType<MapPoint>().Any(p => p.DistanceMeters == 6000));

        // 6 km due east of the sensor's location, 40.4168, -3.7038.
        var flash = map.MapElements.OfType<MapPoint>().Last(p => p.DistanceMeters == 6000);
        Assert.Equal(40.4168, flash.Position.Latitude, 3);
        // One degree of longitude is 111.32 * cos(latitude) km, about 84.76 km at 40.4168°. So 6
        // km east adds about 0.0708°, giving about -3.6330.
        Assert.Equal(-3.7038 + 6 / (111.32 * Math.Cos(40.4168 * Math.PI / 180)), flash.Position.Longitude, 2);
        Assert.Equal([8, 16, 24, 32], map.RangeValues);
        Assert.Equal(6.0, map.LastFlashDistanceKm);
        var control = window.GetVisualDescendants().OfType<MapViewControl>().Single();
        // The control must show the view model's own collections, not copies, so later changes
        // reach the map.
        Assert.Same(map.MapElements, control.Elements);
        Assert.Same(map.RangeValues, control.RangeValues);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Alert_banner_warnings_and_sound_follow_a_new_alert_level()
    {
        // Starts from the clear level, so the warning that follows is a real change of level.
        Sensor("ALERT,0,0000,0000");
        var map = await OpenMapAsync();
        var window = Show(new MapView { DataContext = map });
        var level = window.GetVisualDescendants().OfType<AlertBanner>().Single().FindControl<TextBlock>("AlertLevelText")!;
        await Until(() => level.Text == Resources.AlertLevel_Clear);

        // The notification sound is expected to run a program by this name; the record shows which
        // file it was given.
        var played = FakeProgram("paplay");
        // A minor warning and a close-strikes pre-warning.
        Sensor("ALERT,2,0021,0000");
        try
        {
            await Until(() => level.Text == Resources.AlertLevel_Warning);
            Assert.Equal([ActiveFlags.WarningMinor], map.Warnings);
            Assert.Equal([ActiveFlags.PreWarningCloseStrikesMinor], map.PreWarnings);
            await Until(() => File.Exists(played) && File.ReadAllText(played).Contains("LightningEye-Notification1.wav"));
        }
        finally
        {
            // Resets the shared sensor, so later tests start from the clear level.
            Sensor("ALERT,0,0000,0000");
            window.Close();
        }
    }

    [AvaloniaFact]
    public async Task Charts_show_flash_distances_and_the_electric_field_trend()
    {
        Sensor("ALERT,0,0000,0000,1500");
        var map = await OpenMapAsync();
        var window = Show(new MapView { DataContext = map });
        Sensor("FLASH,12000,200");

        await Until(() => map.EFieldPoints.Count > 0 && map.MapElements.Any(e => e.DistanceMeters == 12000));
        // Both charts sit inside their controls under the name "Chart".
        var flashes = ChartOf(window.GetVisualDescendants().OfType<FlashChart>().Single());
        var eField = ChartOf(window.GetVisualDescendants().OfType<EFieldChart>().Single());
        Assert.True(flashes.IsVisible && eField.IsVisible);
        // The chart's values are in kilometres: the 12000 m flash appears as 12.
        Assert.Contains(flashes.Series.Single().Values!.Cast<DateTimePoint>(), p => p.Value == 12);
        Assert.NotEmpty(eField.Series.Single().Values!.Cast<DateTimePoint>());
        window.Close();
    }

    [AvaloniaFact]
    public async Task An_inactive_lightning_module_is_warned_of_and_empties_the_charts()
    {
        var map = await OpenMapAsync();
        // The main screen warns when a configuration comes without the module.
        ActivatorUtilities.CreateInstance<MainViewModel>(Services);
        var window = Show(new MapView { DataContext = map });
        // No module numbers on the line, so the next configuration comes without the module.
        Sensor("MODULES");
        try
        {
            // Asks the server for the configuration, so the changed modules arrive without waiting
            // for the sensor.
            await RequestConfigAsync();
            await Until(() => window.GetVisualDescendants().OfType<ConfirmationView>().Any());
            Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == Resources.Dialog_LightningEyeInactive_Title);
            Assert.False(ChartOf(window.GetVisualDescendants().OfType<FlashChart>().Single()).IsVisible);
            Assert.False(ChartOf(window.GetVisualDescendants().OfType<EFieldChart>().Single()).IsVisible);
        }
        finally
        {
            // Turns the module back on and waits until the client sees it, then closes the warning
            // dialog, so later tests find neither an inactive module nor an open dialog.
            Sensor($"MODULES,{(int)ModulesEnum.LightningEye}");
            await RequestConfigAsync();
            await Until(() => Services.GetRequiredService<ISensorSettingsService>().IsLightningEyeModuleActive);
            await Services.GetRequiredService<Galdetix.LightningEye.SharedUI.Services.IDialogService>().CloseDialog();
            window.Close();
        }
    }

    [AvaloniaFact]
    public async Task Timeframe_filter_shows_the_flashes_of_the_chosen_window()
    {
        var sensorId = await SignInAsync();
        // Puts a flash three hours old straight into the server's store, outside the map's default
        // timeframe but inside six hours.
        using (var scope = server.Factory.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<ISensorDataStore>().InsertIgnoreFlashesAsync(
                [new FlashData { SensorId = sensorId, DistanceMeters = 30000, DirectionDegrees = 45, DateTime = DateTimeOffset.UtcNow.AddHours(-3) }]);
        var map = await OpenMapAsync();
        var window = Show(new MapView { DataContext = map });
        // A last flash time means the first load has finished, so the absence checked next is not
        // just an unfinished load.
        await Until(() => map.LastFlashTime != null);
        Assert.DoesNotContain(map.MapElements, e => e.DistanceMeters == 30000);

        // The timeframe radio buttons are looked up in the visual tree, so their expander is
        // opened first.
        window.GetVisualDescendants().OfType<Expander>().Single(e => e.Classes.Contains("timeframeExpander")).IsExpanded = true;
        Dispatcher.UIThread.RunJobs();
        // Checking the button is enough: the filter change and reload follow from its binding.
        Filter(window, Resources.Map_Last6Hrs).IsChecked = true;
        await Until(() => map.MapElements.Any(e => e.DistanceMeters == 30000));
        Assert.Equal(TimeframeFilter.Last6Hours, map.TimeframeFilter);

        Filter(window, Resources.Map_Last30Mins).IsChecked = true;
        // Back to thirty minutes, the three-hour-old flash must leave the map again.
        await Until(() => !map.MapElements.Any(e => e.DistanceMeters == 30000));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Notifications_badge_and_drawer_follow_the_status_flags()
    {
        await SignInAsync();
        var main = ActivatorUtilities.CreateInstance<MainViewModel>(Services);
        Sensor("ALERT,0,0000,0000");
        await main.RunStartup();
        // An empty panel in the test window gives the drawer the dialog, loader and toast hosts it
        // opens into.
        var window = Show(new Panel());
        await Until(() => main.NotificationsCount == 0);

        Sensor("ALERT,0,0000,0004");
        // Setting this status flag opens one notification, which the drawer lists as Flag3.
        await Until(() => main.NotificationsCount == 1);
        await main.ShowNotificationsCommand.ExecuteAsync(null);
        var drawer = (NotificationsViewModel)window.GetVisualDescendants().OfType<NotificationsView>().Single().DataContext!;
        Assert.Contains(drawer.CurrentNotifications, n => n.Flag == SystemLevelStatusFlags.Flag3);

        Sensor("ALERT,0,0000,0000");
        await Until(() => main.NotificationsCount == 0);
        // The server closed it too: a new load lists it among the older ones.
        await Services.GetRequiredService<INotificationsService>().LoadNotificationsAsync();
        await Until(() => drawer.CurrentNotifications.Count == 0 && drawer.OlderNotifications.Any(n => n.Flag == SystemLevelStatusFlags.Flag3));
        await drawer.CloseDrawerCommand.ExecuteAsync(null);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Export_writes_the_chosen_range_to_the_chosen_file_and_shows_its_folder()
    {
        var sensorId = await SignInAsync();
        Sensor("FLASH,9000,10");
        var flashService = Services.GetRequiredService<IFlashService>();
        // Polls through the client's own flash service until the flash has reached the server's
        // history, so the export has something to find.
        await Until(async () => (await flashService.LoadHistoricalDataAsync(sensorId, windowMinutes: 5)).Flashes.Any(f => f.DistanceMeters == 9000));
        var file = Path.Combine(Path.GetTempPath(), $"export-{Guid.NewGuid():N}.txt");
        var opened = FakeProgram("xdg-open");
        var window = Show(new Panel());
        // The file picker asks the desktop lifetime's main window, which the test platform has none of.
        var lifetime = typeof(Application).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Single(f => f.FieldType == typeof(IApplicationLifetime));
        var before = lifetime.GetValue(Application.Current);
        lifetime.SetValue(Application.Current, new ClassicDesktopStyleApplicationLifetime { MainWindow = window });
        // Replaces the window's storage provider, so the save picker returns this test's file
        // without a system dialog.
        SaveDialog.Choose(window, file);
        try
        {
            // Not awaited: the command waits for the dialog, which the test fills in below.
            var export = ActivatorUtilities.CreateInstance<MainViewModel>(Services).ExportDataCommand.ExecuteAsync(null);
            await Until(() => window.GetVisualDescendants().OfType<ExportDataDialogView>().Any());
            var dialog = (ExportDataDialogViewModel)window.GetVisualDescendants().OfType<ExportDataDialogView>().Single().DataContext!;

            // Without a start date nothing is exported and the dialog stays open.
            dialog.StartDate = null;
            await dialog.ExportCommand.ExecuteAsync(null);
            // The export task still running shows that the missing start date stopped it.
            Assert.False(export.IsCompleted);
            Assert.Single(window.GetVisualDescendants().OfType<ExportDataDialogView>());

            // From yesterday to tomorrow: a flash seen just before midnight, or after 23:59 where a day's range ends.
            (dialog.StartDate, dialog.EndDate) = (DateTimeOffset.UtcNow.Date.AddDays(-1), DateTimeOffset.UtcNow.Date.AddDays(1));
            await dialog.ExportCommand.ExecuteAsync(null);
            await export;
            // Each line of the file is parsed as its own JSON document with a Flashes array; at
            // least one line must hold the 9000 m flash.
            Assert.Contains(File.ReadLines(file).Select(l => JsonDocument.Parse(l).RootElement.GetProperty("Flashes")),
                flashes => flashes.EnumerateArray().Any(f => f.GetProperty("DistanceMeters").GetInt32() == 9000));
            // Opening the folder is expected to pass the file's folder to the recorded program.
            Assert.Contains(Path.GetDirectoryName(file)!, File.ReadAllText(opened));
        }
        finally
        {
            lifetime.SetValue(Application.Current, before);
            window.Close();
            File.Delete(file);
        }
    }

    /// <summary>
    /// Static, because xUnit builds a new test class instance per test, while the login must happen
    /// only once.
    /// </summary>
    private static IServiceProvider? _client;

    /// <summary>
    /// One client for these tests (the server allows 10 logins a minute), signed in as admin and connected to
    /// the broker as the login screen does it; the views resolve through it.
    /// </summary>
    private async Task<string> SignInAsync()
    {
        // Only the first call logs in and connects to the broker; later calls reuse that client.
        if (_client is null)
        {
            var client = server.CreateClientServices();
            client.GetRequiredService<ISensorSettingsService>(); // made before the log-in, as App's constructor does
            Assert.Equal(LoginResult.Success, await client.GetRequiredService<IAuthenticationService>().LoginAsync("admin", "admin"));
            Assert.Equal(MqttConnectionResult.Success, await client.GetRequiredService<IMqttClientService>().ConnectAndSubscribeDiscoveryAsync("admin"));
            _client = client;
        }

        // Installed on every call, because other tests can replace the locator's provider with
        // their own services.
        ServiceLocator.Initialize(_client);
        return Services.GetRequiredService<IMqttClientService>().CurrentSensorId;
    }

    /// <summary>
    /// The map as navigation opens it, once the sensor's settings and a broadcast are in.
    /// </summary>
    private async Task<MapViewModel> OpenMapAsync()
    {
        await SignInAsync();
        var map = ActivatorUtilities.CreateInstance<MapViewModel>(Services);
        // Starts the view model as navigation would, with empty parameters.
        map.OnInitialized(new NavigationParameters());
        // The map is handed over only once the sensor is available and its range rings are known.
        await Until(() => map.IsSensorAvailable && map.RangeValues.Count > 0);
        return map;
    }

    private Task RequestConfigAsync()
    {
        var mqtt = Services.GetRequiredService<IMqttClientService>();
        // Sends a one-command array on the sensor's configuration topic, asking for the
        // configuration to be sent again.
        return mqtt.PublishAsync(MqttTopicHelper.ServerSensorConfigTopic(mqtt.CurrentSensorId),
            JsonSerializer.Serialize(new[] { SensorCommand.From(CommandType.RequestConfig) }));
    }

    /// <summary>
    /// Each line written is one command to the sensor process.
    /// </summary>
    private void Sensor(string line) => server.Sensor.StandardInput.WriteLine(line);

    /// <summary>
    /// A window like the main one: the content under the dialog, loader and toast hosts.
    /// </summary>
    private static Window Show(Control content)
    {
        // The hosts come after the content in the grid, so dialogs, the loader and toasts draw
        // over it.
        var window = new Window
        {
            Width = 1400, Height = 800,
            Content = new Grid { Children = { content, new DialogHost(), new ProgressLoaderControl(), new ToastControl() } }
        };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    private static CartesianChart ChartOf(Control chart) => chart.FindControl<CartesianChart>("Chart")!;

    private static RadioButton Filter(Window window, string text) =>
        window.GetVisualDescendants().OfType<RadioButton>().Single(r => Equals(r.Content, text));

    /// <summary>
    /// Wraps a plain condition so both forms share one polling loop.
    /// </summary>
    private static Task Until(Func<bool> condition) => Until(() => Task.FromResult(condition()));

    private static async Task Until(Func<Task<bool>> condition)
    {
        // The condition is checked first, then the 30-second deadline is asserted, then the UI
        // thread's jobs run, with 100 ms between turns.
        for (var end = DateTime.Now.AddSeconds(30); !await condition(); await Task.Delay(100))
        {
            Assert.True(DateTime.Now < end, "Timed out");
            Dispatcher.UIThread.RunJobs();
        }
    }

    /// <summary>
    /// Puts a program of that name first on PATH that records its arguments; returns the record's path.
    /// </summary>
    private static string FakeProgram(string name)
    {
        var bin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "client-tests-bin")).FullName;
        var record = Path.Combine(bin, name + ".args");
        // The old record is removed, so each test sees only the calls made during that test.
        File.Delete(record);
        // The script appends its arguments as one line per call to the record file.
        File.WriteAllText(Path.Combine(bin, name), $"#!/bin/sh\necho \"$@\" >> '{record}'\n");
        // The script needs the execute bit, or PATH lookup skips it.
        File.SetUnixFileMode(Path.Combine(bin, name), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The folder is put in front of PATH only once, however many programs are faked.
        if (!Environment.GetEnvironmentVariable("PATH")!.StartsWith(bin))
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        return record;
    }

    /// <summary>
    /// The system's save dialog, answered with one file: the window's storage provider and the file it picks.
    /// </summary>
    public class SaveDialog : DispatchProxy
    {
        /// <summary>
        /// The same proxy class serves as both the storage provider and the file it returns, each
        /// instance carrying the path.
        /// </summary>
        private string _path = "";

        public static void Choose(Window window, string path)
        {
            // DispatchProxy.Create returns an instance of SaveDialog that implements the
            // interface, so it can be cast back to set the path.
            var provider = DispatchProxy.Create<IStorageProvider, SaveDialog>();
            ((SaveDialog)(object)provider)._path = path;
            // Sets TopLevel's private storage provider field on the window, which the file picker
            // then uses.
            typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, provider);
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            var file = DispatchProxy.Create<IStorageFile, SaveDialog>();
            ((SaveDialog)(object)file)._path = _path;
            // Answers by member name. Any member not listed throws, so a caller that needs
            // something else fails at once instead of getting a default value.
            return method!.Name switch
            {
                nameof(IStorageProvider.SaveFilePickerAsync) => Task.FromResult<IStorageFile?>(file),
                nameof(IStorageFile.OpenWriteAsync) => Task.FromResult<Stream>(File.Create(_path)),
                "get_" + nameof(IStorageFile.Path) => new Uri(_path),
                "get_" + nameof(IStorageFile.Name) => Path.GetFileName(_path),
                nameof(IDisposable.Dispose) => null,
                _ => throw new NotSupportedException(method.Name)
            };
        }
    }
}
