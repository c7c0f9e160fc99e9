/*
 * Headless tests of the shared dialog service. Each test calls ShowHosts, which builds a new
 * service provider with DialogService and the confirmation view and view model pair, passes it to
 * ServiceLocator, and shows a window holding a dialog host, a progress loader and a toast control.
 * The test then calls the service and checks what those controls show. WaitUntil advances render
 * ticks and dispatcher jobs so animations and bindings can settle, and Click presses and releases
 * the left mouse button at a control's centre.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Galdetix.LightningEye.SharedUI.Controls;
using Galdetix.LightningEye.SharedUI.Enums;
using Galdetix.LightningEye.SharedUI.Helpers;
using Galdetix.LightningEye.SharedUI.Services;
using Galdetix.LightningEye.SharedUI.ViewModels;
using Galdetix.LightningEye.SharedUI.Views;
using Microsoft.Extensions.DependencyInjection;
using UXDivers.Navigation.Avalonia;
using UXDivers.Navigation.Avalonia.Helpers;

namespace SharedUI.Tests;

public class DialogServiceTests
{
    /// <summary>
    /// Wires the service and the hosts as the client's App and MainWindow do, and shows the window.
    /// </summary>
    private static (IDialogService Dialogs, Window Window) ShowHosts()
    {
        var services = new ServiceCollection();
        services.AddSingleton<IDialogService, DialogService>();
        services.AddNavigation(builder => builder.WithNavigationRegistry(registry =>
            registry.Register<ConfirmationView, ConfirmationViewModel>()));
        var provider = services.BuildServiceProvider();
        ServiceLocator.Initialize(provider);

        // The three hosts share the Grid's single cell, so later children are drawn above earlier
        // ones: the toast sits over the loader, and the loader over the dialog.
        var window = new Window
        {
            Width = 1000,
            Height = 800,
            Content = new Grid { Children = { new DialogHost(), new ProgressLoaderControl(), new ToastControl() } }
        };
        window.Show();
        // Runs pending dispatcher work so the visual tree is built before the tests search it with
        // Find.
        Dispatcher.UIThread.RunJobs();
        return (provider.GetRequiredService<IDialogService>(), window);
    }

    private static T Find<T>(Visual root) where T : Visual => root.GetVisualDescendants().OfType<T>().Single();

    private static List<string?> ShownTexts(Visual root) =>
        root.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();

    /// <summary>
    /// Lets the host's animations run until the condition holds.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        // Allows at most 200 rounds of 10 ms each, roughly two seconds. Each round also advances
        // the render timer, so the host's animations can move forward.
        for (var i = 0; i < 200 && !condition(); i++)
        {
            await Task.Delay(10);
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
        }

        // A condition that never holds fails here as an assertion, rather than letting the test
        // carry on.
        Assert.True(condition());
    }

    private static void Click(Window window, Control control)
    {
        // Gets the control's centre in window coordinates. For example, an 80 by 30 button gives
        // its local point (40, 15) translated into the window.
        var point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
    }

    [AvaloniaFact]
    public async Task ConfirmationDialog_ShowsItsText_AndReturnsTheButtonTheUserClicks()
    {
        var (dialogs, window) = ShowHosts();
        var host = Find<DialogHost>(window);

        var answer = dialogs.ShowDialogWithResult<ConfirmationViewModel>(new ConfirmationViewModel.Params(
            "Save settings?", "This restarts the server.", ConfirmationDialogType.SaveCancel, primaryButtonText: "Save"));
        await WaitUntil(() => host.IsOpen);

        var view = Find<ConfirmationView>(host);
        Assert.Contains("Save settings?", ShownTexts(view));
        Assert.Contains("This restarts the server.", ShownTexts(view));
        // The primary button now reads "Save" because of primaryButtonText. Single fails the test
        // if no visible button, or more than one, has that content.
        var save = view.GetVisualDescendants().OfType<Button>().Single(b => b.IsEffectivelyVisible && Equals(b.Content, "Save"));

        Click(window, save);

        // Clicking the primary button of a SaveCancel dialog completes the awaited result with
        // true.
        Assert.Equal(true, await answer);
        await WaitUntil(() => !host.IsOpen);
    }

    [AvaloniaFact]
    public async Task ProgressLoader_Shows_Updates_AndCloses()
    {
        var (dialogs, window) = ShowHosts();
        var loader = Find<ProgressLoaderControl>(window);

        await dialogs.ShowProgressLoader("Saving settings", "Validating configuration...");
        // Lets the loader's bindings update before its visibility and text are read.
        Dispatcher.UIThread.RunJobs();
        Assert.True(loader.IsEffectivelyVisible);
        Assert.Contains("Saving settings", ShownTexts(loader));

        await dialogs.UpdateProgressLoader("Saving configuration...", 0.4);
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("Saving configuration...", ShownTexts(loader));
        // A progress value of 0.4 is shown as "40%".
        Assert.Contains("40%", ShownTexts(loader));

        await dialogs.CloseProgressLoader();
        Assert.False(loader.IsVisible);
    }

    [AvaloniaFact]
    public async Task Toast_ShowsItsMessage()
    {
        var (dialogs, window) = ShowHosts();
        var toast = Find<ToastControl>(window);

        dialogs.ShowToast(ToastType.Error, "Operation failed");
        await WaitUntil(() => toast.IsVisible);

        // PART_Text is looked up by name, because the toast holds other TextBlocks too.
        var text = toast.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Name == "PART_Text");
        Assert.Equal("Operation failed", text.Text);
        Assert.True(text.IsEffectivelyVisible);
    }
}
