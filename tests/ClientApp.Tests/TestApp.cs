using Avalonia;
using Avalonia.Headless;
using Galdetix.LightningEye.ClientApp;

[assembly: AvaloniaTestApplication(typeof(ClientApp.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClientApp.Tests;

/// <summary>
/// The client's own App, drawn with Skia on the headless platform.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
