/*
 * Hosts the views of a navigation outlet inside a templated control, keeps only the current one
 * visible and animates changes between them. Once a template supplies the content grid,
 * SetupOutlet mirrors the outlet's targets into the grid's children through GetControlFromTarget.
 * It also subscribes to navigation messages and current-target changes, then shows the current
 * target's presenter. Navigation messages drive a transition manager: Navigating freezes
 * visibility syncing, NavigationOccurred either animates between the old and new presenters or
 * syncs at once, and failures abort. A swipe controller over the content grid feeds progress into
 * the same manager and, when a back swipe completes, calls GoBackAsync, with two flags keeping the
 * swipe path and the message path from navigating or animating twice.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using UXDivers.Navigation.Avalonia.Helpers.Extensions;
using UXDivers.Navigation.Avalonia.Transitions;
using UXDivers.Navigation.Collections;
using UXDivers.Navigation.Journal;
using UXDivers.Navigation.Observables;
using UXDivers.Navigation.Outlets;

namespace UXDivers.Navigation.Avalonia.Controls;

/// <summary>
/// Both parts must exist in the control template; OnApplyTemplate throws InvalidOperationException
/// if either is missing.
/// </summary>
[TemplatePart(Name = NavigationBarPartName, Type = typeof(NavigationBar))]
[TemplatePart(Name = ContentGridPartName, Type = typeof(Grid))]
public class Shell : TemplatedControl, INavigationBarHost, IOutletAware {
  public static readonly StyledProperty<bool> IsNavigationBarVisibleProperty = AvaloniaProperty.Register<Shell, bool>(nameof(IsNavigationBarVisible), true);
  public static readonly StyledProperty<bool> EnableTransitionsProperty = AvaloniaProperty.Register<Shell, bool>(nameof(EnableTransitions), true);
  /// <summary>
  /// Changes reach the swipe controller's IsEnabled through the class handler registered in the
  /// static constructor.
  /// </summary>
  public static readonly StyledProperty<bool> EnableInteractiveTransitionsProperty = AvaloniaProperty.Register<Shell, bool>(nameof(EnableInteractiveTransitions), true);
  /// <summary>
  /// Registered with a null default, but each instance sets a ShellTransitionManager at Style
  /// priority in its constructor, so local values and style setters override it; with null,
  /// navigations sync visibility without animating.
  /// </summary>
  public static readonly StyledProperty<ITransitionManager?> TransitionManagerProperty = AvaloniaProperty.Register<Shell, ITransitionManager?>(nameof(TransitionManager), null);
  
  private const string NavigationBarPartName = "PART_NavigationBar";
  private const string ContentGridPartName = "PART_ContentGrid";

  private NavigationBar? _navigationBar;
  private Grid? _contentGrid;
  private ShellTransitionController? _transitionController;

  /// <summary>
  /// Keeps _contentGrid.Children in step with _outlet.Targets, mapping each target to its presenter
  /// control; disposing it stops the mirroring.
  /// </summary>
  private CollectionSynchronizer<Control>? _viewsSynchronizer;
  private IOutlet? _outlet;
  /// <summary>
  /// True while a back swipe's GoBackAsync is awaited, so OnNavigationOccurred syncs visibility at
  /// once instead of starting a second animation for the same navigation.
  /// </summary>
  private bool _ignoreNavigationChange;
  
  // Track if we're already executing a navigation operation to avoid double navigation
  private bool _isNavigationAlreadyInProgress;
  /// <summary>
  /// Set by a Navigating message and cleared when the navigation occurs, fails or is aborted; while
  /// true, SyncCurrentTargetImmediate does nothing, so views keep their visibility until the
  /// navigation settles.
  /// </summary>
  private bool _ignoreActiveViewChanges;

  /// <summary>
  /// Both subscriptions are created by SetupOutlet and disposed and nulled by ClearOutletSetup.
  /// </summary>
  private IDisposable? _currentTargetEventSubscription;
  private IDisposable? _navigationMessageEventSubscription;

  static Shell() {
    TransitionManagerProperty.Changed.AddClassHandler<Shell>((x, e) =>
        x.OnTransitionManagerChanged(e.OldValue as ITransitionManager, e.NewValue as ITransitionManager));
    EnableInteractiveTransitionsProperty.Changed.AddClassHandler<Shell>((x, e) =>
        x.OnEnableInteractiveTransitionsChanged());
  }

  /// <summary>
  /// Setting the value raises the property's changed event, so the class handler subscribes this
  /// default manager's TransitionCompleted just like any later manager.
  /// </summary>
  public Shell() {
    // Set default transition manager
    SetValue(TransitionManagerProperty, new ShellTransitionManager {
      AppearingTransition = new AppearingDefaultTransition(),
      DisappearingTransition = new DisappearingDefaultTransition()
    }, BindingPriority.Style);
  }

  /// <summary>
  /// Raised whenever the current transition manager reports TransitionCompleted, whether the
  /// transition came from a navigation or a swipe.
  /// </summary>
  public event EventHandler? TransitionsFinished;

  public bool IsNavigationBarVisible {
    get => GetValue(IsNavigationBarVisibleProperty);
    set => SetValue(IsNavigationBarVisibleProperty, value);
  }

  public bool EnableTransitions {
    get => GetValue(EnableTransitionsProperty);
    set => SetValue(EnableTransitionsProperty, value);
  }

  public bool EnableInteractiveTransitions {
    get => GetValue(EnableInteractiveTransitionsProperty);
    set => SetValue(EnableInteractiveTransitionsProperty, value);
  }

  public ITransitionManager? TransitionManager {
    get => GetValue(TransitionManagerProperty);
    set => SetValue(TransitionManagerProperty, value);
  }

  #region Attached Properties

  /// <summary>
  /// Within this class, only NavigationBarAttachBehavior among these attached properties is read,
  /// in INavigationBarHost.Update.
  /// </summary>
  public static readonly AttachedProperty<IDataTemplate?> NavigationBarHeaderTemplateProperty =
      AvaloniaProperty.RegisterAttached<Shell, AvaloniaObject, IDataTemplate?>("NavigationBarHeaderTemplate", null);

  public static void SetNavigationBarHeaderTemplate(AvaloniaObject obj, IDataTemplate? value) {
    obj.SetValue(NavigationBarHeaderTemplateProperty, value);
  }

  public static IDataTemplate? GetNavigationBarHeaderTemplate(AvaloniaObject obj) {
    return obj.GetValue(NavigationBarHeaderTemplateProperty);
  }

  public static readonly AttachedProperty<object?> NavigationBarHeaderProperty =
      AvaloniaProperty.RegisterAttached<Shell, AvaloniaObject, object?>("NavigationBarHeader", null);

  public static void SetNavigationBarHeader(AvaloniaObject obj, object? value) {
    obj.SetValue(NavigationBarHeaderProperty, value);
  }

  public static object? GetNavigationBarHeader(AvaloniaObject obj) {
    return obj.GetValue(NavigationBarHeaderProperty);
  }

  public static readonly AttachedProperty<bool> IsNavigationBarShownProperty =
      AvaloniaProperty.RegisterAttached<Shell, AvaloniaObject, bool>("IsNavigationBarShown", true);

  public static void SetIsNavigationBarShown(AvaloniaObject obj, bool value) {
    obj.SetValue(IsNavigationBarShownProperty, value);
  }

  public static bool GetIsNavigationBarShown(AvaloniaObject obj) {
    return obj.GetValue(IsNavigationBarShownProperty);
  }

  public static readonly AttachedProperty<bool> NavigationBarHasBackButtonProperty =
      AvaloniaProperty.RegisterAttached<Shell, AvaloniaObject, bool>("NavigationBarHasBackButton", true);

  public static void SetNavigationBarHasBackButton(AvaloniaObject obj, bool value) {
    obj.SetValue(NavigationBarHasBackButtonProperty, value);
  }

  public static bool GetNavigationBarHasBackButton(AvaloniaObject obj) {
    return obj.GetValue(NavigationBarHasBackButtonProperty);
  }

  public static readonly AttachedProperty<NavigationBar?> NavigationBarProperty =
      AvaloniaProperty.RegisterAttached<Shell, AvaloniaObject, NavigationBar?>("NavigationBar", null);

  public static void SetNavigationBar(AvaloniaObject obj, NavigationBar? value) {
    obj.SetValue(NavigationBarProperty, value);
  }

  public static NavigationBar? GetNavigationBar(AvaloniaObject obj) {
    return obj.GetValue(NavigationBarProperty);
  }

  /// <summary>
  /// With the default AttachedToShell, the shell's own bar presents the view; any other value hides
  /// it and lets the presenter update its own bar.
  /// </summary>
  public static readonly AttachedProperty<NavigationBarAttachBehavior> NavigationBarAttachBehaviorProperty =
      AvaloniaProperty.RegisterAttached<Shell, AvaloniaObject, NavigationBarAttachBehavior>(
          "NavigationBarAttachBehavior",
          defaultValue: NavigationBarAttachBehavior.AttachedToShell);

  public static void SetNavigationBarAttachBehavior(AvaloniaObject obj, NavigationBarAttachBehavior value) {
    obj.SetValue(NavigationBarAttachBehaviorProperty, value);
  }

  public static NavigationBarAttachBehavior GetNavigationBarAttachBehavior(AvaloniaObject obj) {
    return obj.GetValue(NavigationBarAttachBehaviorProperty);
  }

  public static readonly AttachedProperty<IBrush?> NavigationBarBackgroundProperty =
      AvaloniaProperty.RegisterAttached<Shell, AvaloniaObject, IBrush?>("NavigationBarBackground", null);

  public static void SetNavigationBarBackground(AvaloniaObject obj, IBrush? value) {
    obj.SetValue(NavigationBarBackgroundProperty, value);
  }

  public static IBrush? GetNavigationBarBackground(AvaloniaObject obj) {
    return obj.GetValue(NavigationBarBackgroundProperty);
  }

  public static readonly AttachedProperty<ITransition?> AppearingTransitionProperty =
      AvaloniaProperty.RegisterAttached<Shell, AvaloniaObject, ITransition?>("AppearingTransition", null);

  public static void SetAppearingTransition(AvaloniaObject obj, ITransition? value) {
    obj.SetValue(AppearingTransitionProperty, value);
  }

  public static ITransition? GetAppearingTransition(AvaloniaObject obj) {
    return obj.GetValue(AppearingTransitionProperty);
  }

  public static readonly AttachedProperty<ITransition?> DisappearingTransitionProperty =
      AvaloniaProperty.RegisterAttached<Shell, AvaloniaObject, ITransition?>("DisappearingTransition", null);

  public static void SetDisappearingTransition(AvaloniaObject obj, ITransition? value) {
    obj.SetValue(DisappearingTransitionProperty, value);
  }

  public static ITransition? GetDisappearingTransition(AvaloniaObject obj) {
    return obj.GetValue(DisappearingTransitionProperty);
  }

  #endregion

  IOutlet? IOutletAware.Outlet {
    set {
      // Assigning the same instance again is a no-op, so subscriptions are not torn down and
      // rebuilt.
      if (ReferenceEquals(_outlet, value)) {
        return;
      }

      IOutlet? oldOutlet = _outlet;
      _outlet = value;
      OnOutletChanged(oldOutlet, value);
    }
  }

  /// <summary>
  /// A null presenter, or a view left at AttachedToShell, shows the shell's bar and fills it from
  /// the presenter; otherwise the shell's bar is hidden and the presenter, if it is itself a bar
  /// host, updates itself.
  /// </summary>
  void INavigationBarHost.Update(ITargetPresenter? viewPresenter) {
    if (viewPresenter?.Content is Control control && GetNavigationBarAttachBehavior(control) != NavigationBarAttachBehavior.AttachedToShell) {
      if (viewPresenter is INavigationBarHost navigationBarHost) {
        navigationBarHost.Update(viewPresenter);
      }
      
      if (_navigationBar is not null) {
        _navigationBar.IsVisible = false;
      }

      return;
    }
    
    if (_navigationBar is not null) {
      _navigationBar.IsVisible = true;
      _navigationBar.UpdateFromViewHost(viewPresenter);
    }
  }
  
  protected virtual void OnOutletChanged(IOutlet? oldOutlet, IOutlet? newOutlet) {
    // Old subscriptions go first; SetupOutlet then does nothing more until a template has provided
    // the content grid.
    ClearOutletSetup();
    _outlet = newOutlet;
    SetupOutlet();
  }

  /// <summary>
  /// The grid must be found before the swipe controller and SetupOutlet use it, and Update(null)
  /// shows the shell's bar before any view is known.
  /// </summary>
  protected override void OnApplyTemplate(TemplateAppliedEventArgs e) {
    base.OnApplyTemplate(e);
    _navigationBar = e.NameScope.Find<NavigationBar>(NavigationBarPartName);

    if (_navigationBar is null) {
      throw new InvalidOperationException($"The template part '{NavigationBarPartName}' is required.");
    }
    
    _contentGrid = e.NameScope.Find<Grid>(ContentGridPartName);
    
    if (_contentGrid is null) {
      throw new InvalidOperationException($"The template part '{ContentGridPartName}' is required.");
    }
    
    SetupTransitionController(_contentGrid);
    
    // Update
    ((INavigationBarHost)this).Update(null);
    SetupOutlet();
  }

  /// <summary>
  /// Sets up the transition controller for swipe gestures, replacing any earlier one.
  /// </summary>
  private void SetupTransitionController(Grid contentGrid) {
    _transitionController?.Dispose();
    // CanGoForward and CanGoBack are passed as delegates, so they reflect the outlet's state
    // whenever the controller calls them, not just its state here.
    _transitionController = new ShellTransitionController(
        contentGrid,
        canMoveNext: CanGoForward,
        canMovePrev: CanGoBack) {
        IsEnabled = EnableInteractiveTransitions
    };
    
    _transitionController.BackRequested += OnTransitionControllerBackRequested;
    _transitionController.Updated += OnTransitionControllerUpdated;
    _transitionController.Aborted += OnTransitionControllerAborted;
    _transitionController.Started += OnTransitionControllerStarted;
  }

  /// <summary>
  /// A shell attached again keeps its template, so the swipe controller and the outlet subscriptions
  /// that detach released are set up again here.
  /// </summary>
  protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) {
    base.OnAttachedToVisualTree(e);
    // Before a template is applied _contentGrid is null and OnApplyTemplate will do this setup; a
    // non-null controller means setup is already in place.
    if (_contentGrid is null || _transitionController is not null) {
      return;
    }

    SetupTransitionController(_contentGrid);
    SetupOutlet();
  }

  /// <summary>
  /// Subscriptions are released on detach. SetupOutlet attaches them again when the shell is attached
  /// again, a template is applied or the outlet changes.
  /// </summary>
  protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e) {
    base.OnDetachedFromVisualTree(e);
    _transitionController?.Dispose();
    // Nulling the controller is what lets OnAttachedToVisualTree recognise a later re-attach and
    // rebuild it.
    _transitionController = null;
    ClearOutletSetup();
  }
  
  private void SetupOutlet() {
    // Clearing first means repeated calls never leave two sets of subscriptions.
    ClearOutletSetup();

    if (_contentGrid is null) {
      return;
    }

    if (_outlet is not null) {
      _navigationMessageEventSubscription = _outlet.NavigationMessage.Subscribe(OnNavigationMessage);
      // GetControlFromTarget throws if a target has no Control presenter, so every target in the
      // outlet must supply one.
      _viewsSynchronizer = _outlet.Targets.SyncTo(_contentGrid.Children, GetControlFromTarget);
      _currentTargetEventSubscription = _outlet.CurrentTargetChanged.Subscribe(OnCurrentTargetChanged);
      // Visibility is set now so the current view shows without waiting for a change event.
      SyncCurrentTargetImmediate();

    } else {
      // With no outlet the grid is emptied, so views from an earlier outlet do not linger.
      _contentGrid.Children.Clear();
    }

    // Presenters that are themselves outlet-aware receive the same outlet.
    foreach (IOutletAware child in _contentGrid.Children.OfType<IOutletAware>()) {
      child.Outlet = _outlet;
    }
  }

  private void OnNavigationMessage(NavigationMessage message) {
    // Failed and aborted navigations are handled alike; any other message type is ignored.
    switch (message.Type) {
      case NavigationMessage.NavigationMessageType.Navigating:
        OnNavigating(message);
        break;
      case NavigationMessage.NavigationMessageType.NavigationFailed:
      case NavigationMessage.NavigationMessageType.NavigationAborted:
        OnNavigationAborted(message);
        break;
      case NavigationMessage.NavigationMessageType.NavigationOccurred:
        OnNavigationOccurred(message);
        break;
    }
  }

  private void ClearOutletSetup() {
    _viewsSynchronizer?.Dispose();
    _viewsSynchronizer = null;
    _navigationMessageEventSubscription?.Dispose();
    _navigationMessageEventSubscription = null;
    _currentTargetEventSubscription?.Dispose();
    _currentTargetEventSubscription = null;
  }

  private bool CanGoBack() {
    // Back swipes are allowed only when the outlet can go back and its active and current targets
    // are the same instance.
    return _outlet is not null && _outlet.CanGoBack && ReferenceEquals(_outlet.ActiveTarget, _outlet.CurrentTarget);
  }

  private bool CanGoForward() {
    // We don't support forward navigation, always return false
    return false;
  }

  private void OnNavigating(NavigationMessage e) {
    _ignoreActiveViewChanges = true;
  }

  private async void OnNavigationOccurred(NavigationMessage e) {
    // Clearing the flag first lets the final sync below, or a later current-target change, update
    // visibility again.
    _ignoreActiveViewChanges = false;

    // Only navigations between two Default journal entries are handled here; other entry types, a
    // missing entry, a missing outlet or a detached shell all return without syncing.
    if (_outlet is null || _transitionController is null ||
        e.ActivatedEntry?.Type != INavigationJournalEntry.EntryType.Default ||
        e.PreviousActivatedEntry?.Type != INavigationJournalEntry.EntryType.Default) {
      return;
    }

    // Get visual targets
    Control? previous = e.PreviousActivatedViewHost is not null ? GetControlFromTarget(e.PreviousActivatedViewHost) : null;
    Control? current = e.ActivatedViewHost is not null ? GetControlFromTarget(e.ActivatedViewHost) : null;
    
    // Determine if this is a forward navigation based on NavigationType
    bool isForward = e.NavigationType is NavigationType.Push or NavigationType.Replace or NavigationType.Reset;
    // Each branch that does not animate sets this so visibility is synced at the end; for example,
    // a Pop gives isForward false, a Push true.
    bool forceSync = false;

    // If we ignore navigation change, sync immediately
    if (_ignoreNavigationChange) {
      forceSync = true;
    }
    // Without a transition manager, sync immediately
    else if (TransitionManager is null) {
      forceSync = true;
    }
    // Initialize the transition
    else if (!TransitionManager.InitializeTransition(previous, current,
                 new NavigationTransitionContext(this, isForward))) {
      forceSync = true;
    }
    // Animate
    else {
      // The flag stays true across the await, so a back swipe ending meanwhile commits the
      // transition without calling GoBackAsync a second time.
      try {
        _isNavigationAlreadyInProgress = true;
        await TransitionManager.AnimateTransition(0);
      } finally {
        _isNavigationAlreadyInProgress = false;
      }
    }

    // Force sync
    if (forceSync) {
      SyncCurrentTargetImmediate();  
    }
  }

  private void OnNavigationAborted(NavigationMessage e) {
    // No NavigationOccurred follows a failure, so the flag must be cleared here or syncing would
    // stay blocked.
    _ignoreActiveViewChanges = false;
    // This means we are in a middle of a navigation, abort the transition...
    TransitionManager?.AbortTransition();
  }

  private void OnCurrentTargetChanged(IOutlet.CurrentTargetChangedEventArgs e) {
    // If we are transitioning, we don't need to sync immediately
    // If we are not transitioning, we need to sync immediately
    if (TransitionManager?.IsTransitioning != true) {
      SyncCurrentTargetImmediate();
    }
  }

  /// <summary>
  /// Hides every grid child, then shows the current target's presenter; with no current target,
  /// every child ends up hidden. It returns early while a navigation is in progress.
  /// </summary>
  private void SyncCurrentTargetImmediate() {
    if (_outlet is null || _contentGrid is null || _ignoreActiveViewChanges) {
      return;
    }

    ITarget? target = _outlet.CurrentTarget;
    Control? target_control = target is not null ? GetControlFromTarget(target) : null;

    // Update visibility of all children based on current target
    foreach (Control child in _contentGrid.Children) {
      child.IsVisible = false;
    }

    // Make current target visible
    if (target_control is not null) {
      target_control.IsVisible = true;
    }
  }

  /// <summary>
  /// Accepts object so it can serve as the SyncTo mapping as well as for direct calls; both checks
  /// throw rather than return null.
  /// </summary>
  private Control GetControlFromTarget(object obj) {
    if (obj is not ITarget target) {
      throw new InvalidOperationException("The target is not a valid ITarget.");
    }
    
    if (target.GetTargetPresenter() is not Control presenter) {
      throw new InvalidOperationException("The target host is not a valid Control.");
    }
    
    return presenter;
  }

  #region Transition Controller Event Handlers

  private void OnTransitionControllerUpdated(object? sender, EventArgs e) {
    // Update the transition progress
    double progressPercentage = Math.Abs(_transitionController?.NormalizedDelta ?? 0);
    TransitionManager?.UpdateTransition(progressPercentage);
  }

    /// <summary>
    /// Runs when a back swipe completes; with no outlet it returns without committing, otherwise
    /// the commit comes after GoBackAsync finishes, or at once if a navigation animation is already
    /// running.
    /// </summary>
    private async void OnTransitionControllerBackRequested(object? sender, EventArgs e) {
    if (_outlet is null) {
      return;
    }
    
    // Set the ignore flag to prevent double navigation
    // since we're navigating programmatically
    if (!_isNavigationAlreadyInProgress) {
      try {
        _ignoreNavigationChange = true;
        // Perform the actual navigation (programmatic); the flag holds until it completes
        await _outlet.GoBackAsync();
      } finally {
        _ignoreNavigationChange = false;
      }
    }

    TransitionManager?.CommitTransition();
  }

  private void OnTransitionControllerAborted(object? sender, EventArgs e) {
    // The sync afterwards restores the current target's visibility whatever state the aborted
    // transition left behind.
    TransitionManager?.AbortTransition();
    // Failsafe 
    SyncCurrentTargetImmediate();
  }

  private void OnTransitionControllerStarted(object? sender, bool isForward) {
    // Only back swipes can get past the direction check, since CanGoForward always returns false.
    if (_outlet is null) {
      return;
    }
    
    // If we can't navigate in the direction of the swipe, don't start the trans
    if ((isForward && !CanGoForward()) || (!isForward && !CanGoBack())) {
      return;
    }
    
    // Get the current and target targets
    ITarget? currentTarget = _outlet.CurrentTarget;
    int currentIndex = currentTarget is not null ? _outlet.Targets.IndexOf(currentTarget) : -1;
    
    // Going back picks the target just before the current one; for example, with three targets and
    // the current at index 2, Skip(1).FirstOrDefault() yields index 1.
    ITarget? targetTarget = !isForward && currentIndex > 0 ? 
        _outlet.Targets.Skip(currentIndex - 1).FirstOrDefault() : 
        _outlet.Targets.Skip(currentIndex + 1).FirstOrDefault();
    
    // Convert to controls
    Control? previous = currentTarget is not null ? GetControlFromTarget(currentTarget) : null;
    Control? current = targetTarget is not null ? GetControlFromTarget(targetTarget) : null;
    
    // Initialize the transition
    TransitionManager?.InitializeTransition(previous, current, 
      new NavigationTransitionContext(this, isForward));
  }

  #endregion

  /// <summary>
  /// Moving the subscription means only the current manager can raise TransitionsFinished.
  /// </summary>
  private void OnTransitionManagerChanged(ITransitionManager? oldTransitionManager, ITransitionManager? newTransitionManager) {
    // Unsubscribe from old transition manager
    if (oldTransitionManager is not null) {
      oldTransitionManager.TransitionCompleted -= OnTransitionManagerTransitionCompleted;
    }

    // Subscribe to new transition manager
    if (newTransitionManager is not null) {
      newTransitionManager.TransitionCompleted += OnTransitionManagerTransitionCompleted;
    }
  }

  private void OnTransitionManagerTransitionCompleted(object? sender, EventArgs e) {
    TransitionsFinished?.Invoke(this, EventArgs.Empty);
  }
  
  private void OnEnableInteractiveTransitionsChanged() {
    // Before a template is applied, or while the shell is detached, there is no controller;
    // SetupTransitionController reads the property when it builds one.
    if (_transitionController is not null) {
      _transitionController.IsEnabled = EnableInteractiveTransitions;
    }
  }
}
