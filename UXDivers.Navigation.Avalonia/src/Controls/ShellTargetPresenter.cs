/*
 * Hosts a target's child views in a template grid, keeps the grid's children linked to the
 * target's children, and shows only the active child. SetupOutlet runs again whenever the target,
 * the outlet or the template changes. Each run first drops the previous subscriptions, and it
 * wires new ones only once both the grid and the target exist. Navigation messages set a flag that
 * pauses visibility syncing from Navigating until the navigation occurs, aborts or fails. When a
 * modal navigation occurs, the transition manager animates between the two views, or visibility is
 * switched at once if it declines. When a transition completes, the outlet is notified if it
 * implements ITransitionFinished.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using UXDivers.Navigation.Collections;
using UXDivers.Navigation.Observables;
using UXDivers.Navigation.Outlets;
using UXDivers.Navigation.Journal;
using UXDivers.Navigation.Avalonia.Transitions;

namespace UXDivers.Navigation.Avalonia.Controls;

#region ShellTargetOutlet

/// <summary>
/// OnApplyTemplate throws InvalidOperationException when a template lacks this grid.
/// </summary>
[TemplatePart(Name = ContentGridPartName, Type = typeof(Grid))]
public class ShellTargetPresenter : DefaultTargetPresenter
{
    public static readonly StyledProperty<bool> EnableTransitionsProperty = 
        AvaloniaProperty.Register<ShellTargetPresenter, bool>(nameof(EnableTransitions), true);

    /// <summary>
    /// The constructor assigns a default at Style priority, so a local value or a binding replaces
    /// it.
    /// </summary>
    public static readonly StyledProperty<ITransitionManager> TransitionManagerProperty =
        AvaloniaProperty.Register<ShellTargetPresenter, ITransitionManager>(nameof(TransitionManagerProperty));

    private const string ContentGridPartName = "PART_ContentGrid";
    private IDisposable? _navigationMessageEventSubscription;
    private IDisposable? _activeTargetChangedEventSubscription;
    private CollectionSynchronizer<Control>? _viewsSynchronizer;
    /// <summary>
    /// True from a Navigating message until the navigation occurs, aborts or fails; while it is
    /// true, SyncActiveTargetImmediate does nothing.
    /// </summary>
    private bool _ignoreActiveViewChanges;
    private Grid? _contentGrid;

    static ShellTargetPresenter()
    {
        // Moves the TransitionCompleted handler from the old manager to the new one. It also runs
        // for the default manager set in the constructor.
        TransitionManagerProperty.Changed.AddClassHandler<ShellTargetPresenter>((x, e) =>
            x.OnTransitionManagerChanged(e.OldValue as ITransitionManager, e.NewValue as ITransitionManager));
    }

    public ShellTargetPresenter()
    {
        SetValue(TransitionManagerProperty, new ShellTransitionManager()
        {
            AppearingTransition = new ModalAppearingDefaultTransition(),
            DisappearingTransition = new ModalDisappearingDefaultTransition()
        }, BindingPriority.Style);
    }
    
    public bool EnableTransitions
    {
        get => GetValue(EnableTransitionsProperty);
        set => SetValue(EnableTransitionsProperty, value);
    }
    
    public ITransitionManager TransitionManager
    {
        get => GetValue(TransitionManagerProperty);
        set => SetValue(TransitionManagerProperty, value);
    }

    /// <summary>
    /// Gets the hosted target associated to this instance.
    /// </summary>
    public ITarget? Target { get; private set; }

    /// <summary>
    /// Target is recorded after the base setup because SetupOutlet returns early while it is null.
    /// </summary>
    public override void SetupForTarget(ITarget target, object? content, object? dataContext)
    {
        base.SetupForTarget(target, content, dataContext);

        Target = target;
        SetupOutlet();
    }

    protected override void OnOutletChanged(IOutlet? oldOutlet, IOutlet? newOutlet)
    {
        base.OnOutletChanged(oldOutlet, newOutlet);

        SetupOutlet();
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        _contentGrid = e.NameScope.Find<Grid>(ContentGridPartName) ??
                      throw new InvalidOperationException($"The template part '{ContentGridPartName}' is required.");

        SetupOutlet();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);

        // Subscriptions are rebuilt only when SetupOutlet runs again from one of its callers.
        ClearOutletSetup();
    }

    protected override void DisposeManagedResources()
    {
        ClearOutletSetup();
        Target = null;

        base.DisposeManagedResources();
    }

    private void ClearOutletSetup()
    {
        _viewsSynchronizer?.Dispose();
        _viewsSynchronizer = null;

        _navigationMessageEventSubscription?.Dispose();
        _navigationMessageEventSubscription = null;

        _activeTargetChangedEventSubscription?.Dispose();
        _activeTargetChangedEventSubscription = null;
    }

    private void SetupOutlet()
    {
        // Clearing first keeps repeated calls from stacking subscriptions and synchronizers.
        ClearOutletSetup();

        if (_contentGrid is null || Target is null)
            return;

        // With no outlet, the synchronizer is already disposed, so the grid is emptied directly.
        if (Outlet is null)
        {
            _contentGrid.Children.Clear();
            return;
        }

        _navigationMessageEventSubscription = Outlet.NavigationMessage.Subscribe(OnNavigationMessage);
        // Links Target.Children to the grid's children, converting each item with
        // GetControlFromTarget. Disposing the returned object in ClearOutletSetup ends the link.
        _viewsSynchronizer = Target.Children.SyncTo(_contentGrid.Children, GetControlFromTarget);
        _activeTargetChangedEventSubscription = Outlet.ActiveTargetChanged.Subscribe(OnActiveModalTargetChanged);

        // Sets the initial visibility without waiting for the first active-target change.
        SyncActiveTargetImmediate();
    }

    private void OnActiveModalTargetChanged(IOutlet.CurrentTargetChangedEventArgs args)
    {
        // During a running transition, the animation owns visibility. A null manager counts as not
        // transitioning, so syncing goes ahead.
        if(TransitionManager?.IsTransitioning != true)
        {
            SyncActiveTargetImmediate();
        }
    }

    private void OnNavigationMessage(NavigationMessage message)
    {
        // Other message types are ignored.
        switch (message.Type)
        {
            case NavigationMessage.NavigationMessageType.Navigating:
                OnNavigating(message);
                break;

            case NavigationMessage.NavigationMessageType.NavigationAborted:
            case NavigationMessage.NavigationMessageType.NavigationFailed:
                OnNavigationAborted(message);
                break;

            case NavigationMessage.NavigationMessageType.NavigationOccurred:
                OnNavigationOccurred(message);
                break;
        }
    }

    private void OnNavigating(NavigationMessage e)
    {
        // a navigation happened, lets ignore all changes happen to the active view
        // as this is transitioning state and syncing will cause flickering/mixing animations
         _ignoreActiveViewChanges = true;
    }

    private void OnNavigationAborted(NavigationMessage e)
    {
        _ignoreActiveViewChanges = false;
        // Aborting the transition keeps a half-played animation from being left on screen.
        TransitionManager?.AbortTransition();
    }

    /// <summary>
    /// Acts only when the activated or the previous entry is modal and one of the two view hosts is
    /// a child of Target. Example: popping a modal back to a regular page gives fromView = the
    /// modal's presenter, toView = null and forward = false.
    /// </summary>
    private async void OnNavigationOccurred(NavigationMessage e)
    {
        _ignoreActiveViewChanges = false;

        if (Outlet is null || (e.ActivatedEntry?.Type != INavigationJournalEntry.EntryType.Modal &&
            e.PreviousActivatedEntry?.Type != INavigationJournalEntry.EntryType.Modal))
            return;

        if (!MatchesParent(e.ActivatedViewHost) && !MatchesParent(e.PreviousActivatedViewHost))
            return;
        
        var fromView = e.PreviousActivatedViewHost is not null && e.PreviousActivatedEntry?.Type == INavigationJournalEntry.EntryType.Modal
            ? GetControlFromTarget(e.PreviousActivatedViewHost) : null;
        var toView = e.ActivatedViewHost is not null && e.ActivatedEntry?.Type == INavigationJournalEntry.EntryType.Modal
            ? GetControlFromTarget(e.ActivatedViewHost) : null;

        // Only New counts as forward; every other navigation type, including Pop and Return, plays
        // the transition backward.
        var forward = e.NavigationType is NavigationType.New;
        
        // If there is no manager or it declines the pair, visibility switches at once; the flag
        // was already cleared above, so the sync is not skipped.
        if (TransitionManager is null || !TransitionManager.InitializeTransition(fromView, toView, new NavigationTransitionContext(this, forward)))
        {
            SyncActiveTargetImmediate();
            return;
        }
        
        await TransitionManager.AnimateTransition();
    }

    /// <summary>
    /// Compares the target's Parent with this presenter's Target by reference; null targets never
    /// match.
    /// </summary>
    private bool MatchesParent(ITarget? lazyTargetPresenter)
    {
        if (lazyTargetPresenter is null)
            return false;

        return lazyTargetPresenter.Parent == Target;
    }

    private void SyncActiveTargetImmediate()
    {
        if (Outlet is null || _contentGrid is null || _ignoreActiveViewChanges)
            return;

        // An active target that belongs to another parent counts as none, so every child ends up
        // hidden.
        var activeTarget = MatchesParent(Outlet.ActiveTarget) ? Outlet.ActiveTarget : null;
        var activeView = activeTarget is not null ? GetControlFromTarget(activeTarget) : null;

        // Hiding all children before showing one leaves at most one child visible.
        foreach (var child in _contentGrid.Children)
        {
            child.IsVisible = false;
        }

        if (activeView is not null)
        {
            activeView.IsVisible = true;
        }
    }

    /// <summary>
    /// Takes object so it can serve as the SyncTo converter. It throws when the item is not an
    /// ITarget or its presenter is not a Control.
    /// </summary>
    private Control GetControlFromTarget(object obj)
    {
        if (obj is not ITarget target)
            throw new InvalidOperationException("The target is not a valid ITarget.");

        if (target.GetTargetPresenter() is not Control control)
            throw new InvalidOperationException("The target host is not a valid Control.");
        
        return control;
    }

    private void OnTransitionManagerChanged(ITransitionManager? oldTransitionManager, ITransitionManager? newTransitionManager)
    {
        if (oldTransitionManager is not null)
            oldTransitionManager.TransitionCompleted -= OnTransitionManagerTransitionCompleted;

        if (newTransitionManager is not null)
            newTransitionManager.TransitionCompleted += OnTransitionManagerTransitionCompleted;
    }

    /// <summary>
    /// Lets the outlet finish any work that waits for the animation to end.
    /// </summary>
    private void OnTransitionManagerTransitionCompleted(object? sender, EventArgs e)
    {
        (Outlet as ITransitionFinished)?.OnTransitionFinished();
    }
}

#endregion ShellTargetOutlet
