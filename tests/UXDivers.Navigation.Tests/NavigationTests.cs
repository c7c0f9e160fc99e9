/*
 * Tests the navigation library end to end on the headless platform. ShowShell builds a fresh
 * service provider with three view and view-model pairs, initializes the global service locator
 * with it, and shows a Shell named as the default outlet in a new window. Each test then drives
 * INavigationService and checks the outlet's journal, targets and active content. The view models
 * record their initialization and activation calls, so tests can check the order of calls and the
 * NavigationRequest type. The last two tests cover list syncing and the pan gesture on their own.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using UXDivers.Navigation.Avalonia;
using UXDivers.Navigation.Avalonia.Controls;
using UXDivers.Navigation.Avalonia.Helpers;
using UXDivers.Navigation.Collections;
using UXDivers.Navigation.Journal;
using UXDivers.Navigation.Observables;
using UXDivers.Navigation.Outlets;

namespace UXDivers.Navigation.Tests;

/// <summary>
/// Empty views: the registry pairs each with a view model, and the tests tell which page is shown
/// only by its type.
/// </summary>
public class PageView : UserControl;

public class OtherView : UserControl;

/// <summary>
/// Never added to the registry, so navigating to it fails inside the navigation service.
/// </summary>
public class UnregisteredViewModel;

public class RefusingView : UserControl;

/// <summary>
/// Fails its activation when the user comes back to it.
/// </summary>
public class RefusingViewModel : IActivatable
{
    /// <summary>
    /// Only a Back request throws. The first navigation to the page succeeds, so the page can be
    /// shown and then refuse when the user returns.
    /// </summary>
    public void OnActivate(NavigationRequest navigationRequest)
    {
        if (navigationRequest.Type == NavigationType.Back)
            throw new InvalidOperationException("Refused");
    }
}

/// <summary>
/// Logs "activate" and "deactivate" in call order and keeps the last parameters and request. This
/// lets tests compare whole sequences such as activate, deactivate, activate.
/// </summary>
public class PageViewModel : IActivatable, IInitializable
{
    public List<string> Calls { get; } = [];
    public INavigationParameters? InitializedWith { get; private set; }
    public NavigationRequest? ActivatedWith { get; private set; }

    public void OnInitialized(INavigationParameters parameters) => InitializedWith = parameters;

    public void OnActivate(NavigationRequest navigationRequest)
    {
        Calls.Add("activate");
        ActivatedWith = navigationRequest;
    }

    public void OnDeactivate() => Calls.Add("deactivate");
}

/// <summary>
/// Implements only the async activation, so deactivation takes the interface's default.
/// </summary>
public class OtherViewModel : IActivatableAsync
{
    public NavigationRequest? ActivatedWith { get; private set; }

    /// <summary>
    /// Returns an already completed task, so activation has finished by the time the navigation
    /// call returns.
    /// </summary>
    public Task OnActivateAsync(NavigationRequest navigationRequest, CancellationToken cancellationToken)
    {
        ActivatedWith = navigationRequest;
        return Task.CompletedTask;
    }
}

public class NavigationTests
{
    /// <summary>
    /// Used as the Shell's outlet name, the default outlet and the key of the outlet-ready action,
    /// so all three refer to the same outlet.
    /// </summary>
    private const string Region = "ShellRegion";

    /// <summary>
    /// Joins the libraries as the apps do: AddNavigation, the service locator, and a Shell named as
    /// an outlet in a shown window.
    /// </summary>
    private static (INavigationService Navigation, IOutlet Outlet) ShowShell(Action<OutletIdentifier, IServiceProvider>? onReady = null)
    {
        var services = new ServiceCollection();
        services.AddNavigation(builder =>
        {
            builder.WithDefaultOutlet(Region);
            // A null callback leaves the ready action as a no-op.
            builder.RegisterOutletReadyAction(Region, (id, sp) => onReady?.Invoke(id, sp));
            builder.WithNavigationRegistry(registry =>
            {
                registry.RegisterView<PageView>().WithViewModel<PageViewModel>();
                registry.RegisterView<OtherView>().WithViewModel<OtherViewModel>();
                registry.RegisterView<RefusingView>().WithViewModel<RefusingViewModel>();
            });
        });
        var provider = services.BuildServiceProvider();
        // The locator is global, so each call replaces it with this test's own provider before the
        // Shell is created.
        ServiceLocator.Initialize(provider);

        var shell = new Shell();
        NavigationService.SetOutletName(shell, Region);
        new Window { Content = shell }.Show();
        // Runs the queued UI work so the outlet is registered, and its ready action has run,
        // before GetOutlet looks it up. The first test checks readyOutlet as soon as this method
        // returns.
        Dispatcher.UIThread.RunJobs();

        var outlet = provider.GetRequiredService<IOutletManager>().GetOutlet(OutletIdentifier.Create(Region));
        return (provider.GetRequiredService<INavigationService>(), outlet);
    }

    /// <summary>
    /// Returns null when the outlet has no active target.
    /// </summary>
    private static object? ActiveContent(IOutlet outlet) => outlet.ActiveTarget?.GetTargetPresenter().Content;

    [AvaloniaFact]
    public async Task OutletReadyAction_RunsWhenShellOutletAppears_AndCanNavigateIt()
    {
        Task<INavigationResult>? initialNavigation = null;
        OutletIdentifier? readyOutlet = null;

        var (_, outlet) = ShowShell((id, sp) =>
        {
            readyOutlet = id;
            // The navigation is only started inside the ready action; the test awaits the task
            // afterwards.
            initialNavigation = sp.GetRequiredService<INavigationService>().NavigateAbsoluteAsync<PageViewModel>(Region);
        });

        Assert.Equal(Region, readyOutlet?.Name);
        Assert.True((await initialNavigation!).Succeeded);
        var view = Assert.IsType<PageView>(ActiveContent(outlet));
        // Pending layout jobs must run before visibility and the view's top level are checked.
        Dispatcher.UIThread.RunJobs();
        Assert.True(view.IsVisible);
        Assert.IsType<Window>(TopLevel.GetTopLevel(view));
    }

    [AvaloniaFact]
    public async Task NavigateAbsolute_CreatesViewWithViewModel_ActivatesWithParameters_AndNextNavigationDeactivatesIt()
    {
        var (navigation, outlet) = ShowShell();

        // The value 42 must reach both OnInitialized and the activation request.
        var result = await navigation.NavigateAbsoluteAsync<PageViewModel>(Region, new Dictionary<string, object?> { ["Parameter"] = 42 });

        Assert.True(result.Succeeded);
        var view = Assert.IsType<PageView>(ActiveContent(outlet));
        var viewModel = Assert.IsType<PageViewModel>(view.DataContext);
        Assert.Equal(42, viewModel.InitializedWith!["Parameter"]);
        Assert.Equal(42, viewModel.ActivatedWith!.Parameters["Parameter"]);
        Assert.Equal(["activate"], viewModel.Calls);

        // An absolute navigation deactivates the previous page and activates the new one with
        // NavigationType.Reset.
        Assert.True((await navigation.NavigateAbsoluteAsync<OtherViewModel>(Region)).Succeeded);

        Assert.Equal(["activate", "deactivate"], viewModel.Calls);
        var other = Assert.IsType<OtherView>(ActiveContent(outlet));
        Assert.Equal(NavigationType.Reset, Assert.IsType<OtherViewModel>(other.DataContext).ActivatedWith!.Type);
    }

    [AvaloniaFact]
    public async Task NavigateToUnregisteredViewModel_FailsWithReason_AndKeepsCurrentEntry()
    {
        var (navigation, outlet) = ShowShell();
        await navigation.NavigateAbsoluteAsync<PageViewModel>(Region);
        var current = outlet.Journal.CurrentEntry;

        // The failure comes back in the result instead of being thrown, and the exception message
        // names the type's full name.
        var result = await navigation.NavigateAsync<UnregisteredViewModel>(Region);

        Assert.False(result.Succeeded);
        Assert.Equal(NavigationResultFailureReason.ExceptionThrown, result.FailureReason);
        Assert.Contains(typeof(UnregisteredViewModel).FullName!, result.Exception!.Message);
        Assert.Same(current, outlet.Journal.CurrentEntry);
    }

    [AvaloniaFact]
    public async Task NavigateBack_ReturnsToPreviousEntry_AndReactivatesIt()
    {
        var (navigation, outlet) = ShowShell();
        await navigation.NavigateAbsoluteAsync<PageViewModel>(Region);
        var first = outlet.Journal.CurrentEntry;
        var viewModel = (PageViewModel)((PageView)ActiveContent(outlet)!).DataContext!;
        await navigation.NavigateAsync<OtherViewModel>(Region);
        Assert.True(outlet.CanGoBack);

        // Back removes the second entry, leaving the first entry with nothing behind it, so
        // CanGoBack turns false and the page is activated a third time.
        var result = await navigation.NavigateBackAsync(Region);

        Assert.True(result.Succeeded);
        Assert.Same(first, outlet.Journal.CurrentEntry);
        Assert.False(outlet.CanGoBack);
        Assert.Equal(["activate", "deactivate", "activate"], viewModel.Calls);
        Assert.Equal(NavigationType.Back, viewModel.ActivatedWith!.Type);
    }

    [AvaloniaFact]
    public async Task NavigationCanceledAfterTwoBackSteps_RestoresTheJournal_AndBackStillWorks()
    {
        var (navigation, outlet) = ShowShell();
        await navigation.NavigateAbsoluteAsync<PageViewModel>(Region);
        await navigation.NavigateAsync<OtherViewModel>(Region);
        var second = outlet.Journal.CurrentEntry;
        await navigation.NavigateAsync<OtherViewModel>(Region);
        // The journal holds three entries here: Page, Other, Other. The HashSet snapshot compares
        // entries by membership, not by order.
        var entries = outlet.Journal.Entries.ToHashSet();
        using var cancellation = new CancellationTokenSource();
        // The token is cancelled on the journal's first state change, which happens during the
        // first of the two back steps.
        using var cancelOnJournalMove = outlet.Journal.StateChanged.Subscribe(_ => cancellation.Cancel());

        var result = await navigation.NavigateAsync(Region, NavigationPathBuilder.Relative().Back().Back(), cancellation.Token);

        Assert.Equal(NavigationResultFailureReason.NavigationCanceled, result.FailureReason);
        Assert.True(entries.SetEquals(outlet.Journal.Entries));
        // A single back landing on the second entry shows the third entry was current again after
        // the cancelled navigation.
        Assert.True((await navigation.NavigateBackAsync(Region)).Succeeded);
        Assert.Same(second, outlet.Journal.CurrentEntry);
    }

    [AvaloniaFact]
    public async Task ActivationFailedOnTheWayBack_KeepsThePageThatWasShownActive()
    {
        var (navigation, outlet) = ShowShell();
        await navigation.NavigateAbsoluteAsync<RefusingViewModel>(Region);
        await navigation.NavigateAsync<OtherViewModel>(Region);

        // RefusingViewModel throws on this Back request, so the result fails. The journal still
        // allows going back, and the current target stays active showing OtherView.
        var result = await navigation.NavigateBackAsync(Region);

        Assert.False(result.Succeeded);
        Assert.True(outlet.CanGoBack);
        Assert.Same(outlet.CurrentTarget, outlet.ActiveTarget);
        Assert.IsType<OtherView>(ActiveContent(outlet));
    }

    [AvaloniaFact]
    public async Task AbsolutePathWithAModal_RootsTheModalOnThePageItOpensFrom()
    {
        var (navigation, outlet) = ShowShell();
        await navigation.NavigateAbsoluteAsync<PageViewModel>(Region);

        // The path replaces the journal with the page and a modal on top. Only one Default entry
        // remains, and the modal's RootId is that page's Id.
        var result = await navigation.NavigateAsync(Region, NavigationPathBuilder.Absolute().To<PageViewModel>().Modal<OtherViewModel>());

        Assert.True(result.Succeeded);
        var page = Assert.Single(outlet.Journal.Entries, e => e.Type == INavigationJournalEntry.EntryType.Default);
        Assert.Equal(page.Id, outlet.Journal.CurrentEntry!.RootId);
        Assert.IsType<OtherView>(ActiveContent(outlet));
    }

    [AvaloniaFact]
    public async Task ShellTakenOutOfItsWindowAndPutBack_ShowsTheNextPage()
    {
        var (navigation, outlet) = ShowShell();
        await navigation.NavigateAbsoluteAsync<PageViewModel>(Region);
        // Handler.Target is the Shell itself. Setting the window content to null and back detaches
        // the Shell from the visual tree and attaches it again.
        var shell = (Shell)outlet.Handler.Target;
        var window = (Window)TopLevel.GetTopLevel(shell)!;
        window.Content = null;
        window.Content = shell;
        Dispatcher.UIThread.RunJobs();

        await navigation.NavigateAsync<OtherViewModel>(Region);

        var view = Assert.IsType<OtherView>(ActiveContent(outlet));
        Dispatcher.UIThread.RunJobs();
        Assert.Same(window, TopLevel.GetTopLevel(view));
        Assert.True(view.IsVisible);
    }

    [AvaloniaFact]
    public async Task OutletRenamedAndBack_IsRegisteredAgain_AndNavigates()
    {
        var (navigation, outlet) = ShowShell();
        var shell = (Shell)outlet.Handler.Target;

        // Renaming the Shell away and back must register the outlet again under Region.
        NavigationService.SetOutletName(shell, "Elsewhere");
        NavigationService.SetOutletName(shell, Region);
        Dispatcher.UIThread.RunJobs();

        Assert.True((await navigation.NavigateAbsoluteAsync<PageViewModel>(Region)).Succeeded);
    }

    [AvaloniaFact]
    public async Task ClearedOutlet_DropsItsPages_AndNavigatesAgain()
    {
        var (navigation, outlet) = ShowShell();
        await navigation.NavigateAbsoluteAsync<PageViewModel>(Region);

        // Clear removes every target. The next absolute navigation then creates exactly one.
        outlet.Clear();

        Assert.Empty(outlet.Targets);
        Assert.True((await navigation.NavigateAbsoluteAsync<OtherViewModel>(Region)).Succeeded);
        Assert.Single(outlet.Targets);
    }

    [Fact]
    public void SyncedList_FollowsAForwardMove()
    {
        var source = new ObservableCollection<string>(["a", "b", "c", "d", "e"]);
        var target = new List<string>();
        using var synchronizer = source.SyncTo(target);

        // Moving index 1 to 4 in a,b,c,d,e gives a,c,d,e,b, and the target list must match it
        // element by element.
        source.Move(1, 4);

        Assert.Equal(source, target);
    }

    [AvaloniaFact]
    public void EdgeSwipe_ReleasedReportsTheDragDistanceFromThePress()
    {
        // A background makes the border hit-testable. Without it, pointer input would pass through
        // the border.
        var area = new Border { Background = Brushes.White };
        var window = new Window { Content = area, Width = 400, Height = 300 };
        window.Show();
        using var pan = new PanGestureHandler(area);
        double? releasedDeltaX = null;
        pan.Released += (_, e) => releasedDeltaX = e.DeltaX;

        window.MouseDown(new Point(10, 100), MouseButton.Left);
        window.MouseMove(new Point(60, 100));
        window.MouseMove(new Point(110, 100));
        window.MouseUp(new Point(110, 100), MouseButton.Left);

        // The press is at x 10 and the release at x 110, so DeltaX is 100, measured from the
        // press. A value of 50 would mean it was measured from the last move.
        Assert.Equal(100, releasedDeltaX);
    }
}
