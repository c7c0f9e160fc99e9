/*
 * Attached properties that let a TextBox move focus, run commands or drop focus from markup.
 * Setting NextFocus, UnfocusOnComplete, ConfirmKeyDownCommand or LostFocusCommand rewires the
 * KeyDown and LostFocus handlers. Enter runs the confirm command, then focuses the named control
 * in the nearest name scope, or else focuses the first focusable control under the visual root.
 * AutoFocusOnTextChange instead watches Text and jumps to NextFocus once the text reaches
 * MaxLength, keeping each subscription in a shared dictionary.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using UXDivers.Navigation.Observables;

namespace Galdetix.LightningEye.ClientApp.Helpers;

public static class FocusHelper
{
    public static readonly AttachedProperty<string> NextFocusProperty =
        AvaloniaProperty.RegisterAttached<Control, string>("NextFocus", typeof(FocusHelper), null);

    public static readonly AttachedProperty<bool> AutoFocusOnTextChangeProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("AutoFocusOnTextChange", typeof(FocusHelper), false);

    public static readonly AttachedProperty<ICommand> ConfirmKeyDownCommandProperty =
        AvaloniaProperty.RegisterAttached<Control, ICommand>("ConfirmKeyDownCommand", typeof(FocusHelper), null);

    public static readonly AttachedProperty<ICommand> LostFocusCommandProperty =
        AvaloniaProperty.RegisterAttached<Control, ICommand>("LostFocusCommand", typeof(FocusHelper), null);

    public static readonly AttachedProperty<bool> UnfocusOnCompleteProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("UnfocusOnComplete", typeof(FocusHelper), false);

    /// <summary>
    /// Holds the Text subscription of each control whose AutoFocusOnTextChange is true, so it can
    /// be disposed when the flag changes. An entry goes away only through such a change.
    /// </summary>
    private static readonly Dictionary<Control, IDisposable> _subscriptions = new();

    static FocusHelper()
    {
        NextFocusProperty.Changed.AddClassHandler<Control>(OnNextFocusChanged);
        AutoFocusOnTextChangeProperty.Changed.AddClassHandler<Control>(OnAutoFocusOnTextChangeChanged);
        UnfocusOnCompleteProperty.Changed.AddClassHandler<Control>(OnUnfocusOnCompleteChanged);
        ConfirmKeyDownCommandProperty.Changed.AddClassHandler<Control>(OnConfirmKeyDownCommandChanged);
        LostFocusCommandProperty.Changed.AddClassHandler<Control>(OnLostFocusCommandChanged);
    }

    public static string GetNextFocus(Control control) => control.GetValue(NextFocusProperty);

    public static void SetNextFocus(Control control, string value) => control.SetValue(NextFocusProperty, value);

    public static bool GetAutoFocusOnTextChange(Control control) => control.GetValue(AutoFocusOnTextChangeProperty);

    public static void SetAutoFocusOnTextChange(Control control, bool value) =>
        control.SetValue(AutoFocusOnTextChangeProperty, value);

    public static ICommand GetConfirmKeyDownCommand(Control control) => control.GetValue(ConfirmKeyDownCommandProperty);

    public static void SetConfirmKeyDownCommand(Control control, ICommand value) =>
        control.SetValue(ConfirmKeyDownCommandProperty, value);

    public static ICommand GetLostFocusCommand(Control control) => control.GetValue(LostFocusCommandProperty);

    public static void SetLostFocusCommand(Control control, ICommand value) => control.SetValue(LostFocusCommandProperty, value);

    public static bool GetUnfocusOnComplete(Control control) => control.GetValue(UnfocusOnCompleteProperty);

    public static void SetUnfocusOnComplete(Control control, bool value) => control.SetValue(UnfocusOnCompleteProperty, value);

    /// <summary>
    /// The four non-text properties share one rewiring routine, because Enter and LostFocus
    /// handling depends on all of them together.
    /// </summary>
    private static void OnNextFocusChanged(Control control, AvaloniaPropertyChangedEventArgs e)
    {
        UpdateEventSubscriptions(control);
    }

    private static void OnUnfocusOnCompleteChanged(Control control, AvaloniaPropertyChangedEventArgs e)
    {
        UpdateEventSubscriptions(control);
    }

    private static void OnConfirmKeyDownCommandChanged(Control control, AvaloniaPropertyChangedEventArgs e)
    {
        UpdateEventSubscriptions(control);
    }

    private static void OnLostFocusCommandChanged(Control control, AvaloniaPropertyChangedEventArgs e)
    {
        UpdateEventSubscriptions(control);
    }

    /// <summary>
    /// Only TextBox controls get handlers; on other controls these properties are stored but do
    /// nothing.
    /// </summary>
    private static void UpdateEventSubscriptions(Control control)
    {
        if (control is not TextBox textBox)
        {
            return;
        }

        // Remove existing subscriptions
        textBox.KeyDown -= OnControlKeyDown;
        // Detaching before re-attaching keeps one copy of each handler however many properties are
        // set in turn. Removing a handler that is not attached does nothing.
        textBox.LostFocus -= OnControlLostFocus;

        // Add new subscriptions if needed
        var hasNextFocus = !string.IsNullOrWhiteSpace(GetNextFocus(control));
        var hasUnfocusOnComplete = GetUnfocusOnComplete(control);
        var hasConfirmCommand = GetConfirmKeyDownCommand(control) != null;
        var hasLostFocusCommand = GetLostFocusCommand(control) != null;

        // Both handlers are attached as a pair when any property is in use. Each handler then
        // reads its own property, so a LostFocus with no command is a no-op.
        if (hasNextFocus || hasUnfocusOnComplete || hasConfirmCommand || hasLostFocusCommand)
        {
            textBox.KeyDown += OnControlKeyDown;
            textBox.LostFocus += OnControlLostFocus;
        }
    }

    private static void OnControlLostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control control)
        {
            return;
        }

        var lostFocusCommand = GetLostFocusCommand(control);
        lostFocusCommand?.Execute(control.DataContext);
    }

    private static void OnControlKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not Control control)
        {
            return;
        }

        // Only Enter is acted on. Marking it handled keeps later routed handlers from reacting to
        // the same key.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;

            // Execute confirm command if set
            var confirmCommand = GetConfirmKeyDownCommand(control);
            confirmCommand?.Execute(control.DataContext);

            // Handle focus navigation
            var nextControlName = GetNextFocus(control);
            if (!string.IsNullOrWhiteSpace(nextControlName))
            {
                var nextControl = FindControlByName(control, nextControlName);
                if (nextControl != null)
                {
                    // Focus is posted through the dispatcher helper. The return means
                    // UnfocusOnComplete is ignored once a named target is found.
                    DispatcherHelper.InvokeOnUIThread(() => { nextControl.Focus(); });
                    return;
                }
            }

            // If no next focus is specified, handle UnfocusOnComplete
            if (GetUnfocusOnComplete(control))
            {
                // Reached when NextFocus is empty or names nothing in the scope.
                UnfocusControl(control);
            }
        }
    }

    private static Control FindControlByName(Control startControl, string name)
    {
        // The target must be registered in the nearest name scope above the source control; a name
        // from another scope is not found.
        var nameScope = GetNearestNameScope(startControl);
        return nameScope?.Find<Control>(name);
    }

    public static INameScope GetNearestNameScope(Visual start)
    {
        foreach (var ancestor in start.GetSelfAndVisualAncestors())
        {
            // Walks from the control itself up the visual tree, casting each visual to
            // StyledElement to read its NameScope. Returns the first one found, or null if none
            // exists.
            var scope = NameScope.GetNameScope((StyledElement)ancestor);
            if (scope != null)
            {
                return scope;
            }
        }

        return null;
    }

    private static void OnAutoFocusOnTextChangeChanged(Control control, AvaloniaPropertyChangedEventArgs e)
    {
        if (control is not TextBox textBox)
        {
            return;
        }

        // The old subscription is disposed before a new one is made, so toggling the flag never
        // leaves two live subscriptions.
        if (e.OldValue is true && _subscriptions.TryGetValue(control, out var subscription))
        {
            subscription.Dispose();
            _subscriptions.Remove(control);
        }

        if (e.NewValue is true)
        {
            // Avalonia property observables emit the current value on subscribe. A box that is
            // already full can therefore move focus at once.
            var newSubscription = textBox.GetObservable(TextBox.TextProperty)
                .Subscribe(text => OnTextChanged(textBox, text));
            _subscriptions[control] = newSubscription;
        }
    }

    private static void OnTextChanged(Control textBox, string newText)
    {
        if (textBox is not TextBox control)
        {
            return;
        }

        var maxLength = control.MaxLength;
        // Example: with MaxLength 4, typing "1234" moves focus on the fourth character. With
        // MaxLength 0 (no limit), any non-empty text moves focus.
        if (!string.IsNullOrEmpty(newText) && (maxLength == 0 || newText.Length >= maxLength))
        {
            var nextControlName = GetNextFocus(textBox);
            if (!string.IsNullOrWhiteSpace(nextControlName))
            {
                var nextControl = FindControlByName(textBox, nextControlName);
                nextControl?.Focus();
            }
        }
    }

    /// <summary>
    /// Unfocuses the control by focusing on the first focusable element in the visual tree
    /// </summary>
    public static void UnfocusControl(Control control)
    {
        if (control.GetVisualRoot() is not Control root)
        {
            return;
        }

        // Depth-first, pre-order search from the visual root, which counts itself if it is
        // enabled, visible and focusable.
        var focusableControl = FindFirstFocusableControl(root);

        // If the first focusable control is the one being unfocused, nothing happens and focus
        // stays.
        if (focusableControl != null && focusableControl != control)
        {
            DispatcherHelper.InvokeOnUIThread(() => { focusableControl.Focus(); });
        }
    }

    private static Control FindFirstFocusableControl(Visual visual)
    {
        // A qualifying parent wins before its children. Children of a disabled or hidden parent
        // are still searched.
        if (visual is Control control && control is { IsEnabled: true, IsVisible: true, Focusable: true })
        {
            return control;
        }

        foreach (var child in visual.GetVisualChildren())
        {
            var focusableControl = FindFirstFocusableControl(child);
            if (focusableControl != null)
            {
                return focusableControl;
            }
        }

        return null;
    }
}
