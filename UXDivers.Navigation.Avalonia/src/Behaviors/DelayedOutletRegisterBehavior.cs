/*
 * Initializes the outlet handler with the host control's outlet name once the control is loaded
 * and named; if that fails on attach, it retries once on the host's Loaded event.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace UXDivers.Navigation.Avalonia.Behaviors;

public class DelayedOutletRegisterBehavior : BaseOutletHandlerBehavior<Control>
{
    protected override void OnAttached()
    {
        base.OnAttached();

        if (!TryRegisterOutlet())
        {
            HostTarget.Loaded += OnTargetLoaded;
        }
    }

    protected override void OnDetached()
    {
        HostTarget.Loaded -= OnTargetLoaded;
        base.OnDetached();
    }

    void OnTargetLoaded(object? sender, RoutedEventArgs e)
    {
        // Unsubscribing first makes the retry one-shot, so a name that is still empty at load is
        // not retried.
        HostTarget.Loaded -= OnTargetLoaded;

        TryRegisterOutlet();
    }

    bool TryRegisterOutlet()
    {
        var name = NavigationService.GetOutletName(HostTarget);
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        if (!HostTarget.IsLoaded)
        {
            return false;
        }

        Target.Initialize(name);
        return true;
    }
}
