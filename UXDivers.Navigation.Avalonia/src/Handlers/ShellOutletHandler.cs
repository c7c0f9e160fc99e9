/*
 * Connects a Shell to an outlet and to the back requests of the TopLevel that hosts it. The
 * shell's TransitionsFinished event is forwarded to the outlet as a finished transition. A
 * BackRequested handler is kept on the current TopLevel: it is added again on each attach to a
 * visual tree and removed on detach and on disposal. A back request is consumed only when the
 * outlet can go back, and it then starts a relative back navigation.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using Microsoft.Extensions.DependencyInjection;
using UXDivers.Navigation.Avalonia.Controls;
using UXDivers.Navigation.Outlets;
using UXDivers.Navigation.Scopes;

namespace UXDivers.Navigation.Avalonia.Handlers;

internal class ShellOutletHandler : BaseOutletHandler<Shell, Outlet>
{
    private readonly IServiceProvider _serviceProvider;

    public ShellOutletHandler(IServiceProvider serviceProvider, IOutletManager outletManager, Shell visual,
        IScopeInformation? scopeInformation = null)
        : base(outletManager, visual, scopeInformation)
    {
        _serviceProvider = serviceProvider;
        visual.TransitionsFinished += OnTransitionsFinished;
        visual.AttachedToVisualTree += OnAttachedToVisualTree;
        visual.DetachedFromVisualTree += OnDetachedFromVisualTree;
        // If the shell is not yet in a tree, TopLevel is null, and subscribing waits for
        // AttachedToVisualTree.
        SubscriveToTopLevelBackRequested(TopLevel);
    }

    private TopLevel? TopLevel => TopLevel.GetTopLevel(Visual);

    protected override void DisposeManagedResources()
    {
        Visual.TransitionsFinished -= OnTransitionsFinished;
        Visual.AttachedToVisualTree -= OnAttachedToVisualTree;
        Visual.DetachedFromVisualTree -= OnDetachedFromVisualTree;
        ClearTopLevelBackRequestedSubscription(TopLevel);

        base.DisposeManagedResources();
    }

    protected override Outlet CreateOutlet(OutletIdentifier identifier)
    {
        return ActivatorUtilities.CreateInstance<Outlet>(_serviceProvider, this, identifier);
    }

    private void OnTransitionsFinished(object? sender, System.EventArgs e)
    {
        (Outlet as ITransitionFinished)?.OnTransitionFinished();
    }

    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Unsubscribes from the root the shell is leaving, taken from the event arguments.
        ClearTopLevelBackRequestedSubscription(e.Root as TopLevel);
    }

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        SubscriveToTopLevelBackRequested(TopLevel);
    }

    private void ClearTopLevelBackRequestedSubscription(TopLevel? topLevel)
    {
        if (topLevel is not null)
            topLevel.BackRequested -= OnBackRequested;
    }

    private void SubscriveToTopLevelBackRequested(TopLevel? topLevel)
    {
        // Removing first keeps at most one handler per top level, even when the constructor and a
        // later attach event both subscribe on the same window.
        ClearTopLevelBackRequestedSubscription(topLevel);
        if (topLevel is not null)
            topLevel.BackRequested += OnBackRequested;
    }

    private void OnBackRequested(object? sender, RoutedEventArgs e)
    {
        // Handled stays false when there is nothing to go back to, so other handlers can still act
        // on the request.
        if (Outlet is null || !Outlet.CanGoBack)
            return;

        e.Handled = true;
        NavigationPathBuilder pathBuilder = NavigationPathBuilder.Relative().Back();
        // The navigation task is not awaited; the handler returns as soon as it starts.
        Outlet.TryNavigateAsync(pathBuilder);
    }
}
