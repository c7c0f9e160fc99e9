/*
 * Headless UI tests of the client's start and log-in, plus one URL rule and one rendering check.
 * The start tests show a real MainWindow and poll, running the UI thread's queued jobs on each
 * turn, because navigation only happens when those jobs run. The view-model tests build a
 * LoginViewModel or ApiBaseUrlService directly, without a window. The map test captures a rendered
 * frame and reads its pixels straight from the framebuffer.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Galdetix.LightningEye.ClientApp.Services;
using Galdetix.LightningEye.ClientApp.ViewModels;
using Galdetix.LightningEye.ClientApp.Views;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using UXDivers.Navigation.Avalonia.Helpers;

namespace ClientApp.Tests;

public class ClientJobTests
{
    [AvaloniaFact]
    public async Task Start_opens_the_window_on_the_login_screen()
    {
        ServerFixture.NewClientServices();
        var window = new MainWindow();
        window.Show();

        LoginView? login = null;
        // Up to 300 turns of 100 ms, about 30 seconds, for navigation to put a LoginView on
        // screen.
        for (var i = 0; i < 300 && login is null; i++)
        {
            await Task.Delay(100);
            Dispatcher.UIThread.RunJobs();
            login = window.GetVisualDescendants().OfType<LoginView>().FirstOrDefault();
        }

        Assert.NotNull(login);
        var vm = Assert.IsType<LoginViewModel>(login.DataContext);

        // The start's discovery (and a log-in, should a server answer) runs on: it must end before the next
        // test, or it would navigate through that test's services.
        var discovered = false;
        // Up to 600 turns of 100 ms, about 60 seconds. The loop stops only after discovery has
        // been seen running and then either the login form shows or the main view appears.
        for (var i = 0; i < 600 && !(discovered && (vm.ShowLoginForm || window.GetVisualDescendants().OfType<MainView>().Any())); i++)
        {
            // Latches: one sighting of IsDiscovering is enough, even if it has already ended by
            // the next check.
            discovered |= vm.IsDiscovering;
            await Task.Delay(100);
            Dispatcher.UIThread.RunJobs();
        }

        // The window closes whichever way the wait ended; the outcome of discovery is not
        // asserted.
        window.Close();
    }

    [AvaloniaFact]
    public async Task Manual_login_with_an_empty_user_name_shows_its_field_error()
    {
        // Built from whatever services the locator holds at that moment, with no window behind it.
        var login = ActivatorUtilities.CreateInstance<LoginViewModel>(ServiceLocator.Services);
        login.Username = string.Empty;
        login.Password = "secret";

        // With an empty user name, the command is expected to stop at field validation and set the
        // error on the field.
        await login.LoginCommand.ExecuteAsync(null);

        Assert.True(login.UsernameHasError);
        Assert.False(string.IsNullOrEmpty(login.UsernameErrorMessage));
    }

    [Fact]
    public void Remote_login_by_serial_number_goes_to_the_address_the_setting_gives()
    {
        // The template's {0} receives the serial number.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["RemoteAccess:UrlTemplate"] = "https://{0}.tunnel.test:8443" })
            .Build();
        var urls = new ApiBaseUrlService(configuration);

        urls.SetBaseUrlFromSerial(" SN0001 ");

        Assert.Equal("https://sn0001.tunnel.test:8443", urls.BaseUrl);
        Assert.Equal("wss://sn0001.tunnel.test:8443/mqtt", urls.BaseMqttUrl);
        Assert.True(urls.IsRemote);
        Assert.Equal("SN0001", urls.LastSerialNumber);
    }
}

public class MapTests
{
    /// <summary>
    /// Offline the tiles fail; the range ring still draws around the sensor.
    /// </summary>
    [AvaloniaFact]
    public void Map_draws_its_range_rings_without_tiles()
    {
        // One 10 km ring in red at zoom 9. The window is 400 by 400, so the test reads the
        // sensor's centre as pixel (200, 200).
        var map = new Galdetix.LightningEye.ClientApp.Controls.MapViewControl
        {
            RangeValues = new System.Collections.ObjectModel.ObservableCollection<int> { 10 },
            RangeBorderBrush = Avalonia.Media.Brushes.Red,
            ZoomLevel = 9
        };
        var window = new Avalonia.Controls.Window { Width = 400, Height = 400, Content = map };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        // A busy machine may not have drawn the first frame yet.
        Avalonia.Media.Imaging.WriteableBitmap? captured = null;
        // The capture can come back null until a frame exists, so it is retried up to 20 times.
        for (var i = 0; i < 20 && captured is null; i++)
            captured = Avalonia.Headless.HeadlessWindowExtensions.CaptureRenderedFrame(window);
        using var frame = captured!;
        using var pixels = frame.Lock();
        // 10 km at the equator is 10000 / 305.75 = 32.7 pixels at zoom 9.
        var ring = ReadPixel(pixels, 200 + 33, 200);
        // 20 pixels out lies well inside the 32.7-pixel ring, so this pixel must not be ring red.
        var inside = ReadPixel(pixels, 200 + 20, 200);

        // The colour check allows for antialiasing: a strong red with little green counts as the
        // ring.
        Assert.True(ring.R > 200 && ring.G < 80, $"ring pixel {ring}");
        Assert.False(inside.R > 200 && inside.G < 80, $"inside pixel {inside}");
    }

    private static Avalonia.Media.Color ReadPixel(Avalonia.Platform.ILockedFramebuffer buffer, int x, int y)
    {
        var bytes = new byte[4];
        // Each row is RowBytes long and each pixel takes 4 bytes. For example, (233, 200) starts
        // at 200 * RowBytes + 932.
        System.Runtime.InteropServices.Marshal.Copy(buffer.Address + y * buffer.RowBytes + x * 4, bytes, 0, 4);
        // Bgra8888 stores blue first, so the bytes are reversed; any other format is read as red,
        // green, blue in order.
        return buffer.Format == Avalonia.Platform.PixelFormat.Bgra8888
            ? Avalonia.Media.Color.FromRgb(bytes[2], bytes[1], bytes[0])
            : Avalonia.Media.Color.FromRgb(bytes[0], bytes[1], bytes[2]);
    }
}
