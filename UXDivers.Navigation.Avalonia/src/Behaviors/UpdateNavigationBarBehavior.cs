/*
 * Keeps a host that implements INavigationBarHost showing the presenter of its outlet's active
 * target. It subscribes to the handler's OutletChanged stream and, for each outlet in turn, to
 * that outlet's NavigationMessage stream. The host is updated on attach, on each outlet change,
 * and after each qualifying navigation.
 */
using System;
using Avalonia;
using Avalonia.Threading;
using UXDivers.Navigation.Journal;
using UXDivers.Navigation.Observables;
using UXDivers.Navigation.Outlets;

namespace UXDivers.Navigation.Avalonia.Behaviors;

/// <summary>
/// Behavior class used to update a host with an INavigationBarHost interface, with
/// the <see cref="ITargetPresenter"/> object for the currently active <see cref="ITarget"/>.
/// <para />
/// It should be attached to an element which hosts a content presenter for the outlet content.
/// </summary>
public class UpdateNavigationBarBehavior : BaseOutletHandlerBehavior<Visual>
{
    private IDisposable? _outletChangedEventSubscription;
    private IDisposable? _navigationMessageSubscription;

    protected override void OnAttached()
    {
        base.OnAttached();

        // Each outlet swap replaces the message subscription, so messages from the previous outlet
        // stop reaching this behavior.
        _outletChangedEventSubscription = Target.OutletChanged.Subscribe(_ =>
        {
            SubscribeToOutletMessages();
        });

        SubscribeToOutletMessages();

        UpdateNavigation(Target.Outlet?.ActiveTarget);
    }

    protected override void OnDetached()
    {
        _navigationMessageSubscription?.Dispose();
        _navigationMessageSubscription = null;

        _outletChangedEventSubscription?.Dispose();
        _outletChangedEventSubscription = null;

        base.OnDetached();
    }

    private void SubscribeToOutletMessages()
    {
        // Disposing first keeps at most one live message subscription; with no outlet the field
        // becomes null.
        _navigationMessageSubscription?.Dispose();
        _navigationMessageSubscription = Target.Outlet?.NavigationMessage.Subscribe(
            OnOutletNavigationMessage
        );

        UpdateNavigation(Target.Outlet?.ActiveTarget);
    }

    private void OnOutletNavigationMessage(NavigationMessage e)
    {
        if (e.Type != NavigationMessage.NavigationMessageType.NavigationOccurred)
        {
            return;
        }

        // Navigations where either entry has a type other than Default are ignored; a null entry
        // does not count as non-Default.
        if (
            e.ActivatedEntry is { Type: not INavigationJournalEntry.EntryType.Default }
            || e.PreviousActivatedEntry is { Type: not INavigationJournalEntry.EntryType.Default }
        )
        {
            return;
        }

        // The update is queued through DispatcherHelper to the UI thread at the default
        // DispatcherPriority value.
        DispatcherHelper.InvokeOnUIThread(
            () => UpdateNavigation(e.ActivatedViewHost),
            default(DispatcherPriority)
        );
    }

    private void UpdateNavigation(ITarget? activatedViewHost)
    {
        // If the host lacks INavigationBarHost or the target yields no presenter, host.Update is
        // not called.
        var host = HostTarget as INavigationBarHost;
        if (host == null)
        {
            return;
        }

        if (activatedViewHost?.GetTargetPresenter() is { } presenter)
        {
            host.Update(presenter);
        }
    }
}
