/*
 * Shows an outlet's active target inside a ContentControl. Each time an outlet is set, the
 * subscription to the old outlet's ActiveTargetChanged is replaced by one on the new outlet. Each
 * change puts the active target's presenter into Content and then reports a finished transition to
 * the outlet.
 */
using Avalonia.Controls;
using System;
using Microsoft.Extensions.DependencyInjection;
using UXDivers.Navigation.Observables;
using UXDivers.Navigation.Outlets;
using UXDivers.Navigation.Scopes;

namespace UXDivers.Navigation.Avalonia.Handlers;

internal class ContentControlOutletHandler : BaseOutletHandler<ContentControl, Outlet>
{
    private readonly IServiceProvider _serviceProvider;
    private IDisposable? _subscription;

    public ContentControlOutletHandler(IServiceProvider serviceProvider, IOutletManager outletManager,
        ContentControl visual, IScopeInformation? scopeInformation = null)
        : base(outletManager, visual, scopeInformation)
    {
        _serviceProvider = serviceProvider;
    }

    protected override Outlet CreateOutlet(OutletIdentifier identifier)
    {
        // The service provider fills the remaining constructor arguments; this handler and the
        // identifier are passed in explicitly.
        return ActivatorUtilities.CreateInstance<Outlet>(_serviceProvider, this, identifier);
    }

    protected override void OnOutletSet(IOutlet? oldOutlet, IOutlet newOutlet)
    {
        base.OnOutletSet(oldOutlet, newOutlet);
        // Drops the old subscription, so a replaced outlet can no longer change the content.
        _subscription?.Dispose();
        if (newOutlet is not null)
        {
            _subscription = newOutlet.ActiveTargetChanged
                .Subscribe(OnActiveViewsCollectionChanged);
        }

        UpdateContent();
    }

    protected override void DisposeManagedResources()
    {
        // The subscription is released before the base unregisters the outlet.
        _subscription?.Dispose();
        base.DisposeManagedResources();
    }

    private void OnActiveViewsCollectionChanged(IOutlet.CurrentTargetChangedEventArgs args)
    {
        UpdateContent();
    }

    private void UpdateContent()
    {
        if (!HasOutlet)
        {
            Visual.Content = null;
            return;
        }

        var newView = Outlet.ActiveTarget;
        // A null active target clears Content; if the outlet implements ITransitionFinished, it is
        // told right after the swap.
        Visual.Content = newView?.GetTargetPresenter();

        (Outlet as ITransitionFinished)?.OnTransitionFinished();
    }
}
