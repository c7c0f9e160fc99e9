/*
 * Drives the client's settings pages through one headless window that all six tests share. The
 * first call to OpenAsync builds client services pointed at the fixture's server, creates the
 * sensor settings service and shows a MainWindow, all kept in static fields that later tests
 * reuse. Each test waits until the sensor's config has arrived, runs a main-menu command, and
 * finds the page's view model by walking the visual tree. Dialogs are found the same way through
 * open DialogHosts and are answered through their commands while the command that opened them is
 * still pending. Tests that change stored values put them back, and Dispose closes the window
 * after the last test.
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Galdetix.LightningEye.ClientApp.Assets;
using Galdetix.LightningEye.ClientApp.Enums;
using Galdetix.LightningEye.ClientApp.Services;
using Galdetix.LightningEye.ClientApp.ViewModels;
using Galdetix.LightningEye.ClientApp.Views;
using Galdetix.LightningEye.Shared.Models.Sensor;
using Galdetix.LightningEye.SharedUI.Controls;
using Galdetix.LightningEye.SharedUI.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace ClientApp.Tests;

/// <summary>
/// The settings pages as the client joins them: started like the app (auto log-in as admin, the sensor's
/// config received), reached from the main menu, against the real server and the sensor stand-in.
/// </summary>
[Collection(nameof(ServerCollection))]
public class SettingsTests(ServerFixture server) : IDisposable
{
    /// <summary>
    /// Static because xUnit makes a new instance of the class for each test, and the one client
    /// built in OpenAsync must outlive them all.
    /// </summary>
    private static IServiceProvider? _services;
    /// <summary>
    /// Shared by every test; stays null until OpenAsync's first call creates and shows it.
    /// </summary>
    private static MainWindow? _window;
    /// <summary>
    /// The number of test instances disposed so far, which Dispose compares with the number of test
    /// methods.
    /// </summary>
    private static int _finished;

    [AvaloniaFact]
    public async Task A_saved_range_distance_is_read_back_from_the_sensor()
    {
        var page = await OpenAsync<LightningSettingsViewModel>(main => main.GoToLightningSettingsCommand);
        var sensor = _services!.GetRequiredService<ISensorSettingsService>();

        // Saved, then saved back for the other tests.
        foreach (var radius in new[] { 20, page.Range3Radius })
        {
            page.Range3Radius = radius;
            // Not awaited yet, because saving waits on the result dialog, which must be closed
            // before the command can finish.
            var save = page.SaveCommand.ExecuteAsync(null);
            var report = await Until(Dialog<SettingsResultViewModel>);
            // The radius change must appear among the commands sent, and none may have failed.
            Assert.Contains(report.ExecutedCommands, c => c.Type == CommandType.LightningSettings_Radius);
            Assert.Empty(report.FailedCommands);
            await report.CloseCommand.ExecuteAsync(null);
            await save;

            // The save finishing does not mean the sensor reports the new value, so this polls the
            // settings service's copy of the sensor's config until it does.
            await Until(() => sensor.GetLightningSettings().Range3Radius == radius ? page : null);
            // After the read-back the page holds no unsaved change and shows the value the sensor
            // confirmed.
            Assert.False(page.HasChanges);
            Assert.Equal(radius, page.Range3Radius);
        }
    }

    [AvaloniaFact]
    public async Task A_saved_site_correction_factor_is_read_back_from_the_sensor()
    {
        var page = await OpenAsync<SensorSettingsViewModel>(main => main.GoToSensorSettingsCommand);
        // The new value always differs from the current one, so the save has a change to send:
        // 1.25 becomes 1.5, and any other value becomes 1.25.
        var factor = page.SiteCorrectionFactor == 1.25 ? 1.5 : 1.25;
        page.SiteCorrectionFactor = factor;

        var save = page.SaveCommand.ExecuteAsync(null);
        var report = await Until(Dialog<SettingsResultViewModel>);
        Assert.Contains(report.ExecutedCommands, c => c.Type == CommandType.Sensor_SetSiteCorrectionFactor);
        await report.CloseCommand.ExecuteAsync(null);
        await save;

        var sensor = _services!.GetRequiredService<ISensorSettingsService>();
        await Until(() => sensor.GetSensorSettings().SiteCorrectionFactor == factor ? page : null);
        Assert.False(page.HasChanges);
    }

    [AvaloniaFact]
    public async Task Users_are_added_refused_twice_edited_and_deleted()
    {
        var page = await OpenAsync<AccessSettingsViewModel>(main => main.GoToAccessSettingsCommand);
        // Waits until the user lists have loaded from the server before anything is added.
        await Until(() => page.DefaultUsers.Count > 0 ? page : null);
        // The tick count modulo 100000 keeps the name short and unlikely to clash; for example,
        // 123456789 gives operator56789.
        var name = "operator" + Environment.TickCount64 % 100000;

        var add = page.AddUserCommand.ExecuteAsync(null);
        var dialog = await Until(Dialog<AddUserDialogViewModel>);
        (dialog.Username, dialog.Password, dialog.PasswordConfirmation) = (name, "secret1", "secret1");
        await dialog.SaveCommand.ExecuteAsync(null);
        // An empty error after Save means the name passed validation and the dialog closed itself.
        Assert.Equal("", dialog.UsernameError);
        await add;
        var user = Assert.Single(page.CustomUsers, u => u.Username == name);

        add = page.AddUserCommand.ExecuteAsync(null);
        dialog = await Until(Dialog<AddUserDialogViewModel>);
        (dialog.Username, dialog.Password, dialog.PasswordConfirmation) = (name, "secret2", "secret2");
        await dialog.SaveCommand.ExecuteAsync(null);
        // A second add with the same name is refused, and the dialog stays open showing the
        // duplicate-name message. Cancel is needed to close it and let the add command finish.
        Assert.Equal(Resources.Validation_UsernameAlreadyExists, dialog.UsernameError);
        await dialog.CancelCommand.ExecuteAsync(null);
        await add;

        // For a custom user, the edit command opens the same dialog used for adding.
        var edit = page.EditUserCommand.ExecuteAsync(user);
        dialog = await Until(Dialog<AddUserDialogViewModel>);
        dialog.PrimaryRole = "ADMIN";
        await dialog.SaveCommand.ExecuteAsync(null);
        await edit;
        // The role is read from the page's refreshed list, not from the dialog.
        Assert.Contains("ADMIN", Assert.Single(page.CustomUsers, u => u.Username == name).Roles);

        await page.DeleteUserCommand.ExecuteAsync(page.CustomUsers.Single(u => u.Username == name));
        Assert.DoesNotContain(page.CustomUsers, u => u.Username == name);
        // Checked on the server too, through the user service, not only in the page's list.
        Assert.DoesNotContain(await _services!.GetRequiredService<IUserService>().GetUsersAsync(), u => u.Username == name);
    }

    [AvaloniaFact]
    public async Task A_default_user_logs_in_with_the_password_changed_for_it()
    {
        var page = await OpenAsync<AccessSettingsViewModel>(main => main.GoToAccessSettingsCommand);
        // Polls until the default user named local appears, matching the name without regard to
        // case.
        var local = await Until(() => page.DefaultUsers.FirstOrDefault(u => u.Username.Equals("local", StringComparison.OrdinalIgnoreCase)));

        // The second pass sets the password back to "local", so later log-ins with that password
        // still work.
        foreach (var password in new[] { "local-2", "local" })
        {
            var edit = page.EditUserCommand.ExecuteAsync(local);
            // For a default user, the edit opens a password-change dialog instead of the user
            // dialog.
            var dialog = await Until(Dialog<ChangePasswordViewModel>);
            (dialog.NewPassword, dialog.PasswordConfirmation) = (password, password);
            await dialog.SaveCommand.ExecuteAsync(null);
            await edit;

            // A second client logs in with the new password. Building it makes its provider the
            // ServiceLocator's, so the next step points the locator back at the shared client.
            var client = server.CreateClientServices().GetRequiredService<IAuthenticationService>();
            Assert.Equal(LoginResult.Success, await client.LoginAsync("local", password));
            ServiceLocatorReset();
        }
    }

    [AvaloniaFact]
    public async Task A_display_setting_saved_applies_after_a_restart()
    {
        var page = await OpenAsync<UserSettingsViewModel>(main => main.GoToUserSettingsCommand);
        // The option shown on opening, saved back at the end.
        var kilometres = page.SelectedDistanceUnits;
        page.SelectedDistanceUnits = page.FriendlyDistanceUnitNames.Single(o => o.Value == DistanceUnitsPreference.Miles);
        page.SaveSettings();
        // The save is finished once HasChanges clears.
        await Until(() => page.HasChanges ? null : page);

        // A fresh client built without a server address acts as a restarted app. Its user settings
        // show what the first client stored.
        var restarted = server.CreateClientServices(pointAtServer: false);
        Assert.Equal(DistanceUnitsPreference.Miles, restarted.GetRequiredService<ISystemSettingsService>().GetUserSettings().DistanceUnits);
        // The static unit label follows the loaded preference.
        Assert.Equal("mi", Galdetix.LightningEye.ClientApp.Helpers.UnitsHelper.UnitLabel);
        ServiceLocatorReset();
        // Back to the default for the other tests.
        page.SelectedDistanceUnits = kilometres;
        page.SaveSettings();
    }

    [AvaloniaFact]
    public async Task Leaving_a_changed_page_asks_first()
    {
        var page = await OpenAsync<LightningSettingsViewModel>(main => main.GoToLightningSettingsCommand);
        // Range 2 set one above range 3 breaks the rule that range 2 must be lower. The page names
        // ranges 2 and 3 in the error and refuses to save, but the unsaved change still makes
        // leaving ask first.
        page.Range2Radius = page.Range3Radius + 1;
        Assert.Equal(string.Format(Resources.Validation_RangeMustBeLowerThanRangeFormat, 2, 3), page.Range2RadiusError);
        Assert.False(page.CanSave);

        // Navigation waits on the confirmation dialog, so it is awaited only after the dialog has
        // been answered.
        var leave = Find<MainViewModel>()!.GoToHomeCommand.ExecuteAsync(null);
        var question = await Until(Dialog<ConfirmationViewModel>);
        await question.CancelCommand.ExecuteAsync(null);
        await leave;
        // Cancelling keeps the very same page instance on screen.
        Assert.Same(page, Find<LightningSettingsViewModel>());

        leave = Find<MainViewModel>()!.GoToHomeCommand.ExecuteAsync(null);
        // Confirming discards the change and lets navigation reach the map.
        await (await Until(Dialog<ConfirmationViewModel>)).ConfirmCommand.ExecuteAsync(null);
        await leave;
        await Until(Find<MapViewModel>);
    }

    /// <summary>
    /// The client started once for these tests as the app starts it (the server allows 10 log-ins a minute),
    /// then the page opened from its main menu.
    /// </summary>
    private async Task<T> OpenAsync<T>(Func<MainViewModel, CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<string?>> menu) where T : class
    {
        // Only the first test to get here builds the client and the window.
        if (_window is null)
        {
            _services = server.CreateClientServices();
            // App's constructor makes the sensor settings service before the log-in, so it hears the first config.
            _services.GetRequiredService<ISensorSettingsService>();
            _window = new MainWindow();
            _window.Show();
        }

        // Other tests install their own providers into the ServiceLocator, so each opening points
        // it back at the shared client.
        ServiceLocatorReset();
        var sensor = _services!.GetRequiredService<ISensorSettingsService>();
        // The menu is used only once the sensor's config has arrived and the shell's view model is
        // in the tree.
        var main = await Until(() => sensor.HasSettings ? Find<MainViewModel>() : null);
        await menu(main).ExecuteAsync(null);
        // Navigation is asynchronous, so this polls until the page's view model appears as some
        // element's DataContext.
        return await Until(Find<T>);
    }

    private void ServiceLocatorReset() => UXDivers.Navigation.Avalonia.Helpers.ServiceLocator.Initialize(_services!);

    /// <summary>
    /// When several elements carry a T as their DataContext, the last one in the descendant
    /// sequence is taken.
    /// </summary>
    private T? Find<T>() where T : class =>
        _window!.GetVisualDescendants().OfType<StyledElement>().Select(e => e.DataContext).OfType<T>().LastOrDefault();

    /// <summary>The view model of the dialog open now.</summary>
    private T? Dialog<T>() where T : class =>
        _window!.GetVisualDescendants().OfType<DialogHost>().Where(h => h.IsOpen).Select(h => h.ContentViewModel).OfType<T>().FirstOrDefault();

    /// <summary>The last of these tests closes the window.</summary>
    public void Dispose()
    {
        // Counts the [AvaloniaFact] methods by reflection, so the test that brings the finished
        // count up to that number closes the window. With six tests, the sixth Dispose closes it.
        if (++_finished == GetType().GetMethods().Count(m => m.IsDefined(typeof(AvaloniaFactAttribute), false)))
            _window?.Close();
    }

    /// <summary>
    /// Reuses LoginJobTests' polling helper, passing 60 and the message it reports.
    /// </summary>
    private static Task<T> Until<T>(Func<T?> probe) where T : class => LoginJobTests.Until(probe, 60, "within a minute");
}
