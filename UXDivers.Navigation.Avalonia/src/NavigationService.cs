/*
 * Binds navigation outlets to Avalonia controls through attached properties. Setting OutletName
 * registers the control under that name with the outlet handler manager of its current scope,
 * after unregistering any previous name. When the ScopeRegistry scope id changes on a named
 * control, a private handler stored on the control moves the registration from the old scope's
 * manager to the new one. That handler also registers the control once it loads. Each path returns
 * early in the Avalonia designer.
 */
using Avalonia;
using Avalonia.Controls;
using UXDivers.Navigation.Avalonia.Scopes;
using UXDivers.Navigation.Outlets;

namespace UXDivers.Navigation.Avalonia;

public class NavigationService
{
    public static readonly AttachedProperty<string?> OutletNameProperty =
        AvaloniaProperty.RegisterAttached<NavigationService, Control, string?>(
            "OutletName");

    /// <summary>
    /// Holds the per-control ScopeIdHandler; it is created lazily, on the first scope id change of
    /// a control that has an outlet name.
    /// </summary>
    private static readonly AttachedProperty<ScopeIdHandler?> ScopeIdHandlerProperty =
        AvaloniaProperty.RegisterAttached<NavigationService, Control, ScopeIdHandler?>(
            "ScopeIdHandler");

    static NavigationService()
    {
        // Class handlers fire for changes of these properties on any Control, so a single
        // subscription here serves every control.
        OutletNameProperty.Changed.AddClassHandler<Control>((control, args) =>
        {
            OnOutletNameChanged(args);
        });

        ScopeRegistry.ScopeIdProperty.Changed.AddClassHandler<Control>((control, args) =>
        {
            OnScopeIdChanged(args);
        });
    }

    public static string? GetOutletName(Control control)
    {
        return control.GetValue(OutletNameProperty);
    }

    public static void SetOutletName(Control control, string? outletName)
    {
        control.SetValue(OutletNameProperty, outletName);
    }

    #region Events

    private static ScopeIdHandler? GetScopeIdHandler(Control control)
    {
        return control.GetValue(ScopeIdHandlerProperty);
    }

    private static void SetScopeIdHandler(Control control, ScopeIdHandler? scopeIdHandler)
    {
        control.SetValue(ScopeIdHandlerProperty, scopeIdHandler);
    }

    private static void OnOutletNameChanged(AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Sender is not Control control || Design.IsDesignMode)
        {
            return;
        }

        // Renaming from "A" to "B" unregisters "A" and then registers "B" with the same manager;
        // if no manager is found for the control, neither step runs.
        var outletHostManager = ScopeRegistry.GetScopeService<IOutletHandlerManager>(control);

        // Unregister the previous outlet name.
        if (e.OldValue is string oldOutletName && outletHostManager != null)
        {
            outletHostManager.UnregisterHost(oldOutletName);
        }

        // Register the new outlet name.
        if (e.NewValue is string outletName && outletHostManager != null)
        {
            outletHostManager.RegisterHost(outletName, control);
        }
    }

    private static void OnScopeIdChanged(AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Sender is not Control control || Design.IsDesignMode)
        {
            return;
        }

        // A control without an outlet name has nothing to move between scopes, so no handler is
        // created for it.
        if (string.IsNullOrEmpty(GetOutletName(control)))
        {
            return;
        }

        var scopeIdHandler = GetScopeIdHandler(control);
        if (scopeIdHandler == null)
        {
            // Created once per control; its constructor subscribes to Loaded so a control changed
            // before loading is registered later.
            scopeIdHandler = new ScopeIdHandler(control);
            SetScopeIdHandler(control, scopeIdHandler);
        }

        scopeIdHandler.OnScopeIdChanged(e.NewValue as string, e.OldValue as string);
    }

    private class ScopeIdHandler : DisposableObject
    {
        private readonly Control _control;

        public ScopeIdHandler(Control control)
        {
            _control = control;
            _control.Loaded += OnControlLoaded;
        }

        public void OnScopeIdChanged(string? newScopeId, string? oldScopeId)
        {
            // Before the control loads, this does nothing and leaves registration to
            // OnControlLoaded.
            if (Design.IsDesignMode || !_control.IsLoaded)
            {
                return;
            }

            var outletName = GetOutletName(_control);
            if (string.IsNullOrEmpty(outletName))
            {
                return;
            }

            // Either manager may be null for an unknown scope id, in which case that half of the
            // move is skipped.
            var oldManager = ScopeRegistry.GetScopeService<IOutletHandlerManager>(oldScopeId);
            oldManager?.UnregisterHost(outletName);

            var newManager = ScopeRegistry.GetScopeService<IOutletHandlerManager>(newScopeId);
            newManager?.RegisterHost(outletName, _control);
        }

        protected override void DisposeManagedResources()
        {
            _control.Loaded -= OnControlLoaded;

            // Unregisters from the current scope's manager only when the control is still loaded
            // and named.
            TryExecuteOutletHostManagerAction((outletHostManager, outletName) => outletHostManager?.UnregisterHost(outletName));

            base.DisposeManagedResources();
        }

        private void OnControlLoaded(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Unsubscribing first makes registration on load happen at most once per handler.
            _control.Loaded -= OnControlLoaded;

            TryExecuteOutletHostManagerAction((outletHostManager, outletName) => outletHostManager?.RegisterHost(outletName, _control));
        }

        /// <summary>
        /// Returns false without calling the action in the designer, before load, or when the name
        /// is empty. Otherwise it passes the manager of the control's current scope, which may be
        /// null, so callers use ?. on it.
        /// </summary>
        private bool TryExecuteOutletHostManagerAction(Action<IOutletHandlerManager, string> action)
        {
            if (Design.IsDesignMode || !_control.IsLoaded)
            {
                return false;
            }

            var outletName = GetOutletName(_control);
            if (string.IsNullOrEmpty(outletName))
            {
                return false;
            }

            var outletManager = ScopeRegistry.GetScopeService<IOutletHandlerManager>(_control);
            action(outletManager, outletName);

            return true;
        }
    }

    #endregion
}
