/*
 * Mirrors the identifier of the handler's current outlet onto the host control through
 * OutletProperties, refreshing it on attach and on every OutletChanged message.
 */
using System;
using Avalonia.Controls;
using UXDivers.Navigation.Observables;
using UXDivers.Navigation.Outlets;

namespace UXDivers.Navigation.Avalonia.Behaviors;

public class SetOutletIdentifierBehavior : BaseOutletHandlerBehavior<Control>
{
    private IDisposable? _subscription;

    protected override void OnAttached()
    {
        base.OnAttached();

        _subscription = Target.OutletChanged.Subscribe(OnOutletChanged);

        UpdateOutletIdentifier();
    }

    protected override void OnDetached()
    {
        // The identifier is reset to null on detach, before the subscription is disposed; null is
        // also what gets written while the handler has no outlet.
        OutletProperties.SetOutletIdentifier(HostTarget, null);

        _subscription?.Dispose();
        _subscription = null;

        base.OnDetached();
    }

    private void OnOutletChanged(IOutletHandler.OutletChangedMessage message)
    {
        UpdateOutletIdentifier();
    }

    private void UpdateOutletIdentifier()
    {
        var outletIdentifier = Target.Outlet?.Identifier;

        OutletProperties.SetOutletIdentifier(HostTarget, outletIdentifier);
    }
}
