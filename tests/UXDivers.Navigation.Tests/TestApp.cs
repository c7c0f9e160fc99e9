using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(UXDivers.Navigation.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UXDivers.Navigation.Tests;

/// <summary>
/// Headless application with the theme and the library's shell templates, as the apps include them.
/// </summary>
public class TestApp : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Styles.Add(new StyleInclude(new Uri("avares://UXDivers.Navigation.Tests"))
        {
            Source = new Uri("avares://UXDivers.Navigation.Avalonia/Styles/ShellDefaultStyle.axaml")
        });
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
