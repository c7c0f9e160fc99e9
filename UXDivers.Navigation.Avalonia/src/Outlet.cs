/*
 * Avalonia outlet that forwards activation and deactivation of a journal entry to the presented
 * content and to its data context. In each case the synchronous IActivatable callback runs first,
 * and then the IActivatableAsync callback is awaited with the same request and cancellation token.
 */
using UXDivers.Navigation.Avalonia.Helpers;

using UXDivers.Navigation.Outlets;
using UXDivers.Navigation.Resolution;
using UXDivers.Navigation.Threading;

namespace UXDivers.Navigation.Avalonia;

internal class Outlet : BaseOutlet
{
    public Outlet(IServiceProvider serviceProvider, INavigationRegistry navigationRegistry, ITargetPresenterFactory targetFactory, IOutletHandler handler, OutletIdentifier identifier, IDispatcher dispatcher)
        : base(serviceProvider, navigationRegistry, targetFactory, handler, identifier, dispatcher)
    {
    }

    protected override async Task OnDeactivateAsync(EntryMetadata metadata, CancellationToken cancellationToken)
    {
        // GetTargetPresenter may return null; the ?. hands null content to the helpers instead of
        // throwing here.
        var presenter = metadata.Target.GetTargetPresenter();

        // Sync sequence.
        (presenter?.Content).ApplyToTargetAndDataContext<IActivatable>(activatable => activatable.OnDeactivate());

        // Async sequence.
        await (presenter?.Content).ApplyToTargetAndDataContextAsync<IActivatableAsync>(
            activatable => activatable.OnDeactivateAsync(cancellationToken));
    }

    protected override async Task OnActivateAsync(EntryMetadata metadata, NavigationRequest navigationRequest, CancellationToken cancellationToken)
    {
        var presenter = metadata.Target.GetTargetPresenter();

        // Sync sequence.
        (presenter?.Content).ApplyToTargetAndDataContext<IActivatable>(
            activatable => activatable.OnActivate(navigationRequest));

        // Async sequence.
        await (presenter?.Content).ApplyToTargetAndDataContextAsync<IActivatableAsync>(
            activatable => activatable.OnActivateAsync(navigationRequest, cancellationToken));
    }
}
