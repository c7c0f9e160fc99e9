using Avalonia;
using Avalonia.Headless;
using Galdetix.LightningEye.ClientApp;

[assembly: AvaloniaTestApplication(typeof(ClientApp.Tests.TestApp))]
// One App for the run, as in the program: its start removes a binding validator that is registered once.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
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
