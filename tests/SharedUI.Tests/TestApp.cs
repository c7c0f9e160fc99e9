/*
 * Builds the headless Avalonia application the SharedUI tests share. The assembly attribute names
 * TestApp, so BuildAvaloniaApp configures it on the headless platform with the SharedUI font
 * collection. Initialize then adds the Fluent theme, the shared button styles, the shared resource
 * dictionary and two converters under fixed keys. Tests run one at a time against this one app.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;
using Galdetix.LightningEye.SharedUI;
using Galdetix.LightningEye.SharedUI.Converters;

[assembly: AvaloniaTestApplication(typeof(SharedUI.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SharedUI.Tests;

/// <summary>
/// Headless application set up as the apps set theirs: the theme, SharedUI's styles and resources,
/// the converters ConfirmationView looks up, and the SharedUI font collection.
/// </summary>
public class TestApp : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // The constructor's URI is only the base for resolving a relative Source; the Source here
        // is absolute and points into the SharedUI assembly.
        Styles.Add(new StyleInclude(new Uri("avares://SharedUI.Tests"))
        {
            Source = new Uri("avares://SharedUI/Styles/StyledButton.axaml")
        });
        Resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://SharedUI.Tests"))
        {
            Source = new Uri("avares://SharedUI/Styles/Resources.axaml")
        });
        // Added to the application's own resources, so a resource lookup by these keys from any
        // view falls back to them.
        Resources["ConfirmationDialogTypeToIconConverter"] = new ConfirmationDialogTypeToIconConverter();
        Resources["ConfirmationDialogTypeToFillConverter"] = new ConfirmationDialogTypeToFillConverter();
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .ConfigureFonts(fontManager => fontManager.AddFontCollection(new SharedUIFontCollection()));
}
